using HarmonyLib;
using System;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using Rift.Event;
using Rift.Gateway;
using Rift.Session;
using Rift.Util;
using UnityEngine;

namespace Rift.Command
{
    /// <summary>
    /// 이벤트 균열 개방/강제 종료 RPC — 명령이 보낸 의도는 서버가 peer 관리자 여부를 검증한 뒤
    /// 실행하고 그 결과(성공/중복 차단/없음/거부/무효)를 보낸 peer에만 답한다.
    /// 초기 데이터와 던전 시드는 서버가 정해 답장에 싣는다.
    /// 강제 종료는 모든 peer로 fan-out한다 — 대상 플레이어는 각 peer가 보유한다.
    ///
    /// Event rift open/force-close RPCs — the server verifies the peer's admin status
    /// before doing anything and answers only the sending peer with the outcome
    /// (success/dup-blocked/missing/denied/invalid). Initial data and the dungeon seed
    /// are chosen server-side and carried in the reply.
    /// Force-end fans out to every peer — each peer holds its own players.
    /// </summary>
    internal static class RiftEventRpc
    {
        private const string OpenRpc = "Rift.EventOpen";
        private const string CloseRpc = "Rift.EventClose";
        private const string ReplyRpc = "Rift.EventReply";
        private const string ForceEndRpc = "Rift.EventForceEnd";

        // 이벤트 균열이 사라졌음을 전체 방송하는 RPC.
        private const string EndedRpc = "Rift.EventEnded";

        /// <summary>
        /// 같은 tier의 종료 안내가 겹쳐 들어오면 이 시간 안에는 한 번만 띄운다.
        /// </summary>
        private const float EndedDedupSeconds = 20f;

        internal static void Register()
        {
            // With no ZRoutedRpc instance, none of the RPCs below are registered, the sub-RPCs
            // included. The ZNet.Awake postfix calls this again on every Awake.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<string>(OpenRpc,
                (sender, arg) => OnOpenRequest(sender, arg));
            ZRoutedRpc.instance.Register<string>(CloseRpc,
                (sender, arg) => OnCloseRequest(sender, arg));
            ZRoutedRpc.instance.Register<string>(ReplyRpc,
                (sender, arg) => OnReply(sender, arg));
            ZRoutedRpc.instance.Register<string>(ForceEndRpc,
                (sender, arg) => OnForceEnd(sender, arg));
            ZRoutedRpc.instance.Register<string>(EndedRpc,
                (sender, arg) => OnEnded(sender, arg));

            // rift del/alldel — 세계 정리 RPC.
            RiftDelRpc.Register();

            // rift pass — Rift 보스의 HP 단계 1/3 즉시 소모(테스트용).
            RiftPhasePassRpc.Register();

            // 2p 클리어 보상 코인.
            RiftRewardRpc.Register();

            // 설정값 저장 요청.
            Rift.Event.RiftEventSettingsRpc.Register();

            // 목록 패널 요청/수신.
            Rift.Event.RiftEventListRpc.Register();
        }

