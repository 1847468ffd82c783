/*
 * Writes the boss's Humanoid default items, random weapons and random armor to the log, once per
 * process, describing each item by name and attack animations.
 */
namespace Rift.Boss.Skills;

using System;
using System.Collections.Generic;
using UnityEngine;

internal static class AshWeaponLog
{
    private static bool _done;
    internal static void LogOnce(Character boss)
    {
        if (_done) return;
        // The flag is set before the attempt, so a missing Humanoid or an exception is never
        // retried.
        _done = true;
        try
        {
            Humanoid human = boss != null ? boss.GetComponent<Humanoid>() : null;
            if (human == null) { Plugin.Log.LogInfo("[Rift] 페이더 기본 무기: Humanoid 컴포넌트 없음"); return; }
            Plugin.Log.LogInfo("[Rift] 페이더 기본 무기: defaultItems = " + Describe(human.m_defaultItems));
            Plugin.Log.LogInfo("[Rift] 페이더 기본 무기: randomWeapon = " + Describe(human.m_randomWeapon));
            Plugin.Log.LogInfo("[Rift] 페이더 기본 무기: randomArmor = " + Describe(human.m_randomArmor));
        }
        catch (Exception e) { Plugin.Log.LogWarning("[Rift] 페이더 기본 무기 로그 실패: " + e.Message); }
    }
    /// <summary>
    /// Joins item names with semicolons and adds the primary and secondary attack animations when
    /// either one is set. Null entries are skipped, and the placeholder is returned when nothing is
    /// left.
    /// </summary>
    private static string Describe(IList<GameObject> items)
    {
        if (items == null || items.Count == 0) return "(없음)";
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach (GameObject go in items)
        {
            if (go == null) continue;
            if (sb.Length > 0) sb.Append("; ");
            sb.Append(go.name);
            ItemDrop drop = go.GetComponent<ItemDrop>();
            // Items without their own ItemDrop are looked up as prefabs by name in ZNetScene.
            if (drop == null && ZNetScene.instance != null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(go.name);
                if (prefab != null) drop = prefab.GetComponent<ItemDrop>();
            }
            ItemDrop.ItemData.SharedData shared = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
            if (shared == null) continue;
            string anim = shared.m_attack != null ? shared.m_attack.m_attackAnimation : "";
            string second = shared.m_secondaryAttack != null ? shared.m_secondaryAttack.m_attackAnimation : "";
            if (!string.IsNullOrEmpty(anim) || !string.IsNullOrEmpty(second)) sb.Append(" [공격 ").Append(anim).Append(" / 보조 ").Append(second).Append(']');
        }
        return sb.Length > 0 ? sb.ToString() : "(없음)";
    }
}
