// Stand-in for the game's combat data: hits and damage types, status effects, skills, AI, drops, attacks and effect lists.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    [Flags]
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512, Physical = 31, Elemental = 224 }


    [Serializable]
    public struct DamageTypes
    {
        public float m_nonPlayer;
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public DamageTypes Clone() => this;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
        public void Add(DamageTypes o, int multiplier = 1)
        {
            m_damage += o.m_damage * multiplier; m_blunt += o.m_blunt * multiplier; m_slash += o.m_slash * multiplier; m_pierce += o.m_pierce * multiplier;
            m_chop += o.m_chop * multiplier; m_pickaxe += o.m_pickaxe * multiplier; m_fire += o.m_fire * multiplier; m_frost += o.m_frost * multiplier;
            m_lightning += o.m_lightning * multiplier; m_poison += o.m_poison * multiplier; m_spirit += o.m_spirit * multiplier;
        }
    }


    [Serializable]
    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }


    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public DamageModifiers Clone() => this;
        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (DamageModPair p in modifiers)
                switch (p.m_type)
                {
                    case DamageType.Blunt: m_blunt = p.m_modifier; break;
                    case DamageType.Slash: m_slash = p.m_modifier; break;
                    case DamageType.Pierce: m_pierce = p.m_modifier; break;
                    case DamageType.Chop: m_chop = p.m_modifier; break;
                    case DamageType.Pickaxe: m_pickaxe = p.m_modifier; break;
                    case DamageType.Fire: m_fire = p.m_modifier; break;
                    case DamageType.Frost: m_frost = p.m_modifier; break;
                    case DamageType.Lightning: m_lightning = p.m_modifier; break;
                    case DamageType.Poison: m_poison = p.m_modifier; break;
                    case DamageType.Spirit: m_spirit = p.m_modifier; break;
                }
        }
        internal static float Factor(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune: case DamageModifier.Ignore: return 0f;
            }
            return 1f;
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable = true;
    public bool m_blockable = true;
    public bool m_ranged;
    public bool m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public short m_itemLevel;
    public float m_healthReturn;
    public HitType m_hitType;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }

    public HitData Clone() { HitData h = (HitData)MemberwiseClone(); return h; }
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalPhysicalDamage() => m_damage.GetTotalPhysicalDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
    public void BlockDamage(float damage)
    {
        float total = GetTotalDamage();
        if (total <= 0f) return;
        ApplyModifier(Mathf.Max(0f, total - damage) / total);
    }

    public void SetAttacker(Character attacker)
    {
        ZNetView nview = attacker != null ? attacker.GetComponent<ZNetView>() : null;
        m_attacker = nview != null && nview.GetZDO() != null ? nview.GetZDO().m_uid : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        m_damage.m_blunt *= DamageModifiers.Factor(modifiers.m_blunt);
        m_damage.m_slash *= DamageModifiers.Factor(modifiers.m_slash);
        m_damage.m_pierce *= DamageModifiers.Factor(modifiers.m_pierce);
        m_damage.m_chop *= DamageModifiers.Factor(modifiers.m_chop);
        m_damage.m_pickaxe *= DamageModifiers.Factor(modifiers.m_pickaxe);
        m_damage.m_fire *= DamageModifiers.Factor(modifiers.m_fire);
        m_damage.m_frost *= DamageModifiers.Factor(modifiers.m_frost);
        m_damage.m_lightning *= DamageModifiers.Factor(modifiers.m_lightning);
        m_damage.m_poison *= DamageModifiers.Factor(modifiers.m_poison);
        m_damage.m_spirit *= DamageModifiers.Factor(modifiers.m_spirit);
        // The out value is always Normal in this stub, whatever modifiers were applied; in the
        // game it reports the most significant modifier that acted on the hit.
        significantModifier = DamageModifier.Normal;
    }

    public void Serialize(ZPackage pkg)
    {
        float[] d = { m_damage.m_damage, m_damage.m_blunt, m_damage.m_slash, m_damage.m_pierce, m_damage.m_chop, m_damage.m_pickaxe, m_damage.m_fire, m_damage.m_frost, m_damage.m_lightning, m_damage.m_poison, m_damage.m_spirit, m_damage.m_nonPlayer };
        foreach (float f in d) pkg.Write(f);
        pkg.Write(m_dodgeable); pkg.Write(m_blockable); pkg.Write(m_ranged); pkg.Write(m_ignorePVP);
        pkg.Write(m_toolTier); pkg.Write(m_pushForce); pkg.Write(m_backstabBonus); pkg.Write(m_staggerMultiplier);
        pkg.Write(m_point); pkg.Write(m_dir); pkg.Write(m_statusEffectHash); pkg.Write(m_attacker);
        pkg.Write((int)m_skill); pkg.Write(m_skillLevel); pkg.Write(m_itemLevel); pkg.Write(m_healthReturn); pkg.Write((int)m_hitType);
    }

    public void Deserialize(ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle(); m_damage.m_blunt = pkg.ReadSingle(); m_damage.m_slash = pkg.ReadSingle(); m_damage.m_pierce = pkg.ReadSingle();
        m_damage.m_chop = pkg.ReadSingle(); m_damage.m_pickaxe = pkg.ReadSingle(); m_damage.m_fire = pkg.ReadSingle(); m_damage.m_frost = pkg.ReadSingle();
        m_damage.m_lightning = pkg.ReadSingle(); m_damage.m_poison = pkg.ReadSingle(); m_damage.m_spirit = pkg.ReadSingle(); m_damage.m_nonPlayer = pkg.ReadSingle();
        m_dodgeable = pkg.ReadBool(); m_blockable = pkg.ReadBool(); m_ranged = pkg.ReadBool(); m_ignorePVP = pkg.ReadBool();
        m_toolTier = pkg.ReadShort(); m_pushForce = pkg.ReadSingle(); m_backstabBonus = pkg.ReadSingle(); m_staggerMultiplier = pkg.ReadSingle();
        m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3(); m_statusEffectHash = pkg.ReadInt(); m_attacker = pkg.ReadZDOID();
        m_skill = (Skills.SkillType)pkg.ReadInt(); m_skillLevel = pkg.ReadSingle(); m_itemLevel = pkg.ReadShort(); m_healthReturn = pkg.ReadSingle(); m_hitType = (HitType)pkg.ReadInt();
    }

    public override string ToString() => "HitData(" + GetTotalDamage() + ", " + m_hitType + ")";
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_cooldown;
    public string m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public EffectList m_startEffects = new EffectList();
    public float m_time;
    protected Character m_character;
    private int m_nameHash;

    public int NameHash() { if (m_nameHash == 0) m_nameHash = name.GetStableHashCode(); return m_nameHash; }
    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage) && character is Player p) p.Message(m_startMessageType, m_startMessage);
    }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void Stop() { }
    public virtual void ResetTime() => m_time = 0f;
    public virtual bool CanAdd(Character character) => true;
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public StatusEffect Clone() => Instantiate(this);
}

