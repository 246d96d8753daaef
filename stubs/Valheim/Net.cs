// Stand-in for Valheim's network layer: packages, routed calls, ZDOs and the networked objects,
// carried between the stand-in game's processes over TCP on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public class ZPackage
{
    readonly MemoryStream stream;
    readonly BinaryWriter writer;
    readonly BinaryReader reader;

    public ZPackage() : this(Array.Empty<byte>()) { }
    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public byte[] GetArray() => stream.ToArray();
    // Writes go after what the package already holds.
    BinaryWriter End { get { stream.Seek(0, SeekOrigin.End); return writer; } }
    public void Write(byte v) => End.Write(v);
    public void Write(int v) => End.Write(v);
    public void Write(long v) => End.Write(v);
    public void Write(float v) => End.Write(v);
    public void Write(bool v) => End.Write(v);
    public void Write(string v) => End.Write(v ?? "");
    public void Write(byte[] v) { Write(v.Length); writer.Write(v); }
    public void Write(ZPackage v) => Write(v.GetArray());
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(ZDOID id) { Write(id.UserID); Write((int)id.ID); }
    public byte ReadByte() => reader.ReadByte();
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray() => reader.ReadBytes(ReadInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), (uint)ReadInt());

    // A routed call's argument by its type, as ZRoutedRpc sends it.
    internal void WriteObject(object v)
    {
        // Only these seven types can be sent as a routed call's argument in this stub, and any
        // other throws. The game's routed calls also serialize types such as ZDOID directly, so
        // here a ZDOID has to go inside a ZPackage, as the Kill call does.
        switch (v)
        {
            case ZPackage p: Write(p); break;
            case string s: Write(s); break;
            case int i: Write(i); break;
            case long l: Write(l); break;
            case bool b: Write(b); break;
            case float f: Write(f); break;
            case Vector3 x: Write(x); break;
            default: throw new ArgumentException("no package form for " + v?.GetType());
        }
    }

    internal object ReadObject(Type t) =>
        t == typeof(ZPackage) ? ReadPackage() : t == typeof(string) ? ReadString() : t == typeof(int) ? ReadInt() :
        t == typeof(long) ? ReadLong() : t == typeof(bool) ? ReadBool() : t == typeof(float) ? ReadSingle() : (object)ReadVector3();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool Equals(ZDOID o) => o.UserID == UserID && o.ID == ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly string s_attackers = "attacker_";
}

public class ZDO
{
    public ZDOID m_uid;
    public Vector3 m_position;
    int prefab;
    long owner;
    bool persistent;
    internal bool valid = true;
    /// <summary>
    /// Values are kept here under their string keys; the game's ZDO stores each value under the
    /// key's stable hash code.
    /// </summary>
    internal readonly SortedDictionary<string, object> data = new SortedDictionary<string, object>(StringComparer.Ordinal);

    void Changed() => ZDOMan.instance?.Changed(this);
    public bool Persistent { get => persistent; set { persistent = value; Changed(); } }
    public int GetPrefab() => prefab;
    public void SetPrefab(int p) { prefab = p; Changed(); }
    public long GetOwner() => owner;
    public void SetOwner(long uid) { owner = uid; Changed(); }
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    public bool IsValid() => valid;

    void Put(string key, object v) { data[key] = v; Changed(); }
    T Get<T>(string key, T otherwise) => data.TryGetValue(key, out object v) && v is T t ? t : otherwise;
    public void Set(string key, int v) => Put(key, v);
    public void Set(string key, long v) => Put(key, v);
    public void Set(string key, float v) => Put(key, v);
    public void Set(string key, bool v) => Put(key, v);
    public void Set(string key, string v) => Put(key, v ?? "");
    public void Set(string key, byte[] v) => Put(key, v);
    public int GetInt(string key, int otherwise = 0) => Get(key, otherwise);
    public bool GetBool(string key, bool otherwise = false) => Get(key, otherwise);
    public string GetString(string key, string otherwise = "") => Get(key, otherwise);
    public byte[] GetByteArray(string key, byte[] otherwise = null) => Get(key, otherwise);

