[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FuelCapacity.Tests;

using System;
using System.IO;
using System.Linq;
using System.Threading;
using FuelCapacity.Example;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Each test has its own game folder and its own run of the example's host, one test at a time: the
/// plug-in, the world session and the patch are process-wide.
/// </summary>
public abstract class GameTest : IDisposable
{
    private readonly TextWriter stdout = Console.Out;
    private readonly StringWriter output = new();
    protected Game Game = null!;

    protected GameTest()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Console.SetOut(this.output);
    }

    protected static string ConfigPath => Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
    protected string Printed => this.output.ToString();
    protected int[] Capacities => [.. this.Game.Machines.Select(m => m.m_maxFuel)];

    /// <summary>
    /// Runs one frame with the typed lines and returns what it printed.
    /// </summary>
    protected string Run(params string[] typed)
    {
        var start = this.output.GetStringBuilder().Length;
        this.Game.Frame(typed);
        return this.Printed[start..];
    }

    /// <summary>
    /// Runs frames, and the other side's, until the condition holds; fails after 3 seconds.
    /// </summary>
    protected void Until(Func<bool> condition, Action? other = null)
    {
        var end = DateTime.UtcNow.AddSeconds(3);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "Timed out.");
            this.Game.Frame();
            other?.Invoke();
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        if (this.Game is not null) Object.Destroy(this.Game.Loader);
        if (ZNet.instance) Object.Destroy(ZNet.instance.gameObject);
        Console.SetOut(this.stdout);
    }
}
