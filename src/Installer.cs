using System;

namespace GarreRo
{
    /// <summary>Install into %LocalAppData%\Programs\GarreRo, the Start menu and startup entries, and uninstall.</summary>
    public static class Installer
    {
        public static bool RunningInstalled { get { throw new NotImplementedException(); } }
        public static bool Install(bool quiet) { throw new NotImplementedException(); }
        public static bool Offer(MainWindow owner) { throw new NotImplementedException(); }
        public static void Register() { throw new NotImplementedException(); }
        public static void Uninstall(bool quiet) { throw new NotImplementedException(); }
    }
}
