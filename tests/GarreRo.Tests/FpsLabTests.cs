using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace GarreRo.Tests
{
    // The rules under the FPS Lab and Power pages that run without WPF.
    public class FpsLabTests
    {
        public FpsLabTests() { Sandbox.Dir("fpslab"); }

        // Present times (ms) from the frame times between them, as FrameMonitor keeps them.
        static List<double> Presents(IEnumerable<double> frameTimes)
        {
            var t = new List<double> { 5000 };
            foreach (double ms in frameTimes) t.Add(t[t.Count - 1] + ms);
            return t;
        }

        [Fact]
        public void ACaptureBecomesFrameStats()
        {
            // 99 smooth frames and one 50 ms hitch.
            var ms = Enumerable.Repeat(10.0, 99).Concat(new[] { 50.0 }).ToList();
            var s = FrameStats.From("game.exe", "DXGI", DateTime.Today, Presents(ms));
            Assert.Equal(100, s.Frames);
            Assert.Equal(1.04, s.Duration, 6);
            Assert.Equal(100 / 1.04, s.AvgFps, 6);
            Assert.Equal(10.4, s.AvgFrameTime, 6);
            Assert.Equal(Math.Sqrt(15.84), s.StdDev, 6);
            // Lows are rates: the one hitch is 20 FPS.
            Assert.Equal(20, s.Low1, 6);
            Assert.Equal(20, s.Low01, 6);
            Assert.Equal(ms, s.Graph.Select(x => Math.Round(x, 6)));
            Assert.Equal("game.exe", s.Name);
            // A game that drew nothing during the capture gives no stats.
            FrameMonitor.Keep(4242);
            Assert.Null(FrameStats.From("game.exe", "DXGI", DateTime.Today, FrameMonitor.Kept()));
        }

        [Fact]
        public void LowsAverageTheSlowestOnePercentAndOnePerMille()
        {
            // 1000 frames: 1% is the 10 longest (one 100 ms and nine 20 ms), 0.1% the longest one.
            var ms = Enumerable.Repeat(20.0, 10).Concat(Enumerable.Repeat(10.0, 989)).Concat(new[] { 100.0 }).ToList();
            var s = FrameStats.From("game.exe", "DXGI", DateTime.Today, Presents(ms));
            Assert.Equal(1000 / 28.0, s.Low1, 6);
            Assert.Equal(10, s.Low01, 6);
        }

        const string List = "Existing Power Schemes (* Active)\r\n-----------------------------------\r\n" +
            "Power Scheme GUID: 381b4222-f694-41f0-9685-ff5bb260df2e  (Balanced)\r\n" +
            "Power Scheme GUID: 11111111-2222-3333-4444-555555555555  (Ultimate Performance)\r\n" +
            "GUID du mode de gestion de l'alimentation : E9A42B02-D5DF-448D-AA00-03F14749EB61  (Ultimate Performance) *\r\n" +
            "Power Scheme GUID: 66666666-2222-3333-4444-555555555555  (balanced)\r\n" +
            "Power Scheme GUID: 77777777-2222-3333-4444-555555555555  (My plan (quiet))\r\n";

        [Fact]
        public void PowerPlansAreReadFromPowercfgInAnyLanguage()
        {
            var plans = PowerPlans.Parse(List);
            Assert.Equal(5, plans.Count);
            Assert.Equal("e9a42b02-d5df-448d-aa00-03f14749eb61", plans.Single(p => p.Active).Guid);
            Assert.Equal("Ultimate Performance", plans[1].Name);
            Assert.Equal("My plan (quiet)", plans[4].Name);
        }

        [Fact]
        public void DuplicatePlansKeepTheActiveOneElseTheFirst()
        {
            var extra = PowerPlans.Duplicates(PowerPlans.Parse(List)).Select(p => p.Guid).ToList();
            // The active Ultimate Performance stays though it's listed after its copy.
            Assert.Equal(new[] { "66666666-2222-3333-4444-555555555555", "11111111-2222-3333-4444-555555555555" }.OrderBy(g => g), extra.OrderBy(g => g));
        }

        [Fact]
        public void WithoutPowercfgThePlansFailSoft()
        {
            string error;
            Assert.Empty(PowerPlans.List(out error));
            Assert.Contains("powercfg", error);
            Assert.ThrowsAny<Exception>(() => PowerPlans.Build("Mine", "381b4222-f694-41f0-9685-ff5bb260df2e", 5, true, true, 0));
        }
    }
}
