/*
 * Tests FuelSettings directly: building it from a default capacity and an overrides text,
 * resolving one machine's capacity, and replacing or removing one override.
 */
namespace FuelCapacity.Tests;

using System;
using System.Linq;
using FuelCapacity.Core;
using Xunit;

public sealed class FuelSettingsTests
{
    private static string Overrides(int count) => string.Join(";", Enumerable.Range(0, count).Select(i => $"piece{i}=10"));

    [Fact]
    public void RejectsInvalidSettings()
    {
        // An override without "=value" is rejected.
        Assert.Throws<ArgumentException>(() => new FuelSettings(40, "smelter"));
        // Names that differ only in case count as duplicates.
        Assert.Throws<ArgumentException>(() => new FuelSettings(40, "Smelter=40;smelter=50"));
        // The limits found here: at most 64 overrides and a capacity from 0 to 100000.
        Assert.Throws<ArgumentException>(() => new FuelSettings(40, Overrides(65)));
        Assert.Throws<ArgumentException>(() => new FuelSettings(100001, ""));
        Assert.Throws<ArgumentException>(() => new FuelSettings(-1, ""));
        Assert.Equal(64, new FuelSettings(100000, Overrides(64)).Overrides.Split(';').Length);
    }

    [Fact]
    public void ResolvesEachMachine()
    {
        // A default of 0 keeps each machine's original capacity.
        var settings = new FuelSettings(0, "smelter=80;kiln=0");
        Assert.Equal(20, settings.Resolve("blastfurnace", 20, true));
        // Prefab names match regardless of case; the third argument false yields the original 20
        // even with an override.
        Assert.Equal(80, settings.Resolve("Smelter", 20, true));
        Assert.Equal(20, settings.Resolve("smelter", 20, false));
        settings = new FuelSettings(50, "kiln=0");
        // An override of 0 restores the original 20 despite the default 50.
        Assert.Equal(20, settings.Resolve("kiln", 20, true));
        Assert.Equal(50, settings.Resolve("smelter", 20, true));
    }

    [Fact]
    public void WithOverrideKeepsTheOthers()
    {
        var settings = new FuelSettings(40, "smelter=80;kiln=10");
        // The result lists overrides sorted by name; null removes one, matching regardless of
        // case.
        Assert.Equal("blastfurnace=90;kiln=10;smelter=80", settings.WithOverride("blastfurnace", 90).Overrides);
        Assert.Equal("kiln=10", settings.WithOverride("SMELTER", null).Overrides);
    }
}
