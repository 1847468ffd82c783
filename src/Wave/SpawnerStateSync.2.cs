/*
 * Shares a floor wave spawner's progress through its ZDO so another client can take it over. The
 * client calling TickWrite claims ZDO ownership and, at most every 2 seconds, writes floor, fired
 * mask, timers, flags, participant count and a timestamp. HasStaleState and OthersLikelyRemain
 * read that timestamp to judge whether the stored state is old or still held by others. TryApply
 * copies the stored values back into a spawner, converting the run start between network and local
 * time.
 */
using System.Collections.Generic;
using UnityEngine;
using Rift.Arena;

namespace Rift.Wave
{
    /// <summary>오프라인 이임 — 스포너 진행 상태 공유(ZDO).
    /// ZDO 소유자가 주기적으로 진행 상태를 기록하고, 이임 대상은 그 상태를 복원한다.
    /// TTL(StaleSeconds): 스탬프가 이 시간보다 오래된 잔여 상태는 무시.
    /// </summary>
    internal static class SpawnerStateSync
    {
        /// <summary>
        /// Network time in milliseconds of the last write. A value of 0 means nothing was written,
        /// and every reader treats that as no state.
        /// </summary>
        internal const string StampKey = "Rift_Sp_Stamp";

        private const string FloorKey = "Rift_Sp_Floor";
        private const string MaskKey = "Rift_Sp_Mask";
        private const string ElapsedKey = "Rift_Sp_Elapsed";
        private const string WaitKey = "Rift_Sp_Wait";
        private const string PendingKey = "Rift_Sp_Pending";
        private const string BossKilledKey = "Rift_Sp_BossKilled";
        private const string SoloKey = "Rift_Sp_Solo";
        private const string SoloIdKey = "Rift_Sp_SoloId";
        private const string RunStartedKey = "Rift_Sp_RunStarted";
        private const string RunStartKey = "Rift_Sp_RunStart";
        private const string OwnerKey = "Rift_Sp_Owner";
        private const string PartnerKey = "Rift_Sp_Partner";
        private const string TierKey = "Rift_Sp_Tier";
        private const string EventKey = "Rift_Sp_Event";
        private const string ActiveKey = "Rift_Sp_Active";
        private const string WriterKey = "Rift_Sp_Writer";
        private const string WriterActiveKey = "Rift_Sp_WActive";

        private const float WriteIntervalSeconds = 2f;
        internal const double StaleSeconds = 8d;

        private static long NowMs()
        {
            return (long)(ZNet.instance.GetTimeSeconds() * 1000d);
        }

        internal static void TickWrite(FloorWaveSpawner s, List<Player> present)
        {
            if (Time.time < s.SyncNext || ZNet.instance == null)
            {
                return;
            }
            // The next write time is booked before the eligibility checks, so finished, cleared or
            // non-continuable spawners are also rechecked only every 2 seconds.
            s.SyncNext = Time.time + WriteIntervalSeconds;
            var lifecycle = s.GetComponent<ArenaLifecycleComponent>();
            if (lifecycle == null || !lifecycle.SupportsContinuation() || lifecycle.IsCleared() || s._finished)
            {
                return;
            }
            ZNetView nview = s.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null)
            {
                return;
            }

            if (!zdo.IsOwner())
            {
                // Writing to the ZDO requires ownership, so the writer takes the ZDO over.
                zdo.SetOwner(ZDOMan.GetSessionID());
            }

            // Counts living, non-spectating players from present and notes whether the local
            // player is one of them, so readers can subtract the writer.
            int active = 0;
            bool localWrites = false;
            foreach (Player p in present)
            {
                if (p == null || p.IsDead() || Rift.Session.SpectateController.IsSpectator(p))
                {
                    continue;
                }
                active++;
                if (p == Player.m_localPlayer)
                {
                    localWrites = true;
                }
            }

            zdo.Set(FloorKey, s._floorIndex);
            zdo.Set(MaskKey, s.FiredMask());
            zdo.Set(ElapsedKey, s._activeElapsed);
            zdo.Set(WaitKey, s._waitingStart ? 1 : 0);
            zdo.Set(PendingKey, s._pendingFloor);
            zdo.Set(BossKilledKey, s._bossKilled ? 1 : 0);
            zdo.Set(SoloKey, s._solo ? 1 : 0);
            zdo.Set(SoloIdKey, s._soloPlayerId);
            zdo.Set(RunStartedKey, s._runStarted ? 1 : 0);
            // The run start is stored in network time: if network time is 500000 ms and the run
            // began 30 seconds ago by Time.time, 470000 is written.
            zdo.Set(RunStartKey, NowMs() - (long)((Time.time - s._runStartTime) * 1000f));
            zdo.Set(OwnerKey, s.OwnerPlayerId);
            zdo.Set(PartnerKey, s.PartnerPeerId);
            zdo.Set(TierKey, s.TierId ?? "");
            zdo.Set(EventKey, s.IsEvent ? 1 : 0);
            zdo.Set(ActiveKey, active);
            zdo.Set(WriterKey, ZDOMan.GetSessionID());
            zdo.Set(WriterActiveKey, localWrites ? 1 : 0);
            zdo.Set(StampKey, NowMs());
        }

