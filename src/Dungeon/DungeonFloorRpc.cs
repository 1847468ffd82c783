using System.Collections;
using HarmonyLib;
using UnityEngine;
using Rift.Arena;
using Rift.Command;
using Rift.Session;
using Rift.Util;
using Rift.Wave;

namespace Rift.Dungeon
{
    /// <summary>
    /// 다음 층 전환의 서버 권위 통신.
    /// <para>
    /// 클라이언트 → 서버(<c>Rift.DungeonFloorReq</c>): 슬롯 + 요청 층 + 사유. 클리어 사유는 서버가
    /// 아레나 ZDO(<c>Rift_DnPortal</c>=2)를 읽어 검증하고, 관리 명령 사유는 관리자 발신자인지로 검증한다.
    /// </para>
    /// <para>
    /// 서버 → 모두(<c>Rift.DungeonFloor</c>): 슬롯 + 층. 각 클라이언트가 자기 층을 바꾸고,
    /// 그 슬롯의 멤버면 새 층 입구로 옮겨진다.
    /// </para></summary>
    internal static class DungeonFloorRpc
    {
        private const string RpcName = "Rift.DungeonFloor";
        private const string ReqRpcName = "Rift.DungeonFloorReq";
        private const float BuildWaitSeconds = 3f;   // 목표 층이 이 시간 안에 못 지어지면 전환 취소 — 바닥 없이 떨어지지 않게

        internal static void Register()
        {
            // This runs from the ZNet.Awake postfix, and either side is skipped while
            // ZRoutedRpc.instance is null.
            ZRoutedRpc.instance?.Register<int, int>(RpcName, OnReceive);
            ZRoutedRpc.instance?.Register<int, int, int>(ReqRpcName, OnRequest);
        }

        /// <summary>클라이언트: 다음 층으로 가 달라고 서버에 요청한다 — 판정은 서버가 한다.</summary>
        internal static void Request(int slotIndex, int floor, FloorReason reason)
        {
            if (ZRoutedRpc.instance == null || slotIndex < 0) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer.Id(), ReqRpcName, slotIndex, floor, (int)reason);
        }

