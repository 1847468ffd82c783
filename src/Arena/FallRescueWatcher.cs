using Rift.Session;
using UnityEngine;

namespace Rift.Arena
{
    /// <summary>
    /// Watches the local player for a fall out of the arena, below the arena's snapshot
    /// height inside the rift band. It then decides what happens next:
    ///  - the player is still in respawn grace and no arena instance is loaded: the player is held above the arena;
    ///  - lives are left and no arena instance is loaded: the player is returned to the ground;
    ///  - lives are left and the instance is live: the player is put back inside it, with no life spent;
    ///  - otherwise: the run fails and the player goes to the return point or home.
    /// </summary>
    internal class FallRescueWatcher : MonoBehaviour
    {
        /// <summary>
        /// A fall counts once the player is more than 20m below the arena's snapshot height. For
        /// example, an arena at y=500 triggers below y=480.
        /// </summary>
        internal const float FallDepth = 20f;
        private const float CheckIntervalSeconds = 0.3f;
        private const float CooldownSeconds = 2f;

        // Distance kept inside the arena shape's edge when a rescued player is put back.
        private const float ReturnInset = 3f;
        private const float RescueInvulnSeconds = 15f;

        private static FallRescueWatcher _instance;
        private float _nextCheck;
        /// <summary>
        /// Starts far in the past, so the first rescue is never held back by the 2s cooldown.
        /// </summary>
        private float _lastFix = -1000f;

        internal static void EnsureExists()
        {
            // Only one watcher exists. DontDestroyOnLoad keeps it alive across scene loads.
            if (_instance != null) return;

            var go = new GameObject("Rift_FallRescueWatcher");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<FallRescueWatcher>();
        }

        private void Update()
        {
            // The fall check runs about every 0.3s instead of every frame.
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckIntervalSeconds;

            var player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting()) return;

            var playerId = player.GetPlayerID();
            if (!ArenaDeathState.IsInArena(playerId) || !ArenaDeathState.TryGetArenaPosition(playerId, out var arenaPos)) return;

            // This runs before the cooldown, so an expired ground wait is handled on every check.
            if (ArenaReturnRescue.ExpireGroundWait(player)) return;

            // Only restoring the player out of the void is rate-limited.
            if (Time.time - _lastFix < CooldownSeconds) return;

            var pos = player.transform.position;
            if (pos.y >= arenaPos.y - FallDepth) return;
            if (!RiftSessionPersistence.InRiftBand(pos)) return;

            ArenaLifecycleComponent knownInstance = null;
            var hasKnownInstance =
                ArenaDeathState.TryGetSlotIndex(playerId, out var ownedSlotIndex)
                && ArenaSpawnCoordinator.TryGetLifecycle(ownedSlotIndex, out knownInstance)
                && knownInstance != null && !knownInstance.IsDestroyed;

            // A cleared arena or a pending rejoin is left to the instance. No rescue or failure
            // happens here.
            if (hasKnownInstance && (knownInstance.IsCleared() || knownInstance.HasPendingRejoin(playerId)))
                return;

            ArenaDeathState.TryGetDeathCount(playerId, out var deathCount);
            var maxDeaths = ArenaDeathState.MaxDeathsFor(playerId);
            var withinLives = deathCount < maxDeaths;

            // The cooldown is stamped before branching, so every outcome below, failure included,
            // is rate-limited.
            _lastFix = Time.time;

            // Just respawned and the arena is not loaded yet: hold the player above the arena.
            if (!hasKnownInstance && withinLives && ArenaDeathState.InRespawnGrace(playerId))
            {
                Plugin.Log.LogWarning($"[Rift] 부활 직후 아레나 로딩 대기 — 실패 처리 보류, 아레나 위에 고정: 플레이어={pos} {ArenaDiagnostics.Describe(ownedSlotIndex, arenaPos)}");
                ArenaRespawnInvulnerability.PlaceAt(player, ArenaRespawnInvulnerability.SafePosition(arenaPos));
                // Protection is not restarted if a previous one is still attached.
                if (player.GetComponent<ArenaEntryProtection>() == null)
                    ArenaEntryProtection.Begin(player, arenaPos, RescueInvulnSeconds);
                return;
            }

            if (!hasKnownInstance && withinLives)
            {
                ArenaReturnRescue.ReturnToGround(player, arenaPos, deathCount, maxDeaths);
                return;
            }

            // Lives left and the arena is live: put the player back inside it without spending a life.
            if (withinLives && hasKnownInstance)
            {
                var arenaCenter = knownInstance.transform.position;
                var offset = new Vector2(pos.x - arenaCenter.x, pos.z - arenaCenter.z);
                // The horizontal offset uses Vector2.y for world z. Clamp pulls it 3m inside the
                // shape's edge.
                offset = knownInstance.Shape.Clamp(offset, ReturnInset);
                var rescuePos = ArenaEntryHeight.Rescue(
                    arenaCenter,
                    ArenaRespawnInvulnerability.SafePosition(new Vector3(arenaCenter.x + offset.x, arenaCenter.y, arenaCenter.z + offset.y)));
                Plugin.Log.LogWarning($"[Rift] 낙하 구제(목숨 소모 없음): 플레이어={pos} 아레나={arenaCenter} 목숨 {deathCount}/{maxDeaths}");
                ArenaRespawnInvulnerability.PlaceAt(player, rescuePos);
                ArenaEntryProtection.Begin(player, arenaCenter, RescueInvulnSeconds);
                return;
            }

            // Out of lives: the run fails.
            var hasReturnPos = ReturnPositionRegistry.TryGet(playerId, out var preArenaPos);
            Plugin.Log.LogWarning($"[Rift] 낙하 감지 — 진입 전 위치로 귀환: 플레이어={pos} 아레나={arenaPos} 목숨 {deathCount}/{maxDeaths} 아레나인스턴스={(hasKnownInstance ? "있음" : "없음")} 귀환위치={(hasReturnPos ? preArenaPos.ToString() : "없음")} {ArenaDiagnostics.Describe(ownedSlotIndex, arenaPos)}");
            // The failure route depends on what is known. A live instance with a return point
            // handles the exit, a return point alone fails locally, and with neither the player is
            // cleared and evicted home.
            if (hasKnownInstance && hasReturnPos)
            {
                knownInstance.HandleMemberExit(player, "Rift failed — fell out of the arena.", "낙하 이탈");
            }
            else if (hasReturnPos)
            {
                ArenaLifecycleComponent.FailLocalPlayer(player);
            }
            else
            {
                ArenaDeathState.RestoreOriginalSpawnPoint(playerId);
                ArenaDeathState.Clear(playerId);
                player.StartCoroutine(Player_OnSpawned_RiftReconnectPatch.Evict(player, Game.instance.GetPlayerProfile().GetHomePoint()));
            }
        }
    }
}
