/*
 * Turns a RuneStone object into a guide stone for one tier. Start reads the tier id from the
 * stone's ZDO, or from LocalTierId when there is no valid network view, and fills the rune's name,
 * topic and text. Update lets a nearby local player press Shift+F to request a start for the
 * closest arena, unless it is an altar stone. CreateAtAltar spawns a local, non-networked copy of
 * the stone prefab beside an offering bowl, and sets IsAltarStone and LocalTierId right after
 * Instantiate so Start sees them. Harmony patches make Shift+E repair every item for free and add
 * the key hints to the hover text.
 */
using System;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Rift;
using Rift.Gimmick;
using Rift.UI;
using Rift.Util;
using Rift.Wave;

namespace Rift.Arena
{
    /// <summary>
    /// 공략 비석 — RuneStone 창에 해당 판의 공략을 보여준다. Shift+F로 근처 아레나를 시작하고(제단 비석 제외),
    /// Shift+E로 소지품 내구도를 수리한다. 제단 비석은 <see cref="CreateAtAltar"/>가 제단 옆에 세운다.
    /// </summary>
    internal class RiftGuideStone : MonoBehaviour
    {
        /// <summary>비석 ZDO에 적어 두는 판 id 키.</summary>
        internal const string TierKey = "Rift_TierId";

        /// <summary>제단 옆에 세운 비석 이름.</summary>
        private const string GuideStoneName = "Rift_AltarGuideStone";

        /// <summary>제단에서 비석까지의 옆 거리(m).</summary>
        private const float StoneSideMeters = 5.5f;

        /// <summary>Shift+F 시작이 먹히는 거리(m).</summary>
        private const float StartKeyRange = 6f;

        /// <summary>제단 옆에 세운 비석인지.</summary>
        internal bool IsAltarStone;

        /// <summary>ZDO가 없을 때 쓰는 판 id.</summary>
        internal string LocalTierId = "";

        /// <summary>Shift+F — 가까이 선 로컬 플레이어가 근처 아레나 시작을 요청한다.</summary>
        private void Update()
        {
            // Altar stones never start an arena; BuildText and the hover text also leave out their
            // Shift+F line.
            if (IsAltarStone) return;
            Player player = Player.m_localPlayer;
            if (player == null || !player.TakeInput()) return;
            // && binds tighter than ||, so this returns unless F went down this frame while either
            // Shift key is held.
            if (!Input.GetKeyDown(KeyCode.F) || !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift)) return;
            if (Vector3.Distance(player.transform.position, transform.position) > StartKeyRange) return;
            ArenaLifecycleComponent arena = FindArena();
            // An arena with a negative SlotIndex is skipped, and no request is sent.
            if (arena == null || arena.SlotIndex < 0) return;
            RiftStartRpc.Send(arena.SlotIndex, player.GetPlayerID());
        }

        /// <summary>바닥 반경 안(높이 차 10m 이내)에 있는 가장 가까운 아레나.</summary>
        internal ArenaLifecycleComponent FindArena()
        {
            ArenaLifecycleComponent best = null;
            float bestDist = float.MaxValue;
            // Picks the smallest horizontal distance within each arena's FloorRadius and within 10
            // m vertically; e.g. arenas 20 m and 35 m away with radius 40 both qualify, and the 20
            // m one wins.
            foreach (ArenaLifecycleComponent lc in ArenaLifecycleComponent.Active)
            {
                if (lc == null || lc.IsDestroyed) continue;
                Vector3 d = lc.transform.position - transform.position;
                float g = new Vector2(d.x, d.z).magnitude;
                if (g > lc.FloorRadius || Mathf.Abs(d.y) > 10f || g >= bestDist) continue;
                best = lc;
                bestDist = g;
            }
            return best;
        }

