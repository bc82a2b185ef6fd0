/*
 * Lets a player define tweaks as lists of registry value writes or deletes and service start-type
 * changes, keep them in a JSON file, share them as a one-line code, and turn them into runnable
 * Tweak objects. Problems is the one gate: the editor's Save, Import, the row badge, CheckSupport
 * and Build all call it, so a definition that fails it yields no operations. The store loads
 * lazily on the first read of All and is written only when Save is called after an add, replace or
 * removal. Share codes are GZip-compressed JSON in Base64 behind a fixed prefix. Imported
 * definitions get a fresh Id and the Imported flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace GarreRo
{
    // USER-BUILT TWEAKS and shared ones. A player makes a tweak here (registry values plus service
    // start types), or imports one another player shared in Discord as a short share code. A tweak
    // is a handful of plain descriptions of changes, so it is applied through the same machinery
    // as the built-in tweaks, and refused when it touches protection or security related places.
    // Anything that could run code (script hosts, startup commands, network paths) is refused too.
    public class CustomStep
    {
        /// <summary>
        /// Kind decides which fields matter: service steps use Service and Start, registry steps
        /// use Path, Name, Type and Data. Problems rejects any other Kind, comparing
        /// case-sensitively.
        /// </summary>
        public string Kind { get; set; }   // "set" or "delete" for a registry value, "service" for a service
        public string Path { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Read only for "set" steps; a "delete" step ignores it.
        /// </summary>
        public string Type { get; set; }   // DWORD, QWORD or String
        /// <summary>
        /// Kept as text; Problems and Build parse it as decimal or 0x-prefixed hex for DWORD and
        /// QWORD, and trim it for String.
        /// </summary>
        public string Data { get; set; }
        public string Service { get; set; }
        /// <summary>
        /// Problems accepts only these three values. The editor gives new service steps 3.
        /// </summary>
        public int Start { get; set; }     // 2 automatic, 3 manual, 4 disabled
    }

    /// <summary>
    /// One user tweak. Id is prefixed with "custom." to form the Tweak id. Steps may come back null
    /// from JSON, which is why FromCode and Problems check for it.
    /// </summary>
    public class CustomTweakDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Author { get; set; }
        public bool Reboot { get; set; }
        /// <summary>
        /// Set by FromCode and carried over by Edit when a definition is replaced. It changes the
        /// Compatibility text and the row's meta line.
        /// </summary>
        public bool Imported { get; set; }
        public List<CustomStep> Steps { get; set; }
        public CustomTweakDef() { Steps = new List<CustomStep>(); }
    }

    /// <summary>
    /// Root object of the JSON file, so the file holds a single Tweaks list.
    /// </summary>
    public class CustomTweakStore
    {
        public List<CustomTweakDef> Tweaks { get; set; }
        public CustomTweakStore() { Tweaks = new List<CustomTweakDef>(); }
    }

    public static class CustomTweaks
    {
        static string FilePath { get { return Core.P("custom-tweaks.json"); } }
        /// <summary>
        /// Cached store, null until All is first read. Save writes this cache, or an empty store if
        /// it was never loaded.
        /// </summary>
        static CustomTweakStore store;
        public static List<CustomTweakDef> All
        {
            get
            {
                // After the first load the cached object is reused, so the file is not read again
                // during the process.
                if (store == null) store = Json.Load<CustomTweakStore>(FilePath);
                // Covers a file whose Tweaks entry is missing or null, so callers can always add
                // to the list.
                if (store.Tweaks == null) store.Tweaks = new List<CustomTweakDef>();
                return store.Tweaks;
            }
        }
        public static void Save() { Json.Save(FilePath, store ?? new CustomTweakStore()); }

        // What nobody may build or import. Anti-cheat and the protection services first, so a
        // shared tweak cannot turn one off behind your back; then everywhere registry settings are
        // abused to hide or persist malware.
        static readonly string[] BlockedKeys = new string[] {
            @"\image file execution options", @"\silentprocessexit", @"\currentversion\run",
            @"\winlogon", @"\active setup", @"\windows defender", @"\microsoft antimalware",
            @"\control\lsa", @"\securityproviders", @"\control\ci", @"\deviceguard", @"\safeboot",
            @"\currentcontrolset\services", @"\controlset00", @"\classes\", @"\environment",
            @"\policies\system", @"\policies\explorer", @"\sharedaccess", @"\windowsfirewall",
            @"\knowndlls", @"\appcertdlls", @"\print\monitors", @"\explorer\shell folders",
            @"\explorer\user shell folders", @"\microsoft\cryptography", @"\systemcertificates",
            @"\internet settings", @"\terminal server", @"\windows script host", @"\appcompatflags\layers",
            @"\wow6432node\classes"
        };
        /// <summary>
        /// Value names blocked under any key, compared case-insensitively.
        /// </summary>
        static readonly HashSet<string> BlockedValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Debugger", "AppInit_DLLs", "LoadAppInit_DLLs", "BootExecute", "Userinit", "Shell",
            "ServiceDll", "ImagePath", "EnableLUA", "ConsentPromptBehaviorAdmin", "DisableAntiSpyware",
            "DisableRealtimeMonitoring", "VerifiedAndReputablePolicyState", "AutoRun"
        };
        /// <summary>
        /// Service short names refused whatever the start type. Problems also refuses any service
        /// whose tag contains "protected".
        /// </summary>
        static readonly HashSet<string> BlockedServices = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "WinDefend", "WdNisSvc", "WdNisDrv", "WdFilter", "WdBoot", "Sense", "SecurityHealthService",
            "wscsvc", "mpssvc", "BFE", "wuauserv", "UsoSvc", "WaaSMedicSvc", "TrustedInstaller", "EventLog",
            "CryptSvc", "RpcSs", "DcomLaunch", "LSM", "SamSs", "Schedule", "Winmgmt", "W32Time", "AppIDSvc",
            "gpsvc", "ProfSvc", "Power", "BrokerInfrastructure"
        };
        /// <summary>
        /// Applied only to String data. It matches file extensions at a word boundary, launcher
        /// names, "cmd /", http or https links, a leading double backslash and %name% variables.
        /// For example "C:\x\run.bat" matches on ".bat", "%windir%" matches the variable form, and
        /// "1" matches nothing.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex Executable = new System.Text.RegularExpressions.Regex(
            @"\.(exe|dll|sys|bat|cmd|ps1|psm1|vbs|vbe|js|jse|wsf|hta|scr|com|pif|cpl|msi|lnk|inf)\b|powershell|rundll32|regsvr32|mshta|cmd\s*/|wscript|cscript|https?://|^\\\\|%[a-z]+%",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Accepts HKCU or HKEY_CURRENT_USER and HKLM or HKEY_LOCAL_MACHINE, case-insensitively. It
        /// also takes the "Computer\" prefix that Registry Editor's Copy Key Name adds. Example:
        /// "Computer\HKEY_CURRENT_USER\Control Panel//Mouse\" loses its trailing backslash and has
        /// its slashes turned into backslashes. The prefix is then cut, h becomes
        /// HKEY_CURRENT_USER, and key becomes "Control Panel\Mouse".
        /// </summary>
        public static bool ParsePath(string path, out RegistryHive hive, out string key)
        {
            // Both outs are assigned before any early return, as C# requires. The hive defaults to
            // CurrentUser.
            hive = RegistryHive.CurrentUser; key = null;
            string p = (path ?? "").Trim().Trim('\\').Replace('/', '\\');
            if (p.StartsWith(@"Computer\", StringComparison.OrdinalIgnoreCase)) p = p.Substring(9);
            // A bare hive such as "HKCU" has no backslash, so it is rejected because there is no
            // key below it.
            int cut = p.IndexOf('\\'); if (cut <= 0) return false;
            string h = p.Substring(0, cut).ToUpperInvariant();
            if (h == "HKLM" || h == "HKEY_LOCAL_MACHINE") hive = RegistryHive.LocalMachine;
            else if (h != "HKCU" && h != "HKEY_CURRENT_USER") return false;
            // Runs of backslashes collapse to one, so doubled separators from pasted text give a
            // normal key path.
            key = System.Text.RegularExpressions.Regex.Replace(p.Substring(cut + 1).TrimStart('\\'), @"\\+", @"\");
            // The key must be 1 to 249 characters long.
            return key.Length > 0 && key.Length < 250;
        }

        // Everything wrong with a tweak, in plain words. Empty list means ready to apply or export.
        public static List<string> Problems(CustomTweakDef d)
        {
            // Messages are collected rather than returned on the first failure, so the editor and
            // Import can list several at once. Each step message carries its 1-based position.
            var problems = new List<string>();
            if (string.IsNullOrWhiteSpace(d.Name)) problems.Add("Give the tweak a name.");
            else if (d.Name.Length > 60) problems.Add("The name is longer than 60 characters.");
            if ((d.Description ?? "").Length > 400) problems.Add("The description is longer than 400 characters.");
            // Returns at once, so a missing or empty step list gets only this message and the name
            // and description ones.
            if (d.Steps == null || d.Steps.Count == 0) { problems.Add("Add at least one change."); return problems; }
            // Over 40 steps is reported, but every step is still checked so all problems appear
            // together.
            if (d.Steps.Count > 40) problems.Add("A tweak can have at most 40 changes.");
            int n = 0;
            foreach (var s in d.Steps)
            {
                n++;
                string pre = "Change " + n + ": ";
                if (s.Kind == "service")
                {
                    string svc = (s.Service ?? "").Trim();
                    // Only letters, digits, underscore, dot and hyphen, 1 to 80 characters; an
                    // empty or blank name fails here.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(svc, @"^[A-Za-z0-9_.\-]{1,80}$"))
                        problems.Add(pre + "enter a service name (the short name from services.msc, e.g. SysMain).");
                    else
                    {
                        if (s.Start != 2 && s.Start != 3 && s.Start != 4) problems.Add(pre + "pick Automatic, Manual or Disabled.");
                        // The tag from SystemItems.ServiceTag widens the fixed BlockedServices
                        // list: any tag text containing "protected" blocks the service too.
                        string tag = SystemItems.ServiceTag(svc);
                        if (BlockedServices.Contains(svc) || tag.Contains("protected"))
                            problems.Add(pre + svc + " is a protected Windows, security or anti-cheat service.");
                    }
                    // Service steps skip every registry check below.
                    continue;
                }
                if (!(s.Kind == "set" || s.Kind == "delete")) { problems.Add(pre + "unknown change type."); continue; }
                RegistryHive hive; string key;
                if (!ParsePath(s.Path, out hive, out key))
                    problems.Add(pre + @"the key must start with HKCU\ or HKLM\ (e.g. HKCU\Control Panel\Mouse).");
                else
                {
                    // The leading backslash lets a blocked fragment match at the very start of the
                    // key: "Environment" becomes "\environment" and hits "\environment".
                    string lowKey = @"\" + key.ToLowerInvariant();
                    // Matching is by substring, so "\winlogon" blocks any key with a segment
                    // starting that way. The EndsWith test catches entries with a trailing
                    // backslash when the key stops there: "Software\Classes" becomes
                    // "\software\classes". That lacks "\classes\" but ends with "\classes", so it
                    // is blocked.
                    var block = BlockedKeys.FirstOrDefault(b => lowKey.Contains(b) || lowKey.EndsWith(b.TrimEnd('\\')));
                    if (block != null) problems.Add(pre + "keys under ..." + block.TrimStart('\\') + " are blocked (malware uses them, or they turn off Windows security).");
                    if (BlockedValues.Contains(s.Name ?? "")) problems.Add(pre + "the value \"" + s.Name + "\" is blocked.");
                    if ((s.Name ?? "").Length > 250) problems.Add(pre + "the value name is too long.");
                    // A delete needs no type or data, so those checks are skipped.
                    if (s.Kind == "delete") continue;
                    string data = (s.Data ?? "").Trim();
                    uint u;
                    // uint bounds a DWORD: "0x1F" parses to 31 and "4294967295" is accepted. "-1",
                    // "4294967296" and "abc" fail.
                    if (s.Type == "DWORD") { if (!ParseNumber(data, out u)) problems.Add(pre + "a DWORD is a whole number from 0 to 4294967295 (or hex like 0x1F)."); }
                    else if (s.Type == "QWORD") { ulong q; if (!ParseNumber64(data, out q)) problems.Add(pre + "a QWORD is a whole number (or hex like 0x1F)."); }
                    else if (s.Type == "String")
                    {
                        // The length is counted after trimming, the same text Build writes.
                        if (data.Length > 200) problems.Add(pre + "text values can be at most 200 characters.");
                        if (Executable.IsMatch(data)) problems.Add(pre + "text values can't contain programs, scripts, file paths with variables, network paths or web links.");
                    }
                    else problems.Add(pre + "pick DWORD, QWORD or String.");
                }
            }
            return problems;
        }

        /// <summary>
        /// Hex is recognised only with a 0x prefix, so "1F" alone goes to the decimal parse and
        /// fails. "0x" alone leaves an empty string, which also fails.
        /// </summary>
        static bool ParseNumber(string s, out uint v)
        {
            v = 0;
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return uint.TryParse(s.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out v);
            return uint.TryParse(s, out v);
        }
        static bool ParseNumber64(string s, out ulong v)
        {
            v = 0;
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return ulong.TryParse(s.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out v);
            return ulong.TryParse(s, out v);
        }

        // The runnable tweak for one definition. Steps are re-read here so a saved edit applies.
        public static Tweak ToTweak(CustomTweakDef d)
        {
            // Build and CheckSupport close over d, so they use its steps as they are when called,
            // not when this Tweak was made. Risk is always Caution.
            return new Tweak {
                Id = "custom." + d.Id, Name = d.Name, Category = "Custom", Risk = Risk.Caution, Reboot = d.Reboot,
                Description = (string.IsNullOrWhiteSpace(d.Description) ? "A custom tweak." : d.Description.Trim())
                    + (string.IsNullOrWhiteSpace(d.Author) ? "" : " · by " + d.Author.Trim()),
                Benefit = "",
                Compatibility = d.Imported ? "Shared by another player · check every change below before applying" : "Made by you",
                CheckSupport = hw => { var p = Problems(d); return p.Count == 0 ? null : p[0]; },
                Build = () => {
                    var ops = new List<TweakOp>();
                    // A definition that fails validation gives an empty list, never a partial set
                    // of operations.
                    if (Problems(d).Count > 0) return ops;
                    foreach (var s in d.Steps)
                    {
                        if (s.Kind == "service")
                        {
                            // Skip services this machine doesn't have.
                            if (ServiceStartOp.Read(s.Service.Trim()) != null)
                                ops.Add(new ServiceStartOp(s.Service.Trim(), s.Start) { Category = "Custom" });
                            continue;
                        }
                        RegistryHive hive; string key;
                        // The result is not checked because Problems has just passed, which
                        // requires ParsePath to succeed for every registry step.
                        ParsePath(s.Path, out hive, out key);
                        string value = s.Name ?? "";
                        // A delete gets the DWord kind and null data; the Delete flag is what
                        // marks it as a removal.
                        if (s.Kind == "delete") { ops.Add(new RegOp(hive, key, value, RegistryValueKind.DWord, null) { Delete = true, Category = "Custom" }); continue; }
                        string data = (s.Data ?? "").Trim();
                        RegOp op;
                        // The unchecked casts keep the bit pattern: 4294967295 becomes -1 as an
                        // int, which is the same 32 bits stored as REG_DWORD. The QWORD cast to
                        // long works the same way.
                        if (s.Type == "DWORD") { uint u; ParseNumber(data, out u); op = new RegOp(hive, key, value, RegistryValueKind.DWord, (int)u); }
                        else if (s.Type == "QWORD") { ulong q; ParseNumber64(data, out q); op = new RegOp(hive, key, value, RegistryValueKind.QWord, (long)q); }
                        else op = new RegOp(hive, key, value, RegistryValueKind.String, data);
                        op.Category = "Custom";
                        ops.Add(op);
                    }
                    return ops;
                },
            };
        }

        // ----- sharing: one line of text that holds a whole tweak, compressed so a paste stays short -----
        const string CodePrefix = "GARRERO-TWEAK:";
        /// <summary>
        /// MaxJsonLength also caps the decompressed size in FromCode.
        /// </summary>
        static readonly JavaScriptSerializer Ser = new JavaScriptSerializer { MaxJsonLength = 200000 };

        public static string ShareCode(CustomTweakDef d)
        {
            // The copy leaves out Id and Imported. FromCode sets both again on the receiving side.
            var copy = new CustomTweakDef { Name = d.Name, Description = d.Description, Author = d.Author, Reboot = d.Reboot, Steps = d.Steps };
            byte[] raw = System.Text.Encoding.UTF8.GetBytes(Ser.Serialize(copy));
            using (var ms = new System.IO.MemoryStream())
            {
                // leaveOpen is true so ms stays readable after the GZip stream closes. Disposing
                // it first writes the GZip trailer, so ToArray must come after this using block.
                using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Optimal, true)) gz.Write(raw, 0, raw.Length);
                return CodePrefix + Convert.ToBase64String(ms.ToArray());
            }
        }

        public static CustomTweakDef FromCode(string text)
        {
            // The prefix is searched anywhere and in any case, so a whole chat message with text
            // around the code still works.
            int i = (text ?? "").IndexOf(CodePrefix, StringComparison.OrdinalIgnoreCase);
            if (i < 0) throw new Exception("That isn't an GarreRo tweak code. It starts with " + CodePrefix);
            // The body stops at the first character outside the Base64 alphabet, so trailing words
            // or a line break end it.
            string body = new string((text.Substring(i + CodePrefix.Length)).TakeWhile(c =>
                char.IsLetterOrDigit(c) || c == '+' || c == '/' || c == '=').ToArray());
            byte[] zipped;
            try { zipped = Convert.FromBase64String(body); }
            catch { throw new Exception("The code is incomplete. Copy the whole code, it's one long line."); }
            using (var gz = new System.IO.Compression.GZipStream(new System.IO.MemoryStream(zipped), System.IO.Compression.CompressionMode.Decompress))
            using (var ms = new System.IO.MemoryStream())
            {
                var buf = new byte[8192]; int n;
                // Checking after each 8192-byte chunk stops an oversized payload early. At most
                // MaxJsonLength plus one chunk is buffered.
                while ((n = gz.Read(buf, 0, buf.Length)) > 0) { ms.Write(buf, 0, n); if (ms.Length > Ser.MaxJsonLength) throw new Exception("The code is too large."); }
                var d = Ser.Deserialize<CustomTweakDef>(System.Text.Encoding.UTF8.GetString(ms.ToArray()));
                // A JSON literal null deserialises to null.
                if (d == null) throw new Exception("The code is empty.");
                if (d.Steps == null) d.Steps = new List<CustomStep>();
                // A fresh 12-character id is used, so importing the same code twice gives two
                // separate entries and never reuses the sender's id.
                d.Id = Guid.NewGuid().ToString("N").Substring(0, 12);
                d.Imported = true;
                return d;
            }
        }

        // ----- the Tweaks tab -----
        public static void BuildTab(StackPanel root, Action refresh)
        {
            // Each button refreshes only when its dialog reports a change.
            var row = U.Hs(10, U.Btn("New tweak", () => { if (Edit(null)) refresh(); }, "PrimaryButton", "\uE710"),
                U.Ghost("Import code", () => { if (Import()) refresh(); }, "\uE8B5"), U.Ghost("#tweak-sharing on Discord", () => Shell.Open("https://chat.tweakhub.example"), "\uE8BD"));
            U.Add(root, U.Sub("Build your own tweaks from registry values and service start types, or import ones other players shared on Discord. They run through the same safety engine: every value is backed up first and can be undone in Backups. Changes that malware abuses or that turn off Windows security are refused.", 13), 14);
            U.Add(root, row, 14);
            // Reading All here triggers the first load of the file if needed.
            if (All.Count == 0)
            {
                U.Add(root, U.Card(U.V(6, U.H("No custom tweaks yet", 15, null), U.Sub("Click New tweak to build one, or Import code to add one someone shared.", 12.5)), 20), 16);
                return;
            }
            // One row per definition, in stored order.
            U.Add(root, U.RowPanel(All.Select(d => Row(d, refresh)).ToArray()), 16);
        }

        /// <summary>
        /// The Tweak is rebuilt on every render, so the badge reflects the current steps.
        /// Precedence is BLOCKED, then ACTIVE, then OFF.
        /// </summary>
        static UIElement Row(CustomTweakDef d, Action refresh)
        {
            var tw = ToTweak(d);
            var problems = Problems(d);
            // A blocked definition or one with no operations never counts as ACTIVE, whatever
            // IsApplied would report.
            bool on = problems.Count == 0 && tw.Ops.Count > 0 && tw.IsApplied();
            Border badge = problems.Count > 0 ? U.Badge("BLOCKED", Theme.Danger) : on ? U.Badge("ACTIVE", Theme.Safe) : U.Badge("OFF", Theme.Muted);
            var act = on
                ? U.Ghost("Undo", () => Flows.TurnOff(tw))
                : U.Btn("Apply", () => Flows.ApplyOne(tw), "GhostButton");
            // A blocked tweak keeps its button but it is disabled; the More menu stays usable so
            // it can be edited or deleted.
            act.IsEnabled = problems.Count == 0;
            // Edit, share and delete sit in one menu beside the main action.
            var more = U.MenuButton("More", new List<KeyValuePair<string, Action>> {
                new KeyValuePair<string, Action>("Edit", () => { if (Edit(d)) refresh(); }),
                new KeyValuePair<string, Action>("Copy share code", () => Share(d)),
                new KeyValuePair<string, Action>("Delete", () => { if (Delete(d)) refresh(); })
            }, 180);
            // Example: 2 steps, Reboot set and imported with no author gives "2 changes · restart
            // required · imported". The first problem, if any, is added last.
            string meta = d.Steps.Count + (d.Steps.Count == 1 ? " change" : " changes")
                + (d.Reboot ? " · restart required" : "")
                + (d.Imported ? " · imported" + (string.IsNullOrWhiteSpace(d.Author) ? "" : " from " + d.Author) : "")
                + (problems.Count > 0 ? " · " + problems[0] : "");
            UIElement info = U.V(3, U.Hs(8, U.H(d.Name, 14, null), badge),
                U.Sub((string.IsNullOrWhiteSpace(d.Description) ? meta : d.Description + "\n" + meta), 12));
            return U.Cols(14, new[] { "*", "Auto" }, info, U.Hs(6, act, more).With(s => s.VerticalAlignment = System.Windows.VerticalAlignment.Center));
        }

        static void Share(CustomTweakDef d)
        {
            // The full code goes to the clipboard; only the dialog preview is cut to 400
            // characters.
            string code = ShareCode(d);
            U.Copy(code);
            if (Dlg.Confirm("Share code copied", "Paste it in #tweak-sharing on the GarreRo Discord, with a few words about what it does and how it helped. Players import it with Tweaks → Custom → Import code.\n\n" + code.Length + " characters, one line.",
                U.Mono(code.Length > 400 ? code.Substring(0, 400) + "…" : code, 10.5, null), "Open Discord", false))
                Shell.Open("https://chat.tweakhub.example");
        }

        static bool Delete(CustomTweakDef d)
        {
            // Only the definition is removed; nothing it changed is undone here.
            if (!Dlg.Confirm("Delete \"" + d.Name + "\"?", "Removes it from your custom tweaks. Changes it already made stay until you restore them in Backups.", null, "Delete", true)) return false;
            // Removal is by reference, which works because d came from All.
            All.Remove(d); Save(); return true;
        }

        static bool Import()
        {
            // An empty or blank answer, such as a cancelled prompt, returns false before any
            // decoding.
            string text = Dlg.Prompt("Import a tweak", "Paste the share code (starts with " + CodePrefix + "). You can paste the whole Discord message.", "");
            if (string.IsNullOrWhiteSpace(text)) return false;
            CustomTweakDef d;
            // Three gates in order: decoding, then Problems, then the user confirming the change
            // list. Nothing is stored until all three pass.
            try { d = FromCode(text); }
            catch (Exception ex) { Dlg.Info("Couldn't read the code", ex.Message); return false; }
            var problems = Problems(d);
            if (problems.Count > 0) { Dlg.Info("This tweak was refused", "GarreRo won't import \"" + d.Name + "\" because:", U.Lines(problems)); return false; }
            if (!Dlg.Confirm("Import \"" + d.Name + "\"?", "Shared by " + (string.IsNullOrWhiteSpace(d.Author) ? "another player" : d.Author) + ". Read every change below: only import tweaks from people you trust. Importing doesn't change anything yet; you apply it afterwards, and it's backed up like every tweak.",
                U.ChangeList(new[] { ToTweak(d) }), "Import", false)) return false;
            // Added at the end and saved at once; it is not applied.
            All.Add(d); Save(); return true;
        }

        // ----- the editor -----
        static bool Edit(CustomTweakDef existing)
        {
            // Edit works on a deep copy made by a serializer round trip, so cancelling leaves the
            // stored definition unchanged. A new definition gets a fresh 12-character id.
            CustomTweakDef d = existing != null
                ? Ser.Deserialize<CustomTweakDef>(Ser.Serialize(existing))
                : new CustomTweakDef { Id = Guid.NewGuid().ToString("N").Substring(0, 12) };
            // Gives the form at least one registry row to fill in.
            if (d.Steps.Count == 0) d.Steps.Add(new CustomStep { Kind = "set", Path = @"HKCU\", Type = "DWORD", Data = "" });

            var name = U.Input(d.Name);
            var desc = U.Input(d.Description);
            var author = U.Input(d.Author);
            // A local copy updated by the checkbox callback and written to d only on Save.
            bool reboot = d.Reboot;
            var stepsPanel = new StackPanel();
            var error = U.T("", 12.5, Theme.Danger, true);
            // Declared before it is assigned so the lambda can pass itself to StepRow, whose
            // remove button calls it.
            Action redraw = null;
            redraw = () => {
                stepsPanel.Children.Clear();
                for (int i = 0; i < d.Steps.Count; i++)
                    U.Add(stepsPanel, StepRow(d, i, redraw), i == 0 ? 0 : 10);
            };
            redraw();

            var body = U.V(12,
                Field("Name", name),
                Field("What it does", desc),
                Field("Your name (shown when you share it, optional)", author),
                U.Check(reboot, v => reboot = v, U.T("Needs a restart to take effect", 13, null, true)),
                U.Divider(),
                U.Label("Changes"),
                stepsPanel,
                U.Hs(10,
                    U.Ghost("Add registry value", () => { d.Steps.Add(new CustomStep { Kind = "set", Path = @"HKCU\", Type = "DWORD", Data = "" }); redraw(); }, "\uE710"),
                    U.Ghost("Add service", () => { d.Steps.Add(new CustomStep { Kind = "service", Service = "", Start = 3 }); redraw(); }, "\uE710")),
                error);

            return Dlg.Form(existing == null ? "New custom tweak" : "Edit \"" + existing.Name + "\"",
                @"Tip: in Registry Editor, right-click a key → Copy Key Name, then paste it as the key.",
                body, "Save", () => {
                    // Text boxes are read only on Save, while step fields are written into d as
                    // they change through TextChanged handlers.
                    d.Name = name.Text.Trim();
                    d.Description = desc.Text.Trim();
                    d.Author = author.Text.Trim();
                    d.Reboot = reboot;
                    var probs = Problems(d);
                    // At most the first four problems are shown. Returning false keeps d out of
                    // All.
                    if (probs.Count > 0) { error.Text = string.Join("\n", probs.Take(4)); return false; }
                    // A new definition goes to the end. An existing one is replaced at its own
                    // index so the order is kept, and its Imported flag is copied onto the edited
                    // copy.
                    if (existing == null) All.Add(d);
                    else { int i = All.IndexOf(existing); All[i] = d; d.Imported = existing.Imported; }
                    Save(); return true;
                }, 760);
        }

        // A labelled input: the label sits above the textbox.
        static UIElement Field(string label, TextBox box) { return U.V(4, U.Sub(label, 12), box); }

        // One change in the recipe: what kind, where (registry key or service name), what, and data.
        static UIElement StepRow(CustomTweakDef d, int index, Action redraw)
        {
            // The inputs write straight into the step object. The remove button uses the captured
            // index, which stays right because redraw rebuilds every row and renumbers them after
            // each removal.
            var s = d.Steps[index];
            var remove = U.Ghost("✕", () => { d.Steps.RemoveAt(index); redraw(); });
            remove.MinWidth = 0; remove.ToolTip = "Remove this change";
            if (s.Kind == "service")
            {
                var svc = U.Input(s.Service);
                svc.TextChanged += delegate { s.Service = svc.Text; };
                // Keys are the start values as text, parsed back to int on selection.
                var start = U.Dropdown(new List<KeyValuePair<string, string>> {
                    Kv("2", "Automatic"), Kv("3", "Manual"), Kv("4", "Disabled") }, s.Start.ToString(), v => s.Start = int.Parse(v), 150);
                return U.Card(U.Cols(10, new[] { "Auto", "*", "Auto", "Auto" },
                    U.Badge("SERVICE", Theme.DeepOrange), U.WithPlaceholder(svc, "Service name, e.g. SysMain").With(g => g.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch), start, remove), 12);
            }
            var path = U.Input(s.Path);
            path.TextChanged += delegate { s.Path = path.Text; };
            var value = U.Input(s.Name);
            value.TextChanged += delegate { s.Name = value.Text; };
            var data = U.Input(s.Data);
            data.TextChanged += delegate { s.Data = data.Text; };
            // The data box is disabled for a delete, since Problems and Build ignore Data then.
            data.IsEnabled = s.Kind != "delete";
            var kind = U.Dropdown(new List<KeyValuePair<string, string>> {
                Kv("DWORD", "DWORD (number)"), Kv("QWORD", "QWORD (big number)"), Kv("String", "String (text)"), Kv("delete", "Delete the value") },
                s.Kind == "delete" ? "delete" : (s.Type ?? "DWORD"), v => {
                    // One dropdown covers both Kind and Type. Choosing delete leaves Type as it
                    // was, and choosing a type switches the step back to "set".
                    if (v == "delete") s.Kind = "delete"; else { s.Kind = "set"; s.Type = v; }
                    data.IsEnabled = s.Kind != "delete";
                }, 190);
            // Casts to FrameworkElement so the placeholder-wrapped inputs fill their star-sized
            // column.
            Func<UIElement, UIElement> stretch = e => { ((FrameworkElement)e).HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch; return e; };
            return U.Card(U.V(8,
                U.Cols(10, new[] { "Auto", "*", "Auto" }, U.Badge("REGISTRY", Theme.Orange), stretch(U.WithPlaceholder(path, "Key, e.g. HKCU\\Control Panel\\Mouse")), remove),
                U.Cols(10, new[] { "*", "Auto", "*" },
                    stretch(U.WithPlaceholder(value, "Value name, e.g. MouseSpeed")), kind, stretch(U.WithPlaceholder(data, "Data, e.g. 0")))), 12);
        }

        /// <summary>
        /// Shorthand for the key and label pairs the dropdowns take.
        /// </summary>
        static KeyValuePair<string, string> Kv(string k, string v) { return new KeyValuePair<string, string>(k, v); }
    }
}
