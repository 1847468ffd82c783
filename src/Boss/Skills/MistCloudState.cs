using System.Collections.Generic;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// Shared list of spore clouds. Entries marked Dead stay in the list until Remove or Clear
    /// runs, so every reader below filters them out.
    /// </summary>
    internal class MistCloudState
    {
        internal class Cloud
        {
            internal int Id;
            internal Vector3 Pos;
            internal float Radius;
            internal bool Bound;
            internal bool Dead;
            internal bool Fast;
            // 요정의 베일 구름(WispVeilSkill): 보스 앞뒤로 곧게 흐르는 띠
            internal Character Boss;
            internal Dictionary<string, object> StatusMap;
            internal int StatusHash;
            internal string PrefabName;
            internal Vector3 Start;
            internal Vector3 Forward;
            internal float ArenaCenterY;
            internal float Length;
            internal float Speed;
            internal float Width;
            internal float OuterWidth;
            internal float StartTime;
            internal int HitLimit;
            internal double Damage;
            internal bool Shown;
            internal bool Peaked;
            internal readonly HashSet<long> Hit = new HashSet<long>();
        }

        // 베일 구름이 닿는 높이(아레나 바닥 기준)
        private const float VeilContactHeight = 3f;

        private readonly List<Cloud> _clouds = new List<Cloud>();

        internal void Add(Cloud cloud) => _clouds.Add(cloud);

        internal void Remove(int id)
        {
            _clouds.RemoveAll(c => c.Id == id);
        }

        internal void Clear() => _clouds.Clear();

        internal List<Cloud> BoundClouds()
        {
            var result = new List<Cloud>();
            foreach (var c in _clouds)
                if (c.Bound && !c.Dead) result.Add(c);
            return result;
        }

        /// <summary>
        /// Returns a new list of the live clouds, but the entries are the same Cloud objects, so
        /// changing one changes the shared state.
        /// </summary>
        internal List<Cloud> Snapshot()
        {
            var result = new List<Cloud>();
            foreach (var c in _clouds)
                if (!c.Dead) result.Add(c);
            return result;
        }

        // 묶이지 않은(느린) 구름 하나를 골라 반경을 percent% 키운다
        internal Cloud GrowRandomUnbound(float percent)
        {
            var candidates = new List<Cloud>();
            foreach (var c in _clouds)
                if (!c.Bound && !c.Dead && !c.Fast) candidates.Add(c);
            // Returns null when there is no live, unbound, non-fast cloud to grow.
            if (candidates.Count == 0) return null;
            var picked = candidates[Random.Range(0, candidates.Count)];
            // For example, percent 25 gives a radius of 4 × 1.25 = 5. A negative percent shrinks
            // the cloud.
            picked.Radius *= 1f + percent / 100f;
            return picked;
        }

        /// <summary>
        /// One frame of a wisp veil cloud: its front moves along the path (the veil fog rises when
        /// it sets off and peaks as it passes the boss), and players in the band across the path are
        /// hit once each (full damage within half the inner width, half within half the outer
        /// width), no more than HitLimit in all, and take the cloud's status.
        /// </summary>
        internal void Tick(Cloud cloud)
        {
            if (cloud == null || cloud.Boss == null) return;
            ZNetView nview = cloud.Boss.GetComponent<ZNetView>();
            float travel = cloud.Speed * (Time.time - cloud.StartTime);
            cloud.Pos = cloud.Start + cloud.Forward * Mathf.Min(cloud.Length, travel);
            if (!cloud.Shown)
            {
                cloud.Shown = true;
                MistSkillCommon.Evt(nview, 0, 10, cloud.Start, cloud.Speed > 0f ? cloud.Length / cloud.Speed / 2f : 0.5f);
                Plugin.Log.LogInfo($"[Rift] 요정의 베일 구름 출발: {Config.RiftJson.GetStr(cloud.StatusMap, "name")} ({cloud.PrefabName}), {cloud.Length}m");
            }
            if (!cloud.Peaked && travel >= cloud.Length / 2f)
            {
                cloud.Peaked = true;
                MistSkillCommon.Evt(nview, 0, 11, cloud.Pos, 0f);
            }
            foreach (Player player in Player.GetAllPlayers())
            {
                if (cloud.Hit.Count >= cloud.HitLimit) return;
                if (player == null || player.IsDead() || cloud.Hit.Contains(player.GetPlayerID())) continue;
                if (Mathf.Abs(player.transform.position.y - cloud.ArenaCenterY) > VeilContactHeight) continue;
                Vector3 d = player.transform.position - cloud.Pos;
                d.y = 0f;
                float along = Mathf.Abs(Vector3.Dot(d, cloud.Forward));
                if (along > cloud.OuterWidth * 0.5f) continue;
                cloud.Hit.Add(player.GetPlayerID());
                SwampSkillCommon.Hit(cloud.Boss, nview, player, along <= cloud.Width * 0.5f ? cloud.Damage : cloud.Damage * 0.5);
                player.GetSEMan()?.AddStatusEffect(cloud.StatusHash, true);
            }
        }
    }
}
