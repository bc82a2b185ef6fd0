/*
 * Matches running processes to known games and picks the settings that go with them. A process
 * matches through IsMatch, then MatchesName, then Like, and Games.IsRunning and Gaming Mode both
 * use this path. Games.All joins the fixed list with the games the library scan found, and Get and
 * IsRunning search that joined list. ProfileFor picks which profile a game gets. GameCatalog says
 * which anti-cheats count as kernel-level, a check ProfileFor uses, and builds the per-genre
 * settings table. The Minecraft helpers size the Java heap and build the JVM arguments for that
 * size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace GarreRo
{
    /// <summary>A game GarreRo knows: its process names, genre and anti-cheat.</summary>
    public class GameDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Exe { get; set; }
        /// <summary>
        /// When null, MatchesName falls back to Exe alone. Each entry is a name without ".exe", and
        /// it may hold one '*'.
        /// </summary>
        public IEnumerable<string> Processes { get; set; }
        /// <summary>
        /// Starts as an empty array, so code that enumerates aliases needs no null check unless a
        /// caller sets it to null.
        /// </summary>
        public IEnumerable<string> Aliases { get; set; } = new string[0];
        public string Genre { get; set; }
        public string AntiCheat { get; set; }
        public bool Detailed { get; set; }
        // The host whose favicon is the game's icon.
        public string Site { get; set; }
        // Set by the library scan: where the game is installed and its exe, when known.
        public string Dir { get; set; }
        public string ExePath { get; set; }

        /// <summary>
        /// Only meaningful after the library scan has filled Dir. Until then every game reads as
        /// not installed.
        /// </summary>
        public bool IsInstalled() { return Dir != null; }

        public bool IsMatch(Process p)
        {
            // Reading a process that has exited can throw, so both callers wrap IsMatch in
            // try/catch.
            if (!MatchesName(p.ProcessName)) return false;
            // javaw runs every Java program; only Minecraft's window counts.
            return Id != "minecraft" || p.MainWindowTitle.StartsWith("Minecraft");
        }

        /// <summary>Whether n (no ".exe") is one of the game's process names.</summary>
        public bool MatchesName(string n) { return (Processes ?? new[] { Exe }).Any(x => Like(n, x)); }

        // A '*' in a process name stands for any run of characters (FiveM_b3095_GTAProcess).
        static bool Like(string name, string pattern)
        {
            // A null pattern comes from a game whose Exe is unset and whose Processes list is
            // null.
            if (pattern == null) return false;
            // Only the first '*' splits the pattern. Any later '*' is compared as a plain
            // character in the suffix.
            int star = pattern.IndexOf('*');
            if (star < 0) return string.Equals(name, pattern, StringComparison.OrdinalIgnoreCase);
            string a = pattern.Substring(0, star), b = pattern.Substring(star + 1);
            // The length check stops the prefix and suffix from sharing characters. With "ab*ba"
            // and "aba", both StartsWith and EndsWith pass, but 3 < 2 + 2, so there is no match.
            // With "FiveM_*GTAProcess" and "FiveM_b3095_GTAProcess", the length is 22 ≥ 6 + 10 and
            // both ends match, so it counts.
            return name.Length >= a.Length + b.Length && name.StartsWith(a, StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>The supported games, plus the ones the library scan found installed.</summary>
    public static class Games
    {
        // The games the code names: the detailed four and those of the NVIDIA per-game presets.
        internal static readonly List<GameDef> Known = new List<GameDef>
        {
            new GameDef { Id = "fivem", Name = "FiveM", Exe = "FiveM", Processes = new[] { "FiveM", "FiveM_*GTAProcess" },
                Aliases = new[] { "gta rp", "cfx", "roleplay" }, Genre = "Open world", AntiCheat = "Adhesive", Detailed = true, Site = "fivem.net" },
            new GameDef { Id = "gtav", Name = "GTA V", Exe = "GTA5", Processes = new[] { "GTA5", "GTA5_Enhanced" },
                Aliases = new[] { "gta 5", "gta5", "grand theft auto v", "grand theft auto v enhanced", "grand theft auto v legacy" },
                Genre = "Open world", AntiCheat = "BattlEye", Detailed = true, Site = "www.rockstargames.com" },
            new GameDef { Id = "fortnite", Name = "Fortnite", Exe = "FortniteClient-Win64-Shipping",
                Genre = "Battle royale", AntiCheat = "Easy Anti-Cheat", Detailed = true, Site = "www.fortnite.com" },
            new GameDef { Id = "minecraft", Name = "Minecraft", Exe = "javaw", Aliases = new[] { "minecraft java", "mc" },
                Genre = "Sandbox", Detailed = true, Site = "www.minecraft.net" },
            new GameDef { Id = "valorant", Name = "VALORANT", Exe = "VALORANT-Win64-Shipping",
                Genre = "Shooter", AntiCheat = "Vanguard", Site = "playvalorant.com" },
            new GameDef { Id = "cs2", Name = "Counter-Strike 2", Exe = "cs2", Aliases = new[] { "cs", "csgo", "counter-strike" },
                Genre = "Shooter", AntiCheat = "VAC", Site = "www.counter-strike.net" },
            new GameDef { Id = "apex", Name = "Apex Legends", Exe = "r5apex", Processes = new[] { "r5apex", "r5apex_dx12" },
                Genre = "Battle royale", AntiCheat = "Easy Anti-Cheat", Site = "www.ea.com" },
            new GameDef { Id = "overwatch", Name = "Overwatch 2", Exe = "Overwatch", Aliases = new[] { "overwatch", "ow2" },
                Genre = "Shooter", AntiCheat = "Warden", Site = "overwatch.blizzard.com" },
            new GameDef { Id = "rust", Name = "Rust", Exe = "RustClient",
                Genre = "Survival", AntiCheat = "Easy Anti-Cheat", Site = "rust.facepunch.com" },
            new GameDef { Id = "lol", Name = "League of Legends", Exe = "League of Legends", Aliases = new[] { "league", "lol" },
                Genre = "MOBA", AntiCheat = "Vanguard", Site = "www.leagueoflegends.com" },
        };

        /// <summary>
        /// Builds a new list on every call, Known first. Because Get takes the first hit, a Known
        /// game wins over a scanned one with the same Id.
        /// </summary>
        public static List<GameDef> All { get { return Known.Concat(GameLibrary.Extra).ToList(); } }

        public static GameDef Get(string id) { return All.FirstOrDefault(g => g.Id == id); }

        public static bool IsRunning(string id)
        {
            var g = Get(id);
            if (g == null) return false;
            // Each process is disposed in the finally, including the one that matched, since
            // finally runs on the return too.
            foreach (var p in Process.GetProcesses())
            {
                // A process can quit while it is read.
                try { if (g.IsMatch(p)) return true; }
                catch { }
                finally { p.Dispose(); }
            }
            return false;
        }

        public static string ProfileFor(GameDef g)
        {
            string id;
            // The order sets priority. The user's own choice for this game comes first, then a
            // built-in profile sharing the game's Id, then "acsafe" for kernel anti-cheats, then
            // the global active profile.
            if (Core.Settings.GameProfiles.TryGetValue(g.Id, out id)) return id;
            if (Core.Profiles.BuiltIn.Any(p => p.Id == g.Id)) return g.Id;
            if (GameCatalog.IsKernel(g.AntiCheat)) return "acsafe";
            return Core.Settings.ActiveProfile;
        }

        // Vanilla needs about 3 GB, Sodium and OptiFine 4, big modpacks 8; never more than half
        // the system RAM, or Windows starts paging, and never under 2 GB.
        public static int MinecraftRamGB(string variant, double systemRamGB)
        {
            // Any variant other than "vanilla" or "modpack" gets 4.
            int want = variant == "vanilla" ? 3 : variant == "modpack" ? 8 : 4;
            // The halving truncates, and the floor of 2 wins over the half-RAM cap. On 16 GB a
            // modpack gets min(8, 8) = 8. On 8 GB it gets min(8, 4) = 4. On 3 GB, (int)1.5 = 1,
            // which rises to 2.
            return Math.Max(2, Math.Min(want, (int)(systemRamGB / 2)));
        }

        // Aikar's G1GC flags; heaps over 12 GB get the larger-region set.
        public static string MinecraftArgs(int gb)
        {
            // Exactly 12 GB still gets the smaller set. -Xms equals -Xmx, so the whole heap is
            // reserved at start, and AlwaysPreTouch touches it up front.
            bool big = gb > 12;
            return "-Xms" + gb + "G -Xmx" + gb + "G -XX:+UseG1GC -XX:+ParallelRefProcEnabled -XX:MaxGCPauseMillis=200"
                + " -XX:+UnlockExperimentalVMOptions -XX:+DisableExplicitGC -XX:+AlwaysPreTouch"
                + " -XX:G1NewSizePercent=" + (big ? 40 : 30) + " -XX:G1MaxNewSizePercent=" + (big ? 50 : 40)
                + " -XX:G1HeapRegionSize=" + (big ? "16M" : "8M") + " -XX:G1ReservePercent=" + (big ? 15 : 20)
                + " -XX:G1HeapWastePercent=5 -XX:G1MixedGCCountTarget=4 -XX:InitiatingHeapOccupancyPercent=" + (big ? 20 : 15)
                + " -XX:G1MixedGCLiveThresholdPercent=90 -XX:G1RSetUpdatingPauseTimePercent=5 -XX:SurvivorRatio=32"
                + " -XX:+PerfDisableSharedMem -XX:MaxTenuringThreshold=1";
        }

        // Letters and digits only, lower case: "Overwatch® 2" and "overwatch 2" are one game.
        internal static string Key(string name)
        {
            var sb = new StringBuilder();
            // Null yields "". char.IsLetterOrDigit also keeps non-ASCII letters, so "Overwatch® 2"
            // becomes "overwatch2".
            foreach (char c in name ?? "") if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }
    }

    /// <summary>Per-genre recommended settings and what the anti-cheats are.</summary>
    public static class GameCatalog
    {
        static readonly string[] Kernel = { "vanguard", "easy anti-cheat", "battleye" };

        public static bool IsKernel(string antiCheat)
        {
            // The whole lower-cased name must equal an entry. "Easy Anti-Cheat" matches, while
            // "Adhesive" or "VAC" do not, so FiveM is not routed to "acsafe" by this check.
            return antiCheat != null && Kernel.Contains(antiCheat.ToLowerInvariant());
        }

        public static string[][] Tips(string genre, bool lowVram)
        {
            // The three display rows come first, the genre rows follow, and motion blur is always
            // the last row.
            var rows = new List<string[]>
            {
                new[] { "Display mode", "Fullscreen" },
                new[] { "VSync", "Off. Cap FPS a few below what you hold instead" },
                new[] { "Texture quality", lowVram ? "Medium (keep VRAM under 3.6 GB)" : "High" },
            };
            switch (genre)
            {
                case "Shooter":
                    rows.Add(new[] { "Shadows / effects", "Low / Low (clearer targets)" });
                    rows.Add(new[] { "Anti-aliasing", "Low or FXAA" });
                    rows.Add(new[] { "NVIDIA Reflex / AMD Anti-Lag", "On" });
                    break;
                case "Battle royale":
                    rows.Add(new[] { "View distance", "Medium to high (spot players early)" });
                    rows.Add(new[] { "Shadows / foliage", "Low / Low" });
                    rows.Add(new[] { "NVIDIA Reflex / AMD Anti-Lag", "On" });
                    break;
                case "Survival":
                    rows.Add(new[] { "View distance", "Medium" });
                    rows.Add(new[] { "Grass / shadows", "Low / Low (big CPU saver)" });
                    break;
                case "MOBA":
                    rows.Add(new[] { "Frame rate cap", "Your refresh rate" });
                    rows.Add(new[] { "Shadows / character quality", "Off / Medium" });
                    break;
                // Genres without a case, such as "Open world", "Sandbox" or a null genre, fall
                // through to this one row.
                default:
                    rows.Add(new[] { "Shadows", "Medium" });
                    break;
            }
            rows.Add(new[] { "Motion blur", "Off" });
            return rows.ToArray();
        }
    }
}
