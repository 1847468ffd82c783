// Stand-in for the game's networked-object scene: ZNetView (object <-> ZDO, per-object RPCs) and ZNetScene (prefab table, instances).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Ties a GameObject to its ZDO and carries the object's RPCs (the object exists once, in this process).</summary>
public class ZNetView : MonoBehaviour
{
    public static long Everybody = 0L;
    public static bool m_forceDisableInit;
    internal static ZDO m_initZDO;
    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    private ZDO m_zdo;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null) { m_zdo = m_initZDO; m_initZDO = null; }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject.name).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set("scale", transform.localScale);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy() { if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo, this); }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() => m_zdo = null;
    public void SetLocalScale(Vector3 scale) { transform.localScale = scale; if (IsValid() && m_syncInitialScale) m_zdo.Set("scale", scale); }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject.name);
    public void Destroy() { ZNetScene.instance.Destroy(gameObject); }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, ZRoutedRpc.R<T>(p));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, ZRoutedRpc.R<T>(p), ZRoutedRpc.R<U>(p));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, ZRoutedRpc.R<T>(p), ZRoutedRpc.R<U>(p), ZRoutedRpc.R<V>(p));
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, ZRoutedRpc.R<T>(p), ZRoutedRpc.R<U>(p), ZRoutedRpc.R<V>(p), ZRoutedRpc.R<B>(p));
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => m_functions[name.GetStableHashCode()] = (s, p) => f(s, ZRoutedRpc.R<T>(p), ZRoutedRpc.R<U>(p), ZRoutedRpc.R<V>(p), ZRoutedRpc.R<B>(p), ZRoutedRpc.R<K>(p));
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>Call to the owner.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : Everybody, method, parameters);

    /// <summary>Serializes the arguments and runs this object's handler (its single copy lives here) as the target's client
    /// would; a call to everybody runs once, as the owner's.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || !m_functions.TryGetValue(method.GetStableHashCode(), out var f)) return;
        var pkg = new ZPackage();
        foreach (object o in parameters) pkg.WriteObject(o);
        pkg.SetPos(0);
        long sender = ZNet.instance != null ? ZNet.instance.GetUID() : ZNet.s_localUid;
        // Nothing goes over the network in this stub, while the game's version hands the call to
        // the routed RPC system, which delivers it to the target peer, or to every peer for
        // Everybody.
        ZNet.RunAs(targetID == Everybody ? m_zdo.GetOwner() : targetID, () => f(sender, pkg));
    }
}

/// <summary>Keeps the transform in step with the ZDO (here: writes the owner's position into it).</summary>
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    /// <summary>
    /// Only the owner's half is done here, while in the game a non-owner also moves its transform
    /// toward the position and rotation stored in the ZDO.
    /// </summary>
    private void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_syncPosition) m_nview.GetZDO().SetPosition(transform.position);
        if (m_syncRotation) m_nview.GetZDO().SetRotation(transform.rotation);
    }
}

/// <summary>The game's prefab table and the live networked objects.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempNear = new List<ZDO>();
    private readonly List<ZDO> m_tempDistant = new List<ZDO>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) ? v : null;
    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        ZNetView v = FindInstance(zdo);
        return v != null ? v.gameObject : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo, ZNetView view) { if (m_instances.TryGetValue(zdo, out ZNetView v) && v == view) m_instances.Remove(zdo); }

    /// <summary>
    /// Always true in this stub, while the game's version returns false until the zones around the
    /// point are loaded and their objects have been created.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;
    public static bool InActiveArea(Vector2s zone, Vector3 refPoint) => InActiveArea(zone, ZoneSystem.GetZone(refPoint));
    public static bool InActiveArea(Vector3 point, Vector3 refPoint) => InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(refPoint));
    public static bool InActiveArea(Vector2s zone, Vector2s refCenterZone)
    {
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea - 1 : 1;
        return zone.x >= refCenterZone.x - area && zone.x <= refCenterZone.x + area && zone.y <= refCenterZone.y + area && zone.y >= refCenterZone.y - area;
    }

    /// <summary>The owner destroys the object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null)
        {
            ZDO zdo = nview.GetZDO();
            nview.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView v)) return;
        m_instances.Remove(zdo);
        if (v != null) { v.ResetZDO(); UnityEngine.Object.Destroy(v.gameObject); }
    }

    private void Update()
    {
        if (ZNet.instance == null || ZDOMan.instance == null || ZoneSystem.instance == null) return;
        m_tempNear.Clear(); m_tempDistant.Clear();
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        ZDOMan.instance.FindSectorObjects(zone, ZoneSystem.instance.m_activeArea, ZoneSystem.instance.m_activeDistantArea, m_tempNear, m_tempDistant);
        foreach (Player p in Player.GetAllPlayers())
            if (p != Player.m_localPlayer)
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(p.transform.position), ZoneSystem.instance.m_activeArea, 0, m_tempNear, null);
        CreateObjects(m_tempNear, m_tempDistant);
        RemoveObjects(m_tempNear, m_tempDistant);
    }

    /// <summary>Re-creates the objects of near ZDOs that have no instance (e.g. after they were unloaded).</summary>
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        // Only the near list is used here, and every missing object is made in one frame, while
        // the game's version also creates the objects of distant ZDOs and limits how many it makes
        // per frame.
        foreach (ZDO zdo in currentNearObjects)
        {
            if (m_instances.ContainsKey(zdo) || !zdo.IsValid()) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null || prefab.GetComponent<ZNetView>() == null) continue;
            ZNetView.m_initZDO = zdo;
            GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            go.SetActive(true);
            ZNetView.m_initZDO = null;
        }
    }

    /// <summary>Unloads instances whose ZDO is no longer near (the ZDO stays).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var keep = new HashSet<ZDO>(currentNearObjects);
        keep.UnionWith(currentDistantObjects);
        var remove = new List<ZNetView>();
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
        {
            if (kv.Value == null || keep.Contains(kv.Key)) continue;
            if (kv.Value.GetComponent<Player>() != null) continue;
            if (GetPrefab(kv.Key.GetPrefab()) == null) continue; // could not be re-created: keep it loaded
            remove.Add(kv.Value);
        }
        foreach (ZNetView v in remove)
        {
            ZDO zdo = v.GetZDO();
            m_instances.Remove(zdo);
            v.ResetZDO();
            UnityEngine.Object.Destroy(v.gameObject);
        }
    }
}
