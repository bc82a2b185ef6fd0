/*
 * Builds the Power page: the Windows power plans with an ACTIVE badge or a Switch to button, a
 * bulk remove for duplicate plans, a Pro plan builder and two cleaner cards. Switching goes
 * through the tweak engine as a tweak with a single op, so Backups can restore the previous plan.
 * Removing duplicates is only logged as an action, since Windows can't bring a deleted plan back.
 * The builder stores the dialog's choices in local variables through callbacks, builds the plan
 * inside a progress dialog, then switches to it by the same backed-up path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GarreRo
{
    public class PowerPage : Page
    {
        public override string Title => "Power";
        public override string Subtitle => "Power plans, your own plan, and the cleaner";

        public override UIElement Build()
        {
            var page = new StackPanel();
            string error;
            // On failure the out error is set, and a card showing it replaces the plan rows.
            var plans = PowerPlans.List(out error);
            // These are the plans the remove button deletes, and their rows get a DUPLICATE badge.
            var extra = PowerPlans.Duplicates(plans);

            // The button only exists when there are duplicates. The suffix is dropped for exactly
            // one: 1 gives "Remove 1 duplicate" and 2 gives "Remove 2 duplicates".
            page.Children.Add(U.Section("Power plans", "Switching plans is backed up, so Backups can put the old one back",
                extra.Count > 0 ? U.Ghost("Remove " + extra.Count + " duplicate" + (extra.Count == 1 ? "" : "s"), () => RemoveDuplicates(extra), "\uE74D") : null));
            if (error != null)
                U.Add(page, U.Card(U.Sub("Power plans can't be read on this PC: " + error, 12.5), 18), 14);
            else
                U.Add(page, U.RowPanel(plans.Select(p => PlanRow(p, extra.Contains(p))).ToArray()), 14);

            var build = U.Btn("Build a plan", () => BuildPlan(plans), "PrimaryButton", "\uE710");
            // Disabled with no plans, because BuildPlan falls back to plans[0] as its source.
            build.IsEnabled = plans.Count > 0;
            U.Add(page, U.Card(U.Cols(16, new[] { "*", "Auto" },
                U.V(4, U.Hs(8, U.H("Build your own plan", 15), Pro.HasPro ? null : U.Badge("PRO", Theme.Orange)),
                    U.Sub("Start from any plan, set how low the CPU may clock, keep USB and PCI Express awake, and choose when the PC sleeps. The new plan becomes your active one.", 12.5)),
                build), 18), 14);

            U.Add(page, U.Section("Cleaner", "Frees disk space from caches and leftovers. Each clean says what it removed"), 28);
            // Unlike the temp clean, the shader reset passes a description and an extra true
            // argument to Flows.Maintenance.
            U.Add(page, U.Flow(380,
                CleanCard("Temporary files", "Files older than a day in your temp folder and Windows' one. Files that are still in use are skipped.",
                    "Clean", () => Flows.Maintenance("Clean temporary files", null, Maintenance.CleanTemp)),
                CleanCard("Shader cache", "Deletes " + Vendor.ShaderCacheText + ". Games rebuild them on their next start, so the first match may load longer.",
                    "Reset", () => Flows.Maintenance("Reset shader cache", "Deletes " + Vendor.ShaderCacheText + ". They're rebuilt automatically.", Maintenance.ClearShaderCache, true))), 14);
            return page;
        }

        UIElement PlanRow(PowerPlan p, bool duplicate)
        {
            // Cast to FrameworkElement so both branches share a type and the alignment can be set
            // once.
            var right = p.Active ? (FrameworkElement)U.Badge("ACTIVE", Theme.Safe) : U.Ghost("Switch to", () => SwitchTo(p));
            right.VerticalAlignment = VerticalAlignment.Center;
            return U.Cols(14, new[] { "*", "Auto" },
                U.V(2, U.Hs(8, U.T(p.Name, 14), duplicate ? U.Badge("DUPLICATE", Theme.Caution) : null), U.Mono(p.Guid, 11, Theme.Muted)),
                right);
        }

        static UIElement CleanCard(string title, string text, string button, Action run)
        {
            return U.Card(U.V(10, U.H(title, 15), U.Sub(text, 12.5), U.Ghost(button, run, "\uE74D")), 18);
        }

        // U.Dropdown's (key, label) options from key, label, key, label…
        static List<KeyValuePair<string, string>> Pairs(params string[] a)
        {
            var list = new List<KeyValuePair<string, string>>();
            // Consecutive strings are paired, and a trailing odd one is ignored. ("5","5%","50")
            // gives only the pair (5, 5%).
            for (int i = 0; i + 1 < a.Length; i += 2) list.Add(new KeyValuePair<string, string>(a[i], a[i + 1]));
            return list;
        }

        async void SwitchTo(PowerPlan p)
        {
            // A one-change batch of the engine's active-plan op, so Backups lists it and can put
            // the plan from before back.
            var tw = new Tweak
            {
                Id = "power.plan", Name = "Power plan: " + p.Name, Category = "FPS", Risk = Risk.Safe,
                Description = "Makes " + p.Name + " the active power plan.", Benefit = "", Compatibility = "",
                Build = () => new List<TweakOp> { new PowerPlanOp(p.Guid, p.Name) }
            };
            // Every switch uses the same tweak id "power.plan", and its name carries the plan name
            // shown in Backups.
            await Flows.Apply(new List<Tweak> { tw }, tw.Name);
        }

        void RemoveDuplicates(List<PowerPlan> extra)
        {
            var list = U.V(4, extra.Select(p => (UIElement)U.Mono(p.Name + "  ·  " + p.Guid, 11)).ToArray());
            // Cancelling returns before any plan is touched.
            if (!Dlg.Confirm("Remove duplicate plans?", "These plans have the same name as another plan. The active plan, or else the first of each name, stays. Windows can't bring a removed plan back.", list, "Remove", true))
                return;
            var failed = new List<string>();
            var removed = new List<string>();
            foreach (var p in extra)
            {
                // Each delete stands alone: a failure records its message and the loop goes on
                // with the rest.
                string err = PowerPlans.Delete(p);
                if (err != null) failed.Add(p.Name + ": " + err);
                else removed.Add(p.Name + " " + p.Guid);
            }
            // The log lists only the plans that are really gone.
            if (removed.Count > 0) Core.Backups.AddAction("Duplicate power plans removed", string.Join(", ", removed));
            if (failed.Count > 0) Dlg.Info("Some plans weren't removed", string.Join("\n", failed));
            // Rebuilds the list so the removed rows and the duplicate button go away.
            Refresh();
        }

        async void BuildPlan(List<PowerPlan> plans)
        {
            // Without Pro this stops here.
            if (!Pro.Require("Power plan builder")) return;
            var name = U.Input("GarreRo Gaming", 240);
            // The defaults are the active plan as the source (or the first plan if none is
            // active), 100% minimum CPU, Never for sleep, and both power savings off.
            string from = (plans.FirstOrDefault(p => p.Active) ?? plans[0]).Guid, cpu = "100", sleep = "0";
            bool usbOff = true, pcieOff = true;
            var body = U.V(2,
                U.OptionRow("Name", "How it shows in Windows' power options.", U.WithPlaceholder(name, "Plan name")),
                U.OptionRow("Start from", "Every setting not below is copied from this plan.",
                    U.Dropdown(plans.Select(p => new KeyValuePair<string, string>(p.Guid, p.Name)), from, v => from = v, 240)),
                U.OptionRow("Minimum processor state", "100% keeps the CPU at full clock between frames. Lower saves power.",
                    U.Dropdown(Pairs("5", "5%", "50", "50%", "100", "100%"), cpu, v => cpu = v, 240)),
                U.OptionRow("USB selective suspend off", "Mice, headsets and controllers are never put to sleep.", U.Switch(null, usbOff, v => usbOff = v)),
                U.OptionRow("PCI Express power saving off", "The GPU and NVMe links stay at full speed.", U.Switch(null, pcieOff, v => pcieOff = v)),
                U.OptionRow("Sleep after", "While the PC is plugged in.",
                    U.Dropdown(Pairs("0", "Never", "15", "15 minutes", "30", "30 minutes", "60", "1 hour"), sleep, v => sleep = v, 240)));
            // The form only accepts a name that isn't blank once trimmed. Cancelling builds
            // nothing.
            if (!Dlg.Form("Build a power plan", "A copy of the plan you start from, with these settings for when the PC is plugged in.", body, "Build and switch",
                () => name.Text.Trim().Length > 0, 620)) return;

            string title = name.Text.Trim(), guid;
            try
            {
                // The build runs inside the progress dialog and returns the new plan's GUID.
                guid = await Dlg.Progress("Building " + title, p =>
                {
                    p("Copying the plan and writing its settings…");
                    return PowerPlans.Build(title, from, int.Parse(cpu), usbOff, pcieOff, int.Parse(sleep));
                });
            }
            catch (Exception e) { Log.Error("power plan builder", e); Dlg.Info("Couldn't build the plan", e.Message); return; }
            // The new plan is switched to through SwitchTo, so the change is backed up like any
            // manual switch.
            SwitchTo(new PowerPlan { Guid = guid, Name = title });
        }
    }
}
