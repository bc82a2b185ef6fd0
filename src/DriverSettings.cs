using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace GarreRo
{
    // ---------------- NVIDIA driver settings (NVAPI / DRS) ----------------
    // The control panel's own settings live in NVIDIA driver profiles and are
    // read and written through nvapi64's documented DRS interface. This is the
    // same interface NVIDIA Profile Inspector uses. GarreRo reads the setting
    // first and changes only settings this driver says it has.

    /// <summary>Reads and writes NVIDIA driver settings through NVAPI's documented DRS interface.</summary>
    public static class NvDrs
    {
        // --- NVAPI structures ---
        const int OK = 0, SETTING_NOT_FOUND = -160;
        /// <summary>
        /// The byte offsets below only hold for this struct size; changing one means checking the
        /// other.
        /// </summary>
        const int SettingSize = 12320;   // NVDRS_SETTING_VER1 for this driver generation
        const int OffId = 4100, OffType = 4104, OffLocation = 4108,
                  OffIsPredef = 4112, OffCurrent = 8220;
        const int AppSize = 12296;       // NVDRS_APPLICATION, version 1
        const int ProfileSize = 4116;

        /// <summary>
        /// loaded stays true after a failed probe, so a missing or broken nvapi64 is probed once
        /// per process and then reported unavailable without retrying.
        /// </summary>
        static bool loaded, ok;
        static readonly object gate = new object();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate IntPtr QueryInterfaceFn(uint id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int VoidFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int SessionOutFn(ref IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int SessionFn(IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int ProfileOutFn(IntPtr session, ref IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int GetSettingFn(IntPtr session, IntPtr profile, uint id,
                                  IntPtr setting, ref uint x);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int SetSettingFn(IntPtr session, IntPtr profile, IntPtr setting,
                                  uint x, uint y);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int SettingIdFn(IntPtr session, IntPtr profile, uint id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        delegate int NameFromIdFn(uint id, [MarshalAs(UnmanagedType.LPWStr)]
                                  StringBuilder name);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int FindAppFn(IntPtr session, IntPtr appName,
                               ref IntPtr profile, IntPtr app);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int ProfileInfoFn(IntPtr session, IntPtr profile, IntPtr info);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        static extern IntPtr LoadLibrary(string name);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        static extern IntPtr GetProcAddress(IntPtr h, string name);

        static VoidFn initialize;
        static SessionOutFn createSession;
        static SessionFn destroySession, loadSettings, saveSettings;
        static ProfileOutFn getBaseProfile;
        static GetSettingFn getSetting;
        static SetSettingFn setSetting;
        static SettingIdFn restoreDefault;
        static NameFromIdFn nameFromId;
        static FindAppFn findApp;
        static ProfileInfoFn profileInfo;
        static IntPtr session, profile;
        static DateTime loadedAt = DateTime.MinValue;
        static readonly TimeSpan Fresh = TimeSpan.FromSeconds(20);
        /// <summary>
        /// The version word packs the struct size in the low 16 bits and version 1 in the high
        /// bits: 12320 | 0x10000 = 0x13020.
        /// </summary>
        static readonly uint SettingVer = (uint)(SettingSize | (1 << 16));

        /// <summary>Loads the function NVAPI provides for a numeric code. Different driver
        /// generations number the same function differently, so a newer alias is
        /// tried first and the documented one underneath it.</summary>
        static T Fn<T>(QueryInterfaceFn q, uint id, uint fallback = 0) where T : class
        {
            // A zero fallback means there is no alias to try, so the first lookup decides.
            IntPtr p = q(id);
            if (p == IntPtr.Zero && fallback != 0) p = q(fallback);
            return p == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        public static bool Available
        {
            get
            {
                lock (gate)
                {
                    if (loaded) return ok;
                    loaded = true;
                    try
                    {
                        // nvapi64.dll can only be loaded into a 64-bit process; a 32-bit process
                        // gives up before trying.
                        if (IntPtr.Size != 8) return false;
                        IntPtr dll = LoadLibrary("nvapi64.dll");
                        if (dll == IntPtr.Zero) return false;
                        IntPtr q0 = GetProcAddress(dll, "nvapi_QueryInterface");
                        if (q0 == IntPtr.Zero) return false;
                        var q = (QueryInterfaceFn)Marshal.GetDelegateForFunctionPointer(
                            q0, typeof(QueryInterfaceFn));
                        // NVAPI hands out its functions by numeric id through nvapi_QueryInterface.
                        initialize = Fn<VoidFn>(q, 0x0150E828, 0);
                        createSession = Fn<SessionOutFn>(q, 0x0694D52E, 0);
                        destroySession = Fn<SessionFn>(q, 0xDAD9CFF8, 0);
                        loadSettings = Fn<SessionFn>(q, 0x375DBD6B, 0);
                        saveSettings = Fn<SessionFn>(q, 0xFCBC7E14, 0);
                        getBaseProfile = Fn<ProfileOutFn>(q, 0xDA8466A0, 0);
                        getSetting = Fn<GetSettingFn>(q, 0xEA99498D, 0x73BF8338);
                        setSetting = Fn<SetSettingFn>(q, 0x8A2CF5F5, 0x577DD202);
                        restoreDefault = Fn<SettingIdFn>(q, 0x7DD5B261, 0x53F0381E);
                        nameFromId = Fn<NameFromIdFn>(q, 0x1EB13791, 0xD61CBE6E);
                        findApp = Fn<FindAppFn>(q, 0xEEE566B2, 0);
                        profileInfo = Fn<ProfileInfoFn>(q, 0x61CD6FD6, 0);
                        // findApp and profileInfo are left out on purpose, so a driver without
                        // them still reads and writes settings; ProfileForExe checks them
                        // separately.
                        ok = initialize != null && createSession != null && destroySession != null
                            && loadSettings != null && saveSettings != null && getBaseProfile != null
                            && getSetting != null && setSetting != null && restoreDefault != null
                            && nameFromId != null && initialize() == OK;
                    }
                    catch (Exception e) { Log.Error("nvapi", e); ok = false; }
                    return ok;
                }
            }
        }

        /// <summary>Resolves a numeric setting to its NAME in this driver. Used as the
        /// existence check before any write; null when this driver doesn't have
        /// the setting.</summary>
        public static string NameOf(uint id)
        {
            // Available is checked before taking gate; it locks gate itself, and the lock is
            // re-entrant, so nesting is harmless either way.
            if (!Available) return null;
            // Room for 2048 characters, which the name call fills in place.
            var sb = new StringBuilder(2048);
            lock (gate)
                return nameFromId(id, sb) == OK && sb.Length > 0 ? sb.ToString() : null;
        }

        /// <summary>A driver setting: Found is false when this driver doesn't have
        /// it, UserSet is false when it carries the driver's built-in value.</summary>
        public class Value { public bool Found; public bool UserSet; public uint Data; public string Name; }

        /// <summary>Opens, loads and releases a DRS session around one piece of work.
        /// A session is reused and reloaded when it's stale, and a session that
        /// errors is released and the work retried once on a fresh one, because
        /// DRS sessions routinely go bad and need re-establishing.</summary>
        static T Session<T>(bool save, Func<IntPtr, IntPtr, T> work)
        {
            if (!Available) throw new Exception("The NVIDIA driver's settings aren't available on this PC.");
            lock (gate)
            {
                // The loop runs at most twice: the first failure drops the session and retries,
                // the second rethrows.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        if (session == IntPtr.Zero)
                        {
                            Check(createSession(ref session), "open driver settings");
                            // A freshly created session has loaded nothing yet, so the load below
                            // has to run.
                            loadedAt = DateTime.MinValue;
                        }
                        // Writes always reload first so they apply to the driver's current state;
                        // reads reuse a load younger than 20 seconds.
                        if (save || (DateTime.UtcNow - loadedAt) > Fresh)
                        {
                            Check(loadSettings(session), "load driver settings");
                            Check(getBaseProfile(session, ref profile), "find the global profile");
                            loadedAt = DateTime.UtcNow;
                        }
                        var result = work(session, profile);
                        // Saving happens only after work succeeded, so a failed write never
                        // commits a half-built change.
                        if (save) Check(saveSettings(session), "save driver settings");
                        return result;
                    }
                    catch
                    {
                        // Close also clears profile and loadedAt, so the retry creates, loads and
                        // looks up the profile again.
                        Close();
                        if (attempt > 0) throw;   // fresh session failed too: a real error
                    }
                }
            }
        }

        /// <summary>Releases the shared session. Any later read or write starts a
        /// fresh one.</summary>
        public static void Close()
        {
            lock (gate)
            {
                // Errors from releasing a session that already went bad are ignored; the handle is
                // dropped regardless.
                if (session != IntPtr.Zero) try { destroySession(session); } catch { }
                session = IntPtr.Zero;
                profile = IntPtr.Zero;
                loadedAt = DateTime.MinValue;
            }
        }

        static void Check(int status, string what)
        {
            if (status != OK) throw new Exception("NVIDIA driver couldn't " + what + " (error " + status + ").");
        }

        /// <summary>Reads one numeric setting from the driver.</summary>
        public static Value Read(uint id)
        {
            return Session(false, (s, p) =>
            {
                // The setting struct is allocated unmanaged so the driver can fill it in place; it
                // is freed in every path.
                IntPtr st = Marshal.AllocHGlobal(SettingSize);
                try
                {
                    // The struct is zeroed before the version word so no leftover memory reaches
                    // the driver.
                    for (int i = 0; i < SettingSize; i += 4) Marshal.WriteInt32(st, i, 0);
                    Marshal.WriteInt32(st, 0, (int)SettingVer);
                    uint location = 0;
                    int status = getSetting(s, p, id, st, ref location);
                    // Not found in the global profile means the driver's built-in value applies;
                    // Found stays false and the name is still fetched so the UI can show it.
                    if (status == SETTING_NOT_FOUND)
                        return new Value { UserSet = false, Name = NameOf(id) };
                    Check(status, "read setting 0x" + id.ToString("X8"));
                    int type = Marshal.ReadInt32(st, OffType);
                    // Type 0 is the only one decoded here; any other type would put something
                    // other than a number at OffCurrent.
                    if (type != 0)
                        throw new Exception("Setting 0x" + id.ToString("X8") + " isn't a number setting.");
                    return new Value
                    {
                        Name = Marshal.PtrToStringUni(IntPtr.Add(st, 4)),
                        Found = true,
                        Data = (uint)Marshal.ReadInt32(st, OffCurrent),
                        UserSet = Marshal.ReadInt32(st, OffIsPredef) == 0
                    };
                }
                finally { Marshal.FreeHGlobal(st); }
            });
        }

        /// <summary>Writes one numeric setting into the driver and saves the session. A
        /// setting the driver doesn't have is refused: the name query doubles as
        /// the existence check.</summary>
        public static void Write(uint id, uint data)
        {
            // Checked before opening a save session so an unknown id never touches the profile.
            if (NameOf(id) == null)
                throw new Exception("This NVIDIA driver doesn't have setting 0x" + id.ToString("X8") + ", so it was left alone.");
            Session(true, (s, p) =>
            {
                IntPtr st = Marshal.AllocHGlobal(SettingSize);
                try
                {
                    for (int i = 0; i < SettingSize; i += 4) Marshal.WriteInt32(st, i, 0);
                    Marshal.WriteInt32(st, 0, (int)SettingVer);
                    Marshal.WriteInt32(st, OffId, (int)id);
                    Marshal.WriteInt32(st, OffType, 0);
                    Marshal.WriteInt32(st, OffCurrent, (int)data);
                    Check(setSetting(s, p, st, 0, 0), "change setting 0x" + id.ToString("X8"));
                    return 0;
                }
                finally { Marshal.FreeHGlobal(st); }
            });
        }

        /// <summary>The PROFILE NAME the driver lists this exe under. Null when the
        /// exe has no profile.</summary>
        public static string ProfileForExe(string exe)
        {
            // The two profile lookups are optional at load time, so without them the answer is
            // simply no profile.
            if (!Available || findApp == null || profileInfo == null) return null;
            return Session(false, (s, p) =>
            {
                IntPtr name = Marshal.AllocHGlobal(4096);
                IntPtr app = Marshal.AllocHGlobal(AppSize);
                IntPtr info = Marshal.AllocHGlobal(ProfileSize);
                try
                {
                    // The name buffer is 4096 bytes, 2048 UTF-16 characters; copying at most 2047
                    // keeps the final character zero as terminator.
                    for (int i = 0; i < 4096; i += 4) Marshal.WriteInt32(name, i, 0);
                    char[] chars = exe.ToCharArray();
                    Marshal.Copy(chars, 0, name, Math.Min(chars.Length, 2047));
                    for (int i = 0; i < AppSize; i += 4) Marshal.WriteInt32(app, i, 0);
                    // Same size-and-version packing as SettingVer: 12296 | 0x10000.
                    Marshal.WriteInt32(app, 0, AppSize | (1 << 16));
                    IntPtr prof = IntPtr.Zero;
                    if (findApp(s, name, ref prof, app) != OK || prof == IntPtr.Zero)
                        return null;
                    for (int i = 0; i < ProfileSize; i += 4) Marshal.WriteInt32(info, i, 0);
                    Marshal.WriteInt32(info, 0, ProfileSize | (1 << 16));
                    if (profileInfo(s, prof, info) != OK) return null;
                    // The profile name follows the 4-byte version word, as in the setting struct.
                    var n = Marshal.PtrToStringUni(IntPtr.Add(info, 4));
                    return string.IsNullOrEmpty(n) ? null : n;
                }
                finally
                {
                    Marshal.FreeHGlobal(name); Marshal.FreeHGlobal(app); Marshal.FreeHGlobal(info);
                }
            });
        }

        /// <summary>Restores one setting to the driver's built-in value, which removes it
        /// from the global profile. A setting already at its built-in value is not
        /// an error.</summary>
        public static void Reset(uint id)
        {
            Session(true, (s, p) =>
            {
                int status = restoreDefault(s, p, id);
                // SETTING_NOT_FOUND here means nothing user-set to remove, which is already the
                // wanted result.
                if (status != OK && status != SETTING_NOT_FOUND)
                    Check(status, "reset setting 0x" + id.ToString("X8"));
                return 0;
            });
        }
    }

    /// <summary>One numeric NVIDIA driver setting, read and written through the documented NVAPI DRS interface.</summary>
    public class NvDrsOp : TweakOp
    {
        public override string Kind { get { return "NvDrs"; } }
        public override string Target { get { return "NVIDIA driver → Global settings → " + Label; } }

        public uint Id;
        public uint Data;
        public string Label;
        /// values shown in the UI and the change log; the driver stores numbers
        public Func<uint, string> Text;

        public NvDrsOp(uint id, uint data, string label, Func<uint, string> text)
        {
            Id = id; Data = data; Label = label;
            // Without a formatter, values are shown as plain decimal numbers.
            Text = text ?? ((Func<uint, string>)(v => v.ToString()));
            Category = "NVIDIA";
        }

        public override string Current()
        {
            NvDrs.Value v = NvDrs.Read(Id);
            // A value found but not user-set is labelled so it isn't mistaken for a deliberate
            // choice.
            return v.Found ? Text(v.Data) + (v.UserSet ? "" : " (driver default)")
                           : "Driver default";
        }

        public override string Desired { get { return Text(Data); } }

        /// <summary>Applied only when the driver has the setting and holds exactly
        /// the wanted value.</summary>
        public override bool IsAtTarget()
        {
            NvDrs.Value v = NvDrs.Read(Id);
            // A setting not found never counts as at target, even if the built-in value happens to
            // equal Data.
            return v.Found && v.Data == Data;
        }

        public override ChangeRecord Capture()
        {
            // Read runs before the existence check, so PrevData reflects the driver state just
            // before the change.
            NvDrs.Value cur = NvDrs.Read(Id);
            // Refusing here stops a change record from being logged for a setting Apply would
            // refuse anyway.
            if (NvDrs.NameOf(Id) == null)
                throw new Exception("This NVIDIA driver doesn't have the \"" + Label + "\" setting.");
            return new ChangeRecord
            {
                Kind = Kind, Key = Id.ToString("X8"),
                PrevData = cur.UserSet ? cur.Data.ToString() : "default",
                NewData = Data.ToString(),
                PrevDisplay = cur.UserSet ? Text(cur.Data) : "Driver default",
                NewDisplay = Text(Data),
                Target = Target, Category = Category
            };
        }

        public override void Apply() { NvDrs.Write(Id, Data); }

        /// <summary>Undo support for the change log: reapplies the previous value.</summary>
        public static void Restore(string key, string prev)
        {
            // Key is parsed as hexadecimal because Capture stores it with the X8 format, e.g.
            // "0000ABCD" gives 0xABCD.
            uint id = Convert.ToUInt32(key, 16);
            if (prev == "default") NvDrs.Reset(id);
            else NvDrs.Write(id, uint.Parse(prev));
        }
    }
}
