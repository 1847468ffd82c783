/*
 * Mirrors a FloorWaveSpawner's run state into its ZDO so another client can take the run over.
 * TickWrite writes at most every two seconds while the arena is uncleared and the run unfinished:
 * progress, flags, solo data, owner, partner, tier, event flag, active player count and writer
 * identity, then a server-time stamp. HasStaleState and OthersLikelyRemain judge that stamp
 * against server time. TryApply loads everything back into a spawner and rebuilds the run start on
 * the local clock. The ZDO also holds a clear hold window and a settled flag.
 */
using System.Collections.Generic;
using Rift.Arena;
using UnityEngine;

namespace Rift.Wave
{
    internal static class SpawnerStateSync
    {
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
        internal const double StaleSeconds = 8d; // 인수 또는 포기 판정 — 갱신 주기의 ~4배
        private const string ClearHoldKey = "Rift_ClearHoldUntil";
        private const string ClearSecondsKey = "Rift_ClearSeconds";
        private const string ClearSettledKey = "Rift_ClearSettled";

        /// <summary>
        /// NowMs expects ZNet.instance to exist; callers check first, and ServerNowMs returns 0
        /// when it is absent.
        /// </summary>
        private static long NowMs() => (long)(ZNet.instance.GetTimeSeconds() * 1000d);
        internal static long ServerNowMs() => ZNet.instance != null ? NowMs() : 0L;
        internal static bool IsSettled(ZDO zdo) => zdo != null && zdo.GetInt(ClearSettledKey, 0) == 1;

        // 정산 완료를 영속 마킹 — 필요하면 소유권을 가져온다.
        internal static void MarkSettled(ZDO zdo)
        {
            if (zdo == null) return;
            // Nothing in this class resets the settled flag to 0.
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(ClearSettledKey, 1);
        }

        // 소유자일 때만 타임스탬프를 현재 서버 시각으로 갱신한다.
        internal static void TouchStamp(ZDO zdo)
        {
            // A non-owner cannot refresh the stamp, so HasStaleState can turn true while it keeps
            // calling.
            if (zdo == null || ZNet.instance == null || !zdo.IsOwner()) return;
            zdo.Set(StampKey, NowMs());
        }

        // 클리어 유예창 조회 — 만료 시각이 기록되어 있으면 true.
        internal static bool TryGetHold(ZDO zdo, out long untilMs, out float clearSeconds)
        {
            untilMs = zdo != null ? zdo.GetLong(ClearHoldKey, 0L) : 0L;
            clearSeconds = zdo != null ? zdo.GetFloat(ClearSecondsKey, 0f) : 0f;
            // A null ZDO gives 0 for both outputs and false.
            return untilMs > 0L;
        }

        internal static void SetHold(ZDO zdo, long untilMs, float clearSeconds)
        {
            if (zdo == null) return;
            // Takes ownership before writing, as MarkSettled and TickWrite do.
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(ClearHoldKey, untilMs);
            zdo.Set(ClearSecondsKey, clearSeconds);
        }

        // 진행 상태를 주기적으로 ZDO에 기록한다 — 활성 인원은 살아 있고 관전 중이 아닌 플레이어만 센다.
        internal static void TickWrite(FloorWaveSpawner s, List<Player> present)
        {
            if (Time.time < s.SyncNext || ZNet.instance == null) return;
            // The next time is set before the remaining checks, so a skipped tick still waits two
            // seconds.
            s.SyncNext = Time.time + WriteIntervalSeconds;
            ArenaLifecycleComponent lc = s.GetComponent<ArenaLifecycleComponent>();
            if (lc == null || lc.IsCleared() || s._finished) return;
            ZNetView nview = s.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null) return;
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());

            int count = 0;
            bool writerActive = false;
            foreach (Player p in present)
            {
                // Dead players and spectators are not counted; writerActive is set only when the
                // local player was counted.
                if (p == null || p.IsDead() || Session.SpectateController.IsSpectator(p)) continue;
                count++;
                if (p == Player.m_localPlayer) writerActive = true;
            }

