namespace Rift.Boss.Skills
{
    /// <summary>평원 보스 Rift_PlainsEvt 이벤트 번호(PlainsSkillCommon.Evt 의 type).</summary>
    internal static class PlainsBossNet
    {
        /// <summary>화산 장판 — PlainsVFX.Event: 41·42 는 PlainsFieldVFX.SetPhase, 45 는 보스 고정 표식.</summary>
        internal static class FieldEvent
        {
            internal const int FieldLava = 41;      // 용암 시작, f = 지속 초
            internal const int FieldLavaFade = 42;  // 용암 사라짐, f = 페이드 초
            internal const int FieldHold = 45;      // 보스 고정 예고, f = 고정 초
        }
    }
}
