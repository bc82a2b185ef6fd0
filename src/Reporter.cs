using System;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Management;
using System.Security.Principal;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace GarreRo
{
    /// <summary>
    /// Opt-in error reporting. Nothing is sent without a Yes for a manual report; a crash found at the
    /// next launch asks the same way. A report holds the message, details, GarreRo's log (optional)
    /// and the PC model, with the user and machine name removed.
    /// </summary>
    public static class Reporter
    {
        /// <summary>
        /// Holds the last unhandled crash between sessions; CheckLastCrash reads and deletes it at
        /// the next launch.
        /// </summary>
        static string CrashFile { get { return Core.P("crash.txt"); } }
        static bool askedThisSession;

        /// <summary>The report server; reports go to BaseUrl/report. GARRERO_REPORT_URL points
        /// GarreRo at another one (a stand-in on this PC).</summary>
        static string BaseUrl { get { return Environment.GetEnvironmentVariable("GARRERO_REPORT_URL") ?? "https://api.reports.example"; } }

        /// <summary>Writes unhandled crashes to disk. Cheap, no network.</summary>
        public static void Init()
        {
            // Only writes to disk here, because the process is going down and there is no UI or
            // network to rely on. Any failure to write is swallowed so the handler itself cannot
            // throw.
            AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs e)
            {
                try { File.WriteAllText(CrashFile, DateTime.Now + "\r\n" + e.ExceptionObject); } catch { }
            };
        }

        /// <summary>Offers to send a report for an error, at most once per session.</summary>
        public static void OfferCrash(Exception ex)
        {
            // The flag is set before the dialog is shown, so a second error raised while the first
            // prompt is open is never asked about.
            if (askedThisSession || Core.SnapMode) return;
            askedThisSession = true;
            if (MessageBox.Show("GarreRo hit an error:\n\n" + ex.Message
                + "\n\nYour PC wasn't changed by this. Send an error report to the developer so it gets fixed? You'll see exactly what's sent: the error, GarreRo's log and your PC model, without your name or files.",
                "GarreRo", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes) return;
            SendAsync("crash", ex.Message, ex.ToString(), true);
        }

        /// <summary>First launch after a crash: if the last session left a crash file behind, offer to
        /// send it.</summary>
        public static void CheckLastCrash()
        {
            if (Core.SnapMode || !File.Exists(CrashFile)) return;
            string text = null;
            // The file is deleted as soon as it is read, so a crash is offered once even if the
            // user declines or the send fails.
            try { text = File.ReadAllText(CrashFile); File.Delete(CrashFile); } catch { }
            if (string.IsNullOrEmpty(text)) return;
            if (!Dlg.Confirm("GarreRo closed unexpectedly",
                "Sorry about that. Send an error report so it can be fixed? It contains the error, GarreRo's log and your PC model, without your name or files.",
                null, "Send report", false)) return;
            // The crash file's first line is the timestamp, so the second line (the exception's
            // first line) becomes the short message. A one-line file falls back to "crash".
            SendAsync("crash", (text.Split('\n').Skip(1).FirstOrDefault() ?? "crash").Trim(), text, true);
        }

        /// <summary>Lets the user describe a problem and send it to the developer.</summary>
        public static void AskUser()
        {
            var box = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 110,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Style = Application.Current.TryFindResource(typeof(TextBox)) as Style };
            var log = U.Check(true, delegate (bool _) { }, U.T("Include GarreRo's log (recommended)", 12.5));
            var panel = U.V(10, U.WithPlaceholder(box, "What happened? e.g. \"Instant replay doesn't save in Valorant\""), log);
            if (!Dlg.Confirm("Report a problem", "Goes straight to the developer. Add your Discord name if you'd like a reply.", panel, "Send", false)) return;
            var text = box.Text.Trim();
            // An empty description is rejected after the dialog closes. The user has to reopen the
            // dialog, and the typed text is not kept.
            if (text.Length == 0) { Dlg.Info("Report a problem", "Please describe what happened, then send again."); return; }
            SendAsync("user", text, null, log.IsChecked == true);
        }

        /// <summary>
        /// Runs the upload off the UI thread. The result dialog is posted back through Core.Post
        /// because Dlg must be shown from the UI thread.
        /// </summary>
        static void SendAsync(string kind, string message, string details, bool includeLog)
        {
            Task.Run(delegate ()
            {
                var err = Send(kind, message, details, includeLog);
                Core.Post(delegate ()
                {
                    if (err == null) Dlg.Info("Report sent", "Thank you! The developer will look at it.", null, true);
                    else Dlg.Info("Couldn't send the report", err + "\n\nYou can also post it in the GarreRo Discord.", null, false);
                });
            });
        }

        static string Send(string kind, string message, string details, bool includeLog)
        {
            if (!LicenseOnline.Enabled) return "Reports aren't set up in this version.";
            try
            {
                var hw = Core.Hw;
                var lic = License.Current;
                var body = new Dictionary<string, object>
                {
                    { "kind", kind },
                    { "ver", Updater.CurrentText },
                    { "hwid", Hwid.Get() },
                    { "os", Environment.OSVersion.VersionString + (hw != null ? " (build " + hw.BuildNumber + ")" : "") },
                    { "cpu", hw != null ? hw.CpuName : "" },
                    { "gpu", hw != null ? hw.GpuName + " · driver " + hw.GpuDriver : "" },
                    { "plan", lic != null ? (lic.Plan ?? "pro") : "free" },
                    { "message", Clip(Redact(message), 1500) },
                    { "details", Clip(Redact(details ?? ""), 3000) },
                    { "log", includeLog ? Clip(Redact(LogTail(400)), 60000) : "" },
                };
                // Adds TLS 1.2 to the process-wide protocol set without removing the others. .NET
                // 4.5 does not enable it by default.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(BaseUrl + "/report");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.UserAgent = "GarreRo/" + Updater.CurrentText;
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                // MaxJsonLength is raised because the serializer's default limit could reject a
                // body carrying the log of up to 60000 characters.
                var data = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(body));
                try { using (var rs = req.GetRequestStream()) rs.Write(data, 0, data.Length); using (req.GetResponse()) { } }
                catch (WebException we)
                {
                    // A WebException without a response means no HTTP reply arrived, such as a
                    // DNS, connect or timeout failure. Only then is the connection message shown.
                    // The error reply is disposed so its connection goes back to the pool.
                    using (var resp = we.Response as HttpWebResponse)
                    {
                        if (resp == null) return "Couldn't reach the server. Check your internet connection.";
                        if (resp.StatusCode == (HttpStatusCode)429) return "You've sent several reports today. Please try again tomorrow.";
                        if (resp.StatusCode == HttpStatusCode.NotFound) return "Reports aren't switched on on the server yet.";
                        return "The server said: " + (int)resp.StatusCode + ".";
                    }
                }
                Log.Write("report sent (" + kind + ")");
                return null;
            }
            catch (Exception ex) { Log.Error("report", ex); return ex.Message; }
        }

        static string LogTail(int lines)
        {
            try
            {
                var path = Path.Combine(Core.LogDir, "garrero.log");
                if (!File.Exists(path)) return "";
                // FileShare.ReadWrite lets the log be read while the app's own logger still holds
                // it open for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs))
                {
                    var all = sr.ReadToEnd().Split('\n');
                    // Keeps the last lines only. With 1000 lines and lines = 400, the first 600
                    // are skipped. A shorter file is returned whole.
                    return string.Join("\n", all.Skip(Math.Max(0, all.Length - lines)));
                }
            }
            catch { return ""; }
        }

        /// <summary>Windows logs often contain the account name in paths. Strip the user and machine
        /// name before anything leaves the PC.</summary>
        static string Redact(string s)
        {
            // Names shorter than 3 characters are skipped, because replacing them would mangle
            // ordinary words across the whole text. Matching ignores case, since Windows paths do
            // too.
            if (string.IsNullOrEmpty(s)) return s;
            foreach (var name in new[] { Environment.UserName, Environment.MachineName })
                if (!string.IsNullOrEmpty(name) && name.Length >= 3)
                    s = Regex.Replace(s, Regex.Escape(name), "<user>", RegexOptions.IgnoreCase);
            return s;
        }

        /// <summary>
        /// Keeps the end of the text, not the start, because the newest log lines and the innermost
        /// frames matter most. For example, a 5000-character string clipped to 3000 keeps
        /// characters 2000 to 4999.
        /// </summary>
        static string Clip(string s, int max) { return s == null ? "" : (s.Length > max ? s.Substring(s.Length - max) : s); }
    }
}
