using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace GarreRo
{
    /// <summary>A sparkline of recent values.</summary>
    public class Spark : FrameworkElement
    {
        private List<double> values = new List<double>();
        public Color Color { get; set; }
        // Off: a fixed 0–100 scale (percentages). On: the top is the largest value shown.
        public bool AutoMax { get; set; }

        // A copy, because callers keep adding to the list they pass in.
        public void Set(IEnumerable<double> values)
        {
            this.values = values.ToList();
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            // Fills the area so the whole element takes hit testing, as FrameGraph does.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
            var v = values;
            // A line needs two points; with fewer the x step would divide by zero.
            if (v.Count < 2) return;
            // At least 1, so a run of zeros (no game drawing frames) doesn't divide by zero.
            double max = AutoMax ? Math.Max(1, v.Max()) : 100;
            var line = new StreamGeometry();
            var area = new StreamGeometry();
            using (StreamGeometryContext l = line.Open(), a = area.Open())
            {
                // Negative values mean "no reading" and sit on the baseline; spikes stay inside.
                Func<int, Point> at = i => new Point(w * i / (v.Count - 1), h - Math.Max(0, Math.Min(1, v[i] / max)) * h);
                l.BeginFigure(at(0), false, false);
                a.BeginFigure(new Point(0, h), true, true);
                a.LineTo(at(0), false, false);
                for (int i = 1; i < v.Count; i++)
                {
                    l.LineTo(at(i), true, false);
                    a.LineTo(at(i), false, false);
                }
                a.LineTo(new Point(w, h), false, false);
            }
            var fill = new LinearGradientBrush(Color.FromArgb(0x40, Color.R, Color.G, Color.B), Color.FromArgb(0, Color.R, Color.G, Color.B), 90);
            dc.DrawGeometry(fill, null, area);
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color), 1.5) { LineJoin = PenLineJoin.Round }, line);
        }
    }

    /// <summary>An arc of Value (0–1) on a track.</summary>
    public class Ring : FrameworkElement
    {
        public double Value { get; set; }
        // The stroke width in pixels (a double, not System.Windows.Thickness).
        public double Thickness { get; set; }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
            // The stroke is centred on the radius, so half of it is taken off to stay inside.
            double r = Math.Min(w, h) / 2 - Thickness / 2;
            if (r <= 0) return;
            var c = new Point(w / 2, h / 2);
            dc.DrawEllipse(null, new Pen(Theme.Track, Thickness), c, r, r);
            double v = Math.Max(0, Math.Min(1, Value));
            if (v <= 0) return;
            var pen = new Pen(Theme.AccentStrong, Thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            // An arc can't start and end on the same point, so a full ring is an ellipse.
            if (v >= 1) { dc.DrawEllipse(null, pen, c, r, r); return; }
            // Clockwise from twelve o'clock: 0.25 ends at three, 0.5 at six.
            double angle = v * 2 * Math.PI;
            var arc = new StreamGeometry();
            using (var ctx = arc.Open())
            {
                ctx.BeginFigure(new Point(c.X, c.Y - r), false, false);
                ctx.ArcTo(new Point(c.X + r * Math.Sin(angle), c.Y - r * Math.Cos(angle)), new Size(r, r), 0, v > 0.5, SweepDirection.Clockwise, true, false);
            }
            dc.DrawGeometry(null, pen, arc);
        }
    }
}
