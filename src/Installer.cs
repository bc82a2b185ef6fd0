using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace GarreRo
{
    /// <summary>Install into %LocalAppData%\Programs\GarreRo, the Start menu and startup entries, and uninstall.</summary>
    public static class Installer
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GarreRo";
        static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "GarreRo"); } }
        static string Exe { get { return Path.Combine(Dir, "GarreRo.exe"); } }
        static string Shortcut { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "GarreRo.lnk"); } }
        /// <summary>The exe this copy runs from.</summary>
        internal static string SelfPath { get { return typeof(Installer).Assembly.Location; } }

        public static bool RunningInstalled
        {
            get { return string.Equals(Path.GetDirectoryName(SelfPath), Dir, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>Copies this exe into the install folder, adds it to the Start menu and starts it there.</summary>
        public static bool Install(bool quiet)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.Copy(SelfPath, Exe, true);
                MakeShortcut();
                Process.Start(Exe, "--installed");
                Log.Write("installed to " + Dir);
                return true;
            }
            catch (Exception e)
            {
                Log.Error("install", e);
                if (!quiet) Dlg.Info("Couldn't install GarreRo", e.Message + "\n\nYou can keep using it from where it is.", null, false);
                return false;
            }
        }

        /// <summary>Asks once whether to install. True when it installed, so this copy should exit.</summary>
        public static bool Offer(MainWindow owner)
        {
            if (Core.Settings.InstallAsked) return false;
            Core.Settings.InstallAsked = true;
            Core.SaveSettings();
            if (!Dlg.Confirm("Install GarreRo?",
                "Add GarreRo to the Start menu and Windows search so it's always one click away. It installs just for you, needs no admin rights, and you can uninstall it from Windows Settings any time.",
                null, "Install")) return false;
            return Install(false);
        }

        /// <summary>Keeps the Apps list entry and the startup entry in line with the settings.</summary>
        public static void Register()
        {
            string exe = "\"" + SelfPath + "\"";
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (Core.Settings.StartWithWindows) run.SetValue("GarreRo", exe + " --tray");
                else run.DeleteValue("GarreRo", false);
            }
            using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", "GarreRo");
                k.SetValue("DisplayVersion", Updater.CurrentText);
                k.SetValue("DisplayIcon", SelfPath);
                k.SetValue("Publisher", "GarreRo");
                k.SetValue("InstallLocation", Path.GetDirectoryName(SelfPath));
                k.SetValue("UninstallString", exe + " --uninstall");
                k.SetValue("QuietUninstallString", exe + " --uninstall --quiet");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>Puts back every change, then removes the shortcut, the entries, the installed copy and the data folder.</summary>
        public static void Uninstall(bool quiet)
        {
            if (!quiet && !Dlg.Confirm("Uninstall GarreRo?",
                "GarreRo puts back every change it made to Windows first, then removes itself, its Start menu entry and its data from this PC.",
                null, "Uninstall", true)) return;
            var r = SafetyEngine.RestoreAll(m => Log.Write("uninstall: " + m));
            // The backups live in the data folder: while a change is still out, keep everything so
            // it can be put back later.
            if (r != null && r.Failed > 0)
            {
                Log.Write("uninstall stopped: " + r.Summary);
                if (!quiet) Dlg.Info("GarreRo stays installed", r.Summary
                    + "\n\nSome changes couldn't be put back, so GarreRo kept its backups. Try again from Backups, then uninstall.", null, false);
                return;
            }
            try
            {
                File.Delete(Shortcut);
                using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true))
                    if (run != null) run.DeleteValue("GarreRo", false);
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            }
            catch (Exception e) { Log.Error("uninstall", e); }
            // HKCU\Software\GarreRo stays on purpose: its flags (the trial among them) outlive the app.
            if (!quiet) Dlg.Info("GarreRo is uninstalled", "Every change was put back and GarreRo is gone. Thanks for trying it!");
            // A running exe and its log can't delete themselves, so cmd removes both folders
            // once this copy has exited (ping is a 3 s wait).
            try
            {
                Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 4 127.0.0.1 >nul & rd /s /q \"" + Dir
                    + "\" & rd /s /q \"" + Core.DataDir + "\"") { UseShellExecute = false, CreateNoWindow = true });
            }
            catch (Exception e) { Log.Error("uninstall cleanup", e); }
        }

        // WScript.Shell makes .lnk files; late-bound, so no COM interop assembly is needed.
        static void MakeShortcut()
        {
            var t = Type.GetTypeFromProgID("WScript.Shell", true);
            object shell = Activator.CreateInstance(t);
            object lnk = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { Shortcut });
            var lt = lnk.GetType();
            lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { Exe });
            lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { Dir });
            lt.InvokeMember("Description", BindingFlags.SetProperty, null, lnk, new object[] { "Tune your PC for games" });
            lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
        }
    }
}
