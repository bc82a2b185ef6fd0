using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace GarreRo
{
    /// <summary>A sparkline of recent values.</summary>
    public class Spark : FrameworkElement
    {
        public Color Color { get; set; }
        public bool AutoMax { get; set; }
        public void Set(IEnumerable<double> values) { throw new NotImplementedException(); }
    }

    /// <summary>An arc of Value (0–1) on a track.</summary>
    public class Ring : FrameworkElement
    {
        public double Value { get; set; }
        public double Thickness { get; set; }
    }
}
