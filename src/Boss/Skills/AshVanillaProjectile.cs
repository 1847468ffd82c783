/*
 * Applies the same damage takeover to vanilla projectiles near the Ash boss. A postfix on
 * Projectile.Setup zeroes the damage of projectiles that AshVanillaHazard.IsHazardFor accepts. A
 * prefix on IsValidTarget keeps them off the boss and its faction, and routes player hits through
 * AshVanillaHazard.Apply as meteor damage. The boss lookup, tuning, cast window and hit
 * bookkeeping all live in AshVanillaHazard.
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
using UnityEngine;

internal static class AshVanillaProjectile
{
    private static readonly FieldInfo OwnerField = AccessTools.Field(typeof(Projectile), "m_owner");
    /// <summary>
    /// Per-projectile cache keyed by instance ID, wiped whole once it grows past 512 entries.
    /// </summary>
    private static readonly Dictionary<int, Info> Infos = new();
    private const float Range = 65f;
    /// <summary>Name of the last projectile that spawned something on hit (diagnostics).</summary>
    internal static string LastSpawnOnHit = "";
    private sealed class Info { public string Name; public bool NameHazard, Zeroed; }
    private static Info GetInfo(Projectile p)
    {
        int id = p.GetInstanceID();
        Info info;
        if (Infos.TryGetValue(id, out info)) return info;
        if (Infos.Count > 512) Infos.Clear();
        string name = p.gameObject.name.Replace("(Clone)", "").Trim();
        // Fader and meteor names both count as hazard names.
        info = new Info { Name = name, NameHazard = AshVanillaHazardMath.IsFaderName(name) || AshVanillaHazardMath.IsMeteorName(name) };
        Infos[id] = info;
        return info;
    }
    /// <summary>
    /// Unlike the Aoe version, any projectile that passes IsHazardFor is zeroed, with no extra
    /// check that the boss owns it.
    /// </summary>
    internal static void Process(Projectile p, Character owner)
    {
        Character boss = AshVanillaHazard.Boss();
        if (boss == null || Vector3.Distance(boss.transform.position, p.transform.position) > Range) return;
        Info info = GetInfo(p);
        if (!AshVanillaHazard.IsHazardFor(info.NameHazard, owner)) return;
        p.m_damage = default;
        info.Zeroed = true;
    }
    /// <summary>
    /// Uses the same return convention as the Aoe ShouldHit prefix, but with no network-ownership
    /// check. Every player hit is charged as Meteor with interval 0, which Apply turns into a 1
    /// second interval.
    /// </summary>
    internal static bool Decide(Projectile p, IDestructible destr, ref bool __result)
    {
        Character boss = AshVanillaHazard.Boss();
        Character victim = destr as Character;
        if (boss == null || victim == null || Vector3.Distance(boss.transform.position, p.transform.position) > Range) return true;
        Info info = GetInfo(p);
        Character owner = OwnerField != null ? OwnerField.GetValue(p) as Character : null;
        if (!AshVanillaHazard.IsHazardFor(info.NameHazard, owner)) return true;
        Player player = victim as Player;
        if (player == null)
        {
            if (BossSelfHitGuard.IsAshBoss(victim) || victim.GetFaction() == boss.GetFaction()) { __result = false; return false; }
            return true;
        }
        if (!AshVanillaHazard.Eligible(player)) return true;
        // A dodge during invincibility frames avoids dodgeable projectiles.
        if (p.m_dodgeable && player.IsDodgeInvincible()) { __result = false; return false; }
        __result = true;
        // A projectile that was not zeroed still hits with its vanilla damage, and no flat amount
        // is added.
        if (!info.Zeroed) return false;
        AshVanillaHazard.Apply(p.GetInstanceID(), player, VanillaHazardKind.Meteor, 0.0, info.Name);
        return false;
    }
}

[HarmonyPatch(typeof(Projectile), "Setup")]
internal static class AshVanillaProjectileSetupPatch
{
    private static void Postfix(Projectile __instance, Character owner)
    {
        try { AshVanillaProjectile.Process(__instance, owner); }
        catch (Exception e) { AshVanillaHazard.Warn("Projectile.Setup", e); }
    }
}

[HarmonyPatch]
internal static class AshVanillaProjectileValidTargetPatch
{
    private static bool Prepare() { return AccessTools.Method(typeof(Projectile), "IsValidTarget") != null; }
    private static MethodBase TargetMethod() { return AccessTools.Method(typeof(Projectile), "IsValidTarget"); }
    private static bool Prefix(Projectile __instance, IDestructible destr, ref bool __result)
    {
        try { return AshVanillaProjectile.Decide(__instance, destr, ref __result); }
        catch (Exception e) { AshVanillaHazard.Warn("Projectile.IsValidTarget", e); return true; }
    }
}
