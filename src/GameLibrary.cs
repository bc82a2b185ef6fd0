using System;

namespace GarreRo
{
    /// <summary>A background scan of the games that the launchers installed.</summary>
    public static class GameLibrary
    {
        public static bool Ready { get; private set; }
        public static event Action Updated;
    }
}
