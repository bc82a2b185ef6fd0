using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace GarreRo
{
    /// <summary>Modal dialogs, owned by the main window, with Activation's card look.</summary>
    public static class Dlg
    {
        public static bool Confirm(string title, string text, UIElement content = null, string okText = "OK", bool danger = false)
        {
            return Ask(title, text, content, okText, danger, null, 540);
        }

        /// <summary>
        /// modeless shows the message without waiting for it: the call returns at once and the
        /// window stays up beside the app until closed. The callers pass it for results and notes
        /// that nothing after them depends on.
        /// </summary>
        public static void Info(string title, string text, UIElement content = null, bool modeless = false)
        {
            Window w = null;
            var ok = U.Btn("OK", () => w.Close(), "PrimaryButton");
            ok.IsDefault = true;
            w = Make(title, text, content, U.Cols(10, new[] { "*", "Auto" }, new Border(), ok), 540);
            if (modeless) w.Show(); else w.ShowDialog();
        }

        /// <summary>Stays open while onOk returns false (onOk shows why in the body); true once it passes.</summary>
        public static bool Form(string title, string hint, UIElement body, string okText, Func<bool> onOk, double width)
        {
            return Ask(title, hint, body, okText, false, onOk, width);
        }

        /// <summary>The text typed, or null when cancelled.</summary>
        public static string Prompt(string title, string text, string initial)
        {
            // Several lines, because a pasted Discord message may put the code on its second line
            // and a one-line box would keep only the first.
            var box = U.Input(initial);
            box.AcceptsReturn = true;
            box.TextWrapping = TextWrapping.Wrap;
            box.Height = 96;
            box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            box.Loaded += delegate { box.Focus(); box.SelectAll(); };
            return Ask(title, text, box, "OK", false, null, 540) ? box.Text : null;
        }

        public static void Result(string title, ApplyResult r)
        {
            string head = r.Failed == 0
                ? "Done: " + r.Applied + " change(s) went through."
                : r.Applied + " change(s) went through and " + r.Failed + " failed.";
            Info(title, head, U.V(8,
                string.IsNullOrEmpty(r.Summary) ? null : U.T(r.Summary, 12.5, Theme.Sub, true),
                r.NeedsReboot ? U.T("Restart Windows to finish.", 12.5, Theme.Caution, true) : null));
        }

        /// <summary>
        /// Runs work on a worker thread behind a modal card that shows what it reports. The work's
        /// result comes back through the task, and so does its exception, for the caller to catch.
        /// </summary>
        public static async Task<T> Progress<T>(string title, Func<Action<string>, T> work)
        {
            var status = U.Sub("Starting…", 12.5);
            var bar = new ProgressBar { IsIndeterminate = true, Height = 4, Foreground = Theme.Accent, Background = Theme.Track, BorderThickness = new Thickness(0) };
            var w = Make(title, null, U.V(12, bar, status), null, 460);
            bool done = false;
            // Esc or Alt+F4 can't close it early: the card goes when the work is over.
            w.Closing += (s, e) => e.Cancel = !done;
            var task = Task.Run(() => work(text => w.Dispatcher.BeginInvoke((Action)(() => status.Text = text))));
            _ = task.ContinueWith(t => w.Dispatcher.BeginInvoke((Action)(() => { done = true; w.Close(); })));
            w.ShowDialog();
            return await task;
        }

        static bool Ask(string title, string text, UIElement content, string okText, bool danger, Func<bool> onOk, double width)
        {
            bool ok = false;
            Window w = null;
            Action accept = () =>
            {
                if (onOk != null && !onOk()) return;
                ok = true;
                w.Close();
            };
            var yes = danger ? U.Danger(okText, accept) : U.Btn(okText, accept, "PrimaryButton");
            yes.IsDefault = true;
            w = Make(title, text, content, U.Cols(10, new[] { "*", "Auto", "Auto" }, new Border(), U.Ghost("Cancel", () => w.Close()), yes), width);
            w.ShowDialog();
            return ok;
        }

        /// <summary>
        /// The borderless card window of Activation.Show. It belongs to the main window once that
        /// is on screen; before then (activation, a crash report at start) it stands alone, centred.
        /// </summary>
        static Window Make(string title, string text, UIElement content, UIElement buttons, double width)
        {
            var w = new Window
            {
                Title = title, Width = width, SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize, FontFamily = Theme.Body, Foreground = Theme.Text, ShowInTaskbar = false
            };
            // WPF makes the first window it sees the MainWindow, which may be this one.
            var app = Application.Current;
            var main = app != null ? app.MainWindow : null;
            if (main != null && main != w && main.IsVisible)
            {
                w.Owner = main;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                w.ShowInTaskbar = true;
            }
            var card = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = new LinearGradientBrush(Theme.C("#FF111216"), Theme.C("#FF0F1013"), 90),
                BorderBrush = Theme.StrokeStrong, BorderThickness = new Thickness(1),
                Padding = new Thickness(28), Margin = new Thickness(24),
                Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 0, Opacity = .6, Color = Colors.Black },
                Child = U.V(14, U.H(title, 20), string.IsNullOrEmpty(text) ? null : U.Sub(text, 13), content, buttons)
            };
            // DragMove throws if the button is already up.
            card.MouseLeftButtonDown += delegate { try { w.DragMove(); } catch { } };
            // KeyDown, not PreviewKeyDown, so Esc in an open dropdown only closes the dropdown.
            w.KeyDown += (s, e) => { if (e.Key == Key.Escape) w.Close(); };
            w.Content = card;
            return w;
        }
    }
}
