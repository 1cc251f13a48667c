/*
 * Drives a starting work item and every continuation it spawns, using a RecursiveQueue so child
 * work runs in its own level before the parent resumes. Each Next call keeps stepping items with
 * the same args until one reports Blocked, or InProgress when handleInProgress is off. It returns
 * Done once the queue is exhausted.
 */
using System;


namespace Brimerel.MIP.Reader.Simulator.Support
{
	public class WorkIterator<TArgs>
	{
		private readonly	IteratorProcessingState		_processingState;


		public WorkIterator(IterativeWork<TArgs> workItem, bool handleInProgress)
		{
			if (workItem == null) {
				throw new ArgumentNullException("workItem");
			}

			_processingState	= CreateProcessingState(handleInProgress, workItem);
		}


		public bool HandleInProgress
		{
			get { return _processingState.HandleInProgress; }
		}


		/// <summary>
		/// Continue leaves the current item in place and queues its continuation behind it at the
		/// same level; Recurse hands control to the child first.
		/// </summary>
		public WorkStatus Next (TArgs args)
		{
			bool loop;

			do {
				loop					= false;

				IterativeWork<TArgs> workItem	= GetNextWorkItem(_processingState);
				if (workItem != null) {
					WorkStatus status;
					if (!ProcessWorkItem(_processingState, workItem, args, out status)) {
						return status;
					}

					loop				= true;
				}
			} while (loop);

			// Reached only when there is no current item and the queue has nothing left at any
			// level.
			return WorkStatus.Done;
		}


		private static IteratorProcessingState CreateProcessingState(bool handleInProgress, IterativeWork<TArgs> workItem)
		{
			IteratorProcessingState processingState	= new IteratorProcessingState(handleInProgress);

			processingState.WorkQueue.Enqueue(workItem);
			processingState.CurrentWorkItem	= null;

			return processingState;
		}


		private static IterativeWork<TArgs> GetNextWorkItem(IteratorProcessingState processingState)
		{
			IterativeWork<TArgs> workItem	= processingState.CurrentWorkItem;
			if (workItem != null) {
				return workItem;
			}

			IterativeWork<TArgs> nextItem;
			if(processingState.WorkQueue.TryDequeue(out nextItem)) {
				processingState.CurrentWorkItem	= nextItem;
				return nextItem;
			}

			return null;
		}


		private static bool ProcessWorkItem(IteratorProcessingState processingState, IterativeWork<TArgs> workItem, TArgs args, out WorkStatus status)
		{
			WorkStatus workStatus	= workItem.Process(args);
			switch (workStatus) {
				case WorkStatus.InProgress:
				// With handleInProgress set, an in-progress item is stepped again within the same
				// Next call instead of returning.
				if (!processingState.HandleInProgress) {
					status		= WorkStatus.InProgress;
					return false;
				}
				break;

				case WorkStatus.Blocked:
				status			= WorkStatus.Blocked;
				return false;

				case WorkStatus.Done:
				// Clearing makes the next loop dequeue new work rather than re-run a finished
				// item.
				processingState.CurrentWorkItem	= null;
				break;

				case WorkStatus.Continue:
				// Without a continuation, Continue and Recurse leave the item current, so it is
				// simply stepped again.
				if (workItem.Continuation != null) {
					processingState.WorkQueue.Enqueue(workItem.Continuation);
				}
				break;

				case WorkStatus.Recurse:
				if (workItem.Continuation != null) {
					processingState.WorkQueue.EnterNextLevel();
					processingState.WorkQueue.Enqueue(workItem.Continuation);
					// Cleared so the child is dequeued from the new level. The parent stays that
					// level's current item, and RecursiveQueue returns it again once the child
					// level empties.
					processingState.CurrentWorkItem	= null;
				}
				break;

				default:
				throw new Exception();
			}

			status	= workStatus;
			return true;
		}


		private class IteratorProcessingState {

			private readonly	RecursiveQueue<IterativeWork<TArgs>>	_workQueue		= new RecursiveQueue<IterativeWork<TArgs>>();

		
			public IteratorProcessingState(bool handleInProgress) {
				HandleInProgress	= handleInProgress;
			}


			public RecursiveQueue<IterativeWork<TArgs>> WorkQueue
			{
				get { return _workQueue; }
			}


			public bool HandleInProgress { get; private set; }


			public IterativeWork<TArgs> CurrentWorkItem { get; set; }
		}
	}
}
