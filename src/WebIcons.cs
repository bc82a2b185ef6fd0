/*
 * Loads game icons for tiles and holds them in memory and as PNG files. Get serves a cached icon
 * at once, and otherwise queues one background Fetch per game id; any tiles asking in the meantime
 * join that fetch's waiting list. Fetch calls Load, records the result in cache or failed under
 * gate, then posts the waiting callbacks to Core.Post. Load uses a saved PNG when present,
 * otherwise downloads the site's favicon and saves it, or takes the exe's icon for games with no
 * site.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GarreRo
{
    /// <summary>Game icons, cached in DataDir\icons.</summary>
    public static class WebIcons
    {
        // Stands in for every game's site when set (a try points it at stubs/icon_stub.py).
        public static string Base { get { return Environment.GetEnvironmentVariable("GARRERO_ICON_URL"); } }

        /// <summary>
        /// Holds only icons that loaded, keyed by game id.
        /// </summary>
        static readonly Dictionary<string, ImageSource> cache = new Dictionary<string, ImageSource>();
        // Tiles asking for an icon that is being fetched wait for that one fetch.
        static readonly Dictionary<string, List<Action<ImageSource>>> waiting = new Dictionary<string, List<Action<ImageSource>>>();
        /// <summary>
        /// Ids whose Load threw or returned null; Get returns for these without ever calling back.
        /// </summary>
        static readonly HashSet<string> failed = new HashSet<string>();
        /// <summary>
        /// Guards cache, waiting and failed together, so a game id is in at most one of them at a
        /// time.
        /// </summary>
        static readonly object gate = new object();
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Creates the folder on every read, so callers never find it missing.
        /// </summary>
        static string Dir { get { var d = Path.Combine(Core.DataDir, "icons"); Directory.CreateDirectory(d); return d; } }

        public static void Get(GameDef g, Action<ImageSource> ready)
        {
            ImageSource img;
            lock (gate)
            {
                if (!cache.TryGetValue(g.Id, out img))
                {
                    if (failed.Contains(g.Id)) return;
                    List<Action<ImageSource>> list;
                    if (waiting.TryGetValue(g.Id, out list)) { list.Add(ready); return; }
                    waiting[g.Id] = new List<Action<ImageSource>> { ready };
                }
            }
            // A cached icon goes to the callback right here, on the caller's thread, with nothing
            // posted.
            if (img != null) ready(img);
            else ThreadPool.QueueUserWorkItem(_ => Fetch(g));
        }

        // Fetches the icons not cached yet, in the background.
        public static void Warm()
        {
            // Checks only for the PNG, so a game with no site is passed to Get on every call;
            // after the first call it is answered from cache or failed.
            foreach (var g in Games.All)
                if (!File.Exists(Path.Combine(Dir, g.Id + ".png"))) Get(g, i => { });
        }

        static void Fetch(GameDef g)
        {
            ImageSource img = null;
            try { img = Load(g); }
            catch (Exception e) { Log.Error("icon " + g.Id, e); }
            List<Action<ImageSource>> calls;
            lock (gate)
            {
                // A failed fetch isn't tried again until the next start.
                if (img != null) cache[g.Id] = img; else failed.Add(g.Id);
                // Taking and removing the list under the same lock as the cache update means any
                // later Get sees cache or failed, never a finished list.
                calls = waiting[g.Id];
                waiting.Remove(g.Id);
            }
            // On failure the waiting callbacks are dropped and never called.
            if (img != null) Core.Post(() => { foreach (var c in calls) c(img); });
        }

        // The cached PNG, else the site's favicon saved as one. Games the library found have no
        // site: their exe's icon stands in.
        static ImageSource Load(GameDef g)
        {
            string file = Path.Combine(Dir, g.Id + ".png");
            if (!File.Exists(file))
            {
                // The exe's icon is not written to disk, so it is extracted again after each
                // start.
                if (g.Site == null) return AppIcons.FromFile(g.ExePath, 64);
                string url = (Base != null ? Base.TrimEnd('/') + "/" + g.Site : "https://" + g.Site) + "/favicon.ico";
                // Blocking here is acceptable because Fetch runs on a thread-pool thread.
                var bytes = http.GetByteArrayAsync(url).Result;
                var decoder = BitmapDecoder.Create(new MemoryStream(bytes), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                var enc = new PngBitmapEncoder();
                // An .ico can hold several sizes; only the widest becomes the PNG.
                enc.Frames.Add(decoder.Frames.OrderByDescending(f => f.PixelWidth).First());
                using (var fs = File.Create(file)) enc.Save(fs);
            }
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // OnLoad reads the whole file at EndInit, so the file is not left open.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.UriSource = new Uri(file);
            bmp.EndInit();
            bmp.Freeze();   // made off the UI thread
            return bmp;
        }
    }

    /// <summary>Icons of programs on this PC.</summary>
    public static class AppIcons
    {
        /// <summary>
        /// Returns null, logging any error, when the path is null, missing or unreadable; the
        /// frozen result can be used from any thread.
        /// </summary>
        public static ImageSource FromFile(string path, int size)
        {
            if (path == null || !File.Exists(path)) return null;
            try
            {
                using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(path))
                {
                    var src = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(size, size));
                    src.Freeze();
                    return src;
                }
            }
            catch (Exception e) { Log.Error("app icon " + path, e); return null; }
        }

        /// <summary>
        /// Null when no game has this id.
        /// </summary>
        public static string GameExe(string gameId)
        {
            var g = Games.Get(gameId);
            return g != null ? g.ExePath : null;
        }
    }
}
