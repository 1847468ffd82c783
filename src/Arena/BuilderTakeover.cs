/*
 * Lets a member's client take over an arena's waves when no spawner is running. Every 2 seconds
 * Check runs a chain of guards. It needs the arena alive and not cleared, no spawner present, and
 * the local member alive, inside the boundary and marked in the arena. The ZDO must also hold
 * stale spawner state and be owned or claimable. When all pass, Check adds the spawner and ring
 * runner, registers the slot, makes sure a central stone exists, and stops repeating.
 */
using Rift.Session;
using Rift.Wave;
using UnityEngine;

namespace Rift.Arena
{
    /// <summary>주인 없는 아레나의 웨이브를 아레나 안의 멤버 클라이언트가 이어받음.</summary>
    internal class BuilderTakeover : MonoBehaviour
    {
        private const float CheckIntervalSeconds = 2f;

        private ArenaLifecycleComponent _arena;
        private ZNetView _nview;

        private void Start()
        {
            _arena = GetComponent<ArenaLifecycleComponent>();
            _nview = GetComponent<ZNetView>();
            InvokeRepeating(nameof(Check), CheckIntervalSeconds, CheckIntervalSeconds);
        }

        private void Check()
        {
            if (_arena == null || _arena.IsDestroyed) return;
            // 이미 스포너가 있으면 패스
            if (GetComponent<FloorWaveSpawner>() != null) { return; }
            if (_arena.IsCleared()) return;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !_arena.IsMember(player)) return;
            if (!_arena.IsInsideBoundary(player)) return;
            if (!ArenaDeathState.IsInArena(player.GetPlayerID()))
                return;
            ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (zdo == null || !SpawnerStateSync.HasStaleState(zdo)) return;
            // A ZDO owned by another session is left alone; only an ownerless ZDO is claimed for
            // this session.
            if (!zdo.IsOwner())
            {
                if (zdo.HasOwner()) return;
                zdo.SetOwner(ZDOMan.GetSessionID());
            }
            FloorWaveSpawner takeover = gameObject.AddComponent<FloorWaveSpawner>();
            takeover.ArenaRadius = _arena.FloorRadius;
            takeover.Shape = _arena.Shape;
            takeover.TierId = _arena.EventTierId();
            takeover.IsEvent = _arena.IsEvent();
            // The takeover spawner receives the arena's shape, tier and event flag, but no owner
            // id.
            takeover.TakeoverPending = true;
            if (GetComponent<FloorRingWaveRunner>() == null)
                gameObject.AddComponent<FloorRingWaveRunner>();
            ArenaSpawnCoordinator.RegisterBuilt(_arena.SlotIndex, _arena);
            Plugin.Log.LogWarning($"[Rift] 빌더 인수 시작: slot={_arena.SlotIndex} 이벤트={takeover.IsEvent} 인수자={player.GetPlayerName()}");
            EnsureGuideStone();
            CancelInvoke(nameof(Check));
        }

        private void EnsureGuideStone()
        {
            foreach (RiftGuideStone existing in FindObjectsOfType<RiftGuideStone>())
            {
                if (existing == null || existing.IsAltarStone) continue; // Rift_EntryAltar도 'RiftGuideStone'이라 필터
                Vector3 offset = existing.transform.position - transform.position;
                // A non-altar guide stone inside the arena shape and within 10 units vertically
                // counts as the central stone, so no new stone is spawned.
                if (_arena.Shape.Contains(new Vector2(offset.x, offset.z), 0f) && Mathf.Abs(offset.y) <= 10f) return;
            }

            string tierId = _arena.EventTierId();
            Player localPlayer = Player.m_localPlayer;
            // When the arena has no event tier, the local player's recorded tier id is used for
            // the stone.
            if (string.IsNullOrEmpty(tierId) && localPlayer != null)
                ArenaDeathState.TryGetTierId(localPlayer.GetPlayerID(), out tierId);
            GameObject stone = ArenaSpawnCoordinator.SpawnAbandonStone(transform.position, tierId);
            if (stone != null)
            {
                _arena.RegisterAuxObject(stone);
                if (_arena.SupportsContinuation()) RiftPersist.Keep(stone);
            }
            Plugin.Log.LogWarning($"[Rift] 중앙 비석이 없어 다시 생성: slot={_arena.SlotIndex} 티어={tierId}");
        }
    }
}
