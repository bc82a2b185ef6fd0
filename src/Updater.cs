using System;
using System.Collections.Generic;

namespace GarreRo
{
    /// <summary>A message from GarreRo, shown on the Dashboard.</summary>
    public class Notice
    {
        public string Id { get; set; }
        public string Level { get; set; }
        public string Text { get; set; }
        public string Url { get; set; }
    }

    /// <summary>One available update.</summary>
    public class UpdateInfo
    {
        public string Version { get; set; }
        public string Url { get; set; }
        public string Sha256 { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>Self-update, the broadcast notice and the paused tweaks, from the update manifest.</summary>
    public static class Updater
    {
        public static UpdateInfo Available { get; private set; }
        public static string Status { get; private set; }
        public static Notice CurrentNotice { get; private set; }
        public static Dictionary<string, string> PausedTweaks { get; private set; } = new Dictionary<string, string>();
        public static string CurrentText { get { throw new NotImplementedException(); } }
        public static void Start() { throw new NotImplementedException(); }
        public static void Check(bool force) { throw new NotImplementedException(); }
        public static string Install() { throw new NotImplementedException(); }
    }
}
