// Stand-in for the creature-level plug-in: on spawn a creature is sized by its level and given an extra effect, an infusion and (bosses) an affix.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CreatureLevelControl
{
    public enum BossAffix { None, Armored, Swift, Mending }

    public enum CreatureExtraEffect { None, Strong, Quick, Tough }

    public enum CreatureInfusion { None, Fire, Frost, Poison }

    [BepInPlugin("org.bepinex.plugins.creaturelevelcontrol", "Creature Level Control (stand-in)", "1.0.0")]
    public class CLLC : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony(Info.Metadata.GUID).CreateClassProcessor(typeof(SpawnPatch)).Patch();
        }

        /// <summary>Scale of a creature: 10% per level (level 1 gives 1.1).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float calculateSizeIncrease(Character character) => 1f + 0.1f * character.GetLevel();

        /// <summary>Every creature that wakes (not players) gets its size, an effect and an infusion; a boss also gets an affix.</summary>
        [HarmonyPatch(typeof(Character), "Awake")]
        private static class SpawnPatch
        {
            private static void Postfix(Character __instance)
            {
                if (__instance.IsPlayer()) return;
                __instance.transform.localScale = __instance.transform.localScale * calculateSizeIncrease(__instance);
                API.SetExtraEffectCreature(__instance, (CreatureExtraEffect)Random.Range(1, 4));
                API.SetInfusionCreature(__instance, (CreatureInfusion)Random.Range(1, 4));
                if (__instance.IsBoss()) API.SetAffixBoss(__instance, (BossAffix)Random.Range(1, 4));
            }
        }
    }

    /// <summary>Values kept per creature in its ZDO ("CLLC_BossAffix", "CLLC_ExtraEffect", "CLLC_Infusion").</summary>
    public static class API
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static BossAffix GetAffixBoss(Character character) => (BossAffix)Get(character, "CLLC_BossAffix");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetAffixBoss(Character character, BossAffix affix) => Set(character, "CLLC_BossAffix", (int)affix);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetExtraEffectCreature(Character character, CreatureExtraEffect effect) => Set(character, "CLLC_ExtraEffect", (int)effect);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetInfusionCreature(Character character, CreatureInfusion infusion) => Set(character, "CLLC_Infusion", (int)infusion);

        private static ZDO Zdo(Character character)
        {
            ZNetView nview = character != null ? character.GetNView() : null;
            return nview != null && nview.IsValid() ? nview.GetZDO() : null;
        }

        private static int Get(Character character, string key) => Zdo(character)?.GetInt(key, 0) ?? 0;

        private static void Set(Character character, string key, int value) => Zdo(character)?.Set(key, value);
    }
}
