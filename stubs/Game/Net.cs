// Stand-in for the game's network layer: ZDO store, ZPackage serializer, peers, routed and per-object RPCs (in memory, no sockets).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Simulates the game's networking inside one process. Strings map to stable int hashes, ZPackage
/// writes and reads RPC arguments through a BinaryWriter and a BinaryReader over one MemoryStream,
/// ZDO keeps an object's values in per-type dictionaries keyed by those hashes, and ZDOMan holds
/// the ZDOs it creates by their ZDOID. ZNet.Awake must run first: it sets ZNet.instance, creates
/// the ZDOMan and the ZRoutedRpc whose static instance fields the other classes use, and registers
/// the local peer with the ZRoutedRpc. ZNet.AddPeer adds simulated remote players that have only an
/// in-memory socket behind them. A routed call to one of those players runs through ZNet.RunAs,
/// which sets the shared static s_actingPeer and Player.m_localPlayer for the length of the call
/// and restores them afterwards, so GetSessionID, GetUID, IsServer and ZDO.IsOwner answer as that
/// peer's client would.
/// </summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public struct Vector2s : IEquatable<Vector2s>
{
    public int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => x * 397 ^ y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>Binary writer/reader over a byte buffer, the game's wire format for RPC arguments.</summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { Load(data); }
    public ZPackage(string base64String) : this() { if (!string.IsNullOrEmpty(base64String)) Load(Convert.FromBase64String(base64String)); }

    public void Load(byte[] data) { Clear(); m_writer.Write(data); m_stream.Position = 0; }
    public void Clear() { m_writer.Flush(); m_stream.SetLength(0); m_stream.Position = 0; }
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) { m_writer.Flush(); m_stream.Position = pos; }
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }

    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(ulong v) => m_writer.Write(v);
    public void Write(short v) => m_writer.Write(v);
    public void Write(ushort v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(byte v) => m_writer.Write(v);
    public void Write(sbyte v) => m_writer.Write(v);
    public void Write(char v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Vector2s v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(Quaternion v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); m_writer.Write(v.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(HitData hit) => hit.Serialize(this);

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public short ReadShort() => m_reader.ReadInt16();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public sbyte ReadSByte() => m_reader.ReadSByte();
    public char ReadChar() => m_reader.ReadChar();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Vector2s ReadVector2i() => new Vector2s(ReadInt(), ReadInt());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
    public HitData ReadHitData() { var h = new HitData(); h.Deserialize(this); return h; }

    /// <summary>Writes one RPC argument of any supported type.</summary>
    public void WriteObject(object o)
    {
        switch (o)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case ulong v: Write(v); break;
            case short v: Write(v); break;
            case ushort v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case byte v: Write(v); break;
            case sbyte v: Write(v); break;
            case char v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Vector2s v: Write(v); break;
            case Quaternion v: Write(v); break;
            case ZDOID v: Write(v); break;
            case HitData v: Write(v); break;
            case string[] v: Write(v.Length); foreach (string s in v) Write(s); break;
            case Enum v: Write(Convert.ToInt32(v)); break;
            case null: Write(""); break;
            default: throw new ArgumentException("ZPackage: unsupported type " + o.GetType());
        }
    }

    /// <summary>Reads one RPC argument of the given type.</summary>
    public object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(ulong)) return ReadULong();
        if (t == typeof(short)) return ReadShort();
        if (t == typeof(ushort)) return ReadUShort();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(byte)) return ReadByte();
        if (t == typeof(sbyte)) return ReadSByte();
        if (t == typeof(char)) return ReadChar();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Vector2s)) return ReadVector2i();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(HitData)) return ReadHitData();
        if (t == typeof(string[])) { var a = new string[ReadInt()]; for (int i = 0; i < a.Length; i++) a[i] = ReadString(); return a; }
        if (t.IsEnum) return Enum.ToObject(t, ReadInt());
        throw new ArgumentException("ZPackage: unsupported type " + t);
    }
}

