using System;

namespace GarreRo
{
    /// <summary>The compact side panel: live stats, the running game and the latest AI answer.</summary>
    public static class SidePanel
    {
        public static void RenderTo(string outFile, string layout) { throw new NotImplementedException(); }
    }
}
