/*
 * Builds the Tweaks page: a row of category tabs with applied counts, an optional Pro banner, and
 * the cards of the selected category or the custom-tweak tab. The only state is the selected tab
 * index, which Focus, the tab callback and Build all share. Build reads it on every call, so a
 * change takes effect when the page is built again, which the tab callback does through Refresh.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace GarreRo
{
    /* ================== TWEAKS ================== */
    public class TweaksPage : Page
    {
        /// <summary>
        /// Index into the tab labels; 0 to 7 map to catalog categories by position, and 8
        /// (cats.Length) is the Custom tab.
        /// </summary>
        int category = 0;
        public override string Title => "Tweaks";
        public override string Subtitle => "Every optimization by category, with its exact registry/power change";

        public void Focus(Tweak t)
        {
            // IndexOf returns -1 for an unknown category, so the current tab is kept rather than
            // set to an invalid index.
            int i = Array.IndexOf(Catalog.Categories, t.Category);
            if (i >= 0) category = i;
        }

        public override UIElement Build()
        {
            var p = new StackPanel();
            var cats = new[] { "FPS", "Input latency", "CPU", "GPU", "Network", "Background", "Services & tasks", "Privacy" };
            // Counts only tweaks with no support issue; with 7 supported CPU tweaks, 3 of them
            // applied, the label reads "CPU  3/7". The lambda's index picks Catalog.Categories by
            // position, so that array must line up with cats.
            var labels = cats.Select((l, i) => { var all = Catalog.All.Where(t => t.Category == Catalog.Categories[i] && t.SupportIssue() == null).ToList(); return $"{l}  {all.Count(t => t.IsApplied())}/{all.Count}"; })
                .Concat(new[] { $"Custom  {CustomTweaks.All.Count}" })
                .ToArray();
            // Selecting a tab stores its index and rebuilds, so Build reads the new value.
            var seg = U.Seg(labels, category, i => { category = i; Refresh(); });
            if (!Pro.HasPro)
            {
                p.Add(U.Card(U.Cols(14, new[] { "*", "Auto" },
                    U.V(2, U.T($"GarreRo Free: {Pro.Starter.Count} starter tweaks included", 13.5).With(t => { t.FontWeight = FontWeights.SemiBold; }),
                    U.Sub($"{Pro.LockedCount} more tweaks are marked Pro. You can still open each one to see exactly what it changes.")),
                    Pro.TrialUsed ? U.Btn("Get Pro", () => Shell.Open("https://community.example"), "PrimaryButton")
                                  : U.Btn("Try Pro free for 24 h", Pro.StartTrial, "PrimaryButton")), 20), 14);
            }
            // The extra 12 spacing applies only when the Pro banner sits above the tabs.
            p.Add(seg, !Pro.HasPro ? 12 : 0);
            // The total excludes only tweaks marked Unsupported, so it can differ from the per-tab
            // figures, which use SupportIssue.
            p.Add(U.Sub("Numbers show active / available on this PC · " + Catalog.All.Count(t => t.Risk != Risk.Unsupported) + " tweaks in total", 11.5), 8);
            // The Custom tab has its own builder and skips the category blurb and cards.
            if (category == cats.Length)
            {
                CustomTweaks.BuildTab(p, Refresh);
                return p;
            }
            string cat = Catalog.Categories[category];
            // Any category matching none of these strings gets the background-activity text.
            string blurb = cat == "FPS" ? "Windows gaming configuration, power management and background workload."
                        : cat == "Latency" ? "Legitimate system settings for mouse, keyboard, controller and USB responsiveness. Nothing is injected into games."
                        : cat == "CPU" ? "Reversible scheduling and power-management options. GarreRo never disables cores, security features or Windows components."
                        : cat == "GPU" ? "Only settings your GPU and driver support are applied. Driver settings for each game (NVIDIA, AMD or Intel) are on the Games page."
                        : cat == "Network" ? "Adapter settings appear only when your network driver exposes them."
                        : cat == "Services" ? "Services that only start after a restart, and scheduled tasks. Only services and tasks that exist on this PC are listed, and Windows Update, Defender and core services are never touched."
                        : cat == "Privacy" ? "Data collection, tracking and cloud features. Mostly privacy wins with little performance effect, and every one is reversible."
                        : "Background activity Windows runs on its own: telemetry, tips, update seeding, error reporting. Security features, Windows Update and time sync are never touched.";
            p.Add(U.Sub(blurb, 13), 14);
            // Unlike the tab counts, this list is not filtered by support, so every tweak in the
            // category gets a card.
            var list = Catalog.All.Where(t => t.Category == cat).ToList();
            p.Add(U.RowPanel(list.Select(t => (UIElement)Shared.TweakCard(t)).ToArray()), 6);
            // The driver card needs detected hardware; its text depends on whether the vendor is
            // NVIDIA.
            if (cat == "GPU" && Core.Hw != null)
            {
                p.Add(U.Card(U.V(8,
                    U.H(Vendor.AppName, 15),
                    U.Sub(Vendor.Nvidia
                        ? "The NVIDIA tweaks above change the driver's Global settings, the same ones as NVIDIA Control Panel → Manage 3D settings. Each one is backed up and can be switched off again. Per-game settings and the recommended values for each game are on the Games page. Setting IDs courtesy of NVIDIA Profile Inspector (jdoe, MIT licence)."
                        : "Driver settings live in your graphics driver's own app, which GarreRo doesn't write to (that keeps your driver safe). The Games page lists the recommended values for each game and GPU. Apply them there in about a minute.", 12.5).With(t => t.TextWrapping = TextWrapping.Wrap),
                    U.Ghost(Vendor.OpenLabel, () => Vendor.Open(), "\uE8A7")), 18), 12);
            }
            return p;
        }

        public static void OpenNvcp()
        {
            // Opens whatever Vendor.Open resolves to, whichever GPU vendor is detected.
            Vendor.Open();
        }
    }
}
