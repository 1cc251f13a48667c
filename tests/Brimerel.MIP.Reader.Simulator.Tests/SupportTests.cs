/*
 * Unit tests for the support helpers: well-to-point mapping in MeasurementPointArray, cycling in
 * ResultProvider, range and saturation in ResultGenerator, and the levels of RecursiveQueue.
 */
namespace Brimerel.MIP.Reader.Simulator.Tests
{
    using System;

    using Brimerel.MIP.Reader.Simulator.Support;

    using Xunit;

    public class SupportTests
    {
        [Fact]
        public void MeasurementPointArrayMapsWellsToPointsWithinBounds()
        {
            // 3 × 2 wells of 2 × 2 points each make an array 6 points wide and 4 high, so x = 6 is
            // out of range.
            var array = new MeasurementPointArray(3, 2, 2, 2);

            // x = wellX × 2 + pointX = 2 × 2 + 1 = 5 and y = 1 × 2 + 0 = 2, and
            // GetMeasurementPoint inverts this.
            array.GetArrayPoint(2, 1, 1, 0, out var x, out var y);
            Assert.Equal((5, 2), (x, y));
            array.GetMeasurementPoint(5, 2, out var wellX, out var wellY, out var pointX, out var pointY);
            Assert.Equal((2, 1, 1, 0), (wellX, wellY, pointX, pointY));

            // The bounds include both ends: well 1 covers points 2 to 3 on each axis.
            array.GetWellBounds(1, 1, out var xMin, out var yMin, out var xMax, out var yMax);
            Assert.Equal((2, 2, 3, 3), (xMin, yMin, xMax, yMax));

            Assert.False(array.ContainsActiveMeasurementPoints(1, 1));
            // Point (1, 1) of well (1, 1) is array point (3, 3), which makes that well active
            // while well (2, 1) stays inactive.
            array[1, 1, 1, 1] = true;
            Assert.True(array[3, 3]);
            Assert.True(array.ContainsActiveMeasurementPoints(1, 1));
            Assert.False(array.ContainsActiveMeasurementPoints(2, 1));

            // A row of seven values is accepted when the value past the width of 6 is false; a
            // true there throws ArgumentException.
            array.SetRowValues(0, new[] { true, false, false, false, false, false, false });
            Assert.True(array[0, 0]);
            Assert.Throws<ArgumentException>(() => array.SetRowValues(0, new[] { false, false, false, false, false, false, true }));
            Assert.Throws<ArgumentOutOfRangeException>(() => array[6, 0]);
        }

        [Fact]
        public void ResultProviderCyclesAndGivesNullWhenEmpty()
        {
            var provider = new ResultProvider();
            Assert.Null(provider.GetResult());

            // Results come back in order and start over from the first after the last.
            provider.SetResults(new[] { 1.0, 2.0 });
            Assert.Equal(1.0, provider.GetResult().Value);
            Assert.Equal(2.0, provider.GetResult().Value);
            Assert.Equal(1.0, provider.GetResult().Value);

            provider.ClearResults();
            Assert.Null(provider.GetResult());
        }

        [Fact]
        public void ResultGeneratorStaysInRangeAndAppliesItsSaturationSelector()
        {
            // The selector decides Saturated from each value, here true only above 15.
            var generator = new ResultGenerator(10, 20, value => value > 15);

            for (int i = 0; i < 100; i++)
            {
                var result = generator.GetResult();
                Assert.InRange(result.Value, 10, 20);
                Assert.Equal(result.Value > 15, result.Saturated);
            }
        }

        [Fact]
        public void RecursiveQueueReturnsTheParentItemAgainAfterAChildLevel()
        {
            var queue = new RecursiveQueue<string>();
            queue.Enqueue("a");
            queue.Enqueue("b");

            Assert.True(queue.TryDequeue(out var item));
            Assert.Equal("a", item);

            // Items enqueued after EnterNextLevel come first; once that level is empty, the parent
            // item "a" comes back before "b".
            queue.EnterNextLevel();
            queue.Enqueue("child");
            Assert.True(queue.TryDequeue(out item));
            Assert.Equal("child", item);

            Assert.True(queue.TryDequeue(out item));
            Assert.Equal("a", item);
            Assert.True(queue.TryDequeue(out item));
            Assert.Equal("b", item);
            Assert.False(queue.TryDequeue(out _));
        }
    }
}
