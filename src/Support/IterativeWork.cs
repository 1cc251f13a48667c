/*
 * Runs a worker sequence one step per Process call, treating each yielded WorkStatus as the
 * outcome of that step. The worker is created on the first Process call by passing the shared
 * WorkState to the creator delegate, so Args set by that call are already visible to it. The same
 * WorkState carries the result and any continuation back out. Internal state moves NotInitialized,
 * then InProgress, then Complete, and once complete every later Process returns Done without
 * touching the worker.
 */
using System;
using System.Collections.Generic;


namespace Brimerel.MIP.Reader.Simulator.Support
{
	/// <summary>
	/// Represents a work item which can be iteratively processed.
	/// </summary>
	/// <typeparam name="TArgs">
	/// The type of argument data passed to the work.
	/// </typeparam>
	public class IterativeWork<TArgs>
	{
		private readonly	WorkerCreator<TArgs>	_workerCreator;
		/// <summary>
		/// Shared with the worker for its whole life; Args and Continuation are rewritten on every
		/// Process call.
		/// </summary>
		private readonly	WorkState<TArgs>		_processingState;

		private	WorkerState							_currentState;
		/// <summary>
		/// Null until the first Process call creates it.
		/// </summary>
		private	IEnumerator<WorkStatus>				_worker;
		private	WorkStatus							_lastStatus			= WorkStatus.Unknown;
		/// <summary>
		/// Starts as Process, so a fresh item reports that it should be run.
		/// </summary>
		private	PendingAction						_pendingAction		= PendingAction.Process;


		public IterativeWork (WorkerCreator<TArgs> creator, object context)
		{
			if (creator == null) {
				throw new ArgumentNullException("creator");
			}

			_workerCreator		= creator;
			_processingState	= new WorkState<TArgs>(context);
		}


		public bool IsComplete
		{
			get {
				if (_currentState == WorkerState.Complete) {
					return true;
				}

				return false;
			}
		}


		public PendingAction PendingAction
		{
			get { return _pendingAction; }
		}


		public IterativeWork<TArgs> Continuation
		{
			get { return _processingState.Continuation; }
		}


		public object Result
		{
			get { return _processingState.OutputResult; }
		}


		public WorkStatus Process (TArgs args)
		{
			_processingState.Args			= args;
			// Cleared so that Continuation reflects only what the worker set during this call's
			// step, not an earlier one.
			_processingState.Continuation	= null;		// Reset created continuations.

			// Process the work item until the processing result isn't
			// WorkStatus.Unknown.
			WorkStatus status;
			// Initialization returns Unknown, so the first call falls straight through to one
			// worker step. A worker that itself yields Unknown is stepped again within the same
			// call.
			do {
				WorkerState nextState;
				status			= ProcessState(_currentState, out nextState);
				_currentState	= nextState;
			} while (status == WorkStatus.Unknown);

			_lastStatus		= status;
			_pendingAction	= GetPendingAction(status);
			return status;
		}


		/// <summary>
		/// Throws ArgumentOutOfRangeException for any status not listed, after _lastStatus has
		/// already been recorded.
		/// </summary>
		private static PendingAction GetPendingAction (WorkStatus status)
		{
			switch (status) {
			case WorkStatus.InProgress:
			case WorkStatus.Blocked:
				return PendingAction.Process;

			case WorkStatus.Done:
				return PendingAction.Stop;

			case WorkStatus.Continue:
				return PendingAction.ProcessContinuation;

			case WorkStatus.Recurse:
				return PendingAction.RecurseContinuation;

			default:
				throw new ArgumentOutOfRangeException("status");
			}
		}


		private WorkStatus ProcessState (WorkerState state, out WorkerState nextState)
		{
			switch (state) {
			case WorkerState.InProgress:
				return ProcessInProgressState(out nextState);

			case WorkerState.NotInitialized:
				InitializeWork();
				nextState	= WorkerState.InProgress;
				return WorkStatus.Unknown;

			case WorkerState.Complete:
				nextState	= WorkerState.Complete;
				return WorkStatus.Done;

			default:
				throw new ArgumentOutOfRangeException("state");
			}
		}


		private WorkStatus ProcessInProgressState (out WorkerState nextState)
		{
			WorkStatus status			= DoWork();
			if (status == WorkStatus.Done) {
				nextState	= WorkerState.Complete;
				return WorkStatus.Done;
			}

			nextState	= WorkerState.InProgress;
			return status;
		}


		private void InitializeWork ()
		{
			// Called once, when leaving NotInitialized.
			_worker	= _workerCreator(_processingState).GetEnumerator();
		}


		private WorkStatus DoWork ()
		{
			IEnumerator<WorkStatus> worker	= _worker;
			if (worker.MoveNext()) {
				return worker.Current;
			}

			// An exhausted enumerator counts as Done, which moves the item to Complete.
			return WorkStatus.Done;
		}


		private enum WorkerState
		{
			NotInitialized,
			InProgress,
			Complete
		}
	}
}
