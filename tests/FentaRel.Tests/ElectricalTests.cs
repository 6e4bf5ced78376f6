using System;
using System.Linq;
using FentaRel.Services.Electrical;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FentaRel.Tests
{
    public class ElectricalTests
    {
        // Five right-angle bends in plan: 450 degrees in all.
        static JArray Zigzag() => new JArray(new[] { 0, 0, 10, 0, 10, 10, 20, 10, 20, 20, 30, 20, 30, 30 }
            .Select((v, i) => new { v, i }).GroupBy(x => x.i / 2).Select(g => new JArray(g.First().v, g.Last().v, 0)));

        static JObject Pull(params JObject[] paths) => ConduitPullPlanner.Plan(new JObject { ["paths"] = new JArray(paths) });

        [Fact]
        public void PullPlanProposesABoxBeforeTheBendThatPassesThreeSixty()
        {
            var plan = Pull(new JObject { ["key"] = "c1", ["points"] = Zigzag() });
            Assert.True((bool)plan["ok"]);
            var box = (JObject)plan["pullBoxes"].Single();
            // Four bends make exactly 360°. The fifth bend, at (30, 20), would pass it, so the box
            // goes at (25, 20), the middle of the run before that bend.
            Assert.Equal(new[] { 25.0, 20, 0 }, new[] { (double)box["position"]["x"], (double)box["position"]["y"], (double)box["position"]["z"] });
            var path = plan["paths"][0];
            Assert.Equal(450, (double)path["totalBendDegrees"], 6);
            Assert.Equal(new[] { 360.0, 90 }, path["sections"].Select(s => Math.Round((double)s["bendDegrees"], 6)));
            // Although the plan is ok, it is not applicable while it proposes a new box.
            Assert.False((bool)plan["canApply"]);
        }

        [Fact]
        public void AVerifiedPullPointResetsTheBendCount()
        {
            // A verified pull point at (20, 10) ends the first section, leaving at most 180° per
            // section, so no box is needed.
            var plan = Pull(new JObject { ["key"] = "c1", ["points"] = Zigzag(), ["existingPullPoints"] = new JArray(new JObject { ["pointIndex"] = 3, ["verified"] = true, ["key"] = "pb-7" }) });
            Assert.Empty(plan["pullBoxes"]);
            Assert.Equal("pb-7", (string)plan["paths"][0]["sections"][0]["endPullPointKey"]);
            // "verified" must be a JSON boolean. The string "true" does not count, so the box
            // returns and the point is reported unresolved.
            var unverified = Pull(new JObject { ["key"] = "c1", ["points"] = Zigzag(), ["existingPullPoints"] = new JArray(new JObject { ["pointIndex"] = 3, ["verified"] = "true", ["key"] = "pb-7" }) });
            Assert.Single(unverified["pullBoxes"]);
            Assert.Single(unverified["unresolved"]);
        }

        [Fact]
        public void PullPlanRejectsRepeatedKeysAndUnmeasurablePaths()
        {
            // Four unresolved entries are expected: the repeated key "a", the zero-length path
            // "b", and "c", whose point gives y as a string.
            var plan = Pull(new JObject { ["key"] = "a", ["points"] = Zigzag() }, new JObject { ["key"] = "a", ["points"] = Zigzag() },
                new JObject { ["key"] = "b", ["points"] = new JArray(new JArray(1, 1, 1), new JArray(1, 1, 1)) },
                new JObject { ["key"] = "c", ["points"] = new JArray(new JArray(0, 0, 0), new JObject { ["x"] = 1, ["y"] = "2", ["z"] = 0 }) });
            Assert.False((bool)plan["ok"]);
            Assert.Equal(4, ((JArray)plan["unresolved"]).Count);
            // An empty request is reported under the key "paths".
            Assert.Equal("paths", (string)Pull()["unresolved"][0]["key"]);
        }

        /// <summary>
        /// Patterns are tried in order: "JANITOR LIGHTS" still reads as an equipment mark, and
        /// lower-case text comes back upper-cased.
        /// </summary>
        [Theory]
        [InlineData("  ", "Space")]
        [InlineData("demand (kva)", "FooterRollup")]
        [InlineData("PANEL L2A VIA T-2", "SubPanel panel=L2A")]
        [InlineData("SAT-125", "SatOutlet mark=SAT-125 cat=DATA rooms=[125]")]
        [InlineData("LTG-CORR. 125, 129, ETC.", "RoomLighting cat=LTG sub=CORR rooms=[125,129]")]
        [InlineData("HAND DRYER RM. 163, 168 VEST", "RoomDeviceTyped sub=VEST rooms=[163,168] eq=HAND DRYER")]
        [InlineData("RECEPT RM CORR 5", "RoomReceptacles cat=RECEPT sub=CORR rooms=[5]")]
        [InlineData("ELEC 164 MAIN PANEL; EAST WALL", "EquipmentRoomGrouped cat=ELEC rooms=[164]")]
        [InlineData("MECH-F1-UH-F1 - JANITOR LIGHTS", "EquipmentMark mark=MECH-F1-UH-F1")]
        [InlineData("ddc panel", "GenericSystem mark=DDC PANEL")]
        public void ServingTextIsReadByTheFirstPatternThatFits(string text, string intent) => Assert.Equal(intent, new ServingTextParser().Parse(text).ToString());

        /// <summary>
        /// Keys read as source|panel|number, so "S1|P1|1" has source key "S1". Each circuit has one
        /// member.
        /// </summary>
        static JObject Circuit(string key, string role, string panel = "P1") => new JObject
        {
            ["key"] = key, ["panelKey"] = panel, ["uniqueId"] = "u-" + key, ["circuitType"] = "Circuit", ["loadRole"] = role, ["members"] = new JArray(1)
        };

        [Fact]
        public void CircuitColorsFollowTheirRoleAndBanksMustAgree()
        {
            // The spare circuit gets no colour row, so five inputs give four rows.
            var circuits = new JArray(Circuit("S1|P1|1", "branch-load"), Circuit("S1|P1|2", "branch-load"), Circuit("S1|P1|3", "equipment-feed"), Circuit("S1|P2|4", "branch-load", "P2"),
                new JObject { ["key"] = "S1|P1|9", ["circuitType"] = "Spare" });
            var colors = ConduitSystemColorPolicy.Create(circuits, new JObject { ["branch"] = "#00ff7f" });
            Assert.True((bool)colors["ok"]);
            var rows = (JArray)colors["circuits"];
            Assert.Equal(4, rows.Count);
            // The custom branch colour is normalised to upper-case hex with its channels 0, 255
            // and 127.
            Assert.Equal(new object[] { "#00FF7F", 0, 255, 127, "S1" }, new object[] { (string)rows[0]["colorHex"], (int)rows[0]["r"], (int)rows[0]["g"], (int)rows[0]["b"], (string)rows[0]["sourceKey"] });
            // An equipment feed keeps the default colour, since only "branch" was overridden.
            Assert.Equal("#9333EA", (string)rows[2]["colorHex"]);
            Assert.True((bool)ConduitSystemColorPolicy.ForBank(new JArray("S1|P1|1", "S1|P1|2"), rows)["ok"]);
            // A bank may not mix panels, roles or repeated circuits.
            Assert.Contains("mix native source/panel", (string)ConduitSystemColorPolicy.ForBank(new JArray("S1|P1|1", "S1|P2|4"), rows)["error"]);
            Assert.Contains("mix actual", (string)ConduitSystemColorPolicy.ForBank(new JArray("S1|P1|1", "S1|P1|3"), rows)["error"]);
            Assert.False((bool)ConduitSystemColorPolicy.ForBank(new JArray("S1|P1|1", "S1|P1|1"), rows)["ok"]);
            // An unknown role, duplicate circuit keys or a colour that is not hex each fail the
            // whole set.
            Assert.False((bool)ConduitSystemColorPolicy.Create(new JArray(Circuit("S1|P1|1", "lighting")))["ok"]);
            Assert.False((bool)ConduitSystemColorPolicy.Create(new JArray(Circuit("S1|P1|1", "branch-load"), Circuit("S1|P1|1", "branch-load")))["ok"]);
            Assert.False((bool)ConduitSystemColorPolicy.Create(circuits, new JObject { ["branch"] = "blue" })["ok"]);
        }

        [Fact]
        public void ANullLightingMemberIdLeavesTheCircuitUnprovenInsteadOfThrowing()
        {
            // The null member is skipped. The circuit keeps "branch-load" but is marked unproven,
            // with one diagnostic and ok still true.
            var circuit = new JObject { ["key"] = "S1|P1|1", ["circuitType"] = "Circuit", ["loadRole"] = "branch-load", ["membershipStatus"] = "read", ["members"] = new JArray(JValue.CreateNull(), "m1") };
            var member = new JObject { ["key"] = "m1", ["categoryId"] = ConduitLightingRolePolicy.LightingFixturesCategoryId, ["circuitKeys"] = new JArray("S1|P1|1") };
            var roles = ConduitLightingRolePolicy.Classify(new JArray(circuit), new JArray(member));
            Assert.True((bool)roles["ok"]);
            Assert.Equal(("branch-load", "unavailable-native-member-proof"), ((string)roles["roles"][0]["role"], (string)roles["roles"][0]["status"]));
            Assert.Single(roles["diagnostics"]);
        }

        [Fact]
        public void AConduitWithoutALineIsUnresolvedAndTheOthersArePlanned()
        {
            JObject End(double x) => new JObject { ["x"] = x, ["y"] = 0, ["z"] = 10 };
            JObject Run(string uid, JToken start, JToken end) => new JObject { ["uniqueId"] = uid, ["start"] = start, ["end"] = end, ["outerDiameterFt"] = 0.1, ["levelUniqueId"] = "L1" };
            var policy = new JObject { ["maximumSpacingFt"] = 8, ["endWindowFt"] = 1, ["rodDiameterFt"] = 0.03, ["rodInsetFt"] = 0.1, ["rodClearanceFt"] = 0.05, ["maxWidthFt"] = 2, ["declaredRodLengthFt"] = 2 };
            // Run "b" has no end points and is the only one unresolved, while the 20 ft run "a"
            // still gets stations.
            var plan = ConduitProjectSharedSupportPlanner.PlanDescriptors(new JArray(Run("a", End(0), End(20)), Run("b", JValue.CreateNull(), JValue.CreateNull())), policy);
            Assert.Equal("b", (string)plan["unresolved"].Single()["key"]);
            Assert.NotEmpty(plan["stations"]);
        }

        [Fact]
        public void ARackScheduleReadsFractionalFillLimitsUnderACommaCulture()
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma; fractional limits such as 0.53 must still be
            // read, reaching the inventory diagnostic last.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                var plan = ConduitRackSchedulePlanner.Plan(new JObject { ["scheduleName"] = "S", ["source"] = "user", ["codeEdition"] = "2023", ["fillLimits"] = new JObject { ["one"] = 0.53, ["two"] = 0.31, ["many"] = 0.4 } });
                Assert.Equal("inventory", (string)plan["diagnostics"].Last()["key"]);
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
        }

        static JObject Route(string status) => new JObject { ["status"] = status, ["executionComplete"] = true };

        static JObject Shared(bool finished = true, int planned = 5, int retained = 5, int verified = 5, string error = null, bool cancelled = false) => new JObject
        {
            ["finished"] = finished, ["cancelled"] = cancelled, ["applicable"] = true, ["complete"] = true, ["error"] = error,
            ["plannedStationCount"] = planned, ["retainedStationCount"] = retained, ["verifiedStationCount"] = verified
        };

        [Fact]
        public void AProjectRouteCompletesOnlyWhenItsSharedSupportsAreAllVerified()
        {
            var done = ConduitProjectPhasePolicy.Apply(Route("completed"), Shared(), false);
            Assert.Equal("completed", (string)done["status"]);
            Assert.True((bool)done["executionComplete"]);
            // Four verified of five planned stations block completion.
            var short1 = ConduitProjectPhasePolicy.Apply(Route("completed"), Shared(verified: 4), false);
            Assert.Equal("blocked", (string)short1["status"]);
            Assert.False((bool)short1["executionComplete"]);
            Assert.Equal("running", (string)ConduitProjectPhasePolicy.Apply(Route("completed"), Shared(finished: false), false)["status"]);
            Assert.Equal("blocked", (string)ConduitProjectPhasePolicy.Apply(Route("completed"), Shared(error: "rod clash"), false)["status"]);
            Assert.Equal("cancelled", (string)ConduitProjectPhasePolicy.Apply(Route("completed"), Shared(cancelled: true), false)["status"]);
            // A fatal flag pauses the route with no resume.
            var fatal = ConduitProjectPhasePolicy.Apply(Route("running"), Shared(), true);
            Assert.Equal("paused", (string)fatal["status"]);
            Assert.False((bool)fatal["canResume"]);
            // A route still running is never reported complete.
            Assert.False((bool)ConduitProjectPhasePolicy.Apply(Route("running"), Shared(), false)["executionComplete"]);
            // A completed route stays active while its shared supports are unfinished, but a
            // paused route does not.
            Assert.True(ConduitProjectPhasePolicy.IsActive(Route("completed"), Shared(finished: false), false));
            Assert.False(ConduitProjectPhasePolicy.IsActive(Route("paused"), Shared(finished: false), false));
            // Retaining more stations than were planned (6 of 5) is inconsistent and throws, as
            // does an unknown route status.
            Assert.Throws<InvalidOperationException>(() => ConduitProjectPhasePolicy.Apply(Route("completed"), Shared(retained: 6), false));
            Assert.Throws<InvalidOperationException>(() => ConduitProjectPhasePolicy.Apply(Route("done"), Shared(), false));
        }

        [Fact]
        public void RoutingLevelFollowsTheViewOrAnExplicitChoice()
        {
            // Level 6 has no usable elevation.
            var levels = new[] { new RoutingLevelPolicy.LevelChoice { Id = 5, ProjectElevation = 10 }, new RoutingLevelPolicy.LevelChoice { Id = 6, ProjectElevation = double.NaN } };
            // In active-view mode the view's level wins over the explicit choice.
            Assert.Equal(5, RoutingLevelPolicy.Resolve(levels, 5, "active-view", 6).Id);
            Assert.Equal(5, RoutingLevelPolicy.Resolve(levels, null, "explicit", 5).Id);
            Assert.Contains("no associated plan level", Assert.Throws<InvalidOperationException>(() => RoutingLevelPolicy.Resolve(levels, null, "active-view", 5)).Message);
            // Choosing level 6 explicitly is refused. Mode names are case-sensitive, so "Explicit"
            // is refused too.
            Assert.Throws<InvalidOperationException>(() => RoutingLevelPolicy.Resolve(levels, 5, "explicit", 6));
            Assert.Throws<InvalidOperationException>(() => RoutingLevelPolicy.Resolve(levels, 5, "Explicit", 5));
            RoutingLevelPolicy.ValidateContext("doc", 1, "doc", 2, false);
            // The same document with a different value passes unless the last flag is set.
            Assert.Throws<InvalidOperationException>(() => RoutingLevelPolicy.ValidateContext("doc", 1, "doc", 2, true));
            // The sum overflows to infinity and must be refused rather than used.
            Assert.Throws<InvalidOperationException>(() => RoutingLevelPolicy.AbsoluteElevation(double.MaxValue, double.MaxValue));
        }
    }
}
