/*
 * Scales the drop list of characters marked as wave mobs in their ZDO by a configured percentage.
 * The percentage defaults to 15 when the configuration is absent. Drops of unmarked characters are
 * left unchanged.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Rift.Wave
{
    /// <summary>웨이브 몹 처치 드롭 — 설정 비율(기본 15%)로 드롭 수량 조정.</summary>
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class WaveMobDropPatch
    {
        internal const string MarkKey = "Rift_WaveMob";

        internal static void Mark(Character character)
        {
            ZDO zdo = character != null && character.GetComponent<ZNetView>() != null ? character.GetComponent<ZNetView>().GetZDO() : null;
            zdo?.Set(MarkKey, 1);
        }

        [HarmonyPostfix]
        private static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result == null || __result.Count == 0)
            {
                return;
            }
            Character character = __instance.m_character;
            ZDO zdo = character != null && character.GetComponent<ZNetView>() != null ? character.GetComponent<ZNetView>().GetZDO() : null;
            if (zdo == null || zdo.GetInt(MarkKey, 0) != 1)
            {
                return;
            }

            float minimum = 0f;
            // Negative percentages are raised to 0, which removes every drop.
            float extra = Mathf.Max(minimum, (float)(Plugin.Global?.General?.WaveDropPercent ?? 15d) / 100f);
            var adjusted = new List<KeyValuePair<GameObject, int>>(__result.Count);
            foreach (KeyValuePair<GameObject, int> drop in __result)
            {
                float ideal = drop.Value * extra;
                int amount = Mathf.FloorToInt(ideal);
                // A fractional amount rounds up with probability equal to its fraction: 7 items at
                // 15 percent give 1.05, so 1 item, or 2 with a 5 percent chance. Entries that end
                // at 0 are left out of the result.
                if (Random.value < ideal - amount)
                {
                    amount++;
                }
                if (amount > 0)
                {
                    adjusted.Add(new KeyValuePair<GameObject, int>(drop.Key, amount));
                }
            }
            __result = adjusted;
        }
    }
}