            zdo.Set(FloorKey, s._floorIndex);
            zdo.Set(MaskKey, s.FiredMask());
            zdo.Set(ElapsedKey, s._activeElapsed);
            zdo.Set(WaitKey, s._waitingStart ? 1 : 0);
            zdo.Set(PendingKey, s._pendingFloor);
            zdo.Set(BossKilledKey, s._bossKilled ? 1 : 0);
            zdo.Set(SoloKey, s._solo ? 1 : 0);
            zdo.Set(SoloIdKey, s._soloPlayerId);
            zdo.Set(RunStartedKey, s._runStarted ? 1 : 0); // 런 시작 여부
            // 경과는 (now - RunStart)로 복원하므로 서버 시각 기준의 런 시작 시각을 저장한다.
            zdo.Set(RunStartKey, NowMs() - (long)((UnityEngine.Time.time - s._runStartTime) * 1000f));
            zdo.Set(OwnerKey, s.OwnerPlayerId);
            zdo.Set(PartnerKey, s.PartnerPeerId);
            zdo.Set(TierKey, s.TierId ?? "");
            zdo.Set(EventKey, s.IsEvent ? 1 : 0); // 이벤트 여부 — 빌더 인수 시 계승
            zdo.Set(ActiveKey, count);
            // Writer session and its active flag let OthersLikelyRemain know whether the stored
            // count included this client.
            zdo.Set(WriterKey, ZDOMan.GetSessionID());
            zdo.Set(WriterActiveKey, writerActive ? 1 : 0);
            // The stamp is written last, after the whole state.
            zdo.Set(StampKey, NowMs());
        }

        // 기록된 타임스탬프를 서버의 현재 시각과 비교해 StaleSeconds를 넘었는지 판정한다.
        internal static bool HasStaleState(ZDO zdo)
        {
            if (zdo == null || ZNet.instance == null) return false;
            long stampMs = zdo.GetLong(StampKey, 0);
            // A zero stamp is never stale; written at 100000 ms and read at 109000 ms gives 9 s,
            // which is past 8.
            return stampMs != 0 && (NowMs() - stampMs) / 1000d > StaleSeconds;
        }

        // 최근(14s 이내) 기록에서 자신을 뺀 활성 인원이 남아 있는지 판정한다.
        // 자신이 작성한 기록이면 작성 당시 자신의 활성 여부를, 아니면 관전 여부를 기준으로 자신을 제외한다.
        internal static bool OthersLikelyRemain(ZDO zdo, int slotIndex)
        {
            if (zdo == null || ZNet.instance == null) return false;
            long stampMs = zdo.GetLong(StampKey, 0);
            // Zero stamps and stamps older than 14 seconds answer false.
            if (stampMs == 0 || (NowMs() - stampMs) / 1000d > 14d) return false;
            bool writerFreeze = zdo.GetLong(WriterKey, 0L) == ZDOMan.GetSessionID()
                ? zdo.GetInt(WriterActiveKey, 1) == 1
                : !Session.SpectateController.WasSpectating(slotIndex);
            // Example: Active 2 written by this session with WActive 1 gives 2 - 1 = 1, so true. A
            // missing WActive counts as 1, and for another writer's record 1 is taken off when
            // this client was not spectating the slot.
            return zdo.GetInt(ActiveKey, 0) - (writerFreeze ? 1 : 0) >= 1;
        }

        // 파티 2인 여부: 파트너가 기록되어 있고 단독 진행이 아닐 때.
        internal static bool IsParty2(ZDO zdo) => zdo != null && zdo.GetLong(PartnerKey, 0L) != 0L && zdo.GetInt(SoloKey, 0) != 1;

        // 저장된 티어 식별자가 있으면 스포너에 복원한다.
        internal static void ApplyTier(FloorWaveSpawner s)
        {
            ZNetView nview = s.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null) return;
            string tier = zdo.GetString(TierKey, "");
            // An empty stored tier leaves the spawner's TierId unchanged.
            if (tier.Length > 0) s.TierId = tier;
        }

        // 저장된 진행 상태로 스포너를 복원한다.
        internal static bool TryApply(FloorWaveSpawner s)
        {
            ZNetView nview = s.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null) return false;
            long stampMs = zdo.GetLong(StampKey, 0);
            // A zero stamp means no state was written, so the spawner keeps its own state and
            // false is returned.
            if (stampMs == 0) return false;

            // Owner, partner and event fall back to the spawner's current values, while the solo
            // fields fall back to false and 0.
            s.OwnerPlayerId = zdo.GetLong(OwnerKey, s.OwnerPlayerId);
            s.PartnerPeerId = zdo.GetLong(PartnerKey, s.PartnerPeerId);
            s.IsEvent = zdo.GetInt(EventKey, s.IsEvent ? 1 : 0) == 1;
            string tier = zdo.GetString(TierKey, "");
            if (tier.Length > 0) s.TierId = tier;
            s._solo = zdo.GetInt(SoloKey, 0) == 1;
            s._soloPlayerId = zdo.GetLong(SoloIdKey, 0L);

            long nowMs = NowMs();
            // Example: run start 780000 at server 800000 gives 20 s, so the local start becomes
            // Time.time minus 20; a missing key gives 0 s.
            double elapsedSeconds = (nowMs - zdo.GetLong(RunStartKey, nowMs)) / 1000d;
            s.RestoreProgress(
                zdo.GetInt(FloorKey, -1),
                zdo.GetLong(MaskKey, 0L),
                zdo.GetFloat(ElapsedKey, 0f),
                zdo.GetInt(WaitKey, 1) == 1,
                zdo.GetInt(PendingKey, 0),
                zdo.GetInt(BossKilledKey, 0) == 1,
                zdo.GetInt(RunStartedKey, 0) == 1,
                Time.time - (float)elapsedSeconds);
            Plugin.Log.LogInfo($"[Rift] 빌더 인수 - 진행 상태 복원: 층={zdo.GetInt(FloorKey, -1)} 대기={zdo.GetInt(WaitKey, 1)} 경과={zdo.GetFloat(ElapsedKey, 0f):0}s 생존몹={s.AliveCount}");
            return true;
        }
    }
}
