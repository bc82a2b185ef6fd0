using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace GarreRo.Tests
{
    public class UpdaterTests : IDisposable
    {
        // The update server, on 127.0.0.1: each test puts in `files` what it serves.
        readonly HttpListener http = new HttpListener();
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        readonly string baseUrl;

        public UpdaterTests()
        {
            Sandbox.Dir("updater");
            baseUrl = "http://127.0.0.1:" + Sandbox.FreePort();
            http.Prefixes.Add(baseUrl + "/");
            http.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("GARRERO_UPDATE_URL", baseUrl);
        }

        public void Dispose()
        {
            // an empty manifest leaves no update, notice or paused tweak behind for other tests
            Manifest("0.1");
            Updater.Check(true);
            Environment.SetEnvironmentVariable("GARRERO_UPDATE_URL", null);
            http.Close();
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    var c = http.GetContext();
                    byte[] body;
                    lock (files) files.TryGetValue(c.Request.Url.AbsolutePath, out body);
                    c.Response.StatusCode = body == null ? 404 : 200;
                    if (body != null) c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }
            catch { }   // the listener was closed
        }

        void Serve(string path, string text) { lock (files) files[path] = Encoding.UTF8.GetBytes(text.Replace('\'', '"')); }

        void Manifest(string version, string extra = "")
        {
            Serve("/manifest.json", "{'version':'" + version + "','url':'files/GarreRo.exe','sha256':'" + new string('0', 64) + "'" + extra + "}");
        }

        [Theory]
        [InlineData("9.0.0", true)]
        [InlineData(null, false)]       // the running version
        public void CheckOffersOnlyANewerVersionAndReadsTheNoticeAndPausedTweaks(string version, bool newer)
        {
            Manifest(version ?? typeof(Updater).Assembly.GetName().Version.ToString(), ",'notes':'Faster scan','notice':{'id':'n7','level':'warn','text':'Server move tonight','url':'https://x.example/n7'}"
                + ",'paused':{'test.updater.a':'Crashes on driver 551'}");
            Updater.Check(true);
            Assert.Equal(newer, Updater.Available != null);
            Assert.Contains(newer ? "9.0.0 is available" : "latest version", Updater.Status);
            if (newer)
            {
                Assert.Equal(baseUrl + "/files/GarreRo.exe", Updater.Available.Url);
                Assert.Equal("Faster scan", Updater.Available.Notes);
            }
            var n = Updater.CurrentNotice;
            Assert.Equal(new[] { "n7", "warn", "Server move tonight", "https://x.example/n7" }, new[] { n.Id, n.Level, n.Text, n.Url });
            Assert.Equal("Crashes on driver 551", Updater.PausedTweaks["test.updater.a"]);
        }

        [Fact]
        public void PausedTweakShowsItsReason()
        {
            Manifest("0.1", ",'paused':{'test.updater.paused':'It stutters on some drivers'}");
            Updater.Check(true);
            var t = new Tweak { Id = "test.updater.paused" };
            Assert.Equal("Paused by GarreRo: It stutters on some drivers. It comes back in an update.", t.SupportIssue());
        }

        [Fact]
        public void FailedCheckKeepsTheNoticeAndPausedTweaks()
        {
            Manifest("0.1", ",'notice':{'id':'n8','text':'Hi'},'paused':{'a.b':'why'}");
            Updater.Check(true);
            lock (files) files.Clear();
            Updater.Check(true);
            Assert.StartsWith("Couldn't check", Updater.Status);
            Assert.Equal("n8", Updater.CurrentNotice.Id);
            Assert.True(Updater.PausedTweaks.ContainsKey("a.b"));
        }

        [Fact]
        public void OnlyAForcedCheckRunsWhileAutomaticChecksAreOff()
        {
            Manifest("0.1");
            Updater.Check(true);
            Manifest("9.0.0");
            try
            {
                Core.Settings.AutoUpdateCheck = false;
                Updater.Check(false);
                Assert.Null(Updater.Available);
                Core.Settings.AutoUpdateCheck = true;
                Updater.Check(false);
                Assert.NotNull(Updater.Available);
            }
            finally { Core.Settings.AutoUpdateCheck = true; }
        }

        [Fact]
        public void InstallRefusesADownloadWhoseHashDoesNotMatch()
        {
            Manifest("9.0.0");
            Serve("/files/GarreRo.exe", "not the real GarreRo");
            Updater.Check(true);
            Assert.Contains("checksum", Updater.Install());
            string exe = typeof(Updater).Assembly.Location;
            Assert.True(File.Exists(exe));
            Assert.False(File.Exists(exe + ".old") || File.Exists(exe + ".new"));
        }

        [Fact]
        public void RegisterWritesAndRemovesTheStartupValueAsTheSettingSays()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run", uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GarreRo";
            var made = Missing(run);
            made.AddRange(Missing(uninstall).FindAll(p => !made.Contains(p)));
            made.Sort((a, b) => b.Length - a.Length);
            string exe = "\"" + typeof(Installer).Assembly.Location + "\"";
            try
            {
                Core.Settings.StartWithWindows = true;
                Installer.Register();
                using (var k = Registry.CurrentUser.OpenSubKey(run)) Assert.Equal(exe + " --tray", k.GetValue("GarreRo"));
                using (var k = Registry.CurrentUser.OpenSubKey(uninstall)) Assert.Equal(exe + " --uninstall", k.GetValue("UninstallString"));
                Core.Settings.StartWithWindows = false;
                Installer.Register();
                using (var k = Registry.CurrentUser.OpenSubKey(run)) Assert.Null(k.GetValue("GarreRo"));
            }
            finally
            {
                Core.Settings.StartWithWindows = false;
                using (var k = Registry.CurrentUser.OpenSubKey(run, true)) if (k != null) k.DeleteValue("GarreRo", false);
                Registry.CurrentUser.DeleteSubKeyTree(uninstall, false);
                foreach (var p in made)
                    using (var k = Registry.CurrentUser.OpenSubKey(p))
                        if (k != null && k.SubKeyCount + k.ValueCount == 0) Registry.CurrentUser.DeleteSubKey(p);
            }
        }

        // The keys along a path that don't exist yet, so the test deletes only what it made.
        static List<string> Missing(string path)
        {
            var list = new List<string>();
            for (var p = path; p.Length > 0; p = p.Contains("\\") ? p.Substring(0, p.LastIndexOf('\\')) : "")
                using (var k = Registry.CurrentUser.OpenSubKey(p)) if (k == null) list.Add(p);
            return list;
        }
    }
}
