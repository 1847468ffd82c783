/*
 * Stops two characters that both carry the "Rift_Ally" ZDO flag from treating each other as
 * enemies. A postfix on BaseAI.IsEnemy turns a true result into false only when both sides are
 * marked. Mark writes the flag, and characters without a ZNetView or ZDO are passed over without
 * error.
 */
using HarmonyLib;

namespace Rift.Wave
{
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
    internal static class RiftAllyPatch
    {
        internal const string AllyKey = "Rift_Ally";

        internal static void Mark(Character character)
        {
            ZDO zdo = character != null && character.GetComponent<ZNetView>() != null ? character.GetComponent<ZNetView>().GetZDO() : null;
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
            // A one-sided mark leaves the result unchanged, and a false result is never turned
            // into true.
            if (__result && IsAlly(a) && IsAlly(b)) __result = false;
        }
    }
}
