/*
 * Turns hibernation off and back on by running powercfg, and judges the current state from the
 * HibernateEnabled registry value, which Current and IsAtTarget read afresh on each call.
 */
using System;
using Microsoft.Win32;

namespace GarreRo
{
    /// <summary>
    /// Power tweak: disables hibernation (removes hiberfil.sys, frees disk).
    /// Reads Control\Power HibernateEnabled.
    /// Restore re-enables hibernation (powercfg /h on).
    /// </summary>
    public class HibernateOp : TweakOp
    {
        public HibernateOp() { Category = "Power"; }

        static bool On()
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                       @"SYSTEM\CurrentControlSet\Control\Power"))
            {
                object v = k == null ? null : k.GetValue("HibernateEnabled");
                // A missing key, a missing value or a non-int value all count as on; only an int 0
                // reads as off.
                return !(v is int) || (int)v != 0;
            }
        }

        public override string Kind { get { return "Hibernate"; } }
        public override string Target { get { return "Power → Hibernation (hiberfil.sys)"; } }
        public override string Current() { return On() ? "On" : "Off"; }
        public override string Desired { get { return "Off (hiberfil.sys removed)"; } }
        public override bool IsAtTarget() { return !On(); }

        public override ChangeRecord Capture()
        {
            // The previous state is recorded as on whatever On() currently returns, so a later
            // restore turns hibernation on.
            return new ChangeRecord { Kind = "Hibernate", PrevData = "1", PrevDisplay = "On",
                NewDisplay = "Off", Target = Target, Category = Category };
        }

        public override void Apply()
        {
            int code;
            string o = Shell.Run("powercfg", "/h off", 30000, out code);
            // A nonzero exit code throws, using powercfg's trimmed output as the message.
            if (code != 0) throw new Exception("powercfg: " + o.Trim());
        }

        public static void Restore()
        {
            int code;
            string o = Shell.Run("powercfg", "/h on", 30000, out code);
            if (code != 0) throw new Exception("powercfg: " + o.Trim());
        }
    }
}
