using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace GarreRo
{
    public class ServicesPage : Page
    {
        public override string Title => "Services";
        public override string Subtitle => "What starts with Windows and runs in the background";

        public override UIElement Build()
        {
            var root = new StackPanel();
            var apps = SystemItems.StartupItems();
            // Counts the enabled entries against all entries found, so an empty list reads "0 of
            // 0" and the card below says why.
            U.Add(root, U.Section("Startup apps", apps.Count(a => a.Enabled) + " of " + apps.Count + " start when you sign in. Switching one off keeps it installed, and every switch can be undone in Backups"));
            U.Add(root, apps.Count == 0 ? U.Card(U.Sub("No apps start with Windows on this PC.", 12.5), 18)
                                        : U.RowPanel(apps.Select(AppRow).ToArray()), 14);
            U.Add(root, U.Section("Services & tasks", "Background services and scheduled tasks. One that doesn't fit this PC says so, and Windows Update, Defender and core services are never touched"), 28);
            // Only catalog tweaks in the "Services" category appear here. Startup apps come from
            // this PC, not the catalog.
            U.Add(root, U.RowPanel(Catalog.All.Where(t => t.Category == "Services").Select(t => (UIElement)Shared.TweakCard(t)).ToArray()), 14);
            return root;
        }

        UIElement AppRow(StartupItem it)
        {
            var name = U.T(it.Name, 14);
            name.FontWeight = FontWeights.SemiBold;
            var from = U.T(it.Source + " · " + it.Command, 12, Theme.Sub);
            from.TextTrimming = TextTrimming.CharacterEllipsis;
            from.ToolTip = it.Command;
            // The tweak's Id doesn't depend on the on/off flag, so the backup status is found
            // whichever way the switch was last flipped.
            var backup = U.T(Shared.BackupStatus(StartupApps.AsTweak(it, it.Enabled)), 12, Theme.Muted);
            backup.VerticalAlignment = VerticalAlignment.Center;
            return U.Cols(14, new[] { "Auto", "*", "Auto", "Auto" },
                U.AppIcon(null, U.Initials(it.Name), 34), U.V(2, name, from), backup,
                U.Switch(null, it.Enabled, on => Set(it, on)));
        }

        /// <summary>
        /// The switch passes the state it was flipped to. The tweak built for that state is the one
        /// confirmed and applied.
        /// </summary>
        async void Set(StartupItem it, bool on)
        {
            var tw = StartupApps.AsTweak(it, on);
            if (Dlg.Confirm(tw.Name + "?", tw.Description, U.ChangeList(tw), on ? "Turn on" : "Turn off"))
                await Flows.Apply(new List<Tweak> { tw }, tw.Name);
            // Also after a cancel, so the switch shows the real state again.
            Refresh();
        }
    }

    /// <summary>A startup app switched the way Task Manager does it, as a tweak, so the safety
    /// engine backs it up and Backups can put it back.</summary>
    public static class StartupApps
    {
        public static Tweak AsTweak(StartupItem it, bool on)
        {
            // Explorer's 12-byte switch: 2 in the first byte is on, 3 is off.
            var data = new byte[12];
            data[0] = (byte)(on ? 2 : 3);
            // Hive and key keep apart two entries of the same name from different places.
            string id = "startup." + it.ApprovedHive + "." + it.ApprovedKey.Substring(it.ApprovedKey.LastIndexOf('\\') + 1) + "." + it.Name;
            // Build is a lambda, so the RegOp is made only when the engine asks for it. The 12
            // bytes are fixed when the tweak is built.
            return new Tweak
            {
                Id = id, Name = (on ? "Start " : "Don't start ") + it.Name + " with Windows", Category = "Startup", Risk = Risk.Safe,
                Description = on ? it.Name + " starts again when you sign in."
                                 : it.Name + " stays installed and you can still open it yourself. It just won't start when you sign in.",
                Benefit = on ? "" : "A quicker sign-in and less running in the background", Compatibility = "Windows 10 and 11",
                Build = () => new List<TweakOp> { new RegOp(it.ApprovedHive, it.ApprovedKey, it.Name, RegistryValueKind.Binary, data) }
            };
        }
    }
}
