/*
 * Replicates skylight shatter events from the host to every other client through one named custom
 * message. Tick, polled by the runner, registers the receiving handler once per NetworkManager
 * instance and clears that state whenever networking stops. BroadcastShatter plays the sequence
 * locally and then sends the same six values to each remote client. OnShatterMessage reads them
 * back in the same order and replays them.
 */
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Verdant
{
    internal static class Net
    {
        private const string MsgShatter = "zenlebex.verdant.shatter";

        private static bool _registered;
        private static NetworkManager _nm;

        public static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        public static void Tick()
        {
            NetworkManager n = NetworkManager.Singleton;
            // While networking is down, the cached state is cleared so that the next session
            // registers again.
            if (n == null || !n.IsListening || n.CustomMessagingManager == null)
            {
                _registered = false;
                _nm = null;
                return;
            }
            // Registration is skipped only for the same manager instance, so a new NetworkManager
            // gets the handler again.
            if (_registered && n == _nm) return;
            // Only clients need the handler, because the host plays its sequence directly in
            // BroadcastShatter; the host is still marked as registered.
            if (!n.IsServer)
                n.CustomMessagingManager.RegisterNamedMessageHandler(MsgShatter, OnShatterMessage);
            _registered = true;
            _nm = n;
        }

        public static void BroadcastShatter(Vector3 groundPos, Vector3 roofPos, float telegraphSec, float radius, int damage, int seed)
        {
            // The sequence plays locally for any caller, but only a listening server goes on to
            // send it.
            SkylightHazard.SpawnLocalSequence(groundPos, roofPos, telegraphSec, radius, damage, seed);
            NetworkManager n = NetworkManager.Singleton;
            if (n == null || !n.IsServer || n.CustomMessagingManager == null)
                return;
            foreach (ulong cid in n.ConnectedClientsIds)
            {
                // The host's own client id is skipped because the local call above already played
                // it.
                if (cid == NetworkManager.ServerClientId) continue;
                using FastBufferWriter w = new FastBufferWriter(64, Allocator.Temp);
                w.WriteValueSafe(ref groundPos);
                w.WriteValueSafe(ref roofPos);
                w.WriteValueSafe(ref telegraphSec);
                w.WriteValueSafe(ref radius);
                w.WriteValueSafe(ref damage);
                w.WriteValueSafe(ref seed);
                n.CustomMessagingManager.SendNamedMessage(MsgShatter, cid, w);
            }
        }

        private static void OnShatterMessage(ulong senderClientId, FastBufferReader reader)
        {
            // Messages from anyone other than the server are ignored.
            if (senderClientId != NetworkManager.ServerClientId) return;
            // The read order must match the write order in BroadcastShatter, or the fields are
            // misread.
            reader.ReadValueSafe(out Vector3 groundPos);
            reader.ReadValueSafe(out Vector3 roofPos);
            reader.ReadValueSafe(out float telegraphSec);
            reader.ReadValueSafe(out float radius);
            reader.ReadValueSafe(out int damage);
            reader.ReadValueSafe(out int seed);
            SkylightHazard.SpawnLocalSequence(groundPos, roofPos, telegraphSec, radius, damage, seed);
        }
    }
}
