/*
 * A postfix on Character.Awake gives listed non-player creatures a FieldStage and a
 * BossPhaseController. Creatures that already have a controller are skipped, and so are those
 * without a network ZDO. Creatures with no SkillMobConfig entry matching the object name are also
 * skipped. Any exception is logged as a warning. PreloadBundles maps phase skill ids to the asset
 * bundles those skills use.
 */
using HarmonyLib;
using UnityEngine;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.VFX;

namespace Rift.Boss
{
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FieldSkillAttach
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            try
            {
                if (__instance == null || __instance is Player) return;
                // Rift boss clones already get a BossPhaseController at prefab registration, so
                // they are skipped here and never get a second one.
                if (__instance.GetComponent<BossPhaseController>() != null) return;
                var nv = __instance.GetComponent<ZNetView>();
                if (nv == null || nv.GetZDO() == null) return;
                var entry = SkillMobConfig.Find(__instance.gameObject.name);
                if (entry == null) return;
                // FieldStage is added and given its configured radius before the controller is
                // attached.
                var stage = __instance.gameObject.AddComponent<FieldStage>();
                stage.Radius = (float)entry.StageRadius;
                __instance.gameObject.AddComponent<BossPhaseController>();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[Rift] 필드 몬스터 스킬 부착 실패({__instance?.name}): {e.Message}");
            }
        }

        internal static void PreloadBundles(System.Collections.Generic.IEnumerable<PhaseConfig> phases)
        {
            // Unknown skill ids preload nothing. ground_eruption and frost_seeker each preload two
            // bundles, and one bundle is requested once for each phase that needs it.
            foreach (var p in phases)
                switch (p.SkillId)
                {
                    case "floor_wave":
                    case "pattern_wave":
                    case "thunderstorm":
                        MeadowsBundle.Preload(); break;
                    case "thorn_vine":
                        ForestBundle.Preload(); break;
                    case "ground_eruption":
                        ForestBundle.Preload(); MeadowsBundle.Preload(); break;
                    case "poison_mire":
                    case "bone_spike":
                    case "spore_orb":
                        SwampBundle.Preload(); break;
                    case "frost_seeker":
                        MountainBundle.Preload(); MeadowsBundle.Preload(); break;
                    case "meteor_fall":
                    case "flame_pillars":
                    case "rage_nova":
                        PlainsBundle.Preload(); break;
                }
        }
    }
}
