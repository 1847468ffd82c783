namespace Rift.VFX
{
    /// <summary>Rift_PlainsLava 용암 장판 명령 — PlainsShieldVFX.OnLava 가 받는다.</summary>
    internal enum LavaOp
    {
        Activate = 1,   // 배치(payload = LavaFieldLayout), f = 예고 초(0 이하면 제자리 갱신)
        Eruption = 2,   // 분출
        LiftOff = 3,    // 정리(페이드), f = 페이드 초
    }
}