/// <summary>One networked object's state: typed values keyed by the stable hash of their names.</summary>
public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<Type, Dictionary<int, object>> m_values = new Dictionary<Type, Dictionary<int, object>>();
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    public bool Persistent { get; set; } = true;
    public bool Distant { get; set; }
    public ZDO.ObjectType Type { get; set; }
    public uint DataRevision { get; set; }
    internal bool m_valid = true;

    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    private void Put<T>(int hash, T v)
    {
        if (!m_values.TryGetValue(typeof(T), out var d)) m_values[typeof(T)] = d = new Dictionary<int, object>();
        d[hash] = v; DataRevision++;
    }
    private T Take<T>(int hash, T def)
    {
        return m_values.TryGetValue(typeof(T), out var d) && d.TryGetValue(hash, out object v) ? (T)v : def;
    }
    private bool Has<T>(int hash) => m_values.TryGetValue(typeof(T), out var d) && d.ContainsKey(hash);
    private bool Drop<T>(int hash) => m_values.TryGetValue(typeof(T), out var d) && d.Remove(hash);

    public bool IsValid() => m_valid;
    /// <summary>Owned here: by the acting session; outside a delivery this process also runs the added players' own objects.</summary>
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID() || (ZNet.s_actingPeer == null && ZNet.instance != null && ZNet.instance.GetPeer(m_owner) != null);
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public void SetOwner(long uid) => m_owner = uid;
    public long Owner { get => m_owner; set => m_owner = value; }
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);

    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => Put(hash, value);
    public void Set(string name, int value, bool okForNotOwner) => Set(name, value);
    public void Set(string name, uint value) => Put(name.GetStableHashCode(), (int)value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(string name, Vector3 value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(string name, Quaternion value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(string name, byte[] value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, byte[] value) => Put(hash, value);
    public void Set(string name, ZDOID value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, ZDOID value) => Put(hash, value);

    public int GetInt(string name, int defaultValue = 0) => Take(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Take(hash, defaultValue);
    public bool GetInt(string name, out int value) { value = GetInt(name); return Has<int>(name.GetStableHashCode()); }
    public float GetFloat(string name, float defaultValue = 0f) => Take(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Take(hash, defaultValue);
    public bool GetFloat(string name, out float value) { value = GetFloat(name); return Has<float>(name.GetStableHashCode()); }
    public long GetLong(string name, long defaultValue = 0L) => Take(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Take(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Take(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Take(hash, defaultValue);
    public bool GetString(string name, out string value) { value = GetString(name); return Has<string>(name.GetStableHashCode()); }
    public bool GetBool(string name, bool defaultValue = false) => Take(name.GetStableHashCode(), defaultValue ? 1 : 0) != 0;
    public bool GetBool(int hash, bool defaultValue = false) => Take(hash, defaultValue ? 1 : 0) != 0;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Take(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Take(hash, defaultValue);
    public bool GetVec3(string name, out Vector3 value) { value = GetVec3(name, Vector3.zero); return Has<Vector3>(name.GetStableHashCode()); }

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab;
}

/// <summary>The table of every ZDO in the world, with sector scans and prefab scans.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public Action<ZDO> m_onZDODestroyed;

    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }

    public static long GetSessionID() => ZNet.s_actingPeer != null ? ZNet.s_actingPeer.m_uid : s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(GetSessionID(), m_nextUid++) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(GetSessionID());
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    /// <summary>A peer left: its non-persistent objects go, its persistent ones are left without owner.</summary>
    internal void RemovePeer(long uid)
    {
        foreach (ZDO z in AllZDOs())
            if (z.GetOwner() == uid) { if (z.Persistent) z.SetOwner(0L); else DestroyZDO(z); }
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid()) return;
        m_objectsByID.Remove(zdo.m_uid);
        zdo.m_valid = false;
        m_onZDODestroyed?.Invoke(zdo);
        ZNetScene.instance?.OnZDODestroyed(zdo);
    }

    public void FindSectorObjects(Vector2s sector, int area, int distantArea, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (ZDO z in m_objectsByID.Values)
        {
            Vector2s s = z.GetSector();
            int d = Math.Max(Math.Abs(s.x - sector.x), Math.Abs(s.y - sector.y));
            if (d <= area) sectorObjects.Add(z);
            else if (d <= distantArea && z.Distant) (distantSectorObjects ?? sectorObjects).Add(z);
        }
    }

    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
        => FindSectorObjects(sector, distance.NearSimulationDistance, distance.FarSimulationDistance, sectorObjects, distantSectorObjects);

    /// <summary>Collects every ZDO of the prefab; returns true when the scan is complete (one pass here).</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        if (index > 0) return true;
        foreach (ZDO z in m_objectsByID.Values) if (z.GetPrefab() == hash) zdos.Add(z);
        index = 1;
        return true;
    }

    public List<ZDO> GetAllZDOsWithPrefab(string prefab)
    {
        var list = new List<ZDO>(); int i = 0;
        GetAllZDOsWithPrefabIterative(prefab, list, ref i);
        return list;
    }

    public IEnumerable<ZDO> AllZDOs() => new List<ZDO>(m_objectsByID.Values);
}

public interface ISocket
{
    string GetHostName();
    bool IsConnected();
}

/// <summary>In-memory socket: just a host name (the peer's platform id).</summary>
public class ZMemorySocket : ISocket
{
    private readonly string m_host;
    public ZMemorySocket(string host) { m_host = host; }
    public string GetHostName() => m_host;
    /// <summary>
    /// Fixed to true in this stub, unlike the game's network sockets, which report whether the
    /// connection is still open.
    /// </summary>
    public bool IsConnected() => true;
}

public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();
    public ZRpc(ISocket socket) { m_socket = socket; }
    public ISocket GetSocket() => m_socket;
    public bool IsConnected() => m_socket.IsConnected();

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = (r, p) => f(r, (T)p.ReadObject(typeof(T)));
    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = (r, p) => f(r);

    /// <summary>Delivers at once to this connection's own handlers (the two ends share one process).</summary>
    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (object o in parameters) pkg.WriteObject(o);
        pkg.SetPos(0);
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var f)) f(this, pkg);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    /// <summary>Routed RPC names sent to this (remote, simulated) peer; their handlers run as its client (ZNet.RunAs).</summary>
    public List<string> m_received = new List<string>();

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => true;
}

public class SyncedList
{
    private readonly List<string> m_list = new List<string>();
    public bool Contains(string s) => m_list.Contains(s);
    public void Add(string s) { if (!m_list.Contains(s)) m_list.Add(s); }
    public void Remove(string s) => m_list.Remove(s);
    public int Count() => m_list.Count;
}

/// <summary>The server: this process, with the local player's own peer and any extra players the host adds.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    public SyncedList m_adminList = new SyncedList();
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private double m_netTime = 2040.0;
    private Vector3 m_referencePosition;
    private bool m_isServer = true;
    internal ZNetPeer m_localPeer;
    internal static long s_localUid;
    /// <summary>The added peer whose client is running a delivery right now (null: the server with the host's player).</summary>
    internal static ZNetPeer s_actingPeer;
    private static Player s_serverLocalPlayer;

    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword, ErrorAlreadyConnected, ErrorBanned, ErrorFull }

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (s_localUid == 0L) s_localUid = 1000L + new System.Random().Next(1, 1 << 30);
        m_zdoMan = new ZDOMan(s_localUid);
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_localPeer = new ZNetPeer(new ZMemorySocket("local"), true) { m_uid = s_localUid, m_playerName = "" };
        m_routedRpc.AddPeer(m_localPeer);
        m_connectionStatus = ConnectionStatus.Connected;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        foreach (ZNetPeer peer in m_peers)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(peer.m_characterID) : null;
            if (go != null) peer.m_refPos = go.transform.position;
        }
        UpdatePlayerList();
    }

    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;
    public bool IsServer() => m_isServer && s_actingPeer == null;
    /// <summary>
    /// Fixed to false in this stub, unlike the game, where it is true when the process runs as a
    /// dedicated server with no local player.
    /// </summary>
    public bool IsDedicated() => false;
    public long GetUID() => s_actingPeer != null ? s_actingPeer.m_uid : s_localUid;

    /// <summary>Runs a delivery as the client of peer uid would: its uid and session, its player as the local player, not the server.
    /// The server's uid (or an unknown one) runs it as the server with the host's player.</summary>
    public static void RunAs(long uid, Action action)
    {
        ZNetPeer peer = instance != null && uid != s_localUid ? instance.GetPeer(uid) : null;
        ZNetPeer outerPeer = s_actingPeer;
        if (peer == outerPeer) { action(); return; }
        Player outerLocal = Player.m_localPlayer;
        if (outerPeer == null) s_serverLocalPlayer = outerLocal;
        s_actingPeer = peer;
        GameObject character = peer != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(peer.m_characterID) : null;
        Player.m_localPlayer = peer == null ? s_serverLocalPlayer : character != null ? character.GetComponent<Player>() : null;
        try { action(); }
        finally { s_actingPeer = outerPeer; Player.m_localPlayer = outerLocal; }
    }

    /// <summary>" name" of the peer whose client is acting, for what its screen shows; "" for the host.</summary>
    internal static string ActingTag => s_actingPeer != null ? " " + s_actingPeer.m_playerName : "";
    public double GetTimeSeconds() => m_netTime;

    /// <summary>Remote peers; the local player is not a peer of its own server (as in the game).</summary>
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer p in m_peers) if (p.m_uid == uid) return p;
        return null;
    }
    public ZNetPeer GetPeerByPlayerName(string name)
    {
        foreach (ZNetPeer p in m_peers) if (p.m_playerName == name) return p;
        return null;
    }
    /// <summary>A client's connection to the server (null on the server itself).</summary>
    public ZNetPeer GetServerPeer() => s_actingPeer != null ? m_localPeer : null;
    public int GetNrOfPlayers() => m_players.Count;
    public List<PlayerInfo> GetPlayerList() => m_players;

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public bool ListContainsId(SyncedList list, string id) => list.Contains(id);
    /// <summary>The server's own client is the host; a joined client is admin only when its host name is on the admin list.</summary>
    public bool LocalPlayerIsAdminOrHost() => s_actingPeer == null || IsAdmin(s_actingPeer.m_socket.GetHostName());

    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition;
    public SimulationDistance GetSyncedSimulationDistance() => new SimulationDistance(ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2, ZoneSystem.instance != null ? ZoneSystem.instance.m_activeDistantArea : 2, true);

    /// <summary>Adds a remote player's peer (host's "join"): the game then exchanges its peer info.</summary>
    public ZNetPeer AddPeer(string name, string hostName)
    {
        long uid = 2000L + m_peers.Count + 1 + new System.Random().Next(1, 1 << 20);
        var peer = new ZNetPeer(new ZMemorySocket(hostName), false) { m_uid = uid, m_playerName = name };
        m_peers.Add(peer);
        m_routedRpc.AddPeer(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        var pkg = new ZPackage();
        pkg.Write(uid); pkg.Write(name);
        peer.m_rpc.Invoke("PeerInfo", pkg);
        return peer;
    }

    /// <summary>A remote player leaves: its peer goes, its character with it, its non-persistent objects are removed and the
    /// rest it owned is left without owner; what its own client had added to shared objects goes with its client.</summary>
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        m_routedRpc.RemovePeer(peer);
        ZDOMan.instance.DestroyZDO(ZDOMan.instance.GetZDO(peer.m_characterID));
        ZDOMan.instance.RemovePeer(peer.m_uid);
        EngineLoop.DestroyClientComponents(peer.m_uid);
        UpdatePlayerList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = null;
        foreach (ZNetPeer p in m_peers) if (p.m_rpc == rpc) peer = p;
        if (peer == null) return;
        pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
    }

    internal void UpdatePlayerList()
    {
        m_players.Clear();
        foreach (Player p in Player.GetAllPlayers())
        {
            ZNetView nv = p.GetComponent<ZNetView>();
            m_players.Add(new PlayerInfo
            {
                m_name = p.GetPlayerName(), m_host = p.m_hostName,
                m_characterID = nv != null && nv.GetZDO() != null ? nv.GetZDO().m_uid : ZDOID.None,
                m_publicPosition = true, m_position = p.transform.position
            });
        }
    }
}

