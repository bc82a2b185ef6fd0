/*
 * Shared palette, fonts and border styling for a dark WPF interface built in code. Hex colours are
 * parsed into brushes during static initialisation and frozen, so one instance can be shared by
 * every element that uses it. Accent and AccentStrong instead come from application resources on
 * each read, so they follow whatever those resources hold at that moment. AsKeycap combines the
 * keycap fill, edge gradient, rounded corners and a fresh shadow on a border, while Tint and
 * RiskBrush derive brushes from the palette.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace GarreRo {
  public static class Theme {
    /// <summary>
    /// ColorConverter accepts forms such as #RRGGBB or #AARRGGBB; a string it cannot parse throws,
    /// and here that fails the type initialiser.
    /// </summary>
    public static SolidColorBrush B(string hex){ var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
    public static Color C(string hex){ return (Color)ColorConverter.ConvertFromString(hex); }

    public static readonly SolidColorBrush Text = B("#ECEEF2");
    public static readonly SolidColorBrush Sub = B("#9AA1AE");
    public static readonly SolidColorBrush Muted = B("#626873");
    public static readonly SolidColorBrush Dim = B("#4A4F59");
    public static readonly SolidColorBrush Bg = B("#07070A");
    public static readonly SolidColorBrush BgDeep = B("#000000");
    public static readonly SolidColorBrush Rail = B("#050506");
    public static readonly SolidColorBrush Card = B("#0F1013");
    public static readonly SolidColorBrush CardStrong = B("#111216");
    public static readonly SolidColorBrush Stroke = B("#1A1B20");
    public static readonly SolidColorBrush StrokeStrong = B("#24262C");
    public static readonly SolidColorBrush Orange = B("#FF8A00");
    public static readonly SolidColorBrush DeepOrange = B("#FF6A00");
    public static readonly SolidColorBrush Crimson = B("#FF3D2E");
    public static readonly SolidColorBrush Safe = B("#34D399");
    public static readonly SolidColorBrush Caution = B("#FBBF24");
    public static readonly SolidColorBrush Danger = B("#FB7185");
    /// <summary>
    /// Eight digits put alpha first, so this white is mostly transparent.
    /// </summary>
    public static readonly SolidColorBrush Track = B("#14FFFFFF");

    /// <summary>
    /// FindResource throws when the key is missing, and Application.Current must already exist.
    /// </summary>
    public static Brush Accent { get { return (Brush)Application.Current.FindResource("Accent"); } }
    public static Brush AccentStrong { get { return (Brush)Application.Current.FindResource("AccentStrong"); } }

    /// <summary>
    /// The comma-separated names form a fallback chain, and WPF uses the first family found.
    /// </summary>
    public static readonly FontFamily Display = new FontFamily("Bahnschrift SemiBold, Bahnschrift, Segoe UI Semibold");
    public static readonly FontFamily DisplayLight = new FontFamily("Bahnschrift Light, Bahnschrift, Segoe UI Light");
    public static readonly FontFamily Body = new FontFamily("Segoe UI");
    public static readonly FontFamily Mono = new FontFamily("Cascadia Mono, Consolas");
    public static readonly FontFamily Icons = new FontFamily("Segoe MDL2 Assets");

    /// <summary>
    /// An angle of 90 runs the gradient from top to bottom, first colour to second.
    /// </summary>
    public static readonly LinearGradientBrush Keycap = Frozen(new LinearGradientBrush(C("#0F1013"), C("#0B0B0D"), 90));
    /// <summary>
    /// A lighter stop over the top 12% gives the card a highlight along its upper edge.
    /// </summary>
    public static readonly LinearGradientBrush CardEdge = Frozen(new LinearGradientBrush(
      new GradientStopCollection { new GradientStop(C("#25262B"), 0), new GradientStop(C("#1A1B20"), 0.12), new GradientStop(C("#1A1B20"), 1) }, 90));
    public static readonly SolidColorBrush Raised = B("#111216");
    public static readonly LinearGradientBrush RaisedEdge = Frozen(new LinearGradientBrush(
      new GradientStopCollection { new GradientStop(C("#2E3035"), 0), new GradientStop(C("#222429"), 0.12), new GradientStop(C("#222429"), 1) }, 90));
    public static readonly SolidColorBrush CardHover = B("#2C2E35");
    /// <summary>
    /// Returns the same frozen Keycap instance rather than a copy.
    /// </summary>
    public static Brush CardFill { get { return Keycap; } }

    static LinearGradientBrush Frozen(LinearGradientBrush g){ g.Freeze(); return g; }
    /// <summary>
    /// A new effect is built on each call so that every border gets its own; direction 270 casts it
    /// straight down.
    /// </summary>
    public static DropShadowEffect CardShadow(){ return new DropShadowEffect { Color = Colors.Black, BlurRadius = 28, ShadowDepth = 8, Direction = 270, Opacity = 0.70 }; }

    /// <summary>
    /// The generic type keeps the caller's Border subtype, so the result can be used without a
    /// cast.
    /// </summary>
    public static T AsKeycap<T>(T b) where T : Border {
      b.Background = Keycap; b.BorderBrush = CardEdge; b.BorderThickness = new Thickness(1); b.CornerRadius = new CornerRadius(14);
      b.Effect = CardShadow(); return b; }
    /// <summary>
    /// The RGB channels are kept and only alpha is replaced, so Orange with alpha 128 gives
    /// half-opaque orange as a new frozen brush.
    /// </summary>
    public static SolidColorBrush Tint(SolidColorBrush b, byte alpha){ var c = b.Color; var r = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B)); r.Freeze(); return r; }
    /// <summary>
    /// Any value other than Caution or Safe falls through to Danger.
    /// </summary>
    public static SolidColorBrush RiskBrush(Risk r){ return r == Risk.Caution ? Caution : (r == Risk.Safe ? Safe : Danger); }
}
}
