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
        public List<double> Graph { get; set; }    // frame times (ms), which FrameGraph draws

        /// <summary>
        /// Ram and Vram share the -1 default with Cpu and Gpu, so a negative value means no metric
        /// was captured. Graph starts empty rather than null, so callers can append to it or
        /// enumerate it without a check.
        /// </summary>
        public FrameStats() { Graph = new List<double>(); Cpu = Gpu = Ram = Vram = -1; }

        /// <summary>
        /// The stats of one capture from the times (ms) a process presented, oldest first. The
        /// average, frame time and 1% low are FrameMonitor's live arithmetic over the whole capture.
        /// Graph keeps each frame's time in ms, which FrameGraph draws. Null under two frames.
        /// </summary>
        public static FrameStats From(string name, string source, DateTime time, IList<double> presents)
        {
            var m = FrameMonitor.Measure(presents);
            if (m.Fps <= 0) return null;
            var gaps = new List<double>();
            for (int i = 1; i < presents.Count; i++) gaps.Add(presents[i] - presents[i - 1]);
            double avg = m.FrameTime;
            return new FrameStats
            {
                Name = name, Source = source, Time = time, Frames = gaps.Count,
                Duration = (presents[presents.Count - 1] - presents[0]) / 1000,
                AvgFps = m.Fps, AvgFrameTime = avg, Low1 = m.Low1,
                // As Measure's 1% low: the rate of the slowest 1 in 1000 frames, at least one.
                Low01 = 1000 / gaps.OrderByDescending(ms => ms).Take(Math.Max(1, gaps.Count / 1000)).Average(),
                StdDev = Math.Sqrt(gaps.Sum(ms => (ms - avg) * (ms - avg)) / gaps.Count),
                Graph = gaps
            };
        }
    }
}
