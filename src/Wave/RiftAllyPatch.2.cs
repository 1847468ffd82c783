/*
 * Marks characters as allies with an int flag in their network ZDO. After BaseAI.IsEnemy runs, a
 * true result becomes false when both characters carry the flag; false results, or pairs with an
 * unmarked character, are left alone.
 */
using HarmonyLib;
using UnityEngine;

namespace Rift.Wave
{
    /// <summary>아군 표시된 캐릭터끼리는 서로 적대하지 않음.</summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    internal static class RiftAllyPatch
    {
        internal const string AllyKey = "Rift_Ally";

        internal static void Mark(Character character)
        {
            ZDO zdo = character != null && character.GetComponent<ZNetView>() != null ? character.GetComponent<ZNetView>().GetZDO() : null;
            // Characters without a ZNetView or a ZDO are skipped and stay unmarked.
            zdo?.Set(AllyKey, 1);
        }

        private static bool IsAlly(Character c)
        {
            ZDO zdo = c != null && c.GetComponent<ZNetView>() != null ? c.GetComponent<ZNetView>().GetZDO() : null;
            return zdo != null && zdo.GetInt(AllyKey, 0) == 1;
        }

        [HarmonyPostfix]
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (__result && IsAlly(a) && IsAlly(b))
            {
                __result = false;
            }
        }
    }
}
