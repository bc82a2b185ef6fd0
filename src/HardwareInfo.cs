using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace GarreRo
{
    /// <summary>What this PC is, read once through WMI.</summary>
    public class HardwareInfo
    {
        public string CpuName { get; set; }
        public string GpuName { get; set; }
        public double VramGB { get; set; }
        public string GpuDriver { get; set; }
        public int DriverAgeDays { get; set; }
        public double RamGB { get; set; }
        public int RamSticks { get; set; }
        public int RamConfigured { get; set; }
        public string Board { get; set; }
        public string OsName { get; set; }
        public string OsBuild { get; set; }
        // The same Windows build as OsBuild, as a number for the error report.
        public int BuildNumber { get { int n; return int.TryParse(OsBuild, out n) ? n : 0; } }
        public int RefreshRate { get; set; }
        public string NetType { get; set; }
        public string NetDesc { get; set; }
        // The PC the GarreRo Rig profile was built for: an i5-11400F with a GTX 1650.
        public bool IsTargetRig { get { return (CpuName ?? "").Contains("11400F") && (GpuName ?? "").Contains("1650"); } }

        // Every part is read on its own, so a missing or broken WMI leaves only that part
        // unknown; Detect never throws.
        public static HardwareInfo Detect()
        {
            // The registry answers even where WMI doesn't, so it gives the first guess.
            const string nt = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            var hw = new HardwareInfo
            {
                CpuName = Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString") ?? "Unknown CPU",
                GpuName = "Unknown GPU", GpuDriver = "unknown", DriverAgeDays = -1, Board = "Unknown",
                OsName = Reg(nt, "ProductName") ?? "Windows", OsBuild = Reg(nt, "CurrentBuildNumber") ?? "",
                NetType = "", NetDesc = "No connection"
            };

            foreach (var o in Query("Win32_Processor")) { hw.CpuName = Str(o, "Name"); break; }

            // The GPU with the most memory of its own is the one games run on, not the
            // integrated one beside it. Laptops report the refresh rate on the integrated GPU.
            ManagementBaseObject gpu = null;
            double best = -1;
            foreach (var o in Query("Win32_VideoController"))
            {
                hw.RefreshRate = Math.Max(hw.RefreshRate, (int)Num(o, "CurrentRefreshRate"));
                double ram = VramBytes(Str(o, "Name"), Num(o, "AdapterRAM"));
                if (ram > best) { best = ram; gpu = o; }
            }
            if (gpu != null)
            {
                hw.GpuName = Str(gpu, "Name");
                hw.VramGB = best / 1073741824.0;
                hw.GpuDriver = Driver(Str(gpu, "DriverVersion"), hw.GpuName);
                try { hw.DriverAgeDays = (int)(DateTime.Now - ManagementDateTimeConverter.ToDateTime(Str(gpu, "DriverDate"))).TotalDays; }
                catch { }
            }

            foreach (var o in Query("Win32_PhysicalMemory"))
            {
                hw.RamSticks++;
                hw.RamGB += Num(o, "Capacity") / 1073741824.0;
                // ConfiguredClockSpeed is what the sticks run at (XMP or not); Speed is only their rating.
                int mts = (int)Num(o, "ConfiguredClockSpeed");
                if (hw.RamConfigured == 0) hw.RamConfigured = mts > 0 ? mts : (int)Num(o, "Speed");
            }

            foreach (var o in Query("Win32_BaseBoard")) { hw.Board = (Str(o, "Manufacturer") + " " + Str(o, "Product")).Trim(); break; }

            // The Caption knows Windows 11; the registry's ProductName still says Windows 10 there.
            foreach (var o in Query("Win32_OperatingSystem"))
            {
                hw.OsName = Str(o, "Caption").Replace("Microsoft ", "");
                hw.OsBuild = Str(o, "BuildNumber");
                break;
            }

            var nic = NetTools.PrimaryAdapter();
            if (nic != null)
            {
                hw.NetDesc = nic.Description;
                hw.NetType = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "Wi-Fi"
                    : nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? "Ethernet" : "";
            }
            return hw;
        }

        // All rows of one WMI class; none where WMI is missing or refuses.
        static List<ManagementBaseObject> Query(string cls)
        {
            var rows = new List<ManagementBaseObject>();
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT * FROM " + cls))
                    foreach (var o in s.Get()) rows.Add(o);
            }
            catch (Exception e) { Log.Write("WMI " + cls + ": " + e.Message); }
            return rows;
        }

        static string Str(ManagementBaseObject o, string prop)
        {
            try { return (o[prop] ?? "").ToString().Trim(); }
            catch { return ""; }   // a property this Windows version doesn't have
        }

        static double Num(ManagementBaseObject o, string prop)
        {
            double d;
            return double.TryParse(Str(o, prop), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0;
        }

        static string Reg(string key, string name)
        {
            try { return (RegOp.Read(RegistryHive.LocalMachine, key, name) as string)?.Trim(); }
            catch { return null; }
        }

        // WMI's AdapterRAM is 32-bit and stops at 4 GB; the display driver's own key holds the full size.
        static double VramBytes(string name, double adapterRam)
        {
            try
            {
                using (var cls = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                    foreach (var sub in cls.GetSubKeyNames())
                    {
                        // Only the numbered adapter keys; the others are closed to normal users.
                        if (sub.Length != 4) continue;
                        using (var k = cls.OpenSubKey(sub))
                        {
                            var size = k.GetValue("HardwareInformation.qwMemorySize");
                            if (k.GetValue("DriverDesc") as string == name && size is long) return Math.Max(adapterRam, (long)size);
                        }
                    }
            }
            catch { }
            return adapterRam;
        }

        // NVIDIA's Windows driver version 31.0.15.3623 is the driver 536.23 people know.
        static string Driver(string version, string gpu)
        {
            var digits = new string(version.Where(char.IsDigit).ToArray());
            if (gpu.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0 && digits.Length >= 5)
                return digits.Substring(digits.Length - 5, 3) + "." + digits.Substring(digits.Length - 2);
            return version.Length > 0 ? version : "unknown";
        }
    }
}
