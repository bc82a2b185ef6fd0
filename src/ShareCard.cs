/*
 * Builds the share card as an off-screen WPF element tree, lays it out at a fixed 1200×630 and
 * rasterizes it into a frozen bitmap. The card has a dark gradient with a faint glow circle, the
 * brand row, the game title, a large average-FPS delta and three before→after columns. It ends
 * with a hardware line and a site line. Copy and Save both call Render and turn any failure into
 * an info dialog rather than letting it escape.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GarreRo
{
    /// <summary>
    /// The share card, drawn off-screen at 1200×630 (the social share size): the comparison
    /// someone posts after a real run.
    /// </summary>
    public static class ShareCard
    {
        static string Clean(string n)
        {
            if (n == null) return n;
            // The ".exe" is stripped before matching against the game's process names (FiveM's
            // frames come from FiveM_b3095_GTAProcess). Unknown names are returned as they are.
            if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 4);
            // The first entry in Games.All that accepts the name wins, so the order of that list
            // decides ties.
            foreach (var g in Games.All) if (g.MatchesName(n)) return g.Name;
            return n;
        }

        /// <summary>
        /// Every text on the card is Segoe UI with no wrapping, so a long game or hardware name
        /// stays on one line instead of pushing the rows below it down.
        /// </summary>
        static TextBlock T(string s, double size, string color, FontWeight w)
        {
            return new TextBlock { Text = s, FontSize = size, Foreground = Theme.B(color), FontWeight = w,
                FontFamily = new FontFamily("Segoe UI"), TextWrapping = TextWrapping.NoWrap };
        }

        public static BitmapSource Render(FrameStats before, FrameStats after)
        {
            var root = new Grid { Width = 1200, Height = 630,
                Background = new LinearGradientBrush(Color.FromRgb(0x07, 0x07, 0x0A), Color.FromRgb(0x06, 0x06, 0x07), 35) };
            // The negative margin pushes this 700-pixel circle 330 up and 260 right, so only its
            // lower-left part falls inside the bitmap, as a glow in the top-right corner.
            root.Children.Add(new Border { Width = 700, Height = 700, CornerRadius = new CornerRadius(350),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, -330, -260, 0),
                Background = new RadialGradientBrush(Color.FromArgb(0x0D, 0xFF, 0x3D, 0x2E), Color.FromArgb(0x00, 0xFF, 0x3D, 0x2E)) });

            var panel = new StackPanel { Margin = new Thickness(64, 52, 64, 44) };
            root.Children.Add(panel);

            var brand = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            brand.Children.Add(new System.Windows.Controls.Image { Source = Logo.Image(true), Width = 54, Height = 54 });
            var words = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            words.Children.Add(T("GARRERO", 26, "#FF8A00", FontWeights.Bold));
            words.Children.Add(T("Tune. Play. Perform.", 14, "#626873", FontWeights.Normal));
            brand.Children.Add(words);
            panel.Children.Add(brand);

            // The after-run name is preferred, then the before-run name, and the fixed fallback is
            // used only when both are null.
            string game = after.Name ?? before.Name ?? "My game";
            panel.Children.Add(T(Clean(game) + " · before vs after GarreRo", 24, "#ECEEF2", FontWeights.SemiBold)
                .With(t => t.Margin = new Thickness(0, 46, 0, 0)));

            // Percent change guarded against division by zero, e.g. 80 → 100 average gives 25. The
            // 1% low gain also needs a positive after value, otherwise it stays 0.
            double gain = before.AvgFps > 0 ? (after.AvgFps - before.AvgFps) / before.AvgFps * 100 : 0;
            double gainLow = before.Low1 > 0 && after.Low1 > 0 ? (after.Low1 - before.Low1) / before.Low1 * 100 : 0;

            var hero = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0) };
            // A "+" is added only for a non-negative delta because negative numbers already print
            // their minus. For 80 → 100 this shows "+20 FPS" beside "+25%", and a drop is drawn in
            // grey.
            hero.Children.Add(T((after.AvgFps - before.AvgFps >= 0 ? "+" : "") + Math.Round(after.AvgFps - before.AvgFps) + " FPS", 104, gain >= 0 ? "#FF6A00" : "#9AA1AE", FontWeights.Black));
            hero.Children.Add(T((gain >= 0 ? "+" : "") + Math.Round(gain) + "%\naverage", 24, "#ECEEF2", FontWeights.SemiBold)
                .With(t => { t.Margin = new Thickness(22, 0, 0, 18); t.VerticalAlignment = System.Windows.VerticalAlignment.Bottom; }));
            panel.Children.Add(hero);

            var rows = new Grid { Margin = new Thickness(0, 30, 0, 0) };
            for (int i = 0; i < 3; i++) rows.ColumnDefinitions.Add(new ColumnDefinition());
            // Adds one labelled column at grid index c. A value of zero or below is shown as "—"
            // because it means the stat was not measured.
            Action<int, string, double, double, string> cell = (c, label, a, b, unit) =>
            {
                var col = new StackPanel();
                col.Children.Add(T(label.ToUpperInvariant(), 14, "#626873", FontWeights.SemiBold));
                var pair = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
                pair.Children.Add(T(a > 0 ? Math.Round(a) + unit : "—", 34, "#9AA1AE", FontWeights.Bold));
                pair.Children.Add(T("  →  ", 28, "#D92A1D", FontWeights.Bold).With(t => t.VerticalAlignment = System.Windows.VerticalAlignment.Center));
                pair.Children.Add(T(b > 0 ? Math.Round(b) + unit : "—", 34, "#ECEEF2", FontWeights.Bold));
                col.Children.Add(pair);
                Grid.SetColumn(col, c);
                rows.Children.Add(col);
            };
            cell(0, "Average FPS", before.AvgFps, after.AvgFps, "");
            // The percentage is appended only when gainLow is non-zero, e.g. 50 → 60 gives "1% LOW
            // FPS  (+20%)" after the cell uppercases the label.
            cell(1, "1% low FPS" + (gainLow != 0 ? "  (" + (gainLow > 0 ? "+" : "") + Math.Round(gainLow) + "%)" : ""), before.Low1, after.Low1, "");
            cell(2, "0.1% low FPS", before.Low01, after.Low01, "");
            panel.Children.Add(rows);

            var hw = Core.Hw;
            // With no hardware info the line is an empty string, so the bottom row keeps its
            // height and position.
            string machine = hw != null ? hw.CpuName.Trim() + "  ·  " + hw.GpuName.Trim() : "";
            // Both texts share the single grid cell: the machine line sits on the left and the
            // site text is right-aligned over the same row.
            var bottom = new Grid { Margin = new Thickness(0, 62, 0, 0) };
            bottom.Children.Add(T(machine, 15, "#626873", FontWeights.Normal));
            bottom.Children.Add(T("tuneplay.example", 16, "#FF3D2E", FontWeights.SemiBold)
                .With(t => t.HorizontalAlignment = System.Windows.HorizontalAlignment.Right));
            panel.Children.Add(bottom);

            // The tree is never shown in a window, so layout must be forced here; without it the
            // elements have no size and the bitmap comes out empty. At 96 DPI one layout unit is
            // one pixel.
            root.Measure(new Size(1200, 630));
            root.Arrange(new Rect(0, 0, 1200, 630));
            root.UpdateLayout();
            var bmp = new RenderTargetBitmap(1200, 630, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(root);
            // Freezing makes the bitmap immutable so it can be handed to the clipboard, an encoder
            // or another thread.
            bmp.Freeze();
            return bmp;
        }

        public static void Copy(FrameStats a, FrameStats b)
        {
            try { Clipboard.SetImage(Render(a, b)); Dlg.Info("Image copied", "Paste it in Discord or anywhere with Ctrl + V.", null, true); }
            catch (Exception e) { Dlg.Info("Couldn't copy the image", e.Message, null, true); }
        }

        public static void Save(FrameStats a, FrameStats b)
        {
            try
            {
                // Files go to a GarreRo folder under Pictures with a timestamp to the second. Two
                // saves within the same second share a name, and File.Create overwrites the first.
                // Explorer is then opened with the new file selected.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "GarreRo");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "GarreRo result " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".png");
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(Render(a, b)));
                using (var f = File.Create(file)) enc.Save(f);
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + file + "\"");
            }
            catch (Exception e) { Dlg.Info("Couldn't save the image", e.Message, null, true); }
        }
    }
}
