/*
 * Builds WPF elements for a dashboard. Tile.Make assembles a stat tile and keeps its number, unit,
 * detail text and sparkline as fields, so callers can update them after the tile is built. Shared
 * offers a score ring, a backup status line and a full tweak card. TweakCard reads the tweak's
 * support issue, applied state and last backup record once, and every part of the card uses those
 * values. The switch callback applies or turns off the tweak, then raises Core's change event;
 * this method does not refresh the card itself.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace GarreRo
{
    // ========================================================================
    // Views
    // ========================================================================

    // A dashboard tile: header label + glyph, a big number with unit, a detail
    // line, and a sparkline. The root element is exposed as a keycap border.
    internal class Tile
    {
        public TextBlock Val, Unit, Sub;
        public Spark Sp;
        public Border El;

        public static Tile Make(string label, string glyph, string color)
        {
            var t = new Tile();
            t.Val = U.Num("—", 32);
            t.Unit = U.T("", 14, Theme.Sub);
            t.Unit.VerticalAlignment = VerticalAlignment.Bottom;
            t.Unit.Margin = new Thickness(0, 0, 0, 6);
            t.Sub = U.Sub("", 12);
            // The sparkline gets the same color string as the header glyph, so they match.
            t.Sp = new Spark { Height = 44, Color = Theme.C(color), Margin = new Thickness(0, 6, 0, 0) };
            var head = U.Cols(8, new[] { "*", "Auto" },
                U.Label(label),
                U.Icon(glyph, 14, Theme.B(color)));
            var val = new StackPanel { Orientation = Orientation.Horizontal };
            val.Children.Add(t.Val);
            // This margin replaces the one set earlier. It adds a 5-unit gap after the number and
            // keeps the 6-unit bottom offset.
            t.Unit.Margin = new Thickness(5, 0, 0, 6);
            val.Children.Add(t.Unit);
            t.El = Theme.AsKeycap(U.Card(U.V(2, head, val, t.Sub, t.Sp), 18));
            return t;
        }
    }

    public static class Shared
    {
        // Arc ring with the score centered.
        public static FrameworkElement ScoreRing(int? score, double size)
        {
            var g = new Grid { Width = size, Height = size };
            // The score becomes a fraction for the ring, so 85 gives 0.85 and an unscanned null
            // gives an empty ring. The stroke is size/11, so a 110-wide ring draws a 10-unit arc.
            var ring = new Ring { Thickness = size / 11, Value = score == null ? 0 : score.Value / 100.0 };
            g.Children.Add(ring);
            var num = U.V(0,
                U.Num(score == null ? "—" : score.Value.ToString(), size / 3.4),
                U.Sub(score == null ? "not scanned" : "/ 100", 11));
            num.HorizontalAlignment = HorizontalAlignment.Center;
            num.VerticalAlignment = VerticalAlignment.Center;
            // Each child is centred so the number and its caption line up over the middle of the
            // ring.
            foreach (FrameworkElement c in num.Children)
                c.HorizontalAlignment = HorizontalAlignment.Center;
            g.Children.Add(num);
            return g;
        }

        public static string BackupStatus(Tweak t)
        {
            // A null record means no backup exists for this tweak id, so the fallback text is
            // shown.
            ChangeRecord r = Core.Backups.LastFor(t.Id);
            return r == null ? "No GarreRo change yet" : "Backed up " + Fmt.When(r.Time);
        }

        public static Border TweakCard(Tweak t, bool showOps = false, CheckBox select = null)
        {
            string issue = t.SupportIssue();
            // IsApplied is called only for supported tweaks. An unsupported one always counts as
            // not applied.
            bool applied = issue == null && t.IsApplied();
            ChangeRecord last = Core.Backups.LastFor(t.Id);

            // Each badge is passed only when it applies and is null otherwise.
            var tags = U.Hs(6, U.RiskBadge(t.Risk),
                t.Reboot ? U.Tip(U.Badge("RESTART", Theme.DeepOrange), "Takes effect after you restart Windows.") : null,
                (!t.FiveMSafe) ? U.Tip(U.Badge("NOT FIVEM SAFE", Theme.Caution), "Excluded from the FiveM Safe profile.") : null);
            var state = new TextBlock
            {
                Text = applied ? "Active" : (issue != null ? "Not supported" : "Not applied"),
                FontSize = 12, Width = 90, TextAlignment = TextAlignment.Right,
                Foreground = applied ? Theme.Safe : (issue != null ? Theme.Muted : Theme.Sub),
                VerticalAlignment = VerticalAlignment.Center
            };
            if (issue != null) state.ToolTip = issue;
            FrameworkElement trailing = null;
            if (select == null && issue == null)
            {
                // The Pro lock only counts while the tweak is off, so an active Pro tweak can
                // still be switched off.
                bool locked = !applied && Pro.Locked(t);
                var sw = U.Switch(null, applied, on =>
                {
                    if (on) Flows.ApplyOne(t); else Flows.TurnOff(t);
                    Core.RaiseChanged();
                });
                sw.ToolTip = applied
                    ? (last != null ? "Turn off: puts back the value from before GarreRo changed it" : "Turn off: back to the Windows default")
                    : (locked ? "Pro tweak · included with a license key" : "Turn on: shows the exact change, then applies it with a backup");
                trailing = locked ? U.Hs(8, U.Badge("PRO", Theme.Orange), sw) : sw;
                trailing.VerticalAlignment = VerticalAlignment.Center;
            }
            // When there is no switch, an empty border takes its place, 44 wide normally or 0 in
            // selection mode.
            var header = U.Hs(14, state, trailing ?? new Border { Width = select == null ? 44 : 0 });

            var body = U.V(10, U.Sub(t.Description, 12.5));
            var facts = U.Flow(200,
                U.V(2, U.Label("Expected benefit"), U.T(t.Benefit ?? "", 12, null, true)),
                U.V(2, U.Label("Compatibility"), U.T(issue ?? (t.Compatibility ?? ""), 12, issue != null ? Theme.Caution : null, true)),
                U.V(2, U.Label("Backup"), U.T(last != null ? "Backed up " + Fmt.When(last.Time)
                    : (applied ? "Already set (by Windows or your OS)" : "Created automatically before applying"), 12, null, true)));
            U.Add(body, facts, 4);
            // The hardware note appears only when hardware info was loaded and marks this machine
            // as the target rig.
            if (t.Why != null && Core.Hw != null && Core.Hw.IsTargetRig)
                U.Add(body, U.T("For your PC: " + t.Why, 12, Theme.Orange, true), 2);
            if (issue == null)
            {
                // The precise setting the switch controls, and what it will be set to.
                var ops = new StackPanel();
                foreach (TweakOp op in t.Ops)
                {
                    string cur;
                    // Any exception while reading the live value shows "?", so one failing op does
                    // not stop the card from being built.
                    try { cur = op.Current(); } catch { cur = "?"; }
                    ops.Children.Add(U.Mono(op.Target, 11));
                    var pair = U.Hs(14, U.Mono("Now → " + cur, 11, Theme.Muted),
                                        U.Mono("After → " + op.Desired, 11, Theme.Orange));
                    pair.Margin = new Thickness(0, 1, 0, 6);
                    ops.Children.Add(pair);
                }
                U.Add(body, U.Label("Exact changes"), 2);
                // The translucent dark panel groups the target and before/after lines of every op.
                U.Add(body, new Border { Background = Theme.B("#33000000"), CornerRadius = new CornerRadius(6),
                                          Padding = new Thickness(12, 10, 12, 4), Child = ops }, 0);
            }
            // The ":sel" suffix gives the selection-mode card of a tweak a different key from its
            // normal card.
            return U.ExpandRow(select, t.Name, tags, t.Benefit, header, body, "tweak:" + t.Id + (select != null ? ":sel" : ""), applied);
        }
    }
}
