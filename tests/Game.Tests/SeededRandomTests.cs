/*
 * Checks that SeededRandom is repeatable for a given seed and that its ranges stay within their
 * bounds.
 */
using System.Linq;
using Xunit;

namespace Game.Tests
{
    public class SeededRandomTests
    {
        [Fact]
        public void OneSeedGivesOneSequence()
        {
            var a = new SeededRandom(42);
            var b = new SeededRandom(42);
            var c = new SeededRandom(43);

            float[] first = Enumerable.Range(0, 20).Select(_ => a.NextFloat()).ToArray();
            float[] second = Enumerable.Range(0, 20).Select(_ => b.NextFloat()).ToArray();
            float[] other = Enumerable.Range(0, 20).Select(_ => c.NextFloat()).ToArray();

            Assert.Equal(first, second);
            Assert.NotEqual(first, other);
            // The two generators have made the same number of draws from the same seed, so their
            // internal state matches too.
            Assert.Equal(a.State, b.State);
        }

        [Fact]
        public void RangesStayInsideTheirBounds()
        {
            var random = new SeededRandom(7);
            // The upper bound is exclusive, so NextInt(3, 8) yields 3 to 7.
            var ints = Enumerable.Range(0, 2000).Select(_ => random.NextInt(3, 8)).ToList();
            var floats = Enumerable.Range(0, 2000).Select(_ => random.NextFloat()).ToList();

            Assert.All(ints, i => Assert.InRange(i, 3, 7));
            // Over 2000 draws, each of the five values shows up at least once.
            Assert.Equal(new[] { 3, 4, 5, 6, 7 }, ints.Distinct().OrderBy(i => i));
            Assert.All(floats, f => Assert.True(f >= 0f && f < 1f));
            // Chance(0) is false and Chance(1) is true for this generator.
            Assert.False(random.Chance(0f));
            Assert.True(random.Chance(1f));
        }
    }
}
