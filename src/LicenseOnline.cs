using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace GarreRo
{
    /// <summary>The licence server: online codes, the free trial and renewals.</summary>
    public static class LicenseOnline
    {
        /// <summary>The licence server; GARRERO_LICENSE_URL points GarreRo at another one
        /// (stubs/license_stub.py).</summary>
        public static string BaseUrl
        {
            get { return Environment.GetEnvironmentVariable("GARRERO_LICENSE_URL") ?? "https://license.garrero.example"; }
        }

        public static bool Enabled { get { return BaseUrl.Length > 0; } }

        public static bool LooksLikeCode(string text)
        {
            return text != null && Regex.IsMatch(text, @"^OC(-[A-Z0-9]{5}){4}$");
        }

        public static LicenseInfo Activate(string code, out string error) { return Grant("/activate", code, out error); }

        // The server hands out one trial per PC; the lease it grants carries the trial's own code.
        public static LicenseInfo StartTrial(out string error) { return Grant("/trial", null, out error); }

        public static bool Renew(string code, out string reason)
        {
            var info = Grant("/renew", code, out reason);
            if (info != null) License.Current = info;
            return info != null;
        }

        // The stored lease already let GarreRo start; this only brings it up to date.
        public static void RenewInBackground(string code)
        {
            Task.Run(delegate
            {
                string reason;
                if (Renew(code, out reason)) Core.RaiseChanged();
                else Log.Write("license renewal: " + reason);
            });
        }

        // Asks the server, and keeps the lease an acceptance carries once it checks out.
        static LicenseInfo Grant(string path, string code, out string error)
        {
            Dictionary<string, object> answer;
            error = Ask(path, code, out answer);
            if (error != null) return null;
            var lease = answer.ContainsKey("lease") ? answer["lease"] as string : null;
            if (lease == null)
            {
                error = Words(answer.ContainsKey("error") ? answer["error"] as string : null);
                return null;
            }
            var info = License.Accept(lease, code);
            if (info == null) error = "The license server's answer couldn't be checked, so nothing was unlocked. Please try again later.";
            return info;
        }

        // Posts the code and this PC's ID; gives the user's words when no answer came back.
        static string Ask(string path, string code, out Dictionary<string, object> answer)
        {
            answer = null;
            var ser = new JavaScriptSerializer();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(BaseUrl.TrimEnd('/') + path);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = req.ReadWriteTimeout = 15000;
                var data = Encoding.UTF8.GetBytes(ser.Serialize(new Dictionary<string, string> { { "code", code }, { "hwid", Hwid.Get() } }));
                using (var rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
                string text;
                // A refusal may come with an error status; its body still says why.
                try { using (var resp = req.GetResponse()) text = ReadAll(resp); }
                catch (WebException we) when (we.Response != null) { text = ReadAll(we.Response); }
                try { answer = ser.DeserializeObject(text) as Dictionary<string, object>; } catch (ArgumentException) { }
                return answer != null ? null : "The license server gave an answer GarreRo doesn't understand. Please try again later.";
            }
            catch (Exception e)
            {
                Log.Error("license " + path, e);
                return "Couldn't reach the GarreRo license server. Check your internet connection and try again.";
            }
        }

        static string ReadAll(WebResponse r)
        {
            using (r) using (var sr = new StreamReader(r.GetResponseStream())) return sr.ReadToEnd();
        }

        // The server names why it said no; the user reads it in plain words.
        static string Words(string error)
        {
            switch (error)
            {
                case "unknown": return "That code isn't known. Check that you typed it exactly as you got it.";
                case "in_use": return "This code is already activated on another PC. Ask on Discord to move it to this one.";
                case "expired": return "This license has ended. Get a new key on Discord.";
                case "trial_used": return "This PC has already had its free trial. Get a license key on Discord to keep using GarreRo.";
                default: return "The license server turned this down" + (error != null ? " (" + error + ")" : "") + ". Ask on Discord if it keeps happening.";
            }
        }
    }
}