public class SE_Stats : StatusEffect
{
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_speedModifier;
    public float m_damageModifier = 1f;
    public float m_maxMaxFallSpeed;   // above 0: the most a falling character reaches (slow fall)

    /// <summary>
    /// The skill argument is ignored here, so every attack is scaled by m_damageModifier; the
    /// game's version scales only attacks of the skill the effect is set to modify.
    /// </summary>
    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { if (m_damageModifier != 1f) hitData.ApplyModifier(m_damageModifier); }
}

/// <summary>Status effects on one character: add, remove, look up, tick.</summary>
public class SEMan
{
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel);
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        if (statusEffect == null) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null) { if (resetTime) existing.ResetTime(); return existing; }
        if (!statusEffect.CanAdd(m_character)) return null;
        StatusEffect se = statusEffect.Clone();
        se.name = statusEffect.name;
        m_statusEffects.Add(se);
        se.Setup(m_character);
        se.SetLevel(itemLevel, skillLevel);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        for (int i = 0; i < m_statusEffects.Count; i++)
            if (m_statusEffects[i].NameHash() == nameHash) { m_statusEffects[i].Stop(); m_statusEffects.RemoveAt(i); return true; }
        return false;
    }
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);
    public void RemoveAllStatusEffects(bool quiet = false) { foreach (StatusEffect se in m_statusEffects) se.Stop(); m_statusEffects.Clear(); }
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public bool HaveStatusEffect(string name) => HaveStatusEffect(name.GetStableHashCode());
    public StatusEffect GetStatusEffect(int nameHash) { foreach (StatusEffect se in m_statusEffects) if (se.NameHash() == nameHash) return se; return null; }
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void ModifyMaxFallSpeed(ref float maxFallSpeed)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se is SE_Stats stats && stats.m_maxMaxFallSpeed > 0f) maxFallSpeed = Mathf.Min(maxFallSpeed, stats.m_maxMaxFallSpeed);
    }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, ref hitData); }
    public void OnDamaged(HitData hit, Character attacker) { foreach (StatusEffect se in m_statusEffects.ToArray()) se.OnDamaged(hit, attacker); }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) { se.Stop(); m_statusEffects.RemoveAt(i); }
        }
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Ride = 110, All = 999 }
    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        foreach (SkillType t in new List<SkillType>(m_levels.Keys)) m_levels[t] *= 0.95f;
    }

}

