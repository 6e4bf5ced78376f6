/*
 * Caches Revit ReferenceIntersector objects and per-key measurement answers for the life of a
 * thread-local scope that is tied to one document. Begin opens the scope, and disposing its result
 * closes it. Acquire looks only at the innermost scope. When that scope is for the same document,
 * the intersector comes from the scope's Context cache and the caller must not dispose it.
 * Otherwise a new intersector is built, and disposeAfterUse tells the caller to dispose it. With
 * an environment switch on and an origin supplied, the Context builds a bounding-box index per
 * category set and narrows the intersector to the candidates selected for that origin. Remember,
 * Recall and Forget share the same Context, and scopes must close in the reverse of the order they
 * opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using ArgumentNullException = System.ArgumentNullException;
using InvalidOperationException = System.InvalidOperationException;

namespace FentaRel.Services.Hangers
{
    /// <summary>
    /// Optional hanger-only view accelerators and finite cache scope.
    /// </summary>
    internal static class SolidHangerMeasurementPass
    {
        /// <summary>
        /// Records whether an eligible candidate-set experiment was available and why it did or did not apply.
        /// </summary>
        internal sealed class CandidateDiagnostics
        {
            /// <summary>
            /// Enabled is set only when the targets switch is "1" and an origin was given. Fallback
            /// means targeting was enabled but the broad intersector was used.
            /// </summary>
            internal bool Enabled;
            internal bool Targeted;
            internal bool Fallback;
            /// <summary>
            /// Total and Unbounded count every index entry. The Retained counts describe the
            /// selected subset, where RetainedLocal equals Retained minus RetainedLinks.
            /// </summary>
            internal int Total;
            internal int Retained;
            internal int RetainedLocal;
            internal int RetainedLinks;
            internal int Unbounded;
            /// <summary>
            /// Stays zero when the index for this category key was already cached, so only the
            /// Acquire that builds an index reports its time.
            /// </summary>
            internal double IndexBuildMilliseconds;
        }

        /// <summary>
        /// A remembered measurement outcome for one hanger key within the active scope.
        /// </summary>
        internal sealed class Answer
        {
            internal SolidHangerBatchHit Hit;
            internal string NoFace;
            internal string Refused;
        }

        /// <summary>
        /// Per-document cache, owned by one scope or shared by nested scopes on the same document.
        /// It holds intersectors keyed by view, category set and mode, indexes keyed by category
        /// set, and answers keyed by caller strings.
        /// </summary>
        private sealed class Context
        {
            internal readonly Document Document;
            private readonly Dictionary<string, ReferenceIntersector> rays = new Dictionary<string, ReferenceIntersector>(StringComparer.Ordinal);
            private readonly Dictionary<string, List<SolidHangerRayCandidates.Candidate>> indexes = new Dictionary<string, List<SolidHangerRayCandidates.Candidate>>(StringComparer.Ordinal);
            /// <summary>
            /// Environment switches are read once when a Context is created, so a change takes
            /// effect only in a later Context.
            /// </summary>
            private readonly bool targetCandidates = string.Equals(Environment.GetEnvironmentVariable("FENTAREL_EXPERIMENTAL_HANGER_TARGETS"), "1", StringComparison.Ordinal);
            private readonly Dictionary<string, Answer> answers = new Dictionary<string, Answer>(StringComparer.Ordinal);
            /// <summary>
            /// Keeping answers is on unless the variable is exactly "0". Verification is off unless
            /// it is exactly "1".
            /// </summary>
            internal readonly bool KeepsAnswers = !string.Equals(Environment.GetEnvironmentVariable("FENTAREL_HANGER_MEASURE_FIRST"), "0", StringComparison.Ordinal);
            internal readonly bool VerifiesAnswers = string.Equals(Environment.GetEnvironmentVariable("FENTAREL_HANGER_MEASURE_VERIFY"), "1", StringComparison.Ordinal);

            internal Context(Document document) { Document = document; }
            internal bool Recall(string key, out Answer answer) { return answers.TryGetValue(key, out answer); }
            internal void Remember(string key, Answer answer) { answers[key] = answer; }
            internal void Forget(string key) { answers.Remove(key); }

            internal ReferenceIntersector Acquire(View3D view, IList<BuiltInCategory> categories,
                bool includeLinks, XYZ origin, out bool reused, out CandidateDiagnostics diagnostics)
            {
                // Without an origin nothing can be selected, so the call stays on the broad path
                // and Fallback remains false.
                diagnostics = new CandidateDiagnostics { Enabled = targetCandidates && origin != null };
                // For example, with includeLinks true and categories whose numeric values are -5
                // and -3 (already sorted by the public Acquire), the key is "True|-5,-3".
                string categoryKey = includeLinks + "|" + string.Join(",", categories.Select(c => ((long)c).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                List<ElementId> targets = null;
                if (diagnostics.Enabled)
                {
                    try
                    {
                        List<SolidHangerRayCandidates.Candidate> index;
                        // The index is built once per category key and reused for every origin in
                        // the scope until Clear drops it.
                        if (!indexes.TryGetValue(categoryKey, out index))
                        {
                            System.Diagnostics.Stopwatch built = System.Diagnostics.Stopwatch.StartNew();
                            index = Index(categories, includeLinks);
                            diagnostics.IndexBuildMilliseconds = built.Elapsed.TotalMilliseconds;
                            indexes.Add(categoryKey, index);
                        }
                        diagnostics.Total = index.Count;
                        diagnostics.Unbounded = index.Count(item => !SolidHangerRayCandidates.Valid(item.Bounds));
                        var retained = SolidHangerRayCandidates.Select(index, origin.X, origin.Y, origin.Z);
                        // A null or empty selection falls back to the broad intersector, so
                        // targeting never narrows the search to nothing.
                        if (retained != null && retained.Count > 0)
                        {
                            targets = retained.Select(item => new ElementId(item.HostElementId)).ToList();
                            diagnostics.Retained = retained.Count;
                            diagnostics.RetainedLinks = retained.Count(item => item.Link);
                            diagnostics.RetainedLocal = retained.Count - diagnostics.RetainedLinks;
                        }
                        else diagnostics.Fallback = true;
                    }
                    // A common cancellation signal is not candidate-index failure.  Let it abort the scope.
                    catch (RegenerationFailedException) { throw; }
                    catch (Exception) { diagnostics.Fallback = true; targets = null; }
                }
                // Broad and targeted intersectors are cached separately; a reused targeted one
                // receives the current candidate set before it is returned.
                string key = view.UniqueId + "|" + categoryKey + (targets == null ? "|broad" : "|targeted");
                ReferenceIntersector intersector;
                // A cached targeted intersector has its target set replaced with the current
                // candidates, so each origin is searched against its own subset.
                if (rays.TryGetValue(key, out intersector))
                {
                    reused = true;
                    try { if (targets != null) intersector.SetTargetElementIds(targets); }
                    catch (RegenerationFailedException) { throw; }
                    catch (Exception)
                    {
                        // A rejected experimental subset must not suppress the correctness-preserving fallback.
                        // Runtime regeneration cancellation keeps its normal abort behavior instead.
                        diagnostics.Fallback = true;
                        // Broad overwrites reused with the status of the broad cache entry. The
                        // targeted entry stays in rays.
                        return Broad(view, categories, includeLinks, categoryKey, out reused);
                    }
                    diagnostics.Targeted = targets != null;
                    return intersector;
                }
                // A new intersector is disposed on any failure to set targets, because it is not
                // yet cached and nothing else owns it.
                reused = false;
                var created = Create(view, categories, includeLinks);
                try { if (targets != null) created.SetTargetElementIds(targets); }
                catch (RegenerationFailedException) { created.Dispose(); throw; }
                catch (Exception)
                {
                    created.Dispose();
                    diagnostics.Fallback = true;
                    return Broad(view, categories, includeLinks, categoryKey, out reused);
                }
                // The intersector is cached only after its targets were accepted.
                rays.Add(key, created);
                diagnostics.Targeted = targets != null;
                return created;
            }

            /// <summary>
            /// Returns the cached broad intersector for this view and category key, creating it on
            /// first use. Its key matches the "|broad" key Acquire builds when targets is null, so
            /// both paths share one instance.
            /// </summary>
            private ReferenceIntersector Broad(View3D view, IList<BuiltInCategory> categories, bool includeLinks, string categoryKey, out bool reused)
            {
                string key = view.UniqueId + "|" + categoryKey + "|broad";
                ReferenceIntersector shared;
                if (rays.TryGetValue(key, out shared)) { reused = true; return shared; }
                reused = false;
                var created = Create(view, categories, includeLinks);
                rays.Add(key, created);
                return created;
            }

            /// <summary>
            /// Builds one candidate per element of the given categories, plus link instances when
            /// includeLinks is set, each with world-space bounds or null.
            /// </summary>
            private List<SolidHangerRayCandidates.Candidate> Index(IList<BuiltInCategory> categories, bool includeLinks)
            {
                // Union the category elements with link instances, keeping one entry per element id.
                var elements = new FilteredElementCollector(Document).WhereElementIsNotElementType()
                    .WherePasses(new ElementMulticategoryFilter(categories)).ToElements().ToList();
                if (includeLinks) elements.AddRange(new FilteredElementCollector(Document).OfClass(typeof(RevitLinkInstance)).ToElements());
                var result = new List<SolidHangerRayCandidates.Candidate>();
                // Duplicates by id value keep their first occurrence, so an id appears once in the
                // index.
                foreach (Element element in elements.GroupBy(item => item.Id.Value).Select(group => group.First()))
                {
                    double[] bounds = null;
                    try
                    {
                        // Bounds are kept only when the model box exists and is enabled, its six
                        // coordinates pass Valid, and every axis has both its min and max enabled.
                        // Otherwise they stay null.
                        BoundingBoxXYZ box = element.get_BoundingBox(null);
                        if (box != null && box.Enabled && SolidHangerRayCandidates.Valid(new[] { box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z })
                            && Enumerable.Range(0, 3).All(axis => box.get_MinEnabled(axis) && box.get_MaxEnabled(axis)))
                        {
                            var corners = new List<XYZ>();
                            // Each corner's bits choose Min or Max per axis: bit 0 for X, bit 1
                            // for Y, bit 2 for Z. Corner 5 (binary 101) is therefore (Max.X,
                            // Min.Y, Max.Z), and all eight are mapped through the box transform.
                            for (int corner = 0; corner < 8; corner++)
                                corners.Add(box.Transform.OfPoint(new XYZ(((corner & 1) == 0) ? box.Min.X : box.Max.X,
                                    ((corner & 2) == 0) ? box.Min.Y : box.Max.Y,
                                    ((corner & 4) == 0) ? box.Min.Z : box.Max.Z)));
                            // The result is an axis-aligned box enclosing the transformed corners,
                            // ordered min X, Y, Z and then max X, Y, Z.
                            bounds = new[] { corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z), corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z) };
                        }
                    }
                    catch (RegenerationFailedException) { throw; }
                    catch (Exception) { bounds = null; }
                    // Elements without bounds still get an entry with null Bounds, and Acquire's
                    // Unbounded count includes them.
                    result.Add(new SolidHangerRayCandidates.Candidate { HostElementId = element.Id.Value, Link = element is RevitLinkInstance, Bounds = bounds });
                }
                return result;
            }

            /// <summary>
            /// Both dictionaries are emptied before disposal, so the Context holds no disposed
            /// intersector even if a Dispose throws. Remembered answers are not cleared.
            /// </summary>
            internal void Clear()
            {
                var owned = rays.Values.ToList();
                rays.Clear();
                indexes.Clear();
                RegenerationFailedException failure = null;
                foreach (var intersector in owned)
                {
                    try { intersector.Dispose(); }
                    // Dispose every intersector before surfacing regeneration cancellation.
                    catch (RegenerationFailedException ex) { failure = failure ?? ex; }
                    // Dispose is never permitted to replace the measurement outcome with cleanup failure.
                    catch (Exception) { }
                }
                // Rethrows the first regeneration failure with its original stack, only after
                // every intersector was disposed.
                if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        /// <summary>
        /// One entry in a thread-local chain linked through previous.
        /// </summary>
        private sealed class Scope : IDisposable
        {
            internal readonly Context Context;
            private readonly Scope previous;
            private readonly bool ownsContext;
            private bool disposed;
            /// <summary>
            /// A scope opened on the same document as the previous one shares its Context and does
            /// not own it. So closing an inner same-document scope leaves the outer caches intact.
            /// </summary>
            internal Scope(Document document) { previous = current; ownsContext = previous == null || !((object)previous.Context.Document).Equals(document); Context = ownsContext ? new Context(document) : previous.Context; current = this; }
            public void Dispose()
            {
                if (disposed) return;
                // An out-of-order close throws before disposed is set, so a later in-order Dispose
                // can still close this scope.
                if (current != this) throw new InvalidOperationException("Hanger measurement scopes must close in their original order.");
                current = previous;
                disposed = true;
                if (ownsContext) Context.Clear();
            }
        }

        /// <summary>
        /// Each thread has its own scope chain, so a scope opened on one thread is invisible to
        /// Acquire on another.
        /// </summary>
        [ThreadStatic] private static Scope current;

        internal static IDisposable Begin(Document document)
        {
            if (document == null) throw new ArgumentNullException("document");
            return new Scope(document);
        }

        private static ReferenceIntersector Create(View3D view, IList<BuiltInCategory> categories, bool includeLinks)
        {
            // Searches faces of elements in the given categories as seen in the view. If setting
            // the links flag throws, the intersector is disposed before the exception propagates.
            var result = new ReferenceIntersector(new ElementMulticategoryFilter(categories), FindReferenceTarget.Face, view);
            try
            {
                result.FindReferencesInRevitLinks = includeLinks;
                return result;
            }
            catch { result.Dispose(); throw; }
        }

        internal static ReferenceIntersector Acquire(Document document, View3D view, IEnumerable<BuiltInCategory> categories,
            bool includeLinks, out bool disposeAfterUse, out bool reused)
        {
            CandidateDiagnostics ignored;
            return Acquire(document, view, categories, includeLinks, null, out disposeAfterUse, out reused, out ignored);
        }

        internal static ReferenceIntersector Acquire(Document document, View3D view, IEnumerable<BuiltInCategory> categories,
            bool includeLinks, XYZ origin, out bool disposeAfterUse, out bool reused, out CandidateDiagnostics diagnostics)
        {
            // Assigned first so the out value exists on every path. The uncached path returns it
            // with Enabled false.
            diagnostics = new CandidateDiagnostics();
            if (document == null || view == null || !((object)view.Document).Equals(document))
                throw new InvalidOperationException("The structural measurement view must belong to the current document.");
            // Distinct and ascending, so the same category set in any order or with repeats yields
            // one cache key.
            var orderedCategories = categories.Distinct().OrderBy(c => (long)c).ToList();
            // Only the innermost scope is consulted. An outer scope for this document is not used
            // while an inner scope for another document is open.
            if (current != null && ((object)current.Context.Document).Equals(document))
            {
                disposeAfterUse = false;
                return current.Context.Acquire(view, orderedCategories, includeLinks, origin, out reused, out diagnostics);
            }
            disposeAfterUse = true;
            reused = false;
            return Create(view, orderedCategories, includeLinks);
        }

        /// <summary>Forgets only this document's shared intersector; another active document remains cached.</summary>
        internal static void Invalidate(Document document)
        {
            // Drops intersectors and indexes but keeps remembered answers.
            if (current != null && ((object)current.Context.Document).Equals(document)) current.Context.Clear();
        }

        internal static bool KeepsAnswers(Document document)
        {
            // True only when the innermost scope belongs to this document and its keep switch is
            // on. Recall, Remember and Forget do nothing otherwise.
            return document != null && current != null && ((object)current.Context.Document).Equals(document) && current.Context.KeepsAnswers;
        }

        /// <summary>True when kept answers are also to be verified.</summary>
        internal static bool VerifiesAnswers(Document document)
        {
            return KeepsAnswers(document) && current.Context.VerifiesAnswers;
        }

        internal static bool Recall(Document document, string key, out Answer answer)
        {
            answer = null;
            // On any refusal the result is false and answer stays null.
            return key != null && KeepsAnswers(document) && current.Context.Recall(key, out answer);
        }

        internal static void Remember(Document document, string key, Answer answer)
        {
            // Null answers are never stored, so a successful Recall always yields a non-null
            // answer.
            if (key != null && answer != null && KeepsAnswers(document)) current.Context.Remember(key, answer);
        }

        internal static void Forget(Document document, string key)
        {
            if (key != null && KeepsAnswers(document)) current.Context.Forget(key);
        }
    }
}
