/*
 * Keeps fuel settings in agreement between a server and its clients over named RPCs, and turns
 * console commands into setting changes. The server applies its configured settings when a session
 * starts and answers client queries with a state packet. On each accepted admin command it saves,
 * applies, raises a revision and pushes the new state to every ready peer. Clients poll the server
 * peer until state arrives, then decode and apply it. They forward change commands as text and
 * print the server's reply in the terminal that issued the last command. Update, called each frame
 * by the plugin, detects session changes, registers handlers on new peers and drives polling.
 */
namespace FuelCapacity;

using System;
using System.Collections.Generic;
using System.Linq;
using FuelCapacity.Core;
using UnityEngine;

internal sealed class CapacityNetwork
{
    private const string Query = "FuelCapacity_Query_v1";
    private const string Request = "FuelCapacity_Command_v1";
    private const string State = "FuelCapacity_State_v1";
    private const string Reply = "FuelCapacity_Reply_v1";
    private readonly Plugin plugin;
    private ZNet? session;
    private FuelSettings? effective;
    private Terminal? output;
    private float nextTick;
    private float nextQuery;
    private float nextPrune;
    /// <summary>
    /// Server-side counter sent in each state packet; it is raised once per applied change and
    /// reset by Stop.
    /// </summary>
    private long revision;
    /// <summary>
    /// Each peer connection's handlers are registered only once; this set also decides when
    /// throttle entries are dropped.
    /// </summary>
    private readonly HashSet<ZRpc> registered = [];
    private readonly Dictionary<ZRpc, float> lastRequest = [];
    /// <summary>
    /// Starts at -1 so the first packet, whose revision starts at 0, passes the revision check in
    /// Decode.
    /// </summary>
    private long receivedRevision = -1;

    internal CapacityNetwork(Plugin plugin) => this.plugin = plugin;

    /// <summary>
    /// Forgets everything tied to the current session and puts tracked machines back to their
    /// original capacity; used both on plugin shutdown and when a new session instance appears.
    /// </summary>
    internal void Stop()
    {
        this.session = null;
        this.effective = null;
        this.registered.Clear();
        this.lastRequest.Clear();
        this.output = null;
        this.nextTick = this.nextQuery = this.nextPrune = 0;
        this.revision = 0;
        this.receivedRevision = -1;
        this.plugin.Machines.Restore();
    }

    /// <summary>
    /// Compares by reference, so any replacement of the network instance resets state. A new server
    /// applies the configured settings at once, while a client waits for a state packet.
    /// </summary>
    private void EnsureSession()
    {
        var current = ZNet.instance;
        if (ReferenceEquals(this.session, current)) return;
        this.Stop();
        this.session = current;
        if (this.session && this.session.IsServer()) this.Apply(this.plugin.Configured);
    }

    internal void Update()
    {
        this.EnsureSession();
        // Network work runs at most every 0.25 s of unscaled time, so pauses or time scaling do
        // not stall it.
        if (!this.session || Time.unscaledTime < this.nextTick) return;
        this.nextTick = Time.unscaledTime + 0.25f;
        if (Time.unscaledTime >= this.nextPrune)
        {
            this.nextPrune = Time.unscaledTime + 15.0f;
            this.plugin.Machines.Prune();
        }
        var peers = this.session.GetPeers();
        foreach (var peer in peers)
        {
            // HashSet.Add returns false for a connection already handled, which skips
            // re-registering; peers that are not ready are retried on a later tick.
            if (!peer.IsReady() || peer.m_rpc is null || !this.registered.Add(peer.m_rpc)) continue;
            peer.m_rpc.Register(Query, this.OnQuery);
            peer.m_rpc.Register<string>(Request, this.OnRequest);
            peer.m_rpc.Register<ZPackage>(State, this.OnState);
            peer.m_rpc.Register<string>(Reply, this.OnReply);
        }
        // Connections no longer among the peers are dropped, so a later connection can register
        // afresh and stale throttle times go away.
        foreach (var rpc in this.registered.Where(r => !peers.Any(p => p.m_rpc == r)).ToArray())
        {
            this.registered.Remove(rpc);
            this.lastRequest.Remove(rpc);
        }
        if (!this.session.IsServer() && Time.unscaledTime >= this.nextQuery)
        {
            // Polls every second until the first state arrives, then every 10 s to pick up
            // anything missed.
            this.nextQuery = Time.unscaledTime + (this.effective is null ? 1.0f : 10.0f);
            this.session.GetServerPeer()?.m_rpc.Invoke(Query);
        }
    }

