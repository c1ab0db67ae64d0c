using System;
using System.Threading;
using System.Windows.Forms;
using RemoteAccess2;
using Xunit;

namespace Tests
{
	// The program as Program.Main runs it: MainWindow in its own message loop, this machine allowed
	public class RunningProgram
	{
		public MainWindow window;
		public Thread ui;

		public RunningProgram()
		{
			Environment.CurrentDirectory = Util.AppPath.getAppPath();
			window = Show(delegate { return new MainWindow(); }, out ui);
			MainWindow.server.authorizedIPs.Add("127.0.0.1");
			Http.WaitListening(true);
		}

		// Runs a window in its own message loop, as Program.Main does, and waits until it shows
		public static T Show<T>(Func<T> create, out Thread ui) where T : Form
		{
			T shown = null;
			ManualResetEvent loaded = new ManualResetEvent(false);
			ui = new Thread(delegate() {
				shown = create();
				shown.Load += delegate { loaded.Set(); };
				Application.Run(shown);
			});
			ui.IsBackground = true;
			ui.Start();
			Assert.True(loaded.WaitOne(20000));
			// Mono's message loop settles after the window shows
			Thread.Sleep(300);
			return shown;
		}

		public object Invoke(Delegate method)
		{
			return window.Invoke(method);
		}

		public void Exit()
		{
			if (ui.IsAlive) window.Invoke(new MethodInvoker(MainWindow.exit));
			Assert.True(ui.Join(10000));
		}
	}
}
