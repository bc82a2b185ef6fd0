/*
 * Checks that switching a startup item off goes through SafetyEngine like any tweak, is backed up
 * as one batch and can be put back. It also checks how BackupBatch.Group orders records and which
 * ones it keeps. Each instance points the item's approved-state key at its own HKCU subkey. It
 * deletes backups.json and clears Core.Backups so the store starts empty, and removes the subkey
 * in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace GarreRo.Tests
{
    // The Services page's startup switch and the Backups page's batches, on Mono's emulated
    // registry, with a backups.json of their own.
    public class BackupsRulesTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps repeated or parallel runs from sharing a key.
        /// </summary>
        readonly string key = @"Software\GarreRoTest-" + Guid.NewGuid().ToString("N");

        public BackupsRulesTests()
        {
            Sandbox.Dir("backups");
            File.Delete(Core.P("backups.json"));
            // Dropped so that no records from an earlier test stay in memory.
            Core.Backups = null;
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
            Core.Backups = null;
        }

        byte[] Approved(string name)
        {
            // Returns the raw binary value, or null when the key or the value is absent.
            using (var k = Registry.CurrentUser.OpenSubKey(key)) return k == null ? null : k.GetValue(name) as byte[];
        }

        [Fact]
        public void StartupAppSwitchedOffIsBackedUpAndItsBatchPutsItBack()
        {
            var app = new StartupItem { Name = "Discord", Command = "discord.exe", Enabled = true,
                ApprovedHive = RegistryHive.CurrentUser, ApprovedKey = key };
            var off = StartupApps.AsTweak(app, false);
            var r = SafetyEngine.Apply(new[] { off }, off.Name, null);
            Assert.Equal(1, r.Applied);
            var data = Approved("Discord");
            // Switching off writes a 12-byte value whose first byte is 3; switching on later
            // writes 2 in that byte.
            Assert.Equal(12, data.Length);
            Assert.Equal(3, data[0]);
            // Both directions are one app to the backups, so the row shows the change either way.
            Assert.StartsWith("Backed up", Shared.BackupStatus(StartupApps.AsTweak(app, true)));

            // Single proves that the one change formed exactly one batch, and its label is built
            // from the item's name.
            var batch = BackupBatch.Group(Core.Backups.Records).Single();
            Assert.Equal("Don't start Discord with Windows", batch.Label);
            Assert.Equal(1, SafetyEngine.Restore(batch.Active, null).Applied);
            // The value didn't exist before, so restoring deletes it, and afterwards the batch has
            // no active records.
            Assert.Null(Approved("Discord"));
            Assert.Empty(BackupBatch.Group(Core.Backups.Records).Single().Active);

            // With Enabled false, the switch-on tweak has something to change.
            app.Enabled = false;
            SafetyEngine.Apply(new[] { StartupApps.AsTweak(app, true) }, "on", null);
            Assert.Equal(2, Approved("Discord")[0]);
        }

        [Fact]
        public void BatchesGroupTheirChangesNewestFirstWithoutTheMaintenanceLog()
        {
            var t0 = new DateTime(2026, 3, 1, 12, 0, 0);
            // Times are minutes past a fixed base, so the expected order doesn't depend on the
            // clock.
            Func<string, int, bool, ChangeRecord> rec = (batch, min, restored) => new ChangeRecord {
                Kind = "Registry", BatchId = batch, BatchLabel = "label " + batch, Time = t0.AddMinutes(min), Restored = restored };
            // Batch a has an active record at minute 0 and a restored one at minute 1, batch b has
            // one at minute 5, and there is an Action record with no BatchId.
            var list = new List<ChangeRecord> {
                rec("a", 0, false), rec("b", 5, false), rec("a", 1, true),
                new ChangeRecord { Kind = "Action", TweakName = "Shader cache reset", Time = t0.AddMinutes(9) } };

            var batches = BackupBatch.Group(list);
            // b comes first because its time is newer, and the Action record forms no batch.
            Assert.Equal(new[] { "b", "a" }, batches.Select(b => b.Id));
            var a = batches[1];
            Assert.Equal("label a", a.Label);
            // a's Time is that of its minute-0 record. Records holds both of a's entries, while
            // Active keeps only the unrestored one.
            Assert.Equal(t0, a.Time);
            Assert.Equal(2, a.Records.Count);
            Assert.Same(list[0], a.Active.Single());
        }
    }
}
