using System;

namespace Evvirel
{
	/// <summary>
	/// The export's progress bar: steps over Maximum elements, reported through the RPC task's
	/// progress; a cancel of the task cancels the export.
	/// </summary>
	public class ProgressBar
	{
		readonly vib.ProgressAsyncInterface progress;
		readonly Action cancelListener;
		float value;
		string info;

		public int Maximum { get; set; }
		public bool isCanceled { get; private set; }
		public amazon.lib.ResultInfo Result { get; private set; }

		public ProgressBar(vib.ProgressAsyncInterface progress)
		{
			this.progress = progress;
			cancelListener = () => isCanceled = true;
			progress?.AddCancelRequestListener(cancelListener);
		}

		public void SetInfo(string info)
		{
			this.info = info;
			Report();
		}

		public void Step(float step, string info)
		{
			value += step;
			this.info = info ?? this.info;
			Report();
		}

		public void updateCommitSceneMsg(float fraction, string message)
		{
			progress?.set(fraction, message);
		}

		public void End(amazon.lib.ResultInfo result, object data)
		{
			Result = result;
			progress?.RemoveCancelRequestListener(cancelListener);
		}

		void Report()
		{
			progress?.set(Maximum > 0 ? Math.Min(1f, value / Maximum) : 0f, info);
		}
	}
}
