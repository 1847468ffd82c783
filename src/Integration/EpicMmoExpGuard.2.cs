/*
 * Cuts EpicMMO kill experience to the configured percentage for kills inside an active rift arena,
 * hooking that mod's types by name through Harmony. For a single kill, the RPC_DeadMonster prefix
 * picks a scale from the kill's position, AddExp applies it while that RPC runs, and the finalizer
 * always sets it back to 1. Group experience is scaled separately, from the position passed to
 * RPC_AddGroupExp.
 */
using UnityEngine;

namespace Rift.Integration
{
    /// <summary>
    /// EpicMMO의 처치 경험치를 균열 전투 지역 안에서만 설정값으로 줄인다.
    /// </summary>
    internal static class EpicMmoExpGuard
    {
        // RPC_DeadMonster 처리 중에만 쓰는 0..1 배율.
        private static float _scale = 1f;

        internal static void Patch(HarmonyLib.Harmony harmony)
        {
            try
            {
                var path = HarmonyLib.AccessTools.TypeByName("EpicMMOSystem.MonsterDeath_Path");
                var levelSystem = HarmonyLib.AccessTools.TypeByName("EpicMMOSystem.LevelSystem");
                // If EpicMMO is not loaded, these types resolve to null and nothing is patched.
                if (path == null || levelSystem == null) return;
                var dead = HarmonyLib.AccessTools.Method(path, "RPC_DeadMonster", new[] { typeof(long), typeof(ZPackage) });
                var group = HarmonyLib.AccessTools.Method(path, "RPC_AddGroupExp", new[] { typeof(long), typeof(int), typeof(Vector3), typeof(int) });
                var add = HarmonyLib.AccessTools.Method(levelSystem, "AddExp", new[] { typeof(int), typeof(bool) });
                if (dead == null || group == null || add == null)
                {
                    Plugin.Log.LogWarning("[Rift] EpicMMO 경험치 메서드 시그니처가 달라 균열 경험치 감소를 건너뜀");
                    return;
                }
                harmony.Patch(dead,
                    prefix: new HarmonyLib.HarmonyMethod(typeof(EpicMmoExpGuard), nameof(DeadMonsterPrefix)),
                    finalizer: new HarmonyLib.HarmonyMethod(typeof(EpicMmoExpGuard), nameof(DeadMonsterFinalizer)));
                harmony.Patch(add, prefix: new HarmonyLib.HarmonyMethod(typeof(EpicMmoExpGuard), nameof(AddExpPrefix)));
                harmony.Patch(group, prefix: new HarmonyLib.HarmonyMethod(typeof(EpicMmoExpGuard), nameof(GroupExpPrefix)));
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Rift] EpicMMO 경험치 감소 패치 실패: " + e.Message); }
        }

        private static float Percent()
        {
            // WaveExpPercent falls back to 25 when the config is missing. The result is clamped,
            // so 25 gives 0.25 and 150 gives 1, which turns the reduction off.
            return Mathf.Clamp((float)(Plugin.Global?.General?.WaveExpPercent ?? 25) / 100f, 0f, 1f);
        }

        private static void DeadMonsterPrefix(ZPackage pkg)
        {
            // Reset first, so an early return or a read error leaves this kill unscaled.
            _scale = 1f;
            try
            {
                if (pkg == null) return;
                // Parses its own ZPackage built from the bytes rather than reading pkg, which the
                // original method reads next.
                var read = new ZPackage(pkg.GetArray());
                var attacker = read.ReadString();
                read.ReadInt();
                // A kill whose attacker string is Player(Clone) keeps full experience.
                if (attacker == "Player(Clone)") return;
                // The optional bool is read only when at least 13 bytes remain: 1 for the bool
                // plus 12 for the three-float position.
                if (read.Size() - read.GetPos() >= 13) read.ReadBool();
                var position = read.ReadVector3();
                if (Util.RiftZone.IsInsideActiveArena(position)) _scale = Percent();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[Rift] EpicMMO 킬 패키지 판독 실패(이 킬은 경험치 감소 없음): " + e.Message);
            }
        }

        private static System.Exception DeadMonsterFinalizer(System.Exception __exception)
        {
            // Runs even when the original throws, so _scale does not carry over into later AddExp
            // calls; returning __exception unchanged rethrows it.
            _scale = 1f;
            return __exception;
        }

        private static void AddExpPrefix(ref int exp)
        {
            // Outside a scaled kill _scale is 1 and exp passes through unchanged. For example, exp
            // 9 at 0.25 gives 2.25, which rounds to 2; exp 1 gives 0.25, which rounds to 0 and is
            // raised to the minimum of 1.
            if (_scale >= 1f || exp <= 0) return;
            exp = Mathf.Max(1, Mathf.RoundToInt(exp * _scale));
        }

        private static void GroupExpPrefix(ref int exp, Vector3 position)
        {
            // Checks the group RPC's own position instead of _scale, because this RPC is patched
            // separately.
            if (exp <= 0 || !Util.RiftZone.IsInsideActiveArena(position)) return;
            var percent = Percent();
            if (percent < 1f) exp = Mathf.Max(1, Mathf.RoundToInt(exp * percent));
        }
    }
}
