using System.Collections.Generic;
using System.Linq;
using FentaRel.Services;
using Xunit;
using Planner = FentaRel.Services.DimensionLayoutPlanner;

namespace FentaRel.Tests
{
    public class DimensionLayoutTests
    {
        // A horizontal dimension along a pipe on y = 0, its ticks reaching the pipe's edges.
        static Planner.Item Dimension(double from, double to, string stack = "a") => new Planner.Item
        {
            AxisX = 1, AxisY = 0, Ticks = new[] { from, to }, ReachLow = new[] { -0.05, -0.05 }, ReachHigh = new[] { 0.05, 0.05 },
            TextWidth = new[] { 0.4 }, StackKey = stack
        };

        [Fact]
        public void PlannedDimensionsClearThePipeAndEachOther()
        {
            // Two dimensions share stack "a" and one is on stack "b"; all three span overlapping
            // stretches of the pipe.
            var items = new List<Planner.Item> { Dimension(0, 4), Dimension(1, 3, "b"), Dimension(0, 2) };
            // The pipe band is 0.05 thick, matching the ticks' reach, so every dimension must
            // slide past it.
            var pipe = new List<Planner.Segment> { new Planner.Segment(-1, 0, 5, 0, 0.05) };
            Planner.Plan(items, pipe);
            var options = new Planner.Options();
            var prints = items.Select(i => Planner.Build(i, i.Slide, options)).ToList();
            Assert.All(items, i => Assert.True(System.Math.Abs(i.Slide) > 0.05));
            for (int i = 0; i < prints.Count; i++)
                for (int j = i + 1; j < prints.Count; j++)
                    Assert.False(Planner.Collides(prints[i], prints[j], options), i + " collides with " + j);
        }

        [Fact]
        public void FixedDimensionsStayWhereTheyWere()
        {
            var fixedOne = Dimension(0, 4);
            fixedOne.Fixed = true;
            // A fixed dimension keeps its slide of 0.5, and the loose one must be planned around
            // it.
            fixedOne.Slide = 0.5;
            var loose = Dimension(0, 4);
            Planner.Plan(new List<Planner.Item> { fixedOne, loose }, new List<Planner.Segment> { new Planner.Segment(-1, 0, 5, 0, 0.05) });
            Assert.Equal(0.5, fixedOne.Slide);
            var options = new Planner.Options();
            Assert.False(Planner.Collides(Planner.Build(fixedOne, fixedOne.Slide, options), Planner.Build(loose, loose.Slide, options), options));
        }

        [Fact]
        public void OrientedBoxesTouchingAtAnEdgeDoNotOverlap()
        {
            var a = new Planner.Box { Cx = 0, Cy = 0, Ux = 1, Uy = 0, HalfLength = 1, HalfThickness = 0.5 };
            var b = new Planner.Box { Cx = 2, Cy = 0, Ux = 0, Uy = 1, HalfLength = 0.5, HalfThickness = 1 };
            // Box a spans x from -1 to 1, and b spans 1 to 3, so they only touch at x = 1.
            // Touching does not count as overlap.
            Assert.False(Planner.Overlap(a, b));
            // Now b spans 0.99 to 2.99, overlapping a by 0.01.
            b.Cx = 1.99;
            Assert.True(Planner.Overlap(a, b));
            // Along the 45° axis, a's nearest corner (1, 0.5) projects to about 1.06, while the
            // turned box starts at about 1.41, so they are apart.
            var turned = new Planner.Box { Cx = 1.6, Cy = 1.1, Ux = 0.7071067811865476, Uy = 0.7071067811865476, HalfLength = 0.5, HalfThickness = 0.1 };
            Assert.False(Planner.Overlap(a, turned));
        }
    }
}
