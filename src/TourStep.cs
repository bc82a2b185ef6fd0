using System;
using System.Windows;

namespace GarreRo
{
    /// <summary>One step of the first-run tour: what it says, the page it opens and what it spotlights.</summary>
    public class TourStep
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string Page { get; set; }
        public Func<FrameworkElement> Target { get; set; }
        public Func<UIElement> Extra { get; set; }
    }
}
