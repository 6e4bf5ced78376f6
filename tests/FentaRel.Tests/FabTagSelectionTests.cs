/*
 * Exercises the static rules of FabTagSelectionPlanner, which choose which fabrication parts
 * receive tags. Select takes a list of linked parts plus mode flags and returns the chosen ids.
 * The Run fixture gives it one six-part run and a stray part, so the automatic, every-Nth,
 * rule-based and one-per-run modes can be compared on the same data. The remaining tests cover the
 * predicates and key builders that decide whether a pipe is a taggable straight and how parts are
 * grouped, including the null results returned for unknown input.
 */
using System.Collections.Generic;
using System.Linq;
using FentaRel.Services;
using Xunit;

namespace FentaRel.Tests
{
    public class FabTagSelectionTests
    {
        // Six 5 ft straights in one run along X (ids 1-6), and a seventh linked only one way.
        static List<FabTagSelectionPlanner.Part> Run()
        {
            var parts = Enumerable.Range(1, 7).Select(i => new FabTagSelectionPlanner.Part
            {
                Id = i, Callout = "CW", ReadableStraight = true, Length = 5, X = (i - 1) * 5, HasPosition = true
            }).ToList();
            // Each pass links part i+1 to i+2 and back, both with value 5, making ids 1 to 6
            // mutually linked; the dictionary key is the neighbour's id.
            for (int i = 0; i < 5; i++) { parts[i].Links[i + 2] = 5; parts[i + 1].Links[i + 1] = 5; }
            // Id 7 points at id 6, but id 6 never points back, and the results below treat 7 as a
            // run of its own.
            parts[6].Links[6] = 5;
            return parts;
        }

        /// <summary>
        /// The defaults describe the manual mode: every part is tagged, with no rules, no repeat
        /// distance and no one-per-run limit.
        /// </summary>
        static List<long> Select(List<FabTagSelectionPlanner.Part> parts, bool automatic = false, int everyN = 1, bool rulesOn = false,
            ISet<long> targets = null, ISet<long> triggers = null, double repeatFeet = 0, bool perRun = false) =>
            FabTagSelectionPlanner.Select(parts, automatic, everyN, rulesOn, targets, triggers, repeatFeet, perRun);

        [Fact]
        public void AutomaticTagsTheCentralPartThenRepeatsFarthestFirst()
        {
            // Within the six-part run the third part is chosen as central, and id 7 is tagged
            // alone.
            Assert.Equal(new long[] { 3, 7 }, Select(Run(), automatic: true));
            // A 10 ft repeat distance adds the run's end parts 1 and 6 besides 3.
            Assert.Equal(new long[] { 1, 3, 6, 7 }, Select(Run(), automatic: true, repeatFeet: 10));
            var calloutBreak = Run();
            calloutBreak[3].Callout = "HW";
            // Changing id 4's callout splits the run into 1-3, 4 and 5-6, whose central picks are
            // 2, 4 and 5; a two-part run yields its first part.
            Assert.Equal(new long[] { 2, 4, 5, 7 }, Select(calloutBreak, automatic: true));
        }

        [Fact]
        public void ManualEveryNthRulesAndOnePerRun()
        {
            // Every second part is counted through all seven in order, giving 1, 3, 5, 7.
            Assert.Equal(new long[] { 1, 3, 5, 7 }, Select(Run(), everyN: 2));
            // With rules on, trigger 2 and target 4 turn the plain 1, 3, 5 into 1, 4, 5.
            Assert.Equal(new long[] { 1, 4, 5 }, Select(Run().Take(6).ToList(), everyN: 2, rulesOn: true, targets: new HashSet<long> { 4 }, triggers: new HashSet<long> { 2 }));
            var parts = Run();
            parts[3].Length = 9;
            parts[1].CanTag = false;
            // With N of 0 and one tag per run, the 9 ft id 4 is the part kept for the six-part
            // run, and 7 keeps its own tag.
            Assert.Equal(new long[] { 4, 7 }, Select(parts, everyN: 0, perRun: true));
            // Id 2 has CanTag false, so even tagging every part skips it.
            Assert.DoesNotContain(2L, Select(parts));
        }

        /// <summary>
        /// Baseline pipe that passes every check; each case below changes one property.
        /// </summary>
        static FabTagSelectionPlanner.PipeEligibility Straight() => new FabTagSelectionPlanner.PipeEligibility
        {
            IsStraight = true, IsHanger = false, PhysicalEndCount = 2, MatchingRoundEnds = true, OpposedEndDirections = true,
            AxisLengthFeet = 4, CenterlineLengthFeet = 4, IsRiser = false, PartIdentity = new[] { "Pipe" }, RuntimePartType = "Straight"
        };

