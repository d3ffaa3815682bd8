// Stand-in for Unity Netcode for GameObjects: NetworkManager and CustomMessagingManager (custom
// named messages), carried for real over TCP on 127.0.0.1 between the processes of one lobby.
// Background threads only read sockets and enqueue; everything is applied in PumpAll, which the
// engine's frame loop calls at the start of every frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Unity.Netcode;

public enum NetworkDelivery
{
    Unreliable,
    UnreliableSequenced,
    Reliable,
    ReliableSequenced,
    ReliableFragmentedSequenced,
}

/// <summary>
/// A plain class here; in Netcode NetworkManager is a MonoBehaviour on a GameObject in the scene.
/// </summary>
public class NetworkManager
{
    public const ulong ServerClientId = 0;
    private static readonly List<NetworkManager> started = new();

    private Session session;

    // Host only: the connected clients in order of connection.
    private readonly Dictionary<ulong, Conn> clients = new();
    private readonly List<ulong> clientOrder = new();

    /// <summary>
    /// Set only by the first start that succeeds and cleared by its Shutdown, so it stays null in a
    /// process that never hosts or joins; in Netcode it is set when the NetworkManager component is
    /// enabled, whether or not it is listening.
    /// </summary>
    public static NetworkManager Singleton { get; private set; }

    public bool IsListening => session != null;

    public bool IsServer => session != null && session.host;

    public ulong LocalClientId { get; private set; }

    public IReadOnlyList<ulong> ConnectedClientsIds
    {
        get
        {
            if (!IsServer) throw new InvalidOperationException("ConnectedClientsIds should only be accessed on the server.");
            var ids = new List<ulong> { ServerClientId };
            ids.AddRange(clientOrder);
            return ids;
        }
    }

    public CustomMessagingManager CustomMessagingManager { get; private set; }

    /// <summary>
    /// StartHost and StartClient take the port and report a failed connection at once; Netcode's
    /// take no arguments, with address and port set on the transport, and a client's failure to
    /// connect comes later.
    /// </summary>
    public bool StartHost(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        try
        {
            listener.Start();
        }
        catch (SocketException)
        {
            return false;
        }
        var s = new Session { host = true, listener = listener };
        Begin(s, ServerClientId);
        Background(() =>
        {
            // Ids 1, 2, ... in order of connection; the id is the first thing a client reads.
            for (ulong next = 1; !s.closed; next++)
            {
                var conn = new Conn(listener.AcceptTcpClient(), next);
                s.conns.Add(conn);
                conn.writer.Write(next);
                s.inbox.Enqueue(new Event { kind = EventKind.Connected, from = next, conn = conn });
                Background(() => Read(s, conn));
            }
        });
        return true;
    }

    public bool StartClient(int port)
    {
        try
        {
            var tcp = new TcpClient(AddressFamily.InterNetwork);
            if (!tcp.ConnectAsync(IPAddress.Loopback, port).Wait(5000)) return false;
            var conn = new Conn(tcp, ServerClientId);
            tcp.GetStream().ReadTimeout = 5000;
            ulong id = conn.reader.ReadUInt64();
            tcp.GetStream().ReadTimeout = Timeout.Infinite;
            var s = new Session { toHost = conn };
            s.conns.Add(conn);
            Begin(s, id);
            Background(() => Read(s, conn));
            return true;
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is AggregateException)
        {
            return false;
        }
    }

    public void Shutdown()
    {
        if (session == null) return;
        session.closed = true;
        session.listener?.Stop();
        foreach (Conn c in session.conns) c.tcp.Close();
        session = null;
        CustomMessagingManager = null;
        clients.Clear();
        clientOrder.Clear();
        lock (started)
        {
            started.Remove(this);
            if (Singleton == this) Singleton = null;
        }
    }

    internal static void PumpAll()
    {
        NetworkManager[] all;
        lock (started) all = started.ToArray();
        foreach (NetworkManager nm in all) nm.Pump();
    }

    private void Begin(Session s, ulong localId)
    {
        session = s;
        LocalClientId = localId;
        CustomMessagingManager = new CustomMessagingManager(this, s);
        lock (started)
        {
            started.Add(this);
            Singleton ??= this;
        }
    }

