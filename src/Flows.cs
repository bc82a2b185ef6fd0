using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace GarreRo
{
    /// <summary>The last scan: the optimization score and the tweaks worth applying.</summary>
    public class ScanResult
    {
        public int Score { get; set; }
        public List<Tweak> Recommended { get; set; } = new List<Tweak>();

        /// <summary>
        /// The score is the share of this PC's recommended tweaks already in place. A PC with
        /// nothing to recommend scores 100.
        /// </summary>
        public static ScanResult Of(IEnumerable<Tweak> tweaks)
        {
            int applied = 0;
            var open = new List<Tweak>();
            foreach (var t in tweaks)
            {
                t.Invalidate();
                if (!t.Recommended || t.SupportIssue() != null) continue;
                if (t.IsApplied()) applied++; else open.Add(t);
            }
            int total = applied + open.Count;
            return new ScanResult { Recommended = open, Score = total == 0 ? 100 : (int)Math.Round(100.0 * applied / total) };
        }
    }

    /// <summary>The dialogs around the safety engine: preview, apply, undo, scan.</summary>
    public static class Flows
    {
        /// <summary>Applies the tweaks as one batch under a progress dialog, then shows what happened.</summary>
        public static async Task Apply(IEnumerable<Tweak> tweaks, string label)
        {
            // Free users get the starter tweaks here, as in Optimize Now; the rest is Pro.
            var all = tweaks.ToList();
            var list = all.Where(t => !Pro.Locked(t)).ToList();
            int locked = all.Count - list.Count;
            if (list.Count == 0 && locked > 0) { Pro.Upsell(label); return; }
            ApplyResult r;
            try { r = await Dlg.Progress(label, p => SafetyEngine.Apply(list, label, p)); }
            catch (Exception e) { Log.Error("apply " + label, e); Dlg.Info("Couldn't apply " + label, e.Message); return; }
            if (locked > 0) r.Summary = (r.Summary + " " + locked + " more are part of GarreRo Pro and were left out.").Trim();
            Dlg.Result(label, r);
            Core.RaiseChanged();
        }

        /// <summary>Turns one tweak on: Pro tweaks ask for Pro first, the rest show the exact change.</summary>
        public static async void ApplyOne(Tweak t)
        {
            if (Pro.Locked(t)) { Pro.Upsell(t.Name); return; }
            if (!Dlg.Confirm(t.Name, t.Description, U.ChangeList(t), "Apply")) return;
            await Apply(new List<Tweak> { t }, t.Name);
        }

        /// <summary>
        /// Turns a tweak off: its own backups go back first. With none (Windows or you had set it
        /// already), its registry values go back to the Windows defaults.
        /// </summary>
        public static async void TurnOff(Tweak t)
        {
            var recs = Core.Backups.Active().Where(r => r.TweakId == t.Id).ToList();
            if (recs.Count > 0)
            {
                ApplyResult r;
                try { r = await Dlg.Progress("Turning off " + t.Name, p => SafetyEngine.Restore(recs, p)); }
                catch (Exception e) { Log.Error("turn off " + t.Id, e); Dlg.Info("Couldn't turn off " + t.Name, e.Message); return; }
                Dlg.Result(t.Name + " turned off", r);
                Core.RaiseChanged();
                return;
            }
            var ops = t.DefaultOps();
            if (ops == null)
            {
                Dlg.Info(t.Name, "GarreRo didn't make this change, so it has no backup to put back, and this tweak has no single Windows default to return to. Nothing was changed.");
                return;
            }
            // Recorded under its own id: the next Turn off puts back only this tweak's own records,
            // and undoing this batch with them would set the tweak again.
            var back = new Tweak
            {
                Id = t.Id + ".default", Name = t.Name + " · Windows default", Category = t.Category, Risk = t.Risk, Reboot = t.Reboot,
                Description = "GarreRo has no backup for this tweak, so it goes back to the Windows defaults.",
                Build = () => ops
            };
            await Apply(new List<Tweak> { back }, back.Name);
        }

        /// <summary>A one-off action (flush, clear, restart): an optional warning first, then its own report.</summary>
        public static async void Maintenance(string title, string warning, Func<string> action, bool confirm = false)
        {
            if (confirm && !Dlg.Confirm(title, warning, null, "Continue", true)) return;
            string text;
            try { text = await Dlg.Progress(title, p => action()); }
            catch (Exception e) { Log.Error("maintenance " + title, e); text = e.Message; }
            Dlg.Info(title, text);
            Core.RaiseChanged();
        }

        /// <summary>Checks every catalog tweak against this PC and keeps the score in Core.LastScan.</summary>
        public static async Task Scan()
        {
            try
            {
                Core.LastScan = await Dlg.Progress("Scanning your PC", p =>
                {
                    p("Checking " + Catalog.All.Count() + " optimizations…");
                    return ScanResult.Of(Catalog.All);
                });
            }
            catch (Exception e) { Log.Error("scan", e); Dlg.Info("Scan", e.Message); return; }
            Core.RaiseChanged();
        }

        /// <summary>Scans, lets you untick any recommended tweak, then applies the rest as one batch.</summary>
        public static async void OptimizeNow()
        {
            await Scan();
            var scan = Core.LastScan;
            if (scan == null) return;
            if (scan.Recommended.Count == 0)
            {
                Dlg.Info("Optimize Now", "Score " + scan.Score + "/100. Every recommended optimization is already in place.");
                return;
            }
            // Free users get the starter tweaks here; the rest is Pro.
            var open = scan.Recommended.Where(t => !Pro.Locked(t)).ToList();
            int locked = scan.Recommended.Count - open.Count;
            if (open.Count == 0) { Pro.Upsell("Full Optimize Now"); return; }
            var picked = new HashSet<Tweak>(open);
            var cards = open.Select(t => (UIElement)Shared.TweakCard(t, false,
                U.Check(true, on => { if (on) picked.Add(t); else picked.Remove(t); }, null))).ToArray();
            string text = "Score " + scan.Score + "/100. " + open.Count + " recommended changes. Open any of them to see exactly what it changes, and untick the ones you want to skip. Every value is backed up first."
                + (locked > 0 ? " " + locked + " more are part of GarreRo Pro." : "");
            // A long list scrolls inside the dialog instead of pushing its buttons off screen.
            var list = new ScrollViewer { MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = U.RowPanel(cards) };
            if (!Dlg.Confirm("Optimize Now", text, list, "Apply selected")) return;
            var todo = open.Where(picked.Contains).ToList();
            if (todo.Count == 0) return;
            await ApplyAndScan(todo, "Optimize Now");
        }

        // One batch, then a fresh scan, so the score and the recommended list follow.
        internal static async Task ApplyAndScan(List<Tweak> tweaks, string label)
        {
            await Apply(tweaks, label);
            Core.LastScan = await Task.Run(() => ScanResult.Of(Catalog.All));
            Core.RaiseChanged();
        }
    }
}
