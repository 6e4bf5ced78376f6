// Stand-in for Revit's RevitAPIUI (Autodesk.Revit.UI): ribbon panels and push buttons, kept as plain lists.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public enum ContextualHelpType
    {
        Url,
        ContextId
    }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath)
        {
            HelpType = helpType;
            HelpPath = helpPath;
        }

        internal ContextualHelpType HelpType { get; }
        internal string HelpPath { get; }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }

        public string Name { get; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        internal ContextualHelp ContextualHelp { get; private set; }

        /// <summary>
        /// The help is only stored and nothing here ever opens it, unlike Revit, which opens it
        /// when the user presses F1 over the button.
        /// </summary>
        public void SetContextualHelp(ContextualHelp help) { ContextualHelp = help; }
    }

    public class PushButtonData : RibbonItemData
    {
        // Images are held as object: a WPF type in a field keeps Mono from loading the class.
        internal object _largeImage;
        internal object _image;

        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        internal string Text { get; }
        internal string AssemblyName { get; }
        internal string ClassName { get; }
        public string AvailabilityClassName { get; set; }

        public System.Windows.Media.ImageSource LargeImage
        {
            get { return (System.Windows.Media.ImageSource)_largeImage; }
            set { _largeImage = value; }
        }

        public System.Windows.Media.ImageSource Image
        {
            get { return (System.Windows.Media.ImageSource)_image; }
            set { _image = value; }
        }
    }

    public abstract class RibbonItem
    {
        protected RibbonItem(string name) { Name = name; }

        public string Name { get; }
    }

    public class PushButton : RibbonItem
    {
        private object _largeImage;
        private object _image;

        internal PushButton(PushButtonData data) : base(data.Name)
        {
            Data = data;
            _largeImage = data._largeImage;
            _image = data._image;
        }

        internal PushButtonData Data { get; }


        public System.Windows.Media.ImageSource LargeImage
        {
            get { return (System.Windows.Media.ImageSource)_largeImage; }
            set { _largeImage = value; }
        }

        public System.Windows.Media.ImageSource Image
        {
            get { return (System.Windows.Media.ImageSource)_image; }
            set { _image = value; }
        }

        public void SetContextualHelp(ContextualHelp help) { Data.SetContextualHelp(help); }
    }

    internal class RibbonSeparator : RibbonItem
    {
        internal RibbonSeparator() : base("") { }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal RibbonPanel(string tab, string name)
        {
            Tab = tab;
            Name = name;
        }

        internal string Tab { get; }
        public string Name { get; }

        /// <summary>Every item in order, separators included (host side: for printing the ribbon).</summary>
        internal IList<RibbonItem> AllItems => _items;

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            var item = Create(itemData);
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2)
            => AddStacked(item1, item2);

        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3)
            => AddStacked(item1, item2, item3);

        public void AddSeparator() { _items.Add(new RibbonSeparator()); }

        public IList<RibbonItem> GetItems() => _items.FindAll(i => !(i is RibbonSeparator));

        private IList<RibbonItem> AddStacked(params RibbonItemData[] data)
        {
            var added = new List<RibbonItem>();
            foreach (var d in data) added.Add(Create(d));
            _items.AddRange(added);
            return added;
        }

        private RibbonItem Create(RibbonItemData itemData)
        {
            if (itemData == null) throw new ArgumentNullException(nameof(itemData));
            if (_items.Exists(i => i.Name == itemData.Name))
                throw new ArgumentException("An item named '" + itemData.Name + "' is already in panel '" + Name + "'.");
            if (itemData is PushButtonData push) return new PushButton(push);
            // Only push buttons are built here: any other item data throws NotSupportedException,
            // unlike Revit, whose AddItem also builds other kinds of item such as pulldown and
            // split buttons.
            throw new NotSupportedException("The stand-in ribbon holds push buttons only.");
        }
    }
}