/// <summary>Routed RPCs: a call goes to the handlers registered on the target peer (0 = everybody).</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0L;
    public Action<long> m_onNewPeer;
    private readonly bool m_server;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public ZRoutedRpc(bool server) { m_server = server; instance = this; }

    internal void AddPeer(ZNetPeer peer) { m_peers.Add(peer); if (!peer.m_server) m_onNewPeer?.Invoke(peer.m_uid); }
    internal void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private long GetServerPeerID() => ZNet.s_localUid;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, R<T>(p));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, R<T>(p), R<U>(p));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, R<T>(p), R<U>(p), R<V>(p));
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, R<T>(p), R<U>(p), R<V>(p), R<B>(p));
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    internal static T R<T>(ZPackage p) => (T)p.ReadObject(typeof(T));

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    /// <summary>All peers live in this process and share one handler table. A call to an added peer runs the handler as that peer's
    /// client would (ZNet.RunAs); a call to everybody runs it once, as the server: this process holds one copy of the world's objects,
    /// so a broadcast's host-side work must not run again per peer.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (object o in parameters) pkg.WriteObject(o);
        byte[] data = pkg.GetArray();
        long sender = ZNet.instance != null ? ZNet.instance.GetUID() : ZNet.s_localUid;
        m_functions.TryGetValue(methodName.GetStableHashCode(), out var f);
        if (f != null && (targetPeerID == Everybody || targetPeerID == ZNet.s_localUid)) ZNet.RunAs(ZNet.s_localUid, () => f(sender, new ZPackage(data)));
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (peer.m_server || (targetPeerID != Everybody && targetPeerID != peer.m_uid)) continue;
            peer.m_received.Add(methodName);
            if (f != null && targetPeerID == peer.m_uid) ZNet.RunAs(peer.m_uid, () => f(sender, new ZPackage(data)));
        }
    }
}

/// <summary>Hashes of the ZDO value names the game uses.</summary>
public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_attackers = "attackers".GetStableHashCode();
}
