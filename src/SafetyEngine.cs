using System;
using System.Collections.Generic;

namespace GarreRo
{
    /// <summary>What a batch did: how many changes were made or put back, how many failed and why.</summary>
    public class ApplyResult
    {
        public int Applied { get; set; }
        public int Failed { get; set; }
        public bool NeedsReboot { get; set; }
        public string Summary { get; set; }
    }

    /// <summary>Backup first, then apply, then verify; and restore by record kind.</summary>
    public static class SafetyEngine
    {
        public static ApplyResult Restore(IEnumerable<ChangeRecord> records, Action<string> progress) { throw new NotImplementedException(); }
        public static ApplyResult RestoreAll(Action<string> progress) { throw new NotImplementedException(); }
    }
}
