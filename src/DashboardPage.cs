/*
 * Builds the dashboard's visual tree from shared app state (hardware info, last scan, profiles,
 * health, last session) and then keeps a row of telemetry tiles current. Build stacks the sections
 * top to bottom: an optional dismissible notice, a game strip, health alerts, the optimization and
 * last-session cards, live tiles, the system and hardware cards, and an optional boot card. The
 * tile and text fields are created in Build and written by Update, so Update depends on Build
 * having run first. Build ends by subscribing Update to Core.Mon.Updated and calling it once, and
 * OnHide removes that subscription. Dismiss and alert actions save settings or storage first and
 * then call Refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GarreRo
{
    /// <summary>
    /// Fields are reassigned on every Build and read by Update each time Core.Mon.Updated fires
    /// while the handler is subscribed.
    /// </summary>
    public class DashboardPage : Page
    {
        public override string Title { get { return "Dashboard"; } }
        public override string Subtitle { get { return "Live telemetry and optimization status"; } }

        /// <summary>
        /// New tiles are made on each Build, and Update writes their text and history into
        /// whichever set is current.
        /// </summary>
        Tile cpu, gpu, ram, vram, net, fps;
        TextBlock plan, game, cpuClock;
        /// <summary>
        /// Holds a rolling window of up to 60 FPS samples, one per Update, with 0 recorded when
        /// nothing is presenting. Build does not clear it, so it keeps its samples across rebuilds
        /// of the same page instance.
        /// </summary>
        readonly List<double> fpsHist = new List<double>();
        /// <summary>
        /// Keeps the exact delegate instance so OnHide can unsubscribe the same one it added.
        /// </summary>
        Action handler;

        public override UIElement Build()
        {
            // hw can be null while detection runs, and the Windows row and hardware card then show
            // placeholder text.
            var hw = Core.Hw;
            var scan = Core.LastScan;
            var page = new StackPanel();
            var active = Core.Profiles.Get(Core.Settings.ActiveProfile);

            // Message from GarreRo — shown to everyone, dismissible
            var notice = Updater.CurrentNotice;
            // The notice shows only when its Id differs from the stored dismissed Id. Dismissing
            // stores that Id, so a later notice with a new Id appears again.
            if (notice != null && Storage.Read("NoticeDismissed") != notice.Id)
            {
                // Level "warn" maps to Caution, "good" to Safe, and any other value to DeepOrange.
                var nc = notice.Level == "warn" ? Theme.Caution : notice.Level == "good" ? Theme.Safe : Theme.DeepOrange;
                // The Read more button is built only when Url is set, and null is passed in its
                // place otherwise.
                var nacts = U.Hs(8, notice.Url != null ? U.Ghost("Read more", () => Shell.Open(notice.Url)) : null,
                    U.Tip(U.Ghost("", () => { Storage.Write("NoticeDismissed", notice.Id); Refresh(); }, "\uE711"), "Dismiss"));
                // Three columns, Auto, * and Auto, hold the icon, the label with the message text,
                // and the action buttons.
                var msg = U.Card(U.Cols(14, new[] { "Auto", "*", "Auto" },
                    new[] { U.Icon(notice.Level == "warn" ? "\uE7BA" : "\uE946", 18, nc), (UIElement)U.V(2, U.Label("Message from GarreRo"), U.T(notice.Text, 13.5, null, true)), nacts }), 16);
                msg.BorderBrush = Theme.Tint(nc, 120);
                page.Children.Add(msg);
                U.Add(page, new Border { Height = 4 }, 14);
            }

            // Installed library, prioritized: the running game first, then detailed titles.
            var shown = Games.All.Where(g => Core.Watcher.ActiveGame == g || g.IsInstalled())
                .OrderBy(g => Core.Watcher.ActiveGame == g ? 0 : g.Detailed ? 1 : 2).ThenBy(g => g.Name).Take(8).ToList();
            // The query above keeps up to 8 games: the running game first (key 0), then Detailed
            // titles (1), then the rest (2), each group by name. With fewer than 4, it pads with
            // Detailed games not yet shown, even uninstalled ones. For example, 1 installed game
            // gets 3 more added, and those tiles read "Not detected on this PC".
            if (shown.Count < 4) shown.AddRange(Games.All.Where(g => g.Detailed && !shown.Contains(g)).Take(4 - shown.Count));
            // Counts every installed game, not just the 8 shown, and leaves out a running game
            // that is not installed.
            var installedCount = Games.All.Count(g => g.IsInstalled());
            page.Children.Add(U.Section("Games", installedCount + " installed games detected · Gaming Mode optimizes them automatically",
                U.Link("All " + Games.All.Count + " games", () => Host.Go("Games"))));
            U.Add(page, U.Flow(230, shown.Select(GameTile).ToArray(), 4, 14), 14);

            // Alerts: UAC off (risk banner), last unexpected shutdown cause.
            var health = Health.Current;
            // If health data has not loaded yet, loading starts with Refresh as its callback. The
            // alerts and boot card are left out until then.
            if (health == null) { Health.Load(Refresh); }
            else
            {
                var alerts = new List<UIElement>();
                // Clears a stale UAC dismissal once UAC is back on, so switching it off again
                // shows the banner anew.
                if (!health.UacOff && Core.Settings.DismissedUac) { Core.Settings.DismissedUac = false; Core.SaveSettings(); }
                // The fix action awaits ToolsPage.Switch on the Troubleshoot item with Id "uac"
                // and then calls Refresh. First throws if no item has that Id.
                if (health.UacOff && !Core.Settings.DismissedUac) alerts.Add(Alert("\uE7BA", "UAC is turned off",
                    "Microsoft Store apps can't open while UAC is off, including the NVIDIA Control Panel, and every program gets admin rights without asking.",
                    "Turn UAC back on", async () => { await ToolsPage.Switch(Troubleshoot.All.First(i => i.Id == "uac"), true); Refresh(); },
                    () => { Core.Settings.DismissedUac = true; Core.SaveSettings(); Refresh(); }));
                var sd = health.Shutdown;
                // Shows the shutdown alert only for a shutdown within the last 7 days whose tick
                // count differs from the stored dismissal. Dismissing saves When.Ticks, so a newer
                // shutdown appears again. With CountWeek 3, the text gains " · 3 times in the last
                // 7 days".
                if (sd != null && sd.When > DateTime.Now.AddDays(-7) && sd.When.Ticks != Core.Settings.DismissedShutdown)
                    alerts.Add(Alert("\uE7E8", "Your PC shut down unexpectedly · " + Fmt.When(sd.When),
                        sd.Cause + (sd.CountWeek > 1 ? " · " + sd.CountWeek + " times in the last 7 days" : "") + ". " + sd.Detail,
                        "Dismiss", () => { Core.Settings.DismissedShutdown = sd.When.Ticks; Core.SaveSettings(); Refresh(); }));
                // The alert stack is added only when at least one alert applies.
                if (alerts.Count > 0) U.Add(page, U.V(10, alerts.ToArray()), 16);
            }

            // Tweaks with no support issue count as recommended, and appliedCount is the subset of
            // those already applied. Together they feed the "applied / recommended" badge.
            int recCount = Catalog.All.Count(t => t.SupportIssue() == null);
            int appliedCount = Catalog.All.Count(t => t.SupportIssue() == null && t.IsApplied());
            // Picks the hint in order: no scan yet, then a scan with nothing recommended, then the
            // recommended count.
            string hint = scan == null ? "Run a scan to calculate your optimization score."
                : scan.Recommended.Count == 0 ? "All recommended optimizations are in place."
                : scan.Recommended.Count + " recommended optimizations available.";

            // The profile badge keeps only the text before the first '·', trimmed, so "Competitive
            // · Low latency" becomes "Competitive".
            var left = U.V(6,
                U.H(scan != null ? "Score " + scan.Score + "/100" : "Ready to scan", 20),
                U.Sub(hint, 12.5),
                U.Hs(6, U.Badge(appliedCount + " / " + recCount + " tweaks active", Theme.Safe),
                        U.Badge(active != null ? active.Name.Split('·')[0].Trim() : "No profile", Theme.DeepOrange))).With(v => v.VerticalAlignment = VerticalAlignment.Center);
            // ScoreRing receives null when no scan exists.
            var optimization = U.Card(U.V(16, U.Cols(20, new[] { "Auto", "*" }, Shared.ScoreRing(scan != null ? scan.Score : (int?)null, 104), left),
                U.Hs(10, U.Tip(U.Btn("Optimize Now", Flows.OptimizeNow, "PrimaryButton", "\uE945"), "Scans, then shows every change for you to review before applying."), U.Ghost("Scan PC", async () => await Flows.Scan(), "\uE721"))), 22);
            var flow = U.Flow(420,
                U.V(12, U.H("Optimization", 17), optimization),
                U.V(12, U.H("Last session", 17), SessionCard()));
            U.Add(page, flow, 26);

            U.Add(page, U.Section("Live performance", null, U.Link("Open FPS Lab", () => Host.Go("FPS Lab"))), 26);

            cpu = Tile.Make("CPU", "\uE950", "#FF8A00");
            gpu = Tile.Make("GPU", "\uE7F4", "#FF6A00");
            ram = Tile.Make("Memory", "\uE964", "#FF3D2E");
            // The VRAM tile's Sp is collapsed, and Update still fills in its value and subtitle.
            vram = Tile.Make("VRAM", "\uE7F8", "#FF8A3D"); vram.Sp.Visibility = System.Windows.Visibility.Collapsed;
            fps = Tile.Make("FPS", "\uE9D9", "#FF6A00"); fps.Sp.AutoMax = true;
            // The network tile sits in the lower flow with the system and hardware cards, not in
            // this row.
            U.Add(page, U.Flow(175, fps.El, cpu.El, gpu.El, ram.El, vram.El), 12);
            net = Tile.Make("Network", "\uE968", "#FF8A00"); net.Sp.AutoMax = true;

            // plan and game start empty and are filled by Update on every tick.
            plan = U.T("", 12.5, null, true); plan.TextAlignment = TextAlignment.Right;
            game = U.T("", 12.5, null, true); game.TextAlignment = TextAlignment.Right;
            cpuClock = U.T("", 12.5, null, true);
            var sys = U.Card(U.V(8, U.Label("System"),
                Row("Power plan", plan),
                Row("Windows", new TextBlock { Text = hw != null ? hw.OsName.Replace("Windows ", "Win ") + " · " + hw.OsBuild : "Detecting…", FontSize = 12.5, Foreground = Theme.Text, TextAlignment = TextAlignment.Right, TextTrimming = TextTrimming.CharacterEllipsis }),
                Row("Active game", game),
                Row("Benchmark", new TextBlock { Text = "Before / after in FPS Lab →", FontSize = 12.5, Foreground = Theme.Orange, TextAlignment = TextAlignment.Right }),
                Row("Profile", new TextBlock { Text = active != null ? active.Name.Split('·')[0].Trim() : "—", FontSize = 12.5, Foreground = Theme.Text, TextAlignment = TextAlignment.Right })), 18);
            // The CPU name drops a fixed set of substrings: "11th Gen ", "(R)", "(TM)" and " CPU".
            var hardware = U.Card(hw == null
                ? U.V(8, U.Label("Hardware"), U.Sub("Detecting hardware…", 12.5))
                : U.V(8, U.Label("Hardware"),
                Row("CPU", Small(hw.CpuName.Replace("11th Gen ", "").Replace("(R)", "").Replace("(TM)", "").Replace(" CPU", ""))),
                Row("GPU", Small(Vendor.Short(hw.GpuName) + " · " + Fmt.Num(hw.VramGB, 0) + " GB")),
                Row("Driver", Small(hw.GpuDriver + (hw.DriverAgeDays >= 0 ? " · " + hw.DriverAgeDays + " d old" : ""))),
                Row("Memory", Small(Fmt.Num(hw.RamGB, 0) + " GB · " + hw.RamSticks + "× · " + hw.RamConfigured + " MT/s")),
                Row("Board", Small(hw.Board))), 18);
            U.Add(page, U.Flow(290, net.El, sys, hardware), 16);
            // The boot card needs both loaded health data and its Boot info.
            if (health != null && health.Boot != null) U.Add(page, BootCard(health.Boot), 16);

            // The delegate is stored before subscribing so OnHide can remove it. The direct Update
            // call fills the tiles before the first monitor event arrives.
            handler = Update;
            Core.Mon.Updated += handler;
            Update();
            return page;
        }

        /// <summary>
        /// The subtitle is "Running" plus live FPS for the active game, or the game's profile name
        /// (or "Gaming profile") when installed, or else "Not detected on this PC".
        /// </summary>
        UIElement GameTile(GameDef g)
        {
            var w = Core.Watcher;
            var running = w.ActiveGame == g;
            bool installed = g.IsInstalled();
            var prof = Core.Profiles.Get(Games.ProfileFor(g));
            string sub = running ? "Running" + LiveFps(g)
                : installed ? (prof != null ? prof.Name.Split('·')[0].Trim() : "Gaming profile")
                : "Not detected on this PC";
            var icon = U.GameIcon(g, 44);
            var name = new TextBlock { Text = g.Name, FontSize = 14.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text };
            var subtitle = new TextBlock { Text = sub, FontSize = 12, Foreground = running ? Theme.Safe : Theme.Sub, TextTrimming = TextTrimming.CharacterEllipsis };
            // Switching on removes the Id from DisabledGames, and switching off adds it only if
            // absent, so no duplicates build up. Settings are saved on every toggle.
            var sw = U.Tip(U.Switch(null, w.IsEnabled(g.Id), on =>
            {
                if (on) Core.Settings.DisabledGames.Remove(g.Id);
                else if (!Core.Settings.DisabledGames.Contains(g.Id)) Core.Settings.DisabledGames.Add(g.Id);
                Core.SaveSettings();
            }), "Auto-optimize " + g.Name + " when it starts");
            var tile = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = Theme.Keycap,
                BorderBrush = running ? Theme.Safe : Theme.CardEdge,
                BorderThickness = new Thickness(1),
                Effect = Theme.CardShadow(),
                Padding = new Thickness(14),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = U.Cols(12, new[] { "Auto", "*", "Auto" },
                    icon, U.V(2, name, subtitle).With(v => v.VerticalAlignment = VerticalAlignment.Center), sw),
            };
            // Hover changes are skipped for the running tile so its Safe border stays put.
            tile.MouseEnter += (s, e) => { if (!running) tile.BorderBrush = Theme.CardHover; };
            tile.MouseLeave += (s, e) => { if (!running) tile.BorderBrush = Theme.CardEdge; };
            tile.MouseLeftButtonUp += (s, e) =>
            {
                // A click opens the game unless it started inside the switch. Sources that are not
                // a FrameworkElement also open the game.
                if (!(e.OriginalSource is System.Windows.FrameworkElement) || !IsInside((System.Windows.FrameworkElement)e.OriginalSource, sw)) Host.OpenGame(g.Id);
            };
            return tile;
        }

        static bool IsInside(System.Windows.DependencyObject el, System.Windows.DependencyObject container)
        {
            // Walks visual parents from el until it reaches container or runs out of parents.
            while (el != null) { if (el == container) return true; el = System.Windows.Media.VisualTreeHelper.GetParent(el); }
            return false;
        }

        static string LiveFps(GameDef g)
        {
            // Returns the FPS of the first presenting process that matches the game. Lookups that
            // throw, such as for a process that has exited, are skipped, and an empty string means
            // no match.
            foreach (var p in FrameMonitor.Presenting(false))
            {
                try { if (g.IsMatch(Process.GetProcessById(p.Pid))) return " · " + Fmt.Num(p.Fps, 0) + " FPS"; }
                catch { }
            }
            return "";
        }

        static UIElement SessionCard()
        {
            var s = Core.LastSession;
            if (s == null)
                return U.Card(U.V(8, U.Sub("Play a supported game and your session summary shows up here: duration, average FPS, 1% lows, ping, jitter and packet loss.", 12.5)), 22);
            // Durations of an hour or more read as hours and minutes, and shorter ones as minutes
            // and seconds. For example, 95 minutes gives "01h35m" and 2.5 minutes gives "2m30s".
            var span = TimeSpan.FromMinutes(s.Minutes);
            string dur = span.TotalHours >= 1 ? ((int)span.TotalHours).ToString("00") + "h" + span.Minutes.ToString("00") + "m" : span.Minutes + "m" + span.Seconds.ToString("00") + "s";
            // The game's icon is used when its Id is known, and initials of the session's game
            // name otherwise.
            var row = U.Cols(12, new[] { "Auto", "*", "Auto" },
                Games.Get(s.GameId) != null ? U.GameIcon(Games.Get(s.GameId), 40) : U.AppIcon(null, U.Initials(s.Game), 40),
                U.V(0, U.H(s.Game, 17), U.Sub(Fmt.When(s.Start) + (string.IsNullOrEmpty(s.Profile) ? "" : " · " + s.Profile.Split('·')[0].Trim()), 11.5)).With(v => v.VerticalAlignment = VerticalAlignment.Center),
                U.Hs(6, U.Sub("Duration", 12), U.Num(dur, 20)));
            Func<string, string, UIElement> stat = (k, v) => U.V(4, U.Label(k), U.T(v, 15, Theme.Text));
            // FPS figures of 0 or below show "—". Ping, jitter and loss show "—" only when
            // negative, so a real 0 is still displayed.
            var grid = U.Flow(90, new[] { stat("Avg FPS", s.AvgFps > 0 ? Fmt.Num(s.AvgFps, 0) : "—"), stat("1% low", s.Low1 > 0 ? Fmt.Num(s.Low1, 0) : "—"),
                stat("Avg ping", s.AvgPing >= 0 ? Fmt.Num(s.AvgPing, 0) + " ms" : "—"), stat("Jitter", s.Jitter >= 0 ? Fmt.Num(s.Jitter, 1) + " ms" : "—"),
                stat("Packet loss", s.Loss >= 0 ? Fmt.Num(s.Loss, 1) + "%" : "—") }, 5, 10);
            return U.Card(U.V(18, row, U.Divider(), grid), 22);
        }

        static UIElement Alert(string glyph, string title, string text, string action, Action run, Action dismiss = null)
        {
            // A separate Dismiss button is added only when a dismiss action is given. The shutdown
            // alert passes "Dismiss" as its main action instead.
            var btns = dismiss != null ? (FrameworkElement)U.Hs(8, U.Ghost(action, run), U.Ghost("Dismiss", dismiss)) : U.Ghost(action, run);
            btns.VerticalAlignment = VerticalAlignment.Center;
            var a = U.Card(U.Cols(16, new[] { "Auto", "*", "Auto" },
                U.Icon(glyph, 20, Theme.Caution).With(i => i.VerticalAlignment = VerticalAlignment.Center),
                U.V(4, U.H(title, 14.5), U.Sub(text, 12.5)), btns), 16);
            a.BorderBrush = Theme.Caution;
            a.BorderThickness = new Thickness(1);
            return a;
        }

        UIElement BootCard(Health.BootInfo b)
        {
            // Negative times show "—". Times under 100 s get one decimal place and longer ones
            // none.
            Func<double, string> secs = s => s < 0 ? "—" : Fmt.Num(s, s < 100 ? 1 : 0) + " s";
            // BootTime equal to DateTime.MinValue leaves out the time suffix.
            var left = U.V(8,
                U.Label("Last boot" + (b.BootTime != DateTime.MinValue ? " · " + Fmt.When(b.BootTime) : "")),
                Row("Motherboard (BIOS)", Small(secs(b.BiosSec)).With(t => { if (b.BiosSec > 8) t.Foreground = Theme.Caution; })),
                Row("Windows to sign-in", Small(secs(b.WindowsSec)).With(t => { if (b.WindowsSec > 40) t.Foreground = Theme.Caution; })),
                Row("Startup apps", Small(b.StartupApps + " of " + b.StartupTotal + " on").With(t => { if (b.StartupApps > 8) t.Foreground = Theme.Caution; })),
                Row("Fast Startup", Small(b.HibernationOff ? "Off (hibernation off)" : (b.FastStartupOff ? "Off" : "On"))));
            var list = U.V(8, U.Label("How to boot faster"));
            // The healthy message replaces the list only when Advice is empty.
            if (b.Advice.Count == 0) U.Add(list, U.Sub("Your boot looks healthy. Nothing to fix.", 12.5), 0);
            foreach (var a in b.Advice)
                U.Add(list, U.Cols(10, new[] { "Auto", "*" }, U.Icon("\uE946", 13, Theme.DeepOrange), U.T(a, 12.5, null, true)), 0);
            var actions = new List<UIElement>();
            // Uses the same over-8 threshold as the Caution color on the startup row.
            if (b.StartupApps > 8) actions.Add(U.Ghost("Manage startup apps", () => Host.Go("Services")));
            var fast = Catalog.Get("sys.faststartup");
            // Offered only when Fast Startup is off, hibernation is on, and the "sys.faststartup"
            // catalog tweak is applied. The action calls Flows.TurnOff on that tweak and then
            // Health.Invalidate.
            if (b.FastStartupOff && !b.HibernationOff && fast != null && fast.IsApplied())
                actions.Add(U.Ghost("Turn Fast Startup back on", () => { Flows.TurnOff(fast); Health.Invalidate(); }));
            if (actions.Count > 0) U.Add(list, U.Hs(10, actions.ToArray()), 4);
            return U.Card(U.Flow(320, left, list), 18);
        }

        static TextBlock Small(string s)
        {
            return new TextBlock { Text = s, FontSize = 12.5, Foreground = Theme.Text, TextAlignment = TextAlignment.Right, TextTrimming = TextTrimming.CharacterEllipsis };
        }

        static Grid Row(string k, TextBlock v)
        {
            // Right-aligns the value so it lines up against the label column.
            v.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            return U.Cols(10, new[] { "Auto", "*" }, U.Sub(k, 12.5), v);
        }

        public override void OnHide()
        {
            // Unsubscribes the stored delegate and clears the field so the hidden page stops
            // receiving monitor updates.
            if (handler != null) Core.Mon.Updated -= handler; handler = null;
        }

        // FPS of the presenting process; when the running game draws no frames fall back to any presenter.
        static ProcFps CurrentFps()
        {
            // Returns null when nothing presents. If the active game has no matching presenter,
            // the first presenter in the list is used.
            var all = FrameMonitor.Presenting(false);
            if (all.Count == 0) return null;
            var g = Core.Watcher.ActiveGame;
            if (g != null) foreach (var p in all) try { if (g.IsMatch(Process.GetProcessById(p.Pid))) return p; } catch { }
            return all[0];
        }

        void Update()
        {
            // Reads the tile fields set in Build, so it must not run before Build.
            var frame = CurrentFps();
            if (frame != null && frame.Fps > 0)
            {
                fps.Val.Text = Fmt.Num(frame.Fps, 0);
                fps.Unit.Text = "FPS";
                fps.Sub.Text = frame.Name + " · " + Fmt.Num(frame.FrameTime, 1) + " ms · 1% low " + Fmt.Num(frame.Low1, 0);
            }
            else
            {
                // The subtitle says whether the frame engine is running with no game drawing
                // frames, or is off.
                fps.Val.Text = "—"; fps.Unit.Text = ""; fps.Sub.Text = FrameMonitor.Running ? "No game drawing frames" : "Frame engine off";
            }
            // Adds one sample per call and drops the oldest once there are more than 60.
            fpsHist.Add(frame != null ? frame.Fps : 0); if (fpsHist.Count > 60) fpsHist.RemoveAt(0);
            fps.Sp.Set(fpsHist);

            var s = Core.Mon.Last;
            cpu.Val.Text = Fmt.Num(s.Cpu, 0); cpu.Unit.Text = "%";
            // Clock speed is shown in GHz, so 3600 MHz becomes "3.60 GHz". A zero clock or
            // temperature reads "n/a".
            cpu.Sub.Text = (s.CpuMHz > 0 ? Fmt.Num(s.CpuMHz / 1000.0, 2) + " GHz" : "clock n/a") + " · " + (s.CpuTemp > 0 ? Fmt.Num(s.CpuTemp, 0) + " °C (ACPI)" : "temp n/a");
            cpu.Sp.Set(Core.Mon.CpuHist);

            // A negative Gpu value means no telemetry yet, and in that branch the unit text is
            // left unchanged.
            if (s.Gpu >= 0)
            {
                gpu.Val.Text = Fmt.Num(s.Gpu, 0); gpu.Unit.Text = "%";
                gpu.Sub.Text = (s.GpuMHz > 0 ? Fmt.Num(s.GpuMHz, 0) + " MHz" : "clock n/a") + " · " + (s.GpuTemp > 0 ? Fmt.Num(s.GpuTemp, 0) + " °C" : "temp n/a") + (s.GpuPower > 0 ? " · " + Fmt.Num(s.GpuPower, 0) + " W" : "");
            }
            else { gpu.Val.Text = "—"; gpu.Sub.Text = "Waiting for GPU telemetry…"; }
            gpu.Sp.Set(Core.Mon.GpuHist);

            ram.Val.Text = Fmt.Num(s.RamUsed, 1); ram.Unit.Text = "/ " + Fmt.Num(s.RamTotal, 0) + " GB";
            // The percentage is computed only when RamTotal is positive, which avoids dividing by
            // zero. For example, 12 GB used of 32 GB is 37.5%, formatted with no decimals.
            ram.Sub.Text = (s.RamTotal > 0 ? Fmt.Num(s.RamUsed / s.RamTotal * 100, 0) : "0") + "% in use";
            ram.Sp.Set(Core.Mon.RamHist);

            // A negative VramUsed means unavailable. Used and total are divided by 1024, so 6144
            // shows as "6.00", and a negative total is clamped to 0 GB.
            if (s.VramUsed >= 0)
            {
                vram.Val.Text = Fmt.Num(s.VramUsed / 1024.0, 2);
                vram.Unit.Text = "/ " + Fmt.Num(Math.Max(0, s.VramTotal) / 1024.0, 0) + " GB";
                var vp = s.VramTotal > 0 ? s.VramUsed / s.VramTotal * 100 : 0;
                // Usage above 90% adds the texture-quality hint and turns the subtitle Caution.
                vram.Sub.Text = Fmt.Num(vp, 0) + "% dedicated memory" + (vp > 90 ? " · lower texture quality" : "");
                vram.Sub.Foreground = vp > 90 ? Theme.Caution : Theme.Sub;
            }
            else { vram.Val.Text = "—"; vram.Sub.Text = "VRAM usage unavailable"; }

            // A negative ping shows "—", loss above 1% turns the subtitle Caution, and a null
            // PingHost shows as empty.
            net.Val.Text = s.Ping >= 0 ? Fmt.Num(s.Ping, 0) : "—"; net.Unit.Text = "ms ping";
            net.Sub.Text = "Jitter " + (s.Jitter >= 0 ? Fmt.Num(s.Jitter, 1) + " ms" : "—") + " · Loss " + Fmt.Num(s.Loss, 0) + "% · " + (Core.Settings.PingHost ?? "");
            net.Sub.Foreground = s.Loss > 1 ? Theme.Caution : Theme.Sub;
            net.Sp.Set(Core.Mon.PingHist);

            plan.Text = s.PowerPlan;
            var a = Core.Watcher.ActiveGame;
            // Shows the active game with "(Gaming Mode)" in Safe color, or "None detected" in
            // normal text.
            game.Text = a != null ? a.Name + " (Gaming Mode)" : "None detected";
            game.Foreground = a != null ? Theme.Safe : Theme.Text;
        }
    }
}
