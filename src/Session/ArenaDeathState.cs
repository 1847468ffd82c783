/*
 * Tracks each player's arena run in static maps keyed by player ID: arena position, slot, tier,
 * party and event flags, death counts, life-cost and death times, rift key, and the spawn point
 * that existed before entry. Register starts a run, resetting the death count and saving the spawn
 * point to disk. RegisterDeath counts lives with a cooldown, and BindRift can restore a saved
 * death count for the same rift key. Deaths are counted per player or, when lives are shared,
 * under the smallest ID among players registered at the same arena position.
 * RestoreOriginalSpawnPoint has to run before Clear, because Clear removes both the in-memory and
 * the saved spawn records.
 */
using System.Collections.Generic;
using UnityEngine;
using Rift.Arena;

namespace Rift.Session
{
    internal static class ArenaDeathState
    {
        // MaxDeaths는 글로벌 컨피그에서 읽는다. Plugin.Global이 아직 없으면(로드 순서) 기본값 5.
        internal static int MaxDeaths => Plugin.Global?.Lives?.MaxDeaths ?? 5;
        /// <summary>
        /// Life count for two-player parties, also 5 when the config is not loaded yet.
        /// </summary>
        internal static int MaxDeathsParty2 => Plugin.Global?.Lives?.MaxDeathsParty2 ?? 5;

        /// <summary>
        /// Event players get this fixed count, and failure history is not added to it.
        /// </summary>
        internal const int EventMaxDeaths = 8;
        /// <summary>
        /// Also part of the respawn grace window in InRespawnGrace.
        /// </summary>
        internal const float ArenaReloadSeconds = 30f;

        // 티어별 목숨: 실패(포기/시간초과) 기록이 쌓이면 기본 목숨이 늘어난다(+1/실패, 상한).
        internal const int SoloMaxDeathsCap = 10;
        /// <summary>
        /// Example: base 5 with 3 recorded fails gives min(10, 8) = 8 and max(5, 8) = 8. With 7
        /// fails it gives min(10, 12) = 10. A base above the cap, such as 12, stays 12 because of
        /// the outer Max.
        /// </summary>
        internal static int MaxDeathsFor(long playerId)
        {
            if (EventPlayers.Contains(playerId)) return EventMaxDeaths;
            bool party = IsParty2(playerId);
            int baseDeaths = party ? MaxDeathsParty2 : MaxDeaths;
            // With no tier, or an empty tier, there is no failure record to look up, so the base
            // count is used.
            if (!TierIds.TryGetValue(playerId, out string tierId) || string.IsNullOrEmpty(tierId)) return baseDeaths;
            return Mathf.Max(baseDeaths, Mathf.Min(SoloMaxDeathsCap, baseDeaths + RiftSessionPersistence.GetFails(playerId, tierId, party)));
        }

        /// <summary>현재 티어에 실패 1회 기록. 이벤트 차원은 건드리지 않음.</summary>
        internal static void RecordFailure(long playerId)
        {
            // Failures in event rifts are never recorded.
            if (EventPlayers.Contains(playerId)) return;
            if (TierIds.TryGetValue(playerId, out string tierId) && !string.IsNullOrEmpty(tierId))
                RiftSessionPersistence.AddFail(playerId, tierId, IsParty2(playerId));
        }

        // 마지막 차감 후 20초 안의 사망은 목숨을 깎지 않는다.
        private const float LifeCostCooldownSeconds = 20f;

        internal static bool IsEvent(long playerId) => EventPlayers.Contains(playerId);
        internal static bool TryGetTierId(long playerId, out string tierId) => TierIds.TryGetValue(playerId, out tierId);

