/*
 * Holds a task's progress value and message, its current operation with complete and total counts,
 * and the listeners for cancel requests. set stores the new state under a lock and, when a report
 * is due, calls the subclass's doUpdate outside that lock. Get and GetOperation return the stored
 * values without taking the lock.
 */
using System;
using System.Collections.Generic;

namespace vib
{
	public interface ProgressAsyncInterface
	{
		float Threshold { get; set; }
		void AddCancelRequestListener(Action listener);
		void RemoveCancelRequestListener(Action listener);
		void CancelRequest();
		void set(float value, string message);
		float Get(out string message);
		void setOperation(string operation, long complete, long total);
		string GetOperation(out long complete, out long total);
	}

	/// <summary>
	/// Progress of a task: set reports (doUpdate) when the message changes or the value moves by
	/// more than Threshold; a negative Threshold reports every set. Update runs on the caller's thread.
	/// </summary>
	public abstract class ProgressAsyncBase : ProgressAsyncInterface
	{
		protected Action<ProgressAsyncInterface> update;
		protected float value;
		protected float value_reported;
		protected string message;
		string operation;
		long complete, total;
		readonly List<Action> cancelListeners = new List<Action>();

		public float Threshold { get; set; } = 0.01f;
		public bool TaskEnded { get; set; }

		protected ProgressAsyncBase(Action<ProgressAsyncInterface> update, bool isMainThreadUpdate)
		{
			this.update = update;
		}

		protected abstract void doUpdate();

		public void AddCancelRequestListener(Action listener)
		{
			lock (cancelListeners) cancelListeners.Add(listener);
		}

		public void RemoveCancelRequestListener(Action listener)
		{
			lock (cancelListeners) cancelListeners.Remove(listener);
		}

		public void CancelRequest()
		{
			Action[] listeners;
			// Copying under the lock and calling outside it means a listener that adds or removes
			// listeners does not change the list being walked.
			lock (cancelListeners) listeners = cancelListeners.ToArray();
			foreach (var listener in listeners)
				listener();
		}

		public void set(float value, string message)
		{
			bool report;
			lock (this)
			{
				// With Threshold 0.01 and value_reported 0.50, setting 0.505 under the same
				// message reports nothing, while 0.52 or a new message reports.
				report = message != this.message || Math.Abs(value - value_reported) > Threshold;
				this.value = value;
				this.message = message;
			}
			// doUpdate runs after the lock is released, so its work does not hold up other threads
			// calling set.
			if (report)
				doUpdate();
		}

		public float Get(out string message)
		{
			message = this.message;
			return value;
		}

		public void setOperation(string operation, long complete, long total)
		{
			this.operation = operation;
			this.complete = complete;
			this.total = total;
		}

		public string GetOperation(out long complete, out long total)
		{
			complete = this.complete;
			total = this.total;
			return operation;
		}
	}
}
