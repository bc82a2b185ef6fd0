using System;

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
        public int BuildNumber { get { throw new NotImplementedException(); } }
        public int RefreshRate { get; set; }
        public string NetType { get; set; }
        public string NetDesc { get; set; }
        public bool IsTargetRig { get { throw new NotImplementedException(); } }

        public static HardwareInfo Detect() { throw new NotImplementedException(); }
    }
}
