using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreRo
{
    /// <summary>Every change GarreRo made, with the value from before: backups.json in the data folder.</summary>
    public class BackupStore
    {
        public List<ChangeRecord> Records { get; set; } = new List<ChangeRecord>();

        static string FilePath { get { return Core.P("backups.json"); } }

        public static BackupStore Load()
        {
            var s = Json.Load<BackupStore>(FilePath);
            if (s.Records == null) s.Records = new List<ChangeRecord>();
            // The JSON keeps times in UTC; the pages show them as local times.
            foreach (var r in s.Records) { r.Time = r.Time.ToLocalTime(); r.RestoredAt = r.RestoredAt.ToLocalTime(); }
            return s;
        }

        // The engine and the maintenance actions can write from different threads.
        public void Save() { lock (this) Json.Save(FilePath, this); }

        /// <summary>The newest change of this tweak that is still in place, or null.</summary>
        public ChangeRecord LastFor(string tweakId)
        {
            lock (this) return Records.LastOrDefault(r => r.TweakId == tweakId && !r.Restored);
        }

        /// <summary>The changes that are still in place and can be put back, newest first.</summary>
        public List<ChangeRecord> Active()
        {
            lock (this) return Records.Where(r => !r.Restored && r.Kind != "Action").Reverse().ToList();
        }

        /// <summary>Logs a maintenance action (a cache cleared, a file saved): shown in the history, nothing to restore.</summary>
        public void AddAction(string what, string detail)
        {
            lock (this)
            {
                Records.Add(new ChangeRecord
                {
                    Id = Guid.NewGuid().ToString("N"), Kind = "Action", Category = "Maintenance",
                    TweakName = what, Target = what, NewDisplay = detail, Time = DateTime.Now
                });
                Save();
            }
        }
    }
}
