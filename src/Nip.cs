/*
 * Builds driver profile presets as rows of setting id and value and writes a chosen preset into an
 * XML profile file. It also reads such files back into flat entries and runs the external
 * inspector tool to import or export profiles. Write asks NvDrs.ProfileForExe about each per-game
 * preset's executables, so settings go into profiles the driver already has where it can. Read
 * feeds AsTweak, which turns a file holding only Base Profile settings into NvDrsOp operations.
 * NpiImportOp takes a backup through ExportBackup in Capture, merges in Apply, and Restore
 * replaces the profiles from that backup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;

namespace GarreRo
{
    /// <summary>
    /// NVIDIA driver profiles as in NVIDIA Control Panel - Manage 3D settings.
    ///
    /// Profiles are written as .nip files and read from them; NVIDIA Profile Inspector
    /// imports and exports them through its own command-line modes.
    /// </summary>
    public static class Nip
    {
        // Driver setting ids and the values the presets below use: low latency,
        // power management, texture filtering, shader cache, threading and vsync.
        private const uint LowLatency    = 0x007BA09E;
        private const uint LowLatencyUi  = 0x0005F543;
        internal const uint Power        = 0x1057EB71;
        private const uint TexQuality    = 0x00CE2691;
        private const uint AnisoOpt      = 0x00E73211;
        private const uint AnisoFilterOpt = 0x0084CD70;
        private const uint VSync          = 0x00A879CF;
        private const uint ShaderCache    = 0x00AC8497;
        private const uint Threaded       = 0x20C1221E;
        /// <summary>
        /// These two are values of the VSync setting, not setting ids; Text maps them back to
        /// labels.
        /// </summary>
        private const uint VSyncOff      = 0x08416747;
        private const uint VSyncApp      = 0x60925292;

        // The key that writes every per-game preset at once.
        public const string AllGames = "game.all";

        /// <summary>
        /// Each Settings row has two elements, id first and value second, and only s[0] and s[1]
        /// are read. A null Exes marks a global preset: Write puts it into Base Profile, and
        /// AllGames leaves it out.
        /// </summary>
        public class Preset
        {
            public string Key;
            public string Name;
            public string Game;    // which game it is scoped to; null = Global profile
            public uint[][] Settings;
            // Every .exe the game can run as, resolved when the preset is written.
            public Func<IEnumerable<string>> Exes;
        }

        /// <summary>
        /// Write selects presets by Key with Where, so a duplicated key would write both presets
        /// into one file.
        /// </summary>
        public static readonly List<Preset> Presets = new List<Preset>
        {
            new Preset { Key = "competitive", Name = "Competitive · lowest latency", Settings = new[]
            {
                new[] { LowLatency, 1u }, new[] { LowLatencyUi, 1u }, new[] { Power, 1u },
                new[] { TexQuality, 20u }, new[] { AnisoOpt, 1u }, new[] { VSync, VSyncOff },
                new[] { ShaderCache, 10240u },
            } },
            new Preset { Key = "balanced", Name = "Balanced · quality and low lag", Settings = new[]
            {
                new[] { LowLatency, 1u }, new[] { LowLatencyUi, 1u },
                new[] { TexQuality, 0u }, new[] { VSync, VSyncApp }, new[] { ShaderCache, 10240u },
            } },
            new Preset { Key = "lowend", Name = "Max FPS · entry-level GPU", Settings = new[]
            {
                new[] { LowLatency, 1u }, new[] { LowLatencyUi, 1u }, new[] { Power, 1u },
                new[] { TexQuality, 20u }, new[] { AnisoOpt, 1u }, new[] { AnisoFilterOpt, 1u },
                new[] { VSync, VSyncOff }, new[] { ShaderCache, 10240u }, new[] { Threaded, 1u },
            } },

            // Per game. Reflex games keep the driver low latency mode off; games without
            // such an option get it switched on.
            Game("gta", "GTA V", true, "GTA5.exe", "GTA5_Enhanced.exe"),
            new Preset { Key = "game.fivem", Game = "FiveM", Name = "Game · FiveM", Settings = GameSettings(true), Exes = FiveMExes },
            Game("fortnite", "Fortnite", false, "FortniteClient-Win64-Shipping.exe"),
            Game("valorant", "Valorant", false, "VALORANT-Win64-Shipping.exe"),
            Game("cs2", "Counter-Strike 2", false, "cs2.exe"),
            Game("apex", "Apex Legends", false, "r5apex.exe", "r5apex_dx12.exe"),
            Game("overwatch", "Overwatch 2", false, "Overwatch.exe"),
            Game("rust", "Rust", true, "RustClient.exe"),
            Game("lol", "League of Legends", true, "League of Legends.exe"),
            new Preset { Key = "game.minecraft", Game = "Minecraft Java", Name = "Game · Minecraft Java",
                Exes = () => new[] { "javaw.exe" },
                Settings = new[] { new[] { Power, 1u }, new[] { Threaded, 1u }, new[] { VSync, VSyncOff } } },
        };

        /// <summary>
        /// Per-game settings match the competitive preset without shader cache. lowLatency true
        /// sets both low latency ids to 1, and false sets both to 0.
        /// </summary>
        private static uint[][] GameSettings(bool lowLatency)
        {
            // A new array is built on each call, so no two presets share rows.
            return new[]
            {
                new[] { LowLatency, lowLatency ? 1u : 0u }, new[] { LowLatencyUi, lowLatency ? 1u : 0u },
                new[] { Power, 1u }, new[] { TexQuality, 20u }, new[] { AnisoOpt, 1u }, new[] { VSync, VSyncOff },
            };
        }

        // FiveM.exe in its Local AppData folder (or the bare name when it isn't there),
        // plus the game processes it keeps in its cache's subprocess folder.
        private static IEnumerable<string> FiveMExes()
        {
            string fivem = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM");
            // The first entry is always present: the full path when the file exists, otherwise the
            // bare name. This gives Write at least one executable to resolve.
            var found = new List<string> { File.Exists(Path.Combine(fivem, "FiveM.exe")) ? Path.Combine(fivem, "FiveM.exe") : "FiveM.exe" };
            string sub = Path.Combine(fivem, @"FiveM.app\data\cache\subprocess");
            // Any error while listing the cache folder is swallowed, and the result then holds
            // only the main executable.
            try { if (Directory.Exists(sub)) found.AddRange(Directory.GetFiles(sub, "FiveM_*GTAProcess.exe")); }
            catch { }
            // Duplicates are dropped ignoring case, because Windows file names are
            // case-insensitive.
            return found.Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For example, Game("x", "X", false, "x.exe") gives Key "game.x", Name "Game · X (Reflex)"
        /// and low latency values of 0. The lambda captures the exes array, so the list is fixed
        /// when the preset is built.
        /// </summary>
        private static Preset Game(string key, string name, bool lowLatency, params string[] exes)
        {
            return new Preset { Key = "game." + key, Game = name, Name = "Game · " + name + (lowLatency ? "" : " (Reflex)"),
                Settings = GameSettings(lowLatency), Exes = () => exes };
        }

        /// <summary>
        /// These labels win over any name found in a file or reported by the driver.
        /// </summary>
        private static readonly Dictionary<uint, string> Names = new Dictionary<uint, string>
        {
            { LowLatency, "Low Latency Mode (max pre-rendered frames)" },
            { LowLatencyUi, "Low Latency Mode (Control Panel display)" },
            { Power, "Power management mode" },
            { TexQuality, "Texture filtering - Quality" },
            { AnisoOpt, "Texture filtering - Anisotropic sample optimization" },
            { AnisoFilterOpt, "Texture filtering - Anisotropic filter optimization" },
            { VSync, "Vertical sync" },
            { ShaderCache, "Shader Cache - Cache Size" },
            { Threaded, "Threaded optimization" },
        };

        /// <summary>
        /// Lookup order is the built-in table, then the trimmed name from the file, then the
        /// driver's name, then a hex fallback. For example, id 0x1234 with no name anywhere gives
        /// "Setting 0x00001234".
        /// </summary>
        private static string Name(uint id, string fromFile)
        {
            string n;
            if (Names.TryGetValue(id, out n)) return n;
            if (!string.IsNullOrWhiteSpace(fromFile)) return fromFile.Trim();
            n = NvDrs.NameOf(id);
            if (!string.IsNullOrWhiteSpace(n)) return n.Trim();      // trailing spaces from the driver's string buffer
            return "Setting 0x" + id.ToString("X8");
        }

        /// <summary>
        /// For each known id, specific values map to readable labels. Values that have no label
        /// fall back to decimal or hex text.
        /// </summary>
        private static string Text(uint id, uint v)
        {
            if (id == Power) return v == 5 ? "Normal" : v == 3 ? "Prefer consistent performance" : v == 2 ? "Driver controlled" : v == 1 ? "Prefer maximum performance" : v == 0 ? "Adaptive" : v.ToString();
            if (id == TexQuality) return v == 0xFFFFFFF6 ? "High quality" : v == 20 ? "High performance" : v == 10 ? "Performance" : v == 0 ? "Quality" : v.ToString();
            if (id == VSync) return v == VSyncApp ? "Use the 3D application setting" : v == VSyncOff ? "Force off" : v == 0x47814940 ? "Force on" : "0x" + v.ToString("X8");
            // Division is integer division: 10240 gives "10 GB", 512 gives "512 MB", and 1536
            // gives "1 GB".
            if (id == ShaderCache) return v == 0 ? "Off" : v < 1024 ? v + " MB" : (v / 1024) + " GB";
            // Any value other than 1 or 2 shows as "Auto", and that includes 0.
            if (id == Threaded) return v == 2 ? "Off" : v == 1 ? "On" : "Auto";
            if (id == LowLatencyUi) return v == 2 ? "Ultra" : v == 1 ? "On" : v == 0 ? "Off" : v.ToString();
            if (id == AnisoOpt || id == AnisoFilterOpt) return v == 1 ? "On" : v == 0 ? "Off" : v.ToString();
            // Values up to 65535 show in decimal and larger ones in eight-digit hex, so 70000
            // gives "0x00011170".
            return v <= 0xFFFF ? v.ToString() : "0x" + v.ToString("X8");
        }

        /// <summary> The XML .nip file NVIDIA Profile Inspector imports. </summary>
        public static string Write(string key)
        {
            // AllGames takes every preset that has Exes, which means the per-game ones. An unknown
            // key gives an empty list, and the file is still written with no profiles in it.
            var chosen = key == AllGames
                ? Presets.Where(p => p.Exes != null).ToList()
                : Presets.Where(p => p.Key == key).ToList();
            string dir = Path.Combine(ExtTools.Dir, "nip");
            Directory.CreateDirectory(dir);
            // The file name comes from the key, so writing the same key again overwrites the
            // earlier file.
            string file = Path.Combine(dir, "GarreRo " + key + ".nip");

            var sb = new StringBuilder();
            // The declared utf-16 encoding matches the Encoding.Unicode used when the file is
            // saved below.
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-16\"?>");
            sb.AppendLine("<ArrayOfProfile>");
            foreach (var p in chosen)
            {
                // A global preset goes into Base Profile with an empty executable list.
                if (p.Exes == null) { Profile(sb, "Base Profile", null, p.Settings); continue; }

                // Into the profile the driver already has for an executable where there
                // is one; the remaining executables go into a profile of GarreRo's own.
                var named = new List<string>();
                var rest = new List<string>();
                // Exes is invoked here, so the folder lookups inside it run at write time and not
                // when the preset is built.
                foreach (string exe in p.Exes())
                {
                    string profile = NvDrs.ProfileForExe(exe);
                    // When two executables map to the same existing profile, that profile is
                    // written only once.
                    if (profile == null) rest.Add(exe);
                    else if (!named.Contains(profile)) named.Add(profile);
                }
                foreach (string profile in named) Profile(sb, profile, null, p.Settings);
                // For example, if a.exe has an existing profile P and b.exe has none, two profiles
                // come out with the same settings: P with no executables, and the program's own
                // profile listing b.exe.
                if (rest.Count > 0) Profile(sb, "GarreRo · " + p.Game, rest, p.Settings);
            }
            sb.AppendLine("</ArrayOfProfile>");
            File.WriteAllText(file, sb.ToString(), Encoding.Unicode);
            return file;
        }

        /// <summary>
        /// Appends one Profile element. The name and the executables are escaped with
        /// SecurityElement.Escape. Ids and values are written as decimal numbers, and every setting
        /// is typed Dword.
        /// </summary>
        private static void Profile(StringBuilder sb, string name, List<string> exes, uint[][] settings)
        {
            Func<string, string> x = SecurityElement.Escape;
            sb.AppendLine("  <Profile>\r\n    <ProfileName>" + x(name) + "</ProfileName>");
            if (exes == null || exes.Count == 0) sb.AppendLine("    <Executeables />");
            else
            {
                sb.AppendLine("    <Executeables>");
                foreach (string e in exes) sb.AppendLine("      <string>" + x(e) + "</string>");
                sb.AppendLine("    </Executeables>");
            }
            sb.AppendLine("    <Settings>");
            foreach (uint[] s in settings)
                sb.AppendLine("      <ProfileSetting>\r\n        <SettingNameInfo>" + x(Name(s[0], null)) + "</SettingNameInfo>\r\n        <SettingID>" + s[0] +
                    "</SettingID>\r\n        <SettingValue>" + s[1] + "</SettingValue>\r\n        <ValueType>Dword</ValueType>\r\n      </ProfileSetting>");
            sb.AppendLine("    </Settings>\r\n  </Profile>");
        }

        /// <summary>
        /// One row per setting read from a file. Value and Type are kept as the text found in the
        /// file.
        /// </summary>
        public class Entry
        {
            public string Profile;          // "Base Profile" or the game profile it was applied to
            public uint Id;
            public string Name;
            public string Type;
            public string Value;
        }

        public static List<Entry> Read(string path)
        {
            // With a null XmlResolver, no external resources referenced by the document are
            // fetched while it loads.
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(path);
            var list = new List<Entry>();
            foreach (XmlNode p in doc.SelectNodes("/ArrayOfProfile/Profile"))
            {
                // A missing child element is replaced by an empty, detached element, so its text
                // reads as an empty string and never as null.
                string profile = (p.SelectSingleNode("ProfileName") ?? doc.CreateElement("x")).InnerText;
                foreach (XmlNode s in p.SelectNodes("Settings/ProfileSetting"))
                {
                    uint id;
                    // SettingID must parse as a decimal uint. Hex text or an empty ID skips that
                    // setting without an error.
                    if (!uint.TryParse((s.SelectSingleNode("SettingID") ?? doc.CreateElement("x")).InnerText, out id)) continue;
                    list.Add(new Entry
                    {
                        Profile = profile,
                        Id = id,
                        Name = (s.SelectSingleNode("SettingNameInfo") ?? doc.CreateElement("x")).InnerText,
                        Value = (s.SelectSingleNode("SettingValue") ?? doc.CreateElement("x")).InnerText,
                        Type = (s.SelectSingleNode("ValueType") ?? doc.CreateElement("x")).InnerText,
                    });
                }
            }
            // The file fails as a whole when no setting in it could be read.
            if (list.Count == 0) throw new Exception("This file has no NVIDIA profile settings in it.");
            return list;
        }

        /// <summary>
        /// Settings whose Global-profile value GarreRo can write and read back.
        /// </summary>
        public static Tweak AsTweak(string title, List<Entry> entries)
        {
            // Only Dword settings of the Base Profile that the driver knows by name.
            uint any;
            // This check is all or nothing. Any entry outside Base Profile, any type other than
            // Dword, any non-numeric value, or any id the driver has no name for means no tweak is
            // returned.
            if (entries.Any(e => e.Profile != "Base Profile" || !string.Equals(e.Type, "Dword", StringComparison.OrdinalIgnoreCase) || !uint.TryParse(e.Value, out any) || NvDrs.NameOf(e.Id) == null))
                return null;

            // ToList builds the operations once, so Build returns the same list on every call.
            var ops = entries.Select(e =>
            {
                uint id = e.Id;
                // uint.Parse cannot fail here, because the check above already ran TryParse on
                // every value. The display lambda formats each value through Text with this
                // entry's id.
                return (TweakOp)new NvDrsOp(id, uint.Parse(e.Value), Name(id, e.Name), x => Text(id, x));
            }).ToList();
            return new Tweak
            {
                Id = "nip." + title, Name = "NVIDIA profile: " + title, Category = "GPU", Risk = Risk.Caution,
                Description = "Sets " + ops.Count + " NVIDIA driver settings on the Global profile (the same as NVIDIA Control Panel → Manage 3D settings → Global). Each one is backed up and can be restored from Backups.",
                Benefit = "", Compatibility = "NVIDIA GPUs",
                Build = () => ops,
            };
        }

        public static void RunNpi(string args)
        {
            string npi = ExtTools.Installed(ExtTools.ProfileInspector);
            if (npi == null) throw new Exception("NVIDIA Profile Inspector isn't downloaded. Run it once from Tools first.");
            // The tool starts from its own folder as the working directory, and ExportBackup looks
            // for the export in that same folder.
            using (var p = Process.Start(new ProcessStartInfo(npi, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(npi) }))
            {
                // After 60000 ms this throws, but the process is left running. A nonzero exit code
                // also throws, and in either case the Close below is never reached.
                if (!p.WaitForExit(60000)) throw new Exception("NVIDIA Profile Inspector didn't finish within a minute.");
                if (p.ExitCode != 0) throw new Exception("NVIDIA Profile Inspector reported an error (exit code " + p.ExitCode + ").");
            }
            NvDrs.Close();          // it rewrote the profiles outside our session - reopen on next access
        }

        /// <summary>
        /// Exports the whole current driver profile to GarreRo's own data folder.
        /// Called before a file is imported, so an import is never one-way.
        /// </summary>
        public static string ExportBackup()
        {
            string npi = Path.GetDirectoryName(ExtTools.Installed(ExtTools.ProfileInspector));
            // The start time is set two seconds back, so an export stamped just before the run
            // still counts as new.
            var started = DateTime.Now.AddSeconds(-2);
            RunNpi("-exportCustomized");
            // Only the newest export written since the start is taken, so older exports in the
            // folder are ignored.
            var made = new DirectoryInfo(npi).GetFiles("CustomProfiles_*.nip")
                .Where(f => f.LastWriteTime >= started).OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
            if (made == null) throw new Exception("NVIDIA Profile Inspector didn't export a backup of your current profiles, so nothing was imported.");
            string dir = Path.Combine(Core.DataDir, "nip-backups");
            Directory.CreateDirectory(dir);
            // The name is stamped to the second. A second backup within the same second would fail
            // in Move, because the destination would already exist.
            string backup = Path.Combine(dir, "Before import " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".nip");
            // Moving the export, not copying it, takes it out of the tool's folder, so the next
            // search won't find it again.
            File.Move(made.FullName, backup);
            return backup;
        }
    }

    /// <summary>
    /// Imports a .nip: the existing profiles are exported first to a backup file, then
    /// the file is merged in.
    /// </summary>
    public class NpiImportOp : TweakOp
    {
        /// <summary>
        /// Path of the file to merge in.
        /// </summary>
        public string Source;

        public NpiImportOp(string source) { Source = source; Category = "NVIDIA"; }
        public override string Kind { get { return "NpiImport"; } }
        public override string Target { get { return "NVIDIA driver profiles → import " + Path.GetFileName(Source); } }
        public override string Current() { return "Your current profiles (exported as a backup first)"; }
        public override string Desired { get { return "Merged with " + Path.GetFileName(Source); } }
        public override bool IsAtTarget() { return false; }     // a merge always runs, and is harmless if repeated
        public override bool Verify() { return true; }          // the inspector's exit code already reports failure

        /// <summary>
        /// The backup is taken here, before Apply runs. Its path is stored as both Key and PrevData
        /// so Restore can be given it later.
        /// </summary>
        public override ChangeRecord Capture()
        {
            string backup = Nip.ExportBackup();
            return new ChangeRecord
            {
                Kind = "NpiImport", Key = backup, PrevData = backup, NewData = Source,
                Target = Target, Category = Category,
                PrevDisplay = "Profiles before the import (" + Path.GetFileName(backup) + ")", NewDisplay = Path.GetFileName(Source),
            };
        }

        /// <summary>
        /// A merge import adds the file's profiles to the current ones, with the path in quotes.
        /// </summary>
        public override void Apply() { Nip.RunNpi("-silentImport -mergeImport \"" + Source + "\""); }

        /// <summary>
        /// A replace import swaps the driver profiles for the backup's contents. A missing backup
        /// throws before the tool is started.
        /// </summary>
        public static void Restore(string backup)
        {
            if (!File.Exists(backup)) throw new Exception("The profile backup " + backup + " is missing.");
            Nip.RunNpi("-silentImport -replaceImport \"" + backup + "\"");
        }
    }
}
