using System;
using System.Collections.Generic;
using System.Windows;

namespace GarreRo
{
    /// <summary>FiveM and GTA V graphics presets on their settings.xml.</summary>
    public static class GfxSettings
    {
        public static IEnumerable<UIElement> CardsFor(string gameId, Action refresh) { throw new NotImplementedException(); }
        public static void SelfTest(string outFile) { throw new NotImplementedException(); }
    }
}
