using System;

namespace GarreRo
{
    /// <summary>Google Drive sign-in: the page the browser shows when it is done.</summary>
    public static class GDrive
    {
        public static string DonePage(bool ok, string error) { throw new NotImplementedException(); }
    }
}