    // The whole ZDO, as it goes over the wire and into the world file.
    internal void Write(ZPackage p)
    {
        p.Write(m_uid); p.Write(prefab); p.Write(m_position); p.Write(owner); p.Write(persistent);
        p.Write(data.Count);
        foreach (var (key, v) in data)
        {
            p.Write(key);
            p.Write(v is int ? (byte)0 : v is long ? (byte)1 : v is float ? (byte)2 : v is bool ? (byte)3 : v is string ? (byte)4 : (byte)5);
            if (v is byte[] bytes) p.Write(bytes); else p.WriteObject(v);
        }
    }

    // Fills this ZDO from a package that Write made, after its id.
    internal void Read(ZPackage p)
    {
        prefab = p.ReadInt(); m_position = p.ReadVector3(); owner = p.ReadLong(); persistent = p.ReadBool();
        Type[] types = { typeof(int), typeof(long), typeof(float), typeof(bool), typeof(string) };
        data.Clear();
        for (int n = p.ReadInt(); n > 0; n--)
        {
            string key = p.ReadString();
            byte tag = p.ReadByte();
            data[key] = tag == 5 ? p.ReadByteArray() : p.ReadObject(types[tag]);
        }
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    static long session;
    uint nextId = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    internal readonly HashSet<ZDO> dirty = new HashSet<ZDO>();
    internal readonly List<ZDOID> destroyed = new List<ZDOID>();

    internal ZDOMan(long uid) { instance = this; session = uid; }
    public static long GetSessionID() => session;
    internal void Changed(ZDO z) { if (m_objectsByID.ContainsKey(z.m_uid)) dirty.Add(z); }

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var z = new ZDO { m_uid = new ZDOID(session, nextId++), m_position = position };
        m_objectsByID[z.m_uid] = z;
        z.SetPrefab(prefab);
        z.SetOwner(session);
        return z;
    }

    public void DestroyZDO(ZDO z)
    {
        if (!m_objectsByID.Remove(z.m_uid)) return;
        z.valid = false;
        dirty.Remove(z);
        destroyed.Add(z.m_uid);
    }

    // A ZDO from another process, or from the world file, is taken as it is; it is not sent back.
    internal ZDO Apply(ZPackage p)
    {
        ZDOID id = p.ReadZDOID();
        if (!m_objectsByID.TryGetValue(id, out ZDO z)) m_objectsByID[id] = z = new ZDO { m_uid = id };
        z.Read(p);
        return z;
    }

    internal void Forget(ZDOID id)
    {
        if (m_objectsByID.Remove(id, out ZDO z)) z.valid = false;
    }
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    internal static ZDO m_initZDO;
    ZDO m_zdo;

