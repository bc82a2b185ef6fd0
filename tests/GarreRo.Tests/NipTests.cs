using System.Linq;
using Xunit;

namespace GarreRo.Tests
{
    public class NipTests
    {
        public NipTests() { Sandbox.Dir("nip"); }

        [Fact]
        public void EveryPresetIsWrittenAndReadBack()
        {
            foreach (var p in Nip.Presets)
            {
                // Writing a preset and reading the file back must keep every setting id and value
                // in order.
                var entries = Nip.Read(Nip.Write(p.Key));
                Assert.Equal(p.Settings.Select(s => s[0]), entries.Select(e => e.Id));
                Assert.Equal(p.Settings.Select(s => s[1].ToString()), entries.Select(e => e.Value));
                // Global presets go into the driver's Base Profile; per-game ones into a profile of their own.
                Assert.All(entries, e => Assert.Equal(p.Game == null, e.Profile == "Base Profile"));
            }
            var all = Nip.Read(Nip.Write(Nip.AllGames));
            // AllGames writes every preset that has executables, so the entry count is the sum of
            // their settings.
            Assert.Equal(Nip.Presets.Where(p => p.Exes != null).Sum(p => p.Settings.Length), all.Count);
            Assert.DoesNotContain(all, e => e.Profile == "Base Profile");
        }

        [Fact]
        public void AsTweakIsNullWithoutTheNvidiaDriver()
        {
            var entries = Nip.Read(Nip.Write("competitive"));
            // The entries parse, but with no NVIDIA driver present there is nothing to apply them
            // to.
            Assert.Null(Nip.AsTweak("competitive", entries));
        }
    }
}
