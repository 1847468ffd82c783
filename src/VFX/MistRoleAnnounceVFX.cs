/*
 * Shows role-phase announcements to the local player when inside the arena: a coloured flash plus
 * queued text from a single lazily created Announcer. The rounded f selects the role for the
 * chosen message: 1 is tank, 2 is dealer, and any other value is healer. A separate helper caps
 * the local player's health at a fraction of its maximum.
 */
using Rift.Boss;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.VFX
{
    internal static class MistRoleAnnounceVFX
    {
        /// <summary>
        /// Created on first use and reused; Unity's null check recreates it if it was destroyed.
        /// </summary>
        static Announcer _announcer;

        internal static void SetOwnHealthRatio(Vector3 pos, float ratio)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !MistVFX.LocalInArena(pos)) return;
            float max = player.GetMaxHealth();
            float target = max * Mathf.Clamp01(ratio);
            // Health is only lowered. Example: with max 200 and ratio 0.4 the cap is 80, so 150
            // becomes 80 and 50 stays 50.
            if (player.GetHealth() > target) player.SetHealth(target);
        }

        internal static void Event(BossPhaseController owner, int situation, Vector3 pos, float f)
        {
            if (owner == null || !MistVFX.LocalInArena(pos)) return;
            // Example: f = 1.4 rounds to role 1.
            int role = Mathf.RoundToInt(f);
            string key;
            Color color;
            float size = 22f;
            switch (situation)
            {
                case MistPacket.SituationRoleChosen:
                    key = role == 1 ? "rift_role_tank_chosen" : role == 2 ? "rift_role_dealer_chosen" : "rift_role_healer_chosen";
                    color = MistRoleFxCommon.RoleColor(role);
                    size = 14f;
                    break;
                case MistPacket.SituationRoleBattleStart:
                    key = "rift_role_battle_start"; color = new Color(1f, 0.45f, 0.2f, 1f); break;
                case MistPacket.SituationRoleBattleClear:
                    key = "rift_role_battle_clear"; color = new Color(0.5f, 1f, 0.6f, 1f); size = 26f; break;
                case MistPacket.SituationRoleBattleFail:
                    key = "rift_role_battle_fail"; color = new Color(0.6f, 0.1f, 0.1f, 1f); break;
                case MistPacket.SituationRoleHealerWave:
                    key = "rift_role_healer_wave"; color = new Color(0.95f, 0.2f, 0.65f, 1f); break;
                // Unknown situations produce no flash or text.
                default: return;
            }
            MistBoomVFX.Flash(pos, size, color);
            if (_announcer == null)
            {
                var go = new GameObject("Rift_MistRoleAnnounce");
                _announcer = go.AddComponent<Announcer>();
            }
            // The second argument is true only for the clear and fail situations.
            _announcer.Enqueue(RiftMistTexts.Get(key), situation == MistPacket.SituationRoleBattleClear || situation == MistPacket.SituationRoleBattleFail);
        }
    }
}
