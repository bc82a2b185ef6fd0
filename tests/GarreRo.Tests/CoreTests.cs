/*
 * Round-trips Settings through Core.SaveSettings and Json.Load, checking that plain fields and the
 * GameProfiles dictionary survive and that the data directory sits inside the sandbox.
 */
using System.IO;
using Xunit;

namespace GarreRo.Tests
{
    public class CoreTests
    {
        public CoreTests() { Sandbox.Dir("core"); }

        [Fact]
        public void SettingsAreSavedAndLoadedBack()
        {
            // Makes sure the save below writes under the sandbox and not the real data directory.
            Assert.StartsWith(Sandbox.Root, Core.DataDir);
            var before = Core.Settings;
            try
            {
                Core.Settings = new Settings { PingHost = "127.0.0.1", OverlayCorner = "bl", TourDone = true };
                Core.Settings.GameProfiles["fivem"] = "maximum";
                Core.SaveSettings();
                var back = Json.Load<Settings>(Core.P("settings.json"));
                Assert.Equal("127.0.0.1", back.PingHost);
                Assert.Equal("bl", back.OverlayCorner);
                Assert.True(back.TourDone);
                Assert.Equal("maximum", back.GameProfiles["fivem"]);
            }
            finally { Core.Settings = before; File.Delete(Core.P("settings.json")); }
        }
    }
}
