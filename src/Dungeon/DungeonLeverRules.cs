namespace Rift.Dungeon
{
    /// <summary>
    /// 구역 보스 레버·포탈 규칙(순수 상태 전이만).
    /// </summary>
    internal static class DungeonLeverRules
    {
        // PortalState 값
        internal const int PortalSealed = 0; // 봉인
        /// <summary>
        /// NextPortalState only ever promotes Sealed to Boss; every other state passes through
        /// unchanged.
        /// </summary>
        internal const int PortalBoss = 1;   // 보스로
        internal const int PortalNext = 2;   // 다음 단계로
        internal const int PortalUsed = 3;   // 사용됨

        /// <summary>
        /// 보스 존 실구현 여부.
        /// </summary>
        internal static readonly bool BossZoneReady = false;

        /// <summary>
        /// 레버 필요 설정(leverRequired)에 따라 레버가 "이미 쓸 수 있는 상태"인지.
        /// </summary>
        internal static bool LeverEffective(int lever, bool leverRequired)
        {
            // When leverRequired is false, any lever value counts as effective, so the portal can
            // be promoted without a pull.
            return lever != 0 || !leverRequired;
        }

        /// <summary>
        /// 레버를 당길 수 있는 조건: 레버가 아직 새 상태이고, 보고한 인원의 방이 레버 방과 같으며, 그 방이 유효할 때.
        /// </summary>
        internal static bool CanPull(int lever, int reporterRoom, int leverRoom)
            => leverRoom >= 0 && reporterRoom == leverRoom
            && lever == 0;

        /// <summary>
        /// 레버 처리 뒤 포탈 상태 전이: 레버가 실효이고 아직 Sealed이며, 포탈 방에 인원이 있을 때만 Boss로 승격한다.
        /// </summary>
        internal static int NextPortalState(int portal, bool leverEffective, int inPortalRoom)
            => portal == PortalSealed && leverEffective && inPortalRoom > 0
                ? PortalBoss
                : portal;

        /// <summary>포탈이 Boss 상태이고 보고한 인원이 유효한 포탈 방에 있을 때만 사용 가능.</summary>
        internal static bool CanUsePortal(int portal, int reporterRoom, int portalRoom)
            => portal == PortalBoss
            && portalRoom >= 0
            && reporterRoom == portalRoom;

        /// <summary>보스 킬이 Boss 상태에서 일어났는지만 본다.</summary>
        internal static bool CanBossKill(int portal) => portal == PortalBoss;
    }
}
