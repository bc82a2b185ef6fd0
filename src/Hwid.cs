using System;

namespace GarreRo
{
    /// <summary>A stable, readable ID of this PC's hardware, with no personal data.</summary>
    public static class Hwid
    {
        public static string Get() { throw new NotImplementedException(); }
    }
}
