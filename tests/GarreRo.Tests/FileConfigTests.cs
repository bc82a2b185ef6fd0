/*
 * Checks that GtaSettings reads and writes single value attributes in an XML settings file, and
 * checks the file-name and content rules of WireGuard.Problem and WireGuard.NameOf.
 */
using System.IO;
using Xunit;

namespace GarreRo.Tests
{
    // The game's settings.xml and WireGuard's config files.
    public class FileConfigTests
    {
        [Fact]
        public void GtaSettingsReadsAndWritesOneValueInPlace()
        {
            var f = Path.Combine(Sandbox.Dir("gta"), "settings.xml");
            // The comment and the extra element are there to prove that Write edits one attribute
            // and leaves the rest of the text alone.
            File.WriteAllText(f, "<Settings>\n  <!-- keep me -->\n  <VSync value=\"1\" />\n  <ScreenWidth value=\"1920\"/>\n</Settings>");
            Assert.Equal("1", GtaSettings.Read(f, "VSync"));
            GtaSettings.Write(f, "VSync", "0");
            Assert.Equal("0", GtaSettings.Read(f, "VSync"));
            Assert.Equal("1920", GtaSettings.Read(f, "ScreenWidth"));
            Assert.Contains("<!-- keep me -->", File.ReadAllText(f));
            Assert.Null(GtaSettings.Read(f, "FrameLimit"));
            // Read returns null for a missing element or file, but Write to a missing element
            // throws instead of adding it.
            Assert.Throws<System.Exception>(() => GtaSettings.Write(f, "FrameLimit", "0"));
            Assert.Null(GtaSettings.Read(f + ".missing", "VSync"));
        }

        [Fact]
        public void WireGuardConfigChecks()
        {
            var dir = Sandbox.Dir("wg");
            var good = Path.Combine(dir, "oracle-fra.conf");
            File.WriteAllText(good, "[Interface]\nPrivateKey = x\n[Peer]\nEndpoint = 127.0.0.1:51820\n");
            Assert.Null(WireGuard.Problem(good));
            // NameOf strips .dpapi as well as .conf, leaving the tunnel name.
            Assert.Equal("oracle-fra", WireGuard.NameOf(good + ".dpapi"));
            // Problem returns null for a good file and a message otherwise. The cases are a wrong
            // extension, a name with spaces and a file with no [Peer] section.
            Assert.StartsWith("Pick a WireGuard config", WireGuard.Problem(Path.Combine(dir, "x.txt")));
            var longName = Path.Combine(dir, "my tunnel with spaces.conf");
            File.WriteAllText(longName, "[Peer]");
            Assert.StartsWith("WireGuard needs a short file name", WireGuard.Problem(longName));
            var noPeer = Path.Combine(dir, "nopeer.conf");
            File.WriteAllText(noPeer, "[Interface]\n");
            Assert.StartsWith("This file isn't a WireGuard client config", WireGuard.Problem(noPeer));
        }
    }
}
