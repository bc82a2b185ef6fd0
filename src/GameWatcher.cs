using System;
using System.Collections.Generic;

namespace GarreRo
{
    /// <summary>Gaming Mode: applies a running game's profile and puts it back when the game quits.</summary>
    public class GameWatcher
    {
        public GameDef ActiveGame { get; private set; }
        public Profile ActiveProfile { get; private set; }
        public int GamePid { get; private set; }
        public string SessionBatch { get; private set; }
        public List<string> SessionLines { get; private set; } = new List<string>();
        public bool IsEnabled(string gameId) { throw new NotImplementedException(); }
        public void RestoreNow() { throw new NotImplementedException(); }
    }
}
