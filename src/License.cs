using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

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
        // Activation.cs compares these two texts word for word.
        const string NeedsOnline = "GarreRo needs to check your license online. Connect to the internet and try again.";
        const string TrialEnded = "Your free trial has ended. Get a license key on Discord to keep using GarreRo.";

        // GarreRo's public key. Offline keys and the licence server's leases are both checked against it.
        // Its private half was thrown away when the pair was made, so no key or lease can be made for it.
        const string PublicKey = "<RSAKeyValue><Modulus>yTvcBJRJou5enw9MWZJxsFTkk1QK6WMK/UXbcvmTCyqn2RZ/4XjH2Us+1sCZiP/K/j/VKir5+OaBI5V08/Kjr9CzmhUt928ltS3cedv0dRXSxfA4028ebn3vOQCPpE6FHz4Cef5GLnEwl2tkQBzbXFYs/LIlBfsXJf55ofwTW1siZ7mJ1vQWLVsOayL2IApVF4rEUFoGmnj4gIWbayKWOFfw0CpHOnRI0MkSFOfrRJBUQbE0tSfbmeDjjBd4+QPDJCo2xHMn9Xwkz7NVD1us8nQoqR7tJhvwNFgUbXlvrVO/q5r/m5vWy0vFMvTGbayTpLzJ8dImEEg1XY1gZzFWiQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        static string KeyFile { get { return Core.P("license.key"); } }
        static string LeaseFile { get { return Core.P("license.lease"); } }

        public static LicenseInfo Current { get; set; }

        public static string Stored()
        {
            try { var k = File.ReadAllText(KeyFile).Trim(); return k.Length > 0 ? k : null; }
            catch { return null; }      // none saved yet
        }

        public static void Save(string key) { File.WriteAllText(KeyFile, key); }

        public static bool Validate(string key, out LicenseInfo info, out string reason)
        {
            key = (key ?? "").Trim();
            if (LicenseOnline.LooksLikeCode(key))
            {
                string lease;
                try { lease = File.ReadAllText(LeaseFile); } catch { lease = null; }
                return CheckLease(lease, key, out info, out reason);
            }
            bool signed = false; long until;
            info = key.StartsWith("OPTI-") ? Read("OPTI-", key.Substring(5), out signed, out until) : null;
            reason = info == null ? "That doesn't look like a GarreRo license key. Check that you copied all of it." : Refusal(info, signed);
            return reason == null;
        }

        // Takes a lease the licence server granted for code (null: the code a new trial comes with),
        // checked like a stored one, and keeps it with its code for the next start.
        internal static LicenseInfo Accept(string lease, string code)
        {
            LicenseInfo info; string reason;
            if (!CheckLease(lease, code, out info, out reason)) return null;
            File.WriteAllText(LeaseFile, lease);
            Save(info.Code);
            return info;
        }

        static bool CheckLease(string lease, string code, out LicenseInfo info, out string reason)
        {
            bool signed = false; long until = 0;
            var l = lease == null ? null : Read("LEASE-", lease.Trim(), out signed, out until);
            reason = l == null || (code != null && l.Code != code) ? NeedsOnline : Refusal(l, signed);
            // A lease is good until its own date; after that, or with any other fault but an ended
            // trial, only the server can say.
            if (reason == null ? until <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() : reason != TrialEnded)
                reason = NeedsOnline;
            info = reason == null ? l : new LicenseInfo { Code = code };
            info.Online = true;
            return reason == null;
        }

        // Why a licence can't be used here, or null when it can. The PC and the date are looked at
        // before the signature so that a real key for another PC, or past its date, is told so;
        // nothing passes without the signature.
        static string Refusal(LicenseInfo l, bool signed)
        {
            if (l.Hwid != "*" && l.Hwid != Hwid.Get())
                return "This license key is for another PC. Send your Hardware ID on Discord to get one for this PC.";
            if (l.Expires != 0 && l.Left.TotalSeconds <= 0)
                return l.Trial ? TrialEnded : "This license key ended on " + l.ExpiresAt.ToString("d MMM yyyy", CultureInfo.InvariantCulture) + ". Get a new one on Discord.";
            return signed ? null : "This license key isn't genuine. Get your key from the GarreRo Discord.";
        }

        // A signed token is payload.signature, both base64url: the payload is the licence as JSON,
        // and the signature covers the kind ("OPTI-" or "LEASE-") and the payload text, so a lease
        // can't pass for an offline key. Null when the token can't be read.
        static LicenseInfo Read(string kind, string token, out bool signed, out long until)
        {
            signed = false; until = 0;
            var parts = token.Split('.');
            if (parts.Length != 2) return null;
            try
            {
                byte[] data = Unbase64(parts[0]), sig = Unbase64(parts[1]);
                var ser = new JavaScriptSerializer();
                var d = ser.DeserializeObject(Encoding.UTF8.GetString(data)) as Dictionary<string, object>;
                if (d == null) return null;
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKey);
                    signed = rsa.VerifyData(Encoding.ASCII.GetBytes(kind + parts[0]), "SHA256", sig);
                }
                var info = ser.ConvertToType<LicenseInfo>(d);
                info.Online = false;
                if (d.ContainsKey("Until")) until = Convert.ToInt64(d["Until"]);
                return info;
            }
            catch (Exception) { return null; }      // not base64, not JSON, or fields of the wrong type
        }

        static byte[] Unbase64(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }
    }
}
