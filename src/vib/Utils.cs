using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace vib
{
	public static class Utils
	{
		/// <summary>
		/// Logs the time from its creation to Dispose (and, with logStart, a line at the start).
		/// context is added to the lines when given; the last flag is not used.
		/// </summary>
		public class LogStopwatch : IDisposable
		{
			readonly string name;
			readonly Stopwatch sw = Stopwatch.StartNew();

			public LogStopwatch(string name, object context, bool logStart, bool unused)
			{
				this.name = context == null ? name : $"{name} ({context})";
				if (logStart)
					amazon.lib.Log.Write("{0} started", this.name);
			}

			public void Dispose()
			{
				amazon.lib.Log.Write("{0} took {1} ms", name, sw.ElapsedMilliseconds);
			}
		}

		public static class LogHelper
		{
			// The folder of the log files (SLog's and amazon.lib.Log's): EVVIREL_LOGS, else a folder under the temp folder.
			internal static string Folder = Environment.GetEnvironmentVariable("EVVIREL_LOGS") ?? Path.Combine(Path.GetTempPath(), "Evvirel", "logs");

			static readonly object sync = new object();

			// Appends one timestamped line to the named log file in Folder.
			internal static void Append(string fileName, string format, object[] args)
			{
				var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {(args.Length == 0 ? format : string.Format(format, args))}{Environment.NewLine}";
				lock (sync)
				{
					Directory.CreateDirectory(Folder);
					File.AppendAllText(Path.Combine(Folder, fileName), line);
				}
			}

			public static void RequestLogFiles(Action<List<string>> answer)
			{
				answer(Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.log").ToList() : new List<string>());
			}
		}

		public static string GetValidFileName(string name)
		{
			return string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
		}

		// path relative to basePath; path itself when it is not under basePath or either is missing.
		public static string SafeMakeRelativePath(string basePath, string path)
		{
			if (string.IsNullOrEmpty(basePath) || string.IsNullOrEmpty(path))
				return path;
			var b = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			var p = Path.GetFullPath(path);
			return p.StartsWith(b, StringComparison.OrdinalIgnoreCase) ? p.Substring(b.Length) : path;
		}
	}

	public static class Extensions
	{
		public static string ToPathString(this IEnumerable<string> parts)
		{
			return string.Join("/", parts);
		}
	}
}
