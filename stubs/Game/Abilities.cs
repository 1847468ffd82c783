// Stand-in for the game's boss altars, area attacks, projectiles, spawn abilities and rune stones.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A boss altar: offering the right item spawns the boss.</summary>
public class OfferingBowl : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public string m_useItemText = "Use";
    public string m_usedAltarText = "$msg_offerdone";
    public string m_wrongOfferText = "$msg_offerwrong";
    public string m_incompleteOfferText = "$msg_incompleteoffering";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
    public ItemDrop m_itemPrefab;
    public string m_setGlobalKey = "";
    public bool m_alertOnSpawn;
    public float m_spawnBossMinDistance;
    public float m_spawnYOffset = 1f;
    public bool m_useItemStands;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<Vector3, bool>("RPC_SpawnBoss", RPC_SpawnBoss);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string item = m_bossItem != null ? m_bossItem.m_itemData.m_shared.m_name : "";
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>1-8</b></color>] " + m_useItemText + " " + item);
    }

    public string GetHoverName() => m_name;
    /// <summary>
    /// Interacting never spawns a boss here. The game's altar with m_useItemStands set spawns it
    /// from the items placed on its stands.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_bossItem == null || m_bossPrefab == null || item == null) return false;
        if (item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name)
        {
            (user as Player)?.Message(MessageHud.MessageType.Center, m_wrongOfferText);
            return true;
        }
        int have = user.GetInventory().CountItems(m_bossItem.m_itemData.m_shared.m_name);
        if (have < m_bossItems)
        {
            (user as Player)?.Message(MessageHud.MessageType.Center, m_incompleteOfferText + ": " + m_bossItem.m_itemData.m_shared.m_name + " " + have + " / " + m_bossItems);
            return true;
        }
        user.GetInventory().RemoveItem(m_bossItem.m_itemData.m_shared.m_name, m_bossItems);
        (user as Player)?.Message(MessageHud.MessageType.Center, m_usedAltarText);
        // The boss appears at once at a fixed point, max(5, m_spawnBossMinDistance) metres ahead
        // and m_spawnYOffset up. With the defaults that is 5 m in front and 1 m above the altar.
        // The game instead waits through a delay with effects and searches for a spawn point.
        Vector3 point = transform.position + transform.forward * Mathf.Max(5f, m_spawnBossMinDistance) + Vector3.up * m_spawnYOffset;
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_SpawnBoss", point, false);
        else SpawnBoss(point);
        return true;
    }

    private void RPC_SpawnBoss(long sender, Vector3 point, bool removeItemsFromItemStands) => SpawnBoss(point);

    private void SpawnBoss(Vector3 point)
    {
        GameObject boss = Instantiate(m_bossPrefab, point, Quaternion.identity);
        BaseAI ai = boss.GetComponent<BaseAI>();
        if (ai != null && m_alertOnSpawn) ai.SetAlerted(true);
        if (!string.IsNullOrEmpty(m_setGlobalKey) && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_setGlobalKey);
    }
}

