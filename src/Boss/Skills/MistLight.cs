/*
 * Keeps the timed circular light zones used by a mist boss skill and spawns mist minions.
 * MistLightState stores each light as a struct with a position, radius, expiry time and taken
 * flag. Players can be tested against the live lights, and each light can be claimed by at most
 * one position. MistMinionSpawn places a prefab on the arena floor, scales its level, tags it as a
 * rift monster, and wakes its AI against the nearest player.
 */
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal class MistLightState
    {
        /// <summary>
        /// Value type: changes made to an element read from _lights are lost unless the copy is
        /// written back to the list.
        /// </summary>
        internal struct Light
        {
            internal int Id;
            internal Vector3 Pos;
            internal float Radius;
            /// <summary>
            /// Absolute expiry time on the same clock as Time.time; a light counts as live only
            /// while Until is greater than now.
            /// </summary>
            internal float Until;
            internal bool Taken;
        }

        private readonly List<Light> _lights = new List<Light>();
        /// <summary>
        /// Vertical tolerance for zone tests; a position more than 3 units above or below a light's
        /// centre is outside it, whatever the horizontal distance.
        /// </summary>
        private const float HeightRange = 3f;

        internal IReadOnlyList<Light> All
        {
            get { return _lights; }
        }

        internal int Count
        {
            get { return _lights.Count; }
        }

        internal void Add(int id, Vector3 pos, float radius, float until)
        {
            // Expired lights are pruned only here, so the list shrinks only when a new light is
            // added. Add does not check for an existing id, so duplicate ids can coexist.
            _lights.RemoveAll(l => l.Until <= Time.time);
            _lights.Add(new Light { Id = id, Pos = pos, Radius = radius, Until = until });
        }

        /// <summary>
        /// Sets the expiry of every light with this id, duplicates included. An unknown id does
        /// nothing.
        /// </summary>
        internal void Extend(int id, float until)
        {
            for (int i = 0; i < _lights.Count; i++)
            {
                if (_lights[i].Id != id) continue;
                Light light = _lights[i];
                light.Until = until;
                _lights[i] = light;
            }
        }

        internal void Remove(int id)
        {
            _lights.RemoveAll(l => l.Id == id);
        }

        internal void Clear()
        {
            _lights.Clear();
        }

        /// <summary>
        /// Claims the first live, unclaimed light that contains pos, in insertion order. With two
        /// overlapping lights, the earlier one is taken and the later stays free. Returns false
        /// with lightId 0 when none qualifies.
        /// </summary>
        internal bool TryClaim(Vector3 pos, float now, out int lightId)
        {
            lightId = 0;
            for (int i = 0; i < _lights.Count; i++)
            {
                Light light = _lights[i];
                if (light.Taken || light.Until <= now) continue;
                if (Mathf.Abs(pos.y - light.Pos.y) > HeightRange) continue;
                if (SwampSkillCommon.Horizontal(pos, light.Pos) > light.Radius) continue;
                // Writes the modified copy back so the taken flag sticks; a claimed light is
                // skipped by later claims until it is removed.
                light.Taken = true;
                _lights[i] = light;
                lightId = light.Id;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike TryClaim, this ignores the taken flag, so a claimed light still counts as cover.
        /// </summary>
        internal bool IsInside(Vector3 pos, float now)
        {
            foreach (Light light in _lights)
            {
                if (light.Until <= now) continue;
                if (Mathf.Abs(pos.y - light.Pos.y) > HeightRange) continue;
                if (SwampSkillCommon.Horizontal(pos, light.Pos) <= light.Radius) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Returns null and spawns nothing if the prefab is missing or the arena is already destroyed.
    /// An instance without a Character component is destroyed before returning null.
    /// </summary>
    internal static class MistMinionSpawn
    {
        internal static Character Spawn(GameObject prefab, Character boss, ZNetView nview, ArenaLifecycleComponent arena, int level, Vector3 pos, bool flash, float floorY)
        {
            if (prefab == null) return null;
            if (arena != null && arena.IsDestroyed) return null;

            // The requested height is discarded; the minion is placed half a unit above the
            // resolved floor.
            pos.y = floorY + 0.5f;
            GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
            Character character = go.GetComponent<Character>();
            if (character == null)
            {
                Object.Destroy(go);
                return null;
            }

            int spawnLevel = level;
            // With vanilla scaling on, the world level is added: level 2 in world level 3 spawns
            // at level 5.
            if (Plugin.Global.Spawn.UseVanillaLevelScaling && Game.m_worldLevel > 0) spawnLevel += Game.m_worldLevel;
            character.SetLevel(spawnLevel);
            character.m_group = "rift_monsters";
            Rift.Wave.RiftAllyPatch.Mark(character);

            Rift.Wave.MonsterSizeLock sizeLock = go.AddComponent<Rift.Wave.MonsterSizeLock>();
            sizeLock.Init(prefab.transform.localScale.x, (float)Plugin.Global.Spawn.MaxSizeMultiplier);

            MonsterAI ai = go.GetComponent<MonsterAI>();
            // Searches for a target within twice the arena floor radius, or within 50 units when
            // there is no arena. The AI is alerted only if both the AI and a player are found.
            Player target = Player.GetClosestPlayer(pos, (arena != null ? arena.FloorRadius : 25f) * 2f);
            if (ai != null && target != null)
            {
                ai.Wakeup();
                ai.SetAlerted(true);
                ai.SetTarget(target);
            }

            if (flash && nview != null && nview.IsValid())
                nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt", new object[] { 0, 21, pos, 0f });
            return character;
        }
    }
}
