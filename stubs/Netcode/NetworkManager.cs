// Stand-in for Unity Netcode for GameObjects: NetworkManager and CustomMessagingManager (custom
// named messages), carried for real over TCP on 127.0.0.1 between the processes of one lobby.
// Background threads only read sockets and enqueue; everything is applied in PumpAll, which the
// engine's frame loop calls at the start of every frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Unity.Netcode;

public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

public class NetworkManager
{
    public const ulong ServerClientId = 0;

    // Wire format: every frame is [int32 LE body length][body]; the body starts with a kind byte.
    //   hello:   [KindHello][uint64 LE client id]                     host -> client, once, on accept
    //   message: [KindMessage][int32 LE name length][UTF-8 name][payload bytes]
    const byte KindHello = 1;
    const byte KindMessage = 2;
    const int MaxFrame = 64 * 1024 * 1024;
    const int ConnectTimeoutMs = 5000;

    static readonly object startedLock = new object();
    static readonly List<NetworkManager> started = new List<NetworkManager>();
    static NetworkManager singleton;

    public static NetworkManager Singleton { get { lock (startedLock) return singleton; } }

    Session session;
    ulong localClientId;
    // Host only, touched only on the pumping thread: client ids in connection order, and their sockets.
    readonly List<ulong> clientOrder = new List<ulong>();
    readonly Dictionary<ulong, Conn> clients = new Dictionary<ulong, Conn>();

    public bool IsListening => session != null;
    public bool IsServer => session != null && session.IsHost;
    public bool IsHost => session != null && session.IsHost;
    public bool IsClient => session != null;
    public ulong LocalClientId => session != null ? localClientId : 0;

    public IReadOnlyList<ulong> ConnectedClientsIds
    {
        get
        {
            if (!IsServer) throw new InvalidOperationException("ConnectedClientsIds should only be accessed on the server.");
            var ids = new List<ulong>(clientOrder.Count + 1) { ServerClientId };
            ids.AddRange(clientOrder);
            return ids.AsReadOnly();
        }
    }

    public CustomMessagingManager CustomMessagingManager { get; private set; }

    public bool StartHost(int port)
    {
        if (session != null) return false;
        TcpListener listener;
        try
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
        }
        catch (Exception) { return false; }

