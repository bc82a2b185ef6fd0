using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace GarreRo
{
    /// <summary>A message from GarreRo, shown on the Dashboard.</summary>
    public class Notice
    {
        public string Id { get; set; }
        public string Level { get; set; }
        public string Text { get; set; }
        public string Url { get; set; }
    }

    /// <summary>One available update.</summary>
    public class UpdateInfo
    {
        public string Version { get; set; }
        public string Url { get; set; }
        public string Sha256 { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>Self-update, the broadcast notice and the paused tweaks, from the update manifest.</summary>
    public static class Updater
    {
        /// <summary>
        /// The update server; the manifest is BaseUrl/manifest.json. GARRERO_UPDATE_URL points it
        /// elsewhere, for example at stubs/update_stub.py.
        /// </summary>
        public static string BaseUrl
        {
            get { return Environment.GetEnvironmentVariable("GARRERO_UPDATE_URL") ?? "https://updates.garrero.example"; }
        }

        public static UpdateInfo Available { get; private set; }
        public static string Status { get; private set; }
        public static Notice CurrentNotice { get; private set; }
        public static Dictionary<string, string> PausedTweaks { get; private set; } = new Dictionary<string, string>();
        public static string CurrentText { get { return Current.ToString(3); } }
        static Version Current { get { return typeof(Updater).Assembly.GetName().Version; } }
        static Timer timer;

        /// <summary>The manifest: the update itself, plus the notice and the paused tweaks.</summary>
        class Manifest : UpdateInfo
        {
            public Notice Notice { get; set; }
            public Dictionary<string, string> Paused { get; set; }
        }

        public static void Start()
        {
            if (timer != null) return;
            // The first check waits a little so it stays off the start-up path; by then the copy
            // an earlier update moved aside has exited and can go.
            timer = new Timer(delegate
            {
                try { File.Delete(Installer.SelfPath + ".old"); } catch { }
                Check(false);
            }, null, TimeSpan.FromSeconds(10), TimeSpan.FromHours(6));
        }

        /// <summary>
        /// Reads the manifest. Without force it does nothing while automatic checks are off. A
        /// failed check keeps the last notice and paused tweaks: a network blip mustn't unpause one.
        /// </summary>
        public static void Check(bool force)
        {
            if (!force && !Core.Settings.AutoUpdateCheck) return;
            try
            {
                var uri = new Uri(BaseUrl.TrimEnd('/') + "/manifest.json");
                var m = new JavaScriptSerializer().Deserialize<Manifest>(Encoding.UTF8.GetString(Get(uri.ToString(), 15000)));
                Version v;
                bool newer = Version.TryParse(m.Version ?? "", out v) && v > Current;
                // the download address may be relative to the manifest's
                if (newer) m.Url = new Uri(uri, m.Url).ToString();
                Available = newer ? m : null;
                Status = newer ? "Version " + m.Version + " is available (you have " + CurrentText + ")."
                               : "You're on the latest version (" + CurrentText + ").";
                CurrentNotice = m.Notice != null && !string.IsNullOrEmpty(m.Notice.Text) ? m.Notice : null;
                PausedTweaks = m.Paused ?? new Dictionary<string, string>();
            }
            catch (Exception e)
            {
                Log.Error("update check", e);
                Status = "Couldn't check for updates. Check your internet connection.";
            }
            Core.RaiseChanged();
        }

        /// <summary>
        /// Downloads Available, checks its SHA-256, swaps it in for the running exe and starts it
        /// with --updated. Null when that worked, otherwise what went wrong, in words; the caller exits.
        /// </summary>
        public static string Install()
        {
            var u = Available;
            if (u == null) return "There's no update to install.";
            byte[] data;
            try { data = Get(u.Url, 120000); }
            catch (Exception e)
            {
                Log.Error("update download", e);
                return "Couldn't download the update. Check your internet connection.";
            }
            string hash;
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
            if (!hash.Equals(u.Sha256, StringComparison.OrdinalIgnoreCase))
                return "The download didn't match its checksum, so nothing was changed. Please try again later.";

            string exe = Installer.SelfPath, fresh = exe + ".new", old = exe + ".old";
            bool moved = false;
            try
            {
                File.WriteAllBytes(fresh, data);
                File.Delete(old);
                // Windows lets a running exe be renamed, not overwritten.
                File.Move(exe, old);
                moved = true;
                File.Move(fresh, exe);
                Process.Start(exe, "--updated");
            }
            catch (Exception e)
            {
                Log.Error("update install", e);
                try
                {
                    if (moved)
                    {
                        if (File.Exists(exe)) File.Delete(exe);
                        File.Move(old, exe);
                    }
                    File.Delete(fresh);
                }
                catch { }
                return "Couldn't install the update: " + e.Message;
            }
            Log.Write("updated to " + u.Version);
            return null;
        }

        static byte[] Get(string url, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "GarreRo/" + CurrentText;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            using (var resp = req.GetResponse())
            using (var s = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
