/*
 * Builds the settings page as four stacked sections: license, in-game overlay, app switches, and
 * help with updates. Each control writes straight into Core.Settings and saves on every change.
 * The overlay controls also redraw a local preview through one shared paint closure, and corner
 * and style changes go through OverlayChanged. The update button runs a check and then an install,
 * each inside a progress dialog, and exits the app once an install succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarreRo
{
    public class SettingsPage : Page
    {
        public override string Title => "Settings";
        public override string Subtitle => "Your license, the in-game overlay and how GarreRo runs";

        public override UIElement Build()
        {
            var root = new StackPanel();
            U.Add(root, U.Section("License", "Pro unlocks every tweak, Auto Gaming Mode and the Pro tools"));
            U.Add(root, LicenseCard(), 14);
            U.Add(root, U.Section("In-game overlay", "FPS, 1% lows, temperatures and ping in a corner of your screen. It's a see-through window on top of the game; nothing is injected into it"), 28);
            U.Add(root, OverlayCard(), 14);
            U.Add(root, U.Section("App", null), 28);
            U.Add(root, AppRows(), 14);
            U.Add(root, U.Section("Help & updates", "You have GarreRo " + Updater.CurrentText), 28);
            // Updater.Status is read once, when Build runs, so this text shows the last result
            // known then, or the fallback while it is null.
            U.Add(root, U.Card(U.V(12,
                U.Sub(Updater.Status ?? "GarreRo looks for updates on its own while automatic checks are on.", 12.5),
                U.Hs(10, U.Btn("Check for updates", CheckUpdates, "PrimaryButton", "\uE895"),
                         U.Ghost("Report a problem", Reporter.AskUser, "\uE8BD"))), 18), 14);
            return root;
        }

        static UIElement LicenseCard()
        {
            var l = License.Current;
            string plan, detail;
            if (Pro.IsTrial)
            {
                plan = "GarreRo Pro · free trial";
                // Hours come from TotalHours truncated, and minutes from the 0–59 Minutes part: 26
                // hours 5 minutes left reads "26 h 5 min left", and a day and a half reads "36 h 0
                // min left".
                detail = (int)l.Left.TotalHours + " h " + l.Left.Minutes + " min left. Enter a key to keep Pro after it ends.";
            }
            else if (Pro.HasPro)
            {
                plan = "GarreRo Pro";
                // The name prefix is dropped when Name is null or empty, and an Expires of 0 marks
                // a key with no end, so an unnamed key with Expires 0 reads just "Never ends".
                detail = (string.IsNullOrEmpty(l.Name) ? "" : "Licensed to " + l.Name + " · ")
                       + (l.Expires == 0 ? "Never ends" : "Ends " + Fmt.When(l.ExpiresAt));
            }
            else
            {
                plan = "GarreRo Free";
                detail = Pro.Starter.Count + " starter tweaks and every free tool. A license key unlocks the rest.";
            }
            var name = U.T(plan, 15);
            name.FontWeight = FontWeights.SemiBold;
            // Only a true result from Activation.Show raises Core.RaiseChanged; a cancelled entry
            // raises nothing.
            return U.Card(U.Cols(16, new[] { "*", "Auto" },
                U.V(4, U.Hs(8, name, Pro.HasPro ? U.Badge(Pro.IsTrial ? "TRIAL" : "PRO", Theme.Orange) : null), U.Sub(detail, 12.5)),
                U.Btn("Enter a key", () => { if (Activation.Show(null)) Core.RaiseChanged(); }, "PrimaryButton", "\uE8D7")), 20);
        }

        static UIElement OverlayCard()
        {
            var s = Core.Settings;
            var preview = new Border
            {
                Height = 170, CornerRadius = new CornerRadius(10), Padding = new Thickness(12), ClipToBounds = true,
                Background = new LinearGradientBrush(Theme.C("#FF2B3340"), Theme.C("#FF0B0D12"), 90)
            };
            // The sample numbers in the chosen look, in the chosen corner, as the game would show them.
            Action paint = () =>
            {
                var rows = new StackPanel();
                Overlay.Fill(rows, true);
                var panel = OverlayWindow.Panel(rows);
                // A null corner falls back to "tr". A code ending in "l" sits left and any other
                // sits right; one starting with "t" sits top and any other sits bottom. So "bl"
                // gives bottom left, and an unknown "x" gives bottom right.
                string corner = s.OverlayCorner ?? "tr";
                panel.HorizontalAlignment = corner.EndsWith("l") ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                panel.VerticalAlignment = corner.StartsWith("t") ? VerticalAlignment.Top : VerticalAlignment.Bottom;
                preview.Child = panel;
            };
            paint();

            var corners = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("tl", "Top left"), new KeyValuePair<string, string>("tr", "Top right"),
                new KeyValuePair<string, string>("bl", "Bottom left"), new KeyValuePair<string, string>("br", "Bottom right") };
            // A missing list is created and stored back into Settings first, so the check boxes
            // below edit the very list that gets saved.
            var items = s.OverlayItems ?? (s.OverlayItems = new List<string>());
            var checks = Overlay.Items.Select(it => (UIElement)U.Check(items.Contains(it.Key), on =>
            {
                if (on) items.Add(it.Key); else items.Remove(it.Key);
                Core.SaveSettings();
                paint();
            }, U.T(it.Value, 12.5)));

            // The first switch hands its change to Overlay.Toggle without using the switch value.
            // The style dropdown starts at OverlayWindow.Look rather than at the stored
            // OverlayStyle.
            var optionRows = U.V(0,
                U.OptionRow("Show the overlay", "Stats in the corner you pick below, on top of your game.", U.Switch(null, s.OverlayEnabled, on => Overlay.Toggle())),
                U.OptionRow("Only while a game runs", "Shows up when Gaming Mode sees your game, or while recording.", U.Switch(null, s.OverlayOnlyInGame, on =>
                {
                    s.OverlayOnlyInGame = on;
                    Core.SaveSettings();
                    Overlay.Update();
                })),
                U.OptionRow("Corner", null, U.Dropdown(corners, s.OverlayCorner ?? "tr", v => { s.OverlayCorner = v; OverlayChanged(paint); }, 200)),
                U.OptionRow("Style", null, U.Dropdown(OverlayWindow.Styles, OverlayWindow.Look, v => { s.OverlayStyle = v; OverlayChanged(paint); }, 260)),
                U.V(8, U.T("What it shows", 13.5), U.Flow(130, checks, 5, 8)).With(v => v.Margin = new Thickness(0, 8, 0, 8)));
            return U.Card(U.Cols(24, new[] { "*", "320" }, optionRows, U.V(8, U.Label("Preview"), preview)), 20);
        }

        // The overlay window takes its corner and look when it is made, so a showing one is made again.
        static void OverlayChanged(Action paint)
        {
            Core.SaveSettings();
            paint();
            if (!Overlay.Showing) return;
            // Update runs once with the flag off and once with it back on, so the showing window
            // is made again from the saved settings; the flag ends true, as it was while the
            // overlay showed.
            Core.Settings.OverlayEnabled = false;
            Overlay.Update();
            Core.Settings.OverlayEnabled = true;
            Overlay.Update();
        }

        static UIElement AppRows()
        {
            var s = Core.Settings;
            // Every switch made by row runs its setter before Core.SaveSettings, so the save holds
            // the new value; extra work such as Activity.Update sits inside the setter.
            Func<string, string, bool, Action<bool>, UIElement> row = (title, desc, on, set) =>
                U.OptionRow(title, desc, U.Switch(null, on, v => { set(v); Core.SaveSettings(); }));
            var ping = U.Input(s.PingHost, 220);
            // The text is trimmed and saved on every keystroke, so surrounding spaces are never
            // stored. The monitor reads PingHost on each sample and sends no ping while it is
            // empty or white space.
            ping.TextChanged += delegate { s.PingHost = ping.Text.Trim(); Core.SaveSettings(); };
            return U.RowPanel(
                row("Check for updates automatically", "Looks for a new version in the background every few hours.", s.AutoUpdateCheck, v => s.AutoUpdateCheck = v),
                row("Show on Discord", "Your Discord status shows the game you're playing and what GarreRo is doing.", s.DiscordPresence, v =>
                {
                    s.DiscordPresence = v;
                    Activity.Update();
                }),
                row("Keep running in the tray", "Closing the window keeps Gaming Mode working from the tray.", s.MinimizeToTray, v => s.MinimizeToTray = v),
                row("Start with Windows", "Starts in the tray when you sign in, so Gaming Mode is ready for your first game.", s.StartWithWindows, v =>
                {
                    s.StartWithWindows = v;
                    // As at start: only the installed copy registers itself (with the Apps list
                    // entry too); a copy run from Downloads gets it once installed.
                    if (Installer.RunningInstalled)
                    {
                        // Register runs for both on and off, after the flag is set, and the row
                        // helper still saves the flag when Register throws; the error is only
                        // logged.
                        try { Installer.Register(); }
                        catch (Exception e) { Log.Error("register", e); }
                    }
                }),
                row("Restore point before changes", "Makes a Windows restore point before each batch of tweaks, a second safety net next to Backups.", s.RestorePointBeforeBatch, v => s.RestorePointBeforeBatch = v),
                U.OptionRow("Ping target", "The live ping, jitter and loss are measured to this address. Your game server's address gives numbers closest to your game.",
                    U.WithPlaceholder(ping, "1.1.1.1")));
        }

        /// <summary>
        /// Updater.Check(true) runs inside the progress dialog, and its Status becomes the dialog
        /// text. Available is null when there is nothing to install, and then only the status is
        /// shown.
        /// </summary>
        async void CheckUpdates()
        {
            await Dlg.Progress("Checking for updates", p => { Updater.Check(true); return Updater.Status; });
            var u = Updater.Available;
            if (u == null) { Dlg.Info("Check for updates", Updater.Status, null, true); return; }
            if (!Dlg.Confirm("Update GarreRo", Updater.Status, string.IsNullOrEmpty(u.Notes) ? null : U.T(u.Notes, 12.5, Theme.Sub, true), "Install and restart")) return;
            // Install returns null on success or an error message otherwise; the message is shown
            // instead of exiting.
            string err = await Dlg.Progress("Installing GarreRo " + u.Version, p => Updater.Install());
            // The new version is already starting; this copy makes way for it.
            if (err == null) Host.ExitApp();
            else Dlg.Info("Couldn't update GarreRo", err);
        }
    }
}
