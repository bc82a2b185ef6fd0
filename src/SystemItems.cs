using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace GarreRo
{
    /// <summary>An app that starts with Windows, from a Run key or a Startup folder.</summary>
    public class StartupItem
    {
        public string Name { get; set; }
        public string Command { get; set; }
        public string Source { get; set; }          // where it comes from, in words
        public bool Enabled { get; set; }
        // Explorer's on/off switch for it: a binary value named Name under this key.
        public RegistryHive ApprovedHive { get; set; }
        public string ApprovedKey { get; set; }
    }

    /// <summary>What runs on this PC: services and startup apps.</summary>
    public static class SystemItems
    {
        static readonly HashSet<string> Security = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "WinDefend", "WdNisSvc", "WdNisDrv", "WdFilter", "WdBoot", "Sense", "SecurityHealthService", "wscsvc",
            "mpssvc", "BFE", "SgrmBroker", "KeyIso", "AppIDSvc", "EFS", "VaultSvc", "SamSs", "Netlogon" };
        static readonly HashSet<string> Core = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "RpcSs", "RpcEptMapper", "DcomLaunch", "LSM", "Power", "PlugPlay", "BrokerInfrastructure", "SystemEventsBroker",
            "CoreMessagingRegistrar", "StateRepository", "UserManager", "ProfSvc", "gpsvc", "Winmgmt", "EventLog",
            "Schedule", "AudioSrv", "AudioEndpointBuilder", "Dhcp", "Dnscache", "nsi", "NlaSvc", "netprofm", "Wcmsvc",
            "CryptSvc", "TrustedInstaller", "wuauserv", "UsoSvc", "WaaSMedicSvc", "msiserver", "Appinfo", "EventSystem",
            "TimeBrokerSvc", "W32Time", "LanmanWorkstation", "WinHttpAutoProxySvc", "Themes", "FontCache" };
        static readonly HashSet<string> AntiCheat = new HashSet<string>(Troubleshoot.Kernel.SelectMany(k => k.Value), StringComparer.OrdinalIgnoreCase);

        /// <summary>A short tag for a service; it contains "protected" for the ones nobody should
        /// switch off (core Windows, security and anti-cheat).</summary>
        public static string ServiceTag(string service)
        {
            if (Security.Contains(service)) return "protected · security";
            if (Core.Contains(service)) return "protected · Windows core";
            if (AntiCheat.Contains(service)) return "protected · anti-cheat";
            using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service))
            {
                if (k == null) return "not installed";
                string image = k.GetValue("ImagePath") as string ?? "";
                return image.IndexOf(@"\Windows\", StringComparison.OrdinalIgnoreCase) >= 0 ? "Windows" : "third-party";
            }
        }

        const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        /// <summary>The apps that start with Windows, from the Run keys and the Startup folders,
        /// each on or off as Task Manager's Startup tab shows it.</summary>
        public static List<StartupItem> StartupItems()
        {
            var list = new List<StartupItem>();
            FromRunKey(list, RegistryHive.CurrentUser, RegistryView.Default, "Run", "Run (this user)");
            FromRunKey(list, RegistryHive.LocalMachine, RegistryView.Registry64, "Run", "Run (all users)");
            FromRunKey(list, RegistryHive.LocalMachine, RegistryView.Registry32, "Run32", "Run (all users, 32-bit)");
            FromFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), RegistryHive.CurrentUser, "Startup folder (this user)");
            FromFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), RegistryHive.LocalMachine, "Startup folder (all users)");
            return list;
        }

        static void FromRunKey(List<StartupItem> list, RegistryHive hive, RegistryView view, string approved, string source)
        {
            try
            {
                using (var root = RegistryKey.OpenBaseKey(hive, view))
                using (var k = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (k == null) return;
                    foreach (var name in k.GetValueNames().Where(n => n.Length > 0))
                        list.Add(Item(name, k.GetValue(name) as string ?? "", source, hive, Approved + approved));
                }
            }
            catch (Exception e) { Log.Error("startup " + source, e); }
        }

        static void FromFolder(List<StartupItem> list, string dir, RegistryHive hive, string source)
        {
            // Mono and some Windows setups have no Startup folder at all.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            foreach (var f in Directory.GetFiles(dir).Where(f => !Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                list.Add(Item(Path.GetFileName(f), f, source, hive, Approved + "StartupFolder"));
        }

        static StartupItem Item(string name, string command, string source, RegistryHive hive, string approvedKey)
        {
            bool on = true;
            // Explorer stores a 12-byte value per entry; an odd first byte means switched off. No
            // value means Explorer never switched it, so it is on.
            var data = RegOp.Read(hive, approvedKey, name) as byte[];
            if (data != null && data.Length > 0) on = (data[0] & 1) == 0;
            return new StartupItem { Name = name, Command = command, Source = source,
                Enabled = on, ApprovedHive = hive, ApprovedKey = approvedKey };
        }
    }
}
