using System;
using System.Collections.Generic;
using Rift.Config;
using UnityEngine;
using Random = UnityEngine.Random;
namespace Rift.Boss.Skills
{
    // 용암 위에 잠시 솟는 디딤돌 하나.
    internal sealed class AshLavaStep
    {
        internal int Id;
        internal int Q;          // 사슬 번호
        internal int R;          // 사슬 안에서의 순서(R0~)
        internal float X, Z;     // 발판 중심
        internal float Top;      // 표면 높이(올라간 뒤의 높이)
        internal float Life;     // 남은 수명
        internal float SinkAt = -1f; // >=0이면 가라앉기 예약 시각(Time.time). -1이면 안전
        /// <summary>
        /// Any non-negative SinkAt, including 0, counts as armed; only negative values mean no sink
        /// is set.
        /// </summary>
        internal bool Armed { get { return SinkAt >= 0f; } }
    }
    // 디딤돌 파라미터.
    internal sealed class AshLavaStepCfg
    {
        internal int Count = 16;             // 동시 상승 상한
        internal int MaxCount = 48;          // 포화 시 군락 상한
        internal int EntrySteps = 3;
        internal float Radius = 1.5f;
        internal float GapMin = 3f;          // 직전 발판과의 간격
        internal float GapMax = 4f;
        internal float TopMin = 1f;
        internal float TopMax = 2.2f;        // 올라간 뒤 발판 표면 높이
        internal float MaxDiff = 0.8f;       // 연결된 칸 간 최대 높이 차
        internal float LifeMin = 5f;
        internal float LifeMax = 8f;
        internal float Warn = 1.5f;
        internal float BossClear = 7f;
        internal float BossMax = 45f;
        internal float InnerMin = 6f;        // 최소 반경
        internal float Band = 18f;           // 대역 폭
    }
    // 디딤돌 배치에 쓰는 주변 상태.
    internal sealed class AshLavaStepWorld
    {
        /// <summary>
        /// The lists are readonly fields, so callers clear and refill them rather than replace
        /// them.
        /// </summary>
        internal float FloorR;               // 재단 반경
        internal float OuterR;               // 바깥 연결 계단 바깥 가장자리
        internal float BossX, BossZ;         // 보스 현재 위치
        internal readonly List<(float X, float Y, float Z)> Players = new List<(float X, float Y, float Z)>();
        internal readonly List<(float X, float Z, float R)> Blockers = new List<(float X, float Z, float R)>();
    }
}
