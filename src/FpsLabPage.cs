/*
 * Captures two frame-time runs of a game, "before" and "after", and shows each one's figures, a
 * shared frame-time graph and, once both exist, a comparison with percentage changes. Capture
 * checks that FrameMonitor is running, takes the target from Overlay.GameFps, counts down five
 * seconds, and then calls FrameMonitor.Keep on the game's pid. It waits the chosen length, turns
 * FrameMonitor.Kept into FrameStats, stores the result and calls Refresh. The results and the
 * chosen length live in static fields that Build reads on every call, so they last as long as the
 * process does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace GarreRo
{
    public class FpsLabPage : Page
    {
        public override string Title => "FPS Lab";
        public override string Subtitle => "Capture before and after a change, and compare";

        /// <summary>
        /// Capture lengths in seconds. lengthIndex indexes into this array, and the segment labels
        /// are built from the same values, so a selected segment i always means Lengths[i].
        /// </summary>
        static readonly int[] Lengths = { 30, 60, 120 };
        // Kept for the whole run, so a "before" survives going off to apply tweaks.
        static FrameStats before, after;
        /// <summary>
        /// The default, index 1, selects 60 s.
        /// </summary>
        static int lengthIndex = 1;

        public override UIElement Build()
        {
            var page = new StackPanel();
            page.Children.Add(U.Card(U.V(14,
                U.H("Capture", 17),
                U.Sub("Start your game, then capture while you play. Do the same thing both times (same map, same spot, same settings), so the numbers compare. GarreRo reads the frames Windows presents; nothing is injected into the game.", 12.5),
                U.Cols(14, new[] { "Auto", "*", "Auto" },
                    U.Seg(Lengths.Select(s => s + " s").ToArray(), lengthIndex, i => lengthIndex = i),
                    new Border(),
                    U.Hs(10, U.Btn("Capture before", () => Capture(false), "PrimaryButton", "\uE7C8"),
                        U.Btn("Capture after", () => Capture(true), "GhostButton", "\uE7C8")))), 20));

            U.Add(page, U.Flow(300, Result("Before", before, "#FF8A00"), Result("After", after, "#FF3D2E")), 16);

            // A run that hasn't been captured passes a null series to the graph.
            var graph = new FrameGraph { A = before != null ? before.Graph : null, B = after != null ? after.Graph : null, Height = 240 };
            U.Add(page, U.Card(U.V(12,
                U.Cols(14, new[] { "*", "Auto" }, U.V(2, U.H("Frame times", 15), U.Sub("Each frame in milliseconds. Lower is faster, and a flat line is smooth.", 12)),
                    U.Hs(14, U.Hs(6, U.Dot(Theme.Orange, 8), U.Sub("Before", 12)), U.Hs(6, U.Dot(Theme.Crimson, 8), U.Sub("After", 12)))),
                graph), 20), 16);

            // Comparison reads both before and after, so it is only built when both exist.
            if (before != null && after != null) U.Add(page, Comparison(), 16);
            return page;
        }

        /// <summary>
        /// With no capture there is a placeholder card. Otherwise the average FPS is shown large in
        /// the run's colour, with the lows, frame time, deviation and frame count below it.
        /// </summary>
        static UIElement Result(string label, FrameStats s, string color)
        {
            if (s == null)
                return U.Card(U.V(8, U.Label(label), U.Sub("Not captured yet.", 12.5)), 20);
            Func<string, string, UIElement> stat = (k, v) => U.V(2, U.Label(k), U.T(v, 15, Theme.Text));
            return U.Card(U.V(12,
                U.Cols(10, new[] { "*", "Auto" }, U.Label(label), U.Sub(s.Name + " · " + Fmt.When(s.Time), 12)),
                U.Hs(6, U.Num(Fmt.Num(s.AvgFps, 0), 36, Theme.B(color)), U.Sub("average FPS", 13).With(t => t.VerticalAlignment = VerticalAlignment.Bottom)),
                U.Flow(90, new[] { stat("1% low", Fmt.Num(s.Low1, 0) + " FPS"), stat("0.1% low", Fmt.Num(s.Low01, 0) + " FPS"),
                    stat("Frame time", Fmt.Num(s.AvgFrameTime, 2) + " ms"), stat("Std dev", Fmt.Num(s.StdDev, 2) + " ms"),
                    stat("Frames", s.Frames + " in " + Fmt.Num(s.Duration, 0) + " s") }, 5, 10)), 20);
        }

        static UIElement Comparison()
        {
            // Rates are better higher and frame times lower; the colour follows which way is better.
            Func<string, double, double, bool, int, UIElement> row = (k, a, b, higher, decimals) =>
            {
                // The change is relative to the before value. For example, 100 → 120 FPS gives
                // +20%, and 10 → 8 ms gives -20%. A before value of 0 shows 0% rather than
                // dividing by zero.
                double pct = a > 0 ? (b - a) / a * 100 : 0;
                // A tie counts as better and is coloured as safe. For frame time, the negative
                // percentage from a drop is coloured as safe.
                bool better = higher ? b >= a : b <= a;
                return U.V(2, U.Label(k),
                    U.T(Fmt.Num(a, decimals) + " → " + Fmt.Num(b, decimals) + (higher ? " FPS" : " ms"), 15, Theme.Text),
                    U.T((pct >= 0 ? "+" : "") + Fmt.Num(pct, 1) + "%", 13, better ? Theme.Safe : Theme.Caution));
            };
            // For example, an average of 90 before and 84 after gives -6, so the headline reads
            // "-6 FPS on average" in the caution colour.
            double gain = after.AvgFps - before.AvgFps;
            return U.Card(U.V(14,
                U.Cols(14, new[] { "*", "Auto" },
                    U.V(2, U.Label("Result"), U.H((gain >= 0 ? "+" : "") + Fmt.Num(gain, 0) + " FPS on average", 22, gain >= 0 ? Theme.Safe : Theme.Caution)),
                    U.Hs(10, U.Ghost("Copy image", () => ShareCard.Copy(before, after), "\uE8C8"), U.Ghost("Save image", () => ShareCard.Save(before, after), "\uE74E"))),
                U.Flow(140, new[] { row("Average", before.AvgFps, after.AvgFps, true, 0), row("1% low", before.Low1, after.Low1, true, 0),
                    row("0.1% low", before.Low01, after.Low01, true, 0), row("Frame time", before.AvgFrameTime, after.AvgFrameTime, false, 2) }, 4, 14)), 20);
        }

        async void Capture(bool isAfter)
        {
            // Start is tried only when the engine isn't running yet. If it fails, Start leaves its
            // reason in Error, and the fallback text covers a null Error.
            if (!FrameMonitor.Running && !FrameMonitor.Start())
            {
                Dlg.Info("The FPS engine couldn't start", FrameMonitor.Error ?? "Windows didn't let GarreRo read present events.");
                return;
            }
            // With no game drawing frames, the capture stops here before any countdown.
            var target = Overlay.GameFps();
            if (target == null)
            {
                Dlg.Info("No game is drawing frames", "Start your game and get into a match or world, then capture again.");
                return;
            }
            // The length is read once, before the countdown, so changing the segment during a
            // capture doesn't affect the run in progress.
            int secs = Lengths[lengthIndex];
            FrameStats s;
            try
            {
                s = await Dlg.Progress((isAfter ? "After" : "Before") + " · " + target.Name, p =>
                {
                    // A few seconds to switch back to the game before the frames count.
                    for (int i = 5; i > 0; i--) { p("Switch to your game. Capture starts in " + i + " s…"); Thread.Sleep(1000); }
                    // The start time is taken after the countdown, so the five seconds for
                    // switching windows are not part of the run.
                    var start = DateTime.Now;
                    // Keep starts recording this pid's presents from now on. Kept, after the wait,
                    // ends the recording and returns the times sorted oldest first.
                    FrameMonitor.Keep(target.Pid);
                    for (int i = secs; i > 0; i--) { p("Capturing " + target.Name + " · " + i + " s left. Keep playing."); Thread.Sleep(1000); }
                    return FrameStats.From(target.Name, target.Api, start, FrameMonitor.Kept());
                });
            }
            catch (Exception e) { Log.Error("fps capture", e); Dlg.Info("The capture stopped", e.Message); return; }
            // A null from FrameStats.From is reported as no frames captured.
            if (s == null)
            {
                Dlg.Info("No frames captured", target.Name + " drew no frames during the capture. Keep the game open and in front, then try again.");
                return;
            }
            // Only a successful capture replaces the stored run, so a failed "after" leaves the
            // earlier one in place.
            if (isAfter) after = s; else before = s;
            Refresh();
        }
    }
}
