namespace Rift.Dungeon
{
    /// <summary>
    /// 다음 층 전환의 순수 판정 규칙. 게임 영역을 참조하지 않는 순수 로직이라 단위 검증할 수 있다.
    /// <para>
    /// 검증 순서: 알 수 없는 사유 → 층 범위([0, maxFloor]) → 사유별(관리 명령=관리자 송신,
    /// 클리어=포탈 상태 2) → 요청 층 == 현재 층 + 1.
    /// </para></summary>
    internal static class DungeonFloorRules
    {
        /// <summary>서버가 판단할 마지막 층(보스 층).</summary>
        internal const int MaxFloorIndex = 3;

        /// <summary>
        /// 전환 판정: 사유 → 층 범위 → 사유별 출처(관리자 송신 / 포탈=2) → 다음 층(+1)만 승인. <paramref name="reason"/>은
        /// <see cref="FloorReason"/>의 정수값, <paramref name="portalState"/>는 아레나 ZDO의 <c>Rift_DnPortal</c>.
        /// </summary>
        internal static FloorVerdict Validate(int reason, bool isAdmin, int portalState, int currentFloor, int requestedFloor, int maxFloor)
        {
            // The order matters here: an admin request returns before the portal and floor checks,
            // so an admin may pick any floor in [0, maxFloor]. For example, from floor 1 an admin
            // may request 3, while a Cleared request for 3 returns FloorMismatch.
            if (reason != (int)FloorReason.Cleared && reason != (int)FloorReason.AdminRemote) return FloorVerdict.UnknownReason;
            if (requestedFloor < 0 || requestedFloor > maxFloor) return FloorVerdict.OutOfRange;   // 음수·초과
            if (reason == (int)FloorReason.AdminRemote) return isAdmin ? FloorVerdict.Ok : FloorVerdict.NotAdmin;
            if (portalState != 2) return FloorVerdict.PortalNotOpen;                               // 포탈 상태 2 = 열림
            // From current floor 2 only 3 is accepted. At floor 3, requesting 4 has already failed
            // the range check.
            return requestedFloor == currentFloor + 1 ? FloorVerdict.Ok : FloorVerdict.FloorMismatch;
        }
    }
}
