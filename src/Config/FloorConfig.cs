using System.Collections.Generic;

namespace Rift.Config
{
    // 큰 방 스테이지(phases[] 데이터 기반).
    internal class FloorConfig
    {
        public int Floor;                       // 층 번호
        public int MaxAlive;                    // 동시에 살아있는 몹 상한
        public bool IsBossFloor;
        public bool Scatter;
        // 초과 파티원 1인당 추가 몹 마릿수.
        public int ExtraPerPlayer;

        // 층 인원 퍼센트 스케일.
        public bool PartyScale;
        /// <summary>
        /// An absent countMult means 1.0, and the integer fields default to 0.
        /// </summary>
        public double CountMult;

        // 그룹 소환: 한 소환 순간 섞여 나올 종류 수 범위.
        public int GroupMin;
        public int GroupMax;

        // 몬스터 웨이브: 층 시작부터 at초에 소환하는 몹 묶음.
        public List<WaveConfig> Waves = new List<WaveConfig>();

        // 전투 페이즈.
        public List<PhaseConfig> Phases = new List<PhaseConfig>();

        // 고리 웨이브.
        public FloorRingWaveConfig RingWave = FloorRingWaveConfig.Disabled;

        internal static FloorConfig FromJson(Dictionary<string, object> o)
        {
            // FromJson always replaces RingWave with a parse of "ringWave", which is an empty
            // object when absent. The Disabled initializer therefore only holds for instances made
            // without FromJson.
            var f = new FloorConfig
            {
                Floor = RiftJson.GetInt(o, "floor", 0),
                MaxAlive = RiftJson.GetInt(o, "maxAlive", 0),
                IsBossFloor = RiftJson.GetBool(o, "isBossFloor", false),
                Scatter = RiftJson.GetBool(o, "scatter", false),
                ExtraPerPlayer = RiftJson.GetInt(o, "extraPerPlayer", 0),
                PartyScale = RiftJson.GetBool(o, "partyScale", false),
                CountMult = RiftJson.GetNum(o, "countMult", 1.0),
                GroupMin = RiftJson.GetInt(o, "groupMin", 0),
                GroupMax = RiftJson.GetInt(o, "groupMax", 0),
                RingWave = FloorRingWaveConfig.FromJson(RiftJson.GetObj(o, "ringWave")),
            };
            foreach (object e in RiftJson.GetArr(o, "waves"))
            {
                if (e is Dictionary<string, object> d) f.Waves.Add(WaveConfig.FromJson(d));
            }
            foreach (object e in RiftJson.GetArr(o, "phases"))
            {
                // Unlike the phases in skillmobs.json, these are not checked against the allowed
                // skill list.
                if (e is Dictionary<string, object> d) f.Phases.Add(PhaseConfig.FromJson(d));
            }
            return f;
        }
    }
}
