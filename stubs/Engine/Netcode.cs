// Stand-in for the netcode package: a host and clients over loopback TCP, named messages, spawning from registered prefabs, ownership.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Unity.Collections;
using UnityEngine;
using StandIn;
namespace Unity.Netcode
{
    public enum NetworkDelivery { Reliable, ReliableSequenced, ReliableFragmentedSequenced, Unreliable }
    /// <summary>Fixed-capacity little-endian writer; the state sits in a class so copies of the struct share it.</summary>
    public struct FastBufferWriter : IDisposable
    {
        sealed class State { internal byte[] Data; internal int Position; }
        readonly State state;
        /// <summary>
        /// The allocator is ignored and the full max(size, maxSize) bytes are allocated at once.
        /// Capacity therefore reports the larger value, whereas Unity's Capacity is the initial
        /// size and the buffer grows toward maxSize.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { state = new State { Data = new byte[Math.Max(size, maxSize)] }; }
        public int Length => state.Position;
        public int Capacity => state.Data.Length;
        public unsafe void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            if (state.Position + sizeof(T) > state.Data.Length) throw new OverflowException("Writing past the end of the buffer");
            fixed (byte* p = &state.Data[state.Position]) *(T*)p = value;
            state.Position += sizeof(T);
        }
        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length;
            if (state.Position + size > state.Data.Length) throw new OverflowException("Writing past the end of the buffer");
            Array.Copy(value, offset, state.Data, state.Position, size); state.Position += size;
        }
        public byte[] ToArray() => state.Data.Take(state.Position).ToArray();
        public void Dispose() { }
    }
    public struct FastBufferReader : IDisposable
    {
        sealed class State { internal byte[] Data; internal int Position; }
        readonly State state;
        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0) { state = new State { Data = buffer.Skip(offset).Take(length < 0 ? buffer.Length - offset : length).ToArray() }; }
        public int Length => state.Data.Length;
        public int Position => state.Position;
        public bool TryBeginRead(int bytes) => state.Position + bytes <= state.Data.Length;
        public unsafe void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            if (!TryBeginRead(sizeof(T))) throw new OverflowException("Reading past the end of the buffer");
            fixed (byte* p = &state.Data[state.Position]) value = *(T*)p;
            state.Position += sizeof(T);
        }
        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            if (!TryBeginRead(size)) throw new OverflowException("Reading past the end of the buffer");
            Array.Copy(state.Data, state.Position, value, offset, size); state.Position += size;
        }
        public void Dispose() { }
    }
    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        readonly NetworkManager manager;
        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
        /// <summary>
        /// The delivery mode is ignored here: every message goes over the same TCP stream, reliable
        /// and in order, even when Unreliable is asked for.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var body = new MemoryStream(); var w = new BinaryWriter(body); w.Write(messageName); w.Write(messageStream.Length); w.Write(messageStream.ToArray());
            manager.Send(clientId, NetworkManager.Frame.Named, body.ToArray());
        }
        /// <summary>Hands the payload alone to the handler registered under the name.</summary>
        internal void Deliver(string name, ulong sender, byte[] payload) { if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(payload, Allocator.Temp)); }
    }
    public sealed class NetworkClient { public ulong ClientId; }
    public sealed class NetworkSpawnManager { public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>(); }
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; internal set; }
        public bool IsServer { get; private set; }
        public bool IsHost => IsServer;
        public bool IsClient => IsListening;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        /// <summary>
        /// On a client this dictionary is empty and can be read freely, where the netcode package
        /// throws when ConnectedClients is read off the server.
        /// </summary>
        public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new Dictionary<ulong, NetworkClient>();
        public IReadOnlyList<ulong> ConnectedClientsIds => ConnectedClients.Keys.ToList();
        internal enum Frame : byte { Named = 1, Welcome, Spawn, Despawn, Game }
        sealed class Link { internal TcpClient Socket; internal readonly List<byte> Pending = new List<byte>(); }
        TcpListener listener; readonly Dictionary<ulong, Link> links = new Dictionary<ulong, Link>();
        ulong nextClient = 1, nextObject = 1;
        void Awake() => Singleton = this;
        internal void StartHost(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port); listener.Start();
            Begin(true); IsConnectedClient = true; ConnectedClients[0] = new NetworkClient { ClientId = 0 };
            GameSync.Joined(0);
        }
        internal void StartClient(int port)
        {
            var socket = new TcpClient();
            for (int tries = 0; ; tries++)
            {
                try { socket.Connect(IPAddress.Loopback, port); break; }
                catch (SocketException) when (tries < 50) { System.Threading.Thread.Sleep(100); }
            }
            socket.NoDelay = true; links[ServerClientId] = new Link { Socket = socket }; Begin(false);
        }
        void Begin(bool server) { IsServer = server; IsListening = true; LocalClientId = 0; CustomMessagingManager = new CustomMessagingManager(this); }
        /// <summary>Closes every link; spawned objects go, as the session that held them has ended.</summary>
        public void Shutdown()
        {
            if (!IsListening) return;
            foreach (var link in links.Values) link.Socket.Close();
            links.Clear(); listener?.Stop(); listener = null;
            foreach (var obj in SpawnManager.SpawnedObjects.Values.ToArray()) if (obj) Destroy(obj.gameObject);
            SpawnManager.SpawnedObjects.Clear(); ConnectedClients.Clear();
            IsListening = IsConnectedClient = IsServer = false; CustomMessagingManager = null; LocalClientId = 0;
            GameSync.Ended();
        }
        internal void Send(ulong target, Frame kind, byte[] body)
        {
            if (!IsListening) return;
            if (!IsServer) target = ServerClientId;
            if (!links.TryGetValue(target, out var link)) return;
            var frame = new byte[body.Length + 5]; BitConverter.GetBytes(body.Length + 1).CopyTo(frame, 0); frame[4] = (byte)kind; body.CopyTo(frame, 5);
            try { link.Socket.GetStream().Write(frame, 0, frame.Length); } catch (IOException) { }
        }
        /// <summary>Sends a game sync message: from the host to every client but one, from a client to the host.</summary>
        internal void SendGame(byte[] body, ulong except = ulong.MaxValue)
        {
            if (!IsServer) { Send(ServerClientId, Frame.Game, body); return; }
            foreach (var id in links.Keys.ToArray()) if (id != except) Send(id, Frame.Game, body);
        }
        /// <summary>Once a frame: accepts clients, reads whole frames and acts on them in order.</summary>
        internal void Receive()
        {
            while (listener != null && listener.Pending()) Accept(listener.AcceptTcpClient());
            foreach (var pair in links.ToArray())
            {
                var socket = pair.Value.Socket;
                try
                {
                    while (socket.Available > 0) { var buffer = new byte[socket.Available]; int n = socket.GetStream().Read(buffer, 0, buffer.Length); pair.Value.Pending.AddRange(buffer.Take(n)); }
                    if (socket.Client.Poll(0, SelectMode.SelectRead) && socket.Available == 0) throw new IOException("closed");
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException) { Lost(pair.Key); continue; }
                var pending = pair.Value.Pending;
                while (IsListening && pending.Count >= 4)
                {
                    int length = BitConverter.ToInt32(pending.GetRange(0, 4).ToArray(), 0); if (pending.Count < 4 + length) break;
                    var frame = pending.GetRange(4, length).ToArray(); pending.RemoveRange(0, 4 + length);
                    try { Handle(pair.Key, (Frame)frame[0], new BinaryReader(new MemoryStream(frame, 1, frame.Length - 1)), frame.Skip(1).ToArray()); }
                    catch (Exception ex) { World.Report("[Exception] network: " + ex); }
                }
            }
        }
        void Accept(TcpClient socket)
        {
            ulong id = nextClient++; socket.NoDelay = true; links[id] = new Link { Socket = socket };
            Send(id, Frame.Welcome, BitConverter.GetBytes(id));
            foreach (var obj in SpawnManager.SpawnedObjects.Values) Send(id, Frame.Spawn, SpawnBody(obj));
            ConnectedClients[id] = new NetworkClient { ClientId = id };
            GameSync.Joined(id);
        }
        void Lost(ulong id)
        {
            if (!IsServer) { Shutdown(); return; }
            links[id].Socket.Close(); links.Remove(id); ConnectedClients.Remove(id); GameSync.Left(id);
        }
        void Handle(ulong sender, Frame kind, BinaryReader r, byte[] body)
        {
            switch (kind)
            {
                case Frame.Named: { var name = r.ReadString(); var payload = r.ReadBytes(r.ReadInt32()); CustomMessagingManager?.Deliver(name, IsServer ? sender : ServerClientId, payload); break; }
                case Frame.Welcome: LocalClientId = r.ReadUInt64(); IsConnectedClient = true; break;
                case Frame.Spawn:
                    {
                        ulong id = r.ReadUInt64(); uint hash = r.ReadUInt32(); ulong owner = r.ReadUInt64();
                        var prefab = Session.Prefabs.FirstOrDefault(p => p.GetComponent<NetworkObject>().GlobalObjectIdHash == hash);
                        if (!prefab) { World.Report($"[Error] no network prefab with hash {hash}"); break; }
                        var obj = Instantiate(prefab).GetComponent<NetworkObject>();
                        obj.transform.position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        obj.transform.rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        Register(obj, id, owner); break;
                    }
                case Frame.Despawn: if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out var gone)) { SpawnManager.SpawnedObjects.Remove(gone.NetworkObjectId); Destroy(gone.gameObject); } break;
                case Frame.Game: GameSync.Receive(IsServer ? sender : ServerClientId, r); if (IsServer) SendGame(body, sender); break;
            }
        }
        static byte[] SpawnBody(NetworkObject obj)
        {
            var s = new MemoryStream(); var w = new BinaryWriter(s); Vector3 p = obj.transform.position; var q = obj.transform.rotation;
            w.Write(obj.NetworkObjectId); w.Write(obj.GlobalObjectIdHash); w.Write(obj.OwnerClientId);
            w.Write(p.x); w.Write(p.y); w.Write(p.z); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w);
            return s.ToArray();
        }
        void Register(NetworkObject obj, ulong id, ulong owner) { obj.NetworkObjectId = id; obj.OwnerClientId = owner; obj.IsSpawned = true; SpawnManager.SpawnedObjects[id] = obj; }
        internal void Spawn(NetworkObject obj)
        {
            // The netcode package throws its own NotServerException here, not
            // InvalidOperationException.
            if (!IsServer) throw new InvalidOperationException("Only the host spawns.");
            Register(obj, nextObject++, ServerClientId);
            foreach (var id in links.Keys) Send(id, Frame.Spawn, SpawnBody(obj));
        }
        /// <summary>
        /// There is no server check: on a client this drops the object from the local table and
        /// sends a Despawn frame to the host, which destroys its copy. The netcode package only
        /// lets the server despawn.
        /// </summary>
        internal void Despawn(NetworkObject obj, bool destroy)
        {
            SpawnManager.SpawnedObjects.Remove(obj.NetworkObjectId); obj.IsSpawned = false;
            foreach (var id in links.Keys) Send(id, Frame.Despawn, BitConverter.GetBytes(obj.NetworkObjectId));
            if (destroy) Destroy(obj.gameObject);
        }
    }
    public sealed class NetworkObject : MonoBehaviour
    {
        [SerializeField] internal uint GlobalObjectIdHash;
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public bool IsOwner => NetworkManager.Singleton && OwnerClientId == NetworkManager.Singleton.LocalClientId;
        /// <summary>
        /// destroyWithScene is ignored, and the owner is always the server.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => NetworkManager.Singleton.Spawn(this);
        public void Despawn(bool destroy = true) => NetworkManager.Singleton.Despawn(this, destroy);
    }
    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject ? NetworkObject.NetworkObjectId : 0;
        public bool IsOwner => NetworkObject && NetworkObject.IsOwner;
    }
}
