/*
 * Connects the test commands to the framework. ConfigureDevice registers each name with a handler,
 * and the simple handlers write data through WriteResponseData and return Complete. The two work
 * commands build a generator with CreateWorkIterator on their first call and resume it through
 * ProcessIterativeCommand on each later timeslice. The only non-volatile state is the string
 * _value, which InitializeNonVolatileState sets and the serializers write and read as plain text.
 * Static and instance wrappers make protected helpers reachable from the tests.
 */
namespace Brimerel.MIP.Reader.Simulator.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    using Brimerel.MIP.Reader.Simulator.Interfaces;
    using Brimerel.MIP.Reader.Simulator.Support;

    /// <summary>
    /// A small device as a device author writes one, reaching the framework's rules that the Dummy
    /// device does not: codes 5 to 8 are warnings and 9 and up errors; ERR reports its arguments as
    /// status codes, EAK clears pending errors, SET stores a saved value and GET writes it, ITR
    /// waits 200 ms between two data lines, TIM runs a child wait (second argument, ms) as a timed
    /// task (first argument, ms) and writes whether it finished in time.
    /// </summary>
    internal sealed class TestDevice : BrimerelDevice
    {
        /// <summary>
        /// The saved value: "initial" until SET changes it, and carried between starts through the
        /// configuration file.
        /// </summary>
        private string _value;

        public TestDevice()
            : base(0)
        {
        }

        public override ISimulatorDeviceControl Controller => null;

        public static bool ParseHexMask(string value, out bool[] bits) => TryParseHexMask(value, out bits);

        public static bool ParseDateTime(string date, string time, out DateTime result) => TryParseDateTime(date, time, out result);

        public static uint ToInteger(decimal value, int conversionFactor) => ConvertToInteger(value, conversionFactor);

        public DateTime GetClock(DateTime when) => GetInternalClock(when);

        public void SetClock(DateTime value, DateTime when) => SetInternalClock(value, when);

        public void SetNextStatus(params int[] statusCodes) => SetNextCommandStatus(statusCodes);

        protected override void InitializeDefaultDeviceInfo(DeviceInfo deviceInfo)
        {
            deviceInfo.DeviceName = "Test";
        }

        /// <summary>
        /// Left empty, so this device writes nothing unprompted.
        /// </summary>
        protected override void ServiceAsynchronousEvents(DateTime when)
        {
        }

        /// <summary>
        /// For example, 4 is Other, 5 to 8 are warnings, and 9 or more are errors.
        /// </summary>
        protected override StatusCodeType GetStatusCodeType(int statusCode)
        {
            if (statusCode >= 9)
            {
                return StatusCodeType.Error;
            }

            return statusCode >= 5 ? StatusCodeType.Warning : StatusCodeType.Other;
        }

        protected override void ConfigureDevice(int deviceType)
        {
            base.ConfigureDevice(deviceType);

            RegisterCommand("Ver", null, null, (info, continuation, timeslice) => Write(info, CurrentInfo.DeviceName), null);
            // Registered before "dup", which replaces it, so DUP answers "second".
            RegisterCommand("DUP", null, null, (info, continuation, timeslice) => Write(info, "first"), null);
            RegisterCommand("dup", null, null, (info, continuation, timeslice) => Write(info, "second"), null);
            RegisterCommand("ERR", null, null, ProcessErrCommand, null);
            RegisterCommand("EAK", null, null, ProcessEakCommand, null);
            RegisterCommand("SET", null, null, ProcessSetCommand, null);
            RegisterCommand("GET", null, null, (info, continuation, timeslice) => Write(info, _value), null);
            // The same method serves as both the first and the continuation handler, and it tells
            // the two calls apart by the continuation flag.
            RegisterCommand("ITR", null, null, ProcessWorkCommand, ProcessWorkCommand);
            RegisterCommand("TIM", null, null, ProcessWorkCommand, ProcessWorkCommand);
        }

        protected override void InitializeNonVolatileState(int deviceType)
        {
            _value = "initial";
        }

        protected override void SerializeNonVolatileState(Stream output)
        {
            // Flush pushes the text into output, and the writer is not disposed, so output is not
            // closed here.
            var writer = new StreamWriter(output);
            writer.Write(_value);
            writer.Flush();
        }

        protected override void DeserializeNonVolatileState(Stream input)
        {
            // Everything left in the stream becomes the value, so an empty stream gives an empty
            // string.
            _value = new StreamReader(input).ReadToEnd();
        }

        /// <summary>
        /// TIM's child worker has a single step: a wait for the TimeSpan passed as args.
        /// </summary>
        private static IEnumerable<WorkStatus> ChildWait(WorkState<Timeslice> state, object context, object args)
        {
            yield return StartWaitDurationTask(state, (CommandProcessingInfo)context, (TimeSpan)args);
        }

        /// <summary>
        /// Invariant culture, so "400" is 400 ms in any locale; text that is not a number makes
        /// int.Parse throw.
        /// </summary>
        private static TimeSpan Milliseconds(string value) => TimeSpan.FromMilliseconds(int.Parse(value, CultureInfo.InvariantCulture));

        private CommandProcessorStatus Write(CommandProcessingInfo info, string data)
        {
            WriteResponseData(info.CommandInfo.CommandName, data);
            return CommandProcessorStatus.Complete;
        }

        private CommandProcessorStatus ProcessErrCommand(CommandProcessingInfo info, bool continuation, Timeslice timeslice)
        {
            foreach (var argument in info.CommandInfo.Arguments)
            {
                // Each argument becomes a status code, and the framework reports the most severe
                // one; an argument that is not a number throws.
                SetStatusCode(info, int.Parse(argument, CultureInfo.InvariantCulture));
            }

            return CommandProcessorStatus.Complete;
        }

        private CommandProcessorStatus ProcessEakCommand(CommandProcessingInfo info, bool continuation, Timeslice timeslice)
        {
            ClearPendingErrors();
            return CommandProcessorStatus.Complete;
        }

        private CommandProcessorStatus ProcessSetCommand(CommandProcessingInfo info, bool continuation, Timeslice timeslice)
        {
            // Only the first argument is stored, and SetDirtyState marks the state for saving.
            _value = info.CommandInfo.Arguments[0];
            SetDirtyState();
            return CommandProcessorStatus.Complete;
        }

        private CommandProcessorStatus ProcessWorkCommand(CommandProcessingInfo info, bool continuation, Timeslice timeslice)
        {
            if (!continuation)
            {
                WorkerCreator<Timeslice> worker = info.RegistrationName == "ITR" ? IterateWork : TimedWork;
                // The iterator is created only on the first call and kept in info, so that
                // continuation calls resume it instead of restarting.
                info.WorkIterator = CreateWorkIterator(worker, info);
            }

            return ProcessIterativeCommand(info, timeslice);
        }

        private IEnumerable<WorkStatus> IterateWork(WorkState<Timeslice> state)
        {
            var info = (CommandProcessingInfo)state.Context;
            WriteResponseData("ITR", "1");
            yield return StartWaitDurationTask(state, info, TimeSpan.FromMilliseconds(200));
            WriteResponseData("ITR", "2");
        }

        private IEnumerable<WorkStatus> TimedWork(WorkState<Timeslice> state)
        {
            var info = (CommandProcessingInfo)state.Context;
            var args = info.CommandInfo.Arguments;
            TaskInfo<Timeslice, bool> taskInfo;
            // args[1] is the child wait and args[0] the time limit, so "TIM 400 200" waits 200 ms
            // within 400 ms and GetResult gives true, written as "in time".
            yield return StartTimedTask(state, info, ChildWait, Milliseconds(args[1]), Milliseconds(args[0]), out taskInfo);
            WriteResponseData("TIM", taskInfo.GetResult() ? "in time" : "late");
        }
    }
}
