namespace Brimerel.MIP.Reader.Simulator.Support
{
    /// <summary>
    /// Pending task execution.
    /// </summary>
    public enum PendingAction
    {
        /// <summary>
        /// No pending execution.
        /// </summary>
        None,
        /// <summary>
        /// Process next step.
        /// </summary>
        Process,
        /// <summary>
        /// Shutdown the task.
        /// </summary>
        Stop,
        /// <summary>
        /// Process continuation of current yield.
        /// </summary>
        ProcessContinuation,
        /// <summary>
        /// Recurse current yield.
        /// </summary>
        RecurseContinuation,
    } // PendingAction
}
