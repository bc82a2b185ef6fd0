/*
 * Builds the Games page: a Gaming Mode status card, a searchable library of tiles, a detail card
 * for the selected game, and then either generic catalog advice or a FiveM/GTA V, Fortnite or
 * Minecraft section. Build is run again whenever the page is refreshed, so every choice (selected
 * game, search text, genre, installed filter, Minecraft variant) lives in fields and is read back
 * on each rebuild. Clicking a tile or a Minecraft variant stores the choice and calls Refresh.
 * Typing in the search box, switching the filter or picking a genre only replaces the library
 * grid's content. Changes to game settings go through Tweak objects handed to Flows.ApplyOne.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using static GarreRo.Ext;

namespace GarreRo
{
    public class GamesPage : Page
    {
        /// <summary>
        /// Minecraft variant shown in the RAM allocation card. It must be one of the values in the
        /// variants array in BuildMinecraft, or no segment is highlighted.
        /// </summary>
        string mcVariant = "sodium";
        /// <summary>
        /// Id of the game whose detail card is shown. Build falls back to the first catalog game if
        /// this id is not found.
        /// </summary>
        string selId = "fivem";
        /// <summary>
        /// Set once the GameLibrary.Updated handler is attached, so repeated Build calls on this
        /// page instance don't stack extra handlers.
        /// </summary>
        bool libHooked;
        string libSearch = "";
        /// <summary>
        /// An empty string means "all genres"; it matches the first dropdown entry built in Build.
        /// </summary>
        string libGenre = "";
        /// <summary>
        /// Starts on the Installed segment. LibraryGrid still shows the running game even when it
        /// is not reported as installed.
        /// </summary>
        bool libInstalledOnly = true;

        public override string Title { get { return "Games"; } }
        public override string Subtitle { get { return "Game profiles, Gaming Mode and per-game recommendations"; } }

        /// <summary>
        /// Unknown ids are ignored, so selId always names a catalog game when it is set from here.
        /// </summary>
        public void Select(string gameId)
        {
            if (Games.Get(gameId) != null)
                selId = gameId;
        }

        /// <summary>
        /// Appends cards to one StackPanel in a fixed order: session card, library section, filter
        /// bar, grid, detail card, history, graphics cards, then the game-specific section. Games
        /// not marked Detailed return early after the generic recommendations.
        /// </summary>
        public override UIElement Build()
        {
            var root = new StackPanel();
            var w = Core.Watcher;
            var hw = Core.Hw;

            // Gaming Mode status / session
            var status = w.ActiveGame != null
                ? U.V(4, U.H(w.ActiveGame.Name + " is running", 18, Theme.Safe),
                    U.Sub("Profile: " + (w.ActiveProfile != null ? w.ActiveProfile.Name : "—") + ". Temporary changes are restored automatically when the game closes.", 12.5))
                : U.V(4, U.H(Core.Settings.AutoGamingMode ? "Watching for games" : "Gaming Mode is off", 18),
                    U.Sub("When a supported game starts, GarreRo loads its profile, applies only approved temporary optimizations (performance power plan, pausing selected background services), and restores everything when the game closes. Game and anti-cheat processes are never touched.", 12.5));
            // The Restore now button is offered only while the watcher holds a session batch,
            // which means there are temporary changes to undo.
            var toggles = U.V(10,
                U.Switch("Auto-optimize", Core.Settings.AutoGamingMode, on => { Core.Settings.AutoGamingMode = on; Core.SaveSettings(); Core.RaiseChanged(); }),
                w.SessionBatch != null ? U.Ghost("Restore now", () => Core.Watcher.RestoreNow(), "\uE7A7") : null);
            // Status text takes the remaining width and the toggles sit at their natural size on
            // the right.
            var sessPanel = U.V(12, U.Cols(20, new[] { "*", "Auto" }, status, toggles));
            if (w.SessionLines.Count > 0) U.Add(sessPanel, U.Lines(w.SessionLines), 4);
            root.Children.Add(U.Card(sessPanel, 22));

            // Game library: everything Steam/Epic/Riot/Battle.net/EA/Ubisoft told us about, with cover art.
            if (!libHooked)
            {
                libHooked = true;
                // The handler checks Host so a library update that arrives while this page is not
                // hosted does not trigger a rebuild.
                GameLibrary.Updated += () => { if (Host != null) Refresh(); };
            }
            // Counted before the grid is filled so the segment labels and the section subtitle
            // show the same number.
            int installedCount = Games.All.Count(x => x.IsInstalled());
            var grid = new ContentControl();
            var search = new TextBox { Height = 38, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(36, 0, 12, 0), Text = libSearch };
            var searchWrap = new Grid();
            // The placeholder's second child is indented by 36 to match the TextBox padding, which
            // leaves room for the search icon drawn on top.
            searchWrap.Children.Add(U.WithPlaceholder(search, "Search " + Games.All.Count + " games").With(x =>
            {
                x.HorizontalAlignment = HorizontalAlignment.Stretch;
                ((TextBlock)x.Children[1]).Margin = new Thickness(36, 0, 12, 0);
            }));
            // Search glyph overlaid on the text box. It is not hit-testable, so clicks pass
            // through to the TextBox underneath.
            searchWrap.Children.Add(new TextBlock { Text = "\uE721", FontFamily = Theme.Icons, FontSize = 13, Foreground = Theme.Sub, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(13, 0, 0, 0) });
            // The empty key is the "All genres" entry. The real genres follow, with blanks
            // removed, duplicates dropped and names sorted alphabetically.
            var genres = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("", "All genres") };
            genres.AddRange(Games.All.Select(x => x.Genre).Where(x => !string.IsNullOrEmpty(x)).Distinct().OrderBy(x => x).Select(x => new KeyValuePair<string, string>(x, x)));
            // Only the grid's content is rebuilt, so the filter bar and the search TextBox stay in
            // place while the user types.
            Action fill = () => grid.Content = LibraryGrid();
            // Saving the text to libSearch lets a full Refresh rebuild the box with the same
            // query.
            search.TextChanged += (s, e) => { libSearch = search.Text; fill(); };
            var filterBar = U.Cols(12, new[] { "*", "Auto", "Auto" },
                searchWrap,
                U.Seg(new[] { "Installed (" + installedCount + ")", "All (" + Games.All.Count + ")" }, libInstalledOnly ? 0 : 1, i => { libInstalledOnly = i == 0; fill(); }),
                U.Dropdown(genres, libGenre, v => { libGenre = v; fill(); }, 210));
            // Fills the grid once up front; later fills come only from the filter callbacks.
            fill();
            U.Add(root, U.Section("Game library",
                GameLibrary.Ready ? installedCount + " installed games found in Steam, Epic, Riot, Battle.net, EA, Ubisoft and other installers" : "Scanning your game libraries…"), 26);
            U.Add(root, filterBar, 12);
            U.Add(root, grid, 12);

            // Selected game detail
            var game = Games.Get(selId) ?? Games.All[0];
            // Used for the INSTALLED / NOT DETECTED badge on the detail card.
            bool installed = game.IsInstalled();
            var profiles = Core.Profiles.All.Select(p => new KeyValuePair<string, string>(p.Id, p.Name)).ToList();
            // The dropdown starts on whatever Games.ProfileFor returns for this game. A new pick
            // is stored per game id and saved at once, without a page refresh.
            var profileBox = U.Dropdown(profiles, Games.ProfileFor(game), id =>
            {
                Core.Settings.GameProfiles[game.Id] = id;
                Core.SaveSettings();
            }, 300);

            // Kernel-level anti-cheat changes both the badge colour and the tooltip text, and
            // later the icon colour and wording of the anti-cheat card.
            bool kernel = GameCatalog.IsKernel(game.AntiCheat);
            var badges = U.Hs(6,
                installed ? U.Badge("INSTALLED", Theme.Safe) : U.Badge("NOT DETECTED", Theme.Muted),
                w.ActiveGame == game ? U.Badge("RUNNING", Theme.Orange) : null,
                !string.IsNullOrEmpty(game.Genre) ? U.Badge(game.Genre.ToUpperInvariant(), Theme.DeepOrange) : null,
                !string.IsNullOrEmpty(game.AntiCheat) ? U.Tip(U.Badge((kernel ? "KERNEL AC · " : "") + game.AntiCheat.ToUpperInvariant(), kernel ? Theme.Caution : Theme.Muted),
                    kernel ? "Kernel-level anti-cheat. GarreRo never touches the game; it defaults to the Anti-Cheat Safe profile." : "Anti-cheat used by this game. GarreRo never touches game files, memory or anti-cheat.") : null);
            // Lists every process name the game defines, or just its single Exe when Processes is
            // null. For example, Processes {"a","b"} becomes "a.exe, b.exe".
            string detectList = game.Processes != null ? string.Join(", ", game.Processes.Select(x => x + ".exe")) : game.Exe + ".exe";
            var detail = U.Card(U.Cols(18, new[] { "Auto", "*", "Auto" },
                U.GameIcon(game, 56),
                U.V(6, U.H(game.Name, 22), badges, U.Sub("Gaming Mode detects: " + detectList, 11.5)).With(v => v.VerticalAlignment = VerticalAlignment.Center),
                U.V(8, U.Label("Profile used in Gaming Mode"), profileBox,
                    U.Switch("Auto-optimize this game", w.IsEnabled(game.Id), on =>
                    {
                        // Turning the switch on removes the id from the disabled list. Turning it
                        // off adds the id only if absent, so the list never holds duplicates.
                        if (on) Core.Settings.DisabledGames.Remove(game.Id);
                        else if (!Core.Settings.DisabledGames.Contains(game.Id)) Core.Settings.DisabledGames.Add(game.Id);
                        Core.SaveSettings();
                    }))), 20);
            U.MarkSelected(detail);
            U.Add(root, detail, 22);
            // History.Card may return null, and then no history card is added.
            var hist = History.Card(game.Id);
            if (hist != null) U.Add(root, hist, 14);

            // FiveM and GTA V are skipped here because BuildFiveM adds their GfxSettings cards
            // itself, after the frame-rate and launch cards.
            if (game.Id != "fivem" && game.Id != "gtav")
                foreach (var c in GfxSettings.CardsFor(game.Id, Refresh)) U.Add(root, c, 14);

            // Games without a dedicated section get catalog tips sized for the GPU's VRAM, plus an
            // FPS Lab card, and Build returns early.
            if (!game.Detailed)
            {
                // Generic recommendations from the catalog.
                if (!string.IsNullOrEmpty(game.AntiCheat))
                    U.Add(root, U.Card(U.V(8, U.Hs(10, U.Icon("\uE83D", 18, kernel ? Theme.Caution : Theme.Orange),
                        U.H("Anti-cheat: " + game.AntiCheat, 15)),
                        U.Sub(kernel ? "This game runs kernel-level anti-cheat. GarreRo only changes standard Windows, power and input settings, never game files, memory or the anti-cheat, and uses the conservative Anti-Cheat Safe profile by default."
                                    : "GarreRo only changes standard Windows, power and input settings. It never modifies game files, injects anything, or interacts with the anti-cheat.", 12.5)), 18), 14);
                // LowVram is checked twice: once to add the "4 GB GPU" note to the subtitle and
                // once to choose the catalog tips.
                root.Children.Add(U.Flow(380,
                    Settings("Recommended settings", game.Genre + " · tuned for stable frame times" + (LowVram(hw) ? " on a 4 GB GPU" : ""), GameCatalog.Tips(game.Genre, LowVram(hw))),
                    U.Card(U.V(10, U.H("Measure it", 15), U.Sub("Benchmark " + game.Name + " before and after changing settings or applying a profile. FPS Lab's built-in capture works with every DirectX, Vulkan and OpenGL game.", 12.5),
                    U.Hs(10, U.Btn("Open FPS Lab", () => Host.Go("FPS Lab"), "PrimaryButton", "\uE9D9"), U.Ghost(Vendor.OpenLabel, () => Vendor.Open(), "\uE8A7"))), 18)));
                return root;
            }

            // ---------------- FiveM / GTA V ----------------
            if (game.Id == "fivem" || game.Id == "gtav") { BuildFiveM(root, hw, game.Id == "fivem"); }
            else if (game.Id == "fortnite") BuildFortnite(root, hw);
            else BuildMinecraft(root, hw);
            // Any detailed game other than FiveM, GTA V and Fortnite falls through to
            // BuildMinecraft above.
            return root;
        }

        // ------------------------------------------------------------------
        // Game library: thumbnails, genres, anti-cheat and installed state.
        // ------------------------------------------------------------------
        UIElement LibraryGrid()
        {
            // The query is trimmed and lower-cased, but the game Id and Aliases are searched as
            // stored, without lower-casing.
            string q = (libSearch ?? "").Trim().ToLowerInvariant();
            // Keeps a game only if it passes all three filters: installed (or currently running)
            // when the Installed filter is on, the chosen genre unless it is "", and the search
            // text in the name, id or an alias. An empty query matches everything.
            var list = Games.All.Where(x =>
                    (!libInstalledOnly || x.IsInstalled() || Core.Watcher.ActiveGame == x)
                    && (libGenre == "" || x.Genre == libGenre)
                    && (q == "" || x.Name.ToLowerInvariant().Contains(q) || x.Id.Contains(q) || x.Aliases.Any(a => a.Contains(q))))
                .OrderBy(x => Core.Watcher.ActiveGame == x ? 0 : (x.Detailed ? 1 : 2)).ThenBy(x => x.Name).ToList();
            // The empty-state message tells "nothing installed" apart from "no search match".
            // While the library scan has not finished, an empty Installed list says it is still
            // scanning.
            if (list.Count == 0)
                return U.Card(U.Sub(libInstalledOnly && q == ""
                    ? (GameLibrary.Ready ? "No supported games found. Switch to All to browse every supported game." : "Scanning your game libraries…")
                    : "No games match your search.", 12.5), 18);
            // At most 160 tiles are shown; any further matches are left out of the grid.
            return U.Flow(215, list.Take(160).Select(LibraryTile), 6, 10);
        }

        /// <summary>
        /// One clickable tile per game. The border width and colour show whether it is selected,
        /// and the opacity shows whether it is installed.
        /// </summary>
        UIElement LibraryTile(GameDef g)
        {
            bool installed = g.IsInstalled();
            bool running = Core.Watcher.ActiveGame == g;
            bool sel = g.Id == selId;
            var icon = U.GameIcon(g, 36);
            var t1 = new TextBlock { Text = g.Name, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text, TextTrimming = TextTrimming.CharacterEllipsis };
            var t2 = new TextBlock
            {
                Text = running ? "Running" : !installed ? "Not installed" : (string.IsNullOrEmpty(g.AntiCheat) ? g.Genre : g.AntiCheat),
                FontSize = 11, Foreground = running ? Theme.Safe : (installed ? Theme.Sub : Theme.Muted), TextTrimming = TextTrimming.CharacterEllipsis
            };
            var tile = new Border
            {
                CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 9, 10, 9), Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(sel ? 2 : 1), Background = Theme.Keycap, BorderBrush = sel ? (System.Windows.Media.Brush)U.Crimson : Theme.CardEdge, Effect = Theme.CardShadow(),
                Child = U.Cols(10, new[] { "Auto", "*" }, icon, U.V(1, t1, t2).With(v => v.VerticalAlignment = VerticalAlignment.Center))
            };
            // Games that are neither installed nor running are dimmed to 60% opacity.
            tile.Opacity = installed || running ? 1 : 0.6;
            tile.ToolTip = g.Name + (string.IsNullOrEmpty(g.Genre) ? "" : " · " + g.Genre) + (string.IsNullOrEmpty(g.AntiCheat) ? "" : " · " + g.AntiCheat);
            // Hover handlers go only on unselected tiles, so the crimson border of the selected
            // tile is never replaced by the hover or leave colours.
            if (!sel)
            {
                tile.MouseEnter += (s, e) => tile.BorderBrush = Theme.CardHover;
                tile.MouseLeave += (s, e) => tile.BorderBrush = Theme.CardEdge;
            }
            // Selecting a tile rebuilds the whole page so the detail card and sections follow the
            // new selection.
            tile.MouseLeftButtonUp += (s, e) => { selId = g.Id; Refresh(); };
            return tile;
        }

        static bool Gtx1650(HardwareInfo hw)
        {
            // Matches any GPU name containing "1650"; it is false when no hardware info is
            // available.
            return hw != null && hw.GpuName.Contains("1650");
        }

        /// <summary>
        /// A VramGB of 0 (unknown) does not count as low. The 4.5 cutoff takes in 4 GB cards: 4.0
        /// gives true, 6.0 gives false.
        /// </summary>
        static bool LowVram(HardwareInfo hw)
        {
            return hw != null && hw.VramGB > 0 && hw.VramGB <= 4.5;
        }

        /// <summary>
        /// Each row is a two-element array: the label in the muted colour, then the value. A null
        /// subtitle is passed as null to U.V.
        /// </summary>
        static UIElement Settings(string title, string sub, string[][] rows)
        {
            var panel = U.V(4, U.H(title, 15), sub != null ? U.Sub(sub, 12) : null);
            var box = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            foreach (var r in rows)
                U.Add(box, U.Cols(12, new[] { "*", "Auto" }, U.T(r[0], 12.5, Theme.Sub, true), U.T(r[1], 12.5, Theme.Text, false)), 7);
            U.Add(panel, box, 4);
            return U.Card(panel, 18);
        }

        // ------------------------------------------------------------------
        // Frame-rate cap: display mode and VSync from the game's settings file.
        // ------------------------------------------------------------------
        UIElement FrameRateCard(bool fivem)
        {
            // Both games use the same element names in their settings file; only the file path, id
            // and display name differ.
            string path = fivem ? GtaSettings.FiveMPath : GtaSettings.GtaPath;
            string id = fivem ? "fivem" : "gtav";
            string game = fivem ? "FiveM" : "GTA V";
            // Without the file there is nothing to read or edit, so only an explanatory card is
            // returned.
            if (!System.IO.File.Exists(path))
            {
                return U.Card(U.V(6, U.H("Frame-rate cap", 16), U.Sub(game + " hasn't created its settings file yet. Start the game once, then come back.", 12.5)), 20);
            }
            string mode = GtaSettings.Read(path, "Windowed");
            string vsync = GtaSettings.Read(path, "VSync");
            string hz = GtaSettings.Read(path, "RefreshRate");
            bool running = Games.IsRunning(id);
            // True if windowed, borderless or VSync on/half is set; only then is the Uncap button
            // useful.
            bool caps = mode == "2" || mode == "1" || vsync == "1" || vsync == "2";
            // Checked in order: VSync first, then display mode. So borderless with VSync on
            // reports the VSync reason.
            string why =
                vsync == "1" ? "VSync is on, so FPS is locked to your " + hz + " Hz refresh rate."
                : vsync == "2" ? "Half VSync locks FPS to half your refresh rate."
                : mode == "2" ? "Borderless windowed goes through the Windows compositor, which caps DirectX 11 games like GTA V at your " + hz + " Hz refresh rate."
                : mode == "1" ? "Windowed mode goes through the Windows compositor and is usually capped at the refresh rate."
                : "Fullscreen with VSync off. FPS is not capped by the game.";

            // Applies one element through a single-op Tweak. The Windowed element is paired with
            // the GtaSettings.DisplayMode function and every other element with GtaSettings.VSync.
            // Both dropdowns reuse the same Tweak id, id + ".display".
            Action<string, string, string> set = (element, value, label) =>
            {
                var d = element == "Windowed" ? (Func<string, string>)GtaSettings.DisplayMode : GtaSettings.VSync;
                var t = new Tweak
                {
                    Id = id + ".display",
                    Name = game + ": " + label,
                    Category = "GPU",
                    Risk = Risk.Safe,
                    Description = "Changes the same setting as " + game + "'s Settings → Graphics menu. Backed up and reversible from Backups.",
                    Benefit = "Controls whether FPS is capped at your monitor's refresh rate.",
                    Compatibility = game,
                    Build = () => new List<TweakOp> { new XmlValueOp(path, element, value, label, id, d) }
                };
                Flows.ApplyOne(t);
            };
            var modes = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("0", "Fullscreen (uncapped)"), new KeyValuePair<string, string>("2", "Borderless windowed"), new KeyValuePair<string, string>("1", "Windowed") };
            // The Half label divides the read refresh rate by two, or 60 if none was read. For
            // example, "144" shows "Half (72 FPS)" and an empty value shows 30.
            var syncs = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("0", "Off"), new KeyValuePair<string, string>("1", "On (lock to " + hz + " Hz)"), new KeyValuePair<string, string>("2", "Half (" + (int.Parse(string.IsNullOrEmpty(hz) ? "60" : hz) / 2) + " FPS)") };
            var uncap = U.Tip(U.Btn("Uncap FPS", () =>
            {
                // Writes both Windowed=0 and VSync=0 in one Tweak, so one Apply sets fullscreen
                // and turns VSync off together.
                var t = new Tweak
                {
                    Id = id + ".uncap",
                    Name = game + ": uncap FPS",
                    Category = "GPU",
                    Risk = Risk.Safe,
                    Description = "Switches to exclusive fullscreen and turns VSync off, the same as picking them in " + game + "'s graphics menu. Alt-Tab is a bit slower in exclusive fullscreen.",
                    Benefit = "Removes the refresh-rate cap. Pair it with a " + Vendor.FrameCap + " limit in " + Vendor.AppName + " for the smoothest frame pacing.",
                    Compatibility = game,
                    Build = () => new List<TweakOp> { new XmlValueOp(path, "Windowed", "0", "Display mode", id, GtaSettings.DisplayMode), new XmlValueOp(path, "VSync", "0", "VSync", id, GtaSettings.VSync) }
                };
                Flows.ApplyOne(t);
            }, "PrimaryButton", "\uE945"), "Fullscreen + VSync off, with a backup");
            // Disabled when nothing caps FPS or when the game is running. A close-the-game badge
            // is shown in the running case.
            uncap.IsEnabled = caps && !running;

            // Each dropdown callback skips the tweak when the picked value equals the value read
            // from the file, so reselecting the current option writes nothing.
            var rowsUI = U.RowPanel(
                U.OptionRow("Display mode", "Borderless and windowed are capped at the refresh rate by Windows.", U.Dropdown(modes, mode, v => { if (v != mode) set("Windowed", v, "Display mode"); }, 230), mode == "2" || mode == "1", 170),
                U.OptionRow("VSync", "Off lets FPS go above the refresh rate (tearing possible). On locks FPS to it.", U.Dropdown(syncs, vsync, v => { if (v != vsync) set("VSync", v, "VSync"); }, 230), vsync == "1" || vsync == "2", 170),
                U.OptionRow("Refresh rate", "Read from " + game + "'s settings. Change it in-game if your monitor supports more.", U.T((hz ?? "?") + " Hz", 13, Theme.Text, false), false, 170));
            // The running badge is placed before the Uncap button in the section header.
            return U.Card(U.V(12,
                U.Section("Frame-rate cap", why, U.Hs(10, running ? U.Badge("CLOSE " + game.ToUpperInvariant() + " TO CHANGE", Theme.Caution) : null, uncap)),
                rowsUI,
                U.T("Tip: for the steadiest frame times, uncap here and set " + Vendor.AppName + " → " + Vendor.FrameCap + " a few FPS below what your PC holds in busy areas.", 11.5, Theme.Muted, true)), 20);
        }

        /// <summary>
        /// Adds cards in order: frame-rate cap, FiveM launch card, graphics cards, crosshair,
        /// safe-mode note, recommended settings with driver settings, then tools. The launch,
        /// crosshair and safe-mode parts appear only for FiveM, not GTA V.
        /// </summary>
        void BuildFiveM(StackPanel root, HardwareInfo hw, bool fivem)
        {
            U.Add(root, FrameRateCard(fivem), 14);
            if (fivem)
            {
                // FiveMLaunch.Card and Crosshair.Card may return null, and then nothing is added.
                var launch = FiveMLaunch.Card(Refresh);
                if (launch != null) U.Add(root, launch, 14);
            }
            foreach (var c in GfxSettings.CardsFor(fivem ? "fivem" : "gtav", Refresh)) U.Add(root, c, 14);
            if (fivem)
            {
                var sight = Crosshair.Card(Refresh);
                if (sight != null) U.Add(root, sight, 14);
            }
            bool lowVram = LowVram(hw);
            string gpu = hw != null ? Vendor.Short(hw.GpuName) : "your GPU";
            // Falls back to 60 Hz when hardware info is missing or reports 0, so the driver rows
            // always get a positive rate.
            int hz = hw != null && hw.RefreshRate > 0 ? hw.RefreshRate : 60;
            if (fivem)
            {
                var safe = U.V(8, U.Sub("The FiveM Safe profile only uses normal Windows, power and input settings. GarreRo never modifies FiveM or anti-cheat components, never injects DLLs or touches game memory, never spoofs hardware IDs, never disables security/integrity features, never edits protected game files, and never terminates or hides from FiveM processes.", 12.5),
                    U.Hs(8, U.Badge("SAFE: Windows / power / input / network", Theme.Safe), U.Badge("CAUTION: HAGS, FSO, MPO", Theme.Caution), U.Badge("UNSUPPORTED: anything touching the game", Theme.Danger)));
                U.Add(root, U.Collapsible("FiveM Safe Mode", "What GarreRo will and won't do around FiveM's anti-cheat", safe, false, "games.fivemsafe", U.Badge("ANTI-CHEAT SAFE", Theme.Safe)), 14);
            }

            var livePanel = Settings("In-game graphics (" + gpu + ")", "Tuned for stable frame times and 1% lows rather than peak FPS.", new[]
            {
                new[] {"DirectX version", "DirectX 11"},
                new[] {"Texture quality", lowVram ? "Normal (High if VRAM stays under 3.6 GB)" : "High"},
                new[] {"Shader / Shadow quality", "Normal / Normal"},
                new[] {"Soft shadows", "Sharp"},
                new[] {"MSAA / FXAA", "Off / On"},
                new[] {"Reflection quality / MSAA", "Normal / Off"},
                new[] {"Grass quality", "Normal (big CPU+GPU saver)"},
                new[] {"Post FX", "Normal"},
                new[] {"Population density / variety", "50% / 50%"},
                new[] {"Distance scaling", "60%"},
                new[] {"Extended distance scaling", "Off"},
                new[] {"VSync", "Off. Cap FPS instead"}
            });
            // Vendor supplies the title, note and rows for the driver panel, given the game key,
            // refresh rate and hardware.
            var driver = Settings(Vendor.Title("fivem"), Vendor.Note("fivem"), Vendor.Rows("fivem", hz, hw));
            U.Add(root, U.Flow(380, livePanel, driver), 14);

            var tools = U.V(10,
                U.H("FiveM tools", 15),
                U.Sub("Clearing FiveM's server cache fixes corrupted assets, missing textures and long joins. Only cache folders are removed. Game files and settings are kept.", 12.5),
                U.Hs(10,
                    U.Ghost("Clear FiveM cache", () => Flows.Maintenance("Clear FiveM cache", "Deletes FiveM.app\\data\\cache, server-cache and server-cache-priv.", Maintenance.ClearFiveMCache, true), "\uE74D"),
                    U.Ghost(Vendor.OpenLabel, () => Vendor.Open(), "\uE8A7"),
                    U.Ghost("Benchmark in FPS Lab", () => Host.Go("FPS Lab"), "\uE9D9")));
            // Extra VRAM advice is added only for GPUs whose name contains "1650".
            if (Gtx1650(hw))
                U.Add(tools, U.T("For your GTX 1650: VRAM is the usual limit on heavy RP servers. Watch the VRAM tile on the Dashboard while playing. If it stays above 3.7 GB, lower Texture quality one step before touching anything else.", 12, Theme.Orange, true), 4);
            U.Add(root, U.Card(tools, 18), 14);
        }

        void BuildFortnite(StackPanel root, HardwareInfo hw)
        {
            // Same 60 Hz fallback as the FiveM section. The frame-limit row then uses at least 60,
            // so 144 Hz gives "144 FPS".
            int hz = hw != null && hw.RefreshRate > 0 ? hw.RefreshRate : 60;
            var live = Settings("In-game settings (" + (hw != null ? Vendor.Short(hw.GpuName) : "your GPU") + ")", "Performance Mode gives the steadiest frame times on 4 GB GPUs.", new[]
            {
                new[] {"Rendering mode", LowVram(hw) ? "Performance – lower graphical fidelity" : "DirectX 11 or Performance"},
                new[] {"Frame rate limit", Math.Max(60, hz) + " FPS (or the highest value you can hold)"},
                new[] {"3D resolution", "100%"},
                new[] {"View distance", "Medium"},
                new[] {"Meshes (Performance mode)", "Low"},
                new[] {"Textures", hw != null && LowVram(hw) ? "Low/Medium" : "Medium"},
                Vendor.LatencyRow("On + Boost"),
                new[] {"VSync / Motion blur", "Off / Off"},
                new[] {"Show grass", "Off"}
            });
            var driver = Settings(Vendor.Title("fortnite"), Vendor.Note("fortnite"), Vendor.Rows("fortnite", hz, hw));
            U.Add(root, U.Flow(380, live, driver), 14);
            U.Add(root, U.Card(U.V(8, U.H("Shader cache", 15), U.Sub("Fortnite compiles shaders during your first matches after each update or driver change. Play one or two matches before benchmarking. Only reset the shader cache if you see constant stutter.", 12.5),
                U.Hs(10, U.Ghost("Reset shader cache", () => Flows.Maintenance("Reset shader cache", "Deletes " + Vendor.ShaderCacheText + ". They're rebuilt automatically.", Maintenance.ClearShaderCache, true), "\uE74D"),
                    U.Ghost("Benchmark in FPS Lab", () => Host.Go("FPS Lab"), "\uE9D9"))), 18), 14);
        }

        /// <summary>
        /// Recommends a Java heap size and arguments for the chosen variant. With no hardware info
        /// it assumes 16 GB of system RAM.
        /// </summary>
        void BuildMinecraft(StackPanel root, HardwareInfo hw)
        {
            double ram = hw != null ? hw.RamGB : 16;
            // The order must match the segment labels below, because the segment index picks
            // variants[i]. Array.IndexOf gives -1 for a value not in the list.
            string[] variants = { "vanilla", "sodium", "optifine", "modpack" };
            int vi = Array.IndexOf(variants, mcVariant);
            // Heap size in GB comes from Games.MinecraftRamGB for this variant and RAM amount, and
            // the argument string is built from that number.
            int gb = Games.MinecraftRamGB(mcVariant, ram);
            string args = Games.MinecraftArgs(gb);

            var argsBox = U.Mono(args, 11, Theme.Text);
            var argsBorder = new Border
            {
                Background = Theme.B("#33000000"), CornerRadius = new CornerRadius(10), Padding = new Thickness(12),
                Child = argsBox
            };
            // Any variant other than vanilla, sodium or optifine gets the modpack note.
            string note = mcVariant == "vanilla" ? "Vanilla barely uses more than 3 GB. Extra RAM only makes garbage-collection pauses longer."
                : mcVariant == "sodium" ? "Sodium (Fabric) is the biggest single FPS gain for Minecraft Java, often 2–3× vanilla. Add Lithium and FerriteCore too."
                : mcVariant == "optifine" ? "OptiFine helps with shaders/zoom, but Sodium + Iris is usually faster on modern versions."
                : "Large modpacks need more heap. Don't exceed about half your system RAM, or Windows starts paging.";
            var allocation = U.Card(U.V(10,
                U.Hs(12, U.H("RAM allocation", 15), U.Seg(new[] { "Vanilla", "Sodium", "OptiFine", "Modpack" }, vi, i => { mcVariant = variants[i]; Refresh(); })),
                U.Hs(10, U.Num(gb + " GB", 34, Theme.Orange), U.Sub("recommended for " + Fmt.Num(ram, 0) + " GB system RAM", 12.5)),
                U.Sub(note, 12.5),
                U.Label("Java arguments (Aikar's G1GC flags)"),
                argsBorder,
                U.Hs(10, U.Ghost("Copy arguments", () => { U.Copy(args); Dlg.Info("Copied", "Paste into your launcher → Installations → More options → JVM arguments."); }, "\uE8C8"))), 18);
            var cfg = Settings("Video settings", null, new[]
            {
                new[] {"Render distance", "12 chunks (Sodium: 16)"},
                new[] {"Simulation distance", "8 chunks"},
                new[] {"Max framerate", (hw != null && hw.RefreshRate > 0 ? hw.RefreshRate : 60) + " FPS"},
                new[] {"VSync", "Off"},
                new[] {"Graphics", "Fast"},
                new[] {"Clouds / entity shadows", "Off / Off"},
                new[] {"Java runtime", "Java 21 (1.20.5+), Java 17 (1.18–1.20.4)"}
            });
            // Passes 0 for the refresh rate, unlike the FiveM and Fortnite sections, which pass
            // the detected or fallback rate.
            var driver = Settings(Vendor.Title("minecraft"), null, Vendor.Rows("minecraft", 0, hw));
            U.Add(root, allocation, 14);
            U.Add(root, U.Flow(380, cfg, driver), 14);
        }
    }
}
