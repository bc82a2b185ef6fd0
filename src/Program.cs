/*
 * Main is the entry point and picks one path from the first argument. Test and render modes each
 * write a report, image or page to a path given on the command line, then return or exit.
 * Otherwise it keeps a single running copy through a named mutex, and later launches signal that
 * copy through the named events "GarreRo.Show" and "GarreRo.Exit". The order matters: modes before
 * the mutex run even beside a live copy, uninstall runs before the activation gate, and most later
 * modes run only after activation and Core.Init. A normal launch builds MainWindow, starts
 * listener threads for both events, runs the dispatcher and stops the monitors when it returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace GarreRo
{
    public static class Program
    {
        /// <summary>
        /// Used only by --discordtest, which exits as soon as this call returns.
        /// </summary>
        static void DiscordPresenceTest()
        {
            DiscordPresence.TestShow("FiveM", 20);
        }

        // ---- FPS self-test: proves the engine reads the present rate ----
        // Renders a spinning window, watches it for six seconds, and writes
        // what the engine reported.
        static void FpsSelfTest(string outFile)
        {
            // OnMainWindowClose makes app.Run(w) return once the timer closes w, so the method
            // reaches Environment.Exit without any other shutdown call.
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            // The result is kept only to be reported as "started=" in the output file; the test
            // goes on even when Start returns false.
            bool ok = FrameMonitor.Start();
            // a continuous spin so every frame paints something new
            var bar = new System.Windows.Shapes.Rectangle
            {
                Width = 120, Height = 120, Fill = Brushes.OrangeRed,
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5)
            };
            // The rectangle turns 0 to 360 degrees once per second and repeats forever, so the
            // window always has new content for the engine to count.
            var rot = new RotateTransform();
            bar.RenderTransform = rot;
            rot.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1))
                { RepeatBehavior = RepeatBehavior.Forever });
            var w = new Window { Width = 300, Height = 300, Content = bar,
                Title = "fpstest", Left = 40, Top = 40,
                WindowStartupLocation = WindowStartupLocation.Manual };
            // The tick stops the timer first, so the handler runs exactly once, six seconds after
            // Start.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            timer.Tick += delegate
            {
                timer.Stop();
                var lines = new List<string> { "started=" + ok + " running=" +
                    FrameMonitor.Running + " error=" + FrameMonitor.Error };
                // Each presenting process gives one line, with fps to one decimal, frame time to
                // two decimals in ms and the 1% low to one decimal.
                foreach (var p in FrameMonitor.Presenting(true))
                    lines.Add(p.Name + " pid=" + p.Pid + " api=" + p.Api + " fps=" +
                        Fmt.Num(p.Fps, 1) + " ft=" + Fmt.Num(p.FrameTime, 2) +
                        "ms low1=" + Fmt.Num(p.Low1, 1));
                // The report is written before Stop and Close, so it shows the engine state while
                // it was still running.
                File.WriteAllLines(outFile, lines);
                FrameMonitor.Stop();
                w.Close();
            };
            timer.Start();
            app.Run(w);
            // Reached only after app.Run returns, that is after the timer closed the window.
            Environment.Exit(0);
        }

        // Recorder self-test: records into a temp folder, probes every
        // file it produced, then restores the user's recording settings.
        static void RecTest(string outFile)
        {
            var log = new List<string>();
            // Settings are reloaded from disk and replace Core.Settings, falling back to defaults
            // when Load returns null, so the saved values below are the user's stored ones.
            Core.Settings = Json.Load<Settings>(Core.P("settings.json")) ?? new Settings();
            // These four fields are the only ones the test changes, and the finally block puts
            // them back.
            string oldFolder = Core.Settings.RecFolder, oldEncoder = Core.Settings.RecEncoder;
            bool oldAudio = Core.Settings.RecAudio;
            int oldFps = Core.Settings.RecFps;
            // The folder name is fixed, so every run reuses the same directory and the cleanup
            // below is what keeps runs apart.
            string tempDir = Path.Combine(Path.GetTempPath(), "garrero-rectest");
            Directory.CreateDirectory(tempDir);
            // start from an empty folder so leftovers from earlier runs
            // can never be mistaken for output of this run
            foreach (var old in Directory.GetFiles(tempDir))
                File.Delete(old);
            // Output goes to the temp folder with audio on at 60 fps; the encoder is changed only
            // when the engine is already installed.
            Core.Settings.RecFolder = tempDir;
            Core.Settings.RecAudio = true;
            Core.Settings.RecFps = 60;
            LicenseInfo deg;
            // A stored key that validates becomes License.Current; otherwise Current is left as it
            // was.
            if (License.Stored() != null && License.Validate(License.Stored(), out deg, out _))
                License.Current = deg;
            // The inner catch turns any exception into a log line, and the outer finally restores
            // settings in every case, so the report file is still written after a failure.
            try
            {
                try
                {
                    // install the recording engine if missing, otherwise
                    // pick the encoder it will use
                    if (!Recorder.Installed)
                        log.Add("install: " + Recorder.Install(m => { }));
                    else
                    {
                        Core.Settings.RecEncoder = Recorder.DetectEncoder();
                        log.Add("encoder: " + Recorder.EncoderName(Core.Settings.RecEncoder));
                    }
                    // Opens a loopback capture with false as its flag and logs either "ok" or
                    // Loopback.LastError.
                    log.Add("audio device: " + (new Loopback(false).Open()
                        ? "ok" : "failed " + Loopback.LastError));
                    // The fixed sleeps total 33 seconds and block the calling thread: 12 s of
                    // running, a replay save, 6 s, a 7 s manual recording, 8 s, then the engine
                    // stop.
                    log.Add("start: " + Recorder.Start());
                    Thread.Sleep(12000);
                    Recorder.SaveReplay();
                    Thread.Sleep(6000);
                    Recorder.StartRecording();
                    Thread.Sleep(7000);
                    Recorder.StopRecording();
                    Thread.Sleep(8000);
                    Recorder.Stop();
                    log.Add("last error: " + (Recorder.LastError ?? "none"));
                    // Each file is reported with its size in whole KB by integer division, so 1500
                    // bytes shows as 1 KB.
                    foreach (var f in Directory.GetFiles(tempDir))
                    {
                        log.Add(Path.GetFileName(f) + "  " +
                            (new FileInfo(f).Length / 1024) + " KB");
                        // ffmpeg prints the container's duration and
                        // codec, which is the only proof that the file
                        // holds a video you can actually play back
                        var probe = new ProcessStartInfo(Recorder.Ffmpeg,
                            "-hide_banner -i \"" + f + "\"") {
                            UseShellExecute = false, CreateNoWindow = true,
                            RedirectStandardError = true };
                        using (var p = Process.Start(probe))
                        {
                            // Stderr is read to the end before WaitForExit, so a full pipe buffer
                            // cannot leave both processes waiting on each other.
                            var info = p.StandardError.ReadToEnd();
                            p.WaitForExit();
                            // Of ffmpeg's output, only the Duration and "Stream #" lines are kept,
                            // trimmed and indented under the file name.
                            foreach (var ln in info.Split('\n')
                                .Where(l => l.Contains("Duration") || l.Contains("Stream #")))
                                log.Add("    " + ln.Trim());
                        }
                    }
                }
                catch (Exception ex) { log.Add("ERROR " + ex); }
            }
            finally
            {
                // The old values are put back and saved even when the test threw, and SaveSettings
                // also writes the rest of the settings loaded at the start.
                Core.Settings.RecFolder = oldFolder;
                Core.Settings.RecAudio = oldAudio;
                Core.Settings.RecFps = oldFps;
                Core.Settings.RecEncoder = oldEncoder;
                Core.SaveSettings();
            }
            // The log is written after the finally block, so it also holds any "ERROR" line from
            // the inner catch.
            File.WriteAllLines(outFile, log);
        }

        // held for the life of the process to keep a single instance
        static System.Threading.Mutex mutex;

        /// <summary>
        /// WPF needs the entry thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // OR-ing adds TLS 1.2 to the protocols already enabled for this process, and doing it
            // first covers every mode below.
            System.Net.ServicePointManager.SecurityProtocol |=
                System.Net.SecurityProtocolType.Tls12;
            // Snapshot mode needs an output path in args[1]; it later skips the mutex, the
            // activation gate and the normal window start.
            bool snap = args.Length >= 2 && args[0] == "--snap";

            // Modes up to --routetest run before the single-instance check and before Core.Init,
            // so they work while a normal copy is open.
            if (args.Length >= 2 && args[0] == "--gfxtest")
            {
                GfxSettings.SelfTest(args[1]);
                return;
            }
            if (args.Length >= 2 && args[0] == "--rectest")
            {
                RecTest(args[1]);
                return;
            }
            if (args.Length >= 2 && args[0] == "--customtest")
            {
                // runs the custom tweak checks and the share-code round trip
                var log = new List<string>();
                // Every definition gets the same Id "t"; only the name and steps differ, and the
                // name labels the log line.
                Func<string, CustomStep[], CustomTweakDef> def = (n, steps) =>
                    new CustomTweakDef { Id = "t", Name = n, Steps = steps.ToList() };
                // The first definition mixes long and short hive names with set, delete and
                // service steps; each of the others holds one step built to exercise a single
                // check in Problems.
                var tests = new[] {
                    def("ok mouse", new CustomStep[] {
                        new CustomStep { Kind = "set", Path = @"HKEY_CURRENT_USER\Control Panel\Mouse", Name = "MouseSpeed", Type = "String", Data = "0" },
                        new CustomStep { Kind = "set", Path = @"HKLM\SYSTEM\CurrentControlSet\Control\PriorityControl", Name = "Win32PrioritySeparation", Type = "DWORD", Data = "0x26" },
                        new CustomStep { Kind = "delete", Path = @"HKCU\Software\Test", Name = "X" },
                        new CustomStep { Kind = "service", Service = "SysMain", Start = 3 } }),
                    def("ifeo", new CustomStep[] {
                        new CustomStep { Kind = "set", Path = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\sethc.exe", Name = "Debugger", Type = "String", Data = "cmd.exe" } }),
                    def("run key", new CustomStep[] {
                        new CustomStep { Kind = "set", Path = @"HKCU\Software\Microsoft\Windows\CurrentVersion\RunOnce", Name = "x", Type = "String", Data = "hello" } }),
                    def("exe in value", new CustomStep[] {
                        new CustomStep { Kind = "set", Path = @"HKCU\Software\Foo", Name = "x", Type = "String", Data = @"C:\evil\a.exe" } }),
                    def("defender svc", new CustomStep[] {
                        new CustomStep { Kind = "service", Service = "WinDefend", Start = 4 } }),
                    def("hklm classes", new CustomStep[] {
                        new CustomStep { Kind = "set", Path = @"HKCU\Software\Classes\ms-settings\shell\open\command", Name = "", Type = "String", Data = "x" } }),
                    def("bad dword", new CustomStep[] {
                        new CustomStep { Kind = "set", Path = @"HKCU\Software\Foo", Name = "x", Type = "DWORD", Data = "-5" } }),
                    def("bad hive", new CustomStep[] {
                        new CustomStep { Kind = "set", Path = @"HKU\.DEFAULT\Foo", Name = "x", Type = "DWORD", Data = "1" } }) };
                foreach (var t in tests)
                {
                    // An empty list is logged as OK; otherwise all problems go on one line joined
                    // by " | ".
                    var probs = CustomTweaks.Problems(t);
                    log.Add(t.Name + ": " + (probs.Count == 0 ? "OK" : string.Join(" | ", probs)));
                }
                // The code is embedded in surrounding text, so the round trip also tests that
                // FromCode finds the code inside a longer message.
                var code = CustomTweaks.ShareCode(tests[0]);
                var back = CustomTweaks.FromCode("check this out " + code + " thanks");
                log.Add("code length " + code.Length + " · round trip: " + back.Name +
                    ", " + back.Steps.Count + " steps, imported=" + back.Imported);
                // Current() reads the live value, so each op line shows what is on this machine
                // now next to the value the tweak wants.
                foreach (var op in CustomTweaks.ToTweak(back).Ops)
                    log.Add("  op: " + op.Target + " = " + op.Current() + " -> " + op.Desired);
                // Feeds in a malformed code; the message of any exception it raises is logged, and
                // nothing is logged if it parses.
                try { CustomTweaks.FromCode("GARRERO-TWEAK:abc"); }
                catch (Exception ex) { log.Add("broken code: " + ex.Message); }
                File.WriteAllLines(args[1], log);
                Environment.Exit(0);
            }
            if (args.Length >= 2 && args[0] == "--toolstest")
            {
                var log = new List<string>();
                // Each tool is ensured separately inside its own try, so one failure is logged and
                // the rest still run.
                foreach (var t in new[] { ExtTools.NvClean, ExtTools.NvInspector,
                    ExtTools.ProfileInspector, ExtTools.ProcExp })
                {
                    try { log.Add(t.Name + ": " + ExtTools.Ensure(t, s => { })); }
                    catch (Exception ex) { log.Add(t.Name + ": error " + ex.Message); }
                }
                // Each preset key plus "game.all" is written, read back and turned into a tweak. A
                // null tweak is logged as a Profile Inspector import with its distinct profile
                // names; otherwise its ops are listed.
                foreach (var key in Nip.Presets.Select(p => p.Key).Concat(new[] { "game.all" }))
                {
                    try
                    {
                        var ents = Nip.Read(Nip.Write(key));
                        var tweak = Nip.AsTweak(key, ents);
                        log.Add("nip " + key + ": " + (tweak == null
                            ? "Profile Inspector import · " + string.Join(" | ",
                                ents.Select(e => e.Profile).Distinct())
                            : string.Join(" | ", tweak.Ops.Select(o =>
                                o.Target + " = " + o.Current() + " -> " + o.Desired))));
                    }
                    catch (Exception ex) { log.Add("nip " + key + ": error " + ex.Message); }
                }
                foreach (var fix in Troubleshoot.All)
                {
                    try
                    {
                        // A null state is shown as "n/a"; the list that follows shows the ops for
                        // the off direction.
                        bool? st = fix.State();
                        log.Add("fix " + fix.Id + ": " + (st == null ? "n/a" : st.Value ? "on" : "off") +
                            " | off ops: " + string.Join(", ", fix.Ops(false).Select(o =>
                                o.Target + " -> " + o.Desired)));
                    }
                    catch (Exception ex) { log.Add("fix " + fix.Id + ": error " + ex.Message); }
                }
                // Shows the support reason, or "supported" when SupportIssue returns null, then
                // each op's current value.
                var ps = Catalog.Get("gpu.nv.pstate0");
                log.Add("pstate0: " + (ps.SupportIssue() ?? "supported") + " | " +
                    string.Join(", ", ps.Ops.Select(o => o.Target + " = " + o.Current())));
                File.WriteAllLines(args[1], log);
                Environment.Exit(0);
            }
            // The Snapshot is filled only when NVML is available, while the kernel temperature is
            // always queried, so both readings sit side by side.
            if (args.Length >= 2 && args[0] == "--gputest")
            {
                // verification helper: both paths the overlay reads, so the
                // AMD path can be checked against Task Manager on NVIDIA hw
                var s = new Snapshot();
                bool nv = Nvml.Available;
                if (nv) Nvml.Read(s);
                File.WriteAllText(args[1], "NVML: " + (nv
                    ? s.GpuTemp + " C, " + s.Gpu + "% "
                    : "n/a") + " | Windows kernel (AMD/Intel path): " +
                    D3dkmt.Temperature() + " C");
                return;
            }
            if (args.Length >= 2 && args[0] == "--fpstest")
            {
                FpsSelfTest(args[1]);
                return;
            }
            // Hardware is detected into Core.Hw before the catalog is walked, because this mode
            // runs before Core.Init.
            if (args.Length >= 2 && args[0] == "--tweakcheck")
            {
                Core.Hw = HardwareInfo.Detect();
                var lines = new List<string>();
                foreach (var t in Catalog.All)
                {
                    try
                    {
                        // A non-null support reason replaces the ACTIVE/available state; each op
                        // line follows, and an exception marks just that tweak as ERROR.
                        string why = t.SupportIssue();
                        lines.Add(t.Category + " | " + t.Id + " | " +
                            (why ?? (t.IsApplied() ? "ACTIVE" : "available")) +
                            " | ops=" + t.Ops.Count);
                        foreach (var op in t.Ops)
                            lines.Add("      " + op.Target + " : " +
                                op.Current() + " -> " + op.Desired);
                    }
                    catch (Exception ex)
                    {
                        lines.Add(t.Category + " | " + t.Id + " | ERROR " + ex.Message);
                    }
                }
                File.WriteAllLines(args[1], lines);
                return;
            }
            // Requests are started for every game, then the folder is polled once a second for up
            // to 90 seconds, stopping early once it holds at least as many files as there are
            // games.
            if (args.Length >= 2 && args[0] == "--iconprefetch")
            {
                // self-test for the favicon path: pull every game the app
                // would, then report which ones actually have art cached
                foreach (var g in Games.All)
                    WebIcons.Get(g, i => { });
                string dir = Path.Combine(Core.DataDir, "icons");
                for (int i = 0; i < 90; i++)
                {
                    Thread.Sleep(1000);
                    if (Directory.Exists(dir) &&
                        Directory.GetFiles(dir).Length >= Games.All.Count)
                        break;
                }
                // Missing games are those whose Id matches no cached file name without its
                // extension.
                var have = Directory.Exists(dir)
                    ? Directory.GetFiles(dir).Select(f =>
                        Path.GetFileNameWithoutExtension(f)).ToList()
                    : new List<string>();
                File.WriteAllLines(args[1], new[] {
                    "icons: " + have.Count + " / " + Games.All.Count,
                    "missing: " + string.Join(", ", Games.All.Where(g =>
                        !have.Contains(g.Id)).Select(g => g.Id)) });
                return;
            }
            // Needs three arguments: the input for ResolveCfx and the output path; any exception
            // becomes an "error:" line.
            if (args.Length >= 3 && args[0] == "--cfxtest")
            {
                string result;
                try
                {
                    var s = NetTools.ResolveCfx(args[1]);
                    result = "host=" + s.Host + ":" + s.Port +
                        Environment.NewLine + "name=" + s.Name + Environment.NewLine +
                        "info=" + s.InfoLine;
                }
                catch (Exception ex) { result = "error: " + ex.Message; }
                File.WriteAllText(args[2], result);
                return;
            }
            // Arguments are host, port and output path; int.Parse throws on a non-numeric port
            // before any measurement starts.
            if (args.Length >= 4 && args[0] == "--routetest")
            {
                // real end-to-end measurement exactly as the app runs it
                var target = new RouteTarget {
                    Name = "test", Host = args[1], Port = int.Parse(args[2]) };
                var lines = new List<string>();
                lines.Add("active=" + RouteLab.ActiveRoute() + " warp=" +
                    RouteLab.WarpInstalled);
                // Each route is reported with avg, min and jitter to one decimal and loss as a
                // whole percent, followed by the verdict and the WARP state afterwards.
                var res = RouteLab.RunAuto(target, true, s => { });
                foreach (var r in res)
                    lines.Add(r.Route + ": avg=" + Fmt.Num(r.Stats.Avg, 1) +
                        " min=" + Fmt.Num(r.Stats.Min, 1) +
                        " jitter=" + Fmt.Num(r.Stats.Jitter, 1) +
                        " loss=" + Fmt.Num(r.Stats.Loss, 0) + "%");
                lines.Add("verdict: " + RouteLab.Verdict(res));
                lines.Add("warp after: " + (RouteLab.WarpConnected()
                    ? "connected" : "disconnected"));
                File.WriteAllLines(args[3], lines);
                return;
            }
            // Single instance: a second launch only signals the running
            // copy and exits.
            bool fresh = true;
            // --exit neither creates the mutex nor the event; it signals only if a running copy
            // has already created "GarreRo.Exit".
            if (args.Length > 0 && args[0] == "--exit")
            {
                // Start menu / tray "Exit" path for the installed copy:
                // ask the running copy to quit, then this process does
                // nothing. If nothing is running there is nothing to exit.
                EventWaitHandle q;
                if (EventWaitHandle.TryOpenExisting("GarreRo.Exit", out q)) q.Set();
                return;
            }
            // --updated: relaunched by the update installer - the
            // previous copy may still be exiting its restart for a
            // moment, so wait for it instead of assuming a first run

            // --installed: just finished the Start-menu/startup install.
            // --uninstall: signal any running copy off first, then wait
            // for it like after an update.
            bool updated = args.Length > 0 && args[0] == "--updated";
            // --installed and --uninstall are folded into the updated path below, so all three
            // wait for the mutex instead of giving up at once.
            bool installed = args.Length > 0 && args[0] == "--installed";
            bool uninstalling = args.Length > 0 && args[0] == "--uninstall";
            // The running copy is told to exit before the mutex wait, so the wait can acquire the
            // mutex once that copy releases it.
            if (uninstalling)
            {
                EventWaitHandle qh;
                if (EventWaitHandle.TryOpenExisting("GarreRo.Exit", out qh)) qh.Set();
            }
            if (installed || uninstalling) updated = true;
            if (updated)
            {
                // Created unowned, then waited on for up to 20 seconds; a timeout leaves fresh
                // false, and this launch only signals Show and returns.
                mutex = new System.Threading.Mutex(false, "GarreRo.SingleInstance");
                // An abandoned mutex means the previous owner ended without releasing it; the wait
                // still grants ownership, so the launch counts as fresh.
                try { fresh = mutex.WaitOne(20000); }
                catch (AbandonedMutexException) { fresh = true; }
            }
            else if (!snap && !(args.Length > 0 && (args[0] == "--activationtest" || args[0] == "--panelsnap")))
                mutex = new System.Threading.Mutex(true, "GarreRo.SingleInstance", out fresh);
            // Auto-reset, so each Set wakes the waiting listener once; every launch creates or
            // opens the same named event.
            var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "GarreRo.Show");
            if (!fresh)
            {
                // Start menu / shortcut launch while already running:
                // bring the running window forward instead of nothing
                showEvent.Set();
                return;
            }

            // Explicit shutdown keeps the process alive while windows are hidden or closed, for
            // example in the tray, until Shutdown is called.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            Reporter.Init();
            // Marking the exception handled keeps the UI running; if the crash offer itself
            // throws, a plain message box is shown instead.
            app.DispatcherUnhandledException += (s, e) =>
            {
                Log.Error("unhandled", e.Exception);
                e.Handled = true;
                try { Reporter.OfferCrash(e.Exception); }
                catch { MessageBox.Show(e.Exception.Message, "GarreRo", MessageBoxButton.OK, MessageBoxImage.Exclamation); }
            };
            // The theme dictionary is merged before any window is built, so every window created
            // below can use its resources.
            using (var th = Assembly.GetExecutingAssembly().GetManifestResourceStream("GarreRo.Theme.xaml"))
                app.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(th));

            Core.SnapMode = snap;
            // The third argument picks the license: "free" gives none, "trial" a trial ending 19.5
            // hours from now, and anything else, or nothing, a pro license with Hwid "*".
            if (snap)
                License.Current = args.Length > 2 && args[2] == "free" ? null
                    : args.Length > 2 && args[2] == "trial" ? new LicenseInfo
                      {
                          Name = "Free trial",
                          Plan = "trial",
                          Hwid = "*",
                          Code = "OC-SNAP",
                          Expires = DateTimeOffset.UtcNow.AddHours(19.5).ToUnixTimeSeconds()
                      }
                    : new LicenseInfo { Name = "Snapshot", Plan = "pro", Hwid = "*" };
            if (args.Length >= 2 && args[0] == "--panelsnap")
            {
                // render the side panel to an image from the saved settings
                Core.Settings = Json.Load<Settings>(Core.P("settings.json")) ?? new Settings();
                // An optional fourth argument is handed to Ai.SnapSample before rendering; the
                // third picks the layout, "grid" by default.
                if (args.Length > 3) Ai.SnapSample(args[3]);
                SidePanel.RenderTo(args[1], args.Length > 2 ? args[2] : "grid");
                return;
            }
            if (args.Length >= 2 && args[0] == "--activationtest")
            {
                Activation.SnapTo = args[1];
                // Any third argument, whatever its value, switches to the trial-ended message;
                // without one, Show gets null.
                Activation.Show(args.Length > 2
                    ? "Your free trial has ended. Get a license key on Discord to keep using GarreRo."
                    : null);
                return;
            }

            // uninstall must work even with no valid key, so it runs before
            // the activation gate - otherwise a lapsed trial strands the app
            if (uninstalling)
            {
                Core.Init();
                // --quiet may appear anywhere in the arguments; the process exits right after the
                // uninstall.
                Installer.Uninstall(args.Contains("--quiet"));
                Environment.Exit(0);
            }

            // agreement + key before anything else exists
            if (!snap && !Activation.Ensure())
            {
                // Snapshot mode skips the gate; a refused or failed activation shuts the app down
                // before Core.Init runs.
                app.Shutdown();
                return;
            }
            // Every mode below runs with Core already initialized and only as the single running
            // copy.
            Core.Init();
            if (args.Length >= 2 && args[0] == "--nvtest")
            {
                var log = new List<string>();
                // Shows "not set" when the setting is absent, otherwise the hex value tagged as
                // user-set or driver default.
                Func<NvDrs.Value, string> disp = v => !v.Found ? "not set"
                    : "0x" + v.Data.ToString("X") + (v.UserSet ? " (set)" : " (driver default)");
                try
                {
                    uint id = 0x00AC8497;
                    log.Add("name: " + NvDrs.NameOf(id));
                    var before = NvDrs.Read(id);
                    log.Add("before: " + disp(before));
                    // Writes a test value, then restores the old state: a user-set value is
                    // written back, and a driver default is reset instead of being pinned.
                    NvDrs.Write(id, 10240);
                    log.Add("after write: " + disp(NvDrs.Read(id)));
                    if (before.UserSet) NvDrs.Write(id, before.Data);
                    else NvDrs.Reset(id);
                    log.Add("after restore: " + disp(NvDrs.Read(id)));
                    // The output labels this name lookup as expected to be empty; ?? "" prints a
                    // null result as an empty string.
                    log.Add("unknown id name (should be empty): " + (NvDrs.NameOf(0x0BADF00D) ?? ""));
                }
                catch (Exception ex) { log.Add("error: " + ex.Message); }
                File.WriteAllLines(args[1], log);
                Environment.Exit(0);
            }
            // Arguments are output, host, port and an optional display name, which defaults to the
            // host.
            if (args.Length >= 4 && args[0] == "--boosttest")
            {
                // real 3-leg measurement, same code the panel runs
                var bt = new RouteTarget {
                    Name = args.Length > 4 ? args[4] : args[2],
                    Host = args[2], Port = int.Parse(args[3]) };
                var blines = new List<string>();
                try
                {
                    var bres = PingBoost.Check(bt, p => { });
                    blines.Add("server " + bt.Host + ":" + bt.Port + " in " + bres.ServerPlace +
                        " · direct avg " + Fmt.Num(bres.Direct.Avg, 0) +
                        " min " + Fmt.Num(bres.Direct.Min, 0) +
                        " jitter " + Fmt.Num(bres.Direct.Jitter, 1) +
                        " loss " + Fmt.Num(bres.Direct.Loss, 0) + "%");
                    // City is left-aligned in 12 columns and each ping right-aligned in 5, so the
                    // relay rows line up in the text file.
                    foreach (var r in bres.Rows)
                        blines.Add(string.Format("  {0,-12} to relay {1,5} + on {2,5} = {3,5}",
                            r.Relay.City, Fmt.Num(r.ToRelay, 0),
                            Fmt.Num(r.RelayToServer, 0), Fmt.Num(r.Total, 0)));
                    blines.Add("verdict: " + PingBoost.Verdict(bres));
                }
                catch (Exception ex) { blines.Add("error: " + ex.Message); }
                File.WriteAllLines(args[1], blines);
                Environment.Exit(0);
            }
            if (args.Length >= 2 && args[0] == "--historysnap")
            {
                // render the history card headlessly and save it as a png
                Core.Init();
                // "sample" fills in demo sessions instead of showing the
                // machine's real game history
                if (args.Length > 2 && args[2] == "sample")
                {
                    // The fixed seed 4 gives the same sample every run. Session i is dated 9 - i
                    // days back (i = 0 is nine days ago, i = 8 one day ago), with 40 + 7i minutes,
                    // so 40 up to 96.
                    var rnd = new Random(4);
                    for (int i = 0; i < 9; i++)
                        History.All.Add(new SessionSummary { GameId = "sample",
                            Game = "FiveM", Start = DateTime.Now.AddDays(i - 9),
                            Minutes = 40 + i * 7, AvgFps = 112 + i * 3.4 + rnd.Next(-6, 6),
                            Low1 = 70 + i * 2.6 + rnd.Next(-4, 4), AvgPing = 30 });
                }
                // The "sample" card reads the sessions added above; otherwise the real "fivem"
                // history is used.
                var card = History.Card(args.Length > 2 && args[2] == "sample" ? "sample" : "fivem");
                var holder = new Border { Width = 1000, Background = Theme.BgDeep,
                    Padding = new Thickness(16), Child = card };
                // The element is not hosted in a window, so it is measured and arranged by hand:
                // 1000 wide and up to 2000 tall, with the bitmap sized to the result at 96 dpi.
                holder.Measure(new System.Windows.Size(1000, 2000));
                holder.Arrange(new Rect(holder.DesiredSize));
                holder.UpdateLayout();
                var bmp = new RenderTargetBitmap((int)holder.ActualWidth,
                    (int)holder.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bmp.Render(holder);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using (var fs = File.Create(args[1])) enc.Save(fs);
                Environment.Exit(0);
            }
            if (args.Length >= 3 && args[0] == "--drivepage")
            {
                // "ok" renders the success page with no error; any other value renders the page
                // with "access_denied".
                File.WriteAllText(args[1], GDrive.DonePage(args[2] == "ok",
                    args[2] == "ok" ? null : "access_denied"));
                Environment.Exit(0);
            }
            if (args.Length >= 2 && args[0] == "--logopng")
            {
                // Size defaults to 512 px. Square mode shrinks the logo to 72% with a 14% margin
                // on each side (14 + 72 + 14 = 100), so at 512 px the image is about 369 px with
                // about 72 px margins on a dark grid.
                int px = args.Length > 2 ? int.Parse(args[2]) : 512;
                bool square = args.Length > 3 && args[3] == "square";
                var img = new Image { Source = Logo.Image(!square), Width = px, Height = px };
                FrameworkElement el = img;
                if (square)
                {
                    img.Margin = new Thickness(px * 0.14);
                    img.Width = img.Height = px * 0.72;
                    el = new Grid { Width = px, Height = px,
                        Background = Theme.B("#111111"), Children = { img } };
                }
                el.Measure(new System.Windows.Size(px, px));
                el.Arrange(new Rect(0, 0, px, px));
                var rt = new RenderTargetBitmap(px, px, 96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                rt.Render(el);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rt));
                using (var fs = File.Create(args[1])) enc.Save(fs);
                Environment.Exit(0);
            }
            if (args.Length >= 2 && args[0] == "--sharetest")
            {
                // render a sample share card to png without the window
                Core.Hw = HardwareInfo.Detect();
                var enc = new PngBitmapEncoder();
                // Two fixed FrameStats for the same process, the second with higher numbers, give
                // a repeatable card.
                enc.Frames.Add(BitmapFrame.Create(ShareCard.Render(new FrameStats
                {
                    Name = "FiveM_GTAProcess.exe", AvgFps = 112, Low1 = 71, Low01 = 48 },
                    new FrameStats { Name = "FiveM_GTAProcess.exe", AvgFps = 141,
                        Low1 = 98, Low01 = 77 })));
                using (var fs = File.Create(args[1])) enc.Save(fs);
                Environment.Exit(0);
            }
            if (args.Length > 0 && args[0] == "--discordtest")
            {
                DiscordPresenceTest();
                Environment.Exit(0);
            }
            if (args.Length > 0 && args[0] == "--installtest")
            {
                // The exit code carries the result: 0 when Install returns true, otherwise 1.
                Environment.Exit(Installer.Install(false) ? 0 : 1);
            }
            if (args.Length > 0 && args[0] == "--updatetest")
            {
                // drives the real update path end to end outside the UI
                Updater.Check(true);
                Log.Write("updatetest: " + Updater.Status);
                string err = Updater.Available != null ? Updater.Install() : "nothing to install";
                Log.Write("updatetest result: " + (err ?? "installed, restarting"));
                Environment.Exit(err == null ? 0 : 1);
            }
            // The window is created only after activation and Core.Init.
            var win = new MainWindow();
            app.MainWindow = win;
            // Snapshot runs still call app.Run, because explicit shutdown mode leaves ending the
            // process to whatever the window does after rendering.
            if (snap && args.Length > 2 && args[2] == "perf")
            {
                win.PerfReport(args[1]);
                app.Run();
                return;
            }
            if (snap) { win.Snapshot(args[1]); app.Run(); return; }
            // --tray: launched by the startup entry at login - stay hidden
            // like minimizing to tray. The Start menu entry never sets it,
            // so clicking the shortcut still opens the window normally.
            bool startInTray = args.Any(a => a.Equals("--tray",
                StringComparison.OrdinalIgnoreCase));
            if (!startInTray) win.Show();
            Updater.Start();
            WebIcons.Warm();
            // off the critical path: the crash check runs once the UI is idle
            win.Dispatcher.BeginInvoke((Action)Reporter.CheckLastCrash,
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // --installed also sets updated, so else-if ensures that only the install notice is
            // shown.
            if (installed)
                win.Notify("GarreRo is installed",
                    "Find it in the Start menu or Windows search any time.");
            else if (updated)
                win.Notify("GarreRo updated", "You're now on version " + Updater.CurrentText + ".");
            // An installed copy refreshes its registration, and a failure is only logged. An
            // uninstalled copy offers to install once idle and exits when Offer returns true.
            if (Installer.RunningInstalled)
            {
                try { Installer.Register(); }
                catch (Exception ex) { Log.Error("register", ex); }
            }
            else win.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (Installer.Offer(win)) win.ExitApp();
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // refresh the activity state a few seconds after the window is up
            var idleCheck = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            idleCheck.Tick += delegate { idleCheck.Stop(); Activity.Update(); };
            idleCheck.Start();
            // Waits for Show signals for the whole life of the process and hands each one to the
            // UI thread; as a background thread it does not keep the process alive.
            new Thread(() =>
            {
                while (showEvent.WaitOne())
                    app.Dispatcher.BeginInvoke((Action)win.ShowFromTray);
            }) { IsBackground = true }.Start();
            // Created only here, so --exit and --uninstall launches find the event only while a
            // normal copy is running. The listener waits for one signal and then exits the app on
            // the UI thread.
            var exitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "GarreRo.Exit");
            new Thread(() =>
            {
                if (exitEvent.WaitOne())
                    app.Dispatcher.BeginInvoke((Action)win.ExitApp);
            }) { IsBackground = true }.Start();
            // Returns after Shutdown, and the monitors are stopped only after that.
            app.Run();
            Core.Mon.Stop();
            FrameMonitor.Stop();
            // Keeps the mutex in use up to the very end of Main, holding the single-instance claim
            // until the process exits.
            GC.KeepAlive(mutex);
        }
    }
}
