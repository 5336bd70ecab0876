// Stand-in for Mirror, the game's networking library: messages and their serializers, the server,
// the client, connections, identities and behaviours. Messages travel over TCP on 127.0.0.1
// between processes, and through a local connection to the host's own client; each side handles
// what it received on the main thread, once a frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Mirror
{
    public interface NetworkMessage
    {
    }

    public static class Writer<T>
    {
        public static Action<NetworkWriter, T> write;
    }

    public static class Reader<T>
    {
        public static Func<NetworkReader, T> read;
    }

    public class NetworkWriter : BinaryWriter
    {
        public NetworkWriter() : base(new MemoryStream())
        {
        }

        public void WriteUInt(uint value) => Write(value);

        public void WriteBool(bool value) => Write(value);

        public void WriteFloat(float value) => Write(value);

        public void WriteInt(int value) => Write(value);
    }

    public class NetworkReader : BinaryReader
    {
        public NetworkReader(byte[] data) : base(new MemoryStream(data))
        {
        }

        public uint ReadUInt() => ReadUInt32();

        public bool ReadBool() => ReadBoolean();

        public float ReadFloat() => ReadSingle();

        public int ReadInt() => ReadInt32();
    }

    /// <summary>
    /// A message is its type's name, then what its Writer writes; on a socket, each goes as its
    /// length and its bytes.
    /// </summary>
    internal static class Transport
    {
        internal static byte[] Pack<T>(T message)
        {
            NetworkWriter writer = new NetworkWriter();
            writer.Write(typeof(T).FullName);
            Writer<T>.write(writer, message);
            return ((MemoryStream)writer.BaseStream).ToArray();
        }

        /// <summary>
        /// A message of a type with no handler is dropped.
        /// </summary>
        internal static void Dispatch(Dictionary<string, Action<NetworkConnectionToClient, NetworkReader>> handlers,
            NetworkConnectionToClient conn, byte[] data)
        {
            NetworkReader reader = new NetworkReader(data);
            if (handlers.TryGetValue(reader.ReadString(), out Action<NetworkConnectionToClient, NetworkReader> handler))
            {
                handler(conn, reader);
            }
        }

        internal static void Drain(ConcurrentQueue<Action> received)
        {
            while (received.TryDequeue(out Action action))
            {
                action();
            }
        }

        internal static void WriteFrame(TcpClient socket, byte[] data)
        {
            socket.GetStream().Write(BitConverter.GetBytes(data.Length));
            socket.GetStream().Write(data);
        }

        /// <summary>
        /// Hands on each frame from a background thread, then reports the close once.
        /// </summary>
        internal static void ReadFrames(TcpClient socket, Action<byte[]> onFrame, Action onClosed)
        {
            Background(() =>
            {
                try
                {
                    BinaryReader reader = new BinaryReader(socket.GetStream());
                    while (true)
                    {
                        onFrame(reader.ReadBytes(reader.ReadInt32()));
                    }
                }
                catch (Exception)
                {
                    onClosed();
                }
            });
        }

        internal static void Background(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }
    }

    public class NetworkConnectionToClient
    {
        public bool isAuthenticated;
        public NetworkIdentity identity;

        /// <summary>
        /// Carries what is sent to this client: its socket, or the queue of the host's own client.
        /// A connection without one drops it.
        /// </summary>
        internal Action<byte[]> transport;

        public NetworkConnectionToClient(int networkConnectionId)
        {
            connectionId = networkConnectionId;
        }

        public int connectionId { get; }

        public void Send<T>(T message) where T : struct, NetworkMessage
        {
            transport?.Invoke(Transport.Pack(message));
        }
    }

    public static class NetworkServer
    {
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        public static Action<NetworkConnectionToClient> OnConnectedEvent;
        public static Action<NetworkConnectionToClient> OnDisconnectedEvent;

        internal static readonly ConcurrentQueue<Action> Received = new ConcurrentQueue<Action>();
        internal static readonly Dictionary<string, Action<NetworkConnectionToClient, NetworkReader>> Handlers =
            new Dictionary<string, Action<NetworkConnectionToClient, NetworkReader>>();
        private static TcpListener _listener;
        private static int _nextConnectionId = 1;
        private static uint _nextNetId = 1;

        public static bool active { get; private set; }

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage
        {
            Handlers[typeof(T).FullName] = (conn, reader) =>
            {
                if (!requireAuthentication || conn.isAuthenticated)
                {
                    handler(conn, Reader<T>.read(reader));
                }
            };
        }

        /// <summary>
        /// Listens on 127.0.0.1 only. There is no authenticator, so a connection counts as
        /// authenticated once connected.
        /// </summary>
        public static void Listen(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _listener = listener;
            _nextNetId = 1;
            active = true;
            Transport.Background(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient socket = listener.AcceptTcpClient();
                        NetworkConnectionToClient conn = new NetworkConnectionToClient(_nextConnectionId++)
                        {
                            transport = data => Transport.WriteFrame(socket, data)
                        };
                        Received.Enqueue(() => Connected(conn));
                        Transport.ReadFrames(socket,
                            data => Received.Enqueue(() => Transport.Dispatch(Handlers, conn, data)),
                            () => Received.Enqueue(() => Disconnected(conn)));
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            });
        }

        /// <summary>
        /// Only the listener stops and accepted sockets stay open, while Mirror's Shutdown also
        /// disconnects every connection.
        /// </summary>
        public static void Shutdown()
        {
            _listener?.Stop();
            spawned.Clear();
            active = false;
        }

        /// <summary>
        /// This only numbers and records the identity. Mirror also spawns the player on clients,
        /// which never happens here.
        /// </summary>
        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            NetworkIdentity identity = player.GetComponent<NetworkIdentity>();
            identity.netId = _nextNetId++;
            identity.isLocalPlayer = conn.connectionId == 0;
            identity.connectionToClient = conn;
            conn.identity = identity;
            spawned[identity.netId] = identity;
            return true;
        }

        public static void NetworkEarlyUpdate() => Transport.Drain(Received);

        internal static void Connected(NetworkConnectionToClient conn)
        {
            conn.isAuthenticated = true;
            OnConnectedEvent?.Invoke(conn);
        }

        private static void Disconnected(NetworkConnectionToClient conn)
        {
            spawned.Remove(conn.identity?.netId ?? 0);
            OnDisconnectedEvent?.Invoke(conn);
        }
    }

    public static class NetworkClient
    {
        internal static readonly ConcurrentQueue<Action> Received = new ConcurrentQueue<Action>();
        internal static readonly Dictionary<string, Action<NetworkConnectionToClient, NetworkReader>> Handlers =
            new Dictionary<string, Action<NetworkConnectionToClient, NetworkReader>>();
        private static Action<byte[]> _toServer;
        private static TcpClient _socket;

        public static bool active { get; private set; }

        public static bool isConnected { get; private set; }

        /// <summary>
        /// requireAuthentication is ignored here. In Mirror, a handler registered with it true gets
        /// no message from an unauthenticated connection.
        /// </summary>
        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage
        {
            Handlers[typeof(T).FullName] = (conn, reader) => handler(Reader<T>.read(reader));
        }

        public static void Connect(string address, int port)
        {
            TcpClient socket = new TcpClient(address, port);
            _socket = socket;
            _toServer = data => Transport.WriteFrame(socket, data);
            active = isConnected = true;
            Transport.ReadFrames(socket,
                data => Received.Enqueue(() => Transport.Dispatch(Handlers, null, data)),
                () => Received.Enqueue(() =>
                {
                    if (_socket == socket)
                    {
                        Disconnect();
                    }
                }));
        }

        /// <summary>
        /// Joins this process's own server without a socket, through connectionId 0, as host
        /// mode does.
        /// </summary>
        public static void ConnectHost()
        {
            NetworkConnectionToClient conn = new NetworkConnectionToClient(0)
            {
                transport = data => Received.Enqueue(() => Transport.Dispatch(Handlers, null, data))
            };
            _toServer = data => NetworkServer.Received.Enqueue(() => Transport.Dispatch(NetworkServer.Handlers, conn, data));
            active = isConnected = true;
            NetworkServer.Received.Enqueue(() => NetworkServer.Connected(conn));
        }

        public static void Disconnect()
        {
            _socket?.Close();
            _socket = null;
            _toServer = null;
            active = isConnected = false;
        }

        public static void Send<T>(T message) where T : struct, NetworkMessage
        {
            _toServer?.Invoke(Transport.Pack(message));
        }

        public static void NetworkEarlyUpdate() => Transport.Drain(Received);
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public uint netId;
        public bool isLocalPlayer;
        public NetworkConnectionToClient connectionToClient;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public uint netId => GetComponent<NetworkIdentity>().netId;

        public bool isLocalPlayer => GetComponent<NetworkIdentity>().isLocalPlayer;

        public NetworkConnectionToClient connectionToClient => GetComponent<NetworkIdentity>().connectionToClient;
    }
}
