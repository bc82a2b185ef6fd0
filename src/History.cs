/*
 * Keeps a list of past game sessions, loaded from sessions.json on first use and rewritten in full
 * each time a session is added. One lock covers loading, adding and the query in Card, because
 * sessions can arrive from another thread while a card is built. Card picks one game's sessions,
 * keeps the latest twelve by start time, and builds a summary line, a bar chart and a legend. Bar
 * sizes each bar against the highest average FPS among the shown sessions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarreRo
{
    /// <summary>Past game sessions: sessions.json.</summary>
    public static class History
    {
        /// <summary>
        /// Null until All is first read; from then on it is the list that Add extends and saves.
        /// </summary>
        static List<SessionSummary> all;
        static readonly object gate = new object();

        public static List<SessionSummary> All
        {
            get
            {
                lock (gate)
                {
                    if (all != null) return all;
                    all = Json.Load<List<SessionSummary>>(Core.P("sessions.json"));
                    // JSON keeps times in UTC; the cards show them local.
                    foreach (var s in all) s.Start = s.Start.ToLocalTime();
                    return all;
                }
            }
        }

        // Called by Gaming Mode when a game quits.
        public static void Add(SessionSummary s)
        {
            lock (gate)
            {
                All.Add(s);
                // All has already loaded the field by this point, so the whole list, new session
                // included, is written back.
                Json.Save(Core.P("sessions.json"), all);
            }
        }

        // The recent sessions of one game as bars: average FPS beside the 1% low. No lambda here
        // touches a WPF type, so All still loads where WPF doesn't (tests).
        public static UIElement Card(string gameId)
        {
            List<SessionSummary> list;
            // Gaming Mode adds sessions from its timer thread while the Games page builds this.
            lock (gate) list = All.Where(s => s.GameId == gameId).OrderBy(s => s.Start).ToList();
            if (list.Count == 0) return null;
            // Keeps the last twelve: with 20 sessions it skips 8, and with 5 it skips none.
            var recent = list.Skip(Math.Max(0, list.Count - 12)).ToList();
            // Sessions with an average of 0 had no FPS reading, so they stay out of both averages.
            var measured = recent.Where(s => s.AvgFps > 0).ToList();
            string sub = recent.Count + (recent.Count == 1 ? " session" : " recent sessions")
                + (measured.Count > 0 ? " · average " + Fmt.Num(measured.Average(s => s.AvgFps), 0) + " FPS, 1% low "
                    + Fmt.Num(measured.Where(s => s.Low1 > 0).Select(s => s.Low1).DefaultIfEmpty(0).Average(), 0) : " · no FPS measured yet");
            // The floor of 1 keeps Bar from dividing by zero when no shown session has an FPS
            // reading.
            double max = Math.Max(1, recent.Max(s => s.AvgFps));
            Brush avg = Theme.Orange, low = Theme.Crimson;

            var chart = new Grid { Height = 170 };
            for (int i = 0; i < recent.Count; i++)
            {
                var s = recent[i];
                chart.ColumnDefinitions.Add(new ColumnDefinition());
                var bars = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                bars.Children.Add(Bar(s.AvgFps, max, avg));
                bars.Children.Add(Bar(s.Low1, max, low));
                var fps = U.T(s.AvgFps > 0 ? Fmt.Num(s.AvgFps, 0) : "—", 11.5, Theme.Text);
                var date = U.T(s.Start.ToString("d MMM", CultureInfo.InvariantCulture), 10.5, Theme.Muted);
                fps.HorizontalAlignment = date.HorizontalAlignment = HorizontalAlignment.Center;
                var col = U.V(4, fps, bars, date);
                col.VerticalAlignment = VerticalAlignment.Bottom;
                col.ToolTip = Fmt.When(s.Start) + " · " + Fmt.Num(s.Minutes, 0) + " min"
                    + (s.Low1 > 0 ? " · 1% low " + Fmt.Num(s.Low1, 0) + " FPS" : "") + (s.AvgPing >= 0 ? " · " + Fmt.Num(s.AvgPing, 0) + " ms ping" : "");
                Grid.SetColumn(col, i);
                chart.Children.Add(col);
            }
            var legend = U.Hs(16, U.Hs(6, U.Dot(avg, 10), U.Sub("Average FPS", 11.5)), U.Hs(6, U.Dot(low, 10), U.Sub("1% low", 11.5)));
            return U.Card(U.V(14, U.Section("Session history", sub), chart, legend), 20);
        }

        static Border Bar(double v, double max, Brush b)
        {
            // Both bars scale to 120 px at max, so 60 FPS against a max of 120 is 60 px tall.
            // Negative values count as 0, and the 2 px minimum still shows a stub for zero.
            return new Border { Width = 14, Height = Math.Max(2, 120 * Math.Max(0, v) / max), Background = b,
                CornerRadius = new CornerRadius(3, 3, 0, 0), Margin = new Thickness(1, 0, 1, 0), VerticalAlignment = VerticalAlignment.Bottom };
        }
    }
}
