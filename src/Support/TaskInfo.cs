/*
 * Gives typed access to a task's result, which can be read only once the task's worker has run to
 * completion.
 */
using System;


namespace Brimerel.MIP.Reader.Simulator.Support
{
	public class TaskInfo<TArgs, TResult>
	{
		private readonly	IterativeWork<TArgs>	_task;


		public TaskInfo (IterativeWork<TArgs> task)
		{
			if (task == null) {
				throw new ArgumentNullException("task");
			}

			_task		= task;
		}


		public IterativeWork<TArgs> Task
		{
			get { return _task; }
		}


		public bool IsComplete
		{
			get { return _task.IsComplete; }
		}


		/// <summary>
		/// Throws InvalidOperationException before completion; the cast throws if Result does not
		/// hold a TResult.
		/// </summary>
		public TResult GetResult ()
		{
			if (!_task.IsComplete) {
				throw new InvalidOperationException();
			}

			return (TResult) _task.Result;
		}
	}
}
