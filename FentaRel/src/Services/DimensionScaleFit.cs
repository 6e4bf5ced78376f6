/*
 * Watches committed document changes for views whose scale changed, queues those views per
 * document, and on the next idle refits their dimensions inside one separate transaction. Changed
 * runs Note, which only reads the document and fills Pending; Idle drains Pending for the active
 * document and calls Refit. Undo and redo of the refit transaction are tracked in TakenBack as
 * per-view scales, so a later commit that leaves that scale unchanged does not queue the view
 * again. Detach and document closing clear the per-document state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using FentaRel.Services.Hangers;

namespace FentaRel.Services;

/// <summary>
/// Refits dimensions when a view's scale changes.
/// Repair runs in a separate transaction on idle.
/// </summary>
public static class DimensionScaleFit
{
    public static bool Enabled
    {
        get
        {
            // Setting the environment variable to "0" disables the feature ahead of the saved
            // setting, and a failing load leaves it on.
            if (Environment.GetEnvironmentVariable("FENTAREL_DIMENSION_SCALE_FIT") == "0") return false;
            try { return DimensionScaleFitSetting.Load(); }
            catch { return true; }
        }
    }

    internal const string TransactionName = "Fit dimensions to plan scale";

    /// <summary>
    /// Keeps Attach idempotent so the handlers are subscribed only once.
    /// </summary>
    static bool attached;

    public static void Attach(UIControlledApplication app)
    {
        if (attached || app == null) return;
        app.ControlledApplication.DocumentChanged += Changed;
        app.ControlledApplication.DocumentClosing += Closing;
        app.Idling += Idle;
        attached = true;
    }

    public static void Detach(UIControlledApplication app)
    {
        if (!attached || app == null) return;
        app.ControlledApplication.DocumentChanged -= Changed;
        app.ControlledApplication.DocumentClosing -= Closing;
        app.Idling -= Idle;
        // Clearing here drops queued views so nothing is refitted after the handlers are removed.
        Pending.Clear();
        TakenBack.Clear();
        attached = false;
    }

    static void Closing(object sender, DocumentClosingEventArgs e)
    {
        // Drops the closing document's entries so the dictionaries do not keep a closed Document
        // as a key.
        Pending.Remove(e.Document);
        TakenBack.Remove(e.Document);
    }

    /// <summary>Direct scale changes, not Annotation Crop. DocumentChanged must stay read-only.</summary>
    static readonly Dictionary<Document, HashSet<long>> Pending = new();
    /// <summary>
    /// Maps each document to view ids and the scale each view had right after a refit was undone;
    /// an entry goes on redo or when a later commit changes that scale.
    /// </summary>
    static readonly Dictionary<Document, Dictionary<long, int>> TakenBack = new();
    // Class filter, not View.IsSheet(doc), which walks linked documents per id.
    static readonly ElementClassFilter Views = new(typeof(View));

    /// <summary>
    /// Any exception other than a regeneration failure is swallowed so a faulty check never
    /// disturbs the user's edit.
    /// </summary>
    static void Changed(object sender, DocumentChangedEventArgs e)
    {
        try { Note(e); }
        // Regeneration diagnostic opens Revit's failure dialog; dropping it stalls the app with no transaction.
        catch (RegenerationFailedException) { throw; }
        catch (Exception) { }
    }

    internal static void Note(DocumentChangedEventArgs e)
    {
        Document doc = e.GetDocument();
        if (doc == null || doc.IsFamilyDocument) return;
        // Undo and Redo report the same transaction name, then carry unrelated old view scales.
        if (e.GetTransactionNames().Contains(TransactionName))
        {
            // The refit's own commit is ignored so it never queues itself again.
            if (e.Operation == UndoOperation.TransactionCommitted) return;
            // An undo records the view's current scale, and a redo clears it because the refit is
            // back in place.
            bool taken = e.Operation == UndoOperation.TransactionUndone;
            foreach (ElementId id in e.GetModifiedElementIds())
                if (doc.GetElement(id) is Dimension dim && doc.GetElement(dim.OwnerViewId) is View v)
                {
                    if (!TakenBack.TryGetValue(doc, out var scales)) TakenBack[doc] = scales = new();
                    if (taken) scales[v.Id.Value] = v.Scale;
                    else scales.Remove(v.Id.Value);
                }
            return;
        }
        // Committed users only: undo and redo move the value between cached and actual.
        if (e.Operation != UndoOperation.TransactionCommitted) return;
        ICollection<ElementId> modified = e.GetModifiedElementIds(Views);
        // Enabled is read only after the cheap count check because it may touch the settings file.
        if (modified.Count == 0 || !Enabled) return;
        TakenBack.TryGetValue(doc, out var back);
        foreach (ElementId id in modified)
        {
            if (doc.GetElement(id) is not View view || view.IsTemplate || view is ViewSheet || view is ViewSchedule) continue;
            int now;
            // An unresolved plugin link can make any property access throw; never crash Revit from this event.
            try { now = view.Scale; } catch { continue; }
            // A non-positive scale is treated as unusable.
            if (now <= 0) continue;
            // For example, a refit undone at scale 96 stores 96; a later commit on that view still
            // at 96 is skipped, while a change to 48 removes the entry and queues the view.
            if (back != null && back.TryGetValue(id.Value, out int stale))
            {
                if (stale == now) continue;
                back.Remove(id.Value);
            }
            // Views for which DimensionService reports no stale layouts are not queued.
            if (DimensionService.StaleLayouts(doc, view).Count == 0) continue;
            if (!Pending.TryGetValue(doc, out var views)) Pending[doc] = views = new();
            views.Add(id.Value);
        }
    }

    static void Idle(object sender, IdlingEventArgs e)
    {
        try
        {
            var doc = (sender as UIApplication)?.ActiveUIDocument?.Document;
            // A transaction can start only when the document is writable and not already inside
            // one, so idle waits until then.
            if (doc == null || doc.IsReadOnly || doc.IsModifiable) return;
            if (!Pending.TryGetValue(doc, out var ids) || ids.Count == 0) return;
            if (AppRuntimeService.IsBetaBuildExpired()) return;
            // The batch is copied and removed before refitting, so a failure drops it instead of
            // retrying it on every idle.
            var batch = ids.ToList();
            Pending.Remove(doc);
            var views = new List<View>();
            // Ids that no longer resolve to a view, such as deleted views, are dropped.
            foreach (long v in batch) if (doc.GetElement(new ElementId(v)) is View view && !view.IsTemplate) views.Add(view);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // LastCount and LastMilliseconds keep the outcome of the latest idle refit.
            LastCount = Refit(doc, views);
            LastMilliseconds = watch.Elapsed.TotalMilliseconds;
        }
        catch (Exception) { }
    }

    internal static int LastCount { get; private set; }
    internal static double LastMilliseconds { get; private set; }

    public static int Refit(Document doc, IList<View> views)
    {
        // Returns the sum of RefitToScale counts over all views, or 0 when nothing changed, the
        // commit fails or no transaction can be opened.
        if (doc == null || views == null || views.Count == 0 || doc.IsReadOnly || doc.IsModifiable) return 0;
        int total = 0;
        using var t = new Transaction(doc, TransactionName);
        t.Start();
        SolidHangerQuietRollback.Apply(t);
        foreach (View v in views)
        {
            // A failing view is skipped so the rest of the batch still refits.
            try { total += new DimensionService(doc, v).RefitToScale(); }
            catch (RegenerationFailedException) { throw; }
            catch (Exception) { }
        }
        // Rolling back when nothing was refitted leaves no empty step on the undo stack.
        if (total == 0) { t.RollBack(); return 0; }
        return t.Commit() == TransactionStatus.Committed ? total : 0;
    }
}

internal static class DimensionScaleFitSetting
{
    /// <summary>
    /// Holds the value after the first Load or any Save, so the file is read at most once per
    /// process.
    /// </summary>
    static bool? cached;
    static string FilePath => Path.Combine(App.UserDataDir, "dimension-scale-fit.txt");

    internal static bool Load()
    {
        if (cached.HasValue) return cached.Value;
        bool value = true;
        // Only the text "off", in any letter case and ignoring surrounding whitespace, turns the
        // feature off; a missing or unreadable file means on.
        try { if (File.Exists(FilePath)) value = !string.Equals(File.ReadAllText(FilePath).Trim(), "off", StringComparison.OrdinalIgnoreCase); }
        catch { }
        cached = value;
        return value;
    }

    internal static void Save(bool on)
    {
        // The cache updates even if the write fails, so the choice then holds only until the
        // process ends.
        cached = on;
        try { Directory.CreateDirectory(App.UserDataDir); File.WriteAllText(FilePath, on ? "on" : "off"); }
        catch { }
    }
}
