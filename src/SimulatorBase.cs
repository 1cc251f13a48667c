/*
 * Hosts one simulated device on a long-running background task and exposes its data queues and
 * string settings to callers. Initialize asks the subclass factory for a device of the current
 * DeviceType, copies SerialNumber onto it and builds an unstarted task tied to a fresh
 * cancellation source. Start, Stop, ReadData and WriteData throw InvalidOperationException until
 * Initialize has run. Once started, the task calls InitializeService, then ServiceDevice, and
 * finally DeinitializeService, telling it whether the run ended normally. Stop only requests
 * cancellation, while Dispose cancels, waits for the task and then disposes task, device and token
 * source in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Reader.Simulator.Interfaces;

namespace Brimerel.MIP.Reader.Simulator
{
    public abstract class SimulatorBase : IDisposable
    {
        protected static readonly string ConfigurationFileFolderPathPropertyName = "ConfigurationFileFolderPath";
        protected static readonly string ConfigurationFileNamePropertyName = "ConfigurationFileName";

        /// <summary>
        /// Free-form settings from SetProperty; the default comparer makes keys case-sensitive, and
        /// a cleared key is removed rather than stored as null.
        /// </summary>
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();
        private bool _disposed;
        private int _deviceType;
        private ISimulatorDevice _device;
        private CancellationTokenSource _cancellationTokenSource;
        private Task _simulatorTask;
        private DateTime? _startedTimestamp;

        protected SimulatorBase()
        {
            // NOP
        }

        /// <summary>
        /// Finalizer path: disposing is false, so only the disposed flag is set and no task or
        /// device is touched.
        /// </summary>
        ~SimulatorBase()
        {
            Dispose(false);
        }

        public bool IsStarted
        {
            get
            {
                return _startedTimestamp.HasValue;
            }
        }

        public int DeviceType
        {
            get
            {
                return _deviceType;
            }
            set
            {
                // Zero is accepted; the value only reaches a device at the next Initialize.
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException();
                }

                _deviceType = value;
            }
        }

        /// <summary>
        /// Copied onto the device by Initialize, so later changes do not reach an existing device.
        /// </summary>
        public string SerialNumber { get; set; }

        protected bool IsInitialized
        {
            get
            {
                if (_device != null)
                {
                    return true;
                }

                return false;
            }
        }

        protected ISimulatorDeviceControl ControllerInstance
        {
            get
            {
                return _device.Controller;
            }
        }

        protected virtual string DefaultConfigurationFileName
        {
            get
            {
                return "DefaultConfig.ini";
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Each call replaces the device, token source and task; the previous device and token
        /// source are disposed.
        /// </summary>
        public void Initialize()
        {
            _device?.Dispose();
            _cancellationTokenSource?.Dispose();

            _device = CreateNewSimulatorDevice();

            var tokenSource = new CancellationTokenSource();

            _cancellationTokenSource = tokenSource;
            // The task is created unstarted so Start can launch it later, and it is bound to this
            // source's token.
            _simulatorTask = CreateSimulatorTask(tokenSource.Token);
        }

        public void LoadSettings()
        {
        }

        public void SaveSettings()
        {
        }

        public void Start()
        {
            if (_simulatorTask == null)
            {
                throw new InvalidOperationException();
            }

            // The timestamp is recorded before the task runs, so IsStarted is already true while
            // the service thread starts up; a Task can be started only once, so a second Start
            // needs a new Initialize first.
            _startedTimestamp = DateTime.Now;

            _simulatorTask.Start();
        }

        public void Stop()
        {
            if (_simulatorTask == null)
            {
                throw new InvalidOperationException();
            }

            // Cancellation is requested without waiting; the service thread stops at its next
            // cancellation check or when Execute observes the token.
            StopSimulator(false);
        }

        public string ReadData()
        {
            if (_device == null)
            {
                throw new InvalidOperationException();
            }

            return ReadDeviceData();
        }

        public void WriteData(string item)
        {
            if (_device == null)
            {
                throw new InvalidOperationException();
            }

            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            WriteDeviceData(item);
        }

        /// <summary>
        /// A null value removes the name, so GetProperty then returns null for it; an empty value
        /// is stored as it is.
        /// </summary>
        public void SetProperty(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException();
            }

            if (value != null)
            {
                SetPropertyValue(name, value);
            }
            else
            {
                ClearPropertyValue(name);
            }
        }

        public string GetProperty(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException();
            }

            return GetPropertyValue(name);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Cancel first so the service loop begins unwinding, then wait explicitly before
                // disposing anything it still uses.
                StopSimulator(false);

                if (_simulatorTask != null)
                {
                    TaskHelper.SafeWaitCancelableTask(_simulatorTask);

                    _simulatorTask.Dispose();
                    _simulatorTask = null;
                }

                // The device is disposed after the task has been waited on, and the token source
                // last because the task was created with its token.
                if (_device != null)
                {
                    _device.Dispose();
                    _device = null;
                }

                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
            }

            _disposed = true;
        }

        /// <summary>
        /// Runs on the service thread before the loop; an exception here still leads to
        /// DeinitializeService, with normalShutdown false.
        /// </summary>
        protected virtual void InitializeService(ISimulatorDevice device, CancellationToken cancellationToken)
        {
            device.Start();
        }

        protected virtual void DeinitializeService(ISimulatorDevice device, bool normalShutdown)
        {
            device.Stop();
        }

        /// <summary>
        /// Calls Execute back to back, with no pause, until it returns false; cancellation raised
        /// by the token or by Execute propagates to DeviceServiceThread, which treats it as a
        /// normal end.
        /// </summary>
        protected virtual bool ServiceDevice(ISimulatorDevice device, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                bool hasWorkDone;

                do
                {
                    hasWorkDone = device.Execute(cancellationToken);
                }
                while (hasWorkDone);
            }
            catch (OperationCanceledException)
            {
                throw;
            }

            return true;
        }

        protected void SetPropertyValue(string name, string value)
        {
            _properties[name] = value;
        }

        protected string GetPropertyValue(string name)
        {
            if (_properties.TryGetValue(name, out var value))
            {
                return value;
            }

            return null;
        }

        protected void ClearPropertyValue(string name)
        {
            _properties.Remove(name);
        }

        /// <summary>
        /// Joins the folder and name lookups; with neither property set, the result is the entry
        /// assembly's directory joined with DefaultConfigurationFileName, which is
        /// DefaultConfig.ini unless overridden.
        /// </summary>
        protected string GetConfigurationFilePath()
        {
            var folderPath = GetConfigurationFileFolderPath();
            var fileName = GetConfigurationFileName();

            return Path.Combine(folderPath, fileName);
        }

        protected string GetConfigurationFileFolderPath()
        {
            var value = GetPropertyValue(ConfigurationFileFolderPathPropertyName);

            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }

            var location = Assembly.GetEntryAssembly().Location;
            return Path.GetDirectoryName(location);
        }

        protected string GetConfigurationFileName()
        {
            var value = GetPropertyValue(ConfigurationFileNamePropertyName);

            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }

            return DefaultConfigurationFileName;
        }

        protected string ReadDeviceData()
        {
            return _device.ReadData();
        }

        protected void WriteDeviceData(string item)
        {
            var device = _device;

            if (device != null)
            {
                device.WriteData(item);
            }
        }

        /// <summary>
        /// Runs as the task body; its state object is the cancellation token passed in
        /// CreateSimulatorTask. The device is captured once, so the whole run uses one instance.
        /// Cancellation leaves normal true, any other exception sets it false, and the finally
        /// block passes that flag to DeinitializeService.
        /// </summary>
        private void DeviceServiceThread(object obj)
        {
            var token = (CancellationToken)obj;
            var device = _device;

            var normal = true;

            try
            {
                InitializeService(device, token);
                normal = ServiceDevice(device, token);
                return;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                normal = false;
                return;
            }
            finally
            {
                DeinitializeService(device, normal);
            }
        }

        private Task CreateSimulatorTask(CancellationToken cancellationToken)
        {
            // LongRunning hints that the task should get a dedicated thread, since the service
            // loop can block for the whole run.
            return new Task(DeviceServiceThread, cancellationToken, cancellationToken, TaskCreationOptions.LongRunning);
        }

        private ISimulatorDevice CreateNewSimulatorDevice()
        {
            var device = CreateSimulatorDevice(_deviceType);

            device.SerialNumber = SerialNumber;

            return device;
        }

        /// <summary>
        /// Does nothing before Initialize; waitUntilCompleted adds a wait on the task after the
        /// cancellation request.
        /// </summary>
        private void StopSimulator(bool waitUntilCompleted)
        {
            if (_cancellationTokenSource == null)
            {
                return;
            }

            _cancellationTokenSource.Cancel();

            if (waitUntilCompleted)
            {
                TaskHelper.SafeWaitCancelableTask(_simulatorTask);
            }
        }

        protected abstract ISimulatorDevice CreateSimulatorDevice(int deviceType);
    }
}
