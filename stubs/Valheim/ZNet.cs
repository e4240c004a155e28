// Stand-in for the game's network world (ZNetScene, ZNetView, ZDO, ZDOID, ZDOMan): every networked
// object that wakes gets a ZDO held in memory, objects are found by ZDOID, and a new ZNetScene
// re-creates the objects of the ZDOs it has no instance for, as a world load does.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct ZDOID
{
    public static readonly ZDOID None = default(ZDOID);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    readonly int m_prefab;
    readonly long m_owner;
    Vector3 m_position;
    Quaternion m_rotation;
    readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public ZDO(ZDOID uid, int prefab, long owner, Vector3 position, Quaternion rotation)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_owner = owner;
        m_position = position;
        m_rotation = rotation;
    }

    public int GetPrefab() => m_prefab;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetPosition(Vector3 position) => m_position = position;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    public void Set(string name, ZDOID value) => m_values[name] = value;
    public void Set(string name, Vector3 value) => m_values[name] = value;
    public void Set(string name, Quaternion value) => m_values[name] = value;
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;

    public ZDOID GetZDOID(string name) => Get(name, ZDOID.None);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name, defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);

    T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out var value) && value is T typed ? typed : defaultValue;
}

/// <summary>The world's ZDOs, kept across world loads as a saved world keeps them.</summary>
public class ZDOMan
{
    public static ZDOMan instance = new ZDOMan();
    const long SessionID = 1;
    uint m_nextUid = 1;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public static long GetSessionID() => SessionID;

    public ZDO CreateNewZDO(Vector3 position, Quaternion rotation, int prefab)
    {
        var zdo = new ZDO(new ZDOID(SessionID, m_nextUid++), prefab, SessionID, position, rotation);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    public List<ZDO> GetAllZDOs() => m_objectsByID.Values.ToList();
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set while a placement ghost is made: its view gets no ZDO and is marked as a ghost.</summary>
    public static bool m_forceDisableInit;
    internal static ZDO m_initZDO;
    ZDO m_zdo;
    bool m_ghost;

    void Awake()
    {
        if (m_forceDisableInit)
        {
            m_ghost = true;
            return;
        }
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, transform.rotation,
            GetPrefabName(gameObject).GetStableHashCode());
        m_initZDO = null;
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    void Awake()
    {
        instance = this;
        // Prefabs lie under an inactive root, as assets do, so none of their components wakes.
        var assets = new GameObject("Prefabs").transform;
        assets.gameObject.SetActive(false);
        assets.SetParent(transform, false);
        m_prefabs.Add(VanillaPrefabs.Drakkar(assets));
        m_prefabs.Add(VanillaPrefabs.Workbench(assets));
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        // The objects of ZDOs without an instance are created from their prefabs, as when a world
        // loads or an area comes near.
        foreach (var zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (m_instances.ContainsKey(zdo)) continue;
            var prefab = GetPrefab(zdo.GetPrefab());
            if (!prefab) continue;
            ZNetView.m_initZDO = zdo;
            Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.m_initZDO = null;
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;

    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out var view) && view ? view.gameObject : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
}

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs (32-bit FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}
