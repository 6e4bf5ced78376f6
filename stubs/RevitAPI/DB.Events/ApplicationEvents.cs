// Stand-in for the Revit API: the document events of the application, raised as the host opens, changes and closes documents.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentSavedEventArgs> DocumentSaved;
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;
        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral;
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;
        public event EventHandler<DocumentReloadingLatestEventArgs> DocumentReloadingLatest;
        public event EventHandler<DocumentReloadedLatestEventArgs> DocumentReloadedLatest;
        public event EventHandler<LinkedResourceOpenedEventArgs> LinkedResourceOpened;
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

        partial void OnDocumentOpened(Document document) =>
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(document));

        partial void OnDocumentCreated(Document document) =>
            DocumentCreated?.Invoke(this, new DocumentCreatedEventArgs(document));

        partial void OnDocumentClosing(Document document) =>
            DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(document));

        /// <summary>
        /// This stub always reports one transaction name with UndoOperation.TransactionCommitted,
        /// whereas Revit also raises DocumentChanged for undo and redo, with the matching
        /// operation, and can list several transaction names.
        /// </summary>
        partial void OnDocumentChanged(Document document, ICollection<ElementId> added, ICollection<ElementId> modified,
            ICollection<ElementId> deleted, string transactionName) =>
            DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(document, added, modified, deleted,
                new[] { transactionName }, UndoOperation.TransactionCommitted));
    }

    public partial class ControlledApplication
    {
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged
        {
            add => Application.DocumentChanged += value;
            remove => Application.DocumentChanged -= value;
        }

        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened
        {
            add => Application.DocumentOpened += value;
            remove => Application.DocumentOpened -= value;
        }

        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated
        {
            add => Application.DocumentCreated += value;
            remove => Application.DocumentCreated -= value;
        }

        public event EventHandler<DocumentClosingEventArgs> DocumentClosing
        {
            add => Application.DocumentClosing += value;
            remove => Application.DocumentClosing -= value;
        }

        public event EventHandler<DocumentClosedEventArgs> DocumentClosed
        {
            add => Application.DocumentClosed += value;
            remove => Application.DocumentClosed -= value;
        }

        public event EventHandler<DocumentSavedEventArgs> DocumentSaved
        {
            add => Application.DocumentSaved += value;
            remove => Application.DocumentSaved -= value;
        }

        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs
        {
            add => Application.DocumentSavedAs += value;
            remove => Application.DocumentSavedAs -= value;
        }

        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral
        {
            add => Application.DocumentSynchronizingWithCentral += value;
            remove => Application.DocumentSynchronizingWithCentral -= value;
        }

        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral
        {
            add => Application.DocumentSynchronizedWithCentral += value;
            remove => Application.DocumentSynchronizedWithCentral -= value;
        }

        public event EventHandler<DocumentReloadingLatestEventArgs> DocumentReloadingLatest
        {
            add => Application.DocumentReloadingLatest += value;
            remove => Application.DocumentReloadingLatest -= value;
        }

        public event EventHandler<DocumentReloadedLatestEventArgs> DocumentReloadedLatest
        {
            add => Application.DocumentReloadedLatest += value;
            remove => Application.DocumentReloadedLatest -= value;
        }

        public event EventHandler<LinkedResourceOpenedEventArgs> LinkedResourceOpened
        {
            add => Application.LinkedResourceOpened += value;
            remove => Application.LinkedResourceOpened -= value;
        }

        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing
        {
            add => Application.FailuresProcessing += value;
            remove => Application.FailuresProcessing -= value;
        }
    }
}
