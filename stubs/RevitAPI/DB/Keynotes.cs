// Stand-in for the Revit API: the keynote table, loaded from the add-in's tab-separated keynote text file
// (key, text, parent key a line); system types, reference planes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public enum PathType { Absolute, Relative }

    public class ExternalResourceType
    {
        internal ExternalResourceType(string name) { Name = name; }
        internal string Name;
    }

    public static class ExternalResourceTypes
    {
        public static class BuiltInExternalResourceTypes
        {
            public static ExternalResourceType KeynoteTable { get; } = new ExternalResourceType("KeynoteTable");
        }
    }

    public class ExternalResourceReference
    {
        private ExternalResourceReference(string path) { InSessionPath = path; }
        public string InSessionPath { get; }

        /// <summary>
        /// The document, resource type and path type are ignored. Only the user-visible form of the
        /// path is kept, and LoadFrom later reads it as a plain file path.
        /// </summary>
        public static ExternalResourceReference CreateLocalResource(Document document, ExternalResourceType resourceType, ModelPath path, PathType pathType) =>
            new ExternalResourceReference(ModelPathUtils.ConvertModelPathToUserVisiblePath(path));
    }

    public class FailureMessage
    {
        private readonly string _text;
        internal FailureMessage(string text) { _text = text; }
        public string GetDescriptionText() => _text;
        public override string ToString() => _text;
    }

    public class KeyBasedTreeEntriesLoadResults
    {
        internal readonly List<FailureMessage> Failures = new List<FailureMessage>();
        public IList<FailureMessage> GetFailureMessages() => Failures.ToList();
    }

    public class KeyBasedTreeEntry
    {
        internal KeyBasedTreeEntry(string key, string parentKey) { Key = key; ParentKey = parentKey; }
        public string Key { get; }
        public string ParentKey { get; }
    }

    public class KeynoteEntry : KeyBasedTreeEntry
    {
        internal KeynoteEntry(string key, string parentKey, string text) : base(key, parentKey) { KeynoteText = text; }
        public string KeynoteText { get; }
    }

    public class KeyBasedTreeEntries
    {
        private readonly List<KeyBasedTreeEntry> _entries;
        internal KeyBasedTreeEntries(List<KeyBasedTreeEntry> entries) { _entries = entries; }
        public int GetEntryCount() => _entries.Count;
        public KeyBasedTreeEntriesIterator GetKeyBasedTreeEntriesIterator() => new KeyBasedTreeEntriesIterator(_entries);
    }

    public class KeyBasedTreeEntriesIterator
    {
        private readonly List<KeyBasedTreeEntry> _entries;
        private int _index = -1;
        internal KeyBasedTreeEntriesIterator(List<KeyBasedTreeEntry> entries) { _entries = entries; }
        public KeyBasedTreeEntry Current => _entries[_index];
        public bool MoveNext() => ++_index < _entries.Count;
        public void Reset() => _index = -1;
    }

    public class KeynoteTable : Element
    {
        protected KeynoteTable() { }

        // every project has one keynote table; it is made the first time it is asked for
        public static KeynoteTable GetKeynoteTable(Document document) =>
            document.ElementsById.Values.OfType<KeynoteTable>().FirstOrDefault() ?? document.NewElement<KeynoteTable>(BuiltInCategory.INVALID, "Keynote Table");

        public KeyBasedTreeEntries GetKeyBasedTreeEntries() =>
            new KeyBasedTreeEntries((Data["entries"] as JArray ?? new JArray()).Select(e => (KeyBasedTreeEntry)new KeynoteEntry((string)e[0], (string)e[2], (string)e[1])).ToList());

        /// <summary>
        /// This reads the file straight from disk, while Revit loads keynote data through its
        /// external resource servers.
        /// </summary>
        public bool LoadFrom(ExternalResourceReference reference, KeyBasedTreeEntriesLoadResults results)
        {
            string path = reference.InSessionPath;
            if (!File.Exists(path)) { results?.Failures.Add(new FailureMessage("The keynote file was not found: " + path)); return false; }
            var entries = new JArray();
            int n = 0;
            foreach (var line in File.ReadAllLines(path))
            {
                n++;
                if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                var f = line.Split('\t');
                if (f.Length < 2 || f[0].Length == 0) { results?.Failures.Add(new FailureMessage("Line " + n + " has no key and text.")); continue; }
                entries.Add(new JArray(f[0], f[1], f.Length > 2 ? f[2] : ""));
            }
            Data["entries"] = entries;
            Data["externalPath"] = path;
            return true;
        }
    }

    public class MEPSystemType : ElementType
    {
        protected MEPSystemType() { }
        public MEPSystemClassification SystemClassification => Data["systemClassification"] == null
            ? MEPSystemClassification.UndefinedSystemClassification
            : (MEPSystemClassification)Enum.Parse(typeof(MEPSystemClassification), (string)Data["systemClassification"]);
    }

    public class ReferencePlane : DatumPlane
    {
        protected ReferencePlane() { }
        /// <summary>
        /// When nothing is stored, the ends fall back to the origin and the X axis. A Revit
        /// reference plane always has its own ends instead of fixed values.
        /// </summary>
        public XYZ BubbleEnd => ModelJson.ReadXYZ(Data["bubbleEnd"]) ?? XYZ.Zero;
        public XYZ FreeEnd => ModelJson.ReadXYZ(Data["freeEnd"]) ?? XYZ.BasisX;
        public XYZ Normal => ModelJson.ReadXYZ(Data["normal"]) ?? (FreeEnd - BubbleEnd).CrossProduct(XYZ.BasisZ).Normalize();
        public Plane GetPlane() => Plane.CreateByNormalAndOrigin(Normal, BubbleEnd);
        public Reference GetReference() => new Reference(Id, "plane") { GlobalPoint = BubbleEnd };
    }

    public partial class ForgeTypeId
    {
        /// <summary>
        /// This compares the whole identifier string, including its version part, whereas Revit's
        /// NameEquals ignores the version.
        /// </summary>
        public bool NameEquals(ForgeTypeId other) => other != null && other.TypeId == TypeId;
    }

    public partial class Part
    {
        public bool Excluded { get => (bool?)Data["excluded"] ?? false; set => Data["excluded"] = value; }
        public ICollection<ElementId> GetSourceElementOriginalCategoryIds()
        {
            var source = Document.GetElement(ModelJson.ReadId(Data["source"]));
            return source == null || source.CategoryKey == BuiltInCategory.INVALID ? new List<ElementId>() : new List<ElementId> { new ElementId(source.CategoryKey) };
        }
    }
}
