using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarreRo
{
    /// <summary>The UI kit: every page, card and dialog is built from these.</summary>
    public static class U
    {
        public static SolidColorBrush Crimson { get { return Theme.Violet; } }

        public static void Add(this Panel parent, UIElement child, double top = 0) { throw new NotImplementedException(); }
        public static TextBlock T(string text, double size, Brush color = null, bool wrap = false) { throw new NotImplementedException(); }
        public static TextBlock H(string text, double size, Brush color = null) { throw new NotImplementedException(); }
        public static TextBlock Sub(string text, double size = 13) { throw new NotImplementedException(); }
        public static TextBlock Label(string text) { throw new NotImplementedException(); }
        public static TextBlock Mono(string text, double size, Brush color = null) { throw new NotImplementedException(); }
        public static TextBlock Num(string text, double size, Brush color = null) { throw new NotImplementedException(); }
        public static TextBlock Icon(string glyph, double size, Brush color) { throw new NotImplementedException(); }
        public static StackPanel V(double gap, params UIElement[] children) { throw new NotImplementedException(); }
        public static StackPanel Hs(double gap, params UIElement[] children) { throw new NotImplementedException(); }
        public static Grid Cols(double gap, string[] widths, params UIElement[] children) { throw new NotImplementedException(); }
        public static UIElement Even(double gap, params UIElement[] children) { throw new NotImplementedException(); }
        public static AutoGrid Flow(double minItemWidth, params UIElement[] items) { throw new NotImplementedException(); }
        public static AutoGrid Flow(double minItemWidth, IEnumerable<UIElement> items, int maxColumns = 6, double gap = 14) { throw new NotImplementedException(); }
        public static Border Card(UIElement content, double padding = 20) { throw new NotImplementedException(); }
        public static Border Badge(string text, SolidColorBrush color) { throw new NotImplementedException(); }
        public static UIElement RiskBadge(Risk r) { throw new NotImplementedException(); }
        public static UIElement Dot(Brush color, double size) { throw new NotImplementedException(); }
        public static UIElement Divider() { throw new NotImplementedException(); }
        public static FrameworkElement Section(string title, string subtitle, UIElement right = null) { throw new NotImplementedException(); }
        public static Button Btn(string text, Action onClick, string cls = null, string icon = null) { throw new NotImplementedException(); }
        public static Button Ghost(string text, Action onClick, string icon = null) { throw new NotImplementedException(); }
        public static Button Danger(string text, Action onClick, string icon = null) { throw new NotImplementedException(); }
        public static Button Link(string text, Action onClick) { throw new NotImplementedException(); }
        public static FrameworkElement MenuButton(string text, IEnumerable<KeyValuePair<string, Action>> items, double width) { throw new NotImplementedException(); }
        public static FrameworkElement Switch(string label, bool on, Action<bool> changed) { throw new NotImplementedException(); }
        public static CheckBox Check(bool isChecked, Action<bool> changed, UIElement content) { throw new NotImplementedException(); }
        public static UIElement Seg(string[] labels, int selected, Action<int> changed) { throw new NotImplementedException(); }
        public static ComboBox Dropdown(IEnumerable<KeyValuePair<string, string>> options, string selected, Action<string> changed, double width) { throw new NotImplementedException(); }
        public static TextBox Input(string text, double width = 0) { throw new NotImplementedException(); }
        public static Grid WithPlaceholder(TextBox box, string placeholder) { throw new NotImplementedException(); }
        public static T Tip<T>(T element, string tip) where T : FrameworkElement { throw new NotImplementedException(); }
        public static UIElement Lines(IEnumerable<string> lines) { throw new NotImplementedException(); }
        public static UIElement OptionRow(string title, string description, UIElement control, bool flag = false, double titleWidth = 0) { throw new NotImplementedException(); }
        public static UIElement RowPanel(params UIElement[] rows) { throw new NotImplementedException(); }
        public static UIElement Collapsible(string title, string subtitle, UIElement content, bool open, string stateKey, UIElement badge = null) { throw new NotImplementedException(); }
        public static Border ExpandRow(CheckBox select, string title, UIElement tags, string summary, UIElement header, UIElement body, string stateKey, bool active) { throw new NotImplementedException(); }
        public static UIElement ChangeList(params Tweak[] tweaks) { throw new NotImplementedException(); }
        public static UIElement ChangeList(IEnumerable<Tweak> tweaks) { throw new NotImplementedException(); }
        public static void MarkSelected(Border card) { throw new NotImplementedException(); }
        public static FrameworkElement GameIcon(GameDef g, double size) { throw new NotImplementedException(); }
        public static FrameworkElement AppIcon(ImageSource icon, string initials, double size) { throw new NotImplementedException(); }
        public static string Initials(string name) { throw new NotImplementedException(); }
        public static void Copy(string text) { throw new NotImplementedException(); }
    }
}
