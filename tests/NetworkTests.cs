namespace FuelCapacity.Tests;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using FuelCapacity.Example;
using Xunit;

/// <summary>
/// The example runs one side of a world; the test plays the other over the stand-in network.
/// </summary>
public sealed class NetworkTests : GameTest
{
    private readonly List<string> replies = [];
    private ZPackage? state;
    private ISocket? serverSocket;

    /// <summary>
    /// Layout: version, revision, default capacity, then strings. Rewrapping the bytes gives a
    /// package that is read from its start.
    /// </summary>
    private static ZPackage State(int version, long revision, int capacity, params string[] data)
    {
        var packet = new ZPackage();
        packet.Write(version);
        packet.Write(revision);
        packet.Write(capacity);
        foreach (var text in data) packet.Write(text);
        return new ZPackage(packet.GetArray());
    }

    /// <summary>
    /// The example as a client; the test is its server and answers every query with capacity 70.
    /// </summary>
    private ZRpc Serve()
    {
        // The Game constructor connects at once, so AcceptTcpClient takes that pending connection.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        this.Game = new Game(["client", $"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}"]);
        this.serverSocket = new ZSocket(listener.AcceptTcpClient());
        listener.Stop();
        var server = new ZRpc(this.serverSocket);
        // Answers with version 1, revision 1, default 70 and a smelter override of 80.
        server.Register("FuelCapacity_Query_v1", rpc => rpc.Invoke("FuelCapacity_State_v1", State(1, 1, 70, "smelter=80")));
        server.Register<string>("FuelCapacity_Command_v1", (rpc, command) => rpc.Invoke("FuelCapacity_Reply_v1", "Server ran: " + command));
        return server;
    }

    /// <summary>
    /// The example as a server with these admins; the test is its client, once the server has taken it.
    /// </summary>
    private ZRpc Join(params string[] admins)
    {
        // Opening and closing a listener on port 0 finds a free port for the example's server.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        this.Game = new Game(["server", port.ToString(), .. admins]);
        var client = new ZRpc(new ZSocket(new TcpClient("127.0.0.1", port)));
        client.Register<string>("FuelCapacity_Reply_v1", (_, reply) => this.replies.Add(reply));
        client.Register<ZPackage>("FuelCapacity_State_v1", (_, packet) => this.state = packet);
        var ready = DateTime.UtcNow.AddSeconds(0.6);
        // During these frames the server's ZNet.Update accepts the pending connection as a peer.
        this.Until(() => DateTime.UtcNow > ready);
        return client;
    }

    [Fact]
    public void ClientAppliesTheServerSettings()
    {
        var server = this.Serve();
        // No server calls have run yet, so no settings have arrived.
        Assert.Contains("Join a world; waiting for server fuel settings.", this.Run("fuelcapacity status"));
        this.Until(() => this.Capacities[0] == 80, server.Update);
        // Smelters take their override 80, the blast furnace the server's default 70, and the kiln
        // keeps 20.
        Assert.Equal([80, 80, 70, 20], this.Capacities);
        Assert.Contains("Default fuel capacity: 70 (0 = original). Overrides: smelter=80", this.Run("fuelcapacity status"));
        Assert.Contains("smelter: 80 fuel (original 20, 2 loaded)", this.Run("fuelcapacity list"));
    }

    [Fact]
    public void ClientSendsChangesToTheServer()
    {
        var server = this.Serve();
        this.Until(() => this.Capacities[0] == 80, server.Update);
        this.Run("fuelcapacity set kiln 5");
        // The command goes to the server without its first word, and the server's reply is printed
        // on the client.
        this.Until(() => this.Printed.Contains("Server ran: set kiln 5\n"), server.Update);
    }

    [Fact]
    public void ClientWaitsForTheServerSettings()
    {
        this.Serve();
        // The server side never runs its calls here, so the query goes unanswered.
        Assert.Contains("Waiting for the server's fuel settings. The server must have this mod.", this.Run("fuelcapacity 70"));
    }

    [Fact]
    public void ClientLeavingTheWorldRestoresItsMachines()
    {
        var server = this.Serve();
        this.Until(() => this.Capacities[0] == 80, server.Update);
        // Closing the server's end makes the client's socket report disconnected, and ZNet.Update
        // then destroys the session.
        this.serverSocket!.Close();
        this.Until(() => !ZNet.instance);
        Assert.Equal([20, 20, 20, 20], this.Capacities);
        Assert.Contains("Join a world first.", this.Run("fuelcapacity 70"));
    }

    [Fact]
    public void AdminChangesApplySaveAndReachClients()
    {
        var client = this.Join("127.0.0.1");
        client.Invoke("FuelCapacity_Command_v1", "70");
        this.Until(() => this.replies.Count > 0, client.Update);
        Assert.StartsWith("Default fuel capacity: 70 (0 = original).", this.replies[0]);
        // With 0 as the last known revision the state is accepted at revision 1.
        Assert.Equal(70, CapacityNetwork.Decode(this.state, 0, out var revision)!.Capacity);
        Assert.Equal(1, revision);
        Assert.Equal([70, 70, 70, 20], this.Capacities);
        Assert.Contains("Capacity = 70\n", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void OthersMayNotChangeSettings()
    {
        var client = this.Join();
        client.Invoke("FuelCapacity_Command_v1", "70");
        this.Until(() => this.replies.Count > 0, client.Update);
        // No admins were named, so this client is refused.
        Assert.Equal(["Only the host or a server admin may change fuel capacity."], this.replies);
        Assert.Equal([40, 40, 40, 20], this.Capacities);
    }

    [Fact]
    public void ThrottlesASecondCommand()
    {
        var client = this.Join("127.0.0.1");
        client.Invoke("FuelCapacity_Command_v1", "70");
        // Sent back to back, the second arrives too soon and only the first takes effect.
        client.Invoke("FuelCapacity_Command_v1", "80");
        this.Until(() => this.replies.Count > 1, client.Update);
        Assert.Equal("Please wait a moment and retry fuelcapacity.", this.replies[1]);
        Assert.Equal([70, 70, 70, 20], this.Capacities);
    }

    [Fact]
    public void DecodeRejectsBadPackets()
    {
        // Rejected: version 2, a negative revision, and a trailing extra string.
        Assert.Throws<ArgumentException>(() => CapacityNetwork.Decode(State(2, 1, 40, ""), -1, out _));
        Assert.Throws<ArgumentException>(() => CapacityNetwork.Decode(State(1, -1, 40, ""), -1, out _));
        Assert.Throws<ArgumentException>(() => CapacityNetwork.Decode(State(1, 1, 40, "", "more"), -1, out _));
        // A revision below the known one yields null; an equal one is accepted.
        Assert.Null(CapacityNetwork.Decode(State(1, 4, 40, ""), 5, out _));
        Assert.Equal(40, CapacityNetwork.Decode(State(1, 5, 40, ""), 5, out _)!.Capacity);
    }
}
