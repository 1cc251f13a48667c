/*
 * Base for a simulated device that runs a fixed life cycle and exchanges strings with its host
 * through two queues. Start initializes the device, loads saved non-volatile state, stamps a UTC
 * start time, resets state and starts it. Stop stops the device, saves state only if it is marked
 * dirty, deinitializes it and clears the start time. Between the two, the host calls Execute
 * repeatedly, which hands control to the subclass's ServiceDevice. The host enqueues input with
 * WriteData and drains output with ReadData, while the subclass drains input with ReadInputData
 * and queues output with WriteOutputData, which also raises NewOutputData; each queue has its own
 * lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Reader.Simulator.Interfaces;

namespace Brimerel.MIP.Reader.Simulator
{
    public abstract class SimulatorDeviceBase : ISimulatorDevice, IDisposable
    {
        /// <summary>
        /// Each queue has its own lock, so host writes to the input queue do not contend with
        /// readers of the output queue.
        /// </summary>
        private readonly object _inputDataLock = new object();
        private readonly object _outputDataLock = new object();
        private readonly Queue<string> _inputDataPipe = new Queue<string>();
        private readonly Queue<string> _outputDataPipe = new Queue<string>();

        private readonly int _deviceType;
        private bool _disposed;
        /// <summary>
        /// Set by SetDirtyState and cleared after a successful load or save; Stop writes the
        /// configuration only while it is set.
        /// </summary>
        private bool _hasDirtyState;
        /// <summary>
        /// Null while not started; ResetDevice sets it and Stop clears it, which drives IsStarted,
        /// StartTime and GetUptime.
        /// </summary>
        private DateTime? _startTime;

        protected SimulatorDeviceBase(int deviceType)
        {
            _deviceType = deviceType;
        }

        ~SimulatorDeviceBase()
        {
            Dispose(false);
        }

        public event EventHandler NewOutputData;

        public string SerialNumber { get; set; }

        public string ConfigurationFilePath { get; set; }

        public abstract ISimulatorDeviceControl Controller { get; }

        protected int DeviceType
        {
            get
            {
                return _deviceType;
            }
        }

        protected bool HasDirtyState
        {
            get
            {
                return _hasDirtyState;
            }
        }

        protected bool IsStarted
        {
            get
            {
                if (_startTime.HasValue)
                {
                    return true;
                }

                return false;
            }
        }

        protected DateTime StartTime
        {
            get
            {
                var startTime = _startTime;

                if (startTime.HasValue)
                {
                    return startTime.Value;
                }

                return DateTime.MinValue;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Start()
        {
            // Configuration is loaded before ResetDevice, so InitializeState runs after any saved
            // state has been deserialized.
            InitializeDevice(DeviceType);
            LoadConfiguration();
            ResetDevice(DateTime.UtcNow);
            StartDevice();
        }

        public void Stop()
        {
            // Saving happens after StopDevice but before DeinitializeDevice, so serialization runs
            // against a stopped but still initialized device.
            StopDevice();
            SaveConfiguration();
            DeinitializeDevice();
            _startTime = null;
        }

        public bool Execute(CancellationToken cancellationToken)
        {
            return ServiceDevice(cancellationToken);
        }

        /// <summary>
        /// Drains the whole output queue in one call and concatenates the items in order; for
        /// example, queued "A" and "B" return "AB" and leave the queue empty, and an empty queue
        /// gives an empty string rather than null.
        /// </summary>
        public string ReadData()
        {
            var retVal = string.Empty;
            bool success;

            lock (_outputDataLock)
            {
                success = ReadAllData(_outputDataPipe, out retVal);
            }

            return success ? retVal : string.Empty;
        }

        public void WriteData(string item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            lock (_inputDataLock)
            {
                // The preview hook runs inside the input lock before the item is queued, so
                // overrides see items in write order and nothing can read the item yet.
                PreviewInputData(item);
                EnqueueInputData(item);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        protected virtual void SerializeNonVolatileState(Stream output)
        {
        }

        protected virtual void DeserializeNonVolatileState(Stream input)
        {
        }

        protected virtual Stream GetDefaultConfiguration()
        {
            return null;
        }

        protected virtual void OnConfigurationLoaded()
        {
        }

        protected virtual void OnConfigurationSaved()
        {
        }

        protected virtual void PreviewInputData(string item)
        {
        }

        protected abstract void InitializeDevice(int deviceType);

        protected abstract void DeinitializeDevice();

        protected abstract void InitializeState();

        protected abstract void StartDevice();

        protected abstract void StopDevice();

        protected abstract bool ServiceDevice(CancellationToken cancellationToken);

        protected void SetDirtyState()
        {
            _hasDirtyState = true;
        }

        protected bool LoadConfiguration()
        {
            var path = ConfigurationFilePath;

            // An unset path or a missing file is not an error: it returns true and leaves the
            // state untouched.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return true;
            }

            return LoadConfiguration(path);
        }

        protected bool SaveConfiguration()
        {
            // Nothing is written unless the state is dirty and a path is set; both of these cases
            // report success.
            if (HasDirtyState)
            {
                var path = ConfigurationFilePath;

                if (!string.IsNullOrEmpty(path))
                {
                    return SaveConfiguration(path);
                }
            }

            return true;
        }

        protected bool LoadConfiguration(string path)
        {
            var success = false;

            // Open failures, for example a locked or unreadable file, are caught here and reported
            // as false; LoadNonVolatileState already turns deserialization errors into false.
            try
            {
                using (var configurationFile = GetConfigurationFile(path))
                {
                    success = LoadNonVolatileState(configurationFile);
                    configurationFile.Close();
                }
            }
            catch (Exception)
            {
                success = false;
            }

            return success;
        }

        protected bool SaveConfiguration(string path)
        {
            var success = false;

            try
            {
                // File.Create replaces an existing file, so the old configuration is truncated
                // before the new state is serialized.
                using (var configurationFile = CreateConfigurationFile(path))
                {
                    success = SaveNonVolatileState(configurationFile);
                    configurationFile.Flush();
                    configurationFile.Close();
                }
            }
            catch (Exception)
            {
                success = false;
            }

            return success;
        }

        protected bool LoadDefaultConfiguration()
        {
            var success = false;

            try
            {
                using (var configurationFile = GetDefaultConfiguration())
                {
                    if (configurationFile != null)
                    {
                        success = LoadNonVolatileState(configurationFile);
                        configurationFile.Close();
                    }
                    else
                    {
                        success = true;
                    }
                }
            }
            catch (Exception)
            {
                success = false;
            }

            return success;
        }

        protected bool LoadNonVolatileState(Stream input)
        {
            try
            {
                DeserializeNonVolatileState(input);
                // The dirty flag is cleared and the hook is called only after deserialization
                // returns; a throwing deserializer leaves the flag as it was and yields false.
                _hasDirtyState = false;
                OnConfigurationLoaded();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        protected bool SaveNonVolatileState(Stream output)
        {
            try
            {
                SerializeNonVolatileState(output);
                _hasDirtyState = false;
                OnConfigurationSaved();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Difference from the recorded start time; Start records UTC, so pass a UTC time: started
        /// at 10:00:00 and queried at 10:00:05 gives five seconds. When not started it gives
        /// TimeSpan.Zero.
        /// </summary>
        protected TimeSpan GetUptime(DateTime when)
        {
            var startTime = _startTime;

            if (startTime.HasValue)
            {
                return when - startTime.Value;
            }

            return TimeSpan.Zero;
        }

        /// <summary>
        /// Restarts the uptime clock before InitializeState, so the state setup can already read
        /// StartTime.
        /// </summary>
        protected void ResetDevice(DateTime started)
        {
            _startTime = started;
            InitializeState();
        }

        protected void ClearInputData()
        {
            lock (_inputDataLock)
            {
                ClearInputDataPipe();
            }
        }

        protected void ClearOutputData()
        {
            lock (_outputDataLock)
            {
                ClearOutputDataPipe();
            }
        }

        protected string ReadInputData()
        {
            var retVal = string.Empty;
            bool success;

            lock (_inputDataLock)
            {
                success = ReadAllData(_inputDataPipe, out retVal);
            }

            return success ? retVal : string.Empty;
        }

        protected void WriteOutputData(string item)
        {
            lock (_outputDataLock)
            {
                EnqueueOutputData(item);
            }

            // Raised outside the lock, so a handler that calls ReadData finds the item already
            // queued and does not hold up other writers.
            OnNewOutputData();
        }

        private static Stream GetConfigurationFile(string path)
        {
            return File.OpenRead(path);
        }

        private static Stream CreateConfigurationFile(string path)
        {
            // Path.GetDirectoryName gives an empty string for a bare file name; in that case no
            // folder is created and the file is written to the current directory.
            var folderPath = Path.GetDirectoryName(path);

            if (!string.IsNullOrEmpty(folderPath) && !Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            return File.Create(path);
        }

        private static void EnqueueItem(Queue<string> queue, string item)
        {
            queue.Enqueue(item);
        }

        /// <summary>
        /// Returns false with a null item on an empty queue instead of letting Queue.Dequeue throw.
        /// </summary>
        private static bool DequeueItem(Queue<string> queue, out string item)
        {
            if (queue.Count > 0)
            {
                item = queue.Dequeue();
                return true;
            }
            else
            {
                item = null;
                return false;
            }
        }

        private static bool ReadAllData(Queue<string> queue, out string data)
        {
            var builder = new StringBuilder();
            string item;

            while (DequeueItem(queue, out item))
            {
                builder.Append(item);
            }

            // Success depends on the joined length, not the item count: a queue holding only empty
            // strings is drained yet reports false, and callers turn that into string.Empty.
            if (builder.Length > 0)
            {
                data = builder.ToString();
                return true;
            }

            data = null;
            return false;
        }

        private void OnNewOutputData()
        {
            EventHelper.RaiseEvent(NewOutputData, this);
        }

        private void ClearInputDataPipe()
        {
            _inputDataPipe.Clear();
        }

        private void ClearOutputDataPipe()
        {
            _outputDataPipe.Clear();
        }

        private void EnqueueInputData(string item)
        {
            EnqueueItem(_inputDataPipe, item);
        }

        private bool DequeueInputData(out string item)
        {
            return DequeueItem(_inputDataPipe, out item);
        }

        private void EnqueueOutputData(string item)
        {
            EnqueueItem(_outputDataPipe, item);
        }

        private bool DequeueOutputData(out string item)
        {
            return DequeueItem(_outputDataPipe, out item);
        }
    }
}
