/*
 * Tests the game list and what depends on it: matching live processes to games, picking a profile
 * per game, sizing Minecraft memory, building the extra library from launcher records, running a
 * Gaming Mode session, and keeping session history across a restart. The game processes are real.
 * Run copies /bin/sleep into the sandbox under a game's exe name and starts it, so lookups by
 * process name find it, and finally blocks call Stop to kill it. Several tests change shared
 * static state (Core.Settings, Core.Profiles, GameLibrary, Updater.PausedTweaks, a catalog tweak's
 * Build) and restore it in finally, so later tests see it as it was.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace GarreRo.Tests
{
    // The supported games, the library scan, Gaming Mode and the session history.
    public class GamesTests
    {
        public GamesTests()
        {
            // xUnit builds a new instance for each test, so this runs before every test in the
            // class.
            Sandbox.Dir("games");
            // Core.Init would start the live services; this is its Profiles = ProfileStore.Load().
            if (Core.Profiles == null) typeof(Core).GetProperty("Profiles").SetValue(null, ProfileStore.Load());
        }

        // A process that runs under a game's exe name: a copy of sleep.
        static Process Run(string name)
        {
            // The file name becomes the process name that Process.GetProcessesByName and IsMatch
            // see, so the copy carries the game's exe name with no extension.
            var exe = Path.Combine(Sandbox.Dir("bin"), name);
            File.Copy("/bin/sleep", exe);
            // The "60" argument keeps the copy of sleep alive for a minute, so it outlives the
            // checks made on it.
            var p = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
            // Start returns before the child has taken its own name: wait until a lookup by name sees it.
            for (int i = 0; i < 100 && Process.GetProcessesByName(name).Length == 0; i++) System.Threading.Thread.Sleep(20);
            // The loop above waits at most 100 × 20 ms = 2 s. If the name never shows up, the
            // process is still returned and the later asserts fail.
            return p;
        }

        /// <summary>
        /// Kill and WaitForExit are wrapped so that a process which has already exited doesn't
        /// throw out of a finally block. Dispose runs in every case.
        /// </summary>
        static void Stop(Process p) { try { p.Kill(); p.WaitForExit(); } catch { } p.Dispose(); }

        [Fact]
        public void IsMatchTakesEveryProcessOfTheGameAndNothingElse()
        {
            // The first and last names share a prefix. The first must match fivem but not gtav,
            // and the last must match no game, so a prefix alone can't decide a match.
            var names = new[] { "FiveM_b3095_GTAProcess", "r5apex_dx12", "CS2", "FiveM_ChromeBrowser" };
            var procs = names.Select(Run).ToList();
            try
            {
                // Each process is looked up again by id, so IsMatch gets a fresh Process object
                // like the ones a process scan returns, not the one Start returned.
                var seen = procs.Select(p => Process.GetProcessById(p.Id)).ToList();
                Assert.True(Games.Get("fivem").IsMatch(seen[0]));
                Assert.False(Games.Get("gtav").IsMatch(seen[0]));
                Assert.True(Games.Get("apex").IsMatch(seen[1]));
                Assert.True(Games.Get("cs2").IsMatch(seen[2]));
                Assert.DoesNotContain(Games.All, g => g.IsMatch(seen[3]));
            }
            finally { procs.ForEach(Stop); }
        }

        [Fact]
        public void ClearingFiveMCacheWaitsForFiveMToClose()
        {
            // While a process named FiveM runs, ClearFiveMCache refuses. After Stop, the game no
            // longer counts as running and the call goes on to look for the install, which isn't
            // found here.
            var p = Run("FiveM");
            try { Assert.Equal("Close FiveM first.", Maintenance.ClearFiveMCache()); }
            finally { Stop(p); }
            Assert.False(Games.IsRunning("fivem"));
            Assert.Equal("FiveM installation not found.", Maintenance.ClearFiveMCache());
        }

        [Fact]
        public void ProfileForFollowsTheChoiceThenTheGameThenItsAntiCheat()
        {
            var before = Core.Settings;
            try
            {
                // Settings is static and shared, so the original is kept in before and put back in
                // finally.
                Core.Settings = new Settings { ActiveProfile = "balanced" };
                Core.Settings.GameProfiles["valorant"] = "maximum";
                // Precedence traced: a per-game choice wins (valorant → maximum), then the game's
                // own profile (fortnite), then an anti-cheat profile (lol → acsafe), then the
                // active profile (cs2 → balanced).
                Assert.Equal("maximum", Games.ProfileFor(Games.Get("valorant")));
                // Fortnite's kernel anti-cheat doesn't beat its own built-in profile.
                Assert.Equal("fortnite", Games.ProfileFor(Games.Get("fortnite")));
                Assert.Equal("acsafe", Games.ProfileFor(Games.Get("lol")));
                Assert.Equal("balanced", Games.ProfileFor(Games.Get("cs2")));
                // Whatever id ProfileFor returns for any game must be a profile that Core.Profiles
                // knows.
                Assert.All(Games.All.Select(Games.ProfileFor), id => Assert.NotNull(Core.Profiles.Get(id)));
            }
            finally { Core.Settings = before; }
        }

        [Fact]
        public void MinecraftRamStaysBetweenTwoGBAndHalfTheSystem()
        {
            // Traced: 3.9 GB halves to under 2, so the floor of 2 wins. Modpack on 8 GB gets 4,
            // which is half. Vanilla on 32 GB gets 3 and modpack on 64 GB gets 8, so the profile
            // name caps the size below half.
            Assert.Equal(2, Games.MinecraftRamGB("sodium", 3.9));
            Assert.Equal(4, Games.MinecraftRamGB("modpack", 8));
            Assert.Equal(3, Games.MinecraftRamGB("vanilla", 32));
            Assert.Equal(8, Games.MinecraftRamGB("modpack", 64));
            // Both heap flags carry the same size, and the G1 region size follows the heap: 8M at
            // 8 GB, 16M at 16 GB.
            Assert.StartsWith("-Xms8G -Xmx8G -XX:+UseG1GC", Games.MinecraftArgs(8));
            Assert.Contains("G1HeapRegionSize=8M", Games.MinecraftArgs(8));
            Assert.Contains("G1HeapRegionSize=16M", Games.MinecraftArgs(16));
        }

        [Fact]
        public void SteamAndEpicRecordsMakeTheLibrary()
        {
            // libraryfolders.vdf lists two library paths, the root and lib, in the nested quoted
            // key/value text that Steam writes.
            string steam = Sandbox.Dir("steam"), lib = Sandbox.Dir("steamlib"), epic = Sandbox.Dir("epic");
            Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
            File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
                "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + steam + "\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + lib + "\"\n\t}\n}\n");
            // app writes one appmanifest into lib only. present decides whether
            // common/<installdir> exists, so "Half Downloaded" has a manifest but no folder and
            // isn't added.
            Action<string, string, string, bool> app = (id, name, dir, present) =>
            {
                var apps = Path.Combine(lib, "steamapps");
                Directory.CreateDirectory(apps);
                File.WriteAllText(Path.Combine(apps, "appmanifest_" + id + ".acf"),
                    "\"AppState\"\n{\n\t\"appid\"\t\t\"" + id + "\"\n\t\"name\"\t\t\"" + name + "\"\n\t\"installdir\"\t\t\"" + dir + "\"\n}\n");
                if (present) Directory.CreateDirectory(Path.Combine(apps, "common", dir));
            };
            app("730", "Counter-Strike 2", "Counter-Strike Global Offensive", true);
            app("1086940", "Baldur's Gate 3", "Baldurs Gate 3", true);
            app("228980", "Steamworks Common Redistributables", "Steamworks Shared", true);
            app("999", "Half Downloaded", "Half", false);
            var bg3 = Path.Combine(lib, "steamapps", "common", "Baldurs Gate 3");
            // The crash handler is the larger exe, yet Exe comes out as bg3, so the pick isn't
            // simply the biggest file.
            File.WriteAllBytes(Path.Combine(bg3, "bg3.exe"), new byte[2000]);
            File.WriteAllBytes(Path.Combine(bg3, "UnityCrashHandler64.exe"), new byte[9000]);

            var fn = Sandbox.Dir("fortnite");
            // The three Epic records are a game with a launch exe under its install folder, an
            // engine whose categories lack "games", and a file that isn't valid JSON, which the
            // scan must get past without throwing.
            File.WriteAllText(Path.Combine(epic, "a.item"), "{\"DisplayName\":\"Fortnite\",\"InstallLocation\":\"" + fn
                + "\",\"LaunchExecutable\":\"FortniteGame/Binaries/Win64/FortniteClient-Win64-Shipping.exe\",\"AppCategories\":[\"public\",\"games\"]}");
            File.WriteAllText(Path.Combine(epic, "b.item"), "{\"DisplayName\":\"Unreal Engine\",\"InstallLocation\":\"" + fn + "\",\"AppCategories\":[\"engines\"]}");
            File.WriteAllText(Path.Combine(epic, "c.item"), "{ not json");

            // Updated is a static event, so the handler is removed in finally and later scans
            // don't keep bumping this counter.
            int updated = 0;
            Action counter = () => updated++;
            GameLibrary.Updated += counter;
            try
            {
                // One scan raises Updated once and sets Ready. After it, cs2 is installed from its
                // manifest, rust isn't, fortnite's exe comes from its Epic record, and only the
                // unknown Steam game with files joins Games, with no Site.
                GameLibrary.Scan(steam, epic);
                Assert.True(GameLibrary.Ready);
                Assert.Equal(1, updated);
                Assert.True(Games.Get("cs2").IsInstalled());
                Assert.False(Games.Get("rust").IsInstalled());
                Assert.EndsWith("FortniteClient-Win64-Shipping.exe", AppIcons.GameExe("fortnite"));
                var extra = Games.All.Where(g => g.Site == null).ToList();
                Assert.Equal(new[] { "Baldur's Gate 3" }, extra.Select(g => g.Name));
                Assert.Equal("bg3", extra[0].Exe);
            }
            finally
            {
                GameLibrary.Updated -= counter;
                // Scanning with null paths empties the library again: afterwards cs2 isn't
                // installed and the extra game is gone.
                GameLibrary.Scan(null, null);
            }
            Assert.False(Games.Get("cs2").IsInstalled());
            Assert.Null(Games.Get("baldursgate3"));
        }

        [Fact]
        public void GamingModeOnFreeAppliesADetailedGamesTemporaryChangeWhileItRuns()
        {
            // Backups are loaded only if no earlier test loaded them; the session records its
            // temporary change there.
            if (Core.Backups == null) Core.Backups = BackupStore.Load();
            var before = Core.Settings;
            var plan = Catalog.Get("fps.powerplan");
            var build = plan.Build;
            // A fresh key under HKCU for each run, so leftovers from another run can't make
            // value() non-null.
            string key = @"Software\GarreRoTests\" + Guid.NewGuid().ToString("N");
            Func<object> value = () => { using (var k = Registry.CurrentUser.OpenSubKey(key)) return k == null ? null : k.GetValue("Plan"); };
            // A custom profile with PerfPlanDuringGame set and no tweaks, so the power plan is the
            // only change a session can make. It is added to Core.Profiles.Custom so its id can be
            // found.
            var profile = new Profile { Id = "test-" + Guid.NewGuid().ToString("N"), Name = "Test", PerfPlanDuringGame = true, Tweaks = new List<string>() };
            Core.Profiles.Custom.Add(profile);
            // powercfg is Windows-only: here the power plan's change is a registry value.
            plan.Build = () => new List<TweakOp> { new RegOp(RegistryHive.CurrentUser, key, "Plan", RegistryValueKind.DWord, 1) };
            plan.Invalidate();
            Process game = null, other = null;
            try
            {
                // Fresh Settings point both gtav and cs2 at the test profile, so only the Free/Pro
                // rule tells them apart below.
                Core.Settings = new Settings();
                Core.Settings.GameProfiles["gtav"] = profile.Id;
                Core.Settings.GameProfiles["cs2"] = profile.Id;
                var w = new GameWatcher();
                // Gaming Mode for every game is Pro: on Free, Counter-Strike 2 gets no session. Under
                // Mono, Pro can't load (its lambdas name WPF types), so there Check's catch stops it.
                other = Run("cs2");
                w.Check();
                Assert.Null(w.ActiveGame);
                // No session means nothing was written: the registry value is still absent.
                Assert.Null(value());
                Stop(other);
                game = Run("GTA5");
                w.Check();
                // With GTA5 running, Check starts a session. It records the game, profile and pid,
                // sets Plan = 1, and keeps the change as one Temporary backup batch whose tweak
                // names are SessionLines.
                Assert.Equal("gtav", w.ActiveGame.Id);
                Assert.Same(profile, w.ActiveProfile);
                Assert.Equal(game.Id, w.GamePid);
                Assert.Equal(1, value());
                var rec = Core.Backups.Records.Single(r => r.BatchId == w.SessionBatch);
                Assert.True(rec.Temporary);
                Assert.Equal(new[] { plan.Name }, w.SessionLines);

                // Once the game exits, the next Check ends the session: the value is removed, the
                // record is marked Restored, and the session becomes Core.LastSession and the last
                // entry of History.
                Stop(game);
                w.Check();
                Assert.Null(w.ActiveGame);
                Assert.Null(w.SessionBatch);
                Assert.Null(value());
                Assert.True(rec.Restored);
                Assert.Equal("gtav", Core.LastSession.GameId);
                Assert.Same(Core.LastSession, History.All.Last());

                // A power plan that the update manifest paused stays out of the next session.
                Updater.PausedTweaks["fps.powerplan"] = "Testing";
                // The same game again with the tweak paused: the session starts, but it has no
                // batch and writes nothing.
                game = Run("GTA5");
                w.Check();
                Assert.Equal("gtav", w.ActiveGame.Id);
                Assert.Null(w.SessionBatch);
                Assert.Null(value());
                Stop(game);
                w.Check();
                Assert.Null(w.ActiveGame);
            }
            finally
            {
                // Stop is called again only for processes that are still referenced, so none of
                // these game names outlives the test.
                if (game != null) Stop(game);
                if (other != null) Stop(other);
                Updater.PausedTweaks.Remove("fps.powerplan");
                plan.Build = build;
                plan.Invalidate();
                Core.Profiles.Custom.Remove(profile);
                // Passing false means no throw if the key is missing, which happens when no
                // session wrote it.
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
                // The watcher's timer lives on: it mustn't start sessions for the processes other tests run.
                Core.Settings = before;
                Core.Settings.AutoGamingMode = false;
            }
        }

        [Fact]
        public void ShareCardNamesTheGameByItsProcessNames()
        {
            // Clean is private and static, so it is called through reflection. A name that no game
            // claims, such as the browser process, comes back unchanged.
            var clean = typeof(ShareCard).GetMethod("Clean", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal("FiveM", clean.Invoke(null, new object[] { "FiveM_b3095_GTAProcess.exe" }));
            Assert.Equal("Counter-Strike 2", clean.Invoke(null, new object[] { "cs2.exe" }));
            Assert.Equal("FiveM_ChromeBrowser", clean.Invoke(null, new object[] { "FiveM_ChromeBrowser" }));
        }

        [Fact]
        public void HistorySurvivesAReload()
        {
            // A unique GameId lets ReadBack find this session and not one saved by an earlier run.
            var s = new SessionSummary { GameId = "test-" + Guid.NewGuid().ToString("N"), Game = "Rust", Start = new DateTime(2026, 5, 1, 20, 30, 0),
                Minutes = 42, AvgFps = 118.5, Low1 = 71, AvgPing = 23 };
            History.Add(s);
            Assert.Same(s, History.All.Last());
            // A fresh domain is a fresh start of the program: History reads sessions.json anew.
            var d = AppDomain.CreateDomain("reload", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                d.SetData("id", s.GameId);
                d.DoCallBack(ReadBack);
                // The expected string fixes every saved field, including the average to one
                // decimal and Start to the second in sortable form.
                Assert.Equal("Rust 42 118.5 71 23 " + s.Start.ToString("s"), d.GetData("back"));
            }
            finally { AppDomain.Unload(d); }
        }

        /// <summary>
        /// This runs inside the reload domain, where History's static state is new, so All has to
        /// come from the saved file.
        /// </summary>
        static void ReadBack()
        {
            var d = AppDomain.CurrentDomain;
            var s = History.All.First(x => x.GameId == (string)d.GetData("id"));
            d.SetData("back", string.Join(" ", s.Game, s.Minutes, Fmt.Num(s.AvgFps, 1), s.Low1, s.AvgPing, s.Start.ToString("s")));
        }
    }
}
