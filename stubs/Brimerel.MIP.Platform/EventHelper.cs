// Stand-in for the instrument platform's Brimerel.MIP.Platform.Common: only the members src/ calls.
namespace Brimerel.MIP.Platform.Common
{
    using System;

    /// <summary>
    /// Event raising helpers of the platform.
    /// </summary>
    public static class EventHelper
    {
        /// <summary>
        /// Raises the event when it has handlers.
        /// </summary>
        public static void RaiseEvent(EventHandler handler, object sender)
        {
            handler?.Invoke(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Raises the event with its arguments when it has handlers.
        /// </summary>
        public static void RaiseEvent<T>(EventHandler<T> handler, object sender, T args)
        {
            handler?.Invoke(sender, args);
        }
    }
}
