// Stand-in for Navisworks' Autodesk.Navisworks.Api.Document: one open model file (see ModelFile for its format).
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Navisworks.Api.DocumentParts;

namespace Autodesk.Navisworks.Api
{
    public enum Units
    {
        Meters,
        Centimeters,
        Millimeters,
        Feet,
        Inches,
        Yards,
        Kilometers,
        Miles,
        Micrometers,
        Mils,
        Microinches
    }

    /// <summary>A part that attaches itself to a document (the clash part is one).</summary>
    public abstract class DocumentPart
    {
    }

    public class Document
    {
        internal readonly List<Model> ModelList = new List<Model>();

        public Document()
        {
            Models = new DocumentModels(this);
            DocumentInfo = new DocumentInfoPart();
            Units = Units.Meters;
        }

        public DocumentModels Models { get; }

        public DocumentInfoPart DocumentInfo { get; }

        /// <summary>Null until a clash part attaches itself.</summary>
        public DocumentPart Clash { get; internal set; }

        public string Title { get; private set; }

        public string FileName { get; private set; }

        public Units Units { get; private set; }

        // The stand-in never changes a model, so nothing is ever left to save.
        public bool IsModified => false;

        /// <summary>Opens a model file; false when it is missing or not in the stand-in's format.</summary>
        public bool TryOpenFile(string fileName)
        {
            ModelFile.Content content;
            try { content = ModelFile.Read(fileName); }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is ArgumentException || ex is UnauthorizedAccessException)
            {
                return false;
            }
            Clear();
            ModelList.AddRange(content.Models);
            Title = content.Title ?? Path.GetFileNameWithoutExtension(fileName);
            FileName = Path.GetFullPath(fileName);
            Units = content.Units;
            DocumentInfo.Value = new DocumentInfo(content.FileVersionGuid, content.SourceGuid);
            return true;
        }

        public void Clear()
        {
            ModelList.Clear();
            Title = null;
            FileName = null;
            DocumentInfo.Value = new DocumentInfo(Guid.Empty, Guid.Empty);
        }
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public sealed class DocumentInfoPart
    {
        public DocumentInfo Value { get; internal set; } = new DocumentInfo(Guid.Empty, Guid.Empty);
    }

    public sealed class DocumentInfo
    {
        internal DocumentInfo(Guid fileVersionGuid, Guid sourceGuid)
        {
            FileVersionGuid = fileVersionGuid;
            SourceGuid = sourceGuid;
        }

        public Guid FileVersionGuid { get; }

        public Guid SourceGuid { get; }
    }

    /// <summary>An item's address by model and its place in that model's tree walk.</summary>
    public sealed class ModelItemPathId
    {
        internal ModelItemPathId(int modelIndex, int pathId)
        {
            ModelIndex = modelIndex;
            PathId = pathId;
        }

        public int ModelIndex { get; }

        public int PathId { get; }
    }

    /// <summary>
    /// The document's models. An index path lists child positions from the document down: with one
    /// model its root is the empty path; with several, the first index picks the model.
    /// </summary>
    public sealed class DocumentModels : IEnumerable<Model>
    {
        private readonly Document _doc;

        internal DocumentModels(Document doc) { _doc = doc; }

        public int Count => _doc.ModelList.Count;

        public IEnumerable<ModelItem> RootItems
        {
            get { foreach (var m in _doc.ModelList) yield return m.RootItem; }
        }

        public IEnumerable<int> CreateIndexPath(ModelItem item)
        {
            int modelIndex = IndexOfModel(item);
            var path = new List<int>();
            for (var it = item; it.Parent != null; it = it.Parent)
                path.Insert(0, it.Parent.ChildList.IndexOf(it));
            if (_doc.ModelList.Count != 1) path.Insert(0, modelIndex);
            return path.ToArray();
        }

        /// <summary>Null when the path leads nowhere in this document.</summary>
        public ModelItem ResolveIndexPath(int[] path)
        {
            if (path == null) return null;
            int start = 0;
            ModelItem it;
            if (_doc.ModelList.Count == 1) it = _doc.ModelList[0].RootItem;
            else
            {
                if (path.Length == 0 || path[0] < 0 || path[0] >= _doc.ModelList.Count) return null;
                it = _doc.ModelList[path[0]].RootItem;
                start = 1;
            }
            for (int i = start; i < path.Length; i++)
            {
                if (path[i] < 0 || path[i] >= it.ChildList.Count) return null;
                it = it.ChildList[path[i]];
            }
            return it;
        }

        public ModelItemPathId CreatePathId(ModelItem item)
        {
            int modelIndex = IndexOfModel(item);
            int n = 0;
            foreach (var it in _doc.ModelList[modelIndex].RootItem.DescendantsAndSelf)
            {
                if (it == item) return new ModelItemPathId(modelIndex, n);
                n++;
            }
            throw new ArgumentException("The item is not in this document.");
        }

        public ModelItem ResolvePathId(ModelItemPathId id)
        {
            if (id == null || id.ModelIndex < 0 || id.ModelIndex >= _doc.ModelList.Count) return null;
            int n = 0;
            foreach (var it in _doc.ModelList[id.ModelIndex].RootItem.DescendantsAndSelf)
                if (n++ == id.PathId) return it;
            return null;
        }

        public IEnumerator<Model> GetEnumerator() => _doc.ModelList.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal int IndexOfModel(ModelItem item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            var root = item;
            while (root.Parent != null) root = root.Parent;
            int index = _doc.ModelList.FindIndex(m => m.RootItem == root);
            if (index < 0) throw new ArgumentException("The item is not in this document.");
            return index;
        }
    }
}
