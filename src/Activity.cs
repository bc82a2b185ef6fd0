using System;

namespace GarreRo
{
    /// <summary>What GarreRo is doing now, shown as the Discord presence when that is on.</summary>
    public static class Activity
    {
        public static void Update() { throw new NotImplementedException(); }
    }

    /// <summary>Discord Rich Presence.</summary>
    public static class DiscordPresence
    {
        public static void TestShow(string game, int seconds) { throw new NotImplementedException(); }
    }
}
