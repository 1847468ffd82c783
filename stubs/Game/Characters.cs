// Stand-in for the game's creatures and players: health, damage, death, status effects, inventory, controls and custom data.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}

[Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, All = 7 }

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }
    public enum GroundTiltType { None, Pitch, Full, PitchRaycast, FullRaycast, Flying }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public bool m_flying;
    public float m_walkSpeed = 5f;
    public float m_speed = 10f;
    public float m_runSpeed = 20f;
    public float m_jumpForce = 10f;
    public float m_jumpStaminaUsage = 10f;
    public float m_swimSpeed = 2f;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_deathEffects = new EffectList();
    public Action m_onDeath;
    public Action<float, Character> m_onDamaged;
    public Animator m_animator;
    public Rigidbody m_body;
    public ZSyncAnimation m_zanim;
    public float m_lastGroundTouch;
    public Collider m_lastGroundCollider;
    public float m_regenAllHPTime = 3600f;
    public float m_maxAirAltitude = -10000f;
    protected ZNetView m_nview;
    public SEMan m_seman;
    protected BaseAI m_baseAI;
    protected int m_level = 1;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_dead;
    protected bool m_godMode;
    protected float m_maxEitr;
    protected float m_maxStamina = 100f;
    protected float m_stamina = 100f;
    protected float m_eitr;
    protected bool m_blocking;
    protected bool m_crouching;
    protected HitData m_lastHit;
    private Vector3 m_pushForce;
    private float m_groundCheckTimer;
    private float m_fallSpeed;

    public static List<Character> GetAllCharacters() => s_characters;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_animator = GetComponentInChildren<Animator>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_seman = new SEMan(this, m_nview);
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_nview.GetZDO().GetFloat("max_health", -1f) < 0f) SetupMaxHealth();
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<float, bool>("RPC_Heal", RPC_Heal);
        m_nview.Register<float>("RPC_SetMaxHealth", (s, h) => SetMaxHealth(h));
        m_nview.Register<Vector3, Quaternion, bool>("RPC_TeleportTo", (s, p, r, d) => { transform.position = p; transform.rotation = r; });
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    protected virtual void SetupMaxHealth()
    {
        int level = GetLevel();
        float mult = IsPlayer() || Game.instance == null ? 1f : Game.instance.m_worldLevelEnemyHPMultiplier;
        SetMaxHealth(m_health * (level > 1 ? 1f + (level - 1) : 1f) * mult);
    }

    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_seman.Update(Time.fixedDeltaTime);
        // Only players get ground checks and falling here; other characters never fall, unlike the
        // game, where every character's physics keeps it on the ground.
        if (IsPlayer()) { UpdateGroundContact(Time.fixedDeltaTime); Fall(Time.fixedDeltaTime); }
        if (m_moveDir.sqrMagnitude > 0f) transform.position += m_moveDir.normalized * (m_walkSpeed * Time.fixedDeltaTime);
        if (m_body != null && m_body.velocity != Vector3.zero)
        {
            // No ground or friction here: the body slows down by itself, as the game's controller stops a character.
            m_body.velocity *= Mathf.Max(0f, 1f - 5f * Time.fixedDeltaTime);
            if (m_body.velocity.magnitude < 0.01f) m_body.velocity = Vector3.zero;
        }
        if (m_pushForce != Vector3.zero)
        {
            transform.position += m_pushForce * Time.fixedDeltaTime;
            m_pushForce *= Mathf.Max(0f, 1f - 7f * Time.fixedDeltaTime);   // decays so a force F carries about F/7 m
            if (m_pushForce.magnitude < 0.05f) m_pushForce = Vector3.zero;
        }
        m_nview.GetZDO().SetPosition(transform.position);
    }

    /// <summary>Ground under the feet: the highest solid collider (not this character's own) whose top is just at the feet (kept for players: only theirs is read).</summary>
    private void UpdateGroundContact(float dt)
    {
        m_groundCheckTimer += dt;
        if (m_groundCheckTimer < 0.1f) return;   // a query scans every collider: ten times a second is enough here
        dt = m_groundCheckTimer;
        m_groundCheckTimer = 0f;
        Vector3 feet = transform.position;
        m_lastGroundCollider = null;
        foreach (Collider c in Physics.OverlapBox(feet + Vector3.down * 0.1f, new Vector3(0.3f, 0.2f, 0.3f), Quaternion.identity, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            float top = c.bounds.max.y;
            if (c.transform.IsChildOf(transform) || top < feet.y - 0.3f || top > feet.y + 0.1f) continue;
            if (m_lastGroundCollider == null || top > m_lastGroundCollider.bounds.max.y) m_lastGroundCollider = c;
        }
        float terrain = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(feet) : 0f;
        if (m_lastGroundCollider != null || (feet.y <= terrain + 0.1f && feet.y >= terrain - 0.3f)) m_lastGroundTouch = 0f;
        else m_lastGroundTouch += dt;
    }

    /// <summary>A player off the ground falls (the game's character controller) and lands on the highest solid top, or the terrain, below.</summary>
    private void Fall(float dt)
    {
        if (m_flying || m_lastGroundTouch == 0f || (m_body != null && (m_body.isKinematic || m_body.velocity.y > 0f))) { m_fallSpeed = 0f; return; }
        float maxFallSpeed = 50f;
        m_seman.ModifyMaxFallSpeed(ref maxFallSpeed);
        m_fallSpeed = Mathf.Min(m_fallSpeed + 9.81f * dt, maxFallSpeed);
        Vector3 feet = transform.position;
        float to = feet.y - m_fallSpeed * dt;
        float terrain = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(feet) : 0f;
        float land = terrain <= feet.y + 0.01f ? terrain : float.MinValue;
        Collider landed = null;
        Vector3 middle = new Vector3(feet.x, (feet.y + to) * 0.5f, feet.z);
        foreach (Collider c in Physics.OverlapBox(middle, new Vector3(0.3f, (feet.y - to) * 0.5f + 0.05f, 0.3f), Quaternion.identity, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            float top = c.bounds.max.y;
            if (c.transform.IsChildOf(transform) || top > feet.y + 0.01f || top <= land) continue;
            land = top;
            landed = c;
        }
        if (land < to) { transform.position = new Vector3(feet.x, to, feet.z); return; }
        transform.position = new Vector3(feet.x, land, feet.z);
        m_fallSpeed = 0f;
        m_lastGroundTouch = 0f;
        m_lastGroundCollider = landed;
    }

    public ZNetView GetNView() => m_nview;
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showTimestamp = false) { }
    public void Land() { m_flying = false; }
    public void TakeOff() { m_flying = true; }
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() { Tameable t = GetComponent<Tameable>(); return t != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed"); }
    public Faction GetFaction() => m_faction;
    public string GetGroup() => m_group;
    public SEMan GetSEMan() => m_seman;
    public virtual string GetHoverText() => Localization.instance.Localize(m_name);
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    public int GetLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("level", m_level) : m_level;
    public void SetLevel(int level)
    {
        m_level = level;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("level", level);
        SetupMaxHealth();
        SetHealth(GetMaxHealth());
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", GetMaxHealth()) : m_health;
    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("health", Mathf.Max(0f, Mathf.Min(health, GetMaxHealth())));
        if (GetHealth() <= 0f && !IsDead()) OnDeath();
    }
    public float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("max_health", m_health) : m_health;
    public void SetMaxHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("max_health", health);
        if (GetHealth() > health) SetHealth(health);
    }
    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;
    public virtual bool IsDead() => m_dead;

    public virtual float GetMaxStamina() => m_maxStamina;
    public virtual void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, GetMaxStamina());
    public virtual void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public virtual float GetMaxEitr() => m_maxEitr;
    public virtual void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, GetMaxEitr());
    public virtual void UseEitr(float v) => m_eitr = Mathf.Max(0f, m_eitr - v);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_nview == null || !m_nview.IsValid()) return;
        m_nview.InvokeRPC("RPC_Heal", hp, showText);
    }

    private void RPC_Heal(long sender, float hp, bool showText)
    {
        if (IsDead()) return;
        float before = GetHealth();
        SetHealth(before + hp);
        float healed = GetHealth() - before;
        if (showText && healed > 0f && DamageText.instance != null) DamageText.instance.ShowText(DamageText.TextType.Heal, GetTopPoint(), healed, IsPlayer());
    }

    /// <summary>A hit is sent to the object's owner, which applies it (RPC_Damage).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner() || IsDead() || InGodMode() || IsTeleporting()) return;
        Character attacker = hit.GetAttacker();
        if (hit.m_dodgeable && IsDodgeInvincible()) return;
        m_lastHit = hit;
        if (hit.m_blockable && IsBlocking() && BlockAttack(hit, attacker) && hit.GetTotalDamage() <= 0f) return;
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier mod);
        if (IsPlayer() && attacker != null && !attacker.IsPlayer() && Game.instance != null)
            hit.ApplyModifier(Game.instance.GetDifficultyDamageScalePlayer(transform.position));
        m_seman.OnDamaged(hit, attacker);
        // Unlike the game, a hit here causes no pushback, stagger or backstab bonus; only
        // resistances, blocking and the difficulty scale change the damage before it is applied.
        ApplyDamage(hit, true, true, mod);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead() || !m_nview.IsValid()) return;
        float total = hit.GetTotalDamage();
        if (showDamageText && total > 0f && DamageText.instance != null)
            DamageText.instance.ShowText(mod, hit.m_point, total, IsPlayer() || IsTamed());
        if (total <= 0f) return;
        float health = GetHealth() - total;
        m_nview.GetZDO().Set("health", Mathf.Max(0f, health));
        m_onDamaged?.Invoke(total, hit.GetAttacker());
        if (health <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool InGodMode() => m_godMode;
    public virtual bool StartAttack(Character target, bool secondaryAttack) => false;
    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public virtual bool IsDodgeInvincible() => false;
    public virtual bool InDodge() => false;
    public virtual bool IsTeleporting() => false;
    public virtual bool IsBlocking() => m_blocking;
    public bool IsCrouching() => m_crouching;
    public virtual bool InAttack() => false;
    public bool IsFlying() => m_flying;
    public bool IsOnGround() => m_lastGroundTouch < 0.2f;
    /// <summary>
    /// This stub only fires the animation trigger and ignores the force direction, while the game
    /// also turns the stagger toward that direction.
    /// </summary>
    public void Stagger(Vector3 forceDirection) { m_zanim?.SetTrigger("stagger"); }
    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        if (pushForce == 0f || dir == Vector3.zero) return;
        Vector3 push = dir.normalized * pushForce / (m_body != null && m_body.mass > 0f ? m_body.mass : 1f);
        push.y = 0f;
        if (m_pushForce.magnitude < push.magnitude) m_pushForce = push;
    }
    public void ApplyPushback(HitData hit) => ApplyPushback(hit.m_dir, hit.m_pushForce);
    /// <summary>
    /// The transition time is ignored here and the look direction changes at once, whereas the game
    /// blends toward it over that time.
    /// </summary>
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 0f) m_lookDir = dir.normalized; }
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    /// <summary>
    /// Empty here; in the game this suspends the force that keeps a character pressed to the ground
    /// for the given time.
    /// </summary>
    public void TimeoutGroundForce(float time) { }
    /// <summary>
    /// The effects flag is ignored here, so no jump effects play, unlike the game.
    /// </summary>
    public void ForceJump(Vector3 vel, bool effects = true) { if (m_body != null) m_body.velocity = vel; }
    public Collider GetLastGroundCollider() => m_lastGroundCollider;
    /// <summary>
    /// Radius and height are fixed here, unlike the game, where they come from the character's
    /// collider, so every point derived from them assumes a 1.8 m tall body.
    /// </summary>
    public float GetRadius() => 0.5f;
    public float GetHeight() => 1.8f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() * 0.5f);
    public Vector3 GetHeadPoint() => transform.position + Vector3.up * (GetHeight() * 0.9f);
    public Vector3 GetTopPoint() => transform.position + Vector3.up * GetHeight();
    public HitData GetLastHit() => m_lastHit;
    public static bool InInterior(Transform me) => me != null && me.position.y > 4000f;
    public bool InInterior() => InInterior(transform);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().SetPosition(pos);
        return true;
    }

    /// <summary>Death: set the boss key, drop, raise the death callbacks and destroy the body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("dead", true);
        m_deathEffects?.Create(transform.position, transform.rotation, transform);
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        m_onDeath?.Invoke();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public ItemDrop.ItemData m_unarmedWeapon;
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected Attack m_currentAttack;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        if (m_nview == null || !m_nview.IsValid() || IsPlayer()) return;
        foreach (GameObject go in m_defaultItems) GiveDefault(go);
        if (m_randomWeapon.Length > 0) GiveDefault(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
    }

    private void GiveDefault(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return;
        ItemDrop.ItemData item = m_inventory.AddItem(prefab, 1);
        if (item != null && item.IsWeapon() && m_rightItem == null) m_rightItem = item;
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_unarmedWeapon;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;
    public override bool InAttack() => m_currentAttack != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        // Only weapon and shield slots clear the previous item's equipped flag here; an armor or
        // utility item replaced in its slot stays marked as equipped, while the game unequips it.
        if (item.IsWeapon()) { if (m_rightItem != null) m_rightItem.m_equipped = false; m_rightItem = item; }
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) { if (m_leftItem != null) m_leftItem.m_equipped = false; m_leftItem = item; }
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest) m_chestItem = item;
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs) m_legItem = item;
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet) m_helmetItem = item;
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder) m_shoulderItem = item;
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility) m_utilityItem = item;
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash());
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) UnequipItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack()) return false;
        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null) return false;
        // The attack starts and the field is cleared in the same call, so InAttack is never true
        // between frames here, unlike the game, where an attack lasts through its animation.
        m_currentAttack = attack.Clone();
        m_currentAttack.Start(this, weapon);
        m_currentAttack = null;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        if (!IsBlocking() || m_leftItem == null) return false;
        // Blocking here only subtracts the shield's block power and always counts as a block; the
        // game also spends stamina and handles timed parries.
        float block = m_leftItem.m_shared.m_blockPower;
        hit.BlockDamage(block);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public GameObject m_placementGhost;
    public Skills m_skills;
    internal string m_hostName = "";
    private string m_playerName = "";
    private long m_playerID;
    private bool m_teleporting;
    private float m_baseHP = 25f;
    private string m_guardianPower = "";
    private float m_guardianPowerCooldown;
    private readonly HashSet<string> m_knownTexts = new HashSet<string>();
    private readonly HashSet<string> m_uniques = new HashSet<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("max_health", m_baseHP);
    }

    protected override void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }

    /// <summary>The local player's hands: keys and mouse of this frame become controls (left button attacks, right blocks, middle is the secondary attack).</summary>
    private void Update()
    {
        if (this != m_localPlayer || IsDead() || !TakeInput()) return;
        Vector3 dir = Vector3.zero;
        // Keys and mouse buttons are fixed here, whereas the game reads its configurable input
        // bindings.
        if (Input.GetKey(KeyCode.W)) dir += transform.forward;
        if (Input.GetKey(KeyCode.S)) dir -= transform.forward;
        if (Input.GetKey(KeyCode.D)) dir += transform.right;
        if (Input.GetKey(KeyCode.A)) dir -= transform.right;
        SetControls(dir, Input.GetMouseButtonDown(0), Input.GetMouseButton(0), Input.GetMouseButtonDown(2), Input.GetMouseButton(2),
            Input.GetMouseButtonDown(1), Input.GetMouseButton(1), Input.GetKeyDown(KeyCode.Space), Input.GetKey(KeyCode.LeftControl),
            Input.GetKey(KeyCode.LeftShift), false, false);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null; float bestDist = float.MaxValue;
        foreach (Player p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestDist && d < maxRange) { best = p; bestDist = d; }
        }
        return best;
    }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID; m_playerName = name;
        if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set("playerID", playerID); m_nview.GetZDO().Set("playerName", name); }
    }
    public string GetPlayerName() => m_playerName;
    public override string GetHoverName() => m_playerName;
    public override bool IsTeleporting() => m_teleporting;
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool InGodMode() => m_godMode;
    /// <summary>
    /// Only the label is kept here, so the text itself is lost, unlike the game, which stores both.
    /// </summary>
    public void AddKnownText(string label, string text) => m_knownTexts.Add(label);

    /// <summary>Shows a message on the player's screen (here: standard output).</summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showTimestamp = false)
    {
        if (this != m_localPlayer) { System.Console.Out.WriteLine("[msg " + m_playerName + "] " + Localization.instance.Localize(msg)); return; }
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        else System.Console.Out.WriteLine("[msg] " + msg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        // The spawn-valkyrie argument is ignored here, so a fresh spawn never brings the valkyrie
        // the game can show.
        m_dead = false;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("dead", false);
        ZNet.instance?.UpdatePlayerList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        // Run, auto-run, dodge and the hold flags for attacks are ignored here; the game uses them
        // for speed, dodging and held attacks.
        m_moveDir = movedir;
        m_blocking = block || blockHold;
        m_crouching = crouch;
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
        if (jump) ForceJump(Vector3.up * m_jumpForce);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null) return false;
        GameObject go = Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID());
        return true;
    }

    public bool PlacePieceAt(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (m_placementGhost == null) m_placementGhost = new GameObject("ghost");
        m_placementGhost.transform.position = pos;
        m_placementGhost.transform.rotation = rot;
        return TryPlacePiece(piece);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower()
    {
        if (string.IsNullOrEmpty(m_guardianPower) || m_guardianPowerCooldown > 0f) return false;
        StatusEffect se = ObjectDB.instance?.GetStatusEffect(m_guardianPower.GetStableHashCode());
        if (se == null) return false;
        m_seman.AddStatusEffect(se, true);
        m_guardianPowerCooldown = se.m_cooldown;
        return true;
    }

    /// <summary>A player's death: the body stays (dead) until the session respawns it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("dead", true);
        CreateTombStone();
        if (m_skills != null) m_skills.OnDeath();
        m_seman.RemoveAllStatusEffects();
        Game.instance?.GetPlayerProfile()?.SetDeathPoint(transform.position);
        m_onDeath?.Invoke();
        Message(MessageHud.MessageType.Center, "$msg_youdied");
        if (IsOwner() && Game.instance != null) ZNet.RunAs(GetOwner(), () => Game.instance.RequestRespawn(10f, true));   // its own client asks
    }

    /// <summary>Moves the carried items into a grave at the place of death.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        UnequipAllItems();
        var go = new GameObject("Player_tombstone");
        go.transform.position = transform.position;
        Tombstone stone = go.AddComponent<Tombstone>();
        stone.m_text = m_playerName;
        Container box = go.AddComponent<Container>();
        box.m_name = m_playerName;
        box.m_width = m_inventory.GetWidth(); box.m_height = m_inventory.GetHeight();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) box.GetInventory().AddItem(item.Clone());
        m_inventory.RemoveAll();
    }

    public override bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        m_teleporting = true;
        base.TeleportTo(pos, rot, distantTeleport);
        m_teleporting = false;
        return true;
    }

    public bool IsTeleportable() => m_inventory.IsTeleportable();
    public bool TakeInput() => !Chat.instance.HasFocus() && !Console.IsVisible() && !TextViewer.instance.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible();
    public override float GetMaxStamina() => m_maxStamina;
}
