/*
 * Builds axis-aligned boxes as closed triangle meshes and runs them through the clash engine one
 * thread at a time, pinning down how pairs are classified. The cases are overlapping volumes, a
 * shared face, gaps inside or outside a clearance, full containment, and pairs dropped by
 * connection or host rules. Most cases compare one box against another through Hits, which wraps a
 * run with a single mesh on each side. The last test builds the level picker form from a two-level
 * model and checks its layout instead.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using FentaRel.Services.Clash.Core;
using Xunit;

namespace FentaRel.Tests
{
    public class ClashEngineTests
    {
        // A closed box from (x,y,z) with the given edge, outward-wound.
        static ClashMesh Box(string key, double x, double y = 0, double z = 0, double edge = 1)
        {
            var v = new List<double>();
            // The bits of i choose the corner: bit 0 adds the edge to x, bit 1 to y and bit 2 to
            // z. So i = 6 (binary 110) gives (x, y + edge, z + edge), and the eight corners land
            // in one flat x,y,z array.
            for (int i = 0; i < 8; i++) v.AddRange(new[] { x + (i & 1) * edge, y + (i >> 1 & 1) * edge, z + (i >> 2 & 1) * edge });
            int[] faces = { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
            return ClashMesh.Create(key, "test", "Pipes", v.ToArray(), faces);
        }

        /// <summary>
        /// Parallel is off so the hit list comes from one thread, which keeps the Single() and
        /// first-hit checks deterministic.
        /// </summary>
        static List<ClashHit> Hits(ClashMesh a, ClashMesh b, double clearance = 0) =>
            ClashEngineCore.Run(new[] { a }, new[] { b }, new ClashOptions { ClearanceFt = clearance, Parallel = false }).Hits;

        [Fact]
        public void OverlappingSolidsAreAHardClashOncePerPair()
        {
            // The boxes are passed with "b" first, yet the hit reports "a" as KeyA and "b" as the
            // subject, which fixes which side each key lands on.
            var hit = Hits(Box("b", 0.5), Box("a", 0)).Single();
            Assert.Equal(ClashHitKind.Hard, hit.Kind);
            Assert.Equal("a", hit.KeyA);
            Assert.Equal("b", hit.SubjectKey);
            Assert.True(hit.PenetrationFt > ClashDefaults.HardToleranceFt);
            // Running a set against itself still gives one hit for the a–b pair, not one per
            // direction and no box against itself.
            var self = new[] { Box("a", 0), Box("b", 0.5) };
            Assert.Single(ClashEngineCore.Run(self, self, new ClashOptions { Parallel = false }).Hits);
        }

        [Fact]
        public void ASharedFaceTouchesAndAGapCountsOnlyWithinTheClearance()
        {
            // Box b starts at x = 1, exactly where a ends, so the two share a face without
            // overlapping.
            Assert.Equal(ClashHitKind.Touching, Hits(Box("a", 0), Box("b", 1)).Single().Kind);
            Assert.Empty(Hits(Box("a", 0), Box("b", 1.05)));
            // With b at 1.05 the gap is 0.05 ft: there is no hit at zero clearance, a Clearance
            // hit of 0.05 within 0.1, and none at 1.2, where the 0.2 gap exceeds the clearance.
            var near = Hits(Box("a", 0), Box("b", 1.05), 0.1).Single();
            Assert.Equal(ClashHitKind.Clearance, near.Kind);
            Assert.Equal(0.05, near.DistanceFt, 6);
            Assert.Empty(Hits(Box("a", 0), Box("b", 1.2), 0.1));
        }

        [Fact]
        public void AMeshInsideAnotherIsAContainment()
        {
            // The small box spans 0.25 to 0.75 on each axis, wholly inside the unit box, and
            // containment is reported with a negative distance.
            var hit = Hits(Box("small", 0.25, 0.25, 0.25, 0.5), Box("big", 0)).Single();
            Assert.True(hit.IsContainment);
            Assert.True(hit.DistanceFt < 0);
        }

        [Fact]
        public void ConnectedAndHostedPairsAreSkippedByTheDedupeRules()
        {
            var a = Box("a", 0);
            var b = Box("b", 0.5);
            // The connection is recorded on a only, yet the pair is still counted as skipped; with
            // DedupeRules None the same pair clashes again.
            a.ConnectedKeys.Add("b");
            var result = ClashEngineCore.Run(new[] { a }, new[] { b }, new ClashOptions { Parallel = false });
            Assert.Empty(result.Hits);
            Assert.Equal(1, result.PairsSkippedConnected);
            Assert.Single(ClashEngineCore.Run(new[] { a }, new[] { b }, new ClashOptions { Parallel = false, DedupeRules = ClashDedupeRules.None }).Hits);
            var hosted = Box("c", 0.5);
            hosted.HostKey = "a";
            Assert.Equal(1, ClashEngineCore.Run(new[] { hosted }, new[] { Box("a", 0) }, new ClashOptions { Parallel = false }).PairsSkippedHostRelation);
            // A NaN clearance is rejected with ArgumentOutOfRangeException rather than producing
            // hits.
            Assert.Throws<System.ArgumentOutOfRangeException>(() => ClashEngineCore.Run(new[] { a }, new[] { b }, new ClashOptions { ClearanceFt = double.NaN }));
        }

        [Fact]
        public void TheLevelPickerListStartsBelowItsTopRowsSoTheHighestLevelShows()
        {
            var doc = ModelJobTests.Open(CommandJobTests.Model(
                @"{ ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""parameters"": { ""Elevation"": 0.0 } }",
                @"{ ""id"": 3, ""class"": ""Level"", ""name"": ""L2"", ""parameters"": { ""Elevation"": 12.0 } }"));
            using var form = new FentaRel.UI.ClashLevelPickerForm(doc);
            form.PerformLayout();
            var list = form.Controls.OfType<CheckedListBox>().Single();
            Assert.StartsWith("L2", list.Items[0].ToString());
            // Every row docked to the top must end at or above the list's top edge, so no header
            // covers an item; the first item is L2, the level at elevation 12.
            Assert.All(form.Controls.Cast<Control>().Where(c => c.Dock == DockStyle.Top), row => Assert.True(row.Bottom <= list.Top, $"a top row ends at {row.Bottom}, the list starts at {list.Top}"));
        }
    }
}
