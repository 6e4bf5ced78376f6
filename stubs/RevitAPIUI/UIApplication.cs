// Stand-in for Revit's RevitAPIUI (Autodesk.Revit.UI): the running session; holds the ribbon, panes and UI events the host raises.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.UI
{
    public class UIApplication
    {
        private readonly List<string> _tabs = new List<string>();
        private readonly List<RibbonPanel> _panels = new List<RibbonPanel>();
        private readonly Dictionary<DockablePaneId, DockablePane> _panes = new Dictionary<DockablePaneId, DockablePane>();

        public UIApplication(Application application)
        {
            Application = application;
            Current = this;
        }

        /// <summary>The session's UIApplication (the stand-in host runs one).</summary>
        internal static UIApplication Current { get; private set; }

        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }
        // Revit's main window, owned by the thread that runs the API (Revit has one; WinForms wants an owner on the
        // same thread): a hidden top-level window made when first asked for; zero where no display can hold one.
        [ThreadStatic] private static IntPtr _mainWindow;
        public IntPtr MainWindowHandle
        {
            get
            {
                if (_mainWindow == IntPtr.Zero)
                    try { _mainWindow = new System.Windows.Forms.Form { Text = "Revit", ShowInTaskbar = false }.Handle; } catch { }
                return _mainWindow;
            }
        }

        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
        public event EventHandler<ApplicationClosingEventArgs> ApplicationClosing;
        public event EventHandler<DockableFrameVisibilityChangedEventArgs> DockableFrameVisibilityChanged;
        // The stand-in's theme never changes, so ThemeChanged is never raised.
        public event EventHandler<ThemeChangedEventArgs> ThemeChanged;

        public DockablePane GetDockablePane(DockablePaneId id)
        {
            if (id != null && _panes.TryGetValue(id, out var pane)) return pane;
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("No dockable pane is registered with that id.");
        }

        // The stand-in runs none of Revit's own commands.
        public bool CanPostCommand(RevitCommandId commandId) => false;

        /// <summary>
        /// This stub always throws, unlike Revit, which accepts a postable command and runs it once
        /// control returns from the API call.
        /// </summary>
        public void PostCommand(RevitCommandId commandId)
        {
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The stand-in host cannot post Revit command " + commandId?.Name + ".");
        }

        /// <summary>
        /// Internal in this stub, so add-ins reach it only through UIControlledApplication, unlike
        /// Revit, whose UIApplication offers CreateRibbonTab and CreateRibbonPanel publicly.
        /// </summary>
        internal void CreateRibbonTab(string tabName)
        {
            if (_tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("Tab '" + tabName + "' already exists.");
            _tabs.Add(tabName);
        }

        internal RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("No tab named '" + tabName + "'.");
            if (_panels.Exists(p => p.Tab == tabName && p.Name == panelName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Panel '" + panelName + "' already exists in tab '" + tabName + "'.");
            var panel = new RibbonPanel(tabName, panelName);
            _panels.Add(panel);
            return panel;
        }

        internal void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (_panes.ContainsKey(id)) throw new Autodesk.Revit.Exceptions.ArgumentException("A dockable pane with that id is already registered.");
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            _panes.Add(id, new DockablePane(this, id, title, data.VisibleByDefault));
        }

        internal bool HasDockablePane(DockablePaneId id) => id != null && _panes.ContainsKey(id);

        // ---- host side (the stand-in host plays Revit through these) ----

        internal IList<string> Tabs => _tabs;
        internal IList<RibbonPanel> Panels => _panels;
        internal ICollection<DockablePane> Panes => _panes.Values;

        internal UIDocument Activate(Document document)
        {
            ActiveUIDocument = document == null ? null : new UIDocument(document);
            return ActiveUIDocument;
        }

        /// <summary>One idle turn: raises Idling, then runs the external events raised so far. Returns how many ran.</summary>
        internal int Idle()
        {
            Idling?.Invoke(this, new IdlingEventArgs());
            return ExternalEvent.RunPending(this);
        }

        internal void RaiseViewActivated(Document document, View previous, View current)
            => ViewActivated?.Invoke(this, new ViewActivatedEventArgs(document, previous, current));

        internal void RaiseSelectionChanged(Document document, ICollection<ElementId> selected)
            => SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(document, selected));

        internal void RaiseDockableFrameVisibilityChanged(DockablePaneId id, bool shown)
            => DockableFrameVisibilityChanged?.Invoke(this, new DockableFrameVisibilityChangedEventArgs(id, shown));

        internal void RaiseApplicationClosing()
            => ApplicationClosing?.Invoke(this, new ApplicationClosingEventArgs());
    }

    public class UIControlledApplication
    {
        private readonly UIApplication _uiApplication;

        /// <summary>Host side: the add-in's view of the session while it starts and shuts down.</summary>
        internal UIControlledApplication(UIApplication uiApplication)
        {
            ControlledApplication = new ControlledApplication(uiApplication.Application);
            _uiApplication = uiApplication;
        }

        public ControlledApplication ControlledApplication { get; }
        public IntPtr MainWindowHandle => _uiApplication.MainWindowHandle;

        public event EventHandler<IdlingEventArgs> Idling
        {
            add { _uiApplication.Idling += value; }
            remove { _uiApplication.Idling -= value; }
        }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        {
            add { _uiApplication.ViewActivated += value; }
            remove { _uiApplication.ViewActivated -= value; }
        }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged
        {
            add { _uiApplication.SelectionChanged += value; }
            remove { _uiApplication.SelectionChanged -= value; }
        }

        public event EventHandler<ApplicationClosingEventArgs> ApplicationClosing
        {
            add { _uiApplication.ApplicationClosing += value; }
            remove { _uiApplication.ApplicationClosing -= value; }
        }

        public event EventHandler<DockableFrameVisibilityChangedEventArgs> DockableFrameVisibilityChanged
        {
            add { _uiApplication.DockableFrameVisibilityChanged += value; }
            remove { _uiApplication.DockableFrameVisibilityChanged -= value; }
        }

        public event EventHandler<ThemeChangedEventArgs> ThemeChanged
        {
            add { _uiApplication.ThemeChanged += value; }
            remove { _uiApplication.ThemeChanged -= value; }
        }

        public void CreateRibbonTab(string tabName) => _uiApplication.CreateRibbonTab(tabName);

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) => _uiApplication.CreateRibbonPanel(tabName, panelName);

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
            => _uiApplication.RegisterDockablePane(id, title, provider);
    }
}
