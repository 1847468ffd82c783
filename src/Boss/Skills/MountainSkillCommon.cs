/*
 * Shared helpers for the mountain and mist skills. They cover nearest-arena lookup, player
 * filtering, horizontal clamping, a number-or-pair config reader and runtime status effects
 * registered in ObjectDB. A light is recorded in owner.Lights with an expiry and announced to
 * peers as event type 1. A coroutine on the owner then spawns its prefab locally and applies the
 * status to players inside until the light is taken, removed or expires.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills;

// 정수 범위 [Min, Max] — Pick 은 양끝을 포함해 하나를 고른다
internal struct IntRange
{
    internal int Min, Max;
    /// <summary>
    /// Unity's integer Random.Range excludes the upper bound, so Max + 1 makes Max pickable.
    /// </summary>
    internal int Pick() => Random.Range(Min, Max + 1);
    /// <summary>
    /// Rounds both ends: (2.4, 5.6) becomes [2, 6].
    /// </summary>
    public static explicit operator IntRange((double Min, double Max) r)
        => new IntRange { Min = Mathf.RoundToInt((float)r.Min), Max = Mathf.RoundToInt((float)r.Max) };
}

internal static class MountainSkillCommon
{
    // 빛의 기본 반경과 수직 도달 범위(MistLightState 의 구역과 같다)
    private const float LightRadius = 2.5f;
    private const float LightReach = 3f;

    // 300m 안에서 가장 가까운 활성 아레나
    internal static ArenaLifecycleComponent FindArena(Vector3 pos)
    {
        ArenaLifecycleComponent best = null;
        // Starts at 300 and only a strictly closer arena replaces the best, so one exactly 300 m
        // away is ignored and ties keep the first found; returns null when none qualifies.
        float bestDist = 300f;
        foreach (ArenaLifecycleComponent arena in ArenaLifecycleComponent.Active)
        {
            if (arena == null) continue;
            float d = Vector3.Distance(arena.transform.position, pos);
            if (d >= bestDist) continue;
            bestDist = d;
            best = arena;
        }
        return best;
    }

    // checkRadius 안의 살아 있는 플레이어 — minDistance가 있으면 보스에 너무 가까운 플레이어는 뺀다
    internal static List<Player> Targets(Character boss, float checkRadius, float minDistance = 0f)
    {
        List<Player> list = new();
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead()) continue;
            // The radius check uses 3D distance and the minDistance check uses horizontal
            // distance; a minDistance of 0 turns the second check off.
            if (Vector3.Distance(player.transform.position, boss.transform.position) > checkRadius) continue;
            if (minDistance > 0f && SwampSkillCommon.Horizontal(player.transform.position, boss.transform.position) < minDistance) continue;
            list.Add(player);
        }
        return list;
    }

    /// <summary>
    /// Moves only x and z onto the circle of radius limit around center and keeps pos.y: with
    /// center at the origin, limit 10 and (20, 5, 0), the result is (10, 5, 0); a negative limit
    /// collapses to the centre.
    /// </summary>
    internal static Vector3 ClampInside(Vector3 pos, Vector3 center, float limit)
    {
        Vector2 offset = new(pos.x - center.x, pos.z - center.z);
        if (offset.magnitude <= limit) return pos;
        offset = offset.normalized * Mathf.Max(0f, limit);
        return new Vector3(center.x + offset.x, pos.y, center.z + offset.y);
    }

    // 숫자 하나면 [n, n], 배열 [a, b]면 그 범위, 없으면 [def, def]
    internal static (double Min, double Max) NumRange(Dictionary<string, object> p, string key, double def)
    {
        // Only double values count, so any other numeric type falls back to def; pairs are put in
        // order, [8, 3] giving (3, 8), and entries after the second are ignored.
        if (p != null && p.TryGetValue(key, out object v))
        {
            if (v is double d) return (d, d);
            if (v is List<object> l && l.Count >= 2 && l[0] is double a && l[1] is double b) return (System.Math.Min(a, b), System.Math.Max(a, b));
        }
        return (def, def);
    }

    // 설정 맵으로 임시 상태효과를 만들어 ObjectDB 에 올린다(같은 이름은 바꾼다) — 해시로 어느 캐릭터에나 붙일 수 있다
    internal static SE_Stats BuildStatus(Dictionary<string, object> map, string tempName, string prefabName, Sprite icon = null)
    {
        SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
        se.name = tempName;
        se.m_name = RiftJson.GetStr(map, "name", tempName);
        se.m_tooltip = RiftJson.GetStr(map, "tooltip");
        se.m_icon = icon;
        // Defaults are a 3 s duration, no speed change and a damage multiplier of 1.
        se.m_ttl = (float)RiftJson.GetNum(map, "duration", 3.0);
        se.m_speedModifier = (float)RiftJson.GetNum(map, "speedModifier", 0.0);
        se.m_damageModifier = (float)RiftJson.GetNum(map, "damageModifier", 1.0);
        GameObject fx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (fx != null) se.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = fx, m_attach = true } };
        if (ObjectDB.instance != null)
        {
            // Removing by name hash first keeps one registered entry per name when the same
            // tempName is built again.
            ObjectDB.instance.m_StatusEffects.RemoveAll(s => s != null && s.NameHash() == se.NameHash());
            ObjectDB.instance.m_StatusEffects.Add(se);
        }
        return se;
    }

    // 빛 하나: owner.Lights 의 구역(포자 구름이 잡는다)으로 올려 모든 피어에 보이고, 사는 동안 그 안에 선 플레이어에게 status 를 건다.
    // radius 가 0 이하면 기본 반경.
    internal static void AddLight(BossPhaseController owner, ZNetView nview, string prefabName, StatusEffect status,
        Vector3 pos, Quaternion rot, List<int> ids, float life, float radius)
    {
        // A radius of 0 or less falls back to 2.5 m.
        if (radius <= 0f) radius = LightRadius;
        int id = MistSkillCommon.NextId();
        // The id goes into the caller's list as well as into owner.Lights, which holds the expiry
        // time.
        ids.Add(id);
        owner.Lights.Add(id, pos, radius, Time.time + life);
        MistSkillCommon.Evt(nview, id, 1, pos, radius);
        owner.StartCoroutine(LightAura(owner, id, prefabName, status, pos, rot, radius));
    }

    // 빛이 잡히거나 지워지거나 다할 때까지 그 자리에 빛 프리팹을 두고 안의 플레이어에게 status 를 건다
    private static IEnumerator LightAura(BossPhaseController owner, int id, string prefabName, StatusEffect status,
        Vector3 pos, Quaternion rot, float radius)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        // Instantiated locally on this peer, not through the network scene, and destroyed in
        // finally when the loop ends.
        GameObject body = prefab != null ? Object.Instantiate(prefab, pos, rot) : null;
        try
        {
            while (owner != null && LightLive(owner, id))
            {
                if (status != null)
                    foreach (Player player in Player.GetAllPlayers())
                    {
                        if (player == null || player.IsDead()) continue;
                        if (SwampSkillCommon.Horizontal(player.transform.position, pos) > radius) continue;
                        // A player counts when within radius horizontally and no more than 3 m
                        // above or below the light.
                        if (Mathf.Abs(player.transform.position.y - pos.y) > LightReach) continue;
                        // Re-added every frame while the player stays inside.
                        player.GetSEMan()?.AddStatusEffect(status, true);
                    }
                yield return null;
            }
        }
        finally
        {
            if (body != null) Object.Destroy(body);
        }
    }

    private static bool LightLive(BossPhaseController owner, int id)
    {
        // A light that is no longer in owner.Lights ends its aura, as does being taken or passing
        // its Until time.
        foreach (MistLightState.Light l in owner.Lights.All)
            if (l.Id == id) return !l.Taken && l.Until > Time.time;
        return false;
    }
}
