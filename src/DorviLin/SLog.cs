using System;
using System.Diagnostics;
using System.IO;

namespace DorviLin
{
	/// <summary>The process's log file: one per process in Folder.</summary>
	public static class SLog
	{
		static readonly string Folder = vib.Utils.LogHelper.Folder;
		static readonly string file = Path.Combine(Folder, "DorviLin_" + Process.GetCurrentProcess().Id + ".log");

		public static void Write(string format, params object[] args)
		{
			string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + (args.Length == 0 ? format : string.Format(format, args));
			lock (file)
			{
				Directory.CreateDirectory(Folder);
				File.AppendAllText(file, line + Environment.NewLine);
			}
		}
	}
}
