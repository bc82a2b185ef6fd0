using System;
using System.Collections.Generic;

namespace GarreRo
{
    public class StartupItem
    {
        public bool Enabled { get; set; }
    }

    /// <summary>What runs on this PC: services and startup apps.</summary>
    public static class SystemItems
    {
        public static string ServiceTag(string service) { throw new NotImplementedException(); }
        public static List<StartupItem> StartupItems() { throw new NotImplementedException(); }
    }
}
