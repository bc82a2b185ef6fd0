using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using Xunit;

namespace GarreRo.Tests
{
    // Report a problem, through the report server's stand-in (stubs/report_stub.py).
    public class ReporterTests
    {
        static string Send(string message)
        {
            // Send is private and static, so it is reached by reflection. On success it returns
            // null; otherwise it returns the message shown to the user.
            var send = typeof(Reporter).GetMethod("Send", BindingFlags.NonPublic | BindingFlags.Static);
            return (string)send.Invoke(null, new object[] { "user", message, null, true });
        }

        [Fact]
        public void ReportLandsRedactedUntilTheDailyLimitAndAClosedPortGivesTheConnectionMessage()
        {
            string folder = Sandbox.Dir("reports"), root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "report_stub.py"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            int port = Sandbox.FreePort();
            // The stub takes the port and the folder it writes reports into. The path is quoted in
            // case it contains spaces.
            var server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", "report_stub.py") + "\" " + port + " \"" + folder + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // Reading that first line keeps the first request from racing the stub's startup.
                server.StandardOutput.ReadLine();    // printed once it listens
                Environment.SetEnvironmentVariable("GARRERO_REPORT_URL", "http://127.0.0.1:" + port);
                // The user name written here must reach the report as <user>.
                Log.Write("report test in /home/" + Environment.UserName + "/games");

                Assert.Null(Send("Replay doesn't save in Valorant"));
                var report = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Directory.GetFiles(folder).Single()));
                // The key order is part of what is checked, not just the key set.
                Assert.Equal(new[] { "kind", "ver", "hwid", "os", "cpu", "gpu", "plan", "message", "details", "log" }, report.Keys);
                Assert.Equal(new object[] { "user", Hwid.Get(), "free", "Replay doesn't save in Valorant" },
                    new[] { report["kind"], report["hwid"], report["plan"], report["message"] });
                Assert.Contains("report test in /home/<user>/games", (string)report["log"]);

                Assert.Null(Send("second"));
                Assert.Null(Send("third"));
                // Three reports a day are accepted. The fourth is refused and writes no file.
                Assert.Equal("You've sent several reports today. Please try again tomorrow.", Send("fourth"));
                Assert.Equal(3, Directory.GetFiles(folder).Length);

                // With the stub gone the connection is refused, which must give the connection
                // message.
                server.Kill();
                server.WaitForExit();
                Assert.Equal("Couldn't reach the server. Check your internet connection.", Send("fifth"));
            }
            finally
            {
                if (!server.HasExited) server.Kill();
                server.Dispose();
                Environment.SetEnvironmentVariable("GARRERO_REPORT_URL", null);
            }
        }
    }
}
