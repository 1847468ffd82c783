/*
 * Keeps Creature Level and Loot Control from altering rift fights, and reaches that mod only
 * through reflection and Harmony while its plugin is loaded. StripBossAffix resets a boss's affix
 * through the mod's API, using methods that Resolve finds once and caches. PatchSizeScaling hooks
 * the size calculation so that rift bosses, and untamed non-players inside an active arena, get a
 * factor of 1. PatchExtraEffects adds a postfix to the API's extra-effect and infusion setters
 * that sets both back to None for such creatures. When the plugin is not loaded, every entry point
 * returns without patching or changing anything.
 */
using BepInEx.Bootstrap;
using Jotunn.Utils;
using UnityEngine;

namespace Rift.Integration
{
    /// <summary>
    /// Creature Level and Loot Control의 보스 접미사를 균열 보스에서 제거한다.
    /// </summary>
    internal static class CllcGuard
    {
        /// <summary>
        /// GUID under which the mod appears in Chainloader.PluginInfos; every lookup here starts
        /// from that entry's Instance type and its assembly.
        /// </summary>
        private const string CllcGuid = "org.bepinex.plugins.creaturelevelcontrol";

        /// <summary>
        /// Cached by Resolve: the API's GetAffixBoss and SetAffixBoss, and _none, the BossAffix
        /// value whose underlying number is 0, which is treated here as no affix.
        /// </summary>
        private static System.Reflection.MethodInfo _getAffix;
        private static System.Reflection.MethodInfo _setAffix;
        private static object _none;
        /// <summary>
        /// Set on the first Resolve call, before the lookups, so a failed lookup is not retried;
        /// afterwards Resolve only reports whether _getAffix is set.
        /// </summary>
        private static bool _resolved;

        internal static void StripBossAffix(Character boss)
        {
            if (boss == null) return;
            try
            {
                if (!Resolve()) return;
                // Reads the current affix first, so a boss that already has none is neither
                // written nor logged.
                var current = _getAffix.Invoke(null, new object[] { boss });
                if (current == null || current.Equals(_none)) return;
                _setAffix.Invoke(null, new object[] { boss, _none });
                Plugin.Log.LogInfo(string.Format("[Rift] CLLC 보스 접미사 제거: {0} ({1})", boss.name, current));
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Rift] CLLC 접미사 제거 실패: " + e.Message); }
        }

