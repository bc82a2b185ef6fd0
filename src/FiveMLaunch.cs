using System;
using System.Windows;

namespace GarreRo
{
    /// <summary>The Games page's FiveM launch card.</summary>
    public static class FiveMLaunch
    {
        public static UIElement Card(Action refresh) { throw new NotImplementedException(); }
    }

    /// <summary>The Games page's FiveM crosshair card.</summary>
    public static class Crosshair
    {
        public static UIElement Card(Action refresh) { throw new NotImplementedException(); }
    }
}
