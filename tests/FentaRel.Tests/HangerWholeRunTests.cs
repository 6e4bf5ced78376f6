/*
 * Checks HangerWholeRunLayout.Build, which lays supports along runs of pipe segments joined
 * through neighbour ids and returns offsets per segment. It also checks CoverageError, which
 * judges given support points against a whole run. Each segment runs along X at height 10 with a 6
 * ft span, and a neighbour id of 0 leaves that end unjoined.
 */
using System.Collections.Generic;
using System.Linq;
using FentaRel.Services.Hangers;
using Xunit;
using P = FentaRel.Services.Hangers.HangerRunLayout.Point;

namespace FentaRel.Tests
{
    public class HangerWholeRunTests
    {
        static HangerRunLayout.Segment Pipe(long id, double from, double to, long start = 0, long end = 0) =>
            new HangerRunLayout.Segment { Id = id, Start = new P(from, 0, 10), End = new P(to, 0, 10), Key = "CW", Span = 6, StartNeighbour = start, EndNeighbour = end };

        /// <summary>
        /// Rounding to six places lets exact arrays be compared.
        /// </summary>
        static double[] Offsets(HangerRunLayout.Plan plan, long id) => plan.Offsets[id].Select(o => System.Math.Round(o, 6)).ToArray();

        [Fact]
        public void AWholeRunSpacesSupportsOneSpanApartAndSharesTheSpareAtTheEnds()
        {
            var plan = HangerWholeRunLayout.Build(new[] { Pipe(1, 0, 20) }, null, null);
            Assert.True(plan.WholeRun);
            // 20 ft holds three 6 ft spans, or 18 ft, and the 2 ft spare is split 1 ft to each
            // end.
            Assert.Equal(new[] { 1.0, 7, 13, 19 }, Offsets(plan, 1));
            var even = HangerWholeRunLayout.Build(new[] { Pipe(1, 0, 20) }, null, new HangerWholeRunLayout.Options { Even = true });
            // Even spacing divides 20 ft into four 5 ft bays with a support in the middle of each.
            Assert.Equal(new[] { 2.5, 7.5, 12.5, 17.5 }, Offsets(even, 1));
            var joined = HangerWholeRunLayout.Build(new[] { Pipe(1, 0, 10, end: 2), Pipe(2, 10, 20, start: 1) }, null, null);
            Assert.Equal(new[] { 1.0, 7 }, Offsets(joined, 1));
            // The joined segments are laid out as one 20 ft run, so id 2's offsets 3 and 9 are the
            // run's 13 and 19 less its 10 ft start.
            Assert.Equal(new[] { 3.0, 9 }, Offsets(joined, 2));
            Assert.Same(joined.WholeRuns[1], joined.WholeRuns[2]);
        }

        [Fact]
        public void RetainedSupportsAreKeptAndCoverageIsCheckedOnTheWholeRun()
        {
            var retained = new Dictionary<long, List<P>> { [1] = new List<P> { new P(0.5, 0, 10), new P(5.5, 0, 10) } };
            var plan = HangerWholeRunLayout.Build(new[] { Pipe(1, 0, 12) }, retained, null);
            // The retained supports at 0.5 and 5.5 stay, and only 11.5 is added, one span past 5.5
            // and 0.5 ft from the end.
            Assert.Equal(new[] { 11.5 }, Offsets(plan, 1));
            var run = plan.WholeRuns[1];
            Assert.Null(HangerWholeRunLayout.CoverageError(run, new[] { new P(11.5, 0, 10) }, out _));
            // Passing no points returns a review message with the hosting segment id 1, while a
            // point at 13, beyond the 12 ft pipe, is reported as outside.
            Assert.Contains("review", HangerWholeRunLayout.CoverageError(run, new P[0], out var hosts));
            Assert.Equal(new long[] { 1 }, hosts);
            Assert.Contains("outside", HangerWholeRunLayout.CoverageError(run, new[] { new P(13, 0, 10) }, out _));
        }
    }
}
