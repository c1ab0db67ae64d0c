/*
 * Builds the device's main form. The constructor sets resolution flags from the primary screen
 * width and creates three owner-drawn buttons. Load starts the shared HttpServer, wires its
 * IP-approval and log events, and shows the address to browse to. Server threads reach the form
 * only through Invoke and BeginInvoke. The static exit() stops the server, clears the unattended
 * power mode that keepAwake may have set, and ends the application.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using httpserv;
using RemoteAccess2.UI;

namespace RemoteAccess2
{
	/// <summary>
	/// Starts the web server, shows where to browse to, and opens the log and update windows.
	/// </summary>
	public class MainWindow : System.Windows.Forms.Form
	{
		public static bool isLowRes;
		public static bool isMediumRes;
		public static HttpServer server;
		public static LogWindow logWindow;
		private static bool unattended;

		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.Label lbAddress;
		private ButtonEx[] buttons;
		private Bitmap buffer;

		private delegate bool dlgAsk(string ip);

		public MainWindow()
		{
			Rectangle screen = Screen.PrimaryScreen.Bounds;
			// Worked values: a width of 240 gives low res, 320 gives medium, and 640 gives
			// neither.
			isLowRes = screen.Width <= 240;
			isMediumRes = !isLowRes && screen.Width <= 480;
			InitializeComponent();
			logWindow = new LogWindow();
			buttons = new ButtonEx[] {
				new ButtonEx(Languages.getText("log"), new Rectangle(20, 110, 200, 40), btnLog_Click),
				new ButtonEx(Languages.getText("update"), new Rectangle(20, 160, 200, 40), btnUpdate_Click),
				new ButtonEx(Languages.getText("exit"), new Rectangle(20, 210, 200, 40), btnExit_Click) };
		}

		private void MainWindow_Load(object sender, EventArgs e)
		{
			this.Text = Languages.getText("appname");
			server = new HttpServer();
			server.IpAuth += askIpAuth;
			server.logChanged += addLogLine;
			server.Start();
			if (IpUtils.getIPInfo())
			{
				// The Wi-Fi address is preferred and the USB address is used only when it is null.
				lbAddress.Text = Languages.getText("browseto") + "\nhttp://" + (IpUtils.WIFI_IP ?? IpUtils.USB_IP) + ":" + server.Port + "/";
			}
			else
			{
				lbAddress.Text = Languages.getText("noconnection");
			}
			keepAwake();
		}

		// A preventSleep turned on at start or from the web page keeps the phone awake until exit()
		private static void keepAwake()
		{
			// The unattended flag keeps setUnattended(true) from being repeated. Because every log
			// line calls this again, turning preventSleep on while running takes effect at the
			// next request.
			if (Settings.preventSleep && !unattended)
			{
				DevicePower.setUnattended(true);
				unattended = true;
			}
		}

		// Called by the server's threads: the phone's user answers on the UI thread
		private bool askIpAuth(string ip)
		{
			// Invoke blocks the calling server thread until the message box is answered, so the
			// server's IP check receives the user's yes or no. The cast is needed because Invoke
			// returns object.
			return (bool)Invoke(new dlgAsk(delegate(string address) {
				return MessageBox.Show(Languages.getText("allowip") + "\n" + address, Languages.getText("appname"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes;
			}), ip);
		}

		// code, method, path, user agent and IP become a row of the log window
		private void addLogLine(string line)
		{
			// BeginInvoke queues the update without blocking the server thread. Tab-separated
			// fields become the columns of one ListView row.
			BeginInvoke(new HttpServer.dlgLogChanged(delegate(string l) {
				logWindow.lbLog.Items.Add(new ListViewItem(l.Split('\t')));
				keepAwake();
			}), line);
		}

		/// <summary>
		/// Left empty so the background is not erased before OnPaint. OnPaint covers the whole
		/// client area from the buffer, which avoids flicker.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// The off-screen bitmap is recreated only when the client size has changed.
			if (buffer == null || buffer.Size != ClientSize)
			{
				buffer = new Bitmap(ClientSize.Width, ClientSize.Height);
			}
			using (Graphics gbuff = Graphics.FromImage(buffer))
			{
				gbuff.Clear(BackColor);
				foreach (ButtonEx button in buttons)
				{
					button.drawButton(gbuff);
				}
			}
			e.Graphics.DrawImage(buffer, 0, 0);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			foreach (ButtonEx button in buttons)
			{
				// Every button whose rectangle contains the release point is clicked, so
				// overlapping rectangles would fire more than one.
				if (button.Rect.Contains(e.X, e.Y)) button.click(this, e);
			}
		}

		private void btnLog_Click(object sender, EventArgs e)
		{
			logWindow.ShowDialog();
		}

		private void btnUpdate_Click(object sender, EventArgs e)
		{
			using (UpdateWindow updateWindow = new UpdateWindow())
			{
				updateWindow.ShowDialog();
			}
		}

		private void btnExit_Click(object sender, EventArgs e)
		{
			exit();
		}

		public static void exit()
		{
			// The server stops before the power mode is restored and the message loop ends.
			server.Stop();
			if (unattended)
			{
				DevicePower.setUnattended(false);
				unattended = false;
			}
			Application.Exit();
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.lbAddress = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// lbAddress
			// 
			this.lbAddress.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
			this.lbAddress.ForeColor = System.Drawing.Color.White;
			this.lbAddress.Location = new System.Drawing.Point(10, 10);
			this.lbAddress.Name = "lbAddress";
			this.lbAddress.Size = new System.Drawing.Size(220, 90);
			// 
			// MainWindow
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.Color.FromArgb(49, 151, 200);
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.lbAddress);
			this.Menu = this.mainMenu1;
			this.Name = "MainWindow";
			this.Text = "Remote Access";
			this.Load += new System.EventHandler(this.MainWindow_Load);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
