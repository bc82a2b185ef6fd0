/*
 * Builds the Network page from a few pieces. A ping test and a DNS benchmark report on the
 * configured host and resolvers. Network profiles turn benchmark results and catalog tweaks into
 * changes the user confirms. A Route Lab and a Ping Boost check compare routes to a chosen game
 * server, and a live route monitor pings every target. Build creates all controls from the current
 * field values, and each action stores its result in a field and calls Refresh, so the page is
 * rebuilt from that state. Background work (the monitor thread, geolocation and cfx.re refreshes)
 * hands its results back through Core.Post before it touches controls or settings. Lab results,
 * lookups already requested and the selected servers live in static fields, so they outlast page
 * rebuilds and new page instances for the rest of the session.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Windows; using System.Windows.Controls; using Microsoft.Win32;
namespace GarreRo {
    public class NetworkPage : Page {
        /// <summary>
        /// Reference endpoints, always listed ahead of the user's saved servers. None of them sets
        /// a Port, so the monitor pings them over ICMP, and the Boost check leaves them out
        /// whenever a saved server has a port. These objects are shared by every page instance, so
        /// a location that LookupGeo fills in stays on them for the session.
        /// </summary>
        private static readonly RouteTarget[] Presets = {
            new RouteTarget { Name = "Cloudflare (internet baseline)", Host = "1.1.1.1" },
            new RouteTarget { Name = "Google DNS", Host = "8.8.8.8" },
            new RouteTarget { Name = "Cfx.re (FiveM backend)", Host = "cfx.re" },
            new RouteTarget { Name = "Epic Games services", Host = "epicgames.com" },
            new RouteTarget { Name = "Minecraft services", Host = "minecraft.net" } };

        /// <summary>
        /// Result of the last 30-ping test. While it is null, Build shows the live figures from
        /// Core.Mon.Last instead.
        /// </summary>
        private PingStats test;
        /// <summary>
        /// Last DNS benchmark. It stays null until RunDns or ApplyProfile runs one, and Build shows
        /// "Not tested yet" until then.
        /// </summary>
        private List<DnsResult> dns;
        /// <summary>
        /// Index of the selected profile: 0 Default, 1 Stable Connection, 2 Lowest Ping, 3
        /// Competitive. It picks the note, the button style and how many adapter tweaks
        /// ApplyProfile takes.
        /// </summary>
        private int profile;
        /// <summary>
        /// Set by StartMonitor and cleared by Stop or OnLeave. The monitor thread checks it before
        /// every ping.
        /// </summary>
        private volatile bool monitoring;
        /// <summary>
        /// Generation number of the monitor. Each StartMonitor increments it, and a thread keeps
        /// running only while the number it captured still matches.
        /// </summary>
        private volatile int monitorRun;
        /// <summary>
        /// Rolling ping statistics per host. The monitor thread fills it and RouteRow and
        /// LocationLine read it on the UI thread, so every lookup or insert is made under a lock on
        /// the dictionary.
        /// </summary>
        private readonly Dictionary<string, PingStats> routeStats = new Dictionary<string, PingStats>();
        /// <summary>
        /// The four figure cells (now, average, jitter, loss) of each host's row in the current
        /// build. Monitor updates are written into them in place, without rebuilding the page.
        /// </summary>
        private readonly Dictionary<string, TextBlock[]> routeCells = new Dictionary<string, TextBlock[]>();
        /// <summary>
        /// Route Lab results per game server host, holding one entry per route name once MergeLab
        /// has run.
        /// </summary>
        private static readonly Dictionary<string, List<RouteResult>> labResults = new Dictionary<string, List<RouteResult>>();
        /// <summary>
        /// Hosts whose geolocation was already requested this session, plus the "__self" key for
        /// the user's own location. A host is never asked twice, even when the first answer failed.
        /// </summary>
        private static readonly HashSet<string> geoAsked = new HashSet<string>();
        /// <summary>
        /// Host selected in the Route Lab dropdown. BuildRouteLab resets it when it is null or no
        /// longer among Targets.
        /// </summary>
        private static string labHost;
        /// <summary>
        /// Host selected in the Ping Boost dropdown. BuildBoostCheck resets it in the same way.
        /// </summary>
        private static string boostHost;
        /// <summary>
        /// Makes RefreshCfxTargets do its work only once per process, however often the page is
        /// built.
        /// </summary>
        private static bool cfxRefreshed;

        public override string Title { get { return "Network"; } }
        public override string Subtitle { get { return "Latency diagnostics, DNS benchmark, adapter tuning and route monitoring"; } }
        public override bool RefreshOnChange { get { return false; } }
        /// <summary>
        /// Enumerated fresh on each use, so newly saved servers show up straight away. StartMonitor
        /// takes a list snapshot instead.
        /// </summary>
        private IEnumerable<RouteTarget> Targets { get { return Presets.Concat(Core.Settings.RouteTargets); } }

        public override UIElement Build() {
            StackPanel s = new StackPanel();
            // The adapter and DNS servers are read once per build. With no adapter, the card shows
            // "No connection" and an empty detail line.
            var adapter = NetTools.PrimaryAdapter();
            var dnsNow = NetTools.CurrentDnsServers();
            // Speed is divided down to Mbps, so 1,000,000,000 shows as 1000 Mbps. Any adapter type
            // other than wireless is labelled Ethernet.
            var card = U.Card(U.V(8, U.Label("Active adapter"), U.H(adapter != null ? adapter.Name : "No connection", 17),
                U.Sub(adapter != null ? adapter.Description + " · " + adapter.Speed / 1000000 + " Mbps · " + (adapter.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 ? "Wi-Fi" : "Ethernet") : "", 12),
                U.Sub("DNS: " + (dnsNow.Count > 0 ? string.Join(", ", dnsNow) : "—"), 12),
                U.Hs(8, U.Tip(U.Btn("Run network test", RunTest, "PrimaryButton"), "30 pings to your latency host: average ping, jitter and packet loss"))));

            var live = Core.Mon.Last;
            // Each figure comes from the finished test when one exists, otherwise from the live
            // monitor sample. A negative ping or jitter is shown as a dash.
            double ping = test != null ? test.Avg : live.Ping, jit = test != null ? test.Jitter : live.Jitter, loss = test != null ? test.Loss : live.Loss;
            // Loss counts as a caution only above 1%: 2% gets the caution colour, while exactly 1%
            // stays in the safe colour.
            var metrics = U.Even(12, Metric("Ping", ping >= 0 ? Fmt.Num(ping, 0) + " ms" : "—", Theme.Orange),
                Metric("Jitter", jit >= 0 ? Fmt.Num(jit, 1) + " ms" : "—", Theme.DeepOrange),
                Metric("Packet loss", Fmt.Num(loss, 0) + "%", loss > 1 ? Theme.Caution : Theme.Safe));
            var m = U.Card(U.V(10, U.Label(test != null ? "Test result · 30 pings to " + test.Host : "Live · " + Core.Settings.PingHost), metrics,
                U.Sub(test != null ? "min " + Fmt.Num(test.Min, 0) + " ms · max " + Fmt.Num(test.Max, 0) + " ms · " + test.Received + "/" + test.Sent + " replies" : "Run a test for a 30-sample measurement.", 12)));
            s.Children.Add(U.Cols(14, new[] { "*", "2*" }, card, m));

            // DNS
            var dnsCard = U.V(10, U.Section("DNS latency", "Queries each resolver directly (bypassing cache) for game-related domains. Lower is better.",
                U.Ghost("Benchmark DNS", RunDns, "\uE768")));
            if (dns != null) {
                // Scale for the bars: the slowest median among resolvers that answered, never
                // below 1 so the width division can't divide by zero. If no resolver answered, the
                // scale is 1.
                double worst = Math.Max(1, dns.Where(d => d.Median > 0).Select(d => d.Median).DefaultIfEmpty(1).Max());
                // Fastest resolver that answered. It is null when every resolver timed out, and
                // then no row gets the FASTEST badge and no switch button appears.
                var best = dns.Where(d => d.Median > 0).OrderBy(d => d.Median).FirstOrDefault();
                // Timeouts (a median of 0 or below) sort as 9999, so they sink to the bottom of
                // the list.
                foreach (var d in dns.OrderBy(d => d.Median <= 0 ? 9999 : d.Median)) {
                    // Width is the median's share of 260 pixels relative to the slowest, with a
                    // 6-pixel minimum. Medians of 10 and 40 ms give a scale of 40 and widths of 65
                    // and 260; a 0.5 ms median would come to 3.25 and is raised to 6. Timeouts get
                    // width 0.
                    var bar = new Border { Height = 6, CornerRadius = new CornerRadius(3), Background = d == best ? Theme.Accent : Theme.StrokeStrong,
                        HorizontalAlignment = HorizontalAlignment.Left, Width = d.Median > 0 ? Math.Max(6, 260 * d.Median / worst) : 0 };
                    U.Add(dnsCard, U.Cols(12, new[] { "200", "*", "90" }, U.Hs(6, U.T(d.Name, 12.5, null, true), d.Current ? U.Badge("CURRENT", Theme.DeepOrange) : null, d == best ? U.Badge("FASTEST", Theme.Safe) : null),
                        bar, U.T(d.Median > 0 ? Fmt.Num(d.Median, 1) + " ms" : "timeout", 12.5, d.Median > 0 ? Theme.Text : Theme.Danger, true)), 6);
                }
                // The switch is offered only when the fastest resolver is not the one already in
                // use.
                if (best != null && !best.Current)
                    U.Add(dnsCard, U.Hs(10, U.Btn("Use " + best.Name + " DNS", () => ApplyDns(best), "PrimaryButton"), U.Sub("Backed up first. Restore anytime from Backups or with Default below.", 12)), 6);
            } else U.Add(dnsCard, U.Sub("Not tested yet.", 12.5), 4);
            U.Add(s, U.Card(dnsCard), 14);

            // Network profiles (consolidated: DNS + adapter power tweaks)
            var profileNames = new[] { "Default", "Stable Connection", "Lowest Ping", "Competitive" };
            var profileNotes = new[] {
                "Restores every network change GarreRo made (DNS, adapter power saving, throttling) to the backed-up values.",
                "Fastest tested DNS + adapter Energy-Efficient Ethernet off. Removes link-wake latency spikes.",
                "Stable Connection + multimedia network throttling off.",
                "Lowest Ping + adapter interrupt moderation off (lowest latency, slightly higher CPU use)." };
            // Dropdown keys are the index as text ("0" to "3"). The change handler parses the key
            // back into profile and rebuilds the page.
            var opts = profileNames.Select((n, i) => new KeyValuePair<string, string>(i.ToString(), n)).ToList();
            // The note and the button follow the selected profile. Index 0 turns the button into a
            // restore with the ghost style, handled by the first branch of ApplyProfile.
            var prof = U.V(12,
                U.Section("Network profile", "Pick a preset, review the exact changes, then apply. Everything is backed up"),
                U.Cols(16, new[] { "Auto", "*", "Auto" }, U.Dropdown(opts, profile.ToString(), v => { profile = int.Parse(v); Refresh(); }, 240),
                    U.Sub(profileNotes[profile], 12.5),
                    U.Btn(profile == 0 ? "Restore defaults" : "Review & apply", ApplyProfile, profile == 0 ? "GhostButton" : "PrimaryButton")),
                U.T("GarreRo doesn't reroute your traffic like ExitLag (that needs relay servers). It tunes your PC's side of the connection and measures your route honestly.", 11.5, Theme.Muted, true));
            U.Add(s, U.Card(prof), 14);

            var tools = U.V(0,
                U.OptionRow("Flush DNS cache", "Clears cached DNS lookups. Harmless, fixes stale server addresses.", U.Ghost("Run", () => Flows.Maintenance("Flush DNS", null, Maintenance.FlushDns)), false),
                U.OptionRow("Back up TCP/IP config", "Saves your current TCP/IP and adapter settings to a text file in the GarreRo data folder.", U.Ghost("Back up", () => Flows.Maintenance("TCP/IP backup", null, () => "Saved to " + NetTools.BackupTcpConfig())), false),
                U.OptionRow("Restart adapter", "Briefly disconnects and reconnects (a few seconds). Needed after adapter setting changes.", U.Ghost("Restart", () => Flows.Maintenance("Restart adapter", "Your connection drops for a few seconds. Adapter setting changes take effect after this.", NetTools.RestartAdapter, true)), false));
            U.Add(s, U.Collapsible("Network tools", "Flush DNS, back up TCP/IP settings, restart the adapter", tools, false, "net.tools"), 14);

            // Called on every build, but it only starts work on the first one in the process.
            RefreshCfxTargets();
            // The Route Lab is built only with Pro. Otherwise a locked card takes its place.
            U.Add(s, Pro.HasPro ? BuildRouteLab() : Pro.LockedCard("Route Lab", "Measures whether a VPN or tunnel (Cloudflare WARP, Proton VPN…) is actually faster than your normal route to a game server."), 14);
            U.Add(s, BuildBoostCheck(), 14);

            // Route monitor
            routeCells.Clear();
            // Each row registers its cells in routeCells, which was cleared just before, so the
            // monitor writes only into this build's controls.
            var hostBox = new TextBox { Height = 38, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(12, 0, 12, 0) };
            // Pressing Enter adds the typed target, the same as the Add server button.
            hostBox.KeyDown += (se, k) => { if (k.Key == System.Windows.Input.Key.Return) AddTarget(hostBox.Text); };
            var field = U.WithPlaceholder(hostBox, "Paste a cfx.re/join link, an IP or IP:port");
            field.HorizontalAlignment = HorizontalAlignment.Stretch;
            // The last column switches between Stop and Start monitor. Stop clears the flag and
            // rebuilds the page, so the button flips back and the LIVE badge disappears.
            var add = U.Cols(10, new[] { "*", "Auto", "Auto" },
                field,
                U.Ghost("Add server", () => AddTarget(hostBox.Text), "\uE710"),
                monitoring ? U.Danger("Stop", () => { monitoring = false; Refresh(); }, "\uE71A") : U.Btn("Start monitor", StartMonitor, "PrimaryButton", "\uE768"));
            var rm = U.V(16, U.Section("Game Route Monitor", "Live ping, jitter and packet loss to your game servers, updated every 1.5 s", monitoring ? U.Badge("LIVE", Theme.Safe) : null), add);
            // Saved servers are listed first and each has a remove button. The presets follow
            // without one.
            var custom = Core.Settings.RouteTargets.ToList();
            if (custom.Count > 0) {
                U.Add(rm, RouteHeader("Your servers"), 6);
                foreach (var t in custom) U.Add(rm, RouteRow(t, true), 6);
            } else U.Add(rm, U.Sub("Add your FiveM server above to measure the route you actually play on.", 12.5), 4);
            U.Add(rm, RouteHeader("Reference endpoints"), 14);
            foreach (var t in Presets) U.Add(rm, RouteRow(t, false), 6);
            U.Add(s, U.Card(rm), 14);

            return s;
        }

        // Ping Boost forecast for the selected game server
        async void RunBoostCheck() {
            // Uses the host that BuildBoostCheck last selected. The stored result is read back
            // through PingBoost.Last when Refresh rebuilds the box.
            var t = Targets.First(x => x.Host == boostHost);
            // If the check fails, its message is shown and the page is not rebuilt.
            try { await Dlg.Progress("Ping Boost check", p => PingBoost.Check(t, p)); }
            catch (Exception ex) { Dlg.Info("Ping Boost check", ex.Message); return; }
            Refresh();
        }

        /// <summary>
        /// Leaving the page stops the monitor. Its thread ends after the current ping or sleep.
        /// </summary>
        public override void OnLeave() { monitoring = false; }

        UIElement BuildBoostCheck() {
            // Targets with a port, which are saved game servers, are preferred. Only when there
            // are none do all targets, presets included, become choices.
            var options = Targets.Where(x => x.Port > 0).ToList();
            if (options.Count == 0) options = Targets.ToList();
            // Keeps the selection valid. For example, after the selected server is removed it
            // falls back to the first option.
            if (boostHost == null || !options.Any(x => x.Host == boostHost)) boostHost = options[0].Host;
            var bopts = options.Select(x => new KeyValuePair<string, string>(x.Host, x.Name + "  ·  " + x.Host + (x.Port > 0 ? ":" + x.Port : ""))).ToList();
            var res = PingBoost.Last(boostHost);

            var row = U.Cols(14, new[] { "Auto", "*", "Auto" },
                U.V(4, U.Label("Game server"), U.Dropdown(bopts, boostHost, v => { boostHost = v; Refresh(); }, 380)), new Border(),
                U.Hs(10, U.Btn(res == null ? "Check my route" : "Check again", RunBoostCheck, "PrimaryButton", "\uE768")));
            row.VerticalAlignment = VerticalAlignment.Bottom;
            var col = U.V(14, U.Section("Could Ping Boost help you?", "Compares your normal route with going through a fast data centre first, like ExitLag does. Nothing is changed, it's only a test", U.Badge("COMING TO PRO", Theme.Orange)), row);

            // Without a stored result, only the picker and the instructions are shown.
            if (res == null) {
                U.Add(col, U.Sub("Pick the server you play on and press Check my route. It takes about 15 seconds. To add your FiveM server, paste its cfx.re join link in the Game Route Monitor below.", 12.5).With(t => t.TextWrapping = TextWrapping.Wrap), 0);
                return U.Card(col, 20);
            }

            var cols = new[] { "2*", "*", "*", "*" };
            var table = new StackPanel();
            table.Children.Add(U.Cols(10, cols, U.Label("Route"), U.Label("Your ping to it"), U.Label("On to the server"), U.Label("Total")));
            // Builds one table row. top adds the BEST badge and the safe colour; direct keeps the
            // total in normal text rather than the muted colour used for relays.
            Func<string, string, string, string, bool, bool, UIElement> tableRow = (name, a, b, total, top, direct) => {
                var r2 = U.Cols(10, cols, U.Hs(8, U.T(name, 13, Theme.Text), top ? U.Badge("BEST", Theme.Safe) : null), U.T(a, 13, Theme.Sub), U.T(b, 13, Theme.Sub), U.T(total, 13, top ? Theme.Safe : (direct ? Theme.Text : Theme.Sub)));
                r2.Margin = new Thickness(0, 8, 0, 0);
                return r2;
            };
            // noGain is set when there is no best relay or its gain is zero or less. In that case
            // the direct row carries the BEST badge; otherwise the best relay row does.
            var best = res.Best; bool noGain = best == null || res.Gain <= 0;
            table.Children.Add(tableRow("Direct (your internet provider)", "—", "—", res.Direct.Avg >= 0 ? Fmt.Num(res.Direct.Avg, 0) + " ms" : "no reply", noGain, true));
            // Shows at most six relay rows. A relay that doesn't reply shows "no reply", and a
            // total of 0 or less shows a dash.
            foreach (var b in res.Rows.Take(6)) {
                bool toServer = b.RelayToServer >= 0; double total = b.Total;
                table.Children.Add(tableRow("Relay in " + b.Relay.City, b.ToRelay >= 0 ? Fmt.Num(b.ToRelay, 0) + " ms" : "no reply", toServer ? "~" + Fmt.Num(b.RelayToServer, 0) + " ms" : "—", total > 0 ? "~" + Fmt.Num(total, 0) + " ms" : "—", !noGain && b == best, false));
            }
            U.Add(col, new Border { Background = Theme.CardStrong, CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 12), Child = table }, 0);

            U.Add(col, new Border { Background = Theme.CardStrong, BorderBrush = Theme.StrokeStrong, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 10),
                Child = U.Hs(10, U.Icon("\uE946", 15, Theme.Orange), U.T(PingBoost.Verdict(res), 13, Theme.Text, true).With(t => t.TextWrapping = TextWrapping.Wrap)) }, 0);
            U.Add(col, U.T("Server in " + (res.ServerPlace ?? "unknown location") + " · tested " + Fmt.Ago(res.Time) + ". Your pings are measured; the data-centre-to-server part is estimated from the distance (those networks take near-direct paths).", 11.5, Theme.Muted, true).With(t => t.TextWrapping = TextWrapping.Wrap), 0);
            return U.Card(col, 20);
        }

        // Plain-English location plus the provider when one was found, and the
        // distance to you. Asks for geolocation in the background the first
        // time a server is shown.
        UIElement LocationLine(RouteTarget t) {
            // When there is no location yet, a lookup is started and a placeholder is shown. The
            // row is rebuilt when the answer arrives.
            if (string.IsNullOrEmpty(t.Location)) {
                LookupGeo(t);
                return U.T(t.Host + (t.Port > 0 ? ":" + t.Port : "") + "  ·  locating…", 11.5, Theme.Muted);
            }
            // The parts are the host with its optional port and the location, then the provider
            // and the distance when known, all joined with dots.
            var parts = new List<string> { t.Host + (t.Port > 0 ? ":" + t.Port : ""), t.Location };
            if (!string.IsNullOrEmpty(t.Provider)) parts.Add(t.Provider);
            // Use the cached "where am I" (fetched off the UI thread) — never the
            // blocking Self() here, or the background lookup freezes the app.
            var me = NetTools.SelfCached;
            // If the user's own location isn't cached, it is requested once in the background. The
            // distance appears after the Refresh that follows.
            if (me == null) LookupGeo(t, selfOnly: true);
            // Distance is -1 when the own location is missing or failed, or when both of the
            // target's coordinates are 0, which is treated as unknown.
            double km = me != null && me.Ok && (t.Lat != 0 || t.Lon != 0) ? NetTools.DistanceKm(me.Lat, me.Lon, t.Lat, t.Lon) : -1;
            if (km > 0) parts.Add(km.ToString("N0") + " km");

            var line = U.Hs(5, U.Icon("\uE707", 10, Theme.Muted), new TextBlock { Text = string.Join("  ·  ", parts), FontSize = 11.5, Foreground = Theme.Sub, TextTrimming = TextTrimming.CharacterEllipsis });

            // Edge / DDoS-protection detection: a ping faster than physics allows
            // means the reply came from a nearby protection node, not the server.
            string basis = "Where this IP is registered and hosted." + (km > 0 ? " Over fibre, the fastest possible round trip from you is about " + Fmt.Num(NetTools.MinRttMs(km), 0) + " ms." : "");
            PingStats s;
            // The monitor thread adds to routeStats, so it is read under its lock.
            lock (routeStats) routeStats.TryGetValue(t.Host, out s);
            // Flags an edge node when the best ping is under 1.25 times MinRttMs for the distance.
            // If MinRttMs returns 20 ms, the threshold is 25 ms: a 12 ms minimum gets the badge
            // and a 30 ms one does not. It needs both a known distance and at least one reply.
            if (km > 0 && s != null && s.Min > 0 && s.Min < NetTools.MinRttMs(km) * 1.25) {
                U.Add(line, U.Tip(U.Badge("EDGE NODE", Theme.DeepOrange), "Your ping (" + Fmt.Num(s.Min, 0) + " ms) is faster than the distance to " + t.Location + " allows. You're most likely connecting to a DDoS-protection or proxy node near you, which forwards to the real server."), 4);
                basis += " Your ping is lower than that, so you're reaching a closer protection/edge node.";
            }
            line.ToolTip = basis;
            return line;
        }

        // One lookup per IP per session, off the UI thread. Updates the row's
        // location when the answer arrives.
        void LookupGeo(RouteTarget t, bool selfOnly = false) {
            // The own-location lookup has its own key, so it also runs at most once per session.
            if (selfOnly) {
                lock (geoAsked) { if (!geoAsked.Add("__self")) return; }
                // The page is refreshed on the UI thread only when this lookup succeeded.
                System.Threading.Tasks.Task.Run(() => { if (NetTools.Self().Ok) Core.Post(Refresh); });
                return;
            }
            // The check and the add happen under one lock, so two calls can't both start a lookup
            // for the same host.
            lock (geoAsked) { if (!geoAsked.Add(t.Host)) return; }
            System.Threading.Tasks.Task.Run(() => {
                // Also get our own location, used to estimate how far the server is
                NetTools.Self();
                // The value Self returns isn't used here; LocationLine reads NetTools.SelfCached
                // for the distance. Because the host stays in geoAsked, a failed answer is not
                // retried this session and the row keeps its placeholder.
                var info = NetTools.Geo(t.Host);
                if (!info.Ok) return;
                // The target is changed on the UI thread, where the rows read it. Only saved
                // servers are written to settings; presets keep their location in memory.
                Core.Post(() => {
                    t.Location = info.Text;
                    t.Provider = info.Provider;
                    t.Lat = info.Lat;
                    t.Lon = info.Lon;
                    if (Core.Settings.RouteTargets.Contains(t)) Core.SaveSettings();
                    Refresh();
                });
            });
        }

        // Saved cfx.re servers get their name and info line refreshed in the
        // background, once per session.
        void RefreshCfxTargets() {
            if (cfxRefreshed) return;
            cfxRefreshed = true;
            // Only saved servers whose info line contains a cfx.re join link are refreshed.
            var saved = Core.Settings.RouteTargets.Where(t => t.Info != null && t.Info.Contains("cfx.re/join/")).ToList();
            if (saved.Count == 0) return;
            System.Threading.Tasks.Task.Run(() => {
                bool changed = false;
                foreach (var t in saved) {
                    try {
                        // Entries from which no join code can be extracted are skipped.
                        string code = NetTools.CfxCode(t.Info);
                        if (code == null) continue;
                        var fresh = new NetTools.CfxServer { Code = code, Host = t.Host, Port = t.Port };
                        // Server info is fetched over HTTP straight from the server's own host and
                        // port.
                        NetTools.FillServerInfo(fresh, new Uri("http://" + t.Host + ":" + t.Port + "/"));
                        // The name changes only to a new non-null value, but the info line is
                        // replaced whenever it differs. A failure on one server is logged and the
                        // loop moves on to the next.
                        if (fresh.Name != null && fresh.Name != t.Name) { t.Name = fresh.Name; changed = true; }
                        if (fresh.InfoLine != t.Info) { t.Info = fresh.InfoLine; changed = true; }
                    } catch (Exception e) { Log.Error("cfx refresh", e); }
                }
                // Settings are saved and the page rebuilt on the UI thread, and only when
                // something changed.
                if (changed) Core.Post(() => { Core.SaveSettings(); Refresh(); });
            });
        }

        // The Route Lab: measures the route you're actually on, then switches
        // routes on its own and measures each.
        static readonly string[] RouteCols = { "Auto", "*", "84", "84", "84", "70", "88" };

        UIElement BuildRouteLab() {
            // labHost defaults to the first saved server with a port, else the first saved server,
            // else the first target, which is then a preset.
            var opts = Targets.Select(x => new KeyValuePair<string, string>(x.Host, x.Name + "  ·  " + x.Host + (x.Port > 0 ? ":" + x.Port : ""))).ToList();
            // Same reattach guard as the Boost box: default the choice to a real
            // game endpoint the first time, and again if the active one goes away.
            if (labHost == null || !Targets.Any(x => x.Host == labHost))
                labHost = (Core.Settings.RouteTargets.FirstOrDefault(x => x.Port > 0)
                    ?? Core.Settings.RouteTargets.FirstOrDefault() ?? Targets.First()).Host;
            // Results are looked up for the selected host only, so changing the dropdown shows
            // that host's stored results.
            var res = labResults.TryGetValue(labHost, out var r) ? r : null;
            string active = RouteLab.ActiveRoute();

            // The test button's tooltip depends on whether there is anything to switch: WARP
            // installed or at least one WireGuard tunnel.
            var testButtons = U.Hs(10, U.Tip(U.Ghost("Test current route", TestCurrentRoute, "\uE9D9"), "Measures whatever route is active right now, e.g. after you connect Proton VPN in its app"),
                U.Tip(U.Btn("Run route test", RunRouteLab, "PrimaryButton", "\uE768"),
                (RouteLab.WarpInstalled || WireGuard.Tunnels().Count > 0) ? "Measures your current route, then direct, Cloudflare WARP and your own WireGuard servers (each switched on and back off automatically)" : "Measures your current route"));
            var row = U.Cols(14, new[] { "Auto", "*", "Auto" },
                U.V(4, U.Label("Game server"), U.Dropdown(opts, labHost, v => { labHost = v; Refresh(); }, 380)), new Border(), testButtons);
            row.VerticalAlignment = VerticalAlignment.Bottom;

            var col = U.V(14, U.Section("Route Lab", "Is a VPN or tunnel faster than your normal route for this server? Measured, not guessed",
                U.Tip(U.Badge("NOW: " + active.ToUpperInvariant(), active == "Direct" ? Theme.Safe : Theme.DeepOrange), "The route your traffic is taking right now")), row, OwnServers());

            if (res == null || res.Count == 0) {
                U.Add(col, U.Sub("No results for this server yet. Press Run route test.", 12.5), 0);
            } else {
                // Fastest is the replying route with the lowest Score. Routes with a negative
                // average can never win.
                var best = res.Where(x => x.Stats.Avg >= 0).OrderBy(x => x.Score).FirstOrDefault();
                // Stability ranks jitter plus ten times loss. 3 ms jitter with 0.5% loss scores 8
                // and beats 1 ms jitter with 1% loss, which scores 11. MOST STABLE is shown only
                // when there are at least two results.
                var quiet = res.Where(x => x.Stats.Avg >= 0).OrderBy(x => x.Stats.Jitter + x.Stats.Loss * 10).FirstOrDefault();
                var labCols = new[] { "2*", "*", "*", "*", "*", "Auto" };
                var table = new StackPanel();
                table.Children.Add(U.Cols(10, labCols, U.Label("Route"), U.Label("Average"), U.Label("Best"), U.Label("Jitter"), U.Label("Loss"), new Border { Width = 200 }));
                // Rows are ordered by Score, so the fastest replying route comes first.
                foreach (var rr in res.OrderBy(x => x.Score)) {
                    var s = rr.Stats;
                    var verdict = U.Hs(6, rr == best ? U.Badge("FASTEST", Theme.Safe) : null, rr == quiet && res.Count > 1 ? U.Badge("MOST STABLE", Theme.DeepOrange) : null);
                    verdict.Width = 200;
                    var rowp = U.Cols(10, labCols, U.V(0, U.T(rr.Route, 13, Theme.Text), U.Sub("tested " + Fmt.Ago(rr.Time), 11)),
                        U.T(s.Avg >= 0 ? Fmt.Num(s.Avg, 0) + " ms" : "no reply", 13, rr == best ? Theme.Safe : Theme.Text),
                        U.T(s.Min >= 0 ? Fmt.Num(s.Min, 0) + " ms" : "—", 13, Theme.Sub),
                        U.T(s.Jitter >= 0 ? Fmt.Num(s.Jitter, 1) + " ms" : "—", 13, Theme.Sub),
                        U.T(Fmt.Num(s.Loss, 0) + "%", 13, s.Loss > 1 ? Theme.Caution : Theme.Sub),
                        verdict);
                    rowp.Margin = new Thickness(0, 8, 0, 0);
                    table.Children.Add(rowp);
                }
                U.Add(col, new Border { Background = Theme.CardStrong, CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 12), Child = table }, 0);

                var bar = new Border { Background = Theme.CardStrong, BorderBrush = Theme.StrokeStrong, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 10),
                    Child = U.Cols(10, new[] { "Auto", "*", "Auto" }, U.Icon("\uE946", 15, Theme.Orange), U.T(RouteLab.Verdict(res), 13, Theme.Text, true), SwitchButton(res, active)) };
                U.Add(col, bar, 0);
            }
            U.Add(col, U.T((RouteLab.WarpInstalled ? "Cloudflare WARP and your WireGuard servers are tested automatically (each switched on for about 20 seconds, then back off). " : "Your WireGuard servers are tested automatically (each switched on for about 20 seconds, then back off). ") +
                "Proton VPN and other VPNs can't be switched by other apps: connect them in their own app, then press Test current route. To add your server, paste its cfx.re join link in the Game Route Monitor below.", 11.5, Theme.Muted, true), 0);

            U.Add(col, U.Collapsible("Make your own route server for free", "Like ExitLag, but your own: a free cloud server near the game server, running WireGuard", FreeServerGuide(), false, "route.freeguide"), 0);
            return U.Card(col, 20);
        }

        // Switch button for whichever route won
        UIElement SwitchButton(List<RouteResult> res, string active) {
            var candidates = res.Where(x => x.Stats.Avg >= 0).OrderBy(x => x.Score).ToList();
            var best = candidates.FirstOrDefault();
            // No button appears unless at least two routes replied, because a single result has
            // nothing to compare against.
            if (best == null || res.Count(x => x.Stats.Avg >= 0) < 2) return null;
            // The active route takes the label of the first WireGuard tunnel that is up, otherwise
            // RouteLab.ActiveRoute. TestCurrentRoute names routes the same way, so a result for
            // the current route matches and shows IN USE.
            var cur = WireGuard.Tunnels().FirstOrDefault(WireGuard.IsUp);
            string activeName = cur != null ? cur.Label : active;
            if (best.Route == activeName) return U.Badge("IN USE", Theme.Safe);
            // A switch is possible to a WireGuard result, to the WARP route, or to direct when a
            // tunnel is up or WARP is active. Anything else, such as a VPN connected in another
            // app, gets no button.
            bool canSwitch = best.Tunnel != null || best.Route == "Cloudflare WARP" || (best.Route == "Direct" && (cur != null || active == "Cloudflare WARP"));
            if (!canSwitch) return null;
            return U.Btn(best.Route == "Direct" ? "Go direct" : "Use " + best.Route, async delegate {
                // While a game is running, switching needs explicit confirmation.
                if (Core.Watcher.ActiveGame != null && !Dlg.Confirm("Switch route now?",
                    "A game is running. Switching drops your connection for a few seconds, which can disconnect you from the server.", null, "Switch anyway")) return;
                bool ok;
                try { ok = await Dlg.Progress("Switching route", p => RouteLab.SwitchTo(best, p)); }
                catch (Exception ex) { Dlg.Info("Couldn't switch", ex.Message); return; }
                // A false result means the switch didn't happen. The page is rebuilt either way so
                // it shows the route now active.
                if (!ok)
                    Dlg.Info("Couldn't switch", "GarreRo couldn't switch to " + best.Route + ". Try connecting it in its own app.");
                Refresh();
            }, "PrimaryButton", "\uE8AB");
        }

        // Your WireGuard servers: test any of them, and switch to the winner
        UIElement OwnServers() {
            // When WireGuard is not installed, only an install prompt is shown.
            if (!WireGuard.Installed)
                return U.Cols(10, new[] { "Auto", "*", "Auto" },
                    U.Icon("\uE774", 14, Theme.Sub),
                    U.Sub("Have your own route server (see the free guide below)? Install WireGuard for Windows and GarreRo tests and switches it for you.", 12),
                    U.Ghost("Get WireGuard", () => Shell.Open(WireGuard.DownloadUrl), "\uE896"));

            var col = U.V(6, U.Cols(10, new[] { "*", "Auto" }, U.Label("Your route servers"), U.Ghost("Add .conf file", AddTunnel, "\uE710")));
            var tuns = WireGuard.Tunnels();
            if (tuns.Count == 0)
                U.Add(col, U.Sub("None yet. Add the WireGuard .conf file of your server, or import it in the WireGuard app.", 12), 0);
            foreach (var tun in tuns) {
                // Connection state is read at build time. The button toggles from that state, and
                // Refresh then shows the new one.
                bool up = WireGuard.IsUp(tun);
                // Ones imported through the WireGuard app register as tunnel
                // services elsewhere; forgetting only applies to the files
                // GarreRo added.
                var side = U.Hs(8,
                    U.Ghost(up ? "Disconnect" : "Connect",
                        async () => {
                            // The progress lambda returns 0, and that value isn't used.
                            try { await Dlg.Progress(up ? "Disconnecting" : "Connecting", p => { if (up) WireGuard.Stop(tun, p); else WireGuard.Start(tun, p); return 0; }); }
                            catch (Exception ex) { Dlg.Info(up ? "Couldn't disconnect" : "Couldn't connect", ex.Message); }
                            Refresh();
                        }),
                    tun.FromApp ? null : U.Tip(U.Ghost("", () => {
                        // Removes every entry with this path, compared case-insensitively just as
                        // AddTunnel stores it. The .conf file itself stays on disk.
                        Core.Settings.RouteTunnels.RemoveAll(x => x.Equals(tun.Path, StringComparison.OrdinalIgnoreCase));
                        Core.SaveSettings();
                        Refresh();
                    }, "\uE74D"), "Remove from GarreRo (the file stays)"));
                U.Add(col, U.Cols(10, new[] { "Auto", "*", "Auto" },
                    U.Dot(up ? Theme.Safe : Theme.Muted, 8),
                    U.V(0, U.T(tun.Name, 13, Theme.Text), U.Sub((up ? "Connected" : "Off") + " · " + (tun.FromApp ? "from the WireGuard app" : tun.Path), 11)),
                    side), 0);
            }
            return new Border { Background = Theme.CardStrong, CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 12), Child = col };
        }

        void AddTunnel() {
            var dlg = new OpenFileDialog { Filter = "WireGuard config|*.conf", Title = "Choose your server's WireGuard config (.conf)" };
            if (dlg.ShowDialog() != true) return;
            // A file for which Problem returns a message is refused with that message before
            // anything is stored.
            string problem = WireGuard.Problem(dlg.FileName);
            if (problem != null) { Dlg.Info("Can't use this file", problem); return; }
            var settings = Core.Settings;
            // The list is created on first use when the settings have none.
            if (settings.RouteTunnels == null) settings.RouteTunnels = new List<string>();
            // Each path is stored once; duplicates are detected case-insensitively.
            if (!settings.RouteTunnels.Contains(dlg.FileName, StringComparer.OrdinalIgnoreCase)) settings.RouteTunnels.Add(dlg.FileName);
            Core.SaveSettings();
            Refresh();
        }

        // The free route server walkthrough.
        static UIElement FreeServerGuide() {
            // Each step is a numbered badge next to its wrapped text.
            Func<string, string, UIElement> step = (n, text) => U.Cols(10, new[] { "Auto", "*" }, U.Badge(n, Theme.Orange), U.T(text, 12.5, null, true));
            return U.V(10,
                U.Sub("A route server only helps when your ISP's path to the game server is bad. It can't beat distance, so test before relying on it. Takes about 20 minutes, once.", 12),
                step("1", "Make a free Oracle Cloud account (Always Free tier). Choose the home region closest to the game server, e.g. Frankfurt or London for EU servers. It can't be changed later. A card is needed for verification; Always Free resources aren't charged."),
                step("2", "Create a compute instance: Ubuntu, Always Free shape (VM.Standard.E2.1.Micro is enough). Save the SSH key it gives you."),
                step("3", "In the instance's subnet → Security List, add an ingress rule: UDP, port 51820, source 0.0.0.0/0."),
                step("4", "Connect with SSH and run: curl -O https://raw.githubusercontent.com/angristan/wireguard-install/master/wireguard-install.sh && sudo bash wireguard-install.sh  (accept the defaults)."),
                step("5", "It prints a client config. Save it on this PC with a short name like oracle-fra.conf (letters, numbers, - and _ only)."),
                step("6", "Install WireGuard for Windows, press Add .conf file above, then Run route test. If your server wins, press Use."),
                U.Hs(8, U.Ghost("Oracle Cloud Free Tier", () => Shell.Open("https://www.oracle.com/cloud/free/"), "\uE774"),
                    U.Ghost("WireGuard script", () => Shell.Open("https://github.com/angristan/wireguard-install"), "\uE943"),
                    U.Ghost("WireGuard for Windows", () => Shell.Open(WireGuard.DownloadUrl), "\uE896")),
                U.T("Tips: Oracle may reclaim Always Free servers that sit idle for long periods. Some FiveM servers block VPN and data-center IPs. Free alternative: Cloudflare WARP (the 1.1.1.1 app) is tested automatically when installed.", 11.5, Theme.Muted, true));
        }

        /// <summary>
        /// Throws if labHost isn't among Targets. BuildRouteLab makes it valid before any test
        /// button can be pressed.
        /// </summary>
        RouteTarget LabTarget() { return Targets.First(x => x.Host == labHost); }

        /// <summary>
        /// Merges results into the stored list for the current lab host. A new result replaces any
        /// earlier one with the same route name, so repeating a test updates its row instead of
        /// adding one. Stored Direct and WARP results plus a new Direct leave WARP and the new
        /// Direct.
        /// </summary>
        void MergeLab(List<RouteResult> results) {
            List<RouteResult> list;
            if (!labResults.TryGetValue(labHost, out list)) labResults[labHost] = list = new List<RouteResult>();
            foreach (var r in results) { list.RemoveAll(x => x.Route == r.Route); list.Add(r); }
        }

        // The full lab: measure where you are, then switch and measure each route.
        async void RunRouteLab() {
            var t = LabTarget();
            var wgs = WireGuard.Tunnels();
            // Switching needs WARP or at least one WireGuard tunnel, and it is turned off while a
            // game runs, which leaves only the current-route measurement.
            bool switching = RouteLab.WarpInstalled || wgs.Count > 0;
            if (switching && Core.Watcher.ActiveGame != null) { switching = false; Dlg.Info("Route switching skipped", "A game is running, so GarreRo won't switch your connection now. Only the current route is measured."); }

            // The plan only supplies route names for the confirmation text. RunAuto receives just
            // the target and the switching flag.
            var plan = new List<string>();
            if (RouteLab.WarpInstalled) plan.Add("Cloudflare WARP");
            plan.AddRange(wgs.Select(x => x.Name));
            // Confirmation is asked only when routes will actually be switched.
            if (switching && !Dlg.Confirm("Run route test", "GarreRo measures your current route to " + t.Name + ", then switches each route on for about 20 seconds to measure it (" +
                                         string.Join(", ", plan) + ") and puts everything back. Your connection blips briefly during each switch.", null, "Start test"))
                return;
            List<RouteResult> r;
            // Results are merged and the page rebuilt only after a successful run; on failure,
            // only the message is shown.
            try { r = await Dlg.Progress("Route Lab", p => RouteLab.RunAuto(t, switching, p)); }
            catch (Exception e) { Dlg.Info("Route test", e.Message); return; }
            MergeLab(r); Refresh();
        }

        // Just measure whatever route is active right now. The one for when you
        // turn a VPN on yourself; nothing gets switched.
        async void TestCurrentRoute() {
            var t = LabTarget();
            List<RouteResult> r;
            try {
                r = await Dlg.Progress("Route Lab", p => {
                    // Names the route the same way SwitchButton does, and records the tunnel name
                    // when a tunnel is up, so a later switch can target it.
                    var cur = WireGuard.Tunnels().FirstOrDefault(WireGuard.IsUp);
                    string route = cur != null ? cur.Label : RouteLab.ActiveRoute();
                    return new List<RouteResult> { new RouteResult {
                        Route = route, Tunnel = cur != null ? cur.Name : null,
                        Stats = RouteLab.Measure(t, 20, p, route), Time = DateTime.Now } };
                });
            } catch (Exception e) { Dlg.Info("Route test", e.Message); return; }
            MergeLab(r); Refresh();
        }

        /// <summary>
        /// A large coloured figure above a small caption, used for the three test metrics.
        /// </summary>
        static UIElement Metric(string k, string v, System.Windows.Media.SolidColorBrush b) { return U.V(2, U.Num(v, 30, b), U.Sub(k, 12)); }

        UIElement RouteHeader(string title) {
            // RouteCols, shared with RouteRow, keeps the headers aligned with the rows: icon,
            // name, figure columns of 84, 84, 84 and 70, then actions. The header labels are
            // right-aligned to match the figure cells.
            Func<string, TextBlock> h = s => { var t = U.Label(s); t.Margin = new Thickness(0); t.TextAlignment = TextAlignment.Right; return t; };
            // The 32-wide spacer fills the icon column, so the title sits above the server names.
            return U.Cols(12, RouteCols, new Border { Width = 32 }, U.Label(title).With(t => t.Margin = new Thickness(0)), h("Now"), h("Average"), h("Jitter"), h("Loss"), new Border()).With(g => g.Margin = new Thickness(14, 0, 14, 0));
        }

        UIElement RouteRow(RouteTarget t, bool custom) {
            Func<TextBlock> c = () => new TextBlock { Text = "—", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Theme.Muted, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // The cells start as muted dashes and stand for now, average, jitter and loss, in that
            // order.
            var cells = new[] { c(), c(), c(), c() };
            // Registers this row's cells so the monitor can update them. A later row for the same
            // host replaces the entry.
            routeCells[t.Host] = cells;
            PingStats s;
            lock (routeStats) routeStats.TryGetValue(t.Host, out s);
            // Existing statistics are shown at once, so rebuilding the page during monitoring
            // doesn't blank the figures.
            if (s != null) Fill(cells, s);

            // FiveM servers are recognised by an info line starting with "FiveM". They get the
            // game's icon and a second line showing the info without its "FiveM · " prefix.
            bool fivem = t.Info != null && t.Info.StartsWith("FiveM");
            UIElement icon = fivem ? U.AppIcon(AppIcons.FromFile(AppIcons.GameExe("fivem"), 32), "5M", 32)
                : new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(7), Background = Theme.CardStrong, BorderBrush = Theme.StrokeStrong, BorderThickness = new Thickness(1),
                    Child = U.Icon(custom ? "\uE968" : "\uE774", 14, Theme.Sub).With(i => i.HorizontalAlignment = HorizontalAlignment.Center) };

            var name = U.V(2, new TextBlock { Text = t.Name, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text, TextTrimming = TextTrimming.CharacterEllipsis }, LocationLine(t));
            if (fivem) U.Add(name, new TextBlock { Text = t.Info.Replace("FiveM · ", ""), FontSize = 11.5, Foreground = Theme.Orange, TextTrimming = TextTrimming.CharacterEllipsis }, 0);
            name.VerticalAlignment = VerticalAlignment.Center;
            // Every row can start a traceroute. Only saved servers can be removed, which also
            // saves settings and rebuilds the page.
            var actions = U.Hs(6,
                U.Tip(U.Ghost("", () => Trace(t.Host), "\uE9D9").With(b => b.Padding = new Thickness(9, 7, 1, 7)), "Trace the route hop by hop"),
                custom ? U.Tip(U.Ghost("", () => { Core.Settings.RouteTargets.Remove(t); Core.SaveSettings(); Refresh(); }, "\uE74D").With(b => b.Padding = new Thickness(9, 7, 1, 7)), "Remove this server") : null);
            actions.HorizontalAlignment = HorizontalAlignment.Right;
            var grid = U.Cols(12, RouteCols, icon, name, cells[0], cells[1], cells[2], cells[3], actions);

            var row = new Border { Background = Theme.CardStrong, BorderBrush = Theme.Stroke, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 10), Child = grid };
            // Hovering changes only the border colour.
            row.MouseEnter += (sender, e) => row.BorderBrush = Theme.CardHover;
            row.MouseLeave += (sender, e) => row.BorderBrush = Theme.Stroke;
            return row;
        }

        /// <summary>
        /// Colour bands: negative is muted, under 60 ms safe, under 120 ms normal text, and 120 ms
        /// or more caution. A 75 ms ping shows in normal text.
        /// </summary>
        static System.Windows.Media.SolidColorBrush PingBrush(double ms) { return ms < 0 ? Theme.Muted : ms < 60 ? Theme.Safe : ms < 120 ? Theme.Text : Theme.Caution; }
        /// <summary>
        /// Writes the four figures of one row. It runs on the UI thread, called from RouteRow and
        /// from the monitor's posted updates.
        /// </summary>
        static void Fill(TextBlock[] c, PingStats s) {
            // Locked as the monitor thread's changes to the list are, so a list it just cleared
            // is never read.
            double now; lock (s) now = s.Samples.Count > 0 ? s.Samples.Last() : -1;
            // "Now" is the newest sample, or a dash when there is none.
            c[0].Text = now >= 0 ? Fmt.Num(now, 0) + " ms" : "—"; c[0].Foreground = PingBrush(now);
            c[1].Text = s.Avg >= 0 ? Fmt.Num(s.Avg, 0) + " ms" : "—"; c[1].Foreground = PingBrush(s.Avg);
            // Jitter above 15 ms is shown as a caution.
            c[2].Text = s.Jitter >= 0 ? Fmt.Num(s.Jitter, 1) + " ms" : "—"; c[2].Foreground = s.Jitter < 0 ? Theme.Muted : s.Jitter > 15 ? Theme.Caution : Theme.Text;
            // Loss shows a dash until at least one ping has been sent, for example right after a
            // reset. Above 1% it is shown as a caution.
            c[3].Text = s.Sent > 0 ? Fmt.Num(s.Loss, 0) + "%" : "—"; c[3].Foreground = s.Sent == 0 ? Theme.Muted : s.Loss > 1 ? Theme.Caution : Theme.Safe;
        }

        // cfx.re/join/<token> is resolved to its server and that is pinged,
        // since pinging cfx.re measures the FiveM backend, not the server you'll
        // actually play on. Anything else is treated as a host or IP:port.
        async void AddTarget(string input) {
            // Null or blank input is ignored.
            input = (input ?? "").Trim(); if (input.Length == 0) return;
            NetTools.CfxServer resolved = null;
            // A join link is resolved through cfx.re, which requires Pro; a cancelled Pro check
            // adds nothing.
            var code = NetTools.CfxCode(input);
            if (code != null) {
                if (!Pro.Require("Pinging a FiveM server by its cfx.re join code")) return;
                try { resolved = await Dlg.Progress("Looking up cfx.re/join/" + code, p => { p("Asking cfx.re for the server address…"); return NetTools.ResolveCfx(code); }); }
                catch (Exception ex) { Dlg.Info("Couldn't find that server", ex.Message); return; }
                // When no name was resolved, the entry is called "FiveM server " plus the code.
                Core.Settings.RouteTargets.Add(new RouteTarget { Name = string.IsNullOrEmpty(resolved.Name) ? "FiveM server " + code : resolved.Name, Host = resolved.Host, Port = resolved.Port, Info = resolved.InfoLine });
            } else {
                // Splits at the last colon when the text after it parses as an int. "myhost:30120"
                // gives host "myhost" and port 30120, while "myhost:abc" keeps the whole text as
                // the host with port 0. A leading colon isn't split, because the index must be
                // above 0.
                string host = input; int port = 0, colon = input.LastIndexOf(':');
                if (colon > 0 && int.TryParse(input.Substring(colon + 1), out port)) host = input.Substring(0, colon); else port = 0;
                // Only a target with a port gets an info line, "TCP " followed by the port.
                Core.Settings.RouteTargets.Add(new RouteTarget { Name = "Custom server", Host = host, Port = port, Info = port > 0 ? "TCP " + port : null });
            }
            Core.SaveSettings();
            Refresh();
        }

        void StartMonitor() {
            // A second Start while the monitor is running does nothing.
            if (monitoring) return;
            monitoring = true;
            // Captures this run's number. A thread from an earlier run that is still sleeping sees
            // the mismatch and ends.
            int run = ++monitorRun;
            Refresh();
            // Targets are snapshotted, so servers added during monitoring are pinged only after
            // the monitor is stopped and started again.
            var targets = Targets.ToList();
            new System.Threading.Thread(delegate() {
                var ping = new System.Net.NetworkInformation.Ping();
                // Count of consecutive ICMP failures per host, local to this thread.
                var failStreak = new Dictionary<string, int>();
                // monitoring is volatile so the stop set on the UI thread, by the Stop button or
                // OnLeave, is seen here. A stop takes effect after the current ping or the 1.5 s
                // sleep. A Start after a Stop moves monitorRun on, so a thread still sleeping ends
                // instead of running beside the new one.
                while (monitoring && run == monitorRun) {
                    foreach (var t in targets) {
                        if (!monitoring || run != monitorRun) break;
                        PingStats s;
                        // routeStats is locked only around lookup and insert. Each PingStats is
                        // then changed on this thread, its sample list under its own lock, while
                        // the UI thread reads it in Fill and LocationLine.
                        lock (routeStats) { if (!routeStats.TryGetValue(t.Host, out s)) routeStats[t.Host] = s = new PingStats { Host = t.Host }; }
                        // The attempt is counted before it is made, so a failed ping counts as
                        // loss.
                        s.Sent++;
                        int streak; failStreak.TryGetValue(t.Host, out streak);
                        double ms = -1;
                        // A target with a port is timed by a TCP connect with a 1500 ms timeout.
                        // Otherwise ICMP is used, and any exception counts as a failure. On the
                        // third ICMP failure in a row the host's statistics are cleared, and from
                        // then on it is timed by TCP to port 443. The streak only changes on the
                        // ICMP path, so the host stays on TCP for the rest of this thread: fail,
                        // fail, fail gives streaks 1, 2, 3, a reset, then TCP.
                        if (t.Port > 0) ms = NetTools.TcpPing(t.Host, t.Port, 1500);
                        else if (streak >= 3) ms = NetTools.TcpPing(t.Host, 443, 1500);
                        else { try { var rep = ping.Send(t.Host, 1500); if (rep.Status == System.Net.NetworkInformation.IPStatus.Success) ms = rep.RoundtripTime; } catch { } failStreak[t.Host] = ms < 0 ? streak + 1 : 0; if (ms < 0 && streak + 1 >= 3) lock (s) { s.Sent = 0; s.Received = 0; s.Samples.Clear(); } }
                        if (ms >= 0) lock (s) { s.Received++; s.Samples.Add(Math.Round(ms, 1)); }
                        // Keeps the 40 newest samples by dropping the oldest.
                        if (s.Samples.Count > 40) lock (s) s.Samples.RemoveAt(0);
                        // Caps Sent at 40 and scales Received to match, so loss stays a ratio over
                        // a 40-ping window. Sent 41 with Received 39 becomes round(39 × 40 / 41) =
                        // 38 out of 40.
                        if (s.Sent > 40) { s.Received = (int)Math.Round(s.Received * 40.0 / s.Sent); s.Sent = 40; }
                        NetTools.Compute(s);
                        string host = t.Host;
                        // host is copied so the posted lambda uses this target's host. The cells
                        // are looked up when the post runs, so the newest build's row is updated
                        // and a host without a row is skipped.
                        Core.Post(() => { TextBlock[] c; if (routeCells.TryGetValue(host, out c)) Fill(c, s); });
                    }
                    // The pause comes after a full sweep, so each target is pinged every 1.5 s
                    // plus the time the sweep took.
                    System.Threading.Thread.Sleep(1500);
                }
            }) { IsBackground = true }.Start();
        }

        async void RunTest() {
            // Sends 30 pings to the configured host, matching the 30-sample wording on the page.
            // The stored result replaces the live figures in Build.
            try { test = await Dlg.Progress("Testing connection", p => { p("Sending 30 pings to " + Core.Settings.PingHost + "…"); return NetTools.PingSeries(Core.Settings.PingHost, 30, 150); }); }
            catch (Exception ex) { Dlg.Info("Network test", ex.Message); return; }
            Refresh();
        }

        async void RunDns() {
            // A failed benchmark leaves the previous result in dns.
            try { dns = await Dlg.Progress("Benchmarking DNS", p => NetTools.DnsBenchmark(p)); }
            catch (Exception ex) { Dlg.Info("DNS benchmark", ex.Message); return; }
            Refresh();
        }

        /// <summary>
        /// Builds the DNS tweak for the given resolver, bound to the primary adapter at call time,
        /// and returns null when there is no adapter. Its Build list holds a single DnsOp with the
        /// servers NetTools.SecondaryFor returns for the resolver's IP.
        /// </summary>
        Tweak DnsTweak(DnsResult best) {
            var nic = NetTools.PrimaryAdapter();
            if (nic == null) return null;
            var servers = NetTools.SecondaryFor(best.Ip);
            return new Tweak {
                Id = "net.dns", Name = "Use " + best.Name + " DNS", Category = "Network", Risk = Risk.Safe,
                Description = "Sets the adapter's DNS servers to the fastest resolver measured from your connection.",
                Benefit = "Faster server-list and asset lookups; doesn't change in-game ping.", Compatibility = "Any adapter",
                Build = () => new List<TweakOp> { new DnsOp(nic.Id, nic.Name, servers) } };
        }

        /// <summary>
        /// Nothing happens when there is no adapter or when the user cancels the confirmation
        /// showing the change list.
        /// </summary>
        async void ApplyDns(DnsResult best) {
            var t = DnsTweak(best); if (t == null) return;
            if (!Dlg.Confirm(t.Name, t.Description, U.ChangeList(t), "Apply")) return;
            await Flows.Apply(new List<Tweak> { t }, "Network · DNS");
            Refresh();
        }

        async void ApplyProfile() {
            // Default restores the backed-up values instead of applying anything.
            if (profile == 0) {
                // Takes only active Network backup records that aren't temporary. With none, the
                // user is told that nothing was changed.
                var recs = Core.Backups.Active().Where(rec => rec.Category == "Network" && !rec.Temporary).ToList();
                if (recs.Count == 0) { Dlg.Info("Already default", "GarreRo hasn't changed any network settings.", null, true); return; }
                if (!Dlg.Confirm("Restore network defaults", recs.Count + " network values go back to their backed-up state.", null, "Restore")) return;
                ApplyResult r;
                try { r = await Dlg.Progress("Restoring network", p => SafetyEngine.Restore(recs, p)); }
                catch (Exception ex) { Dlg.Info("Restore failed", ex.Message); return; }
                Dlg.Result("Network restored", r); Refresh();
                return;
            }
            // A profile needs a DNS result. If none exists, the benchmark runs first.
            try { if (dns == null) dns = await Dlg.Progress("Benchmarking DNS first", p => NetTools.DnsBenchmark(p)); }
            catch (Exception ex) { Dlg.Info("DNS benchmark", ex.Message); return; }
            var changes = new List<Tweak>();
            // The fastest resolver is chosen as in Build. A DNS change is added only when that
            // resolver isn't already the current one.
            var bestDns = dns.Where(d => d.Median > 0).OrderBy(d => d.Median).FirstOrDefault();
            if (bestDns != null && !bestDns.Current) { var dt = DnsTweak(bestDns); if (dt != null) changes.Add(dt); }
            var ids = new[] { "net.eee", "net.throttling", "net.intmod" };
            // Profiles stack adapter tweaks: 1 takes net.eee, 2 adds net.throttling, and 3 adds
            // net.intmod.
            foreach (var id in ids.Take(profile == 1 ? 1 : profile == 2 ? 2 : 3)) {
                // Each tweak's cached state is invalidated before it is checked. Tweaks with a
                // support issue, or already applied, are skipped.
                var k = Catalog.Get(id); k.Invalidate();
                if (k.SupportIssue() == null && !k.IsApplied()) changes.Add(k);
            }
            if (changes.Count == 0) { Dlg.Info("Nothing to change", "Your network already matches this profile (or your adapter doesn't expose these settings).", null, true); return; }
            // Index 0 is empty because Default returned earlier.
            var profileNames = new[] { "", "Stable Connection", "Lowest Ping", "Competitive" };
            if (!Dlg.Confirm("Apply network profile: " + profileNames[profile], "Adapter changes take effect after Restart adapter (a few seconds offline).", U.ChangeList(changes), "Apply")) return;
            await Flows.Apply(changes, "Network · " + profileNames[profile]);
            Refresh();
        }

        async void Trace(string host) {
            List<Hop> hops;
            // Each hop is reported to the progress dialog as it arrives.
            try { hops = await Dlg.Progress("Tracing route to " + host, p => NetTools.Traceroute(host, 24, h => p("Hop " + h.Ttl + ": " + h.Address + (h.Ms >= 0 ? " · " + Fmt.Num(h.Ms, 0) + " ms" : "")))); }
            catch (Exception e) { Dlg.Info("Traceroute", e.Message); return; }
            var panel = new StackPanel();
            // Hops with no time show "*", and hops over 80 ms use the caution colour.
            foreach (var hop in hops)
                U.Add(panel, U.Cols(12, new[] { "40", "*", "80" }, U.T(hop.Ttl.ToString(), 12.5, Theme.Muted, true), U.Mono(hop.Address, 12, Theme.Text), U.T(hop.Ms >= 0 ? Fmt.Num(hop.Ms, 0) + " ms" : "*", 12.5, hop.Ms > 80 ? Theme.Caution : Theme.Text, true)), 6);
            Dlg.Info("Route to " + host, hops.Count + " hops. A jump in latency that persists through all later hops is where the delay starts. A single slow hop that recovers is usually just a router de-prioritising pings.", panel, true);
        }
    }
}
