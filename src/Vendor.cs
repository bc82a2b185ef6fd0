using System;
using System.Collections.Generic;

namespace GarreRo
{
    /// <summary>The GPU maker's texts and control app: NVIDIA, AMD or Intel, from Core.Hw.</summary>
    public static class Vendor
    {
        public static bool Nvidia { get { throw new NotImplementedException(); } }
        public static string AppName { get { throw new NotImplementedException(); } }
        public static string OpenLabel { get { throw new NotImplementedException(); } }
        public static string FrameCap { get { throw new NotImplementedException(); } }
        public static string ShaderCacheText { get { throw new NotImplementedException(); } }
        public static void Open() { throw new NotImplementedException(); }
        public static string[] LatencyRow(string value) { throw new NotImplementedException(); }
        public static string Title(string gameId) { throw new NotImplementedException(); }
        public static string Note(string gameId) { throw new NotImplementedException(); }
        public static string[][] Rows(string gameId, int hz, HardwareInfo hw) { throw new NotImplementedException(); }
        public static IEnumerable<string> ShaderCacheDirs() { throw new NotImplementedException(); }
        public static string Short(string gpuName) { throw new NotImplementedException(); }
    }
}
