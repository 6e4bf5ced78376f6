/*
 * Resolves a clash participant whose identity is ambiguous to exactly one Revit element number.
 * Identifier passes unambiguous references to CoordinationPolicy. For ambiguous ones, Candidates
 * checks that the package, issue and element agree and derives ids from owner properties inside
 * the element's source model. Identifier then keeps the single candidate that the classifier calls
 * physical. Every failed check throws a CoordinationResolutionException with a status instead of
 * returning a fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services.Coordination
{
    internal static class CoordinationOwnerResolution
    {
        internal static CoordinationOwnerKind ClassifyCategory(bool? isModelCategory, bool hasValidBounds)
        {
            // Null category info gives Missing, a non-model category gives Metadata, and a model
            // category counts as physical only with valid bounds.
            if (isModelCategory != true) return isModelCategory == false ? CoordinationOwnerKind.Metadata : CoordinationOwnerKind.Missing;
            return hasValidBounds ? CoordinationOwnerKind.PhysicalInstance : CoordinationOwnerKind.Missing;
        }
        internal static string Identifier(CoordinationPackage package, CoordinationIssue issue, ElementReference element, bool allowNumbers, Func<string, CoordinationOwnerKind> classify)
        {
            if (element?.IdentityStatus != "Ambiguous") return CoordinationPolicy.Identifier(element, allowNumbers);
            // Ambiguous references need a confirmed number review, signalled by allowNumbers.
            if (!allowNumbers) throw new CoordinationResolutionException("needs-review", "Review this model's element numbers before showing this clash in Revit. A model edit requires a new review.");
            var candidates = Candidates(package, issue, element);
            var physical = new List<string>();
            foreach (var candidate in candidates)
            {
                // Without a classifier every candidate is Missing, so the call throws on the first
                // candidate.
                var kind = classify == null ? CoordinationOwnerKind.Missing : classify(candidate);
                if (kind == CoordinationOwnerKind.Missing) throw new CoordinationResolutionException("missing-candidate", "An identity candidate is missing or unreadable in this Revit model. The clash's actual part could not be verified.");
                if (kind == CoordinationOwnerKind.PhysicalInstance) physical.Add(candidate);
                else if (kind != CoordinationOwnerKind.Metadata) throw new CoordinationResolutionException("unreadable", "An identity candidate could not be classified safely. Nothing was guessed.");
            }
            // Metadata candidates are skipped; zero physical candidates and several physical
            // candidates are both refused.
            if (physical.Count != 1) throw new CoordinationResolutionException(physical.Count == 0 ? "nonphysical" : "ambiguous-candidates", physical.Count == 0 ? "The clash identifies only types, levels or other metadata; no physical Revit part was verified." : "More than one physical Revit part fits this clash's identity evidence. Nothing was guessed.");
            return physical[0];
        }
        internal static List<string> Candidates(CoordinationPackage package, CoordinationIssue issue, ElementReference element)
        {
            // The package id must be 64 hex characters and equal its source hash and version. The
            // issue must be a clash in a complete, live package, with this element among its
            // participants, still Ambiguous and carrying no Revit ids.
            if (package == null || string.IsNullOrEmpty(package.Id) || package.Id.Length != 64 || package.Id.Any(c => !Uri.IsHexDigit(c)) || package.SourceHash != package.Id || package.SourceVersion != package.Id || !package.Complete || package.CaptureProfile != "ClashListV2" || !CoordinationPolicy.IsLive(package.SourceKind) || issue == null || issue.PackageId != package.Id || issue.Kind != "Clash" || issue.DetailsDeferred || element == null || issue.Participants == null || !issue.Participants.Contains(element) || element.IdentityStatus != "Ambiguous" || !string.IsNullOrEmpty(element.RevitUniqueId) || !string.IsNullOrEmpty(element.RevitElementId))
                throw Unproven();
            var models = (package.Models ?? new List<SourceModel>()).Where(m => m != null && m.Id == element.SourceModelId).ToList();
            Guid guid;
            if (models.Count != 1 || !Guid.TryParse(models[0].ModelGuid, out guid)) throw Unproven();
            if (element.NativeKey == null || !element.NativeKey.StartsWith("path:", StringComparison.Ordinal)) throw Unproven();
            var parts = element.NativeKey.Substring(5).Split('.');
            if (parts.Length < 2 || parts.Length >= 64 || element.Properties == null || element.Properties.Count == 0 || element.Properties.Count >= 64) throw Unproven();
            foreach (var raw in parts)
            {
                int number;
                // Each segment must be a canonical non-negative integer: "12" passes, "+12" fails
                // to parse, and "012" fails because it round-trips as "12".
                if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 0 || number.ToString(CultureInfo.InvariantCulture) != raw) throw Unproven();
            }
            var prefixes = new List<int>();
            for (int i = 1; i <= parts.Length; i++)
                if ("model:" + CoordinationPolicy.Hash(guid.ToString("D") + "|" + string.Join(".", parts.Take(i))) == element.SourceModelId) prefixes.Add(i);
            // Exactly one prefix may match, and it must be shorter than the full path.
            if (prefixes.Count != 1 || prefixes[0] >= parts.Length) throw Unproven();
            int depth = prefixes[0];
            var owners = new Dictionary<int, HashSet<string>>();
            foreach (var property in element.Properties)
            {
                if (property == null || property.AncestorDepth < 0 || property.AncestorDepth >= parts.Length || CoordinationPolicy.IsUniqueId(property.Value)) throw Unproven();
                if (property.Category == "LcRevitId" && property.Property == "LcOaNat64AttributeValue")
                {
                    // Parts count minus AncestorDepth may not be below the model depth: with 3
                    // parts and depth 2, depths 0 and 1 pass and depth 2 throws.
                    if (parts.Length - property.AncestorDepth < depth) throw Unproven();
                    long raw;
                    if (!long.TryParse(property.Value, NumberStyles.None, CultureInfo.InvariantCulture, out raw) || raw <= 0) throw Unproven();
                    HashSet<string> ids;
                    if (!owners.TryGetValue(property.AncestorDepth, out ids)) owners[property.AncestorDepth] = ids = new HashSet<string>(StringComparer.Ordinal);
                    ids.Add("id:" + raw.ToString(CultureInfo.InvariantCulture));
                    // Repeating the same number at one depth is accepted; a second, different
                    // number at that depth is a conflict.
                    if (ids.Count != 1) throw new CoordinationResolutionException("ambiguous-candidates", "One identity owner carries conflicting Revit element numbers. Nothing was guessed.");
                }
            }
            // Distinct ids across all depths become the candidates that Identifier classifies.
            var result = owners.Values.SelectMany(ids => ids).Distinct(StringComparer.Ordinal).ToList();
            if (result.Count == 0) throw Unproven();
            return result;
        }
        /// <summary>
        /// Typed as InvalidOperationException, so CoordinationResolutionException derives from it.
        /// </summary>
        private static InvalidOperationException Unproven()
        {
            return new CoordinationResolutionException("unproven-evidence", "This clash's owner evidence is incomplete, conflicting or outside its exact source model. Read the clash again; nothing was guessed.");
        }
    }
}