    void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = m_initZDO;
        m_initZDO = null;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(name).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
        }
        ZNetScene.instance.instances[m_zdo.m_uid] = this;
    }

    void OnDestroy() { if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.instances.Remove(m_zdo.m_uid); }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    internal readonly Dictionary<ZDOID, ZNetView> instances = new Dictionary<ZDOID, ZNetView>();

    void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;
    /// <summary>
    /// Always true in this stub; the game's ZNetScene checks whether the zones around the point are
    /// loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;

    // Takes a networked object out of the world on every process.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) ZDOMan.instance.DestroyZDO(view.GetZDO());
        DestroyImmediate(go);
    }

    // Every ZDO has its object, and every object whose ZDO is gone goes too.
    void Update()
    {
        foreach (var (id, view) in instances.ToList())
            if (!ZDOMan.instance.m_objectsByID.ContainsKey(id)) { instances.Remove(id); if (view != null) DestroyImmediate(view.gameObject); }
        // Every ZDO gets its object here, however far it is from any player; the game only
        // instantiates ZDOs in the zones that are loaded near a player.
        foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values.ToList())
        {
            if (instances.ContainsKey(z.m_uid)) continue;
            GameObject prefab = GetPrefab(z.GetPrefab());
            if (prefab == null) continue;
            ZNetView.m_initZDO = z;
            Instantiate(prefab, z.m_position);
            ZNetView.m_initZDO = null;
            instances.TryAdd(z.m_uid, null);
        }
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    internal Net.Link link;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public struct PlayerInfo { public string m_name; public Vector3 m_position; }
    internal bool server, dedicated;
    internal readonly List<ZNetPeer> peers = new List<ZNetPeer>();
    internal List<PlayerInfo> players = new List<PlayerInfo>();
    internal Vector3 refPos;

    void Awake() => instance = this;
    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => server;
    public bool IsDedicated() => dedicated;
    public ZNetPeer GetPeer(long uid) => peers.FirstOrDefault(p => p.m_uid == uid);
    public List<PlayerInfo> GetPlayerList() => players;

    public void SetReferencePosition(Vector3 pos)
    {
        if (refPos == pos) return;
        refPos = pos;
        if (!server && ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "RefPos", pos);
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0;
    readonly Dictionary<string, (Type[] types, Action<long, object[]> call)> handlers = new Dictionary<string, (Type[], Action<long, object[]>)>();
    internal long serverPeer;

    /// <summary>
    /// Handlers take one or two arguments in this stub; the game's ZRoutedRpc also registers
    /// handlers with no argument and with more than two.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f) => handlers[name] = (new[] { typeof(T) }, (s, a) => f(s, (T)a[0]));
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => handlers[name] = (new[] { typeof(T1), typeof(T2) }, (s, a) => f(s, (T1)a[0], (T2)a[1]));
    public long GetServerPeerID() => serverPeer;

    public void InvokeRoutedRPC(long target, string method, params object[] parameters)
    {
        var p = new ZPackage();
        p.Write(ZNet.GetUID()); p.Write(target); p.Write(method);
        var args = new ZPackage();
        foreach (object o in parameters) args.WriteObject(o);
        p.Write(args);
        Route(p.GetArray(), null);
    }

    // Through the server to its target: this process, one peer, or everybody.
    internal void Route(byte[] bytes, Net.Link from)
    {
        var p = new ZPackage(bytes);
        long sender = p.ReadLong(), target = p.ReadLong();
        string method = p.ReadString();
        byte[] args = p.ReadByteArray();
        bool mine = target == ZNet.GetUID() || target == Everybody;
        if (!ZNet.instance.IsServer()) { if (from == null && target != ZNet.GetUID()) Net.Send(Net.ToServer, 'R', bytes); }
        else foreach (ZNetPeer peer in ZNet.instance.peers)
            if (peer.link != from && (target == Everybody || target == peer.m_uid)) Net.Send(peer.link, 'R', bytes);
        if (!mine || !handlers.TryGetValue(method, out var h)) return;
        var a = new ZPackage(args);
        h.call(sender, h.types.Select(a.ReadObject).ToArray());
    }
}

// The stand-in's transport: length-prefixed frames over TCP, read on a thread a link, handled
// in the frame loop. 'H' hello, 'W' welcome, 'R' routed call, 'Z' a ZDO, 'D' a destroyed ZDO.
internal static class Net
{
    internal sealed class Link
    {
        internal TcpClient tcp;
        internal readonly ConcurrentQueue<(char, byte[])> inbox = new ConcurrentQueue<(char, byte[])>();
        internal volatile bool closed;
        internal ZNetPeer peer;
    }

    internal static Link ToServer;
    static TcpListener listener;
    static readonly ConcurrentQueue<Link> joining = new ConcurrentQueue<Link>();
    static readonly List<Link> links = new List<Link>();
    static byte[] lastPlayers = Array.Empty<byte>();

    static Link Open(TcpClient tcp)
    {
        var link = new Link { tcp = tcp };
        new Thread(() =>
        {
            try
            {
                var r = new BinaryReader(tcp.GetStream());
                while (true) { int n = r.ReadInt32(); char t = (char)r.ReadByte(); link.inbox.Enqueue((t, r.ReadBytes(n))); }
            }
            catch (Exception) { link.closed = true; }
        }) { IsBackground = true }.Start();
        return link;
    }

    internal static void Send(Link link, char type, byte[] data)
    {
        if (link == null || link.closed) return;
        try
        {
            var w = new BinaryWriter(link.tcp.GetStream());
            w.Write(data.Length); w.Write((byte)type); w.Write(data); w.Flush();
        }
        catch (Exception) { link.closed = true; }
    }

