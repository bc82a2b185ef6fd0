using System;
using System.Collections.Generic;

namespace GarreRo
{
    /// <summary>Quick Windows fixes on the Tools page, each switched through the safety engine.</summary>
    public static class Troubleshoot
    {
        public class Item
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Desc { get; set; }
            public string OffWarning { get; set; }
            public Func<bool?> State { get; set; }
            public Func<bool, IEnumerable<TweakOp>> Ops { get; set; }
        }

        public static IEnumerable<Item> All { get { throw new NotImplementedException(); } }
        public static bool IsSecurity(Item it) { throw new NotImplementedException(); }
        public static Tweak AsTweak(Item it, bool on) { throw new NotImplementedException(); }
        public static List<string> AntiCheats() { throw new NotImplementedException(); }
    }
}
