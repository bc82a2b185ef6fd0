using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Media;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace GarreRo {
    public class AutoGrid : Panel {
        public double MinItemWidth = 220, Gap = 14;
        public int MaxColumns = 6;
        private double[] rowHeights = new double[0];
        private int Columns(double width) {
            // Counting at least one child keeps the column count at 1 or more when the panel is
            // empty. A count of 0 would divide by zero in the layout passes.
            int n = Math.Max(1, InternalChildren.Count);
            // If the width is unbounded or not positive, the panel uses as many columns as there
            // are children, up to MaxColumns, since no width limits it.
            if (double.IsInfinity(width) || width <= 0) return Math.Min(MaxColumns, n);
            // Each column needs MinItemWidth plus one Gap, except the last, so the Gap is added
            // back to the width first. With width 700, Gap 14 and MinItemWidth 220: (700+14)/(234)
            // = 3.05, which gives 3 columns.
            int cols = (int)Math.Floor((width + Gap) / (MinItemWidth + Gap));
            return Math.Max(1, Math.Min(Math.Min(MaxColumns, n), cols));
        }
        protected override Size MeasureOverride(Size available) {
            int cols = Columns(available.Width);
            // Without a width limit, each child gets MinItemWidth, and the reported width is built
            // from that column count.
            double w = double.IsInfinity(available.Width) ? MinItemWidth : (available.Width - Gap * (cols - 1)) / cols;
            int count = InternalChildren.Count;
            int rows = (count + cols - 1) / cols;
            // Row heights are kept between the two passes so that ArrangeOverride can give every
            // cell in a row the height of the tallest child in that row.
            rowHeights = new double[rows];
            for (int i = 0; i < count; i++) {
                var child = InternalChildren[i];
                child.Measure(new Size(w, double.PositiveInfinity));
                rowHeights[i / cols] = Math.Max(rowHeights[i / cols], child.DesiredSize.Height);
            }
            double height = rowHeights.Sum() + Gap * Math.Max(0, rows - 1);
            return new Size(double.IsInfinity(available.Width) ? cols * w + Gap * (cols - 1) : available.Width, height);
        }
        protected override Size ArrangeOverride(Size final) {
            int cols = Columns(final.Width);
            // Arrange always divides the final width. It does not use the fallback to MinItemWidth
            // that measure uses.
            double w = (final.Width - Gap * (cols - 1)) / cols;
            double y = 0;
            for (int i = 0; i < InternalChildren.Count; i++) {
                int row = i / cols, col = i % cols;
                if (col == 0 && row > 0) y += rowHeights[row - 1] + Gap;
                // The row may be past the end of rowHeights if arrange runs with a column count
                // different from the one measure used, for example when the final width differs.
                // In that case the child's own desired height is used.
                double rh = row < rowHeights.Length ? rowHeights[row] : InternalChildren[i].DesiredSize.Height;
                InternalChildren[i].Arrange(new Rect(col * (w + Gap), y, w, rh));
            }
            return final;
        }
    }

    public class FrameGraph : FrameworkElement {
        public List<double> A, B;
        protected override void OnRender(DrawingContext dc) {
            double w = ActualWidth, h = ActualHeight;
            // A transparent rectangle fills the whole area so the element takes hit testing over
            // all of it, including empty parts.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
            var all = (A ?? new List<double>()).Concat(B ?? new List<double>()).ToList();
            if (all.Count == 0) return;
            // Takes the value at the 99.5th percentile rather than the maximum, so one long spike
            // does not flatten the chart, then adds 20% headroom and keeps the floor at 20 ms.
            // With 200 samples the index is 199, which is the largest value. With 1000 samples it
            // is index 995. The index stays below Count because 0.995 is less than 1.
            double max = Math.Max(20, all.OrderBy(x => x).ElementAt((int)(all.Count * 0.995)) * 1.2);
            var gridPen = new Pen(Theme.Stroke, 1);
            var tf = new Typeface(Theme.Body, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            foreach (double ms in new double[] { 8.3, 16.7, 33.3 }) {
                // A reference line (120, 60 and 30 fps frame times) is drawn only if it fits
                // within the current scale.
                if (ms > max) continue;
                double y = h - ms / max * h;
                dc.DrawLine(gridPen, new Point(0, y), new Point(w, y));
                var ft = new FormattedText(Fmt.Num(ms, 1) + " ms", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf, 10, Theme.Muted, 1);
                dc.DrawText(ft, new Point(4, y - 14));
            }
            Draw(dc, A, Theme.C("#FF8A00"), max, w, h);
            Draw(dc, B, Theme.C("#FF3D2E"), max, w, h);
        }
        private static void Draw(DrawingContext dc, List<double> v, Color c, double max, double w, double h) {
            // Drawing a line needs two points. With fewer than two, the x step w/(Count-1) would
            // divide by zero.
            if (v == null || v.Count < 2) return;
            var geo = new StreamGeometry();
            using (var ctx = geo.Open()) {
                // Values above the scale are clamped to the top edge, so spikes stay inside the
                // chart.
                ctx.BeginFigure(new Point(0, h - Math.Min(1, v[0] / max) * h), false, false);
                for (int i = 1; i < v.Count; i++) ctx.LineTo(new Point(w * i / (v.Count - 1), h - Math.Min(1, v[i] / max) * h), true, false);
            }
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(c), 1.2), geo);
        }
    }

    public class RouteTarget {
        public string Name { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Info { get; set; }
        public string Location { get; set; }
        public string Provider { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
    }

    public class Settings {
        public bool AutoGamingMode { get; set; } = true;
        public bool AutoUpdateCheck { get; set; } = true;
        public bool DiscordPresence { get; set; } = true;
        public bool RestorePointBeforeBatch { get; set; } = true;
        public bool MinimizeToTray { get; set; } = true;
        public bool StartWithWindows { get; set; }
        public bool InstallAsked { get; set; }
        public bool AdvancedMode { get; set; }
        public string PingHost { get; set; } = "1.1.1.1";
        public string PresentMonPath { get; set; } = "";
        public string ActiveProfile { get; set; } = "gaming";
        public string ServiceProfile { get; set; } = "gaming";
        public Dictionary<string, string> GameProfiles { get; set; } = new Dictionary<string, string>();
        public List<string> TempStopServices { get; set; } = new List<string>() { "WSearch", "DoSvc", "DiagTrack" };
        public List<RouteTarget> RouteTargets { get; set; } = new List<RouteTarget>();
        /// <summary>
        /// This property and a few others below have no default and stay null until they are set.
        /// </summary>
        public List<string> RouteTunnels { get; set; }
        public List<string> DisabledGames { get; set; } = new List<string>();
        public long DismissedShutdown { get; set; }
        public bool DismissedUac { get; set; }
        public bool TourDone { get; set; }
        public bool SidebarCollapsed { get; set; }
        public bool OverlayEnabled { get; set; }
        public string OverlayCorner { get; set; } = "tr";
        public bool OverlayOnlyInGame { get; set; } = true;
        public List<string> OverlayItems { get; set; } = new List<string>() { "fps", "low", "cpu", "gpu", "temp", "vram", "ping" };
        public string OverlayStyle { get; set; }
        public Dictionary<string, string> HotKeyMap { get; set; }
        public string ReplayMode { get; set; } = "off";
        public int ReplaySeconds { get; set; } = 30;
        public int RecFps { get; set; } = 60;
        public string RecQuality { get; set; } = "medium";
        public bool RecAudio { get; set; } = true;
        public bool RecMic { get; set; }
        public string PanelStyle { get; set; }
        public bool GalleryOthers { get; set; } = true;
        public double PlayerVolume { get; set; } = 0.8;
        public string DriveEmail { get; set; }
        public string DriveFolder { get; set; } = "GarreRo Clips";
        public bool DrivePerGame { get; set; } = true;
        public bool DriveAutoReplays { get; set; }
        public bool DriveAutoRecordings { get; set; }
        public bool DriveAutoScreenshots { get; set; }
        public bool DriveDeleteAfter { get; set; }
        public bool DriveWhileGaming { get; set; }
        public Dictionary<string, string> DriveFolderIds { get; set; } = new Dictionary<string, string>();
        public bool RecCursor { get; set; }
        public string RecFolder { get; set; }
        public string RecEncoder { get; set; }
        public string AiProvider { get; set; }
        public Dictionary<string, string> AiModels { get; set; }
        public string AiBaseUrl { get; set; }
    }

    public class SessionSummary {
        public string GameId { get; set; }
        public string Game { get; set; }
        public string Profile { get; set; }
        public DateTime Start { get; set; }
        public double Minutes { get; set; }
        /// <summary>
        /// A value of -1 means no measurement was taken, which keeps it apart from a real reading
        /// of zero.
        /// </summary>
        public double AvgFps { get; set; } = -1;
        public double Low1 { get; set; } = -1;
        public double AvgPing { get; set; } = -1;
        public double MinPing { get; set; } = -1;
        public double Jitter { get; set; } = -1;
        public double Loss { get; set; }
    }
}
