using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace GarreRo
{
    /// <summary>A game GarreRo knows: its process names, genre and anti-cheat.</summary>
    public class GameDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Exe { get; set; }
        public IEnumerable<string> Processes { get; set; }
        public IEnumerable<string> Aliases { get; set; } = new string[0];
        public string Genre { get; set; }
        public string AntiCheat { get; set; }
        public bool Detailed { get; set; }
        public bool IsInstalled() { throw new NotImplementedException(); }
        public bool IsMatch(Process p) { throw new NotImplementedException(); }
    }

    /// <summary>The supported games, plus the ones the library scan found installed.</summary>
    public static class Games
    {
        public static List<GameDef> All { get { throw new NotImplementedException(); } }
        public static GameDef Get(string id) { throw new NotImplementedException(); }
        public static bool IsRunning(string id) { throw new NotImplementedException(); }
        public static string ProfileFor(GameDef g) { throw new NotImplementedException(); }
        public static int MinecraftRamGB(string variant, double systemRamGB) { throw new NotImplementedException(); }
        public static string MinecraftArgs(int gb) { throw new NotImplementedException(); }
    }

    /// <summary>Per-genre recommended settings and what the anti-cheats are.</summary>
    public static class GameCatalog
    {
        public static bool IsKernel(string antiCheat) { throw new NotImplementedException(); }
        public static string[][] Tips(string genre, bool lowVram) { throw new NotImplementedException(); }
    }
}
