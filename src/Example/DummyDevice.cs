namespace Brimerel.MIP.Reader.Simulator.Example
{
    #region Using Directives

    using System;
    using System.Globalization;
    using System.IO;
    using System.Threading;

    using Brimerel.MIP.Platform.Common;
    using Brimerel.MIP.Reader.Simulator.Interfaces;
    using Brimerel.MIP.Reader.Simulator.Support;

    #endregion

    /// <summary>
    /// Dummy device that implements the base Brimerel device simulator.
    /// </summary>
    public class DummyDevice : BrimerelDevice
    {
        #region Private Methods

        /// <summary >
        /// Test is a remote control command is required (specific commands like Version can be executed while in local mode).
        /// </summary>
        /// <param name="token">Active command token</param>
        /// <param name="commandInfo">Requested command</param>
        /// <returns>True when remote control mode is required</returns>
        private static bool IsRemoteControlModeRequired(CommandToken token, CommandInfo commandInfo)
        {
            // VER and the abort token are exempt from the remote-mode check; any other null
            // commandInfo counts as needing remote mode. The abort must run so that it clears the
            // pending abort count.
            if (IsAbortCommand(token) || (commandInfo != null && string.Equals(commandInfo.CommandName, "VER", StringComparison.InvariantCultureIgnoreCase)))
            {
                return false;
            }

            return true;
        } // IsRemoteControlModeRequired

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor for the device
        /// </summary>
        /// <param name="deviceType">Static device ID</param>
        public DummyDevice(int deviceType)
            : base(deviceType)
        {
            // nothing to do
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the simulator device controller interface.
        /// </summary>
        public override ISimulatorDeviceControl Controller => null;

        #endregion

        #region Protected Methods

        /// <summary>
        /// Serialize the object status to the stream.
        /// Can be used for backup\restore operations.
        /// </summary>
        /// <param name="output">Output stream</param>
        protected override void SerializeNonVolatileState(Stream output)
        {
            // nothing to do
        } // SerializeNonVolatileState

        /// <summary>
        /// Deserialize the object status from the stream.
        /// Can be used for backup\restore operations.
        /// </summary>
        /// <param name="input">Input stream</param>
        protected override void DeserializeNonVolatileState(Stream input)
        {
            // nothing to do
        } // DeserializeNonVolatileState

        /// <summary>
        /// Gets the default device configuration from the assembly that contains the simulator.
        /// Return null when default is not available.
        /// </summary>
        /// <returns>Stream that contains the default configuration (ini file). For example use embedded resource stream</returns>
        protected override Stream GetDefaultConfiguration()
        {
            return null;
        } // GetDefaultConfiguration

        /// <summary>
        /// Resets the state of the device - classes should override InitializeDevice and call BaseClass version first.
        /// This method can be used to init device to its default state, use of CreateResource recommended for
        /// managed or unmanaged resources. 
        /// </summary>
        protected override void InitializeState()
        {
            base.InitializeState();

            // Each reset returns the device to local mode, so the host must send VER again before
            // any other command is accepted.
            this._remoteControlMode = false;
            this._lastPeriodicAlert = DateTime.MinValue;
        } // InitializeState

        /// <summary>
        /// Method can be used to initialize the device after configuration is complete. (device type configured)
        /// </summary>
        /// <param name="deviceType">Current device type</param>
        protected override void ConfigureDevice(int deviceType)
        {
            base.ConfigureDevice(deviceType);

            // A single timer is created, so TimerIndex must stay 0; any other index would name a
            // timer that does not exist.
            CreateTimers(1);

            RegisterCommand("VER", null, null, this.ProcessVerCommand, null);
            RegisterCommand("EAK", null, null, this.ProcessEakCommand, null);
            RegisterCommand("QIT", null, null, this.ProcessQitCommand, null);
            // Only WAI has a validator and a continuation, because it is the one command that can
            // return Blocked and resume on later time slices.
            RegisterCommand("WAI", null, this.ValidateWaiArguments, this.ProcessWaiCommand, this.ContinueWaiCommand);
        } // ConfigureDevice

        /// <summary>
        /// Initializes the default device information.
        /// </summary>
        /// <param name="deviceInfo">Device information to initialize.</param>
        protected override void InitializeDefaultDeviceInfo(DeviceInfo deviceInfo)
        {
            deviceInfo.DeviceName = "DummySimulator";
            deviceInfo.EmbeddedSoftwareVersion = "1.0";
            // An empty serial number still leaves a trailing space in the VER reply, e.g.
            // "DummySimulator 1.0 ".
            deviceInfo.SerialNumber = string.Empty;
        } // InitializeDefaultDeviceInfo

        /// <summary>
        /// Asynchronous events check that can be processed even when a command is in process
        /// For example Ready\NotReady transitions and user traps.
        /// Note that this method will be called periodically after device configuration even when there is no connection.
        /// Writing responses in this method will be ignored when there is no connection.
        /// </summary>
        /// <param name="when">The date and time for these events.</param>
        protected override void ServiceAsynchronousEvents(DateTime when)
        {
            // Alerts go out only in remote mode, at most once per 3-second interval. For example,
            // entering remote mode at 10.0 s gives alerts near 13.0 s, 16.0 s and so on.
            if (this._remoteControlMode && HasElapsed(PeriodicAlertInterval, this._lastPeriodicAlert, when))
            {
                this.WriteAsyncResponse("PAL", null);
                // The stamp is the service time rather than the moment the interval ran out, so a
                // late call pushes every later alert back by the same amount.
                this._lastPeriodicAlert = when;
            }
        } // ServiceAsynchronousEvents

        /// <summary>
        /// Called after a command string is checked for correctness.
        /// Checks that the device is in remote mode if the command does not allow local mode (most commands do not allow local mode).
        /// </summary>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <param name="token">Active command token</param>
        /// <param name="commandInfo">Command information</param>
        /// <param name="continuation">True when this is called multiple times for commands with timers</param>
        protected override void PreviewCommand(OperationCancellationToken cancellationToken, CommandToken token, CommandInfo commandInfo, bool continuation)
        {
            base.PreviewCommand(cancellationToken, token, commandInfo, continuation);

            // Continuations of a blocked command skip the check, so a WAI that is already waiting
            // keeps running even if QIT has since cleared remote mode.
            if (!continuation)
            {
                // when new command check if in remote mode
                if (!this._remoteControlMode && IsRemoteControlModeRequired(token, commandInfo))
                {
                    // Cancelling here stops every command except VER and the abort while in local
                    // mode, so VER is the only way into remote mode.
                    cancellationToken.Cancel = true;
                }
            }
        } // PreviewCommand

        #endregion

        #region Methods

        /// <summary>
        /// Process a version checking command.
        /// </summary>
        /// <param name="processingInfo">Command processing information</param>
        /// <param name="continuation">True when this is a retry due to timer change</param>
        /// <param name="timeslice">Current time slice</param>
        /// <returns>Current processing status</returns>
        private CommandProcessorStatus ProcessVerCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            string data = CurrentInfo.DeviceName + " " + CurrentInfo.EmbeddedSoftwareVersion + " " + CurrentInfo.SerialNumber;
            WriteResponseData(processingInfo.CommandInfo.CommandName, data);
            // The guard keeps repeated VER commands from restarting the alert clock while already
            // in remote mode.
            if (!this._remoteControlMode)
            {
                // The alert clock starts at entry into remote mode, so the first alert waits a
                // full interval instead of firing at once from MinValue.
                this._lastPeriodicAlert = timeslice.CurrentTime;
                this._remoteControlMode = true;
            }

            return CommandProcessorStatus.Complete;
        } // ProcessVerCommand

        /// <summary>
        /// Process an enable alert polling command.
        /// </summary>
        /// <param name="processingInfo">Command processing information</param>
        /// <param name="continuation">True when this is a retry due to timer change</param>
        /// <param name="timeslice">Current time slice</param>
        /// <returns>Current processing status</returns>
        private CommandProcessorStatus ProcessEakCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            // EAK only clears pending errors and writes no data.
            ClearPendingErrors();

            return CommandProcessorStatus.Complete;
        } // ProcessEakCommand

        /// <summary>
        /// Process a quit command.
        /// </summary>
        /// <param name="processingInfo">Command processing information</param>
        /// <param name="continuation">True when this is a retry due to timer change</param>
        /// <param name="timeslice">Current time slice</param>
        /// <returns>Current processing status</returns>
        private CommandProcessorStatus ProcessQitCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            // Leaving remote mode stops the periodic alerts, and every command except VER is
            // cancelled until VER is sent again.
            this._remoteControlMode = false;

            return CommandProcessorStatus.Complete;
        } // ProcessQitCommand

        /// <summary>
        /// Validate arguments for wait command.
        /// </summary>
        /// <param name="args">Arguments used with the wait command.</param>
        /// <returns>True when arguments are valid</returns>
        private bool ValidateWaiArguments(string[] args)
        {
            // Zero or one argument is allowed. With no argument WAI queries the timer, and with
            // one it sets the timer.
            if (args.Length > 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Process wait command.
        /// </summary>
        /// <param name="processingInfo">Command processing information</param>
        /// <param name="continuation">True when this is a retry due to timer change</param>
        /// <param name="timeslice">Current time slice</param>
        /// <returns>Current processing status</returns>
        private CommandProcessorStatus ProcessWaiCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            // when wait time is specified set the timer otherwise check current status
            if (processingInfo.CommandInfo.Arguments.Length > 0)
            {
                int ms;
                // The parse uses the invariant culture so a value such as "1500" reads the same on
                // any host locale. Non-integer text completes the command with
                // InvalidParameterError and leaves the timer unchanged.
                if (!Int32.TryParse(processingInfo.CommandInfo.Arguments[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out ms))
                {
                    SetStatusCode(processingInfo, InvalidParameterError);
                    return CommandProcessorStatus.Complete;
                }

                // A negative or zero count is accepted, giving a timer that is already due.
                // Setting the timer writes no response data.
                TimeSpan remaining = TimeSpan.FromMilliseconds(ms);
                this.SetTimer(TimerIndex, timeslice.CurrentTime, remaining);
            }
            else
            {
                TimeSpan remaining;
                DateTime expireDateTime;

                bool expired;
                this.GetTimerStatus(TimerIndex, timeslice.CurrentTime, out expired, out remaining, out expireDateTime);
                // An expired status here is reported as TimerExpiredWarning with no data, which
                // also covers a timer that was never set.
                if (expired)
                {
                    // expired error on timer status check implies invalid timer
                    SetStatusCode(processingInfo, TimerExpiredWarning);
                    return CommandProcessorStatus.Complete;
                }

                // return remaining milliseconds
                int ms = (int)remaining.TotalMilliseconds;
                WriteResponseData(processingInfo.CommandInfo.CommandName, ms.ToString(CultureInfo.InvariantCulture));

                // set a timer if not complete (timers adjust after time change)
                if (remaining > TimeSpan.Zero)
                {
                    // set the context to timer index and return blocked status
                    processingInfo.Context = TimerIndex;

                    return CommandProcessorStatus.Blocked;
                }
            }

            return CommandProcessorStatus.Complete;
        } // ProcessWaiCommand

        /// <summary>
        /// Continue processing wait command.
        /// </summary>
        /// <param name="processingInfo">Command processing information</param>
        /// <param name="continuation">True when this is a retry due to timer change</param>
        /// <param name="timeslice">Current time slice</param>
        /// <returns>Current processing status</returns>
        private CommandProcessorStatus ContinueWaiCommand(CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
        {
            CommandProcessorStatus status = CommandProcessorStatus.Blocked;
            // Context must already hold a boxed int, as set by ProcessWaiCommand, or this unboxing
            // throws.
            int timerIndex = (int)processingInfo.Context;

            TimeSpan remaining;
            DateTime expireDateTime;

            bool expired;
            this.GetTimerStatus(timerIndex, timeslice.CurrentTime, out expired, out remaining, out expireDateTime);

            // when complete return success complete otherwise block processing
            if (remaining <= TimeSpan.Zero)
            {
                status = CommandProcessorStatus.Complete;
            }

            return status;
        } // ContinueWaiCommand

        #endregion

        #region Constants and Fields

        /// <summary>
        /// TimerIndex of timer to use.
        /// </summary>
        private const int TimerIndex = 0;

        /// <summary>
        /// Unknown command error code.
        /// </summary>
        private const int UnknownCommandError = 1;

        /// <summary>
        /// Invalid parameter error code.
        /// </summary>
        private const int InvalidParameterError = 2;

        /// <summary>
        /// Timer expired warning.
        /// </summary>
        private const int TimerExpiredWarning = 100;

        /// <summary>
        /// Periodic alert interval for 3 seconds.
        /// </summary>
        private static readonly TimeSpan PeriodicAlertInterval = TimeSpan.FromSeconds(3);

        /// <summary>
        /// True in remote control mode.
        /// </summary>
        private bool _remoteControlMode;

        /// <summary>
        /// Timestamp of last periodic alert message.
        /// </summary>
        private DateTime _lastPeriodicAlert = DateTime.MinValue;

        #endregion
    }
}
