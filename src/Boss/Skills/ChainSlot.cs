namespace Rift.Boss.Skills
{
    /// <summary>
    /// 멸망의 구속 슬롯 하나 — ZDO "Rift_Chains"에 ChainsMath.Serialize/Parse 로 오간다.
    /// 위치는 1/100 m 정수(Tx 1234 = 12.34 m). 값 형식이라 목록에서 꺼내 바꾼 뒤에는
    /// slots[i] = s 로 되돌려 써야 목록에 반영된다.
    /// </summary>
    internal struct ChainSlot
    {
        internal int Slot;
        internal long PlayerId;
        // 연결선 고정점(바닥 지점).
        internal int Ax, Ay, Az;
        // 구속 당시 대상 위치(수평).
        internal int Tx, Tz;
        // 구속이 끝나는 시각(ms, PlainsSkillCommon.NowMs 기준).
        internal long EndMs;
        // 0 대기, 1 해제, 2 시간 초과(광선), 3 취소.
        internal int State;
    }
}
