using System;
using System.Windows.Media;

namespace GarreRo
{
    /// <summary>The GarreRo mark, drawn in code.</summary>
    public static class Logo
    {
        public static ImageSource Image(bool flag) { throw new NotImplementedException(); }
        public static ImageSource Render(int size, bool flag) { throw new NotImplementedException(); }
    }
}
