using System;
using System.IO;
using System.Text.RegularExpressions;

namespace GarreRo
{
    /// <summary>
    /// Shared settings.xml read/write for FiveM (%APPDATA%\CitizenFX) and
    /// standalone GTA V (Documents\Rockstar Games\GTA V). Edits via regex
    /// against the file's flat &lt;elem value="…"/&gt; form so the rest of the
    /// file (comments, other settings) is left as it is.
    /// </summary>
    public static class GtaSettings
    {
        public static string FiveMPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"CitizenFX\gta5_settings.xml");
            }
        }

        public static string GtaPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    @"Rockstar Games\GTA V\settings.xml");
            }
        }

        static Regex Rx(string element)
        {
            // The element name is inserted unescaped, so it must hold no regex metacharacters.
            // Only the first double-quoted value attribute that directly follows the name is
            // captured.
            return new Regex("<" + element + "\\s+value=\"([^\"]*)\"");
        }

        /// <summary>Current value of an element, or null if the file/element is absent.</summary>
        public static string Read(string file, string element)
        {
            if (!File.Exists(file)) return null;
            // The first match wins, so a commented-out copy of the element earlier in the file
            // would be read instead of the real one.
            Match m = Rx(element).Match(File.ReadAllText(file));
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>Set an element's value in place. Throws if the element isn't present.</summary>
        public static void Write(string file, string element, string value)
        {
            string text = File.ReadAllText(file);
            Regex rx = Rx(element);
            if (!rx.IsMatch(text))
                throw new Exception(element + " not found in " + Path.GetFileName(file));
            // The count of 1 keeps any later matches as they are. The value is written unescaped,
            // so it must not contain a double quote or a dollar sign, which Replace treats as a
            // substitution.
            text = rx.Replace(text, "<" + element + " value=\"" + value + "\"", 1);
            // The file is rewritten as UTF-8 with no byte order mark.
            File.WriteAllText(file, text, new System.Text.UTF8Encoding(false));
        }

        /// <summary>Friendly name for a display mode value.</summary>
        public static string DisplayMode(string v)
        {
            // Values outside 0–2 are shown raw, so an unknown setting stays visible instead of
            // being mislabelled.
            switch (v) { case "0": return "Fullscreen"; case "1": return "Windowed"; case "2": return "Borderless windowed"; default: return v ?? "(unknown)"; }
        }

        /// <summary>Friendly name for a vertical sync value.</summary>
        public static string VSync(string v)
        {
            switch (v) { case "0": return "Off"; case "1": return "On"; case "2": return "Half (½ refresh)"; default: return v ?? "(unknown)"; }
        }
    }
}