/// <summary>An area attack: damages what is inside its radius, at an interval.</summary>
public class Aoe : MonoBehaviour
{
    public string m_name = "";
    public HitData.DamageTypes m_damage;
    public HitData.DamageTypes m_damagePerLevel;
    public bool m_dodgeable;
    public bool m_blockable;
    public int m_toolTier;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public string m_statusEffect = "";
    public bool m_hitOwner;
    public bool m_hitFriendly = true;
    public bool m_hitEnemy = true;
    public bool m_hitCharacters = true;
    public bool m_ignorePVP;
    public bool m_useTriggers;
    public float m_radius = 4f;
    public float m_ttl = 4f;
    public float m_hitInterval = 1f;
    private ZNetView m_nview;
    private Character m_owner;
    private int m_rayMask;
    private int m_level;
    private float m_hitTimer;
    private float m_ttlTimer;
    private HitData m_hitData;
    private ItemDrop.ItemData m_itemData;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_rayMask = m_hitCharacters ? ~0 : 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
        m_itemData = item;
        if (owner != null) m_level = owner.GetLevel();
    }

    public Character GetOwner() => m_owner;

    private void Update()
    {
        if (m_nview != null && !m_nview.IsOwner()) return;
        m_ttlTimer += Time.deltaTime;
        if (m_ttl > 0f && m_ttlTimer > m_ttl) { if (m_nview != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject); return; }
        m_hitTimer -= Time.deltaTime;
        if (m_hitTimer > 0f) return;
        m_hitTimer = m_hitInterval;
        CheckHits();
    }

    private void CheckHits()
    {
        // Only characters are checked here, by distance from this object's position, and each one
        // in range is hit again every interval. The game's area attack finds colliders through
        // physics and can also damage pieces and other destructibles.
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c.IsDead() || Vector3.Distance(c.transform.position, transform.position) > m_radius) continue;
            // A character with no collider among its children gives null here and is never hit.
            Collider col = c.GetComponentInChildren<Collider>();
            if (!ShouldHit(col)) continue;
            var hit = new HitData { m_damage = m_damage, m_point = c.GetCenterPoint(), m_dodgeable = m_dodgeable, m_blockable = m_blockable, m_pushForce = m_attackForce, m_toolTier = (short)m_toolTier };
            if (m_level > 1) hit.m_damage.Add(m_damagePerLevel, m_level - 1);
            if (!string.IsNullOrEmpty(m_statusEffect)) hit.m_statusEffectHash = m_statusEffect.GetStableHashCode();
            hit.SetAttacker(m_owner);
            c.Damage(hit);
        }
    }

    private bool CanHit(Character character)
    {
        if (character == null) return false;
        if (character == m_owner && !m_hitOwner) return false;
        if (m_owner != null)
        {
            bool enemy = BaseAI.IsEnemy(m_owner, character);
            if (!enemy && !m_hitFriendly) return false;
            if (enemy && !m_hitEnemy) return false;
        }
        return m_hitCharacters;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ShouldHit(Collider collider)
    {
        GameObject go = collider != null ? Projectile.FindHitObject(collider) : null;
        return CanHit(go != null ? go.GetComponent<Character>() : null);
    }
}

/// <summary>A flying attack: moves each frame and hits the first valid target near its path.</summary>
public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public bool m_dodgeable;
    public bool m_blockable;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public string m_statusEffect = "";
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_rayRadius = 0.3f;
    public bool m_hitFriendly;
    public bool m_hitOwner;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    private Character m_owner;
    private Vector3 m_vel;
    private float m_timer;
    private bool m_didHit;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (hitData != null) { m_damage = hitData.m_damage; m_attackForce = hitData.m_pushForce; }
    }

    public Character GetOwner() => m_owner;

    private void FixedUpdate()
    {
        if (m_didHit || (m_nview != null && !m_nview.IsOwner())) return;
        float dt = Time.fixedDeltaTime;
        m_timer += dt;
        m_vel += Vector3.down * (m_gravity * dt);
        transform.position += m_vel * dt;
        // Targets are only characters within m_rayRadius plus their own radius of the new
        // position, so the projectile passes through terrain and buildings here. The game's
        // projectile casts along its path and stops on what it strikes.
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c == m_owner || c.IsDead()) continue;
            if (Vector3.Distance(c.GetCenterPoint(), transform.position) > m_rayRadius + c.GetRadius()) continue;
            if (!IsValidTarget(c)) continue;
            OnHit(c);
            return;
        }
        if (m_timer > m_ttl) Remove();
    }

    private void OnHit(Character target)
    {
        m_didHit = true;
        var hit = new HitData { m_damage = m_damage, m_point = transform.position, m_dir = m_vel.normalized, m_dodgeable = m_dodgeable, m_blockable = m_blockable, m_pushForce = m_attackForce, m_ranged = true };
        if (!string.IsNullOrEmpty(m_statusEffect)) hit.m_statusEffectHash = m_statusEffect.GetStableHashCode();
        hit.SetAttacker(m_owner);
        target.Damage(hit);
        SpawnOnHit(target.gameObject, null);
        Remove();
    }

    private void Remove()
    {
        if (m_nview != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }

    /// <summary>
    /// m_hitFriendly and m_hitOwner are not read here. With an owner only its enemies are hit;
    /// without an owner any character is.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsValidTarget(IDestructible destr)
    {
        Character c = destr as Character;
        if (c == null) return true;
        if (c == m_owner) return false;
        return m_owner == null || BaseAI.IsEnemy(m_owner, c);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnOnHit(GameObject go, Collider collider)
    {
        if (m_spawnOnHit == null || UnityEngine.Random.value > m_spawnOnHitChance) return;
        GameObject spawned = Instantiate(m_spawnOnHit, transform.position, Quaternion.identity);
        Aoe aoe = spawned.GetComponent<Aoe>();
        if (aoe != null) aoe.Setup(m_owner, Vector3.zero, 0f, null, null, null);
    }

    /// <summary>The object a collider belongs to: its ZNetView root, or its own object.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) return null;
        IDestructible d = collider.gameObject.GetComponentInParent<IDestructible>();
        if (d is Component c) return c.gameObject;
        ZNetView nv = collider.gameObject.GetComponentInParent<ZNetView>();
        return nv != null ? nv.gameObject : collider.gameObject;
    }
}

