/*
 * Each test builds a RunningProgram, which puts the main window on its own UI thread with
 * localhost allowed, and ends it with Exit. The tests cover the served page and the URL the window
 * shows, the log rows, power handling under preventSleep, and shutdown.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using RemoteAccess2;
using Xunit;

namespace Tests
{
	public class MainWindowTests
	{
		RunningProgram program;

		[Fact]
		public void StartsTheServerAndShowsWhereToBrowse()
		{
			program = new RunningProgram();
			try
			{
				Assert.Equal(200, Http.Get("/").Code);
				IpUtils.getIPInfo();
				// getIPInfo fills WIFI_IP, and that address must belong to one of this machine's
				// network interfaces.
				Assert.Contains(IpUtils.WIFI_IP, NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address.ToString()));
				Assert.Contains("http://" + IpUtils.WIFI_IP + ":8081/", program.window.Controls[0].Text);
			}
			finally
			{
				program.Exit();
			}
		}

		[Fact]
		public void EveryResponseBecomesARowOfTheLogWindow()
		{
			program = new RunningProgram();
			try
			{
				// The log list belongs to the window, so clearing runs on the UI thread through
				// Invoke and only the two requests below are counted.
				program.Invoke(new MethodInvoker(MainWindow.logWindow.lbLog.Items.Clear));
				Http.Get("/");
				Http.Get("/nothere");
				// The pause gives the log time to receive both rows before they are read.
				Thread.Sleep(500);
				string[] rows = (string[])program.Invoke(new Func<string[]>(delegate {
					string[] texts = new string[MainWindow.logWindow.lbLog.Items.Count];
					for (int i = 0; i < texts.Length; i++)
					{
						ListViewItem item = MainWindow.logWindow.lbLog.Items[i];
						texts[i] = String.Join("|", new string[] { item.SubItems[0].Text, item.SubItems[1].Text, item.SubItems[2].Text, item.SubItems[3].Text, item.SubItems[4].Text });
					}
					return texts;
				}));
				// Each row joins its first five sub-items with "|", and the 404 for /nothere is
				// logged like the 200.
				Assert.Equal(new string[] { "200|GET|/|tests|127.0.0.1", "404|GET|/nothere|tests|127.0.0.1" }, rows);
			}
			finally
			{
				program.Exit();
			}
		}

		[Fact]
		public void PreventSleepKeepsThePhoneAwakeUntilExit()
		{
			// preventSleep is static, so finally resets it to keep the other tests unaffected.
			Settings.preventSleep = true;
			try
			{
				program = new RunningProgram();
				// A nonzero handle means the program holds the device awake, and Exit must bring
				// it back to 0.
				Assert.NotEqual(0u, DevicePower.devicePowerHandle);
				program.Exit();
				Assert.Equal(0u, DevicePower.devicePowerHandle);
			}
			finally
			{
				Settings.preventSleep = false;
			}
		}

		[Fact]
		public void PreventSleepFromTheWebPageKeepsThePhoneAwakeAtOnce()
		{
			program = new RunningProgram();
			try
			{
				Assert.Equal(0u, DevicePower.devicePowerHandle);
				Http.Get("/fs/?preventsleep=on", Http.Login("admin", "admin"));
				// the page's log row goes out with its headers, before the link is read: a browser then asks for its stylesheet
				Http.Get("/style2.css");
				Thread.Sleep(500);
				Assert.NotEqual(0u, DevicePower.devicePowerHandle);
				program.Exit();
				Assert.Equal(0u, DevicePower.devicePowerHandle);
			}
			finally
			{
				// This repeats Exit for the failing path; on a finished UI thread it only joins.
				program.Exit();
				Settings.preventSleep = false;
				// Saving after the reset leaves the stored settings with preventSleep off.
				Settings.saveSettings();
			}
		}

		[Fact]
		public void ExitStopsTheServerAndEndsTheProgram()
		{
			program = new RunningProgram();
			program.Exit();
			// Exit returns only once the UI thread has ended, and the port must stop listening as
			// well.
			Assert.False(program.ui.IsAlive);
			Http.WaitListening(false);
		}
	}
}
