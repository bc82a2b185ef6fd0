using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace GarreRo
{
    /// <summary>
    /// Decides whether the in-game stats overlay is shown, and fills it.
    /// Every number comes from the live monitor snapshot and the frame
    /// monitor — the overlay just puts them where you can see them while
    /// you're playing.
    /// </summary>
    public static class Overlay
    {
        /// <summary>Everything the overlay can show, in display order.</summary>
        public static readonly KeyValuePair<string, string>[] Items = new[]
        {
            new KeyValuePair<string, string>("fps", "FPS"),
            new KeyValuePair<string, string>("low", "1% low"),
            new KeyValuePair<string, string>("cpu", "CPU usage"),
            new KeyValuePair<string, string>("gpu", "GPU usage"),
            new KeyValuePair<string, string>("temp", "Temperatures"),
            new KeyValuePair<string, string>("ram", "RAM"),
            new KeyValuePair<string, string>("vram", "VRAM"),
            new KeyValuePair<string, string>("ping", "Ping"),
            new KeyValuePair<string, string>("clock", "Clock"),
        };

        private static OverlayWindow win;
        private static bool compact;

        // frozen so they can be shared by every update without re-making them
        private static readonly Brush LabelBrush = Frozen(Color.FromRgb(0xFF, 0x5A, 0x4A));
        private static readonly Brush ValueBrush = Frozen(Color.FromRgb(0xF4, 0xF6, 0xFA));
        private static readonly Brush DimBrush = Frozen(Color.FromRgb(0xA8, 0xB0, 0xBC));

        public static bool Showing { get { return win != null; } }

        private static bool Has(string item)
        {
            return Core.Settings.OverlayItems != null && Core.Settings.OverlayItems.Contains(item);
        }

        public static void Update()
        {
            var s = Core.Settings;
            // the stats only make sense in game — so hide the window when
            // there's no game, and with the snap sitting open too
            bool want = s.OverlayEnabled && !Core.SnapMode
                && (!s.OverlayOnlyInGame
                    || (Core.Watcher != null && Core.Watcher.ActiveGame != null)
                    || Recorder.Recording);
            // Each call is idempotent: a window is only created when none exists and only closed
            // when one does, so repeated calls never stack windows.
            if (want && win == null) { win = new OverlayWindow(); win.Show(); }
            else if (!want && win != null) { win.Close(); win = null; }

            Activity.Update();
        }

        public static void Toggle()
        {
            // The setting is saved before the window updates, so the new state survives a restart
            // even if Update throws.
            Core.Settings.OverlayEnabled = !Core.Settings.OverlayEnabled;
            Core.SaveSettings();
            Update();
            Core.RaiseChanged();
        }

        /// <summary>
        /// The game's FPS, straight from the frame monitor — matched to the
        /// running game, or the first presenting process when there's no
        /// match.
        /// </summary>
        public static ProcFps GameFps()
        {
            int pid = Core.Watcher != null ? Core.Watcher.GamePid : 0;
            // A pid of 0 means no known game, so the lookup is skipped and the first presenting
            // process stands in.
            var fps = pid != 0 ? FrameMonitor.Get(pid) : null;
            if (fps != null) return fps;
            return FrameMonitor.Presenting(false).FirstOrDefault();
        }

        private static Brush Frozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        private static TextBlock Val(string text, Brush color)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = color,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
            };
        }

        private static UIElement Row(string label, params UIElement[] values)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = compact ? new Thickness(0, 0, 14, 0) : new Thickness(0, 1, 0, 1),
            };
            row.Children.Add(new TextBlock
            {
                Text = label,
                // the label column is what keeps a run of bare numbers
                // readable — compact drops it to save the width
                Width = compact ? double.NaN : 44,
                Margin = new Thickness(0, 0, compact ? 6 : 0, 0),
                Foreground = LabelBrush,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12.5,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
            });
            foreach (var v in values)
            {
                // A spacer goes between values only; the label is child 0, so the first value
                // follows it directly.
                if (row.Children.Count > 1)
                    row.Children.Add(new TextBlock { Text = "  ", FontSize = 14 });
                row.Children.Add(v);
            }
            return row;
        }

        // hot numbers get hotter coloured
        private static Brush Heat(double v, double warn, double hot)
        {
            // Thresholds are inclusive: with warn 85 and hot 95, a CPU of 95 is red and 85 is
            // amber.
            if (v >= hot) return new SolidColorBrush(Color.FromRgb(0xFF, 0x4D, 0x4D));
            if (v >= warn) return new SolidColorBrush(Color.FromRgb(0xFF, 0xB0, 0x40));
            return ValueBrush;
        }

        /// <summary>
        /// Builds the rows from a snapshot — or from plausible made-up
        /// numbers when sample is true, for the Settings preview.
        /// </summary>
        public static void Fill(StackPanel rows, bool sample)
        {
            // The whole panel is rebuilt on every tick, so rows holds nothing between calls but
            // what this call adds.
            rows.Children.Clear();
            // compact is one run of label + value pairs in a single row;
            // every other look keeps the stacked card
            compact = OverlayWindow.Look == "compact";
            rows.Orientation = compact ? Orientation.Horizontal : Orientation.Vertical;

            // With sample set the snapshot stays null; every value below then takes its sample
            // branch instead.
            var snap = sample ? null : (Core.Mon != null ? Core.Mon.Last : null);
            var frames = sample
                ? new ProcFps { Fps = 143.8, Low1 = 118.2 }
                : GameFps();

            if (Recorder.Recording && !sample)
                rows.Children.Add(Row("REC",
                    Val("● " + Recorder.RecordingTime, new SolidColorBrush(Color.FromRgb(0xFF, 0x3B, 0x3B)))));

            if (Has("fps") || Has("low"))
            {
                var vals = new List<UIElement>();
                if (Has("fps")) vals.Add(Val(frames != null && frames.Fps > 0
                    ? Math.Round(frames.Fps).ToString() : "—", ValueBrush));
                if (Has("low")) vals.Add(Val(frames != null && frames.Low1 > 0
                    ? "1% " + Math.Round(frames.Low1) : "1% —", DimBrush));
                rows.Children.Add(Row("FPS", vals.ToArray()));
            }

            // -1 marks a missing reading; usage tests >= 0 so a true 0% still shows, while
            // temperatures test > 0 so a 0 reading is hidden.
            double cpu = sample ? 23 : (snap != null) ? snap.Cpu : -1;
            double cpuT = sample ? 61 : (snap != null) ? snap.CpuTemp : -1;
            double gpu = sample ? 87 : (snap != null) ? snap.Gpu : -1;
            double gpuT = sample ? 68 : (snap != null) ? snap.GpuTemp : -1;

            // A temperature alone can still make the CPU row, but only when a reading exists.
            if (Has("cpu") || (Has("temp") && cpuT > 0))
            {
                var vals = new List<UIElement>();
                if (Has("cpu")) vals.Add(Val(cpu >= 0 ? Math.Round(cpu) + "%" : "—", Heat(cpu, 85, 95)));
                if (Has("temp") && cpuT > 0) vals.Add(Val(Math.Round(cpuT) + "°C", Heat(cpuT, 80, 90)));
                rows.Children.Add(Row("CPU", vals.ToArray()));
            }
            if (Has("gpu") || (Has("temp") && gpuT > 0))
            {
                var vals = new List<UIElement>();
                // GPU usage is never heat-coloured; only its temperature is.
                if (Has("gpu")) vals.Add(Val(gpu >= 0 ? Math.Round(gpu) + "%" : "—", ValueBrush));
                if (Has("temp") && gpuT > 0) vals.Add(Val(Math.Round(gpuT) + "°C", Heat(gpuT, 78, 85)));
                rows.Children.Add(Row("GPU", vals.ToArray()));
            }

            // memory as a fraction of capacity
            if (Has("ram"))
            {
                double used = sample ? 9.8 : (snap != null) ? snap.RamUsed : -1;
                double total = sample ? 16 : (snap != null) ? snap.RamTotal : -1;
                // RAM is in gigabytes: 9.8 of 16 gives "9.8/16G" and 61%, below amber at 85.
                rows.Children.Add(Row("RAM", Val(used >= 0 ? used.ToString("0.0") + "/" + Math.Round(total) + "G" : "—",
                    Heat(total > 0 ? used / total * 100 : 0, 85, 93))));
            }
            if (Has("vram"))
            {
                double used = sample ? 3174.4 : (snap != null) ? snap.VramUsed : -1;
                double total = sample ? 4096 : (snap != null) ? snap.VramTotal : -1;
                // VRAM arrives in megabytes: 3174.4 of 4096 gives "3.1/4G" and about 77.5%, under
                // the 88 warning.
                rows.Children.Add(Row("VRAM", Val(used >= 0 && total > 0
                    ? (used / 1024).ToString("0.0") + "/" + Math.Round(total / 1024) + "G" : "—",
                    Heat(total > 0 ? used / total * 100 : 0, 88, 95))));
            }
            if (Has("ping"))
            {
                double ping = sample ? 32 : (snap != null) ? snap.Ping : -1;
                // Ping uses wider bands, amber from 80 ms and red from 150 ms.
                rows.Children.Add(Row("PING", Val(ping >= 0 ? Math.Round(ping) + " ms" : "—",
                    Heat(ping, 80, 150))));
            }
            if (Has("clock"))
                rows.Children.Add(Row("TIME", Val(DateTime.Now.ToString("HH:mm"), DimBrush)));
        }
    }
}
