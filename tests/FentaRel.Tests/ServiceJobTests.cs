using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Fabrication;
using FentaRel.Services;
using FentaRel.Services.Clash.Core;
using FentaRel.Services.Electrical;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FentaRel.Tests
{
    public class ServiceJobTests
    {
        // Panel LP-1 on L1, room 101 (10 ft square), a troffer in it on circuit 1 of LP-1, a wall pack outside with no level.
        const string Electrical = @"{ ""info"": {}, ""elements"": [
            { ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""parameters"": { ""Elevation"": 0.0 } },
            { ""id"": 20, ""class"": ""FamilyInstance"", ""name"": ""Panel"", ""category"": ""OST_ElectricalEquipment"", ""level"": 2,
              ""parameters"": { ""RBS_ELEC_PANEL_NAME"": ""LP-1"" }, ""location"": { ""point"": [1.0, 1.0, 0.0] } },
            { ""id"": 30, ""class"": ""Room"", ""name"": ""Corridor"", ""category"": ""OST_Rooms"", ""level"": 2, ""parameters"": { ""ROOM_NUMBER"": ""101"" },
              ""location"": { ""point"": [5.0, 5.0, 0.0] }, ""bbox"": { ""min"": [0.0, 0.0, 0.0], ""max"": [10.0, 10.0, 10.0] } },
            { ""id"": 40, ""class"": ""FamilyInstance"", ""name"": ""Troffer"", ""category"": ""OST_LightingFixtures"", ""level"": 2,
              ""location"": { ""point"": [5.0, 5.0, 8.0] }, ""connectors"": [ { ""id"": 0, ""domain"": ""DomainElectrical"", ""data"": { ""system"": 50 } } ] },
            { ""id"": 41, ""class"": ""FamilyInstance"", ""name"": ""Wall Pack"", ""category"": ""OST_LightingFixtures"", ""location"": { ""point"": [20.0, 20.0, 8.0] } },
            { ""id"": 50, ""class"": ""ElectricalSystem"", ""name"": ""1"", ""data"": { ""baseEquipment"": 20 } } ] }";

        [Fact]
        public void CircuitBuilderLoadsThePanelItsCircuitsRoomsAndFixtures()
        {
            // As the hub's electrical/cb/load-panel calls it: numbered circuits with their serving text.
            var view = new CircuitBuilderService(ModelJobTests.Open(Electrical)).Load(" lp-1 ", new List<(int, string)> { (1, "LTG-CORR. 101"), (3, "SPARE") });
            Assert.True(view.Ok, view.Error);
            Assert.Equal(new object[] { 20L, "LP-1", "L1", 1.0 }, new object[] { view.PanelId, view.PanelName, view.Level, view.X });
            Assert.Equal(new[] { "RoomLighting 101 1", "Spare  0" }, view.Circuits.Select(c => c.Intent + " " + string.Join(",", c.Rooms) + " " + c.Targets));
            var room = view.Rooms.Single();
            Assert.Equal("host", room.DocOrigin);
            Assert.Equal(new[] { 0.0, 0, 10, 0, 10, 10, 0, 10 }, room.BoundaryXY.SelectMany(p => p));
            Assert.Equal("40 101", string.Join(";", view.Fixtures.Select(f => f.Id + " " + f.Room)));
            Assert.Equal("Panel 'LP-2' was not found.", new CircuitBuilderService(ModelJobTests.Open(Electrical)).Load("LP-2", null).Error);
        }

        [Fact]
        public void ElectricalLoadListsFixturesWithTheirCircuitInLevelOrder()
        {
            var fixtures = new ElectricalService(ModelJobTests.Open(Electrical)).ListFixtures();
            Assert.Equal(new[] { "41 Wall Pack  0 ", "40 Troffer L1 20 1" }, fixtures.Select(f => $"{f.Id} {f.Name} {f.LevelName} {f.PanelId} {f.CircuitName}"));
            Assert.Equal("LightingFixtures", fixtures[0].Category);
        }

        // Plan picks from (0,0): within 10° of the view's right or up axis they land on it; Z is the pick's own.
        [Theory]
        [InlineData(10, 1, 3, 1, 0, 10, 0, 3)]
        [InlineData(1, -10, 3, 1, 0, 0, -10, 3)]
        [InlineData(10, 5, 0, 1, 0, 10, 5, 0)]
        [InlineData(10, 9, 0, 1, 1, 9.5, 9.5, 0)]
        [InlineData(10, 1, 0, 0, 0, 10, 0, 0)]
        public void RackPicksSnapToTheNearerPlanAxis(double x, double y, double z, double rightX, double rightY, double ex, double ey, double ez)
        {
            var snapped = MultiSystemRouteGeometry.SnapToPlanAxes(new Vec3(0, 0, 0), new Vec3(x, y, z), new Vec3(rightX, rightY, 0), new Vec3(0, 0, 1), 10);
            Assert.Equal(new[] { ex, ey, ez }, new[] { Math.Round(snapped.X, 9), Math.Round(snapped.Y, 9), snapped.Z });
        }

        [Theory]
        [InlineData(@"{ ""x"": 1, ""y"": 2.5, ""z"": 3 }", 10.0, null)]
        [InlineData(@"{ ""x"": 1, ""y"": ""2"", ""z"": 3 }", 10.0, "Finite numeric")]
        [InlineData(@"{ ""x"": 1, ""y"": 2 }", 10.0, "Finite numeric")]
        [InlineData(@"{ ""x"": 1, ""y"": 2, ""z"": 3 }", double.NaN, "Finite old and new")]
        [InlineData(null, 10.0, "Actual object")]
        public void AHeadroomMoveChecksEachRoutePointFirst(string point, double datum, string refusal)
        {
            var p = point == null ? null : JObject.Parse(point);
            var before = p?.ToString();
            var error = Record.Exception(() => ConduitProjectHeadroomPath.Validate(p, 9.0, datum));
            if (refusal == null) Assert.Null(error);
            else Assert.StartsWith(refusal, Assert.IsType<InvalidOperationException>(error).Message);
            Assert.Equal(before, p?.ToString());
        }

        // A slab 10..11 ft over a 10 ft run along X, and one that fills the band.
        static Document Slab(double bottom, double top) => ModelJobTests.Open(@"{ ""info"": {}, ""elements"": [
            { ""id"": 60, ""class"": ""Floor"", ""name"": ""Slab"", ""category"": ""OST_Floors"", ""bbox"": { ""min"": [-5.0, -5.0, " + bottom + @"], ""max"": [15.0, 5.0, " + top + @"] } } ] }");

        static JObject Headroom(Document doc, JToken sources = null) => new ConduitRackHeadroomReader(doc).Read(new JObject
        {
            ["segments"] = new JArray(new JObject { ["key"] = "segment:0", ["startXFt"] = 0, ["startYFt"] = 0, ["endXFt"] = 10, ["endYFt"] = 0 }),
            ["sourceKeys"] = sources ?? new JArray("host"), ["minimumZFt"] = 0.0, ["maximumZFt"] = 12.0, ["envelopeWidthFt"] = 1.0, ["envelopeHeightFt"] = 1.0, ["clearanceFt"] = 0.5
        });

        [Fact]
        public void HeadroomIsTheHighestEnvelopeCentreClearOfTheSlab()
        {
            var found = Headroom(Slab(10.5, 11.5));
            Assert.Equal("highest-constant-envelope-verified", (string)found["verificationStatus"]);
            // Blocked from 10.5 - 0.5 - 0.5 up: the centre drops just below 9.5.
            Assert.Equal(9.49998, (double)found["highestEnvelopeCenterZFt"], 9);
            Assert.Equal(10.5, (double)found["blockedIntervals"][0]["bottomZFt"], 9);
            Assert.Equal("constant-height-blocked-needs-offsets", (string)Headroom(Slab(0.5, 11.25))["verificationStatus"]);
            var unloaded = Headroom(Slab(10.5, 11.5), new JArray("host", "no-such-link"));
            Assert.Equal("incomplete-native-geometry-review", (string)unloaded["verificationStatus"]);
            Assert.Equal(JTokenType.Null, unloaded["highestEnvelopeCenterZFt"].Type);
            var refused = Headroom(Slab(10.5, 11.5), new JArray(1));
            Assert.False((bool)refused["ok"]);
            Assert.Equal("Explicit loaded source keys are required.", (string)refused["diagnostics"][0]["message"]);
        }

        // Two services with parts and a colour chosen for a third that has none; the second's name is no valid Revit name.
        const string Services = @"{ ""info"": { ""fabrication"": { ""services"": [ { ""id"": 1, ""name"": ""Chilled Water"" }, { ""id"": 2, ""name"": ""HW: Supply"" } ] } },
            ""activeView"": 5, ""elements"": [
            { ""id"": 5, ""class"": ""ViewPlan"", ""name"": ""L1"", ""data"": { ""viewType"": ""FloorPlan"" } },
            { ""id"": 10, ""class"": ""FabricationPart"", ""name"": ""Pipe"", ""category"": ""OST_FabricationPipework"", ""data"": { ""service"": 1 },
              ""parameters"": { ""Fabrication Service Name"": ""Chilled Water"", ""FABRICATION_MATERIAL_ID"": { ""id"": -1 } }, ""bbox"": { ""min"": [0.0, 0.0, 0.0], ""max"": [5.0, 1.0, 1.0] } },
            { ""id"": 11, ""class"": ""FabricationPart"", ""name"": ""Pipe"", ""category"": ""OST_FabricationPipework"", ""data"": { ""service"": 2 },
              ""parameters"": { ""Fabrication Service Name"": ""HW: Supply"" }, ""bbox"": { ""min"": [0.0, 2.0, 0.0], ""max"": [5.0, 3.0, 1.0] } } ] }";

        static ServiceColorApplier.Result Colour(Document doc)
        {
            // As Project Setup runs it: the model's services, the chosen colours, one transaction.
            var services = new ConnectorDefaultService(doc).GetAllServices();
            var colours = new Dictionary<int, System.Drawing.Color> { [1] = System.Drawing.Color.Blue, [2] = System.Drawing.Color.Red, [3] = System.Drawing.Color.Green };
            using (var tx = new Transaction(doc, "Color-code"))
            {
                tx.Start();
                var result = ServiceColorApplier.Apply(doc, doc.ActiveView, services, colours, true);
                tx.Commit();
                return result;
            }
        }

        [Fact]
        public void ProjectSetupColoursEachServiceByFilterAndMaterial()
        {
            var doc = ModelJobTests.Open(Services);
            var result = Colour(doc);
            Assert.Equal(new[] { 2, 2, 0 }, new[] { result.FiltersApplied, result.MaterialsCreated, result.PartsWithoutMaterial });
            Assert.Equal("Service 3: no fabrication parts use this service.", result.Errors.Single());
            var filters = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>().ToList();
            Assert.Equal(new[] { "FF · Chilled Water", "FF · HW- Supply (2)" }, filters.Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(2, doc.ActiveView.GetFilters().Count);
            var chilled = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().Single(m => m.Name == "FF - Chilled Water");
            Assert.Equal(chilled.Id, doc.GetElement(new ElementId(10)).get_Parameter(BuiltInParameter.FABRICATION_MATERIAL_ID).AsElementId());
            Assert.Equal(0, chilled.Color.Red);
            // A second pass reuses the filters and materials.
            var again = Colour(doc);
            Assert.Equal(new[] { 2, 0 }, new[] { again.FiltersApplied, again.MaterialsCreated });
            Assert.Equal(2, new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).GetElementCount());
        }
    }
}
