using System.Collections;
using HarmonyLib;
using Rift.Arena;
using UnityEngine;

namespace Rift.Session
{
    /// <summary>
    /// 아레나(고공)에 남아 있는데 인스턴스가 없는 '낡은 접속'을 끊고 안전한 현실 공간에 떨군다.
    /// 집/기지로 보내지 않고 진입 전 현재 월드 위치로 되돌린다.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_RiftReconnectPatch
    {
        private const float RetryIntervalSeconds = 0.5f;
        private const int RetryCount = 60;

        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            // OnSpawned also runs for other players' objects; only the local player's profile and
            // data are handled.
            if (__instance != Player.m_localPlayer)
            {
                return; // 로컬 수호자에게만 해당한다.
            }

            long playerId = __instance.GetPlayerID();
            // A player still marked as in an arena may either be respawning inside it or be
            // returning on a stale session.
            if (ArenaDeathState.IsInArena(playerId))
            {
                // 재접속하기 전에는 아레나가 정리됐을 수 있다.
                if (HasLiveArena(playerId))
                {
                    return;
                }

                // [진단] 아레나를 못 찾은 시점의 슬롯/위치를 남긴다.
                ArenaDeathState.TryGetSlotIndex(playerId, out int diagSlot);
                ArenaDeathState.TryGetArenaPosition(playerId, out Vector3 diagPos);
                Plugin.Log.LogWarning($"[Rift] OnSpawned 아레나 조회 실패 — 최대 {RetryIntervalSeconds * RetryCount:0.#}초 재조회 시작(부활/재접속 구분) {ArenaDiagnostics.Describe(diagSlot, diagPos)}");

                // 부활은 아레나 재건에 수 초가 걸리므로 즉시 판단하지 않는다.
                __instance.StartCoroutine(RetryArenaLookup(__instance, playerId));
            }
            else
            {
                // A player not marked in an arena can still carry a spawn record from an
                // interrupted session, so that record is repaired before the position check.
                RecoverStaleSpawn(__instance, playerId);
                FinishSpawn(__instance, playerId, false);
            }
        }

        private static void RecoverStaleSpawn(Player player, long playerId)
        {
            // Without a saved pre-entry spawn record there is nothing to recover.
            if (!RiftSessionPersistence.TryLoadSpawn(player, out bool hadBed, out _))
            {
                return;
            }
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            bool hasSpawn = profile.HaveCustomSpawnPoint();
            // A custom spawn point at arena altitude is taken to be the arena bed.
            bool spawnInRift = hasSpawn && RiftSessionPersistence.InRiftBand(profile.GetCustomSpawnPoint());

            // 정상 진입이거나 새로 선택한 부활지점은 건드리지 않는다.
            if (hasSpawn && !spawnInRift)
            {
                // A custom spawn point outside the altitude band was chosen by the player
                // afterwards and is left unchanged.
                return;
            }
            // 현재 부활지점도, 진입 전 침대도 없으면 저장된 기록만 청소한다.
            if (!hasSpawn && !hadBed)
            {
                // With neither a current spawn nor a pre-entry bed, there is nothing to restore;
                // only the record is removed.
                RiftSessionPersistence.ClearSpawn(playerId);
                return;
            }

            Plugin.Log.LogWarning($"[Rift] 접속 시 낡은 부활지점 복구 — 진입 전 침대 있음={hadBed} 현재 부활지점={(hasSpawn ? "아레나 침대" : "없음")}");
            PlayerProfile_SaveLogoutPoint_RiftPatch.RestoreSavedSpawn(profile, player);
            RiftSessionPersistence.ClearSpawn(playerId);
        }

        /// <summary>
        /// 플레이어의 아레나 슬롯에 살아 있는 아레나 수명 컴포넌트가 있는지 확인한다.
        /// </summary>
        private static bool HasLiveArena(long playerId)
        {
            // A live arena means the slot is known and its lifecycle component is registered and
            // not null.
            return ArenaDeathState.TryGetSlotIndex(playerId, out int slotIndex)
                && ArenaSpawnCoordinator.TryGetLifecycle(slotIndex, out ArenaLifecycleComponent lifecycle)
                && lifecycle != null;
        }

