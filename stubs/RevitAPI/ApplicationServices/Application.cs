// Stand-in for the Revit API: the application opens model files (JSON) and tells listeners about documents.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    // Events whose argument types live in Autodesk.Revit.DB.Events are declared in another part of this class
    // (implementing the partial methods below).
    public partial class Application
    {
        internal readonly List<Document> OpenDocuments = new List<Document>();

        public Application() { }

        /// <summary>
        /// These version strings are fixed in this stub, whereas Revit reports those of the release
        /// that is running.
        /// </summary>
        public string VersionNumber => "2025";
        public string VersionName => "Revit stand-in 2025";
        public string VersionBuild => "0.0.0.0";
        public string SubVersionNumber => "2025.0";
        /// <summary>
        /// This stub gives the operating-system user name, whereas Revit gives the user name set in
        /// Revit.
        /// </summary>
        public string Username => Environment.UserName;
        public string SharedParametersFilename { get; set; } = "";
        public double ShortCurveTolerance => 1.0 / 256.0;
        public double VertexTolerance => 1.0 / 1024.0;
        public bool IsValidObject => true;
        public DocumentSet Documents => new DocumentSet(OpenDocuments);

        public Document OpenDocumentFile(string fileName)
        {
            if (!File.Exists(fileName)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Model file not found: " + fileName);
            var doc = Document.Open(this, fileName);
            OpenDocuments.Add(doc);
            OnDocumentOpened(doc);
            return doc;
        }

        public Document NewProjectDocument(string templateFileName)
        {
            var doc = !string.IsNullOrEmpty(templateFileName) && File.Exists(templateFileName) ? Document.Open(this, templateFileName) : Document.CreateEmpty(this, "Project1");
            doc.ClearPath("Project" + (OpenDocuments.Count + 1));
            OpenDocuments.Add(doc);
            OnDocumentCreated(doc);
            return doc;
        }

        public DefinitionFile OpenSharedParameterFile() =>
            string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename) ? null : new DefinitionFile(SharedParametersFilename);

        internal void RaiseCommitted(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted, string transactionName) =>
            OnDocumentChanged(document, added, modified, deleted, transactionName);
        internal void RaiseClosing(Document document) => OnDocumentClosing(document);

        partial void OnDocumentOpened(Document document);
        partial void OnDocumentCreated(Document document);
        partial void OnDocumentClosing(Document document);
        partial void OnDocumentChanged(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted, string transactionName);
    }

    // What add-ins get at start-up: the same application, before any document is open.
    public partial class ControlledApplication
    {
        internal ControlledApplication(Application application) { Application = application; }
        internal Application Application { get; }
        public string VersionNumber => Application.VersionNumber;
        public string VersionName => Application.VersionName;
        public string VersionBuild => Application.VersionBuild;
        public string SharedParametersFilename { get => Application.SharedParametersFilename; set => Application.SharedParametersFilename = value; }
    }

    public class DocumentSet : IEnumerable<Document>
    {
        private readonly List<Document> _items;
        internal DocumentSet(IEnumerable<Document> items) { _items = new List<Document>(items); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(Document document) => _items.Contains(document);
        public IEnumerator<Document> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