        internal static void Register(long playerId, Vector3 arenaPosition, int slotIndex,
            bool hadCustomSpawn, Vector3 previousSpawnPoint, bool party2 = false, string tierId = "", bool isEvent = false)
        {
            // If the spawn point being replaced already lies in the rift band, it came from an
            // earlier run. The original point saved on disk is used instead, but only for the
            // local player.
            if (hadCustomSpawn && RiftSessionPersistence.InRiftBand(previousSpawnPoint) &&
                Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerId &&
                RiftSessionPersistence.TryLoadSpawn(Player.m_localPlayer, out bool savedHad, out Vector3 savedPoint))
            {
                hadCustomSpawn = savedHad;
                previousSpawnPoint = savedPoint;
                Plugin.Log.LogInfo("[Rift] 이전 부활지점이 아레나 좌표 — 저장된 원래 부활지점을 채택");
            }

            // The fall rescue watcher is only needed on the client of the player entering.
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerId)
                Rift.Arena.FallRescueWatcher.EnsureExists();
            // The flags are overwritten or removed on every Register, so a re-entry never keeps
            // flags from an earlier run.
            TierIds[playerId] = tierId ?? "";
            if (party2) Party2Players.Add(playerId);
            else Party2Players.Remove(playerId);
            if (isEvent) EventPlayers.Add(playerId);
            else EventPlayers.Remove(playerId);

            ArenaPositions[playerId] = arenaPosition;
            // The count is reset under the player's own ID. With shared lives it is read under
            // CountKey, which may be another member's ID.
            DeathCounts[playerId] = 0;
            // Dropping the last life-cost time means the first death in the new run always costs a
            // life.
            LifeCostTimes.Remove(playerId);
            SlotIndices[playerId] = slotIndex;
            HadCustomSpawn[playerId] = hadCustomSpawn;
            PreviousSpawnPoints[playerId] = previousSpawnPoint;

            // 디스크에 저장 — 게임 크래시로 메모리가 날아가도 다음 접속 때 복원한다.
            RiftSessionPersistence.SaveSpawn(playerId, hadCustomSpawn, previousSpawnPoint);
        }

        internal static void RestoreOriginalSpawnPoint(long playerId)
        {
            PlayerProfile profile = Game.instance.GetPlayerProfile();

            // An in-memory record takes priority over the saved one. Having a custom spawn flag
            // but no stored point also ends in clearing the spawn point.
            if (HadCustomSpawn.TryGetValue(playerId, out bool had))
            {
                if (had && PreviousSpawnPoints.TryGetValue(playerId, out Vector3 previous))
                    profile.SetCustomSpawnPoint(previous);
                else
                    profile.ClearCustomSpawnPoint();
                return;
            }

            // 메모리에 등록 기록이 없다 — 게임 크래시/강제 종료로 런타임 기록이 날아간 경우.
            // 프로필을 건드리지 않으면 강탈된 부활지점이 영구 잔존한다. 저장된 원래 지점으로 복원.
            Player player = Player.m_localPlayer;
            // The disk fallback only applies to the local player, because TryLoadSpawn reads
            // through that Player.
            if (player != null && player.GetPlayerID() == playerId &&
                RiftSessionPersistence.TryLoadSpawn(player, out bool savedHad, out Vector3 savedPoint))
            {
                if (savedHad) profile.SetCustomSpawnPoint(savedPoint);
                else profile.ClearCustomSpawnPoint();
                Plugin.Log.LogWarning($"[Rift] 부활지점 복원 — 메모리 기록 없음, 저장본으로 복원(침대 있음={savedHad})");
                return;
            }

            // With neither an in-memory nor a saved record, the profile is left exactly as it is.
            Plugin.Log.LogWarning("[Rift] 부활지점 복원 생략 — 메모리 기록/저장본 모두 없어 프로필을 건드리지 않음");
        }

        internal static bool IsInArena(long playerId) => ArenaPositions.ContainsKey(playerId);
        /// <summary>
        /// The party flag is ignored when the slot's arena reports itself as solo, so a party
        /// player alone in a solo arena uses the solo life count.
        /// </summary>
        internal static bool IsParty2(long playerId) => Party2Players.Contains(playerId) && !IsSoloArena(playerId);

