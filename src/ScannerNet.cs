using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ValdeVan
{
    /// <summary>
    /// The laser, synced to the other players in the lobby.
    /// Two kinds of message on one named channel: "this player turned it on/off" and "this is where
    /// this player's beam ended". Clients send to the host, which relays to everyone else over
    /// Unity.Netcode custom messages.
    /// </summary>
    public static class ScannerNet
    {
        const string Channel = "valdevan.scanner";
        const byte msgEquip = 0;
        const byte msgScan = 1;

        static CustomMessagingManager registeredOn;

        public static void EnsureRegistered()
        {
            var nm = NetworkManager.Singleton;
            // Outside a session the cached manager is forgotten, so the next session's manager
            // gets the handler registered again.
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) { registeredOn = null; return; }
            // Registers once per CustomMessagingManager instance; a new session brings a new
            // instance, which fails this check.
            if (registeredOn == nm.CustomMessagingManager) return;
            nm.CustomMessagingManager.RegisterNamedMessageHandler(Channel, OnMessage);
            registeredOn = nm.CustomMessagingManager;
        }

        /// <summary>
        /// The sender passed is the host's own id, which the relay skips anyway, so a host send
        /// reaches every client.
        /// </summary>
        public static void SendEquip(PlayerControllerB p, bool on)
            => Send(msgEquip, (int)p.playerClientId, on, Vector3.zero, false, exceptSender: NetworkManager.ServerClientId);

        public static void SendScan(PlayerControllerB p, Vector3 end, bool hit)
            => Send(msgScan, (int)p.playerClientId, true, end, hit, exceptSender: NetworkManager.ServerClientId);

        static void Send(byte type, int playerIndex, bool on, Vector3 end, bool hit, ulong exceptSender)
        {
            EnsureRegistered();
            var nm = NetworkManager.Singleton;
            if (registeredOn == null || nm == null) return;
            // 32 bytes covers the payload: 1 + 4 + 1 + 12 + 1 = 19 bytes.
            var w = new FastBufferWriter(32, Allocator.Temp);
            try
            {
                // Field order must match the reads in OnMessage exactly.
                w.WriteValueSafe(in type);
                w.WriteValueSafe(in playerIndex);
                w.WriteValueSafe(in on);
                w.WriteValueSafe(in end);
                w.WriteValueSafe(in hit);

                SendToLobby(nm, Channel, w, exceptSender);
            }
            finally { w.Dispose(); }
        }

        /// <summary>
        /// The host sends to every client but itself and exceptSender, a client to the host. SoundNet
        /// sends its messages this way too.
        /// </summary>
        internal static void SendToLobby(NetworkManager nm, string channel, FastBufferWriter w, ulong exceptSender)
        {
            if (nm.IsServer)
            {
                // relay to every client except the host and the one who sent it
                var targets = new List<ulong>();
                foreach (ulong cid in nm.ConnectedClientsIds)
                    if (cid != NetworkManager.ServerClientId && cid != exceptSender) targets.Add(cid);
                if (targets.Count > 0)
                    nm.CustomMessagingManager.SendNamedMessage(channel, targets, w,
                        NetworkDelivery.ReliableFragmentedSequenced);
            }
            else
            {
                nm.CustomMessagingManager.SendNamedMessage(channel, NetworkManager.ServerClientId, w,
                    NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        static void OnMessage(ulong sender, FastBufferReader r)
        {
            // Same order Send writes; changing one side breaks every message.
            r.ReadValueSafe(out byte type);
            r.ReadValueSafe(out int playerIndex);
            r.ReadValueSafe(out bool on);
            r.ReadValueSafe(out Vector3 end);
            r.ReadValueSafe(out bool hit);

            var round = StartOfRound.Instance;
            if (round == null || ScannerManager.Instance == null) return;
            // The index comes off the wire, so anything outside the player array is dropped.
            if (playerIndex < 0 || playerIndex >= round.allPlayerScripts.Length) return;
            var player = round.allPlayerScripts[playerIndex];
            // The local player's own equip/scan already happened here; applying it again would double everything.
            if (player == null || player == GameNetworkManager.Instance?.localPlayerController) return;

            if (type == msgEquip) ScannerManager.Instance.SetEquipped(player, on, send: false);
            else ScannerManager.Instance.ShowScan(player, end, hit);

            // The server re-sends client messages to everyone else, so clients don't relay.
            var nm = NetworkManager.Singleton;
            // Relays after applying locally, excluding the sender so it never gets its own message
            // back.
            if (nm != null && nm.IsServer) Send(type, playerIndex, on, end, hit, exceptSender: sender);
        }
    }
}
