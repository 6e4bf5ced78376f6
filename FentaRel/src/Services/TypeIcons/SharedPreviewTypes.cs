using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace FentaRel.Services.TypeIcons;

/// <summary>
/// Pre-computed generic-model preview types, copied from one shared library document into the
/// project. When no library or seed is available, a plain DirectShapeType is created instead.
/// </summary>
internal static class SharedPreviewTypes
{
    private static UIControlledApplication host;
    private static Document library;
    private static Dictionary<string, DirectShapeType> seeds;

    // Sorted descending so that "the newest Revit that is not newer than this session" is the first
    // library present. Each year carries its own compact solids.
    private static readonly (int Year, string File, string Hash)[] Libraries =
    {
        (2026, "FentaRel-Type-Previews-2026.rvt", "46B448E9C5D5EFB0F25550EE7DB471ECC7B7319E6BA3324736D35374ECF053A4"),
        (2025, "FentaRel-Type-Previews-2025.rvt", "06ED7B54D2D3F1F3A51F382ACD7597AF949E2D1767A950C75FDB9E9666C1DD3F")
    };

    /// <summary>A name that is already spoken for must fail the copy.</summary>
    private sealed class AbortNameConflict : IDuplicateTypeNamesHandler
    {
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args) =>
            DuplicateTypeAction.Abort;
    }

    /// <remarks>
    /// Inside an updater the library is only used when it is already open; it is never opened there.
    /// Any other failure of the copy falls back to a plain DirectShapeType.
    /// </remarks>
    internal static DirectShapeType Create(Document document, string name, string icon, bool insideUpdater)
    {
        var ds = new ElementId(BuiltInCategory.OST_GenericModel);
        // The library is only opened outside an updater; inside one a copy is tried only when an
        // earlier call already left it open, otherwise the plain shape is created.
        if (host != null && (!insideUpdater || IsOpen))
        {
            try
            {
                // Any failure other than regeneration is traced and falls through to the plain
                // shape, so a bad or missing library never stops the type from being made.
                var copy = Copy(document, name, icon, !insideUpdater);
                if (copy != null) return copy;
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception ex)
            {
                Trace.TraceWarning("FentaRel preview library: " + ex.Message);
            }
        }

        // Plain fallback: a generic-model DirectShapeType with the requested name and no seeded
        // geometry.
        return DirectShapeType.Create(document, name, ds);
    }

    /// <summary>The file name is the seed identity.</summary>
    internal static string SeedName(string icon) =>
        "FentaRel Preview " + Path.GetFileNameWithoutExtension(icon)["TypeIcon_".Length..];

    private static bool IsOpen =>
        library != null && library.IsValidObject && seeds != null;

    internal static void Initialize(UIControlledApplication app)
    {
        host = app;
        // The library is closed on the next idle tick, so it stays open only for the copies made
        // during one command or updater run.
        host.Idling += OnIdle;
    }

    /// <summary>
    /// The library shipped for this or the newest not-newer Revit year that is present, with its
    /// hash. Returns null when none is present.
    /// </summary>
    internal static string LibraryPath(int year, out string hash)
    {
        hash = null;
        var folder = Path.Combine(
            Path.GetDirectoryName(typeof(SharedPreviewTypes).Assembly.Location),
            "Content", "Hangers", "Previews");
        // A year of zero or less accepts every library, and the newest present wins; for year 2025
        // only the 2025 file is considered.
        foreach (var (previewYear, file, previewHash) in Libraries.Where(l => year <= 0 || l.Year <= year)
            .OrderByDescending(l => l.Year))
        {
            var path = Path.Combine(folder, file);
            if (File.Exists(path)) { hash = previewHash; return path; }
        }

        return null;
    }

    private static void Open(Document target)
    {
        if (IsOpen) return;
        // Clears a stale handle first, so a library closed elsewhere is not reused.
        library = null;
        seeds = null;
        // An unparsable version leaves year at zero, which accepts any library.
        int.TryParse(target.Application.VersionNumber, out var year);
        var path = LibraryPath(year, out var hash);
        if (path == null) return;
        // A library that is already open in the session is left alone.
        if (target.Application.Documents.Cast<Document>().Any(d =>
                !string.IsNullOrEmpty(d.PathName) && string.Equals(d.PathName, path, StringComparison.OrdinalIgnoreCase))) return;

        // The handle is assigned before the seeds are read, so a duplicate seed name throwing in
        // ToDictionary still leaves library set and OnIdle closes it.
        seeds = new Autodesk.Revit.DB.FilteredElementCollector(
                library = Hangers.SolidHangerCatalog.OpenVerifiedCatalogDocument(target.Application, path, hash))
            .OfClass(typeof(DirectShapeType)).Cast<DirectShapeType>()
            .ToDictionary(t => t.Name, StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns null when the library or the seed is missing, or when the copy does not commit.
    /// </summary>
    private static DirectShapeType Copy(Document target, string name, string icon, bool open)
    {
        if (open) Open(target);
        if (!IsOpen || !seeds.TryGetValue(SeedName(icon), out var seed)) return null;

        // The copy keeps the seed's name until renamed below, so this name identifies it among the
        // copied elements.
        var key = seed.Name;
        using var transaction = new SubTransaction(target);
        if (transaction.Start() != TransactionStatus.Started) return null;
        var options = new CopyPasteOptions();
        try
        {
            // Abort rather than renaming, so an existing type of the same name makes the copy fail
            // instead of producing a renamed duplicate.
            options.SetDuplicateTypeNamesHandler(new AbortNameConflict());
            var copy = Autodesk.Revit.DB.ElementTransformUtils.CopyElements(
                    library, new[] { seed.Id }, target, Transform.Identity, options)
                .Select(target.GetElement)
                .OfType<DirectShapeType>()
                .SingleOrDefault(t => t.Name == key);
            // Only a generic-model copy is accepted; a null or other-category result returns null
            // and the sub-transaction is rolled back on dispose.
            if (copy?.Category?.Id.Value != (long)BuiltInCategory.OST_GenericModel) return null;
            if (copy.CanChangeFamilyName()) copy.SetFamilyName("FentaRel");
            copy.Name = name;
            // An uncommitted sub-transaction also yields null, which sends the caller to the plain
            // shape.
            return transaction.Commit() == TransactionStatus.Committed ? copy : null;
        }
        finally { options?.Dispose(); }
    }

    private static void OnIdle(object sender, IdlingEventArgs args)
    {
        if (library == null) return;
        try { Close(); }
        catch (Exception ex) { Trace.TraceWarning("Closing FentaRel preview library: " + ex.Message); }
    }

    /// <summary>
    /// Closes the library without saving; it is never changed.
    /// </summary>
    internal static void Close()
    {
        var transient = library;
        library = null;
        seeds = null;
        // Handles are cleared before closing, so a throwing Close still leaves no stale library
        // behind.
        if (transient is { IsValidObject: true }) transient.Close(false);
    }
}
