using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace GarreRo
{
    /// <summary>
    /// The in-game stats overlay. A topmost, transparent, click-through
    /// window that sits in a corner — FPS, 1% low, CPU, GPU, RAM and
    /// friends.
    /// </summary>
    public class OverlayWindow : Window
    {
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr h, int i);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr h, int i, int v);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr h, IntPtr after,
            int x, int y, int cx, int cy, uint flags);

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x20;    // click-through
        private const int WS_EX_LAYERED = 0x80000;
        private const int WS_EX_TOOLWINDOW = 0x80;     // no taskbar entry
        private const int WS_EX_NOACTIVATE = 0x8000000; // never steals focus

        /// <summary>Visual presets for the overlay — what it looks like.</summary>
        public static readonly KeyValuePair<string, string>[] Styles = new[]
        {
            new KeyValuePair<string, string>("clean", "Clean · text with a shadow"),
            new KeyValuePair<string, string>("glow", "Glow · crimson neon"),
            new KeyValuePair<string, string>("box", "Box · see-through card"),
            new KeyValuePair<string, string>("compact", "Compact · one line"),
        };

        /// <summary>
        /// The look the overlay is wearing right now; an unknown setting
        /// falls back to the clean look.
        /// </summary>
        public static string Look
        {
            get
            {
                var look = Core.Settings.OverlayStyle;
                // Only keys in Styles are accepted, so a null or stale setting always gives
                // "clean".
                if (!Styles.Any(s => s.Key == look)) return "clean";
                return look;
            }
        }

        public static Border Panel(UIElement content)
        {
            string look = Look;
            var border = new Border
            {
                Child = content,
                Padding = new Thickness(8, 6, 8, 6),
            };

            // "clean" and "compact" both land in default; compact differs only in layout, which
            // Fill decides.
            switch (look)
            {
                case "glow":
                    border.Effect = new DropShadowEffect
                    {
                        Color = Color.FromRgb(0xFF, 0x3D, 0x2E), BlurRadius = 9,
                        ShadowDepth = 0, Opacity = 0.95,
                    };
                    break;
                case "box":
                    border.Background = new SolidColorBrush(Color.FromArgb(110, 8, 8, 10));
                    border.CornerRadius = new CornerRadius(7);
                    border.Padding = new Thickness(11, 6, 12, 7);
                    border.Effect = new DropShadowEffect
                    {
                        Color = Colors.Black, BlurRadius = 3, ShadowDepth = 1, Opacity = 0.8,
                    };
                    break;
                default:
                    border.Effect = new DropShadowEffect
                    {
                        Color = Colors.Black, BlurRadius = 3, ShadowDepth = 1,
                        Direction = 315, Opacity = 0.95,
                    };
                    break;
            }
            return border;
        }

        public OverlayWindow()
        {
            WindowStyle = WindowStyle.None;
            // transparent window background is what makes the gap between
            // stats fully click-through — without it clicks die on the
            // backdrop instead of passing to the game
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            Focusable = false;
            IsHitTestVisible = false;
            // The panel is built once around rows; a change of look only takes effect when the
            // window is made again.
            Content = Panel(rows);

            SourceInitialized += (s, e) =>
            {
                hwnd = new WindowInteropHelper(this).Handle;
                // The extended style is set once the handle exists and before the window is first
                // drawn; WS_EX_TRANSPARENT with WS_EX_LAYERED is what passes clicks through to the
                // game, and the existing bits are OR-ed in so WPF's own style stays intact.
                SetWindowLong(hwnd, GWL_EXSTYLE,
                    GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_LAYERED
                    | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
            };
            // Placement depends on the measured size, so it reruns whenever SizeToContent grows or
            // shrinks the window, e.g. when an item is switched on.
            SizeChanged += (s, e) => Place();

            timer.Tick += (s, e) => Tick();
            // The first fill runs at Loaded so the panel is not blank for the first half second.
            Loaded += (s, e) => { Tick(); timer.Start(); };
            // Without this stop the timer would keep calling Tick on a closed window.
            Closed += (s, e) => timer.Stop();
        }

        private readonly StackPanel rows = new StackPanel();
        private readonly DispatcherTimer timer = new DispatcherTimer
            { Interval = TimeSpan.FromMilliseconds(500) };
        private IntPtr hwnd;
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        private void Place()
        {
            const double margin = 14;
            double w = ActualWidth, h = ActualHeight;
            // These are device-independent units of the primary screen only, matching Left and
            // Top, so the panel always lands on the primary display.
            double sw = SystemParameters.PrimaryScreenWidth;
            double sh = SystemParameters.PrimaryScreenHeight;
            string corner = Core.Settings.OverlayCorner ?? "tr";
            // Corner codes read as vertical then horizontal letter, so "tr" is top right; any
            // ending other than "l" goes right. With a 1920-wide screen and a 180-wide panel,
            // right gives Left = 1920 - 180 - 14 = 1726.
            Left = corner.EndsWith("l") ? margin : sw - w - margin;
            Top = corner.StartsWith("t") ? margin : sh - h - margin;
        }

        private void Tick()
        {
            Overlay.Fill(rows, false);
            // re-assert topmost every half second: when the game takes the
            // display over exclusively, plain "Topmost" windows stop being
            // visible to DWM. Re-asserting keeps us above it.
            if (hwnd != IntPtr.Zero)
                SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
                // SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE
        }
    }
}
