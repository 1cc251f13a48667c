/*
 * Tests the shared device framework through TestDevice, using DeviceDriver's Send (write input,
 * run one Execute, read the output) and PumpUntil for answers that come only after simulated
 * waits. Each test starts its own device, so no device state carries over between tests. The TZ
 * variable and the temporary configuration folder are restored or deleted at the end. The expected
 * strings show the line format: the command name echoed, data lines with that name in front, and
 * an END line that carries the status code.
 */
namespace Brimerel.MIP.Reader.Simulator.Tests
{
    using System;
    using System.IO;

    using Xunit;

    using static DeviceDriver;

    public class BrimerelDeviceTests
    {
        [Fact]
        public void CommandLinesEndAtCrOrLfAndAnEscapeAborts()
        {
            var device = StartDevice();

            // CR, LF and CRLF each end one command, and a CRLF pair ends only one line, not a line
            // followed by an empty command.
            Assert.Equal("FOO\r\nFOO END 0\r\nBAR\r\nBAR END 0\r\nBAZ\r\nBAZ END 0\r\n", Send(device, "FOO\rBAR\nBAZ\r\n"));

            // A line without its terminator stays buffered and gives no output until a later write
            // completes it, so "FO" and then "O\r\n" run FOO.
            Assert.Equal(string.Empty, Send(device, "FO"));
            Assert.Equal("FOO\r\nFOO END 0\r\n", Send(device, "O\r\n"));

            // The escape drops the unfinished "BAR" and is answered as ABO, and the input after it
            // is parsed as usual.
            Assert.Equal("ABO\r\nABO END 0\r\nBAZ\r\nBAZ END 0\r\n", Send(device, "BAR\u001bBAZ\r\n"));
        }

        [Fact]
        public void RegistrationsIgnoreCaseAndReplaceAndMaxCommandsPerServiceLimitsEachExecute()
        {
            var device = StartDevice();

            // "ver" reaches the handler registered as "Ver", and the echo keeps the case as typed;
            // "Test" comes from InitializeDefaultDeviceInfo.
            Assert.Equal("ver\r\nver Test\r\nver END 0\r\n", Send(device, "ver\r\n"));
            // "dup" was registered after "DUP", so its "second" handler has replaced the first.
            Assert.Equal("DUP\r\nDUP second\r\nDUP END 0\r\n", Send(device, "DUP\r\n"));

            // With one command per Execute, BAR stays queued after FOO, and the next Send with
            // empty input runs it.
            device.MaxCommandsPerService = 1;
            Assert.Equal("FOO\r\nFOO END 0\r\n", Send(device, "FOO\nBAR\n"));
            Assert.Equal("BAR\r\nBAR END 0\r\n", Send(device, string.Empty));
        }

        [Fact]
        public void StatusCodesReportTheMostSevereGroupAndRepeatErrorsUntilCleared()
        {
            var device = StartDevice();

            // By TestDevice's grouping 1 is Other and 5 a warning, so the warning is reported.
            Assert.Equal("ERR\r\nERR END 5\r\n", Send(device, "ERR 1 5\r\n"));
            // 9 is an error and outranks the warning 5.
            Assert.Equal("ERR\r\nERR END 9\r\n", Send(device, "ERR 1 5 9\r\n"));
            // The error 9 is reported again on the next command because nothing has cleared it
            // yet.
            Assert.Equal("FOO\r\nFOO END 9\r\n", Send(device, "FOO\r\n"));
            // EAK ends with 0 and clears the pending error, so the FOO after it also ends with 0.
            Assert.Equal("EAK\r\nEAK END 0\r\nFOO\r\nFOO END 0\r\n", Send(device, "EAK\r\nFOO\r\n"));

            // With SuppressCommandErrors set, ERR ends with 0 even though its codes 5 and 9 would
            // be a warning and an error.
            device.SuppressCommandErrors = true;
            Assert.Equal("ERR\r\nERR END 0\r\n", Send(device, "ERR 5 9\r\n"));

            // SetNextStatus affects only the next command: the first FOO ends with 7 and the
            // second with 0.
            device.SetNextStatus(7);
            Assert.Equal("FOO\r\nFOO END 7\r\nFOO\r\nFOO END 0\r\n", Send(device, "FOO\r\nFOO\r\n"));
        }

