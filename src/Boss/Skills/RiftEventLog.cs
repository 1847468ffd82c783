namespace Rift.Boss.Skills
{
    /// <summary>[RIFT_BOSS_YAGLUTH_EVENT] 로그와 번호를 맞춘 평원 보스 이벤트 타입.</summary>
    internal static class RiftEventLog
    {
        /// <summary>Rift_PlainsEvt 분노 패턴 타입 — PlainsVFX.Event 가 PlainsRageVFX.Event 로 넘긴다.</summary>
        internal enum PlainsVfxType
        {
            RageCharge = 85,      // 분노 충전 시작, f = 시전 초
            RageChargeEnd = 86,   // 충전 끝
            VolcanoRise = 87,     // 화산 솟음(id 1 = 화산 피격), f = 반경
            VolcanoGauge = 88,    // 게이지(id 1 = 표시, f = 한도 / 그 외 = 숨김)
            VolcanoExplode = 89,  // 화산 폭발, f = 반경
            BossStun = 90,        // 보스 기절, f = 초
            BossStunEnd = 91,     // 기절 끝
            WrathWave = 92,       // 분노 파동, f = 반경
            LocalStun = 93,       // 파동에 맞은 플레이어 기절, f = 초
            SummonFlash = 94,     // 소환 섬광
            BossShout = 99,       // 보스 외침, id = 글 번호
        }
    }
}
