/*
 * Holds the program's settings as static fields. The static constructor fills them from
 * res/settings, beside the assemblies, on the class's first use. saveSettings writes them back as
 * name=value lines in a fixed order.
 */
using System;
using System.IO;
using Util;

namespace RemoteAccess2
{
	/// <summary>
	/// The program's settings, read from res/settings at start and written back by saveSettings().
	/// </summary>
	public class Settings
	{
		public static string VERSION = "2.0";
		public static bool preventSleep;
		public static bool enableRegistry;
		public static bool enableSleepTimeout;
		public static int sleepTimeout;

		static string settingsFile = AppPath.getAppPath() + "/res/settings";

		static Settings()
		{
			foreach (string line in File.ReadAllLines(settingsFile))
			{
				// Lines without '=' and unknown names are skipped. A value that bool.Parse or
				// int.Parse rejects makes the type initializer throw, so Settings becomes
				// unusable.
				int posegal = line.IndexOf('=');
				if (posegal == -1) continue;
				string value = line.Substring(posegal + 1).Trim();
				switch (line.Substring(0, posegal).Trim())
				{
					case "preventSleep": preventSleep = bool.Parse(value); break;
					case "enableRegistry": enableRegistry = bool.Parse(value); break;
					case "enableSleepTimeout": enableSleepTimeout = bool.Parse(value); break;
					case "sleepTimeout": sleepTimeout = int.Parse(value); break;
				}
			}
		}

		public static void saveSettings()
		{
			// The written lines reproduce the names the static constructor reads. bool prints as
			// True or False, which bool.Parse accepts.
			File.WriteAllLines(settingsFile, new string[] {
				"preventSleep=" + preventSleep,
				"enableRegistry=" + enableRegistry,
				"enableSleepTimeout=" + enableSleepTimeout,
				"sleepTimeout=" + sleepTimeout });
		}
	}
}
