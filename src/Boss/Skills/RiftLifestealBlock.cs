/*
 * Raises a shared depth counter while a player's hit on a non-player inside an arena is processed
 * by Character.Damage or RPC_Damage. A Heal prefix refuses any positive heal on a Player while the
 * counter is above zero, so a heal run synchronously inside that hit is dropped. The damage prefix
 * runs first and the finalizer last, and __state ties each decrement to its own increment. Blocked
 * heals are logged at most once every five seconds with a short caller trace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Rift.Boss.Skills
{
    [HarmonyPatch]
    internal static class RiftLifestealBlock
    {
        /// <summary>
        /// Counts open damage calls that qualified; a nested call adds a level, and heals stay
        /// blocked until every level has closed.
        /// </summary>
        private static int _depth;
        private static float _nextLog;

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Character), nameof(Character.Damage));
            yield return AccessTools.Method(typeof(Character), "RPC_Damage");
        }

        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Prefix(Character __instance, HitData hit, out bool __state)
        {
            __state = false;
            if (hit == null || __instance == null || __instance is Player || !(hit.GetAttacker() is Player)) return;
            // A null arena means the target stands outside every arena, so the hit is not tracked.
            if (MountainSkillCommon.FindArena(__instance.transform.position) == null) return;
            _depth++;
            __state = true;
        }

        [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
        private static void Finalizer(bool __state)
        {
            // A Harmony finalizer runs even when the patched method throws, so the counter comes
            // back down, and the > 0 check keeps it from going negative.
            if (__state && _depth > 0) _depth--;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Heal))]
        internal static class HealPatch
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static bool Prefix(Character __instance, float hp)
            {
                // Returning true lets the original Heal run: outside a tracked hit, for
                // non-players, or for zero or negative amounts.
                if (_depth <= 0 || !(__instance is Player) || hp <= 0f) return true;
                if (Time.time >= _nextLog)
                {
                    _nextLog = Time.time + 5f;
                    // Skips the two innermost frames, then keeps only the first two lines of what
                    // remains for the log.
                    string stack = new StackTrace(2, false).ToString();
                    int firstNewline = stack.IndexOf('\n');
                    int secondNewline = firstNewline >= 0 ? stack.IndexOf('\n', firstNewline + 1) : -1;
                    if (secondNewline > 0) stack = stack.Substring(0, secondNewline);
                    Plugin.Log.LogInfo($"[Rift] 흡혈 차단: 타격 중 플레이어 회복 +{hp:0.#} 무효화 호출={stack.Replace("\n", " < ").Trim()}");
                }
                // False skips Heal entirely, so the amount is discarded, not deferred.
                return false;
            }
        }
    }
}
