/*
 * Builds the Tools page, which has two parts: rows for downloadable NVIDIA tools plus a NIP
 * profile picker, and a grid of troubleshooting switches. Tool buttons fetch a tool through
 * ExtTools.Ensure inside a progress dialog, then start, update or remove it. NIP profiles and
 * switch changes are first turned into Tweak objects and then passed to Flows.Apply, so they go
 * through the same backup path as other changes. Almost every action ends with Refresh, and the
 * NIP selection is kept in static fields, so all instances of the page share it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace GarreRo
{
    public class ToolsPage : Page
    {
        public override string Title => "Tools";
        public override string Subtitle => "NVIDIA tools and quick Windows fixes";

        public override UIElement Build()
        {
            var root = new StackPanel();

            // The "no NVIDIA GPU" note is added only when Vendor.Nvidia is false; the tool rows
            // are still shown either way.
            U.Add(root, U.Section("NVIDIA tools", "Downloaded from the official sites the first time you run them" + (Vendor.Nvidia ? "" : " · no NVIDIA GPU detected on this PC")));
            var rows = new List<UIElement>();
            foreach (var t in new[] { ExtTools.NvClean, ExtTools.NvInspector, ExtTools.ProfileInspector })
                rows.Add(ToolRow(t));
            rows.Add(NipRow());
            U.Add(root, U.V(12, rows.ToArray()), 14);

            U.Add(root, U.Section("Troubleshooting", "Quick toggles and OS fixes. Every switch is backed up and can be undone in Backups"), 28);
            U.Add(root, U.Flow(380, Troubleshoot.All.Select(Toggle), 6, 14), 14);
            return root;
        }

        // ---- tools ----

        private UIElement ToolRow(ExtTools.Tool t)
        {
            var run = U.Btn("Run", () => Run(t), "GhostButton");
            run.MinWidth = 100;
            // A null result means no downloaded copy, and only the Run button is shown. Otherwise
            // the same value is passed to ExtTools.Version, and an empty version string drops the
            // " · v" suffix from the badge.
            var state = ExtTools.Installed(t);
            FrameworkElement right;
            if (state == null)
                right = U.Hs(14, new UIElement[] { U.Badge("NOT DOWNLOADED", Theme.Muted), run });
            else
            {
                var ver = ExtTools.Version(state);
                var more = U.MenuButton("More options", new List<KeyValuePair<string, Action>> {
                    new KeyValuePair<string, Action>("Update to the latest version", () => Update(t)),
                    new KeyValuePair<string, Action>("Remove downloaded copy", () => Remove(t))
                }, 220);
                right = U.Hs(14, new UIElement[] { U.Badge("DOWNLOADED" + (ver != "" ? " · v" + ver : ""), Theme.Safe), U.Cols(6, new[] { "Auto", "Auto" }, run, more) });
            }
            right.VerticalAlignment = VerticalAlignment.Center;
            return U.Card(U.Cols(20, new[] { "*", "Auto" }, U.V(4, U.H(t.Name, 15), U.Sub(t.Desc, 12.5)), right), 18);
        }

        /// <summary>
        /// Reads the installed version before anything is removed, so the dialog can compare it
        /// with the result. For example, an old and new version of "2.4" reports "already have the
        /// latest", while an empty new version reports a plain "Updated.". Refresh runs after both
        /// success and failure.
        /// </summary>
        private async void Update(ExtTools.Tool t)
        {
            var current = ExtTools.Installed(t);
            var oldVer = current != null ? ExtTools.Version(current) : "";
            try
            {
                string exe = await Dlg.Progress("Updating " + t.Name, p =>
                {
                    // The copy is removed and Ensure is called inside the same progress callback,
                    // so Ensure finds nothing local and has to download the tool again.
                    ExtTools.Remove(t);
                    return ExtTools.Ensure(t, p);
                });
                var newVer = ExtTools.Version(exe);
                Dlg.Info(t.Name, newVer != "" && newVer == oldVer ? "You already have the latest version (v" + newVer + ")." : "Updated" + (newVer != "" ? " to v" + newVer : "") + ".", null, true);
            }
            catch (Exception ex) { Log.Error("tool update " + t.Id, ex); Dlg.Info("Couldn't update " + t.Name, ex.Message); }
            Refresh();
        }

        private void Remove(ExtTools.Tool t)
        {
            // If the user cancels, the method returns before Refresh, so the page is left as it
            // was.
            if (!Dlg.Confirm("Remove " + t.Name + "?", "Deletes GarreRo's downloaded copy from " + Path.Combine(ExtTools.Dir, t.Folder) + ". Run downloads it again.", okText: "Remove"))
                return;
            try { ExtTools.Remove(t); }
            catch (Exception ex) { Dlg.Info("Couldn't remove " + t.Name, ex.Message + (ex is IOException ? " Close " + t.Name + " first." : "")); }
            Refresh();
        }

        /// <summary>
        /// This is async void, so every failure must be caught here. On error the user is offered
        /// the tool's official page instead of a retry.
        /// </summary>
        private async void Run(ExtTools.Tool t)
        {
            try
            {
                string exe = await Dlg.Progress(t.Name, p => ExtTools.Ensure(t, p));
                ExtTools.Start(exe);
            }
            catch (Exception ex)
            {
                Log.Error("tool " + t.Id, ex);
                if (Dlg.Confirm("Couldn't get " + t.Name, ex.Message + "\n\nYou can download it yourself from its official page.", okText: "Open download page"))
                    Shell.Open(t.Page);
            }
        }

        // ---- nip ----

        static string nipChoice = Nip.Presets[0].Key;
        /// <summary>
        /// Stays null until the user picks a file in the dialog, and is never cleared afterwards.
        /// </summary>
        static string nipFile;

        private UIElement NipRow()
        {
            // The options are ordered as: global presets (those with no Exes), the "game.all"
            // bundle, per-game presets, then the file picker entry.
            var options = new List<KeyValuePair<string, string>>();
            foreach (var p in Nip.Presets.Where(p => p.Exes == null))
                options.Add(new KeyValuePair<string, string>(p.Key, "Global · " + p.Name));
            options.Add(new KeyValuePair<string, string>("game.all", "Game · All games below (recommended)"));
            foreach (var p in Nip.Presets.Where(p => p.Exes != null))
                options.Add(new KeyValuePair<string, string>(p.Key, p.Name));
            // Once a file has been chosen, the entry is labelled with its file name instead of the
            // prompt.
            options.Add(new KeyValuePair<string, string>("file", nipFile != null ? Path.GetFileName(nipFile) : "Choose a .nip file…"));

            var pick = U.Dropdown(options, nipChoice, v =>
            {
                // If the dialog is cancelled and no file was ever chosen, the page rebuilds
                // without changing nipChoice, so the dropdown falls back to the previous choice.
                // With an earlier file, a cancel keeps that file and still selects "file".
                if (v == "file")
                {
                    var dlg = new OpenFileDialog { Filter = "NVIDIA Profile Inspector profile (*.nip)|*.nip", Title = "Choose a .nip profile" };
                    if (dlg.ShowDialog() == true) nipFile = dlg.FileName;
                    else if (nipFile == null) { Refresh(); return; }
                }
                nipChoice = v;
                Refresh();
            }, 420);

            var apply = U.Ghost("Apply", () => ApplyNip());
            apply.MinWidth = 100;
            // Apply can be used only when an NVIDIA GPU is present and NvDrs reports itself
            // available.
            apply.IsEnabled = Vendor.Nvidia && NvDrs.Available;

            return U.Card(U.V(10,
                U.H("Apply NIP", 15),
                U.Sub("Applies an NVIDIA Profile Inspector profile. Global-only profiles are applied by GarreRo; profiles with per-game settings are imported silently with NVIDIA Profile Inspector. Both are backed up and can be undone in Backups.", 12.5),
                U.Cols(12, new[] { "*", "Auto" }, pick, apply)), 18);
        }

        private async void ApplyNip()
        {
            try
            {
                var preset = Nip.Presets.FirstOrDefault(p => p.Key == nipChoice);
                // isGlobal here means the file is generated by Nip.Write from a preset key or
                // "game.all", which includes per-game presets. Only the "file" choice uses the
                // user's own path.
                bool isGlobal = preset != null || nipChoice == "game.all";
                string path = isGlobal ? Nip.Write(nipChoice) : nipFile;
                if (path == null) return;
                // Examples: a preset uses its Name, "game.all" becomes "All games", and a chosen
                // file "mine.nip" becomes "mine".
                string name = preset != null ? preset.Name : (isGlobal ? "All games" : Path.GetFileNameWithoutExtension(path));
                var entries = Nip.Read(path);
                // A non-null result means every entry maps to a global setting, so GarreRo
                // applies it itself as one tweak; otherwise the file goes to Profile Inspector.
                var global = Nip.AsTweak(name, entries);
                if (global != null)
                {
                    if (!Dlg.Confirm(global.Name, global.Description, U.ChangeList(global), "Apply")) return;
                    await Flows.Apply(new List<Tweak> { global }, global.Name);
                    return;
                }
                // Lists each distinct profile with its setting count, showing at most 30 so the
                // dialog stays a manageable size.
                var profiles = entries.Select(e => e.Profile).Distinct().ToList();
                var sample = U.V(4, profiles.Take(30).Select(p => (UIElement)U.Mono(p + "  ·  " + entries.Count(e => e.Profile == p) + " settings", 11)).ToArray());
                if (!Dlg.Confirm("Import " + Path.GetFileName(path) + "?",
                    "This profile has per-game or text settings, so NVIDIA Profile Inspector imports it, merged into your existing profiles. First it exports all your customized profiles as a backup; restoring this change in Backups puts them back exactly. Game profiles you had never changed aren't in that backup: reset those in Profile Inspector if needed.", sample, "Import")) return;
                // Profile Inspector is downloaded, if needed, only after the user has confirmed
                // the import.
                string exe = await Dlg.Progress("NVIDIA Profile Inspector", p => ExtTools.Ensure(ExtTools.ProfileInspector, p));
                // A one-off Tweak wraps NpiImportOp, so the import is applied and backed up
                // through Flows.Apply like any other change. Its Id is "nip." followed by the
                // display name.
                var op = new List<Tweak> { new Tweak { Id = "nip." + name, Name = "NVIDIA profile import: " + name, Category = "GPU", Risk = Risk.Caution, Benefit = "", Compatibility = "NVIDIA GPUs",
                    Description = "Imports " + Path.GetFileName(path) + " with NVIDIA Profile Inspector.", Build = () => new List<TweakOp> { new NpiImportOp(path) } } };
                await Flows.Apply(op, "NVIDIA profile import: " + name);
            }
            catch (Exception ex) { Log.Error("nip", ex); Dlg.Info("Couldn't apply the profile", ex.Message); }
        }

        // ---- toggles ----

        private UIElement Toggle(Troubleshoot.Item it)
        {
            // Stays null when State throws; the switch is then disabled and labelled "Not
            // available on this PC".
            bool? on = null;
            try { on = it.State(); } catch (Exception ex) { Log.Error("fix " + it.Id, ex); }
            var sw = U.Switch(null, on == true, v => Set(it, v));
            sw.IsEnabled = on != null;
            var state = U.T(on == null ? "Not available on this PC" : (on == true ? "Enabled" : "Disabled"), 12.5, Theme.Sub, true);
            state.VerticalAlignment = VerticalAlignment.Center;
            return U.Card(U.V(10,
                U.H(it.Name, 14),
                U.Sub(it.Desc, 12),
                U.Cols(12, new[] { "*", "Auto" }, state, sw)), 16);
        }

        /// <summary>
        /// Refresh runs only after Switch completes. Switch catches its own errors, so the catch
        /// here mainly covers Refresh.
        /// </summary>
        private async void Set(Troubleshoot.Item it, bool on)
        {
            try { await Switch(it, on); Refresh(); }
            catch (Exception ex) { Log.Error("fix " + it.Id, ex); }
        }

        /// <summary>
        /// Public and static so it can be called from outside this page. The steps run in this
        /// order: fetch Process Explorer when enabling it, build the tweak, compose the warning
        /// text, confirm, apply, then invalidate Health.
        /// </summary>
        public static async Task Switch(Troubleshoot.Item it, bool on)
        {
            try
            {
                if (it.Id == "procexp" && on)
                    await Dlg.Progress(ExtTools.ProcExp.Name, p => ExtTools.Ensure(ExtTools.ProcExp, p));
                var tw = Troubleshoot.AsTweak(it, on);
                // The warning text and the warn flag passed to Confirm apply only when turning a
                // switch off and the item defines an OffWarning.
                bool warn = !on && it.OffWarning != null;
                string body = warn ? it.OffWarning + "\n\n" + it.Desc : it.Desc;
                if (!on && Troubleshoot.IsSecurity(it))
                {
                    var ac = Troubleshoot.AntiCheats();
                    // The anti-cheat names are joined into one sentence. For example, ["X"] gives
                    // "X is installed", and ["X","Y"] gives "X and Y are installed". That sentence
                    // goes in front of any OffWarning text.
                    if (ac.Count > 0)
                        body = string.Join(" and ", ac) + (ac.Count > 1 ? " are" : " is") +
                            " installed on this PC. These anti-cheats can refuse to start when Windows security features are off (Vanguard shows a 'VAN: RESTRICTION' error). If your game won't start afterwards, turn this back on here or restore it in Backups.\n\n" + body;
                }
                if (!Dlg.Confirm(tw.Name + "?", body, U.ChangeList(tw), on ? "Enable" : "Disable", warn)) return;
                await Flows.Apply(new List<Tweak> { tw }, tw.Name);
                // Health.Invalidate is reached only after a confirmed apply, because a cancel
                // returns before this point.
                Health.Invalidate();
            }
            catch (Exception ex) { Log.Error("fix " + it.Id, ex); Dlg.Info("Couldn't change " + it.Name, ex.Message); }
        }
    }
}
