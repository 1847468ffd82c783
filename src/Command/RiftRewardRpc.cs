/*
 * Re-grants a tier's two-player clear reward coins through three routed RPCs. The admin client
 * sends "name|tier" to the server. The server checks admin rights, finds a connected player by
 * name and forwards the tier id to that character's owning client, then replies to the admin with
 * a status. The receiving client checks the two claim receipts separately and drops only the coins
 * not yet claimed. Register has to run after ZRoutedRpc exists, or none of the three handlers are
 * registered.
 */
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Rift.Config;
using Rift.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Rift.Command
{
    /// <summary>
    /// riftreward — 관리자가 Rift의 2인 파밍 보상(스킬포인트 코인/카드 코인)을 특정 플레이어에게 다시 지급한다.
    ///  · 요청(Rift.RewardReq) → 서버에서 관리자 검증 후 대상 캐릭터(의 소유 클라)에 지급 요청(Rift.RewardGrant)
    ///  · 받은 클라가 Skill_Tree의 _duosp/_duo 영수증을 확인해 없을 때만 ① 스킬 포인트 코인 ② 카드 코인을 드랍한다.
    /// </summary>
    internal static class RiftRewardRpc
    {
        /// <summary>
        /// These names are the only link between sender and handler, so every peer must register
        /// the same strings.
        /// </summary>
        private const string ReqRpc = "Rift.RewardReq";
        private const string GrantRpc = "Rift.RewardGrant";
        private const string ReplyRpc = "Rift.RewardReply";

        internal static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<string>(ReqRpc, OnRequest);
            ZRoutedRpc.instance.Register<string>(GrantRpc, OnGrant);
            ZRoutedRpc.instance.Register<string>(ReplyRpc, OnReply);
        }

        internal static void SendRequest(string playerName, string tierId)
        {
            if (ZRoutedRpc.instance == null) return;
            // target = ServerPeer.Id() (서버 자신의 peer id)
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), ReqRpc, playerName + "|" + tierId);
        }

        // ── 서버 ──
        private static void OnRequest(long sender, string payload)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            if (!RiftEventRpc.IsAdminSender(sender))
            {
                Plugin.Log.LogWarning($"[Rift] 관리자가 아닌 riftreward 요청 거부: sender={sender}");
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, "denied|");
                return;
            }
            // The payload is split at the last bar, so a name containing '|' stays whole: "A|B|t1"
            // gives name "A|B" and tier "t1". A payload with no bar or an empty name is dropped,
            // and the admin gets no reply.
            int bar = payload.LastIndexOf('|');
            if (bar <= 0) return;
            string playerName = payload.Substring(0, bar);
            string tierId = payload.Substring(bar + 1);

            // Names are matched case-insensitively and only the first match with a character is
            // used. Entries whose character ID is none are skipped, so they end as "notfound".
            foreach (ZNet.PlayerInfo p in ZNet.instance.GetPlayerList())
            {
                if (!string.Equals(p.m_name, playerName, StringComparison.OrdinalIgnoreCase)) continue;
                if (p.m_characterID.IsNone()) continue;
                // The UserID of the character ZDOID is the peer that owns it, so the grant goes
                // straight to that player's client.
                long owner = p.m_characterID.UserID;
                Plugin.Log.LogWarning($"[Rift] riftreward: {p.m_name} 에게 2인 보상 지급 요청(tier={tierId}, 요청자={sender})");
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, GrantRpc, tierId);   // 캐릭터 소유 클라로 직접 전송
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, "ok|" + p.m_name);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, "notfound|" + playerName);
        }

        // ── 대상 클라이언트 ──
        private static void OnGrant(long sender, string tierId)
        {
            // Grants from any sender other than the server peer are ignored, so drops only follow
            // OnRequest's admin check.
            if (ZRoutedRpc.instance == null || sender != ServerPeer.Id()) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;

            try
            {
                if (!Integration.SkillTreeBridge.IsInstalled)
                {
                    player.Message(MessageHud.MessageType.Center, Msg("CaptainSkillTree가 없어 보상 코인을 지급할 수 없습니다.", "Reward coins need CaptainSkillTree."));
                    return;
                }
                TierConfig tier = Plugin.Tiers?.Find(t => t.TierId == tierId);
                // An unknown tier id falls back to a fresh ClearRewardConfig's DuoSkillPoints, and
                // the coins are still keyed to that id.
                int points = tier != null ? tier.ClearReward.DuoSkillPoints : new ClearRewardConfig().DuoSkillPoints;
                long playerId = player.GetPlayerID();
                string spId = tierId + "_duosp";
                string cardId = tierId + "_duo";
                // 영수증이 있으면 이미 받은 것. 한쪽만 받았을 수 있으니 각각 따로 확인해서 없는 쪽만 지급(둘 다 있으면 안 나옴).
                bool dropSpCoins = points > 0 && Integration.SkillTreeBridge.TryHasClaimed(player, spId) != true;
                bool dropCardCoin = Integration.SkillTreeBridge.TryHasClaimed(player, cardId) != true;
                if (!dropSpCoins && !dropCardCoin)
                {
                    player.Message(MessageHud.MessageType.Center, Msg("이미 받은 2인 보상입니다.", "2-player reward already claimed."));
                    return;
                }
                Vector3 center = player.transform.position;
                // The skill point coin lands 1.5 units to the left of the player and the card coin
                // 1.5 units to the right.
                Vector3 offset = Vector3.right * 1.5f;   // 겹치지 않게 양옆에 살짝 떨어뜨림
                if (dropSpCoins) Integration.SkillTreeBridge.TryDropFirstClearCoin(center - offset, spId, playerId, points);
                // The card coin value is at least 1. With points 0 it drops with value 1.
                if (dropCardCoin) Integration.SkillTreeBridge.TryDropFirstClearCoin(center + offset, cardId, playerId, Math.Max(points, 1));
                Plugin.Log.LogWarning($"[Rift] riftreward 코인 드랍: tier={tierId} 스킬포인트코인={dropSpCoins}(points={points}) 카드코인={dropCardCoin}");
            }
            catch (Exception e)
            {
                // Any failure is only logged, and the player sees no message.
                Plugin.Log.LogWarning("[Rift] riftreward 지급 처리 실패(무시): " + e.Message);
            }
        }

        // ── 서버 → 관리자 ──
        private static void OnReply(long sender, string payload)
        {
            if (ZRoutedRpc.instance == null || sender != ServerPeer.Id()) return;
            // Splitting into at most two parts keeps any later bars inside the detail. "denied|"
            // gives an empty detail, and an unknown status shows nothing.
            string[] parts = payload.Split(new char[] { '|' }, 2);
            string detail = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                case "ok":
                    RiftEventRpc.Show(Msg(detail + "에게 2인 보상 코인을 보냈습니다. (이미 받은 코인은 나오지 않습니다)",
                                          "Sent the 2-player reward coins to " + detail + ". (Coins already claimed won't drop)"));
                    break;
                case "notfound":
                    RiftEventRpc.Show(Msg("접속 중인 캐릭터를 찾을 수 없습니다: " + detail, "No connected character named: " + detail));
                    break;
                case "denied":
                    RiftEventRpc.Show(RiftEventTexts.Get("rift_event_denied"));
                    break;
            }
        }

        /// <summary>
        /// Korean text is used only when the current language code is exactly "ko". Any other code
        /// gets English.
        /// </summary>
        private static string Msg(string ko, string en) => GameLanguage.CurrentCode == "ko" ? ko : en;
    }
}
