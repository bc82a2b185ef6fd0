using System;
using System.Windows.Media;

namespace GarreRo
{
    /// <summary>Game icons, cached in DataDir\icons.</summary>
    public static class WebIcons
    {
        public static void Get(GameDef g, Action<ImageSource> ready) { throw new NotImplementedException(); }
        public static void Warm() { throw new NotImplementedException(); }
    }

    /// <summary>Icons of programs on this PC.</summary>
    public static class AppIcons
    {
        public static ImageSource FromFile(string path, int size) { throw new NotImplementedException(); }
        public static string GameExe(string gameId) { throw new NotImplementedException(); }
    }
}
