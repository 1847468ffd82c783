/*
 * Reduces drops only from creatures marked as wave mobs. Mark stores a flag in the creature's ZDO,
 * and the postfix on GenerateDropList rebuilds the returned list with each count multiplied by the
 * configured percentage. Fractional parts are rounded up or down at random.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Rift.Wave;

// 웨이브 몹 전용 - 드랍 개수에 웨이브 드랍 %를 곱한다(기본 15 = 평상시의 15%).
// 표시가 없는 마리의 드랍은 손대지 않는다.
[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
internal static class WaveMobDropPatch
{
    internal const string MarkKey = "Rift_WaveMob";

    internal static void Mark(Character character)
    {
        // A character without a ZNetView or ZDO is left unmarked, and its drops later pass through
        // unchanged.
        ZDO? zdo = (character != null && character.GetComponent<ZNetView>() != null) ? character.GetComponent<ZNetView>().GetZDO() : null;
        if (zdo != null)
            zdo.Set(MarkKey, 1);
    }

    [HarmonyPostfix]
    private static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
    {
        if (__result == null || __result.Count == 0) return;

        Character character = __instance.m_character;
        ZDO? zdo = (character != null && character.GetComponent<ZNetView>() != null) ? character.GetComponent<ZNetView>().GetZDO() : null;
        if (zdo == null || zdo.GetInt(MarkKey, 0) != 1) return;

        const float floor = 0f;
        // A missing setting falls back to 15, and a negative one clamps to 0, which removes every
        // drop.
        float scale = Mathf.Max(floor, (float)(Plugin.Global?.General?.WaveDropPercent ?? 15) / 100f);

        List<KeyValuePair<GameObject, int>> scaled = new(__result.Count);
        foreach (KeyValuePair<GameObject, int> drop in __result)
        {
            float exact = drop.Value * scale;
            int whole = Mathf.FloorToInt(exact);
            // The fraction becomes the chance of one extra item: at 15%, a count of 10 gives 1.5,
            // so 1 or 2 with equal odds, and a count of 3 gives 0.45, so 1 with chance 0.45 and
            // otherwise the entry is dropped.
            if (Random.value < exact - whole) whole++;
            if (whole > 0) scaled.Add(new KeyValuePair<GameObject, int>(drop.Key, whole));
        }
        __result = scaled;
    }
}
