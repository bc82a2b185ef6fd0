using System;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using Xunit;

namespace GarreRo.Tests
{
    public class TelemetryTests
    {
        public TelemetryTests() { Sandbox.Dir("telemetry"); }

        [Fact]
        public void DetectGivesAResultWithoutWmi()
        {
            var hw = HardwareInfo.Detect();
            // The Dashboard, the Tour and the share card call string methods on these.
            Assert.All(new[] { hw.CpuName, hw.GpuName, hw.GpuDriver, hw.Board, hw.OsName, hw.OsBuild, hw.NetType, hw.NetDesc }, Assert.NotNull);
            Assert.Equal(-1, hw.DriverAgeDays);   // no driver date: the Dashboard leaves out "d old"
            // Only the exact CPU and GPU pair checked in the next test is the target rig.
            Assert.False(hw.IsTargetRig);
        }

        [Fact]
        public void TheRigProfileIsRecommendedOnlyOnTheTargetRig()
        {
            var before = Core.Hw;
            try
            {
                var t = new Tweak { Id = "test.rig", Risk = Risk.Safe, RecommendFor = h => h.IsTargetRig };
                Core.Hw = new HardwareInfo { CpuName = "11th Gen Intel(R) Core(TM) i5-11400F @ 2.60GHz", GpuName = "NVIDIA GeForce GTX 1650" };
                Assert.True(t.Recommended);
                // The same CPU without the F suffix doesn't count.
                Core.Hw = new HardwareInfo { CpuName = "11th Gen Intel(R) Core(TM) i5-11400 @ 2.60GHz", GpuName = "NVIDIA GeForce GTX 1650" };
                Assert.False(t.Recommended);
                Core.Hw = new HardwareInfo { CpuName = "11th Gen Intel(R) Core(TM) i5-11400F @ 2.60GHz", GpuName = "AMD Radeon RX 6600" };
                Assert.False(t.Recommended);
            }
            finally { Core.Hw = before; }
        }

        [Fact]
        public void MonitorSamplesEverySecondUntilStopped()
        {
            var host = Core.Settings.PingHost;
            Core.Settings.PingHost = "127.0.0.1";
            int ticks = 0;
            var m = new SystemMonitor();
            try
            {
                m.Updated += () => Interlocked.Increment(ref ticks);
                // Polls every 100 ms for at most 8 s until two updates have arrived.
                for (int i = 0; i < 80 && ticks < 2; i++) Thread.Sleep(100);
                Assert.True(ticks >= 2, "the monitor raised Updated " + ticks + " times in 8 s");
                Assert.NotNull(m.Last.PowerPlan);
                // The histories hold between 2 and 60 samples and grow in step.
                Assert.InRange(m.CpuHist.Count(), 2, 60);
                Assert.Equal(m.CpuHist.Count(), m.PingHist.Count());
                m.Stop();
                // Lets any tick already running finish. The following 1.5 s, longer than the 1 s
                // period, must then bring none.
                Thread.Sleep(300);
                int after = ticks;
                Thread.Sleep(1500);
                Assert.Equal(after, ticks);
            }
            finally
            {
                // The loop reads the host on each tick: it is put back only once the loop is idle.
                m.Stop();
                Thread.Sleep(300);
                Core.Settings.PingHost = host;
            }
        }

        [Fact]
        public void PingJitterAndLossComeFromTheSamples()
        {
            var s = new Snapshot();
            SystemMonitor.NetStats(new double[] { 20, 30, -1, 25 }, s);
            Assert.Equal(25, s.Ping);      // the latest reply
            Assert.Equal(7.5, s.Jitter);   // (10 + 5) / 2, the lost ping skipped
            Assert.Equal(25, s.Loss);
            SystemMonitor.NetStats(new double[] { -1, 18 }, s);
            Assert.Equal(18, s.Ping);
            Assert.Equal(-1, s.Jitter);    // one reply has no change to measure
            SystemMonitor.NetStats(new double[] { -1, -1 }, s);
            Assert.Equal(-1, s.Ping);
            Assert.Equal(100, s.Loss);
            SystemMonitor.NetStats(new double[0], s);
            // With no samples, loss is 0 rather than a division by zero.
            Assert.Equal(0, s.Loss);
        }

