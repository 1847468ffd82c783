/*
 * Keeps one static stun end time. Apply extends it and staggers the player, Clear zeroes it, and a
 * Harmony prefix on Player.SetControls blanks movement and every action input for the local player
 * until that time passes.
 */
using HarmonyLib;
using UnityEngine;

namespace Rift.Gimmick;

/// <summary>
/// 플레이어 스턴 + 조작 잠금(Player.SetControls 프리픽스).
/// 이동·공격·방어·구르기·점프 전부 막고 제자리에서 굳는다.
/// </summary>
internal static class PlayerStun
{
    private static float _endTime;

    internal static bool IsStunned => Time.time < _endTime;

    /// <summary>진행 중인 스턴을 보존하고 신규 스턴 시간만큼 잠금을 연장한다.</summary>
    internal static void Apply(Player player, float seconds)
    {
        // The later end time wins. For example, if a stun ends at 10 and now is 8, Apply(3) moves
        // the end to 11, while Apply(1) keeps it at 10.
        _endTime = Mathf.Max(_endTime, Time.time + seconds);
        player.Stagger(Vector3.zero);
    }

    internal static void Clear() => _endTime = 0f;

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class SetControlsPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
            ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            // Only the local player's inputs are suppressed. Other Player instances pass through
            // untouched.
            if (!IsStunned || __instance != Player.m_localPlayer) return;
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
            block = blockHold = jump = crouch = run = autoRun = dodge = false;
        }
    }
}
