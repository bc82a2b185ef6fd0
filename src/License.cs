using System;

namespace GarreRo
{
    /// <summary>A licence: who it is for, its plan, the PC it is bound to and when it ends.</summary>
    public class LicenseInfo
    {
        public string Name { get; set; }
        public string Plan { get; set; }
        public string Hwid { get; set; }        // "*" means any PC
        public string Code { get; set; }
        public long Expires { get; set; }       // Unix seconds; 0 never ends
        public bool Online { get; set; }        // a code checked by the licence server
        public bool Trial { get { return Plan == "trial"; } }
        public DateTime ExpiresAt { get { return Expires == 0 ? DateTime.MaxValue : DateTimeOffset.FromUnixTimeSeconds(Expires).LocalDateTime; } }
        public TimeSpan Left { get { return Expires == 0 ? TimeSpan.MaxValue : DateTimeOffset.FromUnixTimeSeconds(Expires) - DateTimeOffset.UtcNow; } }
    }

    /// <summary>The licence in use, and the checks of a stored key.</summary>
    public static class License
    {
        public static LicenseInfo Current { get; set; }
        public static string Stored() { throw new NotImplementedException(); }
        public static void Save(string key) { throw new NotImplementedException(); }
        public static bool Validate(string key, out LicenseInfo info, out string reason) { throw new NotImplementedException(); }
    }
}
