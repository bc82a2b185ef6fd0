/*
 * Fetches helper programs on demand and keeps each one in its own subfolder of the data
 * directory's tools folder. Ensure is the entry point: it returns a copy already present, and
 * otherwise downloads to a temporary file, checks the first two bytes, then unpacks a zip or
 * copies a bare exe into the folder. It finds the exe afterwards with the same recursive search
 * that Installed uses. Remove and Start act on that same folder layout, and Version reads the
 * exe's file version for display.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;

namespace GarreRo
{
    /// <summary>The outside tools GarreRo downloads on demand into DataDir\tools, and runs.</summary>
    public static class ExtTools
    {
        /// <summary>
        /// Describes one tool: Folder names its subfolder under Dir, Exe is the file name searched
        /// for inside it, and Url is the file fetched when it is missing.
        /// </summary>
        public class Tool
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Desc { get; set; }
            public string Folder { get; set; }
            public string Page { get; set; }
            public string Url { get; set; }     // the official download: a zip, or the exe itself
            public string Exe { get; set; }
        }

        /// <summary>
        /// Each read creates the folder if needed, so callers can write into it without checking
        /// first.
        /// </summary>
        public static string Dir { get { var d = Path.Combine(Core.DataDir, "tools"); Directory.CreateDirectory(d); return d; } }

        /// <summary>
        /// Where the tools are fetched from: their official addresses, or, when GARRERO_TOOLS_URL
        /// is set, a mirror that serves each download under its file name.
        /// </summary>
        public static string Mirror { get { return Environment.GetEnvironmentVariable("GARRERO_TOOLS_URL"); } }

        public static readonly Tool NvClean = new Tool
        {
            Id = "nvclean", Name = "NVCleanstall", Folder = "NVCleanstall", Exe = "NVCleanstall.exe",
            Desc = "Installs the NVIDIA driver without the extras you don't need (telemetry, GeForce Experience, audio drivers), for a lighter driver.",
            Page = "https://www.techpowerup.com/download/techpowerup-nvcleanstall/",
            Url = "https://www.techpowerup.com/download/techpowerup-nvcleanstall/NVCleanstall.exe"
        };
        public static readonly Tool NvInspector = new Tool
        {
            Id = "nvinspector", Name = "NVIDIA Inspector", Folder = "nvidiaInspector", Exe = "nvidiaInspector.exe",
            Desc = "Shows your GPU's clocks, voltages and sensors in detail, and lets you set overclocks and power targets.",
            Page = "https://orbmu2k.de/tools/nvidia-inspector-tool",
            Url = "https://download.orbmu2k.de/files/nvidiaInspector.zip"
        };
        public static readonly Tool ProfileInspector = new Tool
        {
            Id = "npi", Name = "NVIDIA Profile Inspector", Folder = "nvidiaProfileInspector", Exe = "nvidiaProfileInspector.exe",
            Desc = "Every NVIDIA driver setting per game, including the hidden ones the Control Panel doesn't show. GarreRo uses it to import .nip profiles.",
            Page = "https://github.com/Orbmu2k/nvidiaProfileInspector/releases",
            Url = "https://github.com/Orbmu2k/nvidiaProfileInspector/releases/latest/download/nvidiaProfileInspector.zip"
        };
        public static readonly Tool ProcExp = new Tool
        {
            Id = "procexp", Name = "Process Explorer", Folder = "ProcessExplorer", Exe = "procexp64.exe",
            Desc = "Microsoft Sysinternals' task manager: every process with its CPU, GPU and disk use, and what started it.",
            Page = "https://learn.microsoft.com/sysinternals/downloads/process-explorer",
            Url = "https://download.sysinternals.com/files/ProcessExplorer.zip"
        };

        /// <summary>The tool's exe, downloading it first when it isn't there. Throws with the reason
        /// in words when the download fails.</summary>
        public static string Ensure(Tool t, Action<string> progress)
        {
            // An existing copy is returned with no network access at all.
            string have = Installed(t);
            if (have != null) return have;
            // With a mirror, only the last path segment of the official URL is kept, so a mirror
            // set with a trailing slash and a tool whose URL ends in ProcessExplorer.zip gives the
            // mirror address, one slash, then ProcessExplorer.zip.
            string url = Mirror != null ? Mirror.TrimEnd('/') + "/" + Path.GetFileName(new Uri(t.Url).AbsolutePath) : t.Url;
            string dir = Path.Combine(Dir, t.Folder);
            // The temporary file sits beside the tool folder, not inside it, so the folder can be
            // deleted and recreated while the file is still being read.
            string tmp = Path.Combine(Dir, t.Folder + ".download");
            try
            {
                progress("Downloading " + t.Name + "…");
                Download(url, tmp, progress, t.Name);
                // A file shorter than two bytes can't match either marker, so an empty download is
                // rejected here too.
                string kind = Magic(tmp);
                if (kind != "PK" && kind != "MZ")
                    throw new Exception("The download of " + t.Name + " wasn't a program or a zip. Get it from its official page.");
                // A folder left by an earlier, broken download is replaced.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
                // A zip is unpacked as it stands, and Installed later finds the exe even when it
                // sits in a subfolder of the archive.
                if (kind == "PK") ZipFile.ExtractToDirectory(tmp, dir);
                else File.Copy(tmp, Path.Combine(dir, t.Exe), true);
            }
            catch (WebException e)
            {
                // Only network errors are rewritten; the format error above and any disk error
                // pass through unchanged, and the finally block removes the temporary file in
                // every case.
                throw new Exception("Couldn't download " + t.Name + ": " + (e.Status == WebExceptionStatus.Timeout
                    ? "the download timed out." : e.Message) + " Check your internet connection.");
            }
            finally { try { File.Delete(tmp); } catch { } }
            // A search after a successful extract still returns null when the archive has no file
            // with the expected name.
            string exe = Installed(t);
            if (exe == null) throw new Exception(t.Name + " was downloaded, but " + t.Exe + " wasn't in it. The download page may have changed.");
            return exe;
        }

        internal static void Download(string url, string file, Action<string> progress, string name)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "GarreRo";
            // Both limits keep an unreachable or stalled server from hanging the dialog.
            req.Timeout = 15000;
            req.ReadWriteTimeout = 30000;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var src = resp.GetResponseStream())
            using (var dst = File.Create(file))
            {
                // ContentLength is -1 when the server sends no length, and then no percentage is
                // ever reported.
                long total = resp.ContentLength, done = 0;
                var buf = new byte[81920]; int n; int shown = -1;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    dst.Write(buf, 0, n);
                    done += n;
                    // Example: with 200000 bytes expected and 81920 received, this gives 8192000 /
                    // 200000 = 40, so the progress text shows 40%.
                    int pct = total > 0 ? (int)(done * 100 / total) : -1;
                    // Reporting only on a change keeps the number of progress calls near one
                    // hundred, however many 80 KB reads there are.
                    if (pct != shown && pct >= 0) { shown = pct; progress("Downloading " + name + "… " + pct + "%"); }
                }
            }
        }

        // A zip starts with "PK", a Windows program with "MZ".
        static string Magic(string file)
        {
            using (var f = File.OpenRead(file)) return "" + (char)f.ReadByte() + (char)f.ReadByte();
        }

        /// <summary>The downloaded exe, or null. A zip may keep it in a subfolder.</summary>
        public static string Installed(Tool t)
        {
            string dir = Path.Combine(Dir, t.Folder);
            if (!Directory.Exists(dir)) return null;
            // When several files match, the first one returned by the recursive search is used.
            return Directory.GetFiles(dir, t.Exe, SearchOption.AllDirectories).FirstOrDefault();
        }

        public static string Version(string exePath)
        {
            // An empty string stands for both a missing version and an unreadable file, so callers
            // need no exception handling.
            try { return (FileVersionInfo.GetVersionInfo(exePath).FileVersion ?? "").Trim(); }
            catch { return ""; }
        }

        public static void Remove(Tool t)
        {
            string dir = Path.Combine(Dir, t.Folder);
            // The whole folder goes, so a later Ensure downloads the tool again.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        public static void Start(string exePath)
        {
            // The working directory is the exe's own folder, so relative paths the tool opens
            // resolve next to it.
            Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exePath) });
        }
    }
}
