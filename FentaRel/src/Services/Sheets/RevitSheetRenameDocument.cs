/*
 * Wraps a live Revit document behind ISheetRenameDocument so that the rename session can read
 * sheets as plain snapshots and write them through one transaction. ReadSheets returns the
 * UniqueId, number and title of every ViewSheet. BeginTransaction opens a RenameTransaction whose
 * SetNumber and SetName each look up the sheet by UniqueId, write the value and read it back. The
 * caller ends with Commit or RollBack and then disposes the transaction.
 */
namespace FentaRel.Services.Sheets;

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

internal sealed class RevitSheetRenameDocument : ISheetRenameDocument
{
    private readonly Document _document;
    public RevitSheetRenameDocument(Document document) { _document = document; }
    /// <summary>
    /// The Document object itself is the identity, and the session compares it by reference to
    /// detect that the active document changed between preview and apply.
    /// </summary>
    public object Identity => _document;

    /// <summary>
    /// IsModifiable is true while a transaction is already open, so the document counts as writable
    /// only when it is valid, not read-only and not in the middle of an edit.
    /// </summary>
    public bool IsWritable => _document.IsValidObject && !_document.IsReadOnly && !_document.IsModifiable;

    public IReadOnlyList<SheetRenameSnapshot> ReadSheets() =>
        new FilteredElementCollector(_document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
        .Select(sheet => new SheetRenameSnapshot(sheet.UniqueId, sheet.SheetNumber, sheet.Name)).ToArray();

    public ISheetRenameTransaction BeginTransaction() => new RenameTransaction(_document);

    private sealed class RenameTransaction : ISheetRenameTransaction, IDisposable
    {
        private readonly Document _document;
        private readonly Transaction _transaction;
        private readonly SheetMutationFailurePreprocessor _failures = new();

        public RenameTransaction(Document document)
        {
            _document = document;
            _transaction = new Transaction(document, "FentaRel — Rename Sheets");
            // If Start or the option setup throws, the transaction is disposed here, because the
            // caller never receives this object and cannot dispose it.
            try
            {
                if (_transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Revit could not start the sheet rename transaction.");
                _transaction.SetFailureHandlingOptions(_transaction.GetFailureHandlingOptions()
                    .SetFailuresPreprocessor(_failures).SetClearAfterRollback(true).SetForcedModalHandling(true));
            }
            catch { _transaction.Dispose(); throw; }
        }

        private ViewSheet GetSheet(string id)
        {
            // GetElement with a string looks the element up by UniqueId, which matches the Id
            // stored in the snapshots.
            if (_document.GetElement(id) is not ViewSheet sheet)
                throw new InvalidOperationException("A selected sheet is no longer available.");
            if (_document.IsWorkshared && WorksharingUtils.GetCheckoutStatus(_document, sheet.Id) == CheckoutStatus.OwnedByOtherUser)
                throw new InvalidOperationException("A selected sheet is owned by another user.");
            return sheet;
        }

        public void SetNumber(string id, string value)
        {
            if (!NamingUtils.IsValidName(value)) throw new InvalidOperationException("Revit does not allow the proposed sheet number.");
            var sheet = GetSheet(id);
            sheet.SheetNumber = value;
            // Reading the value back catches a write that Revit accepted without keeping the exact
            // text; the throw lets the session roll back the whole batch.
            if (sheet.SheetNumber != value) throw new InvalidOperationException("Revit did not keep the proposed sheet number.");
        }

        public void SetName(string id, string value)
        {
            if (!NamingUtils.IsValidName(value)) throw new InvalidOperationException("Revit does not allow the proposed sheet title.");
            var sheet = GetSheet(id);
            sheet.Name = value;
            if (sheet.Name != value) throw new InvalidOperationException("Revit did not keep the proposed sheet title.");
        }

        public bool Commit()
        {
            if (_transaction.Commit() == TransactionStatus.Committed) return true;
            // A failure message captured by the preprocessor is raised as the error; without one,
            // Commit returns false and the caller decides what to do.
            if (!string.IsNullOrWhiteSpace(_failures.Message)) throw new InvalidOperationException(_failures.Message);
            return false;
        }

        /// <summary>
        /// Rolling back only while the status is Started avoids calling RollBack on a transaction
        /// that has already committed or ended.
        /// </summary>
        public void RollBack() { if (_transaction.GetStatus() == TransactionStatus.Started) _transaction.RollBack(); }
        public void Dispose() => _transaction.Dispose();
    }
}
