/*
 * Tests for TagLayoutGeometry: picking a tag position from candidate points, building candidates,
 * bending leaders and scoring overlap. Choose fixes a 2 x 1 tag at the origin with candidates at
 * step 1 and no obstacles, so each case varies only the other tags and the reach.
 */
using System;
using System.Linq;
using FentaRel.Services;
using Xunit;
using G = FentaRel.Services.TagLayoutGeometry;

namespace FentaRel.Tests
{
    public class TagLayoutTests
    {
        static G.Box Box(double x, double y, double w = 2, double h = 1) => new G.Box { MinX = x, MinY = y, MaxX = x + w, MaxY = y + h };
        static readonly G.Point Origin = new G.Point(0, 0);

        static G.Choice Choose(G.Box[] tags, double reach = 5) =>
            G.Choose(Origin, Origin, Box(0, 0), G.Candidates(Origin, new G.Point(1, 0), new G.Point(0, 1), null, null, reach, 1), tags, new G.Obstacle[0], reach, 0);

        [Fact]
        public void ATagStaysPutWhenClearAndMovesTheLeastToClearAnother()
        {
            // A head of length 0 means the tag stays at the origin.
            Assert.Equal(0, Choose(new[] { Box(10, 10) }).Head.Length);
            // A box at (0.5, 0.25) overlaps the tag. One step down to (0, -1) spans y -1..0 and
            // clears it with the smallest move.
            var moved = Choose(new[] { Box(0.5, 0.25) });
            Assert.Equal(0, moved.Overlap);
            Assert.Equal(new[] { 0.0, -1 }, new[] { moved.Head.X, moved.Head.Y });
            // Inside a 20 x 20 box, no candidate within reach 2 clears, so the tag stays put.
            var boxedIn = Choose(new[] { Box(-10, -10, 20, 20) }, 2);
            Assert.Equal(0, boxedIn.Head.Length);
            // A zero-width tag box is refused.
            Assert.Throws<ArgumentException>(() => G.Choose(Origin, Origin, Box(0, 0, 0), new G.Point[0], new G.Box[0], new G.Obstacle[0], 1, 0));
        }

        [Fact]
        public void CandidatesStayWithinReachWithoutRepeats()
        {
            var points = G.Candidates(Origin, new G.Point(1, 0), new G.Point(0, 1), new G.Point(1, 0), null, 2, 1);
            // 1 + 2 rings of 8 round the nominal, and 8 new points round the slot within reach.
            Assert.Equal(25, points.Count);
            Assert.All(points, p => Assert.True(p.Length <= 2 + 1e-8));
            // A step of 0 is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => G.Candidates(Origin, new G.Point(1, 0), new G.Point(0, 1), null, null, 2, 0));
        }

        [Fact]
        public void LeaderElbowsAndOverlapScores()
        {
            // The diagonal leg runs to the smaller offset: target (5, 2) bends at (2, 2), and (-1,
            // -4) bends at (-1, -1).
            var elbow = G.LeaderElbow(Origin, new G.Point(5, 2));
            Assert.Equal(new[] { 2.0, 2 }, new[] { elbow.X, elbow.Y });
            var steep = G.LeaderElbow(Origin, new G.Point(-1, -4));
            Assert.Equal(new[] { -1.0, -1 }, new[] { steep.X, steep.Y });
            // A previous elbow at x 4 lies inside the run and is kept; one at 6, beyond the
            // target, is replaced by 2.
            var kept = G.LeaderElbow(Origin, new G.Point(5, 2), new G.Point(4, 1));
            Assert.Equal(4, kept.X);
            Assert.Equal(2, G.LeaderElbow(Origin, new G.Point(5, 2), new G.Point(6, 1)).X);
            // The boxes touch at x = 2. Padding 0.1 on each makes the overlap 0.2 wide by 1.2
            // tall.
            Assert.Equal(0.2 * 1.2, G.OverlapArea(Box(0, 0), Box(2, 0), 0.1), 12);
            // The 0.3 gap exceeds the padded 0.2 reach, so there is no overlap.
            Assert.Equal(0, G.OverlapArea(Box(0, 0), Box(2.3, 0), 0.1));
            // A NaN first value cannot be verified.
            Assert.True(G.CanVerifyLegacyStamp(0, 1e-9));
            Assert.False(G.CanVerifyLegacyStamp(double.NaN, 0));
        }
    }
}
