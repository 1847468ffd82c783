/*
 * Carries dungeon events from a client to the host as one pipe-separated string over a routed RPC,
 * and dispatches them on arrival. Every Send helper fills a fixed layout: slot, player id, kind,
 * then three integers a, b, c, where b is always the floor, plus an optional tail of extra fields.
 * OnReceive splits the string, parses the shared fields once, and calls the handler for the kind
 * on each registered controller whose slot matches and that is host. Registration must happen
 * before messages arrive, which the ZNet.Awake postfix takes care of.
 */
using System;
using System.Globalization;
using HarmonyLib;

namespace Rift.Dungeon
{
    /// <summary>
    /// 던전 보고 RPC: 클라 → 호스트 방 컨트롤러.
    /// ZRoutedRpc 문자열 페이로드, ZNet.Awake Postfix 등록.
    /// </summary>
    internal static class DungeonReqRpc
    {
        private const string RpcName = "Rift.DungeonReq";

        internal static void Register()
        {
            // If ZRoutedRpc.instance is null at this point, the ?. skips registration without any
            // error.
            ZRoutedRpc.instance?.Register<string>(RpcName, OnReceive);
        }

        /// <summary>slot|player|room|roomIndex|floor|inner</summary>
        internal static void SendRoom(int slot, long playerId, int room, int floor, bool inner)
        {
            Send(slot, playerId, "room", room, floor, inner ? 1 : 0);
        }

        internal static void SendZoneClear(int slot, long playerId, int floor)
        {
            Send(slot, playerId, "zoneclear", 0, floor, 0);
        }

        internal static void SendDoorSet(int slot, long playerId, int floor, int doorId, int mode)
        {
            Send(slot, playerId, "doorset", doorId, floor, mode);
        }

        internal static void SendLever(int slot, long playerId, int floor)
        {
            Send(slot, playerId, "lever", 0, floor, 0);
        }

        internal static void SendPortal(int slot, long playerId, int floor)
        {
            Send(slot, playerId, "portal", 0, floor, 0);
        }

        internal static void SendLeverSet(int slot, long playerId, int floor) => Send(slot, playerId, "leverset", 0, floor, 0);

        internal static void SendBossKill(int slot, long playerId, int floor) => Send(slot, playerId, "bosskill", 0, floor, 0);

        /// <summary>구덩이 단면 진입 보고 — 단면 인덱스와 시험 여부.</summary>
        internal static void SendPitHit(int slot, long playerId, int floor, int cutIndex, bool test) => Send(slot, playerId, "pithit", cutIndex, floor, test ? 1 : 0);

        internal static void SendPendHit(int slot, long playerId, int floor, int pendIndex, bool test) => Send(slot, playerId, "pendhit", pendIndex, floor, test ? 1 : 0);
        /// <summary>
        /// This overload sends a 0 test flag and adds four tail fields. OnReceive reads them as
        /// fields 6 to 9 only when all four parse.
        /// </summary>
        internal static void SendPendHit(int slot, long playerId, int floor, int pendIndex, long tHit, int uCm, int wCm, int yCm) =>
            Send(slot, playerId, "pendhit", pendIndex, floor, 0,
                string.Join("|", new[] { tHit.ToString(CultureInfo.InvariantCulture), uCm.ToString(CultureInfo.InvariantCulture), wCm.ToString(CultureInfo.InvariantCulture), yCm.ToString(CultureInfo.InvariantCulture) }));

        internal static void SendArrowTrip(int slot, long playerId, int floor, int trap, int trigger, bool test) =>
            Send(slot, playerId, "arrowtrip", trap, floor, test ? 1 : 0, trigger.ToString(CultureInfo.InvariantCulture));
        internal static void SendArrowHit(int slot, long playerId, int floor, int trap, int emitter, long tHit, bool test) =>
            Send(slot, playerId, "arrowhit", trap, floor, test ? 1 : 0, emitter.ToString(CultureInfo.InvariantCulture) + "|" + tHit.ToString(CultureInfo.InvariantCulture));

        /// <summary>발판 밟힘 보고 — 페이로드는 발판 인덱스뿐이다.</summary>
        internal static void SendPlatStep(int slot, long playerId, int floor, int platIndex) => Send(slot, playerId, "platstep", platIndex, floor, 0);

        /// <summary>함정 설치 보고 — 함정 코드는 마지막 정수 필드로 간다.</summary>
        internal static void SendTrapSet(int slot, long playerId, int floor, int platIndex, int code) => Send(slot, playerId, "trapset", platIndex, floor, code);

