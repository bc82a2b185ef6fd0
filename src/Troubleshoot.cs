/*
 * Lists the Windows fixes offered on the Tools page, each with a live state check and the registry
 * operations that turn it on or off. AsTweak wraps a fix in a Tweak so the engine runs and backs
 * up those operations. The kernel anti-cheat table maps names to service names, and AntiCheats
 * reports which names have a service present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace GarreRo
{
    /// <summary>Quick Windows fixes on the Tools page, each switched through the safety engine.</summary>
    public static class Troubleshoot
    {
        public class Item
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Desc { get; set; }
            /// <summary>
            /// Only the UAC fix sets this; the other fix leaves it null.
            /// </summary>
            public string OffWarning { get; set; }
            /// <summary>
            /// State reports whether the fix is on now. Ops takes the wanted state and returns the
            /// operations for it.
            /// </summary>
            public Func<bool?> State { get; set; }
            public Func<bool, IEnumerable<TweakOp>> Ops { get; set; }
        }

        const string UacKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        // Process Explorer's own "Replace Task Manager" sets this: Windows then starts it whenever
        // Task Manager is asked for.
        const string TaskMgrKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\taskmgr.exe";

        /// <summary>
        /// The task manager fix counts as on when the Debugger value contains "procexp" in any
        /// case. Turning it on writes the quoted path of the downloaded tool and throws when that
        /// tool isn't downloaded; turning it off deletes the value.
        /// </summary>
        public static readonly List<Item> All = new List<Item>
        {
            new Item
            {
                // On means EnableLUA is 1; off writes 0.
                Id = "uac", Name = "User Account Control (UAC)",
                Desc = "Windows asks before a program makes changes that need administrator rights. Microsoft Store apps, including the NVIDIA Control Panel, only open while it's on.",
                OffWarning = "With UAC off, every program gets administrator rights without asking, and Microsoft Store apps such as the NVIDIA Control Panel won't open.",
                State = () => !Health.UacOff(),
                Ops = on => new TweakOp[] { new RegOp(RegistryHive.LocalMachine, UacKey, "EnableLUA", RegistryValueKind.DWord, on ? 1 : 0) }
            },
            new Item
            {
                Id = "procexp", Name = "Process Explorer instead of Task Manager",
                Desc = "Ctrl+Shift+Esc opens Process Explorer, which shows each program's CPU, GPU and disk use and what started it. It replaces Task Manager the same way its own Options menu does.",
                State = () => ((RegOp.Read(RegistryHive.LocalMachine, TaskMgrKey, "Debugger") as string) ?? "").IndexOf("procexp", StringComparison.OrdinalIgnoreCase) >= 0,
                Ops = on => new TweakOp[] { on
                    ? new RegOp(RegistryHive.LocalMachine, TaskMgrKey, "Debugger", RegistryValueKind.String,
                        "\"" + (ExtTools.Installed(ExtTools.ProcExp) ?? throw new Exception("Process Explorer isn't downloaded yet.")) + "\"")
                    : new RegOp(RegistryHive.LocalMachine, TaskMgrKey, "Debugger", RegistryValueKind.String, null) { Delete = true } }
            },
        };

        // Turning these off weakens Windows security, which kernel anti-cheats check for.
        public static bool IsSecurity(Item it) { return it.Id == "uac"; }

        /// <summary>The tweak that switches the item on or off, so the engine backs it up first.</summary>
        public static Tweak AsTweak(Item it, bool on)
        {
            // Build wraps Ops in a closure, so a throw from Ops comes when the engine builds the
            // tweak, not here. Turning on is Safe and turning off is Caution, and only the UAC fix
            // asks for a reboot.
            return new Tweak
            {
                Id = "fix." + it.Id, Name = (on ? "Turn on " : "Turn off ") + it.Name, Category = "Troubleshooting",
                Description = it.Desc, Benefit = "", Compatibility = "Windows 10 and 11",
                Risk = on ? Risk.Safe : Risk.Caution, Reboot = it.Id == "uac",
                Build = () => it.Ops(on).ToList()
            };
        }

        // The kernel anti-cheats, found by the services they install.
        internal static readonly KeyValuePair<string, string[]>[] Kernel =
        {
            new KeyValuePair<string, string[]>("Vanguard", new[] { "vgc", "vgk" }),
            new KeyValuePair<string, string[]>("FACEIT", new[] { "FACEIT", "FACEITService" }),
            new KeyValuePair<string, string[]>("EasyAntiCheat", new[] { "EasyAntiCheat", "EasyAntiCheat_EOS" }),
            new KeyValuePair<string, string[]>("BattlEye", new[] { "BEService" }),
        };

        /// <summary>
        /// An entry counts when ServiceStartOp.Read is non-null for any of its services, and each
        /// entry appears at most once, in table order. SystemItems builds its protected anti-cheat
        /// set from these same service names.
        /// </summary>
        public static List<string> AntiCheats()
        {
            return Kernel.Where(k => k.Value.Any(s => ServiceStartOp.Read(s) != null)).Select(k => k.Key).ToList();
        }
    }
}
