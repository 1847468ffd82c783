// Stand-in for the game's items and building: ItemDrop/ItemData, Inventory, ObjectDB, Recipe, Piece, WearNTear and small world objects.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24 }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public float m_blockPower = 10f;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
            public PieceTable m_buildPieces;
            public StatusEffect m_equipStatusEffect;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2s m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            ItemData c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Material: case ItemType.Consumable: case ItemType.Trophy: case ItemType.Misc: case ItemType.Fish:
                case ItemType.None: case ItemType.Customization: case ItemType.AmmoNonEquipable:
                    return false;
            }
            return true;
        }
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.TwoHandedWeapon
            || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Torch || m_shared.m_itemType == ItemType.Tool;
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public HitData.DamageTypes GetDamage() { HitData.DamageTypes d = m_shared.m_damages; d.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, m_quality - 1)); return d; }
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
    }

    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject.name)) : null;
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            if (zdo.GetInt("stack", -1) >= 0) m_itemData.m_stack = zdo.GetInt("stack", 1); else zdo.Set("stack", m_itemData.m_stack);
            m_nview.Register("RequestOwn", s => m_nview.ClaimOwnership());
        }
    }

    private void OnDestroy() { s_instances.Remove(this); }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("stack", m_itemData.m_stack);
        m_nview.GetZDO().Set("quality", m_itemData.m_quality);
        m_nview.GetZDO().Set("durability", m_itemData.m_durability);
    }
    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("stack", m_itemData.m_stack);
    }
    public string GetHoverText() => Localization.instance.Localize(m_itemData.m_shared.m_name) + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public bool Interact(Humanoid character, bool repeat, bool alt) => Pickup(character);
    public bool UseItem(Humanoid user, ItemData item) => false;

    public bool Pickup(Humanoid character)
    {
        if (character == null || !character.GetInventory().CanAddItem(m_itemData)) return false;
        character.GetInventory().AddItem(m_itemData.Clone());
        if (m_nview != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
        return true;
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab != null ? item.m_dropPrefab : ObjectDB.instance?.GetItemPrefab(item.m_shared.m_name);
        if (prefab == null) return null;
        GameObject go = Instantiate(prefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.SetStack(drop.m_itemData.m_stack);
        return drop;
    }

}

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public int NrOfItems() => m_inventory.Count;
    public bool IsTeleportable() => m_inventory.TrueForAll(i => i.m_shared.m_teleportable);
    private void Changed() => m_onChanged?.Invoke();

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int free = GetEmptySlots() * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality) free += i.m_shared.m_maxStackSize - i.m_stack;
        return free >= stack;
    }
    public bool CanAddItem(GameObject prefab, int stack = -1) { ItemDrop d = prefab.GetComponent<ItemDrop>(); return d != null && CanAddItem(d.m_itemData, stack); }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (left <= 0) break;
            if (i.m_shared.m_name != item.m_shared.m_name || i.m_quality != item.m_quality || i.m_stack >= i.m_shared.m_maxStackSize) continue;
            int add = Mathf.Min(left, i.m_shared.m_maxStackSize - i.m_stack);
            i.m_stack += add; left -= add;
        }
        while (left > 0)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
            copy.m_gridPos = FindEmptySlot();
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        if (!AddItem(item)) return null;
        return m_inventory.FindLast(i => i.m_shared.m_name == item.m_shared.m_name);
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool worldLevelBased = false)
    {
        GameObject prefab = ObjectDB.instance?.GetItemPrefab(name);
        ItemDrop.ItemData item = AddItem(prefab, stack);
        if (item != null) { item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID; item.m_crafterName = crafterName; }
        return item;
    }

    private Vector2s FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Exists(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2s(x, y);
        return new Vector2s(-1, -1);
    }

    public bool RemoveItem(ItemDrop.ItemData item) { bool r = m_inventory.Remove(item); if (r) Changed(); return r; }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData i in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (!Matches(i, name) || (itemQuality >= 0 && i.m_quality != itemQuality)) continue;
            int n = Mathf.Min(amount, i.m_stack);
            i.m_stack -= n; amount -= n;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory) if (Matches(i, name) && (quality < 0 || i.m_quality == quality)) n += i.m_stack;
        return n;
    }

    /// <summary>An item matches by its shared name ($token) or by its prefab name.</summary>
    private static bool Matches(ItemDrop.ItemData i, string name)
        => i.m_shared.m_name == name || (i.m_dropPrefab != null && i.m_dropPrefab.name == name);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

/// <summary>The pieces a build tool can place.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public GameObject m_connectionPrefab;
}

/// <summary>Settles an object onto the ground once.</summary>
public class StaticPhysics : MonoBehaviour
{
}

/// <summary>The portal's trigger volume.</summary>
public class TeleportWorldTrigger : MonoBehaviour
{
}

/// <summary>An effect that fades in or out when switched.</summary>
public class EffectFade : MonoBehaviour
{
    private bool m_active;
    /// <summary>
    /// Only stores the flag in this stub; nothing fades, whereas the game's component fades its
    /// effect in or out.
    /// </summary>
    public void SetActive(bool active) => m_active = active;
    public bool IsActive() => m_active;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    /// <summary>
    /// Always gives 1 in this stub; in Valheim the level grows with each StationExtension connected
    /// to the station.
    /// </summary>
    public int GetLevel() => 1;
}

