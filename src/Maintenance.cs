using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GarreRo
{
    /// <summary>
    /// Cache &amp; temp cleanup, DNS flush, and shader cache reset (the
    /// "minutes-long first compile" cause).
    /// </summary>
    public static class Maintenance
    {
        /// <summary>
        /// Deletes files older than minAge under dir and returns the bytes freed. files is
        /// incremented once per deleted file. A missing dir frees 0. Files that are locked or
        /// denied are skipped without error.
        /// </summary>
        static long DeleteContents(string dir, TimeSpan minAge, ref int files)
        {
            long freed = 0;
            if (!Directory.Exists(dir)) return 0;
            foreach (string f in SafeFiles(dir))
            {
                try
                {
                    FileInfo fi = new FileInfo(f);
                    // Use the file's timestamp (never directory! touching a cache folder's
                    // own LastWriteTime would make every folder look "fresh" forever).
                    if (DateTime.Now - fi.LastWriteTime < minAge) continue;
                    // Length is read before the delete, since the size is no longer available
                    // afterwards.
                    long len = fi.Length;
                    // Clearing the attributes first lets read-only files be deleted.
                    fi.Attributes = FileAttributes.Normal;
                    fi.Delete();
                    freed += len;
                    files++;
                }
                catch { /* locked or in use — skip */ }
            }
            // A folder whose listing is denied has no subfolders to remove, as in SafeFiles.
            string[] subs = new string[0];
            try { subs = Directory.GetDirectories(dir); } catch { }
            foreach (string d in subs)
            {
                try
                {
                    // Only subfolders that are already empty are removed. A folder still holding
                    // young or locked files stays, and nested empty folders may need another pass.
                    if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d);
                }
                catch { }
            }
            return freed;
        }

        /// <summary>Enumerate files recursively, skipping unreadable dirs.</summary>
        static IEnumerable<string> SafeFiles(string dir)
        {
            // An explicit stack is used instead of recursion. A subtree that cannot be listed is
            // skipped while the rest of the walk continues.
            var stack = new Stack<string>();
            stack.Push(dir);
            while (stack.Count > 0)
            {
                string cur = stack.Pop();
                string[] files = new string[0], dirs = new string[0];
                try
                {
                    files = Directory.GetFiles(cur);
                    dirs = Directory.GetDirectories(cur);
                }
                catch { }
                foreach (string f in files) yield return f;
                foreach (string d in dirs) stack.Push(d);
            }
        }

        static string Report(string what, long bytes, int files)
        {
            // 1048576 is 1024², so the byte count is shown in MB. For example, 5,242,880 bytes
            // gives "5 MB".
            string s = what + ": " + files + " files, " + Fmt.Num(bytes / 1048576.0, 0) + " MB freed.";
            Core.Backups.AddAction(what, s);
            return s;
        }

        public static string CleanTemp()
        {
            int n = 0; long b = 0;
            // The 24-hour age limit leaves alone files that running programs may still be writing.
            b += DeleteContents(Path.GetTempPath(), TimeSpan.FromHours(24), ref n);
            b += DeleteContents(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"), TimeSpan.FromHours(24), ref n);
            return Report("Temporary files cleanup", b, n);
        }

        /// <summary>
        /// Deletes ALL vendor shader caches. The next match recompiles shaders — the
        /// first game typically shows longer loads/stutter.
        /// Caches are a pure performance store; nothing else is touched.
        /// </summary>
        public static string ClearShaderCache()
        {
            // Shader caches stay open while a game runs, so the reset is refused rather than
            // partly done.
            if (Core.Watcher.ActiveGame != null)
                return "Close your game first. Shader caches are in use while it runs.";
            int n = 0; long b = 0;
            // TimeSpan.Zero deletes files of every age.
            foreach (string d in Vendor.ShaderCacheDirs()) b += DeleteContents(d, TimeSpan.Zero, ref n);
            return Report("Shader cache reset", b, n) + " Games rebuild shaders on next launch (the first match may hitch briefly).";
        }

        /// <summary>
        /// FiveM-only cache cleanup: removes the in-game download cache, its server
        /// asset caches. Your game files and settings are untouched.
        /// </summary>
        public static string ClearFiveMCache()
        {
            // The check runs before the path lookup, so a running client is reported even when its
            // data folder is missing.
            if (Games.IsRunning("fivem")) return "Close FiveM first.";
            int n = 0;
            string fdata = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                        @"FiveM\FiveM.app\data");
            if (!Directory.Exists(fdata)) return "FiveM installation not found.";
            long b = 0;
            foreach (string sub in new[] { "cache", "server-cache", "server-cache-priv" })
                b += DeleteContents(Path.Combine(fdata, sub), TimeSpan.Zero, ref n);
            return Report("FiveM cache cleanup", b, n) + " Only FiveM's download/server caches were removed. Game files and settings were not touched.";
        }

        /// <summary>Flush the DNS resolver cache — clears stale lookups.</summary>
        public static string FlushDns()
        {
            Shell.Run("ipconfig", "/flushdns");
            Core.Backups.AddAction("DNS cache flushed", "ipconfig /flushdns");
            return "DNS resolver cache flushed.";
        }
    }
}
