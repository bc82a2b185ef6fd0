/*
 * Drives SafetyEngine end to end on catalog, custom and hand-built tweaks. Apply returns applied
 * and failed counts, a batch id and a summary, and it records each change in Core.Backups. Restore
 * and RestoreAll then use those records to put values back. Most tweaks write DWORDs under a
 * per-instance HKCU key made by RegTweak; tests that touch shared paths note whether they created
 * the key and clean up only what they made. The rest check Catalog defaults, ScanResult scoring,
 * an entry edit inside a DirectX settings string and an XML value op.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace GarreRo.Tests
{
    // The tweak engine on Mono's emulated registry. Every test keeps its own backups.json and
    // removes the registry keys it made.
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps each test instance on its own key.
        /// </summary>
        readonly string key = @"Software\GarreRoTest-" + Guid.NewGuid().ToString("N");

        public EngineTests()
        {
            Sandbox.Dir("engine");
            File.Delete(Core.P("backups.json"));
            Core.Backups = null;
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
            Core.Backups = null;
        }

        /// <summary>
        /// Returns null when the key or the value is missing.
        /// </summary>
        object Value(string name)
        {
            using (var k = Registry.CurrentUser.OpenSubKey(key)) return k == null ? null : k.GetValue(name);
        }

        /// <summary>
        /// The tweak's only op sets a DWORD named after the id under the test key; Build is a
        /// delegate, so the op list is made each time it is called.
        /// </summary>
        Tweak RegTweak(string id, Risk risk, object data)
        {
            return new Tweak { Id = id, Name = id, Category = "FPS", Risk = risk,
                Build = () => new List<TweakOp> { new RegOp(RegistryHive.CurrentUser, key, id, RegistryValueKind.DWord, data) } };
        }

        [Fact]
        public void CatalogTweakIsBackedUpVerifiedAndPutBackByNetworkDefaults()
        {
            const string mm = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
            // The first missing key of the path is the one this test makes, and removes.
            string made = null, part = null;
            // Walks the path one prefix at a time; made ends as the shortest missing prefix, or
            // null if the whole path already exists.
            foreach (var seg in mm.Split('\\'))
            {
                part = part == null ? seg : part + "\\" + seg;
                using (var k = Registry.LocalMachine.OpenSubKey(part)) if (k == null && made == null) made = part;
            }
            // The value must be absent beforehand, because the test expects PrevExists to be false
            // and the value to be gone after the restore.
            using (var k = Registry.LocalMachine.OpenSubKey(mm)) Assert.Null(k?.GetValue("NetworkThrottlingIndex"));
            try
            {
                var t = Catalog.Get("net.throttling");
                // The label passed here becomes the record's BatchLabel, checked below.
                var r = SafetyEngine.Apply(new[] { t }, "Network · Lowest Ping", null);
                Assert.Equal(1, r.Applied);
                Assert.Equal(0, r.Failed);
                // This tweak reports that it needs a reboot, through NeedsReboot.
                Assert.True(r.NeedsReboot);
                // GetValue returns a DWORD as an int, so the written value reads back as -1.
                using (var k = Registry.LocalMachine.OpenSubKey(mm)) Assert.Equal(-1, k.GetValue("NetworkThrottlingIndex"));
                Assert.True(t.IsApplied());
                var rec = Core.Backups.LastFor("net.throttling");
                Assert.Equal(r.BatchId, rec.BatchId);
                Assert.Equal("Network · Lowest Ping", rec.BatchLabel);
                // PrevExists false means the restore deletes the value instead of writing an old
                // one.
                Assert.False(rec.PrevExists);

                // The Network page's "Restore defaults".
                var recs = Core.Backups.Active().Where(x => x.Category == "Network" && !x.Temporary).ToList();
                // Temporary records are left out by the filter, and the single Network record is
                // restored.
                Assert.Equal(1, SafetyEngine.Restore(recs, null).Applied);
                using (var k = Registry.LocalMachine.OpenSubKey(mm)) Assert.Null(k.GetValue("NetworkThrottlingIndex"));
                Assert.True(rec.Restored);
                // LastFor returns null once the tweak's only record has been restored.
                Assert.Null(Core.Backups.LastFor("net.throttling"));
                Assert.False(t.IsApplied());
            }
            finally
            {
                // Deleting the shortest missing prefix removes everything the test created;
                // otherwise only the value is removed.
                if (made != null) Registry.LocalMachine.DeleteSubKeyTree(made, false);
                else using (var k = Registry.LocalMachine.OpenSubKey(mm, true)) k.DeleteValue("NetworkThrottlingIndex", false);
            }
        }

        [Fact]
        public void CustomTweakIsAppliedAndUndone()
        {
            // Old exists beforehand so that the delete step has a value to back up and later
            // restore.
            using (var k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue("Old", "keep");
            var d = new CustomTweakDef { Id = "t1", Name = "Test tweak" };
            // Data "0x1F" is read as hex, which is the 31 checked below.
            d.Steps.Add(new CustomStep { Kind = "set", Path = @"HKCU\" + key, Name = "Fresh", Type = "DWORD", Data = "0x1F" });
            d.Steps.Add(new CustomStep { Kind = "delete", Path = @"HKCU\" + key, Name = "Old" });
            Assert.Empty(CustomTweaks.Problems(d));
            var t = CustomTweaks.ToTweak(d);

            // Two steps give two ops, and each counts as applied.
            Assert.Equal(2, SafetyEngine.Apply(new[] { t }, t.Name, null).Applied);
            Assert.Equal(31, Value("Fresh"));
            Assert.Null(Value("Old"));
            Assert.True(t.IsApplied());

            // Undo, as Flows.TurnOff does: the tweak's own records.
            var recs = Core.Backups.Active().Where(r => r.TweakId == t.Id).ToList();
            // The restore deletes Fresh and writes Old back with its saved string.
            Assert.Equal(2, SafetyEngine.Restore(recs, null).Applied);
            Assert.Null(Value("Fresh"));
            Assert.Equal("keep", Value("Old"));
            Assert.False(t.IsApplied());
        }

        [Fact]
        public void FailedOpsAreCountedAndDroppedWhileTheRestApply()
        {
            // The 8-hex-digit random suffix gives a service name that won't be installed.
            string svc = "GarreRoNoSuch" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The service fails while being backed up; the DNS change once it's recorded (no netsh
            // here, and no such adapter anywhere), so its record must go again.
            var missing = new Tweak { Id = "test.svc", Name = "Missing service", Category = "Services",
                Build = () => new List<TweakOp> { new ServiceStartOp(svc, 4) } };
            var dns = new Tweak { Id = "test.dns", Name = "DNS", Category = "Network",
                Build = () => new List<TweakOp> { new DnsOp("{" + Guid.NewGuid() + "}", svc, new[] { "127.0.0.1" }) } };
            // Apply keeps going after failures: of three tweaks, only the registry one applies,
            // and both failure reasons appear in Summary.
            var r = SafetyEngine.Apply(new[] { missing, dns, RegTweak("test.reg", Risk.Safe, 1) }, "Mixed", null);
            Assert.Equal(1, r.Applied);
            Assert.Equal(2, r.Failed);
            Assert.Contains("The " + svc + " service isn't installed", r.Summary);
            Assert.Contains("DNS: netsh", r.Summary);
            Assert.Equal(1, Value("test.reg"));
            // Single over this batch's records proves that the failed ops left no record behind.
            Assert.Equal("test.reg", Core.Backups.Records.Single(x => x.BatchId == r.BatchId).TweakId);
        }

        [Fact]
        public void RecordsComeBackAfterLoadAndRestoreNewestFirst()
        {
            // Two applies give two records for test.v; the second one's previous value is the 1
            // written by the first.
            SafetyEngine.Apply(new[] { RegTweak("test.v", Risk.Safe, 1) }, "First", null);
            SafetyEngine.Apply(new[] { RegTweak("test.v", Risk.Safe, 2) }, "Second", null);
            // A third record of another kind, to check that Load keeps every record.
            Core.Backups.AddAction("Cache cleared", "3 files");

            // Load reads backups.json again, so the checks below prove records survive saving,
            // with PrevData as a string and Time in local time.
            var back = BackupStore.Load();
            Assert.Equal(3, back.Records.Count);
            var last = back.LastFor("test.v");
            Assert.Equal("Second", last.BatchLabel);
            Assert.Equal("1", last.PrevData);
            Assert.Equal(DateTimeKind.Local, last.Time.Kind);
            // The action is history only; the two changes are active, newest first.
            Assert.Equal(new[] { "Second", "First" }, back.Active().Select(x => x.BatchLabel));

            // Oldest first would end on 1; newest first ends where it all began: no value.
            Core.Backups = back;
            // Each active record counts as one applied restore. A fresh Load then finds nothing
            // active, so the Restored flags were saved.
            Assert.Equal(2, SafetyEngine.RestoreAll(null).Applied);
            Assert.Null(Value("test.v"));
            Assert.Empty(BackupStore.Load().Active());
        }

        [Fact]
        public void CatalogHoldsEveryIdTheProgramNames()
        {
            // Pro.Starter's ids are all in the Gaming profile (Pro itself can't load under Mono).
            var named = ProfileStore.Load().BuiltIn.SelectMany(p => p.Tweaks)
                .Concat(new[] { "gpu.nv.pstate0", "sys.faststartup", "net.eee", "net.throttling", "net.intmod", "gpu.msi" })
                .Distinct().OrderBy(x => x);
            // The expected set is every id in the built-in profiles plus the fixed list, without
            // duplicates and sorted. Equality means the catalog has no other id and lacks none of
            // these.
            Assert.Equal(named, Catalog.All.Select(t => t.Id).OrderBy(x => x));
            // Every tweak's Category must be one of Catalog.Categories.
            Assert.All(Catalog.All, t => Assert.Contains(t.Category, Catalog.Categories));
        }

        [Fact]
        public void DefaultOpsGiveTheWindowsDefaults()
        {
            // Desired holds each default as a string, and lat.mouseaccel has three such ops.
            Assert.Equal(new[] { "1", "6", "10" }, Catalog.Get("lat.mouseaccel").DefaultOps().Select(o => o.Desired));
            // Windows doesn't set AutoGameModeEnabled: its default is no value at all.
            var gameMode = (RegOp)Catalog.Get("fps.gamemode").DefaultOps().Single();
            Assert.True(gameMode.Delete);
            // A tweak with no known default returns null, not an empty list.
            Assert.Null(Catalog.Get("gpu.msi").DefaultOps());
            Assert.Null(Catalog.Get("lat.usbsuspend").DefaultOps());
        }

        [Fact]
        public void ScanScoresTheRecommendedTweaksInPlace()
        {
            // done is already at its target and open isn't.
            using (var k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue("done", 1);
            var open = RegTweak("open", Risk.Safe, 1);
            var tweaks = new[]
            {
                RegTweak("done", Risk.Safe, 1), open,
                RegTweak("caution", Risk.Caution, 1), RegTweak("blocked", Risk.Unsupported, 1),
                new Tweak { Id = "none", Name = "none", Risk = Risk.Safe, Build = () => new List<TweakOp>() },
            };
            // The 50 and the single recommendation show that only open is offered: done is already
            // applied, and the caution, unsupported and op-less tweaks are not recommended. An
            // empty list scores 100.
            var scan = ScanResult.Of(tweaks);
            Assert.Equal(50, scan.Score);
            Assert.Equal(new[] { open }, scan.Recommended);
            Assert.Equal(100, ScanResult.Of(new Tweak[0]).Score);
        }

        [Fact]
        public void WindowedOptimizationsChangeOnlyTheirEntryAndTurnOffPutsTheStringBack()
        {
            // old holds three semicolon-separated entries, and the tweak may change only
            // SwapEffectUpgradeEnable.
            const string gpu = @"Software\Microsoft\DirectX\UserGpuPreferences", old = "AutoHDREnable=1;SwapEffectUpgradeEnable=0;VRROptimizeEnable=0;";
            bool made;
            // made records whether the DirectX key was absent, so cleanup removes the whole key
            // only if this test created it.
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\DirectX")) made = k == null;
            Func<object> value = () => { using (var k = Registry.CurrentUser.OpenSubKey(gpu)) return k?.GetValue("DirectXUserGlobalSettings"); };
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(gpu)) k.SetValue("DirectXUserGlobalSettings", old);
                var t = Catalog.Get("gpu.windowedopt");
                t.Invalidate();
                Assert.False(t.IsApplied());
                Assert.Equal(1, SafetyEngine.Apply(new[] { t }, t.Name, null).Applied);
                // Only the middle entry changes from 0 to 1; the other entries and the trailing
                // semicolon stay as they were.
                Assert.Equal("AutoHDREnable=1;SwapEffectUpgradeEnable=1;VRROptimizeEnable=0;", value());
                Assert.True(t.IsApplied());

                Assert.Equal(1, SafetyEngine.Restore(Core.Backups.Active().Where(r => r.TweakId == t.Id).ToList(), null).Applied);
                // The restore writes back the whole original string.
                Assert.Equal(old, value());
                // Turn off with no backup: the Windows default takes out only this entry.
                Assert.Equal(1, SafetyEngine.Apply(new[] { new Tweak { Id = t.Id + ".default", Build = t.DefaultOps } }, t.Name, null).Applied);
                Assert.Equal("AutoHDREnable=1;VRROptimizeEnable=0;", value());
            }
            finally
            {
                if (made) Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\DirectX", false);
                else using (var k = Registry.CurrentUser.OpenSubKey(gpu, true)) k?.DeleteValue("DirectXUserGlobalSettings", false);
            }
        }

        [Fact]
        public void FrameCapValueIsBackedUpAndPutBack()
        {
            // Sandbox.Dir returns the folder path, used here for a scratch settings file.
            string file = Path.Combine(Sandbox.Dir("gta"), "gta5_settings.xml");
            File.WriteAllText(file, "<Settings>\n  <VSync value=\"1\" />\n</Settings>");
            var op = new XmlValueOp(file, "VSync", "0", "VSync", "fivem", GtaSettings.VSync);
            // Current passes the stored "1" through GtaSettings.VSync, giving "On".
            Assert.Equal("On", op.Current());
            Assert.False(op.IsAtTarget());
            // Capture returns the record that Restore later uses to write "1" back.
            var rec = op.Capture();
            GtaSettings.Write(file, "VSync", "0");      // what Apply writes once the game is closed
            Assert.True(op.IsAtTarget());

            Assert.Equal(1, SafetyEngine.Restore(new[] { rec }, null).Applied);
            Assert.Equal("1", GtaSettings.Read(file, "VSync"));
            // Capturing an element the file doesn't have throws, with a message telling the user
            // to start the game once.
            var ex = Assert.ThrowsAny<Exception>(() => new XmlValueOp(file, "FrameLimit", "0", "Frame limit", "fivem", v => v).Capture());
            Assert.Contains("Start the game once", ex.Message);
        }
    }
}
