using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace GarreRo
{
    /// <summary>One telemetry sample.</summary>
    public class Snapshot
    {
        public double Cpu { get; set; }
        public double CpuMHz { get; set; }
        public double CpuTemp { get; set; }
        public double RamUsed { get; set; }
        public double RamTotal { get; set; }
        public double Gpu { get; set; }
        public double GpuMHz { get; set; }
        public double GpuTemp { get; set; }
        public double GpuPower { get; set; }
        public double VramUsed { get; set; }
        public double VramTotal { get; set; }
        public double Ping { get; set; }
        public double Jitter { get; set; }
        public double Loss { get; set; }
        public string PowerPlan { get; set; }
    }

    /// <summary>The live telemetry loop behind Core.Mon.</summary>
    public class SystemMonitor
    {
        const int Points = 60;       // history kept for the sparklines, one point a second
        const int PingWindow = 30;   // pings behind jitter and loss, as in the 30-ping network test

        public Snapshot Last { get; private set; }
        public IEnumerable<double> CpuHist { get { lock (hist) return cpuHist.ToArray(); } }
        public IEnumerable<double> GpuHist { get { lock (hist) return gpuHist.ToArray(); } }
        public IEnumerable<double> RamHist { get { lock (hist) return ramHist.ToArray(); } }
        public IEnumerable<double> PingHist { get { lock (hist) return pingHist.ToArray(); } }
        // Raised on the UI thread after each sample.
        public event Action Updated;

        readonly object hist = new object();
        readonly List<double> cpuHist = new List<double>(), gpuHist = new List<double>(),
            ramHist = new List<double>(), pingHist = new List<double>();
        readonly List<double> pings = new List<double>();   // ms, -1 for a lost ping
        readonly ManualResetEvent stop = new ManualResetEvent(false);
        readonly Ping pinger = new Ping();
        Task<PingReply> pending;
        long idleBefore, busyBefore;
        PerformanceCounter perf;
        double baseMHz;
        bool acpi = true;

        // Starts the loop at once; until its first sample every reading shows as missing.
        public SystemMonitor()
        {
            Last = new Snapshot { Gpu = -1, GpuTemp = -1, CpuTemp = -1, VramUsed = -1, Ping = -1, Jitter = -1, PowerPlan = "" };
            new Thread(Loop) { IsBackground = true, Name = "GarreRo monitor" }.Start();
        }

        public void Stop() { stop.Set(); }

        void Loop()
        {
            try
            {
                // The clock is the base clock scaled by the "% Processor Performance" counter, as in Task Manager.
                baseMHz = Convert.ToDouble(RegOp.Read(RegistryHive.LocalMachine, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "~MHz") ?? 0);
                perf = new PerformanceCounter("Processor Information", "% Processor Performance", "_Total", true);
            }
            catch (Exception) { perf = null; }
            do
            {
                try { Last = Sample(); }
                catch (Exception e) { Log.Error("monitor", e); }
                Core.Post(() => { var h = Updated; if (h != null) h(); });
            }
            while (!stop.WaitOne(1000));
        }

        Snapshot Sample()
        {
            var s = new Snapshot { Cpu = CpuLoad(), CpuTemp = AcpiTemp(), Gpu = -1, GpuTemp = -1, VramUsed = -1, PowerPlan = PlanName() };
            try { if (perf != null) s.CpuMHz = perf.NextValue() * baseMHz / 100; }
            catch (Exception) { }
            try
            {
                var m = new MemStatus { Length = (uint)Marshal.SizeOf(typeof(MemStatus)) };
                if (GlobalMemoryStatusEx(ref m))
                {
                    s.RamTotal = m.Total / 1073741824.0;
                    s.RamUsed = (m.Total - m.Avail) / 1073741824.0;
                }
            }
            catch (Exception) { }
            if (Nvml.Available) Nvml.Read(s); else D3dkmt.Read(s);

            Pinged();
            NetStats(pings, s);
            lock (hist)
            {
                Add(cpuHist, s.Cpu);
                Add(gpuHist, Math.Max(0, s.Gpu));
                Add(ramHist, s.RamTotal > 0 ? s.RamUsed / s.RamTotal * 100 : 0);
                Add(pingHist, Math.Max(0, s.Ping));
            }
            return s;
        }

        static void Add(List<double> h, double v)
        {
            h.Add(v);
            if (h.Count > Points) h.RemoveAt(0);
        }

        // One ping is in flight at a time, so the loop never waits on the network: a finished
        // ping is counted and the next one sent to Settings.PingHost.
        void Pinged()
        {
            if (pending != null && pending.IsCompleted)
            {
                bool ok = pending.Status == TaskStatus.RanToCompletion && pending.Result.Status == IPStatus.Success;
                pings.Add(ok ? pending.Result.RoundtripTime : -1);
                if (pings.Count > PingWindow) pings.RemoveAt(0);
                pending = null;
            }
            string host = Core.Settings.PingHost;
            if (pending == null && !string.IsNullOrWhiteSpace(host))
                try { pending = pinger.SendPingAsync(host.Trim(), 1000); }
                catch (Exception) { pings.Add(-1); }
        }

        /// <summary>Ping, jitter and loss from a window of ping samples, oldest first (ms, -1 for a lost
        /// ping): the latest reply, the mean change between replies that follow each other, and the
        /// share lost in percent. Ping and jitter stay -1 without the replies they need.</summary>
        public static void NetStats(IList<double> samples, Snapshot s)
        {
            var got = samples.Where(v => v >= 0).ToList();
            var st = new PingStats { Sent = samples.Count, Received = got.Count, Samples = got };
            NetTools.Compute(st);
            s.Ping = got.Count > 0 ? got[got.Count - 1] : -1;
            s.Jitter = st.Jitter;
            s.Loss = Math.Max(0, st.Loss);    // no samples yet reads as no loss
        }

        // CPU use since the last sample, from the system's idle and busy times.
        double CpuLoad()
        {
            try
            {
                long idle, kernel, user;
                if (!GetSystemTimes(out idle, out kernel, out user)) return 0;
                long busy = kernel + user;   // kernel time includes the idle time
                double d = busy - busyBefore, load = d > 0 ? (1 - (idle - idleBefore) / d) * 100 : 0;
                idleBefore = idle; busyBefore = busy;
                return Math.Max(0, Math.Min(100, load));
            }
            catch (Exception) { return 0; }
        }

        // The ACPI thermal zone: the board's reading near the CPU. Most PCs only let administrators
        // read it, so a refusal ends the tries.
        double AcpiTemp()
        {
            if (!acpi) return -1;
            try
            {
                double best = -1;
                using (var q = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
                    foreach (var o in q.Get())
                        best = Math.Max(best, Convert.ToDouble(o["CurrentTemperature"]) / 10 - 273.15);   // tenths of a kelvin
                return best;
            }
            catch (Exception) { acpi = false; return -1; }
        }

        static string PlanName()
        {
            try
            {
                IntPtr scheme;
                if (PowerGetActiveScheme(IntPtr.Zero, out scheme) != 0) return "Unknown";
                try
                {
                    var buf = new byte[512];
                    uint size = (uint)buf.Length;
                    return PowerReadFriendlyName(IntPtr.Zero, scheme, IntPtr.Zero, IntPtr.Zero, buf, ref size) == 0
                        ? Encoding.Unicode.GetString(buf, 0, (int)size).TrimEnd('\0') : "Unknown";
                }
                finally { LocalFree(scheme); }
            }
            catch (Exception) { return "Unknown"; }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct MemStatus { public uint Length, Load; public ulong Total, Avail, PageTotal, PageAvail, VirtualTotal, VirtualAvail, ExtendedAvail; }

        [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
        [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MemStatus m);
        [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr p);
        [DllImport("powrprof.dll")] static extern uint PowerGetActiveScheme(IntPtr root, out IntPtr scheme);
        [DllImport("powrprof.dll")] static extern uint PowerReadFriendlyName(IntPtr root, IntPtr scheme, IntPtr sub, IntPtr setting, byte[] buffer, ref uint size);
    }
}
