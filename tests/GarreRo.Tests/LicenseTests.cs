/*
 * Tests license checks using keys and leases signed by a throwaway RSA key, which the app must
 * treat as forgeries, and tests the online activation and trial calls against a local HTTP server.
 * Token builds base64url(JSON payload) + "." + base64url(RSA-SHA256 signature over kind followed
 * by the payload text). The tokens therefore keep the expected shape and differ only in the
 * signing key. Refusal asserts that Validate fails and returns its reason so tests can check the
 * wording.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace GarreRo.Tests
{
    public class LicenseTests
    {
        const string NeedsOnline = "GarreRo needs to check your license online. Connect to the internet and try again.";
        const string TrialEnded = "Your free trial has ended. Get a license key on Discord to keep using GarreRo.";
        const string Code = "OC-AB12C-DE34F-GH56J-KM78N";
        // A throwaway key made for this test run: anything it signs is a forgery to GarreRo.
        static readonly RSACryptoServiceProvider Forger = new RSACryptoServiceProvider(2048);

        public LicenseTests() { Sandbox.Dir("license"); }

        static long Now(double hours) { return DateTimeOffset.UtcNow.AddHours(hours).ToUnixTimeSeconds(); }

        static string B64(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        static string Token(string kind, object payload)
        {
            string p = B64(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload)));
            // The kind prefix is part of the signed bytes but not of the token text.
            return p + "." + B64(Forger.SignData(Encoding.ASCII.GetBytes(kind + p), "SHA256"));
        }

        static string Refusal(string key)
        {
            LicenseInfo info; string reason;
            Assert.False(License.Validate(key, out info, out reason));
            return reason;
        }

        [Fact]
        public void OfflineKeysAreRefusedWithTheirReason()
        {
            // Every token below is signed by Forger, yet only the first signed one is refused as
            // not genuine. A wrong Hwid or a past Expires gets its own reason, and Hwid "*" lets
            // the expiry case past the machine check.
            Assert.Contains("doesn't look like", Refusal("hello"));
            Assert.Contains("doesn't look like", Refusal("OPTI-abc.d!f"));
            string me = Hwid.Get();
            Assert.Contains("isn't genuine", Refusal("OPTI-" + Token("OPTI-", new { Name = "A", Plan = "pro", Hwid = me, Expires = 0 })));
            Assert.Contains("another PC", Refusal("OPTI-" + Token("OPTI-", new { Name = "A", Plan = "pro", Hwid = "0000-0000-0000-0000", Expires = 0 })));
            Assert.Contains("ended on", Refusal("OPTI-" + Token("OPTI-", new { Name = "A", Plan = "pro", Hwid = "*", Expires = Now(-1) })));
            Assert.Equal(TrialEnded, Refusal("OPTI-" + Token("OPTI-", new { Name = "A", Plan = "trial", Hwid = me, Expires = Now(-1) })));
        }

        [Fact]
        public void OnlineCodeIsCheckedAgainstTheStoredLease()
        {
            LicenseInfo info; string reason;
            // The lease file lives in the data dir and is deleted in finally, so no other test
            // sees one.
            string file = Core.P("license.lease");
            try
            {
                // With no lease, the code is marked Online with its Code set and can't be
                // confirmed offline, hence NeedsOnline.
                Assert.False(License.Validate(Code, out info, out reason));
                Assert.Equal(NeedsOnline, reason);
                Assert.True(info.Online);
                Assert.Equal(Code, info.Code);

                // An edited lease grants nothing: the server is asked again.
                File.WriteAllText(file, Token("LEASE-", new { Code, Plan = "pro", Hwid = Hwid.Get(), Expires = 0, Until = Now(100) }));
                Assert.False(License.Validate(Code, out info, out reason));
                Assert.Equal(NeedsOnline, reason);

                // An expired trial lease is refused with TrialEnded, not NeedsOnline.
                File.WriteAllText(file, Token("LEASE-", new { Code, Plan = "trial", Hwid = Hwid.Get(), Expires = Now(-1), Until = Now(-1) }));
                Assert.False(License.Validate(Code, out info, out reason));
                Assert.Equal(TrialEnded, reason);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void ServerAnswersComeBackInTheUsersWords()
        {
            // The server records the path and body of each request. Until grant is set it answers
            // 403 with trial_used for /trial and unknown otherwise; after that it answers 200 with
            // the lease.
            int port = Sandbox.FreePort();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            var seen = new List<string>();
            string grant = null;
            Task.Run(delegate
            {
                while (http.IsListening)
                {
                    HttpListenerContext c;
                    // GetContext throws once the listener is stopped, and the return ends the
                    // loop.
                    try { c = http.GetContext(); } catch { return; }
                    using (var sr = new StreamReader(c.Request.InputStream)) lock (seen) seen.Add(c.Request.Url.AbsolutePath + " " + sr.ReadToEnd());
                    var body = Encoding.UTF8.GetBytes(grant != null ? "{\"lease\":\"" + grant + "\"}"
                        : c.Request.Url.AbsolutePath == "/trial" ? "{\"error\":\"trial_used\"}" : "{\"error\":\"unknown\"}");
                    c.Response.StatusCode = grant != null ? 200 : 403;
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            });
            string before = Environment.GetEnvironmentVariable("GARRERO_LICENSE_URL");
            // GARRERO_LICENSE_URL points LicenseOnline at the local server; the old value is
            // restored in finally.
            Environment.SetEnvironmentVariable("GARRERO_LICENSE_URL", "http://127.0.0.1:" + port);
            try
            {
                string error;
                Assert.Null(LicenseOnline.Activate(Code, out error));
                // The server's error codes become sentences: unknown → the code isn't known,
                // trial_used → this PC already had its trial.
                Assert.Equal("That code isn't known. Check that you typed it exactly as you got it.", error);
                Assert.Null(LicenseOnline.StartTrial(out error));
                Assert.Equal("This PC has already had its free trial. Get a license key on Discord to keep using GarreRo.", error);
                lock (seen)
                {
                    // seen[0] is the activate request carrying the code; seen[1] is the trial
                    // request carrying this PC's Hwid.
                    Assert.StartsWith("/activate ", seen[0]);
                    Assert.Contains(Code, seen[0]);
                    Assert.Contains(Hwid.Get(), seen[1]);
                }

                // A server that says yes with a lease GarreRo's key didn't sign unlocks nothing.
                grant = Token("LEASE-", new { Code, Plan = "pro", Hwid = "*", Expires = 0, Until = Now(100) });
                // A 200 with a Forger-signed lease is refused and is neither stored nor written to
                // license.lease.
                Assert.Null(LicenseOnline.Activate(Code, out error));
                Assert.Contains("couldn't be checked", error);
                Assert.Null(License.Stored());
                Assert.False(File.Exists(Core.P("license.lease")));

                // With the listener stopped the request can't connect, which gives the "Couldn't
                // reach" message.
                http.Stop();
                Assert.Null(LicenseOnline.StartTrial(out error));
                Assert.StartsWith("Couldn't reach", error);
            }
            finally
            {
                Environment.SetEnvironmentVariable("GARRERO_LICENSE_URL", before);
                http.Close();
            }
        }
    }
}
