/*
 * Holds at most one reviewed rename plan. The plan is keyed by a random token that expires after
 * fifteen minutes and is tied to the document that produced it. Preview replaces any stored plan.
 * Apply consumes the plan whether or not it succeeds, re-reads the sheets to confirm the reviewed
 * rows are unchanged, and writes numbers and titles in one transaction that is rolled back on any
 * failure.
 */
namespace FentaRel.Services.Sheets;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>A reviewed rename plan and the token that applies it.</summary>
internal sealed class SheetRenamePreview
{
    /// <summary>
    /// PreviewId is null when the plan could not be applied and was therefore not stored.
    /// </summary>
    public readonly SheetRenamePlan Plan;
    public readonly string PreviewId;
    public SheetRenamePreview(SheetRenamePlan plan, string previewId) { Plan = plan; PreviewId = previewId; }
}

internal sealed class SheetRenameResult
{
    public readonly int Written;
    public readonly string Error;
    public bool Ok => Error is null;
    public SheetRenameResult(int written, string error = null) { Written = written; Error = error; }
}

internal sealed class SheetRenameSession
{
    /// <summary>
    /// The clock used for expiry, which defaults to DateTime.UtcNow.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    private SheetRenamePlan _plan;
    private object _documentIdentity;
    private string _token;
    private DateTime _expires;

    public SheetRenameSession(Func<DateTime> utcNow = null) { _utcNow = utcNow ?? (() => DateTime.UtcNow); }

    /// <summary>
    /// _expires is left as it is; with _token null, Apply fails on the token check before expiry is
    /// considered.
    /// </summary>
    public void Invalidate() { _plan = null; _documentIdentity = null; _token = null; }

    public SheetRenamePreview Preview(ISheetRenameDocument document, SheetRenameOptions options)
    {
        Invalidate();
        var plan = SheetRenamePlanner.Create(document.ReadSheets(), options);
        if (plan.CanApply)
        {
            _plan = plan; _documentIdentity = document.Identity;
            // The "N" format gives 32 hex digits with no hyphens.
            _token = Guid.NewGuid().ToString("N"); _expires = _utcNow().AddMinutes(15d);
        }
        return new SheetRenamePreview(plan, _token);
    }

    public SheetRenameResult Apply(ISheetRenameDocument document, string previewId)
    {
        var plan = _plan; var identity = _documentIdentity; var token = _token; var expires = _expires;
        // A reviewed snapshot is single-use, including cancellation/conflict retry.
        Invalidate();
        if (plan is null || string.IsNullOrEmpty(previewId) || !string.Equals(token, previewId, StringComparison.Ordinal))
            return new SheetRenameResult(0, "This preview is no longer available. Preview the selected sheets again.");
        if (_utcNow() >= expires) return new SheetRenameResult(0, "This preview has expired. Preview the selected sheets again.");
        if (document.Identity != identity) return new SheetRenameResult(0, "The active document changed. Preview the selected sheets again.");
        if (!document.IsWritable) return new SheetRenameResult(0, "The document cannot be edited now. Finish any other operation and preview again.");

        try
        {
            // Every reviewed row must still exist with the same number and title, and the final
            // numbers are rechecked against the current sheets, because other edits may have
            // happened since the preview.
            var current = document.ReadSheets();
            var byId = current.ToDictionary(s => s.Id, StringComparer.Ordinal);
            foreach (var pair in plan.Pairs)
                if (!byId.TryGetValue(pair.Id, out var sheet) || sheet.Number != pair.OldNumber || sheet.Name != pair.OldName)
                    return new SheetRenameResult(0, "A selected sheet was deleted or renamed after this preview. Preview again.");
            if (!SheetRenamePlanner.ValidateFinalNumbers(current, plan.Pairs).CanApply)
                return new SheetRenameResult(0, "A sheet number now conflicts with this preview. Preview again.");

            using var transaction = document.BeginTransaction();
            // Any throw inside this block rolls back before rethrowing, so partial writes are
            // never committed, and the outer catch turns the exception into a result with Written
            // 0.
            try
            {
                var changedNumbers = plan.Pairs.Where(p => p.OldNumber != p.NewNumber).ToArray();
                // Temporary numbers must avoid every current and every final number, compared
                // case-insensitively like the collision check.
                var transientNumbers = new HashSet<string>(current.Select(s => s.Number)
                    .Concat(plan.Pairs.Select(p => p.NewNumber)), StringComparer.OrdinalIgnoreCase);
                // Moving every changed sheet to a temporary number first lets swaps and chains
                // succeed. Renaming A101 to A102 and A102 to A101 directly would hit the number
                // A102, which the other sheet still holds.
                foreach (var pair in changedNumbers)
                {
                    string temporary;
                    do { temporary = "FF_RENAME_" + Guid.NewGuid().ToString("N"); } while (!transientNumbers.Add(temporary));
                    transaction.SetNumber(pair.Id, temporary);
                }
                foreach (var pair in changedNumbers)
                    transaction.SetNumber(pair.Id, pair.NewNumber);
                foreach (var pair in plan.Pairs.Where(p => p.OldName != p.NewName))
                    transaction.SetName(pair.Id, pair.NewName);
                if (!transaction.Commit()) throw new InvalidOperationException("Revit did not commit the rename transaction.");
                // Written reports the plan's Changed count.
                return new SheetRenameResult(plan.Changed);
            }
            catch { transaction.RollBack(); throw; }
        }
        catch (Exception exception)
        {
            return new SheetRenameResult(0, "No sheet renames were committed. " + exception.Message + " Preview again before retrying.");
        }
    }
}
