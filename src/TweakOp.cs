using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace GarreRo
{
    public enum Risk { Safe, Caution, Unsupported }

    /// <summary>
    /// One exact change a tweak makes. The safety engine captures it (a ChangeRecord of the value
    /// before), applies it, then verifies it.
    /// </summary>
    public abstract class TweakOp
    {
        public string Category { get; set; }
        public abstract string Kind { get; }
        public abstract string Target { get; }
        public abstract string Desired { get; }
        public abstract string Current();
        public abstract bool IsAtTarget();
        public abstract ChangeRecord Capture();
        public abstract void Apply();
        public virtual bool Verify() { return IsAtTarget(); }
    }

    public class RegOp : TweakOp
    {
        public RegOp(RegistryHive hive, string key, string name, RegistryValueKind kind, object data) { throw new NotImplementedException(); }
        public bool Delete { get; set; }
        public RegOp ToDefault() { throw new NotImplementedException(); }
        public override string Kind { get { throw new NotImplementedException(); } }
        public override string Target { get { throw new NotImplementedException(); } }
        public override string Desired { get { throw new NotImplementedException(); } }
        public override string Current() { throw new NotImplementedException(); }
        public override bool IsAtTarget() { throw new NotImplementedException(); }
        public override ChangeRecord Capture() { throw new NotImplementedException(); }
        public override void Apply() { throw new NotImplementedException(); }
    }

    public class ServiceStartOp : TweakOp
    {
        public ServiceStartOp(string service, int start) { throw new NotImplementedException(); }
        public static int? Read(string service) { throw new NotImplementedException(); }
        public override string Kind { get { throw new NotImplementedException(); } }
        public override string Target { get { throw new NotImplementedException(); } }
        public override string Desired { get { throw new NotImplementedException(); } }
        public override string Current() { throw new NotImplementedException(); }
        public override bool IsAtTarget() { throw new NotImplementedException(); }
        public override ChangeRecord Capture() { throw new NotImplementedException(); }
        public override void Apply() { throw new NotImplementedException(); }
    }

    public class XmlValueOp : TweakOp
    {
        public XmlValueOp(string file, string element, string value, string label, string gameId, Func<string, string> display) { throw new NotImplementedException(); }
        public override string Kind { get { throw new NotImplementedException(); } }
        public override string Target { get { throw new NotImplementedException(); } }
        public override string Desired { get { throw new NotImplementedException(); } }
        public override string Current() { throw new NotImplementedException(); }
        public override bool IsAtTarget() { throw new NotImplementedException(); }
        public override ChangeRecord Capture() { throw new NotImplementedException(); }
        public override void Apply() { throw new NotImplementedException(); }
    }

    public class DnsOp : TweakOp
    {
        public DnsOp(string adapterId, string adapterName, string[] servers) { throw new NotImplementedException(); }
        public override string Kind { get { throw new NotImplementedException(); } }
        public override string Target { get { throw new NotImplementedException(); } }
        public override string Desired { get { throw new NotImplementedException(); } }
        public override string Current() { throw new NotImplementedException(); }
        public override bool IsAtTarget() { throw new NotImplementedException(); }
        public override ChangeRecord Capture() { throw new NotImplementedException(); }
        public override void Apply() { throw new NotImplementedException(); }
    }
}