        var s = new Session(isHost: true) { Listener = listener };
        localClientId = ServerClientId;
        Begin(s);
        var t = new Thread(() => AcceptLoop(s)) { IsBackground = true, Name = "Netcode accept :" + port };
        t.Start();
        return true;
    }

    public bool StartClient(int port)
    {
        if (session != null) return false;
        var sw = Stopwatch.StartNew();
        TcpClient tcp = null;
        try
        {
            tcp = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
            var connect = tcp.ConnectAsync(IPAddress.Loopback, port);
            if (!connect.Wait(ConnectTimeoutMs)) throw new TimeoutException();
            var stream = tcp.GetStream();
            int left = ConnectTimeoutMs - (int)sw.ElapsedMilliseconds;
            if (left <= 0) throw new TimeoutException();
            stream.ReadTimeout = left;
            byte[] hello = ReadFrame(stream);
            if (hello == null || hello.Length != 9 || hello[0] != KindHello) throw new IOException("bad hello");
            ulong id = 0;
            for (int i = 0; i < 8; i++) id |= (ulong)hello[1 + i] << (8 * i);
            stream.ReadTimeout = Timeout.Infinite;

            var s = new Session(isHost: false);
            var conn = new Conn(tcp, ServerClientId);
            s.Track(conn);
            s.HostConn = conn;
            localClientId = id;
            Begin(s);
            var t = new Thread(() => ReadLoop(s, conn)) { IsBackground = true, Name = "Netcode client " + id };
            t.Start();
            return true;
        }
        catch (Exception)
        {
            try { tcp?.Close(); } catch (Exception) { }
            return false;
        }
    }

    public void Shutdown()
    {
        var s = session;
        if (s == null) return;
        session = null;
        CustomMessagingManager = null;
        localClientId = 0;
        clientOrder.Clear();
        clients.Clear();
        s.Close();
        lock (startedLock)
        {
            started.Remove(this);
            if (singleton == this) singleton = null;
        }
    }

    internal static void PumpAll()
    {
        NetworkManager[] snapshot;
        lock (startedLock) snapshot = started.ToArray();
        foreach (var nm in snapshot) nm.Pump();
    }

    void Begin(Session s)
    {
        session = s;
        CustomMessagingManager = new CustomMessagingManager(this, s);
        lock (startedLock)
        {
            started.Add(this);
            if (singleton == null) singleton = this;
        }
    }

    // Applies what arrived since the last pump; events enqueued while pumping wait for the next one.
    void Pump()
    {
        var s = session;
        if (s == null) return;
        int count = s.Inbox.Count;
        for (int i = 0; i < count && session == s; i++)
        {
            if (!s.Inbox.TryDequeue(out var ev)) break;
            switch (ev.Kind)
            {
                case EventKind.Connected:
                    clientOrder.Add(ev.ClientId);
                    clients[ev.ClientId] = ev.Conn;
                    Console.WriteLine("[Netcode] client " + ev.ClientId + " connected");
                    break;
                case EventKind.Disconnected:
                    if (clients.Remove(ev.ClientId))
                    {
                        clientOrder.Remove(ev.ClientId);
                        Console.WriteLine("[Netcode] client " + ev.ClientId + " disconnected");
                    }
                    break;
                case EventKind.HostLost:
                    Console.WriteLine("[Netcode] disconnected from host");
                    Shutdown();
                    break;
                case EventKind.Message:
                    // A client's messages only count once the host has applied its connection.
                    if (s.IsHost && ev.ClientId != ServerClientId && !clients.ContainsKey(ev.ClientId)) break;
                    CustomMessagingManager.Dispatch(ev.Name, ev.ClientId, ev.Payload);
                    break;
            }
        }
    }

    // Called by CustomMessagingManager; the payload is already a private copy.
    internal void SendNamed(object fromSession, string name, ulong clientId, byte[] payload)
    {
        var s = session;
        if (s == null || s != fromSession) return; // a manager from an earlier session: dropped
        if (!s.IsHost)
        {
            if (clientId != ServerClientId) throw new InvalidOperationException("A client can only send to NetworkManager.ServerClientId.");
            s.HostConn.Send(MessageFrame(name, payload));
            return;
        }
        if (clientId == ServerClientId)
        {
            // The host sending to itself: delivered to its own handler on the next pump.
            s.Inbox.Enqueue(new Event { Kind = EventKind.Message, ClientId = ServerClientId, Name = name, Payload = payload });
            return;
        }
        if (clients.TryGetValue(clientId, out var conn)) conn.Send(MessageFrame(name, payload));
    }

    void AcceptLoop(Session s)
    {
        ulong nextId = 1;
        while (!s.Closed)
        {
            TcpClient tcp;
            try { tcp = s.Listener.AcceptTcpClient(); }
            catch (Exception) { if (s.Closed) return; Thread.Sleep(10); continue; }
            tcp.NoDelay = true;
            var conn = new Conn(tcp, nextId++);
            if (!s.Track(conn)) { conn.Close(); return; }
            var hello = new byte[9];
            hello[0] = KindHello;
            for (int i = 0; i < 8; i++) hello[1 + i] = (byte)(conn.ClientId >> (8 * i));
            if (!conn.Send(Frame(hello))) continue;
            // Enqueued before the reader starts, so the connect is applied before its messages.
            s.Inbox.Enqueue(new Event { Kind = EventKind.Connected, ClientId = conn.ClientId, Conn = conn });
            var t = new Thread(() => ReadLoop(s, conn)) { IsBackground = true, Name = "Netcode host <- " + conn.ClientId };
            t.Start();
        }
    }

    void ReadLoop(Session s, Conn conn)
    {
        try
        {
            var stream = conn.Stream;
            while (!s.Closed)
            {
                byte[] body = ReadFrame(stream);
                if (body == null) break;
                if (body.Length < 5 || body[0] != KindMessage) break; // protocol error
                int nameLen = GetInt32(body, 1);
                if (nameLen < 0 || nameLen > body.Length - 5) break;
                string name = Encoding.UTF8.GetString(body, 5, nameLen);
                var payload = new byte[body.Length - 5 - nameLen];
                Buffer.BlockCopy(body, 5 + nameLen, payload, 0, payload.Length);
                s.Inbox.Enqueue(new Event { Kind = EventKind.Message, ClientId = conn.ClientId, Name = name, Payload = payload });
            }
        }
        catch (Exception) { }
        conn.Close();
        if (s.Closed) return;
        if (s.IsHost) s.Inbox.Enqueue(new Event { Kind = EventKind.Disconnected, ClientId = conn.ClientId });
        else s.Inbox.Enqueue(new Event { Kind = EventKind.HostLost });
    }

    static byte[] MessageFrame(string name, byte[] payload)
    {
        byte[] nameBytes = Encoding.UTF8.GetBytes(name);
        var body = new byte[5 + nameBytes.Length + payload.Length];
        body[0] = KindMessage;
        PutInt32(body, 1, nameBytes.Length);
        Buffer.BlockCopy(nameBytes, 0, body, 5, nameBytes.Length);
        Buffer.BlockCopy(payload, 0, body, 5 + nameBytes.Length, payload.Length);
        return Frame(body);
    }

    static byte[] Frame(byte[] body)
    {
        var frame = new byte[4 + body.Length];
        PutInt32(frame, 0, body.Length);
        Buffer.BlockCopy(body, 0, frame, 4, body.Length);
        return frame;
    }

    // Returns the next frame's body, or null on a clean end of stream.
    static byte[] ReadFrame(Stream stream)
    {
        var header = new byte[4];
        if (!ReadExactly(stream, header, 4, allowCleanEof: true)) return null;
        int len = GetInt32(header, 0);
        if (len < 0 || len > MaxFrame) throw new IOException("bad frame length");
        var body = new byte[len];
        ReadExactly(stream, body, len, allowCleanEof: false);
        return body;
    }

    static bool ReadExactly(Stream stream, byte[] buf, int count, bool allowCleanEof)
    {
        int got = 0;
        while (got < count)
        {
            int n = stream.Read(buf, got, count - got);
            if (n <= 0)
            {
                if (got == 0 && allowCleanEof) return false;
                throw new EndOfStreamException();
            }
            got += n;
        }
        return true;
    }

    static void PutInt32(byte[] b, int at, int v)
    {
        b[at] = (byte)v;
        b[at + 1] = (byte)(v >> 8);
        b[at + 2] = (byte)(v >> 16);
        b[at + 3] = (byte)(v >> 24);
    }

    static int GetInt32(byte[] b, int at)
        => b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24);

    enum EventKind { Connected, Disconnected, Message, HostLost }

    sealed class Event
    {
        public EventKind Kind;
        public ulong ClientId;
        public Conn Conn;
        public string Name;
        public byte[] Payload;
    }

    // One socket; writes are serialized with a lock.
    sealed class Conn
    {
        readonly TcpClient tcp;
        readonly object writeLock = new object();
        public readonly ulong ClientId;
        public readonly NetworkStream Stream;

        public Conn(TcpClient tcp, ulong clientId)
        {
            this.tcp = tcp;
            ClientId = clientId;
            Stream = tcp.GetStream();
        }

        public bool Send(byte[] frame)
        {
            try
            {
                lock (writeLock) Stream.Write(frame, 0, frame.Length);
                return true;
            }
            catch (Exception)
            {
                Close(); // the reader thread then reports the loss
                return false;
            }
        }

        public void Close()
        {
            try { tcp.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            try { tcp.Close(); } catch (Exception) { }
        }
    }

    // Everything belonging to one start; threads of an earlier start only ever touch their own.
    sealed class Session
    {
        public readonly bool IsHost;
        public readonly ConcurrentQueue<Event> Inbox = new ConcurrentQueue<Event>();
        public TcpListener Listener;
        public Conn HostConn;
        readonly List<Conn> conns = new List<Conn>();
        volatile bool closed;

        public Session(bool isHost) { IsHost = isHost; }

        public bool Closed => closed;

        public bool Track(Conn conn)
        {
            lock (conns)
            {
                if (closed) return false;
                conns.Add(conn);
                return true;
            }
        }

        public void Close()
        {
            Conn[] all;
            lock (conns)
            {
                closed = true;
                all = conns.ToArray();
                conns.Clear();
            }
            try { Listener?.Stop(); } catch (Exception) { }
            foreach (var c in all) c.Close();
        }
    }
}

