/*
 * Tests DummyDevice directly through DeviceDriver. It covers local mode before VER, the commands
 * EAK, QIT and WAI, and the periodic PAL alert. Each test starts a new device with serial number
 * SN1, which is echoed in the VER answer.
 */
namespace Brimerel.MIP.Reader.Simulator.Tests
{
    using Brimerel.MIP.Reader.Simulator.Example;

    using Xunit;

    using static DeviceDriver;

    public class DummyDeviceTests
    {
        private const string VerAnswer = "VER\r\nVER DummySimulator 1.0 SN1\r\nVER END 0\r\n";

        [Fact]
        public void VerIdentifiesTheDevice()
        {
            Assert.Equal(VerAnswer, Send(StartDevice(), "VER\r\n"));
        }

        [Fact]
        public void BeforeVerCommandsAreAnsweredWithNothing()
        {
            var device = StartDevice();

            // Before VER none of these commands gets any answer.
            Assert.Equal(string.Empty, Send(device, "EAK\r\nWAI\r\nFOO\r\n"));
            // An abort is still answered in local mode, and VER after it is not cancelled.
            Assert.Equal("ABO\r\nABO END 0\r\n" + VerAnswer, Send(device, "\u001bVER\r\n"));
            // After the VER in the previous step, EAK is answered.
            Assert.Equal("EAK\r\nEAK END 0\r\n", Send(device, "EAK\r\n"));
        }

        [Fact]
        public void EakAnswersItsEndLine()
        {
            var device = StartDevice();
            Send(device, "VER\r\n");

            Assert.Equal("EAK\r\nEAK END 0\r\n", Send(device, "EAK\r\n"));
        }

        [Fact]
        public void QitLeavesRemoteModeUntilVer()
        {
            var device = StartDevice();
            Send(device, "VER\r\n");

            Assert.Equal("QIT\r\nQIT END 0\r\n", Send(device, "QIT\r\n"));
            // After QIT, EAK goes unanswered again until the next VER.
            Assert.Equal(string.Empty, Send(device, "EAK\r\n"));
            Assert.Equal(VerAnswer + "EAK\r\nEAK END 0\r\n", Send(device, "VER\r\nEAK\r\n"));
        }

        [Fact]
        public void WaiSetsQueriesAndWaitsOnTheTimer()
        {
            var device = StartDevice();
            Send(device, "VER\r\n");

            // A bare WAI with no timer set ends at once with 100 in its END line, and a
            // non-numeric argument ends with 2.
            Assert.Equal("WAI\r\nWAI END 100\r\n", Send(device, "WAI\r\n"));
            Assert.Equal("WAI\r\nWAI END 2\r\n", Send(device, "WAI x\r\n"));
            // After WAI 200 sets the timer, a bare WAI writes 200 and does not end in this
            // Execute; PumpUntil waits for its END line.
            Assert.Equal("WAI\r\nWAI END 0\r\nWAI\r\nWAI 200\r\n", Send(device, "WAI 200\r\nWAI\r\n"));
            Assert.Equal("WAI END 0\r\n", PumpUntil(device, "WAI END 0\r\n"));
        }

        [Fact]
        public void AnyOtherCommandCompletesAndABlankLineIsIgnored()
        {
            var device = StartDevice();
            Send(device, "VER\r\n");

            Assert.Equal("FOO\r\nFOO END 0\r\n", Send(device, "FOO bar\r\n"));
            // A blank line gives no output at all.
            Assert.Equal(string.Empty, Send(device, "\r\n"));
        }

        [Fact]
        public void PeriodicAlertComesAfterThreeSecondsInRemoteMode()
        {
            var device = StartDevice();
            Send(device, "VER\r\nWAI 2000\r\nWAI\r\n");

            // The 2 s timer runs out before the first alert is due.
            Assert.Equal("WAI END 0\r\nPAL\r\n", PumpUntil(device, "PAL\r\n"));
        }

        private static DummyDevice StartDevice()
        {
            var device = new DummyDevice(1) { SerialNumber = "SN1" };
            device.Start();
            return device;
        }
    }
}