        /// <summary>
        /// 아레나가 생겼는지 여러 번 확인(최대 30초, 0.5초 간격·60회). 못 찾으면 낡은 접속으로 판정.
        /// </summary>
        private static IEnumerator RetryArenaLookup(Player player, long playerId)
        {
            for (int attempt = 1; attempt <= RetryCount; attempt++)
            {
                yield return new WaitForSeconds(RetryIntervalSeconds);

                // Once the player object is destroyed, the coroutine exits without cleaning up
                // state.
                if (player == null)
                {
                    // [진단] 이 경로로 끝나면 상태 정리도 복귀도 일어나지 않는다 — 낡은 슬롯 참조가 남을 수 있음
                    Plugin.Log.LogWarning($"[Rift] OnSpawned 아레나 재조회 중단 — 플레이어 사라짐(시도 {attempt}회)");
                    yield break;
                }
                // If arena state was cleared by another path, no eviction is needed.
                if (!ArenaDeathState.IsInArena(playerId))
                {
                    Plugin.Log.LogWarning($"[Rift] OnSpawned 아레나 재조회 중단 — 균열 상태가 이미 정리됨(시도 {attempt}회)");
                    yield break;
                }
                // If the arena reappears within the window, this is treated as a respawn and
                // nothing is cleaned up.
                if (HasLiveArena(playerId))
                {
                    Plugin.Log.LogWarning($"[Rift] OnSpawned 아레나 재조회 성공 — 부활로 판단, 정리 안 함(시도 {attempt}회)");
                    yield break;
                }
            }

            // [진단] 실패 로그에 슬롯/위치를 남긴다.
            int failSlot = -1;
            ArenaDeathState.TryGetSlotIndex(playerId, out failSlot);
            Vector3 failPos = Vector3.zero;
            ArenaDeathState.TryGetArenaPosition(playerId, out failPos);
            Plugin.Log.LogWarning($"[Rift] OnSpawned 아레나 재조회 실패({RetryCount}회) — 낡은 균열 상태 정리, 원래 부활지점 복원 {ArenaDiagnostics.Describe(failSlot, failPos)}");

            // 아레나 루트를 잃은 뒤에는 아레나 안에 만든 부활지점을 계속 쓰지 않는다.
            PlayerProfile_SaveLogoutPoint_RiftPatch.RestoreSavedSpawn(Game.instance.GetPlayerProfile(), player);
            // Arena state is cleared before FinishSpawn, and restored=true keeps FinishSpawn from
            // restoring the spawn point a second time.
            ArenaDeathState.Clear(playerId);
            FinishSpawn(player, playerId, true);
        }

        private static void FinishSpawn(Player player, long playerId, bool restored)
        {
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            // A player already outside the altitude band needs no move, and the saved records are
            // left as they are.
            if (!RiftSessionPersistence.InRiftBand(player.transform.position))
            {
                return; // 현실 공간이면 complete
            }
            // 진입 전 현재 월드 위치가 없을 때만 홈포인트로 폴백한다.
            Vector3 home = RiftSessionPersistence.TryLoadReturn(player, out Vector3 savedReturn)
                ? savedReturn
                : profile.GetHomePoint();

            if (!restored)
            {
                PlayerProfile_SaveLogoutPoint_RiftPatch.RestoreSavedSpawn(profile, player);
            }
            // Both records are removed before teleporting so a later logout or spawn does not use
            // them again.
            RiftSessionPersistence.ClearReturn(playerId);
            RiftSessionPersistence.ClearSpawn(playerId);
            Plugin.Log.LogWarning($"[Rift] 재접속 시 균열 고도에 스폰 — 진입 전 위치로 이동: {home}");
            player.StartCoroutine(Evict(player, home));
        }

        /// <summary>
        /// God mode is on for the whole teleport and verification so the player takes no damage in
        /// transit.
        /// </summary>
        internal static IEnumerator Evict(Player player, Vector3 target)
        {
            player.SetGodMode(true);
            // Up to 20 attempts 0.5 seconds apart, about 10 seconds, in case TeleportTo refuses.
            for (int evictionAttempt = 0; evictionAttempt < 20 && player != null; evictionAttempt++)
            {
                if (player.TeleportTo(target, player.transform.rotation, true))
                {
                    break;
                }
                yield return new WaitForSeconds(0.5f);
            }

            // 최종 위치가 실제로 현실 공간에 놓였는지 확인한다.
            for (int verification = 0;
                verification < 40 && player != null
                && RiftSessionPersistence.InRiftBand(player.transform.position);
                verification++)
            {
                yield return new WaitForSeconds(0.5f);
            }
            if (player != null)
            {
                player.SetGodMode(false);
            }
        }
    }
}
