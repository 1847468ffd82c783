using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills;

internal static class BossSpawnProbe
{
    private static Character _boss;
    private static float _nextScan;
    /// <summary>
    /// Distance in world units between the boss and a spawned object; objects farther out are
    /// neither logged nor corrected.
    /// </summary>
    private const float Range = 65f;
    /// <summary>Last log time per "kind|name" key, for a one-second throttle.</summary>
    private static readonly Dictionary<string, float> Last = new();

    internal static readonly FieldInfo ProjectileOwnerField = AccessTools.Field(typeof(Projectile), "m_owner");
    internal static readonly FieldInfo AoeOwnerField = AccessTools.Field(typeof(Aoe), "m_owner");

    private static string NameOf(Component obj) => obj.gameObject.name.Replace("(Clone)", "").Trim();

    private static bool NearBoss(Component obj, out Character boss)
    {
        boss = obj != null ? Boss() : null;
        return boss != null && Vector3.Distance(boss.transform.position, obj.transform.position) <= Range;
    }

    // 보스 근처에서 만들어진 투사체·범위 공격을 한 줄로 기록한다(같은 이름은 1초에 한 번).
    internal static void Probe(string kind, Component obj, Character owner, HitData.DamageTypes d, string extra)
    {
        try
        {
            if (!NearBoss(obj, out _)) return;
            string name = NameOf(obj);
            string key = kind + "|" + name;
            float now = Time.time;
            if (Last.TryGetValue(key, out float last) && now - last < 1f) return;
            Last[key] = now;
            string who = owner == null ? "(없음)" : owner.name + (owner.IsPlayer() ? "(플레이어)" : "");
            Plugin.Log.LogInfo($"[Rift] 보스 소환물 진단: {kind} {name} 소유자={who} " +
                $"(일반 {d.m_damage:0.#}/blunt {d.m_blunt:0.#}/slash {d.m_slash:0.#}/pierce {d.m_pierce:0.#}/fire {d.m_fire:0.#}/frost {d.m_frost:0.#}/" +
                $"lightning {d.m_lightning:0.#}/poison {d.m_poison:0.#}/spirit {d.m_spirit:0.#}) {extra}");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"[Rift] 보스 소환물 진단 예외: {e.Message}");
        }
    }

    /// <summary>
    /// A boss hazard that was set up with a player as its owner (a Fader-named object during the
    /// cast window, see AshVanillaHazard.IsHazardFor) gets the boss as its owner, so it hits
    /// players and spares the boss like the boss's own attacks.
    /// </summary>
    internal static void FixOwner(Component obj, Character owner, FieldInfo ownerField)
    {
        try
        {
            if (ownerField == null || owner == null || !owner.IsPlayer()) return;
            if (!NearBoss(obj, out Character boss)) return;
            string name = NameOf(obj);
            bool nameHazard = AshVanillaHazardMath.IsFaderName(name) || AshVanillaHazardMath.IsMeteorName(name);
            if (!AshVanillaHazard.IsHazardFor(nameHazard, owner)) return;
            ownerField.SetValue(obj, boss);
        }
        catch (System.Exception e)
        {
            AshVanillaHazard.Warn("BossSpawnProbe.FixOwner", e);
        }
    }

    /// <summary>
    /// Rescans at most every 0.5 s and returns the first match. Between scans the cached boss comes
    /// back, or a real null once Unity has destroyed it.
    /// </summary>
    internal static Character Boss()
    {
        float now = Time.time;
        if (now < _nextScan)
        {
            return _boss != null ? _boss : null;
        }
        _nextScan = now + 0.5f;
        _boss = null;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (BossSelfHitGuard.IsAshBoss(c))
            {
                _boss = c;
                break;
            }
        }
        return _boss;
    }
    internal static string WeaponInfo(Character owner, out bool aspect)
    {
        aspect = false;
        Humanoid h = owner as Humanoid;
        if (h == null)
        {
            return "장비=(없음)";
        }
        ItemDrop.ItemData w = h.GetCurrentWeapon();
        if (w == null || w.m_shared == null)
        {
            return "장비=(맨손)";
        }
        string name = w.m_shared.m_name ?? "";
        string dropPrefab = w.m_dropPrefab != null ? w.m_dropPrefab.name : "-";
        // The weapon counts as an aspect if either its name or its drop prefab name contains
        // "aspect" in any case. A missing prefab reads as "-".
        aspect = name.IndexOf("aspect", System.StringComparison.OrdinalIgnoreCase) >= 0
            || dropPrefab.IndexOf("aspect", System.StringComparison.OrdinalIgnoreCase) >= 0;
        return $"장비={name}/{dropPrefab} 어스펙트={aspect}";
    }
}
