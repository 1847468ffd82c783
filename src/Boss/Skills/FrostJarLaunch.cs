using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Rift.Config;

namespace Rift.Boss.Skills
{
	// 「냉기 항아리(Frost Jar)」 발사와 명중 후 동결.
	// 발사 지연(autoLaunchDelaySeconds, 기본 1) → 비행(flightSeconds, 기본 1.5) → 명중 시 동결(stunSeconds, 기본 20) → 해동.
	// 동결 중 피해를 입으면 파편 연출을 보내고, EarlyStop 조건이 참이면 조기 해동한다.

	internal static class FrostJarLaunch
	{
		// ---------- 발동 ----------

		// 자동 발사는 한 번만. 발사부터 동결 끝까지 보스의 스킬 사용을 멈춘다.
		internal static void StartAuto(FrostCtx c)
		{
			// LaunchState is 0 before launch, 1 while running and 2 after, so a second call does
			// nothing.
			if (c.LaunchState != 0 || !c.Alive) return;
			c.LaunchState = 1;
			// Covers delay+flight+stun plus 1 s. With defaults that is 1+1.5+20+1 = 23.5 s.
			c.Owner.SkillsPausedUntil = Time.time + Mathf.Max(0f, c.Num("autoLaunchDelaySeconds", 1))
				+ c.Num("flightSeconds", 1.5) + c.Num("stunSeconds", 20) + 1f;
			c.Owner.StartCoroutine(AutoLaunch(c));
		}

		private static IEnumerator AutoLaunch(FrostCtx c)
		{
			float delay = Mathf.Max(0f, c.Num("autoLaunchDelaySeconds", 1));
			if (delay > 0f) yield return new WaitForSeconds(delay);
			if (c.Alive) yield return Launch(c);
			// Also clears the pause when the boss died before launch.
			if (c.Owner != null) c.Owner.SkillsPausedUntil = 0f;
			c.LaunchState = 2;
		}

		private static IEnumerator Launch(FrostCtx c)
		{
			float flight = c.Num("flightSeconds", 1.5);
			float stun = c.Num("stunSeconds", 20);
			Vector3 mouth = c.JarPos + Vector3.up * 2.6f;
			PlainsSkillCommon.Taunt(c.Boss, "rift_frost_taunt_launch");
			c.Evt(c.JarId, 12, mouth, flight);
			yield return new WaitForSeconds(flight);
			if (!c.Alive) yield break;
			// 명중: 앵커·무적을 풀고 동결로 넘어간다.
			c.AnchorOn = false;
			c.ReleaseInvuln();
			PlainsPhase1Gate.MarkJarDone(c.NView);
			c.Evt(0, 13, c.Boss.transform.position, stun);
			PlainsSkillCommon.Taunt(c.Boss, "rift_frost_taunt_freeze");
			c.Hint("rift_frost_hint_freeze", stun);
			Plugin.Log.LogInfo("[Rift] 냉기 항아리: 명중, 동결 " + stun.ToString("0.#") + "초");
			yield return Freeze(c, stun);
		}

		// ---------- 동결 ----------

		private static IEnumerator Freeze(FrostCtx c, float seconds)
		{
			var boss = c.Boss;
			var ai = boss.GetComponent<BaseAI>();
			var body = boss.GetComponent<Rigidbody>();

			float minGap = c.Num("shatterMinInterval", 0.35);
			// Restarts the pause from the moment the freeze begins.
			c.Owner.SkillsPausedUntil = Time.time + seconds;
			PoisonJarStun.Freeze(boss, ai, body);
			boss.Stagger(Vector3.zero); // 진행 중인 동작 중단
			BossStunMark.Begin(boss, seconds);
			float lastHp = boss.GetHealth();
			// Starting 10 s back lets the first damage always show shards.
			float lastShatter = -10f;
			try
			{
				float end = Time.time + seconds;
				while (Time.time < end)
				{
					yield return new WaitForSeconds(0.25f);
					if (boss == null || boss.IsDead() || c.NView == null || !c.NView.IsValid()) yield break;
					// 조기 해동 조건이 참이면 바로 해동.
					if (c.EarlyStop != null && c.EarlyStop()) break;
					// The freeze is applied again on every 0.25 s tick while frozen.
					PoisonJarStun.Freeze(boss, ai, body);

					var hp = boss.GetHealth();
					// Health drops of 0.01 or less are ignored as noise.
					if (hp < lastHp - 0.01f && Time.time - lastShatter >= minGap)
					{
						lastShatter = Time.time;
						// 피해를 입으면 최소 간격을 두고 파편 연출.
						c.Evt(0, 17, boss.transform.position + Vector3.up * boss.GetHeight() * 0.6f, 0f);
					}
					lastHp = hp;
				}
			}
			finally
			{
				BossStunMark.End(boss);
				// Runs on every exit, so the AI is always re-enabled after a freeze.
				if (ai != null) ai.enabled = true;
				if (c.Owner != null) c.Owner.SkillsPausedUntil = 0f;
				if (boss != null && !boss.IsDead() && c.NView != null && c.NView.IsValid())
				{
					c.Evt(0, 14, boss.transform.position, 0f);
					PlainsSkillCommon.Taunt(boss, "rift_frost_taunt_thaw");
				}
			}
		}
	}
}
