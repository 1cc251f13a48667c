namespace Brimerel.MIP.Reader.Simulator.Tests
{
    using Xunit;

    public class DummySimulatorTests
    {
        [Fact]
        public void StartedAsISimulatorItAnswersVerThroughNewResponseThenStops()
        {
            using (var session = new SimulatorSession(7, "SN42"))
            {
                Assert.Equal(7, session.Simulator.ProductId);
                Assert.Equal("SN42", session.Simulator.SerialNumber);

                Assert.True(session.Simulator.SendCommand("VER\r\n"));

                const string expected = "VER\r\nVER DummySimulator 1.0 SN42\r\nVER END 0\r\n";
                Assert.Equal(expected, session.WaitFor(expected));
            }
        }
    }
}
