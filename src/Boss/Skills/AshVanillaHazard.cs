/*
 * Takes over damage from vanilla area effects and spawners near the Ash boss. Boss() finds the
 * boss, refreshes tuning from its phase parameters and records when it last attacked. Harmony
 * postfixes on Aoe.Awake and Aoe.Setup zero the damage of Aoe objects judged to be hazards. A
 * prefix on Aoe.ShouldHit keeps them off the boss and its faction, and for players deals a flat
 * percentage through Apply, with cooldowns and caps kept in Hits. A prefix on
 * SpawnAbility.FindTarget aims boss spawners at a random eligible player, and exceptions in any
 * patch are logged once through Warn while vanilla behaviour carries on.
 */
namespace Rift.Boss.Skills;

using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Rift.Config;
using Rift.Session;
using UnityEngine;

internal static class AshVanillaHazard
{
    /// <summary>
    /// Private vanilla fields are read and written by reflection; each FieldInfo is null when the
    /// field is not found, and every use below checks for that.
    /// </summary>
    private static readonly FieldInfo OwnerField = AccessTools.Field(typeof(Aoe), "m_owner");
    private static readonly FieldInfo NViewField = AccessTools.Field(typeof(Aoe), "m_nview");
    private static readonly FieldInfo SpawnOwnerField = AccessTools.Field(typeof(SpawnAbility), "m_owner");
    private static readonly FieldInfo RayMaskField = AccessTools.Field(typeof(Aoe), "m_rayMask");
    /// <summary>
    /// Last fissure hit time per player ID, shared by all fissure instances.
    /// </summary>
    private static readonly Dictionary<long, float> FissureLast = new();
    /// <summary>
    /// Per-Aoe cache keyed by Unity instance ID, wiped whole once it grows past 512 entries.
    /// </summary>
    private static readonly Dictionary<int, Info> Infos = new();
    /// <summary>
    /// Damage bookkeeping keyed as built in Apply, holding the last hit time and the damage dealt
    /// so far.
    /// </summary>
    private static readonly Dictionary<long, Entry> Hits = new();
    /// <summary>
    /// -999 keeps the cast window closed until the boss attacks or a nearby spawner is set up.
    /// </summary>
    private static float _lastCast = -999f;
    /// <summary>
    /// These defaults hold until Boss() reads the phase parameters, and the last values read stay
    /// in force if a later boss has no BossPhaseController.
    /// </summary>
    private static double _floor = 0.15, _meteor = 0.07, _breath = 0.20, _breathCooldown = 3.0, _cap = 0.30;
    private const float Range = 65f;
    /// <summary>
    /// How long after the last recorded cast the recent flag in IsHazardFor stays true.
    /// </summary>
    private const float CastWindowSeconds = 12f;
    /// <summary>
    /// Boss the tuning was last read for, and the time when it is next re-read.
    /// </summary>
    private static Character _cfgBoss;
    private static float _cfgNext;
    private static ZNetView _bossView;
    private sealed class Info { public string Name; public VanillaHazardKind Kind; public bool Fader, Zeroed; }
    private struct Entry { public float Last, Total; }
    private static bool _warned;
    /// <summary>
    /// Only the first exception from any patch is logged for the whole process; later ones are
    /// dropped silently by the callers.
    /// </summary>
    internal static void Warn(string where, Exception e)
    {
        if (_warned) return;
        _warned = true;
        Plugin.Log.LogWarning("[Rift] 바닐라 위험물: " + where + " 예외 - 원본 실행으로 폴백: " + e.Message);
    }
    /// <summary>
    /// Returns the current boss or null. As side effects it stamps _lastCast while the boss
    /// attacks, and re-reads tuning at most every 5 seconds, or at once when a different boss
    /// appears; clearing _cfgBoss on null forces that re-read when a boss returns.
    /// </summary>
    internal static Character Boss()
    {
        Character boss = BossSpawnProbe.Boss();
        if (boss == null) { _cfgBoss = null; return null; }
        float now = Time.time;
        if (boss.InAttack()) _lastCast = now;
        if (boss != _cfgBoss || now >= _cfgNext)
        {
            _cfgBoss = boss; _cfgNext = now + 5f;
            _bossView = boss.GetComponent<ZNetView>();
            BossPhaseController controller = boss.GetComponent<BossPhaseController>();
            if (controller != null)
            {
                // Tuning comes from the ash_cycle_1 phase parameters, each falling back to the
                // default shown when missing.
                Dictionary<string, object> p = controller.PhaseParams("ash_cycle_1");
                _floor = RiftJson.GetNum(p, "vanillaFloorDamagePercent", 0.15);
                _meteor = RiftJson.GetNum(p, "vanillaMeteorDamagePercent", 0.07);
                _breath = RiftJson.GetNum(p, "vanillaBreathDamagePercent", 0.20);
                _breathCooldown = RiftJson.GetNum(p, "vanillaBreathHitCooldownSeconds", 3.0);
                _cap = RiftJson.GetNum(p, "vanillaPerInstanceCapPercent", 0.30);
            }
        }
        return boss;
    }
    internal static void MarkCast() { _lastCast = Time.time; }
    internal static double MeteorPercent { get { return _meteor; } }
    /// <summary>
    /// A player-owned effect with a hazard name, seen within the cast window, is treated as the
    /// player's own when that player holds a weapon. Every other case is left to
    /// AshVanillaHazardMath.IsHazard.
    /// </summary>
    internal static bool IsHazardFor(bool nameHazard, Character owner)
    {
        bool player = owner != null && owner.IsPlayer();
        bool recent = Time.time - _lastCast <= CastWindowSeconds;
        if (player && nameHazard && recent)
        {
            bool hasWeapon;
            BossSpawnProbe.WeaponInfo(owner, out hasWeapon);
            if (hasWeapon) return false;
        }
        return AshVanillaHazardMath.IsHazard(nameHazard, owner != null, player, BossSelfHitGuard.IsAshBoss(owner), recent);
    }
    private static Character OwnerOf(Aoe a) { return OwnerField != null ? OwnerField.GetValue(a) as Character : null; }
    /// <summary>
    /// Builds a name path from the object up through its parents, as child/parent/grandparent.
    /// Appending stops once the text reaches 200 characters, so the last name can push it slightly
    /// past.
    /// </summary>
    private static string Chain(Transform t)
    {
        System.Text.StringBuilder s = new System.Text.StringBuilder(t.name);
        for (Transform parent = t.parent; parent != null && s.Length < 200; parent = parent.parent) s.Append('/').Append(parent.name);
        return s.ToString();
    }
    private static Info GetInfo(Aoe a)
    {
        int id = a.GetInstanceID();
        Info info;
        if (Infos.TryGetValue(id, out info)) return info;
        // Clearing the whole cache bounds its size; evicted objects are just classified again on
        // their next lookup.
        if (Infos.Count > 512) Infos.Clear();
        string name = a.gameObject.name.Replace("(Clone)", "").Trim();
        // Fader marks names matched as Fader or meteor effects, while Kind is classified from the
        // whole parent chain rather than the object's own name.
        info = new Info { Name = name, Fader = AshVanillaHazardMath.IsFaderName(name) || AshVanillaHazardMath.IsMeteorName(name),
            Kind = AshVanillaHazardMath.Classify(Chain(a.transform)) };
        Infos[id] = info;
        return info;
    }
    internal static bool Eligible(Player p) { return p != null && !p.IsDead() && !SpectateController.IsSpectator(p); }
    /// <summary>
    /// Zeroes an Aoe's own damage so that player hits are dealt by Apply instead. Only effects
    /// within Range of the boss are changed, and only when they are hazards that either carry a
    /// hazard name or are owned by the boss itself.
    /// </summary>
    internal static void Process(Aoe a)
    {
        Character boss = Boss();
        if (boss == null || Vector3.Distance(boss.transform.position, a.transform.position) > Range) return;
        Info info = GetInfo(a);
        Character owner = OwnerOf(a);
        bool selfHit = BossSelfHitGuard.IsAshBoss(owner);
        if (!IsHazardFor(info.Fader, owner)) return;
        if (!info.Fader && !selfHit) return;
        a.m_damage = default;
        a.m_damagePerLevel = default;
        // Zeroed tells Decide that Apply should deal this instance's damage.
        info.Zeroed = true;
        // For raycast-based Aoe that hit characters, the ray mask is replaced with the three
        // character layers.
        if (!a.m_useTriggers && a.m_hitCharacters && RayMaskField != null)
            RayMaskField.SetValue(a, LayerMask.GetMask("character", "character_net", "character_ghost"));
    }
    /// <summary>
    /// Returning true runs the vanilla ShouldHit, and returning false skips it with __result as the
    /// answer. Non-player victims that are the boss or share its faction are never hit. Eligible
    /// players are decided only where the Aoe's ZNetView is owned, or on the player's own client
    /// when the Aoe has none.
    /// </summary>
    internal static bool Decide(Aoe a, Collider collider, ref bool __result)
    {
        Character boss = Boss();
        if (boss == null || collider == null || Vector3.Distance(boss.transform.position, a.transform.position) > Range) return true;
        GameObject hitObject = Projectile.FindHitObject(collider);
        Character victim = hitObject != null ? hitObject.GetComponent<Character>() : null;
        if (victim == null) return true;
        Info info = GetInfo(a);
        Character owner = OwnerOf(a);
        if (!IsHazardFor(info.Fader, owner)) return true;
        Player player = victim as Player;
        if (player == null)
        {
            if (BossSelfHitGuard.IsAshBoss(victim) || victim.GetFaction() == boss.GetFaction()) { __result = false; return false; }
            return true;
        }
        if (!Eligible(player)) return true;
        ZNetView nview = NViewField != null ? NViewField.GetValue(a) as ZNetView : null;
        if (nview == null && !player.IsOwner()) { __result = false; return false; }
        if (nview != null && !nview.IsOwner()) return true;
        // A dodge during invincibility frames avoids dodgeable hazards.
        if (a.m_dodgeable && player.IsDodgeInvincible()) { __result = false; return false; }
        // The hit goes ahead either way. An Aoe that was never zeroed keeps its vanilla damage,
        // and Apply adds the flat amount only for zeroed ones.
        __result = true;
        if (!info.Zeroed || _bossView == null) return false;
        Apply(a.GetInstanceID(), player, info.Kind, a.m_hitInterval, info.Name);
        return false;
    }
    /// <summary>
    /// Deals a flat percentage hit to a player, rate-limited per key. Non-breath hazards pass their
    /// running total and _cap to Amount, while breath passes a total of 0, a cap of 1.0 and its own
    /// cooldown.
    /// </summary>
    internal static void Apply(int instanceId, Player player, VanillaHazardKind kind, double hitInterval, string name)
    {
        bool breath = kind == VanillaHazardKind.Breath;
        // The hazard instance goes in the high 32 bits and the player instance in the low 32.
        // Breath uses 0 for the high half, so all breath instances share one entry per player.
        // Example: instance 5 and player 7 give 5<<32 | 7 = 21474836487.
        long key = ((breath ? 0L : instanceId) << 32) | (uint)player.GetInstanceID();
        Entry entry;
        Hits.TryGetValue(key, out entry);
        // A missing entry reads as all zeros; moving Last to -999 keeps the first hit from landing
        // inside a cooldown measured from time zero.
        if (entry.Last == 0f && entry.Total == 0f) entry.Last = -999f;
        double percent = AshVanillaHazardMath.Percent(kind, _floor, _meteor, _breath);
        // A zero or negative interval, which projectiles always pass, is taken as 1 second before
        // Cooldown derives the wait.
        double interval = hitInterval > 0.0 ? hitInterval : 1.0;
        float now = Time.time;
        double amount = breath
            ? AshVanillaHazardMath.Amount(now, entry.Last, 0.0, _breathCooldown, percent, 1.0)
            : AshVanillaHazardMath.Amount(now, entry.Last, entry.Total, AshVanillaHazardMath.Cooldown(interval), percent, _cap);
        if (amount <= 0.0) return;
        // Fissure hits are also limited to one per player per second across all fissure instances.
        // The check comes after the amount is computed, so a throttled hit leaves the entry
        // unchanged.
        if (name.StartsWith("Fader_Fissure", StringComparison.Ordinal))
        {
            long playerId = player.GetPlayerID();
            float last;
            if (FissureLast.TryGetValue(playerId, out last) && now - last < 1f) return;
            FissureLast[playerId] = now;
        }
        entry.Last = now; entry.Total += (float)amount;
        // Pruning runs before the insert and drops entries idle for over 30 seconds, so the map
        // can still stay above 256 while many are active.
        if (Hits.Count > 256) Prune(now);
        Hits[key] = entry;
        BoneCycleCommon.HitFlat(_cfgBoss, _bossView, player, amount);
    }
    private static void Prune(float now)
    {
        List<long> remove = new List<long>();
        foreach (KeyValuePair<long, Entry> kv in Hits) if (now - kv.Value.Last > 30f) remove.Add(kv.Key);
        foreach (long k in remove) Hits.Remove(k);
    }
    /// <summary>
    /// Handles enemy-targeting spawners near the boss that the boss owns or whose name contains
    /// fader. It counts eligible players within Range, then walks the same list again to pick one
    /// at random. Example: with three eligible players and pick 1, the first is skipped as pick
    /// drops to 0 and the second is chosen. With no eligible player, __result is false and the
    /// spawner gets no target.
    /// </summary>
    internal static bool Target(SpawnAbility s, out Vector3 point, ref bool __result)
    {
        point = Vector3.zero;
        if (s.m_targetType != SpawnAbility.TargetType.ClosestEnemy && s.m_targetType != SpawnAbility.TargetType.RandomEnemy) return true;
        Character boss = Boss();
        if (boss == null || Vector3.Distance(boss.transform.position, s.transform.position) > Range) return true;
        Character owner = SpawnOwnerField != null ? SpawnOwnerField.GetValue(s) as Character : null;
        if (!BossSelfHitGuard.IsAshBoss(owner) && s.gameObject.name.IndexOf("fader", StringComparison.OrdinalIgnoreCase) < 0) return true;
        // Aiming counts as a cast and opens the window used by IsHazardFor.
        MarkCast();
        int count = 0;
        foreach (Player p in Player.GetAllPlayers()) if (Eligible(p) && Vector3.Distance(boss.transform.position, p.transform.position) <= Range) count++;
        if (count == 0) { __result = false; return false; }
        int pick = UnityEngine.Random.Range(0, count);
        foreach (Player p in Player.GetAllPlayers())
        {
            if (!Eligible(p) || Vector3.Distance(boss.transform.position, p.transform.position) > Range) continue;
            if (pick-- > 0) continue;
            point = p.transform.position; __result = true; return false;
        }
        __result = false; return false;
    }
    private static readonly HashSet<string> LoggedSpawners = new();
    /// <summary>
    /// Logs each boss spawner near the boss once per session by name, with its owner and target
    /// type, for reading the hazard setup.
    /// </summary>
    internal static void LogSpawner(SpawnAbility s, Character owner)
    {
        Character boss = Boss();
        if (boss == null || Vector3.Distance(boss.transform.position, s.transform.position) > Range) return;
        string name = s.gameObject.name.Replace("(Clone)", "").Trim();
        // Add fails for a name already seen, so many instances of one prefab log only once.
        if (!LoggedSpawners.Add(name)) return;
        Plugin.Log.LogInfo("[Rift] 바닐라 위험물: 소환기 " + name + " 준비, 주인=" + (owner != null ? owner.name : "없음") + ", 대상=" + s.m_targetType);
    }
    /// <summary>
    /// Setting up any spawner within Range of the boss, whatever its owner, opens the cast window.
    /// </summary>
    internal static void OnSpawner(SpawnAbility s)
    {
        Character boss = Boss();
        if (boss != null && Vector3.Distance(boss.transform.position, s.transform.position) <= Range) MarkCast();
    }
}

