using System;

namespace GarreRo
{
    /// <summary>The licence server: online codes, the free trial and renewals.</summary>
    public static class LicenseOnline
    {
        public static bool Enabled { get { throw new NotImplementedException(); } }
        public static bool LooksLikeCode(string text) { throw new NotImplementedException(); }
        public static LicenseInfo Activate(string code, out string error) { throw new NotImplementedException(); }
        public static LicenseInfo StartTrial(out string error) { throw new NotImplementedException(); }
        public static bool Renew(string code, out string reason) { throw new NotImplementedException(); }
        public static void RenewInBackground(string code) { throw new NotImplementedException(); }
    }
}
