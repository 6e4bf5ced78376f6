/*
 * Immutable data carriers for a sheet rename: the requested options, a snapshot of each sheet's
 * current number and name, the old and new values per sheet, and a plan that summarizes those
 * pairs. The plan's counts and flags are recomputed from its pairs on each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Sheets
{
    internal sealed class SheetRenameOptions
    {
        public readonly IReadOnlyList<string> Ids;
        public readonly string Field, Mode, Find, Replace, Template;
        public readonly bool MatchCase;
        public readonly int Start, Step;

        public SheetRenameOptions(
            IEnumerable<string> ids, string field, string mode,
            string find = "", string replace = "", bool matchCase = false,
            string template = "{NN}", int start = 1, int step = 1)
        {
            // The ids are copied into a read-only array, so later changes to the caller's
            // collection do not reach the options; null gives an empty list.
            Ids       = Array.AsReadOnly((ids ?? Enumerable.Empty<string>()).ToArray());
            Field     = field;
            Mode      = mode;
            Find      = find ?? "";
            Replace   = replace ?? "";
            MatchCase = matchCase;
            Template  = template ?? "";
            Start     = start;
            Step      = step;
        }
    }

    internal sealed class SheetRenameSnapshot
    {
        public readonly string Id, Number, Name;
        public SheetRenameSnapshot(string id, string number, string name)
        {
            Id = id; Number = number ?? ""; Name = name ?? "";
        }
    }

    internal sealed class SheetRenamePair
    {
        public readonly string Id, OldNumber, NewNumber, OldName, NewName, Error;
        public readonly bool Collision;
        /// <summary>
        /// String comparison is ordinal, so a case-only change such as 'a101' to 'A101' counts as
        /// changed.
        /// </summary>
        public bool Changed => OldNumber != NewNumber || OldName != NewName;

        public SheetRenamePair(string id, string oldNumber, string newNumber,
            string oldName, string newName, bool collision = false, string error = null)
        {
            Id = id; OldNumber = oldNumber; NewNumber = newNumber;
            OldName = oldName; NewName = newName;
            Collision = collision; Error = error;
        }
    }

    internal sealed class SheetRenamePlan
    {
        public readonly IReadOnlyList<SheetRenamePair> Pairs;
        public readonly string Error;
        public int Changed    => Pairs.Count(p => p.Changed);
        public int Unchanged  => Pairs.Count - Changed;
        public int Collisions => Pairs.Count(p => p.Collision);
        /// <summary>
        /// An empty plan without an error is valid, but CanApply stays false because nothing
        /// changes.
        /// </summary>
        public bool IsValid   => Error == null && Pairs.All(p => p.Error == null && !p.Collision);
        public bool CanApply  => IsValid && Changed > 0;

        public SheetRenamePlan(IEnumerable<SheetRenamePair> pairs, string error = null)
        {
            Pairs = Array.AsReadOnly(pairs.ToArray()); Error = error;
        }
    }
}