        /// <summary>
        /// Drops the message when there is no RPC instance or the slot is negative. The tail is
        /// appended after c, so its fields start at index 6.
        /// </summary>
        private static void Send(int slot, long playerId, string kind, int a, int b, int c, string tail = null)
        {
            if (ZRoutedRpc.instance == null || slot < 0) return;
            string payload = string.Join("|", new[] {
                slot.ToString(CultureInfo.InvariantCulture), playerId.ToString(CultureInfo.InvariantCulture),
                kind, a.ToString(CultureInfo.InvariantCulture), b.ToString(CultureInfo.InvariantCulture), c.ToString(CultureInfo.InvariantCulture) });
            if (tail != null) payload += "|" + tail;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, payload);
        }

        /// <summary>
        /// Returns -1 when field i is missing or not an integer. The arrow kinds use it for their
        /// tail values.
        /// </summary>
        private static long Field(string[] f, int i) => f.Length > i && long.TryParse(f[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : -1L;

        /// <summary>해당 슬롯의 호스트 컨트롤러만 처리한다 — 서버 권위의 핵심.</summary>
        private static void OnReceive(long sender, string payload)
        {
            // With no controllers there is nothing to dispatch to, so the payload is not even
            // parsed.
            if (DungeonRoomController.Instances.Count == 0) return;
            var f = payload.Split('|');
            // Needs at least slot, player, kind, a and b. A missing c makes inner false and
            // reqCode 0.
            if (f.Length < 5) return;
            if (!int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot)) return;
            if (!long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long playerId)) return;
            // By the Send layout, f[3] carries the a argument (room, door, cut or trap index) and
            // f[4] carries the floor. The locals named floor and aArg hold them in that order.
            if (!int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int floor)) return;
            if (!int.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int aArg)) return;
            // Only the exact text "1" counts as true.
            bool inner = f.Length > 5 && f[5] == "1";
            // pendhit tail = tHit|uCm|wCm|yCm — 인스턴스별 재파싱을 피해 바깥에서 한 번만.
            long pHadTrip = 0; int pReqX = 0, pReqZ = 0, pYNow = 0;
            // Needs all ten fields and stops at the first one that fails to parse. Locals not yet
            // reached keep 0, and pendTail is false.
            bool pendTail = f.Length >= 10
                && long.TryParse(f[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out pHadTrip)
                && int.TryParse(f[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out pReqX)
                && int.TryParse(f[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out pReqZ)
                && int.TryParse(f[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out pYNow);
            // c read as an integer: the door mode for doorset, the trap code for trapset, and a
            // test flag (1) for pithit, pendhit and the arrow kinds.
            int reqCode = (f.Length > 5 && int.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pc)) ? pc : 0;
            // Iterates over a snapshot, so a handler may change Instances without breaking the
            // loop. Unknown kinds match no branch and are ignored.
            foreach (var ctrl in DungeonRoomController.Instances.ToArray())
            {
                // The IsHost check means clients holding the same slot ignore the report.
                if (ctrl == null || ctrl.SlotIndex != slot || !ctrl.IsHost) continue;
                if (f[2] == "room") ctrl.HandleRoomReport(playerId, floor, aArg, inner, UnityEngine.Time.timeAsDouble);
                else if (f[2] == "zoneclear") ctrl.HandleZoneClear(playerId, aArg);
                else if (f[2] == "doorset") ctrl.HandleDoorSet(floor, aArg, reqCode);
                else if (f[2] == "lever") ctrl.HandleLever(playerId, aArg);
                else if (f[2] == "portal") ctrl.HandlePortal(playerId, aArg);
                else if (f[2] == "leverset") ctrl.HandleLeverSet(aArg);
                else if (f[2] == "bosskill") ctrl.HandleBossKill(aArg);
                else if (f[2] == "pithit") ctrl.HandlePitHit(playerId, floor, aArg, reqCode == 1);
                else if (f[2] == "pendhit") ctrl.HandlePendHit(playerId, floor, aArg, reqCode == 1, pendTail, pHadTrip, pReqX, pReqZ, pYNow);
                else if (f[2] == "platstep") ctrl.HandlePlatStep(playerId, floor, aArg);
                else if (f[2] == "arrowtrip") ctrl.HandleArrowTrip(playerId, floor, aArg, (int)Field(f, 6), reqCode == 1);
                else if (f[2] == "arrowhit") ctrl.HandleArrowHit(playerId, floor, aArg, (int)Field(f, 6), Field(f, 7), reqCode == 1);
                else if (f[2] == "trapset") ctrl.HandleTrapSet(floor, aArg, reqCode);
            }
        }
    }

    /// <summary>ZNet 생성 시 RPC 등록 — 안 묶이면 보고가 호스트에 닿지 않는다.</summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNet_Awake_DungeonReqRpcPatch
    {
        /// <summary>
        /// Runs after ZNet.Awake, so the routed RPC is bound every time a ZNet is created.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix()
        {
            DungeonReqRpc.Register();
        }
    }
}
