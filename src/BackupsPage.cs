using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GarreRo
{
    public class BackupsPage : Page
    {
        public override string Title => "Backups";
        public override string Subtitle => "Every change GarreRo made, with the value from before";

        public override UIElement Build()
        {
            var root = new StackPanel();
            List<ChangeRecord> all;
            // The engine adds records from other threads under the store's lock.
            lock (Core.Backups) all = Core.Backups.Records.ToList();
            var batches = BackupBatch.Group(all);
            int active = batches.Sum(b => b.Active.Count);
            U.Add(root, U.Card(U.Cols(16, new[] { "Auto", "*", "Auto" },
                U.Icon("\uE81C", 26, active > 0 ? Theme.Safe : Theme.Muted),
                U.V(4, U.H(active > 0 ? active + " change(s) can be put back" : "Nothing to put back", 17),
                    U.Sub("Every change is backed up before it's made and checked after. Restore one change, a whole batch, or everything.", 12.5)),
                active > 0 ? U.Danger("Restore everything", () => Restore("Restore everything?",
                    "Puts back all " + active + " change(s) GarreRo made, the newest first.", SafetyEngine.RestoreAll), "\uE777") : null), 20));

            U.Add(root, U.Section("Changes", batches.Count == 0 ? "Nothing changed yet. Every tweak you apply shows up here, ready to be put back" : "Newest first · open a batch to restore a single change"), 28);
            if (batches.Count > 0)
                U.Add(root, U.V(10, batches.Select(BatchCard).ToArray()), 14);

            U.Add(root, U.Section("Maintenance log", "Cleanups remove files for good, so they can't be restored. This is what ran and what it freed"), 28);
            var actions = all.Where(r => r.Kind == "Action").Reverse().Select(a => (UIElement)U.Cols(14, new[] { "*", "Auto" },
                U.V(2, U.T(a.TweakName, 13), U.Sub(a.NewDisplay, 12)), U.T(Fmt.When(a.Time), 12, Theme.Muted))).ToArray();
            U.Add(root, actions.Length == 0 ? U.Card(U.Sub("No cleanups yet. Clearing a cache or temporary files shows up here.", 12.5), 18)
                                            : U.RowPanel(actions), 14);
            return root;
        }

        UIElement BatchCard(BackupBatch b)
        {
            var open = b.Active;
            int restored = b.Records.Count - open.Count;
            string sub = Fmt.When(b.Time) + " · " + b.Records.Count + " change(s)"
                + (restored == 0 ? "" : open.Count == 0 ? " · all restored" : " · " + restored + " restored");
            UIElement right = open.Count == 0 ? (UIElement)U.Badge("RESTORED", Theme.Muted)
                : U.Ghost("Restore batch", () => Restore("Restore " + b.Label + "?",
                    open.Count + " value(s) go back to how they were before this batch.", p => SafetyEngine.Restore(open, p)), "\uE777");
            return U.Collapsible(b.Label, sub, U.V(12, b.Records.Select(RecordRow).ToArray()), false, "batch:" + b.Id, right);
        }

        UIElement RecordRow(ChangeRecord r)
        {
            var name = U.T(r.TweakName, 13);
            name.FontWeight = FontWeights.SemiBold;
            var what = U.V(3, name, U.Mono(r.Target, 11),
                U.Hs(14, U.Mono("Before → " + r.PrevDisplay, 11, Theme.Muted), U.Mono("GarreRo → " + r.NewDisplay, 11, Theme.Orange)));
            UIElement right = r.Restored ? (UIElement)U.T("Restored " + Fmt.When(r.RestoredAt), 12, Theme.Safe)
                : U.Ghost("Restore", () => Restore("Restore " + r.TweakName + "?",
                    r.Target + " goes back to " + r.PrevDisplay + ".", p => SafetyEngine.Restore(new[] { r }, p)));
            return U.Cols(14, new[] { "*", "Auto" }, what, right);
        }

        async void Restore(string title, string text, Func<Action<string>, ApplyResult> work)
        {
            if (!Dlg.Confirm(title, text, null, "Restore")) return;
            ApplyResult r;
            try { r = await Dlg.Progress("Restoring", work); }
            catch (Exception ex) { Log.Error("restore", ex); Dlg.Info("Restore failed", ex.Message); return; }
            Dlg.Result("Restored", r);
            Core.RaiseChanged();
        }
    }

    /// <summary>Changes made together (one apply, one profile, one game session), to list and put back as one.</summary>
    public class BackupBatch
    {
        public string Id, Label;
        public DateTime Time;
        public List<ChangeRecord> Records;

        /// <summary>The changes of the batch still in place.</summary>
        public List<ChangeRecord> Active { get { return Records.Where(r => !r.Restored).ToList(); } }

        /// <summary>The changes by batch, newest batch first. Maintenance actions have nothing to put
        /// back, so they are in no batch.</summary>
        public static List<BackupBatch> Group(IEnumerable<ChangeRecord> records)
        {
            return records.Where(r => r.Kind != "Action").GroupBy(r => r.BatchId)
                .Select(g => new BackupBatch { Id = g.Key, Label = g.First().BatchLabel, Time = g.Min(r => r.Time), Records = g.ToList() })
                .OrderByDescending(b => b.Time).ToList();
        }
    }
}
