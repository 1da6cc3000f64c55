/*
 * Tracks coal-fueled smelter-type machines as they awaken, remembers each one's original fuel
 * capacity and rewrites the live capacity whenever settings change. Without settings, every
 * tracked machine gets its original back, which is how Restore undoes the changes.
 */
namespace FuelCapacity;

using System.Collections.Generic;
using System.Linq;
using FuelCapacity.Core;

internal sealed class Machines
{
    private sealed class Entry
    {
        internal Smelter Machine = null!;
        internal int Original;
        internal string Prefab = null!;
        /// <summary>
        /// Reads and writes the machine's live field directly, so List shows what the machine
        /// currently uses.
        /// </summary>
        internal int Capacity { get => this.Machine.m_maxFuel; set => this.Machine.m_maxFuel = value; }
    }
    private readonly Dictionary<Smelter, Entry> entries = [];
    private FuelSettings? effective;

    /// <summary>
    /// Records the original only the first time a machine is seen, so later calls cannot capture an
    /// already changed value.
    /// </summary>
    internal void Track(Smelter machine)
    {
        if (this.entries.ContainsKey(machine)) return;
        var original = machine.m_maxFuel;
        if (original <= 0 || !machine.m_fuelItem || !FuelSettings.UsesCoal(machine.m_fuelItem.gameObject.name, machine.m_fuelItem.m_itemData?.m_shared?.m_name)) return;
        var prefab = machine.gameObject.name;
        // The prefab name comes from the network object's registered prefab when one is found;
        // otherwise the scene object's own name is used.
        var view = machine.GetComponent<ZNetView>() ?? machine.GetComponentInParent<ZNetView>();
        if (view && view.IsValid() && ZNetScene.instance)
        {
            var source = ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab());
            if (source) prefab = source.name;
        }
        // Strips the 7-character suffix Unity adds to instantiated copies, so "smelter(Clone)"
        // becomes "smelter".
        if (prefab.EndsWith("(Clone)")) prefab = prefab[..^7];
        var entry = new Entry { Machine = machine, Original = original, Prefab = prefab };
        this.entries.Add(machine, entry);
        this.Apply(entry);
    }

    private void Apply(Entry entry) => entry.Capacity = this.effective?.Resolve(entry.Prefab, entry.Original, true) ?? entry.Original;

    internal void Prune()
    {
        // Unity's equality makes destroyed machines test false, so their entries are removed here.
        foreach (var machine in this.entries.Keys.Where(k => !k).ToArray()) this.entries.Remove(machine);
    }

    internal void Set(FuelSettings? settings)
    {
        this.effective = settings;
        foreach (var entry in this.entries.Values.ToArray())
        {
            if (!entry.Machine) this.entries.Remove(entry.Machine);
            else this.Apply(entry);
        }
    }
    internal void Restore() => this.Set(null);

    /// <summary>
    /// Entries are grouped by prefab, and the first live entry's values stand for the whole group.
    /// </summary>
    internal string List() => string.Join("\n", this.entries.Values.Where(e => e.Machine).GroupBy(e => e.Prefab).OrderBy(g => g.Key)
        .Select(g => $"{g.Key}: {g.First().Capacity} fuel (original {g.First().Original}, {g.Count()} loaded)"));
}
