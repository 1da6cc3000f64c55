// The host's part and no more, on the stand-ins in stubs/: loads the plug-in as the loader does,
// starts the world session and scene, spawns the world's machines, then runs frames with each typed
// line run in the console. Run it from the game's folder, which holds BepInEx/config/.
namespace FuelCapacity.Example;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed class Game
{
    public readonly GameObject Loader = new("BepInEx_Manager");
    public readonly Terminal Terminal = new GameObject("Console").AddComponent<Terminal>();
    public readonly List<Smelter> Machines = [];

    /// <summary>
    /// "server PORT [ADMIN...]" or "client HOST:PORT".
    /// </summary>
    public Game(string[] args)
    {
        this.Loader.AddComponent<Plugin>();
        var session = new GameObject("_ZNet").AddComponent<ZNet>();
        var colon = args[1].LastIndexOf(':');
        if (args[0] == "server") session.StartServer(int.Parse(args[1]), args[2..]);
        else session.Connect(args[1][..colon], int.Parse(args[1][(colon + 1)..]));
        var scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(new[] { "smelter", "blastfurnace", "kiln" }.Select(name => new GameObject(name)));
        var coal = Item("Coal", "$item_coal");
        var wood = Item("Wood", "$item_wood");
        foreach (var (prefab, fuel) in new[] { ("smelter", coal), ("smelter", coal), ("blastfurnace", coal), ("kiln", wood) }) this.Spawn(prefab, fuel);
    }

    private static ItemDrop Item(string name, string sharedName)
    {
        var item = new GameObject(name).AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = sharedName;
        return item;
    }

    /// <summary>
    /// As the engine instantiates a prefab: fields are set before Awake runs.
    /// </summary>
    private void Spawn(string prefab, ItemDrop fuel)
    {
        var piece = new GameObject(prefab + "(Clone)");
        piece.SetActive(false);
        piece.AddComponent<ZNetView>().m_zdo = new ZDO(prefab.GetStableHashCode());
        var machine = piece.AddComponent<Smelter>();
        machine.m_fuelItem = fuel;
        machine.m_maxFuel = 20;
        piece.SetActive(true);
        this.Machines.Add(machine);
    }

    public void Frame(params IEnumerable<string> typed)
    {
        if (ZNet.instance) ZNet.instance.gameObject.SendMessage("Update");
        this.Loader.SendMessage("Update");
        foreach (var line in typed) this.Terminal.TryRunCommand(line);
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 2 || args[0] is not ("server" or "client"))
        {
            Console.Error.WriteLine("Usage: server PORT [ADMIN...] | client HOST:PORT");
            return 2;
        }
        var game = new Game(args);
        var typed = new ConcurrentQueue<string>();
        var ended = false;
        new Thread(() =>
        {
            while (Console.ReadLine() is { } line) typed.Enqueue(line);
            ended = true;
        }) { IsBackground = true }.Start();
        while (!ended || !typed.IsEmpty)
        {
            var lines = new List<string>();
            while (typed.TryDequeue(out var line)) lines.Add(line);
            game.Frame(lines);
            Thread.Sleep(20);
        }
        Object.Destroy(game.Loader);
        return 0;
    }
}
