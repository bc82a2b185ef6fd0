using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GarreRo
{
    /// <summary>A stable, readable ID of this PC's hardware, with no personal data: a hash of the
    /// board, BIOS, CPU and Windows installation IDs, shown as four groups of four.</summary>
    public static class Hwid
    {
        static string cached;

        public static string Get()
        {
            if (cached != null) return cached;
            var parts = new[] {
                Wmi("Win32_ComputerSystemProduct", "UUID"), Wmi("Win32_BaseBoard", "SerialNumber"),
                Wmi("Win32_BIOS", "SerialNumber"), Wmi("Win32_Processor", "ProcessorId"), MachineGuid() };
            string seed = string.Join("|", parts);
            // With none of them readable (no WMI), the PC's name is the last stable thing left;
            // only its hash leaves the PC.
            if (parts.All(string.IsNullOrEmpty)) seed = Environment.MachineName + "|" + Environment.ProcessorCount;
            byte[] h;
            using (var sha = SHA256.Create()) h = sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
            // Crockford's base32 alphabet leaves out I, L, O and U, so the ID reads back without mistakes.
            const string abc = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
            var sb = new StringBuilder();
            for (int i = 0; i < 16; i++)
            {
                if (i > 0 && i % 4 == 0) sb.Append('-');
                sb.Append(abc[h[i] % 32]);
            }
            return cached = sb.ToString();
        }

        static string Wmi(string cls, string prop)
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT " + prop + " FROM " + cls))
                    foreach (ManagementObject o in s.Get())
                    {
                        var v = (o[prop] ?? "").ToString().Trim();
                        if (v.Length > 0) return v;
                    }
            }
            catch { }
            return "";
        }

        static string MachineGuid()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return k == null ? "" : (k.GetValue("MachineGuid") as string ?? "");
            }
            catch { return ""; }
        }
    }
}
