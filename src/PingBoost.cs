using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GarreRo
{
    // ─── Ping Boost ("will a faster route help?") ────────────────────────────
    // A direct ping can look fine while your ISP takes a long, congested path to
    // a game server; a relay (e.g. a VPN) hands that last stretch off at a busy
    // exchange. Ping Boost measures both legs — you→relay and relay→server —
    // for a handful of relay vantage points, and shows where each would put you:
    // that's the "boost". It only measures and changes nothing on the network.
    //
    // Leg 1 is a live TCP-connect ping to each relay; leg 2 is estimated from the
    // great-circle distance between the relay and the server.
    public class RelaySite
    {
        public string Id, City, Host;           // host: a Vultr per-DC ping endpoint (TCP-connectable)
        public double Lat, Lon;
    }

    public class BoostRow
    {
        public RelaySite Relay;
        public double ToRelay = -1;      // you → relay, measured (ms); -1 = unreachable
        public double RelayToServer = -1; // relay → server, modelled (ms)
        /// <summary>
        /// Total is -1 if either leg is missing. Otherwise it is both legs plus 2 ms, e.g. 30 + 17
        /// + 2 = 49.
        /// </summary>
        public double Total { get { return ToRelay < 0 || RelayToServer < 0 ? -1 : ToRelay + RelayToServer + 2; } } // + relay processing
    }

    public class BoostResult
    {
        public RouteTarget Server;
        public string ServerPlace;
        public PingStats Direct;
        public System.Collections.Generic.List<BoostRow> Rows = new System.Collections.Generic.List<BoostRow>();
        public DateTime Time;

        public BoostRow Best
        {
            // Only positive totals count, so unreachable relays never become Best; it is null when
            // no relay answered.
            get { return Rows.Where(r => r.Total > 0).OrderBy(r => r.Total).FirstOrDefault(); }
        }
        // How much a relay would shave off the direct ping (negative = it wouldn't).
        public double Gain
        {
            get
            {
                var b = Best;
                // With Direct at 80 ms and Best at 49 ms this gives 31. It is 0, not negative,
                // when there is no Best or the direct ping failed.
                return b != null && Direct != null && Direct.Avg >= 0 ? Direct.Avg - b.Total : 0;
            }
        }
    }

    public static class PingBoost
    {
        // Vultr publishes a ping endpoint per datacentre; a TCP connect to port 80
        // times the round trip whether it is accepted or refused.
        public static readonly RelaySite[] Sites = {
            new RelaySite { Id="bom", City="Mumbai",    Host="bom-in-ping.vultr.com",   Lat=19.08,  Lon=72.88   },
            new RelaySite { Id="del", City="Delhi",     Host="del-in-ping.vultr.com",   Lat=28.61,  Lon=77.21   },
            new RelaySite { Id="blr", City="Bangalore", Host="blr-in-ping.vultr.com",   Lat=12.97,  Lon=77.59   },
            new RelaySite { Id="sgp", City="Singapore", Host="sgp-ping.vultr.com",      Lat=1.35,   Lon=103.82  },
            new RelaySite { Id="fra", City="Frankfurt", Host="fra-de-ping.vultr.com",   Lat=50.11,  Lon=8.68    },
            new RelaySite { Id="ams", City="Amsterdam", Host="ams-nl-ping.vultr.com",   Lat=52.37,  Lon=4.9     },
            new RelaySite { Id="lon", City="London",    Host="lon-gb-ping.vultr.com",   Lat=51.51,  Lon=-0.13   },
            new RelaySite { Id="par", City="Paris",     Host="par-fr-ping.vultr.com",   Lat=48.86,  Lon=2.35    },
            new RelaySite { Id="nj",  City="New Jersey",Host="nj-us-ping.vultr.com",    Lat=40.74,  Lon=-74.17  },
            new RelaySite { Id="chi", City="Chicago",   Host="il-us-ping.vultr.com",    Lat=41.88,  Lon=-87.63  },
            new RelaySite { Id="dal", City="Dallas",    Host="tx-us-ping.vultr.com",    Lat=32.78,  Lon=-96.8   },
            new RelaySite { Id="lax", City="Los Angeles",Host="lax-ca-us-ping.vultr.com",Lat=34.05,  Lon=-118.24 },
        };

        /// <summary>
        /// Shared across calls and threads; every access locks the dictionary itself.
        /// </summary>
        static readonly Dictionary<string, BoostResult> last = new Dictionary<string, BoostResult>(StringComparer.OrdinalIgnoreCase);

        // Results are keyed by the server's host.
        public static BoostResult Last(string host)
        {
            lock (last) { BoostResult r; return host != null && last.TryGetValue(host, out r) ? r : null; }
        }

        public static BoostResult Check(RouteTarget t, Action<string> progress)
        {
            var r = new BoostResult { Server = t, Time = DateTime.Now };
            // A direct-ping target has no coordinates — find where it's hosted,
            // because the distance model needs a place to measure from.
            double slat = t.Lat, slon = t.Lon;
            // Exactly (0,0) is treated as "no coordinates", so a server truly at that point would
            // also go through the geo lookup.
            if (slat == 0 && slon == 0)
            {
                progress("Finding where " + t.Name + " is hosted…");
                var g = NetTools.Geo(t.Host);
                if (g != null && g.Ok) { slat = g.Lat; slon = g.Lon; r.ServerPlace = g.Text; }
            }
            else r.ServerPlace = t.Location;

            // This is still (0,0) when the lookup failed or had no result. The relay→server leg
            // cannot be modelled then, so the check stops here.
            if (slat == 0 && slon == 0)
                throw new Exception("Couldn't find where this server is hosted, so the relay routes can't be estimated.");

            r.Direct = RouteLab.Measure(t, 12, progress, "your direct route");

            progress("Measuring your route to 12 data centres…");

            // Leg 1, measured: ping every relay at once.
            var tasks = Sites.Select(s => Task.Run(() =>
            {
                var row = new BoostRow { Relay = s };
                double best = -1;
                // Five connects per relay, keeping the fastest that answered, so a single slow
                // sample does not inflate leg 1. best stays -1 only if all five fail.
                for (int i = 0; i < 5; i++)
                {
                    var ms = NetTools.TcpPing(s.Host, 80, 2000);
                    if (ms >= 0 && (best < 0 || ms < best)) best = ms;
                    // This pause also runs after a failed attempt, so a dead relay costs up to
                    // 5×(2000+120) ms while running in parallel with the others.
                    System.Threading.Thread.Sleep(120);
                }
                // The -1 sentinel is kept apart from rounding so an unreachable relay never
                // becomes a 0 ms ping.
                row.ToRelay = best < 0 ? -1 : Math.Round(best, 1);
                row.RelayToServer = Math.Round(Estimate(Km(s.Lat, s.Lon, slat, slon)), 1); // leg 2, modelled
                return row;
            })).ToArray();
            // All relays are awaited before ranking, so Rows always holds one row per entry in
            // Sites.
            Task.WaitAll(tasks);

            // Unreachable rows (Total -1) are sorted as double.MaxValue so they fall to the end
            // instead of ranking first.
            r.Rows = tasks.Select(x => x.Result).OrderBy(x => x.Total < 0 ? double.MaxValue : x.Total).ToList();
            // Results are stored under the server host, case-insensitively. A newer check replaces
            // the older one.
            lock (last) last[t.Host] = r;
            var bestRow = r.Best;
            Log.Write("ping boost check " + t.Host + " (" + r.ServerPlace + "): direct " + Fmt.Num(r.Direct.Avg, 0)
                + " ms, best " + (bestRow != null ? bestRow.Relay.City + " " + Fmt.Num(bestRow.Total, 0) + " ms" : "none")
                + " · " + string.Join(", ", r.Rows.Where(x => x.ToRelay >= 0).Select(x => x.Relay.Id + "=" + Fmt.Num(x.ToRelay, 0))));
            return r;
        }

        // Fibre latency estimate from distance.
        public static double Estimate(double km)
        {
            if (km < 60) return 2.0;          // same building / metro
            // Beyond 3000 km the factor rises from 1.30 to 1.55 ms per 100 km. Example: 1000 km
            // gives 10×1.30+4 = 17 ms; 6000 km gives 60×1.55+4 = 97 ms. Under 60 km it is a flat 2
            // ms.
            return km / 100.0 * (km > 3000 ? 1.55 : 1.30) + 4.0;
        }

        static double Km(double lat1, double lon1, double lat2, double lon2)
        {
            const double R = 6371.0, D = Math.PI / 180.0;
            double a = Math.Sin((lat2 - lat1) * D / 2), b = Math.Sin((lon2 - lon1) * D / 2);
            double h = a * a + Math.Cos(lat1 * D) * Math.Cos(lat2 * D) * b * b;
            return 2 * R * Math.Atan2(Math.Sqrt(h), Math.Sqrt(1 - h));
        }

        // Plain-English verdict — the bit that tells you whether this is worth doing.
        public static string Verdict(BoostResult r)
        {
            var best = r.Best;
            // Without a usable direct average there is no gain to compute, so the best relay, if
            // any, is reported by itself.
            if (r.Direct == null || r.Direct.Avg < 0)
                return best == null
                    ? "Neither the server nor the data centres answered. Check your connection."
                    : "The server didn't answer on the direct route. A relay via " + best.Relay.City + " would be about " + Fmt.Num(best.Total, 0) + " ms.";
            if (best == null) return "Couldn't reach any data centre to compare.";

            double gain = r.Gain;
            // This is the gain as a share of the direct ping, e.g. 31 / 80 ≈ 39%. Direct.Avg is
            // known to be non-negative at this point.
            double pct = gain / r.Direct.Avg * 100;
            // Instability is judged separately from the gain, so it can still prompt a smoothing
            // suggestion when there is no latency win.
            bool unstable = r.Direct.Loss > 1 || r.Direct.Jitter > 8;

            // Both an absolute and a relative threshold must hold, so 25 ms off a 300 ms ping (8%)
            // falls through to "might help".
            if (gain >= 25 && pct >= 12)
                return "Ping Boost would likely help: about " + Fmt.Num(gain, 0) + " ms faster ("
                     + Fmt.Num(r.Direct.Avg, 0) + " → ~" + Fmt.Num(best.Total, 0) + " ms) through a relay in " + best.Relay.City
                     + ". Your internet provider is taking a long way to this server.";
            if (gain >= 10)
                return "Ping Boost might help a little: a relay in " + best.Relay.City + " comes out ~"
                     + Fmt.Num(gain, 0) + " ms lower (" + Fmt.Num(r.Direct.Avg, 0) + " → ~" + Fmt.Num(best.Total, 0)
                     + " ms), but that's close to the margin of this estimate."
                     + (unstable ? " Your direct ping is also unsteady (" + Fmt.Num(r.Direct.Jitter,0) + " ms jitter), which a relay can smooth out." : "");
            if (unstable)
                return "Your ping is already close to the best route, but it's unsteady (" + Fmt.Num(r.Direct.Jitter,0)
                     + " ms jitter, " + Fmt.Num(r.Direct.Loss,0) + "% loss). A relay could make it smoother rather than lower.";
            return "Your direct route is already good (" + Fmt.Num(r.Direct.Avg, 0) + " ms, best relay ~" + Fmt.Num(best.Total, 0)
                 + " ms). Ping Boost wouldn't gain much on this server.";
        }
    }
}