        [Fact]
        public void FpsEngineFailsSoftWithoutEtw()
        {
            Assert.False(FrameMonitor.Start());
            Assert.False(FrameMonitor.Running);
            Assert.False(string.IsNullOrEmpty(FrameMonitor.Error));
            Assert.Empty(FrameMonitor.Presenting(true));
            Assert.Null(FrameMonitor.Get(1));
            // Stop after a failed Start must not throw.
            FrameMonitor.Stop();
        }

        [Fact]
        public void GpuTelemetryFailsSoftWithoutDrivers()
        {
            // What --gputest prints: NVML n/a and -1 from the kernel path.
            var s = new Snapshot { Gpu = -1 };
            Assert.False(Nvml.Available);
            Nvml.Read(s);
            Assert.Equal(-1, D3dkmt.Temperature());
        }

        [Fact]
        public void VendorFollowsTheDetectedGpu()
        {
            var before = Core.Hw;
            try
            {
                Core.Hw = new HardwareInfo { GpuName = "NVIDIA GeForce RTX 3060 Laptop GPU" };
                Assert.True(Vendor.Nvidia);
                Assert.Equal("Open NVIDIA Control Panel", Vendor.OpenLabel);
                // With a 144 Hz refresh, the G-SYNC cap shown is 141 FPS.
                Assert.Contains(Vendor.Rows("fivem", 144, Core.Hw), r => r[1] == "Off, or 141 FPS with G-SYNC");
                Assert.Contains(Vendor.Rows("fortnite", 60, Core.Hw), r => r[0] == "Preferred graphics processor");
                Core.Hw = new HardwareInfo { GpuName = "AMD Radeon RX 6600" };
                Assert.False(Vendor.Nvidia);
                Assert.Equal("AMD Software", Vendor.AppName);
                Assert.StartsWith("AMD Software", Vendor.Title("fortnite"));
                // The Games page reads every row as {label, value}: a shorter one would throw there.
                foreach (var gpu in new[] { "NVIDIA GeForce GTX 1650", "AMD Radeon RX 6600", "Intel(R) UHD Graphics 730", null })
                {
                    // A null Core.Hw, meaning nothing detected, must still give full rows.
                    Core.Hw = gpu == null ? null : new HardwareInfo { GpuName = gpu };
                    foreach (var id in new[] { "fivem", "fortnite", "minecraft" })
                        Assert.All(Vendor.Rows(id, id == "minecraft" ? 0 : 60, Core.Hw).Concat(new[] { Vendor.LatencyRow("On + Boost") }),
                            r => Assert.True(r.Length == 2 && r.All(v => !string.IsNullOrEmpty(v))));
                    Assert.False(string.IsNullOrEmpty(Vendor.Note("fivem")));
                }
            }
            finally { Core.Hw = before; }
        }

        [Fact]
        public void ShortKeepsTheModel()
        {
            Assert.Equal("GTX 1650", Vendor.Short("NVIDIA GeForce GTX 1650"));
            Assert.Equal("RX 6600 XT", Vendor.Short("AMD Radeon RX 6600 XT"));
            Assert.Equal("Radeon Graphics", Vendor.Short("AMD Radeon(TM) Graphics"));
            Assert.Equal("UHD Graphics 730", Vendor.Short("Intel(R) UHD Graphics 730"));
            Assert.Equal("", Vendor.Short(null));
        }

        [Fact]
        public void HwidIsTheSameOnEveryCall()
        {
            string id = Hwid.Get();
            // Four groups of four symbols from a 32-symbol alphabet that leaves out I, L, O and U.
            Assert.Matches(new Regex("^[0-9A-HJKMNP-TV-Z]{4}(-[0-9A-HJKMNP-TV-Z]{4}){3}$"), id);
            // Get keeps its first answer, so a second call proves nothing: a fresh domain is a fresh
            // start of the program, and the licence needs the same ID there.
            var d = AppDomain.CreateDomain("hwid", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                d.DoCallBack(ReadHwid);
                Assert.Equal(id, d.GetData("hwid"));
            }
            finally { AppDomain.Unload(d); }
        }

        /// <summary>
        /// Static and without captured state, so DoCallBack can run it in the other domain. SetData
        /// carries the string back.
        /// </summary>
        static void ReadHwid() { AppDomain.CurrentDomain.SetData("hwid", Hwid.Get()); }
    }
}
