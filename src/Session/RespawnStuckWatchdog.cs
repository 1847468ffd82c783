/*
 * A single hidden component, kept across scene loads, is created on the first Begin and reused
 * afterwards. Each Begin resets the watched player id, the death time and the diagnostic schedule,
 * and re-enables the component. While enabled, Update turns itself off as soon as the local player
 * is alive or the arena state is gone. From 20 s after death it logs spawn diagnostics every 5 s.
 * Past the threshold it restores the original spawn, clears the arena and return records, and
 * stops.
 */
using Rift.Arena;
using UnityEngine;

namespace Rift.Session;

// 사망 후 일정 시간이 지나도 부활하지 못하면(검은 화면에서 정지) 감시자가
// 원래 부활지점으로 되돌리고 균열 상태를 정리한다.
internal class RespawnStuckWatchdog : MonoBehaviour
{
    private const float StuckSeconds = 60f;
    private const float DiagStartSeconds = 20f;
    private const float DiagIntervalSeconds = 5f;

    /// <summary>
    /// One shared instance watches one player id at a time; the last Begin wins.
    /// </summary>
    private static RespawnStuckWatchdog _instance;

    private long _playerId;
    private float _deathTime;
    private float _nextDiag;

    internal static void Begin(long playerId)
    {
        if (_instance == null)
        {
            var host = new GameObject("RiftRespawnStuckWatchdog");
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<RespawnStuckWatchdog>();
        }
        _instance._playerId = playerId;
        _instance._deathTime = Time.time;
        _instance._nextDiag = Time.time + DiagStartSeconds;
        _instance.enabled = true;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        // 살아 있거나 균열 상태가 이미 정리됐으면 감시를 끈다.
        if (player != null && !player.IsDead())
        {
            enabled = false;
            return;
        }
        if (!ArenaDeathState.IsInArena(_playerId))
        {
            enabled = false;
            return;
        }

        // The threshold is the larger of 60 and the respawn delay plus 30. The delay counts as 10
        // when the config is missing: 10 + 30 = 40 gives 60 s, while a delay of 45 gives 75 s.
        float elapsed = Time.time - _deathTime;

        // 부활 유예 설정 + 30초와 60초 중 큰 값을 임계로 잡는다.
        float stuckThreshold = Mathf.Max(StuckSeconds,
            (float)(Plugin.Global?.Lives?.RespawnDelaySeconds ?? 10) + 30f);
        // 정체 진단: 복구 전에 부활지점 상태를 남겨 둔다.
        if (elapsed >= DiagStartSeconds && Time.time >= _nextDiag)
        {
            // The next slot is scheduled before logging, which keeps the 5 s spacing.
            _nextDiag = Time.time + DiagIntervalSeconds;
            LogDiagnostics(elapsed);
        }
        if (elapsed < stuckThreshold)
        {
            return;
        }

        Plugin.Log.LogWarning($"[Rift] 부활 대기 {elapsed:0}초 초과(검은 화면 의심) — 원래 부활지점으로 복구하고 균열에서 이탈 처리");
        LogDiagnostics(elapsed);
        // The spawn is restored before the arena state and return position are cleared.
        ArenaDeathState.RestoreOriginalSpawnPoint(_playerId);
        ArenaDeathState.Clear(_playerId);
        ReturnPositionRegistry.Clear(_playerId);
        // The recovery runs once; a new Begin is needed to watch again.
        enabled = false;
    }

    private static void LogDiagnostics(float elapsed)
    {
        string spawnAreaReady = "?";
        string spawnLoaded = "?";
        string spawn = "?";
        // The fields stay "?" when the game or the zone systems are not available, and the spawn
        // reads "없음" when there is no custom spawn.
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile != null && profile.HaveCustomSpawnPoint())
        {
            Vector3 p = profile.GetCustomSpawnPoint();
            spawn = p.ToString();
            if (ZNetScene.instance != null)
            {
                spawnAreaReady = ZNetScene.instance.IsAreaReady(p).ToString();
            }
            if (ZoneSystem.instance != null)
            {
                spawnLoaded = ZoneSystem.instance.IsZoneLoaded(p).ToString();
            }
        }
        else
        {
            spawn = "없음";
        }
        Plugin.Log.LogWarning($"[Rift] 부활 대기 진단: 경과={elapsed:0}s 커스텀부활지점={spawn} 영역준비={spawnAreaReady} 존로드={spawnLoaded}");
    }
}
