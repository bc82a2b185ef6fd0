using System;
using System.Collections.Generic;
using System.Windows;

namespace GarreRo
{
    /// <summary>Past game sessions: sessions.json.</summary>
    public static class History
    {
        public static List<SessionSummary> All { get { throw new NotImplementedException(); } }
        public static UIElement Card(string gameId) { throw new NotImplementedException(); }
    }
}
