using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GarreRo
{
    /// <summary>
    /// The GarreRo mark, drawn in code: an open ring in the theme's orange-red with a speed notch
    /// cut into it, like a gauge at full throttle. No image file ships with the app.
    /// </summary>
    public static class Logo
    {
        // The mark on a 100 x 100 canvas.
        static Geometry Mark()
        {
            // The ring: a thick arc from the top right, round through the left, to the right-hand
            // bar of the "G".
            var ring = Geometry.Parse("M 72,24 A 34,34 0 1 0 84,52 L 84,48 L 54,48 L 54,60 L 70,60 A 22,22 0 1 1 64,34 Z");
            // The notch: a needle from the centre towards the top right, where the gauge peaks.
            // It turns the same way as the ring, so where the two overlap (the bar of the "G") the
            // non-zero rule fills it instead of cutting a hole.
            var needle = Geometry.Parse("M 47,55 L 53,61 L 83,23 L 77,17 Z");
            var g = new GeometryGroup { FillRule = FillRule.Nonzero };
            g.Children.Add(ring);
            g.Children.Add(needle);
            return g;
        }

        /// <summary>
        /// The logo as a picture. With plate set, the mark sits on its own dark keycap tile, as
        /// it does in the dialogs and on the share card; without it, the mark stands alone, for
        /// a background that the caller draws (the square app tile).
        /// </summary>
        public static ImageSource Image(bool plate)
        {
            var group = new DrawingGroup();
            // A transparent frame keeps the drawing's bounds at 100 x 100 either way, so the mark
            // is always centred in the same place.
            group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 100, 100))));
            if (plate)
                group.Children.Add(new GeometryDrawing(Theme.Keycap, new Pen(Theme.StrokeStrong, 2),
                    new RectangleGeometry(new Rect(1, 1, 98, 98), 22, 22)));
            var fill = new LinearGradientBrush(Theme.C("#FF8A00"), Theme.C("#FF3D2E"), 45);
            fill.Freeze();
            var mark = Mark();
            // Without the plate the mark fills the whole tile; on the plate it keeps a margin.
            if (plate) mark.Transform = new MatrixTransform(0.78, 0, 0, 0.78, 11, 11);
            group.Children.Add(new GeometryDrawing(fill, null, mark));
            group.Freeze();
            var img = new DrawingImage(group);
            img.Freeze();
            return img;
        }

        /// <summary>The logo drawn into a bitmap of size x size pixels, e.g. for a window icon.</summary>
        public static ImageSource Render(int size, bool plate)
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
                dc.DrawImage(Image(plate), new Rect(0, 0, size, size));
            var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            bmp.Freeze();
            return bmp;
        }
    }
}
