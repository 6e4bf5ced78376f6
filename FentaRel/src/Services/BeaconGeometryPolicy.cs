using System.Collections.Generic;
using System.Linq;
using FentaRel.Models;

namespace FentaRel.Services
{
    // Decides what a spool export should do with parts Revit has no 3D body
    // for. Pure rules, no Revit types: the export keeps its real part count and
    // BOM however the model is returned.
    internal static class BeaconGeometryPolicy
    {
        internal const string NoBodyNote = "No 3D body in Revit";

        internal const string SystemicRefusal =
            "Most parts in this export returned no 3D body, which points to the "
            + "model or the Revit session rather than individual parts. No "
            + "package records were sent; the previous export was preserved. "
            + "See the diagnostic log, then retry.";

        // Systemic refusal needs both a sample that is large enough to judge and
        // a share of failures that cannot be a few hard parts.
        internal const int SystemicMinimumParts = 20;

        internal sealed class Decision
        {
            public bool Send;
            // A model exists only because some parts in this group have geometry.
            public bool HasModel;
            public string Status;
            public string HoldReason;
            public List<string> NoBodyIds = new List<string>();
            public List<string> UnreadIds = new List<string>();
        }

        internal static Decision Decide(int memberCount, int meshedCount,
            IEnumerable<KeyValuePair<string, bool>> omissions)
        {
            var decision = new Decision();
            // Each omission is a part id and true for no body, false for a body that could not be
            // read.
            foreach (var item in omissions ??
                                 System.Linq.Enumerable.Empty<KeyValuePair<string, bool>>())
            {
                if (string.IsNullOrWhiteSpace(item.Key)) continue;
                var target = item.Value ? decision.NoBodyIds : decision.UnreadIds;
                // Duplicate ids count once, so a repeated omission cannot inflate the accounted
                // total.
                if (!target.Contains(item.Key)) target.Add(item.Key);
            }

            // Meshed plus omitted parts must equal the member count exactly; e.g. 8 meshed + 2
            // no-body for 10 members passes.
            int accounted = meshedCount + decision.NoBodyIds.Count
                                        + decision.UnreadIds.Count;
            // Hold with no Send and no Status when the counts do not reconcile.
            if (memberCount < 1 || meshedCount < 0 || accounted != memberCount)
            {
                decision.HoldReason = "Group geometry could not be reconciled "
                    + "with its members (" + accounted + " of " + memberCount
                    + " accounted for).";
                return decision;
            }
            // Any unreadable part holds the whole group so a partial package never replaces the
            // prior one.
            if (decision.UnreadIds.Count > 0)
            {
                decision.HoldReason = "3D could not be read for element IDs: "
                    + string.Join(", ", decision.UnreadIds);
                decision.Status = "Held: 3D could not be read for "
                    + Parts(decision.UnreadIds.Count)
                    + "; prior Beacon package preserved.";
                return decision;
            }

            decision.Send = true;
            // A group of only body-less parts still sends, as a parts list without a model.
            decision.HasModel = meshedCount > 0;
            if (decision.NoBodyIds.Count == 0) return decision;
            decision.Status = decision.HasModel
                ? Parts(decision.NoBodyIds.Count) + " without a 3D body in "
                  + "Revit; listed without a model."
                : "No part in this group has a 3D body in Revit; parts list "
                  + "only. A model stored by an earlier export is kept.";
            return decision;
        }

        // True when the blanketing is most likely a model- or session-wide
        // failure.
        internal static bool LooksSystemic(int exportedParts, int noBodyParts)
        {
            // Needs at least 20 parts and a strict majority without a body: 10 of 20 is not
            // systemic, 11 of 20 is. The long multiply avoids int overflow.
            return exportedParts >= SystemicMinimumParts
                && noBodyParts > 0 && noBodyParts * 2L > exportedParts;
        }

        private static string Parts(int count)
        {
            return count + (count == 1 ? " part" : " parts");
        }
    }
}
