/*
 * Offers two graphics presets for FiveM and GTA V, written into each game's settings.xml. The Rows
 * table drives everything: column 3 + n holds preset n's value, so Names, Notes and every row's
 * value columns must stay in step. Preset turns a choice into a backed-up tweak whose operations
 * are built from the file when the tweak runs. CardsFor reads the current values through
 * GtaSettings.Read, shows current → target for the preset stored in selected, and applies it
 * through Flows.ApplyOne. SelfTest writes the same comparison to a file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace GarreRo
{
    /// <summary>FiveM and GTA V graphics presets on their settings.xml.</summary>
    public static class GfxSettings
    {
        static readonly string[] Names = { "Max FPS", "Balanced" };
        static readonly string[] Notes =
        {
            "The lightest load on the GPU and CPU, for the best 1% lows on busy servers.",
            "Clear textures with steady frame times: the settings GarreRo recommends below.",
        };
        // element, label, how its value reads (q quality, s shadow quality, m MSAA, b on/off,
        // p percent), then the value of each preset
        static readonly string[][] Rows =
        {
            new[] { "TextureQuality", "Texture quality", "q", "0", "1" },
            new[] { "ShaderQuality", "Shader quality", "q", "0", "0" },
            new[] { "ShadowQuality", "Shadow quality", "s", "1", "1" },
            new[] { "ReflectionQuality", "Reflection quality", "q", "0", "0" },
            new[] { "ReflectionMSAA", "Reflection MSAA", "m", "0", "0" },
            new[] { "MSAA", "MSAA", "m", "0", "0" },
            new[] { "FXAA_Enabled", "FXAA", "b", "true", "true" },
            new[] { "GrassQuality", "Grass quality", "q", "0", "0" },
            new[] { "PostFX", "Post FX", "q", "0", "0" },
            new[] { "CityDensity", "Population density", "p", "0.300000", "0.500000" },
            new[] { "PedVarietyMultiplier", "Population variety", "p", "0.300000", "0.500000" },
            new[] { "LodScale", "Distance scaling", "p", "0.300000", "0.600000" },
            new[] { "MaxLodScale", "Extended distance scaling", "p", "0.000000", "0.000000" },
            new[] { "MotionBlurStrength", "Motion blur", "p", "0.000000", "0.000000" },
        };
        // The preset each game's card shows.
        static readonly Dictionary<string, int> selected = new Dictionary<string, int>();

        /// <summary>
        /// Any id other than "fivem" resolves to the GTA V path.
        /// </summary>
        static string PathOf(string gameId) { return gameId == "fivem" ? GtaSettings.FiveMPath : GtaSettings.GtaPath; }
        /// <summary>
        /// The id must be one Games knows, since the result of Get is used without a null check.
        /// </summary>
        static string GameName(string gameId) { return Games.Get(gameId).Name; }

        /// <summary>
        /// Values the rules below can't read are shown raw. With "p", "0.300000" reads "30%". With
        /// "m", "4" reads "4x".
        /// </summary>
        static string Show(string kind, string v)
        {
            if (v == null) return "not set";
            double d;
            int i;
            switch (kind)
            {
                case "b": return v == "true" ? "On" : v == "false" ? "Off" : v;
                case "m": return v == "0" ? "Off" : v + "x";
                case "p": return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? Fmt.Num(d * 100, 0) + "%" : v;
            }
            // "q" and any other kind index levels directly: "2" is "Very High". "s" first
            // subtracts one, so "1" is "Normal" and "0" goes to -1 and is shown raw.
            string[] levels = { "Normal", "High", "Very High", "Ultra" };
            // Shadow quality counts from 1 for Normal.
            return int.TryParse(v, out i) && (i -= kind == "s" ? 1 : 0) >= 0 && i < levels.Length ? levels[i] : v;
        }

        // One tweak per preset, all under "<game>.gfx"; it only touches the settings the file has.
        static Tweak Preset(string gameId, int n)
        {
            // Build runs only when the tweak is applied, so it skips the rows missing from the
            // file at that moment, not when the card was drawn.
            string path = PathOf(gameId), game = GameName(gameId);
            return new Tweak
            {
                Id = gameId + ".gfx",
                Name = game + ": " + Names[n] + " graphics",
                Category = "GPU",
                Risk = Risk.Safe,
                Description = "Sets " + game + "'s graphics to GarreRo's " + Names[n] + " preset, the same as picking them in its Settings → Graphics menu. Backed up and reversible from Backups.",
                Benefit = Notes[n],
                Compatibility = game,
                Build = () => Rows.Where(r => GtaSettings.Read(path, r[0]) != null)
                    .Select(r => (TweakOp)new XmlValueOp(path, r[0], r[3 + n], r[1], gameId, v => Show(r[2], v))).ToList()
            };
        }

        public static IEnumerable<UIElement> CardsFor(string gameId, Action refresh)
        {
            var cards = new List<UIElement>();
            string path = PathOf(gameId);
            // FrameRateCard already says when the game hasn't made its settings file yet.
            if ((gameId != "fivem" && gameId != "gtav") || !File.Exists(path)) return cards;
            string game = GameName(gameId);
            int n;
            // A game with no stored choice leaves n at 0, the first preset.
            selected.TryGetValue(gameId, out n);
            var t = Preset(gameId, n);
            bool running = Games.IsRunning(gameId);
            var box = U.V(7);
            int changes = 0;
            foreach (var r in Rows)
            {
                string cur = GtaSettings.Read(path, r[0]);
                if (cur == null) continue;
                // The comparison is on exact text, so a file holding "0.3" where the preset says
                // "0.300000" counts as a change.
                bool same = cur == r[3 + n];
                if (!same) changes++;
                U.Add(box, U.Cols(12, new[] { "*", "Auto" }, U.T(r[1], 12.5, Theme.Sub, true),
                    U.T(same ? Show(r[2], cur) : Show(r[2], cur) + " → " + Show(r[2], r[3 + n]), 12.5, same ? Theme.Muted : Theme.Text)));
            }
            var apply = U.Btn(changes == 0 ? "In use" : "Apply " + Names[n], () => Flows.ApplyOne(t), "PrimaryButton", "\uE945");
            // The game rewrites its settings file when it closes, so it is only edited while closed.
            apply.IsEnabled = changes > 0 && !running;
            cards.Add(U.Card(U.V(12,
                U.Section("Graphics preset", Notes[n], U.Hs(10, running ? U.Badge("CLOSE " + game.ToUpperInvariant() + " TO CHANGE", Theme.Caution) : null, apply)),
                U.Seg(Names, n, i => { selected[gameId] = i; refresh(); }),
                box), 20));
            return cards;
        }

        // Each preset's settings as current -> desired, for --gfxtest.
        public static void SelfTest(string outFile)
        {
            var lines = new List<string>();
            foreach (var id in new[] { "fivem", "gtav" })
            {
                string path = PathOf(id);
                lines.Add(GameName(id) + ": " + path + (File.Exists(path) ? "" : " (not found)"));
                for (int n = 0; n < Names.Length; n++)
                {
                    lines.Add("  " + Names[n] + " (" + id + ".gfx)");
                    foreach (var r in Rows)
                    {
                        // Unlike the card, every row is listed, and rows missing from the file
                        // read "not set".
                        string cur = GtaSettings.Read(path, r[0]);
                        lines.Add("    " + r[1] + " : " + Show(r[2], cur) + " -> " + Show(r[2], r[3 + n]));
                    }
                }
            }
            // Overwrites any existing file at outFile.
            File.WriteAllLines(outFile, lines);
        }
    }
}