        [Fact]
        public void IterativeCommandsAnswerAfterSimulatedTimeHasPassed()
        {
            var device = StartDevice();

            // ITR writes its first line in the first Execute and then waits 200 ms, so its END
            // line only comes out of later pumping.
            Assert.Equal("ITR\r\nITR 1\r\n", Send(device, "ITR\r\n"));
            Assert.Equal("ITR 2\r\nITR END 0\r\n", PumpUntil(device, "ITR END 0\r\n"));

            // The 200 ms child wait ends within the 400 ms limit of the timed task, so TIM reports
            // "in time".
            Assert.Equal("TIM\r\n", Send(device, "TIM 400 200\r\n"));
            Assert.Equal("TIM in time\r\nTIM END 0\r\n", PumpUntil(device, "TIM END 0\r\n"));

            // Here the 400 ms child wait outlasts the 200 ms limit, so TIM reports "late".
            Assert.Equal("TIM\r\n", Send(device, "TIM 200 400\r\n"));
            Assert.Equal("TIM late\r\nTIM END 0\r\n", PumpUntil(device, "TIM END 0\r\n"));

            // The local wall clock goes back an hour, as when daylight saving time ends.
            var zone = Environment.GetEnvironmentVariable("TZ");
            try
            {
                // The device starts an hour ahead of UTC and then runs with UTC, and the FOO
                // answer shows that commands still complete after the jump.
                SetTimeZone("Etc/GMT-1");
                device = StartDevice();
                SetTimeZone("Etc/GMT");
                Assert.Equal("FOO\r\nFOO END 0\r\n", Send(device, "FOO\r\n"));
            }
            finally
            {
                // Runs even when an assertion fails; if TZ was unset, passing null removes the
                // variable again.
                SetTimeZone(zone);
            }
        }

        [Fact]
        public void DirtyStateIsSavedOnStopAndLoadedOnTheNextStart()
        {
            // A new GUID folder for each run keeps runs apart, and the whole folder is deleted at
            // the end.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Test.ini");

            var first = StartDevice(path);
            Assert.Equal("GET\r\nGET initial\r\nGET END 0\r\n", Send(first, "GET\r\n"));

            // The first change is saved at once; the second, within the auto-save interval, on Stop.
            first.AutoSaveConfigurationInterval = TimeSpan.FromHours(1);
            Send(first, "SET 1\r\nSET 2\r\n");
            // Stop writes the still dirty value 2, and a second device given the same path loads
            // it instead of "initial".
            first.Stop();

            Assert.Equal("GET\r\nGET 2\r\nGET END 0\r\n", Send(StartDevice(path), "GET\r\n"));

            Directory.Delete(Path.GetDirectoryName(path), true);
        }

        [Fact]
        public void HelpersParseConvertAndKeepTheClock()
        {
            // "1F" is 31, and the bits come least significant first, so five true entries are
            // followed by three false ones in an array of 8.
            Assert.True(TestDevice.ParseHexMask("1F", out var bits));
            Assert.Equal(new[] { true, true, true, true, true, false, false, false }, bits);
            Assert.False(TestDevice.ParseHexMask("1G", out _));

            // The date is read as day.month.year, so "1.2.2020" is 1 February 2020, and a date
            // without a year is refused.
            Assert.True(TestDevice.ParseDateTime("1.2.2020", "3:04:05", out var dateTime));
            Assert.Equal(new DateTime(2020, 2, 1, 3, 4, 5), dateTime);
            Assert.False(TestDevice.ParseDateTime("1.2", "3:04:05", out _));

            // 1.25 × 10 = 12.5, which comes out as 13.
            Assert.Equal(13u, TestDevice.ToInteger(1.25m, 10));

            var device = StartDevice();
            var when = DateTime.Now;
            // A newly started device clock reads 1 January 2000.
            Assert.Equal(new DateTime(2000, 1, 1), device.GetClock(when));
            device.SetClock(new DateTime(2024, 5, 6, 7, 8, 9), when);
            // The clock runs on from the value it was set to: 5 s after when it reads 7:08:09 + 5
            // s = 7:08:14.
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 14), device.GetClock(when.AddSeconds(5)));
        }

        private static void SetTimeZone(string zone)
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            // TimeZoneInfo caches the local zone, so clearing the cache makes the new TZ take
            // effect.
            TimeZoneInfo.ClearCachedData();
        }

        private static TestDevice StartDevice(string configurationFilePath = null)
        {
            // Tests that pass no path leave ConfigurationFilePath null.
            var device = new TestDevice { ConfigurationFilePath = configurationFilePath };
            device.Start();
            return device;
        }
    }
}
