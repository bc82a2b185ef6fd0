/*
 * Builds a card with the app header and running game, the live stat rows, and up to six lines of
 * the latest AI answer, then renders it off-screen to a PNG through RenderTo.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GarreRo
{
    /// <summary>The compact side panel: live stats, the running game and the latest AI answer.</summary>
    public static class SidePanel
    {
        static UIElement Build(string layout)
        {
            var game = Core.Watcher != null ? Core.Watcher.ActiveGame : null;
            var head = U.Hs(10, new Image { Source = Logo.Image(true), Width = 30, Height = 30 },
                U.V(0, U.H("GarreRo", 15), U.Sub(game != null ? "Playing " + game.Name : "No game running", 11.5)));

            var rows = new StackPanel();
            Overlay.Fill(rows, false);
            UIElement stats = rows;
            // The grid look puts the stat rows in two columns; the list look keeps them stacked.
            if (layout == "grid" && rows.Orientation == Orientation.Vertical)
            {
                var grid = new UniformGrid { Columns = 2 };
                // ToList takes a copy so rows.Children can change during the loop. Each row leaves
                // rows before joining the grid, since a WPF element has only one parent.
                foreach (var r in rows.Children.Cast<UIElement>().ToList()) { rows.Children.Remove(r); grid.Children.Add(r); }
                stats = grid;
            }

            // This is the newest answer that is neither from the user nor an error; blank lines
            // are dropped and at most six are kept.
            var answer = Ai.Chat.LastOrDefault(m => !m.User && !m.Error);
            var ai = U.V(4, U.Label("AI assistant"),
                answer == null
                    ? U.Sub("Ask the AI assistant about FPS, stutter or ping.", 12)
                    : U.T(string.Join("\n", Ai.Plain(answer.Text).Where(l => l.Length > 0).Take(6)), 12, Theme.Sub, true));

            return U.Card(U.V(14, head, U.Divider(), stats, U.Divider(), ai), 16);
        }

        /// <summary>Renders the panel off-screen to a PNG, in the given layout.</summary>
        public static void RenderTo(string outFile, string layout)
        {
            var panel = new Border { Width = 340, Padding = new Thickness(12), Background = Theme.BgDeep,
                Child = Build(layout) };
            // The panel sits in no window, so it is measured at width 340 with free height,
            // arranged at its desired size and rendered at 96 DPI, one pixel per unit. A panel 520
            // high gives a 340 by 520 PNG, and File.Create replaces any existing file.
            panel.Measure(new Size(340, double.PositiveInfinity));
            panel.Arrange(new Rect(panel.DesiredSize));
            panel.UpdateLayout();
            var bmp = new RenderTargetBitmap((int)panel.ActualWidth, (int)panel.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(panel);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = File.Create(outFile)) enc.Save(fs);
        }
    }
}
