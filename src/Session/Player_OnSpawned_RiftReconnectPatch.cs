/*
 * Moves the local player back to the pre-entry spot when a spawn is a reconnect that left the
 * character at rift altitude, and leaves a revive inside a live arena alone. If arena death state
 * says the player is in an arena but the slot has no lifecycle yet, a coroutine re-checks every
 * 0.5 s up to 60 times (30 s). Only when every check fails does it restore the saved spawn, clear
 * the arena state and evict the player. Outside an arena, stale spawn data is repaired first and
 * FinishSpawn then checks the position. Evict teleports with god mode on and turns it off once the
 * player leaves the rift band.
 */
using System.Collections;
using HarmonyLib;
using Rift.Arena;
using UnityEngine;

namespace Rift.Session;

[HarmonyPatch(typeof(Player), "OnSpawned")]
internal static class Player_OnSpawned_RiftReconnectPatch
{
    private const float RetryIntervalSeconds = 0.5f;
    private const int RetryCount = 60;

    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        // Only the local player has the profile and custom data these steps read and write, so
        // spawns of other players are ignored.
        if (__instance != Player.m_localPlayer)
        {
            return;
        }

        long playerId = __instance.GetPlayerID();
        if (ArenaDeathState.IsInArena(playerId))
        {
            // 접속 직후엔 아레나가 아직 없을 수 있다. 바로 정리하지 않고 한동안 재확인한다.
            if (!HasLiveArena(playerId))
            {
                // The return values are ignored here: rs and rp keep their defaults when missing
                // and are used only in the log line.
                ArenaDeathState.TryGetSlotIndex(playerId, out int rs);
                ArenaDeathState.TryGetArenaPosition(playerId, out Vector3 rp);
                Plugin.Log.LogWarning($"[Rift] OnSpawned 아레나 조회 실패 — 최대 {RetryIntervalSeconds * RetryCount:0.#}초 재조회 시작(부활/재접속 구분) {Rift.Arena.ArenaDiagnostics.Describe(rs, rp)}");
                __instance.StartCoroutine(RetryArenaLookup(__instance, playerId));
            }
        }
        else
        {
            // Order matters: when RecoverStaleSpawn restores the spawn, it also clears the saved
            // record, so the RestoreSavedSpawn inside FinishSpawn finds nothing and does nothing.
            RecoverStaleSpawn(__instance, playerId);
            FinishSpawn(__instance, playerId, restored: false);
        }
    }

    // 접속 시 부활지점이 없거나 아직 균열 고도에 남아 있으면, 진입 전에 저장한 부활지점을 되돌린다.
    private static void RecoverStaleSpawn(Player player, long playerId)
    {
        // With no saved pre-entry spawn record there is nothing to repair.
        if (!RiftSessionPersistence.TryLoadSpawn(player, out bool hadSaved, out Vector3 savedPoint))
        {
            return;
        }

        PlayerProfile profile = Game.instance.GetPlayerProfile();
        bool hasSpawn = profile.HaveCustomSpawnPoint();
        // A custom spawn whose height is inside the rift band is treated as a leftover arena bed.
        bool staleSpawn = hasSpawn && RiftSessionPersistence.InRiftBand(profile.GetCustomSpawnPoint());

        // A valid spawn outside the rift band is kept, and the saved record is kept too.
        if (hasSpawn && !staleSpawn)
        {
            return; // 이미 낡은 부활지점이 아님 — 건드리지 않는다
        }

        if (!hasSpawn && !hadSaved)
        {
            // 되돌릴 것이 없으니 보존 기록만 치운다.
            RiftSessionPersistence.ClearSpawn(playerId);
            return;
        }

        Plugin.Log.LogWarning($"[Rift] 접속 시 낡은 부활지점 복구 — 진입 전 침대 있음={hadSaved} 현재 부활지점={(hasSpawn ? "아레나 침대" : "없음")}");
        // At this point either the spawn is missing while a pre-entry spawn was saved, or it
        // points into the rift band. RestoreSavedSpawn sets the saved point, or clears the spawn
        // when there was none before entry.
        PlayerProfile_SaveLogoutPoint_RiftPatch.RestoreSavedSpawn(profile, player);
        RiftSessionPersistence.ClearSpawn(playerId);
    }

    /// <summary>
    /// A slot index alone is not enough: the slot must map to a non-null lifecycle component, and
    /// that is what tells a revive in a live arena apart from a stale reconnect.
    /// </summary>
    private static bool HasLiveArena(long playerId)
    {
        return ArenaDeathState.TryGetSlotIndex(playerId, out int slot)
            && ArenaSpawnCoordinator.TryGetLifecycle(slot, out ArenaLifecycleComponent lifecycle)
            && lifecycle != null;
    }

    private static IEnumerator RetryArenaLookup(Player player, long playerId)
    {
        // Each attempt waits first, so the first check runs 0.5 s after the spawn and the 60th at
        // 30 s.
        for (int attempt = 1; attempt <= RetryCount; attempt++)
        {
            yield return new WaitForSeconds(RetryIntervalSeconds);
            // Unity's null check also catches a destroyed player object.
            if (player == null)
            {
                Plugin.Log.LogWarning($"[Rift] OnSpawned 아레나 재조회 중단 — 플레이어 사라짐(시도 {attempt}회)");
                yield break;
            }
            // Another path already cleared the arena state during the wait, so nothing is left to
            // do.
            if (!ArenaDeathState.IsInArena(playerId))
            {
                Plugin.Log.LogWarning($"[Rift] OnSpawned 아레나 재조회 중단 — 균열 상태가 이미 정리됨(시도 {attempt}회)");
                yield break;
            }
            if (HasLiveArena(playerId))
            {
                Plugin.Log.LogWarning($"[Rift] OnSpawned 아레나 재조회 성공 — 부활로 판단, 정리 안 함(시도 {attempt}회)");
                yield break;
            }
        }

        // These values are for diagnostics only and stay at their defaults when the lookup fails.
        ArenaDeathState.TryGetSlotIndex(playerId, out int failSlot);
        ArenaDeathState.TryGetArenaPosition(playerId, out Vector3 failPos);
        Plugin.Log.LogWarning($"[Rift] OnSpawned 아레나 재조회 실패({RetryCount}회) — 낡은 균열 상태 정리, 원래 부활지점 복원 {Rift.Arena.ArenaDiagnostics.Describe(failSlot, failPos)}");

        PlayerProfile profile = Game.instance.GetPlayerProfile();
        PlayerProfile_SaveLogoutPoint_RiftPatch.RestoreSavedSpawn(profile, player);
        ArenaDeathState.Clear(playerId);
        // restored: true stops FinishSpawn from applying the saved spawn a second time.
        FinishSpawn(player, playerId, restored: true);
    }

    private static void FinishSpawn(Player player, long playerId, bool restored)
    {
        PlayerProfile profile = Game.instance.GetPlayerProfile();

        // Only a character standing at rift altitude is moved; otherwise both saved records are
        // left as they are.
        if (!RiftSessionPersistence.InRiftBand(player.transform.position))
        {
            return;
        }

        // Falls back to the profile's home point when no pre-entry position can be parsed.
        Vector3 safe = RiftSessionPersistence.TryLoadReturn(player, out Vector3 before)
            ? before
            : profile.GetHomePoint();

        if (!restored)
        {
            PlayerProfile_SaveLogoutPoint_RiftPatch.RestoreSavedSpawn(profile, player);
        }

        // Both records are removed before the eviction starts, so a later logout or spawn no
        // longer sees them.
        RiftSessionPersistence.ClearReturn(playerId);
        RiftSessionPersistence.ClearSpawn(playerId);

        Plugin.Log.LogWarning($"[Rift] 재접속 시 균열 고도에 스폰 — 진입 전 위치로 이동: {safe}");
        player.StartCoroutine(Evict(player, safe));
    }

    // 진입 전 위치로 옮겨질 때까지 재시도하고, 균열 고도를 벗어날 때까지 무적을 유지한다.
    internal static System.Collections.IEnumerator Evict(Player player, Vector3 target)
    {
        player.SetGodMode(true);
        // Up to 20 tries spaced 0.5 s apart (about 10 s); the loop stops at the first teleport
        // TeleportTo accepts, or when the player object is gone.
        for (int i = 0; i < 20 && player != null; i++)
        {
            if (player.TeleportTo(target, player.transform.rotation, distantTeleport: true))
            {
                break;
            }
            yield return new WaitForSeconds(0.5f);
        }

        // 균열 고도를 벗어날 때까지(최대 20초) 기다린 뒤 무적을 해제한다.
        for (int i = 0; i < 40 && player != null && RiftSessionPersistence.InRiftBand(player.transform.position); i++)
        {
            yield return new WaitForSeconds(0.5f);
        }
        // The player may have been destroyed during the waits, so god mode is switched off only if
        // it still exists.
        if (player != null)
        {
            player.SetGodMode(false);
        }
    }
}