    private void Apply(FuelSettings next)
    {
        this.effective = next;
        this.plugin.Machines.Set(next);
    }

    private ZNetPeer? Peer(ZRpc rpc) => this.session?.GetPeers().FirstOrDefault(p => p.IsReady() && p.m_rpc == rpc);

    /// <summary>
    /// Query and command requests share one timestamp per connection. A second request within 0.25
    /// s of the last accepted one is refused, and refused requests do not move the timestamp.
    /// </summary>
    private bool Throttled(ZRpc rpc)
    {
        if (this.lastRequest.TryGetValue(rpc, out var last) && Time.unscaledTime - last < 0.25f) return true;
        this.lastRequest[rpc] = Time.unscaledTime;
        return false;
    }

    /// <summary>
    /// True only on the server, for a ready peer whose socket host name is on the admin list.
    /// </summary>
    internal static bool IsAdmin(ZNetPeer? peer) => ZNet.instance && ZNet.instance.IsServer() && peer is not null && peer.IsReady() &&
        peer.m_socket is not null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());

    /// <summary>
    /// Only a client accepts, and only from its server peer's connection, so other peers cannot
    /// push state or replies.
    /// </summary>
    private bool FromServer(ZRpc rpc) => this.session && !this.session.IsServer() && this.session.GetServerPeer()?.m_rpc == rpc;

    private void OnQuery(ZRpc rpc)
    {
        if (this.session && this.session.IsServer() && this.Peer(rpc) is not null && !this.Throttled(rpc)) this.Send(rpc);
    }

    /// <summary>
    /// Checks run in order: throttle, admin rights, then length. The accepted text is split on
    /// spaces, dropping empty pieces, before Execute sees it.
    /// </summary>
    private void OnRequest(ZRpc rpc, string command)
    {
        if (!this.session || !this.session.IsServer()) return;
        var peer = this.Peer(rpc);
        if (peer is null) return;
        if (this.Throttled(rpc))
        {
            rpc.Invoke(Reply, "Please wait a moment and retry fuelcapacity.");
        }
        else if (!IsAdmin(peer))
        {
            rpc.Invoke(Reply, "Only the host or a server admin may change fuel capacity.");
        }
        else if (command is null || command.Length > 256)
        {
            rpc.Invoke(Reply, "Command is too long.");
        }
        else
        {
            rpc.Invoke(Reply, this.Execute(command.Split([' '], StringSplitOptions.RemoveEmptyEntries), peer.m_socket!.GetHostName()));
        }
    }

    private void OnReply(ZRpc rpc, string message)
    {
        // Replies longer than 4096 characters, or arriving before any command terminal was
        // recorded, are dropped.
        if (this.FromServer(rpc) && message is not null && message.Length <= 4096 && this.output) this.output!.AddString(message);
    }

    /// <summary>
    /// The field order here (format number 1, revision, capacity, override text) must match the
    /// read order in Decode.
    /// </summary>
    private void Send(ZRpc rpc)
    {
        var settings = this.effective!;
        var packet = new ZPackage();
        packet.Write(1);
        packet.Write(this.revision);
        packet.Write(settings.Capacity);
        packet.Write(settings.Overrides);
        rpc.Invoke(State, packet);
    }

    private void Publish()
    {
        foreach (var peer in this.session!.GetPeers()) if (peer.IsReady()) this.Send(peer.m_rpc);
    }

    /// <summary>
    /// A rejected or stale packet leaves the current settings and last revision in place; the
    /// revision is recorded only after Apply succeeds.
    /// </summary>
    private void OnState(ZRpc rpc, ZPackage packet)
    {
        if (!this.FromServer(rpc)) return;
        try
        {
            var settings = Decode(packet, this.receivedRevision, out var incoming);
            if (settings is null) return;
            this.Apply(settings);
            this.receivedRevision = incoming;
        }
        catch (Exception exception)
        {
            this.plugin.Warn($"Rejected fuel settings: {exception.Message}");
        }
    }

    /// <summary>
    /// Throws on a bad size, format, negative revision or leftover bytes, and the FuelSettings
    /// constructor throws on bad values. A revision below the previous one yields null: with
    /// previous 3, revision 2 is ignored while 3 is applied again, as happens on each periodic
    /// re-poll.
    /// </summary>
    internal static FuelSettings? Decode(ZPackage? packet, long previous, out long incoming)
    {
        if (packet is null || packet.Size() > 16384) throw new ArgumentException("Invalid settings packet size.");
        if (packet.ReadInt() != 1) throw new ArgumentException("Unsupported settings version.");
        incoming = packet.ReadLong();
        if (incoming < 0) throw new ArgumentException("Invalid settings revision.");
        var settings = new FuelSettings(packet.ReadInt(), packet.ReadString());
        if (packet.GetPos() != packet.Size()) throw new ArgumentException("Trailing settings data.");
        return incoming < previous ? null : settings;
    }

    /// <summary>
    /// Status and list are answered locally on any side. Other subcommands run directly on the
    /// server host, or are sent to the server as one space-joined string once a client has
    /// settings. The terminal is kept so a later server reply can be printed there.
    /// </summary>
    internal void Command(string[] input, Terminal terminal)
    {
        this.EnsureSession();
        this.output = terminal;
        // The first element is the command name itself.
        var args = input.Skip(1).ToArray();
        if (args.Length is 0 || args.Length == 1 && args[0].Equals("status", StringComparison.OrdinalIgnoreCase)) terminal.AddString(this.effective?.ToString() ?? "Join a world; waiting for server fuel settings.");
        else if (args.Length == 1 && args[0].Equals("list", StringComparison.OrdinalIgnoreCase))
        {
            var loaded = this.plugin.Machines.List();
            terminal.AddString(loaded.Length == 0 ? "No fuel-fed production units loaded nearby." : loaded);
        }
        else if (!this.session) terminal.AddString("Join a world first.");
        else if (this.session.IsServer()) terminal.AddString(this.Execute(args, "local host/console"));
        else if (this.effective is null) terminal.AddString("Waiting for the server's fuel settings. The server must have this mod.");
        else
        {
            var command = string.Join(" ", args);
            if (command.Length > 256) terminal.AddString("Command is too long.");
            else this.session.GetServerPeer()?.m_rpc.Invoke(Request, command);
        }
    }

    /// <summary>
    /// Builds the next settings from the subcommand: reload rereads the config file, a single
    /// number replaces the default while keeping overrides, and set and reset add or remove one
    /// prefab override. Any exception from parsing, validation or saving is logged and returned as
    /// text, and then nothing is applied or published.
    /// </summary>
    private string Execute(string[] args, string actor)
    {
        try
        {
            FuelSettings next;
            if (args.Length == 1 && args[0].Equals("reload", StringComparison.OrdinalIgnoreCase)) next = this.plugin.Reload();
            else if (args.Length == 1 && FuelSettings.TryCapacity(args[0], out var capacity)) next = new FuelSettings(capacity, this.effective!.Overrides);
            else if (args.Length == 3 && args[0].Equals("set", StringComparison.OrdinalIgnoreCase) && FuelSettings.TryCapacity(args[2], out capacity)) next = this.effective!.WithOverride(args[1], capacity);
            else if (args.Length == 2 && args[0].Equals("reset", StringComparison.OrdinalIgnoreCase)) next = this.effective!.WithOverride(args[1], null);
            else return "Usage: fuelcapacity <0–100000> | set <prefab> <0–100000> | reset <prefab> | reload | status | list";
            // Reload already took its values from the file, so only other changes are written
            // back. Saving before Apply means a failed write leaves the running settings
            // untouched.
            if (!args[0].Equals("reload", StringComparison.OrdinalIgnoreCase)) this.plugin.Save(next);
            this.Apply(next);
            // The raised revision makes clients accept this state over any packet with a lower
            // revision.
            ++this.revision;
            this.Publish();
            this.plugin.Audit($"Fuel settings changed by {actor}: {next}");
            return $"{next} Applied to loaded units; settings persist in the server config.";
        }
        catch (Exception exception)
        {
            this.plugin.Warn($"Fuel config change failed: {exception.Message}");
            return $"Fuel config change failed: {exception.Message}";
        }
    }
}