        internal static void SendRequest(bool open, string tierId, int dungeonSeed = 0)
        {
            if (ZRoutedRpc.instance == null) return;
            // Open sends tier and seed joined, while close sends the bare tierId. OnCloseRequest
            // takes its whole argument as the tierId, so the two formats must not be swapped.
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), open ? OpenRpc : CloseRpc,
                open
                    ? Rift.Dungeon.Gen.DungeonSeedRules.JoinOpenArg(tierId, dungeonSeed)
                    : tierId);
        }

        /// <summary>
        /// 다른 RPC(del/phase pass 등)가 같은 관리자 판정을 공유한다.
        /// 호스트 자신(서버 peer)은 곧 관리자다.
        /// </summary>
        internal static bool IsAdminSender(long sender)
        {
            // The host's own id is accepted before any peer lookup. A host-issued request
            // therefore never depends on the admin list.
            if (sender == ServerPeer.Id()) return true;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // A sender with no peer entry, for example one that has disconnected, is not an admin
            // and gets "denied".
            return peer != null && ZNet.instance.IsAdmin(peer.m_rpc.GetSocket().GetHostName());
        }

        // 결과 코드와 초기 데이터를 한 메시지에 실어 보낸다 — 두 RPC로 나누면 도착 순서가 뒤집힐 수 있다.
        // Code and initial data travel in one payload so their order cannot flip.
        internal static void Reply(long target, string code, string tierId, string gimmickCsv = "",
            string gimmickHpCsv = "", string gimmickCfg = "", string rewardSnapshot = "",
            string gimmickHold = "", int dungeonSeed = 0)
        {
            // OnReply splits the whole payload on '|'. A '|' inside tierId or any tail field would
            // shift every column after it.
            string tail = Rift.Dungeon.Gen.DungeonSeedRules.ReplyTail(gimmickCsv, gimmickHpCsv, gimmickCfg,
                rewardSnapshot, gimmickHold, dungeonSeed);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, ReplyRpc, code + "|" + tierId + tail);
        }

        private static void Scan(string prefab, string tierId, List<ZDO> result)
        {
            if (ZDOMan.instance == null) return;
            var found = new List<ZDO>();
            var position = 0;
            // Each pass continues from position. The loop stops once the iterative call returns
            // true, and ScanGuard caps the number of passes so the handler always returns.
            for (var guard = 0; guard < ScanGuard; guard++)
            {
                if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref position)) break;
            }
            foreach (var zdo in found)
            {
                // Only ZDOs flagged Rift_Event == 1 count. Regular gateways and arenas built from
                // the same prefabs are ignored.
                if (zdo == null || zdo.GetInt("Rift_Event", 0) != 1) continue;
                // tierId가 null이면 이벤트이기만 하면 된다.
                if (tierId != null && zdo.GetString("Rift_TierId", "") != tierId) continue;
                result.Add(zdo);
            }
        }

        internal const int ScanGuard = 100000;

        /// <summary>제단을 찾는 최대 수평 거리.</summary>
        private const float AltarReach = 20f;

        /// <summary>
        /// tier 제단과 같은 보스 프리팹을 가진 제단 중 수평 거리 AltarReach 안에서 가장 가까운 것을 고른다.
        /// Picks the nearest altar of the tier's boss prefab within AltarReach (planar distance).
        /// </summary>
        private static OfferingBowl FindNearestAltar(string tierId, Vector3 from)
        {
            // An unknown tier, or one with no altar configured, returns null. The caller then
            // opens the gateway without an altar.
            var tier = Plugin.Tiers?.Find(t => t.TierId == tierId);
            if (tier == null || tier.Altar == null) return null;

            OfferingBowl best = null;
            // Starting at AltarReach makes the limit both the cutoff and the running best. Bowls
            // at 12 and 18 give 12; a bowl at 25 is never picked. On an exact tie, the later bowl
            // wins.
            var bestDistance = AltarReach;
            // FindObjectsOfType only returns loaded objects, so only altars loaded on this client
            // can be chosen.
            foreach (var bowl in UnityEngine.Object.FindObjectsOfType<OfferingBowl>())
            {
                if (bowl == null || bowl.m_bossPrefab == null || bowl.m_bossPrefab.name != tier.Altar.BossPrefab) continue;
                var position = bowl.transform.position;
                // Height is ignored, so an altar above or below the player still counts if it is
                // within 20 horizontally.
                var planar = new Vector2(position.x - from.x, position.z - from.z).magnitude;
                if (planar > bestDistance) continue;
                bestDistance = planar;
                best = bowl;
            }
            return best;
        }

        /// <summary>
        /// 부재 판단의 하드 소스 — 이벤트 입구 ZDO와 이벤트 전장 프리팹 ZDO를 순회로 스캔한다.
        /// Hard source for the absent check: scans event gateway and event arena ZDOs by iteration.
        /// </summary>
        internal static void FindEvent(string tierId, List<ZDO> gateways, List<ZDO> arenas)
        {
            // A null tierId finds the gateways and arenas of every event tier.
            Scan("Rift_Gateway", tierId, gateways);
            foreach (var prefab in RiftArenaPrefab.AllPrefabNames) Scan(prefab, tierId, arenas);
        }

        private static bool ServerGuard(long sender, string tierId)
        {
            // Only the server acts on these requests. Any other peer receiving them does nothing
            // and sends no reply.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return false;

            if (!IsAdminSender(sender))
            {
                Plugin.Log.LogWarning($"[Rift] 관리자가 아닌 이벤트 균열 요청 거부: sender={sender}");
                Reply(sender, "denied", tierId);
                return false;
            }

            // 해석한 tier가 자기 자신이고 활성이어야 한다.
            // Must resolve to itself and be enabled.
            if (!RiftEventTiers.TryResolve(tierId, out string resolved) || resolved != tierId
                || !RiftEventTiers.IsEnabled(tierId))
            {
                Reply(sender, "invalid", tierId);
                return false;
            }
            return true;
        }

        private static void OnOpenRequest(long sender, string arg)
        {
            // The seed is split off before the guard runs, so a "denied" or "invalid" reply still
            // names the tier.
            var tierId = Rift.Dungeon.Gen.DungeonSeedRules.SplitOpenArg(arg, out int forcedSeed, out bool badSeed);
            if (!ServerGuard(sender, tierId)) return;

            // 지정 시드는 던전 tier에서만 의미가 있다.
            // A forced seed only means something on a dungeon tier.
            bool dungeon = ArenaEntryHeight.IsDungeonTier(tierId);
            // A malformed seed is rejected. A forced seed greater than 0 on a non-dungeon tier is
            // also rejected rather than dropped.
            if (badSeed || (forcedSeed > 0 && !dungeon))
            {
                Reply(sender, "invalid", tierId);
                return;
            }

            var gateways = new List<ZDO>();
            var arenas = new List<ZDO>();
            FindEvent(tierId, gateways, arenas);
            // Either a gateway or an arena alone counts as busy. An event whose gateway has closed
            // but whose fight is still running blocks a new open.
            if (gateways.Count > 0 || arenas.Count > 0)
            {
                Reply(sender, "busy", tierId);
                return;
            }

            // 초기 데이터를 서버가 정해 발신 peer에 실어 보낸다.
            // Initial data is chosen server-side and sent to the requesting peer.
            RiftEventSettingsStore.BuildOpen(tierId, out var gimmickCsv, out var gimmickHpCsv, out var gimmickCfg,
                out var rewardSnapshot, out var gimmickHold);
            // 던전 시드도 여기서 확정한다 — 지정 시드가 없으면 무작위.
            int dungeonSeed = dungeon ? (forcedSeed > 0 ? forcedSeed : UnityEngine.Random.Range(1, int.MaxValue)) : 0;
            // The integer form of Random.Range excludes its maximum, so the seed is 1 to
            // int.MaxValue - 1. It is never 0, which keeps 0 meaning "no seed" on the client.
            Reply(sender, "open_ok", tierId, gimmickCsv, gimmickHpCsv, gimmickCfg, rewardSnapshot, gimmickHold, dungeonSeed);
        }

        private static void OnCloseRequest(long sender, string tierId)
        {
            if (!ServerGuard(sender, tierId)) return;

            var gateways = new List<ZDO>();
            var arenas = new List<ZDO>();
            FindEvent(tierId, gateways, arenas);
            // "none" is sent only when both lists are empty. An arena left without a gateway still
            // gets closed.
            if (gateways.Count == 0 && arenas.Count == 0)
            {
                Reply(sender, "none", tierId);
                return;
            }

            foreach (var zdo in gateways)
            {
                // 서버에 로드된 입구는 정상 종료 경로를 쓴다.
                if (RiftGatewayRegistry.CloseByZdo(zdo.m_uid, "riftclose"))
                    continue;

                // 서버에 로드되지 않은 입구는 ZDO만 직접 지운다.
                zdo.SetOwner(ZDOMan.GetSessionID());
                // The server takes ownership of the unloaded ZDO before destroying it.
                ZDOMan.instance.DestroyZDO(zdo);
            }

            // 서버에 로드되지 않은 전장은 그 슬롯의 잔재(전장 기록과 주변)를 정리한다.
            foreach (var zdo in arenas)
                if (ZNetScene.instance == null || ZNetScene.instance.FindInstance(zdo) == null)
                    StaleArenaSweeper.ClearSlotRemnants(zdo.GetPosition(), forced: true);

            // 모든 peer가 자기 쪽 대상 플레이어와 전장을 정리하도록 알린다.
            // Tell every peer; each evicts its locally held player.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, ForceEndRpc, tierId);

            // 전장이 없으면 여기서 직접 종료를 알린다.
            if (arenas.Count == 0) AnnounceEnded(tierId);

            // The sender's reply goes out only after the force-end broadcast has been sent.
            Reply(sender, "closed", tierId);
        }

        /// <summary>Show로 띄운 문구를 구독자에게도 알린다.</summary>
        internal static event Action<string> Shown;

        internal static void Show(string text)
        {
            // Subscribers, the console and the centre message each get the text. Each step
            // tolerates a missing console or player.
            Shown?.Invoke(text);
            Console.instance?.Print(text);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        private static void OnReply(long sender, string payload)
        {
            // 서버 peer가 보낸 답장만 받아들인다.
            if (ZRoutedRpc.instance == null || sender != ServerPeer.Id()) return;
            var parts = payload.Split('|');
            // Replies with a column count the seed rules reject are dropped with no notice.
            if (!Rift.Dungeon.Gen.DungeonSeedRules.IsValidReplyFieldCount(parts.Length)) return;

            var code = parts[0];
            var tierId = parts[1];
            var tierName = RiftEventTexts.TierName(tierId);

            switch (code)
            {
                case "open_ok":
                {
                    // 서버가 정한 초기 데이터와 시드로 로컬 Player 근처에 입구를 세운다.
                    var gimmickCsv = parts.Length >= 4 ? parts[2] : "";
                    // Columns are filled by count, so a reply built with an empty tail still gives
                    // empty strings here.
                    var gimmickHpCsv = parts.Length >= 4 ? parts[3] : "";
                    var gimmickCfg = parts.Length >= 5 ? parts[4] : "";
                    var rewardSnapshot = parts.Length >= 6 ? parts[5] : "";
                    var gimmickHold = parts.Length >= 7 ? parts[6] : "";
                    // 시드는 8열일 때만 실려 온다.
                    int dungeonSeed = parts.Length == 8
                        && Rift.Dungeon.Gen.DungeonSeedRules.TryParseSeed(parts[7], out int seed) ? seed : 0;
                    // Only the peer that sent the request receives open_ok, so the gateway is
                    // spawned on that peer. The failure paths inside SpawnAtLocalPlayer show their
                    // own notices.
                    if (SpawnAtLocalPlayer(tierId, gimmickCsv, gimmickHpCsv, gimmickCfg, rewardSnapshot, gimmickHold, dungeonSeed))
                        Show(RiftEventTexts.Get("rift_event_opened", tierName));
                    break;
                }
                case "closed":
                    Show(RiftEventTexts.Get("rift_event_closed", tierName));
                    break;
                case "busy":
                    Show(RiftEventTexts.Get("rift_event_busy", tierName));
                    break;
                case "none":
                    Show(RiftEventTexts.Get("rift_event_none", tierName));
                    break;
                case "denied":
                    Show(RiftEventTexts.Get("rift_event_denied"));
                    break;
                case "invalid":
                    // The raw id is shown, because an invalid id may have no tier name.
                    Show(RiftEventTexts.Get("rift_event_invalid", parts[1]));
                    break;
            }
        }

        /// <summary>
        /// 로컬 Player 근처의 제단에 이벤트 입구를 세운다. 근처에 제단이 없으면
        /// 제단 없이 Player 앞에 여는 경로로 간다.
        ///
        /// Spawns the event gateway at the altar nearest the local player. With no altar
        /// nearby, it opens in front of the player without an altar.
        /// </summary>
        private static bool SpawnAtLocalPlayer(string tierId, string gimmickCsv, string gimmickHpCsv,
            string gimmickCfg, string eventReward, string gimmickHold, int dungeonSeed)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                Show(RiftEventTexts.Get("rift_event_notready"));
                return false;
            }

            var altar = FindNearestAltar(tierId, player.transform.position);
            if (altar == null)
            {
                // With no altar in reach, the gateway is placed from the player's position and
                // facing.
                return RiftGatewaySpawner.SpawnEventFree(player.transform.position, player.transform.forward,
                    tierId, player.GetPlayerID(), gimmickCsv, gimmickHpCsv, gimmickCfg, eventReward, gimmickHold, dungeonSeed)
                       != null;
            }

            // 제단 바로 근처에 이미 입구가 있으면 열지 않고 알린다.
            if (RiftGatewayRegistry.HasGatewayNear(altar.transform.position, 5f))
            {
                // The 5 m check is made only when an altar was found. The free spawn path skips
                // it.
                Show(RiftEventTexts.Get("rift_event_altar_busy"));
                return false;
            }

            return RiftGatewaySpawner.SpawnEvent(altar, player.transform.position, tierId, player.GetPlayerID(),
                gimmickCsv, gimmickHpCsv, gimmickCfg, eventReward, gimmickHold, dungeonSeed) != null;
        }

        /// <summary>
        /// 강제 종료 — 이 peer에 로드된 입구를 닫고, 로컬 플레이어를 내보내고, 해당 전장의 종료를 시작한다.
        /// Force-end — closes loaded gateways, evicts the local player and starts ending the arenas.
        /// </summary>
        private static void OnForceEnd(long sender, string tierId)
        {
            // Only force-ends sent by the server are acted on.
            if (ZRoutedRpc.instance == null || sender != ServerPeer.Id()) return;

            // 이 peer에 로드된 입구를 먼저 정상 종료시킨다.
            // Close locally-loaded gateways first.
            RiftGatewayRegistry.CloseEvent(tierId, "riftclose 강제 종료");

            // 이 peer의 로컬 플레이어가 해당 이벤트 안에 있으면 내보낸다.
            var player = Player.m_localPlayer;
            // The player is evicted only when both the event flag and the stored tier match. A
            // player in another tier's event stays.
            if (player != null
                && ArenaDeathState.IsEvent(player.GetPlayerID())
                && ArenaDeathState.TryGetTierId(player.GetPlayerID(), out var playerTier)
                && playerTier == tierId)
            {
                ArenaLifecycleComponent.EvictLocalForEventEnd(player);
            }

            // 해당 tier의 이벤트 전장은 강제 종료를 시작한다.
            foreach (var lifecycle in new List<ArenaLifecycleComponent>(ArenaLifecycleComponent.Active))
            {
                // Looping over a copy keeps the loop valid if Active changes while arenas begin
                // ending.
                if (lifecycle == null || lifecycle.IsDestroyed || !lifecycle.IsEvent()) continue;
                if (lifecycle.EventTierId() != tierId) continue;
                lifecycle.BeginForcedEventEnd();
            }
        }

        /// <summary>이벤트 균열이 사라졌음을 전체에 알린다. Announces the end to everyone.</summary>
        internal static void AnnounceEnded(string tierId)
        {
            // An empty tierId is never broadcast.
            if (ZRoutedRpc.instance == null || string.IsNullOrEmpty(tierId)) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, EndedRpc, tierId);
        }

        private static readonly Dictionary<string, float> LastEndedShown = new Dictionary<string, float>();

        private static void OnEnded(long sender, string tierId)
        {
            var now = Time.time;
            // Notices for the same tier at t=100 and t=115 show once; one at t=125 shows again.
            if (LastEndedShown.TryGetValue(tierId, out var shownAt) && now - shownAt < EndedDedupSeconds) return;
            // The time is recorded before the player check. A notice that arrives with no local
            // player still suppresses repeats for 20 seconds.
            LastEndedShown[tierId] = now;

            var player = Player.m_localPlayer;
            if (player == null) return;
            var text = RiftEventTexts.Get("rift_event_vanish", RiftEventTexts.TierName(tierId));
            player.Message(MessageHud.MessageType.Center, text);
            player.Message(MessageHud.MessageType.TopLeft, text);
        }
    }

    /// <summary>
    /// ZNet.Awake마다 재등록해 새 세션에도 RPC가 유지되게 한다.
    /// Registers on every ZNet.Awake so it survives new sessions.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNet_Awake_RiftEventRpcPatch
    {
        [HarmonyPostfix]
        private static void Postfix() => RiftEventRpc.Register();
    }
}
