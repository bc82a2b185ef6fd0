/*
 * Describes one tweak as metadata plus a list of operations that is built once and cached. Ops,
 * DefaultOps, SupportIssue and IsApplied all read that cache, and Invalidate clears it so the next
 * read calls Build again. Support and recommendation checks also read the shared Core.Hw and
 * Updater.PausedTweaks state.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Web.Script.Serialization;
namespace GarreRo
{
    public class Tweak
    {
        public string Id, Name, Category, Description, Benefit, Compatibility;
        public string Why;
        public Risk Risk; public bool Reboot;
        public Func<List<TweakOp>> Build;
        public Func<HardwareInfo, string> CheckSupport;   // returns (null) when supported
        public Func<HardwareInfo, bool> RecommendFor;
        private List<TweakOp> ops;
        /// <summary>
        /// If Build throws, the error is logged and an empty list is cached. That list is not
        /// rebuilt until Invalidate, and SupportIssue then reports the tweak as not available.
        /// </summary>
        public List<TweakOp> Ops { get { if (ops == null) { try { ops = Build(); } catch (Exception e) { Log.Error("build " + Id, e); ops = new List<TweakOp>(); } } return ops; } }
        public void Invalidate() { ops = null; }
        // The default state for this tweak, built from the default of each registry op.
        // Null when it has no safe single default.
        public List<TweakOp> DefaultOps()
        {
            if (Id == "gpu.msi" || Ops.Count == 0) return null;
            var d = new List<TweakOp>();
            // Returns null rather than a partial list, so one non-registry op discards the whole
            // default.
            foreach (var o in Ops)
            {
                var r = o as RegOp;
                if (r == null) return null;                // not a registry op: no reliable default
                d.Add(r.ToDefault());
            }
            return d;
        }
        public string SupportIssue()
        {
            // Checks run in order and the first match wins. A paused tweak with reason "x" yields
            // "Paused by GarreRo: x. It comes back in an update."
            if (Risk == Risk.Unsupported) return "Blocked by the GarreRo safety engine.";
            string why;
            if (Updater.PausedTweaks.TryGetValue(Id, out why))
                return "Paused by GarreRo" + (string.IsNullOrWhiteSpace(why) ? "" : ": " + why)
                     + ". It comes back in an update.";
            if (CheckSupport != null && Core.Hw != null) { var r = CheckSupport(Core.Hw); if (r != null) return r; }
            if (Ops.Count == 0) return "Not available on this hardware/driver.";
            return null;
        }
        /// <summary>
        /// An empty op list or any exception from IsAtTarget counts as not applied.
        /// </summary>
        public bool IsApplied() { try { return Ops.Count > 0 && Ops.All(delegate(TweakOp o) { return o.IsAtTarget(); }); } catch { return false; } }
        /// <summary>
        /// A Safe tweak with no RecommendFor, or with no hardware info yet, counts as recommended.
        /// </summary>
        public bool Recommended { get { return Risk == Risk.Safe && (RecommendFor == null || Core.Hw == null || RecommendFor(Core.Hw)); } }
        public string RiskText { get { return Risk == Risk.Safe ? "SAFE" : Risk == Risk.Caution ? "CAUTION" : "UNSUPPORTED"; } }
        public bool FiveMSafe = true;
    }
}
