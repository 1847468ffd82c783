/*
 * Stores two rift session records in Player.m_customData: the pre-entry return position and the
 * spawn point that existed before entry. Saves and clears only touch the local player's data and
 * silently do nothing for any other ID. Loads read from whichever Player is passed. Positions are
 * written as invariant-culture "x;y;z" text, so they parse back the same under any locale.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Rift.Session
{
    /// <summary>
    /// 로그아웃/강제종료 후 재접속에 필요한 세션 상태를 캐릭터 데이터(Player.m_customData)에 보관한다.
    /// 메모리 사전만 쓰면 프로세스 재시작 때 사라지기 때문이다.
    /// </summary>
    internal static class RiftSessionPersistence
    {
        private const string ReturnKey = "Rift_ReturnPos";
        private const string SpawnKey = "Rift_PrevSpawn";

        // 로컬 플레이어의 데이터에만 기록한다.
        private static Dictionary<string, string> LocalData(long playerId)
        {
            Player local = Player.m_localPlayer;
            return local != null && local.GetPlayerID() == playerId ? local.m_customData : null;
        }

        internal static bool InRiftBand(Vector3 position)
        {
            // The band is strictly above 60% of the configured arena altitude and below 4000.
            // Example: with altitude 1000, y=700 is inside and y=500 is not.
            return position.y > Plugin.Global.Arena.Altitude * 0.6f && position.y < 4000f;
        }

        internal static void SaveReturn(long playerId, Vector3 position)
        {
            Dictionary<string, string> data = LocalData(playerId);
            if (data != null)
            {
                data[ReturnKey] = Format(position);
            }
        }

        internal static void SaveSpawn(long playerId, bool hadCustomSpawn, Vector3 spawnPoint)
        {
            Dictionary<string, string> data = LocalData(playerId);
            if (data == null)
            {
                return;
            }
            // The record is "0" when there was no custom spawn, or "1;" followed by the position
            // when there was one.
            data[SpawnKey] = hadCustomSpawn
                ? "1;" + Format(spawnPoint)
                : "0";
        }

        internal static void ClearReturn(long playerId)
        {
            LocalData(playerId)?.Remove(ReturnKey);
        }

        internal static void ClearSpawn(long playerId)
        {
            LocalData(playerId)?.Remove(SpawnKey);
        }

        internal static bool TryLoadReturn(Player player, out Vector3 position)
        {
            position = Vector3.zero;
            return player != null
                && player.m_customData != null
                && player.m_customData.TryGetValue(ReturnKey, out string raw)
                && TryParse(raw, out position);
        }

        internal static bool TryLoadSpawn(Player player, out bool hadCustomSpawn, out Vector3 spawnPoint)
        {
            hadCustomSpawn = false;
            spawnPoint = Vector3.zero;
            if (player == null || player.m_customData == null || !player.m_customData.TryGetValue(SpawnKey, out string raw))
            {
                return false;
            }
            // "0" is a valid record meaning no custom spawn existed, so this returns true with
            // hadCustomSpawn false, and callers then clear the profile's spawn.
            if (raw == "0")
            {
                return true;
            }
            if (!raw.StartsWith("1;"))
            {
                return false;
            }
            // A "1;" record whose position fails to parse returns false, which callers handle the
            // same as having no record at all.
            hadCustomSpawn = TryParse(raw.Substring(2), out spawnPoint);
            return hadCustomSpawn;
        }

        private static string Format(Vector3 v) =>
            string.Format(CultureInfo.InvariantCulture, "{0};{1};{2}", v.x, v.y, v.z);

        private static bool TryParse(string text, out Vector3 v)
        {
            v = Vector3.zero;
            string[] parts = text.Split(';');
            // Exactly three parts are required, so a value with a missing or extra separator is
            // rejected as a whole.
            return parts.Length == 3
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out v.x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v.y)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out v.z);
        }
    }
}
