// Stand-in for Navisworks' Autodesk.Navisworks.Api.Controls: starting the engine in a host program and giving it documents.
using System;
using Autodesk.Navisworks.Api;

namespace Autodesk.Navisworks.Api.Controls
{
    public enum ApplicationType
    {
        MultipleDocument
    }

    public static class ApplicationControl
    {
        public static ApplicationType ApplicationType { get; set; }

        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// Here this only sets the flag. Navisworks' Initialize starts the Navisworks engine, which
        /// must be installed.
        /// </summary>
        public static void Initialize()
        {
            IsInitialized = true;
        }

        public static void Terminate()
        {
            Application.OpenDocuments.Clear();
            Application.MainDocument = null;
            Application.ActiveDocument = null;
            IsInitialized = false;
        }
    }

    public class DocumentControl : IDisposable
    {
        public DocumentControl()
        {
            if (!ApplicationControl.IsInitialized) throw new InvalidOperationException("ApplicationControl.Initialize has not been called.");
            Document = new Document();
            Application.OpenDocuments.Add(Document);
        }

        public Document Document { get; private set; }

        public void SetAsMainDocument()
        {
            Application.MainDocument = Document;
            Application.ActiveDocument = Document;
        }

        public void Dispose()
        {
            if (Document == null) return;
            Application.OpenDocuments.Remove(Document);
            if (Application.MainDocument == Document) Application.MainDocument = null;
            if (Application.ActiveDocument == Document) Application.ActiveDocument = null;
            Document = null;
        }
    }
}
