using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace GarreRo
{
    /// <summary>The GPU maker's texts and control app: NVIDIA, AMD or Intel, from Core.Hw.</summary>
    public static class Vendor
    {
        // "nvidia", "amd", "intel", or "" while the GPU is unknown.
        static string Kind
        {
            get
            {
                string n = Core.Hw != null ? (Core.Hw.GpuName ?? "").ToUpperInvariant() : "";
                return n.Contains("NVIDIA") || n.Contains("GEFORCE") ? "nvidia"
                    : n.Contains("AMD") || n.Contains("RADEON") ? "amd"
                    : n.Contains("INTEL") ? "intel" : "";
            }
        }

        static string Pick(string nvidia, string amd, string intel, string other)
        {
            switch (Kind)
            {
                case "nvidia": return nvidia;
                case "amd": return amd;
                case "intel": return intel;
                default: return other;
            }
        }

        public static bool Nvidia { get { return Kind == "nvidia"; } }
        public static string AppName { get { return Pick("NVIDIA Control Panel", "AMD Software", "Intel Graphics Command Center", "your graphics driver's app"); } }
        public static string OpenLabel { get { return Pick("Open NVIDIA Control Panel", "Open AMD Software", "Open Intel Graphics Command Center", "Open graphics settings"); } }
        public static string FrameCap { get { return Pick("Max Frame Rate", "Radeon Chill", "Frame Rate Limiter", "frame-rate"); } }
        public static string ShaderCacheText { get { return "the DirectX and " + Pick("NVIDIA", "AMD", "Intel", "graphics driver") + " shader caches"; } }

        public static void Open()
        {
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string nvcp = Path.Combine(pf, @"NVIDIA Corporation\Control Panel Client\nvcplui.exe");
            // Newer NVIDIA and Intel drivers ship their app from the Microsoft Store, not Program Files.
            Shell.Open(Pick(
                File.Exists(nvcp) ? nvcp : @"shell:AppsFolder\NVIDIACorp.NVIDIAControlPanel_56jnwndqc8cm0!NVIDIACorp.NVIDIAControlPanel",
                Path.Combine(pf, @"AMD\CNext\CNext\RadeonSoftware.exe"),
                @"shell:AppsFolder\AppUp.IntelGraphicsExperience_8j3eq9eme6ctt!App",
                "ms-settings:display-advancedgraphics"));
        }

        // The in-game latency row: NVIDIA Reflex takes the given value; others have no Reflex.
        public static string[] LatencyRow(string value)
        {
            return Nvidia ? new[] { "NVIDIA Reflex Low Latency", value }
                : new[] { "Latency", Kind == "amd" ? "Radeon Anti-Lag in AMD Software" : "Off (Reflex needs an NVIDIA GPU)" };
        }

        public static string Title(string gameId)
        {
            return (Kind == "" ? "Driver settings" : AppName) + " · " + Game(gameId)[0];
        }

        public static string Note(string gameId)
        {
            var g = Game(gameId);
            return Pick("Manage 3D settings → Program settings → Add " + g[1] + ". Or apply the game's preset under Apply NIP on the Tools page.",
                "Gaming → Games → " + g[0] + ". Add " + g[1] + " if it isn't listed.",
                "Graphics → Application settings → add " + g[1] + ".",
                "Add " + g[1] + " as a game profile in your graphics driver's app.");
        }

        // {name, exe} of the games the Games page has driver settings for.
        static string[] Game(string gameId)
        {
            switch (gameId)
            {
                case "fivem": return new[] { "FiveM", @"FiveM_…GTAProcess.exe (FiveM.app\data\cache\subprocess)" };
                case "fortnite": return new[] { "Fortnite", "FortniteClient-Win64-Shipping.exe" };
                case "minecraft": return new[] { "Minecraft Java", "javaw.exe" };
                default: return new[] { gameId, gameId + ".exe" };
            }
        }

        /// <summary>The driver settings for one game as {label, value} rows, the same values as the
        /// Nip presets. hz is the monitor's refresh rate, 0 where no frame cap applies (Minecraft).</summary>
        public static string[][] Rows(string gameId, int hz, HardwareInfo hw)
        {
            var r = new List<string[]>();
            // A cap 3 FPS under the refresh rate keeps variable refresh on and VSync's lag off.
            string cap = "Off, or " + (hz - 3) + " FPS with " + (Nvidia ? "G-SYNC" : "FreeSync");
            bool mc = gameId == "minecraft";
            switch (Kind)
            {
                case "nvidia":
                    // Games with Reflex keep the driver's own low latency mode off.
                    if (!mc) r.Add(new[] { "Low Latency Mode", gameId == "fortnite" ? "Off (Reflex in-game does it)" : "On" });
                    r.Add(new[] { "Power management mode", "Prefer maximum performance" });
                    r.Add(mc ? new[] { "Threaded optimization", "On" } : new[] { "Texture filtering - Quality", "High performance" });
                    r.Add(new[] { "Vertical sync", "Off" });
                    if (!mc) r.Add(new[] { "Max Frame Rate", cap });
                    // Laptops must run the game on the GeForce, not the integrated GPU.
                    if (hw != null && (hw.GpuName ?? "").Contains("Laptop"))
                        r.Add(new[] { "Preferred graphics processor", "High-performance NVIDIA processor" });
                    break;
                case "amd":
                    if (!mc) r.Add(new[] { "Radeon Anti-Lag", "Enabled" });
                    if (!mc) r.Add(new[] { "Radeon Boost", "Disabled" });
                    if (!mc) r.Add(new[] { "Radeon Chill", cap });
                    r.Add(new[] { "Wait for Vertical Refresh", "Always off" });
                    r.Add(new[] { "Texture Filtering Quality", "Performance" });
                    if (mc) r.Add(new[] { "OpenGL Triple Buffering", "Disabled" });
                    break;
                default:
                    r.Add(new[] { "Vertical sync", "Off" });
                    r.Add(new[] { "Power", "Maximum performance" });
                    if (!mc && Kind == "intel") r.Add(new[] { "Frame Rate Limiter", cap });
                    break;
            }
            return r.ToArray();
        }

        // Every maker's cache folders: a reset clears all of them, and the missing ones are skipped.
        public static IEnumerable<string> ShaderCacheDirs()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string low = Path.Combine(Path.GetDirectoryName(local), "LocalLow");
            return new[]
            {
                Path.Combine(local, "D3DSCache"),
                Path.Combine(local, @"NVIDIA\DXCache"), Path.Combine(local, @"NVIDIA\GLCache"),
                Path.Combine(low, @"NVIDIA\PerDriverVersion\DXCache"), Path.Combine(low, @"NVIDIA\PerDriverVersion\GLCache"),
                Path.Combine(local, @"AMD\DxCache"), Path.Combine(local, @"AMD\DxcCache"),
                Path.Combine(local, @"AMD\GLCache"), Path.Combine(local, @"AMD\VkCache"),
                Path.Combine(low, @"Intel\ShaderCache")
            };
        }

        // "NVIDIA GeForce GTX 1650" → "GTX 1650", "AMD Radeon RX 6600" → "RX 6600", "Intel(R) UHD Graphics 730" → "UHD Graphics 730".
        public static string Short(string gpuName)
        {
            if (string.IsNullOrWhiteSpace(gpuName)) return "";
            string s = Regex.Replace(gpuName, @"\((R|TM)\)|\b(NVIDIA|GeForce|AMD|Intel)\b", " ", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\bRadeon\s+(?=RX\b)", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\s+", " ").Trim();
            return s.Length > 0 ? s : gpuName.Trim();
        }
    }
}