    // Applies what arrived before this pump; what arrives meanwhile waits for the next one.
    private void Pump()
    {
        Session s = session;
        for (int n = s?.inbox.Count ?? 0; n > 0 && session == s && s.inbox.TryDequeue(out Event e); n--)
        {
            switch (e.kind)
            {
                case EventKind.Connected:
                    clients[e.from] = e.conn;
                    clientOrder.Add(e.from);
                    Console.WriteLine("[Netcode] client " + e.from + " connected");
                    break;
                case EventKind.Disconnected when s.host:
                    clients.Remove(e.from);
                    clientOrder.Remove(e.from);
                    Console.WriteLine("[Netcode] client " + e.from + " disconnected");
                    break;
                case EventKind.Disconnected:
                    Console.WriteLine("[Netcode] disconnected from host");
                    Shutdown();
                    break;
                default:
                    CustomMessagingManager.Dispatch(e.name, e.from, e.payload);
                    break;
            }
        }
    }

    internal void Send(Session from, string name, ulong clientId, byte[] payload)
    {
        if (session == null || session != from) return;
        if (!from.host && clientId != ServerClientId) throw new InvalidOperationException("A client can only send to NetworkManager.ServerClientId.");
        Conn to = from.host ? clients.TryGetValue(clientId, out Conn c) ? c : null : from.toHost;
        to?.Send(name, payload);
    }

    private static void Read(Session s, Conn conn)
    {
        try
        {
            while (!s.closed)
            {
                string name = conn.reader.ReadString();
                byte[] payload = conn.reader.ReadBytes(conn.reader.ReadInt32());
                s.inbox.Enqueue(new Event { kind = EventKind.Message, from = conn.id, name = name, payload = payload });
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
        }
        if (!s.closed) s.inbox.Enqueue(new Event { kind = EventKind.Disconnected, from = conn.id });
    }

    private static void Background(Action run) => new Thread(() =>
    {
        try
        {
            run();
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
        {
        }
    }) { IsBackground = true }.Start();

    internal enum EventKind
    {
        Connected,
        Disconnected,
        Message,
    }

    internal sealed class Event
    {
        public EventKind kind;
        public ulong from;
        public Conn conn;
        public string name;
        public byte[] payload;
    }

    // One socket; the other end's client id (0 for the host), writes one message at a time.
    internal sealed class Conn
    {
        public readonly TcpClient tcp;
        public readonly ulong id;
        public readonly BinaryReader reader;
        public readonly BinaryWriter writer;

        public Conn(TcpClient tcp, ulong id)
        {
            tcp.NoDelay = true;
            this.tcp = tcp;
            this.id = id;
            reader = new BinaryReader(tcp.GetStream());
            writer = new BinaryWriter(tcp.GetStream());
        }

        public void Send(string name, byte[] payload)
        {
            try
            {
                lock (writer)
                {
                    writer.Write(name);
                    writer.Write(payload.Length);
                    writer.Write(payload);
                }
            }
            catch (IOException)
            {
                // The reader sees the connection go and reports it.
            }
        }
    }

    // Everything of one start, so that threads of an earlier start touch only their own.
    internal sealed class Session
    {
        public bool host;
        public volatile bool closed;
        public TcpListener listener;
        public Conn toHost;
        public readonly List<Conn> conns = new();
        public readonly ConcurrentQueue<Event> inbox = new();
    }
}

public class CustomMessagingManager
{
    private readonly NetworkManager manager;
    private readonly NetworkManager.Session session;
    private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

    internal CustomMessagingManager(NetworkManager manager, NetworkManager.Session session)
    {
        this.manager = manager;
        this.session = session;
    }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

    /// <summary>
    /// networkDelivery is ignored: every message goes over the same TCP stream, so even Unreliable
    /// ones always arrive, in order.
    /// </summary>
    public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        => manager.Send(session, messageName, clientId, messageStream.ToArray());

    public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
    {
        foreach (ulong id in clientIds) manager.Send(session, messageName, id, messageStream.ToArray());
    }

    // A message whose name has no handler is dropped.
    internal void Dispatch(string name, ulong sender, byte[] payload)
    {
        if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) handler(sender, new FastBufferReader(payload));
    }
}