public class CustomMessagingManager
{
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    readonly NetworkManager networkManager;
    readonly object session;
    readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

    internal CustomMessagingManager(NetworkManager networkManager, object session)
    {
        this.networkManager = networkManager;
        this.session = session;
    }

    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
    {
        if (name == null) throw new ArgumentNullException(nameof(name));
        if (callback == null) throw new ArgumentNullException(nameof(callback));
        handlers[name] = callback;
    }

    public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
        NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
    {
        if (messageName == null) throw new ArgumentNullException(nameof(messageName));
        byte[] payload = messageStream.ToArray();
        networkManager.SendNamed(session, messageName, clientId, payload);
    }

    public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
        NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
    {
        if (messageName == null) throw new ArgumentNullException(nameof(messageName));
        if (clientIds == null) throw new ArgumentNullException(nameof(clientIds));
        byte[] payload = messageStream.ToArray();
        for (int i = 0; i < clientIds.Count; i++)
            networkManager.SendNamed(session, messageName, clientIds[i], payload);
    }

    // Runs the handler for name, if any, on the pumping thread; the reader is valid only during the call.
    internal void Dispatch(string name, ulong senderClientId, byte[] payload)
    {
        if (!handlers.TryGetValue(name, out var handler)) return;
        var reader = new FastBufferReader(payload);
        try { handler(senderClientId, reader); }
        catch (Exception e) { Console.Error.WriteLine("[Netcode] exception in handler for '" + name + "': " + e); }
        finally { reader.Dispose(); }
    }
}
