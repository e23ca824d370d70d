// Stand-in for Netcode for GameObjects and Unity.Collections: a host and the clients that joined it, with
// named messages sent over UDP on this machine and handed to their handlers during the receiver's frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableFragmentedSequenced }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkBehaviour(IntPtr ptr) : base(ptr) { }
        /// <summary>
        /// Settable here so a caller can mark ownership; in Netcode for GameObjects IsOwner is
        /// read-only and follows the object's owner client.
        /// </summary>
        public bool IsOwner { get; set; }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        readonly MemoryStream buffer;
        readonly BinaryWriter writer;

        /// <summary>
        /// The stream grows as needed, so size is only a starting capacity; the real writer refuses
        /// writes past its size unless a larger maximum size is given.
        /// </summary>
        public FastBufferWriter(int size, Collections.Allocator allocator) => writer = new BinaryWriter(buffer = new MemoryStream(size));
        public void WriteValueSafe(string value) => writer.Write(value);
        internal byte[] ToArray() => buffer.ToArray();
        public void Dispose() => writer.Dispose();
    }

    public sealed class FastBufferReader
    {
        readonly BinaryReader reader;
        internal FastBufferReader(BinaryReader reader) => this.reader = reader;
        public void ReadValueSafe(out string value) => value = reader.ReadString();
    }

    public class CustomMessagingManager : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        internal readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        /// <summary>
        /// The delivery argument is ignored: each message goes out as one plain UDP datagram,
        /// without the reliability, ordering or fragmentation the named mode gives.
        /// </summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery) =>
            manager.SendToClients(messageName, messageStream.ToArray());
    }

    public class NetworkManager : MonoBehaviour
    {
        enum Packet : byte { Join, Leave, Named }

        UdpClient socket;
        IPEndPoint host;
        readonly List<IPEndPoint> clients = new();

        // The first manager made is the game's own.
        public NetworkManager(IntPtr ptr) : base(ptr) => Singleton ??= this;

        public static NetworkManager Singleton { get; private set; }

        // Stand-in settings (the real ones sit on the transport): the host's address and port; port 0 lets a
        // host take any free port, which it then reports here.
        public string Address { get; set; } = IPAddress.Loopback.ToString();
        public int Port { get; set; } = 7777;

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public bool StartHost()
        {
            socket = new UdpClient(new IPEndPoint(IPAddress.Parse(Address), Port));
            Port = ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
            return Started(server: true);
        }

        public bool StartClient()
        {
            host = new IPEndPoint(IPAddress.Parse(Address), Port);
            socket = new UdpClient(new IPEndPoint(host.Address, 0));
            Send(host, Packet.Join);
            return Started(server: false);
        }

        bool Started(bool server)
        {
            IsServer = server;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        public void Shutdown()
        {
            if (socket == null) return;
            if (!IsServer) Send(host, Packet.Leave);
            socket.Dispose();
            socket = null;
            clients.Clear();
            IsListening = IsServer = false;
            CustomMessagingManager = null;
        }

        internal void SendToClients(string name, byte[] payload)
        {
            foreach (var client in clients) Send(client, Packet.Named, name, payload);
        }

        void Send(IPEndPoint to, Packet kind, string name = "", byte[] payload = null)
        {
            using var data = new MemoryStream();
            using (var writer = new BinaryWriter(data))
            {
                writer.Write((byte)kind);
                writer.Write(name);
                writer.Write(payload ?? Array.Empty<byte>());
            }
            var bytes = data.ToArray();
            socket.Send(bytes, bytes.Length, to);
        }

        void Update()
        {
            while (socket != null && socket.Available > 0)
            {
                IPEndPoint from = null;
                var reader = new BinaryReader(new MemoryStream(socket.Receive(ref from)));
                var kind = (Packet)reader.ReadByte();
                var name = reader.ReadString();
                if (IsServer && kind == Packet.Join && !clients.Contains(from)) clients.Add(from);
                else if (IsServer && kind == Packet.Leave) clients.Remove(from);
                else if (!IsServer && kind == Packet.Named && CustomMessagingManager.handlers.TryGetValue(name, out var handler))
                    handler(0, new FastBufferReader(reader));
            }
        }
    }
}
