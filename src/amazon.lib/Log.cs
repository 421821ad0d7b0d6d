/*
 * Writes log lines through the shared log helper and describes how an operation ended: a Result
 * kind, with an optional message and data object.
 */
namespace amazon.lib
{
	public static class Log
	{
		// Appends one line to amazon.lib.log in the log folder (vib.Utils.LogHelper.Folder).
		public static void Write(string format, params object[] args)
		{
			vib.Utils.LogHelper.Append("amazon.lib.log", format, args);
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

		/// <summary>
		/// Canceled and Error both count as not ok.
		/// </summary>
		public bool IsOk => result == Result.Ok;
	}
}
