// Stand-in for the Revit API: the arguments of the document events the host raises.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs
    {
        internal RevitAPIEventArgs()
        {
        }
    }

    public class DocumentEventArgs : RevitAPIEventArgs
    {
        internal DocumentEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        private readonly Document document;
        private readonly List<ElementId> added;
        private readonly List<ElementId> modified;
        private readonly List<ElementId> deleted;
        private readonly List<string> transactionNames;

        internal DocumentChangedEventArgs(Document document, ICollection<ElementId> added, ICollection<ElementId> modified,
            ICollection<ElementId> deleted, IEnumerable<string> transactionNames, UndoOperation operation)
        {
            this.document = document;
            this.added = added.ToList();
            this.modified = modified.ToList();
            this.deleted = deleted.ToList();
            this.transactionNames = transactionNames.ToList();
            Operation = operation;
        }

        public UndoOperation Operation { get; }

        public Document GetDocument() => document;

        public ICollection<ElementId> GetAddedElementIds() => added.ToList();

        public ICollection<ElementId> GetModifiedElementIds() => modified.ToList();

        public ICollection<ElementId> GetModifiedElementIds(ElementFilter filter) =>
            modified.Where(id => filter.PassesFilter(document, id)).ToList();

        public ICollection<ElementId> GetDeletedElementIds() => deleted.ToList();

        public IList<string> GetTransactionNames() => transactionNames.ToList();
    }

    /// <summary>
    /// The arguments carry only the document, whereas Revit's also report the status of the open.
    /// </summary>
    public class DocumentOpenedEventArgs : DocumentEventArgs
    {
        internal DocumentOpenedEventArgs(Document document) : base(document) { }
    }

    public class DocumentCreatedEventArgs : DocumentEventArgs
    {
        internal DocumentCreatedEventArgs(Document document) : base(document) { }
    }

    /// <summary>
    /// There is no Cancel here, so a handler cannot stop the close, unlike in Revit.
    /// </summary>
    public class DocumentClosingEventArgs : DocumentEventArgs
    {
        internal DocumentClosingEventArgs(Document document) : base(document) { }
    }

    /// <summary>
    /// This stub carries no data, whereas Revit's arguments give the id of the closed document and
    /// a status.
    /// </summary>
    public class DocumentClosedEventArgs : RevitAPIEventArgs
    {
        internal DocumentClosedEventArgs()
        {
        }
    }

    public class DocumentSavedEventArgs : DocumentEventArgs
    {
        internal DocumentSavedEventArgs(Document document) : base(document) { }
    }

    public class DocumentSavedAsEventArgs : DocumentEventArgs
    {
        internal DocumentSavedAsEventArgs(Document document) : base(document) { }
    }

    public class DocumentSynchronizingWithCentralEventArgs : DocumentEventArgs
    {
        internal DocumentSynchronizingWithCentralEventArgs(Document document) : base(document) { }
    }

    public class DocumentSynchronizedWithCentralEventArgs : DocumentEventArgs
    {
        internal DocumentSynchronizedWithCentralEventArgs(Document document) : base(document) { }
    }

    public class DocumentReloadingLatestEventArgs : DocumentEventArgs
    {
        internal DocumentReloadingLatestEventArgs(Document document) : base(document) { }
    }

    public class DocumentReloadedLatestEventArgs : DocumentEventArgs
    {
        internal DocumentReloadedLatestEventArgs(Document document) : base(document) { }
    }

    public class LinkedResourceOpenedEventArgs : DocumentEventArgs
    {
        internal LinkedResourceOpenedEventArgs(Document document) : base(document) { }
    }

    /// <summary>
    /// This stub has no SetProcessingResult, so a handler can only read the failures, unlike in
    /// Revit.
    /// </summary>
    public class FailuresProcessingEventArgs : RevitAPIEventArgs
    {
        private readonly FailuresAccessor failuresAccessor;

        internal FailuresProcessingEventArgs(FailuresAccessor failuresAccessor)
        {
            this.failuresAccessor = failuresAccessor;
        }

        public FailuresAccessor GetFailuresAccessor() => failuresAccessor;
    }
}
