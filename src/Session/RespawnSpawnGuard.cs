/*
 * Ensure acts only for the local player, and only when an arena position is stored for them. It
 * tests two conditions: the custom spawn must lie within 1 unit of that position, and some Bed
 * must stand within 5 units of it. When either fails, it spawns a bed if one is missing, hands the
 * bed to the slot's lifecycle, and points the spawn at the arena.
 */
using Rift.Arena;
using UnityEngine;

namespace Rift.Session;

// 사망 시 부활지점이 아레나를 가리키고 그 근처에 침대가 있는지 확인한다.
// 아니면 침대를 만들고 부활지점을 아레나로 맞춘다.
internal static class RespawnSpawnGuard
{
    private const float BedSearchRadius = 5f;

    internal static void Ensure(Player player)
    {
        if (player == null || player != Player.m_localPlayer || Game.instance == null)
        {
            return;
        }

        long pid = player.GetPlayerID();
        if (!ArenaDeathState.TryGetArenaPosition(pid, out Vector3 arenaPos))
        {
            return;
        }

        PlayerProfile profile = Game.instance.GetPlayerProfile();
        bool hasSpawn = profile.HaveCustomSpawnPoint();
        // The squared distance is compared with 1, so the tolerance is 1 unit: a spawn 0.8 away
        // counts as the arena, one 1.2 away does not.
        bool spawnIsArena = hasSpawn && (profile.GetCustomSpawnPoint() - arenaPos).sqrMagnitude < 1.0f;
        bool hasBed = HasBedNear(arenaPos);

        if (spawnIsArena && hasBed)
        {
            return; // 정상: 침대+부활지점 모두 있음
        }

        Plugin.Log.LogWarning($"[Rift] 사망 시 부활지점 보정: 부활지점={(hasSpawn ? profile.GetCustomSpawnPoint().ToString() : "없음")} 아레나={arenaPos} 침대 있음={hasBed}");

        if (!hasBed)
        {
            // SpawnFor already sets the spawn. The later SetCustomSpawnPoint covers the case where
            // the bed existed and only the spawn was wrong.
            GameObject bed = RiftBedPrefab.SpawnFor(player, arenaPos);
            if (bed != null &&
                ArenaDeathState.TryGetSlotIndex(pid, out int slot) &&
                ArenaSpawnCoordinator.TryGetLifecycle(slot, out ArenaLifecycleComponent lifecycle) &&
                lifecycle != null)
            {
                // The bed is registered only when a slot and a non-null lifecycle are both found;
                // otherwise it is placed but not registered.
                lifecycle.RegisterAuxObject(bed);
            }
        }

        profile.SetCustomSpawnPoint(arenaPos);
    }

    private static bool HasBedNear(Vector3 pos)
    {
        // Scans every Bed in the scene, not just the player's own.
        foreach (Bed bed in UnityEngine.Object.FindObjectsOfType<Bed>())
        {
            if (bed != null && (bed.transform.position - pos).magnitude <= BedSearchRadius)
            {
                return true;
            }
        }
        return false;
    }
}
