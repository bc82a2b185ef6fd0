using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarreRo.Tests
{
    // Keeps every file a test writes out of the user's folders: under Mono, LocalApplicationData
    // follows XDG_DATA_HOME and ApplicationData follows XDG_CONFIG_HOME.
    public static class Sandbox
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "garrero-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        static Sandbox()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        }

        // A port on 127.0.0.1 that was free a moment ago.
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string Dir(string name)
        {
            var d = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
