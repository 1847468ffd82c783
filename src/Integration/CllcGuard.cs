/*
 * Stops the creature-level mod identified by CllcGuid from changing raid creatures, reaching it
 * only through BepInEx plugin lookup, reflection and Harmony, so nothing changes when that plugin
 * isn't loaded. StripBossAffix resets a spawned boss's affix through the mod's API, and Resolve
 * caches the API members on first use. PatchSizeScaling hooks the mod's size calculation so raid
 * bosses, and non-player, untamed creatures inside an active arena, get size 1. PatchExtraEffects
 * hooks the API's extra-effect and infusion setters and sets those values straight back to None
 * for the same arena creatures.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Rift.Util;
using UnityEngine;

namespace Rift.Integration
{
    /// <summary>
    /// CLLC(Creature Level and Loot Control) 차단: 보스 접미사 제거 +
    /// 레이드 구역 안의 비소환 크리처 크기를 1로 고정 + 구역 안 부가효과/인퓨전 초기화.
    /// </summary>
    internal static class CllcGuard
    {
        /// <summary>
        /// BepInEx plugin GUID used to look the mod up in Chainloader.PluginInfos.
        /// </summary>
        private const string CllcGuid = "org.bepinex.plugins.creaturelevelcontrol";
        private static System.Reflection.MethodInfo _getAffix, _setAffix;
        /// <summary>
        /// BossAffix value 0, created in Resolve and used as the cleared affix.
        /// </summary>
        private static object _none;
        /// <summary>
        /// Two-argument setter overloads whose second parameter is an enum, each paired with that
        /// enum's None value. They stay null until PatchExtraEffects finds them.
        /// </summary>
        private static System.Reflection.MethodInfo _setExtra2, _setInfusion2;
        private static object _extraNone, _infusionNone;
        /// <summary>
        /// True while ExtraEffectPostfix calls the setters itself. Those calls run the same postfix
        /// again, and this flag stops the loop.
        /// </summary>
        private static bool _inReset;
        /// <summary>
        /// Lookups run only once. After a failure, Resolve keeps returning false without retrying.
        /// </summary>
        private static bool _resolved;

        /// <summary>보스 스폰 후 API로 접미사를 None(인덱스 0)으로 강제한다.</summary>
        internal static void StripBossAffix(Character boss)
        {
            if (boss == null) return;
            try
            {
                if (!Resolve()) return;
                var cur = _getAffix.Invoke(null, new object[] { boss });
                // Nothing to do when the boss already has affix value 0.
                if (cur == null || cur.Equals(_none)) return;
                _setAffix.Invoke(null, new object[] { boss, _none });
                Plugin.Log.LogInfo($"[Rift] CLLC 보스 접미사 제거: {boss.name} ({cur})");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Rift] CLLC 접미사 제거 실패: " + e.Message); }
        }

        // ── 1. 크기 고정 ─────────────────────────────

        internal static void PatchSizeScaling(Harmony harmony)
        {
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(CllcGuid, out var info)) return;
                // The method is looked up on the plugin instance's own type.
                var m = AccessTools.Method(info.Instance.GetType(), "calculateSizeIncrease", new[] { typeof(Character) });
                if (m == null)
                {
                    Plugin.Log.LogWarning("[Rift] CLLC calculateSizeIncrease를 찾지 못해 크기 고정 건너뜀");
                    return;
                }
                harmony.Patch(m, prefix: new HarmonyMethod(typeof(CllcGuard), nameof(SizePrefix)),
                    postfix: new HarmonyMethod(typeof(CllcGuard), nameof(SizePostfix)));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Rift] CLLC 크기 패치 실패: " + e.Message); }
        }

        /// <summary>이름 기반: 레이드 보스(Rift_Eikthyr*/Rift_GDKing*)는 크기 1로 두고 원본 계산을 생략한다.</summary>
        private static bool SizePrefix(Character character, ref float __result)
        {
            // Returning false skips the mod's calculation. Harmony still runs SizePostfix
            // afterwards, which either sets 1 or leaves the result as it is.
            if (character != null && (character.name.StartsWith("Rift_Eikthyr") || character.name.StartsWith("Rift_GDKing")))
            {
                __result = 1f;
                return false;
            }
            return true;
        }

        /// <summary>원본이 계산한 값을 덮어쓴다 — 레이드 구역 안의 비소환 크리처는 크기 1.</summary>
        private static void SizePostfix(Character character, ref float __result)
        {
            // Players and tamed creatures keep whatever size the mod calculated.
            if (character == null || character.IsPlayer() || character.IsTamed()) return;
            if (!Rift.Util.RiftZone.IsInsideActiveArena(character.transform.position)) return;
            __result = 1f;
        }

        // ── 2. 부가효과 차단 ───────────────

        internal static void PatchExtraEffects(Harmony harmony)
        {
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(CllcGuid, out var info)) return;
                var type = info.Instance.GetType().Assembly.GetType("CreatureLevelControl.API");
                if (type == null)
                {
                    Plugin.Log.LogWarning("[Rift] CLLC API를 찾지 못해 부가효과 차단 건너뜀");
                    return;
                }
                int patched = 0;
                // Every public static overload of the two setters gets the postfix, but only the
                // enum overloads are kept for resetting.
                foreach (var m in type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                {
                    bool isFlag = m.Name == "SetExtraEffectCreature";
                    if (!isFlag && m.Name != "SetInfusionCreature") continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 2 && ps[1].ParameterType.IsEnum)
                    {
                        // Enum.Parse throws if the enum has no None member, and the catch below
                        // then stops the loop, leaving the remaining methods unpatched.
                        var none = Enum.Parse(ps[1].ParameterType, "None");
                        if (isFlag) { _setExtra2 = m; _extraNone = none; } else { _setInfusion2 = m; _infusionNone = none; }
                    }
                    // 호출 지점 Postfix로 구역 안 개체만 리셋한다.
                    harmony.Patch(m, postfix: new HarmonyMethod(typeof(CllcGuard), nameof(ExtraEffectPostfix)));
                    patched++;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Rift] CLLC 부가효과 패치 실패: " + e.Message); }
        }

        /// <summary>CLLC API 부가효과 세터 직후: 레이드 구역 안의 비소환 크리처면 부가효과/인퓨전을 None으로 되돌린다.</summary>
        private static void ExtraEffectPostfix(object[] __args)
        {
            if (_inReset) return;
            // The creature comes from the setter's first argument; any other kind of first
            // argument is ignored.
            var c = __args.Length > 0 ? __args[0] as Character : null;
            if (c == null || c.IsPlayer() || c.IsTamed()) return;
            if (!RiftZone.IsInsideActiveArena(c.transform.position)) return;
            _inReset = true;
            try
            {
                // Each reset is skipped if its overload was never found.
                _setExtra2?.Invoke(null, new object[] { c, _extraNone });
                _setInfusion2?.Invoke(null, new object[] { c, _infusionNone });
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Rift] CLLC 부가효과 초기화 실패: " + e.Message); }
            finally { _inReset = false; }
        }

        private static bool Resolve()
        {
            if (_resolved) return _getAffix != null;
            _resolved = true;
            if (!Chainloader.PluginInfos.TryGetValue(CllcGuid, out var info)) return false;
            var asm = info.Instance.GetType().Assembly;
            var api = asm.GetType("CreatureLevelControl.API");
            var enumType = asm.GetType("CreatureLevelControl.BossAffix");
            if (api == null || enumType == null) return false;
            _getAffix = api.GetMethod("GetAffixBoss", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            _setAffix = api.GetMethod("SetAffixBoss", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            // Value 0 is taken as None without checking the enum's member names.
            _none = Enum.ToObject(enumType, 0);
            // Both members are required. Clearing _getAffix makes this call and every later one
            // report failure.
            if (_getAffix == null || _setAffix == null) _getAffix = null;
            return _getAffix != null;
        }
    }
}
