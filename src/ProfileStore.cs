/*
 * Keeps user-made profiles in a JSON file and merges them with a fixed set of built-in profiles
 * defined in code. Load reads the file, fills in a missing custom list and then rebuilds the
 * built-in list, so only Custom round-trips through Save. Lookups go through All, where built-in
 * entries come before custom ones. Each profile carries two flags used during play (stopping
 * services, switching the power plan) and a list of tweak ids.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace GarreRo
{
    public class ProfileStore
    {
        public List<Profile> Custom { get; set; }
        /// <summary>
        /// ScriptIgnore keeps the built-in list out of the serialized JSON, so Save writes only the
        /// custom profiles.
        /// </summary>
        [ScriptIgnore] public List<Profile> BuiltIn = new List<Profile>();
        public ProfileStore() { Custom = new List<Profile>(); }

        /// <summary>
        /// Built-in entries come first, and the sequence is lazy, so it reflects both lists as they
        /// are at the moment it is enumerated.
        /// </summary>
        public IEnumerable<Profile> All { get { return BuiltIn.Concat(Custom); } }

        /// <summary>
        /// Returns null when no id matches; if a custom profile reuses a built-in id, the built-in
        /// one is returned because it comes first in All.
        /// </summary>
        public Profile Get(string id) { return All.FirstOrDefault(p => p.Id == id); }

        public static ProfileStore Load()
        {
            var s = Json.Load<ProfileStore>(Core.P("profiles.json"));
            // Without this, a file that has no Custom entry would leave the list null, and Concat
            // in All would throw on it.
            if (s.Custom == null) s.Custom = new List<Profile>();
            s.BuiltIn = Defaults();   // always built from code so updates take effect
            return s;
        }
        public void Save() { Json.Save(Core.P("profiles.json"), this); }

        /// <summary>
        /// Marks every profile it builds as built-in and copies the tweak ids into a new list.
        /// </summary>
        static Profile P(string id, string name, string desc, bool svc, bool plan, params string[] tweaks)
        {
            return new Profile
            {
                Id = id, Name = name, Description = desc, BuiltIn = true,
                StopServices = svc, PerfPlanDuringGame = plan, Tweaks = tweaks.ToList()
            };
        }

        static List<Profile> Defaults()
        {
            // Profiles are built by stacking: gaming is these six ids plus 13 more, 19 in all; rig
            // adds three cpu ids for 22, and maximum adds eight for 27.
            var safe = new[] { "fps.gamemode", "fps.gamedvr", "lat.mouseaccel", "lat.stickykeys", "lat.accesskeys", "sys.tips" };
            var gaming = safe.Concat(new[] { "fps.powerplan", "fps.gametasks", "fps.bgapps", "lat.usbsuspend", "lat.pcie",
                "sys.telemetry", "sys.delivery", "sys.nvtasks", "sys.faststartup", "sys.noautoreboot", "sys.edgebg", "sys.feeds", "gpu.windowedopt" }).ToArray();

            // The fivem and acsafe profiles list their ids directly instead of extending safe, and
            // they differ only in that fivem also includes sys.delivery.
            return new List<Profile>
            {
                P("rig", "GarreRo Rig · i5-11400F + GTX 1650",
                  "Built for your PC: Gaming profile plus all cores unparked, foreground boost and power throttling off. HAGS is left for you to benchmark, because 4 GB of VRAM is tight in FiveM.",
                  true, true, gaming.Concat(new[] { "cpu.coreparking", "cpu.priority", "cpu.throttling" }).ToArray()),

                P("balanced", "Balanced", "Essential, zero-risk settings: Game Mode, no background recording, raw mouse input.", false, false, safe),

                P("gaming", "Gaming", "Recommended for most players. Adds the performance power plan, MMCSS game priority and USB/PCIe latency fixes.", true, true, gaming),

                P("maximum", "Maximum Performance", "Everything in Gaming plus CPU scheduling, network throttling and multimedia reservation tweaks. Higher idle power.", true, true,
                  gaming.Concat(new[] { "cpu.coreparking", "cpu.priority", "cpu.throttling", "cpu.sysresp", "net.throttling", "net.eee", "sys.lastaccess", "lat.keyrepeat" }).ToArray()),

                P("fivem", "FiveM Safe", "Conservative: only standard Windows and power settings that can't interact with FiveM's integrity checks. No service changes.", false, true,
                  "fps.gamemode","fps.gamedvr","fps.powerplan","fps.gametasks","lat.mouseaccel","lat.stickykeys","lat.accesskeys","lat.usbsuspend","sys.tips","sys.delivery"),

                P("acsafe", "Anti-Cheat Safe", "For games with kernel anti-cheat (VALORANT, Call of Duty, Delta Force…). Only standard Windows, power and input settings; no service changes.", false, true,
                  "fps.gamemode","fps.gamedvr","fps.powerplan","fps.gametasks","lat.mouseaccel","lat.stickykeys","lat.accesskeys","lat.usbsuspend","sys.tips"),

                P("fortnite", "Fortnite Competitive", "Gaming profile plus foreground boost for steady frame pacing in Performance Mode / DX11.", true, true,
                  gaming.Concat(new[] { "cpu.priority" }).ToArray()),

                P("minecraft", "Minecraft (Java)", "Gaming profile plus power throttling off, so the Java runtime isn't down-clocked.", true, true,
                  gaming.Concat(new[] { "cpu.throttling" }).ToArray())
            };
        }
    }
}
