using System;
using System.Collections.Generic;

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
        public Snapshot Last { get; private set; }
        public IEnumerable<double> CpuHist { get { throw new NotImplementedException(); } }
        public IEnumerable<double> GpuHist { get { throw new NotImplementedException(); } }
        public IEnumerable<double> RamHist { get { throw new NotImplementedException(); } }
        public IEnumerable<double> PingHist { get { throw new NotImplementedException(); } }
        public event Action Updated;
        public void Stop() { throw new NotImplementedException(); }
    }
}
