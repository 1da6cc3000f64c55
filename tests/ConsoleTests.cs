/*
 * Runs the example host as a world server and drives the plug-in through typed fuelcapacity lines,
 * checking what each frame prints, the four machines' m_maxFuel values and the saved config file.
 * Each test starts in an empty temp folder made by GameTest, so the plug-in first writes its
 * defaults there.
 */
namespace FuelCapacity.Tests;

using System.IO;
using FuelCapacity.Example;
using Xunit;
using Object = UnityEngine.Object;

public sealed class ConsoleTests : GameTest
{
    /// <summary>
    /// Port 0 lets the system pick a free port; no admins are named.
    /// </summary>
    private void Server() => this.Game = new Game(["server", "0"]);

    [Fact]
    public void LoadsThePlugin()
    {
        this.Server();
        var config = File.ReadAllText(ConfigPath);
        // With no file to read, loading writes the defaults: capacity 40 and empty overrides.
        Assert.Contains("Capacity = 40\n", config);
        Assert.Contains("PrefabOverrides = \n", config);
        Assert.DoesNotContain("Unknown command", this.Run("fuelcapacity"));
        // Machines are spawned as smelter, smelter, blastfurnace, kiln; the three coal machines
        // get 40, while the kiln, which burns wood, keeps its original 20.
        Assert.Equal([40, 40, 40, 20], this.Capacities);
        // Destroying the loader destroys the plug-in component, and the machines are expected back
        // at their original 20.
        Object.Destroy(this.Game.Loader);
        Assert.Equal([20, 20, 20, 20], this.Capacities);
    }

    [Fact]
    public void ShowsStatus()
    {
        this.Server();
        const string status = "Default fuel capacity: 40 (0 = original). Overrides: none\n";
        Assert.Equal(status + status, this.Run("fuelcapacity", "fuelcapacity status"));
    }

    [Fact]
    public void ListsLoadedCoalMachines()
    {
        this.Server();
        // Only coal-fuelled prefabs are listed, each once, with its count of loaded machines: two
        // smelters, one blast furnace.
        Assert.Equal("blastfurnace: 40 fuel (original 20, 1 loaded)\nsmelter: 40 fuel (original 20, 2 loaded)\n", this.Run("fuelcapacity list"));
    }

    [Fact]
    public void SetsTheDefault()
    {
        this.Server();
        this.Run("fuelcapacity 60");
        Assert.Equal([60, 60, 60, 20], this.Capacities);
        Assert.Contains("Capacity = 60\n", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void SetsAndResetsAnOverride()
    {
        this.Server();
        // Overrides beat the default per prefab, giving 80 for both smelters and 90 for the blast
        // furnace.
        this.Run("fuelcapacity set blastfurnace 90", "fuelcapacity set smelter 80");
        Assert.Equal([80, 80, 90, 20], this.Capacities);
        Assert.Contains("PrefabOverrides = blastfurnace=90;smelter=80\n", File.ReadAllText(ConfigPath));
        this.Run("fuelcapacity reset smelter");
        // Resetting the smelter drops only its override, so the smelters fall back to the default
        // 40.
        Assert.Equal([40, 40, 90, 20], this.Capacities);
        Assert.Contains("PrefabOverrides = blastfurnace=90\n", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void ReloadsTheConfigFile()
    {
        this.Server();
        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("Capacity = 40", "Capacity = 55"));
        this.Run("fuelcapacity reload");
        Assert.Equal([55, 55, 55, 20], this.Capacities);
        // An override value of "abc" doesn't parse, so the reload is expected to fail and keep 55
        // with no overrides.
        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("PrefabOverrides = ", "PrefabOverrides = smelter=abc"));
        Assert.Contains("Fuel config change failed: ", this.Run("fuelcapacity reload"));
        Assert.Equal([55, 55, 55, 20], this.Capacities);
        Assert.Contains("Default fuel capacity: 55 (0 = original). Overrides: none", this.Run("fuelcapacity status"));
    }

    [Fact]
    public void StartsWithDefaultsOnAnInvalidConfig()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        // An invalid overrides value makes the plug-in ignore the whole file, including its 70,
        // and start on 40.
        File.WriteAllText(ConfigPath, "[Fuel]\nCapacity = 70\nPrefabOverrides = smelter=abc\n");
        this.Server();
        Assert.Contains("Invalid config; using 40 until corrected and reloaded: ", this.Printed);
        this.Run();
        Assert.Equal([40, 40, 40, 20], this.Capacities);
    }

    [Fact]
    public void AnswersInputThatFitsNoForm()
    {
        this.Server();
        Assert.StartsWith("Usage: fuelcapacity", this.Run("fuelcapacity set smelter"));
        // 100001 is above the highest capacity FuelSettings accepts.
        Assert.StartsWith("Usage: fuelcapacity", this.Run("fuelcapacity 100001"));
        // The first word "fuel" names no command, so the console itself answers.
        Assert.Equal("Unknown command: fuel\n", this.Run("fuel capacity"));
        Assert.Equal([40, 40, 40, 20], this.Capacities);
    }
}
