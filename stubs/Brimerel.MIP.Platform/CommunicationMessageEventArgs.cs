// Stand-in for the instrument platform's Brimerel.MIP.Platform.Domain: only the members src/ calls.
namespace Brimerel.MIP.Platform.Domain
{
    using System;

    /// <summary>
    /// Direction of a communication message.
    /// </summary>
    public enum CommunicationMessageType
    {
        ControllerToNode,
    }

    /// <summary>
    /// A message that passed between the platform and an instrument.
    /// </summary>
    public class CommunicationMessageEventArgs : EventArgs
    {
        public string Message { get; set; }

        public CommunicationMessageType Type { get; set; }
    }
}
