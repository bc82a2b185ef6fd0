using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GarreRo
{
    /// <summary>The last scan: the optimization score and the tweaks worth applying.</summary>
    public class ScanResult
    {
        public int Score { get; set; }
        public List<Tweak> Recommended { get; set; } = new List<Tweak>();
    }

    /// <summary>The dialogs around the safety engine: preview, apply, undo, scan.</summary>
    public static class Flows
    {
        public static Task Apply(IEnumerable<Tweak> tweaks, string label) { throw new NotImplementedException(); }
        public static void ApplyOne(Tweak t) { throw new NotImplementedException(); }
        public static void TurnOff(Tweak t) { throw new NotImplementedException(); }
        public static void Maintenance(string title, string warning, Func<string> action, bool confirm = false) { throw new NotImplementedException(); }
        public static Task Scan() { throw new NotImplementedException(); }
        public static void OptimizeNow() { throw new NotImplementedException(); }
    }
}
