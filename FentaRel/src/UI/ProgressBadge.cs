using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FentaRel.UI
{
    /// <summary>
    /// A small topmost badge beside the cursor that shows the running HUD action, its progress
    /// and its result. Tick (called about 50 times a second) moves it with the cursor and hides
    /// it while another application is in the foreground; messages fade out after a few seconds.
    /// </summary>
    internal sealed class ProgressBadge : Window
    {
        private static readonly TimeSpan MessageLifetime = TimeSpan.FromSeconds(4);
        private readonly TextBlock _text;
        private readonly ProgressBar _bar;
        private bool _active;
        private DateTime _hideAtUtc = DateTime.MaxValue;

        public ProgressBadge()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            IsHitTestVisible = false;
            Background = UiThemeService.Brush("#FFFFFF", "#203345");

            _text = new TextBlock { MaxWidth = 320, TextWrapping = TextWrapping.Wrap, Foreground = UiThemeService.Brush("#203345", "#FFFFFF") };
            _bar = new ProgressBar { Height = 4, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
            var stack = new StackPanel { Margin = new Thickness(8, 5, 8, 5) };
            stack.Children.Add(_text);
            stack.Children.Add(_bar);
            Content = new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = UiThemeService.Brush("#9FB4C7", "#628199"),
                Child = stack
            };
        }

        public void BeginWorking(string label)
        {
            _bar.IsIndeterminate = true;
            _bar.Visibility = Visibility.Visible;
            Present(label + "…", DateTime.MaxValue);
        }

        public void SetProgress(int percent, string phase)
        {
            _bar.IsIndeterminate = false;
            _bar.Value = Math.Max(0, Math.Min(100, percent));
            _bar.Visibility = Visibility.Visible;
            Present(string.IsNullOrEmpty(phase) ? percent + "%" : phase, DateTime.MaxValue);
        }

        public void Complete(int count, string message)
        {
            _bar.Visibility = Visibility.Collapsed;
            Present(string.IsNullOrEmpty(message) ? "Done (" + count + ")" : message, DateTime.UtcNow + MessageLifetime);
        }

        public void ShowMessage(string message)
        {
            _bar.Visibility = Visibility.Collapsed;
            Present(message ?? "", DateTime.UtcNow + MessageLifetime);
        }

        public new void Hide()
        {
            _active = false;
            _hideAtUtc = DateTime.MaxValue;
            base.Hide();
        }

        /// <summary>
        /// Follows the cursor while active and Revit is in the foreground.
        /// </summary>
        public void Tick(bool foreground)
        {
            if (!_active) return;
            if (DateTime.UtcNow >= _hideAtUtc) { Hide(); return; }
            if (!foreground)
            {
                if (IsVisible) base.Hide();
                return;
            }
            var cursor = System.Windows.Forms.Cursor.Position;
            double scale = 1.0;
            var source = PresentationSource.FromVisual(this);
            if (source?.CompositionTarget != null) scale = source.CompositionTarget.TransformToDevice.M11;
            Left = cursor.X / scale + 18;
            Top = cursor.Y / scale + 18;
            if (!IsVisible) Show();
        }

        private void Present(string text, DateTime hideAtUtc)
        {
            _text.Text = text;
            _hideAtUtc = hideAtUtc;
            _active = true;
        }
    }
}
