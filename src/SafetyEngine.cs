using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace GarreRo
{
    /// <summary>What a batch did: how many changes were made or put back, how many failed and why.</summary>
    public class ApplyResult
    {
        public int Applied { get; set; }
        public int Failed { get; set; }
        public bool NeedsReboot { get; set; }
        public string Summary { get; set; }
        /// <summary>The batch an Apply made, so its records can be restored as one.</summary>
        public string BatchId { get; set; }
    }

    /// <summary>Backup first, then apply, then verify; and restore by record kind.</summary>
    public static class SafetyEngine
    {
        static BackupStore Store()
        {
            if (Core.Backups == null) Core.Backups = BackupStore.Load();
            return Core.Backups;
        }

        /// <summary>
        /// Applies every op that isn't already at its target, as one batch. Each change is recorded
        /// (and saved) before it's made, so even a crash midway leaves a backup behind. An op that
        /// fails is counted, loses its record, and the rest go on.
        /// </summary>
        public static ApplyResult Apply(IEnumerable<Tweak> tweaks, string label, Action<string> progress, bool temporary = false)
        {
            progress = progress ?? delegate { };
            var store = Store();
            var res = new ApplyResult { BatchId = Guid.NewGuid().ToString("N") };
            var errors = new List<string>();
            bool pointMade = false;
            // One batch at a time, so two batches never back up the same value in between each other.
            lock (store)
            {
                foreach (var t in tweaks)
                {
                    if (t.Ops.Count == 0) { res.Failed++; errors.Add(t.Name + ": not available on this PC."); continue; }
                    foreach (var op in t.Ops)
                    {
                        ChangeRecord rec = null;
                        try
                        {
                            if (op.IsAtTarget()) continue;
                            // Gaming Mode's temporary batches run every game start: no restore point for those.
                            if (!pointMade && !temporary && Core.Settings.RestorePointBeforeBatch)
                            {
                                progress("Creating a Windows restore point…");
                                RestorePoint(label);
                                pointMade = true;
                            }
                            progress(t.Name + ": " + op.Target);
                            rec = op.Capture();
                            rec.Id = Guid.NewGuid().ToString("N");
                            rec.BatchId = res.BatchId; rec.BatchLabel = label;
                            rec.TweakId = t.Id; rec.TweakName = t.Name;
                            rec.Category = t.Category ?? rec.Category;
                            rec.Time = DateTime.Now; rec.Temporary = temporary;
                            store.Records.Add(rec);
                            store.Save();
                            op.Apply();
                            if (!op.Verify()) throw new Exception("the change didn't stick (now " + op.Current() + ").");
                            res.Applied++;
                            if (t.Reboot) res.NeedsReboot = true;
                        }
                        catch (Exception e)
                        {
                            Log.Error("apply " + t.Id + " " + op.Target, e);
                            res.Failed++;
                            errors.Add(t.Name + ": " + e.Message);
                            if (rec != null) { store.Records.Remove(rec); store.Save(); }
                        }
                    }
                }
            }
            res.Summary = Summary(res, errors, "change(s) applied and backed up", "Everything was already set. Nothing needed to change.");
            return res;
        }

        /// <summary>Puts the values from before back, newest change first, and marks each record restored.</summary>
        public static ApplyResult Restore(IEnumerable<ChangeRecord> records, Action<string> progress)
        {
            progress = progress ?? delegate { };
            var store = Store();
            var res = new ApplyResult();
            var errors = new List<string>();
            lock (store)
            {
                var list = records.OrderByDescending(r => r.Time).ThenByDescending(r => store.Records.IndexOf(r)).ToList();
                foreach (var r in list)
                {
                    try
                    {
                        progress("Restoring " + r.Target);
                        RestoreOne(r);
                        r.Restored = true;
                        r.RestoredAt = DateTime.Now;
                        res.Applied++;
                        var t = Catalog.Get(r.TweakId);
                        if (r.Kind == "Service" || (t != null && t.Reboot)) res.NeedsReboot = true;
                    }
                    catch (Exception e)
                    {
                        Log.Error("restore " + r.Target, e);
                        res.Failed++;
                        errors.Add((r.TweakName ?? r.Target) + ": " + e.Message);
                    }
                }
                store.Save();
            }
            res.Summary = Summary(res, errors, "value(s) put back to how they were before GarreRo", "Nothing to restore.");
            return res;
        }

        /// <summary>Restores every change still in place, Gaming Mode's included.</summary>
        public static ApplyResult RestoreAll(Action<string> progress)
        {
            return Restore(Store().Active(), progress);
        }

        static void RestoreOne(ChangeRecord r)
        {
            switch (r.Kind)
            {
                case "Registry": RegOp.Restore(r); break;
                case "Service": ServiceStartOp.Restore(r); break;
                case "ServiceStop": ServiceStopOp.Restore(r); break;
                case "Power": PowerOp.Restore(r); break;
                case "PowerPlan": PowerPlanOp.Restore(r); break;
                case "Task": TaskOp.Restore(r); break;
                case "Hibernate": HibernateOp.Restore(); break;
                case "NvDrs": NvDrsOp.Restore(r.Key, r.PrevData); break;
                case "NpiImport": NpiImportOp.Restore(r.PrevData); break;
                case "Dns": DnsOp.Restore(r); break;
                case "XmlValue": XmlValueOp.Restore(r); break;
                default: throw new Exception("GarreRo doesn't know how to put back a \"" + r.Kind + "\" change.");
            }
        }

        static string Summary(ApplyResult r, List<string> errors, string done, string nothing)
        {
            // No restart note here: Dlg.Result and Activation add their own from NeedsReboot.
            string s = r.Applied == 0 && r.Failed == 0 ? nothing : r.Applied + " " + done + ".";
            if (r.Failed > 0) s += " " + r.Failed + " failed:\n" + string.Join("\n", errors);
            return s;
        }

        // Windows only, and Windows allows one restore point a day by default: a failure is logged
        // and the batch goes on.
        static void RestorePoint(string label)
        {
            try
            {
                using (var c = new ManagementClass(@"\\.\root\default", "SystemRestore", null))
                    c.InvokeMethod("CreateRestorePoint", new object[] { "GarreRo: " + label, 12, 100 });
            }
            catch (Exception e) { Log.Error("restore point", e); }
        }
    }
}
