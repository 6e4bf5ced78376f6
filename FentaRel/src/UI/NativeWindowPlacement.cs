using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using Newtonsoft.Json.Linq;

namespace FentaRel.UI
{
    /// <summary>
    /// Sizes and places a WPF window inside the work area of the monitor its owner is on, and
    /// remembers the user's size per placement key in %AppData%\FentaRel\window-placement.json.
    /// Offsets are in DIPs from the work area's top-left; without one the window is centred.
    /// </summary>
    internal sealed class NativeWindowPlacement : IDisposable
    {
        private const string FileName = "window-placement.json";
        private static readonly object FileLock = new object();

        private readonly Window _window;
        private readonly string _key;
        private readonly IntPtr _owner;
        private readonly double _minWidth, _minHeight;
        private readonly double? _offsetX, _offsetY;
        private readonly Func<double, Size> _measure;
        private double _width, _height;
        private bool _disposed;

        public NativeWindowPlacement(Window window, string key, IntPtr owner,
            double width, double height, double minWidth, double minHeight,
            double? offsetXDip = null, double? offsetYDip = null, Func<double, Size> measure = null)
        {
            _window = window ?? throw new ArgumentNullException(nameof(window));
            _key = key ?? "";
            _owner = owner;
            _minWidth = minWidth;
            _minHeight = minHeight;
            _offsetX = offsetXDip;
            _offsetY = offsetYDip;
            _measure = measure;
            _width = width;
            _height = height;
            // A saved size replaces the default; content-measured windows keep their measure.
            if (_measure == null && TryReadSaved(_key, out var savedW, out var savedH))
            {
                _width = savedW;
                _height = savedH;
            }
            _window.SourceInitialized += OnSourceInitialized;
            _window.Closed += OnClosed;
            if (new WindowInteropHelper(_window).Handle != IntPtr.Zero) Apply();
        }

        /// <summary>
        /// Applies a new size (in DIPs), kept inside the work area, and remembers it.
        /// </summary>
        public void Resize(int width, int height)
        {
            if (width <= 0 || height <= 0) return;
            _width = width;
            _height = height;
            Apply();
            Save();
        }

        /// <summary>
        /// Takes a size the page saved in CSS pixels, when no native size is stored yet. False
        /// when the size is rejected or a native size already exists.
        /// </summary>
        public bool ImportLegacySize(double widthCss, double heightCss, double zoom, double chromeWidthDip, double chromeHeightDip)
        {
            if (TryReadSaved(_key, out _, out _)) return false;
            if (!WindowPlacementPolicy.TryLegacyOuterSize(widthCss, heightCss, zoom, chromeWidthDip, chromeHeightDip,
                    out var widthDip, out var heightDip)) return false;
            _width = widthDip;
            _height = heightDip;
            Apply();
            Save();
            return true;
        }

        /// <summary>
        /// Measures the content again for the available width and fits the window to it.
        /// </summary>
        public void RefitContent()
        {
            Apply();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _window.SourceInitialized -= OnSourceInitialized;
            _window.Closed -= OnClosed;
        }

        private void OnSourceInitialized(object sender, EventArgs e) => Apply();

        private void OnClosed(object sender, EventArgs e)
        {
            // Content-measured windows size themselves, so only user-sized windows are saved.
            if (_measure == null && _window.ActualWidth > 0 && _window.ActualHeight > 0)
            {
                _width = _window.ActualWidth;
                _height = _window.ActualHeight;
                Save();
            }
            Dispose();
        }

        private void Apply()
        {
            if (_disposed) return;
            try
            {
                var handle = _owner != IntPtr.Zero ? _owner : new WindowInteropHelper(_window).Handle;
                var area = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
                double scale = 1.0;
                var source = PresentationSource.FromVisual(_window);
                if (source?.CompositionTarget != null) scale = source.CompositionTarget.TransformToDevice.M11;
                double width = _width, height = _height;
                if (_measure != null)
                {
                    var measured = _measure(area.Width / scale);
                    width = measured.Width;
                    height = measured.Height;
                }
                var bounds = WindowPlacementPolicy.Fit(area.Left, area.Top, area.Width, area.Height, scale,
                    width, height, _minWidth, _minHeight, _offsetX, _offsetY);
                _window.Left = bounds.Left / scale;
                _window.Top = bounds.Top / scale;
                _window.Width = bounds.Width / scale;
                _window.Height = bounds.Height / scale;
            }
            catch { /* placement is cosmetic; the window keeps its own size */ }
        }

        private void Save()
        {
            if (string.IsNullOrEmpty(_key)) return;
            try
            {
                lock (FileLock)
                {
                    var path = App.UserConfigPath(FileName);
                    var all = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
                    all[_key] = new JObject { ["width"] = Math.Round(_width, 1), ["height"] = Math.Round(_height, 1) };
                    File.WriteAllText(path, all.ToString());
                }
            }
            catch { /* an unwritable settings folder only loses the remembered size */ }
        }

        private static bool TryReadSaved(string key, out double width, out double height)
        {
            width = height = 0;
            if (string.IsNullOrEmpty(key)) return false;
            try
            {
                lock (FileLock)
                {
                    var path = App.UserConfigPath(FileName);
                    if (!File.Exists(path)) return false;
                    var entry = JObject.Parse(File.ReadAllText(path))[key] as JObject;
                    width = (double?)entry?["width"] ?? 0;
                    height = (double?)entry?["height"] ?? 0;
                }
            }
            catch { return false; }
            return WindowPlacementPolicy.Finite(width) && WindowPlacementPolicy.Finite(height) && width >= 1 && height >= 1;
        }
    }
}
