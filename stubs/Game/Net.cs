// Stand-in for the game's networking layer (ZDO, ZDOMan, ZNet, ZNetView, ZRoutedRpc, ZPackage, ZNetScene): one in-process session. Not the real game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public partial struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; private set; }
    public uint ID { get; private set; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)(ID * 2654435761u);
    public int CompareTo(ZDOID other) => UserID != other.UserID ? UserID.CompareTo(other.UserID) : ID.CompareTo(other.ID);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A networked object record: typed values by int key, owner, position and sector.</summary>
public partial class ZDO
{
    public ZDOID m_uid;
    public uint DataRevision { get; set; }
    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    internal bool m_valid = true;
    internal int m_sector;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    private void Put<T>(Dictionary<int, T> map, int hash, T value)
    {
        if (map.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        map[hash] = value;
        DataRevision++;
    }
    private static T Take<T>(Dictionary<int, T> map, int hash, T defaultValue) => map.TryGetValue(hash, out T v) ? v : defaultValue;

    public void Set(int hash, float value, bool okForNotOwner = false) => Put(m_floats, hash, value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(m_ints, hash, value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(int hash, string value) => Put(m_strings, hash, value);
    public void Set(int hash, Vector3 value) => Put(m_vec3, hash, value);
    public void Set(int hash, byte[] value) { m_bytes[hash] = value; DataRevision++; }
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(KeyValuePair<int, int> hashes, ZDOID id) { Set(hashes.Key, id.UserID); Set(hashes.Value, (long)id.ID); }

    public float GetFloat(int hash, float defaultValue = 0f) => Take(m_floats, hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Take(m_ints, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Take(m_longs, hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Take(m_strings, hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Take(m_vec3, hash, defaultValue);
    public bool GetVec3(int hash, out Vector3 value) => m_vec3.TryGetValue(hash, out value);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Take(m_bytes, hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);

    public static KeyValuePair<int, int> GetHashZDOID(string name)
        => new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());
    public ZDOID GetZDOID(KeyValuePair<int, int> hashes)
    {
        long user = GetLong(hashes.Key, 0L), id = GetLong(hashes.Value, 0L);
        return user == 0L && id == 0L ? ZDOID.None : new ZDOID(user, (uint)id);
    }

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public bool IsValid() => m_valid;
    public void SetDistant(bool distant) => Distant = distant;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { if (m_prefab != prefab) { m_prefab = prefab; DataRevision++; } }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        m_position = pos;
        DataRevision++;
        if (ZDOMan.instance != null) ZDOMan.instance.UpdateSector(this);
    }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { if (m_rotation == rot) return; m_rotation = rot; DataRevision++; }
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);
}

/// <summary>Holds every ZDO of the session, by id and by zone sector.</summary>
public partial class ZDOMan
{
    public static ZDOMan instance;
    /// <summary>
    /// The session id is a fixed constant here, so every ZDO this manager creates gets the same
    /// UserID and owner on every run, unlike the game, which generates a new session id each run.
    /// </summary>
    private const long SessionID = 1001L;
    private List<ZDO>[] m_objectsBySector = new List<ZDO>[100 * 100];
    private readonly List<ZDO> m_objectsOutside = new List<ZDO>();
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1u;

    public ZDOMan() { instance = this; }
    public static long GetSessionID() => s_actingPeer != 0L ? s_actingPeer : SessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(SessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(SessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        zdo.m_sector = -1;
        UpdateSector(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;
    public int NrOfObjects() => m_objectsByID.Count;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.m_valid) return;
        if (ZNetScene.instance != null) ZNetScene.instance.OnZDODestroyed(zdo);
        m_objectsByID.Remove(zdo.m_uid);
        SectorList(zdo.m_sector)?.Remove(zdo);
        zdo.m_valid = false;
    }

    private List<ZDO> SectorList(int sector) => sector < 0 ? null : sector == 0 ? m_objectsOutside : m_objectsBySector[sector];

    internal void UpdateSector(ZDO zdo)
    {
        if (!zdo.m_valid || !m_objectsByID.ContainsKey(zdo.m_uid)) return;
        int sector = ZoneSystem.GetSectorIndex(zdo.GetPosition()).Sector;
        if (sector == zdo.m_sector) return;
        SectorList(zdo.m_sector)?.Remove(zdo);
        zdo.m_sector = sector;
        if (sector > 0 && m_objectsBySector[sector] == null) m_objectsBySector[sector] = new List<ZDO>();
        SectorList(sector).Add(zdo);
    }
}

public partial class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
}

/// <summary>The session: server and local client at once; keeps the net time.</summary>
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly DateTime Epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private double m_netTime;
    private readonly Dictionary<long, ZNetPeer> m_peers = new Dictionary<long, ZNetPeer>();

    public partial class PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public Vector3 m_position;
    }

    private void Awake()
    {
        instance = this;
        long day = EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : 1200L;
        m_netTime = day * 1.3; // day 1, morning
        if (ZDOMan.instance == null) new ZDOMan();
        if (ZRoutedRpc.instance == null) new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    private void Update() => m_netTime += Time.deltaTime;

    /// <summary>
    /// Always true in this stub, which acts as server and local client at once; the game returns
    /// whether this instance is hosting the session.
    /// </summary>
    public bool IsServer() => true;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => Epoch.AddTicks((long)(m_netTime * TimeSpan.TicksPerSecond));
    /// <summary>Stand-in: sets the net time (seconds).</summary>
    public void SetNetTime(double seconds) => m_netTime = seconds;

    public ZNetPeer GetPeer(long uid) => m_peers.TryGetValue(uid, out ZNetPeer p) ? p : null;
    public ZNetPeer GetServerPeer() => null;
    /// <summary>Stand-in: pretend a remote peer is connected (or gone).</summary>
    public ZNetPeer AddPeer(long uid, string playerName)
    {
        var peer = new ZNetPeer { m_uid = uid, m_playerName = playerName };
        m_peers[uid] = peer;
        return peer;
    }
    public void RemovePeer(long uid) => m_peers.Remove(uid);

    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        foreach (Player p in Player.GetAllPlayers())
            if (p != null) list.Add(new PlayerInfo { m_name = p.name, m_characterID = p.GetZDOID(), m_position = p.transform.position });
        return list;
    }

    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
}

/// <summary>Ties a GameObject to its ZDO; per-object RPCs delivered in-process at once.</summary>
public partial class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public bool m_distant;
    public static bool m_forceDisableInit;
    private ZDO m_zdo;
    // Kept outside the component so a clone never shares its original's handlers.
    private static readonly ConditionalWeakTable<ZNetView, Dictionary<string, Action<long, object[]>>> s_rpcs =
        new ConditionalWeakTable<ZNetView, Dictionary<string, Action<long, object[]>>>();

    private void Awake()
    {
        m_zdo = null;
        if (m_forceDisableInit) return;
        ZDO loading = ZNetScene.s_loadingZdo;
        if (loading != null)
        {
            ZNetScene.s_loadingZdo = null;
            m_zdo = loading;
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid() && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    /// <summary>Detaches the ZDO (the object becomes invalid; the ZDO itself is kept).</summary>
    public void ResetZDO() => m_zdo = null;

    private Dictionary<string, Action<long, object[]>> Rpcs => s_rpcs.GetValue(this, _ => new Dictionary<string, Action<long, object[]>>());
    public void Register(string name, Action<long> f) => Rpcs[name] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => Rpcs[name] = (s, a) => f(s, ZRoutedRpc.Arg<T>(a, 0));
    public void Register<T, U>(string name, Action<long, T, U> f)
        => Rpcs[name] = (s, a) => f(s, ZRoutedRpc.Arg<T>(a, 0), ZRoutedRpc.Arg<U>(a, 1));

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid()) ZDOMan.DeliverTo(targetID, sender => HandleRPC(sender, method, parameters));
    }
    // As in the game, a call with no target goes to the ZDO's owner.
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(IsValid() ? m_zdo.GetOwner() : ZRoutedRpc.Everybody, method, parameters);

    internal bool HandleRPC(long sender, string method, object[] parameters)
    {
        if (!s_rpcs.TryGetValue(this, out var map) || !map.TryGetValue(method, out var handler)) return false;
        handler(sender, parameters ?? Array.Empty<object>());
        return true;
    }
}

/// <summary>Routed RPCs: to a ZDO's instance, or to handlers registered here; delivered in-process at once.</summary>
public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc() { instance = this; }