/// <summary>The game's item, recipe and status-effect tables.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject go in m_items) if (go != null) m_itemByHash[go.name.GetStableHashCode()] = go;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject go) && go != null) return go;
        foreach (GameObject it in m_items) if (it != null && it.name.GetStableHashCode() == hash) { m_itemByHash[hash] = it; return it; }
        return null;
    }
    public StatusEffect GetStatusEffect(int nameHash) { foreach (StatusEffect se in m_StatusEffects) if (se != null && se.NameHash() == nameHash) return se; return null; }
    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
    {
        var list = new List<ItemDrop>();
        foreach (GameObject go in m_items)
        {
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            if (d != null && d.m_itemData.m_shared.m_itemType == type && go.name.StartsWith(startWith)) list.Add(d);
        }
        return list;
    }
}

public class Piece : MonoBehaviour, Hoverable
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public Heightmap.Biome m_onlyInBiome;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong("creator");
    }

    private void OnDestroy() { s_allPieces.Remove(this); }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces) if (Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("creator", uid);
    }
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
}

/// <summary>Structure health: takes damage and breaks.</summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public EffectList m_destroyedEffect = new EffectList();
    public Action m_onDestroyed;
    public Action m_onDamaged;
    private ZNetView m_nview;

    private void Awake()
    {
        s_allInstances.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register("RPC_Remove", s => Remove());
    }

    private void OnDestroy() { s_allInstances.Remove(this); }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    public float GetHealthPercentage() => m_nview != null && m_nview.IsValid() ? Mathf.Clamp01(m_nview.GetZDO().GetFloat("health", m_health) / m_health) : 1f;
    public void Damage(HitData hit) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit); }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        hit.ApplyResistance(m_damages, out _);
        float health = m_nview.GetZDO().GetFloat("health", m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set("health", health);
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy();
    }

    public void Remove(bool blockDrop = false) => Destroy();
    public void Destroy()
    {
        m_onDestroyed?.Invoke();
        m_destroyedEffect.Create(transform.position, transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else UnityEngine.Object.Destroy(gameObject);
    }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    public DropTable Clone() { DropTable t = (DropTable)MemberwiseClone(); t.m_drops = new List<DropData>(m_drops); return t; }

    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        int n = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < n; i++)
        {
            // Picks a drop uniformly at random and never reads m_weight, unlike Valheim's
            // DropTable, which uses the weights to favour some drops over others.
            DropData d = m_drops[UnityEngine.Random.Range(0, m_drops.Count)];
            int stack = UnityEngine.Random.Range(d.m_stackMin, Mathf.Max(d.m_stackMin, d.m_stackMax) + 1);
            for (int s = 0; s < stack; s++) list.Add(d.m_item);
        }
        return list;
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;

    public void OnDestroyed()
    {
        foreach (GameObject go in m_dropWhenDestroyed.GetDropList())
            if (go != null) Instantiate(go, transform.position + Vector3.up * m_spawnYOffset, Quaternion.identity);
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_destroyedEffect = new EffectList();
    public Action m_onDestroyed;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => m_destructibleType;
    public void Damage(HitData hit) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit); else RPC_Damage(0L, hit); }

    private void RPC_Damage(long sender, HitData hit)
    {
        hit.ApplyResistance(m_damages, out _);
        float health = (m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health) - hit.GetTotalDamage();
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", health); else m_health = health;
        if (health <= 0f) Destroy(hit);
    }

    public void Destroy(HitData hit = null)
    {
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        GetComponent<DropOnDestroyed>()?.OnDestroyed();
        m_onDestroyed?.Invoke();
        if (ZNetScene.instance != null && m_nview != null) ZNetScene.instance.Destroy(gameObject); else UnityEngine.Object.Destroy(gameObject);
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    private Inventory m_inventory;
    public Inventory GetInventory() => m_inventory ?? (m_inventory = new Inventory(m_name, null, m_width, m_height));
}

public class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
}

public class TerrainModifier : MonoBehaviour
{
    public bool m_level;
}

public class TeleportWorld : MonoBehaviour
{
    public MeshRenderer m_model;
    public void SetText(string text) { ZNetView nv = GetComponent<ZNetView>(); if (nv != null && nv.IsValid()) nv.GetZDO().Set("tag", text); }
}

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        int state = m_nview.GetZDO().GetInt("state");
        // Flips the state straight between 0 and 1 on whoever calls it. Valheim instead opens the
        // door to 1 or -1 depending on which side the character stands, and checks for a key on
        // locked doors.
        m_nview.GetZDO().Set("state", state == 0 ? 1 : 0);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("owner") : 0L;
    public void SetOwner(long uid, string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("owner", uid);
        m_nview.GetZDO().Set("ownerName", name);
    }
    public string GetHoverText() => Localization.instance.Localize("$piece_bed_sleep");
    public string GetHoverName() => "$piece_bed";
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        // Claims the bed for any player at once in this stub; Valheim first refuses, for example,
        // a bed with no roof over it.
        if (repeat || !(human is Player p) || m_nview == null || !m_nview.IsValid()) return false;
        SetOwner(p.GetPlayerID(), p.GetPlayerName());
        Game.instance?.GetPlayerProfile()?.SetCustomSpawnPoint(m_spawnPoint != null ? m_spawnPoint.position : transform.position);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
}
