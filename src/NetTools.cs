using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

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

        public static GeoInfo SelfCached { get { throw new NotImplementedException(); } }
        public static double TcpPing(string host, int port, int timeoutMs) { throw new NotImplementedException(); }
        public static PingStats PingSeries(string host, int count, int intervalMs) { throw new NotImplementedException(); }
        public static void Compute(PingStats s) { throw new NotImplementedException(); }
        public static List<DnsResult> DnsBenchmark(Action<string> progress) { throw new NotImplementedException(); }
        public static List<string> CurrentDnsServers() { throw new NotImplementedException(); }
        public static NetworkInterface PrimaryAdapter() { throw new NotImplementedException(); }
        public static string[] SecondaryFor(string ip) { throw new NotImplementedException(); }
        public static string BackupTcpConfig() { throw new NotImplementedException(); }
        public static string RestartAdapter() { throw new NotImplementedException(); }
        public static List<Hop> Traceroute(string host, int maxHops, Action<Hop> onHop) { throw new NotImplementedException(); }
        public static GeoInfo Geo(string host) { throw new NotImplementedException(); }
        public static GeoInfo Self() { throw new NotImplementedException(); }
        public static double DistanceKm(double lat1, double lon1, double lat2, double lon2) { throw new NotImplementedException(); }
        public static double MinRttMs(double km) { throw new NotImplementedException(); }
        public static string CfxCode(string text) { throw new NotImplementedException(); }
        public static CfxServer ResolveCfx(string codeOrLink) { throw new NotImplementedException(); }
        public static void FillServerInfo(CfxServer s, Uri baseUri) { throw new NotImplementedException(); }
    }
}
