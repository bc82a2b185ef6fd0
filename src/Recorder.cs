using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace GarreRo
{
    /// <summary>
    /// Instant replay and recording through ffmpeg. While the replay buffer runs, ffmpeg writes
    /// short segments to a temp folder; a replay or a recording is the right run of segments
    /// joined into one mp4, so a recording needs no second capture.
    /// </summary>
    public static class Recorder
    {
        /// <summary>
        /// This value drives -segment_time, the keyframe interval, the save wait and the trim
        /// margin. At 60 fps a keyframe comes every 120 frames.
        /// </summary>
        const int SegmentSeconds = 2;
        const string ListName = "segments.csv";
        const string SoundPipe = "garrero-sound", MicPipe = "garrero-mic";

        static readonly object gate = new object();
        static readonly Queue<string> errors = new Queue<string>();
        static Process proc;
        static Loopback sound, mic;
        static Timer trim;
        static DateTime? recStart;
        static bool ownBuffer;      // the recording started the buffer, so stopping it stops the buffer
        static int pending;         // saves still waiting for their segments

        static string TempDir { get { return Path.Combine(Path.GetTempPath(), "garrero-replay"); } }

        // the official Windows build; GARRERO_FFMPEG_URL points GarreRo at another copy
        public static string DownloadUrl
        {
            // When the environment variable is set, it replaces the built-in download address.
            get { return Environment.GetEnvironmentVariable("GARRERO_FFMPEG_URL") ?? "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip"; }
        }

        public static string Ffmpeg { get { return Core.P("ffmpeg.exe"); } }
        public static bool Installed { get { return File.Exists(Ffmpeg); } }
        public static bool Recording { get { return recStart != null; } }
        public static string LastError { get; private set; }

        public static string RecordingTime
        {
            get
            {
                var t = recStart == null ? TimeSpan.Zero : DateTime.Now - recStart.Value;
                // Minutes aren't wrapped at an hour, so 75 minutes 5 seconds reads "75:05".
                return ((int)t.TotalMinutes).ToString("00") + ":" + t.Seconds.ToString("00");
            }
        }

        static bool Running { get { return proc != null && !proc.HasExited; } }

        public static string Install(Action<string> progress)
        {
            string zip = Core.P("ffmpeg.zip");
            try
            {
                progress("Downloading ffmpeg…");
                ExtTools.Download(DownloadUrl, zip, progress, "ffmpeg");
                progress("Unpacking ffmpeg…");
                using (var archive = ZipFile.OpenRead(zip))
                {
                    // The first entry named ffmpeg.exe anywhere in the archive is taken, whatever
                    // its folder, and it overwrites an existing copy.
                    var exe = archive.Entries.FirstOrDefault(e => e.Name.Equals("ffmpeg.exe", StringComparison.OrdinalIgnoreCase));
                    if (exe == null) return "The download didn't contain ffmpeg.exe, so nothing was installed.";
                    exe.ExtractToFile(Ffmpeg, true);
                }
                return "ffmpeg is installed and ready to record.";
            }
            catch (WebException e)
            {
                return "ffmpeg couldn't be downloaded (" + e.Message + "). Check your internet connection and try again.";
            }
            catch (Exception e)
            {
                return "ffmpeg couldn't be installed (" + e.Message + ").";
            }
            finally
            {
                // The zip is removed on success and failure alike. A failed delete is ignored, so
                // it never hides the result message.
                try { File.Delete(zip); } catch { }
            }
        }

        // A tiny test encode tells whether the graphics card's encoder works on this PC.
        public static string DetectEncoder()
        {
            // Encoders are tried in this order and the first one whose test exits with 0 wins.
            // libx264 is the fallback and is never tested.
            foreach (var enc in new[] { "h264_nvenc", "h264_amf", "h264_qsv" })
            {
                int code;
                Shell.Run(Ffmpeg, "-hide_banner -loglevel error -f lavfi -i color=c=black:s=256x256:r=30 -frames:v 3 -pix_fmt nv12 -c:v "
                    + enc + " -f null -", 15000, out code);
                if (code == 0) return enc;
            }
            return "libx264";
        }

        public static string EncoderName(string encoder)
        {
            switch (encoder)
            {
                case "h264_nvenc": return "NVIDIA NVENC";
                case "h264_amf": return "AMD AMF";
                case "h264_qsv": return "Intel Quick Sync";
                default: return "x264 (CPU)";
            }
        }

        /// <summary>
        /// The ffmpeg arguments of the replay buffer: the desktop plus the sound from the named
        /// pipes, cut into segments of SegmentSeconds listed in segments.csv.
        /// </summary>
        public static string CaptureArgs(string encoder, bool ddagrab, string dir, bool withSound, bool withMic)
        {
            var s = Core.Settings;
            // Lower numbers mean higher quality for every rate control below. Low is 28, high is
            // 19, and anything else is 23.
            int q = s.RecQuality == "low" ? 28 : s.RecQuality == "high" ? 19 : 23;
            string cursor = s.RecCursor ? "1" : "0";
            var a = new StringBuilder("-hide_banner -loglevel error -y ");
            a.Append(ddagrab
                ? "-f lavfi -i ddagrab=framerate=" + s.RecFps + ":draw_mouse=" + cursor + " "
                : "-f gdigrab -framerate " + s.RecFps + " -draw_mouse " + cursor + " -i desktop ");
            // Sound is always input 1 when present. The mic is input 2 with sound and input 1
            // without, which is why a single "-map 1:a" covers either.
            if (withSound) a.Append(@"-thread_queue_size 1024 -f wav -i \\.\pipe\" + SoundPipe + " ");
            if (withMic) a.Append(@"-thread_queue_size 1024 -f wav -i \\.\pipe\" + MicPipe + " ");
            a.Append("-map 0:v ");
            // ddagrab's frames live on the GPU; bring them down so every encoder can take them
            if (ddagrab) a.Append("-vf hwdownload,format=bgra ");
            switch (encoder)
            {
                case "h264_nvenc": a.Append("-c:v h264_nvenc -preset p4 -rc vbr -cq " + q + " -b:v 0 "); break;
                case "h264_amf": a.Append("-c:v h264_amf -quality speed -rc cqp -qp_i " + q + " -qp_p " + q + " "); break;
                case "h264_qsv": a.Append("-c:v h264_qsv -preset veryfast -global_quality " + q + " "); break;
                default: a.Append("-c:v libx264 -preset veryfast -crf " + q + " "); break;
            }
            // a keyframe every segment, so each segment can start a clip
            a.Append("-g " + s.RecFps * SegmentSeconds + " -pix_fmt nv12 ");
            if (withSound && withMic)
                a.Append("-filter_complex [1:a][2:a]amix=inputs=2:normalize=0[a] -map [a] -c:a aac -b:a 160k ");
            else if (withSound || withMic)
                a.Append("-map 1:a -c:a aac -b:a 160k ");
            else
                a.Append("-an ");
            // The csv list holds file,start,end per segment, and ReplaySegments reads these
            // columns. reset_timestamps starts each segment at zero.
            a.Append("-f segment -segment_time " + SegmentSeconds + " -reset_timestamps 1 -segment_format mpegts"
                + " -segment_list \"" + Path.Combine(dir, ListName) + "\" -segment_list_type csv \""
                + Path.Combine(dir, "seg%06d.ts") + "\"");
            return a.ToString();
        }

        /// <summary>
        /// The newest finished segments in dir that together last at least the given seconds,
        /// oldest first. A segment whose file is gone ends the run, so a clip never skips time.
        /// </summary>
        public static List<string> ReplaySegments(string dir, int seconds)
        {
            var picked = new List<string>();
            string list = Path.Combine(dir, ListName);
            if (!File.Exists(list)) return picked;
            string[] lines;
            // ffmpeg keeps the list open while it appends to it
            using (var f = new FileStream(list, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(f))
                lines = r.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            double covered = 0;
            // The walk runs from newest to oldest and stops once enough time is covered. For
            // example, 30 seconds of 2-second segments takes 15 files.
            for (int i = lines.Length - 1; i >= 0 && covered < seconds; i--)
            {
                var parts = lines[i].Split(',');
                if (parts.Length < 3) continue;
                string file = Path.Combine(dir, parts[0]);
                if (!File.Exists(file)) break;
                // ffmpeg writes the times with a dot as the decimal mark, so they are parsed with
                // the invariant culture.
                covered += double.Parse(parts[2], CultureInfo.InvariantCulture) - double.Parse(parts[1], CultureInfo.InvariantCulture);
                picked.Insert(0, file);
            }
            return picked;
        }

        public static string Start()
        {
            lock (gate)
            {
                // A start while ffmpeg runs is a no-op and counts as success.
                if (Running) return null;
                if (!Installed) return LastError = "ffmpeg isn't installed yet. Install it first, then start the recorder again.";
                // after an ffmpeg that quit on its own, its sound pipes and trim timer are still open
                Quit();
                LastError = null;
                var s = Core.Settings;
                // The encoder is detected once and then kept in the settings.
                if (string.IsNullOrEmpty(s.RecEncoder)) s.RecEncoder = DetectEncoder();
                Directory.CreateDirectory(TempDir);
                // Segments from an earlier run are removed so they can't be joined into a new
                // clip. Files that can't be deleted are skipped.
                foreach (var f in Directory.GetFiles(TempDir))
                    try { File.Delete(f); } catch { }
                // A loopback that fails to open leaves LastError set, and the buffer then starts
                // without that track.
                sound = s.RecAudio ? Listen(false, SoundPipe) : null;
                mic = s.RecMic ? Listen(true, MicPipe) : null;
                // ddagrab is used when this ffmpeg lists it as a filter. Otherwise capture falls
                // back to gdigrab.
                bool dda = Shell.Run(Ffmpeg, "-hide_banner -filters", 10000).Contains(" ddagrab ");
                var psi = new ProcessStartInfo(Ffmpeg, CaptureArgs(s.RecEncoder, dda, TempDir, sound != null, mic != null))
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardInput = true, RedirectStandardError = true
                };
                lock (errors) errors.Clear();
                try
                {
                    proc = Process.Start(psi);
                    proc.ErrorDataReceived += (o, e) =>
                    {
                        if (e.Data == null) return;
                        // Only the last four error lines are kept, and these are the lines Quit
                        // reports.
                        lock (errors) { errors.Enqueue(e.Data); if (errors.Count > 4) errors.Dequeue(); }
                    };
                    proc.BeginErrorReadLine();
                }
                catch (Exception e)
                {
                    Quit();
                    return LastError = "ffmpeg couldn't start (" + e.Message + ").";
                }
                // a wrong encoder or capture source makes ffmpeg quit at once; Quit tells why
                if (proc.WaitForExit(2000)) { Quit(); return LastError; }
                // Trim first runs 10 seconds after start and then every 10 seconds.
                trim = new Timer(Trim, null, 10000, 10000);
                return null;
            }
        }

        static Loopback Listen(bool isMic, string pipe)
        {
            var l = new Loopback(isMic);
            if (!l.Open()) { LastError = Loopback.LastError; return null; }
            l.Serve(pipe);
            return l;
        }

        public static void SaveReplay()
        {
            if (!Running) { LastError = "The replay buffer isn't running, so there's no replay to save."; return; }
            Save("Replay", null, false);
        }

        public static void StartRecording()
        {
            if (Recording) return;
            // ownBuffer records whether this recording had to start the buffer, so stopping the
            // recording also stops the buffer.
            ownBuffer = !Running;
            // If Start fails, recStart stays null and Recording stays false.
            if (ownBuffer && Start() != null) return;
            recStart = DateTime.Now;
            Core.Post(Overlay.Update);
        }

        public static void StopRecording()
        {
            if (!Recording) return;
            var since = recStart.Value;
            recStart = null;
            Save("Recording", since, ownBuffer);
            Core.Post(Overlay.Update);
        }

        public static void Stop()
        {
            // a recording in progress is saved first, as if stopped by hand
            if (Recording) { ownBuffer = true; StopRecording(); }
            else Quit();
        }

        static string Newest() { return ReplaySegments(TempDir, 1).LastOrDefault(); }

        // since == null saves a replay of ReplaySeconds; otherwise everything since that moment
        static void Save(string kind, DateTime? since, bool stop)
        {
            // The newest segment is taken before Quit, so the wait below watches for the segment
            // after it.
            string newest = Newest();
            if (stop) { ownBuffer = false; Quit(); }
            Interlocked.Increment(ref pending);
            new Thread(() =>
            {
                try
                {
                    // wait for the segment being written to close, so the clip reaches the press
                    var until = DateTime.Now.AddSeconds(SegmentSeconds * 3);
                    while (Newest() == newest && DateTime.Now < until) Thread.Sleep(200);
                    Join(kind, since == null ? Core.Settings.ReplaySeconds
                        : (int)Math.Ceiling((DateTime.Now - since.Value).TotalSeconds));
                }
                catch (Exception e) { LastError = "The " + kind.ToLowerInvariant() + " couldn't be saved (" + e.Message + ")."; }
                finally { Interlocked.Decrement(ref pending); }
            }).Start();
        }

        static void Join(string kind, int seconds)
        {
            var parts = ReplaySegments(TempDir, seconds);
            if (parts.Count == 0) { LastError = "Nothing has been recorded yet, so there's no " + kind.ToLowerInvariant() + " to save."; return; }
            string folder = string.IsNullOrEmpty(Core.Settings.RecFolder)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "GarreRo")
                : Core.Settings.RecFolder;
            Directory.CreateDirectory(folder);
            string list = Path.Combine(TempDir, kind + ".txt");
            // The concat list escapes a single quote as '\'' inside the quoted path. -safe 0 lets
            // it take absolute paths.
            File.WriteAllLines(list, parts.Select(p => "file '" + p.Replace("'", @"'\''") + "'"));
            // The time uses hyphens because Windows file names can't hold colons.
            string file = Path.Combine(folder, kind + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture) + ".mp4");
            int code;
            string output = Shell.Run(Ffmpeg, "-hide_banner -loglevel error -y -f concat -safe 0 -i \"" + list
                + "\" -c copy -movflags +faststart \"" + file + "\"", 300000, out code);
            if (code == 0) Log.Write(kind + " saved: " + file);
            else LastError = "The " + kind.ToLowerInvariant() + " couldn't be saved: " + output.Trim();
        }

        // drops the segments that no replay or recording in progress can still need
        static void Trim(object state)
        {
            try
            {
                // Trim skips a run while saves are pending, so their segments aren't deleted under
                // them.
                if (pending > 0) return;
                int keep = Core.Settings.ReplaySeconds;
                var since = recStart;
                if (since != null) keep = Math.Max(keep, (int)(DateTime.Now - since.Value).TotalSeconds);
                // Trim keeps the longer of the replay length and the recording so far, plus 6
                // seconds. For example, replay 30 and recording 120 keeps 126 seconds.
                var kept = ReplaySegments(TempDir, keep + SegmentSeconds * 3);
                if (kept.Count == 0) return;
                foreach (var f in Directory.GetFiles(TempDir, "seg*.ts"))
                    if (string.CompareOrdinal(f, kept[0]) < 0) File.Delete(f);
            }
            catch (Exception e) { Log.Error("recorder trim", e); }
        }

        static void Quit()
        {
            // The gate lock can be taken again by the same thread, so Start can call Quit while it
            // holds the lock.
            lock (gate)
            {
                if (trim != null) { trim.Dispose(); trim = null; }
                if (proc != null)
                {
                    // HasExited is read before stopping, so only an ffmpeg that quit on its own
                    // reports its errors.
                    bool died = proc.HasExited;
                    try
                    {
                        if (!died)
                        {
                            // q lets ffmpeg finish the segment it is writing
                            proc.StandardInput.Write('q');
                            proc.StandardInput.Flush();
                            // ffmpeg gets 5 seconds to finish after q before it is killed.
                            if (!proc.WaitForExit(5000)) proc.Kill();
                        }
                        // The untimed wait also lets the redirected error output finish before the
                        // lines are read.
                        proc.WaitForExit();
                    }
                    catch { }
                    if (died) lock (errors) LastError = "ffmpeg stopped recording: " + string.Join(" ", errors);
                    proc.Dispose();
                    proc = null;
                }
                if (sound != null) sound.Close();
                if (mic != null) mic.Close();
                sound = mic = null;
            }
        }
    }
}