        [Fact]
        public void OnlyProvenStraightPipeIsTaggable()
        {
            Assert.True(FabTagSelectionPlanner.CanTagPipe(Straight(), false, false));
            var unknown = Straight(); unknown.IsHanger = null;
            var transition = Straight(); transition.PatternCid = 2522;
            var coupling = Straight(); coupling.PartIdentity = new[] { "GroovedCoupling_Std" };
            var riser = Straight(); riser.IsRiser = true;
            // A hanger flag of null means unknown and blocks tagging even with both flags true.
            Assert.False(FabTagSelectionPlanner.CanTagPipe(unknown, true, true));
            Assert.False(FabTagSelectionPlanner.CanTagPipe(transition, true, true));
            Assert.False(FabTagSelectionPlanner.CanTagPipe(coupling, true, true));
            // A riser is taggable only when the third argument is true.
            Assert.False(FabTagSelectionPlanner.CanTagPipe(riser, true, false));
            Assert.True(FabTagSelectionPlanner.CanTagPipe(riser, true, true));
            // ClassifyRiser returns true or false, or null when all three inputs are zero and
            // nothing can be decided.
            Assert.True(FabTagSelectionPlanner.ClassifyRiser(0, 3, 5.1));
            Assert.False(FabTagSelectionPlanner.ClassifyRiser(3, 0, 4));
            Assert.Null(FabTagSelectionPlanner.ClassifyRiser(0, 0, 0));
        }

        /// <summary>
        /// Bare fitting names count as non-run, but a name ending in Pipe stays a run part.
        /// </summary>
        [Theory]
        [InlineData("EndCap_Type", true)]
        [InlineData("Butt Weld", true)]
        [InlineData("Butt Weld Pipe", false)]
        [InlineData("Teflon Pipe", false)]
        [InlineData("Socket", true)]
        [InlineData("Socket Pipe", false)]
        public void NonRunIdentitiesAreNamedFittingsAndDevices(string identity, bool nonRun) =>
            Assert.Equal(nonRun, FabTagSelectionPlanner.IsObviousPipeNonRunIdentity(new[] { identity }));

        [Fact]
        public void GroupingKeysRoundToASixteenthAndRefuseUnknowns()
        {
            Assert.True(FabTagSelectionPlanner.IsPlumbingFittingIdentity(new[] { "Reducer", null }));
            Assert.False(FabTagSelectionPlanner.IsPlumbingFittingIdentity(new[] { "Valve", "Flange" }));
            // Sizes are counted in sixteenths of an inch: 0.502 ft is 6.024 in, or 96.38
            // sixteenths, which rounds to 96. An oval of 0.5 ft by 0.25 ft gives 96x48, and a
            // shape without a key returns null.
            Assert.Equal("R:96", FabTagSelectionPlanner.ProfileKey("Round", 0.5 + 1.0 / 500));
            Assert.Equal("Oval:96x48", FabTagSelectionPlanner.ProfileKey("Oval", 0.5, 0.25));
            Assert.Null(FabTagSelectionPlanner.ProfileKey("Rectangular", 0.5));
            // One unknown profile makes the whole set null; otherwise duplicates collapse and the
            // keys are sorted and joined with a slash.
            Assert.Null(FabTagSelectionPlanner.ProfileSet(new[] { "R:96", null }));
            Assert.Equal("R:48/R:96", FabTagSelectionPlanner.ProfileSet(new[] { "R:96", "R:48", "R:96" }));
            // 1 ft is 192 sixteenths. A riser gets the fixed key riser, and differing values on a
            // non-riser give null.
            Assert.Equal("level:192", FabTagSelectionPlanner.ElevationKey(1, 1, false));
            Assert.Equal("riser", FabTagSelectionPlanner.ElevationKey(1, 2, true));
            Assert.Null(FabTagSelectionPlanner.ElevationKey(2, 1, false));
            // Inputs of 10 and 6 give 8, while NaN and a negative value fall back to the third
            // argument, 3.
            Assert.Equal(8, FabTagSelectionPlanner.VerifiedJointTravel(10, 6, 3));
            Assert.Equal(3, FabTagSelectionPlanner.VerifiedJointTravel(double.NaN, -1, 3));
        }
    }
}
