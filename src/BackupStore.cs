using System;
using System.Collections.Generic;

namespace GarreRo
{
    /// <summary>Every change GarreRo made, with the value from before: backups.json in the data folder.</summary>
    public class BackupStore
    {
        public static BackupStore Load() { throw new NotImplementedException(); }
        public ChangeRecord LastFor(string tweakId) { throw new NotImplementedException(); }
        public List<ChangeRecord> Active() { throw new NotImplementedException(); }
        public void AddAction(string what, string detail) { throw new NotImplementedException(); }
    }
}
