/*
 * Works out which coordination package a Navisworks host has open, which source models of that
 * package are this Revit model, and what each clash row can show. PackageOf resolves one host by
 * document hash or NWD path, and OpenInNavisworks merges every host's answer by tier. Vote samples
 * element UniqueIds for each source model through a resolver the caller supplies. Passes,
 * CertainSources, Candidates, MatchReason and NothingToPick read those votes together with the
 * own, held and declined sets in MatchFacts. CountRow and RowHint count and explain one clash's
 * elements, and the fetch helpers turn read failures into retry delays and messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FentaRel.Services.Coordination
{
    public static partial class CoordinationPolicy
    {
        // The package open in a Navisworks host: by its document hash when the host
        // reports one, otherwise by the path of an open NWD.
        public static string PackageOf(HostContext host, IEnumerable<CoordinationPackage> headers,
            out string matchedBy)
        {
            // matchedBy is set before any early return, so a null result always comes with "none"
            // and a package Id always comes with the tier that found it.
            matchedBy = "none";
            // Only a Navisworks host with an open document is considered. Any other host, a null
            // host or a null header list gives no package.
            if (host == null || host.Host != "Navisworks" || !host.HasOpenDocument || headers == null) return null;
            // Headers without an Id are dropped first, so both the hash match and the path match
            // compare only packages that can be named.
            var all = headers.Where(p => p != null && !string.IsNullOrEmpty(p.Id)).ToList();
            // When the host reports a document key, that key is the only evidence. A key that
            // matches no package Id returns null and does not fall back to the path.
            if (!string.IsNullOrEmpty(host.DocumentKey))
            {
                var hashed = all.FirstOrDefault(p => string.Equals(p.Id, host.DocumentKey, StringComparison.OrdinalIgnoreCase));
                if (hashed != null) { matchedBy = "navisworks-hash"; return hashed.Id; }
                return null;
            }
            // Without a key, only an NWD document can be matched by path. Any other document kind
            // answers none.
            if (!string.Equals(host.DocumentKind, "NWD", StringComparison.OrdinalIgnoreCase))
                return null;
            // SamePath compares full paths, ignoring case and a trailing backslash, so a relative
            // or differently cased FileName can still match.
            var byPath = all.Where(p => SamePath(p.FileName, host.DocumentPath)).ToList();
            // A tie between packages that each carry an import timestamp is decided
            // by the newest; a tie involving one without a timestamp stays declined.
            if (byPath.Count == 0
                || (byPath.Count > 1 && byPath.Any(p => string.IsNullOrEmpty(p.ImportedUtc))))
                return null;
            // Reached with one match, or with several matches that all have a timestamp.
            matchedBy = "navisworks-path";
            // The timestamps are compared as ordinal strings, so the lexically greatest wins. With
            // a fixed-width timestamp format, that is the most recent import.
            return byPath.OrderByDescending(p => p.ImportedUtc ?? "",
                StringComparer.Ordinal).First().Id;
        }

        // The one package open across the Navisworks hosts: a hash match outranks
        // a path match, and two packages on the same tier answer none.
        public static string OpenInNavisworks(IEnumerable<CoordinationPackage> headers,
            IEnumerable<HostContext> hosts, out string matchedBy)
        {
            matchedBy = "none";
            // Each host adds at most one pair of package Id and tier. Hosts that resolve nothing
            // add no entry.
            var resolved = new List<KeyValuePair<string, string>>();
            foreach (HostContext host in hosts ?? new List<HostContext>())
            {
                string how;
                string packageId = PackageOf(host, headers, out how);
                if (packageId != null) resolved.Add(new KeyValuePair<string, string>(packageId, how));
            }
            // The hash tier is checked before the path tier. If host A hash-matches P1 while hosts
            // B and C path-match P2 and P3, the answer is P1 with "navisworks-hash". If two hosts
            // hash-match different packages, the method returns null without looking at path
            // matches.
            foreach (string tier in new[] { "navisworks-hash", "navisworks-path" })
            {
                // Ids are merged ignoring case, so two hosts that have the same package open count
                // as one package.
                List<string> packages = resolved.Where(r => r.Value == tier).Select(r => r.Key)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (packages.Count == 1) { matchedBy = tier; return packages[0]; }
                if (packages.Count > 1) return null;   // two open NWDs hold the clash
            }
            return null;
        }

        // ---- model matching ---------------------------------------------------

        // Per source model of the package, how many sampled UniqueIds resolve in
        // this Revit model, and how many elements carry element numbers only.
        // Identity evidence, when present, is sampled instead of the clashes.
        public static List<SourceVote> Vote(CoordinationPackage package, Func<string, bool> resolvesInHost,
            int sampleLimit = VoteSampleLimit)
        {
            // Votes are keyed by source model Id, compared ordinally. The first model with an Id
            // wins, and later models with the same Id are skipped.
            var votes = new Dictionary<string, SourceVote>(StringComparer.Ordinal);
            if (package == null) return new List<SourceVote>();
            foreach (SourceModel model in package.Models ?? new List<SourceModel>())
            {
                if (model == null || string.IsNullOrEmpty(model.Id) || votes.ContainsKey(model.Id)) continue;
                votes[model.Id] = new SourceVote { SourceModelId = model.Id, DisplayName = model.DisplayName ?? "" };
            }
            // When the package carries identity evidence, only that evidence is sampled. Clash
            // participants are never looked at on this path.
            if (package.IdentityEvidence != null)
            {
                foreach (SourceVote vote in votes.Values)
                {
                    ModelIdentityEvidence evidence = package.IdentityEvidence.FirstOrDefault(e =>
                        e != null && e.SourceModelId == vote.SourceModelId);
                    // A model with no evidence entry is marked incomplete and gets no samples, so
                    // CertainSources then answers nothing unless that model was turned down.
                    vote.ProofComplete = evidence != null && evidence.Complete;
                    if (evidence == null) continue;
                    vote.NumericOnly = evidence.NumericCount;
                    // Only well-formed UniqueIds are sampled, each one once, up to sampleLimit per
                    // model (400 by default).
                    foreach (string uid in (evidence.UniqueIds ?? new List<string>())
                        .Where(IsUniqueId).Distinct(StringComparer.Ordinal).Take(sampleLimit))
                    {
                        vote.Sampled++;
                        // A resolver that throws still counts the id as sampled, but not as
                        // resolved, so the error lowers the model's ratio.
                        try { if (resolvesInHost(uid)) vote.Resolved++; } catch { }
                    }
                }
                // Most resolved first, then the higher ratio. For example, 50 of 60 ranks above 40
                // of 40.
                return votes.Values.OrderByDescending(v => v.Resolved)
                    .ThenByDescending(v => v.Ratio).ToList();
            }
            // A paged package that holds fewer issues than its IssueCount has not shown every
            // clash, so no vote built from it can count as a complete proof.
            if (package.IsPage && package.IssueCount > (package.Issues == null ? 0 : package.Issues.Count))
                foreach (SourceVote vote in votes.Values) vote.ProofComplete = false;
            // The key joins source and UniqueId, so an element that appears in several clashes is
            // resolved only once.
            var asked = new HashSet<string>(StringComparer.Ordinal);
            foreach (CoordinationIssue issue in package.Issues ?? new List<CoordinationIssue>())
                foreach (ElementReference element in (issue == null ? null : issue.Participants) ?? new List<ElementReference>())
                {
                    SourceVote vote;
                    if (element == null || string.IsNullOrEmpty(element.SourceModelId)
                        || !votes.TryGetValue(element.SourceModelId, out vote)) continue;
                    // An element without a well-formed UniqueId is never sampled. If it has an
                    // element number, it counts toward NumericOnly, which later selects
                    // NumbersOnlySentence.
                    if (!IsUniqueId(element.RevitUniqueId))
                    {
                        if (!string.IsNullOrEmpty(element.RevitElementId)) vote.NumericOnly++;
                        continue;
                    }
                    // NumericOnly is counted before this limit check, so it covers every
                    // participant, while sampling stops at sampleLimit per model.
                    if (vote.Sampled >= sampleLimit || !asked.Add(element.SourceModelId + "|" + element.RevitUniqueId)) continue;
                    vote.Sampled++;
                    bool resolved;
                    // A resolver that throws counts as a miss here too, the same as on the
                    // evidence path.
                    try { resolved = resolvesInHost(element.RevitUniqueId); } catch { resolved = false; }
                    if (resolved) vote.Resolved++;
                }
            return votes.Values.OrderByDescending(v => v.Resolved).ThenByDescending(v => v.Ratio).ToList();
        }

        // A model passes when at least DecisiveMinimum of its sampled elements
        // were checked and resolve, and at least nine in ten of them resolve.
        public static bool Passes(SourceVote vote)
        {
            // The check multiplies integers instead of dividing. For example, 9 of 10 passes (90
            // >= 90), 8 of 10 fails (80 < 90), and 2 of 2 fails because fewer than DecisiveMinimum
            // (3) were sampled.
            return vote != null && vote.Sampled >= DecisiveMinimum
                && vote.Resolved >= DecisiveMinimum && vote.Resolved * 10 >= vote.Sampled * 9;
        }

        // The models that are certainly this Revit model: every proof is complete,
        // every model that resolves anything passes, and more than one must come
        // from the same source file.
        public static List<SourceVote> CertainSources(IList<SourceVote> votes,
            IList<SourceModel> models, ICollection<string> turnedDown = null)
        {
            // An incomplete proof on any model that was not turned down empties the whole answer.
            // A turned-down model's incomplete proof does not block the others.
            if ((votes ?? new List<SourceVote>()).Any(v => v != null && !v.ProofComplete
                    && (turnedDown == null || !turnedDown.Contains(v.SourceModelId ?? ""))))
                return new List<SourceVote>();
            // Votes that resolve nothing are left out instead of failing the check. Only models
            // with at least one hit must pass.
            var passed = (votes ?? new List<SourceVote>())
                .Where(v => v != null && v.Resolved > 0
                    && (turnedDown == null || !turnedDown.Contains(v.SourceModelId ?? "")))
                .ToList();
            // One model that resolves but fails Passes empties the answer for all models.
            if (passed.Count == 0 || passed.Any(v => !Passes(v)))
                return new List<SourceVote>();
            // Several passing models are accepted together only when SameSourceFile finds one
            // common file for them.
            if (passed.Count > 1 && !SameSourceFile(passed, models))
                return new List<SourceVote>();
            return passed;
        }

        // True when every vote names a source file and all are the same file.
        public static bool SameSourceFile(IEnumerable<SourceVote> votes, IList<SourceModel> models)
        {
            // An empty sequence gives false. So does a vote whose model is missing or has a blank
            // SourceFileName.
            string first = null;
            foreach (SourceVote vote in votes ?? new List<SourceVote>())
            {
                string path = FileOf(vote == null ? null : vote.SourceModelId, models);
                if (string.IsNullOrWhiteSpace(path)) return false;
                if (first == null) first = path;
                else if (!SamePath(first, path)) return false;
            }
            return first != null;
        }

        static string FileOf(string sourceModelId, IList<SourceModel> models)
        {
            if (sourceModelId == null) return null;
            // Models are found by exact ordinal Id. A null list or an unknown Id gives null.
            SourceModel model = (models ?? new List<SourceModel>()).FirstOrDefault(m =>
                m != null && m.Id == sourceModelId);
            return model == null ? null : model.SourceFileName;
        }

        // The models that could be this Revit model: each resolves something and
        // is not already its own; with none of its own yet, only a passing model
        // that was not turned down counts.
        public static List<SourceVote> Candidates(MatchFacts f)
        {
            // Null facts, or null sets inside them, are treated as empty.
            ISet<string> own = f == null || f.Own == null ? new HashSet<string>() : f.Own;
            ISet<string> declined = f == null || f.Declined == null ? new HashSet<string>() : f.Declined;
            IList<SourceVote> votes = f == null || f.Votes == null ? new List<SourceVote>() : f.Votes;
            // With no own model yet, a vote of 2 of 2 is left out because Passes needs 3 samples.
            // Once Own holds any Id, the same vote is listed whether or not it passes or was
            // declined.
            return votes.Where(v => v != null && v.Resolved > 0 && !own.Contains(v.SourceModelId ?? "")
                && (own.Count == 0 || Passes(v) && !declined.Contains(v.SourceModelId ?? "")))
                .OrderByDescending(v => v.Resolved).ToList();
        }

        // True when no model is its own yet and every candidate was turned down.
        public static bool AllTurnedDown(MatchFacts f)
        {
            ISet<string> own = f == null || f.Own == null ? new HashSet<string>() : f.Own;
            ISet<string> declined = f == null || f.Declined == null ? new HashSet<string>() : f.Declined;
            // The candidate list comes from the same rules as Candidates, so the own and declined
            // sets here must be the ones in f.
            List<SourceVote> candidates = Candidates(f);
            return own.Count == 0 && candidates.Count > 0 && candidates.All(v => declined.Contains(v.SourceModelId ?? ""));
        }

        /// <summary>
        /// Returns the sentence for the current match state, or "" when there is nothing to say. A
        /// bind error outranks every other reason, and the checks after it run in order: no
        /// candidates, all declined, all held elsewhere, any failing, then different files.
        /// </summary>
        public static string MatchReason(MatchFacts f)
        {
            if (f == null) return "";
            if (!string.IsNullOrEmpty(f.BindError)) return f.BindError;
            IList<SourceVote> votes = f.Votes ?? new List<SourceVote>();
            ISet<string> own = f.Own ?? new HashSet<string>();
            ISet<string> held = f.Held ?? new HashSet<string>();
            ISet<string> declined = f.Declined ?? new HashSet<string>();
            var candidates = Candidates(f);
            // With no candidates, a model that already has its own sources needs no sentence.
            // Otherwise the sentence depends on whether any vote saw element numbers only.
            if (candidates.Count == 0)
                return own.Count > 0 ? ""
                    : votes.Any(v => v != null && v.NumericOnly > 0) ? NumbersOnlySentence
                    : NotFoundSentence;
            var live = candidates.Where(v => !declined.Contains(v.SourceModelId ?? "")).ToList();
            // Reached only when every candidate is in the declined set. The verb is singular or
            // plural to match the number of candidates.
            if (live.Count == 0)
                return "You said " + Names(candidates, f.Models) + (candidates.Count == 1 ? " is" : " are") + " not this Revit model.";
            var offeredHere = live.Where(v => held.Contains(v.SourceModelId ?? "")).ToList();
            // When every candidate still offered is held by another window, that window is named
            // instead of asking for a pick.
            if (offeredHere.Count == live.Count)
                return "Another Revit window already receives the clashes of " + Names(offeredHere, f.Models) + ".";
            var unproven = live.Where(v => !Passes(v)).ToList();
            if (unproven.Count > 0)
            {
                // This is the first failing candidate in Candidates order, which is the one with
                // the most resolved elements. It produces text such as "Only 5 of 40 checked
                // elements of X are in this Revit model".
                SourceVote truncated = unproven[0];
                return "Only " + truncated.Resolved + " of " + truncated.Sampled
                    + " checked elements of " + Name(truncated, f.Models) + " are in this Revit model"
                    + (live.Count > 1 ? ", and other models of the NWD have elements here too" : "")
                    + ". Pick what belongs to this model.";
            }
            // Several passing candidates from different source files are not combined. The user
            // must choose.
            if (live.Count > 1 && !SameSourceFile(live, f.Models))
                return Names(live, f.Models) + " come from different Revit files and each has elements in this model. Pick what belongs to this model.";
            return "";
        }

        // Why there is nothing to pick, or null when some model resolves and was
        // not turned down.
        public static string NothingToPick(IList<SourceVote> votes, ICollection<string> turnedDown = null)
        {
            // Null means there is something to pick. If every model that resolves something was
            // turned down, the answer is NotMatchedSentence. If none resolve, it falls back to the
            // numbers-only or not-found sentence.
            IList<SourceVote> all = votes ?? new List<SourceVote>();
            var resolved = all.Where(v => v != null && v.Resolved > 0).ToList();
            if (resolved.Count > 0)
                return turnedDown != null && resolved.All(v => turnedDown.Contains(v.SourceModelId ?? ""))
                    ? NotMatchedSentence : null;
            return all.Any(v => v != null && v.NumericOnly > 0) ? NumbersOnlySentence : NotFoundSentence;
        }

        /// <summary>
        /// Prefers the display name, then the source file name without its extension, then a
        /// generic phrase. A path that Path rejects also falls back to the generic phrase.
        /// </summary>
        public static string Name(SourceVote v, IList<SourceModel> models)
        {
            if (v == null) return "a model of the NWD";
            if (!string.IsNullOrWhiteSpace(v.DisplayName)) return v.DisplayName;
            string file = FileOf(v.SourceModelId, models);
            try { return !string.IsNullOrWhiteSpace(file) ? Path.GetFileNameWithoutExtension(file) : "a model of the NWD"; }
            catch { return "a model of the NWD"; }
        }

        // Up to three names in a sentence; more are counted.
        static string Names(IList<SourceVote> votes, IList<SourceModel> models)
        {
            // Repeated names are merged, matching case. For example, [A, B] gives "A and B", [A,
            // B, C] gives "A, B and C", and [A, B, C, D, E] gives "A, B and 3 more".
            List<string> names = votes.Select(v => Name(v, models)).Distinct().ToList();
            if (names.Count <= 1) return names.FirstOrDefault() ?? "these models";
            return names.Count > 3
                ? names[0] + ", " + names[1] + " and " + (names.Count - 2) + " more"
                : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
        }

        /// <summary>
        /// True when a binding for this package and source model targets a different client that is
        /// still listed among the hosts. Bindings of clients that are no longer listed are ignored.
        /// </summary>
        public static bool HeldElsewhere(IEnumerable<ModelBinding> bindings,
            IEnumerable<HostContext> hosts, string packageId, string sourceModelId, string clientId)
        {
            var live = new HashSet<string>((hosts ?? new List<HostContext>())
                .Where(h => h != null && !string.IsNullOrEmpty(h.ClientId))
                .Select(h => h.ClientId), StringComparer.Ordinal);
            return (bindings ?? new List<ModelBinding>()).Any(b => b != null
                && b.PackageId == packageId && b.SourceModelId == sourceModelId
                && b.TargetClientId != clientId && live.Contains(b.TargetClientId ?? ""));
        }

        /// <summary>
        /// Finds another window's binding that covers a source model seen here, or that targets
        /// this same Revit model key, skipping sources already own. Bindings of listed clients come
        /// first. The sort is stable, so otherwise the input order decides. Returns null when none
        /// fit.
        /// </summary>
        public static ModelBinding OtherMatch(IEnumerable<ModelBinding> bindings, ISet<string> own,
            ISet<string> here, string clientId, string ownKey, IEnumerable<HostContext> hosts)
        {
            var live = new HashSet<string>((hosts ?? new List<HostContext>())
                .Where(h => h != null && !string.IsNullOrEmpty(h.ClientId))
                .Select(h => h.ClientId), StringComparer.Ordinal);
            own = own ?? new HashSet<string>();
            here = here ?? new HashSet<string>();
            return (bindings ?? new List<ModelBinding>())
                .Where(b => b != null && !own.Contains(b.SourceModelId ?? "")
                    && b.TargetClientId != clientId
                    && (here.Contains(b.SourceModelId ?? "") || (!string.IsNullOrEmpty(ownKey) && b.TargetModelKey == ownKey)))
                .OrderByDescending(b => live.Contains(b.TargetClientId ?? ""))
                .FirstOrDefault();
        }

        public static bool KnowsDocument(IEnumerable<HostContext> hosts, string clientId, string documentKey)
        {
            // True only when this client reports a non-linked model with exactly this key. An
            // empty key never matches.
            return !string.IsNullOrEmpty(documentKey) && (hosts ?? new List<HostContext>())
                .Any(h => h != null && h.ClientId == clientId && h.Models != null
                    && h.Models.Any(m => m != null && !m.IsLinked && m.Key == documentKey));
        }

        // A decline is always scoped to one Revit model and one source model.
        public static string DeclineKey(string modelKey, SourceModel model)
        {
            // File and display name are trimmed and lowercased, so changes in case or whitespace
            // keep the decline. If both are empty there is no key. Otherwise the key is modelKey
            // plus the first 32 hex characters of the SHA-256 hash of file, newline, name.
            if (string.IsNullOrEmpty(modelKey) || model == null) return null;
            string file = (model.SourceFileName ?? "").Trim().ToLowerInvariant();
            string name = (model.DisplayName ?? "").Trim().ToLowerInvariant();
            return file.Length == 0 && name.Length == 0
                ? null
                : modelKey + "|" + Hash(file + "\n" + name).Substring(0, 32);
        }

        // The key of one package, one source model and one Revit model.
        public static string ExactKey(string packageId, string sourceModelId, string modelKey)
        {
            // Null parts join as empty text, so a missing part still yields a key with two
            // separators.
            return packageId + "|" + sourceModelId + "|" + modelKey;
        }

        // ---- review status ----------------------------------------------------

        public static readonly string[] ReviewStatuses =
        {
            "Open", "In progress", "Ready for review", "Reopened"
        };

        public static bool IsAllowedStatus(string status)
        {
            // Matches one of the four statuses exactly, including case. Null is not allowed.
            return ReviewStatuses.Contains(status);
        }

        // ---- list, search, group ---------------------------------------------

        // How many of a clash's elements belong to this Revit model's sources and
        // how many resolve here. `numericSources` are sources whose element
        // numbers were confirmed; their elements resolve through `resolvesNumber`.
        public static RowCount CountRow(CoordinationIssue issue, ISet<string> own, Func<string, bool> resolves,
            ISet<string> numericSources = null, Func<long, bool> resolvesNumber = null,
            Func<ElementReference, bool, string> identify = null)
        {
            var count = new RowCount();
            // With no own sources the count stays empty, and CanZoom refuses the row.
            if (issue == null || own == null || own.Count == 0) return count;
            foreach (ElementReference p in issue.Participants ?? new List<ElementReference>())
            {
                // Elements of source models that are not own are ignored entirely and do not
                // affect any counter.
                if (p == null || !own.Contains(p.SourceModelId ?? "")) continue;
                count.Own++;
                // Keeps up to two distinct display names, each cut to 60 characters, for showing
                // in the row.
                if (!string.IsNullOrEmpty(p.DisplayName) && count.Names.Count < 2
                    && !count.Names.Contains(Clamp(p.DisplayName, 60)))
                    count.Names.Add(Clamp(p.DisplayName, 60));
                string id;
                try
                {
                    // The result is "uid:" plus the UniqueId or "id:" plus the number. It throws
                    // when the element cannot be named, and numbers are allowed only for sources
                    // in numericSources.
                    id = identify == null
                        ? Identifier(p, numericSources != null && numericSources.Contains(p.SourceModelId))
                        : identify(p, numericSources != null && numericSources.Contains(p.SourceModelId));
                }
                catch (InvalidOperationException exception)
                {
                    // An element that cannot be named counts as unidentified. Only the first
                    // failure's status and reason are kept for the row.
                    count.Unidentified++;
                    RememberResolutionFailure(count, CoordinationResolution.FromException(exception));
                    // For an element without a UniqueId, a second try with numbers allowed shows
                    // whether confirming that model's element numbers would make it usable. If so,
                    // it counts toward NeedsNumericReview.
                    if (string.IsNullOrEmpty(p.RevitUniqueId))
                    {
                        try
                        {
                            if ((identify == null
                                    ? Identifier(p, true)
                                    : identify(p, true)).StartsWith("id:", StringComparison.Ordinal))
                                count.NeedsNumericReview++;
                        }
                        catch (InvalidOperationException) { }
                    }
                    continue;
                }
                bool hit = false;
                try
                {
                    // "id:" is three characters long, so Substring(3) leaves only the number. A
                    // missing resolver counts as a miss.
                    hit = id.StartsWith("uid:", StringComparison.Ordinal)
                        ? resolves != null && resolves(p.RevitUniqueId)
                        : resolvesNumber != null && resolvesNumber(
                            long.Parse(id.Substring(3), CultureInfo.InvariantCulture));
                }
                catch (InvalidOperationException exception)
                {
                    RememberResolutionFailure(count, CoordinationResolution.FromException(exception));
                }
                catch
                {
                    // Any other failure while resolving or parsing is kept as "unreadable".
                    // Because the first reason wins, the missing-candidate reason below does not
                    // replace it.
                    RememberResolutionFailure(count, CoordinationResolution.Failed(
                        "unreadable", "Revit could not read an element of this clash."));
                }
                if (hit) { count.Found++; continue; }
                // A miss records missing-candidate only when no earlier element of the row left a
                // reason.
                RememberResolutionFailure(count, CoordinationResolution.Failed(
                    "missing-candidate",
                    "An element of this clash is no longer in this Revit model (deleted or replaced since the NWD was made)."));
            }
            return count;
        }

        static void RememberResolutionFailure(RowCount count, CoordinationResolution result)
        {
            // The first reason recorded for a row stays. Later failures in the same row leave it
            // unchanged.
            if (!string.IsNullOrEmpty(count.ResolutionReason)) return;
            count.ResolutionStatus = result.Status;
            count.ResolutionReason = result.Reason;
        }

        // Why a row cannot be shown in Revit, or empty when it can.
        public static string RowHint(string kind, bool anyMatched, RowCount fact, string nothingMatched)
        {
            // Checks run in order: zoomable, then viewpoint and group kinds, then no match, no own
            // elements, a recorded reason, numeric review, unidentified, and finally deleted.
            if (CanZoom(anyMatched, fact)) return "";
            if (kind == "Viewpoint") return "A saved viewpoint has a camera and comments, no elements. Show it in Navisworks.";
            if (kind == "Group") return "A clash group has no elements of its own. Open one of its clashes.";
            if (!anyMatched)
                return !string.IsNullOrEmpty(nothingMatched) ? nothingMatched : ChooseFirstSentence;
            if (fact == null || fact.Own == 0)
                return "None of this clash's elements belong to this Revit model.";
            if (!string.IsNullOrEmpty(fact.ResolutionReason))
                return fact.ResolutionReason;
            if (fact.NeedsNumericReview > 0)
                return NumericReviewSentence;
            if (fact.Unidentified > 0)
                return UnidentifiedSentence;
            return "An element of this clash is no longer in this Revit model (deleted or replaced since the NWD was made).";
        }

        public static string ModelNames(CoordinationIssue issue)
        {
            // Source model names, each once in the order first seen, joined with commas. A null
            // issue gives "".
            return string.Join(", ", (issue == null ? new List<ElementReference>() : issue.Participants ?? new List<ElementReference>())
                .Where(p => p != null && !string.IsNullOrEmpty(p.SourceModelName))
                .Select(p => p.SourceModelName).Distinct());
        }

        // The text a row's search matches: its own fields, the names of this
        // model and the models its elements come from.
        public static string SearchText(CoordinationIssue issue, string ownNames)
        {
            // Null fields and a null issue add empty text, so the search text is built even for a
            // partial issue.
            return issue?.Title + " " + issue?.TestName + " " + issue?.GroupPath + " " + issue?.Assignee
                + " " + ownNames + " " + ModelNames(issue);
        }

        public static string GroupKey(CoordinationIssue issue)
        {
            // Clashes without a test name are grouped by kind: viewpoints together, everything
            // else under "Other".
            return string.IsNullOrEmpty(issue == null ? null : issue.TestName)
                ? (issue != null && issue.Kind == "Viewpoint" ? "Saved viewpoints" : "Other")
                : issue.TestName;
        }

        // Filters are offered only when the package has more than one screenful.
        public static bool FiltersApply(int total)
        {
            // With RowCap at 500, 501 rows turn filters on and 500 do not.
            return total > RowCap;
        }

        // A failed read waits longer after each failure, up to five minutes.
        public static TimeSpan FetchRetryDelay(int failures)
        {
            if (failures <= 0)
                return TimeSpan.Zero;
            // 1 failure waits 15 s, 2 waits 30, 3 waits 60, 4 waits 120, 5 waits 240, and 6 or
            // more waits the 300 s cap. Capping the exponent at 10 keeps Pow small for very large
            // counts.
            double seconds = 15.0 * Math.Pow(2.0, Math.Min(failures - 1, 10));
            return TimeSpan.FromSeconds(Math.Min(300.0, seconds));
        }

        public static bool IsPermanentFetchError(string error)
        {
            // These two errors are matched as substrings, ignoring case. They mark reads that
            // retrying will not fix.
            return !string.IsNullOrEmpty(error)
                && (error.IndexOf("too many clashes to send", StringComparison.OrdinalIgnoreCase) >= 0
                    || error.IndexOf("Unknown local operation", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static string FetchMessage(string error)
        {
            // No error gives a fixed sentence, the two known errors map to their sentences, and
            // any other error text is shown unchanged.
            if (string.IsNullOrEmpty(error))
                return "Momentum Companion did not return this file's clashes.";
            if (error.IndexOf("Unknown local operation", StringComparison.OrdinalIgnoreCase) >= 0)
                return UpdateCompanionSentence;
            if (error.IndexOf("too many clashes to send", StringComparison.OrdinalIgnoreCase) >= 0)
                return TooLargeSentence;
            return error;
        }
    }
}
