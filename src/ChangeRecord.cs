/*
 * Holds one recorded system change as a mutable property bag with no logic: identity and batch
 * grouping, before and after display text, registry value details, power, DNS and service fields,
 * and restore state.
 */
using System.Security.Cryptography;
using Microsoft.Win32;
using System;
using System.Runtime.CompilerServices;
namespace GarreRo
{
/// <summary>A single recorded system change.</summary>
public class ChangeRecord
{
    public string Id { get; set; }
    public string BatchId { get; set; }
    public string BatchLabel { get; set; }
    public string TweakId { get; set; }
    public string TweakName { get; set; }
    public string Category { get; set; }

    public string Kind { get; set; }

    public string Target { get; set; }
    public string PrevDisplay { get; set; }
    public string NewDisplay { get; set; }

    // registry
    public string Hive { get; set; }
    public string Key { get; set; }
    public string ValueName { get; set; }
    public string ValueKind { get; set; }
    /// <summary>
    /// Kept apart from PrevData, so a value that was absent before the change differs from one that
    /// held empty or null data.
    /// </summary>
    public bool PrevExists { get; set; }
    public string PrevData { get; set; }
    public string NewData { get; set; }

    // power / dns / service
    public string Scheme { get; set; }
    public string Sub { get; set; }
    public string Setting { get; set; }
    public string Iface { get; set; }
    public string Service { get; set; }

    public DateTime Time { get; set; }
    public bool Restored { get; set; }
    /// <summary>
    /// Non-nullable, so it stays default(DateTime) until set.
    /// </summary>
    public DateTime RestoredAt { get; set; }
    public bool Temporary { get; set; }
}
}
