/*
 * Drives UpdateWindow on its own UI thread against an UpdateServer.Server that serves files from a
 * fresh temp folder, reached through a default web proxy on loopback. Each test writes the
 * folder's latest, marketplace, languages and package files to shape the answer, then clicks Check
 * now. It then polls the status label, the buttons and the message boxes through Invoke. Dispose
 * stops the server and closes a still-open window with Later, then resets the culture and deletes
 * the folder.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using RemoteAccess2;
using Xunit;

namespace Tests
{
	// UpdateWindow against the update server stand-in, reached through the proxy setting
	public class UpdateWindowTests : IDisposable
	{
		/// <summary>
		/// Every WebRequest goes through this proxy port, so both the update server and the cut-off
		/// listener bind it.
		/// </summary>
		const int proxyPort = 8090;
		string data = Path.Combine(Path.GetTempPath(), "updates " + Guid.NewGuid().ToString("N"));
		UpdateServer.Server updateServer;
		UpdateWindow window;
		Thread ui;

		public UpdateWindowTests()
		{
			Directory.CreateDirectory(Path.Combine(data, "languages"));
			// A latest file that equals the running version is the up-to-date case; other tests
			// overwrite it.
			File.WriteAllText(Path.Combine(data, "latest"), Settings.VERSION);
			File.WriteAllText(Path.Combine(data, "marketplace"), "");
			WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", proxyPort);
			// New threads run in fr-FR, whose fr translation file is the one the translation test
			// serves.
			CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("fr-FR");
			updateServer = new UpdateServer.Server(proxyPort, data);
		}

		public void Dispose()
		{
			updateServer.Stop();
			// Some tests end the UI thread themselves, so only a live window needs closing.
			if (ui.IsAlive)
			{
				// The user closes the window with Later, once the check has ended
				for (int i = 0; i < 100 && !Enabled("btnCheckLater"); i++)
				{
					Thread.Sleep(100);
				}
				Thread.Sleep(500);
				window.Invoke(new MethodInvoker(((Button)Find("btnCheckLater")).PerformClick));
				Assert.True(ui.Join(10000));
			}
			CultureInfo.DefaultThreadCurrentCulture = null;
			Directory.Delete(data, true);
		}

		void CheckNow()
		{
			window = RunningProgram.Show(delegate { return new UpdateWindow(); }, out ui);
			window.Invoke(new MethodInvoker(((Button)Find("btnCheckNow")).PerformClick));
		}

		Control Find(string name)
		{
			// The lookup runs on the UI thread, searches only direct children and takes the first
			// match.
			return (Control)window.Invoke(new Func<Control>(delegate { return window.Controls.Find(name, false)[0]; }));
		}

		// Waits for the status text, then gives its color
		Color WaitStatus(string text)
		{
			string last = null;
			// Up to 100 polls 100 ms apart give about ten seconds, and the timeout reports the
			// last text seen.
			for (int i = 0; i < 100; i++)
			{
				Control status = Find("lbStatus");
				object[] shown = (object[])window.Invoke(new Func<object[]>(delegate { return new object[] { status.Text, status.ForeColor }; }));
				last = (string)shown[0];
				// StartsWith accepts extra text after the expected status.
				if (last.StartsWith(text)) return (Color)shown[1];
				Thread.Sleep(100);
			}
			throw new TimeoutException("status never became " + text + ", but " + last);
		}

		// Answers the message box that the window shows, as the phone's user would
		void Answer(string buttonText)
		{
			for (int i = 0; i < 100; i++)
			{
				Form[] forms = new Form[0];
				try
				{
					// Copying OpenForms can throw if a form opens or closes meanwhile; that poll
					// then sees no forms and retries.
					forms = (Form[])new System.Collections.ArrayList(Application.OpenForms).ToArray(typeof(Form));
				}
				catch (InvalidOperationException)
				{
				}
				foreach (Form form in forms)
				{
					foreach (Control control in form.Controls)
					{
						// Only the message box form counts, so a button with the same text on
						// UpdateWindow is never clicked.
						if (form.GetType().Name == "MessageBoxForm" && control is Button && control.Text == buttonText)
						{
							form.Invoke(new MethodInvoker(((Button)control).PerformClick));
							return;
						}
					}
				}
				Thread.Sleep(100);
			}
			throw new TimeoutException("no message box with " + buttonText + ", status: " + Find("lbStatus").Text);
		}

		bool Enabled(string name)
		{
			return (bool)window.Invoke(new Func<bool>(delegate { return Find(name).Enabled; }));
		}

		[Fact]
		public void UpToDateIsShownInGreen()
		{
			updateServer.Start();
			CheckNow();
			Assert.Equal(Color.Green, WaitStatus(httpserv.Languages.getText("updatenone")));
			// A green status and an enabled Later button mark a finished check that found nothing
			// newer.
			Assert.True(Enabled("btnCheckLater"));
		}

		[Fact]
		public void MarketplaceIsShownInBlue()
		{
			File.WriteAllText(Path.Combine(data, "latest"), "9.9");
			// latest is newer, but marketplace lists the running version, and the window reports
			// that case in blue.
			File.WriteAllText(Path.Combine(data, "marketplace"), "1.0\n" + Settings.VERSION + "\n");
			updateServer.Start();
			CheckNow();
			Assert.Equal(Color.Blue, WaitStatus(httpserv.Languages.getText("updatemarketplace")));
		}

		[Fact]
		public void NewerTranslationIsDownloadedIntoTheLanguagesFolder()
		{
			string translation = Util.AppPath.getAppPath() + "/res/languages/fr";
			// The served revision of 99 makes this translation newer, which brings a Yes prompt
			// and then an OK notice.
			File.WriteAllText(Path.Combine(data, "languages", "fr"), "TRANSLATIONREVISION=99\nupdatenone=A jour\n");
			updateServer.Start();
			try
			{
				CheckNow();
				Answer("Yes");
				Answer("OK");
				WaitStatus(httpserv.Languages.getText("updatenone"));
				// The file lands in res/languages under the application path, exactly as served.
				Assert.Equal("TRANSLATIONREVISION=99\nupdatenone=A jour\n", File.ReadAllText(translation));
			}
			finally
			{
				File.Delete(translation);
			}
		}

		[Fact]
		public void NewerVersionIsDownloadedStartedAndTheProgramExits()
		{
			string package = Util.AppPath.getAppPath() + "/WIFI_Remote_Access.cab";
			File.WriteAllText(Path.Combine(data, "latest"), "9.9");
			// The package is a shell script that touches a marker file, padded with 20000
			// characters of shell comment.
			File.WriteAllText(Path.Combine(data, "package.cab"), "#!/bin/sh\ntouch \"$0.started\"\n" + new string('#', 20000));
			// The phone's system starts the package: here a script, executable once it is written
			File.WriteAllText(package, "");
			System.Diagnostics.Process.Start("chmod", "+x \"" + package + "\"").WaitForExit();
			updateServer.Start();
			// Exiting stops MainWindow.server, so it must hold a running server here;
			// WaitListening(false) below confirms it stopped.
			MainWindow.server = new ServerFixture().Server;
			try
			{
				CheckNow();
				Answer("Yes");
				// Answering Yes downloads and starts the package and ends the UI thread.
				Assert.True(ui.Join(20000));
				Assert.Equal(File.ReadAllText(Path.Combine(data, "package.cab")), File.ReadAllText(package));
				// The script runs on its own, so the test polls up to five seconds for its marker
				// file.
				for (int i = 0; i < 50 && !File.Exists(package + ".started"); i++)
				{
					Thread.Sleep(100);
				}
				Assert.True(File.Exists(package + ".started"));
				Http.WaitListening(false);
			}
			finally
			{
				// Stopping again covers runs where the exit never happened.
				MainWindow.server.Stop();
				File.Delete(package);
				File.Delete(package + ".started");
			}
		}

		[Fact]
		public void DownloadCutShortEndsWithAnError()
		{
			// The connection closes after 10 of the 100 bytes it announced
			TcpListener cut = new TcpListener(IPAddress.Loopback, proxyPort);
			cut.Start();
			new Thread(delegate() {
				using (TcpClient client = cut.AcceptTcpClient())
				{
					// One read takes in the request, whose content is not checked.
					client.GetStream().Read(new byte[4096], 0, 4096);
					byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\n0123456789");
					client.GetStream().Write(answer, 0, answer.Length);
				}
				// Stopping after one client frees the port for the next test.
				cut.Stop();
			}).Start();
			window = RunningProgram.Show(delegate { return new UpdateWindow(); }, out ui);
			Exception error = null;
			Thread download = new Thread(delegate() {
				try
				{
					// The host in the URL does not matter, because the default proxy sends the
					// request to the listener above.
					window.downloadFile("http://www.wifiremote.example/download/?id=16", Path.Combine(data, "package.cab"));
				}
				catch (Exception e)
				{
					error = e;
				}
			});
			download.IsBackground = true;
			download.Start();
			Assert.True(download.Join(10000));
			// A body shorter than its Content-Length has to surface as an IOException.
			Assert.IsType<IOException>(error);
		}

		[Fact]
		public void UnreachableServerGivesTheErrorAndTheButtonsBack()
		{
			// updateServer is never started here, so nothing answers on the proxy port and the
			// check fails.
			CheckNow();
			Assert.Equal(Color.Red, WaitStatus(httpserv.Languages.getText("updateerrorstatus")));
			Assert.True(Enabled("btnCheckNow"));
			Assert.True(Enabled("btnCheckLater"));
		}
	}
}
