/*
 * Exercises service-level jobs on documents opened through ModelJobTests.Open, each model written
 * as a JSON constant and varied by string Replace on a known fragment, so a variant differs from
 * its base in one stated way. Jobs that edit the model run inside a transaction, started directly
 * or through RibbonJobTests.InTransaction, in the way the calling command or route does. The clash
 * floor cache is released before and after its test, and the local HTTP listener is disposed
 * within its test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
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
            // ' lp-1 ' was trimmed and matched to LP-1 regardless of case, so the load succeeds.
            Assert.True(view.Ok, view.Error);
            // The view carries the panel's id 20, its name, its level L1 and X = 1.0 from its
            // location point.
            Assert.Equal(new object[] { 20L, "LP-1", "L1", 1.0 }, new object[] { view.PanelId, view.PanelName, view.Level, view.X });
            // Each line joins intent, rooms and target count. 'LTG-CORR. 101' reads as room
            // lighting for room 101 with one target; troffer 40 is the only fixture on system 50,
            // circuit 1 of panel 20. 'SPARE' becomes a Spare with no rooms and no targets.
            Assert.Equal(new[] { "RoomLighting 101 1", "Spare  0" }, view.Circuits.Select(c => c.Intent + " " + string.Join(",", c.Rooms) + " " + c.Targets));
            var room = view.Rooms.Single();
            Assert.Equal("host", room.DocOrigin);
            // Room 101's boundary is its 10 ft box taken counterclockwise from the origin: (0,0),
            // (10,0), (10,10), (0,10).
            Assert.Equal(new[] { 0.0, 0, 10, 0, 10, 10, 0, 10 }, room.BoundaryXY.SelectMany(p => p));
            // Only troffer 40 is listed as a fixture, tagged with room 101; the wall pack 41 is
            // left out.
            Assert.Equal("40 101", string.Join(";", view.Fixtures.Select(f => f.Id + " " + f.Room)));
            // An unknown panel name yields an Error message instead of an exception.
            Assert.Equal("Panel 'LP-2' was not found.", new CircuitBuilderService(ModelJobTests.Open(Electrical)).Load("LP-2", null).Error);
        }

        [Fact]
        public void AFirstStampedNetworkBuildStoresEachNeighboursNodeGuid()
        {
            // Pipes 70 and 71 joined end to end; neither carries a stored identity yet.
            var doc = ModelJobTests.Open(@"{ ""info"": {}, ""elements"": [
                { ""id"": 70, ""class"": ""Pipe"", ""category"": ""OST_PipeCurves"", ""location"": { ""curve"": [[0, 0, 0], [4, 0, 0]] },
                  ""connectors"": [ { ""id"": 0, ""origin"": [0, 0, 0], ""radius"": 0.1 }, { ""id"": 1, ""origin"": [4, 0, 0], ""radius"": 0.1, ""connectedTo"": [[71, 0]] } ] },
                { ""id"": 71, ""class"": ""Pipe"", ""category"": ""OST_PipeCurves"", ""location"": { ""curve"": [[4, 0, 0], [8, 0, 0]] },
                  ""connectors"": [ { ""id"": 0, ""origin"": [4, 0, 0], ""radius"": 0.1, ""connectedTo"": [[70, 1]] }, { ""id"": 1, ""origin"": [8, 0, 0], ""radius"": 0.1 } ] } ] }");
            // stampUnstamped lets the build give each unstamped pipe a stored identity, which is
            // why it runs inside a transaction.
            RibbonJobTests.InTransaction(doc, () => new MepNetworkBuilder(doc, stampUnstamped: true).BuildAll());
            var a = MepNetworkStorage.Read(doc.GetElement(new ElementId(70L)));
            var b = MepNetworkStorage.Read(doc.GetElement(new ElementId(71L)));
            // Each pipe's stored neighbour list holds exactly the other pipe's node GUID, both
            // written in the same first build.
            Assert.Equal(new[] { b.NodeGuid }, a.NeighborNodeGuids);
            Assert.Equal(new[] { a.NodeGuid }, b.NeighborNodeGuids);
        }

        [Fact]
        public void AControlPointRowThatCannotBeConvertedIsSkippedAndTheRestArePlaced()
        {
            // The model holds a level and the FF_Point family with its Point type.
            var doc = ModelJobTests.Open(@"{ ""info"": {}, ""elements"": [
                { ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""parameters"": { ""Elevation"": 0.0 } },
                { ""id"": 3, ""class"": ""Family"", ""name"": ""FF_Point"" },
                { ""id"": 4, ""class"": ""FamilySymbol"", ""name"": ""Point"", ""category"": ""OST_GenericModel"", ""data"": { ""family"": 3 } } ] }");
            // Row A's easting is NaN and cannot become a position; row B is a finite point.
            var points = new List<PointLayoutService.ControlPointSpec>
            {
                new PointLayoutService.ControlPointSpec { Code = "A", Easting = double.NaN, Northing = 0, Elevation = 0 },
                new PointLayoutService.ControlPointSpec { Code = "B", Easting = 5, Northing = 5, Elevation = 0 },
            };
            PointLayoutService.ControlPointPlaceResult result = null;
            RibbonJobTests.InTransaction(doc, () => result = new PointLayoutService(doc).PlaceControlPointsAtCoordinates(points));
            // A is skipped and B is still placed: one of each.
            Assert.Equal(new[] { 1, 1 }, new[] { result.PointsPlaced, result.PointsSkipped });
        }

        [Fact]
        public void ElectricalLoadListsFixturesWithTheirCircuitInLevelOrder()
        {
            // ListFixtures returns both lighting fixtures, including the wall pack with no level
            // and no circuit.
            var fixtures = new ElectricalService(ModelJobTests.Open(Electrical)).ListFixtures();
            // Listed in level order, the unlevelled 41 comes first with an empty level, panel id 0
            // and no circuit name, ahead of 40 on L1 fed from panel 20 on circuit 1.
            Assert.Equal(new[] { "41 Wall Pack  0 ", "40 Troffer L1 20 1" }, fixtures.Select(f => $"{f.Id} {f.Name} {f.LevelName} {f.PanelId} {f.CircuitName}"));
            // The category is given without its OST_ prefix.
            Assert.Equal("LightingFixtures", fixtures[0].Category);
        }

        [Fact]
        public void PanelCircuitsShowTheirLoadAndVoltageInVoltAmperesAndVolts()
        {
            // Revit keeps both in internal units: 1000 VA and 120 V read back as 10763.91 and 1291.67.
            var doc = ModelJobTests.Open(Electrical.Replace(@"""LP-1"" },", @"""LP-1"" }, ""data"": { ""mep"": true },")
                .Replace(@"""data"": { ""baseEquipment"": 20 }", @"""parameters"": { ""RBS_ELEC_VOLTAGE"": 1291.67 }, ""data"": { ""baseEquipment"": 20, ""apparentLoad"": 10763.91 }"));
            // The first Replace marks the panel as MEP equipment; the second gives circuit 50 a
            // voltage and an apparent load. Each stored number is its SI figure times 10.7639, the
            // square feet in a square metre: 1000 × 10.7639 ≈ 10763.91 and 120 × 10.7639 ≈
            // 1291.67.
            var circuit = new ElectricalService(doc).ListPanels().Single().Circuits.Single();
            // Both come back converted and formatted with their units.
            Assert.Equal(("1000 VA", "120 V"), (circuit.Load, circuit.Voltage));
        }

        [Fact]
        public void APanelScheduleIsLaidOutByTheBranchPanelTemplateWhenASwitchboardTemplateComesFirst()
        {
            // Two templates are inserted at the head of the element list, the switchboard one
            // first, and only Branch is flagged as a branch panel template.
            var doc = ModelJobTests.Open(Electrical.Replace(@"""elements"": [", @"""elements"": [
                { ""id"": 60, ""class"": ""PanelScheduleTemplate"", ""name"": ""Switchboard"", ""data"": { ""columns"": [""Feeder"", ""Frame""] } },
                { ""id"": 61, ""class"": ""PanelScheduleTemplate"", ""name"": ""Branch"", ""data"": { ""branchPanel"": true, ""columns"": [""CKT"", ""Circuit Description""] } },"));
            // As the hub's electrical/create-schedule runs it: the service inside one transaction.
            ElectricalService.ScheduleResult result = null;
            RibbonJobTests.InTransaction(doc, () => result = new ElectricalService(doc).CreatePanelSchedule(new ElementId(20L), false));
            Assert.True(result.Ok, result.Error);
            var view = (Autodesk.Revit.DB.Electrical.PanelScheduleView)doc.GetElement(new ElementId(result.ViewId));
            // The first body cell is CKT, the Branch template's first column, so the switchboard
            // template listed first was passed over.
            Assert.Equal("CKT", view.GetParamValue(SectionType.Body, 0, 0));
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
            // Arguments: origin, pick, the view's right axis, (0,0,1), and a 10° tolerance. (10,1)
            // is 5.7° off right and snaps to (10,0); (1,−10) is 5.7° off the down direction and
            // snaps to (0,−10); (10,5) is 26.6° off right and 63.4° off up, so it stays; with
            // right along (1,1), (10,9) is 3° off that diagonal and projects to (9.5,9.5); a zero
            // right vector still snaps (10,1) to (10,0).
            var snapped = MultiSystemRouteGeometry.SnapToPlanAxes(new Vec3(0, 0, 0), new Vec3(x, y, z), new Vec3(rightX, rightY, 0), new Vec3(0, 0, 1), 10);
            // X and Y are rounded to 9 places to absorb projection error; Z must come back exactly
            // as picked.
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
            // A null point string is passed on as a null JObject.
            var p = point == null ? null : JObject.Parse(point);
            // The point's text is kept so the end of the test can show validation never edits it.
            var before = p?.ToString();
            // Validate takes the point, the old datum 9.0 and the new one. Refusals: y given as
            // the string "2", a missing z, a NaN new datum and a null point, each an
            // InvalidOperationException whose message starts with the expected text.
            var error = Record.Exception(() => ConduitProjectHeadroomPath.Validate(p, 9.0, datum));
            if (refusal == null) Assert.Null(error);
            else Assert.StartsWith(refusal, Assert.IsType<InvalidOperationException>(error).Message);
            // Refused or not, the point reads back unchanged.
            Assert.Equal(before, p?.ToString());
        }

        // A slab over a 10 ft run along X, from bottom to top.
        static Document Slab(double bottom, double top) => ModelJobTests.Open(@"{ ""info"": {}, ""elements"": [
            { ""id"": 60, ""class"": ""Floor"", ""name"": ""Slab"", ""category"": ""OST_Floors"", ""bbox"": { ""min"": [-5.0, -5.0, " + bottom + @"], ""max"": [15.0, 5.0, " + top + @"] } } ] }");

        /// <summary>
        /// One 10 ft segment along X from the origin, searched between Z 0 and 12 for a 1 ft square
        /// envelope with 0.5 ft clearance; the sources default to the host model alone.
        /// </summary>
        static JObject Headroom(Document doc, JToken sources = null) => new ConduitRackHeadroomReader(doc).Read(new JObject
        {
            ["segments"] = new JArray(new JObject { ["key"] = "segment:0", ["startXFt"] = 0, ["startYFt"] = 0, ["endXFt"] = 10, ["endYFt"] = 0 }),
            ["sourceKeys"] = sources ?? new JArray("host"), ["minimumZFt"] = 0.0, ["maximumZFt"] = 12.0, ["envelopeWidthFt"] = 1.0, ["envelopeHeightFt"] = 1.0, ["clearanceFt"] = 0.5
        });

        [Fact]
        public void HeadroomIsTheHighestEnvelopeCentreClearOfTheSlab()
        {
            // The slab spans 10.5 to 11.5 ft over the whole run.
            var found = Headroom(Slab(10.5, 11.5));
            Assert.Equal("highest-constant-envelope-verified", (string)found["verificationStatus"]);
            // Blocked from 10.5 - 0.5 - 0.5 up: the centre drops just below 9.5.
            Assert.Equal(9.49998, (double)found["highestEnvelopeCenterZFt"], 9);
            // The blocked interval reports the slab's own bottom, 10.5, not the height after
            // envelope and clearance.
            Assert.Equal(10.5, (double)found["blockedIntervals"][0]["bottomZFt"], 9);
            // A slab from 0.5 to 11.25 leaves no constant height: below it the centre would need
            // to sit under 0.5 − 1 = −0.5, beneath the 0 floor, and above it over 11.25 + 1 =
            // 12.25, past the 12 ft ceiling.
            Assert.Equal("constant-height-blocked-needs-offsets", (string)Headroom(Slab(0.5, 11.25))["verificationStatus"]);
            // A source key naming no loaded link makes the result incomplete, and no centre height
            // is given.
            var unloaded = Headroom(Slab(10.5, 11.5), new JArray("host", "no-such-link"));
            Assert.Equal("incomplete-native-geometry-review", (string)unloaded["verificationStatus"]);
            Assert.Equal(JTokenType.Null, unloaded["highestEnvelopeCenterZFt"].Type);
            // A non-string source key is refused outright, with ok false and a diagnostic.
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
            // Service 3 gets a colour though no part uses it, which produces the one error the
            // test expects.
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
            // Both used services get a view filter and a new material, and no part is left without
            // a material.
            Assert.Equal(new[] { 2, 2, 0 }, new[] { result.FiltersApplied, result.MaterialsCreated, result.PartsWithoutMaterial });
            // The colour for service 3 is reported and skipped.
            Assert.Equal("Service 3: no fabrication parts use this service.", result.Errors.Single());
            var filters = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>().ToList();
            // Names are sorted ordinally so the check does not rest on collector order. The colon
            // of 'HW: Supply' becomes a hyphen, and that filter also carries its service id, (2).
            Assert.Equal(new[] { "FF · Chilled Water", "FF · HW- Supply (2)" }, filters.Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal));
            // Both filters are added to the active plan view.
            Assert.Equal(2, doc.ActiveView.GetFilters().Count);
            var chilled = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().Single(m => m.Name == "FF - Chilled Water");
            // Part 10, whose material was unset (−1), now points at the new material for its
            // service.
            Assert.Equal(chilled.Id, doc.GetElement(new ElementId(10)).get_Parameter(BuiltInParameter.FABRICATION_MATERIAL_ID).AsElementId());
            // Blue has no red component, so the material's colour follows the chosen one.
            Assert.Equal(0, chilled.Color.Red);
            // A second pass reuses the filters and materials.
            var again = Colour(doc);
            // On the second pass both filters are applied again but no material is created.
            Assert.Equal(new[] { 2, 0 }, new[] { again.FiltersApplied, again.MaterialsCreated });
            // Still two filter elements, so the first pass's filters were reused rather than
            // duplicated.
            Assert.Equal(2, new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).GetElementCount());
        }

        /// <summary>
        /// Two generic boxes with unique ids u-10 and u-11, opened twice in the first beacon test
        /// below.
        /// </summary>
        const string Linked = @"{ ""info"": {}, ""elements"": [
            { ""id"": 10, ""class"": ""FamilyInstance"", ""name"": ""A"", ""category"": ""OST_GenericModel"", ""uniqueId"": ""u-10"" },
            { ""id"": 11, ""class"": ""FamilyInstance"", ""name"": ""B"", ""category"": ""OST_GenericModel"", ""uniqueId"": ""u-11"" } ] }";

        /// <summary>
        /// Builds an issue for project tower-b and model m1 from the given values, which need not
        /// be strings.
        /// </summary>
        static JObject Issue(params object[] ids) => new JObject { ["projectId"] = "tower-b", ["modelIdentity"] = "m1", ["elementUniqueIds"] = new JArray(ids) };

        [Fact]
        public void ABeaconIssueSelectsOnlyItsOwnElementsInTheOpenModel()
        {
            // Two separate documents from the same JSON, so both hold elements with equal unique
            // ids.
            var doc = ModelJobTests.Open(Linked);
            var other = ModelJobTests.Open(Linked);
            // As the hub's beacon/issues/select resolves them: an element of another document has no own unique id here.
            List<Element> Resolve(JObject issue, Document from) => BeaconLinkedIssueGuard.ResolveAll(issue, "tower-b", "m1",
                uid => from.GetElement(uid), element => element.IsValidObject && element.Document.Equals(doc) ? element.UniqueId : null);
            // Resolve passes the expected project and model, looks each unique id up in from, and
            // counts an element as owned only if it belongs to doc. Trace of u-11, u-10, u-11, '
            // ', 10, u-99: the repeat, the blank, the number and the unknown id are dropped,
            // leaving 11 then 10 in first-seen order.
            Assert.Equal(new[] { 11L, 10 }, Resolve(Issue("u-11", "u-10", "u-11", " ", 10, "u-99"), doc).Select(e => e.Id.Value));
            // A null issue is refused as no longer listed.
            Assert.Contains("no longer in the list", Assert.Throws<InvalidOperationException>(() => Resolve(null, doc)).Message);
            var moved = Issue("u-10");
            moved["modelIdentity"] = "m2";
            // An issue whose model identity is m2 instead of m1 is refused as belonging to another
            // model.
            Assert.Contains("another model", Assert.Throws<InvalidOperationException>(() => Resolve(moved, doc)).Message);
            // Looked up in the other document, u-10 finds that document's element, which fails the
            // ownership check; with nothing left the call throws.
            Assert.Contains("None of this issue's", Assert.Throws<InvalidOperationException>(() => Resolve(Issue("u-10"), other)).Message);
        }

        [Fact]
        public void ABeaconIssueLoadIsPolledInItsOwnScopeAndFailsWithoutTheService()
        {
            var client = new BeaconLinkedIssueClient();
            // Start returns a request id under scope p1; the load then runs on its own and is
            // polled through State.
            string id = (string)client.Start("p1", "tower-b", "m1", "source", null)["requestId"];
            JObject state = client.State("p1", id);
            // Polls every 100 ms while the status is loading, at most 600 times, about a minute.
            for (int i = 0; i < 600 && (string)state["status"] == "loading"; i++) { System.Threading.Thread.Sleep(100); state = client.State("p1", id); }
            // The service can't be reached from here: the load ends failed, with the reason.
            Assert.Equal("failed", (string)state["status"]);
            Assert.False((bool)state["ok"]);
            Assert.Contains("Check the connection", (string)state["error"]);
            // Asking this request for an issue throws, with a message about loading.
            Assert.Contains("still loading", Assert.Throws<InvalidOperationException>(() => client.Issue("p1", id, "i1")).Message);
            // State under scope p2 is refused: the request answers only in the scope that started
            // it.
            Assert.Contains("no longer current", Assert.Throws<InvalidOperationException>(() => client.State("p2", id)).Message);
            // ShutdownDocument returns true for a document name and false for null, and after it
            // the p1 request can no longer be read.
            Assert.True(client.ShutdownDocument("doc"));
            Assert.False(client.ShutdownDocument(null));
            Assert.Throws<InvalidOperationException>(() => client.State("p1", id));
        }

        [Fact]
        public void TheFirebaseGatewaySendsUnderItsBaseAddressAndThrowsOnAFailedStatus()
        {
            // Binding a TcpListener to port 0 gets a free loopback port from the system; it is
            // read and released so HttpListener can take it under /gw/.
            var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            port.Start();
            string prefix = "http://127.0.0.1:" + ((System.Net.IPEndPoint)port.LocalEndpoint).Port + "/gw/";
            port.Stop();
            var seen = new List<string>();
            using (var server = new System.Net.HttpListener())
            {
                server.Prefixes.Add(prefix);
                server.Start();
                // The background task answers exactly three requests in order: two 200s with {ok:
                // true}, then a 503 whose body is 'down'.
                System.Threading.Tasks.Task.Run(() =>
                {
                    for (int i = 0; i < 3; i++)
                    {
                        var context = server.GetContext();
                        // RawUrl is recorded so the paths can be checked once the listener is
                        // closed.
                        seen.Add(context.Request.RawUrl);
                        bool down = i == 2;
                        context.Response.StatusCode = down ? 503 : 200;
                        byte[] reply = System.Text.Encoding.UTF8.GetBytes(down ? "down" : @"{ ""ok"": true }");
                        context.Response.OutputStream.Write(reply, 0, reply.Length);
                        context.Response.Close();
                    }
                });
                // The gateway is built on the /gw/ base address.
                var gateway = new FentaRel.Services.Firebase.FirebaseTransport(new Uri(prefix));
                Assert.True((bool)gateway.GetHealth()["ok"]);
                Assert.True((bool)gateway.UpdateSpoolStatus("SP 1", "shipped")["ok"]);
                // The third call meets the 503 and throws, with status and body in the message.
                Assert.Equal("Firebase gateway HTTP 503: down", Assert.Throws<InvalidOperationException>(() => gateway.ListParts("a&b")).Message);
            }
            // Every request path starts with /gw/, so the calls go under the base path and not to
            // the host root.
            Assert.All(seen, url => Assert.StartsWith("/gw/", url));
        }

        static BeaconScopeMember Member(long id, string group) => new BeaconScopeMember { Id = id, Group = group };

        [Fact]
        public void ABeaconExportWidensToCompletePackagesOnlyWhenAsked()
        {
            // SP-1 and sp-1 differ only in case; member 4 has a blank group and member 5 repeats
            // SP-1.
            var members = new[] { Member(1, "SP-1"), Member(2, "sp-1"), Member(3, "SP-2"), Member(4, " "), Member(5, "SP-1") };
            // Without widening, the selection 1, 4, 99 includes 1 and 4; 99 is not a member and is
            // dropped.
            var narrow = BeaconExportScope.Plan(members, new long[] { 1, 4, 99 }, false);
            Assert.Equal(new[] { 1L, 4 }, narrow.Included.OrderBy(i => i));
            // SP-1 lacks two members, 2 and 5, so groups match regardless of case.
            Assert.Equal(2, narrow.MissingGroups["SP-1"]);
            // Two members are missing, none were added, and two remain missing.
            Assert.Equal(new[] { 2, 0, 2 }, new[] { narrow.MissingCount, narrow.AddedCount, narrow.RemainingMissingCount });
            var wide = BeaconExportScope.Plan(members, new long[] { 1, 4 }, true);
            // Widening adds 2 and 5 to complete SP-1; the blank group of member 4 pulls in
            // nothing.
            Assert.Equal(new[] { 1L, 2, 4, 5 }, wide.Included.OrderBy(i => i));
            Assert.Equal(new[] { 2, 0 }, new[] { wide.AddedCount, wide.RemainingMissingCount });
            // Member 3 of SP-2 is still outside, and Complete stays false; widening from 1, 3, 4
            // reaches all five members and is Complete.
            Assert.False(wide.Complete);
            Assert.True(BeaconExportScope.Plan(members, new long[] { 1, 3, 4 }, true).Complete);
            // With no members the plan is never complete.
            Assert.False(BeaconExportScope.Plan(null, new long[] { 1 }, true).Complete);
            // Two members with the same id are rejected.
            Assert.Throws<ArgumentException>(() => BeaconExportScope.Plan(new[] { Member(1, "a"), Member(1, "b") }, null, false));
        }

        [Fact]
        public void TheBeaconExportPreviewStopsBehindTheBetaExpiry()
        {
            var doc = ModelJobTests.Open(Linked);
            var ui = new Autodesk.Revit.UI.UIApplication(doc.Application);
            ui.Activate(doc);
            // The preview for the active model is refused as access denied, with the beta expiry
            // message and no preview token to apply later.
            var preview = FentaRel.Commands.ExportToBeaconCommand.PreviewExport(ui, "project", true, false, 0, "Tower B");
            Assert.True((bool)preview["accessDenied"]);
            Assert.Contains("beta build has expired", (string)preview["error"]);
            Assert.Null(preview["previewToken"]);
        }

        // L1 at 0 and L2 at 12; a block on L1 spans 50 x 20 ft, a pipe runs above it at 5 ft; a duct on L2 lies far off.
        const string Storeys = @"{ ""info"": {}, ""elements"": [
            { ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""parameters"": { ""Elevation"": 0.0 } },
            { ""id"": 3, ""class"": ""Level"", ""name"": ""L2"", ""parameters"": { ""Elevation"": 12.0 } },
            { ""id"": 70, ""class"": ""FamilyInstance"", ""name"": ""Block"", ""category"": ""OST_GenericModel"", ""bbox"": { ""min"": [0.0, 0.0, 0.0], ""max"": [50.0, 20.0, 3.0] } },
            { ""id"": 71, ""class"": ""Pipe"", ""name"": ""Pipe"", ""category"": ""OST_PipeCurves"", ""uniqueId"": ""pipe-71"", ""bbox"": { ""min"": [0.0, -0.25, 4.75], ""max"": [10.0, 0.25, 5.25] } },
            { ""id"": 72, ""class"": ""FamilyInstance"", ""name"": ""Duct"", ""category"": ""OST_DuctCurves"", ""bbox"": { ""min"": [500.0, 0.0, 14.0], ""max"": [510.0, 1.0, 15.0] } } ] }";

        /// <summary>
        /// A clash at a point, with a 2 ft cube around it as its bounds.
        /// </summary>
        static FentaRel.Models.ClashResult ClashAt(double x, double y, double z) => new FentaRel.Models.ClashResult
        {
            ClashPoint = new XYZ(x, y, z), ClashBounds = new BoundingBoxXYZ { Min = new XYZ(x - 1, y - 1, z - 1), Max = new XYZ(x + 1, y + 1, z + 1) }
        };

        /// <summary>
        /// Box corners as Min then Max, each rounded to 6 places.
        /// </summary>
        static double[] Corners(BoundingBoxXYZ box) => new[] { box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z }.Select(v => Math.Round(v, 6)).ToArray();

        [Fact]
        public void AClashIsFramedOnItsStoreyUntilTheModelChanges()
        {
            var doc = ModelJobTests.Open(Storeys);
            // The floor cache is released first, so nothing cached elsewhere leaks in, and again
            // in finally.
            FentaRel.Services.Clash.ClashFloorContext.Release();
            try
            {
                // As the hub's clash zoom asks for it: the clash, no preview, the report id.
                var floor = FentaRel.Services.Clash.ClashFloorContext.Resolve(doc, ClashAt(10, 10, 5), null, "r1");
                // The clash at Z 5 lies on L1, between the levels at 0 and 12.
                Assert.Equal("Floor: L1", floor.Label);
                Assert.Null(floor.Warning);
                // In plan the frame is the storey's contents joined with the clash box and padded
                // by 5 ft: X 0..50 and Y −0.25..20 become −5..55 and −5.25..25.
                Assert.Equal(new[] { -5, -5.25, -1.25, 55, 25, 12.24 }, Corners(floor.Bounds));
                var above = FentaRel.Services.Clash.ClashFloorContext.Resolve(doc, ClashAt(10, 10, 30), null, "r1");
                // Z 30 is above every storey, so a warning is given.
                Assert.StartsWith("No storey", above.Warning);
                // The fallback frame is 60 ft square and 20 ft tall around the clash point: 10 ±
                // 30 in X and Y, 30 ± 10 in Z.
                Assert.Equal(new[] { -20, -20, 20, 40, 40, 40.0 }, Corners(above.Bounds));
                using (var tx = new Transaction(doc, "Delete"))
                {
                    tx.Start();
                    // With the block gone L1 holds only the pipe, X 0..10 and Y −0.25..0.25;
                    // joined with the clash box 9..11 and padded, that gives −5..16 and −5.25..16.
                    doc.Delete(new ElementId(70));
                    tx.Commit();
                }
                // The edit emptied the cache: the storey is measured again, from the pipe alone.
                Assert.Equal(new[] { -5, -5.25, -1.25, 16, 16, 12.24 }, Corners(FentaRel.Services.Clash.ClashFloorContext.Resolve(doc, ClashAt(10, 10, 5), null, "r1").Bounds));
                // A ClashResult without a clash point cannot be framed and throws.
                Assert.Throws<InvalidOperationException>(() => FentaRel.Services.Clash.ClashFloorContext.Resolve(doc, new FentaRel.Models.ClashResult(), null, "r1"));
            }
            finally { FentaRel.Services.Clash.ClashFloorContext.Release(); }
        }

        // A closed box as an exported Navisworks item (12 outward triangles).
        static FentaRel.Services.Clash.FfClashFile.Item Beam(string key, double x0, double y0, double z0, double x1, double y1, double z1)
        {
            // Flat x, y, z float list for the eight corners.
            var v = new List<float>();
            // Bit 0 of the corner index picks min or max X, bit 1 Y and bit 2 Z, so corner 0 is
            // the minimum and corner 7 the maximum.
            for (int i = 0; i < 8; i++) v.AddRange(new[] { (float)((i & 1) == 0 ? x0 : x1), (float)((i >> 1 & 1) == 0 ? y0 : y1), (float)((i >> 2 & 1) == 0 ? z0 : z1) });
            // The index list gives two triangles per face, and the stored bounds repeat the inputs
            // as floats.
            return new FentaRel.Services.Clash.FfClashFile.Item
            {
                Key = key, Path = "L1 > Framing > " + key, TradeFile = "S.nwc", Category = "Structural Framing", Vertices = v.ToArray(),
                Indices = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 },
                MinX = (float)x0, MinY = (float)y0, MinZ = (float)z0, MaxX = (float)x1, MaxY = (float)y1, MaxZ = (float)z1
            };
        }

        [Fact]
        public void NavisworksExportsAreClashedAgainstTheHostElements()
        {
            var doc = ModelJobTests.Open(Storeys);
            string export = System.IO.Path.GetTempFileName(), broken = System.IO.Path.GetTempFileName();
            try
            {
                // The writer is disposed before the run, so the export is complete on disk.
                using (var writer = new FentaRel.Services.Clash.FfClashFile.Writer(export, new FentaRel.Services.Clash.FfClashFile.Header { SourcePath = "s.nwd" }))
                {
                    // b1 crosses pipe 71 (X 0..10, Y ±0.25, Z 4.75..5.25) over X 4..6; b2 lies far
                    // from both hosts.
                    writer.Write(Beam("b1", 4, -2, 4.5, 6, 2, 5.5));
                    writer.Write(Beam("b2", 100, 100, 0, 101, 101, 1));
                }
                // A second file that is no export at all.
                System.IO.File.WriteAllText(broken, "not an export");
                // As the clash run hands on to it: the host MEP elements and the project's staged exports.
                var hosts = new List<Element> { doc.GetElement(new ElementId(71)), doc.GetElement(new ElementId(72)) };
                // The broken file comes first and must not stop the good one from being read.
                var outcome = FentaRel.Services.Clash.NwdClashRunner.Run(doc, hosts, new[] { broken, export }, 0, null, null);
                var clash = outcome.Clashes.Single();
                // The single clash pairs host 71 with item b1, titled by b1's trade file.
                Assert.Equal(new object[] { 71L, "b1", "NWD: S.nwc", FentaRel.Models.ClashKind.Hard }, new object[] { clash.HostElementId.Value, clash.LinkedKey, clash.LinkedDocTitle, clash.Kind });
                // The clash point's X is 5, the middle of the 4..6 overlap.
                Assert.Equal(5, clash.ClashPoint.X, 6);
                Assert.True(clash.ClashVolume > 0);
                // One file read, two items in it, two host meshes for pipe 71 and duct 72.
                Assert.Equal(new[] { 1, 2, 2 }, new[] { outcome.Files, outcome.Items, outcome.HostMeshes });
                Assert.StartsWith("Navisworks export skipped: " + System.IO.Path.GetFileName(broken), outcome.Warnings[0]);
                // With no files there is nothing to warn about.
                Assert.Empty(FentaRel.Services.Clash.NwdClashRunner.Run(doc, hosts, new string[0], 0, null, null).Warnings);
            }
            finally { System.IO.File.Delete(export); System.IO.File.Delete(broken); }
        }

        [Fact]
        public void AnExportWithoutATradeFileIsMovedByItsOwnSharedStamp()
        {
            // The project position is shifted 100 ft east–west.
            var doc = ModelJobTests.Open(@"{ ""info"": { ""position"": { ""eastWest"": 100.0 } }, ""elements"": [] }");
            var root = Beam("r1", 104, -2, 4.5, 106, 2, 5.5);
            // r1 has no trade file and was exported in shared coordinates, so it sits at X
            // 104..106, 100 ft off.
            root.TradeFile = null; root.ExportCoordinates = "shared";
            var mech = Beam("m1", 4, -2, 4.5, 6, 2, 5.5);
            // m1 names its trade file and was exported in internal coordinates at X 4..6.
            mech.TradeFile = "M.nwc"; mech.ExportCoordinates = "internal";
            var file = new FentaRel.Services.Clash.FfClashFile.Document { Items = { root, mech } };
            var frame = FentaRel.Services.Clash.NwdFrameResolver.Resolve(doc, "frame-" + Guid.NewGuid().ToString("N") + ".ffclash", file, "auto");
            // The shared point at X 104 is moved back by 100 to 4, while the internal point at 4
            // stays, so both beams land in the same place.
            Assert.Equal(4.0, frame.TransformFor(root).OfPoint(new XYZ(104, 0, 5)).X, 6);
            Assert.Equal(4.0, frame.TransformFor(mech).OfPoint(new XYZ(4, 0, 5)).X, 6);
        }

        [Fact]
        public void AnUnreadableNavisworksSourceListIsNotOverwrittenByAnEdit()
        {
            string store = System.IO.Path.GetTempFileName();
            try
            {
                // The store is cut off mid-array and cannot be parsed.
                System.IO.File.WriteAllText(store, @"{ ""doc"": [ ""a.ffclash"", ");
                var sources = new FentaRel.Services.Clash.NwdSourceStore(store);
                Assert.ThrowsAny<Exception>(() => sources.Add("doc", "b.ffclash"));
                Assert.ThrowsAny<Exception>(() => sources.Remove("doc", "a.ffclash"));
                // Both edits throw and the unreadable text is left exactly as it was, so nothing
                // in it is lost.
                Assert.Equal(@"{ ""doc"": [ ""a.ffclash"", ", System.IO.File.ReadAllText(store));
            }
            finally { System.IO.File.Delete(store); }
        }

        [Fact]
        public void TheClashRunFindsHostPipesThroughLinkedDuctsAndNamesUnloadedLinks()
        {
            string linked = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FentaRelTests_" + Guid.NewGuid().ToString("N") + ".json");
            // The linked model holds one duct crossing pipe 71 of the host.
            System.IO.File.WriteAllText(linked, @"{ ""info"": {}, ""elements"": [
                { ""id"": 5, ""class"": ""FamilyInstance"", ""name"": ""Duct"", ""category"": ""OST_DuctCurves"", ""bbox"": { ""min"": [4.0, -2.0, 4.5], ""max"": [6.0, 2.0, 5.5] } } ] }");
            try
            {
                // Link 80 points at that file, with backslashes doubled for JSON; link 82's type
                // is Gone.rvt and its path leads nowhere.
                var doc = ModelJobTests.Open(Storeys.Replace(@"""elements"": [", @"""elements"": [
                    { ""id"": 80, ""class"": ""RevitLinkInstance"", ""name"": ""Mech"", ""data"": { ""path"": """ + linked.Replace("\\", "\\\\") + @""" } },
                    { ""id"": 81, ""class"": ""RevitLinkType"", ""name"": ""Gone.rvt"" },
                    { ""id"": 82, ""class"": ""RevitLinkInstance"", ""name"": ""Gone"", ""type"": 81, ""data"": { ""path"": ""/nowhere/gone.json"" } },"));
                // As the hub's clash run calls it: every host MEP element, no level band, no clearance, the chosen groups.
                var report = new ClashService(doc).DetectClashes(null, null, null, null, 0, null);
                // Null arguments mean every host MEP element, no level band and no clearance.
                var clash = report.Clashes.Single();
                Assert.Equal(new object[] { 71L, 5L, 80L, FentaRel.Models.ClashKind.Hard }, new object[] { clash.HostElementId.Value, clash.LinkedElementId.Value, clash.LinkInstanceId.Value, clash.Kind });
                // Overlap of duct 5 and pipe 71: X 4..6 × Y −0.25..0.25 × Z 4.75..5.25 = 2 × 0.5 ×
                // 0.5 = 0.5 ft³.
                Assert.Equal(0.5, clash.ClashVolume, 6);
                // The clash point is the centre of that overlap.
                Assert.Equal(new[] { 5.0, 0, 5 }, new[] { clash.ClashPoint.X, clash.ClashPoint.Y, clash.ClashPoint.Z });
                // The missing link is named by its type.
                Assert.Contains(report.Warnings, w => w.StartsWith("Unloaded / missing link skipped: Gone.rvt."));
                // Limiting the run to the conduits group leaves pipe 71 out, so nothing clashes.
                Assert.Empty(new ClashService(doc).DetectClashes(null, null, null, null, 0, new[] { "conduits" }).Clashes);
            }
            finally { System.IO.File.Delete(linked); }
        }

        [Fact]
        public void AFailedNavisworksHelperIsExplainedFromItsReportThenItsLog()
        {
            string report = System.IO.Path.GetTempFileName(), log = System.IO.Path.GetTempFileName();
            try
            {
                // The report holds an error message with an inner message, both with stray
                // whitespace.
                System.IO.File.WriteAllText(report, @"{ ""fatal"": ""late"", ""error"": { ""message"": ""Open  failed\t"", ""inner"": { ""message"": ""file\nlocked"" } } }");
                System.IO.File.WriteAllText(log, "start\n[12:00] FAILED: first\n[12:01] FAILED: last one\nexit\n");
                // Messages are joined with whitespace collapsed, so 'Open  failed\t' and
                // 'file\nlocked' become 'Open failed file locked', followed by the log path.
                Assert.Equal("Export. Open failed file locked Log: " + log, FentaRel.Services.Clash.NwdExporter.FailureMessage("Export", report, log, 3));
                // Trailing text makes the report unreadable as JSON.
                System.IO.File.WriteAllText(report, @"{ ""error"": ""x"" } trailing");
                // The message then comes from the log's last FAILED line, 'last one', not the
                // earlier one.
                Assert.Equal("Export. last one Log: " + log, FentaRel.Services.Clash.NwdExporter.FailureMessage("Export", report, log, 3));
                // With no report and no log, only the exit code is left to explain the failure.
                Assert.Equal("Export. The Navisworks helper exited with code 3 without the expected output.", FentaRel.Services.Clash.NwdExporter.FailureMessage("Export", "/nowhere/r.json", null, 3));
            }
            finally { System.IO.File.Delete(report); System.IO.File.Delete(log); }
        }

        // A workshared model is known by its central model's GUID.
        static string Central(string json, int central) => json.Replace(@"""info"": {}", @"""info"": { ""isWorkshared"": true, ""centralGuid"": ""00000000-0000-0000-0000-00000000000" + central + @""" }");

        [Fact]
        public void TheCoordinationHeartbeatDescribesTheOpenModelAndItsLoadedLinks()
        {
            // The linked model is a workshared model of its own, saved to a temp path.
            string linked = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FentaRelTests_" + Guid.NewGuid().ToString("N") + ".json");
            System.IO.File.WriteAllText(linked, Central(@"{ ""info"": {}, ""elements"": [] }", 2));
            try
            {
                // Link 80 is loaded from that file; link 82 points nowhere.
                var doc = ModelJobTests.Open(Central(Linked, 1).Replace(@"""elements"": [", @"""elements"": [
                    { ""id"": 80, ""class"": ""RevitLinkInstance"", ""name"": ""Mech"", ""uniqueId"": ""link-80"", ""data"": { ""path"": """ + linked.Replace("\\", "\\\\") + @""" } },
                    { ""id"": 82, ""class"": ""RevitLinkInstance"", ""name"": ""Gone"", ""uniqueId"": ""link-82"", ""data"": { ""path"": ""/nowhere/gone.json"" } },"));
                var ui = new Autodesk.Revit.UI.UIApplication(doc.Application);
                ui.Activate(doc);
                // As the heartbeat reads the host: the active model, then each loaded link under it.
                var host = FentaRel.Services.Coordination.CoordinationInbox.Capture(ui);
                // Capture reads the active model through the UIApplication.
                Assert.True(host.HasOpenDocument);
                // Its key carries the fentarel-v1: prefix.
                Assert.StartsWith("fentarel-v1:", host.DocumentKey);
                // The host and loaded link 80; the missing link 82 is not listed.
                Assert.Equal(2, host.Models.Count);
                var link = host.Models[1];
                // The link entry records its instance's unique id and names the host's key as its
                // owner.
                Assert.Equal(new object[] { true, "link-80", host.DocumentKey }, new object[] { link.IsLinked, link.LinkInstanceUniqueId, link.OwnerDocumentKey });
                // The link's revision begins with the host's revision and a colon.
                Assert.StartsWith(host.Revision + ":", link.Revision);
                // Current returns the very snapshot captured while the same model stays active.
                Assert.Same(host, FentaRel.Services.Coordination.CoordinationInbox.Current(ui));
                // Activating another workshared model gives a different key and lists only that
                // model.
                ui.Activate(ModelJobTests.Open(Central(Linked, 3)));
                var next = FentaRel.Services.Coordination.CoordinationInbox.Current(ui);
                Assert.NotEqual(host.DocumentKey, next.DocumentKey);
                Assert.Single(next.Models);
                // An unsaved model that is not workshared has no identity and lists no models.
                ui.Activate(ModelJobTests.Open(Linked));
                Assert.Empty(FentaRel.Services.Coordination.CoordinationInbox.Current(ui).Models);
            }
            finally { System.IO.File.Delete(linked); }
        }

        [Theory]
        [InlineData(1, 0, 0, true)]
        [InlineData(0, 0, 0, false)]
        [InlineData(double.NaN, 0, 0, false)]
        [InlineData(1, 2e8, 0, false)]
        public void OnlyAFiniteUsableLinkPlacementIsReported(double scale, double originX, double originY, bool usable)
        {
            // A translation by the given origin, with BasisX then replaced by the scale.
            var t = Transform.CreateTranslation(new XYZ(originX, originY, 0));
            t.BasisX = new XYZ(scale, 0, 0);
            // Scale 1 at the origin is usable; a zero or NaN scale, or an X origin of 2e8 ft, is
            // refused.
            Assert.Equal(usable, FentaRel.Services.Coordination.CoordinationInbox.ValidTransform(t));
        }

        // A 6 in wall along Y at x = 0, two conduits 1 ft apart through it at 8 ft, one more 8 ft along, and the rect sleeve family.
        const string Rack = @"{ ""info"": {}, ""elements"": [
            { ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""parameters"": { ""Elevation"": 0.0 } },
            { ""id"": 90, ""class"": ""Family"", ""name"": ""FentaRel_Sleeve_SQ"" },
            { ""id"": 91, ""class"": ""FamilySymbol"", ""name"": ""Rect"", ""category"": ""OST_GenericModel"", ""data"": { ""family"": 90 } },
            { ""id"": 95, ""class"": ""Wall"", ""uniqueId"": ""wall-95"", ""name"": ""Basic Wall"", ""category"": ""OST_Walls"", ""data"": { ""width"": 0.5 },
              ""location"": { ""curve"": [[0.0, -10.0, 0.0], [0.0, 10.0, 0.0]] }, ""bbox"": { ""min"": [-0.25, -10.0, 0.0], ""max"": [0.25, 10.0, 10.0] } },
            { ""id"": 100, ""class"": ""Conduit"", ""category"": ""OST_Conduit"", ""location"": { ""curve"": [[-5.0, 0.0, 8.0], [5.0, 0.0, 8.0]] }, ""parameters"": { ""RBS_CONDUIT_OUTER_DIAM_PARAM"": 0.1 } },
            { ""id"": 101, ""class"": ""Conduit"", ""category"": ""OST_Conduit"", ""location"": { ""curve"": [[-5.0, 1.0, 8.0], [5.0, 1.0, 8.0]] }, ""parameters"": { ""RBS_CONDUIT_OUTER_DIAM_PARAM"": 0.1 } },
            { ""id"": 102, ""class"": ""Conduit"", ""category"": ""OST_Conduit"", ""location"": { ""curve"": [[-5.0, 8.0, 8.0], [5.0, 8.0, 8.0]] } } ] }";

        /// <summary>
        /// Collects every conduit in the model and places openings for the Z band from bottom to
        /// top inside one transaction.
        /// </summary>
        static RackOpeningService.Result Openings(Document doc, double? bottom, double? top)
        {
            // As the hub's rack openings run it: the picked conduits, the level band, one transaction.
            var conduits = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Conduit).ToElements();
            using (var tx = new Transaction(doc, "Place Rack Wall Openings"))
            {
                tx.Start();
                var result = new RackOpeningService(doc).PlaceOpenings(conduits, bottom, top, null);
                tx.Commit();
                return result;
            }
        }

        [Fact]
        public void RackOpeningsGroupNearbyConduitsIntoOneOpeningOnTheWall()
        {
            var doc = ModelJobTests.Open(Rack);
            var placed = Openings(doc, 0, 10);
            Assert.True(placed.Ok, placed.Error);
            // Three conduits are considered. 100 and 101, 1 ft apart, share one opening, and 102
            // at Y 8 gets its own, so two crossings and two openings.
            Assert.Equal(new[] { 3, 2, 2 }, new[] { placed.ConduitsConsidered, placed.WallsHit, placed.OpeningsPlaced });
            var first = (LocationPoint)doc.GetElement(new ElementId(placed.OpeningIds[0])).Location;
            // The shared opening is centred between its conduits at (0, 0.5, 8), on the wall line
            // X 0.
            Assert.Equal(new[] { 0, 0.5, 8 }, new[] { first.Point.X, first.Point.Y, first.Point.Z }.Select(v => Math.Round(v, 9)));
            // A quarter turn, facing a wall that runs along Y.
            Assert.Equal(Math.PI / 2, first.Rotation, 9);
            // Band 9..10 misses every conduit at Z 8; the run still succeeds but warns.
            var outside = Openings(ModelJobTests.Open(Rack), 9, 10);
            Assert.True(outside.Ok);
            Assert.Equal(0, outside.OpeningsPlaced);
            Assert.StartsWith("No wall crossings", outside.Warnings.Single());
            // Without the FentaRel_Sleeve_SQ family the run fails with an error.
            Assert.StartsWith("No rect sleeve family", Openings(ModelJobTests.Open(Rack.Replace("FentaRel_Sleeve_SQ", "Other")), null, null).Error);
            // An empty list is refused.
            Assert.Equal("No conduits supplied.", new RackOpeningService(doc).PlaceOpenings(new List<Element>()).Error);
        }

        // A loaded 1.5 in conduit box type with a port on each side, 1 ft cube.
        const string Box = @"{ ""info"": {}, ""elements"": [
            { ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""uniqueId"": ""level-1"", ""parameters"": { ""Elevation"": 0.0 } },
            { ""id"": 90, ""class"": ""Family"", ""name"": ""Pull Box"" },
            { ""id"": 91, ""class"": ""FamilySymbol"", ""name"": ""PB-1"", ""uniqueId"": ""box-1"", ""category"": ""OST_ConduitFitting"", ""data"": { ""family"": 90 },
              ""bbox"": { ""min"": [-0.5, -0.5, -0.5], ""max"": [0.5, 0.5, 0.5] }, ""connectors"": [
                { ""id"": 1, ""origin"": [-0.5, 0.0, 0.0], ""direction"": [-1.0, 0.0, 0.0], ""shape"": ""Round"", ""radius"": 0.0625, ""domain"": ""DomainCableTrayConduit"", ""type"": ""End"" },
                { ""id"": 2, ""origin"": [0.5, 0.0, 0.0], ""direction"": [1.0, 0.0, 0.0], ""shape"": ""Round"", ""radius"": 0.0625, ""domain"": ""DomainCableTrayConduit"", ""type"": ""End"" } ] } ] }";

        [Fact]
        public void ABoxProfileIsMeasuredOnAProbeThatIsRolledBack()
        {
            var doc = ModelJobTests.Open(Box);
            // Non-type elements are counted before the read.
            int before = new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount();
            // As the hub's conduit sizing asks for it: the box type, the level, the nominal size.
            JObject Read(string symbol, double nominal) => new ConduitBoxProfileReader(doc).Read(new JObject { ["symbolUniqueId"] = symbol, ["levelUniqueId"] = "level-1", ["nominalDiameterFt"] = nominal });
            // Nominal 0.125 ft matches the ports' radius of 0.0625 ft.
            var measured = Read("box-1", 0.125);
            Assert.True((bool)measured["ok"], measured.ToString());
            // The probe instance used for measuring was rolled back.
            Assert.True((bool)measured["probeRolledBack"]);
            var profile = measured["profile"];
            // Ports at X −0.5 and 0.5, the type's two connector origins.
            Assert.Equal(new[] { -0.5, 0, 0, 0.5, 0, 0 }, profile["ports"].SelectMany(p => new[] { (double)p["origin"]["x"], (double)p["origin"]["y"], (double)p["origin"]["z"] }).Select(v => Math.Round(v, 9)));
            // The box's local bottom is −0.5.
            Assert.Equal(-0.5, (double)profile["boundsLocal"]["minimum"]["z"], 9);
            // The probe leaves no element behind.
            Assert.Equal(before, new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount());
            // At nominal 0.1 ft the ports do not match, so the box is unresolved.
            Assert.Contains("lacks enough distinct round conduit ports", (string)Read("box-1", 0.1)["unresolved"][0]["reason"]);
            // An unknown symbol id gives an unresolved entry whose reason says what is required.
            Assert.Contains("required", (string)Read("nothing", 0.125)["unresolved"][0]["reason"]);
        }

        // A conduit the assembly owns, run through the Rack wall at 8 ft.
        static Document Owned(string model) => ModelJobTests.Open(model.Replace(@"""elements"": [", @"""elements"": [
            { ""id"": 110, ""class"": ""Conduit"", ""category"": ""OST_Conduit"", ""uniqueId"": ""c-110"", ""bbox"": { ""min"": [-5.0, 4.9, 7.9], ""max"": [5.0, 5.1, 8.1] } },"));

        /// <summary>
        /// Checks the assembly whose one created element is conduit 110 against host geometry
        /// within the given clearance.
        /// </summary>
        static JObject Clearance(Document doc, double clearance) => new ConduitAssemblyClearanceReader(doc).Check(
            new JObject { ["clearanceFt"] = clearance, ["sourceKeys"] = new JArray("host") },
            new JObject { ["createdElements"] = new JArray(new JObject { ["id"] = 110, ["uniqueId"] = "c-110", ["kind"] = "conduit" }) });

        [Fact]
        public void AnAssemblyIsClearOnlyWhenNoOutsideSolidCutsItsOwnedParts()
        {
            // Conduit 110 passes through the wall at Y 5, Z 7.9..8.1.
            var blocked = Clearance(Owned(Rack), 0);
            Assert.False((bool)blocked["complete"]);
            var hit = blocked["collisions"].Single();
            Assert.Equal("wall-95", (string)hit["obstacleUID"]);
            // Overlap: X −0.25..0.25 × Y 4.9..5.1 × Z 7.9..8.1 = 0.5 × 0.2 × 0.2 = 0.02 ft³.
            Assert.Equal(0.02, (double)hit["volumeFt3"], 9);
            // The same wall cut down to a 7 ft top no longer reaches the conduit.
            var clear = Clearance(Owned(Rack.Replace(@"""min"": [-0.25, -10.0, 0.0], ""max"": [0.25, 10.0, 10.0]", @"""min"": [-0.25, -10.0, 0.0], ""max"": [0.25, 10.0, 7.0]")), 0);
            Assert.True((bool)clear["complete"], clear.ToString());
            Assert.Empty(clear["collisions"]);
            // A clearance of 11 ft is outside the 0 to 10 ft range accepted.
            Assert.Contains("between zero and ten feet", (string)Clearance(Owned(Rack), 11)["unresolved"][0]["reason"]);
        }

        /// <summary>
        /// A good request: one section through three points at Z 10, 10 ft along X then 10 ft along
        /// Y, ended as coordination stubs.
        /// </summary>
        const string AssemblyRequest = @"{ ""levelUniqueId"": ""level-1"", ""options"": { ""terminationMode"": ""coordination-stubs"" },
            ""bankPlan"": { ""ok"": true, ""complete"": true, ""nodes"": [], ""sections"": [ { ""key"": ""s1"", ""conduitTypeUniqueId"": ""t"", ""nominalDiameterFt"": 0.0625,
                ""points"": [ { ""x"": 0, ""y"": 0, ""z"": 10 }, { ""x"": 10, ""y"": 0, ""z"": 10 }, { ""x"": 10, ""y"": 10, ""z"": 10 } ] } ] } }";

        // The checks an assembly build makes before it places anything: one value of a good request changed.
        [Theory]
        [InlineData("options.terminationMode", @"""coordination-stubs""", null)]
        [InlineData("bankPlan.complete", "false", "A complete current bank plan")]
        [InlineData("options.terminationMode", @"""logical""", "Choose explicit open coordination stubs")]
        [InlineData("options.installationMode", @"""underground""", "Underground conduits cannot create overhead rack supports")]
        [InlineData("levelUniqueId", "5", "An exact project level")]
        [InlineData("bankPlan.sections[0].points[2]", @"{ ""x"": -5, ""y"": 0, ""z"": 10 }", "A reversing path")]
        [InlineData("bankPlan.sections[0].points[1]", @"{ ""x"": 0.001, ""y"": 0, ""z"": 10 }", "A native route leg is below the safe short-curve threshold")]
        public void AnAssemblyRequestIsCheckedWholeBeforeAnythingIsBuilt(string path, string value, string refusal)
        {
            // Each case changes one value in a fresh copy of the good request, found by a dotted
            // path.
            var request = JObject.Parse(AssemblyRequest);
            int dot = path.LastIndexOf('.');
            // Everything before the last dot selects the parent token; a path with no dot uses the
            // request itself.
            var parent = dot < 0 ? request : request.SelectToken(path.Substring(0, dot));
            string last = path.Substring(dot + 1);
            // A last segment like points[2] is split into a property and an index, so
            // bankPlan.sections[0].points[2] sets sections[0]["points"][2].
            if (last.EndsWith("]")) parent[last.Substring(0, last.IndexOf('['))][int.Parse(last.Substring(last.IndexOf('[') + 1).TrimEnd(']'))] = JToken.Parse(value);
            else parent[last] = JToken.Parse(value);
            // Analyze checks the request without building; 0.01 is passed as its second argument.
            var error = Record.Exception(() => ConduitAssemblyBuilder.Analyze(request, 0.01));
            // The reversing case puts the third point at X −5, back over the first leg; the short
            // case moves the second point just 0.001 ft from the first.
            if (refusal == null) Assert.Null(error);
            else Assert.StartsWith(refusal, Assert.IsType<InvalidOperationException>(error).Message);
        }

        const string FabRack = @"{ ""info"": { ""fabrication"": { ""services"": [ { ""id"": 1, ""name"": ""CW"", ""palettes"": [ { ""name"": ""Pipework"", ""buttons"": [ { ""name"": ""Pipe"", ""part"": { ""straight"": true, ""dimensions"": { ""Length"": 1.0 }, ""connectors"": [
                { ""id"": 0, ""origin"": [0.0, 0.0, 0.0], ""direction"": [-1.0, 0.0, 0.0], ""shape"": ""Round"", ""radius"": 0.0833, ""type"": ""End"", ""domain"": ""DomainPiping"" },
                { ""id"": 1, ""origin"": [1.0, 0.0, 0.0], ""direction"": [1.0, 0.0, 0.0], ""shape"": ""Round"", ""radius"": 0.0833, ""type"": ""End"", ""domain"": ""DomainPiping"" } ] } } ] } ] } ] } },
            ""elements"": [ { ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""parameters"": { ""Elevation"": 0.0 } } ] }";

        [Fact]
        public void AFabRackIsPlacedAlongItsSpineOrNotAtAll()
        {
            var doc = ModelJobTests.Open(FabRack);
            // One row of service 1 at 10 ft, using the default pipe button.
            var rows = new List<MultiSystemRouter.RowSpec> { new MultiSystemRouter.RowSpec { FabServiceId = 1, ElevationFt = 10 } };
            // A 20 ft spine along X at Z 10.
            var spine = new List<List<XYZ>> { new List<XYZ> { new XYZ(0, 0, 10), new XYZ(20, 0, 10) } };
            var placed = new MultiSystemRouter(doc).Place(spine, rows, new ElementId(2), null, false);
            Assert.True(placed.Ok, placed.Error);
            // One pipe covers the whole spine.
            Assert.Equal(1, placed.PipesPlaced);
            var pipe = (FabricationPart)doc.GetElement(new ElementId(placed.PlacedIds.Single()));
            // Its connectors sit exactly at the spine's two ends.
            Assert.Equal(new[] { "0,0,10", "20,0,10" }, pipe.ConnectorManager.Connectors.Cast<Connector>().Select(c => $"{c.Origin.X},{c.Origin.Y},{c.Origin.Z}"));
            // The part count is kept so the refusals below can be checked for leftovers.
            int parts = new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)).GetElementCount();
            string Refusal(IList<List<XYZ>> strokes, int service, int button) => new MultiSystemRouter(doc).Place(strokes,
                new List<MultiSystemRouter.RowSpec> { new MultiSystemRouter.RowSpec { FabServiceId = service, PipeButtonIdx = button, ElevationFt = 10 } }, new ElementId(2), null, false).Error;
            // Refusals in turn: no strokes; a service id not loaded; button index 1 when service
            // CW has one button; a one-point stroke; a stroke whose last leg rises only 0.0001 ft.
            Assert.Equal("No spine — pick a path first.", Refusal(new List<List<XYZ>>(), 1, 0));
            Assert.Equal("Service id 2 is not loaded.", Refusal(spine, 2, 0));
            Assert.Equal("Button 0/1 was not found in service CW.", Refusal(spine, 1, 1));
            Assert.Equal("No complete route was placed.", Refusal(new List<List<XYZ>> { new List<XYZ> { new XYZ(0, 0, 10) } }, 1, 0));
            Assert.StartsWith("The route leg is too short", Refusal(new List<List<XYZ>> { new List<XYZ> { new XYZ(0, 5, 10), new XYZ(20, 5, 10), new XYZ(20, 5, 10.0001) } }, 1, 0));
            // None of the refused runs left a part behind.
            Assert.Equal(parts, new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)).GetElementCount());
        }

        // A 3/4 in EMT conduit type and the level the assembly is built on.
        const string Conduits = @"{ ""info"": { ""conduitSizes"": { ""EMT"": [ { ""nominal"": 0.0625, ""inner"": 0.07, ""outer"": 0.0775 } ] } }, ""elements"": [
            { ""id"": 2, ""class"": ""Level"", ""name"": ""L1"", ""uniqueId"": ""level-1"", ""parameters"": { ""Elevation"": 0.0 } },
            { ""id"": 120, ""class"": ""ConduitType"", ""name"": ""EMT"", ""uniqueId"": ""ct-1"", ""parameters"": { ""CONDUIT_SIZES_SETTINGS"": ""EMT"" } } ] }";

        // One straight 3/4 in section between two devices, left as open coordination stubs.
        static JObject StraightAssembly()
        {
            // Drops the third point so the section runs straight from (0,0,10) to (10,0,10), and
            // points it at conduit type ct-1.
            var request = JObject.Parse(AssemblyRequest.Replace(@"""t""", @"""ct-1""").Replace(@", { ""x"": 10, ""y"": 10, ""z"": 10 }", ""));
            // Two device nodes stand at the ends.
            request["bankPlan"]["nodes"] = JArray.Parse(@"[ { ""key"": ""a"", ""kind"": ""device"" }, { ""key"": ""b"", ""kind"": ""device"" } ]");
            request["bankPlan"]["banks"] = JArray.Parse(@"[ { ""key"": ""b1"", ""tierIndex"": 0, ""nominalDiameterFt"": 0.0625 } ]");
            // Ties the section to bank b1 and to nodes a and b.
            request["bankPlan"]["sections"][0]["bankKey"] = "b1"; request["bankPlan"]["sections"][0]["fromNodeKey"] = "a"; request["bankPlan"]["sections"][0]["toNodeKey"] = "b";
            return request;
        }

        [Fact]
        public void AConduitAssemblyIsBuiltAsOwnedOpenStubsInTheCallersTransaction()
        {
            var doc = ModelJobTests.Open(Conduits);
            var request = StraightAssembly();
            // As the hub's project package builds it: inside its transaction, with route auto-hangers held off.
            JObject built;
            // The builder works inside this transaction rather than starting one.
            using (var tx = new Transaction(doc, "FentaRel native conduit package"))
            {
                tx.Start();
                // RouteAutoHangerScope holds route auto-hangers off for the build and ends with
                // the using block.
                using (RouteAutoHangerScope.Enter(doc)) built = new ConduitAssemblyBuilder(doc).Build(request);
                tx.Commit();
            }
            Assert.True((bool)built["canAccept"], built["unresolved"].ToString());
            // A straight run gives one conduit, no fittings and no boxes.
            Assert.Equal(new[] { 1, 0, 0 }, new[] { (int)built["counts"]["conduits"], (int)built["counts"]["fittings"], (int)built["counts"]["boxes"] });
            var conduit = (Autodesk.Revit.DB.Electrical.Conduit)doc.GetElement(new ElementId((long)built["createdElements"].Single()["id"]));
            // Diameter is the 0.0625 ft nominal size.
            Assert.Equal(0.0625, conduit.Diameter, 9);
            // Length is the full 10 ft between the points.
            Assert.Equal(10.0, ((LocationCurve)conduit.Location).Curve.Length, 9);
            Assert.StartsWith("Open coordination stubs", (string)built["terminationStatus"]);
            // Outside a transaction the build is refused.
            Assert.StartsWith("Assembly construction requires the caller's transaction", Assert.Throws<InvalidOperationException>(() => new ConduitAssemblyBuilder(doc).Build(request)).Message);
        }

        [Fact]
        public void AnAssemblyPreviewIsAnOwnedGhostUntilItIsDiscardedOrAccepted()
        {
            // Adds a floor plan view for the preview.
            var doc = ModelJobTests.Open(Conduits.Replace(@"""elements"": [", @"""elements"": [ { ""id"": 5, ""class"": ""ViewPlan"", ""name"": ""L1"", ""data"": { ""viewType"": ""FloorPlan"" } },"));
            var view = (View)doc.GetElement(new ElementId(5));
            int count() => new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount();
            int before = count();
            // As the hub's conduit assembly preview runs it: the request, the window that owns it, the source it was read from.
            var preview = new ConduitAssemblyPreviewService(doc).Preview(StraightAssembly(), "window-1", "source-1", view);
            // The preview adds one DirectShape ghost, one element more than before.
            Assert.True((bool)preview["canAccept"]);
            var ghost = doc.GetElement((string)preview["ghostElements"][0]["uniqueId"]);
            Assert.IsType<DirectShape>(ghost);
            Assert.Equal(before + 1, count());
            // Only the window that owns the session may discard it.
            Assert.Throws<InvalidOperationException>(() => new ConduitAssemblyPreviewService(doc).Discard((string)preview["sessionId"], "window-2"));
            Assert.Equal("Discarded", (string)new ConduitAssemblyPreviewService(doc).Discard((string)preview["sessionId"], "window-1")["state"]);
            // Discard removes the ghost again.
            Assert.Equal(before, count());
            var again = new ConduitAssemblyPreviewService(doc).Preview(StraightAssembly(), "window-1", "source-1", view);
            // Accept needs the same window and source and the preview's request fingerprint.
            var accepted = new ConduitAssemblyPreviewService(doc).Accept((string)again["sessionId"], "window-1", "source-1", (string)again["requestFingerprint"]);
            Assert.Equal("Accepted", (string)accepted["state"]);
            // Accepting leaves one real conduit and no ghost.
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Electrical.Conduit)).ToElements());
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).ToElements());
        }

        [Fact]
        public void APathRouteSkipsOnlyTheZeroLengthRiserAndDropAtTrunkHeight()
        {
            // Panel and fixture both sit at the 9 ft trunk height, 5 ft off a 20 ft spine along X.
            var doc = ModelJobTests.Open(Conduits.Replace(@"""EMT"" } } ] }", @"""EMT"" } },
                { ""id"": 20, ""class"": ""FamilyInstance"", ""name"": ""Panel"", ""category"": ""OST_ElectricalEquipment"", ""level"": 2, ""location"": { ""point"": [5.0, 5.0, 9.0] } },
                { ""id"": 40, ""class"": ""FamilyInstance"", ""name"": ""Troffer"", ""category"": ""OST_LightingFixtures"", ""level"": 2, ""location"": { ""point"": [15.0, 5.0, 9.0] } } ] }"));
            // Panel at (5,5,9) and fixture at (15,5,9); the path runs along X at Z 0.
            ElectricalPathRouter.PathRouteResult routed;
            using (var tx = new Transaction(doc, "route"))
            {
                tx.Start();
                routed = new ElectricalPathRouter(doc).RouteAlongPath(new ElementId(20), new List<XYZ> { new XYZ(0, 0, 0), new XYZ(20, 0, 0) }, new List<ElementId> { new ElementId(40) }, new FentaRel.Models.ElectricalSettings());
                tx.Commit();
            }
            Assert.Null(routed.Error);
            // Three segments are made and the one fixture routed; the riser and drop would have
            // zero length at trunk height and are skipped.
            Assert.Equal((3, 1), (routed.SegmentsCreated, routed.FixturesRouted));
        }

        const string Views = @"{ ""info"": {}, ""activeView"": 6, ""elements"": [
            { ""id"": 5, ""class"": ""ViewPlan"", ""name"": ""L1"", ""data"": { ""viewType"": ""FloorPlan"" } },
            { ""id"": 6, ""class"": ""View3D"", ""name"": ""{3D}"", ""data"": { ""viewType"": ""ThreeD"", ""displayStyle"": ""Shading"" } } ] }";

        [Fact]
        public void AClashSolutionGhostIsServedOnlyInItsOwn3DView()
        {
            var doc = ModelJobTests.Open(Views);
            var ui = new Autodesk.Revit.UI.UIApplication(doc.Application);
            // Activate returns the UI document the ghost is shown in.
            var uidoc = ui.Activate(doc);
            var view = (View)doc.GetElement(new ElementId(6));
            // The DirectContext3D service, used to check that the ghost's server is registered.
            var service = (Autodesk.Revit.DB.ExternalService.MultiServerService)Autodesk.Revit.DB.ExternalService.ExternalServiceRegistry.GetService(
                Autodesk.Revit.DB.ExternalService.ExternalServices.BuiltInExternalServices.DirectContext3DService);
            var v = new List<double>();
            // A unit cube's eight corners from the bits of i, as in Beam.
            for (int i = 0; i < 8; i++) v.AddRange(new double[] { i & 1, i >> 1 & 1, i >> 2 & 1 });
            var box = ClashMesh.Create("pipe", "host", "Pipes", v.ToArray(), new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 });
            using (var ghost = new FentaRel.Services.Clash.ClashGhostPreview())
            {
                // As the riser centering preview shows it: the extracted mesh moved by the proposed shift.
                Assert.True(ghost.Show(uidoc, box, new XYZ(2, 0, 0)), ghost.Error);
                // Showing registers the ghost's server with the service.
                Assert.Contains(ghost.GetServerId(), service.GetActiveServerIds());
                Assert.True(ghost.CanExecute(view));
                // It draws only in its own 3D view, not in plan 5.
                Assert.False(ghost.CanExecute((View)doc.GetElement(new ElementId(5))));
                // The cube moved 2 in X has its minimum at X 2, less a 0.001 margin.
                Assert.Equal(2 - 0.001, ghost.GetBoundingBox(view).MinimumPoint.X, 9);
                ghost.RenderScene(view, DisplayStyle.Wireframe);
                // Rendering in wireframe records an error asking for a shaded style.
                Assert.StartsWith("Choose a shaded", ghost.Error);
                ghost.Clear();
                // Clear unregisters the server, and the ghost no longer draws.
                Assert.DoesNotContain(ghost.GetServerId(), service.GetActiveServerIds());
                Assert.False(ghost.CanExecute(view));
                // A document whose active view is plan 5 cannot show it: Show returns false with
                // this message.
                Assert.False(ghost.Show(ui.Activate(ModelJobTests.Open(Views.Replace(@"""activeView"": 6", @"""activeView"": 5"))), box, null));
                Assert.Equal("Open a 3D view to preview this solution.", ghost.Error);
            }
        }

        [Fact]
        public void MagicClashesFlagASolidWithinClearanceInsideTheBoxButNotTheJoinedPart()
        {
            // Duct 60 (0..4 ft) joined to duct 61 (4..6 ft); a slanted column whose box overlaps 60's
            // while its solid stands half an inch off 60's top edge.
            var doc = ModelJobTests.Open(CommandJobTests.Model(
                @"{ ""id"": 60, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationDuctwork"", ""bbox"": { ""min"": [0.0, -0.25, -0.25], ""max"": [4.0, 0.25, 0.25] },
                    ""connectors"": [ { ""id"": 1, ""origin"": [4.0, 0.0, 0.0], ""direction"": [1, 0, 0], ""radius"": 0.25, ""connectedTo"": [[61, 0]] } ] }",
                @"{ ""id"": 61, ""class"": ""FabricationPart"", ""category"": ""OST_FabricationDuctwork"", ""bbox"": { ""min"": [4.0, -0.25, -0.25], ""max"": [6.0, 0.25, 0.25] },
                    ""connectors"": [ { ""id"": 0, ""origin"": [4.0, 0.0, 0.0], ""direction"": [-1, 0, 0], ""radius"": 0.25, ""connectedTo"": [[60, 1]] } ] }",
                @"{ ""id"": 70, ""class"": ""DirectShape"", ""category"": ""OST_StructuralColumns"", ""bbox"": { ""min"": [1.0, 0.0, 0.0], ""max"": [2.0, 1.0, 1.0] },
                    ""data"": { ""shape"": [ { ""solid"": [ [[1, 0.559, 0], [1, 0, 0.559], [1, 1, 1]], [[2, 1, 1], [2, 0, 0.559], [2, 0.559, 0]], [[2, 0.559, 0], [2, 0, 0.559], [1, 0, 0.559], [1, 0.559, 0]], [[2, 0, 0.559], [2, 1, 1], [1, 1, 1], [1, 0, 0.559]], [[2, 1, 1], [2, 0.559, 0], [1, 0.559, 0], [1, 1, 1]] ] } ] } }"));
            // Both ducts are checked; 60 and 61 are joined end to end.
            var parts = new[] { 60L, 61 }.Select(id => (FabricationPart)CommandJobTests.Get(doc, id)).ToList();
            // The column's box overlaps duct 60's, but its slanted face lies on y + z = 0.559, and
            // 60's top edge at y = z = 0.25 sits (0.559 − 0.5) / √2 ≈ 0.042 ft, about half an
            // inch, from it.
            var issue = new MagicClashEngine(doc, new FentaRel.Models.ClashResolutionSettings()).DetectClashes(parts).Single();
            // Only duct 60 is flagged; 61 meets it at the joint and is not reported.
            Assert.Equal(60, issue.ElementId.Value);
            Assert.StartsWith("Clearance violation", issue.Description);
        }

        // Design fitting 5 (family `family`, type Std) with the given connectors, and service 1 holding the named
        // buttons in that order; converted as the Parts Mapper converts a mapping, it gives the button it became.
        static string ConvertedTo(string category, string family, string connectors, params string[] buttons)
        {
            // Service 1 has one palette with the buttons in the order given, and the two fitting
            // categories get display names.
            var doc = ModelJobTests.Open(@"{ ""info"": { ""fabrication"": { ""services"": [ { ""id"": 1, ""name"": ""S"", ""palettes"": [ { ""name"": ""P"", ""buttons"": [ "
                + string.Join(", ", buttons.Select(b => @"{ ""name"": """ + b + @""" }")) + @" ] } ] } ] } },
                ""categories"": { ""OST_PipeFitting"": ""Pipe Fittings"", ""OST_DuctFitting"": ""Duct Fittings"" }, ""elements"": [
                { ""id"": 3, ""class"": ""Family"", ""name"": """ + family + @""" },
                { ""id"": 4, ""class"": ""FamilySymbol"", ""name"": ""Std"", ""category"": """ + category + @""", ""data"": { ""family"": 3 } },
                { ""id"": 5, ""class"": ""FamilyInstance"", ""name"": ""F"", ""category"": """ + category + @""", ""type"": 4, ""location"": { ""point"": [10, 0, 5] }, ""connectors"": [ " + connectors + " ] } ] }");
            // The mapping targets the family's Std type and service 1.
            var mapping = new FentaRel.Models.PartMapping { FamilyName = family, TypeName = "Std", ServiceId = 1 };
            ConversionResult result = null;
            RibbonJobTests.InTransaction(doc, () => result = new FabricationMapperService(doc).ConvertElements(new[] { mapping }, null));
            // Exactly one element is converted.
            Assert.Equal(1, result.TotalConverted);
            // The model then holds one fabrication part, named for the button it was made from.
            return new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)).Single().Name;
        }

        /// <summary>
        /// Two round ports of radius 0.1667 ft, facing −X and +Y at right angles, as an elbow's two
        /// ends.
        /// </summary>
        const string RoundEnds = @"{ ""id"": 0, ""origin"": [9.5, 0, 5], ""direction"": [-1, 0, 0], ""radius"": 0.1667 }, { ""id"": 1, ""origin"": [10, 0.5, 5], ""direction"": [0, 1, 0], ""radius"": 0.1667 }";

        [Fact]
        public void AnElbowWithoutAnElbowButtonBecomesTheBendOfItsShapeAndConnectorCount()
        {
            // No button is named Elbow, so the matching engine ranks the bends: the round two-connector one beats the rectangular one.
            Assert.Equal("Round Bend 2", ConvertedTo("OST_PipeFitting", "Elbow", RoundEnds, "Rect Bend", "Round Bend 2"));
        }

        [Fact]
        public void ADuctCapBecomesAnEndButtonAndNotABend()
        {
            // No button is named Cap; "end" starts a word in RoundEnd but is only inside one in 90Bend.
            Assert.Equal("RoundEnd", ConvertedTo("OST_DuctFitting", "Cap", @"{ ""id"": 0, ""origin"": [10, 0, 5], ""direction"": [-1, 0, 0], ""radius"": 0.5, ""domain"": ""DomainHvac"" }", "90Bend", "RoundEnd"));
        }
    }
}
