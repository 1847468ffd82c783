namespace Rift.VFX
{
    /// <summary>Rift_PlainsEvt 방패 나눔 단계 — PlainsShieldVFX.Event 가 받는다.</summary>
    internal enum YagluthPhase
    {
        PlainsShare = 95,   // 모임 원 표시, id = 라운드, f = 반경
        PlainsGather = 96,  // 원 안 인원, id = 안쪽 수, f = 전체 수
        PlainsJudge = 97,   // 판정, id 1 = 성공
        PlainsEnd = 98,     // 끝(원 제거)
    }
}
