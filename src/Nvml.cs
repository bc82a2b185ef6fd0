using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace GarreRo
{
    /// <summary>NVIDIA's management library (nvml.dll): GPU load, clocks, temperature, power, VRAM.</summary>
    public static class Nvml
    {
        static readonly object gate = new object();
        static bool? ok;
        static IntPtr dev;

        // nvml.dll comes with every NVIDIA driver; without it (or without an NVIDIA GPU) this stays false.
        public static bool Available
        {
            get
            {
                lock (gate)
                {
                    if (ok == null)
                        try { ok = nvmlInit_v2() == 0 && nvmlDeviceGetHandleByIndex_v2(0, out dev) == 0; }
                        catch (Exception) { ok = false; }   // no nvml.dll here
                    return ok.Value;
                }
            }
        }

        // Fills what the driver answers; a reading it refuses keeps the value the snapshot had.
        public static void Read(Snapshot s)
        {
            if (!Available) return;
            Util u; uint v; Memory m;
            if (nvmlDeviceGetUtilizationRates(dev, out u) == 0) s.Gpu = u.Gpu;
            if (nvmlDeviceGetClockInfo(dev, 0, out v) == 0) s.GpuMHz = v;            // graphics clock
            if (nvmlDeviceGetTemperature(dev, 0, out v) == 0) s.GpuTemp = v;         // the GPU die
            if (nvmlDeviceGetPowerUsage(dev, out v) == 0) s.GpuPower = v / 1000.0;  // mW
            if (nvmlDeviceGetMemoryInfo(dev, out m) == 0)
            {
                s.VramUsed = m.Used / 1048576.0;
                s.VramTotal = m.Total / 1048576.0;
            }
        }

        [StructLayout(LayoutKind.Sequential)] struct Util { public uint Gpu, Memory; }
        [StructLayout(LayoutKind.Sequential)] struct Memory { public ulong Total, Free, Used; }

        [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvmlInit_v2();
        [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvmlDeviceGetHandleByIndex_v2(uint index, out IntPtr device);
        [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvmlDeviceGetUtilizationRates(IntPtr device, out Util u);
        [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvmlDeviceGetClockInfo(IntPtr device, int type, out uint mhz);
        [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvmlDeviceGetTemperature(IntPtr device, int sensor, out uint c);
        [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvmlDeviceGetPowerUsage(IntPtr device, out uint mw);
        [DllImport("nvml.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvmlDeviceGetMemoryInfo(IntPtr device, out Memory m);
    }

    /// <summary>The Windows kernel's own GPU telemetry, the AMD and Intel path.</summary>
    public static class D3dkmt
    {
        // The GPU's own temperature sensor (Windows 10 2004 and later, WDDM 2.7 drivers), or -1.
        public static double Temperature()
        {
            // D3DKMT_ADAPTER_PERFDATA: the temperature sits at byte 56, in tenths of a degree.
            double t = Query(62, 64, p => Marshal.ReadInt32(p, 56) / 10.0);
            return t > 0 ? t : -1;
        }

        // The SystemMonitor's GPU reading where NVML isn't there: load and dedicated memory as Task
        // Manager shows them, the 3D engine's clock and the temperature, all from the kernel's counters.
        public static void Read(Snapshot s)
        {
            s.Gpu = Load();
            // KMTQAITYPE_NODEPERFDATA (61), D3DKMT_NODE_PERFDATA of node 0 (the 3D engine): its frequency in Hz sits at byte 8.
            s.GpuMHz = Query(61, 56, p => Marshal.ReadInt64(p, 8) / 1e6);
            s.GpuTemp = Temperature();
            s.VramUsed = -1;
            try
            {
                var used = new PerformanceCounterCategory("GPU Adapter Memory").ReadCategory()["dedicated usage"];
                if (used != null && used.Count > 0) s.VramUsed = used.Values.Cast<InstanceData>().Max(d => d.RawValue) / 1048576.0;
            }
            catch (Exception) { }
            s.VramTotal = Core.Hw != null ? Core.Hw.VramGB * 1024 : -1;
        }

        static Dictionary<string, CounterSample> last = new Dictionary<string, CounterSample>();

        // The busiest engine, summed over the processes using it, as Task Manager counts it;
        // -1 until two samples exist.
        static double Load()
        {
            try
            {
                var now = new Dictionary<string, CounterSample>();
                var engines = new Dictionary<string, double>();
                foreach (InstanceData d in new PerformanceCounterCategory("GPU Engine").ReadCategory()["utilization percentage"].Values)
                {
                    // pid_1234_luid_0x0_0xC2D6_phys_0_eng_0_engtype_3D: one engine is all past the pid.
                    now[d.InstanceName] = d.Sample;
                    CounterSample before;
                    int at = d.InstanceName.IndexOf("luid_", StringComparison.Ordinal);
                    if (at < 0 || !last.TryGetValue(d.InstanceName, out before)) continue;
                    string engine = d.InstanceName.Substring(at);
                    double sum;
                    engines.TryGetValue(engine, out sum);
                    engines[engine] = sum + CounterSample.Calculate(before, d.Sample);
                }
                last = now;
                return engines.Count > 0 ? Math.Min(100, engines.Values.Max()) : -1;
            }
            catch (Exception) { return -1; }
        }

        // Runs one perf-data query on every adapter and keeps the largest answer: the discrete GPU
        // over the integrated one, and both over the software adapter, which answers 0. -1 where
        // the kernel can't tell (older Windows, older drivers, not Windows).
        static double Query(int type, int size, Func<IntPtr, double> read)
        {
            double best = -1;
            try
            {
                // D3DKMT_ENUMADAPTERS: a count, then up to 16 adapters of 20 bytes, each starting with its handle.
                var list = new byte[4 + 16 * 20];
                if (D3DKMTEnumAdapters(list) != 0) return -1;
                int n = BitConverter.ToInt32(list, 0);
                var data = Marshal.AllocHGlobal(size);
                try
                {
                    for (int i = 0; i < n; i++)
                    {
                        uint adapter = BitConverter.ToUInt32(list, 4 + i * 20);
                        for (int b = 0; b < size; b++) Marshal.WriteByte(data, b, 0);   // node 0 of physical adapter 0
                        var q = new QueryInfo { Adapter = adapter, Type = type, Data = data, Size = (uint)size };
                        if (D3DKMTQueryAdapterInfo(ref q) == 0) best = Math.Max(best, read(data));
                        D3DKMTCloseAdapter(ref adapter);
                    }
                }
                finally { Marshal.FreeHGlobal(data); }
            }
            catch (Exception) { }
            return best;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct QueryInfo { public uint Adapter; public int Type; public IntPtr Data; public uint Size; }

        [DllImport("gdi32.dll")] static extern int D3DKMTEnumAdapters(byte[] adapters);
        [DllImport("gdi32.dll")] static extern int D3DKMTQueryAdapterInfo(ref QueryInfo q);
        [DllImport("gdi32.dll")] static extern int D3DKMTCloseAdapter(ref uint adapter);
    }
}
