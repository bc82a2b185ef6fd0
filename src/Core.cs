/*
 * Provides the app-wide pieces: a responsive grid panel, a frame-time graph, the persisted
 * settings and session records, and static services for the data folder, JSON files, logging,
 * registry flags, running processes and formatting. Core.Init must run first, because it loads
 * settings.json through Json.Load and creates Profiles, Mon and Watcher. It then starts hardware
 * detection and FrameMonitor on worker threads. Changed handlers reach the UI through Post, which
 * queues on the WPF dispatcher when an Application exists and otherwise runs inline. Json.Load,
 * Log and Storage catch their own exceptions, logging them where they can.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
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
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace GarreRo {
    /// <summary>
    /// Places children in equal-width columns, filling each row left to right. MeasureOverride
    /// records each row's tallest child in rowHeights, and ArrangeOverride reuses those heights, so
    /// arrange depends on a prior measure.
    /// </summary>
    public class AutoGrid : Panel {
        /// <summary>
        /// Plain fields rather than dependency properties, so changing them does not by itself
        /// trigger a new layout pass.
        /// </summary>
        public double MinItemWidth = 220, Gap = 14;
        public int MaxColumns = 6;
        private double[] rowHeights = new double[0];
        private int Columns(double width) {
            int n = Math.Max(1, InternalChildren.Count);
            // If the width is unbounded, the panel uses as many columns as there are children, up
            // to MaxColumns, since no width limits it. A zero width falls through to one column.
            if (double.IsInfinity(width)) return Math.Min(MaxColumns, n);
            // Adding Gap to the width allows for n columns needing only n-1 gaps: with width 700,
            // (700+14)/(220+14) is about 3.05, which gives 3 columns.
            int cols = (int)Math.Floor((width + Gap) / (MinItemWidth + Gap));
            // Clamped to between 1 and the smaller of MaxColumns and the child count, so two
            // children at width 700 get 2 wide columns instead of 3 with one empty.
            return Math.Max(1, Math.Min(Math.Min(MaxColumns, n), cols));
        }
        protected override Size MeasureOverride(Size available) {
            int cols = Columns(available.Width);
            // Gaps are taken out before splitting: 700 wide with 3 columns gives (700-28)/3 = 224
            // per column. An unbounded width uses MinItemWidth.
            double w = double.IsInfinity(available.Width) ? MinItemWidth : (available.Width - Gap * (cols - 1)) / cols;
            int count = InternalChildren.Count;
            // Ceiling division: 7 children in 3 columns gives 3 rows. With no children, cols is 1
            // and rows is 0, so the height is 0.
            int rows = (count + cols - 1) / cols;
            rowHeights = new double[rows];
            for (int i = 0; i < count; i++) {
                var child = InternalChildren[i];
                // Infinite height lets each child report its natural height for the row maximum.
                child.Measure(new Size(w, double.PositiveInfinity));
                rowHeights[i / cols] = Math.Max(rowHeights[i / cols], child.DesiredSize.Height);
            }
            // Gaps go only between rows, never after the last one.
            double height = rowHeights.Sum() + Gap * Math.Max(0, rows - 1);
            // When unbounded, reports the natural width of the columns; otherwise it claims the
            // whole available width.
            return new Size(double.IsInfinity(available.Width) ? cols * w + Gap * (cols - 1) : available.Width, height);
        }
        protected override Size ArrangeOverride(Size final) {
            int cols = Columns(final.Width);
            // Recomputed from the final width, which can give a different column count than the
            // one used to fill rowHeights.
            double w = (final.Width - Gap * (cols - 1)) / cols;
            double y = 0, rowMax = 0;
            for (int i = 0; i < InternalChildren.Count; i++) {
                int row = i / cols, col = i % cols;
                // The next row starts below the tallest cell of the one before, which also covers
                // rows past the end of rowHeights.
                if (col == 0 && row > 0) { y += rowMax + Gap; rowMax = 0; }
                // Rows beyond rowHeights fall back to the child's own desired height.
                double rh = row < rowHeights.Length ? rowHeights[row] : InternalChildren[i].DesiredSize.Height;
                rowMax = Math.Max(rowMax, rh);
                // Each child is placed at x = col*(w+Gap) and gets the full column width and its
                // row's height.
                InternalChildren[i].Arrange(new Rect(col * (w + Gap), y, w, rh));
            }
            return final;
        }
    }

    /// <summary>
    /// Plots series A and B as lines on a shared vertical scale, with labelled reference lines at
    /// 8.3, 16.7 and 33.3 ms.
    /// </summary>
    public class FrameGraph : FrameworkElement {
        public List<double> A, B;
        protected override void OnRender(DrawingContext dc) {
            double w = ActualWidth, h = ActualHeight;
            // A transparent fill over the whole area makes the element hit-testable everywhere,
            // not just on the lines.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
            var all = (A ?? new List<double>()).Concat(B ?? new List<double>()).ToList();
            if (all.Count == 0) return;
            // The scale is the 99.5th-percentile value of both series together, plus 20%, with a
            // floor of 20. With 1000 samples the index is 995, so the four highest values are
            // clipped at the top. The index always stays below Count.
            double max = Math.Max(20, all.OrderBy(x => x).ElementAt((int)(all.Count * 0.995)) * 1.2);
            var gridPen = new Pen(Theme.Stroke, 1);
            var tf = new Typeface(Theme.Body, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            foreach (double ms in new double[] { 8.3, 16.7, 33.3 }) {
                // Reference lines above the scale are left out rather than drawn off the top.
                if (ms > max) continue;
                // Zero sits at the bottom edge: a value equal to max lands at y = 0.
                double y = h - ms / max * h;
                dc.DrawLine(gridPen, new Point(0, y), new Point(w, y));
                var ft = new FormattedText(Fmt.Num(ms, 1) + " ms", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf, 10, Theme.Muted, 1);
                dc.DrawText(ft, new Point(4, y - 14));
            }
            Draw(dc, A, Theme.C("#FF8A00"), max, w, h);
            Draw(dc, B, Theme.C("#FF3D2E"), max, w, h);
        }
        private static void Draw(DrawingContext dc, List<double> v, Color c, double max, double w, double h) {
            // At least two points are needed, because x divides by Count-1.
            if (v == null || v.Count < 2) return;
            var geo = new StreamGeometry();
            using (var ctx = geo.Open()) {
                // Values are capped at max, so spikes run along the top edge. Points are spread
                // evenly from x = 0 to x = w. The figure is open and unfilled.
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

    /// <summary>
    /// Stored as settings.json. With no file, Json.Load returns new Settings(), so every
    /// initializer here acts as a default. Properties without an initializer stay null.
    /// </summary>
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
        /// -1 marks a metric that was not measured. Loss has no such marker and defaults to 0.
        /// </summary>
        public double AvgFps { get; set; } = -1;
        public double Low1 { get; set; } = -1;
        public double AvgPing { get; set; } = -1;
        public double MinPing { get; set; } = -1;
        public double Jitter { get; set; } = -1;
        public double Loss { get; set; }
    }

    // The app's shared state: the data folder, the settings, the stores and the live services.
    // No WPF type sits in a static field here, so the engine can run without a UI (tests, self-tests).
    public static class Core {
        public static Settings Settings { get; set; } = new Settings();
        public static ProfileStore Profiles { get; private set; }
        public static BackupStore Backups { get; set; }
        public static HardwareInfo Hw { get; set; }
        public static SystemMonitor Mon { get; private set; }
        public static GameWatcher Watcher { get; private set; }
        public static ScanResult LastScan { get; set; }
        public static SessionSummary LastSession { get; set; }
        public static bool SnapMode { get; set; }
        // Raised after anything the pages show has changed; MainWindow refreshes the current page.
        public static event Action Changed;
        static bool started;

        /// <summary>
        /// Every read rebuilds the path under local app data and creates the folder if it is
        /// missing, so callers never see an absent folder.
        /// </summary>
        public static string DataDir {
            get {
                var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarreRo");
                Directory.CreateDirectory(d);
                return d;
            }
        }
        public static string LogDir { get { var d = Path.Combine(DataDir, "logs"); Directory.CreateDirectory(d); return d; } }
        /// <summary>
        /// Resolves a bare file name inside DataDir.
        /// </summary>
        public static string P(string fileName) { return Path.Combine(DataDir, fileName); }

        public static void SaveSettings() { Json.Save(P("settings.json"), Settings); }

        // Loads what the app needs and starts the live services, once; a second call does nothing.
        public static void Init() {
            if (started) return;
            started = true;
            // Replaces the default Settings instance with the saved one.
            Settings = Json.Load<Settings>(P("settings.json"));
            Profiles = ProfileStore.Load();
            // A BackupStore assigned before Init is kept rather than reloaded.
            if (Backups == null) Backups = BackupStore.Load();
            // Null when the history is empty.
            LastSession = History.All.LastOrDefault();
            Mon = new SystemMonitor();
            Watcher = new GameWatcher();
            GameLibrary.Start();
            // WMI can take seconds, and ETW needs its own session: both stay off the UI thread.
            System.Threading.Tasks.Task.Run(() => {
                try { Hw = HardwareInfo.Detect(); } catch (Exception e) { Log.Error("hardware", e); }
                // Raised even when detection failed, so pages refresh with Hw possibly still null.
                RaiseChanged();
            });
            System.Threading.Tasks.Task.Run(() => FrameMonitor.Start());
        }

        /// <summary>
        /// Copying the event to a local first means an unsubscribe between the null check and the
        /// call cannot leave it null.
        /// </summary>
        public static void RaiseChanged() { var h = Changed; if (h != null) Post(h); }

        // Runs a on the UI thread; with no UI (self-tests), it runs right here.
        public static void Post(Action a) {
            if (a == null) return;
            bool posted = false;
            // PostToUi returns false when no Application exists, and throws when WPF itself is
            // unavailable. Either way the action runs inline.
            try { posted = PostToUi(a); } catch { }     // no WPF at all (Mono): run here
            if (!posted) a();
        }
        static bool PostToUi(Action a) {
            var app = Application.Current;
            if (app == null) return false;
            // BeginInvoke only queues the action, so Post returns before it runs on the UI thread.
            app.Dispatcher.BeginInvoke(a);
            return true;
        }
    }

    // Small JSON files in the data folder. A missing or unreadable file gives a new, empty T.
    public static class Json {
        /// <summary>
        /// A fresh serializer is made per call, with the length limit raised so large files are not
        /// rejected.
        /// </summary>
        static JavaScriptSerializer Ser() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }
        public static T Load<T>(string path) where T : new() {
            try {
                if (File.Exists(path)) {
                    var v = Ser().Deserialize<T>(File.ReadAllText(path));
                    // A file holding only null falls through to a new T.
                    if (v != null) return v;
                }
            } catch (Exception e) { Log.Error("json load " + Path.GetFileName(path), e); }
            return new T();
        }
        // Written to a temp file first, so a crash mid-write never leaves half a file.
        public static void Save(string path, object value) {
            // Unlike Load, Save does not catch anything, so IO errors reach the caller.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, Ser().Serialize(value));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
    }

    public static class Log {
        /// <summary>
        /// Serializes appends from different threads of this process to the single log file.
        /// </summary>
        static readonly object gate = new object();
        public static void Write(string line) {
            try {
                // Stamped in local time. Any failure, including creating LogDir, is swallowed, so
                // logging never throws.
                lock (gate) File.AppendAllText(Path.Combine(Core.LogDir, "garrero.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line + Environment.NewLine);
            } catch { }
        }
        /// <summary>
        /// The exception's ToString adds its type and stack trace to the message.
        /// </summary>
        public static void Error(string where, Exception e) { Write("ERROR " + where + ": " + e); }
    }

    // Small flags that outlive the data folder's files: HKCU\Software\GarreRo.
    public static class Storage {
        const string Key = @"Software\GarreRo";
        public static string Read(string name) {
            // Gives null when the key is missing, the value is absent or the value is not a
            // string.
            try { using (var k = Registry.CurrentUser.OpenSubKey(Key)) return k == null ? null : k.GetValue(name) as string; }
            catch { return null; }
        }
        public static void Write(string name, string value) {
            // A null value is stored as an empty string, so a later Read returns "" rather than
            // null.
            try { using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue(name, value ?? ""); }
            catch (Exception e) { Log.Error("storage " + name, e); }
        }
    }

    public static class Shell {
        public static void Open(string urlOrPath) {
            // Shell execution lets Windows pick the handler for a URL or document path.
            try { Process.Start(new ProcessStartInfo(urlOrPath) { UseShellExecute = true }); }
            catch (Exception e) { Log.Error("open " + urlOrPath, e); }
        }
        public static string Run(string file, string args, int timeoutMs = 30000) {
            int code;
            // For callers that only want the output and not the exit code.
            return Run(file, args, timeoutMs, out code);
        }
        // Never throws: a program that can't start gives exit code -1 and the reason as output.
        public static string Run(string file, string args, int timeoutMs, out int exitCode) {
            exitCode = -1;
            try {
                var psi = new ProcessStartInfo(file, args ?? "") {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(psi)) {
                    // Both pipes are drained concurrently before waiting. Otherwise a child that
                    // fills one pipe's buffer could block and never exit.
                    var err = p.StandardError.ReadToEndAsync();
                    var outp = p.StandardOutput.ReadToEndAsync();
                    // On timeout the child is killed, exitCode stays -1 and a message replaces the
                    // output. The seconds use integer division, so 1500 ms reads as "1 s".
                    if (!p.WaitForExit(timeoutMs)) {
                        try { p.Kill(); } catch { }
                        return file + " did not finish in " + timeoutMs / 1000 + " s.";
                    }
                    p.WaitForExit();
                    exitCode = p.ExitCode;
                    // Standard output comes first, then standard error, with no separator between
                    // them.
                    return outp.Result + err.Result;
                }
            } catch (Exception e) { return file + ": " + e.Message; }
        }
    }

    // Numbers and times for people, always in the invariant culture.
    public static class Fmt {
        public static string Num(double v, int decimals) {
            // Negative decimals are treated as 0, and rounding follows the F format: Num(16.66, 1)
            // gives "16.7".
            return v.ToString("F" + Math.Max(0, decimals), CultureInfo.InvariantCulture);
        }
        // A moment in the past: "just now", "5 min ago", "3 h ago", then the date.
        public static string Ago(DateTime t) {
            var d = DateTime.Now - t;
            // A time in the future gives a negative span and also reads "just now".
            if (d.TotalMinutes < 1) return "just now";
            // Truncated, not rounded: 59.9 minutes reads "59 min ago".
            if (d.TotalHours < 1) return (int)d.TotalMinutes + " min ago";
            if (d.TotalDays < 1) return (int)d.TotalHours + " h ago";
            return When(t);
        }
        // A date and time: "today 14:05", "yesterday 09:30", "Mon 12 Oct 18:00".
        public static string When(DateTime t) {
            var c = CultureInfo.InvariantCulture;
            if (t.Date == DateTime.Today) return "today " + t.ToString("HH:mm", c);
            if (t.Date == DateTime.Today.AddDays(-1)) return "yesterday " + t.ToString("HH:mm", c);
            // Dates in the current year show the weekday and time. Other years show only the date,
            // with no time.
            return t.ToString(t.Year == DateTime.Today.Year ? "ddd d MMM HH:mm" : "d MMM yyyy", c);
        }
    }
}
