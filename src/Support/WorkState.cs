/*
 * Holds the state shared between an IterativeWork and its worker. Context is fixed at
 * construction, Args is set before each step, OutputResult becomes the item's Result, and
 * Continuation carries newly created work out to WorkIterator. The helper methods build that new
 * work, store it in Continuation and return the status the worker should yield: Recurse for child
 * work and Continue for work queued at the same level.
 */
using System;
using System.Collections.Generic;


namespace Brimerel.MIP.Reader.Simulator.Support
{
	public class WorkState<TArgs>
	{
		public WorkState(object context)
		{
			Context		= context;
		}


		public object Context { get; private set; }


		public TArgs Args { get; set; }


		public object OutputResult { get; set; }


		public IterativeWork<TArgs> Continuation { get; set; }


		/// <summary>
		/// Each helper overwrites Continuation, so only the last one called during a step takes
		/// effect.
		/// </summary>
		public WorkStatus StartChildWork(WorkerCreator<TArgs> creator, object context)
		{
			if (creator == null) {
				throw new ArgumentNullException("creator");
			}

			Continuation	= CreateIterativeWork(creator, context);
			return WorkStatus.Recurse;
		}


		public WorkStatus EnqueueNextWork(WorkerCreator<TArgs> creator, object context)
		{
			if (creator == null) {
				throw new ArgumentNullException("creator");
			}

			Continuation	= CreateIterativeWork(creator, context);
			return WorkStatus.Continue;
		}


		public WorkStatus StartChildTask(TaskCreator<TArgs> creator, object context, object args)
		{
			if (creator == null) {
				throw new ArgumentNullException("creator");
			}

			Continuation	= CreateIterativeTask(creator, context, args);
			return WorkStatus.Recurse;
		}


		/// <summary>
		/// The child gets its own WorkState, so taskInfo reads the child's OutputResult rather than
		/// this one's.
		/// </summary>
		public WorkStatus StartChildTask<TResult>(TaskCreator<TArgs> creator, object context, object args, out TaskInfo<TArgs, TResult> taskInfo)
		{
			if (creator == null) {
				throw new ArgumentNullException("creator");
			}

			IterativeWork<TArgs> task	= CreateIterativeTask(creator, context, args);
			Continuation			= task;
			taskInfo				= new TaskInfo<TArgs, TResult>(task);
			return WorkStatus.Recurse;
		}


		private static IterativeWork<TArgs> CreateIterativeWork(WorkerCreator<TArgs> creator, object context)
		{
			return new IterativeWork<TArgs>(creator, context);
		}


		/// <summary>
		/// The creator, its context and its args are packed into an IterativeTaskItem used as the
		/// new item's context, because a WorkerCreator receives only the WorkState.
		/// </summary>
		private static IterativeWork<TArgs> CreateIterativeTask(TaskCreator<TArgs> creator, object context, object args)
		{
			IterativeTaskItem<TArgs> taskItem		= new IterativeTaskItem<TArgs>(creator, context, args);
			return CreateIterativeWork(CreateIterativeTaskWorker, taskItem);
		}


		/// <summary>
		/// Unpacks the item so the TaskCreator gets the child's state plus its own context and
		/// args.
		/// </summary>
		private static IEnumerable<WorkStatus> CreateIterativeTaskWorker(WorkState<TArgs> state)
		{
			IterativeTaskItem<TArgs> taskItem							= (IterativeTaskItem<TArgs>) state.Context;
			return taskItem.Creator(state, taskItem.Context, taskItem.Args);
		}


		private class IterativeTaskItem<T> {

			public IterativeTaskItem (TaskCreator<T> creator, object context, object args) {
				Creator		= creator;
				Context		= context;
				Args		= args;
			}


			public TaskCreator<T> Creator { get; private set; }


			public object Context { get; private set; }


			public object Args { get; private set; }
		}
	}
}
