/*
 * Runs a two-player boss mechanic on the client that owns the boss. When exactly two living arena
 * members are on the floor, it places two seal circles and keeps the boss shielded through ZDO
 * timestamps. The players must then stand on different seals until a channel meter fills, before a
 * timeout. Run loops until the boss dies or ownership is lost and calls Cycle once per interval.
 * Cycle ends in Success (vulnerability window, heal and stagger) or Fail (damage to both players).
 * Other clients learn of each step through one RPC sent to everybody. Run and Cycle both clear the
 * shield in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using Rift.Arena;
using Rift.Config;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Rift.Boss.Skills;

internal static class TwinSealsSkill
{
	internal const string ShieldKey = "Rift_SealShield";
	private const string Rpc = "Rift_SealEvt";
	/// <summary>
	/// The shield expiry is rewritten every 0.5 s and set 2500 ms ahead, so it stays in force while
	/// Cycle runs and lapses within 2.5 s once refreshing stops.
	/// </summary>
	private const float Refresh = 0.5f;
	private const long ShieldWindowMs = 2500L;

	internal static IEnumerator Run(BossPhaseController owner, Character boss, TwinSealsConfig cfg)
	{
		ZNetView nview = boss.GetComponent<ZNetView>();
		float next = Time.time + (float)cfg.FirstDelay;
		try
		{
			while (!(boss == null) && !boss.IsDead() && !(nview == null) && nview.IsOwner())
			{
				if (!cfg.Enabled)
				{
					// While the skill is disabled, the start time keeps moving forward, so
					// re-enabling it waits a full FirstDelay instead of firing at once.
					next = Time.time + (float)cfg.FirstDelay;
					yield return new WaitForSeconds(1f);
				}
				else if (Time.time < next || owner.SeekersSuppressed)
				{
					yield return new WaitForSeconds(0.5f);
				}
				else
				{
					ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
					// Seals are only attempted in a two-player party arena; in any other case the
					// loop polls again after a second.
					List<Player> pair = ((arena != null && arena.IsParty2()) ? Pair(arena) : null);
					if (pair == null)
					{
						yield return new WaitForSeconds(1f);
						continue;
					}
					yield return Cycle(owner, boss, nview, arena, pair, cfg);
					// Interval is counted from the end of a cycle, so it includes any stagger wait
					// spent in Success.
					next = Time.time + (float)cfg.Interval;
				}
			}
		}
		finally
		{
			// Runs when the loop exits or the iterator is disposed, so a shield set by Cycle does
			// not outlive the skill.
			if (boss != null && nview != null && nview.IsValid() && nview.IsOwner())
			{
				ClearShield(boss, nview);
			}
		}
	}

	private static List<Player> Pair(ArenaLifecycleComponent arena)
	{
		List<Player> list = new List<Player>();
		foreach (Player player in Player.GetAllPlayers())
		{
			// A player counts only if horizontally within FloorRadius plus a 2 m margin of the
			// arena centre.
			if (!(player == null) && !player.IsDead() && arena.IsMember(player) && !(SwampSkillCommon.Horizontal(player.transform.position, arena.transform.position) > arena.FloorRadius + 2f))
			{
				list.Add(player);
			}
		}
		// Exactly two are required: with one player or three players this returns null and Run
		// keeps polling.
		if (list.Count != 2)
		{
			return null;
		}
		return list;
	}

	private static IEnumerator Cycle(BossPhaseController owner, Character boss, ZNetView nview, ArenaLifecycleComponent arena, List<Player> pair, TwinSealsConfig cfg)
	{
		float floorY = arena.transform.position.y;
		float radius = (float)cfg.SealRadius;
		// Seal positions are fixed for the whole cycle; only occupancy changes frame to frame.
		PlaceSeals(arena, pair, cfg, out var seal, out var other);
		try
		{
			SetShield(boss, nview, on: true);
			nview.InvokeRPC(ZNetView.Everybody, Rpc, 0, 0, seal, radius);
			nview.InvokeRPC(ZNetView.Everybody, Rpc, 1, 0, other, radius);
			nview.InvokeRPC(ZNetView.Everybody, Rpc, 0, 5, boss.transform.position, 1f);
			Plugin.Log.LogInfo($"[Rift] 쌍둥이 봉인 시작: 봉인 간격 {SwampSkillCommon.Horizontal(seal, other):F1}m, 제한 {cfg.TimeoutSeconds}s, 공명 {cfg.ChannelSeconds}s");
			float elapsed = 0f;
			float progress = 0f;
			float refreshT = 0f;
			float sendT = 0f;
			bool litSeal = false;
			bool litOther = false;
			bool success = false;
			// The 0.5 s floor keeps progress / channel finite when ChannelSeconds is configured as
			// 0.
			float channel = Mathf.Max(0.5f, (float)cfg.ChannelSeconds);
			while (elapsed < (float)cfg.TimeoutSeconds)
			{
				// A death, a lost boss or lost ownership aborts with neither success nor failure;
				// the finally still clears the shield.
				if (boss == null || boss.IsDead() || !nview.IsOwner() || arena == null || pair.Exists((Player p) => p == null || p.IsDead()))
				{
					yield break;
				}
				List<Player> onSeal = On(pair, seal, floorY, radius);
				List<Player> onOther = On(pair, other, floorY, radius);
				bool nowSeal = onSeal.Count > 0;
				bool nowOther = onOther.Count > 0;
				// The lit state is sent only when it changes, not every frame.
				if (nowSeal != litSeal)
				{
					litSeal = nowSeal;
					nview.InvokeRPC(ZNetView.Everybody, Rpc, 0, 1, seal, litSeal ? 1f : 0f);
				}
				if (nowOther != litOther)
				{
					litOther = nowOther;
					nview.InvokeRPC(ZNetView.Everybody, Rpc, 1, 1, other, litOther ? 1f : 0f);
				}
				// Progress grows only while two different players each occupy a seal, e.g. onSeal
				// {P1} and onOther {P1, P2} counts because P1 differs from P2, but one player
				// alone standing on overlapping seals does not.
				if (Distinct(onSeal, onOther))
				{
					progress += Time.deltaTime;
				}
				sendT += Time.deltaTime;
				// The meter fraction from 0 to 1 is broadcast at most every 0.2 s.
				if (sendT >= 0.2f)
				{
					sendT = 0f;
					nview.InvokeRPC(ZNetView.Everybody, Rpc, 0, 2, Vector3.zero, Mathf.Clamp01(progress / channel));
				}
				// The success check runs before elapsed grows, so reaching the channel on the last
				// frame before the timeout still counts.
				if (progress >= channel)
				{
					success = true;
					break;
				}
				refreshT += Time.deltaTime;
				if (refreshT >= Refresh)
				{
					refreshT = 0f;
					SetShield(boss, nview, on: true);
				}
				elapsed += Time.deltaTime;
				yield return null;
			}
			// The shield is dropped before the outcome so the boss can take damage during the
			// vulnerability window.
			ClearShield(boss, nview);
			nview.InvokeRPC(ZNetView.Everybody, Rpc, 0, 5, boss.transform.position, 0f);
			if (success)
			{
				yield return Success(boss, nview, pair, cfg);
			}
			else
			{
				Fail(boss, nview, pair, cfg);
			}
		}
		finally
		{
			if (nview != null && nview.IsValid())
			{
				nview.InvokeRPC(ZNetView.Everybody, Rpc, 0, 6, Vector3.zero, 0f);
				if (boss != null && nview.IsOwner())
				{
					ClearShield(boss, nview);
				}
			}
		}
	}

	private static IEnumerator Success(Character boss, ZNetView nview, List<Player> pair, TwinSealsConfig cfg)
	{
		Plugin.Log.LogInfo("[Rift] 쌍둥이 봉인 성공");
		nview.InvokeRPC(ZNetView.Everybody, Rpc, 0, 3, boss.transform.position, 0f);
		ZDO z = nview.GetZDO();
		long now = NowMs();
		if (z != null)
		{
			// Stored as absolute network time in milliseconds; VulnPercent 50 gives a multiplier
			// of 1.5.
			z.Set("Rift_VulnUntil", now + (long)(cfg.VulnSeconds * 1000.0));
			z.Set("Rift_VulnMult", 1f + (float)cfg.VulnPercent / 100f);
		}
		foreach (Player player in pair)
		{
			if (player != null && !player.IsDead())
			{
				player.Heal(player.GetMaxHealth() * (float)cfg.HealPercent / 100f);
			}
		}
		BaseAI ai = boss.GetComponent<BaseAI>();
		Rigidbody body = boss.GetComponent<Rigidbody>();
		// AI is disabled and velocity zeroed for StaggerSeconds, then re-enabled if the component
		// still exists.
		ai?.StopMoving();
		if (ai != null)
		{
			ai.enabled = false;
		}
		if (body != null)
		{
			body.velocity = Vector3.zero;
		}
		boss.Stagger(Vector3.zero);
		yield return new WaitForSeconds((float)cfg.StaggerSeconds);
		if (ai != null)
		{
			ai.enabled = true;
		}
	}

	private static void Fail(Character boss, ZNetView nview, List<Player> pair, TwinSealsConfig cfg)
	{
		Plugin.Log.LogInfo("[Rift] 쌍둥이 봉인 실패 — 봉인 폭발");
		nview.InvokeRPC(ZNetView.Everybody, Rpc, 0, 4, boss.transform.position, 0f);
		foreach (Player player in pair)
		{
			if (player != null && !player.IsDead())
			{
				// FailDamagePercent 30 passes 0.3 to Hit for each surviving player.
				SwampSkillCommon.Hit(boss, nview, player, cfg.FailDamagePercent / 100.0);
			}
		}
	}

	private static List<Player> On(List<Player> pair, Vector3 seal, float floorY, float radius)
	{
		List<Player> list = new List<Player>();
		foreach (Player player in pair)
		{
			if (player != null && !player.IsDead())
			{
				Vector3 position = player.transform.position;
				// Only a height at most 5 m above the floor is checked, together with horizontal
				// distance to the seal centre.
				if (position.y - floorY <= 5f && SwampSkillCommon.Horizontal(position, seal) <= radius)
				{
					list.Add(player);
				}
			}
		}
		return list;
	}

	private static bool Distinct(List<Player> onA, List<Player> onB)
	{
		foreach (Player a in onA)
		{
			foreach (Player b in onB)
			{
				if (a != b)
				{
					return true;
				}
			}
		}
		return false;
	}

	private static void PlaceSeals(ArenaLifecycleComponent arena, List<Player> pair, TwinSealsConfig cfg, out Vector3 a, out Vector3 b)
	{
		Vector3 center = arena.transform.position;
		// Keeps the whole seal circle at least 4 m inside the floor edge.
		float limit = arena.FloorRadius - (float)cfg.SealRadius - 4f;
		float sepMin = (float)cfg.SeparationMin;
		float sepMax = (float)cfg.SeparationMax + 4f;
		// Tries 60 placements near each player, then 30 random placements around the centre that
		// accept 80 % of the minimum separation, and finally uses fixed left and right points
		// sepMin apart.
		for (int i = 0; i < 60; i++)
		{
			// pair holds exactly two players, as guaranteed by Pair.
			a = Near(pair[0].transform.position, cfg, center, limit);
			b = Near(pair[1].transform.position, cfg, center, limit);
			float sep = SwampSkillCommon.Horizontal(a, b);
			if (sep >= sepMin && sep <= sepMax)
			{
				return;
			}
		}
		for (int j = 0; j < 30; j++)
		{
			Vector2 offset = UnityEngine.Random.insideUnitCircle * limit * 0.8f;
			a = new Vector3(center.x + offset.x, center.y, center.z + offset.y);
			float f = UnityEngine.Random.value * ((float)Math.PI * 2f);
			b = MountainSkillCommon.ClampInside(a + new Vector3(Mathf.Cos(f), 0f, Mathf.Sin(f)) * UnityEngine.Random.Range(sepMin, (float)cfg.SeparationMax), center, limit);
			b.y = center.y;
			if (SwampSkillCommon.Horizontal(a, b) >= sepMin * 0.8f)
			{
				return;
			}
		}
		a = center + Vector3.left * (sepMin * 0.5f);
		b = center + Vector3.right * (sepMin * 0.5f);
	}

	private static Vector3 Near(Vector3 playerPos, TwinSealsConfig cfg, Vector3 center, float limit)
	{
		float f = UnityEngine.Random.value * ((float)Math.PI * 2f);
		// Picks a random direction and a distance between PlayerDistMin and PlayerDistMax from the
		// player, then clamps the point inside the limit and flattens it to floor height.
		Vector3 point = playerPos + new Vector3(Mathf.Cos(f), 0f, Mathf.Sin(f)) * UnityEngine.Random.Range((float)cfg.PlayerDistMin, (float)cfg.PlayerDistMax);
		point = MountainSkillCommon.ClampInside(point, center, limit);
		point.y = center.y;
		return point;
	}

	private static long NowMs()
	{
		if (ZNet.instance != null)
		{
			// Network time in milliseconds; without a ZNet instance, every timestamp here starts
			// from 0.
			return (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
		}
		return 0L;
	}

	private static void SetShield(Character boss, ZNetView nview, bool on)
	{
		ZDO zdo = nview.GetZDO();
		if (zdo != null && !(boss == null))
		{
			// Both keys get the same value; turning the shield off writes 0.
			long until = (on ? (NowMs() + ShieldWindowMs) : 0);
			zdo.Set("Rift_InvulnUntil", until);
			zdo.Set(ShieldKey, until);
		}
	}

	private static void ClearShield(Character boss, ZNetView nview)
	{
		ZDO zdo = nview.GetZDO();
		if (zdo != null)
		{
			zdo.Set("Rift_InvulnUntil", 0L);
			zdo.Set(ShieldKey, 0L);
		}
	}
}