        /// <summary>서버: 요청을 검증 규칙(<see cref="DungeonFloorRules"/>)으로 판정한다.</summary>
        private static void OnRequest(long sender, int slotIndex, int floor, int reason)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            // Admin status comes from the sender check, never from the reason alone.
            bool isAdmin = reason == (int)FloorReason.AdminRemote && RiftEventRpc.IsAdminSender(sender);
            int portalState = 0, currentFloor = 0;
            // Only Cleared reads the ZDO. For AdminRemote, the portal state and current floor stay
            // 0, and Validate returns before using them.
            if (reason == (int)FloorReason.Cleared)
            {
                ZDO zdo = FindArenaZdo(slotIndex);
                if (zdo == null)
                {
                    Plugin.Log.LogWarning($"[Rift][던전] 층 이동 요청 거부: slot={slotIndex}의 던전 아레나 ZDO를 서버가 찾지 못함 (sender={sender})");
                    return;
                }
                portalState = zdo.GetInt("Rift_DnPortal", 0);
                currentFloor = zdo.GetInt("Rift_DungeonFloor", 0);
            }
            FloorVerdict verdict = DungeonFloorRules.Validate(reason, isAdmin, portalState, currentFloor, floor, DungeonFloorRules.MaxFloorIndex);
            if (verdict != FloorVerdict.Ok)
            {
                Plugin.Log.LogWarning($"[Rift][던전] 층 이동 요청 거부({verdict}): slot={slotIndex} 요청 층={floor + 1} 이유={reason} 포탈={portalState} 현재 층={currentFloor + 1} sender={sender}");
                return;
            }
            Plugin.Log.LogInfo($"[Rift][던전] 층 이동 승인: slot={slotIndex} -> 층 {floor + 1} (이유={(FloorReason)reason}, sender={sender})");
            // Target 0 broadcasts the result to every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, slotIndex, floor);
        }

        /// <summary>서버가 슬롯의 던전 아레나 ZDO를 찾는다(층/포탈 권위값의 출처)</summary>
        private static ZDO FindArenaZdo(int slotIndex)
        {
            if (ZDOMan.instance == null) return null;
            System.Collections.Generic.List<ZDO> zdos = new System.Collections.Generic.List<ZDO>();
            int cursor = 0;
            // The guard bounds the iterative scan. Each call appends to zdos and returns true once
            // the scan is complete.
            for (int guard = 0; guard < 100000; guard++)
                if (ZDOMan.instance.GetAllZDOsWithPrefabIterative("Rift_ArenaDeepNorth", zdos, ref cursor)) break;
            foreach (ZDO zdo in zdos)
                if (zdo != null && zdo.GetInt("Rift_Slot", -1) == slotIndex) return zdo;
            return null;
        }

        private static void OnReceive(long sender, int slotIndex, int floor)
        {
            // Floor changes are accepted only from the server peer.
            if (sender != ServerPeer.Id())
            {
                Plugin.Log.LogWarning($"[Rift][던전] 서버가 아닌 발신자의 층 이동 통지 무시: sender={sender}");
                return;
            }
            if (!ArenaSpawnCoordinator.TryGetLifecycle(slotIndex, out var lifecycle) || lifecycle == null || lifecycle.IsDestroyed)
                return;
            DungeonBuilder builder = lifecycle.GetComponent<DungeonBuilder>();
            if (builder == null) return;
            // Every client updates its floor for the slot, but only members of that slot are
            // moved.
            builder.SetCurrentFloor(floor);
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || SpectateController.IsSpectating) return;
            if (!ArenaDeathState.TryGetSlotIndex(player.GetPlayerID(), out int target) || target != slotIndex) return;
            if (!lifecycle.IsMember(player)) return;
            Vector3 root = lifecycle.transform.position;
            builder.StartCoroutine(TeleportWhenBuilt(builder, player, root, builder.CurrentFloor));
        }

        /// <summary>
        /// 목표 층이 완전히 지어진 뒤에 입구로 옮긴다 — 벽 없는 빈 바닥에 떨어지지 않게.
        /// 제한 시간 안에 지어지지 않으면 이동을 취소한다.
        /// </summary>
        private static IEnumerator TeleportWhenBuilt(DungeonBuilder builder, Player player, Vector3 root, int floor)
        {
            float start = Time.time;
            while (!builder.IsFloorBuilt(floor))
            {
                if (Time.time - start > BuildWaitSeconds)
                {
                    Plugin.Log.LogWarning($"[Rift][Dungeon] 층 {floor + 1}이 {BuildWaitSeconds:0.#}초 안에 지어지지 않아 이동 취소(바닥 없이 떨어지지 않게)");
                    yield break;
                }
                yield return null;   // 빌드가 끝날 때까지 한 프레임씩 기다림
            }
            // One extra physics step lets the new floor colliders take effect before the player
            // lands.
            yield return new WaitForFixedUpdate();   // 바닥 콜라이더 반영 한 물리 프레임 더
            // The move is cancelled if the player is gone or another floor change came in during
            // the wait.
            if (player == null || builder.CurrentFloor != floor) yield break;
            if (!ArenaEntryHeight.TryDungeonSpot(root, floor, out Vector3 spot)) yield break;   // 입구 자리의 목표 높이
            // Entry protection starts before the player is placed.
            ArenaEntryProtection.Begin(player, root, 0f);
            ArenaRespawnInvulnerability.PlaceAt(player, spot);
            Plugin.Log.LogInfo($"[Rift][던전] 층 이동: 로컬 플레이어를 층 {floor + 1} 입구 안전실로 옮김");
            if (Plugin.Global.General.HealOnWaveClear) WaveClearHeal.Apply(new[] { player });
        }
    }

    /// <summary>
    /// ZNet이 깨어날 때 층 전환 RPC를 등록한다.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNet_Awake_DungeonFloorRpcPatch
    {
        [HarmonyPostfix]
        private static void Postfix() => DungeonFloorRpc.Register();
    }
}
