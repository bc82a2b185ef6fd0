using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace GarreRo
{
    /// <summary>
    /// Route Lab: measures the same game server over each connection that can be switched on this PC
    /// (direct, the WireGuard tunnels, and Cloudflare WARP) and says which has the lower latency for
    /// that server. Everything switched off for a test is switched back on afterwards.
    /// </summary>
    public static class RouteLab
    {
        /// <summary>
        /// The first entry of each row is the display name, and the rest are lowercase substrings
        /// matched against the adapter description and name. Order matters because the first match
        /// wins. For example, WARP is listed before the generic Wintun entry.
        /// </summary>
        static readonly string[][] TunnelPatterns = new[]
        {
            new[] { "Cloudflare WARP", "cloudflare" },
            new[] { "Proton VPN", "proton" },
            new[] { "ExitLag", "exitlag" },
            new[] { "WireGuard", "wireguard" },
            new[] { "OpenVPN", "tap-windows", "openvpn", "ovpn" },
            new[] { "Tailscale", "tailscale" },
            new[] { "ZeroTier", "zerotier" },
            new[] { "Radmin VPN", "radmin" },
            new[] { "Hamachi", "hamachi" },
            new[] { "VPN (Wintun)", "wintun" },
        };

        /// <summary>The provider behind the first active adapter that looks like a tunnel.
        /// "Direct" when none does.</summary>
        public static string ActiveRoute()
        {
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only adapters that are Up count, so an installed but disconnected VPN still
                    // yields "Direct".
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    var text = (ni.Description + " " + ni.Name).ToLowerInvariant();
                    foreach (var p in TunnelPatterns)
                        if (p.Skip(1).Any(k => text.Contains(k))) return p[0];
                }
            }
            catch { }
            return "Direct";
        }

        static string WarpCli { get { return @"C:\Program Files\Cloudflare\Cloudflare WARP\warp-cli.exe"; } }
        public static bool WarpInstalled { get { return File.Exists(WarpCli); } }
        public static bool WarpConnected()
        {
            int code;
            // The status is judged by whether the output contains "Connected". --accept-tos stops
            // the CLI from blocking on a terms prompt when run without a console.
            return Shell.Run(WarpCli, "--accept-tos status", 10000, out code).Contains("Connected");
        }
        static bool WarpSet(bool on, Action<string> progress)
        {
            int code;
            Shell.Run(WarpCli, "--accept-tos " + (on ? "connect" : "disconnect"), 15000, out code);
            for (var i = 0; i < 20; i++)
            {
                Thread.Sleep(1000);
                // Polls once a second for up to 20 s. After the state flips it waits a little
                // more, so the route can settle before measuring. A false return means the state
                // never changed.
                if (WarpConnected() == on) { Thread.Sleep(on ? 1500 : 800); return true; }
                if (progress != null) progress((on ? "Connecting" : "Disconnecting") + " Cloudflare WARP… " + (i + 1) + " s");
            }
            return false;
        }

        /// <summary>Ping one target and compute stats. TCP connect timing works through most tunnels
        /// and never needs admin; ICMP is the fallback for targets without a port.</summary>
        public static PingStats Measure(RouteTarget t, int count, Action<string> progress, string label)
        {
            var stats = new PingStats { Host = t.Host };
            // TCP pings fall back to port 443 when the target has no port. ICMP is only tried for
            // such portless targets.
            var port = t.Port > 0 ? t.Port : 443;
            using (var icmp = new Ping())
            {
                for (var i = 0; i < count; i++)
                {
                    if (progress != null) progress("Measuring " + label + " → " + t.Name + "  (" + (i + 1) + "/" + count + ")");
                    double ms = NetTools.TcpPing(t.Host, port, 2000);
                    if (ms < 0 && t.Port == 0)
                    {
                        try { var r = icmp.Send(t.Host, 1500); if (r.Status == IPStatus.Success) ms = r.RoundtripTime; } catch { }
                    }
                    stats.Sent++;
                    if (ms >= 0) { stats.Received++; stats.Samples.Add(Math.Round(ms, 1)); }
                    // The pause spaces the probes out so a burst is not measured as one event.
                    Thread.Sleep(150);
                }
            }
            // Dropped only when more than 5 samples remain, so small runs keep all their data.
            if (stats.Samples.Count > 5) stats.Samples.RemoveAt(0); // first sample is often a cold-route outlier
            NetTools.Compute(stats);
            return stats;
        }

        /// <summary>Measure the current route, then briefly connect and measure each other route we
        /// can turn on here. The routes that were on are restored afterwards even if something throws.</summary>
        public static List<RouteResult> RunAuto(RouteTarget t, bool switching, Action<string> progress)
        {
            var results = new List<RouteResult>();
            // Without switching, no tunnels are touched and only the current route is measured,
            // but an up tunnel still names it, so switching to this result keeps that tunnel.
            var own = WireGuard.Tunnels();
            var running = own.FirstOrDefault(WireGuard.IsUp);
            var current = running != null ? running.Label : ActiveRoute();

            results.Add(new RouteResult { Route = current, Tunnel = running != null ? running.Name : null,
                Stats = Measure(t, 20, progress, current), Time = DateTime.Now });

            if (!switching) return results;

            var warp = WarpInstalled;
            var warpOn = warp && WarpConnected();
            try
            {
                if (running != null) { progress("Pausing " + running.Label + " to measure the other routes…"); WireGuard.Stop(running, progress); }
                if (warpOn) { progress("Turning WARP off to measure the other routes…"); WarpSet(false, progress); }

                // If a tunnel is still up after pausing ours and WARP, it is one this code cannot
                // turn off. The other measurements would not be direct, so only the first result
                // is returned, and the finally block still restores routes.
                if (ActiveRoute() != "Direct") return results;

                if (current != "Direct")
                    results.Add(new RouteResult { Route = "Direct", Stats = Measure(t, 20, progress, "Direct"), Time = DateTime.Now });
                // WARP is tested here only when it started off. If it was on, the first
                // measurement already covered it.
                if (warp && !warpOn)
                {
                    progress("Switching to Cloudflare WARP for the test…");
                    if (WarpSet(true, progress))
                        results.Add(new RouteResult { Route = "Cloudflare WARP", Stats = Measure(t, 20, progress, "Cloudflare WARP"), Time = DateTime.Now });
                    progress("Switching WARP back off…"); WarpSet(false, progress);
                }
                foreach (var tun in own.Where(x => x != running))
                {
                    progress("Connecting " + tun.Label + " for the test…");
                    if (WireGuard.Start(tun, progress))
                        results.Add(new RouteResult { Route = tun.Label, Tunnel = tun.Name, Stats = Measure(t, 20, progress, tun.Label), Time = DateTime.Now });
                    else
                        results.Add(new RouteResult { Route = tun.Label, Tunnel = tun.Name, Stats = new PingStats { Host = t.Host, Avg = -1, Min = -1, Jitter = -1, Loss = 100 }, Time = DateTime.Now });
                    progress("Disconnecting " + tun.Label + "…");
                    WireGuard.Stop(tun, progress);
                }
            }
            finally
            {
                // Restores WARP before the user's own tunnel, undoing the pauses in reverse order.
                if (warpOn) { progress("Turning WARP back on…"); WarpSet(true, progress); }
                if (running != null) { progress("Reconnecting " + running.Label + "…"); WireGuard.Start(running, progress); }
            }
            return results;
        }

        /// <summary>Connect a route so the player can play on it: off every other route we use, then on
        /// the one asked for. WireGuard tunnels connect by name, WARP through its command line.</summary>
        public static bool SwitchTo(RouteResult r, Action<string> progress)
        {
            // Stops every running tunnel except the chosen one first, so only one route is active
            // when the target connects.
            foreach (var tun in WireGuard.Tunnels().Where(x => x.Name != r.Tunnel && WireGuard.IsUp(x)))
            { progress("Disconnecting " + tun.Label + "…"); WireGuard.Stop(tun, progress); }
            if (WarpInstalled && r.Route != "Cloudflare WARP" && WarpConnected())
            { progress("Turning WARP off…"); WarpSet(false, progress); }

            if (r.Route == "Cloudflare WARP")
            {
                progress("Connecting Cloudflare WARP…");
                // Reports success without reconnecting if WARP is already connected.
                return WarpConnected() || WarpSet(true, progress);
            }
            if (r.Tunnel != null)
            {
                var tun = WireGuard.Tunnels().FirstOrDefault(x => x.Name == r.Tunnel);
                if (tun == null) return false;
                progress("Connecting " + tun.Label + "…");
                return WireGuard.IsUp(tun) || WireGuard.Start(tun, progress);
            }
            // For the direct route, success means no adapter that looks like a tunnel remains up.
            return ActiveRoute() == "Direct";
        }

        /// <summary>A plain-language recommendation from the measured routes.</summary>
        public static string Verdict(List<RouteResult> results)
        {
            // Routes with Avg below 0 reached nothing and are left out of every comparison.
            var ok = results.Where(r => r.Stats.Avg >= 0).ToList();
            if (ok.Count == 0) return "No route reached the server. Check the address/port, or the server may be offline.";
            var best = ok.OrderBy(r => r.Score).First();
            var direct = ok.FirstOrDefault(r => r.Route == "Direct");
            if (ok.Count == 1) return best.Route + " averages " + Fmt.Num(best.Stats.Avg, 0) + " ms. Test another route to compare (e.g. connect Proton VPN, then press Test current route).";
            if (best.Route == "Direct")
            {
                // Two or more routes are reachable at this point, so a second-best always exists.
                var second = ok.Where(r => r != best).OrderBy(r => r.Score).First();
                return "Direct is the best route: " + Fmt.Num(second.Stats.Avg - best.Stats.Avg, 0) + " ms faster than " + second.Route + ". Keep VPNs off while playing on this server.";
            }
            if (direct == null) return best.Route + " is the best route measured so far. Test the direct route too (turn VPNs off, then Test current route).";
            var gain = direct.Stats.Avg - best.Stats.Avg;
            // A gain under 3 ms with no worse loss counts as a tie and favours direct. For
            // example, direct at 42 ms against a VPN at 40 ms is a 2 ms gain, so the advice is to
            // stay direct.
            if (gain < 3 && best.Stats.Loss <= direct.Stats.Loss) return "Routes are about equal (" + Fmt.Num(gain, 0) + " ms difference). Stay direct, since VPNs add risk with anti-VPN servers.";
            return best.Route + " is " + Fmt.Num(gain, 0) + " ms faster than your direct route" + (best.Stats.Loss < direct.Stats.Loss ? " with less packet loss" : "") + ". Connect it while playing this server. Note: some FiveM servers kick players on VPN/data-center IPs.";
        }
    }

    /// <summary>A WireGuard tunnel that GarreRo manages.</summary>
    public class OwnTunnel
    {
        public string Name;      // tunnel name in the WireGuard app
        public string Path;
        public bool FromApp;
        public string Label { get { return "WireGuard · " + Name; } }
    }
}
