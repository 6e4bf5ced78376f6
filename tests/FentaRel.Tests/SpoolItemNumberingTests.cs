/*
 * Tests for SpoolItemNumberingPolicy.Build, which takes parts, a mode, a start number, a prefix, a
 * pad width and optional manual edits and returns before and after item numbers per part. Further
 * cases cover range and duplicate refusals and the time check in ComparisonBudget. Failures
 * surface as InvalidOperationException with readable messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaRel.Services.SpoolItems;
using Xunit;
using Policy = FentaRel.Services.SpoolItems.SpoolItemNumberingPolicy;

namespace FentaRel.Tests
{
    public class SpoolItemNumberingTests
    {
        /// <summary>
        /// Part i gets uid "u" + i. Only the first has no previous number, and Build reports it as
        /// an empty Before.
        /// </summary>
        static List<Policy.Part> Parts(params string[] groups) =>
            groups.Select((g, i) => new Policy.Part { UniqueId = "u" + i, GroupKey = g, Before = i == 0 ? null : "old" }).ToList();

        static Policy.Edit Edit(int part, string number) => new Policy.Edit { UniqueId = "u" + part, ItemNumber = number };

        [Fact]
        public void IdenticalPartsShareANumberAndUniquePartsEachGetOne()
        {
            // In identical mode each group is numbered once, in first-seen order: start 7 padded
            // to 3 digits behind the prefix gives SP-007, and both elbows share it. Unique mode
            // numbers every part.
            var same = Policy.Build(Parts("elbow", "pipe", "elbow"), "identical", 7, "SP-", 3, null);
            Assert.Equal(new[] { "SP-007", "SP-008", "SP-007" }, same.Select(a => a.After));
            Assert.Equal("", same[0].Before);
            Assert.Equal(new[] { "1", "2", "3" }, Policy.Build(Parts("elbow", "pipe", "elbow"), "unique", 1, "", 0, null).Select(a => a.After));
        }

        [Fact]
        public void AManualNumberAppliesToItsGroupAndMayNotClash()
        {
            // Editing the second elbow renames the whole elbow group, and the pipe still gets 2.
            var edited = Policy.Build(Parts("elbow", "pipe", "elbow"), "identical", 1, "", 0, new[] { Edit(2, "E-1") });
            Assert.Equal(new[] { "E-1", "2", "E-1" }, edited.Select(a => a.After));
            // Two edits in one group conflict. A manual number equal to another group's generated
            // number clashes, and 'a1' against 'A1' clashes too. An unknown uid and a leading
            // space are refused.
            Assert.Contains("conflicting", Assert.Throws<InvalidOperationException>(() => Policy.Build(Parts("elbow", "pipe", "elbow"), "identical", 1, "", 0, new[] { Edit(0, "A"), Edit(2, "B") })).Message);
            Assert.Contains("cannot share Item Number", Assert.Throws<InvalidOperationException>(() => Policy.Build(Parts("elbow", "pipe"), "identical", 1, "", 0, new[] { Edit(1, "1") })).Message);
            Assert.Throws<InvalidOperationException>(() => Policy.Build(Parts("elbow", "pipe"), "identical", 1, "", 0, new[] { Edit(0, "a1"), Edit(1, "A1") }));
            Assert.Throws<InvalidOperationException>(() => Policy.Build(Parts("elbow"), "identical", 1, "", 0, new[] { Edit(5, "x") }));
            Assert.Throws<InvalidOperationException>(() => Policy.Build(Parts("elbow"), "identical", 1, "", 0, new[] { Edit(0, " x") }));
        }

        [Fact]
        public void InputsOutsideTheirRangesAreRefused()
        {
            // 999999999 works for one part, but a second part would pass it. Mode 'sequence', a
            // prefix with a space, pad 10, 1001 parts and a duplicate uid are all refused.
            Assert.Single(Policy.Build(Parts("a"), "unique", 999999999, "", 0, null));
            Assert.Throws<InvalidOperationException>(() => Policy.Build(Parts("a", "b"), "unique", 999999999, "", 0, null));
            Assert.Throws<InvalidOperationException>(() => Policy.Build(Parts("a"), "sequence", 1, "", 0, null));
            Assert.Throws<InvalidOperationException>(() => Policy.Build(Parts("a"), "unique", 1, "SP ", 0, null));
            Assert.Throws<InvalidOperationException>(() => Policy.Build(Parts("a"), "unique", 1, "", 10, null));
            Assert.Throws<InvalidOperationException>(() => Policy.Build(Parts(Enumerable.Repeat("a", 1001).ToArray()), "unique", 1, "", 0, null));
            var twice = Parts("a", "b");
            twice[1].UniqueId = "u0";
            Assert.Throws<InvalidOperationException>(() => Policy.Build(twice, "unique", 1, "", 0, null));
            // Check reads the clock delegate on every call, so the test moves time by changing
            // now: it passes at 49 and throws at 50.
            long now = 0;
            var budget = new Policy.ComparisonBudget(() => now, 10);
            now = 49;
            budget.Check();
            now = 50;
            Assert.Throws<InvalidOperationException>(() => budget.Check());
        }
    }
}
