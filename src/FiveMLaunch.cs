/*
 * Builds the Games page's two FiveM cards from FiveM's own files: a launch card with the update
 * channel and GTA V folder, and a crosshair card with the reticle settings. Both cards return null
 * when FiveM.exe is missing from the local app data folder. Each value comes from Read, and is
 * read only when a card is built, so a refresh is what shows new values.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;

namespace GarreRo
{
    /// <summary>The Games page's FiveM launch card.</summary>
    public static class FiveMLaunch
    {
        internal static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM"); } }
        internal static string Exe { get { return Path.Combine(Dir, "FiveM.exe"); } }

        // A "name=value" or "seta name value" line of one of FiveM's own files, or null.
        internal static string Read(string file, string pattern)
        {
            if (!File.Exists(file)) return null;
            // Multiline lets ^ and $ match at each line, and only the first match counts. With
            // Windows line ends, (.*) also takes the trailing \r, which Trim removes:
            // "UpdateChannel = canary\r" gives "canary". A missing file or no match gives null.
            var m = Regex.Match(File.ReadAllText(file), pattern, RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        public static UIElement Card(Action refresh)
        {
            if (!File.Exists(Exe)) return null;
            // CitizenFX.ini holds FiveM's update channel and where it found GTA V.
            string ini = Path.Combine(Dir, @"FiveM.app\CitizenFX.ini");
            // The channel and GTA V path are each read with their own full read of the file. An
            // empty or missing value is shown as the text below, not left blank.
            string channel = Read(ini, @"^\s*UpdateChannel\s*=(.*)$"), gta = Read(ini, @"^\s*IVPath\s*=(.*)$");
            bool running = Games.IsRunning("fivem");
            // The card is rebuilt once FiveM has started, so the button shows it running.
            var launch = U.Btn(running ? "FiveM is running" : "Launch FiveM", () => { Shell.Open(Exe); refresh(); }, "PrimaryButton", "\uE768");
            // Disabled while a fivem process runs, so it can't be launched a second time from
            // here.
            launch.IsEnabled = !running;
            return U.Card(U.V(12,
                U.Section("Launch FiveM", "Gaming Mode picks FiveM up as soon as it starts and puts everything back when you quit.", launch),
                U.RowPanel(
                    U.OptionRow("Update channel", "From FiveM's CitizenFX.ini. Change it in FiveM's settings.", U.T(string.IsNullOrEmpty(channel) ? "production" : channel, 13, Theme.Text), false, 170),
                    U.OptionRow("GTA V folder", "The GTA V install FiveM runs on.", U.T(string.IsNullOrEmpty(gta) ? "Not chosen yet: FiveM asks on its first start" : gta, 12.5, Theme.Text, true), false, 170))), 20);
        }
    }

    /// <summary>The Games page's FiveM crosshair card.</summary>
    public static class Crosshair
    {
        public static UIElement Card(Action refresh)
        {
            if (!File.Exists(FiveMLaunch.Exe)) return null;
            // FiveM keeps GTA's reticle settings as console variables in fivem.cfg.
            string cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"CitizenFX\fivem.cfg");
            // The optional quote takes both seta profile_reticule 2 and seta profile_reticule "2".
            // Only the leading digits are kept, and a null shows "Game default".
            string kind = FiveMLaunch.Read(cfg, @"^\s*seta\s+profile_reticule\s+""?(\d+)");
            string size = FiveMLaunch.Read(cfg, @"^\s*seta\s+profile_reticuleSize\s+""?(\d+)");
            return U.Card(U.V(12,
                U.Section("Crosshair", "FiveM draws GTA V's reticle, and some servers hide it. Change it in FiveM under Settings → Display, or in the F8 console with profile_reticule and profile_reticuleSize.",
                    U.Ghost("Read again", refresh, "\uE72C")),
                U.RowPanel(
                    U.OptionRow("Reticle", "profile_reticule in fivem.cfg", U.T(kind ?? "Game default", 13, Theme.Text), false, 170),
                    U.OptionRow("Reticle size", "profile_reticuleSize, 0 to 10", U.T(size ?? "Game default", 13, Theme.Text), false, 170))), 20);
        }
    }
}
