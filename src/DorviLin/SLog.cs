using System.Diagnostics;

namespace DorviLin
{
	/// <summary>The process's log file: one per process in the log folder.</summary>
	public static class SLog
	{
		static readonly string file = "DorviLin_" + Process.GetCurrentProcess().Id + ".log";

		public static void Write(string format, params object[] args)
		{
			vib.Utils.LogHelper.Append(file, format, args);
		}
	}
}
