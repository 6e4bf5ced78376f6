/*
 * Moves fabrication parts off the service ids they currently use and onto services loaded in the
 * project, then can reconnect them. Run reads the loaded services as targets and every database
 * service to label rows. It groups the model's fabrication parts by current service id and builds
 * one form row per group, with a target suggested by SuggestByName. After the user confirms, each
 * source-to-target pair in the form's Mapping is applied inside one transaction. Parts the change
 * service reports as failed or unchanged are left out, and the rest feed Fab Reconnect and the
 * summary dialog. Execute and the test path both call Run and read its Outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Fabrication;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using FentaRel.Services;
using FentaRel.UI;
using TaskDialogCls = Autodesk.Revit.UI.TaskDialog;

namespace FentaRel.Commands
{
    /// <summary>
    /// Migrates every fabrication part pointed at an old fabrication service onto the new one in a
    /// single transaction (FabricationNetworkChangeService.ChangeService). Fab Reconnect is then
    /// offered to reconnect the moved parts to their neighbours.
    ///
    /// The source list is every service id referenced by the model's fabrication parts. Ids that are
    /// missing from the database read "NOT IN CURRENT DATABASE" and get no name-based suggestion;
    /// the migration still operates on the parts' CURRENT service id. Targets are the services
    /// LOADED in the project.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class MigrateServicesCommand : IExternalCommand
    {
        /// <summary>
        /// Outcome for the MCP/test path. <see cref="Cancelled"/> is true when the flow stopped
        /// without an error — it means "no action needed" rather than failure.
        /// </summary>
        public class Outcome
        {
            /// <summary>
            /// Set when a precondition dialog stops the flow or the form is not confirmed; Execute
            /// turns it into Result.Cancelled.
            /// </summary>
            public bool Cancelled;
            /// <summary>
            /// Holds the message of an exception caught by Run's outer handler; when it is
            /// non-null, Execute returns Failed whatever Cancelled says.
            /// </summary>
            public string Error;
            public int Migrated, TotalParts;
            /// <summary>
            /// -1 means Fab Reconnect did not run, because it was not requested or nothing moved;
            /// these are overwritten only when a ReconnectResult exists.
            /// </summary>
            public int ReconnectCandidates = -1, ReconnectConnected = -1;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null) { message = "No active document."; return Result.Failed; }
            // The owner handle lets Run show its form modal to the Revit main window.
            Outcome oc = Run(uidoc, commandData.Application.MainWindowHandle);
            if (oc.Error != null) { message = oc.Error; return Result.Failed; }
            return oc.Cancelled ? Result.Cancelled : Result.Succeeded;
        }

        /// <summary>Interactive migration flow (pick mapping → run → report). Shared with the MCP/test path.</summary>
        internal static Outcome Run(UIDocument uidoc, IntPtr ownerHwnd)
        {
            Outcome oc = new Outcome();
            Document doc = uidoc.Document;

            try
            {
                // Every later step reads services from this configuration, so a missing one stops
                // the flow as cancelled rather than failed.
                FabricationConfiguration fabConfig = FabricationConfiguration.GetFabricationConfiguration(doc);
                if (fabConfig == null)
                {
                    TaskDialogCls.Show("Migrate Services", "No fabrication configuration is loaded in this project.");
                    oc.Cancelled = true;
                    return oc;
                }

                // Candidate targets = services loaded in this project.
                var targets = new Dictionary<int, string>();
                // Errors while listing services are swallowed, so an empty map leads to the "not
                // loaded" message below instead of an exception; when ids repeat, the first name
                // seen wins.
                try
                {
                    foreach (FabricationService s in fabConfig.GetAllLoadedServices())
                        if (s != null && !targets.ContainsKey(s.ServiceId))
                            targets[s.ServiceId] = s.Name ?? ("Service " + s.ServiceId);
                }
                catch { }

                // id→name across the WHOLE database, to label the source rows.
                var dbNames = new Dictionary<int, string>();
                // Covers services that exist in the database but are not loaded, so their parts
                // still get a readable name.
                try
                {
                    foreach (FabricationService s in fabConfig.GetAllServices())
                        if (s != null && !dbNames.ContainsKey(s.ServiceId))
                            dbNames[s.ServiceId] = s.Name ?? ("Service " + s.ServiceId);
                }
                catch { }

                if (targets.Count == 0)
                {
                    TaskDialogCls.Show("Migrate Services",
                        "No fabrication services are LOADED in this project.\n\n" +
                        "Load the target services first (Manage Fabrication Configuration), then run Migrate Services again.");
                    oc.Cancelled = true;
                    return oc;
                }

                // Placed fabrication part instances only; type elements are excluded.
                var parts = new FilteredElementCollector(doc)
                    .OfClass(typeof(FabricationPart)).WhereElementIsNotElementType()
                    .Cast<FabricationPart>()
                    .ToList();
                if (parts.Count == 0)
                {
                    TaskDialogCls.Show("Migrate Services", "This model contains no fabrication parts.");
                    oc.Cancelled = true;
                    return oc;
                }

                // A part whose ServiceId throws is grouped under key -1; groups are sorted largest
                // first, so the most-used services head the form.
                var grouped = parts
                    .GroupBy(p =>
                    {
                        try { return p.ServiceId; } catch { return -1; }
                    })
                    .OrderByDescending(g => g.Count())
                    .ToList();

                var rows = new List<MigrateServicesForm.SourceRow>();
                foreach (var g in grouped)
                {
                    // oldName stays null when the id is absent from the database, and
                    // SuggestByName then returns -1.
                    bool namedInDb = dbNames.TryGetValue(g.Key, out string oldName);
                    bool validTarget = targets.ContainsKey(g.Key);
                    // An id that is already a loaded service suggests itself; otherwise the
                    // suggestion comes from name tokens, e.g. stale "IP7_CS_PIPING" against loaded
                    // "IP7_RF_PIPING".
                    rows.Add(new MigrateServicesForm.SourceRow
                    {
                        OldServiceId = g.Key,
                        PartCount = g.Count(),
                        Display = namedInDb
                            ? oldName + "   [id " + g.Key + "]" + (validTarget ? "" : "   (service not loaded in project)")
                            // Id is absent from the database entirely.
                            : "⚠ NOT IN CURRENT DATABASE   [stale id " + g.Key + "]",
                        SuggestedId = validTarget ? g.Key : SuggestByName(oldName, targets)
                    });
                }

                using (MigrateServicesForm form = new MigrateServicesForm(rows, targets))
                {
                    RevitWindowHandle owner = new RevitWindowHandle(ownerHwnd);
                    // Any result other than OK ends the flow before a transaction is opened.
                    if (form.ShowDialog(owner) != DialogResult.OK) { oc.Cancelled = true; return oc; }

                    var moved = new List<Element>();
                    var outcomes = new Dictionary<int, string>();
                    // All pairs share one transaction committed once after the loop; exceptions
                    // for a single pair are caught inside the loop, so the other pairs still run.
                    using (Transaction t = new Transaction(doc, "FentaRel — Migrate Fabrication Services"))
                    {
                        t.Start();
                        foreach (KeyValuePair<int, int> kv in form.Mapping)
                        {
                            // Re-reads ServiceId on the parts collected earlier; parts whose
                            // ServiceId throws never match here, and a pair with no matching parts
                            // is recorded as "0 parts found".
                            var ids = new HashSet<ElementId>(parts
                                .Where(p =>
                                {
                                    try { return p.ServiceId == kv.Key; } catch { return false; }
                                })
                                .Select(p => p.Id));
                            if (ids.Count == 0)
                            {
                                outcomes[kv.Key] = "0 parts found";
                                continue;
                            }

                            try
                            {
                                // A fresh change service per pair keeps its failed-element lists
                                // specific to this pair.
                                var changer = new FabricationNetworkChangeService(doc);
                                FabricationNetworkChangeServiceResult res = changer.ChangeService(ids, kv.Value, 0);
                                var failed = new HashSet<ElementId>();
                                try
                                {
                                    // Failed elements and unchanged straights are merged into one
                                    // set; if either call throws, that list is simply not added.
                                    foreach (ElementId id in changer.GetElementsThatFailed()) failed.Add(id);
                                }
                                catch { }
                                try
                                {
                                    foreach (ElementId id in changer.GetStraightsThatWereNotChanged()) failed.Add(id);
                                }
                                catch { }
                                // Example: 40 ids, 3 failed and 1 straight not changed gives 36
                                // changed, and up to 36 elements are added to moved.
                                int changed = ids.Count - failed.Count;
                                foreach (ElementId id in ids)
                                {
                                    if (failed.Contains(id)) continue;
                                    // Elements are fetched again after the change; null lookups
                                    // are skipped, so moved can hold fewer than the changed count.
                                    Element el = doc.GetElement(id);
                                    if (el != null) moved.Add(el);
                                }
                                outcomes[kv.Key] = changed + " changed" +
                                    (failed.Count > 0 ? ", " + failed.Count + " failed (no matching item/size in target service)" : "") +
                                    "   [" + res + "]";
                            }
                            catch (Exception cex)
                            {
                                outcomes[kv.Key] = "ERROR: " + cex.GetType().Name + " " + cex.Message;
                            }
                        }
                        t.Commit();
                    }

                    FabReconnectService.ReconnectResult rc = null;
                    // Reconnect runs after the commit, and only when requested and something
                    // moved; an exception becomes a result carrying a message, so the summary can
                    // still be shown.
                    if (form.ReconnectAfter && moved.Count > 0)
                    {
                        try { rc = new FabReconnectService(doc).ReconnectFromElements(moved); }
                        catch (Exception rex) { rc = new FabReconnectService.ReconnectResult { Message = "Reconnect failed: " + rex.Message }; }
                    }

                    var sb = new StringBuilder();
                    // Lines follow Mapping order; the target name falls back to "id N" and the
                    // outcome to "not attempted".
                    foreach (var kv in form.Mapping)
                    {
                        outcomes.TryGetValue(kv.Key, out string res);
                        targets.TryGetValue(kv.Value, out string tn);
                        sb.AppendLine("id " + kv.Key + "  →  " + (tn ?? ("id " + kv.Value)) + ":  " + (res ?? "not attempted"));
                    }
                    sb.AppendLine();
                    sb.AppendLine("Total migrated: " + moved.Count + " of " + parts.Count + " fabrication parts.");
                    if (rc != null)
                    {
                        sb.AppendLine();
                        sb.AppendLine("Fab Reconnect — candidates: " + rc.Candidates + ", reconnected: " + rc.Connected);
                        if (!string.IsNullOrEmpty(rc.Message)) sb.AppendLine(rc.Message);
                    }
                    TaskDialogCls.Show("Migrate Services", sb.ToString());
                    // Migrated counts the elements in moved, not the sum of the per-pair changed
                    // counts.
                    oc.Migrated = moved.Count;
                    oc.TotalParts = parts.Count;
                    if (rc != null) { oc.ReconnectCandidates = rc.Candidates; oc.ReconnectConnected = rc.Connected; }
                }
                return oc;
            }
            catch (Exception ex)
            {
                // Exceptions escaping the flow, including from the transaction or the form, are
                // returned as Error rather than thrown to Revit.
                oc.Error = ex.Message;
                return oc;
            }
        }

        /// <summary>
        /// Scores a stale service name against the loaded target names by shared
        /// word tokens (e.g. "IP7_CS_PIPING" vs loaded "IP7_RF_PIPING" → share
        /// IP7 + PIPING). Returns the best target id, or -1 when nothing shares
        /// at least two tokens — a weak match is worse than making the user pick.
        /// </summary>
        private static int SuggestByName(string oldName, Dictionary<int, string> candidates)
        {
            if (string.IsNullOrWhiteSpace(oldName)) return -1;
            HashSet<string> oldTokens = Tokens(oldName);
            if (oldTokens.Count == 0) return -1;

            // The strict comparison below keeps the first candidate to reach the top score, in
            // dictionary enumeration order; the two-token threshold is applied only at the end.
            int bestId = -1, bestScore = 0;
            foreach (KeyValuePair<int, string> kv in candidates)
            {
                // The score counts distinct tokens the candidate name shares with the old name.
                int score = Tokens(kv.Value).Count(t => oldTokens.Contains(t));
                if (score > bestScore) { bestScore = score; bestId = kv.Key; }
            }
            // One shared token, e.g. "IP7_CS_PIPING" against "IP7_HOT", scores 1 and returns -1.
            return bestScore >= 2 ? bestId : -1;
        }

        /// <summary>
        /// Uppercases the text, splits it on every run of characters outside A–Z and 0–9, and keeps
        /// pieces of two or more characters. "IP7_CS_PIPING" gives {IP7, CS, PIPING}, while "A-B"
        /// gives an empty set.
        /// </summary>
        private static HashSet<string> Tokens(string s)
        {
            var t = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(s)) return t;
            foreach (string part in Regex.Split(s.ToUpperInvariant(), "[^A-Z0-9]+"))
                if (part.Length >= 2) t.Add(part);
            return t;
        }
    }
}
