/*
 * Collects boot-time and unexpected-shutdown diagnostics from the registry and the Windows event
 * logs on a background task, and caches the result in Current. Load runs ReadBoot, ReadShutdown
 * and UacOff in turn. Each is guarded, so a failing part leaves its field null or false without
 * stopping the others. The callback is then posted through Core.Post. Query and Data are the
 * shared helpers: Query returns matching records newest first, and Data flattens an event's named
 * fields into a dictionary. Invalidate drops the cache so the next Load reads everything again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Win32;

namespace GarreRo
{
    // Boot and shutdown diagnostics, read from Windows' own event logs:
    //   - boot speed: firmware (BIOS) time + how long Windows takes to get
    //     to the sign-in screen (logon event), plus anything we recognise
    //     that slows it down
    //   - shutdown: the last unexpected power-off or blue screen, its stop
    //     code, and how often it happened in the last week
    public static class Health
    {
        public class BootInfo
        {
            /// <summary>
            /// -1 means the value was not found. Because the advice checks use &gt; 8 and &gt; 40,
            /// a missing value never produces advice.
            /// </summary>
            public double BiosSec = -1;
            public double WindowsSec = -1; // power-on to sign-in screen
            public int StartupApps;
            /// <summary>
            /// StartupTotal counts every entry from SystemItems.StartupItems, while StartupApps
            /// counts only the enabled ones.
            /// </summary>
            public int StartupTotal;
            public bool FastStartupOff;
            public bool HibernationOff;
            public DateTime BootTime;
            public List<string> Advice = new List<string>();
        }

        public class ShutdownInfo
        {
            public DateTime When;
            public string Cause;     // short label
            public string Detail;    // what to do
            public int CountWeek;    // 41s recorded in the last 7 days
        }

        public class Report
        {
            public BootInfo Boot;
            public ShutdownInfo Shutdown;
            public bool UacOff;
        }

        /// <summary>
        /// This is null until the first Load finishes, and Invalidate sets it back to null.
        /// </summary>
        public static Report Current;

        private static bool loading;

        public static void Load(Action done)
        {
            // When a report is already cached or a read is still running, this returns without
            // ever calling done. Only the call that starts a load gets its callback.
            if (Current != null || loading) return;
            loading = true;
            Task.Run(() =>
            {
                var r = new Report();
                try { r.Boot = ReadBoot(); } catch (Exception ex) { Log.Error("health boot", ex); }
                try { r.Shutdown = ReadShutdown(); } catch (Exception ex) { Log.Error("health shutdown", ex); }
                try { r.UacOff = UacOff(); } catch { }
                // Current is set before loading is cleared, so a Load arriving between the two
                // lines still sees a cached report and returns.
                Current = r;
                loading = false;
                Core.Post(done);
            });
        }

        public static void Invalidate() { Current = null; }

        // EnableLUA = 0 means UAC (the consent prompts) is off.
        public static bool UacOff()
        {
            // A missing key reads as false, and a missing EnableLUA value defaults to 1, so UAC is
            // treated as on.
            using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
                return k != null && Convert.ToInt32(k.GetValue("EnableLUA") ?? 1) == 0;
        }

        // ------------- event log helpers ---------------------------------

        private static Dictionary<string, string> Data(EventRecord e)
        {
            var d = new Dictionary<string, string>();
            var xml = new XmlDocument();
            xml.LoadXml(e.ToXml());
            // Only Data elements with a Name attribute are kept. If two share a name, the later
            // one overwrites the earlier.
            foreach (XmlNode n in xml.GetElementsByTagName("Data"))
                if (n.Attributes != null && n.Attributes["Name"] != null)
                    d[n.Attributes["Name"].Value] = n.InnerText;
            return d;
        }

        private static List<EventRecord> Query(string log, string xpath, int max)
        {
            var list = new List<EventRecord>();
            // ReverseDirection yields the newest records first, so index 0 in the callers is the
            // most recent match.
            var q = new EventLogQuery(log, PathType.LogName, xpath) { ReverseDirection = true };
            using (var reader = new EventLogReader(q))
            {
                EventRecord rec;
                // Reading stops at max records or at the end of the log, whichever comes first.
                while (list.Count < max && (rec = reader.ReadEvent()) != null)
                    list.Add(rec);
            }
            return list;
        }

        // ------------- boot ----------------------------------------------

        private static BootInfo ReadBoot()
        {
            var b = new BootInfo();

            // firmware time the board reports before handing over to Windows
            using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Power"))
                if (k != null)
                {
                    var post = k.GetValue("FwPOSTTime");
                    // FwPOSTTime is divided by 1000, so a stored 7500 becomes 7.5 s.
                    if (post != null) b.BiosSec = Convert.ToInt64(post) / 1000.0;
                    // If HiberbootEnabled is missing it counts as 1, so Fast Startup is treated as
                    // on.
                    b.FastStartupOff = Convert.ToInt32(k.GetValue("HiberbootEnabled") ?? 1) == 0;
                }
            using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Power"))
                b.HibernationOff = k != null && Convert.ToInt32(k.GetValue("HibernateEnabled") ?? 1) == 0;

            // power-on until the user could sign in: kernel boot start (Kernel-General 12)
            // -> first interactive logon (4624). Fast Startup logs a fresh
            // logon on resume too, so the FIRST 4624 after boot is the sign-in.
            var bootEvt = Query("System", "*[System[Provider[@Name='Microsoft-Windows-Kernel-General'] and EventID=12]]", 1)
                .FirstOrDefault();
            // Without a boot event, BootTime keeps its default and WindowsSec stays -1.
            if (bootEvt != null && bootEvt.TimeCreated.HasValue)
            {
                b.BootTime = bootEvt.TimeCreated.Value;
                try
                {
                    // The boot time is formatted as UTC with a trailing Z so it can be compared
                    // against the event's SystemTime attribute inside the XPath filter.
                    var since = b.BootTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                    // LogonType 2 = password at the machine; 11 = cached. Exclude auto-logon
                    // style service logons that can come minutes later and make this worthless.
                    var logons = Query("Security",
                        "*[System[EventID=4624 and TimeCreated[@SystemTime>='" + since + "']] " +
                        "and EventData[Data[@Name='LogonType']='2' or Data[@Name='LogonType']='11']]", 50);
                    // Query returns records newest first, so re-sorting by ascending time is what
                    // picks the earliest sign-in after boot.
                    var first = logons.Where(e => e.TimeCreated.HasValue).OrderBy(e => e.TimeCreated.Value).FirstOrDefault();
                    if (first != null)
                        b.WindowsSec = (first.TimeCreated.Value - b.BootTime).TotalSeconds;
                }
                catch (Exception ex) { Log.Write("health logon: " + ex.Message); }
            }

            var startup = SystemItems.StartupItems();
            b.StartupTotal = startup.Count;
            b.StartupApps = startup.Count(i => i.Enabled);

            if (b.BiosSec > 8)
                b.Advice.Add("Your motherboard takes " + Fmt.Num(b.BiosSec, 1) + " s before Windows even starts (typical: 3–6 s). "
                    + "In the BIOS, turn on Fast Boot, turn off CSM / Legacy boot, and put the Windows drive first in the boot order.");
            if (b.StartupApps > 8)
                b.Advice.Add(b.StartupApps + " apps start with Windows and compete for the disk and CPU right after you sign in. Turn off the ones you don't need right away.");
            // The Fast Startup advice is shown only when hibernation is not switched off.
            if (b.FastStartupOff && !b.HibernationOff)
                b.Advice.Add("Fast Startup is off, so turning the PC on after a shutdown is a few seconds slower (restarts aren't affected).");
            if (b.WindowsSec > 40)
                b.Advice.Add("Windows took " + Fmt.Num(b.WindowsSec, 0) + " s from starting to the sign-in. Check Drivers for old drivers, and the system drive for free space.");
            return b;
        }

        // ------------- shutdown ------------------------------------------

        private static ShutdownInfo ReadShutdown()
        {
            // Only the 20 newest Kernel-Power 41 records are read, so CountWeek can never exceed
            // 20.
            var list = Query("System", "*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41]]", 20);
            if (list.Count == 0) return null;
            var last = list[0];
            int week = list.Count(e => e.TimeCreated.HasValue && e.TimeCreated.Value > DateTime.Now.AddDays(-7));

            // If the 41 record has no timestamp, When falls back to DateTime.MinValue.
            var info = new ShutdownInfo { When = last.TimeCreated ?? DateTime.MinValue, CountWeek = week };

            // The 41 event is written when the PC comes back up. A matching 6008
            // "unexpected shutdown" record carries the time it actually went down
            // as a SYSTEMTIME in its binary data, so prefer that when it's there.
            var reboot = Query("System", "*[System[Provider[@Name='EventLog'] and EventID=6008]]", 1).FirstOrDefault();
            // A 6008 record is used only when it was logged within 5 minutes of the 41 and has at
            // least eight properties.
            if (reboot != null && reboot.TimeCreated.HasValue
                && Math.Abs((reboot.TimeCreated.Value - info.When).TotalMinutes) < 5 && reboot.Properties.Count >= 8)
            {
                var raw = reboot.Properties[7].Value as byte[];
                if (raw != null && raw.Length >= 32)
                {
                    // Reads the 16-bit fields of a SYSTEMTIME that starts at byte 16: year, month,
                    // day of week, day, hour, minute, second. For example, I(3) reads bytes 22–23.
                    Func<int, int> I = i => BitConverter.ToUInt16(raw, 16 + i * 2);
                    try
                    {
                        // I(2), the day of week, is skipped. Out-of-range values make the
                        // constructor throw, and the catch then leaves the 41 record's time in
                        // place.
                        info.When = new DateTime(I(0), I(1), I(3), I(4), I(5), I(6), DateTimeKind.Utc).ToLocalTime();
                    }
                    catch { }
                }
            }

            var d = Data(last);
            string bug;
            long stop = 0;
            // stop stays 0 when BugcheckCode is missing or does not parse as a number.
            if (d.TryGetValue("BugcheckCode", out bug)) long.TryParse(bug, out stop);
            // Any non-empty timestamp other than "0" counts as the power button having been held
            // down.
            bool powerBtn = d.TryGetValue("PowerButtonTimestamp", out string pb) && pb != "0" && pb != "";

            // hardware error record right before the drop
            bool whea = false;
            try
            {
                // The search window runs from 15 minutes before the shutdown time to 2 minutes
                // after it, and both ends are formatted in UTC to match SystemTime.
                string since = info.When.AddMinutes(-15).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                string until = info.When.AddMinutes(2).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                whea = Query("System", "*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger'] and TimeCreated[@SystemTime>='" + since + "' and @SystemTime<='" + until + "']]]", 1).Count > 0;
            }
            catch { }

            // The checks go in priority order: a bugcheck code beats a WHEA record, which beats
            // the power button. Only when none of these are present does the cause fall to power
            // loss.
            if (stop != 0)
            {
                // The code is shown in hexadecimal, so a stop value of 209 prints as 0xD1.
                info.Cause = "Blue screen crash (stop code 0x" + stop.ToString("X") + ")";
                info.Detail = "Windows crashed. Repeated blue screens usually come from a driver (update the GPU driver first) or from unstable RAM / CPU overclocks.";
            }
            else if (whea)
            {
                info.Cause = "Hardware error right before it went down";
                info.Detail = "Windows logged a hardware error (WHEA) just before. Common causes: an unstable overclock or XMP memory profile, overheating, or a weak power supply.";
            }
            else if (powerBtn)
            {
                info.Cause = "Power button held down";
                info.Detail = "The PC was forced off with the power button, usually because it had frozen.";
            }
            else
            {
                info.Cause = "Power loss or a complete freeze";
                info.Detail = "There was no crash report, so the power was cut or the PC froze hard. Check for power cuts, a loose power cable or power strip, the PSU, and unstable RAM overclocks (XMP).";
            }
            return info;
        }
    }
}
