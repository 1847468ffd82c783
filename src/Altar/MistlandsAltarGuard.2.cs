/*
 * A component on each placed altar waits one second and then checks only an altar this client has
 * just placed. That is one within six seconds and half a metre (XZ) of the spot recorded by
 * NotePlacement, which the placement patch calls. A healthy altar has a valid network object and a
 * bowl that summons SeekerQueen with a boss item. Otherwise the altar is destroyed and the
 * trophies are dropped back. The recorded time and position are static and shared by all
 * instances, and a check that finds the altar healthy or rolls it back clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rift.Altar
{
    /// <summary>
    /// 설치 직후 제단이 정상 생성됐는지 자가검사(Guard)한다.
    /// 정상이 아니면 제단을 제거하고 재료(트로피)를 돌려준다.
    /// </summary>
    internal class MistlandsAltarGuard : MonoBehaviour
    {
        private const float CheckDelay = 1f;
        private const float FreshSeconds = 6f;
        private const float SamePlaceMeters = 0.5f;

        /// <summary>
        /// The start value of -999 makes the freshness test fail before any placement is noted.
        /// </summary>
        private static float _placedAt = -999f;
        private static Vector3 _placedPos;

        /// <summary>
        /// 설치 허용 시점과 위치를 기록한다(본인이 방금 설치한 제단인지 판정용).
        /// </summary>
        internal static void NotePlacement(Vector3 pos)
        {
            _placedAt = Time.time;
            _placedPos = pos;
        }

        private System.Collections.IEnumerator Start()
        {
            yield return new WaitForSeconds(CheckDelay);
            try
            {
                if (!IsFreshlyPlacedByMe()) yield break;
                if (IsHealthy())
                {
                    // Clearing the time stops another altar appearing at the same spot within the
                    // window from being checked against this placement.
                    _placedAt = -999f;
                    yield break;
                }
                Rollback();
            }
            catch (Exception e)
            {
                MistlandsAltarPlacement.LogOnce("자가검사 중 예외 - 검사 생략", e);
            }
        }

        private bool IsFreshlyPlacedByMe()
        {
            var lp = Player.m_localPlayer;
            // The placement preview ghost also carries this component and must never be checked or
            // rolled back.
            if (lp == null || lp.m_placementGhost == gameObject) return false; // 설치 미리보기
            // For example, a placement noted at t=10 is checked at t=11, but an altar that starts
            // at t=17 is ignored.
            if (Time.time - _placedAt > FreshSeconds) return false;
            return Utils.DistanceXZ(transform.position, _placedPos) <= SamePlaceMeters;
        }

        private bool IsHealthy()
        {
            var nview = GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || nview.GetZDO() == null) return false;
            var bowl = GetComponentInChildren<OfferingBowl>(true);
            return bowl != null
                && bowl.m_bossPrefab != null
                && bowl.m_bossPrefab.name == "SeekerQueen"
                && bowl.m_bossItem != null;
        }

        private void Rollback()
        {
            // The note is cleared first so the refund happens at most once per placement.
            _placedAt = -999f;
            Plugin.Log.LogWarning("[Rift] 안개지역 균열 제단이 정상 생성되지 않아 제거하고 재료를 돌려줍니다.");
            var queenPrefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("TrophySeekerQueen") : null;
            var trophyItem = queenPrefab != null ? queenPrefab.GetComponent<ItemDrop>()?.m_itemData.Clone() : null;
            var dropAt = transform.position + Vector3.up;
            // At least one trophy is returned, even when the config is missing or set to zero.
            int amount = Mathf.Max(1, Plugin.Global?.MistlandsAltar?.TrophyCost ?? 1);

            var znet = GetComponent<ZNetView>();
            if (znet != null && znet.IsValid()) znet.ClaimOwnership();
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
            else Destroy(gameObject);

            if (trophyItem != null)
            {
                // If the trophy prefab is not found, the altar is still removed but nothing is
                // refunded.
                ItemDrop.DropItem(trophyItem, amount, dropAt, Quaternion.identity);
            }
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                Rift.Util.RiftMistlandsTexts.Get("rift_altar_place_rolled_back"));
        }
    }
}
