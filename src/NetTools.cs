using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace GarreRo
{
    /// <summary>A series of pings to one host. -1 means no reading.</summary>
    public class PingStats
    {
        public string Host { get; set; }
        public int Sent { get; set; }
        public int Received { get; set; }
        public List<double> Samples { get; set; } = new List<double>();
        public double Avg { get; set; } = -1;
        public double Min { get; set; } = -1;
        public double Max { get; set; } = -1;
        public double Jitter { get; set; } = -1;
        public double Loss { get; set; } = -1;
    }

    /// <summary>One route measured by Route Lab.</summary>
    public class RouteResult
    {
        public string Route { get; set; }
        public string Tunnel { get; set; }
        public PingStats Stats { get; set; }
        public DateTime Time { get; set; }
        // Lower is better: the average, plus a penalty for jitter and for each percent of loss.
        // A route that reached nothing sorts last.
        public double Score
        {
            get
            {
                if (Stats.Avg < 0) return double.MaxValue;
                return Stats.Avg + Math.Max(0, Stats.Jitter) + Math.Max(0, Stats.Loss) * 5;
            }
        }
    }

    /// <summary>One resolver in the DNS benchmark: its median answer time.</summary>
    public class DnsResult
    {
        public string Name { get; set; }
        public string Ip { get; set; }
        public double Median { get; set; } = -1;
        public bool Current { get; set; }
    }

    /// <summary>One traceroute hop.</summary>
    public class Hop
    {
        public int Ttl { get; set; }
        public string Address { get; set; }
        public double Ms { get; set; } = -1;
    }

    /// <summary>Where an address is, from the IP geolocation service.</summary>
    public class GeoInfo
    {
        public bool Ok { get; set; }
        public string Text { get; set; }
        public string Provider { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
    }

    /// <summary>Network tools: ping, DNS, traceroute, geolocation and cfx.re.</summary>
    public static class NetTools
    {
        /// <summary>A FiveM server found by its cfx.re join code.</summary>
        public class CfxServer
        {
            public string Code { get; set; }
            public string Host { get; set; }
            public int Port { get; set; }
            public string Name { get; set; }
            public string InfoLine { get; set; }
        }

        // Outside services, each read from an environment variable so tries and tests can point
        // them at a stand-in on 127.0.0.1 (stubs/cfx_stub.py, stubs/geo_stub.py).
        public static string CfxUrl { get { return Environment.GetEnvironmentVariable("GARRERO_CFX_URL") ?? "https://servers-frontend.fivem.net"; } }
        public static string GeoUrl { get { return Environment.GetEnvironmentVariable("GARRERO_GEO_URL") ?? "https://geo.garrero.example"; } }
        // "Name=ip[:port],…" replaces the resolvers the DNS benchmark asks, so a try or a test
        // never queries the public ones.
        public static string DnsResolvers { get { return Environment.GetEnvironmentVariable("GARRERO_DNS_RESOLVERS"); } }

        // Name, primary and partner address of each well-known public resolver.
        static readonly string[][] Resolvers =
        {
            new[] { "Cloudflare", "1.1.1.1", "1.0.0.1" },
            new[] { "Google", "8.8.8.8", "8.8.4.4" },
            new[] { "Quad9", "9.9.9.9", "149.112.112.112" },
            new[] { "OpenDNS", "208.67.222.222", "208.67.220.220" },
            new[] { "AdGuard", "94.140.14.14", "94.140.15.15" },
        };
        static readonly string[] GameDomains = { "cfx.re", "steampowered.com", "epicgames.com", "riotgames.com", "ea.com" };

        static readonly Dictionary<string, GeoInfo> geoCache = new Dictionary<string, GeoInfo>(StringComparer.OrdinalIgnoreCase);
        static GeoInfo self;

        /// <summary>Where this PC is, once Self() has found it; null until then. Never blocks.</summary>
        public static GeoInfo SelfCached { get { return self; } }

        /// <summary>TCP connect time in ms, or -1 when the port refuses, fails or times out.</summary>
        public static double TcpPing(string host, int port, int timeoutMs)
        {
            try
            {
                // Resolved first, so the name lookup isn't counted in the round trip.
                var ip = Resolve(host);
                using (var s = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                {
                    var sw = Stopwatch.StartNew();
                    var ar = s.BeginConnect(ip, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) return -1;
                    s.EndConnect(ar);
                    return sw.Elapsed.TotalMilliseconds;
                }
            }
            catch { return -1; }
        }

        public static PingStats PingSeries(string host, int count, int intervalMs)
        {
            var s = new PingStats { Host = host };
            using (var ping = new Ping())
            {
                for (int i = 0; i < count; i++)
                {
                    double ms = -1;
                    try { var r = ping.Send(host, 1000); if (r.Status == IPStatus.Success) ms = r.RoundtripTime; } catch { }
                    // Some networks drop ICMP; a TCP connect to 443 still times the round trip.
                    if (ms < 0) ms = TcpPing(host, 443, 1000);
                    s.Sent++;
                    if (ms >= 0) { s.Received++; s.Samples.Add(Math.Round(ms, 1)); }
                    Thread.Sleep(intervalMs);
                }
            }
            Compute(s);
            return s;
        }

        /// <summary>Avg, Min, Max, Jitter (the mean change between consecutive samples) and Loss
        /// (% of Sent not Received). -1 where there is nothing to go on.</summary>
        public static void Compute(PingStats s)
        {
            var x = s.Samples;
            s.Avg = x.Count > 0 ? x.Average() : -1;
            s.Min = x.Count > 0 ? x.Min() : -1;
            s.Max = x.Count > 0 ? x.Max() : -1;
            s.Jitter = x.Count > 1 ? Enumerable.Range(1, x.Count - 1).Average(i => Math.Abs(x[i] - x[i - 1])) : -1;
            s.Loss = s.Sent > 0 ? 100.0 * (s.Sent - s.Received) / s.Sent : -1;
        }

        /// <summary>Asks each public resolver, and the ones in use, for a few game domains over raw
        /// UDP (so Windows' DNS cache can't answer) and keeps the median time.</summary>
        public static List<DnsResult> DnsBenchmark(Action<string> progress)
        {
            var current = CurrentDnsServers();
            var list = new List<string[]>();
            if (!string.IsNullOrEmpty(DnsResolvers))
                list.AddRange(DnsResolvers.Split(',').Select(e => e.Trim().Split('=')));
            else
            {
                list.AddRange(Resolvers.Select(r => new[] { r[0], r[1] }));
                list.AddRange(current.Where(ip => !Resolvers.Any(r => r.Contains(ip))).Select(ip => new[] { ip, ip }));
            }
            var results = new List<DnsResult>();
            foreach (var r in list)
            {
                var parts = r[1].Split(':');
                string ip = parts[0];
                int port = parts.Length > 1 ? int.Parse(parts[1]) : 53;
                progress("Asking " + r[0] + " (" + ip + ")…");
                var times = GameDomains.Select(d => DnsQuery(ip, port, d, 1000)).Where(ms => ms >= 0).OrderBy(ms => ms).ToList();
                int n = times.Count;
                results.Add(new DnsResult
                {
                    Name = r[0], Ip = ip,
                    Median = n == 0 ? -1 : (times[(n - 1) / 2] + times[n / 2]) / 2,
                    Current = SecondaryFor(ip).Any(current.Contains),
                });
            }
            return results;
        }

        // One A query; the time until the matching answer, or -1.
        static double DnsQuery(string ip, int port, string domain, int timeoutMs)
        {
            try
            {
                using (var udp = new UdpClient())
                {
                    udp.Client.ReceiveTimeout = timeoutMs;
                    udp.Connect(IPAddress.Parse(ip), port);
                    var id = Guid.NewGuid().ToByteArray();
                    // Header: id, recursion desired, one question; then the name and type A, class IN.
                    var q = new List<byte> { id[0], id[1], 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
                    foreach (var label in domain.Split('.')) { q.Add((byte)label.Length); q.AddRange(Encoding.ASCII.GetBytes(label)); }
                    q.AddRange(new byte[] { 0, 0, 1, 0, 1 });
                    var sw = Stopwatch.StartNew();
                    udp.Send(q.ToArray(), q.Count);
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    while (sw.ElapsedMilliseconds < timeoutMs)
                    {
                        var a = udp.Receive(ref from);
                        // A late answer to an earlier query is skipped: the id must match and the
                        // packet must be a response.
                        if (a.Length >= 12 && a[0] == id[0] && a[1] == id[1] && (a[2] & 0x80) != 0) return sw.Elapsed.TotalMilliseconds;
                    }
                }
            }
            catch { }
            return -1;
        }

        public static List<string> CurrentDnsServers()
        {
            try
            {
                var nic = PrimaryAdapter();
                if (nic != null)
                    return nic.GetIPProperties().DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).Distinct().ToList();
            }
            catch { }
            return new List<string>();
        }

        /// <summary>The adapter the internet goes through: up, not loopback, with a gateway. Null
        /// when there is none.</summary>
        public static NetworkInterface PrimaryAdapter()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && n.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any)));
            }
            catch { return null; }
        }

        /// <summary>The resolver and its partner, so the adapter keeps a second server to fall back
        /// on. An unknown resolver comes back alone.</summary>
        public static string[] SecondaryFor(string ip)
        {
            var r = Resolvers.FirstOrDefault(x => x[1] == ip || x[2] == ip);
            return r == null ? new[] { ip } : new[] { ip, r[1] == ip ? r[2] : r[1] };
        }

        public static string BackupTcpConfig()
        {
            var path = Core.P("tcpip-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
            var sb = new StringBuilder();
            // "netsh interface ip dump" is a script that netsh -f can replay to restore the settings.
            foreach (var c in new[] { new[] { "netsh", "interface ip dump" }, new[] { "netsh", "interface tcp show global" }, new[] { "ipconfig", "/all" } })
                sb.AppendLine("==== " + c[0] + " " + c[1] + " ====").AppendLine(Shell.Run(c[0], c[1])).AppendLine();
            File.WriteAllText(path, sb.ToString());
            Log.Write("tcp/ip config saved to " + path);
            return path;
        }

        public static string RestartAdapter()
        {
            var nic = PrimaryAdapter();
            if (nic == null) return "No connected network adapter was found.";
            int code;
            string set = "interface set interface name=\"" + nic.Name + "\" admin=";
            var output = Shell.Run("netsh", set + "disabled", 30000, out code);
            if (code != 0) return "Couldn't restart " + nic.Name + ": " + output.Trim();
            Thread.Sleep(2000);
            output = Shell.Run("netsh", set + "enabled", 30000, out code);
            Log.Write("adapter restart " + nic.Name + ": " + code);
            return code == 0 ? nic.Name + " was restarted. It reconnects in a few seconds."
                : nic.Name + " was switched off but didn't come back on (" + output.Trim() + "). Turn it on again in Windows network settings.";
        }

        /// <summary>ICMP with a growing TTL: each router on the way answers "time exceeded" until
        /// the host itself replies.</summary>
        public static List<Hop> Traceroute(string host, int maxHops, Action<Hop> onHop)
        {
            var ip = Resolve(host);
            var hops = new List<Hop>();
            using (var ping = new Ping())
            {
                for (int ttl = 1; ttl <= maxHops; ttl++)
                {
                    var hop = new Hop { Ttl = ttl, Address = "*" };
                    var sw = Stopwatch.StartNew();
                    var r = ping.Send(ip, 1500, new byte[32], new PingOptions(ttl, true));
                    // Timed here: Windows reports 0 ms for "time exceeded" replies.
                    if (r.Status == IPStatus.Success || r.Status == IPStatus.TtlExpired) { hop.Address = r.Address.ToString(); hop.Ms = Math.Round(sw.Elapsed.TotalMilliseconds, 1); }
                    hops.Add(hop);
                    onHop(hop);
                    if (r.Status == IPStatus.Success) break;
                }
            }
            return hops;
        }

        /// <summary>Where a host is. Never null: Ok is false when it can't be found.</summary>
        public static GeoInfo Geo(string host)
        {
            GeoInfo g;
            lock (geoCache) if (geoCache.TryGetValue(host, out g)) return g;
            g = Locate(host);
            // Only answers are kept, so a lookup that failed while offline is asked again.
            if (g.Ok) lock (geoCache) geoCache[host] = g;
            return g;
        }

        /// <summary>Where this PC is, by its public address.</summary>
        public static GeoInfo Self()
        {
            var g = self ?? Locate("");
            if (g.Ok) self = g;
            return g;
        }

        static GeoInfo Locate(string host)
        {
            try
            {
                var d = GetJson(GeoUrl.TrimEnd('/') + "/json/" + Uri.EscapeDataString(host));
                if (Str(d, "status") != "success") return new GeoInfo();
                var org = Str(d, "org");
                return new GeoInfo
                {
                    Ok = true,
                    Text = string.Join(", ", new[] { Str(d, "city"), Str(d, "country") }.Where(x => x != "")),
                    Provider = org != "" ? org : Str(d, "isp"),
                    Lat = Num(d, "lat"),
                    Lon = Num(d, "lon"),
                };
            }
            catch (Exception e) { Log.Error("geo " + host, e); return new GeoInfo(); }
        }

        /// <summary>Great-circle distance in km.</summary>
        public static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
        {
            const double R = 6371.0, D = Math.PI / 180.0;
            double a = Math.Sin((lat2 - lat1) * D / 2), b = Math.Sin((lon2 - lon1) * D / 2);
            double h = a * a + Math.Cos(lat1 * D) * Math.Cos(lat2 * D) * b * b;
            return 2 * R * Math.Atan2(Math.Sqrt(h), Math.Sqrt(1 - h));
        }

        /// <summary>The fastest possible round trip over fibre: light covers about 200 km per ms
        /// in glass, there and back.</summary>
        public static double MinRttMs(double km) { return km * 2 / 200.0; }

        /// <summary>The join code from a cfx.re/join/&lt;code&gt; link (or any text holding one) or
        /// a bare code; null for anything else, such as a host or IP:port.</summary>
        public static string CfxCode(string text)
        {
            text = (text ?? "").Trim();
            var m = Regex.Match(text, @"cfx\.re/join/([a-z0-9]+)", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value;
            return Regex.IsMatch(text, "^[a-z0-9]{6}$", RegexOptions.IgnoreCase) ? text : null;
        }

        public static CfxServer ResolveCfx(string codeOrLink)
        {
            var code = CfxCode(codeOrLink);
            if (code == null) throw new Exception("That isn't a cfx.re join link. It looks like cfx.re/join/abc123.");
            object d;
            try { d = GetJson(CfxUrl.TrimEnd('/') + "/api/servers/single/" + code); }
            catch (WebException e)
            {
                var resp = e.Response as HttpWebResponse;
                if (resp != null && resp.StatusCode == HttpStatusCode.NotFound)
                    throw new Exception("No server uses the join code " + code + ". It may be offline, or the link may be old.");
                throw new Exception("Couldn't reach cfx.re. Check your internet connection.");
            }
            var data = Get(d, "Data");
            var ends = Get(data, "connectEndPoints") as System.Collections.IList;
            if (ends == null || ends.Count == 0) throw new Exception("cfx.re has no address for this server. It may be offline.");
            // "ip:port", or an https address when the server sits behind cfx.re's proxy.
            var ep = Convert.ToString(ends[0]);
            var s = new CfxServer { Code = code };
            if (ep.StartsWith("http", StringComparison.OrdinalIgnoreCase)) { var u = new Uri(ep); s.Host = u.Host; s.Port = u.Port; }
            else { int c = ep.LastIndexOf(':'); s.Host = ep.Substring(0, c); s.Port = int.Parse(ep.Substring(c + 1)); }
            Describe(s, Str(Get(data, "vars"), "sv_projectName"), Str(data, "hostname"), (int)Num(data, "clients"), (int)Num(data, "svMaxclients"));
            return s;
        }

        /// <summary>Name and players from the server's own info.json and dynamic.json.</summary>
        public static void FillServerInfo(CfxServer s, Uri baseUri)
        {
            var info = GetJson(new Uri(baseUri, "info.json").ToString());
            var dyn = GetJson(new Uri(baseUri, "dynamic.json").ToString());
            Describe(s, Str(Get(info, "vars"), "sv_projectName"), Str(dyn, "hostname"), (int)Num(dyn, "clients"), (int)Num(dyn, "sv_maxclients"));
        }

        // The project name reads better than the host name, which is often a line of tags. The
        // info line keeps the join link, so the page can find the server again next session.
        static void Describe(CfxServer s, string project, string hostname, int players, int max)
        {
            s.Name = Clean(project) ?? Clean(hostname);
            s.InfoLine = "FiveM · " + players + (max > 0 ? "/" + max : "") + " players · cfx.re/join/" + s.Code;
        }

        // FiveM names carry colour codes such as ^1.
        static string Clean(string name)
        {
            name = Regex.Replace(name ?? "", @"\^\d", "").Trim();
            return name.Length > 0 ? name : null;
        }

        static IPAddress Resolve(string host)
        {
            IPAddress ip;
            if (IPAddress.TryParse(host, out ip)) return ip;
            try
            {
                var all = Dns.GetHostAddresses(host);
                return all.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? all[0];
            }
            catch (Exception) { throw new Exception("Couldn't find " + host + ". Check the address."); }
        }

        static object GetJson(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "GarreRo";
            req.Timeout = 10000;
            req.ReadWriteTimeout = 10000;
            using (var resp = req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream()))
                return new JavaScriptSerializer().DeserializeObject(r.ReadToEnd());
        }

        static object Get(object d, string key)
        {
            var m = d as Dictionary<string, object>;
            object v;
            return m != null && m.TryGetValue(key, out v) ? v : null;
        }

        static string Str(object d, string key) { return Convert.ToString(Get(d, key), CultureInfo.InvariantCulture) ?? ""; }

        static double Num(object d, string key)
        {
            double v;
            return double.TryParse(Str(d, key), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }
    }
}
