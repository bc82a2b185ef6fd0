/*
 * Covers CustomTweaks on hand-built definitions. Problems returns a list of complaint strings for
 * a definition's steps, and ToTweak turns a definition into a Tweak with ops. ShareCode turns a
 * definition into a prefixed text code, and the last test unpacks that code itself to check what
 * it carries.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace GarreRo.Tests
{
    // The checks that --customtest runs on registry inputs, and the share code it writes.
    public class CustomTweakTests
    {
        /// <summary>
        /// Wraps the steps in a minimal definition with a fixed id and name.
        /// </summary>
        static CustomTweakDef Def(params CustomStep[] steps)
        {
            return new CustomTweakDef { Id = "t", Name = "test", Steps = steps.ToList() };
        }
        static CustomStep Set(string path, string name, string type, string data)
        {
            return new CustomStep { Kind = "set", Path = path, Name = name, Type = type, Data = data };
        }

        [Fact]
        public void OrdinaryRegistryChangesPass()
        {
            // Full and short hive names are both accepted, and a DWORD may be given in hex with
            // 0x.
            var d = Def(Set(@"HKEY_CURRENT_USER\Control Panel\Mouse", "MouseSpeed", "String", "0"),
                Set(@"HKLM\SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", "DWORD", "0x26"),
                new CustomStep { Kind = "delete", Path = @"HKCU\Software\Test", Name = "X" });
            Assert.Empty(CustomTweaks.Problems(d));
        }

        /// <summary>
        /// Each row pairs one set step with a fragment that must appear, in any case, in at least
        /// one problem. The rows cover a debugger under image file execution options, a program
        /// path as data, anything under Classes, a negative DWORD, an HKU path and Command
        /// Processor AutoRun.
        /// </summary>
        [Theory]
        [InlineData(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\sethc.exe", "Debugger", "String", "cmd.exe", "image file execution options")]
        [InlineData(@"HKCU\Software\Foo", "x", "String", @"C:\evil\a.exe", "can't contain programs")]
        [InlineData(@"HKCU\Software\Classes", "x", "String", "x", "classes")]
        [InlineData(@"HKCU\Software\Foo", "x", "DWORD", "-5", "a DWORD is a whole number")]
        [InlineData(@"HKU\.DEFAULT\Foo", "x", "DWORD", "1", "must start with HKCU")]
        [InlineData(@"HKCU\Software\Microsoft\Command Processor", "AutoRun", "String", "cls", "AutoRun")]
        public void DangerousOrMalformedChangesAreRefused(string path, string name, string type, string data, string expected)
        {
            var probs = CustomTweaks.Problems(Def(Set(path, name, type, data)));
            Assert.Contains(probs, p => p.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        [Fact]
        public void StringChangeWithoutDataBuildsAnEmptyValue()
        {
            // A share code may leave out Data; Problems reads it as empty, so Build must too.
            var t = CustomTweaks.ToTweak(Def(new CustomStep { Kind = "set", Path = @"HKCU\Software\GarreRoTest", Name = "x", Type = "String" }));
            // A single op shows that the step with null Data still produced its op.
            Assert.Single(t.Ops);
        }

        [Fact]
        public void ShareCodeCarriesTheTweakButNotItsIdentity()
        {
            var d = Def(Set(@"HKCU\Control Panel\Mouse", "MouseSpeed", "String", "0"));
            d.Author = "Ro"; d.Imported = true;
            // The definition carries Author and Imported besides the steps, so the decode below
            // can show which of them travel.
            string code = CustomTweaks.ShareCode(d);
            Assert.StartsWith("GARRERO-TWEAK:", code);
            // The format: base64 of gzipped JSON.
            var gz = new GZipStream(new MemoryStream(Convert.FromBase64String(code.Substring(14))), CompressionMode.Decompress);
            var json = new StreamReader(gz, Encoding.UTF8).ReadToEnd();
            var back = new JavaScriptSerializer().Deserialize<CustomTweakDef>(json);
            Assert.Equal("test", back.Name);
            Assert.Equal("Ro", back.Author);
            Assert.Equal("MouseSpeed", back.Steps.Single().Name);
            // The code carries Name, Author and the steps, but Id comes back null and Imported
            // false.
            Assert.Null(back.Id);
            Assert.False(back.Imported);
        }
    }
}
