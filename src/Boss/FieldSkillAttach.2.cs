using System;
using HarmonyLib;
using Rift.Boss.Skills;
using UnityEngine;

namespace Rift.Boss
{
    /// 템플릿에 설정된 몬스터에 장판 전용 스킬 연출을 부착한다. 이 몬스터(본모스·야생 스콜 등)는
    /// BossDefinitions에 없어 역장이 생기지 않고, 처치 보상·거인 규칙도 바닐라와 같다 —
    /// 스킬 연출만 "용의 숲용 역장"으로 대체한다(optional skills.json에서 설정).
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FieldSkillAttach
    {
        /// <summary>
        /// Runs after every Character.Awake, so it sees each spawned creature once, including
        /// clones registered by this mod.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            // Any failure is logged and swallowed, so one bad config entry cannot break creature
            // spawning.
            try
            {
                if (__instance == null || __instance is Player) return;
                // 보스·서치랲(이형 보스)은 BossPhaseController를 갖는다 — 보스는 제외.
                if (__instance.GetComponent<BossPhaseController>() != null) return;
                var nview = __instance.GetComponent<ZNetView>();
                // Without a ZNetView and ZDO the object is not a live networked instance, such as
                // a prefab template, and is skipped.
                if (nview == null || nview.GetZDO() == null) return;
                var entry = Config.SkillMobConfig.Find(__instance.gameObject.name);
                if (entry == null) return; // 설정에 없는 몬스터는 건드리지 않는다(프리팹 클론 포함)
                // The field stage is added before the controller so that the controller's own
                // startup can find it already in place.
                var field = __instance.gameObject.AddComponent<FieldStage>();
                field.Radius = (float)entry.StageRadius;
                __instance.gameObject.AddComponent<BossPhaseController>();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Rift] 필드 몬스터 스킬 부착 실패(" + (__instance?.name) + "): " + ex.Message);
            }
        }

        /// 단계 스킬에 필요한 맵 번들을 스폰/소환 전에 미리 받는다 — 스폰 순간 데이터가 최대한 갖춰지도록.
        internal static void PreloadBundles(System.Collections.Generic.IEnumerable<Config.PhaseConfig> phases)
        {
            // Several phases may map to the same bundle, so Preload can be called more than once
            // for one bundle in a single pass.
            foreach (var ph in phases)
            {
                switch (ph.SkillId)
                {
                    case "floor_wave":
                    case "pattern_wave":
                    case "thunderstorm":
                        VFX.MeadowsBundle.Preload();
                        break;
                    case "thorn_vine":
                        VFX.ForestBundle.Preload();
                        break;
                    case "ground_eruption":
                        VFX.ForestBundle.Preload();
                        VFX.MeadowsBundle.Preload();
                        break;
                    case "poison_mire":
                    case "bone_spike":
                    case "spore_orb":
                        VFX.SwampBundle.Preload();
                        break;
                    case "frost_seeker":
                        VFX.MountainBundle.Preload();
                        VFX.MeadowsBundle.Preload();
                        break;
                    case "meteor_fall":
                    case "flame_pillars":
                    case "rage_nova":
                        VFX.PlainsBundle.Preload();
                        break;
                }
            }
        }
    }
}
