using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using FentaRel.UI;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    /// <summary>
    /// The floating clash navigator. It shows the hub's latest review response and sends the
    /// review actions back through the hub queue, echoing the ids, revision and session it last
    /// showed so a click against an outdated display is refused. Closing it ends the review.
    /// </summary>
    internal sealed class ClashReviewWindow : Window
    {
        private readonly TextBlock _clash;
        private readonly TextBlock _view;
        private readonly TextBlock _session;
        private readonly TextBlock _error;
        private JObject _review;
        private bool _closingFromApi;

        public ClashReviewWindow(IntPtr owner)
        {
            Title = "FentaRel — Clash review";
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Background = UiThemeService.Brush("#FFFFFF", "#203345");
            try { new WindowInteropHelper(this).Owner = owner; } catch { }

            var stack = new StackPanel { Margin = new Thickness(14) };
            _clash = AddText(stack, true);
            _view = AddText(stack, false);
            _session = AddText(stack, false);
            _error = AddText(stack, false);
            _error.Foreground = UiThemeService.Brush("#D21E3C", "#FF8A9B");
            stack.Children.Add(Row(("Floor", "clash/review/show-floor"), ("Close-up", "clash/review/show-closeup"),
                ("◀ Clash", "clash/review/previous-clash"), ("Clash ▶", "clash/review/next-clash")));
            stack.Children.Add(Row(("Preview", "clash/review/preview"), ("◀ Solution", "clash/review/previous-solution"),
                ("Solution ▶", "clash/review/next-solution"), ("Accept", "clash/review/accept")));
            Content = stack;
            Closing += OnClosing;
        }

        /// <summary>
        /// Shows a review response: the clash, its view, the ghost-preview session and any error.
        /// </summary>
        public void Present(JObject response)
        {
            if (response == null) return;
            _review = response["review"] as JObject;
            if (_review == null)
            {
                _clash.Text = "This review has ended.";
                _view.Text = _session.Text = "";
                _error.Text = (string)response["error"] ?? "";
                return;
            }
            _clash.Text = $"{(int?)_review["clashIndex"] + 1} of {(int?)_review["clashCount"]}: {(string)_review["clashLabel"]}";
            _view.Text = ((string)_review["viewLabel"] ?? "") +
                (string.IsNullOrEmpty((string)_review["viewWarning"]) ? "" : "\n" + (string)_review["viewWarning"]);
            var session = _review["session"] as JObject;
            _session.Text = session == null ? "No ghost preview."
                : (string)session["label"] + "\n" + (string)session["description"];
            _error.Text = (string)response["error"] ?? (string)_review["error"] ?? "";
        }

        public void ShowAndFocus()
        {
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Closes the window for the hub, which has already ended the review.
        /// </summary>
        public void CloseFromApi()
        {
            _closingFromApi = true;
            Close();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // A user close ends the review in the hub too.
            if (!_closingFromApi && _review != null)
                Send("clash/review/close");
        }

        private void Send(string action)
        {
            var payload = new JObject
            {
                ["reviewId"] = _review?["reviewId"]?.DeepClone(),
                ["reportId"] = _review?["reportId"]?.DeepClone(),
                ["revision"] = _review?["revision"]?.DeepClone(),
                ["clashId"] = _review?["clashId"]?.DeepClone(),
                ["sessionId"] = (_review?["session"] as JObject)?["sessionId"]?.DeepClone()
            };
            FentaRelPane.Instance.EnqueueRequest(Guid.NewGuid().ToString("N"), action, payload,
                (reply, error) =>
                {
                    if (_closingFromApi || !IsLoaded) return;
                    if (reply != null) Present(reply);
                    else if (error != null) _error.Text = error;
                });
        }

        private Grid Row(params (string Label, string Action)[] buttons)
        {
            var row = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            for (int i = 0; i < buttons.Length; i++)
            {
                row.ColumnDefinitions.Add(new ColumnDefinition());
                string action = buttons[i].Action;
                var button = new Button { Content = buttons[i].Label, Margin = new Thickness(2), Padding = new Thickness(6, 3, 6, 3) };
                button.Click += (_, __) => Send(action);
                Grid.SetColumn(button, i);
                row.Children.Add(button);
            }
            return row;
        }

        private static TextBlock AddText(Panel parent, bool bold)
        {
            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = UiThemeService.Brush("#203345", "#FFFFFF")
            };
            parent.Children.Add(text);
            return text;
        }
    }
}