        /// <summary>제단(OfferingBowl) 옆 지면에 제단을 바라보는 비석을 세운다 — 이미 있으면 만들지 않는다.
        /// 네트워크 초기화 없이 만들어 제단에 붙이므로 세션에만 남는다.</summary>
        internal static void CreateAtAltar(OfferingBowl bowl, string tierId)
        {
            // A child with this name means the stone was already placed, so repeated calls add
            // nothing.
            if (bowl.transform.Find(GuideStoneName) != null) return;
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("Rift_AbandonStone") : null;
            if (prefab == null) return;
            // 5.5 m to the bowl's left, dropped to ground height when the zone system exists.
            Vector3 pos = bowl.transform.position - bowl.transform.right * StoneSideMeters;
            if (ZoneSystem.instance != null) pos.y = ZoneSystem.instance.GetGroundHeight(pos); // 지형에 붙인다
            // The flattened direction to the bowl keeps the stone upright while it faces the
            // altar.
            Vector3 shrine = bowl.transform.position - pos;
            shrine.y = 0f;
            // Network init is off only for this Instantiate; finally turns it back on even if
            // Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            GameObject go;
            try { go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(shrine.normalized, Vector3.up)); }
            finally { ZNetView.m_forceDisableInit = false; }
            go.name = GuideStoneName;
            // Parenting while keeping the world pose lets the Find check above locate it, and it
            // goes away with the bowl.
            go.transform.SetParent(bowl.transform, true);
            RiftGuideStone stone = go.GetComponent<RiftGuideStone>();
            if (stone == null) return;
            stone.IsAltarStone = true;
            stone.LocalTierId = tierId ?? "";
        }

        private void Start()
        {
            RuneStone rune = GetComponentInChildren<RuneStone>(true);
            if (rune == null) return;
            ZNetView zv = GetComponent<ZNetView>();
            // A valid network view means a placed stone that stores its tier in the ZDO; altar
            // stones have none and use LocalTierId.
            string tierId = zv != null && zv.IsValid() ? zv.GetZDO().GetString(TierKey, "") : LocalTierId;
            // 판 이름이 번역돼 있으면 그것을 토픽으로, 아니면 비석 고유 이름을 쓴다.
            string guideName = RiftLocalization.Get("rift_tier_" + tierId);
            // A result equal to the key itself is treated as untranslated, and the generic stone
            // name is used as the topic.
            bool hasOwnName = guideName != "rift_tier_" + tierId;
            rune.m_name = RiftGuideTexts.Get("rift_guide_stone_name");
            rune.m_topic = tierId.Length > 0 && hasOwnName ? guideName : RiftGuideTexts.Get("rift_guide_stone_name");
            rune.m_text = BuildText(tierId, IsAltarStone);
            // Random texts are cleared so the stone holds only the built guide text.
            if (rune.m_randomTexts != null) rune.m_randomTexts.Clear();
        }

        private static string BuildText(string tierId, bool altarStone)
        {
            StringBuilder sb = new StringBuilder();
            // Text order: start hint (not on altar stones), tier guide if one exists, duo gimmick
            // notes, board hint, repair, spectate, abandon.
            if (!altarStone) sb.Append("[Shift+F] ").Append(RiftGuideTexts.Get("rift_start_hover")).Append("\n\n");
            string guideKey = RiftGuideTexts.TierKey(tierId);
            if (RiftGuideTexts.Has(guideKey)) sb.Append(RiftGuideTexts.Get(guideKey)).Append("\n\n");
            bool topoEnabled = DistantFriendshipSettings.Get(tierId).Enabled;
            bool roleEnabled = RoleSwapSettings.Get(tierId).Enabled;
            bool twinEnabled = TwinSealsSettings.Get(tierId).Enabled;
            bool emberEnabled = EmberRelaySettings.Get(tierId).Enabled;
            bool chainEnabled = ChainedBondSettings.Get(tierId).Enabled;
            // The full duo text already serves as the header when this setting is on; otherwise
            // the short header is used when any of the other four is on.
            bool anyDuo = topoEnabled || roleEnabled || twinEnabled || emberEnabled || chainEnabled;
            // 듀오 기믹 설명 — 하나라도 켜져 있으면 머리글을 보여주고, 켜진 기믹마다 문단을 덧붙인다.
            if (topoEnabled) sb.Append(RiftGuideTexts.Get("rift_guide_duo"));
            else if (anyDuo) sb.Append(RiftGuideTexts.Get("rift_guide_duo_header"));
            if (roleEnabled) sb.Append("\n").Append(RiftGuideTexts.Get("rift_guide_duo_roleswap"));
            if (twinEnabled) sb.Append("\n").Append(RiftGuideTexts.Get("rift_guide_duo_twinseals"));
            if (emberEnabled) sb.Append("\n").Append(RiftGuideTexts.Get("rift_guide_duo_ember"));
            if (chainEnabled) sb.Append("\n").Append(RiftGuideTexts.Get("rift_guide_duo_chain"));
            // The blank line after the duo section is added only when that section was written.
            if (anyDuo) sb.Append("\n\n");
            sb.Append(RiftBoardTexts.Get("rb_hint_stone", RiftBoardSettings.OpenKeyName)).Append("\n\n");
            sb.Append(RiftGuideTexts.Get("rift_guide_repair"));
            sb.Append("\n\n").Append(RiftGuideTexts.Get("rift_guide_spectate"));
            sb.Append("\n\n").Append(RiftLocalization.Get("rift_abandon_guide"));
            return sb.ToString();
        }

        /// <summary>소지품 내구도 전부 수리(재료 비용 없음).</summary>
        private static void RepairAll(Player player)
        {
            // Counts only items that were actually raised, so the message tells a real repair
            // apart from nothing to do.
            int count = 0;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                // Items without durability, and items already at maximum, are skipped.
                if (!item.m_shared.m_useDurability) continue;
                float max = item.GetMaxDurability();
                if (item.m_durability >= max) continue;
                item.m_durability = max;
                count++;
            }
            player.Message(MessageHud.MessageType.Center,
                RiftGuideTexts.Get(count > 0 ? "rift_guide_repair_done" : "rift_guide_repair_none"));
        }

        /// <summary>수리 — 비석 위에서 Shift+E</summary>
        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
        private static class RuneStone_Interact_RepairPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(RuneStone __instance, Humanoid character, bool hold, bool alt)
            {
                // Only an alt interaction by the local player is handled here; every other case
                // falls through to the normal RuneStone interaction.
                if (!alt || hold || character as Player == null || character != Player.m_localPlayer) return true;
                if (__instance.GetComponentInParent<RiftGuideStone>() == null) return true;
                RepairAll(character as Player);
                // Skipping the original means no text window opens on a repair.
                return false;
            }
        }
    }

    // ── 비석 위 hover 문구에 조작 키를 노출한다 ──
    [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.GetHoverText))]
    internal static class RuneStone_GetHoverText_RepairPatch
    {
        [HarmonyPostfix]
        private static void Postfix(RuneStone __instance, ref string __result)
        {
            // The hints are added only for stones with RiftGuideStone among their parents, and the
            // start hint only for non-altar stones.
            var stone = __instance.GetComponentInParent<RiftGuideStone>();
            if (stone == null) return;
            if (!stone.IsAltarStone) __result += "\n[<color=yellow><b>Shift+F</b></color>] " + RiftGuideTexts.Get("rift_start_hover");
            __result += "\n[<color=yellow><b>Shift+E</b></color>] " + RiftGuideTexts.Get("rift_guide_repair_hover");
            __result += "\n[<color=yellow><b>Alt+X</b></color>] " + RiftGuideTexts.Get("rift_guide_abandon_hover");
            __result += "\n" + RiftGuideTexts.Get("rift_guide_spectate_hover");
        }
    }
}
