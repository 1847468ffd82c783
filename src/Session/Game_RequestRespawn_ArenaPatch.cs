/*
 * Harmony prefix on Game.RequestRespawn that replaces the requested delay with the configured
 * arena respawn delay. It only does so for a respawn after death, when not spectating, and when
 * the local player is recorded as inside an arena.
 */
using HarmonyLib;

namespace Rift.Session
{
    [HarmonyPatch(typeof(Game), "RequestRespawn")]
    internal static class Game_RequestRespawn_ArenaPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ref float delay, bool afterDeath)
        {
            if (!afterDeath)
            {
                return;
            }

            // 관전 중에는 리스폰 지연을 바꾸지 않는다
            if (SpectateController.IsSpectating)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || !ArenaDeathState.IsInArena(player.GetPlayerID()))
            {
                return;
            }

            // 아레나 전용 리스폰 지연으로 자동 리스폰
            delay = (float)Plugin.Global.Lives.RespawnDelaySeconds;
        }
    }
}
