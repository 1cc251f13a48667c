/*
 * Tests DummySimulator through the ISimulator interface. SimulatorSession starts the simulator,
 * collects the NewResponse messages that arrive on the simulator's thread and waits for the
 * expected text. The tests cover the identity given to Start, Abort during a blocked WAI, and the
 * property store.
 */
namespace Brimerel.MIP.Reader.Simulator.Tests
{
    using System;

    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Reader.Simulator.Example;

    using Xunit;

    public class DummySimulatorTests
    {
        private const string VerAnswer = "VER\r\nVER DummySimulator 1.0 SN1\r\nVER END 0\r\n";

        [Fact]
        public void StartedAsISimulatorItAnswersVerThroughNewResponseThenStops()
        {
            using (var session = new SimulatorSession(7, "SN42"))
            {
                Assert.Equal(7, session.Simulator.ProductId);
                Assert.Equal("SN42", session.Simulator.SerialNumber);

                // SendCommand returns true at once, and the answer arrives later, so the test
                // waits for it with WaitFor.
                Assert.True(session.Simulator.SendCommand("VER\r\n"));

                const string expected = "VER\r\nVER DummySimulator 1.0 SN42\r\nVER END 0\r\n";
                Assert.Equal(expected, session.WaitFor(expected));
            }
        }

        [Fact]
        public void AbortEndsABlockedWaiWithoutItsEndLine()
        {
            // The same check runs for two ways of aborting: calling Abort and then sending EAK, or
            // an escape inside the input, which also drops the unfinished FOO.
            var aborts = new Action<ISimulator>[]
            {
                simulator =>
                {
                    Assert.True(simulator.Abort());
                    simulator.SendCommand("EAK\r\n");
                },
                simulator => simulator.SendCommand("FOO\u001bEAK\r\n"),
            };

            foreach (var abort in aborts)
            {
                using (var session = new SimulatorSession(1, "SN1"))
                {
                    session.Simulator.SendCommand("VER\r\nWAI 5000\r\nWAI\r\n");
                    // Waits until the bare WAI has written 5000, so the abort comes while that
                    // command is blocked.
                    session.WaitFor("WAI 5000\r\n");

                    abort(session.Simulator);

                    const string after = "ABO\r\nABO END 0\r\nEAK\r\nEAK END 0\r\n";
                    // The blocked WAI gets no END line, and ABO follows straight after its data
                    // line.
                    Assert.Equal(VerAnswer + "WAI\r\nWAI END 0\r\nWAI\r\nWAI 5000\r\n" + after, session.WaitFor(after));
                }
            }
        }

        [Fact]
        public void PropertiesRoundTripAndNullRemovesThem()
        {
            using (ISimulator simulator = new DummySimulator())
            {
                simulator.SetProperty("Color", "Blue");
                Assert.Equal("Blue", simulator.GetProperty("Color"));

                // Setting null removes the property, so reading it returns null.
                simulator.SetProperty("Color", null);
                Assert.Null(simulator.GetProperty("Color"));
            }
        }
    }
}
