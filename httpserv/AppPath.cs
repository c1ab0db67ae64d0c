using System;
using System.IO;

namespace Util
{
	public class AppPath
	{
		// The folder that holds the program's assemblies (and res/ beside them), even when they run from a shadow copy
		public static string getAppPath()
		{
			return Path.GetDirectoryName(new Uri(typeof(AppPath).Assembly.CodeBase).LocalPath);
		}
	}
}
