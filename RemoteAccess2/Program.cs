using System;
using System.Windows.Forms;

namespace RemoteAccess2
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [MTAThread]
        static void Main()
        {
            Application.Run(new MainWindow());
        }
    }
}
