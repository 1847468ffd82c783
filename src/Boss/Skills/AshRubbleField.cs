/*
 * Holds the phase-4 breakable rubble, stored as a serialized string in the boss ZDO under Key.
 * LoadOrCreate parses the saved layout, or generates and saves one when the value is empty. Impact
 * applies hits, broadcasts each changed piece and saves the result. SendAll re-broadcasts pieces
 * that are still standing, and Clear tells clients to remove everything. Only the ZDO owner
 * writes.
 */
using System.Collections.Generic;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 페이즈4 전용 부서짐 돌. ZDO("Rift_AshRubble")는 생성 시 AshP4Math.PlaceStepRubble로 한 번 짓고 나면
    // 서버가 타격만 덧쓴다.
    internal sealed class AshRubbleField
    {
        internal const string Key = "Rift_AshRubble";
        internal const int EvSpawn = 118;
        internal const int EvHit = 119;
        internal const int EvClear = 120;

        private readonly ZNetView _nview;
        private readonly float _floorY;
        internal readonly List<AshRubblePiece> Pieces;

        private AshRubbleField(ZNetView nview, float floorY, List<AshRubblePiece> pieces)
        {
            _nview = nview;
            _floorY = floorY;
            Pieces = pieces;
        }

        // 서버(소유자)는 ZDO가 비었을 때만 배치해 여러 번 불러도 배치가 흔들리지 않는다.
        internal static AshRubbleField LoadOrCreate(Character boss, Dictionary<string, object> p,
            Vector3 center, float floorY)
        {
            var nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid()) return null;
            var zdo = nview.GetZDO();
            string raw = zdo != null ? zdo.GetString(Key, "") : "";
            var pieces = AshP4Math.ParseRubble(raw);
            // A layout is generated only when the stored string is empty. A non-empty string that
            // parses to no pieces is kept as it is.
            if (pieces.Count == 0 && string.IsNullOrEmpty(raw))
            {
                // The piece count is clamped to 0..16, and every new piece needs at least one hit
                // to break.
                int count = Mathf.Clamp(RiftJson.GetInt(p, "rubbleCount", 12), 0, 16);
                int hits = Mathf.Max(1, RiftJson.GetInt(p, "rubbleHits", 2));
                float bandMin = (float)RiftJson.GetNum(p, "rubbleBandMin", 14);
                float bandMax = (float)RiftJson.GetNum(p, "rubbleBandMax", 46);
                float minGap = (float)RiftJson.GetNum(p, "rubbleMinGap", 4);
                float maxLink = (float)RiftJson.GetNum(p, "rubbleMaxLink", 6);
                // System.Random is seeded from Unity's random once per generation, so layouts
                // differ between fights but stay fixed after they are saved.
                var centers = AshP4Math.PlaceStepRubble(new System.Random(Random.Range(1, int.MaxValue)),
                    new AshPoint(center.x, center.z), bandMin, bandMax, count, minGap, maxLink);
                for (int i = 0; i < centers.Count; i++)
                    pieces.Add(new AshRubblePiece(centers[i].X, centers[i].Z, AshP4Math.RubbleRadius(i), hits));
                // A non-owner still gets the generated pieces locally but does not write them.
                if (zdo != null && nview.IsOwner()) zdo.Set(Key, AshP4Math.SerializeRubble(pieces));
            }
            return new AshRubbleField(nview, floorY, pieces);
        }

        private void Save()
        {
            var zdo = _nview.GetZDO();
            if (zdo != null && _nview.IsOwner()) zdo.Set(Key, AshP4Math.SerializeRubble(Pieces));
        }

        internal void SendAll()
        {
            // Pieces with no hits left are skipped, so a reconnecting client sees only intact
            // rubble.
            for (int i = 0; i < Pieces.Count; i++)
                if (Pieces[i].Hits > 0)
                    AshSkillCommon.Evt(_nview, i, AshRubbleField.EvSpawn,
                        new Vector3(Pieces[i].X, _floorY, Pieces[i].Z), Pieces[i].Radius);
        }

        // 착탄을 한 번에 받아 바뀐 조각만 그 자리에 보낸다.
        internal int Impact(IList<Vector3> impacts, float impactRadius)
        {
            int broken = 0;
            foreach (var imp in impacts)
            {
                // ApplyImpact fills a fresh list for each impact with the indexes of the pieces it
                // touched.
                var changed = new List<int>();
                AshP4Math.ApplyImpact(Pieces, imp.x, imp.z, impactRadius, changed);
                foreach (int i in changed)
                {
                    AshSkillCommon.Evt(_nview, i, AshRubbleField.EvHit,
                        new Vector3(Pieces[i].X, _floorY, Pieces[i].Z), Pieces[i].Hits);
                    // Counts the changed pieces that are at 0 hits or below after this impact.
                    if (Pieces[i].Hits <= 0) broken++;
                }
            }
            // Saving happens whenever any impact arrived, whether or not a piece broke.
            if (broken > 0 || impacts.Count > 0) Save();
            return broken;
        }

        internal void Clear()
        {
            AshSkillCommon.Evt(_nview, 0, AshRubbleField.EvClear, Vector3.zero);
        }
    }
}
