// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): the network manager, named messages, buffers and
// network objects, with no transport. A manager keeps what it sends (name, client, bytes), and Receive hands
// it a message from a sender, which reaches the registered handler: one process plays the host, then a client.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkConfig NetworkConfig { get; } = new NetworkConfig();

        private void Awake() => Singleton = this;

        public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.Prefabs.Add(new NetworkPrefab { Prefab = prefab });

        public bool StartHost()
        {
            Listen(true, ServerClientId);
            ConnectedClientsIds.Add(ServerClientId);
            return true;
        }

        // Connected at once as the given client: there is no transport to wait on.
        public bool StartClient(ulong clientId)
        {
            Listen(false, clientId);
            return true;
        }

        public void Shutdown()
        {
            IsServer = IsListening = IsConnectedClient = false;
            CustomMessagingManager = null;
            ConnectedClientsIds.Clear();
        }

        private void Listen(bool server, ulong id)
        {
            IsServer = server;
            IsListening = IsConnectedClient = true;
            LocalClientId = id;
            CustomMessagingManager = new CustomMessagingManager();
        }
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs { get; } = new NetworkPrefabs();
    }

    public class NetworkPrefabs
    {
        public List<NetworkPrefab> Prefabs { get; } = new List<NetworkPrefab>();
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        public List<(string Name, ulong ClientId, byte[] Bytes)> Sent { get; } = new List<(string, ulong, byte[])>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream)
        {
            Sent.Add((messageName, clientId, messageStream.ToArray()));
            Console.WriteLine($"[Netcode] sent {messageName} to client {clientId} ({messageStream.Length} bytes)");
        }

        // A message from a sender arriving here; one with no handler is dropped.
        public void Receive(string messageName, ulong senderClientId, byte[] bytes)
        {
            if (_handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler))
                handler(senderClientId, new FastBufferReader(bytes));
        }
    }

    public class FastBufferWriter : IDisposable
    {
        private readonly List<byte> _bytes = new List<byte>();
        private readonly int _maxSize;

        /// <summary>
        /// The Allocator argument is ignored and the bytes live in a managed list, whereas
        /// Netcode's writer allocates native memory with that allocator.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { _maxSize = Math.Max(size, maxSize); }

        public int Length => _bytes.Count;

        public void WriteValueSafe<T>(ref T value) where T : unmanaged
        {
            ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref value, 1));
            if (_bytes.Count + bytes.Length > _maxSize) throw new OverflowException("Writing past the end of the buffer");
            _bytes.AddRange(bytes.ToArray());
        }

        public byte[] ToArray() => _bytes.ToArray();

        /// <summary>
        /// Dispose releases nothing in this stub; Netcode's writer frees its native buffer here.
        /// </summary>
        public void Dispose() { }
    }

    public class FastBufferReader
    {
        private readonly byte[] _bytes;

        public FastBufferReader(byte[] bytes) { _bytes = bytes; }

        public int Position { get; private set; }
        public int Length => _bytes.Length;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (Position + size > Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(_bytes.AsSpan(Position, size));
            Position += size;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
#pragma warning disable CS0649 // set through reflection, as the game's prefab builders do
        private uint GlobalObjectIdHash;
#pragma warning restore CS0649

        public bool IsSpawned { get; private set; }

        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) throw new InvalidOperationException("Only the server can spawn NetworkObjects");
            // Spawning in this stub only marks the object and prints it; Netcode also gives the
            // object a network id and replicates it to connected clients.
            IsSpawned = true;
            Console.WriteLine($"[Netcode] spawned {name} (prefab hash {GlobalObjectIdHash})");
        }
    }
}
