using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;

namespace ValdeVan;

/// <summary>
/// The spawn and death sounds, synced to the other players in the lobby.
/// One kind of message on its own named channel: "play this sound (kind, model index, clip index)
/// for this player". Clients send to the host, which relays to everyone else over Unity.Netcode
/// custom messages; each receiver plays its own copy of that clip.
/// </summary>
public static class SoundNet
{
    const string Channel = "valdevan.sounds";

    static CustomMessagingManager registeredOn;

    public static void EnsureRegistered()
    {
        var nm = NetworkManager.Singleton;
        // Outside a session the cached manager is forgotten, so the next session's manager gets
        // the handler registered again.
        if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) { registeredOn = null; return; }
        if (registeredOn == nm.CustomMessagingManager) return;
        nm.CustomMessagingManager.RegisterNamedMessageHandler(Channel, OnMessage);
        registeredOn = nm.CustomMessagingManager;
    }

    /// <summary>
    /// The sender passed is the host's own id, which the relay skips anyway, so a host send
    /// reaches every client.
    /// </summary>
    public static void Send(byte kind, PlayerControllerB p, int modelIndex, int clipIndex)
        => Send(kind, (int)p.playerClientId, modelIndex, clipIndex, exceptSender: NetworkManager.ServerClientId);

    static void Send(byte kind, int playerIndex, int modelIndex, int clipIndex, ulong exceptSender)
    {
        EnsureRegistered();
        var nm = NetworkManager.Singleton;
        if (registeredOn == null || nm == null) return;
        // 16 bytes covers the payload: 1 + 4 + 4 + 4 = 13 bytes.
        var w = new FastBufferWriter(16, Allocator.Temp);
        try
        {
            // Field order must match the reads in OnMessage exactly.
            w.WriteValueSafe(in kind);
            w.WriteValueSafe(in playerIndex);
            w.WriteValueSafe(in modelIndex);
            w.WriteValueSafe(in clipIndex);

            ScannerNet.SendToLobby(nm, Channel, w, exceptSender);
        }
        finally { w.Dispose(); }
    }

    static void OnMessage(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out byte kind);
        r.ReadValueSafe(out int playerIndex);
        r.ReadValueSafe(out int modelIndex);
        r.ReadValueSafe(out int clipIndex);

        var round = StartOfRound.Instance;
        if (round == null) return;
        // The index comes off the wire, so anything outside the player array is dropped; PlayLocal
        // drops model and clip indices it doesn't have.
        if (playerIndex < 0 || playerIndex >= round.allPlayerScripts.Length) return;
        var player = round.allPlayerScripts[playerIndex];
        // The local player's own sound already played here.
        if (player == null || player == GameNetworkManager.Instance?.localPlayerController) return;

        SpawnSounds.PlayLocal(kind, player, modelIndex, clipIndex);

        // The server re-sends client messages to everyone else, excluding the sender.
        var nm = NetworkManager.Singleton;
        if (nm != null && nm.IsServer) Send(kind, playerIndex, modelIndex, clipIndex, exceptSender: sender);
    }
}
