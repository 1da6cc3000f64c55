// Stand-in for the game: its smelters and items, the console, the world scene and session, and its
// network, which carries RPCs over TCP between runs on this machine. No world, gameplay or rendering:
// example/ spawns the pieces and runs the frames.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    public int m_maxFuel;
    public ItemDrop m_fuelItem = null!;

    /// <summary>
    /// The game sets the machine up here; in this stand-in it is only the point that plug-ins patch.
    /// </summary>
    private void Awake()
    {
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();

        public class SharedData
        {
            public string m_name = "";
        }
    }
}

public static class StringExtensionMethods
{
    /// <summary>
    /// The same number for the same text in every run, unlike string.GetHashCode.
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        var hash = 5381;
        foreach (var c in text) hash = hash * 33 ^ c;
        return hash;
    }
}

public class ZDO(int prefab)
{
    public int GetPrefab() => prefab;
}

public class ZNetView : MonoBehaviour
{
    public ZDO? m_zdo;
    public bool IsValid() => this.m_zdo is not null;
    public ZDO GetZDO() => this.m_zdo!;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance = null!;
    public readonly List<GameObject> m_prefabs = [];
    private void Awake() => instance = this;
    public GameObject? GetPrefab(int hash) => this.m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
}

public class Terminal : MonoBehaviour
{
    private static readonly Dictionary<string, ConsoleCommand> Commands = [];

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public void AddString(string text) => Console.WriteLine(text);

    /// <summary>
    /// Runs a typed line as the console does on Enter: the first word names the command.
    /// </summary>
    public void TryRunCommand(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (Commands.TryGetValue(words[0], out var command)) command.Action(new ConsoleEventArgs(words, this));
        else this.AddString($"Unknown command: {words[0]}");
    }

    public class ConsoleCommand
    {
        internal readonly ConsoleEvent Action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            this.Action = action;
            Commands[command] = this;
        }
    }

    public class ConsoleEventArgs(string[] args, Terminal context)
    {
        public string[] Args { get; } = args;
        public Terminal Context { get; } = context;
    }
}

public class ZPackage
{
    private readonly MemoryStream stream = new();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage()
    {
        this.writer = new BinaryWriter(this.stream);
        this.reader = new BinaryReader(this.stream);
    }

    /// <summary>
    /// A received package, read from its start.
    /// </summary>
    public ZPackage(byte[] data) : this()
    {
        this.stream.Write(data);
        this.stream.Position = 0;
    }

    public void Write(int value) => this.writer.Write(value);
    public void Write(long value) => this.writer.Write(value);
    public void Write(string value) => this.writer.Write(value);

    public void Write(ZPackage package)
    {
        var data = package.GetArray();
        this.writer.Write(data.Length);
        this.writer.Write(data);
    }

    public int ReadInt() => this.reader.ReadInt32();
    public long ReadLong() => this.reader.ReadInt64();
    public string ReadString() => this.reader.ReadString();
    public ZPackage ReadPackage() => new(this.reader.ReadBytes(this.reader.ReadInt32()));
    public int Size() => (int)this.stream.Length;
    public int GetPos() => (int)this.stream.Position;
    public byte[] GetArray() => this.stream.ToArray();
}

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage package);
    ZPackage? Recv();
    string GetHostName();
    void Close();
}

/// <summary>
/// One TCP connection carrying whole packages, each behind its length; a thread reads them as they come.
/// </summary>
public class ZSocket : ISocket
{
    private readonly TcpClient client;
    private readonly string hostName;
    private readonly ConcurrentQueue<ZPackage> received = new();
    private volatile bool connected = true;

    public ZSocket(TcpClient client)
    {
        this.client = client;
        this.hostName = ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString();
        new Thread(this.Receive) { IsBackground = true }.Start();
    }

    private void Receive()
    {
        try
        {
            var input = new BinaryReader(this.client.GetStream());
            while (true) this.received.Enqueue(new ZPackage(input.ReadBytes(input.ReadInt32())));
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException)
        {
            this.connected = false;
        }
    }

    public bool IsConnected() => this.connected;

    public void Send(ZPackage package)
    {
        var data = package.GetArray();
        try { this.client.GetStream().Write([.. BitConverter.GetBytes(data.Length), .. data]); }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException) { this.connected = false; }
    }

    public ZPackage? Recv() => this.received.TryDequeue(out var package) ? package : null;
    public string GetHostName() => this.hostName;

    public void Close()
    {
        this.connected = false;
        this.client.Close();
    }
}

public class ZRpc(ISocket socket)
{
    private readonly Dictionary<string, Action<ZPackage>> handlers = [];

    public class RpcMethod
    {
        public delegate void Method(ZRpc rpc);
    }

    public void Register(string name, RpcMethod.Method method) => this.handlers[name] = _ => method(this);

    /// <summary>
    /// For a string or ZPackage argument.
    /// </summary>
    public void Register<T>(string name, Action<ZRpc, T> method) =>
        this.handlers[name] = package => method(this, (T)(typeof(T) == typeof(ZPackage) ? package.ReadPackage() : (object)package.ReadString()));

    public void Invoke(string name, params object[] parameters)
    {
        var package = new ZPackage();
        package.Write(name);
        foreach (var parameter in parameters)
        {
            if (parameter is ZPackage argument) package.Write(argument);
            else package.Write((string)parameter);
        }
        socket.Send(package);
    }

    /// <summary>
    /// Runs the calls received since the last frame; a call with no handler registered is dropped.
    /// </summary>
    public void Update()
    {
        while (socket.Recv() is { } package) if (this.handlers.TryGetValue(package.ReadString(), out var handler)) handler(package);
    }
}

public class ZNetPeer(ISocket socket)
{
    public ISocket m_socket = socket;
    public ZRpc m_rpc = new(socket);
    public bool IsReady() => this.m_socket.IsConnected();
}

/// <summary>
/// The world session: a server on 127.0.0.1 with its clients as peers, or a client with one peer,
/// its server.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance = null!;
    private readonly List<ZNetPeer> peers = [];
    private TcpListener? listener;
    private ZNetPeer? serverPeer;
    private HashSet<string> admins = [];

    private void Awake() => instance = this;

    public void StartServer(int port, IEnumerable<string> adminList)
    {
        this.listener = new TcpListener(IPAddress.Loopback, port);
        this.listener.Start();
        this.admins = [.. adminList];
    }

    public void Connect(string host, int port)
    {
        this.serverPeer = new ZNetPeer(new ZSocket(new TcpClient(host, port)));
        this.peers.Add(this.serverPeer);
    }

    public bool IsServer() => this.listener is not null;
    public List<ZNetPeer> GetPeers() => this.peers;
    public ZNetPeer? GetServerPeer() => this.serverPeer;
    public bool IsAdmin(string hostName) => this.admins.Contains(hostName);

    private void Update()
    {
        while (this.listener?.Pending() == true) this.peers.Add(new ZNetPeer(new ZSocket(this.listener.AcceptTcpClient())));
        foreach (var peer in this.peers.ToArray()) peer.m_rpc.Update();
        foreach (var peer in this.peers.Where(p => !p.IsReady()).ToArray())
        {
            peer.m_socket.Close();
            this.peers.Remove(peer);
        }
        // As in the game, a client whose server connection closed leaves the world.
        if (this.serverPeer is not null && !this.serverPeer.IsReady()) Destroy(this.gameObject);
    }

    private void OnDestroy()
    {
        this.listener?.Stop();
        foreach (var peer in this.peers) peer.m_socket.Close();
        if (instance == this) instance = null!;
    }
}
