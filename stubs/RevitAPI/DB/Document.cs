// Stand-in for the Revit API: a document holds its elements by id and opens from / saves to a JSON model file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document : IDisposable
    {
        internal readonly SortedDictionary<long, Element> ElementsById = new SortedDictionary<long, Element>();
        internal readonly Dictionary<string, string> CategoryNames = new Dictionary<string, string>();
        internal readonly Dictionary<string, long> ParameterIds = new Dictionary<string, long>();
        internal readonly Stack<Dictionary<long, JObject>> Snapshots = new Stack<Dictionary<long, JObject>>();
        internal JObject Info = new JObject();
        internal long NextId = 1;
        private ElementId _activeViewId = ElementId.InvalidElementId;
        private Settings _settings;

        internal Document(Application application) { Application = application; }

        public Application Application { get; }
        public string PathName { get; private set; } = "";
        public string Title { get; private set; } = "Untitled";
        public bool IsFamilyDocument => (bool?)Info["isFamilyDocument"] ?? false;
        public bool IsWorkshared => (bool?)Info["isWorkshared"] ?? false;
        public bool IsLinked { get; internal set; }
        public bool IsReadOnly => (bool?)Info["isReadOnly"] ?? false;
        /// <summary>
        /// Fixed to false in this stub. Revit reports whether the model is actually stored in the
        /// cloud.
        /// </summary>
        public bool IsModelInCloud => false;
        /// <summary>
        /// Fixed to false in this stub, even for a model opened detached. In Revit this flag is
        /// true for such a model.
        /// </summary>
        public bool IsDetached => false;
        public bool IsModified { get; internal set; }
        public bool IsValidObject { get; private set; } = true;
        public bool IsModifiable => Snapshots.Count > 0 && OpenTransactions > 0;
        internal int OpenTransactions;
        public Settings Settings => _settings ?? (_settings = new Settings(this));

        public View ActiveView
        {
            get => GetElement(_activeViewId) as View ?? ElementsById.Values.OfType<View>().FirstOrDefault(v => !v.IsTemplate);
            internal set => _activeViewId = value?.Id ?? ElementId.InvalidElementId;
        }

        public ProjectInfo ProjectInformation => ElementsById.Values.OfType<ProjectInfo>().FirstOrDefault();

        internal bool Contains(ElementId id) => id != null && ElementsById.ContainsKey(id.Value);

        public Element GetElement(ElementId id)
        {
            Element e;
            return id != null && ElementsById.TryGetValue(id.Value, out e) ? e : null;
        }

        public Element GetElement(string uniqueId) => ElementsById.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            var deleted = new List<ElementId>();
            var queue = new Queue<ElementId>(elementIds);
            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                Element e = GetElement(id);
                if (e == null || deleted.Contains(id)) continue;
                foreach (var c in e.ConnectorList) foreach (var other in c.AllRefs.ToList()) c.DisconnectFrom(other);
                ElementsById.Remove(id.Value);
                e.Document = null;
                deleted.Add(id);
                // elements hosted by or drawn only in this element go with it
                foreach (var dependent in ElementsById.Values.Where(x => x.HostIdOrOwner == id)) queue.Enqueue(dependent.Id);
            }
            if (deleted.Count > 0) IsModified = true;
            return deleted;
        }

        /// <summary>
        /// Does nothing in this stub, whereas Revit regenerates the model here; nothing is
        /// recalculated, so values read after a change are exactly what was stored.
        /// </summary>
        public void Regenerate() { }

        internal ElementId ParameterIdFor(string name)
        {
            long id;
            if (!ParameterIds.TryGetValue(name, out id)) ParameterIds[name] = id = -3000000 - ParameterIds.Count;
            return new ElementId(id);
        }

        // ---- adding elements (creation methods call these) ----

        internal T AddElement<T>(T element) where T : Element
        {
            element.Document = this;
            element.Id = new ElementId(NextId++);
            ElementsById[element.Id.Value] = element;
            ParameterBindings.Apply(element);
            IsModified = true;
            return element;
        }

        internal T NewElement<T>(BuiltInCategory category, string name) where T : Element
        {
            var e = (T)Activator.CreateInstance(typeof(T), true);
            e.CategoryKey = category;
            e.Name = name ?? "";
            return AddElement(e);
        }

        internal Element CopyElement(Element source)
        {
            var o = new JObject();
            source.WriteJson(o);
            o.Remove("uniqueId");
            var copy = (Element)Activator.CreateInstance(source.GetType(), true);
            copy.Document = this;
            copy.ReadJson(o);
            foreach (var c in copy.ConnectorList) c.Links.Clear();
            return AddElement(copy);
        }

        // ---- model file ----

        internal static Type FindElementClass(string name)
        {
            // a bare class name, or the full name where two namespaces share one
            var t = typeof(Element).Assembly.GetTypes().FirstOrDefault(x => (x.Name == name || x.FullName == name) && typeof(Element).IsAssignableFrom(x) && !x.IsAbstract);
            if (t == null) throw new Exceptions.InvalidOperationException("Unknown element class in model file: " + name);
            return t;
        }

        internal static Document Open(Application application, string path)
        {
            var doc = new Document(application) { PathName = Path.GetFullPath(path), Title = Path.GetFileNameWithoutExtension(path) };
            var root = JObject.Parse(File.ReadAllText(path));
            doc.Info = root["info"] as JObject ?? new JObject();
            ExtensibleStorage.Schema.RegisterStored(doc.Info["schemas"] as JObject);
            if (root["categories"] is JObject names)
                foreach (var p in names.Properties()) doc.CategoryNames[p.Name] = (string)p.Value;
            foreach (JObject item in (JArray)root["elements"] ?? new JArray())
            {
                var e = (Element)Activator.CreateInstance(FindElementClass((string)item["class"]), true);
                e.Id = new ElementId((long)item["id"]);
                e.Document = doc;
                doc.ElementsById[e.Id.Value] = e;
                e.ReadJson(item);
            }
            doc.NextId = Math.Max((long?)root["nextId"] ?? 1, doc.ElementsById.Count == 0 ? 1 : doc.ElementsById.Keys.Max() + 1);
            doc._activeViewId = ModelJson.ReadId(root["activeView"]);
            return doc;
        }

        internal void ClearPath(string title) { PathName = ""; Title = title; }

        internal static Document CreateEmpty(Application application, string title) => new Document(application) { Title = title };

        internal JObject ToJson()
        {
            var root = new JObject();
            if (Info.Count > 0) root["info"] = Info.DeepClone();
            if (CategoryNames.Count > 0) root["categories"] = JObject.FromObject(CategoryNames);
            root["nextId"] = NextId;
            if (_activeViewId != ElementId.InvalidElementId) root["activeView"] = _activeViewId.Value;
            root["elements"] = new JArray(ElementsById.Values.Select(WriteElement));
            return root;
        }

        private static JObject WriteElement(Element e)
        {
            var type = e.GetType();
            bool shared = typeof(Element).Assembly.GetTypes().Count(x => x.Name == type.Name && typeof(Element).IsAssignableFrom(x)) > 1;
            var o = new JObject { ["id"] = e.Id.Value, ["class"] = shared ? type.FullName : type.Name };
            e.WriteJson(o);
            return o;
        }

        public void Save()
        {
            if (string.IsNullOrEmpty(PathName)) throw new Exceptions.InvalidOperationException("The document has never been saved.");
            File.WriteAllText(PathName, ToJson().ToString(Formatting.Indented));
            IsModified = false;
        }

        public void SaveAs(string filepath)
        {
            // When no options are given, an existing file is overwritten without an error. With
            // Revit's default options, SaveAs throws instead.
            PathName = Path.GetFullPath(filepath);
            Title = Path.GetFileNameWithoutExtension(filepath);
            Save();
        }

        /// <summary>
        /// Only OverwriteExistingFile is read here. Compact and MaximumBackups are ignored, so no
        /// backup files are kept and nothing is compacted.
        /// </summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (!(options?.OverwriteExistingFile ?? false) && File.Exists(filepath)) throw new Exceptions.InvalidOperationException("The file already exists.");
            SaveAs(filepath);
        }

        /// <summary>
        /// In this stub Close returns true in every case, and it also closes the active document.
        /// Revit does not let the API close the active document.
        /// </summary>
        public bool Close() => Close(true);

        public bool Close(bool saveModified)
        {
            Application?.RaiseClosing(this);
            if (saveModified && IsModified && !string.IsNullOrEmpty(PathName)) Save();
            IsValidObject = false;
            Application?.OpenDocuments.Remove(this);
            return true;
        }

        /// <summary>
        /// Empty in this stub. Revit's Dispose releases the API object.
        /// </summary>
        public void Dispose() { }

        // ---- transactions: element state is snapshotted at start and put back on roll back ----

        internal void PushSnapshot()
        {
            var snapshot = ElementsById.ToDictionary(p => p.Key, p => WriteElement(p.Value));
            snapshot[0] = (JObject)Info.DeepClone();
            Snapshots.Push(snapshot);
        }

        // what a committed transaction changed, against its snapshot
        internal void ReportChanges(string transactionName)
        {
            var snapshot = Snapshots.Peek();
            var added = ElementsById.Keys.Where(k => !snapshot.ContainsKey(k)).Select(k => new ElementId(k)).ToList();
            var deleted = snapshot.Keys.Where(k => k != 0 && !ElementsById.ContainsKey(k)).Select(k => new ElementId(k)).ToList();
            var modified = snapshot.Where(p => p.Key != 0 && ElementsById.ContainsKey(p.Key) && !JToken.DeepEquals(p.Value, WriteElement(ElementsById[p.Key])))
                .Select(p => new ElementId(p.Key)).ToList();
            if (added.Count + deleted.Count + modified.Count > 0) Application?.RaiseCommitted(this, added, modified, deleted, transactionName);
        }

        // updaters run inside the committing transaction; what they change is part of it
        internal void RunUpdaters()
        {
            var snapshot = Snapshots.Peek();
            var added = ElementsById.Keys.Where(k => !snapshot.ContainsKey(k)).Select(k => new ElementId(k)).ToList();
            var deleted = snapshot.Keys.Where(k => k != 0 && !ElementsById.ContainsKey(k)).Select(k => new ElementId(k)).ToList();
            var now = snapshot.Keys.Where(k => k != 0 && ElementsById.ContainsKey(k)).ToDictionary(k => k, k => WriteElement(ElementsById[k]));
            var modified = now.Where(p => !JToken.DeepEquals(p.Value, snapshot[p.Key])).Select(p => new ElementId(p.Key)).ToList();
            if (added.Count + deleted.Count + modified.Count == 0) return;
            string[] geometryKeys = { "location", "bbox", "connectors", "data" };
            UpdaterRegistry.Run(this, added, modified, deleted,
                id => geometryKeys.Any(k => !JToken.DeepEquals(now[id.Value][k], snapshot[id.Value][k])),
                (id, parameterId) =>
                {
                    var p = ElementsById[id.Value].Parameters.FirstOrDefault(x => x.Id == parameterId);
                    return p != null && !JToken.DeepEquals(now[id.Value]["parameters"]?[p.Definition.Name], snapshot[id.Value]["parameters"]?[p.Definition.Name]);
                });
        }

        internal void PopSnapshot(bool restore)
        {
            var snapshot = Snapshots.Pop();
            if (!restore) return;
            Info = snapshot[0];
            snapshot.Remove(0);
            foreach (var id in ElementsById.Keys.Where(k => !snapshot.ContainsKey(k)).ToList())
            {
                ElementsById[id].Document = null;
                ElementsById.Remove(id);
            }
            foreach (var p in snapshot)
            {
                Element e;
                if (!ElementsById.TryGetValue(p.Key, out e) || e.GetType().Name != (string)p.Value["class"])
                {
                    e = (Element)Activator.CreateInstance(FindElementClass((string)p.Value["class"]), true);
                    e.Id = new ElementId(p.Key);
                    e.Document = this;
                    ElementsById[p.Key] = e;
                }
                e.ReadJson(p.Value);
            }
        }
    }

    public class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
        public bool Compact { get; set; }
        public int MaximumBackups { get; set; }
    }
}
