namespace Brimerel.MIP.Reader.Simulator.Example
{
    #region Using Directives

    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using Brimerel.MIP.Platform.Common;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Reader.Simulator.Interfaces;

    #endregion

    /// <summary>
    /// Simulator interface implementation for the dummy device simulator.
    /// </summary>
    public class DummySimulator : IntervalSimulator, ISimulator
    {
        /// <summary>
        /// Response processing thread.
        /// </summary>
        private Task _responseTask;
        /// <summary>
        /// The empty handler means the event field is never null, so raising it needs no null
        /// check.
        /// </summary>
        private event EventHandler<CommunicationMessageEventArgs> _communicationErrorInternal = (x, y) => {

        };

        /// <summary>
        /// Create a new instance of a dummy simulator device.
        /// </summary>
        public DummySimulator()
        {
            // nothing to do
        } // DummySimulator

        private event EventHandler<CommunicationMessageEventArgs> _newResponseInternal;
        /// <summary>
        /// This is implemented explicitly, so callers reach NewResponse only through the ISimulator
        /// interface.
        /// </summary>
        event EventHandler<CommunicationMessageEventArgs> ISimulator.NewResponse
        {
            add { this._newResponseInternal += value; }
            remove { this._newResponseInternal -= value; }
        }

        event EventHandler<CommunicationMessageEventArgs> ISimulator.CommunicationError
        {
            add { this._communicationErrorInternal += value; }
            remove { this._communicationErrorInternal -= value; }
        }

        /// <summary >
        /// Simulated product ID.
        /// </summary>
        short ISimulator.ProductId => (short)DeviceType;

        /// <summary >
        /// Simulated serial number.
        /// </summary>
        string ISimulator.SerialNumber => SerialNumber;

        /// <summary >
        /// Simulator controller (null)
        /// </summary>
        ISimulatorController ISimulator.Controller => null;

        /// <summary >
        /// Simulated default configuration filename.
        /// </summary>
        protected override string DefaultConfigurationFileName => "DummySimulator.ini";

        /// <summary >
        /// Start the simulator.
        /// </summary>
        /// <param name="productId">Product ID to simulate</param>
        /// <param name="serialNumber">Serial number</param>
        /// <returns>True when started</returns>
        bool ISimulator.Start(short productId, string serialNumber)
        {
            // The product ID and serial number must be assigned before Initialize so that the
            // device is created for this type and serial.
            DeviceType = productId;
            SerialNumber = serialNumber;

            Initialize();
            Start();

            return true;
        } // ISimulator.Start

        /// <summary>
        /// Stop the simulator.
        /// <para>Do not throw exceptions in this method as cleanup could be affected.</para>
        /// </summary>
        void ISimulator.Stop()
        {
            Stop();
        } // ISimulator.Stop

        /// <summary>
        /// Send a command to the simulator.
        /// </summary>
        /// <param name="command">A full command string.</param>
        /// <returns>True when sent</returns>
        bool ISimulator.SendCommand(string command)
        {
            // The command is passed to the device as-is and always reports success, so parse
            // errors come back only as device responses.
            WriteDeviceData(command);
            return true;
        }

        /// <summary>
        /// Abort an ongoing command on the simulator.
        /// </summary>
        /// <returns>True when sent</returns>
        bool ISimulator.Abort()
        {
            // Aborting writes the device's abort character on the same channel as ordinary commands
            // rather than using a separate signal.
            WriteDeviceData(AbortCommand);
            return true;
        }

        /// <summary>
        /// Set a custom property for the simulator.
        /// </summary>
        /// <param name="name">Name of property to set</param>
        /// <param name="value">Property value</param>
        void ISimulator.SetProperty(string name, string value)
        {
            this.SetProperty(name, value);
        }

        /// <summary>
        /// Get a custom property for the simulator.
        /// </summary>
        /// <param name="name">Name of property to get</param>
        /// <returns>Value of the property</returns>
        string ISimulator.GetProperty(string name)
        {
            return this.GetProperty(name);
        }

        /// <summary>
        /// Clean up resources for this instance
        /// </summary>
        /// <param name="disposing">True when deallocating managed objects as well as unmanaged resources</param>
        protected override void Dispose(bool disposing)
        {
            // release managed resources (tasks)
            base.Dispose(disposing);
            if (disposing)
            {
                if (this._responseTask != null)
                {
                    // The task is waited on before Dispose, because disposing a Task that has not
                    // finished throws.
                    TaskHelper.SafeWaitCancelableTask(this._responseTask);
                    this._responseTask.Dispose();
                    this._responseTask = null;
                }
            }
        } // Dispose

        /// <summary>
        /// Create a simulated device
        /// </summary>
        /// <param name="deviceType">static device ID</param>
        /// <returns>A simulated device</returns>
        protected override ISimulatorDevice CreateSimulatorDevice(int deviceType)
        {
            // create a Dummy device
            return new DummyDevice(deviceType) { ConfigurationFilePath = this.GetConfigurationFilePath() };
        } // CreateSimulatorDevice

        /// <summary>
        /// Initialize service for start.
        /// </summary>
        /// <param name="device">Simulated device</param>
        /// <param name="cancellationToken">Cancellation token</param>
        protected override void InitializeService(ISimulatorDevice device, CancellationToken cancellationToken)
        {
            base.InitializeService(device, cancellationToken);

            // start the response thread
            this._responseTask = new Task(this.ResponseThread, cancellationToken, cancellationToken, TaskCreationOptions.LongRunning);
            this._responseTask.Start();
        }

        /// <summary>
        /// Shutdown the service. (clean up resources)
        /// </summary>
        /// <param name="device">Simulated Device</param>
        /// <param name="normalShutdown">True for normal shutdown, false for emergency shutdown</param>
        protected override void DeinitializeService(ISimulatorDevice device, bool normalShutdown)
        {
            base.DeinitializeService(device, normalShutdown);

            // wait for the response thread to complete
            if (this._responseTask != null)
            {
                // The task is only waited on here, not disposed or cleared; Dispose releases it
                // later.
                TaskHelper.SafeWaitCancelableTask(this._responseTask);
            }
        }

        /// <summary>
        /// Response processing thread.
        /// </summary>
        /// <param name="obj">Cancellation token in the form of an object.</param>
        private void ResponseThread(object obj)
        {
            CancellationToken cancellationToken = (CancellationToken)obj;

            for (; ; )
            {
                // wait a limited amount of time for available device data, timeout, and check for cancel
                cancellationToken.ThrowIfCancellationRequested();

                string response = this.ReadDeviceData();
                // An empty read means no data, so no event is raised. A null return from
                // ReadDeviceData would throw here.
                if (response.Length > 0)
                {
                    this.OnNewResponse(response);
                }

                // The 100 ms pause bounds polling to about ten reads a second. It also batches
                // whatever output builds up in the meantime into a single read.
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Raise new responses event after successful polling response
        /// </summary>
        /// <param name="response">New response bytes</param>
        private void OnNewResponse(string response)
        {
            CommunicationMessageEventArgs args = new CommunicationMessageEventArgs();
            args.Message = response;
            // Device output is labelled ControllerToNode so that hosts see it as traffic coming
            // from the instrument.
            args.Type = CommunicationMessageType.ControllerToNode;

            EventHelper.RaiseEvent(this._newResponseInternal, this, args);
        } // OnNewResponse

        #region Fields

        /// <summary>
        /// Abort command.
        /// </summary>
        private static readonly string AbortCommand = BrimerelDevice.AbortCommand;

        #endregion
    }
}
