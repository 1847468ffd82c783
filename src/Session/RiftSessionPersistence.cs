/*
 * Stores rift session state as strings in the local player's custom data: return position,
 * pre-entry spawn, failure counts per tier and mode, and a death count tied to one rift key.
 * Writes and clears go through LocalData, which returns the dictionary only when the id matches
 * the current local player, so calls for any other id do nothing. TryLoadReturn and TryLoadSpawn
 * instead read from the Player passed in. Vectors are written as three invariant-culture floats
 * separated by ';'.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Rift.Session;

internal static class RiftSessionPersistence
{
    private const string ReturnKey = "Rift_ReturnPos";
    private const string SpawnKey = "Rift_PrevSpawn";
    private const string DeathsKey = "Rift_Deaths";

    /// <summary>
    /// Returns null when there is no local player or the id belongs to someone else.
    /// </summary>
    private static Dictionary<string, string> LocalData(long playerId)
    {
        Player p = Player.m_localPlayer;
        return p != null && p.GetPlayerID() == playerId ? p.m_customData : null;
    }

    // 균열 고도 범위(아레나 고도의 60% 초과, 4000 미만)에 있는지 판정한다.
    internal static bool InRiftBand(Vector3 position) => position.y > (float)Plugin.Global.Arena.Altitude * 0.6f && position.y < 4000f;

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
        if (data != null)
        {
            // The spawn record is "0" when there was no custom spawn, otherwise "1;x;y;z".
            data[SpawnKey] = hadCustomSpawn ? $"1;{Format(spawnPoint)}" : "0";
        }
    }

    // 실패 누적은 tier·모드별로 캐릭터 데이터에 저장한다.
    internal static int GetFails(long playerId, string tierId, bool duo)
    {
        Dictionary<string, string> data = LocalData(playerId);
        // Missing, non-numeric, zero or negative values all count as 0.
        return data != null && data.TryGetValue(FailKey(tierId, duo), out string raw)
            && int.TryParse(raw, out int n) && n > 0 ? n : 0;
    }

    internal static void AddFail(long playerId, string tierId, bool duo)
    {
        Dictionary<string, string> data = LocalData(playerId);
        if (data != null)
        {
            // A missing count becomes 1; each call adds one to the stored value.
            data[FailKey(tierId, duo)] = (GetFails(playerId, tierId, duo) + 1).ToString(CultureInfo.InvariantCulture);
        }
    }

    internal static void ResetFails(long playerId, string tierId, bool duo)
    {
        LocalData(playerId)?.Remove(FailKey(tierId, duo));
    }

    private static string FailKey(string tierId, bool duo) => (duo ? "Rift_FailDuo_" : "Rift_Fail_") + tierId;

    internal static void SaveDeaths(long playerId, string riftKey, int count)
    {
        Dictionary<string, string> data = LocalData(playerId);
        if (data != null && !string.IsNullOrEmpty(riftKey))
        {
            // Stored as "key|count" in a single slot, so saving for a new rift key overwrites the
            // old one.
            data[DeathsKey] = $"{riftKey}|{count.ToString(CultureInfo.InvariantCulture)}";
        }
    }

    internal static bool TryLoadDeaths(long playerId, string riftKey, out int count)
    {
        count = 0;
        Dictionary<string, string> data = LocalData(playerId);
        if (data == null || string.IsNullOrEmpty(riftKey) || !data.TryGetValue(DeathsKey, out string raw))
        {
            return false;
        }
        // 키에 '|'가 들어가도 되도록 마지막 '|'로 자른다.
        int sep = raw.LastIndexOf('|');
        // Example: "a|b|3" splits at the last '|' into key "a|b" and count 3. sep > 0 rejects an
        // empty key, and a count of 0 returns false.
        return sep > 0 && raw.Substring(0, sep) == riftKey
            && int.TryParse(raw.Substring(sep + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && count > 0;
    }

    internal static void ClearDeaths(long playerId)
    {
        LocalData(playerId)?.Remove(DeathsKey);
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
        return player != null && player.m_customData != null
            && player.m_customData.TryGetValue(ReturnKey, out string raw)
            && TryParse(raw, out position);
    }

    internal static bool TryLoadSpawn(Player player, out bool hadCustomSpawn, out Vector3 spawnPoint)
    {
        hadCustomSpawn = false;
        spawnPoint = Vector3.zero;
        if (player == null || player.m_customData == null
            || !player.m_customData.TryGetValue(SpawnKey, out string raw))
        {
            return false;
        }
        // "0" returns true with hadCustomSpawn false: a record exists, but there was no spawn
        // before entry.
        if (raw == "0")
        {
            return true;
        }
        // Any other format is treated as no record.
        if (!raw.StartsWith("1;"))
        {
            return false;
        }
        // Bad coordinates after "1;" make the whole load return false.
        hadCustomSpawn = TryParse(raw.Substring(2), out spawnPoint);
        return hadCustomSpawn;
    }

    private static string Format(Vector3 v) =>
        $"{v.x.ToString(CultureInfo.InvariantCulture)};{v.y.ToString(CultureInfo.InvariantCulture)};{v.z.ToString(CultureInfo.InvariantCulture)}";

    private static bool TryParse(string text, out Vector3 v)
    {
        v = Vector3.zero;
        string[] parts = text.Split(';');
        // Exactly three parts are required, so "1;2" or "1;2;3;4" fail.
        return parts.Length == 3
            && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out v.x)
            && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v.y)
            && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out v.z);
    }
}
