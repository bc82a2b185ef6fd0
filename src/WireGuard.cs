using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;

namespace GarreRo
{
    /// <summary>
    /// The app doesn't bundle WireGuard: you install it once (official installer), and the app then
    /// drives it headlessly, importing your .conf and connecting the tunnel on its own.
    /// </summary>
    public static class WireGuard
    {
        public const string DownloadUrl = "https://www.wireguard.com/install/";
        static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard"); } }
        static string Exe { get { return Path.Combine(Dir, "wireguard.exe"); } }
        public static bool Installed { get { return File.Exists(Exe); } }

        // Service and interface names are A-Za-z0-9_=+.- and at most 32 characters.
        static readonly Regex ValidName = new Regex(@"^[a-zA-Z0-9_=+.\-]{1,32}$");

        public static string NameOf(string path)
        {
            string n = Path.GetFileName(path);
            // ".dpapi" is 6 characters, so "oracle-fra.conf.dpapi" becomes "oracle-fra.conf" and
            // then "oracle-fra".
            if (n.EndsWith(".dpapi", StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 6);
            return n.EndsWith(".conf", StringComparison.OrdinalIgnoreCase) ? n.Substring(0, n.Length - 5) : n;
        }

        /// <summary>Clear message when a config can't be used, or null when it's fine.</summary>
        public static string Problem(string path)
        {
            if (!path.EndsWith(".conf", StringComparison.OrdinalIgnoreCase)) return "Pick a WireGuard config file (.conf).";
            // The file name becomes both the Windows service name and the adapter name, so it has
            // to pass the same character and length rule.
            if (!ValidName.IsMatch(NameOf(path)))
                return "WireGuard needs a short file name with only letters, numbers, - and _ " +
                       "(for example oracle-fra.conf). Rename the file, then add it again.";
            // A read failure is not thrown; its message is shown to the user as the problem.
            try { if (!File.ReadAllText(path).Contains("[Peer]")) return "This file isn't a WireGuard client config (it has no [Peer] section)."; }
            catch (Exception e) { return e.Message; }
            return null;
        }

        /// <summary>Every tunnel we know about: the ones Setup saved, plus any extra ones you added.</summary>
        public static List<OwnTunnel> Tunnels()
        {
            var list = new List<OwnTunnel>();
            if (!Installed) return list;
            try
            {
                string dir = Path.Combine(Dir, @"Data\Configurations");
                if (Directory.Exists(dir))
                    foreach (var f in Directory.GetFiles(dir, "*.conf.dpapi"))
                        list.Add(new OwnTunnel { Name = NameOf(f), Path = f, FromApp = true });
            }
            catch (Exception e) { Log.Error("wireguard list", e); }
            // A null setting counts as empty. Tunnels saved by Setup come first, so an added file
            // whose name is already taken by one of them is skipped.
            foreach (var p in Core.Settings.RouteTunnels ?? new List<string>())
                if (File.Exists(p) && !list.Any(x => x.Name.Equals(NameOf(p), StringComparison.OrdinalIgnoreCase)))
                    list.Add(new OwnTunnel { Name = NameOf(p), Path = p, FromApp = false });
            return list;
        }

        /// <summary>
        /// This prefix must match the service name WireGuard creates; IsUp and Stop both look the
        /// tunnel up by it.
        /// </summary>
        static string ServiceName(OwnTunnel t) { return "WireGuardTunnel$" + t.Name; }

        public static bool IsUp(OwnTunnel t)
        {
            try
            {
                using (var sc = new ServiceController(ServiceName(t)))
                    return sc.Status == ServiceControllerStatus.Running;
            }
            catch { return false; }
        }

        // The real health check: the service running isn't enough, the adapter has to be UP too.
        static bool AdapterUp(OwnTunnel t)
        {
            try
            {
                foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                    if (n.Name.Equals(t.Name, StringComparison.OrdinalIgnoreCase) && n.OperationalStatus == OperationalStatus.Up)
                        return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Connect the tunnel: WireGuard installs and starts a Windows service for it; this waits
        /// until both the service and its adapter are up.
        /// </summary>
        public static bool Start(OwnTunnel t, Action<string> progress)
        {
            int code;
            // The path is quoted because config paths can contain spaces. A non-zero exit code is
            // only logged, because the polling loop below decides success.
            var outp = Shell.Run(Exe, "/installtunnelservice \"" + t.Path + "\"", 20000, out code);
            if (code != 0) Log.Write("wireguard start " + t.Name + ": exit " + code + " " + outp.Trim());
            // This polls once a second, up to 15 times. Both the service and the adapter must be
            // up, so failure takes about 15 s.
            for (int i = 0; i < 15; i++)
            {
                Thread.Sleep(1000);
                // This waits another 1.5 s after both report up before the tunnel counts as
                // connected.
                if (IsUp(t) && AdapterUp(t)) { Thread.Sleep(1500); return true; }
                if (progress != null) progress("Connecting " + t.Label + "… " + (i + 1) + " s");
            }
            return false;
        }

        /// <summary>Disconnect: remove the service.</summary>
        public static void Stop(OwnTunnel t, Action<string> progress)
        {
            int code;
            Shell.Run(Exe, "/uninstalltunnelservice " + t.Name, 20000, out code);
            // Waits at most 10 s for the service to leave Running, then always pauses another 0.8
            // s.
            for (int i = 0; i < 10 && IsUp(t); i++) Thread.Sleep(1000);
            Thread.Sleep(800);   // let the interface and its routes actually disappear
        }
    }
}
