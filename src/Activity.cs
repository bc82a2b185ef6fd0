using System;
using System.Threading;
using DiscordRPC;

namespace GarreRo
{
    /// <summary>What GarreRo is doing now, shown as the Discord presence when that is on.</summary>
    public static class Activity
    {
        static readonly DateTime started = DateTime.UtcNow;

        public static void Update()
        {
            try
            {
                if (!Core.Settings.DiscordPresence) { DiscordPresence.Clear(); return; }
                var game = Core.Watcher != null ? Core.Watcher.ActiveGame : null;
                string state = Recorder.Recording ? "Recording a clip"
                    : Overlay.Showing ? "Stats overlay on"
                    : game != null ? "Gaming Mode on" : "Ready for the next game";
                DiscordPresence.Set(game != null ? "Playing " + game.Name : "Tuning a gaming PC", state, started);
            }
            catch (Exception e) { Log.Error("activity", e); }
        }
    }

    /// <summary>
    /// Discord Rich Presence, through the Discord app on this PC. The maker's Discord application ID
    /// is not part of the code: GARRERO_DISCORD_APP_ID sets it. Without it, or without Discord
    /// running, nothing is shown and nothing fails.
    /// </summary>
    public static class DiscordPresence
    {
        static DiscordRpcClient client;
        static readonly object gate = new object();

        static string AppId { get { return Environment.GetEnvironmentVariable("GARRERO_DISCORD_APP_ID"); } }

        public static void Set(string details, string state, DateTime since)
        {
            lock (gate)
            {
                if (string.IsNullOrEmpty(AppId)) return;
                if (client == null)
                {
                    client = new DiscordRpcClient(AppId);
                    client.Initialize();
                }
                client.SetPresence(new RichPresence
                {
                    Details = details, State = state,
                    Timestamps = new Timestamps(since),
                    Assets = new Assets { LargeImageKey = "logo", LargeImageText = "GarreRo" }
                });
            }
        }

        public static void Clear()
        {
            lock (gate)
            {
                if (client == null) return;
                client.ClearPresence();
                client.Dispose();
                client = null;
            }
        }

        /// <summary>Shows "Playing game" for the given number of seconds, then clears it.</summary>
        public static void TestShow(string game, int seconds)
        {
            if (string.IsNullOrEmpty(AppId)) { Log.Write("discord test: no application ID (GARRERO_DISCORD_APP_ID)"); return; }
            using (var ready = new ManualResetEvent(false))
            using (var c = new DiscordRpcClient(AppId))
            {
                c.OnReady += (s, e) => ready.Set();
                c.Initialize();
                // Discord not running: the connection never gets ready, and the test ends quietly.
                if (!ready.WaitOne(3000)) { Log.Write("discord test: Discord isn't running"); return; }
                c.SetPresence(new RichPresence
                {
                    Details = "Playing " + game, State = "Testing the Discord presence",
                    Timestamps = Timestamps.Now,
                    Assets = new Assets { LargeImageKey = "logo", LargeImageText = "GarreRo" }
                });
                Thread.Sleep(seconds * 1000);
                c.ClearPresence();
            }
        }
    }
}