        // 슬롯의 아레나가 솔로 런인지.
        private static bool IsSoloArena(long playerId)
            => SlotIndices.TryGetValue(playerId, out int s) &&
               ArenaSpawnCoordinator.TryGetLifecycle(s, out ArenaLifecycleComponent l) &&
               l != null && l.IsSolo();
        internal static bool TryGetArenaPosition(long playerId, out Vector3 pos) => ArenaPositions.TryGetValue(playerId, out pos);
        internal static bool TryGetSlotIndex(long playerId, out int slotIndex) => SlotIndices.TryGetValue(playerId, out slotIndex);

        /// <summary>
        /// 사망 횟수 장부의 키. 개인제 목숨(PerPlayer)이면 플레이어별이고, 아니면 같은 아레나 좌표에
        /// 들어온 멤버가 하나의 목숨을 공유한다(가장 작은 플레이어 ID가 키).
        /// </summary>
        private static long CountKey(long playerId)
        {
            // A missing config counts as per-player lives.
            if (Plugin.Global?.Lives?.PerPlayer ?? true) return playerId;
            if (!ArenaPositions.TryGetValue(playerId, out Vector3 pos)) return playerId;
            long key = playerId;
            // Example: players 7 and 3 registered less than 1 m apart (sqrMagnitude < 1) both
            // resolve to key 3, so their deaths add to one counter.
            foreach (KeyValuePair<long, Vector3> kv in ArenaPositions)
                if (kv.Key < key && (kv.Value - pos).sqrMagnitude < 1f)
                    key = kv.Key;
            return key;
        }

        /// <summary>
        /// Returns the count after this death. The cooldown is tracked per player, but the count is
        /// kept under the shared key. Example: deaths at 100 s, 110 s and 125 s give 1, 1 and 2.
        /// </summary>
        internal static int RegisterDeath(long playerId)
        {
            long key = CountKey(playerId);
            DeathCounts.TryGetValue(key, out int count);
            if (LifeCostTimes.TryGetValue(playerId, out float last) && Time.time - last < LifeCostCooldownSeconds)
                return count; // 쿨다운 안의 사망은 목숨을 깎지 않는다
            LifeCostTimes[playerId] = Time.time;
            count++;
            DeathCounts[key] = count;
            // 디스크에 저장 — 목숨은 게임 크래시로 초기화되지 않는다.
            if (RiftKeys.TryGetValue(playerId, out string riftKey))
                RiftSessionPersistence.SaveDeaths(playerId, riftKey, count);
            return count;
        }

        /// <summary>
        /// 차원 등록 시 호출. 같은 차원 키에 저장된 사망 기록을 복원한다 —
        /// 나갔다 들어와도 누적된 사망이 줄어들지 않도록.
        /// restore=false면 저장된 기록을 지워 풀로 시작.
        /// </summary>
        internal static void BindRift(long playerId, string riftKey, bool restore)
        {
            // The key is stored even when restore is false, so later deaths are still saved under
            // it.
            RiftKeys[playerId] = riftKey ?? "";
            if (!restore)
            {
                RiftSessionPersistence.ClearDeaths(playerId);
                return;
            }
            // A saved count can only raise the current count, never lower it.
            if (!RiftSessionPersistence.TryLoadDeaths(playerId, riftKey, out int saved)) return;
            long key = CountKey(playerId);
            DeathCounts.TryGetValue(key, out int cur);
            if (saved > cur)
                DeathCounts[key] = saved;
            Plugin.Log.LogInfo($"[Rift] 재접속 — 저장된 사망 횟수 복원: {DeathCounts[key]}/{MaxDeathsFor(playerId)}");
        }
        internal static bool TryGetDeathCount(long playerId, out int count) => DeathCounts.TryGetValue(CountKey(playerId), out count);

        // 사망 시각 기록 — 리젠 유예(InRespawnGrace) 판정용.
        internal static void MarkDeathTime(long playerId) => DeathTimes[playerId] = Time.time;

