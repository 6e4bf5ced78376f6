using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using FentaRel.Services;

namespace FentaRel.Commands;

/// <summary>
/// Resizes sleeves when their DirectShape type or a sleeve instance changes.
///
/// Loop safety: when the updater itself resizes a sleeve it changes a DirectShape,
/// which would fire this updater again. A per-document re-entrancy guard breaks the
/// cycle. A RegenerationFailedException is never swallowed, so Revit aborts the edit
/// on it.
/// </summary>
public class SleeveTypeUpdater : IUpdater
{
    // Stable id — the updater is bound to documents by this identity, so never
    // regenerate it.
    private static readonly UpdaterId _id = new(new AddInId(Channel.AddInGuid),
        new Guid("EBC98B93-BDDA-462D-9D79-FB838219452A"));

    // Re-entrancy guards, both per document key.
    private static readonly object _gate = new();
    /// <summary>
    /// Keys are document paths or "UNTITLED:" plus title, compared without case so that path
    /// spellings differing only in case share one guard.
    /// </summary>
    private static readonly HashSet<string> _runningDocs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counted rather than boolean so nested Quiet scopes stack; reactions resume only when the
    /// last scope is disposed.
    /// </summary>
    private static int _quiet; // while > 0 the updater does not react at all

    public UpdaterId GetUpdaterId() => _id;
    public string GetUpdaterName() => "Sleeve Type Sizes";
    public string GetAdditionalInformation()
        => "Resizes FentaRel sleeves when their type size is changed in Edit Type.";

    /// <summary>Sleeves run under their own change priority (rank 6).</summary>
    public ChangePriority GetChangePriority() => (ChangePriority)6;

