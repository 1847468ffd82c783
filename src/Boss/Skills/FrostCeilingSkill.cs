/*
 * Runs a repeating boss attack as a coroutine that, each round, drops one tracking disc over every
 * target plus extraDiscs fixed discs inside the arena. It runs only while this peer owns the
 * boss's ZNetView and, by default, only while the boss flies. Each Disc coroutine broadcasts its
 * stages through the "Rift_MtnEvt" RPC under one id (0 spawn, 1 move, 2 warn, 3 drop), then
 * damages players below it. Run counts the discs it starts and waits on a shared Counter that each
 * Disc bumps in its finally block, so the repeat interval begins only after every drop ends or a
 * timeout passes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Entities;
using UnityEngine;
using Rift.Config;

namespace Rift.Boss.Skills
{

	// 「냉해의 창」. 대상마다 머리 위 heightAboveHead(기본 6)+1.8m 지점에 원판을 띄워 trackSeconds(기본 1.6) 동안 추적하고,
	// warningSeconds(기본 1.2) 경고 뒤 낙하해 반경 radius(기본 3.5) 안, 원판보다 낮은 플레이어에게 1회 피해(damagePercentOfMaxHealth, 기본 0.16).
	// extraDiscs개는 아레나 안 랜덤 지점에 고정 낙하. onlyWhileFlying=true면 보스 비행 중에만.
	// 반복 간격은 마지막 낙하 완료 후 repeatInterval(기본 10).

	internal static class FrostCeilingSkill
	{
		/// <summary>
		/// Shared across rounds and bosses; the pre-increment in Disc makes ids start at 1, so
		/// every RPC stage of one disc carries the same id.
		/// </summary>
		private static int _nextDiscId;

		/// <summary>
		/// Parameters are read once, so later edits to p do not affect a running loop; with
		/// stopAtHpPercent 0 only death or lost ownership ends it.
		/// </summary>
		internal static IEnumerator Run(BossPhaseController owner, Character boss, Dictionary<string, object> p)
		{
			float radius = (float)RiftJson.GetNum(p, "radius", 3.5);
			float heightAboveHead = (float)RiftJson.GetNum(p, "heightAboveHead", 6);
			float trackSeconds = (float)RiftJson.GetNum(p, "trackSeconds", 1.6);
			float warningSeconds = (float)RiftJson.GetNum(p, "warningSeconds", 1.2);
			double damagePercent = RiftJson.GetNum(p, "damagePercentOfMaxHealth", 0.16);
			int extraDiscs = RiftJson.GetInt(p, "extraDiscs", 1);
			float repeatInterval = (float)RiftJson.GetNum(p, "repeatInterval", 10);
			bool onlyWhileFlying = RiftJson.GetBool(p, "onlyWhileFlying", true);
			float arenaCheckRadius = (float)RiftJson.GetNum(p, "arenaCheckRadius", 120);
			double stopAtHpPercent = RiftJson.GetNum(p, "stopAtHpPercent", 0);
			while (owner != null && boss != null && !boss.IsDead() && boss.GetHealthPercentage() > stopAtHpPercent)
			{
				var nview = boss.GetComponent<ZNetView>();
				// Losing ownership ends the coroutine entirely rather than pausing it.
				if (nview == null || !nview.IsOwner()) yield break;
				var targets = MountainSkillCommon.Targets(boss, arenaCheckRadius, 0f);
				// 대상 없음 또는 (onlyWhileFlying인데) 비행 중 아님 → 재확인용으로 잠깐 대기.
				if (targets.Count == 0 || (onlyWhileFlying && !boss.IsFlying()))
				{
					yield return new WaitForSeconds(0.5f);
					continue;
				}
				SwampSkillCommon.Taunt(boss, "rift_taunt_frost_ceiling");
				var counter = new Counter();
				// Counts every Disc launched this round, so the wait below knows how many Counter
				// increments to expect.
				int started = 0;
				// 주력: 모든 대상에게 하나씩.
				foreach (var target in targets)
				{
					started++;
					// fixedPos is ignored here because target is non-null, so the disc starts
					// above that player.
					owner.StartCoroutine(Disc(boss, nview, target, Vector3.zero, heightAboveHead, radius, trackSeconds, warningSeconds, damagePercent, counter));
				}
				// 추가 낙하: 아레나 내부 랜덤 지점에 고정.
				var arena = MountainSkillCommon.FindArena(boss.transform.position);
				for (int i = 0; i < extraDiscs && arena != null; i++)
				{
					var target = targets[UnityEngine.Random.Range(0, targets.Count)];
					// A random direction at 1.5 to 3 radii from a random target, e.g. radius 3.5
					// gives 5.25 to 10.5 m.
					Vector2 ring = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(radius * 1.5f, radius * 3f);
					Vector3 pos = MountainSkillCommon.ClampInside(
						target.transform.position + new Vector3(ring.x, 0f, ring.y),
						arena.transform.position, arena.FloorRadius - radius);
					pos.y = arena.transform.position.y + heightAboveHead + 1.8f;
					started++;
					// Fixed discs get no tracking and a warning lengthened by trackSeconds, so
					// with defaults both kinds fall about 2.8 s after launch.
					owner.StartCoroutine(Disc(boss, nview, null, pos, heightAboveHead, radius, 0f, warningSeconds + trackSeconds, damagePercent, counter));
				}
				// Defaults give 1.6 + 1.2 + 4 = 6.8 s, so a disc that never finishes cannot stall
				// the round.
				float timeout = trackSeconds + warningSeconds + 4f;
				float waited = 0f;
				while (counter.Done < started && waited < timeout)
				{
					if (boss == null || boss.IsDead()) yield break;
					yield return null;
					waited += Time.deltaTime;
				}
				// 반복 간격은 마지막 낙하까지 끝난 뒤.
				yield return new WaitForSeconds(repeatInterval);
			}
		}

		/// <summary>
		/// A class, so every Disc of one round increments the same shared instance.
		/// </summary>
		internal class Counter { internal int Done; }

		internal static IEnumerator Disc(Character boss, ZNetView nview, Player target, Vector3 fixedPos,
			float heightAboveHead, float radius, float trackSeconds, float warningSeconds,
			double damagePercent, Counter counter)
		{
			try
			{
				int id = ++_nextDiscId;
				Vector3 pos = target != null ? HeadSky(target, heightAboveHead) : fixedPos;
				nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt",
					id, 0, pos, radius);
				float sendT = 0f;
				// 추적: 대상 머리 위 지점을 초당 6m로 따라가며 0.15초마다 위치를 보낸다.
				for (float t = 0f; t < trackSeconds && target != null; t += Time.deltaTime)
				{
					if (boss == null || boss.IsDead() || !nview.IsOwner()) yield break;
					// A dead target stops tracking, but the disc still drops at its last position.
					if (target.IsDead()) break;
					pos = Vector3.MoveTowards(pos, HeadSky(target, heightAboveHead), 6f * Time.deltaTime);
					sendT += Time.deltaTime;
					if (sendT >= 0.15f)
					{
						sendT = 0f;
						nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt",
							id, 1, pos, 0f);
					}

					yield return null;
				}
				nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt",
					id, 2, pos, warningSeconds);
				yield return new WaitForSeconds(warningSeconds);
				if (boss == null || boss.IsDead()) yield break;
				nview.InvokeRPC(ZNetView.Everybody, "Rift_MtnEvt",
					id, 3, pos, 0f);
				foreach (var player in Player.GetAllPlayers())
				{
					if (player == null || player.IsDead()) continue;
					// Players whose feet are above the disc's height are never hit.
					if (player.transform.position.y > pos.y) continue;
					// Only horizontal distance counts, so the hit area is a vertical cylinder
					// under the disc.
					if (SwampSkillCommon.Horizontal(player.transform.position, pos) <= radius)
						SwampSkillCommon.Hit(boss, nview, player, damagePercent);
				}
			}
			finally
			{
				// Also runs on each yield break, so discs that exit early still count toward Run's
				// wait.
				counter.Done++;
			}
		}

		private static Vector3 HeadSky(Player target, float heightAboveHead)
		{
			// Default 6 puts the disc 7.8 m above the player's feet.
			return target.transform.position + Vector3.up * (heightAboveHead + 1.8f);
		}
	}
}