        /// <summary>TTL 초과 판정 — 스탬프가 있고 StaleSeconds보다 오래되면 stale.</summary>
        internal static bool HasStaleState(ZDO zdo)
        {
            if (zdo == null || ZNet.instance == null)
            {
                return false;
            }
            long stamp = zdo.GetLong(StampKey, 0L);
            // With writes every 2 seconds, 8 seconds without a new stamp means several writes were
            // missed. An unwritten stamp is never stale.
            return stamp != 0L && (NowMs() - stamp) / 1000d > StaleSeconds;
        }

        /// <summary>다른 원정대원이 이 스포너의 진행 상태를 여전히 붙들고 있는지 확인.</summary>
        internal static bool OthersLikelyRemain(ZDO zdo, int slotIndex)
        {
            if (zdo == null || ZNet.instance == null)
            {
                return false;
            }
            long stamp = zdo.GetLong(StampKey, 0L);
            // Allows 6 seconds beyond the staleness limit, so a stamp up to 14 seconds old still
            // counts.
            if (stamp == 0L || (NowMs() - stamp) / 1000d > (StaleSeconds + 6d))
            {
                return false;
            }
            // If this session wrote last, its stored flag says whether it counted itself (default
            // 1). Otherwise the writer is assumed active unless this client was spectating the
            // slot.
            bool writerActive = zdo.GetLong(WriterKey, 0L) == ZDOMan.GetSessionID()
                ? zdo.GetInt(WriterActiveKey, 1) == 1
                : !Rift.Session.SpectateController.WasSpectating(slotIndex);
            // For example, 2 active with the writer counted leaves 1 other, so the result is true;
            // 1 active with the writer counted leaves 0, so it is false.
            int others = zdo.GetInt(ActiveKey, 0) - (writerActive ? 1 : 0);
            return others >= 1;
        }

        /// <summary>이임 인수 — ZDO의 진행 상태/소유를 스포너에 복원.</summary>
        internal static bool TryApply(FloorWaveSpawner s)
        {
            ZNetView nview = s.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null || zdo.GetLong(StampKey, 0L) == 0L)
            {
                return false;
            }
            // Missing keys keep the spawner's current owner, partner and event values, and an
            // empty tier keeps the current tier.
            s.OwnerPlayerId = zdo.GetLong(OwnerKey, s.OwnerPlayerId);
            s.PartnerPeerId = zdo.GetLong(PartnerKey, s.PartnerPeerId);
            s.IsEvent = zdo.GetInt(EventKey, s.IsEvent ? 1 : 0) == 1;
            string tier = zdo.GetString(TierKey, "");
            if (tier.Length > 0)
            {
                s.TierId = tier;
            }
            s._solo = zdo.GetInt(SoloKey, 0) == 1;
            s._soloPlayerId = zdo.GetLong(SoloIdKey, 0L);
            // Reverses the conversion in TickWrite: a stored start 30 seconds before network now
            // becomes Time.time minus 30. Without a stored start, the age is 0.
            double age = (NowMs() - zdo.GetLong(RunStartKey, NowMs())) / 1000d;
            s.RestoreProgress(
                zdo.GetInt(FloorKey, -1),
                zdo.GetLong(MaskKey, 0L),
                zdo.GetFloat(ElapsedKey, 0f),
                zdo.GetInt(WaitKey, 1) == 1,
                zdo.GetInt(PendingKey, 0),
                zdo.GetInt(BossKilledKey, 0) == 1,
                zdo.GetInt(RunStartedKey, 0) == 1,
                Time.time - (float)age);
            Plugin.Log.LogInfo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "[Rift] 빌더 인수 - 진행 상태 복원: 층={0} 대기={1} 경과={2:0}s 생존몹={3}",
                zdo.GetInt(FloorKey, -1), zdo.GetInt(WaitKey, 1), zdo.GetFloat(ElapsedKey, 0f), s.AliveCount));
            return true;
        }
    }
}
