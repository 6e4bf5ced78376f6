/*
 * Tests HangerAlternateSpacing.Fill, which adds hangers between fixed ones along a run so that no
 * gap exceeds the span. Run builds a 6 ft-span input whose only placeable interval keeps 0.5 ft
 * clear of each end. The predicate passed to Fill decides which positions are workable. Covered
 * then checks the merged positions for span, separation and end coverage, while refused inputs
 * raise InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaRel.Services.Hangers;
using Xunit;
using Spacing = FentaRel.Services.Hangers.HangerAlternateSpacing;

namespace FentaRel.Tests
{
    public class HangerAlternateSpacingTests
    {
        static Spacing.Input Run(double length, params double[] existing) => new Spacing.Input
        {
            Length = length, Span = 6, Fixed = existing,
            Places = new List<HangerWholeRunLayout.Interval> { new HangerWholeRunLayout.Interval(0.5, length - 0.5) }
        };

        // Every gap within the span and both free ends within half a span of the run ends.
        static void Covered(double length, IEnumerable<double> existing, Spacing.Result result)
        {
            var all = existing.Concat(result.Added).OrderBy(s => s).ToList();
            Assert.Empty(result.Shorts);
            Assert.True(all[0] <= 3 + 1e-9 && all[all.Count - 1] >= length - 3 - 1e-9);
            Assert.All(all.Zip(all.Skip(1), (a, b) => b - a), gap => Assert.InRange(gap, Spacing.Separation - 1e-9, 6 + 1e-9));
        }

        [Fact]
        public void WideGapsAreFilledWithTheFewestWorkableHangers()
        {
            // The 18 ft gap between 1 and 19 needs two hangers to make three 6 ft gaps, placed at
            // 7 and 13.
            Assert.Equal(new[] { 7.0, 13 }, Spacing.Fill(Run(20, 1, 19), x => true).Added);
            var avoided = Spacing.Fill(Run(20, 1, 19), x => x < 6.6 || x > 12.3);
            Assert.All(avoided.Added, x => Assert.False(x >= 6.6 && x <= 12.3));
            Covered(20, new[] { 1.0, 19 }, avoided);
            Covered(20, new double[0], Spacing.Fill(Run(20), x => true));
            Covered(20, new[] { 10.0 }, Spacing.Fill(Run(20, 10), x => true));
        }

        [Fact]
        public void AStretchWithNoWorkableSpotIsReportedShort()
        {
            // With no workable spot, the 18 ft gap is reported against the 6 ft rule instead of
            // being filled.
            var result = Spacing.Fill(Run(20, 1, 19), x => false);
            Assert.Empty(result.Added);
            var gap = result.Shorts.Single();
            Assert.Equal(Spacing.ShortKind.Gap, gap.Kind);
            Assert.Equal(18, gap.Actual, 9);
            Assert.Equal(6, gap.Rule, 9);
            Assert.Throws<InvalidOperationException>(() => Spacing.Fill(Run(double.NaN), x => true));
            var tight = Run(20);
            // A 0.01 ft span is refused rather than filled.
            tight.Span = 0.01;
            Assert.Throws<InvalidOperationException>(() => Spacing.Fill(tight, x => true));
        }
    }
}