        // CLLC의 calculateSizeIncrease를 패치해 균열 보스와 균열 전투 지역 안의 몬스터 크기 배율을 1로 고정한다.
        internal static void PatchSizeScaling(HarmonyLib.Harmony harmony)
        {
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(CllcGuid, out var info)) return;
                var t = info.Instance.GetType();
                // Matches only an overload named calculateSizeIncrease on the plugin's own type
                // that takes a single Character.
                var target = HarmonyLib.AccessTools.Method(t, "calculateSizeIncrease", new System.Type[] { typeof(Character) });
                if (target == null) { Plugin.Log.LogWarning("[Rift] CLLC calculateSizeIncrease를 찾지 못해 크기 고정 건너뜀"); return; }
                // The prefix handles rift bosses by name before the original runs; the postfix
                // covers every other creature in an arena by overwriting the computed value
                // afterwards.
                harmony.Patch(target,
                    prefix: new HarmonyLib.HarmonyMethod(typeof(CllcGuard), nameof(SizePrefix)),
                    postfix: new HarmonyLib.HarmonyMethod(typeof(CllcGuard), nameof(SizePostfix)));
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Rift] CLLC 크기 패치 실패: " + e.Message); }
        }

        /// <summary>
        /// Returning false skips CLLC's own calculation and leaves __result at 1 for any name
        /// starting with Rift_Eikthyr or Rift_GDKing, so clone names such as Rift_Eikthyr(Clone)
        /// match too.
        /// </summary>
        private static bool SizePrefix(Character character, ref float __result)
        {
            // 균열 보스 프리팹 이름으로 판정한다.
            if (character != null && (character.name.StartsWith("Rift_Eikthyr") || character.name.StartsWith("Rift_GDKing")))
            {
                __result = 1f;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Players and tamed creatures keep CLLC's factor; any other creature standing inside an
        /// active arena when the size is calculated is forced to 1.
        /// </summary>
        private static void SizePostfix(Character character, ref float __result)
        {
            if (character == null || character.IsPlayer() || character.IsTamed()) return;
            if (!Util.RiftZone.IsInsideActiveArena(character.transform.position)) return;
            __result = 1f;
        }

        // CLLC API의 부가효과/인퓨전 설정 메서드 뒤에서, 균열 전투 지역 안의 몬스터는 None으로 되돌린다.
        internal static void PatchExtraEffects(HarmonyLib.Harmony harmony)
        {
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(CllcGuid, out var info)) return;
                var api = info.Instance.GetType().Assembly.GetType("CreatureLevelControl.API");
                if (api == null) { Plugin.Log.LogWarning("[Rift] CLLC API를 찾지 못해 부가효과 차단 건너뜀"); return; }
                var patched = 0;
                // Every public static method named SetExtraEffectCreature or SetInfusionCreature
                // gets the postfix. Only an overload with two parameters whose second is an enum
                // is kept for the reset, together with that enum's None value; if several match,
                // the last one seen wins.
                foreach (var method in api.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
                {
                    var extra = method.Name == "SetExtraEffectCreature";
                    if (!extra && method.Name != "SetInfusionCreature") continue;
                    var ps = method.GetParameters();
                    if (ps.Length == 2 && ps[1].ParameterType.IsEnum)
                    {
                        // Enum.Parse throws when the enum has no None member; the catch below then
                        // ends the loop, and later methods are not patched.
                        var none = System.Enum.Parse(ps[1].ParameterType, "None");
                        if (extra) { _setExtra2 = method; _extraNone = none; }
                        else { _setInfusion2 = method; _infusionNone = none; }
                    }
                    harmony.Patch(method, postfix: new HarmonyLib.HarmonyMethod(typeof(CllcGuard), nameof(ExtraEffectPostfix)));
                    patched++;
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Rift] CLLC 부가효과 패치 실패: " + e.Message); }
        }

        /// <summary>
        /// Harmony passes the patched call's arguments in __args; the first one is taken as the
        /// creature.
        /// </summary>
        private static void ExtraEffectPostfix(object[] __args)
        {
            if (_inReset) return;
            var creature = __args.Length > 0 ? __args[0] as Character : null;
            if (creature == null || creature.IsPlayer() || creature.IsTamed()) return;
            if (!Util.RiftZone.IsInsideActiveArena(creature.transform.position)) return;
            // The reset calls go back through the same patched setters and so re-enter this
            // postfix; _inReset makes that nested call return at once instead of recursing.
            _inReset = true;
            try
            {
                // Each reset is skipped when no matching two-parameter overload was found for it.
                _setExtra2?.Invoke(null, new object[] { creature, _extraNone });
                _setInfusion2?.Invoke(null, new object[] { creature, _infusionNone });
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Rift] CLLC 부가효과 초기화 실패: " + e.Message); }
            finally { _inReset = false; }
        }

        private static System.Reflection.MethodInfo _setExtra2, _setInfusion2;
        private static object _extraNone, _infusionNone;
        private static bool _inReset;

        private static bool Resolve()
        {
            if (_resolved) return _getAffix != null;
            _resolved = true;
            if (Chainloader.PluginInfos.TryGetValue(CllcGuid, out var info))
            {
                var api = info.Instance.GetType().Assembly.GetType("CreatureLevelControl.API");
                var affixType = info.Instance.GetType().Assembly.GetType("CreatureLevelControl.BossAffix");
                if (api == null || affixType == null) return false;
                _getAffix = api.GetMethod("GetAffixBoss", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                _setAffix = api.GetMethod("SetAffixBoss", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                _none = System.Enum.ToObject(affixType, 0);
                // Clearing _getAffix when either method is missing lets the single null check
                // cover both methods.
                if (_getAffix == null || _setAffix == null) _getAffix = null;
            }
            return _getAffix != null;
        }
    }
}
