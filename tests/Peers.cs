// Other processes of the lobby, in this one: the plugin's process hosts (or joins) over loopback,
// and each peer is a bare Netcode client that records the plugin's messages and sends its own.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ValdeVan.Tests;

/// <summary>
/// One client connected to the process under test; Join turns what arrives on the two named
/// channels into text lines that the tests compare.
/// </summary>
internal sealed class Peer
{
    /// <summary>
    /// Every joined peer, so that CloseAll can shut them all down; the manager started by Host is
    /// not kept here.
    /// </summary>
    private static readonly List<Peer> open = new();
    public readonly NetworkManager Net = new();
    public readonly List<string> Sounds = new(), Scans = new();

    /// <summary>
    /// Returns a loopback port the system reported free; with asHost false only the port is found
    /// and nothing is started on it.
    /// </summary>
    public static int Host(bool asHost = true)
    {
        // Port 0 lets the system choose an unused port, and the listener is stopped at once so the
        // host can bind that port itself.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        if (asHost) Assert(new NetworkManager().StartHost(port));
        return port;
    }

    public static Peer Join(int port)
    {
        var peer = new Peer();
        Assert(peer.Net.StartClient(port));
        open.Add(peer);
        // Reads the fields in the order SendSound writes them, a byte then three ints, giving
        // lines such as 'from 0: kind 0 player 0 model 6 clip 2'.
        peer.Net.CustomMessagingManager.RegisterNamedMessageHandler("valdevan.sounds", (from, r) =>
        {
            r.ReadValueSafe(out byte kind);
            r.ReadValueSafe(out int player);
            r.ReadValueSafe(out int model);
            r.ReadValueSafe(out int clip);
            peer.Sounds.Add($"from {from}: kind {kind} player {player} model {model} clip {clip}");
        });
        peer.Net.CustomMessagingManager.RegisterNamedMessageHandler("valdevan.scanner", (from, r) =>
        {
            r.ReadValueSafe(out byte type);
            r.ReadValueSafe(out int player);
            r.ReadValueSafe(out bool on);
            r.ReadValueSafe(out Vector3 end);
            r.ReadValueSafe(out bool hit);
            // Type 0 is an equip message and shows only on or off; any other type is a scan and
            // shows its end point and hit or miss, with the on flag left out.
            peer.Scans.Add($"from {from}: {(type == 0 ? "equip" : "scan")} player {player} {(type == 0 ? on ? "on" : "off" : end + (hit ? " hit" : " miss"))}");
        });
        return peer;
    }

    public static void CloseAll()
    {
        foreach (Peer p in open) p.Net.Shutdown();
        open.Clear();
    }

    public void SendSound(byte kind, int player, int model, int clip) => Send("valdevan.sounds", w =>
    {
        w.WriteValueSafe(in kind);
        w.WriteValueSafe(in player);
        w.WriteValueSafe(in model);
        w.WriteValueSafe(in clip);
    });

    public void SendScan(byte type, int player, bool on, Vector3 end, bool hit) => Send("valdevan.scanner", w =>
    {
        w.WriteValueSafe(in type);
        w.WriteValueSafe(in player);
        w.WriteValueSafe(in on);
        w.WriteValueSafe(in end);
        w.WriteValueSafe(in hit);
    });

    /// <summary>
    /// Builds one message and sends it to the server id, the host process, which decides whether to
    /// relay it.
    /// </summary>
    private void Send(string channel, Action<FastBufferWriter> write)
    {
        // 32 bytes fit either payload: 13 bytes for a sound and 19 for a scan.
        var w = new FastBufferWriter(32, Allocator.Temp);
        write(w);
        Net.CustomMessagingManager.SendNamedMessage(channel, NetworkManager.ServerClientId, w);
        w.Dispose();
    }

    private static void Assert(bool started)
    {
        if (!started) throw new InvalidOperationException("could not start on loopback");
    }
}
