using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GarreRo
{
    /// <summary>Pro feature gating. Features explain what unlocks them instead of silently failing.</summary>
    public static class Pro
    {
        /// <summary>Tweaks that stay free even in the free app: one-click essentials people expect out of the box.</summary>
        public static readonly HashSet<string> Starter = new HashSet<string>
        {
            "fps.gamemode", "fps.gamedvr", "fps.powerplan", "fps.gametasks",
            "lat.mouseaccel", "lat.stickykeys", "lat.usbsuspend",
            "sys.delivery", "sys.tips", "sys.noautoreboot"
        };

        /// <summary>Pro licence present and, for trials, not expired.</summary>
        public static bool HasPro
        {
            // A trial counts only while time remains; a non-trial licence has no expiry check
            // here.
            get { var l = License.Current; return l != null && (!l.Trial || l.Left.TotalSeconds > 0); }
        }

        /// <summary>True while a trial licence is active, so the UI can label it.</summary>
        public static bool IsTrial => License.Current != null && License.Current.Trial && License.Current.Left.TotalSeconds > 0;

        /// <summary>Whether this machine has ever received a trial licence.</summary>
        public static bool TrialUsed
        {
            get
            {
                // The stored flag keeps the trial marked as used after the trial licence has been
                // replaced or cleared.
                if (Storage.Read("TrialUsed") == "1") return true;
                var l = License.Current;
                return l != null && l.Trial;
            }               // an active trial counts too
            set { if (value) Storage.Write("TrialUsed", "1"); }
        }

        /// <summary>Whether tweak t is locked for a free user.</summary>
        public static bool Locked(Tweak t)
        {
            // A null tweak is reported as unlocked, so callers never block on a missing tweak.
            if (HasPro || t == null) return false;
            if (Starter.Contains(t.Id)) return false;
            // Any catalog tweak outside Starter is Pro-only; ids not in the catalog are locked
            // only by these suffixes.
            if (Catalog.Get(t.Id) != null) return true;
            return t.Id.EndsWith(".uncap") || t.Id.EndsWith(".display") || t.Id.EndsWith(".gfx");
        }

        /// <summary>How many catalog tweaks a free user cannot apply.</summary>
        public static int LockedCount => HasPro ? 0 : Catalog.All.Count(t => t.Risk != Risk.Unsupported && Locked(t));

        /// <summary>Gate a feature. Returns true if Pro is available; otherwise shows the unlock
        /// card with the given feature named and returns false.</summary>
        public static bool Require(string feature)
        {
            // Returns without showing anything when Pro is active, so callers can gate with a
            // single if.
            if (HasPro) return true;
            Upsell(feature);
            return false;
        }

        /// <summary>Show the unlock card for a named feature.</summary>
        public static void Upsell(string what)
        {
            // A null feature name falls back to a generic sentence instead of naming the feature.
            string msg = (what != null ? what + " is" : "This is") + " part of GarreRo Pro.";
            var list = U.V(6, Features.Select(f => U.Hs(8,
                U.Icon("\uE73E", 11, Theme.Safe), U.T(f, 12.5))).ToArray());
            var content = U.V(10, list,
                U.Sub(TrialUsed ? "Get a license key on the GarreRo Discord, then enter it in Settings → License."
                                : "Try every Pro feature free for 24 hours. No key or card needed, one trial per PC.")
                    .With(t => t.TextWrapping = TextWrapping.Wrap));
            // Both the button label and the action follow TrialUsed, so a machine that already had
            // a trial is sent to get a key instead of offered another trial.
            if (Dlg.Confirm("Unlock GarreRo Pro", msg, content, TrialUsed ? "Get a key on Discord" : "Start 24-hour free trial"))
            {
                if (TrialUsed) Shell.Open("https://discord.vendor.example");
                else StartTrial();
            }
        }

        /// <summary>Start a free trial licence.</summary>
        public static async void StartTrial()
        {
            // Both are assigned inside the progress callback and read only after the await
            // finishes.
            LicenseInfo info = null; string err = null;
            await Dlg.Progress("Starting your free trial", p =>
            {
                p("Contacting the GarreRo license server…");
                info = LicenseOnline.StartTrial(out err);
                return info;
            });
            // Set before checking the result, so a failed trial request also uses up the one trial
            // for this PC.
            TrialUsed = true;
            if (info == null) { if (Dlg.Confirm("Couldn't start the trial", err, null, "Get a key on Discord")) Shell.Open("https://discord.vendor.example"); return; }
            // Installing the licence before raising the change lets listeners see HasPro as true.
            License.Current = info;
            Core.RaiseChanged();
            // "ddd HH:mm" shows only the weekday and time, which is enough for an expiry less than
            // 24 hours away.
            Dlg.Info("GarreRo Pro unlocked", "Your 24-hour free trial has started. Every Pro feature is unlocked on this PC until " + info.ExpiresAt.ToString("ddd HH:mm") + ".");
        }

        /// <summary>A locked section header for any page.</summary>
        public static UIElement LockedCard(string title, string description)
        {
            // Chosen once, when the card is built; the button does not update if a trial starts
            // while the card is shown.
            var btn = TrialUsed
                ? U.Btn("Get a key", () => Shell.Open("https://discord.vendor.example"), "PrimaryButton")
                : U.Btn("Try Pro free for 24 h", StartTrial, "PrimaryButton");
            return U.Card(U.Cols(16, new[] { "Auto", "*", "Auto" },
                new Border().With(t => {
                    t.Width = 40; t.Height = 40; t.CornerRadius = new CornerRadius(10);
                    t.Background = Theme.B("#111216"); t.BorderBrush = Theme.B("#24262C");
                    t.BorderThickness = new Thickness(1);
                    t.Child = U.Icon("\uE72E", 16, Theme.B("#FF8A00")).With(i => { i.HorizontalAlignment = HorizontalAlignment.Center; i.VerticalAlignment = VerticalAlignment.Center; });
                }),
                U.V(2,
                    U.Hs(8, U.T(title, 15).With(t => t.FontWeight = FontWeights.SemiBold), U.Badge("PRO", Theme.B("#FF8A00"))),
                    U.Sub(description).With(t => t.TextWrapping = TextWrapping.Wrap)),
                btn), 20);
        }

        /// <summary>
        /// The tweak count is worked out once, when the class first initializes, and is not updated
        /// if the catalog changes later.
        /// </summary>
        public static readonly string[] Features = new[]
        {
            "Auto Gaming Mode for every game",
            "All " + Catalog.All.Count(t => t.Risk != Risk.Unsupported) + " tweaks and full Optimize Now",
            "FiveM / GTA V FPS uncap and graphics presets",
            "cfx.re join-code server ping",
            "30-minute instant replays and Drive upload for replays",
            "Route Lab (VPN vs direct)",
            "Power plan builder"
        };
    }
}