/// <summary>Animation state sent over the net; here it just remembers the values.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    public readonly List<string> m_triggers = new List<string>();
    public void SetTrigger(string name) => m_triggers.Add(name);
    public void SetFloat(string name, float value) => m_values[name] = value;
    public void SetInt(string name, int value) => m_values[name] = value;
    public bool GetBool(string name) => m_values.TryGetValue(name, out object v) && v is bool b && b;
}


[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// The scale and variant arguments are ignored in this stub; the game applies scale to effects
    /// marked for scaling and uses variant to choose which prefabs to create.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (!e.m_enabled || e.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent);
            made.Add(go);
        }
        return made.ToArray();
    }

}


[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackRange = 1.5f;
    public float m_damageMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>A melee swing: hits characters in front of the attacker within range; a player's weapon that uses durability wears with each hit.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        // This stub hits every enemy in range at once and costs no stamina; the game spends
        // stamina when the attack starts and lands the hits later, during the swing's animation.
        m_character = character; m_weapon = weapon;
        character.m_zanim?.SetTrigger(m_attackAnimation);
        if (m_attackType == AttackType.Projectile || m_attackType == AttackType.None) return true;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c == character || c.IsDead()) continue;
            if (Vector3.Distance(c.transform.position, character.transform.position) > m_attackRange + c.GetRadius()) continue;
            if (!BaseAI.IsEnemy(character, c)) continue;
            var hit = new HitData { m_damage = weapon.GetDamage(), m_point = c.GetCenterPoint(), m_dir = (c.transform.position - character.transform.position).normalized, m_skill = weapon.m_shared.m_skillType };
            hit.m_damage.Modify(m_damageMultiplier);
            hit.m_hitType = character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            hit.SetAttacker(character);
            c.Damage(hit);
            if (weapon.m_shared.m_useDurability && character.IsPlayer()) weapon.m_durability = Mathf.Max(0f, weapon.m_durability - weapon.m_shared.m_useDurabilityDrain);
        }
        return true;
    }

}

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();
    public float m_viewRange = 50f;
    public float m_hearRange = 9999f;
    public float m_randomMoveRange = 20f;
    public bool m_randomFly;
    public float m_flyAltitudeMin = 3f;
    public float m_flyAltitudeMax = 10f;
    public float m_takeoffTime = 5f;
    public float m_airDuration = 10f;
    public float m_groundDuration = 10f;
    public float m_maxLandAltitude = 5f;
    public Vector3 m_randomMoveTarget;
    public Vector3 m_lastKnownTargetPos;
    public Vector3 arroundPointTarget;
    protected Character m_character;
    protected ZNetView m_nview;
    protected Vector3 m_spawnPoint;
    protected bool m_alerted;

    protected virtual void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
        m_randomMoveTarget = transform.position;
    }

    protected virtual void OnDestroy() { s_instances.Remove(this); }

    /// <summary>
    /// Here any non-null character counts as an enemy, with no asking creature to compare against;
    /// in the game this check compares the AI's own character with the other one.
    /// </summary>
    public static bool IsEnemy(Character other) => other != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.IsTamed() && b.IsPlayer() || b.IsTamed() && a.IsPlayer()) return false;
        if (a.IsTamed() && b.IsTamed()) return false;
        if (a.GetFaction() == b.GetFaction()) return false;
        if (!string.IsNullOrEmpty(a.GetGroup()) && a.GetGroup() == b.GetGroup()) return false;
        // A boss fights the players' side only, never other monsters (its own adds).
        if (a.GetFaction() == Character.Faction.Boss && !PlayersSide(b) || b.GetFaction() == Character.Faction.Boss && !PlayersSide(a)) return false;
        return true;
    }

    private static bool PlayersSide(Character c) => c.IsPlayer() || c.IsTamed() || c.GetFaction() == Character.Faction.PlayerSpawned;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool CanUseAttack(ItemDrop.ItemData item)
    {
        return item != null && item.m_shared.m_aiAttackInterval >= 0f;
    }

    public virtual Character GetTargetCreature() => null;
    public virtual void SetTarget(Character target) { }
    public void SetAlerted(bool alert) { m_alerted = alert; if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("alert", alert); }
    public bool IsAlerted() => m_alerted;
    public void StopMoving() { m_character?.SetMoveDir(Vector3.zero); }
    /// <summary>Height above the ground below: the highest solid top under the creature (not a character's), or the terrain.</summary>
    public float GetAltitude()
    {
        Vector3 p = transform.position;
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : 0f;
        foreach (RaycastHit hit in Physics.RaycastAll(p + Vector3.up * 0.1f, Vector3.down, 1000f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            if (hit.collider.GetComponentInParent<Character>() == null) ground = Mathf.Max(ground, hit.point.y);
        return p.y - ground;
    }
    /// <summary>
    /// This stub checks distance only; the game's sight check also needs the target inside the view
    /// angle and an unblocked line of sight.
    /// </summary>
    public bool CanSeeTarget(Character target) => target != null && Vector3.Distance(target.transform.position, transform.position) < m_viewRange;
    public bool CanHearTarget(Character target) => target != null && Vector3.Distance(target.transform.position, transform.position) < m_hearRange;
    public virtual bool IsSleeping() => false;
}

public class MonsterAI : BaseAI
{
    public float m_circleTargetDistance = 10f;
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public float m_timeSinceSensedTargetCreature;
    public bool m_isSleeping;
    public bool m_sleeping;

    public override Character GetTargetCreature() => m_targetCreature;
    public override void SetTarget(Character target) { m_targetCreature = target; m_timeSinceSensedTargetCreature = 0f; }
    public void Wakeup() { m_isSleeping = false; m_sleeping = false; }
    public override bool IsSleeping() => m_isSleeping;

    private void Update()
    {
        if (m_character == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character.IsDead()) return;
        m_timeSinceSensedTargetCreature += Time.deltaTime;
        if (m_randomFly || m_character.IsFlying()) UpdateTakeoffLanding(Time.deltaTime);
        if (m_targetCreature == null || m_targetCreature.IsDead())
        {
            m_targetCreature = null;
            Player p = Player.GetClosestPlayer(transform.position, m_viewRange);
            if (p != null && !p.IsDead() && IsEnemy(m_character, p)) SetTarget(p);
        }
        if (m_targetCreature == null || m_isSleeping) { StopMoving(); return; }
        m_lastKnownTargetPos = m_targetCreature.transform.position;
        ItemDrop.ItemData weapon = (m_character as Humanoid)?.GetCurrentWeapon();
        Vector3 to = m_lastKnownTargetPos - transform.position;
        float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
        if (to.magnitude > range) { m_character.SetMoveDir(new Vector3(to.x, 0f, to.z)); return; }
        StopMoving();
        m_character.SetLookDir(to);
        m_attackTimer -= Time.deltaTime;
        if (weapon == null || m_attackTimer > 0f || !CanUseAttack(weapon)) return;
        m_attackTimer = weapon.m_shared.m_aiAttackInterval;
        m_character.StartAttack(m_targetCreature, false);
    }

    private float m_attackTimer;
    private float m_stateTime;   // seconds in the air or on the ground, whichever the creature is in now
    private bool m_wasFlying;

    /// <summary>A random flyer keeps to the ground for m_groundDuration seconds, then takes off; after m_airDuration seconds in the air
    /// it lands. Flying, it climbs to m_flyAltitudeMin (in m_takeoffTime seconds); landed, it comes down the same way.</summary>
    private void UpdateTakeoffLanding(float dt)
    {
        bool flying = m_character.IsFlying();
        m_stateTime = flying == m_wasFlying ? m_stateTime + dt : 0f;
        m_wasFlying = flying;
        if (m_randomFly && m_stateTime >= (flying ? m_airDuration : m_groundDuration))
        {
            if (flying) m_character.Land(); else m_character.TakeOff();
            return;
        }
        float altitude = GetAltitude(), step = m_flyAltitudeMin / Mathf.Max(0.1f, m_takeoffTime) * dt;
        float climb = flying ? Mathf.Clamp(m_flyAltitudeMin - altitude, 0f, step) : -Mathf.Clamp(altitude, 0f, step);
        if (climb != 0f) transform.position += Vector3.up * climb;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDestroy() { base.OnDestroy(); }
}

public class StaticTarget : MonoBehaviour
{
}

public class Tameable : MonoBehaviour
{
}

/// <summary>Drops items on death.</summary>
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;
    private bool m_dropsEnabled = true;

    private void Start() { m_character = GetComponent<Character>(); }

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            int n = UnityEngine.Random.Range(d.m_amountMin, Mathf.Max(d.m_amountMin, d.m_amountMax) + 1);
            if (d.m_levelMultiplier) n *= level;
            if (d.m_onePerPlayer) n = ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 1;
            if (n > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, n));
        }
        return list;
    }

    public void OnDeath()
    {
        if (m_character == null) m_character = GetComponent<Character>();
        if (!m_dropsEnabled) return;
        DropItems(GenerateDropList(), transform.position + m_spawnOffset, 0.5f);
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> d in drops)
            for (int i = 0; i < d.Value; i++)
            {
                Vector3 pos = centerPos + new Vector3(UnityEngine.Random.Range(-dropArea, dropArea), 0.5f, UnityEngine.Random.Range(-dropArea, dropArea));
                GameObject go = UnityEngine.Object.Instantiate(d.Key, pos, Quaternion.identity);
                ItemDrop item = go.GetComponent<ItemDrop>();
                if (item != null && item.m_itemData.m_shared.m_maxStackSize > 1 && d.Value - i > 1)
                {
                    int stack = Mathf.Min(d.Value - i, item.m_itemData.m_shared.m_maxStackSize);
                    item.SetStack(stack);
                    i += stack - 1;
                }
            }
    }
}

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
}

public class Tombstone : MonoBehaviour
{
    public string m_text = "$piece_tombstone";
}
