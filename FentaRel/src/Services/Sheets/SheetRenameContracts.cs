/*
 * Sheet-rename abstraction: read snapshots, check writability, then set numbers and names by id
 * inside a disposable transaction that commits or rolls back.
 */
using System;
using System.Collections.Generic;

namespace FentaRel.Services.Sheets
{
    internal interface ISheetRenameDocument
    {
        object Identity { get; }
        bool IsWritable { get; }
        IReadOnlyList<SheetRenameSnapshot> ReadSheets();
        ISheetRenameTransaction BeginTransaction();
    }

    internal interface ISheetRenameTransaction : IDisposable
    {
        void SetNumber(string id, string value);
        void SetName(string id, string value);
        /// <summary>
        /// Returns a bool, so a commit can report failure without throwing.
        /// </summary>
        bool Commit();
        void RollBack();
    }
}
