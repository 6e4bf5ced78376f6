/*
 * Tests the sheet rename and CSV import code against an in-memory document that also acts as its
 * own transaction. A rename session previews a plan from the document's rows and later applies it
 * by preview id. A planner works out new numbers and names from the options, and a parser turns
 * CSV text into sheet rows with line numbers. The session reads the test's mutable clock field and
 * the document's shared rows, so the order of steps within each test matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaRel.Services.Sheets;
using Xunit;

namespace FentaRel.Tests
{
    public class SheetTests
    {
        // Sheets by id, as the Revit document hands them to the rename job; commit sets what was written.
        sealed class Sheets : ISheetRenameDocument, ISheetRenameTransaction
        {
            public readonly Dictionary<string, (string Number, string Name)> Rows = new Dictionary<string, (string, string)>();
            /// <summary>
            /// BeginTransaction fills this with a copy of Rows, and every edit goes here. Commit
            /// copies it back only when CommitFails is false, so a failed commit leaves Rows as
            /// they were.
            /// </summary>
            public Dictionary<string, (string Number, string Name)> Pending;
            public bool CommitFails, RolledBack;
            /// <summary>
            /// Each instance gets its own object, so two documents built from the same numbers
            /// still differ by Identity.
            /// </summary>
            public object Identity { get; set; } = new object();
            public bool IsWritable => true;
            public IReadOnlyList<SheetRenameSnapshot> ReadSheets() => Rows.Select(r => new SheetRenameSnapshot(r.Key, r.Value.Number, r.Value.Name)).ToList();
            public ISheetRenameTransaction BeginTransaction() { Pending = new Dictionary<string, (string, string)>(Rows); return this; }
            public void SetNumber(string id, string value)
            {
                // Numbers must stay unique among the other pending rows, ignoring case. For
                // example, setting id-A1 to "A2" throws while id-A2 still holds "A2". A shifting
                // rename can succeed only if each sheet leaves a number before another sheet takes
                // it.
                if (Pending.Any(r => r.Key != id && string.Equals(r.Value.Number, value, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("number in use");
                Pending[id] = (value, Pending[id].Name);
            }
            public void SetName(string id, string value) => Pending[id] = (Pending[id].Number, value);
            public bool Commit() { if (CommitFails) return false; foreach (var row in Pending) Rows[row.Key] = row.Value; return true; }
            public void RollBack() => RolledBack = true;
            public void Dispose() { }
        }

        /// <summary>
        /// For example, "A1" gives key id-A1 with number "A1" and name "Plan A1".
        /// </summary>
        static Sheets Document(params string[] numbers)
        {
            var sheets = new Sheets();
            foreach (var number in numbers) sheets.Rows["id-" + number] = (number, "Plan " + number);
            return sheets;
        }

        /// <summary>
        /// The session reads this field through a lambda, so moving it forward later in a test
        /// changes the time the session sees.
        /// </summary>
        DateTime now = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void RenameJobShiftsNumbersThroughTemporaryOnesInOneCommit()
        {
            var doc = Document("A1", "A2", "B1");
            var session = new SheetRenameSession(() => now);
            // Counting from 2, A1 becomes A2 and A2 becomes A3. Both sheets change, and A1's
            // target is still held by A2 when the job starts.
            var preview = session.Preview(doc, new SheetRenameOptions(new[] { "id-A1", "id-A2" }, "number", "sequence", template: "A{N}", start: 2));
            Assert.Equal(2, preview.Plan.Changed);
            var result = session.Apply(doc, preview.PreviewId);
            Assert.True(result.Ok, result.Error);
            Assert.Equal("A2", doc.Rows["id-A1"].Number);
            Assert.Equal("A3", doc.Rows["id-A2"].Number);
            // The test expects a preview id to work only once.
            Assert.False(session.Apply(doc, preview.PreviewId).Ok);
        }

        [Fact]
        public void RenameRefusesStaleExpiredOrForeignPreviews()
        {
            var doc = Document("A1", "A2");
            var session = new SheetRenameSession(() => now);
            var options = new SheetRenameOptions(new[] { "id-A1" }, "name", "prefix", "Plan", "Level Plan");
            var preview = session.Preview(doc, options);
            // Fifteen minutes after the preview, applying it is expected to fail as expired.
            now = now.AddMinutes(15);
            Assert.Contains("expired", session.Apply(doc, preview.PreviewId).Error);
            preview = session.Preview(doc, options);
            // This document has the same rows as doc but a different Identity.
            Assert.Contains("document changed", session.Apply(Document("A1", "A2"), preview.PreviewId).Error);
            preview = session.Preview(doc, options);
            // Editing a selected sheet after the preview makes the preview stale.
            doc.Rows["id-A1"] = ("A1", "Roof");
            Assert.Contains("renamed after this preview", session.Apply(doc, preview.PreviewId).Error);
            doc.Rows["id-A1"] = ("A1", "Plan A1");
            preview = session.Preview(doc, options);
            // When the commit fails, the test expects an error, a rollback call and an unchanged
            // name.
            doc.CommitFails = true;
            Assert.StartsWith("No sheet renames were committed", session.Apply(doc, preview.PreviewId).Error);
            Assert.True(doc.RolledBack);
            Assert.Equal("Plan A1", doc.Rows["id-A1"].Name);
        }

        /// <summary>
        /// Builds snapshots directly and calls the planner, with no document or session involved.
        /// </summary>
        static SheetRenamePlan Plan(SheetRenameOptions options, params string[] numbers) =>
            SheetRenamePlanner.Create(numbers.Select(n => new SheetRenameSnapshot("id-" + n, n, "Plan " + n)), options);

        [Fact]
        public void SequenceFollowsNaturalOrderAndPadsToTheTokenWidth()
        {
            // Natural order puts A01, A2, A10 in that sequence. Start 1 and step 5 give 1, 6 and
            // 11, and the {NNN} token pads them to three digits.
            var plan = Plan(new SheetRenameOptions(new[] { "id-A10", "id-A2", "id-A01" }, "number", "sequence", template: "M-{NNN}", start: 1, step: 5), "A10", "A2", "A01");
            Assert.Equal(new[] { "M-001", "M-006", "M-011" }, plan.Pairs.Select(p => p.NewNumber));
            Assert.Equal(new[] { "A01", "A2", "A10" }, plan.Pairs.Select(p => p.OldNumber));
            // The first pair gets int.MaxValue. The next value would overflow, so only the second
            // pair is expected to carry an error.
            var overflow = Plan(new SheetRenameOptions(new[] { "id-1", "id-2" }, "number", "sequence", template: "{N}", start: int.MaxValue), "1", "2");
            Assert.Null(overflow.Pairs[0].Error);
            Assert.NotNull(overflow.Pairs[1].Error);
            // Each of these plans is rejected as a whole: a template without a token, a step of
            // zero, and a sequence on names.
            Assert.NotNull(Plan(new SheetRenameOptions(new[] { "id-1" }, "number", "sequence", template: "A", start: 1), "1").Error);
            Assert.NotNull(Plan(new SheetRenameOptions(new[] { "id-1" }, "number", "sequence", template: "{N}", step: 0), "1").Error);
            Assert.NotNull(Plan(new SheetRenameOptions(new[] { "id-1" }, "name", "sequence"), "1").Error);
        }

        [Fact]
        public void PrefixIsNotRepeatedAndReplaceIsLiteral()
        {
            var prefix = new SheetRenameOptions(new[] { "id-A1", "id-AM2", "id-B1" }, "number", "prefix", "A", "AM");
            // A1 gains the new prefix. AM2 already has it and is not prefixed again, and B1 does
            // not match, so it stays the same.
            Assert.Equal(new[] { "AM1", "AM2", "B1" }, Plan(prefix, "A1", "AM2", "B1").Pairs.Select(p => p.NewNumber));
            var replace = new SheetRenameOptions(new[] { "id-A1" }, "name", "replace", "a", "aa");
            // Without matchCase, both "a" and "A" in "Plan A1" are replaced. The replacement text
            // is used literally and is not searched again.
            Assert.Equal("Plaan aa1", Plan(replace, "A1").Pairs[0].NewName);
            var caseExact = new SheetRenameOptions(new[] { "id-A1" }, "name", "replace", "a", "aa", matchCase: true);
            Assert.Equal("Plaan A1", Plan(caseExact, "A1").Pairs[0].NewName);
            // A colon in a new number is expected to mark that pair as an error.
            Assert.NotNull(Plan(new SheetRenameOptions(new[] { "id-A1" }, "number", "replace", "A", "A:"), "A1").Pairs[0].Error);
        }

        [Fact]
        public void FinalNumbersCollideWithUnselectedSheetsButSwapsPass()
        {
            // The new number a2 matches the unselected A2 when case is ignored, so the plan cannot
            // be applied.
            var collide = Plan(new SheetRenameOptions(new[] { "id-A1" }, "number", "replace", "A1", "a2"), "A1", "A2");
            Assert.True(collide.Pairs[0].Collision);
            Assert.False(collide.CanApply);
            var all = new[] { new SheetRenameSnapshot("x", "A1", "n"), new SheetRenameSnapshot("y", "A2", "n") };
            // Only the final numbers are checked, so two sheets exchanging numbers pass.
            var swap = SheetRenamePlanner.ValidateFinalNumbers(all, new[] { new SheetRenamePair("x", "A1", "A2", "n", "n"), new SheetRenamePair("y", "A2", "A1", "n", "n") });
            Assert.True(swap.CanApply);
        }

        [Fact]
        public void CsvImportReadsHeadersQuotesAndComments()
        {
            var rows = SheetCsvParser.Parse("\uFEFFName,Number,Area\r\n# skipped\r\n\"Level 1, \"\"East\"\"\",A101 , Core\n\nRoof,A102\n");
            Assert.Equal(new[] { "A101", "A102" }, rows.Select(r => r.Number));
            Assert.Equal("Level 1, \"East\"", rows[0].Name);
            Assert.Equal("Core", rows[0].Area);
            Assert.Equal("", rows[1].Area);
            Assert.Equal(5, rows[1].Line);
            var headless = SheetCsvParser.Parse("A1,Plan\r\n\"A2\",\"Two\nlines\"\r\nA3,Three");
            Assert.Equal(new[] { 1, 2, 4 }, headless.Select(r => r.Line));
        }

        [Theory]
        [InlineData("Number\nA1,x", "line 1")]
        [InlineData("Number,Name\nA1,x\na1,y", "line 3: Sheet number 'a1' is repeated")]
        [InlineData("Number,Name\nB1,x", "already exists")]
        [InlineData("Number,Name\nA1", "line 2: A sheet number and title")]
        [InlineData("Number,Name\nA1,\"x\"y", "after a closing quote")]
        [InlineData("Number,Name\nA1,x\"y\"", "must be escaped")]
        [InlineData("Number,Name\nA1,\"x", "missing its closing quote")]
        [InlineData("Number,Name,number\nA1,x,y", "appears more than once")]
        [InlineData("Number,Name\n", "after the header")]
        public void CsvImportRejectsBadRows(string csv, string error)
        {
            // The existing number "b1" is passed in, so the CSV's B1 is expected to clash with it
            // even though the case differs.
            Assert.Contains(error, Assert.Throws<ArgumentException>(() => SheetCsvParser.Parse(csv, new[] { "b1" })).Message);
        }
    }
}
