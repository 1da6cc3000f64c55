/*
 * Entry point that loads the config, installs the patches and console command, and drives the
 * network each frame. It holds the settings read from the config and the single Machines tracker.
 * Its reload and save operations keep the in-memory config values, the file and Configured in
 * step, rolling the values back when a step throws. If setup fails, the plugin marks itself
 * stopped and removes its patches.
 */
namespace FuelCapacity;

using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using FuelCapacity.Core;
using HarmonyLib;
using Jotunn.Utils;

[BepInPlugin(Guid, "Fuel Capacity", Version)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "lormelor.fuelcapacity";
    public const string Version = "0.1.0";
    internal static Plugin? Instance;
    internal readonly Machines Machines = new();
    internal FuelSettings Configured = null!;
    internal CapacityNetwork Network = null!;
    private ConfigEntry<int> capacity = null!;
    private ConfigEntry<string> overrides = null!;
    private Harmony? harmony;
    private bool stopped;

    private void Awake()
    {
        Instance = this;
        // Value writes stay in memory until Save is called explicitly, so Save and Reload can roll
        // back before anything reaches disk.
        this.Config.SaveOnConfigSet = false;
        this.capacity = this.Config.Bind("Fuel", "Capacity", FuelSettings.DefaultCapacity, "Coal capacity for coal-fueled smelters and blast furnaces. 0 = original; range 0–100000. Server controls multiplayer settings.");
        this.overrides = this.Config.Bind("Fuel", "PrefabOverrides", "", "Optional prefab capacities, e.g. smelter=40;blastfurnace=80. 0 keeps that prefab's original capacity.");
        // Writes a default file on first run.
        if (!File.Exists(this.Config.ConfigFilePath)) this.Config.Save();
        // An invalid config does not stop loading; the default capacity with no overrides is used
        // until a successful reload.
        try { this.Configured = this.ReadSettings(); }
        catch (Exception exception) { this.Configured = new FuelSettings(FuelSettings.DefaultCapacity, ""); this.Warn($"Invalid config; using {FuelSettings.DefaultCapacity} until corrected and reloaded: {exception.Message}"); }
        this.Network = new CapacityNetwork(this);
        try
        {
            this.harmony = new Harmony(Guid);
            this.harmony.PatchAll();
            _ = new Terminal.ConsoleCommand("fuelcapacity", "fuelcapacity [status|list|<number>|set <prefab> <number>|reset <prefab>|reload]. Changes require server admin.", a => this.Network.Command(a.Args, a.Context));
            this.Logger.LogInfo($"Fuel Capacity {Version} loaded. Default: {this.Configured.Capacity}. Command: fuelcapacity.");
        }
        catch (Exception exception)
        {
            this.stopped = true;
            this.harmony?.UnpatchSelf();
            this.Logger.LogError($"Fuel Capacity disabled: {exception}");
        }
    }


    private FuelSettings ReadSettings() => new(this.capacity.Value, this.overrides.Value);

    /// <summary>
    /// If the reloaded file does not parse, the previous values are put back and the error passes
    /// to the caller, leaving Configured as it was.
    /// </summary>
    internal FuelSettings Reload()
    {
        var capacity = this.capacity.Value;
        var overrides = this.overrides.Value;
        try
        {
            this.Config.Reload();
            var settings = this.ReadSettings();
            this.Configured = settings;
            return settings;
        }
        catch
        {
            this.capacity.Value = capacity;
            this.overrides.Value = overrides;
            throw;
        }
    }

    /// <summary>
    /// Configured changes only after the file is written; on failure the earlier values are
    /// restored and the error is rethrown.
    /// </summary>
    internal void Save(FuelSettings next)
    {
        var capacity = this.capacity.Value;
        var overrides = this.overrides.Value;
        try
        {
            this.capacity.Value = next.Capacity;
            this.overrides.Value = next.Overrides;
            this.Config.Save();
            this.Configured = next;
        }
        catch
        {
            this.capacity.Value = capacity;
            this.overrides.Value = overrides;
            throw;
        }
    }

    private void Update()
    {
        // Exceptions are logged here so a network error does not escape the frame loop.
        if (this.stopped) return;
        try { this.Network.Update(); }
        catch (Exception exception) { this.Warn($"Fuel networking failed: {exception.Message}"); }
    }
    /// <summary>
    /// Restores machines even when Network is missing, then removes patches and clears the static
    /// reference the patch relies on.
    /// </summary>
    private void OnDestroy()
    {
        this.Network?.Stop();
        this.Machines.Restore();
        this.harmony?.UnpatchSelf();
        Instance = null;
    }
    internal void Warn(string message) => this.Logger.LogWarning(message);
    internal void Audit(string message) => this.Logger.LogInfo(message);
}
