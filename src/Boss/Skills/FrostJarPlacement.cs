/*
 * Chooses floor positions around the arena centre for the giant frost jar and for frost pools.
 * GiantJar walks 24 directions on a ring sized to fit the floor, and TryPoolSpot samples random
 * points with checks that relax as attempts run out. ZoneSafe predicts the rotating flame sectors
 * a short time ahead, and TooClose keeps pools apart from live ones. Both need c.Arena set, and
 * floor height comes from PoisonJarPlacement.FloorAt.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Rift.Config;

namespace Rift.Boss.Skills
{

	// 냉기 항아리와 냉기 웅덩이의 위치 결정.

	internal static class FrostJarPlacement
	{
		private static Vector3 ArenaCenter(FrostCtx c)
		{
			return c.Arena.transform.position;
		}

		// 아레나 중심에서 일정 거리의 원 위, 15° 간격 24방향 중 막히지 않은 첫 바닥 지점. 전부 막혔으면 첫 후보.
		internal static Vector3 GiantJar(FrostCtx c)
		{
			Vector3 center = ArenaCenter(c);
			float bossRadius = c.Boss != null ? c.Boss.GetRadius() : 1f;
			// Takes the largest of three rules; with defaults and boss radius 1 this is max(8,
			// 3.2, 3.5) = 8.
			float dist = Mathf.Max(c.Num("jarCenterDistance", 8),
				bossRadius + c.Num("giantJarRadius", 1.2) + 1f,
				c.Num("giantJarKeepoutRadius", 3) + 0.5f);
			// Then capped to stay on the floor but never below 3; FloorRadius 9 gives min(8, 6) =
			// 6.
			dist = Mathf.Min(dist, Mathf.Max(3f, c.Arena.FloorRadius - 3f));
			float floorY = PlainsSkillCommon.FloorY(c.Arena, c.Boss);
			float startAngle = UnityEngine.Random.value * 360f;
			Vector3 first = default(Vector3);
			for (int i = 0; i < 24; i++)
			{
				Vector3 dir = Quaternion.Euler(0f, startAngle + i * 15f, 0f) * Vector3.forward;
				Vector3 cand = center + dir * dist;
				cand.y = PoisonJarPlacement.FloorAt(cand, c.Arena, floorY);
				// The first candidate is kept as the fallback if all 24 are blocked.
				if (i == 0) first = cand;
				if (!PoisonJarPlacement.Blocked(cand, c.Arena)) return cand;
			}
			return first;
		}

		// 웅덩이 자리: 중심 제외 구역·항아리 주변·불길 구역·다른 웅덩이와의 간격을 피한 바닥 지점.
		// 20회마다 간격 조건을 완화(80회부터는 무시)하고, 60회부터는 막힘 검사를 생략한다.
		internal static bool TryPoolSpot(FrostCtx c, float radius, out Vector3 pos)
		{
			Vector3 center = ArenaCenter(c);
			float floorY = PlainsSkillCommon.FloorY(c.Arena, c.Boss);
			float centerExclude = Mathf.Max(0f, c.Num("poolCenterExclude", 3));
			float maxDist = c.Arena.FloorRadius - Mathf.Max(0f, c.Num("poolMargin", 2));
			float spacing = c.Num("poolMinSpacing", 3);
			// Adds the pool's own radius, so the pool edge stays 0.5 m beyond the jar keepout.
			float jarKeepout = c.Num("giantJarKeepoutRadius", 3) + radius + 0.5f;
			pos = default(Vector3);
			// A ring too thin to sample fails at once; FloorRadius 5 with margin 2 gives maxDist
			// 3, not above 3.5.
			if (maxDist <= centerExclude + 0.5f) return false;
			int zoneRetries = 0;
			for (int attempt = 0; attempt < 90; attempt++)
			{
				// Spacing 3 becomes 2.1, 1.47, 1.03 at attempts 20, 40, 60, and 0 at 80, which
				// skips TooClose.
				if (attempt > 0 && attempt % 20 == 0) spacing *= attempt >= 80 ? 0f : 0.7f;
				Vector2 offset = UnityEngine.Random.insideUnitCircle * maxDist;
				Vector3 cand = new Vector3(center.x + offset.x, floorY, center.z + offset.y);
				if (SwampSkillCommon.Horizontal(cand, center) < centerExclude) continue;
				if (c.HasJar && SwampSkillCommon.Horizontal(cand, c.JarPos) < jarKeepout) continue;
				if (!ZoneSafe(c, cand, radius))
				{
					// 불길 구역에 걸린 시도는 횟수에 세지 않는다(최대 600번).
					if (zoneRetries++ < 600) attempt--;
					continue;
				}
				if (spacing > 0f && TooClose(c.Pools, cand, spacing)) continue;
				cand.y = PoisonJarPlacement.FloorAt(cand, c.Arena, floorY);
				if (attempt < 60 && PoisonJarPlacement.Blocked(cand, c.Arena)) continue;
				pos = cand;
				return true;
			}
			return false;
		}

		// 지금부터 poolSafeLookaheadSeconds(기본 1.5) 동안 0.5초 간격으로, 후보 지점이 불길 구역에 들지 않는지 확인.
		private static bool ZoneSafe(FrostCtx c, Vector3 cand, float radius)
		{
			// Seed 0 means no flame zone is active, so every spot passes.
			if (c.ZoneSeed == 0) return true;
			var flame = c.FlameP;
			float charge = Mathf.Max(0.1f, (float)RiftJson.GetNum(flame, "chargeSeconds", 2.5));
			float grow = Mathf.Max(0.1f, (float)RiftJson.GetNum(flame, "growSeconds", 0.8));
			float rotate = Mathf.Max(0.5f, (float)RiftJson.GetNum(flame, "rotateSeconds", 6));
			float sweep = (float)RiftJson.GetNum(flame, "sweepDegrees", 180);
			int sectors = FlamePillarsSkill.Sectors(flame);
			float dist = SwampSkillCommon.Horizontal(cand, c.AnchorPos);
			float angle = Mathf.Atan2(cand.z - c.AnchorPos.z, cand.x - c.AnchorPos.x);
			// Angular half-width in radians as seen from the anchor, capped at half a sector;
			// radius 2 at 8 m gives 0.25.
			float halfWidth = Mathf.Min(radius / Mathf.Max(0.5f, dist), Mathf.PI / sectors);
			float lookahead = Mathf.Max(0.5f, c.Num("poolSafeLookaheadSeconds", 1.5));
			float elapsed = Time.time - c.ZoneT0;
			// Samples at 0, 0.5, 1 and 1.5 s for the default, clamping the last sample to
			// lookahead when it overshoots.
			for (float ahead = 0f; ; ahead += 0.5f)
			{
				float start = FlamePillarsSkill.SectorStart(c.ZoneSeed, elapsed + Mathf.Min(ahead, lookahead), charge, grow, rotate, sweep);
				if (RageNovaSkill.IsRed(angle - halfWidth, start, sectors, 0)
					|| RageNovaSkill.IsRed(angle, start, sectors, 0)
					|| RageNovaSkill.IsRed(angle + halfWidth, start, sectors, 0))
					return false;
				if (ahead >= lookahead) return true;
			}
		}

		private static bool TooClose(List<FrostPool> pools, Vector3 cand, float spacing)
		{
			foreach (var pool in pools)
				if (pool.Alive && SwampSkillCommon.Horizontal(pool.Pos, cand) < spacing) return true;
			return false;
		}
	}
}
