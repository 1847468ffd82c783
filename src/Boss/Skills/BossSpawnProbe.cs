using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills;

internal static class BossSpawnProbe
{
    private static Character _boss;
    private static float _nextScan;

    /// <summary>
    /// Rescans at most every 0.5 s and returns the first match. Between scans the cached boss comes
    /// back, or a real null once Unity has destroyed it.
    /// </summary>
    internal static Character Boss()
    {
        float now = Time.time;
        if (now < _nextScan)
        {
            return _boss != null ? _boss : null;
        }
        _nextScan = now + 0.5f;
        _boss = null;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (BossSelfHitGuard.IsAshBoss(c))
            {
                _boss = c;
                break;
            }
        }
        return _boss;
    }
    internal static string WeaponInfo(Character owner, out bool aspect)
    {
        aspect = false;
        Humanoid h = owner as Humanoid;
        if (h == null)
        {
            return "장비=(없음)";
        }
        ItemDrop.ItemData w = h.GetCurrentWeapon();
        if (w == null || w.m_shared == null)
        {
            return "장비=(맨손)";
        }
        string name = w.m_shared.m_name ?? "";
        string dropPrefab = w.m_dropPrefab != null ? w.m_dropPrefab.name : "-";
        // The weapon counts as an aspect if either its name or its drop prefab name contains
        // "aspect" in any case. A missing prefab reads as "-".
        aspect = name.IndexOf("aspect", System.StringComparison.OrdinalIgnoreCase) >= 0
            || dropPrefab.IndexOf("aspect", System.StringComparison.OrdinalIgnoreCase) >= 0;
        return $"장비={name}/{dropPrefab} 어스펙트={aspect}";
    }
}