/// <summary>A boss ability that spawns creatures or objects around a target.</summary>
public class SpawnAbility : MonoBehaviour
{
    public enum TargetType { ClosestEnemy, RandomEnemy, Caster, Position, RandomPathfindingPoint }
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public int m_minToSpawn = 1;
    public int m_maxToSpawn = 1;
    public float m_spawnRadius = 3f;
    public float m_initialSpawnDelay;
    public float m_spawnDelay = 1f;
    public TargetType m_targetType;
    public float m_maxTargetRange = 40f;
    public bool m_alertSpawnedCreature = true;
    private Character m_owner;
    private ItemDrop.ItemData m_weapon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_weapon = item;
        StartCoroutine(Spawn());
    }

    private System.Collections.IEnumerator Spawn()
    {
        if (m_initialSpawnDelay > 0f) yield return new WaitForSeconds(m_initialSpawnDelay);
        if (!FindTarget(out Vector3 target)) { Destroy(gameObject); yield break; }
        int n = UnityEngine.Random.Range(m_minToSpawn, m_maxToSpawn + 1);
        for (int i = 0; i < n; i++)
        {
            foreach (GameObject prefab in m_spawnPrefab)
            {
                if (prefab == null) continue;
                Vector3 pos = target + new Vector3(UnityEngine.Random.Range(-m_spawnRadius, m_spawnRadius), 0f, UnityEngine.Random.Range(-m_spawnRadius, m_spawnRadius));
                GameObject go = Instantiate(prefab, pos, Quaternion.identity);
                BaseAI ai = go.GetComponent<BaseAI>();
                if (ai != null && m_alertSpawnedCreature) ai.SetAlerted(true);
                Projectile proj = go.GetComponent<Projectile>();
                if (proj != null) proj.Setup(m_owner, Vector3.down, 0f, null, m_weapon, null);
                Aoe aoe = go.GetComponent<Aoe>();
                if (aoe != null) aoe.Setup(m_owner, Vector3.zero, 0f, null, m_weapon, null);
            }
            if (m_spawnDelay > 0f) yield return new WaitForSeconds(m_spawnDelay);
        }
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindTarget(out Vector3 point)
    {
        point = Vector3.zero;
        Vector3 from = m_owner != null ? m_owner.transform.position : transform.position;
        switch (m_targetType)
        {
            case TargetType.ClosestEnemy:
            case TargetType.RandomEnemy:
                var enemies = new List<Character>();
                foreach (Character c in Character.GetAllCharacters())
                    if (c != null && !c.IsDead() && m_owner != null && BaseAI.IsEnemy(m_owner, c) && Vector3.Distance(c.transform.position, from) < m_maxTargetRange) enemies.Add(c);
                if (enemies.Count == 0) return false;
                enemies.Sort((a, b) => Vector3.Distance(a.transform.position, from).CompareTo(Vector3.Distance(b.transform.position, from)));
                point = (m_targetType == TargetType.ClosestEnemy ? enemies[0] : enemies[UnityEngine.Random.Range(0, enemies.Count)]).transform.position;
                return true;
            case TargetType.Caster:
                point = from;
                return true;
            default:
                point = transform.position;
                return true;
        }
    }
}

/// <summary>A stone with a text; reading it opens the text viewer.</summary>
public class RuneStone : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class RandomRuneText
    {
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
    }

    public string m_name = "Rune stone";
    public string m_topic = "";
    public string m_label = "";
    public string m_text = "";
    public List<RandomRuneText> m_randomTexts = new List<RandomRuneText>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_rune_read");

    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        RandomRuneText text = m_randomTexts != null && m_randomTexts.Count > 0 ? m_randomTexts[UnityEngine.Random.Range(0, m_randomTexts.Count)] : null;
        string topic = text != null ? text.m_topic : m_topic;
        string body = text != null ? text.m_text : m_text;
        (character as Player)?.AddKnownText(text != null ? text.m_label : m_label, body);
        if (TextViewer.instance != null) TextViewer.instance.ShowText(TextViewer.Style.Normal, topic, body, true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
