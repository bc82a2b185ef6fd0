using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GarreRo
{
    /// <summary>The UI kit: every page, card and dialog is built from these.</summary>
    public static class U
    {
        public static SolidColorBrush Crimson { get { return Theme.Crimson; } }

        // Open or closed, by state key, for this session: a rebuilt page keeps what the user opened.
        static readonly Dictionary<string, bool> opened = new Dictionary<string, bool>();

        static Style S(string key) { return (Style)Application.Current.FindResource(key); }

        // Adds to the margin the caller may have set, so a gap never wipes it out.
        static void Gap(FrameworkElement fe, double left, double top)
        {
            var m = fe.Margin;
            fe.Margin = new Thickness(m.Left + left, m.Top + top, m.Right, m.Bottom);
        }

        public static void Add(this Panel parent, UIElement child, double top = 0)
        {
            var fe = child as FrameworkElement;
            if (fe != null) Gap(fe, 0, top);
            parent.Children.Add(child);
        }

        public static TextBlock T(string text, double size, Brush color = null, bool wrap = false)
        {
            return new TextBlock { Text = text, FontSize = size, Foreground = color ?? Theme.Text, TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap };
        }

        public static TextBlock H(string text, double size, Brush color = null)
        {
            return new TextBlock { Text = text, FontSize = size, FontFamily = Theme.Display, Foreground = color ?? Theme.Text, TextWrapping = TextWrapping.Wrap };
        }

        public static TextBlock Sub(string text, double size = 13) { return T(text, size, Theme.Sub, true); }

        public static TextBlock Label(string text)
        {
            var t = T(text, 11.5, Theme.Sub);
            t.FontWeight = FontWeights.SemiBold;
            return t;
        }

        public static TextBlock Mono(string text, double size, Brush color = null)
        {
            var t = T(text, size, color, true);
            t.FontFamily = Theme.Mono;
            return t;
        }

        public static TextBlock Num(string text, double size, Brush color = null)
        {
            var t = T(text, size, color);
            t.FontFamily = Theme.Display;
            return t;
        }

        public static TextBlock Icon(string glyph, double size, Brush color)
        {
            return new TextBlock { Text = glyph, FontFamily = Theme.Icons, FontSize = size, Foreground = color, VerticalAlignment = VerticalAlignment.Center };
        }

        public static StackPanel V(double gap, params UIElement[] children)
        {
            var p = new StackPanel();
            foreach (var c in children)
                if (c != null) Add(p, c, p.Children.Count > 0 ? gap : 0);
            return p;
        }

        public static StackPanel Hs(double gap, params UIElement[] children)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var c in children)
            {
                if (c == null) continue;
                var fe = c as FrameworkElement;
                if (fe != null)
                {
                    if (p.Children.Count > 0) Gap(fe, gap, 0);
                    // A row lines its items up on their middles unless one asked for more.
                    if (fe.VerticalAlignment == VerticalAlignment.Stretch) fe.VerticalAlignment = VerticalAlignment.Center;
                }
                p.Children.Add(c);
            }
            return p;
        }

        /// <summary>
        /// Child i goes in column i; a null leaves its column empty. The gap goes before every child
        /// but the first one present.
        /// </summary>
        public static Grid Cols(double gap, string[] widths, params UIElement[] children)
        {
            var g = new Grid();
            var conv = new GridLengthConverter();
            foreach (var w in widths)
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)conv.ConvertFromInvariantString(w) });
            for (int i = 0; i < children.Length; i++)
            {
                var c = children[i];
                if (c == null) continue;
                var fe = c as FrameworkElement;
                if (fe != null && g.Children.Count > 0) Gap(fe, gap, 0);
                Grid.SetColumn(c, i);
                g.Children.Add(c);
            }
            return g;
        }

        public static UIElement Even(double gap, params UIElement[] children)
        {
            return Cols(gap, children.Select(c => "*").ToArray(), children);
        }

        public static AutoGrid Flow(double minItemWidth, params UIElement[] items)
        {
            return Flow(minItemWidth, (IEnumerable<UIElement>)items);
        }

        public static AutoGrid Flow(double minItemWidth, IEnumerable<UIElement> items, int maxColumns = 6, double gap = 14)
        {
            var g = new AutoGrid { MinItemWidth = minItemWidth, MaxColumns = maxColumns, Gap = gap };
            foreach (var i in items)
                if (i != null) g.Children.Add(i);
            return g;
        }

        public static Border Card(UIElement content, double padding = 20)
        {
            return Theme.AsKeycap(new Border { Padding = new Thickness(padding), Child = content });
        }

        public static Border Badge(string text, SolidColorBrush color)
        {
            return new Border
            {
                Background = Theme.Tint(color, 0x22), BorderBrush = Theme.Tint(color, 0x55), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 2, 7, 2),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = text, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = color }
            };
        }

        // The words come from Tweak.RiskText, so a badge and the rest of the app never disagree.
        public static UIElement RiskBadge(Risk r) { return Badge(new Tweak { Risk = r }.RiskText, Theme.RiskBrush(r)); }

        public static UIElement Dot(Brush color, double size)
        {
            return new Ellipse { Width = size, Height = size, Fill = color, VerticalAlignment = VerticalAlignment.Center };
        }

        public static UIElement Divider() { return new Border { Height = 1, Background = Theme.Stroke, SnapsToDevicePixels = true }; }

        public static FrameworkElement Section(string title, string subtitle, UIElement right = null)
        {
            var fe = right as FrameworkElement;
            if (fe != null) fe.VerticalAlignment = VerticalAlignment.Center;
            return Cols(16, new[] { "*", "Auto" }, V(3, H(title, 18), subtitle != null ? Sub(subtitle, 12.5) : null), right);
        }

        /// <summary>
        /// cls is the style key (PrimaryButton or GhostButton). With an icon, the text follows it
        /// after an 8 px gap even when it is empty, as NetworkPage's icon buttons count on.
        /// </summary>
        public static Button Btn(string text, Action onClick, string cls = null, string icon = null)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            if (!string.IsNullOrEmpty(icon))
                content.Children.Add(new TextBlock { Text = icon, FontFamily = Theme.Icons, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            var b = new Button
            {
                Content = content, Style = S(cls ?? "PrimaryButton"),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center
            };
            b.Click += delegate { onClick(); };
            return b;
        }

        public static Button Ghost(string text, Action onClick, string icon = null) { return Btn(text, onClick, "GhostButton", icon); }

        public static Button Danger(string text, Action onClick, string icon = null)
        {
            var b = Ghost(text, onClick, icon);
            b.Foreground = Theme.Danger;
            b.BorderBrush = Theme.Tint(Theme.Danger, 0x66);
            return b;
        }

        public static Button Link(string text, Action onClick)
        {
            var b = new Button
            {
                Style = S("LinkButton"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
                Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { T(text, 12.5, Theme.Orange) } }
            };
            b.Click += delegate { onClick(); };
            return b;
        }

        public static FrameworkElement MenuButton(string text, IEnumerable<KeyValuePair<string, Action>> items, double width)
        {
            var list = new StackPanel();
            var pop = new Popup
            {
                StaysOpen = false, AllowsTransparency = true, Placement = PlacementMode.Bottom, VerticalOffset = 4,
                Child = new Border
                {
                    Width = width, Padding = new Thickness(4), CornerRadius = new CornerRadius(10),
                    Background = Theme.CardStrong, BorderBrush = Theme.StrokeStrong, BorderThickness = new Thickness(1), Child = list
                }
            };
            foreach (var it in items)
            {
                var act = it.Value;
                // The menu closes first, so a dialog the action opens isn't covered by it.
                var row = Btn(it.Key, () => { pop.IsOpen = false; act(); }, "FlatButton");
                row.HorizontalAlignment = HorizontalAlignment.Stretch;
                list.Children.Add(row);
            }
            var b = Ghost(text, () => pop.IsOpen = true, "\uE712");
            pop.PlacementTarget = b;
            return b;
        }

        public static FrameworkElement Switch(string label, bool on, Action<bool> changed)
        {
            var s = new ToggleButton
            {
                Style = S("Switch"), IsChecked = on, Content = label,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center
            };
            // Click, not Checked: only the user's flip calls back, and it has already happened.
            s.Click += delegate { changed(s.IsChecked == true); };
            return s;
        }

        public static CheckBox Check(bool isChecked, Action<bool> changed, UIElement content)
        {
            var c = new CheckBox { IsChecked = isChecked, Content = content };
            c.Click += delegate { changed(c.IsChecked == true); };
            return c;
        }

        public static UIElement Seg(string[] labels, int selected, Action<int> changed)
        {
            // A WrapPanel, so a long row (the Tweaks tabs) breaks onto a second line.
            var row = new WrapPanel();
            var parts = new List<Button>();
            Action paint = () =>
            {
                for (int i = 0; i < parts.Count; i++)
                {
                    parts[i].Background = i == selected ? Theme.Tint(Theme.DeepOrange, 0x33) : Brushes.Transparent;
                    parts[i].Foreground = i == selected ? Theme.Text : Theme.Sub;
                }
            };
            for (int i = 0; i < labels.Length; i++)
            {
                int k = i;
                // Some callers only swap part of the page, so the segment repaints itself.
                parts.Add(Btn(labels[i], () => { if (selected == k) return; selected = k; paint(); changed(k); }, "FlatButton"));
                row.Children.Add(parts[i]);
            }
            paint();
            return new Border
            {
                Background = Theme.Bg, BorderBrush = Theme.Stroke, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(3), HorizontalAlignment = HorizontalAlignment.Left, Child = row
            };
        }

        /// <summary>options are (key, label) pairs; selected and the callback deal in keys.</summary>
        public static ComboBox Dropdown(IEnumerable<KeyValuePair<string, string>> options, string selected, Action<string> changed, double width)
        {
            var cb = new ComboBox { Width = width, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            foreach (var o in options)
            {
                var item = new ComboBoxItem { Content = o.Value, Tag = o.Key };
                cb.Items.Add(item);
                if (o.Key == selected) cb.SelectedItem = item;
            }
            // Hooked after the first selection, so only the user's choice calls back.
            cb.SelectionChanged += delegate
            {
                var item = cb.SelectedItem as ComboBoxItem;
                if (item != null) changed((string)item.Tag);
            };
            return cb;
        }

        public static TextBox Input(string text, double width = 0)
        {
            var box = new TextBox { Text = text ?? "" };
            // A sized box keeps to the left, where WithPlaceholder puts its hint.
            if (width > 0) { box.Width = width; box.HorizontalAlignment = HorizontalAlignment.Left; }
            return box;
        }

        /// <summary>
        /// Children[0] is the box, Children[1] the hint shown while it is empty. The hint follows the
        /// box's padding and font size, and lets clicks through to the box.
        /// </summary>
        public static Grid WithPlaceholder(TextBox box, string placeholder)
        {
            var hint = new TextBlock
            {
                Text = placeholder, Foreground = Theme.Muted, IsHitTestVisible = false, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = box.VerticalContentAlignment == VerticalAlignment.Center ? VerticalAlignment.Center : VerticalAlignment.Top
            };
            hint.SetBinding(FrameworkElement.MarginProperty, new Binding("Padding") { Source = box });
            hint.SetBinding(TextBlock.FontSizeProperty, new Binding("FontSize") { Source = box });
            Action show = () => hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Hidden;
            box.TextChanged += delegate { show(); };
            show();
            var g = new Grid();
            g.Children.Add(box);
            g.Children.Add(hint);
            return g;
        }

        public static T Tip<T>(T element, string tip) where T : FrameworkElement
        {
            element.ToolTip = tip;
            return element;
        }

        public static UIElement Lines(IEnumerable<string> lines)
        {
            var p = new StackPanel();
            foreach (var l in lines) Add(p, T("• " + l, 12.5, Theme.Sub, true), p.Children.Count > 0 ? 4 : 0);
            return p;
        }

        /// <summary>
        /// A setting: title and description, its control on the right. With titleWidth the title
        /// gets a column of its own. flag marks the row as the cause of a problem (the setting that
        /// caps the frame rate, say) in the caution colour.
        /// </summary>
        public static UIElement OptionRow(string title, string description, UIElement control, bool flag = false, double titleWidth = 0)
        {
            var name = T(title, 13.5, flag ? Theme.Caution : Theme.Text, true);
            var desc = description != null ? Sub(description, 12) : null;
            var fe = control as FrameworkElement;
            if (fe != null) fe.VerticalAlignment = VerticalAlignment.Center;
            var row = titleWidth > 0
                ? Cols(16, new[] { titleWidth.ToString(System.Globalization.CultureInfo.InvariantCulture), "*", "Auto" }, name, desc, control)
                : Cols(16, new[] { "*", "Auto" }, V(2, name, desc), control);
            // The flagged row reaches 10 px past the others on each side, so its text stays lined up.
            double side = flag ? 10 : 0;
            return new Border
            {
                Child = row, Padding = new Thickness(side, 8, side, 8), Margin = new Thickness(-side, 0, -side, 0), CornerRadius = new CornerRadius(8),
                Background = flag ? Theme.Tint(Theme.Caution, 0x14) : null,
                BorderBrush = Theme.Tint(Theme.Caution, 0x55), BorderThickness = new Thickness(flag ? 1 : 0)
            };
        }

        public static UIElement RowPanel(params UIElement[] rows)
        {
            var list = new StackPanel();
            foreach (var r in rows)
            {
                if (list.Children.Count > 0) list.Children.Add(Divider());
                list.Children.Add(new Border { Padding = new Thickness(16, 10, 16, 10), Child = r });
            }
            return new Border { Background = Theme.Card, BorderBrush = Theme.Stroke, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Child = list };
        }

        // A click on head shows or hides body; the state is kept under key for the session.
        static void Fold(Grid head, UIElement body, string key, bool open)
        {
            bool saved;
            if (opened.TryGetValue(key, out saved)) open = saved;
            var chevron = Icon("", 11, Theme.Muted);
            chevron.Margin = new Thickness(14, 0, 0, 0);
            Grid.SetColumn(chevron, head.ColumnDefinitions.Count - 1);
            head.Children.Add(chevron);
            Action show = () =>
            {
                body.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                chevron.Text = open ? "\uE70E" : "\uE70D";
            };
            head.Background = Brushes.Transparent;
            head.Cursor = Cursors.Hand;
            // Buttons, switches and checkboxes in the head handle their own clicks, so those
            // never get here.
            head.MouseLeftButtonUp += delegate { open = !open; opened[key] = open; show(); };
            show();
        }

        public static UIElement Collapsible(string title, string subtitle, UIElement content, bool open, string stateKey, UIElement badge = null)
        {
            var head = Cols(14, new[] { "*", "Auto", "Auto" }, V(2, H(title, 15), subtitle != null ? Sub(subtitle, 12) : null), badge);
            var body = new Border { Child = content, Margin = new Thickness(0, 14, 0, 0) };
            Fold(head, body, stateKey, open);
            return Card(V(0, head, body), 18);
        }

        /// <summary>
        /// A row that opens to show body: the optional select box, the title with its tags and
        /// summary, then header (state and switch). active puts a green dot before the title.
        /// </summary>
        public static Border ExpandRow(CheckBox select, string title, UIElement tags, string summary, UIElement header, UIElement body, string stateKey, bool active)
        {
            if (select != null) select.VerticalAlignment = VerticalAlignment.Center;
            var name = T(title, 14);
            name.FontWeight = FontWeights.SemiBold;
            var head = Cols(14, new[] { "Auto", "*", "Auto", "Auto" }, select,
                V(4, Hs(8, active ? Dot(Theme.Safe, 7) : null, name, tags), string.IsNullOrEmpty(summary) ? null : Sub(summary, 12)),
                header);
            var host = new Border { Child = body, Margin = new Thickness(select != null ? 32 : 0, 12, 0, 0) };
            Fold(head, host, stateKey, false);
            return new Border { Child = V(0, head, host) };
        }

        public static UIElement ChangeList(params Tweak[] tweaks) { return ChangeList((IEnumerable<Tweak>)tweaks); }

        /// <summary>Each op's Target and Current → Desired, as Shared.TweakCard shows them.</summary>
        public static UIElement ChangeList(IEnumerable<Tweak> tweaks)
        {
            var list = new StackPanel();
            foreach (var t in tweaks)
            {
                var name = T(t.Name, 13, Theme.Text, true);
                name.FontWeight = FontWeights.SemiBold;
                Add(list, name, list.Children.Count > 0 ? 12 : 0);
                foreach (TweakOp op in t.Ops)
                {
                    string cur;
                    // A value that can't be read shows "?" and the list still builds.
                    try { cur = op.Current(); } catch { cur = "?"; }
                    Add(list, Mono(op.Target, 11), 4);
                    Add(list, Hs(14, Mono("Now → " + cur, 11, Theme.Muted), Mono("After → " + op.Desired, 11, Theme.Orange)), 1);
                }
            }
            // A long batch scrolls inside the dialog instead of pushing its buttons off screen.
            return new Border
            {
                Background = Theme.B("#33000000"), CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 10, 12, 10),
                Child = new ScrollViewer { MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list }
            };
        }

        public static void MarkSelected(Border card)
        {
            card.BorderBrush = Crimson;
            card.BorderThickness = new Thickness(2);
        }

        // The initials tile until WebIcons has the game's icon, which may come later or never.
        public static FrameworkElement GameIcon(GameDef g, double size)
        {
            var host = new Border { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center, Child = AppIcon(null, Initials(g.Name), size) };
            WebIcons.Get(g, img => { if (img != null) host.Child = AppIcon(img, null, size); });
            return host;
        }

        public static FrameworkElement AppIcon(ImageSource icon, string initials, double size)
        {
            var tile = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.24), VerticalAlignment = VerticalAlignment.Center };
            if (icon != null)
            {
                tile.Background = new ImageBrush(icon) { Stretch = Stretch.UniformToFill };
                return tile;
            }
            tile.Background = Theme.Tint(Theme.DeepOrange, 0x26);
            tile.BorderBrush = Theme.Tint(Theme.DeepOrange, 0x55);
            tile.BorderThickness = new Thickness(1);
            tile.Child = new TextBlock
            {
                Text = initials, FontFamily = Theme.Display, FontSize = size * 0.36, Foreground = Theme.Orange,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            return tile;
        }

        /// <summary>First letters of the first two words: "Grand Theft Auto V" gives "GT", "Fortnite" "F".</summary>
        public static string Initials(string name)
        {
            string s = "";
            foreach (var w in (name ?? "").Split(new[] { ' ', '-', '_', ':', '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (char.IsLetterOrDigit(w[0])) s += char.ToUpperInvariant(w[0]);
                if (s.Length == 2) break;
            }
            return s.Length > 0 ? s : "?";
        }

        public static void Copy(string text)
        {
            // The clipboard can be held by another program for a moment; that shouldn't end in a
            // crash report.
            try { Clipboard.SetText(text ?? ""); }
            catch (Exception e) { Log.Error("copy", e); }
        }
    }
}
