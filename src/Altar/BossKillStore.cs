/*
 * Records which boss tiers each character has killed and uses that record to gate the altars. The
 * server keeps the authoritative set and clients keep a mirrored cache. When a tier boss dies, the
 * OnDeath patch reports the kill to the server. If the local player or a party member hit the
 * boss, the patch also sends a share message so each party member reports the kill for their own
 * character. The server appends new pairs to a text file and always replies with the full list for
 * that character, which replaces the client's cache entry that HasKilled reads. On spawn the
 * client requests its list. The altar UseItem patch checks the cache with party, key, admin,
 * daily-limit and item-cost gates before it spawns a gateway. Register must run before any of the
 * RPCs can be received.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Rift.Integration;
using Rift.Util;
using UnityEngine;

namespace Rift.Altar
{
    /// <summary>
    /// 보스 처치 기록 — 서버 권한 영속 저장.
    /// 기록은 캐릭터(playerId) 단위다.
    /// </summary>
    internal static class BossKillStore
    {
        /// <summary>
        /// Register binds the handlers to these four names, so peers can only reach each other
        /// through identical strings.
        /// </summary>
        private const string ReportRpc = "Rift.BossKillReport";
        private const string RequestRpc = "Rift.BossKillRequest";
        private const string SyncRpc = "Rift.BossKillSync";
        private const string ShareRpc = "Rift.BossKillShare";

        /// <summary>
        /// Both the server store and the client cache live in this dictionary, keyed by player id.
        /// On a listen host, server writes and OnSync writes land in the same entries.
        /// </summary>
        private static readonly Dictionary<long, HashSet<string>> Kills =
            new Dictionary<long, HashSet<string>>();

        /// <summary>
        /// The flag is set before the file is read, so a missing or unreadable file is not retried.
        /// The server loads lazily on its first query or report.
        /// </summary>
        private static bool _serverLoaded;

        /// <summary>
        /// This is false when ZNet has no instance, so the server-only paths then return empty
        /// results.
        /// </summary>
        private static bool IsServer =>
            ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// The file has one "playerId|tierId" line per recorded kill.
        /// </summary>
        private static string FilePath =>
            Path.Combine(BepInEx.Paths.ConfigPath, "Rift", "bosskills.txt");

        /// <summary>클라이언트 측 — 마지막 서버 동기화 기준 조회(바닐라 패치들에서 사용).</summary>
        internal static bool HasKilled(long playerId, string tierId) =>
            Kills.TryGetValue(playerId, out var set) && set.Contains(tierId);

        /// <summary>
        /// 서버 진단용 — 캐릭터의 처치 기록 전체(서버 권한).
        /// 클라이언트에서 호출하면 빈 목록(기록은 서버만 가진다).
        /// </summary>
        internal static IReadOnlyCollection<string> ServerGetKills(long playerId)
        {
            // The result is the stored HashSet itself, not a copy, so later reports for that
            // player show up through it.
            if (!IsServer) return Array.Empty<string>();
            LoadServer();
            return Kills.TryGetValue(playerId, out var set)
                ? (IReadOnlyCollection<string>)set : Array.Empty<string>();
        }

        /// <summary>
        /// 서버 진단용 — 처치 기록이 남아 있는
        /// 캐릭터의 id 전체(서버 권한). 클라이언트에서 호출하면 빈 목록.
        /// </summary>
        internal static IReadOnlyCollection<long> ServerGetPlayerIds()
        {
            if (!IsServer) return Array.Empty<long>();
            LoadServer();
            // ToList takes a snapshot of the keys, so later reports for new players do not appear
            // in it.
            return Kills.Keys.ToList();
        }

        /// <summary>
        /// 서버 진단용 — 캐릭터의 보스 처치 기록 수(서버 권한). 클라이언트에서 호출하면 0.
        /// </summary>
        internal static int ServerGetTotalKills(long playerId) => ServerGetKills(playerId).Count;

        /// <summary>ZRoutedRpc 함수 등록.</summary>
        internal static void Register()
        {
            // If the routed RPC system does not exist yet, nothing is registered and none of the
            // four messages will be handled.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<string>(ReportRpc, OnReport);
            ZRoutedRpc.instance.Register<string>(RequestRpc, OnRequest);
            ZRoutedRpc.instance.Register<string>(SyncRpc, OnSync);
            ZRoutedRpc.instance.Register<string>(ShareRpc, OnShare);
        }

        /// <summary>
        /// 처치 기록 파티원 공유 — 다른 파티원 각각에게 알린다.
        /// 받은 쪽은 각자 서버에 처치를 신고한다.
        /// </summary>
        internal static void ShareWithParty(string tierId)
        {
            if (ZRoutedRpc.instance == null) return;
            // The killer is not in this list. It already reported for itself through Report in the
            // OnDeath patch.
            foreach (long peerId in SkillTreeBridge.GetOtherPartyPeerIds())
                ZRoutedRpc.instance.InvokeRoutedRPC(peerId, ShareRpc, tierId);
        }

        private static void OnShare(long sender, string tierId)
        {
            // Report uses this receiver's own local player id, so a share records the kill for the
            // recipient's character, not for the sender's.
            if (tierId.Length == 0) return;
            Plugin.Log.LogInfo($"[Rift] 파티원이 보스를 처치함 — 처치 기록 공유 수신: 티어={tierId}");
            Report(tierId);
        }

        /// <summary>클라이언트 측 — 보스 처치를 서버에 신고(본인 캐릭터).</summary>
        internal static void Report(string tierId)
        {
            var lp = Player.m_localPlayer;
            // Nothing is sent without a local player that has a nonzero id, which the server would
            // reject anyway.
            if (ZRoutedRpc.instance == null || lp == null || lp.GetPlayerID() == 0) return;
            // The payload is "id|tier", for example "12345|tierA". The server reply arrives
            // through OnSync.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), ReportRpc,
                    lp.GetPlayerID().ToString(CultureInfo.InvariantCulture) + "|" + tierId);
        }

        /// <summary>클라이언트 측 — 처치 기록 조회 요청(본인 캐릭터).</summary>
        internal static void Request()
        {
            var lp = Player.m_localPlayer;
            if (ZRoutedRpc.instance == null || lp == null || lp.GetPlayerID() == 0) return;
            // The payload is the bare player id. The server answers with SyncRpc, even for an id
            // it has no record of.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), RequestRpc,
                    lp.GetPlayerID().ToString(CultureInfo.InvariantCulture));
        }

        private static void LoadServer()
        {
            if (_serverLoaded) return;
            _serverLoaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                // The file is read as UTF-8 without a BOM, matching the writer in OnReport, so the
                // first id parses cleanly.
                foreach (string line in File.ReadAllLines(FilePath, new UTF8Encoding(false)))
                {
                    // Lines with fewer than two fields or a non-numeric id are skipped. Any fields
                    // after the second are ignored, and repeated lines collapse in the HashSet.
                    string[] parts = line.Split('|');
                    if (parts.Length < 2) continue;
                    if (!long.TryParse(parts[0], NumberStyles.Integer,
                                       CultureInfo.InvariantCulture, out long pid)) continue;
                    GetOrAdd(pid).Add(parts[1]);
                }
            }
            catch (Exception e)
            {
                // Entries read before the failure stay loaded. Because _serverLoaded is already
                // set, the file is not read again in this process.
                Plugin.Log.LogWarning("[Rift] 보스 처치 기록 파일 읽기 실패: " + e.Message);
            }
        }

        private static HashSet<string> GetOrAdd(long playerId)
        {
            if (!Kills.TryGetValue(playerId, out var set))
            {
                set = new HashSet<string>();
                Kills[playerId] = set;
            }
            return set;
        }

        private static void SendSync(long target, long playerId)
        {
            // The tiers are joined with ';'. For {a, b} the payload becomes "12345#a;b", and an
            // unknown player gives "12345#", which OnSync turns into an empty set.
            string tiers = Kills.TryGetValue(playerId, out var set)
                ? string.Join(";", set) : "";
            ZRoutedRpc.instance.InvokeRoutedRPC(target, SyncRpc,
                playerId.ToString(CultureInfo.InvariantCulture) + "#" + tiers);
        }

        // ---------------- 서버: 기록/조회 수신 ----------------

        private static void OnReport(long sender, string payload)
        {
            if (!IsServer) return;
            try
            {
                string[] p = payload.Split('|');
                // Exactly two fields are required, so a tier id that contains '|' is rejected
                // rather than truncated.
                if (p.Length != 2) return;
                if (p[1].Length == 0) return;
                if (!long.TryParse(p[0], NumberStyles.Integer,
                                   CultureInfo.InvariantCulture, out long pid)) return;
                // Id 0 marks a player without a character id and is never stored.
                if (pid == 0) return;
                // The file must be loaded before Add. Otherwise Add would return true for pairs
                // already on disk and the same line would be appended again.
                LoadServer();

                // Only pairs new to the set are appended, so reporting a known kill writes
                // nothing.
                if (GetOrAdd(pid).Add(p[1]))
                {
                    // This creates the Rift folder on the first write, since AppendAllText does
                    // not create directories.
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.AppendAllText(FilePath,
                        pid.ToString(CultureInfo.InvariantCulture) + "|" + p[1] + "\n",
                        new UTF8Encoding(false));
                    Plugin.Log.LogInfo(
                        $"[Rift] 보스 처치 기록: 캐릭터={pid} 티어={p[1]}");
                }

                ProgressStore.ServerRegisterSender(sender);

                // The sync is sent even when nothing new was stored, so any report lets a client
                // that missed an earlier sync catch up. The reply goes to the sender but describes
                // pid from the payload.
                SendSync(sender, pid);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Rift] 보스 처치 신고 처리 실패(무시): " + e.Message); }
        }

        private static void OnRequest(long sender, string payload)
        {
            if (!IsServer) return;
            try
            {
                // Any parsable id is answered, and an id with no record gets an empty list.
                if (!long.TryParse(payload, NumberStyles.Integer,
                                   CultureInfo.InvariantCulture, out long pid)) return;
                LoadServer();
                SendSync(sender, pid);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Rift] 보스 처치 조회 처리 실패(무시): " + e.Message); }
        }

        // 클라이언트 — 서버가 보낸 처치 기록 캐시 갱신
        private static void OnSync(long sender, string payload)
        {
            try
            {
                // The payload is split at the first '#'. The tier part is split on ';', and empty
                // pieces are dropped.
                int sep = payload.IndexOf('#');
                if (sep < 0) return;
                if (!long.TryParse(payload.Substring(0, sep), NumberStyles.Integer,
                                   CultureInfo.InvariantCulture, out long pid)) return;
                var set = new HashSet<string>(payload.Substring(sep + 1).Split(';')
                                                     .Where(t => t.Length > 0));
                // The entry is replaced, not merged, because the server's list is treated as
                // complete for that id.
                Kills[pid] = set;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Rift] 보스 처치 동기화 처리 실패(무시): " + e.Message); }
        }
    }

    /// <summary>
    /// 보스 처치 감지 — 보스 OnDeath 후처리. 이름이 티어 보스와 같으면 처치를 신고하고,
    /// 본인이나 파티원이 공격 기여자(ZDO attacker)면 다른 파티원에게 처치를 공유한다
    /// (BossKillStore.ShareWithParty).
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class Character_OnDeath_BossKillPatch
    {
        /// <summary>
        /// This runs after Character.OnDeath on this peer, and only for non-player characters while
        /// a local player exists.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            // 플레이어가 아닌 캐릭터, 로컬 Player가 있을 때만 처리한다.
            if (__instance.IsPlayer() || Player.m_localPlayer == null) return;
            if (Plugin.Tiers == null) return;

            // Unity names spawned instances "Prefab(Clone)". The suffix is stripped so the name
            // compares with the tier's BossPrefab.
            string name = __instance.name.Replace("(Clone)", "").Trim();
            foreach (var tier in Plugin.Tiers)
            {
                // The first tier whose altar boss matches wins, and both paths below return. A
                // death therefore produces at most one report.
                if (tier.Altar == null || tier.Altar.BossPrefab != name) continue;
                // The report does not depend on attacker flags, but sharing does.
                BossKillStore.Report(tier.TierId);
                // 본인이 공격 기여자이거나 다른 파티원이 기여자이면
                // 그 처치를 파티원 전원에게 공유한다.
                var zdo = __instance.GetComponent<ZNetView>() is ZNetView nv && nv.IsValid()
                    ? nv.GetZDO() : null;
                // Without a valid network view the kill is still reported for the local character,
                // but it is never shared.
                if (zdo == null) return;
                // Attackers are read as boolean ZDO keys made of ZDOVars.s_attackers plus a player
                // name. A missing key reads as false.
                bool mine = zdo.GetBool(ZDOVars.s_attackers + Player.m_localPlayer.GetPlayerName(), false);
                bool other = false;
                // Members with an empty name are skipped, and the scan stops at the first party
                // member flagged as an attacker.
                foreach (var kv in SkillTreeBridge.GetOtherPartyMembers())
                    if (!string.IsNullOrEmpty(kv.Value)
                        && zdo.GetBool(ZDOVars.s_attackers + kv.Value, false))
                    {
                        other = true;
                        break;
                    }
                Plugin.Log.LogInfo(
                    $"[Rift] 보스 처치 감지: 티어={tier.TierId} " +
                    $"본인 공격={mine} 파티원 공격={other}");
                if (mine || other) BossKillStore.ShareWithParty(tier.TierId);
                return;
            }
        }
    }

    /// <summary>
    /// 로컬 플레이어 스폰 시 서버에 처치 기록을 조회한다.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class Player_OnSpawned_BossKillPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            // OnSpawned fires for every player object, so only the local one triggers a request,
            // which refreshes this client's cache.
            if (__instance == Player.m_localPlayer)
                BossKillStore.Request();
        }
    }

    /// <summary>
    /// 제단 호버 텍스트에 보스별 안내 문구를 덧붙인다.
    /// </summary>
    [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.GetHoverText))]
    internal static class OfferingBowl_GetHoverText_RiftPatch
    {
        [HarmonyPostfix]
        private static void Postfix(OfferingBowl __instance, ref string __result)
        {
            // Bowls without a boss prefab, or with a boss not listed below, keep the vanilla text
            // unchanged.
            if (__instance.m_bossPrefab == null) return;
            string key;
            switch (__instance.m_bossPrefab.name)
            {
                case "Eikthyr":    key = "rift_altar_eikthyr_hover"; break;
                case "gd_king":    key = "rift_altar_elder_hover"; break;
                case "Bonemass":   key = "rift_altar_bonemass_hover"; break;
                case "Dragon":     key = "rift_altar_moder_hover"; break;
                case "GoblinKing": key = "rift_altar_yagluth_hover"; break;
                case "SeekerQueen": key = "rift_altar_queen_hover"; break;
                default: return;
            }
            // The localized hint is added on a new line below the vanilla hover text.
            __result = __result + "\n" + RiftLocalization.Get(key);
        }
    }

    /// <summary>
    /// 티어 트로피/열쇠를 제단에 사용하면 단계별 조건을 검사한 뒤
    /// 균열 게이트웨이를 연다. 우리 아이템이 아니면 바닐라로 통과한다.
    /// </summary>
    [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.UseItem))]
    internal static class OfferingBowl_UseItem_RiftPatch
    {
        /// <summary>
        /// Returning true runs the vanilla UseItem. Returning false with __result = true marks the
        /// item as handled, even when it is blocked, so vanilla does not act on it. The gates run
        /// in a fixed order: royalty, party size, partner for a two-person key, nearby gateway.
        /// Then, unless the admin bypass applies, come the kill record, daily limit, normal config
        /// and item cost, before the gateway spawns.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(OfferingBowl __instance, Humanoid user,
                                    ItemDrop.ItemData item, ref bool __result)
        {
            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            string shared = item.m_shared.m_name;
            Plugin.Log.LogInfo($"[RiftAltarPatch] UseItem 호출됨: prefab={prefabName} " +
                $"shared={shared} bowl={__instance.gameObject.name} " +
                $"m_useItemStands={__instance.m_useItemStands}");
            // An item with no drop prefab cannot match a tier, so it goes straight to vanilla.
            if (prefabName == null) return true;

            var tier = FindTierByConsumeItem(prefabName);
            if (tier == null)
            {
                Plugin.Log.LogInfo($"[RiftAltarPatch] {prefabName}은 우리 트로피가 아님 — 바닐라로 통과");
                return true;
            }

            string myBoss = __instance.m_bossPrefab != null ? __instance.m_bossPrefab.name : "(null)";
            Plugin.Log.LogInfo($"[RiftAltarPatch] 티어 매칭됨: {tier.TierId}, 이 제단의 bossPrefab={myBoss}, 기대값={tier.Altar.BossPrefab}");
            // The item belongs to a tier, but this bowl summons a different boss, so vanilla
            // handles it.
            if (__instance.m_bossPrefab == null || __instance.m_bossPrefab.name != tier.Altar.BossPrefab)
            {
                Plugin.Log.LogInfo($"[RiftAltarPatch] bossPrefab 불일치 — 다른 제단으로 판단, 바닐라로 통과");
                return true;
            }

            // ---- 단계별 게이트 ----

            var player = user as Player;

            if (player != null && Session.RoyaltyGuard.IsRoyal(player))
            {
                player.Message(MessageHud.MessageType.Center, RiftLocalization.Get("rift_royalty_blocked"));
                __result = true;
                return false;
            }

            var partyPeerIds = SkillTreeBridge.GetOtherPartyPeerIds();
            // The count excludes the user. Two or more other members means a party of three or
            // more, which is refused.
            if (player != null && partyPeerIds.Count >= 2)
            {
                Chat.instance?.SetNpcText(player.gameObject, Vector3.up * 2f, 20f, 5f,
                    "", RiftLocalization.Get("rift_party_limit"), false);
                __result = true;
                return false;
            }

            // 2인 열쇠는 파티원이 정확히 한 명일 때만 사용 가능
            var chosenKey = FindKey(tier, prefabName);
            // A two-person key with no partner is refused. Keys with any other Players value skip
            // this check.
            if (player != null && chosenKey != null && chosenKey.Players == 2 && partyPeerIds.Count != 1)
            {
                player.Message(MessageHud.MessageType.Center,
                    RiftLocalization.Get("rift_key_need_partner"));
                __result = true;
                return false;
            }

            // 이 제단 근처에 이미 게이트웨이가 열려 있으면 막는다.
            if (player != null && Gateway.RiftGatewayRegistry.HasGatewayNear(__instance.transform.position, 5f))
            {
                Chat.instance?.SetNpcText(player.gameObject, Vector3.up * 2f, 20f, 5f,
                    "", RiftLocalization.Get("rift_altar_busy"), false);
                __result = true;
                return false;
            }

            // The bypass needs both the config switch and recognized local admin status.
            bool bypass = Plugin.Global.Admin.BypassEnabled && AdminStatus.IsLocalAdmin;
            Plugin.Log.LogInfo($"[RiftAltarPatch] 어드민 판정: General.Admin={Plugin.Global.Admin.BypassEnabled}, 서버 어드민/호스트={AdminStatus.IsLocalAdmin} → bypass={bypass}");
            // If the switch is on but admin status is not yet known, the status is requested again
            // and a notice is shown. This use still goes through the normal checks.
            if (Plugin.Global.Admin.BypassEnabled && !AdminStatus.IsLocalAdmin && player != null)
            {
                AdminStatus.Request();
                player.Message(MessageHud.MessageType.TopLeft,
                    RiftLocalization.Get("rift_admin_not_recognized"));
            }
            if (bypass)
            {
                Plugin.Log.LogInfo($"[RiftAltarPatch] 어드민 무조건 통과 — 모든 조건 스킵 (tier={tier.TierId})");
            }
            else
            {

            // 개인 보스 처치 기록 확인
            bool killedNow = player != null
                && BossKillStore.HasKilled(player.GetPlayerID(), tier.TierId);
            // This passes when the tier does not require a kill or the cached record shows one.
            // The cache may be stale, which is why a refused attempt requests a fresh copy.
            bool bossCleared = !tier.Altar.RequireBossKilled || killedNow;
            Plugin.Log.LogInfo($"[RiftAltarPatch] requireBossKilled={tier.Altar.RequireBossKilled} " +
                $"personalKill({tier.TierId})={killedNow} → bossCleared={bossCleared}");
            if (!bossCleared)
            {
                // 처치 기록을 다시 조회해 둔다.
                BossKillStore.Request();
                Plugin.Log.LogInfo($"[RiftAltarPatch] 보스 미처치 — 안내 후 차단");
                user.Message(MessageHud.MessageType.Center, RiftLocalization.Get("rift_altar_need_kill"));
                __result = true;
                return false;
            }

            // Daily rift limit per tier.
            if (player != null && !Session.RiftDailyLimit.CanUseToday(player, tier.TierId,
                    chosenKey != null ? chosenKey.Players == 2 && partyPeerIds.Count == 1 : partyPeerIds.Count == 1))
            {
                user.Message(MessageHud.MessageType.Center, RiftLocalization.Get("rift_altar_limit"));
                __result = true;
                return false;
            }

            // Nothing has been consumed yet when a tier without a "normal" difficulty falls back
            // to vanilla.
            if (!tier.Difficulties.TryGetValue("normal", out var normal))
            {
                Plugin.Log.LogWarning($"[RiftAltarPatch] normal 난이도 컨피그 없음 — 바닐라로 통과");
                return true;
            }

            if (chosenKey != null)
            {
                // 열쇠 1개 소비
                if (user.GetInventory().CountItems(shared) < 1)
                {
                    __result = true;
                    return false;
                }
                user.GetInventory().RemoveItem(shared, 1);
            }
            else
            {
                // On the trophy path the required amount comes from the matching consume entry.
                var consumeCfg = normal.Unlock.Consume.FirstOrDefault(c => c.Prefab == prefabName);
                if (consumeCfg == null)
                {
                    Plugin.Log.LogWarning($"[RiftAltarPatch] unlock.consume에 {prefabName} 없음 — 바닐라로 통과");
                    return true;
                }

                int have = user.GetInventory().CountItems(shared);
                Plugin.Log.LogInfo($"[RiftAltarPatch] 보유량 {have}/{consumeCfg.Amount}");

                if (have < consumeCfg.Amount)
                {
                    // The message shows the prefab name with "have/needed", for example "TrophyX
                    // 1/3".
                    user.Message(MessageHud.MessageType.Center,
                        $"{prefabName} {have}/{consumeCfg.Amount}");
                    __result = true;
                    return false;
                }

                user.GetInventory().RemoveItem(shared, consumeCfg.Amount);
            }
            } // bypass 아님

            // The bypass path also skips the normal-config check and all consumption, but it still
            // reaches this spawn.
            bool isTwo = chosenKey != null ? chosenKey.Players == 2 && partyPeerIds.Count == 1 : partyPeerIds.Count == 1;
            Plugin.Log.LogInfo($"[RiftAltarPatch] 파티원 {partyPeerIds.Count}명, 열쇠={chosenKey?.Prefab ?? "없음"} → {(isTwo ? "2인" : "1인")} 균열 (tier={tier.TierId})");
            // The owner id is 0 when the user is not a Player. The partner peer id is passed only
            // in two-person mode, where partyPeerIds has exactly one entry, so index 0 exists.
            Gateway.RiftGatewaySpawner.SpawnAbove(__instance, user.transform.position, tier.TierId,
                player != null ? player.GetPlayerID() : 0L, isTwo ? partyPeerIds[0] : 0L);
            user.Message(MessageHud.MessageType.Center, "Rift Gateway opened.");
            Plugin.Log.LogInfo($"[RiftAltarPatch] 균열 게이트웨이 생성 완료");
            __result = true;
            return false;
        }

        /// <summary>
        /// This returns the first enabled tier whose normal difficulty lists the item as either a
        /// consume item or a key. If two tiers list the same prefab, the earlier one in
        /// Plugin.Tiers wins.
        /// </summary>
        private static Config.TierConfig FindTierByConsumeItem(string itemName)
        {
            foreach (var cfg in Plugin.Tiers)
            {
                if (!cfg.Enabled) continue;
                if (!cfg.Difficulties.TryGetValue("normal", out var normal)) continue;
                if (normal.Unlock.Consume.Any(c => c.Prefab == itemName)) return cfg;
                if (normal.Unlock.Keys.Any(k => k.Prefab == itemName)) return cfg;
            }
            return null;
        }

        /// <summary>해당 티어의 열쇠 항목 설정을 찾는다(없으면 null — 트로피 경로).</summary>
        private static Config.UnlockKeyConfig FindKey(Config.TierConfig tier, string itemName)
        {
            // A null result sends UseItem down the trophy path.
            return tier.Difficulties.TryGetValue("normal", out var n)
                ? n.Unlock.Keys.FirstOrDefault(k => k.Prefab == itemName) : null;
        }
    }
}
