using Rift.Arena;
using UnityEngine;

namespace Rift.Boss.Skills;

/// <summary>
/// Spawns one of the mist boss's minions: levelled, in the fight's monster group,
/// size-locked and set on the nearest player.
/// </summary>
internal static class MistMinionSpawn
{
    /// <summary>The spawn level, plus the world level when vanilla level scaling is on.</summary>
    internal static int EffectiveLevel(int level)
    {
        int eff = level;
        // World level adds to the level only when vanilla level scaling is on.
        if (Plugin.Global.Spawn.UseVanillaLevelScaling && Game.m_worldLevel > 0)
            eff += Game.m_worldLevel;
        return eff;
    }

    /// <summary>Max health a monster of this prefab gets at the given level.</summary>
    internal static float MaxHealthOf(GameObject prefab, int level)
    {
        var character = prefab != null ? prefab.GetComponent<Character>() : null;
        return character != null ? MaxHealthOf(character.m_health, level) : 0f;
    }

    internal static float MaxHealthOf(float baseHealth, int level)
    {
        float h = baseHealth;
        if (Game.m_worldLevel > 0 && Game.instance != null)
            h *= Game.m_worldLevel * Game.instance.m_worldLevelEnemyHPMultiplier;
        return h * EffectiveLevel(level);
    }

    internal static Character Spawn(GameObject prefab, Character boss, ZNetView nview,
        ArenaLifecycleComponent arena, int level, Vector3 pos, bool flash, float floorY)
    {
        // Each failure path returns null before anything is instantiated, except a prefab without
        // a Character, which is destroyed right away.
        if (prefab == null) return null;
        if (arena != null && arena.IsDestroyed) return null;
        if (AshHolyBlock.IsBlocked(boss, prefab.name)) return null;
        // Stand on the given surface plane.
        pos.y = floorY + 0.5f;
        var obj = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
        var monster = obj.GetComponent<Character>();
        if (monster == null)
        {
            UnityEngine.Object.Destroy(obj);
            return null;
        }
        monster.SetLevel(EffectiveLevel(level));
        monster.m_group = "rift_monsters";
        // Marked as one of the fight's monsters.
        Rift.Wave.RiftAllyPatch.Mark(monster);
        // Cap its size growth at the configured maximum.
        obj.AddComponent<Rift.Wave.MonsterSizeLock>().Init(
            prefab.transform.localScale.x, (float)Plugin.Global.Spawn.MaxSizeMultiplier);
        // Wake the AI and set the nearest player as its target.
        var ai = obj.GetComponent<MonsterAI>();
        // Searches up to twice the floor radius (50 without an arena). With no player found, the
        // AI is not woken.
        var near = Player.GetClosestPlayer(pos, (arena != null ? arena.FloorRadius : 25f) * 2f);
        if (ai != null && near != null)
        {
            ai.Wakeup();
            ai.SetAlerted(true);
            ai.SetTarget(near);
        }
        if (flash && nview != null && nview.IsValid())
            nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt", 0, 21, pos, 0f);
        return monster;
    }
}
