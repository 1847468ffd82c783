/*
 * Helpers that recognise the Fader-based boss and zero or scale every damage type on a HitData.
 * The boss is a non-player whose name starts with Rift_Fader and that carries a
 * BossPhaseController. TryBlock asks AshP4Math whether a hit on that boss is cancelled. It passes
 * whether the attacker is a Player and whether the hit type is Undefined or PlayerHit.
 */
using Jotunn.Managers;
using UnityEngine;

namespace Rift.Boss.Skills;

internal static class BossSelfHitGuard
{
    internal static bool IsAshBoss(Character c)
    {
        return c != null && c is not Player && c.name.StartsWith("Rift_Fader")
            && c.GetComponent<BossPhaseController>() != null;
    }

    internal static void ZeroAll(HitData hit)
    {
        // The damage values are edited in a local copy and assigned back to hit.m_damage at the
        // end.
        HitData.DamageTypes t = hit.m_damage;
        t.m_blunt = 0f;
        t.m_slash = 0f;
        t.m_pierce = 0f;
        t.m_chop = 0f;
        t.m_pickaxe = 0f;
        t.m_fire = 0f;
        t.m_frost = 0f;
        t.m_lightning = 0f;
        t.m_poison = 0f;
        t.m_spirit = 0f;
        t.m_damage = 0f;
        t.m_nonPlayer = 0f;
        hit.m_damage = t;
    }

    internal static void ScaleAll(HitData hit, float multiplier)
    {
        HitData.DamageTypes t = hit.m_damage;
        t.m_blunt *= multiplier;
        t.m_slash *= multiplier;
        t.m_pierce *= multiplier;
        t.m_chop *= multiplier;
        t.m_pickaxe *= multiplier;
        t.m_fire *= multiplier;
        t.m_frost *= multiplier;
        t.m_lightning *= multiplier;
        t.m_poison *= multiplier;
        t.m_spirit *= multiplier;
        t.m_damage *= multiplier;
        t.m_nonPlayer *= multiplier;
        hit.m_damage = t;
    }

    // 피해를 막았으면 true.
    internal static bool TryBlock(string path, Character boss, HitData hit)
    {
        if (hit == null || !IsAshBoss(boss))
        {
            return false;
        }
        Character attacker = hit.GetAttacker();
        if (!AshP4Math.ShouldBlockBossHit(true, attacker is Player,
                hit.m_hitType == HitData.HitType.Undefined || hit.m_hitType == HitData.HitType.PlayerHit))
        {
            return false;
        }
        // A blocked hit keeps all its other fields; only its damage values become zero.
        ZeroAll(hit);
        return true;
    }
}
