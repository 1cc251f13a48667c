/*
 * Checks the base simulator's guards: Start, Stop, ReadData and WriteData throw
 * InvalidOperationException until Initialize has run, and after it WriteData still refuses null
 * with ArgumentNullException.
 */
namespace Brimerel.MIP.Reader.Simulator.Tests
{
    using System;

    using Brimerel.MIP.Reader.Simulator.Example;

    using Xunit;

    public class SimulatorBaseTests
    {
        [Fact]
        public void GuardsRefuseUseBeforeInitializeAndNullInput()
        {
            using (var simulator = new DummySimulator())
            {
                Assert.Throws<InvalidOperationException>(() => simulator.Start());
                Assert.Throws<InvalidOperationException>(() => simulator.Stop());
                Assert.Throws<InvalidOperationException>(() => simulator.ReadData());
                Assert.Throws<InvalidOperationException>(() => simulator.WriteData("VER\r\n"));

                simulator.Initialize();
                Assert.Throws<ArgumentNullException>(() => simulator.WriteData(null));
            }
        }
    }
}