    internal static void Listen(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() => { try { while (true) joining.Enqueue(Open(listener.AcceptTcpClient())); } catch (Exception) { } }) { IsBackground = true }.Start();
        Game.Say("server listening on 127.0.0.1:" + port);
    }

    internal static void Connect(string host, int port, string name)
    {
        ToServer = Open(new TcpClient(host, port));
        var p = new ZPackage();
        p.Write(ZNet.GetUID()); p.Write(name);
        Send(ToServer, 'H', p.GetArray());
        links.Add(ToServer);
    }

    static byte[] Zdo(ZDO z) { var p = new ZPackage(); z.Write(p); return p.GetArray(); }

    // What came in this frame.
    internal static void Poll()
    {
        while (joining.TryDequeue(out Link l)) links.Add(l);
        foreach (Link link in links.ToList())
        {
            while (link.inbox.TryDequeue(out var frame)) Handle(link, frame.Item1, frame.Item2);
            if (!link.closed) continue;
            links.Remove(link);
            if (link == ToServer) { Game.Say("the server closed the connection"); Program.Quit(); return; }
            if (link.peer == null) continue;
            ZNet.instance.peers.Remove(link.peer);
            Game.Say(link.peer.m_playerName + " left");
            // What the peer owned is the server's now.
            foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values) if (z.GetOwner() == link.peer.m_uid) z.SetOwner(ZNet.GetUID());
        }
    }

    static void Handle(Link link, char type, byte[] data)
    {
        var p = new ZPackage(data);
        switch (type)
        {
            case 'H':
                link.peer = new ZNetPeer { m_uid = p.ReadLong(), m_playerName = p.ReadString(), link = link };
                ZNet.instance.peers.Add(link.peer);
                var w = new ZPackage();
                w.Write(ZNet.GetUID());
                Send(link, 'W', w.GetArray());
                foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values) Send(link, 'Z', Zdo(z));
                ZoneSystem.instance.SendKeys(link.peer.m_uid);
                Game.Say(link.peer.m_playerName + " joined");
                break;
            case 'W':
                long server = p.ReadLong();
                ZRoutedRpc.instance.serverPeer = server;
                ZNet.instance.peers.Add(new ZNetPeer { m_uid = server, link = link, m_playerName = "server" });
                break;
            case 'R': ZRoutedRpc.instance.Route(data, link); break;
            case 'Z':
                ZDOMan.instance.Apply(p);
                Forward(link, type, data);
                break;
            case 'D':
                ZDOMan.instance.Forget(p.ReadZDOID());
                Forward(link, type, data);
                break;
        }
    }

    static void Forward(Link from, char type, byte[] data)
    {
        if (!ZNet.instance.IsServer()) return;
        foreach (ZNetPeer peer in ZNet.instance.peers) if (peer.link != from) Send(peer.link, type, data);
    }

    // What changed this frame goes out: ZDOs, and the player list from the server.
    internal static void Flush()
    {
        ZDOMan man = ZDOMan.instance;
        foreach (ZDO z in man.dirty) foreach (Link l in links) Send(l, 'Z', Zdo(z));
        foreach (ZDOID id in man.destroyed)
        {
            var p = new ZPackage(); p.Write(id);
            foreach (Link l in links) Send(l, 'D', p.GetArray());
        }
        man.dirty.Clear();
        man.destroyed.Clear();
        ZNet net = ZNet.instance;
        if (!net.IsServer()) return;
        var list = new List<ZNet.PlayerInfo>();
        if (Player.m_localPlayer != null) list.Add(new ZNet.PlayerInfo { m_name = Game.instance.GetPlayerProfile().GetName(), m_position = net.refPos });
        list.AddRange(net.peers.Select(peer => new ZNet.PlayerInfo { m_name = peer.m_playerName, m_position = peer.m_refPos }));
        var pkg = new ZPackage();
        pkg.Write(list.Count);
        foreach (var info in list) { pkg.Write(info.m_name); pkg.Write(info.m_position); }
        byte[] players = pkg.GetArray();
        if (players.SequenceEqual(lastPlayers)) return;
        lastPlayers = players;
        net.players = list;
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "PlayerList", pkg);
    }

    // The stand-in's own calls: positions to the server, the player list to everyone.
    internal static void Register(ZRoutedRpc rpc)
    {
        rpc.Register<Vector3>("RefPos", (sender, pos) => { ZNetPeer peer = ZNet.instance.GetPeer(sender); if (peer != null) peer.m_refPos = pos; });
        rpc.Register<ZPackage>("PlayerList", (sender, p) =>
        {
            if (ZNet.instance.IsServer()) return;
            var list = new List<ZNet.PlayerInfo>();
            for (int n = p.ReadInt(); n > 0; n--) list.Add(new ZNet.PlayerInfo { m_name = p.ReadString(), m_position = p.ReadVector3() });
            ZNet.instance.players = list;
        });
    }
}
