/*
 * Tests the network tools against local endpoints only. A TcpListener serves TCP pings.
 * HttpListener servers, reached through GARRERO_*_URL environment variables, serve geolocation and
 * server lookups. A UDP socket answers DNS queries, and loopback is the target for ping and
 * traceroute. Pure helpers are checked with worked numbers: jitter and loss from samples,
 * great-circle distance and the minimum round trip, and taking a code from a join link. Each test
 * that sets an environment variable clears it and closes its server in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace GarreRo.Tests
{
    public class NetworkTests
    {
        public NetworkTests() { Sandbox.Dir("net"); }


        // A small HTTP server on 127.0.0.1: answer(path) gives the status and the JSON body.
        static HttpListener Serve(Func<string, Tuple<int, string>> answer, out string baseUrl)
        {
            // HttpListener prefixes must end in "/", hence the trailing slash.
            baseUrl = "http://127.0.0.1:" + Sandbox.FreePort() + "/";
            var http = new HttpListener();
            http.Prefixes.Add(baseUrl);
            http.Start();
            AsyncCallback next = null;
            // next refers to itself. After taking one request it re-arms BeginGetContext before
            // answering, so requests keep being accepted. Once the listener closes, EndGetContext
            // throws and the empty catch ends the chain.
            next = ar =>
            {
                try
                {
                    var ctx = http.EndGetContext(ar);
                    http.BeginGetContext(next, null);
                    var a = answer(ctx.Request.Url.AbsolutePath);
                    var body = Encoding.UTF8.GetBytes(a.Item2);
                    ctx.Response.StatusCode = a.Item1;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
                catch { }
            };
            http.BeginGetContext(next, null);
            return http;
        }

        [Fact]
        public void TcpPingFailsOnAClosedPort()
        {
            // No listener is bound to a port from FreePort, so the connect fails and TcpPing
            // returns -1, its no-reply value.
            Assert.Equal(-1, NetTools.TcpPing("127.0.0.1", Sandbox.FreePort(), 2000));
        }

        [Fact]
        public void ComputeGivesJitterAsTheMeanChangeAndLossFromTheCounts()
        {
            var s = new PingStats { Sent = 5, Received = 4 };
            s.Samples.AddRange(new double[] { 10, 14, 11, 11 });
            // Worked: samples 10,14,11,11 give an average of 46/4 = 11.5. The changes 4, 3 and 0
            // give jitter 7/3. Loss is (5 − 4)/5 = 20%.
            NetTools.Compute(s);
            Assert.Equal(11.5, s.Avg);
            Assert.Equal(10, s.Min);
            Assert.Equal(14, s.Max);
            Assert.Equal(7 / 3.0, s.Jitter, 6);
            Assert.Equal(20, s.Loss);

            // Nothing answered: no readings, all lost. One sample has no change to measure.
            var none = new PingStats { Sent = 3 };
            NetTools.Compute(none);
            Assert.Equal(new[] { -1.0, -1, -1, -1, 100 }, new[] { none.Avg, none.Min, none.Max, none.Jitter, none.Loss });
            var one = new PingStats { Sent = 1, Received = 1 };
            one.Samples.Add(20);
            NetTools.Compute(one);
            Assert.Equal(-1, one.Jitter);
        }

        [Theory]
        [InlineData("cfx.re/join/abc123", "abc123")]
        [InlineData("  abc123 ", "abc123")]
        [InlineData("203.0.113.7:30120", null)]
        [InlineData("cfx.re", null)]
        public void CfxCodeTakesLinksAndBareCodesOnly(string text, string code)
        {
            // A join link or a bare code, trimmed, gives the code; an address with a port, or the
            // bare domain, gives null.
            Assert.Equal(code, NetTools.CfxCode(text));
        }

        [Fact]
        public void RouteLabMeasuresOverTcpToALocalServer()
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            try
            {
                var t = new RouteTarget { Name = "local", Host = "127.0.0.1", Port = ((IPEndPoint)l.LocalEndpoint).Port };
                // Each of the 4 tries is a TCP connect. The listener's backlog completes the
                // handshake without an Accept call.
                var s = RouteLab.Measure(t, 4, null, "Direct");
                Assert.Equal(4, s.Sent);
                Assert.Equal(4, s.Received);
                Assert.Equal(0, s.Loss);
                Assert.InRange(s.Avg, 0, 1000);
                Assert.True(s.Jitter >= 0);
            }
            finally { l.Stop(); }
        }

        [Fact]
        public void GeoReadsTheServiceAndPingBoostStopsWhenItCantLocate()
        {
            int asked = 0;
            string url;
            var http = Serve(path =>
            {
                asked++;
                if (path == "/json/127.0.0.8" || path == "/json/")
                    return Tuple.Create(200, "{\"status\":\"success\",\"country\":\"Germany\",\"city\":\"Frankfurt am Main\",\"lat\":50.11,\"lon\":8.68,\"isp\":\"Loop ISP\",\"org\":\"Loop Hosting\"}");
                return Tuple.Create(200, "{\"status\":\"fail\",\"message\":\"private range\"}");
            }, out url);
            Environment.SetEnvironmentVariable("GARRERO_GEO_URL", url);
            try
            {
                var g = NetTools.Geo("127.0.0.8");
                Assert.True(g.Ok);
                Assert.Equal("Frankfurt am Main, Germany", g.Text);
                Assert.Equal("Loop Hosting", g.Provider);
                Assert.Equal(8.68, g.Lon);
                // The same object comes back and the server still counts one request, so a
                // successful lookup is cached.
                Assert.Same(g, NetTools.Geo("127.0.0.8"));
                Assert.Equal(1, asked);
                Assert.True(NetTools.Self().Ok);
                Assert.Same(NetTools.Self(), NetTools.SelfCached);

                var ex = Assert.ThrowsAny<Exception>(() => PingBoost.Check(new RouteTarget { Name = "lost", Host = "127.0.0.9", Port = 1 }, p => { }));
                Assert.Contains("Couldn't find where this server is hosted", ex.Message);
                // A failed lookup isn't kept: the next one asks again.
                int before = asked;
                Assert.False(NetTools.Geo("127.0.0.9").Ok);
                Assert.Equal(before + 1, asked);
            }
            finally { Environment.SetEnvironmentVariable("GARRERO_GEO_URL", null); http.Close(); }
        }

        [Fact]
        public void EdgeNodeRuleUsesGreatCircleDistanceAndFibreSpeed()
        {
            // Frankfurt to London is about 637 km: no reply can come back in under about 6.4 ms.
            double km = NetTools.DistanceKm(50.11, 8.68, 51.51, -0.13);
            Assert.InRange(km, 630, 645);
            Assert.Equal(10, NetTools.MinRttMs(1000), 6);
        }

        [Fact]
        public void ResolveCfxAndFillServerInfoReadTheServedAnswers()
        {
            string url;
            var http = Serve(path =>
            {
                // Caret codes such as ^1 are removed from names: "^1Los ^7Santos RP" comes back as
                // "Los Santos RP".
                if (path == "/api/servers/single/abc123")
                    return Tuple.Create(200, "{\"EndPoint\":\"abc123\",\"Data\":{\"clients\":12,\"svMaxclients\":64,\"hostname\":\"^1LSRP | serious RP\",\"connectEndPoints\":[\"127.0.0.1:30120\"],\"vars\":{\"sv_projectName\":\"^1Los ^7Santos RP\"}}}");
                if (path == "/api/servers/single/prx001")
                    return Tuple.Create(200, "{\"Data\":{\"clients\":0,\"hostname\":\"^3Proxied\",\"connectEndPoints\":[\"https://prx001.users.cfx.example/\"]}}");
                if (path == "/info.json") return Tuple.Create(200, "{\"vars\":{\"sv_projectName\":\"^2Vinewood Racing\"}}");
                if (path == "/dynamic.json") return Tuple.Create(200, "{\"clients\":3,\"hostname\":\"VWR\",\"sv_maxclients\":\"32\"}");
                return Tuple.Create(404, "{\"error\":\"404 Not Found\"}");
            }, out url);
            Environment.SetEnvironmentVariable("GARRERO_CFX_URL", url);
            try
            {
                // The host and port come from the first connect endpoint, the name from
                // sv_projectName, and the info line from clients/svMaxclients plus the join link.
                var s = NetTools.ResolveCfx("https://cfx.re/join/abc123");
                Assert.Equal("127.0.0.1", s.Host);
                Assert.Equal(30120, s.Port);
                Assert.Equal("Los Santos RP", s.Name);
                Assert.Equal("FiveM · 12/64 players · cfx.re/join/abc123", s.InfoLine);
                // The saved info line must lead back to the code for the next session's refresh.
                Assert.Equal("abc123", NetTools.CfxCode(s.InfoLine));

                // Behind cfx.re's proxy the endpoint is an address; no project name falls back to the host name.
                var p = NetTools.ResolveCfx("prx001");
                // An https endpoint gives its host and the default port 443.
                Assert.Equal("prx001.users.cfx.example", p.Host);
                Assert.Equal(443, p.Port);
                Assert.Equal("Proxied", p.Name);

                // An unknown code gets a 404, and the thrown message names the code.
                Assert.Contains("zzz999", Assert.ThrowsAny<Exception>(() => NetTools.ResolveCfx("zzz999")).Message);

                // FillServerInfo reads info.json and dynamic.json under the given base URI: the
                // name from sv_projectName, the players from clients and from sv_maxclients, which
                // is sent as the string "32".
                var f = new NetTools.CfxServer { Code = "k9x2mz", Host = "127.0.0.1", Port = 1 };
                NetTools.FillServerInfo(f, new Uri(url));
                Assert.Equal("Vinewood Racing", f.Name);
                Assert.Equal("FiveM · 3/32 players · cfx.re/join/k9x2mz", f.InfoLine);
            }
            finally { Environment.SetEnvironmentVariable("GARRERO_CFX_URL", null); http.Close(); }
        }

        [Fact]
        public void DnsBenchmarkTimesTheMatchingAnswerAndMarksSilenceAsTimeout()
        {
            // The socket answers as a resolver: each query is echoed back with the QR bit (0x80 in
            // header byte 2) set, which marks it as a response.
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        var q = udp.Receive(ref from);
                        var a = (byte[])q.Clone();
                        a[2] |= 0x80;
                        // A stray answer with another id comes first; only the later, matching one counts.
                        var stray = (byte[])a.Clone();
                        // Flipping every bit of byte 0 changes the 16-bit query id, so the stray
                        // answer can't match.
                        stray[0] ^= 0xFF;
                        udp.Send(stray, stray.Length, from);
                        // The matching answer comes 50 ms later, which is why the Local median
                        // must be at least 45.
                        System.Threading.Tasks.Task.Delay(50).ContinueWith(_ => udp.Send(a, a.Length, from));
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            // Nothing is bound to this port, so Silent's queries get no answer and its median is
            // -1.
            int closed = Sandbox.FreePort();
            var steps = new List<string>();
            // Resolvers are Name=ip:port pairs joined by commas, and the results keep that order.
            Environment.SetEnvironmentVariable("GARRERO_DNS_RESOLVERS", "Local=127.0.0.1:" + port + ",Silent=127.0.0.1:" + closed);
            try
            {
                var r = NetTools.DnsBenchmark(steps.Add);
                Assert.Equal(new[] { "Local", "Silent" }, r.Select(d => d.Name));
                Assert.Equal("127.0.0.1", r[0].Ip);
                Assert.InRange(r[0].Median, 45, 900);
                Assert.Equal(-1, r[1].Median);
                // steps gets one progress call per resolver.
                Assert.Equal(2, steps.Count);
            }
            finally { Environment.SetEnvironmentVariable("GARRERO_DNS_RESOLVERS", null); udp.Close(); }
        }

        [Fact]
        public void PingAndTraceReachLoopback()
        {
            var s = NetTools.PingSeries("127.0.0.1", 3, 10);
            Assert.Equal(3, s.Sent);
            Assert.Equal(3, s.Received);
            Assert.Equal(0, s.Loss);

            var seen = new List<Hop>();
            // Loopback is one hop away, and each hop is also passed to the callback as it's found,
            // so seen equals the returned list.
            var hops = NetTools.Traceroute("127.0.0.1", 5, seen.Add);
            Assert.Single(hops);
            Assert.Equal("127.0.0.1", hops[0].Address);
            Assert.Equal(hops, seen);
        }

        [Fact]
        public void AdapterToolsSaveTheConfigAndAnswerInWords()
        {
            // The backup goes to a file under Core.DataDir, with the ipconfig /all output under a
            // "==== ipconfig /all ====" header.
            var path = NetTools.BackupTcpConfig();
            Assert.StartsWith(Core.DataDir, path);
            Assert.Contains("==== ipconfig /all ====", File.ReadAllText(path));
            // Off Windows netsh isn't there: the answer says so instead of throwing.
            Assert.Matches("^(No connected network adapter|Couldn't restart )", NetTools.RestartAdapter());
        }
    }
}
