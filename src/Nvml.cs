using System;

namespace GarreRo
{
    /// <summary>NVIDIA's management library (nvml.dll): GPU load, clocks, temperature, power, VRAM.</summary>
    public static class Nvml
    {
        public static bool Available { get { throw new NotImplementedException(); } }
        public static void Read(Snapshot s) { throw new NotImplementedException(); }
    }

    /// <summary>The Windows kernel's own GPU telemetry, the AMD and Intel path.</summary>
    public static class D3dkmt
    {
        public static double Temperature() { throw new NotImplementedException(); }
    }
}
