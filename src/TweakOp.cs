/*
 * Each subclass wraps one kind of system change: a registry value, one entry inside a
 * semicolon-separated registry string, a service's Start value, a stop of a running service, the
 * active power plan, a power setting, a scheduled task, a game settings.xml value, or an adapter's
 * DNS servers. Capture reads the state now into a ChangeRecord, with raw PrevData that restore
 * parses and display strings that the UI shows. Apply makes the change, and IsAtTarget and Verify
 * read the live state again. A static Restore per kind works from the ChangeRecord alone, so it
 * needs no op instance. Ops that drive command-line tools go through Run, where a nonzero exit
 * code becomes an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace GarreRo
{
    public enum Risk { Safe, Caution, Unsupported }

    /// <summary>
    /// One exact change a tweak makes. The safety engine captures it (a ChangeRecord of the value
    /// before), applies it, then verifies it.
    /// </summary>
    public abstract class TweakOp
    {
        /// <summary>
        /// Copied into every ChangeRecord that Capture builds.
        /// </summary>
        public string Category { get; set; }
        /// <summary>
        /// A fixed name for the op type, written into ChangeRecord.Kind next to Target.
        /// </summary>
        public abstract string Kind { get; }
        public abstract string Target { get; }
        public abstract string Desired { get; }
        /// <summary>
        /// Reads the live state on every call. The tool-based ops throw here when their tool fails
        /// or prints nothing it can parse.
        /// </summary>
        public abstract string Current();
        public abstract bool IsAtTarget();
        public abstract ChangeRecord Capture();
        public abstract void Apply();
        /// <summary>
        /// None of the subclasses here override this, so verifying is one more read through
        /// IsAtTarget.
        /// </summary>
        public virtual bool Verify() { return IsAtTarget(); }

        // A Windows tool whose failure is the op's failure, with what the tool said.
        internal static string Run(string file, string args, int timeoutMs)
        {
            int code;
            // The tool's exit code comes back through the out parameter, and its output is the
            // return value.
            string o = Shell.Run(file, args, timeoutMs, out code);
            // The exception text is the tool name and its trimmed output, so the reason reaches
            // the user. A zero exit returns the whole output for the caller to parse, as powercfg
            // and schtasks callers do.
            if (code != 0) throw new Exception(file + ": " + o.Trim());
            return o;
        }
    }

    /// <summary>One registry value set to a value, or deleted.</summary>
    public class RegOp : TweakOp
    {
        protected readonly RegistryHive hive;
        protected readonly string key, name;
        /// <summary>
        /// kind and data are what Apply writes. When Delete is set, data is ignored except for
        /// display.
        /// </summary>
        readonly RegistryValueKind kind;
        readonly object data;

        public RegOp(RegistryHive hive, string key, string name, RegistryValueKind kind, object data)
        {
            this.hive = hive; this.key = key; this.name = name; this.kind = kind; this.data = data;
        }

        /// <summary>
        /// When true, Apply removes the value, IsAtTarget wants it absent, and Desired shows
        /// "(removed)".
        /// </summary>
        public bool Delete { get; set; }
        /// <summary>The value Windows itself uses; null when Windows doesn't set it at all.</summary>
        public object Default { get; set; }

        public virtual RegOp ToDefault()
        {
            // A Default of null turns the new op into a delete. Otherwise it writes Default with
            // this op's kind, so Default 0 on a DWord op writes DWORD 0. Category carries over.
            return new RegOp(hive, key, name, kind, Default) { Delete = Default == null, Category = Category };
        }

        public override string Kind { get { return "Registry"; } }
        public override string Target
        {
            get
            {
                // Only the two common hives are abbreviated. Any other hive shows its enum name.
                string h = hive == RegistryHive.LocalMachine ? "HKLM" : hive == RegistryHive.CurrentUser ? "HKCU" : hive.ToString();
                // An empty name is the key's unnamed value, which Registry Editor also labels
                // (Default).
                return h + "\\" + key + " → " + (name == "" ? "(Default)" : name);
            }
        }
        public override string Desired { get { return Delete ? "(removed)" : Show(data); } }
        public override string Current() { object v = Read(hive, key, name); return v == null ? "(not set)" : Show(v); }

        public override bool IsAtTarget()
        {
            object v = Read(hive, key, name);
            // Both sides are compared in their Text form, so byte and string arrays match by
            // content rather than by reference, and an int read back matches its decimal text.
            return Delete ? v == null : v != null && Text(v) == Text(data);
        }

        public override ChangeRecord Capture()
        {
            object prev = Read(hive, key, name);
            // When the value is absent, the op's own kind is recorded, since there is nothing else
            // to keep.
            RegistryValueKind prevKind = kind;
            // Otherwise the real stored kind is read, so Restore writes the value back with the
            // type it had, even if this op writes a different one. The key must exist here,
            // because a value was just read from it.
            if (prev != null) using (var k = Open(hive, key, false)) prevKind = k.GetValueKind(name);
            return new ChangeRecord
            {
                Kind = Kind, Target = Target, Category = Category,
                Hive = hive.ToString(), Key = key, ValueName = name, ValueKind = prevKind.ToString(),
                PrevExists = prev != null, PrevData = prev == null ? null : Text(prev),
                NewData = Delete ? null : Text(data),
                PrevDisplay = prev == null ? "(not set)" : Show(prev), NewDisplay = Desired
            };
        }

        public override void Apply()
        {
            if (Delete) Remove(hive, key, name);
            else Write(hive, key, name, kind, data);
        }

        /// <summary>Writes the value from before back, or deletes it when there was none.</summary>
        public static void Restore(ChangeRecord r)
        {
            // Hive was stored as the enum's name through ToString, so Enum.Parse turns it back.
            var h = (RegistryHive)Enum.Parse(typeof(RegistryHive), r.Hive);
            if (!r.PrevExists) { Remove(h, r.Key, r.ValueName); return; }
            // ValueKind also went in as an enum name, and Parse uses it to rebuild the right .NET
            // type.
            var k = (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), r.ValueKind);
            Write(h, r.Key, r.ValueName, k, Parse(r.PrevData, k));
        }

        // The 64-bit view, so HKLM\SOFTWARE is the real one even from a 32-bit process.
        internal static RegistryKey Open(RegistryHive h, string key, bool write)
        {
            // OpenSubKey returns null for a missing key, and every caller here checks for that.
            return RegistryKey.OpenBaseKey(h, RegistryView.Registry64).OpenSubKey(key, write);
        }

        internal static object Read(RegistryHive h, string key, string name)
        {
            // A missing key or value reads as null. DoNotExpandEnvironmentNames keeps %VAR%
            // references as written, so an ExpandString value round-trips unchanged through backup
            // and restore.
            using (var k = Open(h, key, false))
                return k == null ? null : k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        }

        internal static void Write(RegistryHive h, string key, string name, RegistryValueKind kind, object value)
        {
            // CreateSubKey creates any missing keys along the path, or opens an existing key for
            // writing.
            using (var k = RegistryKey.OpenBaseKey(h, RegistryView.Registry64).CreateSubKey(key))
                k.SetValue(name, value, kind);
        }

        static void Remove(RegistryHive h, string key, string name)
        {
            // A missing key means there is nothing to delete. DeleteValue with false also doesn't
            // throw when only the value is missing.
            using (var k = Open(h, key, true))
                if (k != null) k.DeleteValue(name, false);
        }

        // How a value is kept in backups.json: numbers in decimal, lists one per line, bytes in base64.
        static string Text(object v)
        {
            if (v is byte[]) return Convert.ToBase64String((byte[])v);
            // For example, { "a", "b" } is kept as "a\nb", and Parse splits it back on '\n'.
            if (v is string[]) return string.Join("\n", (string[])v);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        static object Parse(string s, RegistryValueKind k)
        {
            // This undoes Text for each kind. String, ExpandString and any other kind fall to
            // default and stay text, so "a\nb" as MultiString becomes { "a", "b" } and "-1" as
            // DWord becomes int -1.
            switch (k)
            {
                case RegistryValueKind.DWord: return int.Parse(s, CultureInfo.InvariantCulture);
                case RegistryValueKind.QWord: return long.Parse(s, CultureInfo.InvariantCulture);
                case RegistryValueKind.Binary: return Convert.FromBase64String(s);
                case RegistryValueKind.MultiString: return s.Split('\n');
                default: return s;
            }
        }

        // A DWORD is shown unsigned, as Registry Editor does: -1 is 4294967295.
        static string Show(object v)
        {
            // A QWORD, held as a long, goes through Text and is shown signed.
            return v is int ? unchecked((uint)(int)v).ToString(CultureInfo.InvariantCulture) : Text(v);
        }
    }

    /// <summary>
    /// One `Name=value;` entry of a registry string that holds several (DirectXUserGlobalSettings
    /// holds every switch of Settings → Display → Graphics): only that entry is set, the others
    /// stay. The backup is the whole string, so a restore puts every entry back; the Windows
    /// default takes out only this entry.
    /// </summary>
    public class RegEntryOp : RegOp
    {
        /// <summary>
        /// The entry is "Name=value" with no trailing ';'. The base data adds the ';' for display.
        /// </summary>
        readonly string entry;

        public RegEntryOp(RegistryHive hive, string key, string name, string entry)
            : base(hive, key, name, RegistryValueKind.String, entry + ";") { this.entry = entry; }

        /// <summary>
        /// The Windows default has no value to put back, only this entry to take out.
        /// </summary>
        public override RegOp ToDefault() { return new RegEntryOp(hive, key, name, entry) { Delete = true, Category = Category }; }

        /// <summary>
        /// A missing value gives an empty list, and empty pieces are dropped, so "A=1;;B=2;" gives
        /// [A=1, B=2].
        /// </summary>
        List<string> Entries() { return ((Read(hive, key, name) as string) ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList(); }

        // Where the entry of the same name stands, or -1.
        int Find(List<string> list)
        {
            // The prefix runs through the '=', so "A=1" looks for "A=". That stops "A=" from
            // matching an entry such as "AB=2".
            string prefix = entry.Substring(0, entry.IndexOf('=') + 1);
            return list.FindIndex(e => e.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Removal wants no entry with that name. Setting wants this exact entry, compared without
        /// case, so "A=2" in place of "A=1" is not at target.
        /// </summary>
        public override bool IsAtTarget() { var list = Entries(); return Delete ? Find(list) < 0 : list.Contains(entry, StringComparer.OrdinalIgnoreCase); }

        // An entry of the same name changes in place (or goes); without one, the entry goes at the end.
        public override void Apply()
        {
            var list = Entries();
            int i = Find(list);
            if (Delete) { if (i >= 0) list.RemoveAt(i); }
            else if (i >= 0) list[i] = entry; else list.Add(entry);
            // The string is always rebuilt with a trailing ';'. Entry "B=3" on "A=1;B=2;" writes
            // "A=1;B=3;". Deleting the only entry writes ";".
            Write(hive, key, name, RegistryValueKind.String, string.Join(";", list) + ";");
        }
    }

    /// <summary>A service's startup type (the Start value under its registry key; it takes effect at the next restart).</summary>
    public class ServiceStartOp : TweakOp
    {
        /// <summary>
        /// Start sits in each service's key under this root. The root is used for both reading and
        /// writing.
        /// </summary>
        const string Root = @"SYSTEM\CurrentControlSet\Services\";
        readonly string service;
        readonly int start;

        public ServiceStartOp(string service, int start) { this.service = service; this.start = start; }

        public static int? Read(string service)
        {
            object v = RegOp.Read(RegistryHive.LocalMachine, Root + service, "Start");
            // A missing key, a missing Start value, or a value that isn't a DWORD all read as
            // null, which Name shows as "Not installed".
            return v is int ? (int?)(int)v : null;
        }

        static string Name(int? s)
        {
            switch (s)
            {
                case null: return "Not installed";
                case 0: return "Boot";
                case 1: return "System";
                case 2: return "Automatic";
                case 3: return "Manual";
                case 4: return "Disabled";
                // Start codes outside 0–4 are shown as their plain number.
                default: return s.ToString();
            }
        }

        public override string Kind { get { return "Service"; } }
        public override string Target { get { return "Services → " + service + " → Startup type"; } }
        public override string Desired { get { return Name(start); } }
        public override string Current() { return Name(Read(service)); }
        /// <summary>
        /// A null from an uninstalled service never equals start, so such an op is never at target.
        /// </summary>
        public override bool IsAtTarget() { return Read(service) == start; }

        public override ChangeRecord Capture()
        {
            int? prev = Read(service);
            // Throwing here stops the change before anything is recorded or applied.
            if (prev == null) throw new Exception("The " + service + " service isn't installed on this PC.");
            return new ChangeRecord
            {
                Kind = Kind, Target = Target, Category = Category, Service = service,
                PrevData = prev.ToString(), NewData = start.ToString(CultureInfo.InvariantCulture),
                PrevDisplay = Name(prev), NewDisplay = Name(start)
            };
        }

        public override void Apply() { Set(service, start); }

        /// <summary>
        /// PrevData is the old Start code in digits, as Capture wrote it.
        /// </summary>
        public static void Restore(ChangeRecord r) { Set(r.Service, int.Parse(r.PrevData, CultureInfo.InvariantCulture)); }

        static void Set(string service, int start)
        {
            using (var k = RegOp.Open(RegistryHive.LocalMachine, Root + service, true))
            {
                // Open returns null when the service key is missing, so both Apply and Restore
                // fail with the same message.
                if (k == null) throw new Exception("The " + service + " service isn't installed on this PC.");
                k.SetValue("Start", start, RegistryValueKind.DWord);
            }
        }
    }

    /// <summary>Stops a running service; restoring starts it again. Gaming Mode uses it for the length of a game.</summary>
    public class ServiceStopOp : TweakOp
    {
        readonly string service;

        public ServiceStopOp(string service) { this.service = service; }

        // A service that isn't installed counts as stopped, so there's nothing to do for it.
        static bool Running(string service)
        {
            // Reading Status throws InvalidOperationException for a service that doesn't exist.
            // Any status other than Stopped, such as StartPending or Paused, counts as running.
            try { using (var sc = new ServiceController(service)) return sc.Status != ServiceControllerStatus.Stopped; }
            catch (InvalidOperationException) { return false; }
        }

        public override string Kind { get { return "ServiceStop"; } }
        public override string Target { get { return "Services → " + service; } }
        public override string Desired { get { return "Stopped"; } }
        public override string Current() { return Running(service) ? "Running" : "Stopped"; }
        public override bool IsAtTarget() { return !Running(service); }

        public override ChangeRecord Capture()
        {
            // The record holds fixed text and reads nothing. Restore uses only the service name
            // from it.
            return new ChangeRecord
            {
                Kind = Kind, Target = Target, Category = Category, Service = service,
                PrevData = "Running", NewData = "Stopped", PrevDisplay = "Running", NewDisplay = "Stopped"
            };
        }

        public override void Apply()
        {
            using (var sc = new ServiceController(service))
            {
                // WaitForStatus gives the service up to 20 seconds. If it isn't stopped by then,
                // it throws, and Apply fails.
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
            }
        }

        public static void Restore(ChangeRecord r)
        {
            // The service is started only when it is still stopped, so one already running again
            // is left alone. Start doesn't wait for the service to come up.
            using (var sc = new ServiceController(r.Service))
                if (sc.Status == ServiceControllerStatus.Stopped) sc.Start();
        }
    }

    /// <summary>Switches the active power plan.</summary>
    public class PowerPlanOp : TweakOp
    {
        /// <summary>
        /// scheme is the plan GUID passed to /setactive. label is only what Desired shows.
        /// </summary>
        readonly string scheme, label;

        public PowerPlanOp(string scheme, string label) { this.scheme = scheme; this.label = label; }

        // powercfg /getactivescheme: "Power Scheme GUID: 381b4222-…  (Balanced)".
        internal static Match Active()
        {
            // Group 1 is the GUID. Group 2 is the plan name in parentheses, which is optional
            // because the pattern allows it to be missing.
            var m = Regex.Match(PowerOp.Powercfg("/getactivescheme"), PowerOp.GuidPattern + @"\s*(?:\((.*)\))?");
            if (!m.Success) throw new Exception("powercfg didn't name the active power plan.");
            return m;
        }

        public override string Kind { get { return "PowerPlan"; } }
        public override string Target { get { return "Power → Active power plan"; } }
        public override string Desired { get { return label; } }
        /// <summary>
        /// When no name was printed, the GUID itself is shown.
        /// </summary>
        public override string Current() { var m = Active(); return m.Groups[2].Success ? m.Groups[2].Value.Trim() : m.Groups[1].Value; }
        /// <summary>
        /// The GUID is compared without case, since powercfg may print it in either case.
        /// </summary>
        public override bool IsAtTarget() { return string.Equals(Active().Groups[1].Value, scheme, StringComparison.OrdinalIgnoreCase); }

        public override ChangeRecord Capture()
        {
            var m = Active();
            return new ChangeRecord
            {
                Kind = Kind, Target = Target, Category = Category,
                Scheme = m.Groups[1].Value, PrevData = m.Groups[1].Value, NewData = scheme,
                PrevDisplay = m.Groups[2].Success ? m.Groups[2].Value.Trim() : m.Groups[1].Value, NewDisplay = label
            };
        }

        public override void Apply() { PowerOp.Powercfg("/setactive " + scheme); }

        public static void Restore(ChangeRecord r) { PowerOp.Powercfg("/setactive " + r.Scheme); }
    }

    /// <summary>One setting of the active power plan, set the same plugged in (AC) and on battery (DC).</summary>
    public class PowerOp : TweakOp
    {
        /// <summary>
        /// Group 1 captures an 8-4-4-4-12 hex GUID. PowerPlanOp builds on this pattern to read the
        /// active plan.
        /// </summary>
        internal const string GuidPattern = @"([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})";
        readonly string sub, setting, label;
        readonly uint value;
        /// <summary>
        /// Turns a raw index into display text, as in Desired and in Current's AC and DC parts.
        /// </summary>
        readonly Func<uint, string> text;

        public PowerOp(string sub, string setting, uint value, string label, Func<uint, string> text)
        {
            this.sub = sub; this.setting = setting; this.value = value; this.label = label; this.text = text;
        }

        /// <summary>
        /// Every powercfg call gets a 15-second limit and throws through Run on a nonzero exit.
        /// </summary>
        internal static string Powercfg(string args) { return Run("powercfg", args, 15000); }

        // /qh also lists hidden settings such as core parking. Its labels are translated, but the
        // AC and DC indexes are always the last two hex numbers it prints.
        uint[] Read()
        {
            var ms = Regex.Matches(Powercfg("/qh SCHEME_CURRENT " + sub + " " + setting), @"0x([0-9a-fA-F]{8})");
            if (ms.Count < 2) throw new Exception("This power plan doesn't have the " + label + " setting.");
            // v[0] is AC and v[1] is DC. If the output ends with …0x00000064 …0x00000032, AC is
            // 100 and DC is 50.
            return new[] { ms[ms.Count - 2], ms[ms.Count - 1] }.Select(m => uint.Parse(m.Groups[1].Value, NumberStyles.HexNumber)).ToArray();
        }

        /// <summary>
        /// With ac 100 and dc 50, this gives text(100) + " (on battery: " + text(50) + ")". Equal
        /// values show once.
        /// </summary>
        string Show(uint ac, uint dc) { return text(ac) + (ac == dc ? "" : " (on battery: " + text(dc) + ")"); }

        public override string Kind { get { return "Power"; } }
        public override string Target { get { return "Power plan → " + label; } }
        public override string Desired { get { return text(value); } }
        public override string Current() { var v = Read(); return Show(v[0], v[1]); }
        /// <summary>
        /// Both the AC and the DC index must equal value, because Apply sets them the same.
        /// </summary>
        public override bool IsAtTarget() { var v = Read(); return v[0] == value && v[1] == value; }

        public override ChangeRecord Capture()
        {
            var v = Read();
            return new ChangeRecord
            {
                Kind = Kind, Target = Target, Category = Category,
                Scheme = PowerPlanOp.Active().Groups[1].Value, Sub = sub, Setting = setting,
                PrevData = v[0] + "," + v[1], NewData = value.ToString(CultureInfo.InvariantCulture),
                PrevDisplay = Show(v[0], v[1]), NewDisplay = text(value)
            };
        }

        public override void Apply() { Set("SCHEME_CURRENT", sub, setting, value, value); }

        public static void Restore(ChangeRecord r)
        {
            var v = r.PrevData.Split(',');
            // PrevData splits back into its AC and DC parts, and each is written to its own index.
            Set(r.Scheme, r.Sub, r.Setting, uint.Parse(v[0], CultureInfo.InvariantCulture), uint.Parse(v[1], CultureInfo.InvariantCulture));
        }

        // Re-activating the current plan makes Windows pick up the new indexes straight away.
        static void Set(string scheme, string sub, string setting, uint ac, uint dc)
        {
            // The AC and DC indexes are written first, and the reactivation comes last. Any
            // failing call throws, so the steps after it don't run.
            Powercfg("/setacvalueindex " + scheme + " " + sub + " " + setting + " " + ac);
            Powercfg("/setdcvalueindex " + scheme + " " + sub + " " + setting + " " + dc);
            Powercfg("/setactive SCHEME_CURRENT");
        }
    }

    /// <summary>Disables one Task Scheduler task.</summary>
    public class TaskOp : TweakOp
    {
        /// <summary>
        /// The task's path as schtasks /tn takes it.
        /// </summary>
        readonly string task;

        public TaskOp(string task) { this.task = task; }

        /// <summary>
        /// Each schtasks call gets 20 seconds and throws through Run on a nonzero exit, for example
        /// when the task doesn't exist.
        /// </summary>
        static string Schtasks(string args) { return Run("schtasks", args, 20000); }

        // The task's XML says <Enabled>false</Enabled> in its Settings when it's disabled; the
        // status column of the list is translated, the XML isn't.
        bool Enabled()
        {
            // Singleline lets . cross line breaks inside the Settings block. If there is no
            // Settings block, the group is empty and the task counts as enabled.
            var m = Regex.Match(Schtasks("/query /tn \"" + task + "\" /xml"), "<Settings>(.*?)</Settings>", RegexOptions.Singleline);
            return !m.Groups[1].Value.Contains("<Enabled>false</Enabled>");
        }

        public override string Kind { get { return "Task"; } }
        public override string Target { get { return "Task Scheduler → " + task; } }
        public override string Desired { get { return "Disabled"; } }
        public override string Current() { return Enabled() ? "Enabled" : "Disabled"; }
        public override bool IsAtTarget() { return !Enabled(); }

        public override ChangeRecord Capture()
        {
            // Key carries the task path for Restore. The states are fixed text and are not read
            // from the task.
            return new ChangeRecord
            {
                Kind = Kind, Target = Target, Category = Category, Key = task,
                PrevData = "Enabled", NewData = "Disabled", PrevDisplay = "Enabled", NewDisplay = "Disabled"
            };
        }

        public override void Apply() { Schtasks("/change /tn \"" + task + "\" /disable"); }

        public static void Restore(ChangeRecord r) { Schtasks("/change /tn \"" + r.Key + "\" /enable"); }
    }

    /// <summary>One value of a GTA V / FiveM settings.xml, edited only while the game is closed.</summary>
    public class XmlValueOp : TweakOp
    {
        /// <summary>
        /// gameId only serves the is-it-running check in Apply. display turns a raw value into text
        /// for the UI.
        /// </summary>
        readonly string file, element, value, label, gameId;
        readonly Func<string, string> display;

        public XmlValueOp(string file, string element, string value, string label, string gameId, Func<string, string> display)
        {
            this.file = file; this.element = element; this.value = value; this.label = label; this.gameId = gameId; this.display = display;
        }

        public override string Kind { get { return "XmlValue"; } }
        public override string Target { get { return System.IO.Path.GetFileName(file) + " → " + label; } }
        public override string Desired { get { return display(value); } }
        public override string Current() { return display(GtaSettings.Read(file, element)); }
        /// <summary>
        /// An exact string comparison, so a value that differs only in case or spacing is not at
        /// target.
        /// </summary>
        public override bool IsAtTarget() { return GtaSettings.Read(file, element) == value; }

        public override ChangeRecord Capture()
        {
            string prev = GtaSettings.Read(file, element);
            // A missing element throws before anything is recorded, with advice on how to fix it.
            if (prev == null) throw new Exception(label + " isn't in " + file + " yet. Start the game once so it writes its settings, then try again.");
            return new ChangeRecord
            {
                Kind = Kind, Target = Target, Category = Category, Key = file, ValueName = element,
                PrevExists = true, PrevData = prev, NewData = value, PrevDisplay = display(prev), NewDisplay = display(value)
            };
        }

        // The game writes its settings back when it quits, which would undo the change.
        public override void Apply()
        {
            if (Games.IsRunning(gameId)) throw new Exception("Close the game first. It rewrites its settings when it quits.");
            GtaSettings.Write(file, element, value);
        }

        /// <summary>
        /// Key and ValueName hold the file path and element, and PrevData holds the old text,
        /// written back as it was.
        /// </summary>
        public static void Restore(ChangeRecord r) { GtaSettings.Write(r.Key, r.ValueName, r.PrevData); }
    }

    /// <summary>An adapter's IPv4 DNS servers, set with netsh. No servers means automatic (DHCP).</summary>
    public class DnsOp : TweakOp
    {
        /// <summary>
        /// adapterId names the interface key in the registry, and adapterName is the name netsh
        /// takes.
        /// </summary>
        readonly string adapterId, adapterName;
        readonly string[] servers;

        public DnsOp(string adapterId, string adapterName, string[] servers)
        {
            this.adapterId = adapterId; this.adapterName = adapterName; this.servers = servers;
            // Every DNS op belongs to the Network category from construction.
            Category = "Network";
        }

        // Static servers are in the adapter's NameServer value; it's empty when DHCP hands them out.
        static string[] Static(string adapterId)
        {
            object v = RegOp.Read(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + adapterId, "NameServer");
            return ((v as string) ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        static string Show(string[] s) { return s.Length == 0 ? "Automatic (DHCP)" : string.Join(", ", s); }

        public override string Kind { get { return "Dns"; } }
        public override string Target { get { return "Network adapter " + adapterName + " → DNS servers"; } }
        public override string Desired { get { return Show(servers); } }
        public override string Current() { return Show(Static(adapterId)); }
        /// <summary>
        /// SequenceEqual also checks order, so the same servers with primary and secondary swapped
        /// are not at target.
        /// </summary>
        public override bool IsAtTarget() { return Static(adapterId).SequenceEqual(servers); }

        public override ChangeRecord Capture()
        {
            var prev = Static(adapterId);
            return new ChangeRecord
            {
                Kind = Kind, Target = Target, Category = Category, Iface = adapterName, Key = adapterId,
                PrevData = string.Join(",", prev), NewData = string.Join(",", servers),
                PrevDisplay = Show(prev), NewDisplay = Show(servers)
            };
        }

        public override void Apply() { Set(adapterName, servers); }

        /// <summary>
        /// A null or empty PrevData splits to no servers, which puts the adapter back on DHCP.
        /// </summary>
        public static void Restore(ChangeRecord r) { Set(r.Iface, (r.PrevData ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)); }

        static void Set(string iface, string[] servers)
        {
            // The first server replaces the whole list as primary. validate=no skips netsh's check
            // that the server answers.
            Netsh(servers.Length == 0 ? "interface ipv4 set dnsservers name=\"" + iface + "\" source=dhcp"
                : "interface ipv4 set dnsservers name=\"" + iface + "\" source=static address=" + servers[0] + " register=primary validate=no");
            for (int i = 1; i < servers.Length; i++)
                Netsh("interface ipv4 add dnsservers name=\"" + iface + "\" address=" + servers[i] + " index=" + (i + 1) + " validate=no");
        }

        /// <summary>
        /// Each netsh call gets 20 seconds, its output is discarded, and a nonzero exit throws
        /// through Run.
        /// </summary>
        static void Netsh(string args) { Run("netsh", args, 20000); }
    }
}
