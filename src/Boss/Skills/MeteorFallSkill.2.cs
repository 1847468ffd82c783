/*
 * Runs the boss's meteor attack as a coroutine that repeats while the boss lives, stays above the
 * HP stop threshold and is owned locally. Each cycle takes a hazard phase ticket, taunts,
 * broadcasts a hint, waits out a cast, then plays several rounds: it places marks, spreads them
 * apart with Spread and Clear, sends warn and fall events, hits players once, and leaves a heal or
 * damage zone at each point. The zones list lives across rounds and cycles, so later marks keep
 * distance from zones that are still active. Spread prunes expired zones, and damage zones tick in
 * their own coroutines started on the owner.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Boss.Skills
{
	// meteor_fall — 운석 낙하. 라운드마다 표식을 깔고 낙하시킨 뒤 지대를 남긴다.
	//  - 낙하 위치는 Spread가 같은 라운드 표식과 남은 지대로부터 최소 간격을 두고 전투장 안으로 옮긴다.
	//  - 낙하 지점은 확률에 따라 회복 지대 또는 지속 피해 지대가 된다.
	internal static class MeteorFallSkill
	{
		internal const string Id = "meteor_fall";
		internal const float FallSeconds = 0.5f;

		/// <summary>
		/// Static counter shared by every run and pre-incremented, so ids start at 1; one id ties
		/// the warn, fall and zone events of a single point together.
		/// </summary>
		private static int _nextMeteorId;

		internal static System.Collections.IEnumerator Run(
			BossPhaseController owner, Character boss, Dictionary<string, object> p)
		{
			int rounds = Config.RiftJson.GetInt(p, "rounds", 3);
			int extraMeteors = Config.RiftJson.GetInt(p, "extraMeteors", 2);
			float markRadius = (float)Config.RiftJson.GetNum(p, "markRadius", 3.5);
			float markMinSpacing = (float)Config.RiftJson.GetNum(p, "markMinSpacing", 12.0);
			float warnStart = (float)Config.RiftJson.GetNum(p, "warningSeconds", 1.8);
			float warnEnd = (float)Config.RiftJson.GetNum(p, "warningSecondsEnd", 1.2);
			float roundGap = (float)Config.RiftJson.GetNum(p, "roundGap", 1.2);
			double damagePercent = Config.RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.18);
			float healZoneSeconds = (float)Config.RiftJson.GetNum(p, "healZoneSeconds", 8.0);
			float zoneRadius = (float)Config.RiftJson.GetNum(p, "healRadius", 4.0); // 고정 반경
			double damageZoneChance = Config.RiftJson.GetNum(p, "damageZoneChance", 0.5);
			double zoneDamagePercent = Config.RiftJson.GetNum(p, "zoneDamagePercentPerSecond", 0.05);
			// Ticks never come faster than 0.2s, so a configured 0.05 becomes 0.2.
			float damageTickInterval = Mathf.Max(0.2f, (float)Config.RiftJson.GetNum(p, "damageTickInterval", 1.0));
			float castSeconds = (float)Config.RiftJson.GetNum(p, "castSeconds", 1.2);
			float repeatInterval = (float)Config.RiftJson.GetNum(p, "repeatInterval", 15.0);
			float arenaCheckRadius = (float)Config.RiftJson.GetNum(p, "arenaCheckRadius", 80.0);
			float phaseWait = (float)Config.RiftJson.GetNum(p, "phaseWaitSeconds", 40.0);
			string animTriggerName = Config.RiftJson.GetStr(p, "animTriggerName", "");
			// 보스 HP 비율이 이 값 이하이면 종료. 기본 0은 사실상 비활성.
			double stopAtHpPercent = Config.RiftJson.GetNum(p, "stopAtHpPercent", 0.0);
			ZNetView startView = boss != null ? boss.GetComponent<ZNetView>() : null;
			// Only the owner of the boss's network view runs the skill; other clients leave at
			// once.
			if (startView == null || !startView.IsOwner()) yield break;
			// 이미 깔린 지대 중심은 다음 표식 간격의 추가 기준이다.
			List<KeyValuePair<Vector3, float>> zones = new();
			bool spacingWarned = false;
			while (true)
			{
				if (boss == null || boss.IsDead()
					|| boss.GetHealthPercentage() <= stopAtHpPercent)
					break;
				ZNetView nview = boss.GetComponent<ZNetView>();
				if (nview == null || !nview.IsOwner()) break;
				var ticket = new PlainsHazardState.PhaseTicket();
				// Waits up to phaseWait for the phase. If no ticket is granted, continue retries
				// without the repeatInterval delay.
				yield return owner.Hazards.AcquirePhase(boss, Id, null, phaseWait, 0f, ticket);
				if (boss == null || boss.IsDead()) break;
				if (!ticket.Got) continue;
				// The finally releases the phase when the body exits by break or yield break,
				// including the HP check just inside.
				try
				{
				// 진입 직전 HP 재확인
				if (boss.GetHealthPercentage() <= stopAtHpPercent) break;
				PlainsSkillCommon.Taunt(boss, "rift_taunt_meteor");
				// 메인 채널(99)로 힌트 방송
				PlainsSkillCommon.Evt(nview, Util.RiftYagluthTexts.IndexOf("rift_yag_meteor_hint"), 99, Vector3.zero, 0f);
				// The resolved trigger is written back, so later cycles start from the resolved
				// name.
				animTriggerName = PlainsSkillCommon.ResolveCastTrigger(boss, animTriggerName);
				var originalAi = SwampSkillCommon.BeginCast(boss, animTriggerName);
				// EndCast sits in finally so the AI saved by BeginCast is restored even if the
				// iterator leaves the wait early.
				try { yield return new WaitForSeconds(castSeconds); }
				finally { SwampSkillCommon.EndCast(originalAi); }

				for (int round = 0; round < rounds; round++)
				{
					if (boss == null || boss.IsDead()) yield break;
					// t runs from 0 to 1 across rounds. With 3 rounds, t is 0, 0.5 and 1, so warn
					// is 1.8, 1.5 and 1.2 with the defaults. A single round uses warnEnd.
					float t = rounds <= 1 ? 1f : (float)round / (rounds - 1);
					float warn = Mathf.Lerp(warnStart, warnEnd, t);

					float floorY = PlainsSkillCommon.FloorY(MountainSkillCommon.FindArena(boss.transform.position), boss);
					int players = MountainSkillCommon.Targets(boss, arenaCheckRadius, 0f).Count;
					// Requests players plus extra marks; for example, 2 players and the default 2
					// extra give 4 marks.
					List<Vector3> points = PoisonMireSkill.Place(
						boss, players + extraMeteors, players,
						markRadius, arenaCheckRadius);
					points = Spread(
						boss, points, markRadius, arenaCheckRadius, markMinSpacing, zones, ref spacingWarned);
					// 표식 높이는 전투장 바닥 높이로 맞춘다.
					int[] ids = new int[points.Count];
					for (int i = 0; i < points.Count; i++)
					{
						points[i] = new Vector3(
							points[i].x, floorY, points[i].z);
						// Event kind 0 tells clients to show a warning for warn seconds.
						ids[i] = ++_nextMeteorId;
						PlainsSkillCommon.Evt(nview, ids[i], 0, points[i], warn); // Warn
					}
					yield return new WaitForSeconds(warn);
					if (boss == null || boss.IsDead()) yield break;
					for (int i = 0; i < points.Count; i++)
						PlainsSkillCommon.Evt(nview, ids[i], 1, points[i], 0f); // Fall

					yield return new WaitForSeconds(FallSeconds);
					if (boss == null || boss.IsDead()) yield break;

					// 즉발 피해는 플레이어당 라운드 최대 1회(표식 범위 밖이면 피해 없음)
					foreach (Player player in Player.GetAllPlayers())
					{
						if (player == null || player.IsDead()) continue;
						foreach (Vector3 pt in points)
						{
							if (SwampSkillCommon.Horizontal(player.transform.position, pt) > markRadius)
								continue;
							SwampSkillCommon.Hit(boss, nview, player, damagePercent);
							break;
						}
					}
					// 낙하 지점마다 회복 또는 피해 지대를 남긴다.
					for (int i = 0; i < points.Count; i++)
					{
						// Random.value is compared strictly, so a chance of 0 never yields a
						// damage zone. Kind 3 marks a damage zone and kind 2 a heal zone.
						bool damageZone = Random.value < damageZoneChance;
						PlainsSkillCommon.Evt(
							nview, ids[i], damageZone ? 3 : 2,
							points[i], healZoneSeconds);
						// Stored with its expiry time so Spread keeps later marks away until the
						// zone ends.
						zones.Add(new KeyValuePair<Vector3, float>(
							points[i], Time.time + healZoneSeconds));
						// Every zone is broadcast and recorded, but only damage zones with a
						// positive percent get a ticking coroutine.
						if (damageZone && zoneDamagePercent > 0d)
							owner.StartCoroutine(DamageZone(
								owner, boss, nview, points[i],
								zoneRadius, healZoneSeconds,
								damageTickInterval, zoneDamagePercent));
					}

					yield return new WaitForSeconds(roundGap);
				}
				}
				finally { owner.Hazards.EndPhase(Id); }
				// The delay runs after the phase is released, so other hazards can use the phase
				// meanwhile.
				yield return new WaitForSeconds(repeatInterval);
			}
		}

		// 같은 라운드 표식과 아직 남은 지대로부터 최소 간격을 두도록 표식을 전투장 안에서 옮긴다.
		// 간격을 단계적으로 줄여 재시도하고, 모두 실패하면 원래 위치에 둔다.
		private static List<Vector3> Spread(
			Character boss, List<Vector3> raw, float markRadius, float checkRadius,
			float minSpacing, List<KeyValuePair<Vector3, float>> zones, ref bool warned)
		{
			float now = Time.time;
			zones.RemoveAll(z => z.Value <= now);
			// Expired zones are pruned before this early return, so pruning happens even when
			// spacing is disabled.
			if (minSpacing <= 0f || raw.Count == 0) return raw;
			Rift.Arena.ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
			Vector3 center = arena != null ? arena.transform.position : boss.transform.position;
			// The mark radius is subtracted so the whole mark circle stays on the floor. A floor
			// of 30 and a mark of 3.5 give 26.5, never below 0.
			float maxRadius = Mathf.Max(0f, (arena != null ? arena.FloorRadius : checkRadius) - markRadius);
			// 목표 간격에서 시작해 75%, 50%로 낮춘다.
			float[] gaps = { minSpacing, minSpacing * 0.75f, minSpacing * 0.5f };
			// Accepted points accumulate here, so each later mark is checked against earlier marks
			// of the same round.
			List<Vector3> placed = new(raw.Count);
			foreach (Vector3 desired in raw)
			{
				Vector3 point = desired;
				bool ok = false;
				foreach (float gap in gaps)
				{
					// 원래 위치가 통과하면 그대로 둔다.
					if (Clear(desired, gap, placed, zones)) { ok = true; break; }
					// Up to 40 random candidates are tried per gap, which is 120 in the worst
					// case.
					for (int i = 0; i < 40 && !ok; i++)
					{
						float angle = Random.value * Mathf.PI * 2f;
						// The offset is between gap and twice the gap, so gap 12 gives 12–24m.
						// Clamping into the arena can pull the point back, which is why Clear is
						// checked again.
						float extra = Random.Range(gap, gap * 2f);
						Vector3 candidate = MountainSkillCommon.ClampInside(
							desired + new Vector3(Mathf.Cos(angle) * extra, 0f,
								Mathf.Sin(angle) * extra),
							center, maxRadius);
						if (!Clear(candidate, gap, placed, zones)) continue;
						point = candidate; ok = true;
					}
					if (ok) break;
				}
				// warned is passed by ref from Run, so the warning is logged at most once per Run
				// call.
				if (!ok && !warned)
				{
					warned = true;
					Plugin.Log.LogWarning(
						$"[Rift] meteor_fall: 표식 간격 {(minSpacing * 0.5f)}m도 확보하지 못해 원래 위치에 둡니다(markMinSpacing={minSpacing})");
				}
				placed.Add(point);
			}
			return placed;
		}

		// 배치된 표식과 남은 지대 중심까지의 수평 거리를 비교한다.
		private static bool Clear(
			Vector3 pt, float gap, List<Vector3> placed,
			List<KeyValuePair<Vector3, float>> zones)
		{
			// The comparison is strict, so a distance exactly equal to gap counts as clear.
			foreach (Vector3 other in placed)
				if (SwampSkillCommon.Horizontal(pt, other) < gap) return false;
			foreach (KeyValuePair<Vector3, float> z in zones)
				if (SwampSkillCommon.Horizontal(pt, z.Key) < gap) return false;
			return true;
		}

		// 피해 지대: 보스 소유자에서만 주기적으로 반경 안 플레이어에게 피해를 준다.
		private static IEnumerator DamageZone(
			BossPhaseController owner, Character boss, ZNetView nview, Vector3 center,
			float radius, float seconds, float interval, double percentPerSecond)
		{
			float until = Time.time + seconds;
			while (boss != null && !boss.IsDead() && nview != null && nview.IsOwner()
				&& Time.time <= until)
			{
				// The first tick comes one interval after the start. Because until is checked
				// before the wait, the last tick can land up to one interval past until.
				yield return new WaitForSeconds(interval);
				foreach (Player player in Player.GetAllPlayers())
				{
					if (player == null || player.IsDead()) continue;
					if (SwampSkillCommon.Horizontal(
						player.transform.position, center) > radius) continue;
					// Each tick deals percentPerSecond scaled by the interval; 0.05 at 1s gives
					// 0.05 per tick.
					PlainsSkillCommon.Burn(boss, nview, player,
						percentPerSecond * interval, owner.Hazards);
				}
			}
		}
	}
}
