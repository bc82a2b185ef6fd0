using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

namespace GarreRo
{
    /// <summary>One process that is presenting frames, with its frame rate.</summary>
    public class ProcFps
    {
        public int Pid { get; set; }
        public string Name { get; set; }
        public string Api { get; set; }
        public double Fps { get; set; }
        public double FrameTime { get; set; }
        public double Low1 { get; set; }
    }

    /// <summary>The FPS engine: present events per process over ETW.</summary>
    public static class FrameMonitor
    {
        public static string Error { get; private set; }
        public static bool Running { get; private set; }

        // The present events PresentMon reads: DXGI's Present_Start and its overlay twin (D3D10-12),
        // D3D9's Present_Start, and the kernel's blit and flips, which also catch Vulkan and OpenGL.
        static readonly Guid Dxgi = new Guid("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
        static readonly Guid D3d9 = new Guid("783ACA0A-790E-4D7F-8451-AA850511C6B9");
        static readonly Guid Kernel = new Guid("802EC45A-1E99-4B83-9920-87C98277BA9D");
        static readonly int[] DxgiIds = { 42, 55 }, D3d9Ids = { 1 }, KernelIds = { 166, 168, 252 };
        const double Window = 2000;   // ms of presents behind each figure

        class Source { public string Name, Api; public readonly List<double> Times = new List<double>(); }
        static readonly Dictionary<int, Source> procs = new Dictionary<int, Source>();
        static readonly int self = Process.GetCurrentProcess().Id;
        static IDisposable session;   // a TraceEventSession, typed loosely so this class loads without ETW

        public static bool Start()
        {
            if (Running) return true;
            try
            {
                Open();
                Running = true;
                Error = null;
            }
            catch (UnauthorizedAccessException)
            {
                Error = "Live FPS needs administrator rights. Restart GarreRo as administrator to see it.";
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException || e is PlatformNotSupportedException)
            {
                Error = "Live FPS needs Windows event tracing (ETW), which isn't available here.";
            }
            catch (Exception e)
            {
                Error = "The FPS engine couldn't start: " + e.Message;
                Log.Error("fps start", e);
            }
            return Running;
        }

        public static void Stop()
        {
            var s = session;
            session = null;
            Running = false;
            if (s != null) try { s.Dispose(); } catch (Exception e) { Log.Error("fps stop", e); }
            lock (procs) procs.Clear();
        }

        static void Open()
        {
            // Only administrators may start an ETW session.
            if (TraceEventSession.IsElevated() == false) throw new UnauthorizedAccessException();
            var s = new TraceEventSession("GarreRo-FPS");
            try
            {
                Enable(s, Dxgi, DxgiIds);
                Enable(s, D3d9, D3d9Ids);
                Enable(s, Kernel, KernelIds);
                s.Source.AllEvents += OnEvent;
            }
            catch { s.Dispose(); throw; }
            session = s;
            new Thread(() =>
            {
                try { s.Source.Process(); }
                catch (Exception e) { Log.Error("fps", e); }
                // The session ended by itself (killed from outside, say) rather than by Stop.
                if (session == s) { session = null; Running = false; }
            }) { IsBackground = true, Name = "GarreRo FPS" }.Start();
        }

        static void Enable(TraceEventSession s, Guid provider, int[] ids)
        {
            s.EnableProvider(provider, TraceEventLevel.Verbose, ulong.MaxValue,
                new TraceEventProviderOptions { EventIDsToEnable = ids.ToList() });
        }

        static void OnEvent(TraceEvent e)
        {
            int id = (int)e.ID;
            string api = e.ProviderGuid == Dxgi ? (DxgiIds.Contains(id) ? "DXGI" : null)
                : e.ProviderGuid == D3d9 ? (D3d9Ids.Contains(id) ? "D3D9" : null)
                : e.ProviderGuid == Kernel && KernelIds.Contains(id) ? "Other" : null;
            if (api == null) return;
            double t = e.TimeStamp.Ticks / 10000.0;
            lock (procs)
            {
                Source p;
                if (!procs.TryGetValue(e.ProcessID, out p)) procs[e.ProcessID] = p = new Source { Name = NameOf(e.ProcessID), Api = api };
                // DXGI and D3D9 presents reach the kernel too: a runtime's own events win, and the
                // kernel's count only for a process that has none (Vulkan, OpenGL).
                if (api != p.Api)
                {
                    if (p.Api != "Other") return;
                    p.Api = api;
                    p.Times.Clear();
                }
                // Real-time ETW hands over each CPU's buffer in turn, so events can come out of order.
                int at = p.Times.Count;
                while (at > 0 && p.Times[at - 1] > t) at--;
                p.Times.Insert(at, t);
                int old = 0;
                while (p.Times[old] < p.Times[p.Times.Count - 1] - Window) old++;
                p.Times.RemoveRange(0, old);
            }
        }

        static string NameOf(int pid)
        {
            try { using (var p = Process.GetProcessById(pid)) return p.ProcessName + ".exe"; }
            catch (Exception) { return "pid " + pid; }
        }

        // Processes that presented in the last two seconds, the fastest first; callers with no
        // game of their own show the first one.
        public static List<ProcFps> Presenting(bool includeSelf)
        {
            var list = new List<ProcFps>();
            double now = DateTime.Now.Ticks / 10000.0;
            lock (procs)
                foreach (var kv in procs.ToList())
                {
                    var p = kv.Value;
                    if (p.Times[p.Times.Count - 1] < now - Window) { procs.Remove(kv.Key); continue; }
                    // The desktop compositor presents all the time; its rate is no game's.
                    if (p.Times.Count < 2 || p.Name == "dwm.exe" || (kv.Key == self && !includeSelf)) continue;
                    var f = Measure(p.Times);
                    f.Pid = kv.Key;
                    f.Name = p.Name;
                    f.Api = p.Api;
                    list.Add(f);
                }
            list.Sort((a, b) => b.Fps.CompareTo(a.Fps));
            return list;
        }

        public static ProcFps Get(int pid)
        {
            return Presenting(true).FirstOrDefault(p => p.Pid == pid);
        }

        /// <summary>Frame rate, mean frame time (ms) and 1% low from present times in ms, oldest first.
        /// The 1% low is the rate of the slowest 1% of frames (at least one), so one long hitch shows.</summary>
        public static ProcFps Measure(IList<double> times)
        {
            var f = new ProcFps();
            int n = times.Count - 1;
            if (n < 1 || times[n] <= times[0]) return f;
            var gaps = new double[n];
            for (int i = 0; i < n; i++) gaps[i] = times[i + 1] - times[i];
            f.FrameTime = (times[n] - times[0]) / n;
            f.Fps = 1000 / f.FrameTime;
            int worst = Math.Max(1, n / 100);
            f.Low1 = 1000 / gaps.OrderByDescending(g => g).Take(worst).Average();
            return f;
        }
    }
}
