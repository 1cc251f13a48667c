// Stand-in for the instrument platform's Brimerel.MIP.Platform.Common: only the member src/ calls.
namespace Brimerel.MIP.Platform.Common
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Task helpers of the platform.
    /// </summary>
    public static class TaskHelper
    {
        /// <summary>
        /// Waits until the task has finished; a task that ended cancelled or faulted does not throw.
        /// </summary>
        /// <param name="task">The task to wait for.</param>
        public static void SafeWaitCancelableTask(Task task)
        {
            try
            {
                task.Wait();
            }
            catch (AggregateException)
            {
                // cancelled or faulted: the task has finished all the same
            }
        }
    }
}
