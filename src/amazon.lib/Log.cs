using System;
using System.IO;

namespace amazon.lib
{
	public static class Log
	{
		static readonly object sync = new object();

		// Appends one line to amazon.lib.log in the log folder (vib.Utils.LogHelper.Folder).
		public static void Write(string format, params object[] args)
		{
			var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {(args.Length == 0 ? format : string.Format(format, args))}{Environment.NewLine}";
			lock (sync)
			{
				Directory.CreateDirectory(vib.Utils.LogHelper.Folder);
				File.AppendAllText(Path.Combine(vib.Utils.LogHelper.Folder, "amazon.lib.log"), line);
			}
		}
	}

	public enum Result
	{
		Ok,
		Canceled,
		Error
	}

	public class ResultInfo
	{
		public readonly Result result;
		public readonly string message;
		public readonly object data;

		public ResultInfo(Result result, string message, object data)
		{
			this.result = result;
			this.message = message;
			this.data = data;
		}

		public bool IsOk => result == Result.Ok;
	}
}
