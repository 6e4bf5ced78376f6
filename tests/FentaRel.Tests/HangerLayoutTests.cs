/*
 * Tests the hanger run layout and the code that places hangers in a mock model. Build takes pipe
 * segments and joins connected collinear pieces with the same key into runs. It returns hanger
 * offsets, run members and failure messages, each keyed by segment id; given retained points, it
 * keeps them and only fills the gaps between them. CoverageError checks an existing set of points
 * against a run. The last two tests go through the model: widening a strut hanger for the pipe it
 * carries, and placing family hangers on a conduit.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Services;
using FentaRel.Services.Hangers;
using Xunit;
using P = FentaRel.Services.Hangers.HangerRunLayout.Point;

namespace FentaRel.Tests
{
    public class HangerLayoutTests
    {
        /// <summary>
        /// Every segment lies along x at y = 0, z = 10, and the neighbour ids name the joined
        /// segment; the unconnected cases pass the default 0.
        /// </summary>
        static HangerRunLayout.Segment Pipe(long id, double from, double to, double span = 6, long start = 0, long end = 0, string key = "CW-2") =>
            new HangerRunLayout.Segment { Id = id, Start = new P(from, 0, 10), End = new P(to, 0, 10), Key = key, Span = span, StartNeighbour = start, EndNeighbour = end };

        [Fact]
        public void AStraightRunGetsTheFewestEvenHangersWithinTheSpan()
        {
            // Length 20, span 6: terminals half a foot in, ceil(19/6)+1 = 5 hangers.
            var plan = HangerRunLayout.Build(new[] { Pipe(1, 0, 20) });
            // Between the terminals at 0.5 and 19.5 lie 19 ft, split into four equal gaps of 4.75,
            // each within the 6 ft span.
            Assert.Equal(new[] { 0.5, 5.25, 10, 14.75, 19.5 }, plan.Offsets[1].Select(o => System.Math.Round(o, 6)));
            // A 1 ft piece from 3 to 4 gets a single hanger at offset 0.5, its midpoint.
            Assert.Equal(0.5, HangerRunLayout.Build(new[] { Pipe(2, 3, 4) }).Offsets[2].Single(), 9);
        }

        [Fact]
        public void ConnectedCollinearPiecesShareOneRunAndKeepClearOfTheJoint()
        {
            // Pieces 1 and 2 meet at x = 10, each naming the other as its end neighbour, and piece
            // 2 runs backwards from 20. Piece 3 names 2 as its start neighbour but has another
            // key, so it stays in a run of its own.
            var plan = HangerRunLayout.Build(new[] { Pipe(1, 0, 10, end: 2), Pipe(2, 20, 10, end: 1), Pipe(3, 20, 25, start: 2, key: "HW-2") });
            Assert.Equal(new long[] { 1, 2 }, plan.RunMembers[1]);
            Assert.Equal(new long[] { 3 }, plan.RunMembers[3]);
            // Piece 2's offsets count from its start at x = 20, so 20 − o maps them back to x
            // before both sets are merged into one sorted run.
            var stations = plan.Offsets[1].Concat(plan.Offsets[2].Select(o => 20 - o)).OrderBy(s => s).ToList();
            Assert.Equal(5, stations.Count);
            // No station may lie within half a foot of the joint at x = 10, and neighbouring
            // stations stay within the 6 ft span.
            Assert.All(stations, s => Assert.True(s < 9.5 + 1e-6 || s > 10.5 - 1e-6));
            Assert.All(stations.Zip(stations.Skip(1), (a, b) => b - a), gap => Assert.True(gap <= 6 + 1e-6));
        }

        [Fact]
        public void ExclusionsMoveHangersOffBlockedStretchesOrFailTheWholeRun()
        {
            var wall = Pipe(1, 0, 20);
            // Exclusions are ranges of offset along the segment where no hanger may stand.
            wall.Exclusions = new List<(double, double)> { (9, 11) };
            var stations = HangerRunLayout.Build(new[] { wall }).Offsets[1];
            Assert.All(stations, s => Assert.False(s > 9 && s < 11));
            Assert.All(stations.Zip(stations.Skip(1), (a, b) => b - a), gap => Assert.True(gap <= 6 + 1e-6));
            var blocked = Pipe(2, 0, 20);
            // Blocking 3 to 12 forces a gap of at least 9 ft, more than the 6 ft span, so the
            // whole segment fails and gets no offsets.
            blocked.Exclusions = new List<(double, double)> { (3, 12) };
            var failed = HangerRunLayout.Build(new[] { blocked });
            Assert.Empty(failed.Offsets[2]);
            Assert.Contains("exceeds the saved maximum spacing", failed.Failures[2]);
            // A span of zero is reported as a failure of its segment.
            Assert.Contains("finite positive", HangerRunLayout.Build(new[] { Pipe(3, 0, 20, span: 0) }).Failures[3]);
        }

        [Fact]
        public void RetainedSupportsAreKeptAndOnlyGapsAreFilled()
        {
            // Retained points at 0.5 and 5.5 on a 12 ft pipe leave only the far end bare, so the
            // single new hanger goes at the far terminal, 11.5, which is 6 ft from 5.5.
            var retained = new Dictionary<long, List<P>> { [1] = new List<P> { new P(0.5, 0, 10), new P(5.5, 0, 10) } };
            var plan = HangerRunLayout.Build(new[] { Pipe(1, 0, 12) }, retained);
            Assert.Equal(new[] { 11.5 }, plan.Offsets[1]);
            // A retained point at y = 1 is off the pipe's line, and the segment fails.
            var offLine = new Dictionary<long, List<P>> { [1] = new List<P> { new P(0.5, 1, 10) } };
            Assert.Contains("not on the current pipe run", HangerRunLayout.Build(new[] { Pipe(1, 0, 12) }, offLine).Failures[1]);
        }

        [Fact]
        public void CoverageNeedsTerminalsNearTheEndsAndNoGapAboveTheSpan()
        {
            var run = new[] { Pipe(1, 0, 12) };
            // Terminals 1 ft from each end with 5 ft gaps pass. Moving the first to 1.1 breaks the
            // end distance, dropping the middle point leaves a 10 ft gap, x = −1 is outside the
            // pipe, and an empty array has no supports.
            Assert.Null(HangerRunLayout.CoverageError(run, new[] { new P(1, 0, 10), new P(6, 0, 10), new P(11, 0, 10) }));
            Assert.Contains("end distance", HangerRunLayout.CoverageError(run, new[] { new P(1.1, 0, 10), new P(6, 0, 10), new P(11, 0, 10) }));
            Assert.Contains("support gap", HangerRunLayout.CoverageError(run, new[] { new P(1, 0, 10), new P(11, 0, 10) }));
            Assert.Contains("outside", HangerRunLayout.CoverageError(run, new[] { new P(-1, 0, 10) }));
            Assert.Contains("No supports", HangerRunLayout.CoverageError(run, new P[0]));
        }
    
        [Fact]
        public void AStrutHangerIsWidenedForThePipeItCarries()
        {
            // A strut hanger, rods 1 ft apart and bearer 1 ft wide, on a fabrication pipe of 6" outside diameter.
            var doc = ModelJobTests.Open(CommandJobTests.Model(@"{ ""id"": 6, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationPipework"", ""parameters"": { ""Outside Diameter"": 0.5 },
                ""location"": { ""curve"": [[0, -5, 9], [0, 5, 9]] }, ""data"": { ""kind"": ""straight"" } }",
                @"{ ""id"": 7, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationHangers"", ""location"": { ""point"": [0, 0, 9] },
                ""data"": { ""kind"": ""hanger"", ""host"": 6, ""rods"": [ { ""end"": [-0.5, 0, 12], ""bearerExtension"": 0.25 }, { ""end"": [0.5, 0, 12], ""bearerExtension"": 0.25 } ] },
                ""connectors"": [ { ""id"": 0, ""origin"": [0, 0, 9], ""shape"": ""Rectangular"", ""width"": 1.0, ""height"": 0.5 } ] }"));
            // The hanger has a single rectangular connector, 1 ft wide, and its width is what the
            // adjuster changes.
            var hanger = (FabricationPart)doc.GetElement(new ElementId(7));
            using (var tx = new Transaction(doc, "Place hangers"))
            {
                tx.Start();
                // As the fabrication placement calls it: a 1" rod buffer, 1" strut steps, no insulation.
                Assert.True(StrutHangerAdjuster.AdjustStrutWidth(hanger, 1.0, 1.0, 0));
                tx.Commit();
            }
            // 1 ft + 1" each side + the 6" pipe.
            Assert.Equal(20.0, hanger.ConnectorManager.Connectors.Cast<Connector>().Single().Width * 12, 6);
        }
    
        [Fact]
        public void AFamilyHangerIsCentredOnTheConduitThroughItsCentrePlaneNotItsBox()
        {
            // A conduit at z = 9 under a slab, and a hanger family whose body reaches further to one side of its centre plane.
            var doc = ModelJobTests.Open(CommandJobTests.Model(
                @"{ ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""parameters"": { ""Elevation"": 0.0 } }",
                @"{ ""id"": 3, ""class"": ""View3D"", ""name"": ""{3D}"", ""data"": { ""viewType"": ""ThreeD"" } }",
                @"{ ""id"": 4, ""class"": ""Floor"", ""category"": ""OST_Floors"", ""bbox"": { ""min"": [-5.0, -5.0, 12.0], ""max"": [15.0, 5.0, 13.0] } }",
                @"{ ""id"": 5, ""class"": ""Family"", ""name"": ""Clevis Hanger"" }, { ""id"": 6, ""class"": ""FamilySymbol"", ""name"": ""Std"", ""category"": ""OST_GenericModel"",
                    ""data"": { ""family"": 5 }, ""bbox"": { ""min"": [-0.25, -0.1, -0.25], ""max"": [0.25, 0.5, 0.25] } }",
                @"{ ""id"": 8, ""class"": ""Conduit"", ""category"": ""OST_Conduit"", ""level"": 2, ""location"": { ""curve"": [[0, 0, 9], [10, 0, 9]] },
                    ""connectors"": [ { ""id"": 0, ""origin"": [0, 0, 9], ""radius"": 0.05 }, { ""id"": 1, ""origin"": [10, 0, 9], ""radius"": 0.05 } ] }"));
            // The rules are cleared, so the one conduit rule with a 5 ft span is the only rule in
            // the list.
            var settings = new FentaRel.Models.HangerSettings { HangerFamilyName = "Clevis Hanger" };
            settings.Rules.Clear();
            settings.Rules.Add(new FentaRel.Models.HangerRule { Category = "Conduit", MaxSizeInches = 100, MaxSpanFeet = 5, HangerSource = "RFA" });
            using (var tx = new Transaction(doc, "Place hangers"))
            {
                tx.Start();
                // The 10 ft conduit with a 5 ft maximum span gets two hangers.
                Assert.Equal(2, new HangerService(doc, settings).PlaceHangers(new List<Element> { doc.GetElement(new ElementId(8)) }));
                tx.Commit();
            }
            // The family's box runs from −0.1 to 0.5 in y, so centring on it would move instances
            // off the line. Every instance must sit at y = 0, and no sketch plane may be left in
            // the model.
            Assert.All(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)), h => Assert.Equal(0.0, ((LocationPoint)h.Location).Point.Y, 6));
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(SketchPlane)));
        }
    }
}
