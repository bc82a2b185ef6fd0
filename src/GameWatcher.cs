using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace GarreRo
{
    /// <summary>Gaming Mode: applies a running game's profile and puts it back when the game quits.</summary>
    public class GameWatcher
    {
        public GameDef ActiveGame { get; private set; }
        public Profile ActiveProfile { get; private set; }
        public int GamePid { get; private set; }
        public string SessionBatch { get; private set; }
        public List<string> SessionLines { get; private set; } = new List<string>();

        readonly object gate = new object();
        readonly Timer timer;   // held so the timer isn't collected
        DateTime started;
        readonly List<double> fps = new List<double>(), lows = new List<double>(), pings = new List<double>(), jitters = new List<double>(), losses = new List<double>();

        public GameWatcher()
        {
            timer = new Timer(_ => Check(), null, 1000, 2000);
        }

        public bool IsEnabled(string gameId) { return !Core.Settings.DisabledGames.Contains(gameId); }

        // One step of the watch, every 2 s: a game that appeared starts a session, the running
        // one is sampled, and a game that is gone ends it.
        public void Check()
        {
            lock (gate)
            {
                var procs = Process.GetProcesses();
                try
                {
                    if (ActiveGame != null)
                    {
                        var mine = procs.Where(p => Is(ActiveGame, p)).Select(p => p.Id).ToList();
                        if (mine.Count > 0) Sample(mine);
                        else End();
                    }
                    else if (Core.Settings.AutoGamingMode)
                    {
                        var games = Games.All.Where(g => IsEnabled(g.Id)).ToList();
                        foreach (var p in procs)
                        {
                            var g = games.FirstOrDefault(x => Is(x, p));
                            // Free covers the detailed games; Pro (or a running trial) every enabled one.
                            if (g != null && (g.Detailed || Pro.HasPro)) { Begin(g, p.Id); break; }
                        }
                    }
                }
                catch (Exception e) { Log.Error("gaming mode", e); }
                finally { foreach (var p in procs) p.Dispose(); }
            }
        }

        public void RestoreNow()
        {
            lock (gate)
            {
                if (SessionBatch == null) return;
                SessionLines = new List<string>(SessionLines) { Restore() };
                Notify();
            }
        }

        static bool Is(GameDef g, Process p)
        {
            // A process can quit, or deny access, while it is read.
            try { return g.IsMatch(p); }
            catch { return false; }
        }

        // Only the profile's temporary part runs here: the performance power plan and pausing the
        // chosen background services. The game and its anti-cheat are never touched.
        void Begin(GameDef g, int pid)
        {
            var profile = Core.Profiles.Get(Games.ProfileFor(g));
            ActiveGame = g;
            ActiveProfile = profile;
            GamePid = pid;
            started = DateTime.Now;
            foreach (var l in new[] { fps, lows, pings, jitters, losses }) l.Clear();

            var tweaks = new List<Tweak>();
            var plan = Catalog.Get("fps.powerplan");
            // A plan the update manifest paused, or this PC can't use, stays out.
            if (profile != null && profile.PerfPlanDuringGame && plan != null && plan.SupportIssue() == null) tweaks.Add(plan);
            if (profile != null && profile.StopServices)
                foreach (var s in Core.Settings.TempStopServices) tweaks.Add(PauseService(s));
            var lines = new List<string>();
            if (tweaks.Count > 0)
            {
                var r = SafetyEngine.Apply(tweaks, g.Name + " · Gaming Mode", Progress, true);
                // Other batches add records meanwhile; a throw here would leave SessionBatch unset
                // and the change never put back.
                lock (Core.Backups) lines.AddRange(Core.Backups.Records.Where(x => x.BatchId == r.BatchId).Select(x => x.TweakName).Distinct());
                // With nothing changed there is nothing to restore.
                SessionBatch = lines.Count > 0 ? r.BatchId : null;
                if (lines.Count == 0 || r.Failed > 0) lines.Add(r.Summary);
            }
            if (lines.Count == 0) lines.Add((profile != null ? profile.Name : "This profile") + " has no temporary changes to make.");
            SessionLines = lines;
            Log.Write("gaming mode: " + g.Name + " started, profile " + (profile != null ? profile.Id : "none"));
            Notify();
        }

        static Tweak PauseService(string name)
        {
            return new Tweak
            {
                Id = "game.svc." + name, Name = "Paused " + name + " while you play", Category = "Services", Risk = Risk.Safe,
                Description = "Stops the " + name + " service for the game session. It starts again when the game closes.",
                Build = () => new List<TweakOp> { new ServiceStopOp(name) }
            };
        }

        // While the game runs: its frame rate and the connection's ping. FiveM draws from a
        // process of its own, so the presenting one becomes GamePid for the overlay.
        void Sample(List<int> pids)
        {
            try
            {
                var f = FrameMonitor.Presenting(false).FirstOrDefault(x => pids.Contains(x.Pid));
                if (f != null)
                {
                    GamePid = f.Pid;
                    if (f.Fps > 0) fps.Add(f.Fps);
                    if (f.Low1 > 0) lows.Add(f.Low1);
                }
            }
            catch (Exception e) { Log.Error("gaming mode fps", e); }
            var s = Core.Mon != null ? Core.Mon.Last : null;
            if (s != null && s.Ping >= 0)
            {
                pings.Add(s.Ping);
                if (s.Jitter >= 0) jitters.Add(s.Jitter);
                losses.Add(s.Loss);
            }
        }

        void End()
        {
            var g = ActiveGame;
            string restored = SessionBatch != null ? Restore() : null;
            var s = new SessionSummary
            {
                GameId = g.Id, Game = g.Name, Profile = ActiveProfile != null ? ActiveProfile.Name : null,
                Start = started, Minutes = (DateTime.Now - started).TotalMinutes,
                AvgFps = Avg(fps), Low1 = Avg(lows), AvgPing = Avg(pings), MinPing = pings.Count > 0 ? pings.Min() : -1,
                Jitter = Avg(jitters), Loss = Avg(losses)
            };
            History.Add(s);
            Core.LastSession = s;
            ActiveGame = null;
            ActiveProfile = null;
            GamePid = 0;
            SessionLines = new List<string> { g.Name + " closed after " + Fmt.Num(s.Minutes, 0) + " min." + (restored != null ? " " + restored : "") };
            Log.Write("gaming mode: " + g.Name + " closed");
            Notify();
        }

        static double Avg(List<double> v) { return v.Count > 0 ? v.Average() : -1; }

        string Restore()
        {
            var batch = SessionBatch;
            List<ChangeRecord> records;
            lock (Core.Backups) records = Core.Backups.Records.Where(x => x.BatchId == batch && !x.Restored).ToList();
            var r = SafetyEngine.Restore(records, Progress);
            SessionBatch = null;
            return r.Failed > 0 ? r.Summary : "Temporary changes put back.";
        }

        static void Progress(string line) { Log.Write("gaming mode: " + line); }

        // The overlay (and with it the Discord activity) follows the game; the pages redraw.
        static void Notify() { Core.Post(Changed); }

        static void Changed()
        {
            // Under Mono (tests) there is no WPF for the overlay.
            try { UpdateOverlay(); } catch (Exception e) { Log.Error("gaming mode overlay", e); }
            Core.RaiseChanged();
        }

        static void UpdateOverlay() { Overlay.Update(); }
    }
}
