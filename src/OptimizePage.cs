/*
 * Builds the Optimize page from the last scan: a score card with Optimize Now and Scan PC, a card
 * for each profile, and the scan's recommended tweaks with checkboxes. Tweaks Pro locks are left
 * out of the list and only counted into one Pro card. Unticked tweak ids go into the skipped set,
 * which Build reads every time it runs. Apply selected takes the recommended tweaks that are
 * neither locked nor skipped. The active profile's card applies that profile's supported,
 * not-yet-applied tweaks once the user has confirmed the list of changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GarreRo
{
    public class OptimizePage : Page
    {
        public override string Title => "Optimize";
        public override string Subtitle => "Your score, your profile, and the tweaks worth applying";

        // The recommended tweaks the user unticked; every other one starts ticked.
        readonly HashSet<string> skipped = new HashSet<string>();

        public override UIElement Build()
        {
            var page = new StackPanel();
            var scan = Core.LastScan;
            // The cases are checked in order: no scan, then zero recommended, then a count. That
            // count includes locked tweaks, so 5 recommended with 2 of them locked still reads "5
            // recommended optimizations available".
            string hint = scan == null ? "Run a scan to calculate your optimization score."
                : scan.Recommended.Count == 0 ? "All recommended optimizations are in place."
                : scan.Recommended.Count + " recommended optimizations available. Tick the ones you want below, or let Optimize Now go through them all.";
            var left = U.V(10,
                U.H(scan != null ? "Score " + scan.Score + "/100" : "Ready to scan", 22),
                U.Sub(hint, 12.5),
                U.Hs(10, U.Tip(U.Btn("Optimize Now", Flows.OptimizeNow, "PrimaryButton", "\uE945"), "Scans, then shows every change for you to review before applying."),
                    U.Ghost("Scan PC", async () => await Flows.Scan(), "\uE721")));
            left.VerticalAlignment = VerticalAlignment.Center;
            // Without a scan the ring gets null rather than 0, so no score is drawn.
            page.Children.Add(U.Card(U.Cols(24, new[] { "Auto", "*" }, Shared.ScoreRing(scan != null ? scan.Score : (int?)null, 120), left), 22));

            U.Add(page, U.Section("Profiles", "Pick what matters most. Gaming Mode uses it for every game that has no profile of its own."), 28);
            U.Add(page, U.Flow(280, Core.Profiles.All.Select(ProfileCard), 4, 14), 14);

            // As in Optimize Now, a free user can pick the starter tweaks; the rest are Pro.
            var open = scan != null ? scan.Recommended.Where(t => !Pro.Locked(t)).ToList() : new List<Tweak>();
            // Example: 9 recommended and 3 unlocked gives 6 locked, which go into the Pro card
            // below instead of the list.
            int locked = scan != null ? scan.Recommended.Count - open.Count : 0;
            var apply = U.Btn("Apply selected", ApplySelected, "PrimaryButton", "\uE73E");
            // With no scan, open is empty, so the button is disabled as well.
            apply.IsEnabled = open.Count > 0;
            U.Add(page, U.Section("Recommended tweaks", "From your last scan. Each one is backed up first and can be undone in Backups.", apply), 28);
            // A box starts ticked unless its id is in skipped, and toggling it adds or removes
            // that id. Ticks are keyed by id, so they still apply to a later scan that recommends
            // the same tweaks.
            if (open.Count > 0)
                U.Add(page, U.RowPanel(open.Select(t => (UIElement)Shared.TweakCard(t, false,
                    U.Check(!skipped.Contains(t.Id), on => { if (on) skipped.Remove(t.Id); else skipped.Add(t.Id); }, null))).ToArray()), 14);
            else if (locked == 0)
                U.Add(page, U.Card(U.Sub(scan == null ? "Scan your PC to see which tweaks fit it." : "Nothing left to recommend. Your PC is tuned.", 12.5), 18), 14);
            // If every recommended tweak is locked, neither the list nor the placeholder card is
            // shown, only this Pro card.
            if (locked > 0)
                U.Add(page, Pro.LockedCard(locked + " more recommended " + (locked == 1 ? "tweak" : "tweaks"), "Part of GarreRo Pro. The Tweaks page shows exactly what each one changes."), 12);
            return page;
        }

        UIElement ProfileCard(Profile p)
        {
            bool active = p.Id == Core.Settings.ActiveProfile;
            // The display name is the text before the first '·', trimmed. "Esports · low latency"
            // becomes "Esports", and a name with no '·' is kept whole.
            string name = p.Name.Split('·')[0].Trim();
            UIElement action;
            if (!active) action = U.Ghost("Use this profile", () =>
            {
                Core.Settings.ActiveProfile = p.Id;
                // The choice is saved before the change event is raised, so anything that reacts
                // to it already reads the new setting.
                Core.SaveSettings();
                Core.RaiseChanged();
            });
            else
            {
                var todo = ToApply(p);
                // The label's count is taken at build time, and the click recomputes the list. The
                // three outcomes are: nothing left, only Pro tweaks left, or some tweaks that can
                // be applied.
                int open = todo.Count(t => !Pro.Locked(t));
                action = todo.Count == 0 ? (UIElement)U.T("All its tweaks are in place", 12.5, Theme.Safe)
                    : open == 0 ? U.Ghost("Its remaining tweaks are Pro", () => Pro.Upsell(name + " profile"))
                    : U.Btn("Apply profile · " + open + (open == 1 ? " tweak" : " tweaks"), async () =>
                    {
                        // As everywhere else, the exact changes are shown before anything is applied.
                        var pick = ToApply(p).Where(t => !Pro.Locked(t)).ToList();
                        // Nothing is applied unless the user confirms, and the confirm dialog
                        // lists exactly the tweaks in pick.
                        if (Dlg.Confirm(name + " profile", "Every value is backed up first, so you can undo it in Backups.", U.ChangeList(pick), "Apply"))
                            await Flows.ApplyAndScan(pick, name + " profile");
                    }, "PrimaryButton");
            }
            var card = U.Card(U.V(8,
                U.Hs(8, U.H(name, 15), active ? U.Badge("ACTIVE", Theme.Safe) : null),
                U.Sub(p.Description, 12.5),
                action), 18);
            if (active) U.MarkSelected(card);
            return card;
        }

        // The profile's catalog tweaks that this PC supports and that aren't on yet. Read again
        // on the click, so a tweak turned on elsewhere meanwhile isn't applied twice.
        static List<Tweak> ToApply(Profile p)
        {
            // Ids that Catalog.Get returns null for are dropped. So are tweaks with a support
            // issue and tweaks that are already applied.
            return p.Tweaks.Select(Catalog.Get).Where(t => t != null && t.SupportIssue() == null && !t.IsApplied()).ToList();
        }

        async void ApplySelected()
        {
            // Reads Core.LastScan at click time and drops locked and unticked tweaks. The button
            // is only enabled when a scan had unlocked tweaks.
            var pick = Core.LastScan.Recommended.Where(t => !Pro.Locked(t) && !skipped.Contains(t.Id)).ToList();
            // Reached when every box is unticked, and nothing is applied.
            if (pick.Count == 0) { Dlg.Info("Nothing selected", "Tick the tweaks you want, then apply them."); return; }
            await Flows.ApplyAndScan(pick, "Selected optimizations");
        }
    }
}
