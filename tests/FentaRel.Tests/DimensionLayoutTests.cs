/*
 * Exercises the dimension layout planner, first on plain numbers and then through a real dimension
 * run on a mock Revit model. Plan moves each item's Slide clear of the pipe segments and of the
 * other items. Build turns an item at a slide into a footprint, and Collides or Overlap compare
 * two footprints, so the tests call Plan first and then Build each item at its final Slide. Fixed
 * items keep the Slide they had. The theory puts a wall either in the host model or in a linked
 * file on disk and checks which element the new dimension references.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;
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
            // The first and third items share stack key "a" and overlap along the pipe from 0 to
            // 2; the second has a stack of its own.
            var items = new List<Planner.Item> { Dimension(0, 4), Dimension(1, 3, "b"), Dimension(0, 2) };
            var pipe = new List<Planner.Segment> { new Planner.Segment(-1, 0, 5, 0, 0.05) };
            Planner.Plan(items, pipe);
            var options = new Planner.Options();
            var prints = items.Select(i => Planner.Build(i, i.Slide, options)).ToList();
            // A Slide of more than 0.05 either way puts each dimension line beyond the pipe's
            // half-width.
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
            // Slide is set before Plan so the assertion can show Plan left it alone; the loose
            // twin has to move off it instead.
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
            // Box a spans x from -1 to 1, while b is turned to the y axis, so its half-thickness
            // of 1 lies along x. Centred at 2, b spans 1 to 3 and only touches a at x = 1; moved
            // to 1.99, it overlaps by 0.01.
            var a = new Planner.Box { Cx = 0, Cy = 0, Ux = 1, Uy = 0, HalfLength = 1, HalfThickness = 0.5 };
            var b = new Planner.Box { Cx = 2, Cy = 0, Ux = 0, Uy = 1, HalfLength = 0.5, HalfThickness = 1 };
            Assert.False(Planner.Overlap(a, b));
            b.Cx = 1.99;
            Assert.True(Planner.Overlap(a, b));
            // On the turned box's own 45° axis its extent starts near 1.41, while a's farthest
            // corner (1, 0.5) projects only to about 1.06, so that axis separates the two boxes.
            var turned = new Planner.Box { Cx = 1.6, Cy = 1.1, Ux = 0.7071067811865476, Uy = 0.7071067811865476, HalfLength = 0.5, HalfThickness = 0.1 };
            Assert.False(Planner.Overlap(a, turned));
        }

        // A pipe running along Y at x = 0 in a plan on L1, an 8" wall along Y at x = 5 in the model or in a linked model.
        const string Level = @"{ ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""parameters"": { ""Elevation"": 0.0 } }";
        /// <summary>
        /// The wall's centreline runs along x = 5 on level 2, and the same JSON serves both the
        /// host model and the linked file written below.
        /// </summary>
        const string Wall = @"{ ""id"": 5, ""class"": ""WallType"", ""name"": ""Basic 8"", ""category"": ""OST_Walls"", ""data"": { ""width"": 0.6667 } },
            { ""id"": 6, ""class"": ""Wall"", ""name"": ""W"", ""category"": ""OST_Walls"", ""level"": 2, ""type"": 5, ""location"": { ""curve"": [[5, -10, 0], [5, 10, 0]] } }";

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PipesAreDimensionedFromTheWallsCenterline(bool linked)
        {
            // The linked case needs a real file for the link instance's path to name; a unique
            // temp name keeps runs apart, and finally deletes the file.
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FentaRelTests_" + System.Guid.NewGuid().ToString("N") + ".json");
            System.IO.File.WriteAllText(path, @"{ ""info"": {}, ""elements"": [ " + Level + ", " + Wall + " ] }");
            try
            {
                // Backslashes in the temp path are doubled so the path survives inside a JSON
                // string literal.
                var doc = ModelJobTests.Open(@"{ ""info"": {}, ""elements"": [ " + Level + ", " + (linked
                    ? @"{ ""id"": 80, ""class"": ""RevitLinkInstance"", ""name"": ""Arch"", ""location"": { ""point"": [0, 0, 0] }, ""data"": { ""path"": """ + path.Replace("\\", "\\\\") + @""" } }"
                    : Wall) + @",
                    { ""id"": 7, ""class"": ""PipeType"", ""name"": ""Std"", ""data"": { ""diameter"": 0.3333 } },
                    { ""id"": 8, ""class"": ""Pipe"", ""name"": ""P"", ""category"": ""OST_PipeCurves"", ""level"": 2, ""type"": 7, ""location"": { ""curve"": [[0, -5, 4], [0, 5, 4]] } },
                    { ""id"": 9, ""class"": ""ViewPlan"", ""name"": ""L1"", ""level"": 2, ""data"": { ""viewType"": ""FloorPlan"" } } ] }");
                int created;
                // The service creates elements, so it runs inside a started transaction that is
                // committed before the dimension is read back.
                using (var tx = new Transaction(doc, "test"))
                {
                    tx.Start();
                    // As Dimension from Walls runs it on a picked pipe, the walls of the model or of the chosen link being the datums.
                    created = new DimensionService(doc, (View)doc.GetElement(new ElementId(9))).CreateFabricationDimensions(new DimensionSettings
                    {
                        UseLinkedModel = linked, LinkInstanceId = new ElementId(80), RefType = DimRefType.Walls, Mode = DimMode.Continuous,
                        Grouping = DimGrouping.Parts, EntireView = false, SelectedIds = new List<ElementId> { new ElementId(8) }
                    });
                    tx.Commit();
                }
                Assert.Equal(1, created);
                // The datum end is the wall's centerline, through the link instance for a linked wall.
                var dim = new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>().Single();
                Assert.Contains(dim.References.Cast<Reference>(), r => r.ElementId.Value == (linked ? 80 : 6));
            }
            finally { System.IO.File.Delete(path); }
        }
    }
}
