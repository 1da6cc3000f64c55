/*
 * Holds a validated default coal capacity plus per-prefab overrides, parsed from and serialized to
 * semicolon-separated name=value text, and decides the capacity each machine gets. Instances are
 * immutable: changes produce new instances through the same constructor, so every limit is checked
 * again.
 */
namespace FuelCapacity.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

public sealed class FuelSettings
{
    public const int DefaultCapacity = 40;
    public const int Maximum = 100000;
    public const int MaximumOverrides = 64;

    /// <summary>
    /// Keys compare without regard to case, so smelter and Smelter are the same prefab.
    /// </summary>
    private readonly Dictionary<string, int> overrides;

    public int Capacity { get; }
    /// <summary>
    /// Sorted by name with invariant digits, so equal settings always give the same text for the
    /// config and for packets.
    /// </summary>
    public string Overrides => string.Join(";", this.overrides.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(p => p.Key + "=" + p.Value.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Checks capacity before the text. Empty or whitespace text means no overrides, while an empty
    /// item such as a trailing semicolon fails the entry format check. The count limit is checked
    /// after each add, so a 65th entry throws.
    /// </summary>
    public FuelSettings(int capacity, string? text)
    {
        if (capacity is < 0 or > Maximum) throw new ArgumentException("Capacity must be 0–100000; 0 keeps the original capacity.");
        this.Capacity = capacity;
        this.overrides = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (text is null || text.Length > 8192) throw new ArgumentException("Invalid prefab overrides.");
        if (text.Trim().Length == 0) return;
        foreach (var item in text.Split(';'))
        {
            var parts = item.Split('=');
            if (parts.Length != 2 || !ValidName(parts[0].Trim()) || !TryCapacity(parts[1].Trim(), out var value))
                throw new ArgumentException("Use prefab=value entries separated by semicolons, e.g. smelter=40;blastfurnace=80.");
            if (this.overrides.ContainsKey(parts[0].Trim())) throw new ArgumentException("Duplicate prefab override: " + parts[0].Trim());
            this.overrides.Add(parts[0].Trim(), value);
            if (this.overrides.Count > MaximumOverrides) throw new ArgumentException("At most 64 prefab overrides are supported.");
        }
    }

    public static bool ValidName(string? name) => name is not null && System.Text.RegularExpressions.Regex.IsMatch(name, "\\A[A-Za-z0-9_-]{1,80}\\z");
    public static bool UsesCoal(string fuelPrefab, string? sharedName) => string.Equals(fuelPrefab, "Coal", StringComparison.OrdinalIgnoreCase) || sharedName == "$item_coal";
    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, so "+5", " 5" and "1,000" all fail,
    /// as do values above 100000.
    /// </summary>
    public static bool TryCapacity(string? value, out int result) => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result) && result >= 0 && result <= Maximum;

    /// <summary>
    /// An override wins over the default, and 0 from either means keep the original. With default
    /// 40 and smelter=0, a smelter whose original is 10 keeps 10, and a blastfurnace without an
    /// override gets 40. Machines without fuel, or with no positive original, are never changed.
    /// </summary>
    public int Resolve(string? prefab, int original, bool usesFuel)
    {
        if (!usesFuel || original <= 0) return original;
        var configured = prefab is not null && this.overrides.TryGetValue(prefab, out var value) ? value : this.Capacity;
        return configured == 0 ? original : configured;
    }

    /// <summary>
    /// Passing null removes the prefab, and removing one that is absent changes nothing.
    /// </summary>
    public FuelSettings WithOverride(string prefab, int? value)
    {
        if (!ValidName(prefab)) throw new ArgumentException("Use the prefab name (letters, digits, underscores or hyphens).");
        var next = new Dictionary<string, int>(this.overrides, StringComparer.OrdinalIgnoreCase);
        if (value is { } v) next[prefab] = v; else next.Remove(prefab);
        return new FuelSettings(this.Capacity, string.Join(";", next.Select(p => p.Key + "=" + p.Value.ToString(CultureInfo.InvariantCulture))));
    }

    public override string ToString() => $"Default fuel capacity: {this.Capacity} (0 = original). Overrides: {(this.overrides.Count == 0 ? "none" : this.Overrides)}";
}