        /// <summary>
        /// Example: with the default 10 s respawn delay, a player is protected for 10 + 8 + 30 = 48
        /// s after death.
        /// </summary>
        internal static bool InRespawnGrace(long playerId)
        {
            if (!DeathTimes.TryGetValue(playerId, out float t)) return false;
            // 리젠(delay) + 버퍼 + 재입장 대기(30초)까지 보호한다.
            return Time.time - t < (float)(Plugin.Global?.Lives?.RespawnDelaySeconds ?? 10.0) + 8f + ArenaReloadSeconds;
        }

        /// <summary>같은 슬롯의 파티원 중 하나라도 리젠 유예 중이면 true.</summary>
        internal static bool AnyInRespawnGraceForSlot(int slotIndex)
        {
            // Scans every registered player, so all members of the slot are checked.
            foreach (KeyValuePair<long, int> kv in SlotIndices)
                if (kv.Value == slotIndex && InRespawnGrace(kv.Key))
                    return true;
            return false;
        }

        internal static void Clear(long playerId)
        {
            Party2Players.Remove(playerId);
            EventPlayers.Remove(playerId);
            TierIds.Remove(playerId);
            bool hadPos = ArenaPositions.TryGetValue(playerId, out Vector3 pos);
            // Ownership must be checked while the position is still registered, because CountKey
            // needs it.
            bool sharedKeyOwner = hadPos && !(Plugin.Global?.Lives?.PerPlayer ?? true) && CountKey(playerId) == playerId;
            // Removing the position first lets the loop below see only the remaining members and
            // makes CountKey return their new smallest ID.
            ArenaPositions.Remove(playerId);
            // 공유 목숨의 키였다면 남은 멤버의 새 키로 사망 횟수를 옮긴다.
            if (sharedKeyOwner && DeathCounts.TryGetValue(playerId, out int shared))
                foreach (KeyValuePair<long, Vector3> kv in ArenaPositions)
                    if ((kv.Value - pos).sqrMagnitude < 1f)
                    {
                        // The shared count goes to the first remaining member found at the same
                        // position, and only if it is higher than that member's count.
                        long next = CountKey(kv.Key);
                        DeathCounts.TryGetValue(next, out int cur);
                        if (shared > cur) DeathCounts[next] = shared;
                        break;
                    }
            DeathCounts.Remove(playerId);
            DeathTimes.Remove(playerId);
            LifeCostTimes.Remove(playerId);
            SlotIndices.Remove(playerId);
            // Saved deaths are only cleared if a rift key had been bound.
            if (RiftKeys.Remove(playerId))
                RiftSessionPersistence.ClearDeaths(playerId);
            HadCustomSpawn.Remove(playerId);
            PreviousSpawnPoints.Remove(playerId);

            RiftSessionPersistence.ClearSpawn(playerId);
        }

        private static readonly HashSet<long> Party2Players = new HashSet<long>();
        private static readonly HashSet<long> EventPlayers = new HashSet<long>();
        private static readonly Dictionary<long, Vector3> ArenaPositions = new();
        /// <summary>
        /// Keyed by CountKey, so with shared lives one entry can stand for several players.
        /// </summary>
        private static readonly Dictionary<long, int> DeathCounts = new();
        private static readonly Dictionary<long, int> SlotIndices = new();
        private static readonly Dictionary<long, bool> HadCustomSpawn = new();
        private static readonly Dictionary<long, Vector3> PreviousSpawnPoints = new();
        private static readonly Dictionary<long, string> TierIds = new();
        /// <summary>
        /// Keyed by the player's own ID, so each member has their own cooldown even with shared
        /// lives.
        /// </summary>
        private static readonly Dictionary<long, float> LifeCostTimes = new();
        private static readonly Dictionary<long, string> RiftKeys = new();
        private static readonly Dictionary<long, float> DeathTimes = new();
    }
}
