/*
 * Holds the shared types, limits, user sentences and checks behind matching a Revit model to an
 * NWD and acting on a clicked clash. SourceVote, MatchFacts and RowCount carry the results that
 * the matching and row code reads. ValidateFocus runs the context check on a click and then names
 * each element with Identifier. VerifiedNumericFocusElements reruns the context check and takes
 * the elements from the stored clash under a numeric-id binding. Match and SamePath tie packages
 * to registered source files, and Hash, ModelKey and LinkedKey derive stable keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace FentaRel.Services.Coordination
{
    // The two questions a test run must answer: which model in an NWD is this Revit
    // model (Keep/Turn down), and which of a clash's elements are in it. Answered by
    // resolving the named elements, as for the proofs before it.
    public static partial class CoordinationPolicy
    {
        /// <summary>
        /// Sampled counts the UniqueIds checked, Resolved counts those found in Revit, and
        /// NumericOnly counts elements with numbers but no UniqueId. ProofComplete starts true and
        /// only Vote clears it.
        /// </summary>
        public sealed class SourceVote
        {
            public string SourceModelId;
            public string DisplayName;
            public int Sampled;
            public int Resolved;
            public int NumericOnly;
            /// <summary>
            /// Ratio is 0 when nothing was sampled, so an unsampled model never ranks by ratio.
            /// </summary>
            public double Ratio { get { return Sampled == 0 ? 0.0 : (double)Resolved / Sampled; } }
            public bool ProofComplete = true;
        }

        /// <summary>
        /// Own holds sources already bound here, Held those another window receives, and Declined
        /// those turned down. A non-empty BindError outranks every other reason in MatchReason.
        /// </summary>
        public sealed class MatchFacts
        {
            public IList<SourceVote> Votes;
            public ISet<string> Own;
            public ISet<string> Held;
            public ISet<string> Declined;
            public IList<SourceModel> Models;
            public string BindError;
        }

        // Per clash: how many of its elements belong here, how many resolve, and why not.
        public sealed class RowCount
        {
            public int Own;
            public int Found;
            public int Unidentified;
            public int NeedsNumericReview;
            public string ResolutionStatus;
            public string ResolutionReason;
            /// <summary>
            /// At most two distinct display names per clash, filled by CountRow.
            /// </summary>
            public List<string> Names = new List<string>();
        }

        /// <summary>
        /// MaximumElements caps the elements of one click. VoteSampleLimit caps samples per model.
        /// DecisiveMinimum is the fewest samples and hits that Passes accepts. RowCap is the row
        /// count above which filters appear.
        /// </summary>
        public const int MaximumElements = 500;
        public const int VoteSampleLimit = 400;
        public const int DecisiveMinimum = 3;
        public const int RowCap = 500;
        public const int FetchProblemAfter = 2;

        public const string NotFoundSentence =
            "None of this Revit model's elements were found in the NWD. Is this the project"
            + " the NWD was made from?";
        public const string NumbersOnlySentence =
            "This NWD carries element numbers only. Review the source model and confirm"
            + " its element numbers here.";
        public const string ChooseFirstSentence =
            "Choose which model in the NWD is this Revit model first.";
        public const string NotMatchedSentence =
            "This Revit model is not matched to any model of this NWD.";
        public const string UnidentifiedSentence =
            "An element of this clash is not named exactly in the NWD, so Revit cannot"
            + " select it. Show it in Navisworks.";
        public const string NumericReviewSentence =
            "Review this model's element numbers before showing this clash in Revit. A model"
            + " edit requires a new review.";
        public const string UpdateCompanionSentence =
            "Momentum Companion needs an update. Install Momentum Companion 0.1.6 or later"
            + " to browse this reading in pages.";
        public const string TooLargeSentence =
            "Update Momentum Companion to 0.1.6 or later and FentaRel to 1.2.145 or later."
            + " The received clashes are read in batches, with Previous and Next to browse every page.";

        /// <summary>
        /// A GUID in 8-4-4-4-12 hex form, then a hyphen and 8 to 16 hex digits. \A and \z anchor
        /// the match, so no extra text or trailing newline passes.
        /// </summary>
        private static readonly Regex UniqueIdFormat = new Regex(
            "\\A[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}-[0-9a-fA-F]{8,16}\\z",
            RegexOptions.CultureInvariant);

        public static string Hash(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // A lowercase, 64-character hex SHA-256 of the UTF-8 bytes. Null hashes the same
                // as an empty string.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? "")))
                    .Replace("-", "").ToLowerInvariant();
            }
        }

        // A zoom is armed only when every element of the clash resolves.
        public static bool CanZoom(bool anyMatched, RowCount fact)
        {
            // For example, Own 3, Found 3 and Unidentified 0 give true, while Found 2 gives false.
            return anyMatched && fact != null
                && fact.Own > 0 && fact.Unidentified == 0 && fact.Found == fact.Own;
        }

        public static bool IsUniqueId(string value)
        {
            return value != null && UniqueIdFormat.IsMatch(value);
        }

        public static bool IsLive(string kind)
        {
            return kind == "NavisworksLive" || kind == "NavisworksLiveBatched";
        }

        public static string Clamp(string value, int max)
        {
            // Null or empty gives "". Cutting counts UTF-16 code units.
            if (string.IsNullOrEmpty(value)) return "";
            return value.Length > max ? value.Substring(0, max) : value;
        }

        public static string ModelKey(string exactIdentity)
        {
            // The hash is prefixed with a versioned tag, so keys from another scheme can never be
            // equal to these.
            return string.IsNullOrEmpty(exactIdentity) ? null : "fentarel-v1:" + Hash(exactIdentity);
        }

        public static string LinkedKey(string ownerKey, string instanceUniqueId, string linkedIdentity)
        {
            // Any empty part gives null. Otherwise the owner key, link instance and linked
            // identity are hashed together, separated by newlines.
            return string.IsNullOrEmpty(ownerKey) || string.IsNullOrEmpty(instanceUniqueId)
                || string.IsNullOrEmpty(linkedIdentity)
                    ? null
                    : "fentarel-link-v1:" + Hash(ownerKey + "\n" + instanceUniqueId + "\n"
                        + linkedIdentity);
        }

        // Everything a Revit command must prove about a click before it acts: the
        // clash arrived whole, was aimed at this window and at the model in front,
        // recently, names at most 500 elements of one source model, and each
        // element still has its identity.
        public static void ValidateFocus(
            FocusRequest request, string clientId, ModelReference model, DateTime utcNow,
            Func<ElementReference, bool, string> identify = null)
        {
            // ValidateFocusContext throws for a null request or an empty element list, so the loop
            // below always has elements.
            ValidateFocusContext(request, clientId, model, utcNow);
            foreach (ElementReference element in request.Elements)
            {
                // The returned identifier is discarded. The call only serves to throw when an
                // element cannot be named.
                if (identify == null) { Identifier(element, request.AllowNumericIds); }
                else { identify(element, request.AllowNumericIds); }
            }
        }

        // The path-independent part of that proof, for callers that resolve each
        // element's own evidence themselves.
        public static void ValidateFocusContext(
            FocusRequest request, string clientId, ModelReference model, DateTime utcNow)
        {
            // The request Id must be 1 to 160 characters.
            if (request == null || string.IsNullOrEmpty(request.Id) || request.Id.Length > 160)
                throw new InvalidOperationException(
                    "The click did not arrive complete. Click the clash again.");
            if (request.TargetHost != "Revit" || request.TargetClientId != clientId)
                throw new InvalidOperationException(
                    "This clash was sent to another Revit window.");
            if (model == null || string.IsNullOrEmpty(model.Key)
                || request.TargetModelKey != model.Key)
                throw new InvalidOperationException(
                    "The Revit model this clash belongs to is not the one in front."
                    + " Bring it to the front and click the clash again.");
            if (string.IsNullOrEmpty(request.PackageId) || string.IsNullOrEmpty(request.IssueId))
                throw new InvalidOperationException(
                    "The click did not say which clash it was. Click the clash again.");
            DateTime createdUtc;
            // A timestamp without a zone is read as UTC. It is accepted from 2 minutes before
            // utcNow to 30 seconds after. For example, a click made 90 s ago passes and one made 3
            // minutes ago fails.
            if (!DateTime.TryParse(request.CreatedUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out createdUtc)
                || createdUtc > utcNow.AddSeconds(30)
                || createdUtc < utcNow.AddMinutes(-2))
                throw new InvalidOperationException(
                    "Revit was busy for too long after the click. Click the clash again.");
            if (request.Elements == null || request.Elements.Count == 0
                || request.Elements.Count > MaximumElements)
                throw new InvalidOperationException(
                    "This clash names no elements, or more than "
                    + MaximumElements.ToString(CultureInfo.InvariantCulture)
                    + ". Show it in Navisworks.");
            if (string.IsNullOrEmpty(request.TargetRevision))
                throw new InvalidOperationException(
                    "The request does not say which state of the model it was made for."
                    + " Click the clash again.");
            // When revisions differ, a click that uses numbers is always refused. A UniqueId click
            // survives only if both revisions share one document lifetime.
            if (request.TargetRevision != model.Revision)
            {
                if (request.AllowNumericIds)
                    throw new InvalidOperationException(
                        "The model changed since its element numbers were confirmed."
                        + " Review this model match again in FentaRel or Companion.");
                if (!SameLifetime(request.TargetRevision, model.Revision))
                    throw new InvalidOperationException(
                        "This Revit model was closed and opened again since the clash was"
                        + " clicked. Click the clash again.");
            }
            // A null element maps to a null source, so it either adds a second source or leaves a
            // single empty one. Both throw.
            List<string> sources = request.Elements
                .Select(e => e == null ? null : e.SourceModelId)
                .Distinct(StringComparer.Ordinal).ToList();
            if (sources.Count != 1 || string.IsNullOrEmpty(sources[0]))
                throw new InvalidOperationException(
                    "The click mixed elements of different models. Click the clash again.");
        }

        // Two revisions belong to one open document when they share the part
        // before the first ':'.
        public static bool SameLifetime(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            int sa = a.IndexOf(':');
            int sb = b.IndexOf(':');
            // The part before ':' must be non-empty in both. "abc:5" and "abc:9" share a lifetime,
            // while "abc" without a colon never does.
            return sa > 0 && sb > 0 && string.Equals(a.Substring(0, sa), b.Substring(0, sb), StringComparison.Ordinal);
        }

        // How a click's identity reaches Revit. A UniqueId always wins over a
        // number, and one that is not well formed proves nothing. A number is
        // used only where numeric identities were confirmed.
        public static string Identifier(ElementReference element, bool allowNumeric)
        {
            if (element == null)
                throw new CoordinationResolutionException("unproven-evidence",
                    "This clash names an element without any identity.");
            // An ambiguous identity is refused before the UniqueId is looked at, so even a
            // well-formed one is not used.
            if (string.Equals(element.IdentityStatus, "Ambiguous", StringComparison.OrdinalIgnoreCase))
                throw new CoordinationResolutionException("ambiguous-candidates",
                    "An element of this clash has conflicting identities in the NWD. Nothing"
                    + " was selected.");
            // Any non-empty UniqueId decides the result. A malformed one throws and never falls
            // back to the element number.
            if (!string.IsNullOrEmpty(element.RevitUniqueId))
            {
                if (!IsUniqueId(element.RevitUniqueId))
                    throw new CoordinationResolutionException("unproven-evidence",
                        "An element of this clash has a damaged identity in the NWD. Nothing"
                        + " was selected.");
                return "uid:" + element.RevitUniqueId;
            }
            long value;
            // NumberStyles.None rejects signs and spaces, and zero or negative values are refused.
            // For example, "123" gives "id:123" and " 123" throws. The status is "needs-review"
            // when numbers were not allowed, and "unproven-evidence" when they were but this
            // number is unusable.
            if (!allowNumeric
                || !long.TryParse(element.RevitElementId, NumberStyles.None,
                    CultureInfo.InvariantCulture, out value) || value <= 0)
                throw new CoordinationResolutionException(
                    allowNumeric ? "unproven-evidence" : "needs-review", NumericReviewSentence);
            return "id:" + value.ToString(CultureInfo.InvariantCulture);
        }

        // Numeric identities are allowed only under a binding made for this exact
        // package, source model, window, model and revision.
        public static bool AllowsNumeric(ModelBinding binding, string packageId, string sourceId,
            string clientId, ModelReference model)
        {
            // Every field must match exactly, and a linked model never qualifies. Because the
            // revision must match, any edit to the model withdraws the permission.
            return binding != null && model != null && !string.IsNullOrEmpty(packageId)
                && !string.IsNullOrEmpty(sourceId) && !string.IsNullOrEmpty(clientId)
                && !model.IsLinked && !string.IsNullOrEmpty(model.Key)
                && !string.IsNullOrEmpty(model.Revision)
                && binding.AllowNumericIds && binding.PackageId == packageId
                && binding.SourceModelId == sourceId && binding.TargetClientId == clientId
                && binding.TargetModelKey == model.Key && binding.TargetRevision == model.Revision;
        }

        public static HashSet<string> NumericSources(IEnumerable<ModelBinding> bindings,
            string packageId, string clientId, ModelReference model)
        {
            // Each binding is checked against its own source Id, so the set holds only sources
            // confirmed for this window, model and revision.
            return new HashSet<string>((bindings ?? new List<ModelBinding>())
                .Where(b => b != null && !string.IsNullOrEmpty(b.SourceModelId)
                    && AllowsNumeric(b, packageId, b.SourceModelId, clientId, model))
                .Select(b => b.SourceModelId), StringComparer.Ordinal);
        }

        // Raw clash evidence can retain numeric identity. Exactly that original
        // source's elements may then use the per-element confirmation; never a
        // same-named element from another source.
        public static List<ElementReference> VerifiedNumericFocusElements(
            FocusRequest request, CoordinationPackage package, CoordinationIssue issue,
            IEnumerable<ModelBinding> bindings, string clientId, ModelReference model,
            DateTime utcNow)
        {
            ValidateFocusContext(request, clientId, model, utcNow);
            // The context check has already ensured a non-empty element list with one non-empty
            // source, so the first element is safe to read.
            string source = request.Elements[0].SourceModelId;
            if (!request.AllowNumericIds || !(bindings ?? new List<ModelBinding>()).Any(b =>
                    AllowsNumeric(b, request.PackageId, source, clientId, model)))
                throw new InvalidOperationException(NumericReviewSentence);
            // The stored package and issue must be the ones the click names, with full details
            // loaded. Deferred details cannot be checked.
            if (package == null || package.Id != request.PackageId
                || issue == null || issue.Id != request.IssueId
                || issue.PackageId != package.Id || issue.DetailsDeferred)
                throw new InvalidOperationException(
                    "The original clash details could not be verified. Read this clash again.");
            // The elements come from the stored clash, not from the request, and only those of the
            // request's single source are kept.
            List<ElementReference> elements = (issue.Participants ?? new List<ElementReference>())
                .Where(p => p != null && p.SourceModelId == source).ToList();
            if (elements.Count == 0 || elements.Count > MaximumElements)
                throw new InvalidOperationException(
                    "The original clash has no usable elements of the matched source model.");
            return elements;
        }

        // The hash of the file a package was read from, when the package is the
        // one currently identified.
        public static string SavedFileHash(CoordinationPackage package, string currentPackageIdentity)
        {
            // Null unless this package is the one currently identified, compared by Id without
            // regard to case.
            if (package == null || string.IsNullOrEmpty(currentPackageIdentity)
                || !string.Equals(package.Id, currentPackageIdentity, StringComparison.OrdinalIgnoreCase))
                return null;
            // A live clash group carries the hash of the file it was read from.
            return IsLive(package.SourceKind) ? package.SourceFileHash : currentPackageIdentity;
        }

        // A header matches a registered source by hash first, then by path.
        public sealed class RegisteredSource
        {
            public string Path;
            public string SourcePath;
            public string SourceSha256;
        }

        public sealed class PackageMatch
        {
            public string PackageId;
            public RegisteredSource Source;
            public string MatchedBy = "none"; // none | hash | path
        }

        public static PackageMatch Match(CoordinationPackage package, IEnumerable<RegisteredSource> registered)
        {
            // PackageId is filled even when nothing matches, and MatchedBy stays "none".
            var result = new PackageMatch { PackageId = package == null ? null : package.Id };
            if (package == null || registered == null) return result;
            var sources = registered.Where(r => r != null).ToList();
            bool live = IsLive(package.SourceKind);
            // Hashes are compared ignoring case. Live packages compare SourceFileHash only, and
            // other packages compare SourceHash or their Id. The first registered source that fits
            // wins.
            RegisteredSource byHash = sources.FirstOrDefault(r =>
                !string.IsNullOrEmpty(r.SourceSha256)
                && (live ? string.Equals(r.SourceSha256, package.SourceFileHash, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(r.SourceSha256, package.SourceHash, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(r.SourceSha256, package.Id, StringComparison.OrdinalIgnoreCase)));
            if (byHash != null) { result.MatchedBy = "hash"; result.Source = byHash; return result; }
            // The path is tried only when no hash matched, and only against sources that have a
            // path.
            RegisteredSource byPath = sources.FirstOrDefault(r =>
                !string.IsNullOrEmpty(r.SourcePath) && SamePath(r.SourcePath, package.FileName));
            if (byPath != null) { result.MatchedBy = "path"; result.Source = byPath; }
            return result;
        }

        public static bool SamePath(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            try
            {
                // GetFullPath resolves a relative path against the current directory. The
                // comparison then ignores case and a trailing backslash.
                return string.Equals(Path.GetFullPath(a.Trim()).TrimEnd('\\'),
                    Path.GetFullPath(b.Trim()).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // A path that GetFullPath rejects falls back to comparing the trimmed text,
                // ignoring case.
                return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