[HarmonyPatch]
internal static class AshVanillaShouldHitPatch
{
    /// <summary>
    /// When Prepare returns false, Harmony skips the patch because the method does not exist.
    /// </summary>
    private static bool Prepare() { return AccessTools.Method(typeof(Aoe), "ShouldHit") != null; }
    private static MethodBase TargetMethod() { return AccessTools.Method(typeof(Aoe), "ShouldHit"); }
    private static bool Prefix(Aoe __instance, Collider collider, ref bool __result)
    {
        // On an exception the vanilla ShouldHit runs unchanged.
        try { return AshVanillaHazard.Decide(__instance, collider, ref __result); }
        catch (Exception e) { AshVanillaHazard.Warn("ShouldHit", e); return true; }
    }
}

[HarmonyPatch]
internal static class AshVanillaAoeAwakePatch
{
    private static bool Prepare() { return AccessTools.Method(typeof(Aoe), "Awake") != null; }
    private static MethodBase TargetMethod() { return AccessTools.Method(typeof(Aoe), "Awake"); }
    private static void Postfix(Aoe __instance)
    {
        try { AshVanillaHazard.Process(__instance); }
        catch (Exception e) { AshVanillaHazard.Warn("Aoe.Awake", e); }
    }
}

[HarmonyPatch(typeof(Aoe), "Setup")]
internal static class AshVanillaAoeSetupPatch
{
    /// <summary>
    /// Process runs again after Setup, so the owner is re-read once Setup has run; zeroing twice
    /// only rewrites the same defaults.
    /// </summary>
    private static void Postfix(Aoe __instance)
    {
        try { AshVanillaHazard.Process(__instance); }
        catch (Exception e) { AshVanillaHazard.Warn("Aoe.Setup", e); }
    }
}

[HarmonyPatch]
internal static class AshVanillaFindTargetPatch
{
    private static bool Prepare() { return AccessTools.Method(typeof(SpawnAbility), "FindTarget") != null; }
    private static MethodBase TargetMethod() { return AccessTools.Method(typeof(SpawnAbility), "FindTarget"); }
    private static bool Prefix(SpawnAbility __instance, out Vector3 point, ref bool __result)
    {
        try { return AshVanillaHazard.Target(__instance, out point, ref __result); }
        catch (Exception e) { point = Vector3.zero; AshVanillaHazard.Warn("SpawnAbility.FindTarget", e); return true; }
    }
}

[HarmonyPatch(typeof(SpawnAbility), "Setup")]
internal static class AshVanillaSpawnerPatch
{
    private static void Postfix(SpawnAbility __instance, Character owner)
    {
        try { AshVanillaHazard.OnSpawner(__instance); }
        catch (Exception e) { AshVanillaHazard.Warn("SpawnAbility.Setup", e); }
    }
}
