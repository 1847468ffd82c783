/*
 * A component that runs one second after it starts. It checks the altar the local player has just
 * placed: one within six seconds of NotePlacement and within half a metre of the noted spot. If
 * the network view has no ZDO, or the child offering bowl lacks the SeekerQueen boss prefab or a
 * boss item, it destroys the object and drops the trophy cost back. NotePlacement is called from
 * the placement patch, and the noted time and position are static, shared by all instances.
 */
namespace Rift.Altar;

using System.Collections;
using System;
using HarmonyLib;
using Rift.Util;
using UnityEngine;

/// <summary>
/// 방금 설치한 안개지역 제단이 깨진 프리팹으로 생성되면(bossItem/bossPrefab이 비면)
/// 즉시 제거하고 재료를 돌려준다. 검사는 정상 생성 직후 1회만 한다.
/// </summary>
internal class MistlandsAltarGuard : MonoBehaviour
{
    private const float CheckDelay = 1f;
    private const float FreshSeconds = 6f;
    private const float SamePlaceMeters = 0.5f;

    /// <summary>
    /// -999 means no placement is pending; the value is reset after a check so that only one
    /// instance acts on each placement.
    /// </summary>
    private static float _placedAt = -999f;
    private static Vector3 _placedPos;

    internal static void NotePlacement(Vector3 pos)
    {
        _placedAt = Time.time;
        _placedPos = pos;
    }

    /// <summary>
    /// Unity runs an IEnumerator Start as a coroutine, so the delay gives the object time to finish
    /// spawning before it is checked.
    /// </summary>
    private IEnumerator Start()
    {
        yield return new WaitForSeconds(CheckDelay);
        try
        {
            if (!IsFreshlyPlacedByMe())
            {
                yield break;
            }

            if (IsHealthy())
            {
                _placedAt = -999f; // 1회만 검사한다
                yield break;
            }

            Rollback();
        }
        catch (Exception e)
        {
            // 자가 보호일 뿐이므로 예외는 기록만 하고 삼킨다.
            MistlandsAltarPlacement.LogOnce("자가검사 중 예외 - 검사 생략", e);
        }
    }

    /// <summary>방금 직접 설치한 것인가. 다른 제단을 건드리지 않도록 시간과 위치를 함께 본다.</summary>
    private bool IsFreshlyPlacedByMe()
    {
        var local = Player.m_localPlayer;
        if (local == null || local.m_placementGhost == gameObject)
        {
            return false; // 설치 고스트는 검사하지 않는다
        }

        // Placements older than six seconds are ignored, so altars loaded later are never rolled
        // back.
        if (Time.time - _placedAt > FreshSeconds)
        {
            return false;
        }

        // Position is compared on the ground plane only, within 0.5 m.
        return Utils.DistanceXZ(transform.position, _placedPos) <= SamePlaceMeters;
    }

    private bool IsHealthy()
    {
        var nview = GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid() || nview.GetZDO() == null)
        {
            return false;
        }

        var bowl = GetComponentInChildren<OfferingBowl>(true);
        // The boss prefab is matched by its exact name "SeekerQueen".
        return bowl != null && bowl.m_bossPrefab != null && bowl.m_bossPrefab.name == "SeekerQueen" && bowl.m_bossItem != null;
    }

    private void Rollback()
    {
        // Cleared first so that no other instance rolls back the same placement.
        _placedAt = -999f;
        Plugin.Log.LogWarning("[Rift] 안개지역 균열 제단이 정상 생성되지 않아 제거하고 재료를 돌려줍니다.");
        var trophyPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("TrophySeekerQueen") : null;
        // The trophy data is cloned before the altar is destroyed.
        var drop = trophyPrefab != null ? trophyPrefab.GetComponent<ItemDrop>()?.m_itemData.Clone() : null;
        var pos = transform.position + Vector3.up * 1f;
        // At least one trophy is returned, even if TrophyCost is missing or below 1.
        var num = Mathf.Max(1, Plugin.Global?.MistlandsAltar?.TrophyCost ?? 1);
        var nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid())
        {
            // Ownership is claimed before the networked destroy.
            nview.ClaimOwnership();
        }

        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            // Falls back to a plain Unity destroy when no ZNetScene exists.
            UnityEngine.Object.Destroy(gameObject);
        }

        if (drop != null)
        {
            ItemDrop.DropItem(drop, num, pos, Quaternion.identity);
        }

        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, RiftMistlandsTexts.Get("rift_altar_place_rolled_back"));
    }
}
