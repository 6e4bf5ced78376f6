// Stand-in for Navisworks' Autodesk.Navisworks.Api.Model, ModelItem and ModelItemCollection: a tree read from the model file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Navisworks.Api
{
    public class Model
    {
        public string FileName { get; internal set; }
        public string SourceFileName { get; internal set; }
        public string Creator { get; internal set; }
        public Units Units { get; internal set; }
        public Guid Guid { get; internal set; }
        public Guid SourceGuid { get; internal set; }
        public ModelItem RootItem { get; internal set; }
    }

    public class ModelItem
    {
        internal readonly List<ModelItem> ChildList = new List<ModelItem>();
        // World coordinates, nine numbers a triangle; empty for an item with no geometry of its own.
        internal double[] Triangles = new double[0];
        // Set on a model's root item only.
        internal Model OwnModel;

        public string DisplayName { get; internal set; }
        public string ClassDisplayName { get; internal set; }
        public string ClassName { get; internal set; }
        public Guid InstanceGuid { get; internal set; }
        public bool IsHidden { get; internal set; }
        public bool IsComposite { get; internal set; }
        public PropertyCategoryCollection PropertyCategories { get; internal set; } = new PropertyCategoryCollection();
        public ModelItem Parent { get; internal set; }

        public bool HasModel => OwnModel != null;
        public Model Model => OwnModel;
        public bool HasGeometry => Triangles.Length >= 9;
        public ModelGeometry Geometry => HasGeometry ? new ModelGeometry(this) : null;
        public int InstanceHashCode => RuntimeHelpers.GetHashCode(this);

        public IEnumerable<ModelItem> Children => ChildList.AsReadOnly();

        public IEnumerable<ModelItem> DescendantsAndSelf
        {
            get
            {
                yield return this;
                foreach (var child in ChildList)
                    foreach (var item in child.DescendantsAndSelf)
                        yield return item;
            }
        }

        public IEnumerable<ModelItem> Descendants => DescendantsAndSelf.Skip(1);

        public IEnumerable<ModelItem> AncestorsAndSelf
        {
            get { for (var it = this; it != null; it = it.Parent) yield return it; }
        }

        /// <summary>The box round this item's triangles and those of everything below it.</summary>
        public BoundingBox3D BoundingBox() => BoundingBox3D.Around(DescendantsAndSelf.Select(i => i.Triangles));

        /// <summary>The nearest composite object at or above this item; the item itself when it is a geometry leaf with none above.</summary>
        public ModelItem FindFirstObjectAncestor()
        {
            foreach (var it in AncestorsAndSelf)
                if (it.IsComposite) return it;
            return HasGeometry ? this : null;
        }
    }

    public class ModelItemCollection : IEnumerable<ModelItem>
    {
        private readonly List<ModelItem> _items = new List<ModelItem>();

        public int Count => _items.Count;

        public void Add(ModelItem item) => _items.Add(item);

        public IEnumerator<ModelItem> GetEnumerator() => _items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A stored set of items (a clash test side holds one).</summary>
    public class Selection
    {
        private readonly List<ModelItem> _items = new List<ModelItem>();

        internal IReadOnlyList<ModelItem> Items => _items;

        // Only explicit items are kept; the stand-in has no saved searches or selection sets.
        public bool HasSelectionSources => false;

        public void CopyFrom(IEnumerable<ModelItem> items)
        {
            _items.Clear();
            _items.AddRange(items);
        }

        public ModelItemCollection GetSelectedItems(Document document)
        {
            var result = new ModelItemCollection();
            foreach (var item in _items)
            {
                var root = item.AncestorsAndSelf.Last();
                if (document.ModelList.Any(m => m.RootItem == root)) result.Add(item);
            }
            return result;
        }
    }
}
