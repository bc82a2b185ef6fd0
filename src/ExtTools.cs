using System;
using System.IO;

namespace GarreRo
{
    /// <summary>The outside tools GarreRo downloads on demand into DataDir\tools, and runs.</summary>
    public static class ExtTools
    {
        public class Tool
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Desc { get; set; }
            public string Folder { get; set; }
            public string Page { get; set; }
        }

        public static string Dir { get { var d = Path.Combine(Core.DataDir, "tools"); Directory.CreateDirectory(d); return d; } }

        public static Tool NvClean { get { throw new NotImplementedException(); } }
        public static Tool NvInspector { get { throw new NotImplementedException(); } }
        public static Tool ProfileInspector { get { throw new NotImplementedException(); } }
        public static Tool ProcExp { get { throw new NotImplementedException(); } }

        public static string Ensure(Tool t, Action<string> progress) { throw new NotImplementedException(); }
        public static string Installed(Tool t) { throw new NotImplementedException(); }
        public static string Version(string exePath) { throw new NotImplementedException(); }
        public static void Remove(Tool t) { throw new NotImplementedException(); }
        public static void Start(string exePath) { throw new NotImplementedException(); }
    }
}
