/*
 * Holds shared raid-gimmick checks and a component that keeps ordinary monsters out of active raid
 * zones. The component sits next to a BossPhaseController and ticks every 0.2 s while that owner
 * has zones registered in RaidZones. For each live, untamed, non-boss monster this client owns
 * inside the arena, it pushes the monster just outside the zone and redirects its attack away from
 * players inside zones. Destroying the component clears the owner's zones.
 */
using System.Collections.Generic;
using Rift.Arena;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.VFX;
using UnityEngine;

namespace Rift.Boss.Raid;

internal static class RaidGimmickUtil
{
    /// <summary>
    /// True only while the boss is alive and this client owns its valid net view.
    /// </summary>
    internal static bool HostAlive(RaidGimmickContext ctx) =>
        ctx.Boss != null && !ctx.Boss.IsDead()
        && ctx.Nview != null && ctx.Nview.IsValid() && ctx.Nview.IsOwner();

    /// 기믹 몬스터 판정: 보스·죽은 개체·플레이어·길들인 개체·보스 개체·BossPhaseController가 붙은 개체 제외, 활성 MonsterAI 필요
    internal static bool IsRaidMonster(Character c, Character boss) =>
        c != null && c != boss && !c.IsDead() && !c.IsPlayer() && !c.IsTamed() && !c.IsBoss()
        && c.GetComponent<BossPhaseController>() == null
        && c.GetComponent<MonsterAI>() is { } ai && ai.enabled;

    /// <summary>
    /// Fisher-Yates shuffle in place; j may equal i, so an element can stay where it is.
    /// </summary>
    internal static void Shuffle<T>(List<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    internal static bool Valid(Player p) => p != null && !p.IsDead();
}

/// <summary>
/// 레이드 기믹 존에서 몬스터를 배제합니다: 이 클라이언트가 소유한 몬스터가 보스의 활성 존 안(margin 포함)에 있으면
/// 존 밖으로 밀어내고, 존 안 플레이어를 노리고 있으면 존 밖의 가장 가까운 플레이어로 타깃을 바꿉니다.
/// 아레나 밖 몬스터와 BossPhaseController가 붙은 개체는 제외합니다.
/// </summary>
internal sealed class RaidMonsterRepel : MonoBehaviour
{
    private const float TickSeconds = 0.2f;
    private const float PushOutside = 0.5f; // 존 밖으로 나갈 추가 거리

    private BossPhaseController _owner;
    private float _margin = 1.5f;

    private void Start()
    {
        _owner = GetComponent<BossPhaseController>();
        // The margin is read once at start, so later config changes do not reach a running
        // component.
        _margin = (float)RaidGimmickConfig.Load().ExtraMonsters.ExclusionMargin;
        InvokeRepeating(nameof(Tick), TickSeconds, TickSeconds);
    }

    private void OnDestroy()
    {
        CancelInvoke(nameof(Tick));
        if (_owner != null) RaidZones.ClearFor(_owner);
    }

    private void Tick()
    {
        // With no active zones the whole scan is skipped. A null arena disables both the arena
        // filter and the clamp in PushOut.
        if (_owner == null || !RaidZones.Any(_owner)) return;
        var arena = MountainSkillCommon.FindArena(transform.position);

        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed() || c.IsBoss()) continue;
            // Only monsters whose net view this client owns are moved or retargeted.
            if (c.GetComponent<ZNetView>() == null || !c.GetComponent<ZNetView>().IsValid()
                || !c.GetComponent<ZNetView>().IsOwner()) continue;
            if (c.GetComponent<BossPhaseController>() != null) continue; // 보스 소유자
            var ai = c.GetComponent<MonsterAI>();
            if (ai == null || !ai.enabled) continue;

            Vector3 pos = c.transform.position;
            if (arena != null && OutsideArena(pos, arena)) continue; // 아레나 밖 개체

            if (RaidZones.TryGetPush(_owner, pos, _margin, out var center, out var radius))
                PushOut(c, pos, center, radius, arena);
            RetargetIfNeeded(ai, c, arena);
        }
    }

    private static bool OutsideArena(Vector3 pos, ArenaLifecycleComponent arena)
    {
        Vector3 ac = arena.transform.position;
        float dist = new Vector2(pos.x - ac.x, pos.z - ac.z).magnitude;
        // Distance is measured flat on XZ, with 2 m of slack past the floor radius.
        return dist > arena.FloorRadius + 2f;
    }

    private void PushOut(Character c, Vector3 pos, Vector3 center, float radius, ArenaLifecycleComponent arena)
    {
        Vector2 dir = new Vector2(pos.x - center.x, pos.z - center.z);
        if (dir.sqrMagnitude < 0.0001f) dir = UnityEngine.Random.insideUnitCircle;
        dir = dir.normalized;
        // Example: a zone radius of 4 and a margin of 1.5 place the monster 4 + 1.5 + 0.5 = 6 m
        // from the zone center, along its current bearing. A monster exactly on the center gets a
        // random bearing instead.
        float target = radius + _margin + PushOutside;
        var np = new Vector3(center.x + dir.x * target, pos.y, center.z + dir.y * target);
        if (arena != null)
            np = MountainSkillCommon.ClampInside(np, arena.transform.position, arena.FloorRadius - 1f);
        c.transform.position = np;
        // The rigidbody is moved and stopped as well, so the physics body does not keep the old
        // position or momentum.
        if (c.m_body != null)
        {
            c.m_body.position = np;
            c.m_body.velocity = Vector3.zero;
        }
    }

    // 존 안의 플레이어를 타깃으로 잡고 있으면 존 밖의 가장 가까운 플레이어로 재지정(없으면 타깃 해제)
    private void RetargetIfNeeded(MonsterAI ai, Character c, ArenaLifecycleComponent arena)
    {
        if (ai.GetTargetCreature() is not Player tp) return;
        if (!RaidZones.Inside(_owner, tp.transform.position, _margin)) return;
        // Candidates farther than twice the floor radius, or farther than 100 m when there is no
        // arena, are ignored.
        float maxDist = (arena != null ? arena.FloorRadius : 50f) * 2f;
        Player best = null;
        float bestDist = maxDist;
        foreach (var p in Player.GetAllPlayers())
        {
            if (p == null || p.IsDead()) continue;
            if (RaidZones.Inside(_owner, p.transform.position, _margin)) continue;
            float d = Vector3.Distance(p.transform.position, c.transform.position);
            if (d < bestDist) { bestDist = d; best = p; }
        }
        // If no player outside the zones is in range, best stays null and the target is cleared.
        ai.m_targetCreature = best;
        ai.m_targetStatic = null;
        if (best != null) ai.m_lastKnownTargetPos = best.transform.position;
    }

}
