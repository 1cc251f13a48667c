// Stand-in for the instrument platform's Brimerel.MIP.Platform.Domain: the simulator plug-in
// interface, with only the members that src/ implements.
namespace Brimerel.MIP.Platform.Domain
{
    using System;

    /// <summary>
    /// A simulated instrument as the platform loads it.
    /// </summary>
    public interface ISimulator : IDisposable
    {
        event EventHandler<CommunicationMessageEventArgs> NewResponse;

        event EventHandler<CommunicationMessageEventArgs> CommunicationError;

        short ProductId { get; }

        string SerialNumber { get; }

        ISimulatorController Controller { get; }

        bool Start(short productId, string serialNumber);

        void Stop();

        bool SendCommand(string command);

        bool Abort();

        void SetProperty(string name, string value);

        string GetProperty(string name);
    }

    /// <summary>
    /// Controller of a simulator; src/ uses it only as a type.
    /// </summary>
    public interface ISimulatorController
    {
    }
}
