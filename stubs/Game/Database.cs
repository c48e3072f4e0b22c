// Stand-in for the game's object database, network scene and network objects. The network itself is
// not rebuilt: each placed object gets a ZDO of its own, owned by this machine until another claims it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a: the same text gives the same number in every run and on every machine.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The game's GetStableHashCode uses another formula, so these numbers differ from the
            // game's; they only have to agree within this program.
            uint hash = 2166136261;
            foreach (char c in str)
                hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name)
    {
        m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item);
        return item;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(x => x.m_nameHash == nameHash);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    // Removes a placed object for good, its ZDO with it; an object unloaded with its zone keeps its ZDO.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        // The ZDO is removed whether or not this machine owns it; the game destroys it only for
        // its owner.
        if (view != null && view.GetZDO() != null)
            ZDOMan.instance.DestroyZDO(view.GetZDO());
        Object.Destroy(go);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_dedicated;

    private void Awake()
    {
        instance = this;
    }

    public bool IsDedicated() => m_dedicated;
}

public struct ZDOID
{
    public long m_id;
}

public class ZDOMan
{
    public static readonly ZDOMan instance = new ZDOMan();
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private long m_nextId;

    public ZDO CreateNewZDO()
    {
        var zdo = new ZDO { m_uid = new ZDOID { m_id = ++m_nextId } };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
}

public class ZDO
{
    public ZDOID m_uid;
    // The session of this machine; another machine's objects have other owners.
    public static readonly long LocalSessionID = System.DateTime.UtcNow.Ticks;
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    private readonly Dictionary<string, long> m_longs = new Dictionary<string, long>();
    private long m_owner;

    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out string value) ? value : defaultValue;

    public long GetLong(string name, long defaultValue = 0) => m_longs.TryGetValue(name, out long value) ? value : defaultValue;

    public void Set(string name, string value) => m_strings[name] = value;

    public void Set(string name, long value) => m_longs[name] = value;

    public bool IsOwner() => m_owner == LocalSessionID;

    public void SetOwner(long uid) => m_owner = uid;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = ZDOMan.instance.CreateNewZDO();
        m_zdo.SetOwner(ZDO.LocalSessionID);
    }

    private void OnDestroy()
    {
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void ClaimOwnership() => m_zdo?.SetOwner(ZDO.LocalSessionID);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class StatusEffect : ScriptableObject
{
    public int m_nameHash => name.GetStableHashCode();
}

public class SE_Stats : StatusEffect
{
}
