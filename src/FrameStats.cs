using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreRo
{
    /// <summary>
    /// Aggregated frame-time statistics from a capture,
    /// plus optional system metrics captured alongside.
    /// </summary>
    public class FrameStats
    {
        public string Name { get; set; }
        public string Source { get; set; }
        public DateTime Time { get; set; }
        public int Frames { get; set; }
        public double Duration { get; set; }      // seconds
        public double AvgFps { get; set; }
        /// <summary>
        /// Low values are frame rates, not frame times, so a lower number means worse stutter.
        /// </summary>
        public double Low1 { get; set; }          // 1% low FPS
        public double Low01 { get; set; }         // 0.1% low FPS
        public double AvgFrameTime { get; set; }  // ms
        public double StdDev { get; set; }        // frame time std dev, ms
        public double Cpu { get; set; }           // avg CPU %, -1 if unknown
        public double Gpu { get; set; }           // avg GPU %, -1 if unknown
        public double Ram { get; set; }
        public double Vram { get; set; }
        public List<double> Graph { get; set; }    // FPS samples for a sparkline

        /// <summary>
        /// Ram and Vram share the -1 default with Cpu and Gpu, so a negative value means no metric
        /// was captured. Graph starts empty rather than null, so callers can append to it or
        /// enumerate it without a check.
        /// </summary>
        public FrameStats() { Graph = new List<double>(); Cpu = Gpu = Ram = Vram = -1; }

        /// <summary>
        /// The stats of one capture from the frame times (ms) a process presented, in order. Graph
        /// keeps those frame times, since FrameGraph draws milliseconds. Null when no frame came.
        /// </summary>
        public static FrameStats From(string name, string source, DateTime time, List<double> frameTimes)
        {
            if (frameTimes == null || frameTimes.Count == 0) return null;
            double total = frameTimes.Sum(), avg = total / frameTimes.Count;
            var slowest = frameTimes.OrderByDescending(ms => ms).ToList();
            return new FrameStats
            {
                Name = name, Source = source, Time = time, Frames = frameTimes.Count,
                Duration = total / 1000, AvgFps = 1000 / avg, AvgFrameTime = avg,
                Low1 = LowFps(slowest, 100), Low01 = LowFps(slowest, 1000),
                StdDev = Math.Sqrt(frameTimes.Sum(ms => (ms - avg) * (ms - avg)) / frameTimes.Count),
                Graph = new List<double>(frameTimes)
            };
        }

        // The rate of the slowest 1/per of the frames, at least one frame: with 250 frames the 1%
        // low is the average of the 2 longest. Integer division keeps 300 * 1% at exactly 3.
        static double LowFps(List<double> slowestFirst, int per)
        {
            return 1000 / slowestFirst.Take(Math.Max(1, slowestFirst.Count / per)).Average();
        }
    }
}
