using System;
using System.Collections.Generic;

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
        public static bool Start() { throw new NotImplementedException(); }
        public static void Stop() { throw new NotImplementedException(); }
        public static List<ProcFps> Presenting(bool includeSelf) { throw new NotImplementedException(); }
        public static ProcFps Get(int pid) { throw new NotImplementedException(); }
    }
}
