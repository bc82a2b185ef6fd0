/*
 * Finds installed games from four sources: Steam library manifests, Epic's JSON manifests, the
 * Windows uninstall entries of a few publishers, and fixed FiveM and Minecraft folders. Start runs
 * Scan on a background thread. Scan joins every source's entries and matches each one to
 * Games.Known by id, name key or alias. It writes Dir and ExePath onto the known games, keeps the
 * unmatched ones in Extra, sets Ready and posts Updated through Core.Post. Each source gets an
 * entry id from Games.Key of its display name, so the same game seen by two launchers compares
 * equal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace GarreRo
{
    /// <summary>A background scan of the games that the launchers installed.</summary>
    public static class GameLibrary
    {
        /// <summary>
        /// False until the first Scan has finished.
        /// </summary>
        public static bool Ready { get; private set; }
        /// <summary>
        /// Raised through Core.Post at the end of each Scan, and only when there is a subscriber.
        /// </summary>
        public static event Action Updated;
        // Installed games that the catalog doesn't know; Games.All adds them.
        internal static List<GameDef> Extra = new List<GameDef>();

        // Riot, Blizzard, EA and Ubisoft games are found through Windows' uninstall list.
        static readonly string[] Publishers = { "Riot Games", "Blizzard Entertainment", "Electronic Arts", "Ubisoft" };
        /// <summary>
        /// Exact display names of the publishers' own launchers, so that the launchers are not
        /// listed as games.
        /// </summary>
        static readonly string[] Launchers = { "Riot Client", "Battle.net", "EA app", "Origin", "Ubisoft Connect" };

        /// <summary>
        /// Steam's folder comes from the registry and Epic's manifests come from ProgramData. Scan
        /// itself takes both folders as arguments, so it can also be called directly with other
        /// ones.
        /// </summary>
        public static void Start()
        {
            string epic = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Epic\EpicGamesLauncher\Data\Manifests");
            new Thread(() => Scan(SteamDir(), epic)) { IsBackground = true, Name = "game library" }.Start();
        }

        // Reads every launcher, marks the catalog games it found as installed and keeps the rest.
        public static void Scan(string steamDir, string epicDir)
        {
            var found = new List<GameDef>();
            // Each launcher read is wrapped on its own, so an error in one source is logged and
            // the other sources are still read.
            try { found.AddRange(Steam(steamDir)); } catch (Exception e) { Log.Error("library steam", e); }
            try { found.AddRange(Epic(epicDir)); } catch (Exception e) { Log.Error("library epic", e); }
            try { found.AddRange(Installers()); } catch (Exception e) { Log.Error("library installers", e); }
            // Own has no try of its own, unlike the three sources above.
            found.AddRange(Own());

            // Each known game is matched to the first entry that maps to it. Because of the order
            // of found, Steam wins over Epic, Epic wins over the uninstall list, and that wins
            // over Own.
            var hits = new Dictionary<GameDef, GameDef>();
            var extra = new List<GameDef>();
            foreach (var f in found)
            {
                // A match is on the catalog id, or on the entry id equal to the key of the catalog
                // name or of any alias.
                var known = Games.Known.FirstOrDefault(g => g.Id == f.Id || Games.Key(g.Name) == f.Id || g.Aliases.Any(a => Games.Key(a) == f.Id));
                if (known != null) { if (!hits.ContainsKey(known)) hits[known] = f; }
                // The same game in two launchers shows once.
                else if (f.Id != "" && !extra.Any(x => x.Id == f.Id)) extra.Add(f);
            }
            // Every known game is rewritten on each scan, so a game that is no longer found gets
            // null Dir and ExePath.
            foreach (var g in Games.Known)
            {
                GameDef f;
                hits.TryGetValue(g, out f);
                g.Dir = f != null ? f.Dir : null;
                g.ExePath = f != null ? f.ExePath : null;
            }
            // Extra is replaced with a new list rather than cleared and refilled.
            Extra = extra;
            Ready = true;
            // The handler is copied to a local before the null check and the post.
            var h = Updated;
            if (h != null) Core.Post(h);
        }

        // Steam: the libraries in libraryfolders.vdf, and an appmanifest for each installed app.
        public static List<GameDef> Steam(string steamDir)
        {
            var list = new List<GameDef>();
            // With no Steam folder, the result is empty.
            if (steamDir == null) return list;
            // The Steam folder itself is a library. The vdf usually lists it again, which Distinct
            // removes without regard to case.
            var libs = new List<string> { steamDir };
            string vdf = Path.Combine(steamDir, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf)) libs.AddRange(Values(File.ReadAllText(vdf), "path"));
            foreach (var lib in libs.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string apps = Path.Combine(lib, "steamapps");
                if (!Directory.Exists(apps)) continue;
                foreach (var acf in Directory.GetFiles(apps, "appmanifest_*.acf"))
                {
                    string text = File.ReadAllText(acf);
                    // Only the first "name" and "installdir" in each manifest are used.
                    string name = Values(text, "name").FirstOrDefault(), dir = Values(text, "installdir").FirstOrDefault();
                    // 228980 is Steamworks' shared redistributables, not a game.
                    if (name == null || dir == null || Values(text, "appid").FirstOrDefault() == "228980") continue;
                    // installdir is a bare folder name under that library's steamapps\common.
                    dir = Path.Combine(apps, "common", dir);
                    // A manifest without its folder is a game still downloading or half removed.
                    if (Directory.Exists(dir)) list.Add(Entry(name, dir, MainExe(dir)));
                }
            }
            return list;
        }

        // Epic: one JSON .item file per installed app.
        public static List<GameDef> Epic(string manifestDir)
        {
            var list = new List<GameDef>();
            // A missing or null folder gives an empty list.
            if (manifestDir == null || !Directory.Exists(manifestDir)) return list;
            var json = new JavaScriptSerializer();
            foreach (var item in Directory.GetFiles(manifestDir, "*.item"))
            {
                try
                {
                    var m = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(item));
                    object cats;
                    // Engines and plug-ins have manifests too.
                    if (m.TryGetValue("AppCategories", out cats) && cats is IEnumerable && !((IEnumerable)cats).Cast<object>().Contains("games")) continue;
                    string name = Str(m, "DisplayName"), dir = Str(m, "InstallLocation"), exe = Str(m, "LaunchExecutable");
                    if (name == null || dir == null || !Directory.Exists(dir)) continue;
                    // LaunchExecutable is relative to the install folder, and an empty value means
                    // no exe.
                    list.Add(Entry(name, dir, string.IsNullOrEmpty(exe) ? null : Path.Combine(dir, exe)));
                }
                catch (Exception e) { Log.Error("library epic " + Path.GetFileName(item), e); }
            }
            return list;
        }

        static List<GameDef> Installers()
        {
            var list = new List<GameDef>();
            const string path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            // The three uninstall roots are machine-wide 64-bit, machine-wide 32-bit (WOW6432Node)
            // and per-user. A root that doesn't open is skipped.
            foreach (var root in new[] { Registry.LocalMachine.OpenSubKey(path), Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"), Registry.CurrentUser.OpenSubKey(path) })
            {
                if (root == null) continue;
                using (root)
                    foreach (var sub in root.GetSubKeyNames())
                        using (var k = root.OpenSubKey(sub))
                        {
                            // A value that is missing or isn't a string reads as null.
                            string pub = k.GetValue("Publisher") as string, name = k.GetValue("DisplayName") as string;
                            string dir = k.GetValue("InstallLocation") as string, icon = k.GetValue("DisplayIcon") as string;
                            // The publisher is matched by prefix, the launcher by exact display
                            // name. The install folder must exist on disk.
                            if (pub == null || name == null || string.IsNullOrEmpty(dir) || !Publishers.Any(pub.StartsWith) || Launchers.Contains(name) || !Directory.Exists(dir)) continue;
                            // DisplayIcon is often the game's exe, as "path.exe,0".
                            icon = icon != null ? icon.Split(',')[0].Trim('"') : null;
                            // For example, "\"C:\\Games\\x.exe\",0" is split at the comma and
                            // stripped of quotes to give C:\Games\x.exe. It is used only if it
                            // ends in .exe and the file exists.
                            list.Add(Entry(name, dir, icon != null && icon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(icon) ? icon : null));
                        }
            }
            return list;
        }

        // FiveM and Minecraft keep their own folders.
        static IEnumerable<GameDef> Own()
        {
            // FiveM counts only when its exe exists. Minecraft counts when its folder under
            // roaming AppData exists, and it gets no exe.
            if (File.Exists(FiveMLaunch.Exe)) yield return Entry("FiveM", FiveMLaunch.Dir, FiveMLaunch.Exe);
            string mc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
            if (Directory.Exists(mc)) yield return Entry("Minecraft", mc, null);
        }

        static GameDef Entry(string name, string dir, string exe)
        {
            // Exe is the file name without its extension, or null when there is no exe path.
            return new GameDef { Id = Games.Key(name), Name = name, Dir = dir, ExePath = exe, Exe = exe != null ? Path.GetFileNameWithoutExtension(exe) : null };
        }

        // Steam keeps no exe name: the biggest exe at the top of the folder that isn't a helper.
        static string MainExe(string dir)
        {
            // Only the folder's top level is searched. A name containing crash, unins, setup,
            // redist or helper, in any case, is skipped. The largest remaining file wins, and the
            // result is null if none is left.
            return Directory.GetFiles(dir, "*.exe").Where(f => !Regex.IsMatch(Path.GetFileName(f), "crash|unins|setup|redist|helper", RegexOptions.IgnoreCase))
                .OrderByDescending(f => new FileInfo(f).Length).FirstOrDefault();
        }

        // "key"  "value" pairs of Valve's text format; backslashes come doubled.
        static IEnumerable<string> Values(string text, string key)
        {
            // Every match is returned in order, so "path" yields each library. For example, "path"
            // "D:\\Lib" gives D:\Lib. Escaped quotes inside a value are allowed by the pattern but
            // not unescaped.
            return Regex.Matches(text, "\"" + key + "\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"").Cast<Match>().Select(m => m.Groups[1].Value.Replace("\\\\", "\\"));
        }

        static string Str(Dictionary<string, object> m, string key)
        {
            object v;
            // A value that is present but not a string gives null, just like a missing key.
            return m.TryGetValue(key, out v) ? v as string : null;
        }

        static string SteamDir()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    var p = k != null ? k.GetValue("SteamPath") as string : null;
                    // Any failure to read the key or resolve the path gives null, so the Steam
                    // source is skipped.
                    return p != null ? Path.GetFullPath(p) : null;
                }
            }
            catch { return null; }
        }
    }
}