    internal static T Arg<T>(object[] args, int i)
    {
        object v = args != null && i < args.Length ? args[i] : null;
        if (v == null) return default;
        if (v is T t) return t;
        return (T)Convert.ChangeType(v, typeof(T));
    }
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => f(s, Arg<T>(a, 0));

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        long sender = ZDOMan.GetSessionID();
        if (parameters == null) parameters = Array.Empty<object>();
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(methodName, out var f)) f(sender, parameters);
            return;
        }
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(targetZDO) : null;
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        // Here targetPeerID is ignored, and the call runs only in this process and only if the
        // target ZDO's instance is loaded; a missing instance or unregistered method drops the
        // call silently. The game routes the call to the given peer, or to every peer when the
        // target is Everybody.
        if (view != null) view.HandleRPC(sender, methodName, parameters);
    }
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => InvokeRoutedRPC(Everybody, ZDOID.None, methodName, parameters);
}

/// <summary>A byte package written and read in order.</summary>
public partial class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_writer.Flush(); m_stream.Position = 0; }

    public void Write(int v) => m_writer.Write(v);
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); m_writer.Write(v.w); }

    public int ReadInt() => m_reader.ReadInt32();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
}

/// <summary>The prefab table and the loaded instances of ZDOs.</summary>
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private int m_mappedCount = -1;
    /// <summary>The ZDO being loaded; the next ZNetView.Awake takes it.</summary>
    internal static ZDO s_loadingZdo;

    private void Awake() { instance = this; MapPrefabs(); }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void MapPrefabs()
    {
        m_namedPrefabs.Clear();
        foreach (GameObject go in m_prefabs)
            if (go != null) m_namedPrefabs[Utils.GetPrefabName(go).GetStableHashCode()] = go;
        m_mappedCount = m_prefabs.Count;
    }

    public GameObject GetPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash)
    {
        if (m_mappedCount != m_prefabs.Count) MapPrefabs();
        return m_namedPrefabs.TryGetValue(hash, out GameObject go) && go != null ? go : null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;
    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    /// <summary>
    /// Always true in this stub, which never waits for zones to load; the game reports whether the
    /// area around the point has been loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView v) && ReferenceEquals(v, view)) m_instances.Remove(zdo);
    }

    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            RemoveInstance(zdo, view);
            view.ResetZDO();
            if (zdo.IsOwner() && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    /// <summary>A destroyed ZDO takes its loaded instance with it.</summary>
    internal void OnZDODestroyed(ZDO zdo)
    {
        ZNetView view = FindInstance(zdo);
        m_instances.Remove(zdo);
        if (view == null) return;
        view.ResetZDO();
        Object.Destroy(view.gameObject);
    }

    /// <summary>Stand-in: the object goes away as if its zone unloaded; the ZDO is kept.</summary>
    public void Unload(ZNetView view)
    {
        if (view == null) return;
        ZDO zdo = view.GetZDO();
        if (zdo != null) RemoveInstance(zdo, view);
        view.ResetZDO();
        Object.Destroy(view.gameObject);
    }

    /// <summary>Stand-in: instantiates the ZDO's prefab at its position and rotation with the ZDO attached.</summary>
    public GameObject Load(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid()) return null;
        ZNetView loaded = FindInstance(zdo);
        if (loaded != null) return loaded.gameObject;
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZDO previous = s_loadingZdo;
        s_loadingZdo = zdo;
        try
        {
            GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            if (!go.activeSelf) go.SetActive(true);
            return go;
        }
        finally { s_loadingZdo = previous; }
    }
}
