// Stand-in for Navisworks' Autodesk.Navisworks.Api saved items: named items and the groups that hold them.
using System.Collections.Generic;

namespace Autodesk.Navisworks.Api
{
    public abstract class SavedItem
    {
        public string DisplayName { get; set; }
    }

    public abstract class GroupItem : SavedItem
    {
        public SavedItemCollection Children { get; } = new SavedItemCollection();
    }

    public class SavedItemCollection : IEnumerable<SavedItem>
    {
        internal readonly List<SavedItem> Items = new List<SavedItem>();

        public int Count => Items.Count;

        public SavedItem this[int index] => Items[index];

        /// <summary>The first item with this display name, or -1.</summary>
        public int IndexOfDisplayName(string displayName) => Items.FindIndex(i => i.DisplayName == displayName);

        public IEnumerator<SavedItem> GetEnumerator() => Items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