    public void Execute(UpdaterData data)
    {
        Document doc = null;
        string docKey = null;
        try
        {
            // Expired beta builds do nothing.
            if (AppRuntimeService.IsBetaBuildExpired())
                return;
            // Checked before any document work, so edits made inside a Quiet scope never reach the
            // sleeve logic.
            if (Volatile.Read(ref _quiet) > 0)
                return;

            doc = data.GetDocument();
            // Linked, family and read-only documents cannot take the resize edits, so they are
            // left alone.
            if (doc == null || doc.IsLinked || doc.IsFamilyDocument || !doc.IsModifiable)
                return;
            var key = DocKey(doc);
            if (string.IsNullOrEmpty(key))
                return;

            lock (_gate)
            {
                // Add returns false when this document is already being processed, which breaks
                // the cascade caused by our own DirectShape edits.
                if (!_runningDocs.Add(key))
                    return; // we are inside our own re-generation cascade
                // Set only after the key is claimed, so the finally block releases only a key this
                // call owns.
                docKey = key;
            }

            var shapeTypes = new List<DirectShapeType>();
            var sleeves = new List<DirectShape>();

            // Copy/paste lands in the added set only, so it is folded in with the
            // modified set.
            var added = data.GetAddedElementIds();
            foreach (var id in data.GetModifiedElementIds().Concat(added))
            {
                var el = doc.GetElement(id);
                if (el is DirectShapeType typ)
                {
                    // Types without FentaRel type state are not sleeve types and are skipped.
                    if (SleeveService.ReadTypeState(typ) != null)
                        shapeTypes.Add(typ);
                }
                else if (el is DirectShape sm
                    && ElementHelper.IsSleeve(sm)
                    && (SleeveService.ReadOccurrenceState(sm) != null
                        || SleeveService.IsFentaRelSleeveType(doc.GetElement(sm.GetTypeId()))))
                {
                    sleeves.Add(sm);
                }
            }

            if (shapeTypes.Count == 0 && sleeves.Count == 0)
                return;

            // NewTypeIds tells the service which ids came in through the added set, such as types
            // pasted via copy/paste.
            var svc = new SleeveService(doc)
            {
                InsideUpdater = true,
                NewTypeIds = new HashSet<ElementId>(added),
            };

            // Types run before instances, so instances of an edited type are handled after that
            // type is updated. A failure on one element is logged and the loop carries on, except
            // RegenerationFailedException, which must reach Revit so the edit is aborted.
            foreach (var typ in shapeTypes)
            {
                try { svc.ProcessSleeveTypeEdit(typ); }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch (Exception ex) { Log(doc, $"Type {typ.Id}: {ex.Message}"); }
            }
            foreach (var sm in sleeves)
            {
                try { svc.ProcessSleeveInstanceChange(sm); }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch (Exception ex) { Log(doc, $"Sleeve {sm.Id}: {ex.Message}"); }
            }
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
        catch (Exception ex)
        {
            Log(doc, ex.ToString());
        }
        finally
        {
            // docKey is still null when the method returned before claiming the guard, so an
            // unclaimed key is never removed.
            if (docKey != null)
                lock (_gate) { _runningDocs.Remove(docKey); }
        }
    }

    /// <summary>
    /// Suppress reactions for the duration of a scope.
    /// </summary>
    internal static IDisposable Quiet() => new QuietScope();

    private sealed class QuietScope : IDisposable
    {
        private int _done;
        internal QuietScope() => Interlocked.Increment(ref _quiet);
        public void Dispose()
        {
            // Exchange makes Dispose idempotent; a second Dispose does not decrement the counter
            // again.
            if (Interlocked.Exchange(ref _done, 1) == 0)
                Interlocked.Decrement(ref _quiet);
        }
    }

    private static string DocKey(Document doc)
    {
        try
        {
            var p = doc.PathName ?? "";
            // Unsaved documents have an empty PathName, so the title stands in; two unsaved
            // documents with the same title share one key.
            return p.Length > 0 ? p : "UNTITLED:" + doc.Title;
        }
        catch { return null; }
    }

    /// <summary>Best-effort diagnostic trail in the logs folder under the user data directory.</summary>
    private static void Log(Document doc, string message)
    {
        try
        {
            var dir = Path.Combine(App.UserDataDir, "logs");
            Directory.CreateDirectory(dir);
            string title = "";
            try { title = doc?.Title ?? ""; } catch { }
            File.AppendAllText(Path.Combine(dir, "sleeve-type-updater.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] doc='{title}' {message}{Environment.NewLine}");
        }
        catch { }
    }

    // -----------------------------------------------------------------
    //  Registration — call once per document a sleeve can live in.
    // -----------------------------------------------------------------

    /// <summary>
    /// Register the updater and its triggers in <paramref name="doc"/>.
    /// Idempotent; failures are swallowed.
    /// </summary>
    public static void Register(Document doc)
    {
        try
        {
            if (doc == null || doc.IsLinked || doc.IsFamilyDocument) return;
            if (!UpdaterRegistry.IsUpdaterRegistered(_id, doc))
            {
                // Registered only once per document; triggers are added in the same step, so they
                // are never doubled on a second call.
                UpdaterRegistry.RegisterUpdater(new SleeveTypeUpdater(), doc, true);

                // Any change to a sleeve instance.
                var instanceFilter = new LogicalAndFilter(
                    new ElementClassFilter(typeof(DirectShape)),
                    new ElementCategoryFilter(BuiltInCategory.OST_GenericModel));
                // GetChangeTypeAny does not cover additions, which is why the separate addition
                // trigger follows.
                UpdaterRegistry.AddTrigger(_id, doc, instanceFilter, Element.GetChangeTypeAny());
                // And copy/paste, which lands in the add set only — see Execute.
                UpdaterRegistry.AddTrigger(_id, doc, instanceFilter, Element.GetChangeTypeElementAddition());

                // Edits to a sleeve type, or pasting the type in via copy/paste.
                var typeFilter = new LogicalAndFilter(
                    new ElementClassFilter(typeof(DirectShapeType)),
                    new ElementCategoryFilter(BuiltInCategory.OST_GenericModel));
                UpdaterRegistry.AddTrigger(_id, doc, typeFilter, Element.GetChangeTypeAny());
                UpdaterRegistry.AddTrigger(_id, doc, typeFilter, Element.GetChangeTypeElementAddition());
            }
        }
        catch { }
    }

    /// <summary>Remove the updater from a document.</summary>
    public static void Unregister(Document doc)
    {
        try
        {
            if (doc == null) return;
            if (UpdaterRegistry.IsUpdaterRegistered(_id, doc))
                UpdaterRegistry.UnregisterUpdater(_id, doc);
        }
        catch { }
    }
}
