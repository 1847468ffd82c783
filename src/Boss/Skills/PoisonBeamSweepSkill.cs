/*
 * Runs a rotating poison-beam attack as a coroutine: it broadcasts a start event, waits out the
 * warning, then every 0.1 s turns the beam angle along the rotation profile and damages live
 * players within reach whose bearing falls inside a beam sector. Per-player last-hit times limit
 * damage to one tick per interval, and the stop event is sent either on normal finish or from the
 * finally block, which also logs tick counts per player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Rift.Arena;
using Rift.Config;
using Rift.VFX;
using UnityEngine;
namespace Rift.Boss.Skills
{
	/// <summary>회전 독 광선: 보스 위치에서 섹터 광선이 회전하고, 광선에 닿은 플레이어는 틱마다 최대 체력 비율 피해를 받는다.</summary>
	internal static class PoisonBeamSweepSkill
	{
		internal const string Id="poison_beam_sweep";
		internal static IEnumerator Run(BoneCycleCtx c,Dictionary<string,object> p)
		{
			bool enraged = c.Enraged;
			float warn = (float)RiftJson.GetNum(p, "beamWarnSeconds", 3.0), delay = (float)RiftJson.GetNum(p, "beamDamageDelay", 0.5);
			int n = BoneCycleMath.Sectors(p, enraged);
			List<BoneCycleMath.Seg> segs = BoneCycleMath.BeamSegs(p, enraged);
			float total = BoneCycleMath.TotalSeconds(segs);
			float tick = (float)RiftJson.GetNum(p, "beamTickInterval", 0.5);
			double tickPct = RiftJson.GetNum(p, enraged ? "enrageBeamTickPercent" : "beamTickPercent", enraged ? 0.12 : 0.1);
			float grace = (float)RiftJson.GetNum(p, "beamGraceDeg", 3.0);
			// Reach spans from the beam origin to the far arena edge: origin-to-center distance
			// plus radius plus 1 m, e.g. 6 + 20 + 1 = 27 m.
			float reach = SwampSkillCommon.Horizontal(c.S, c.Center) + c.Radius + 1f;
			int id = UnityEngine.Random.Range(1, int.MaxValue);
			float a0 = RageNovaSkill.StartAngle(id);
			ZNetView nv = c.NView;
			bool stopSent = false;
			Dictionary<long, int> ticksByPlayer = new Dictionary<long, int>();
			Plugin.Log.LogInfo(string.Format("[Rift] 회전 독 광선: 광폭={0}, 섹터 {1}개, 회전 {2:0.#}초, 길이 {3:0.#}m", enraged, n, total, reach));
			try
			{
				BoneCycleCommon.Evt(nv, id, 40, c.S, new Vector3(reach, warn, enraged ? 1f : 0f));
				float t0 = Time.time;
				BoneCycleCommon.Taunt(c.Boss, "rift_taunt_p3_beam");
				// Hits start after warn plus delay, but the profile is timed from the end of warn,
				// so the beam has already turned for delay seconds when damage begins.
				yield return c.Wait(warn + delay);
				Dictionary<long, float> lastTick = new Dictionary<long, float>();
				float end = t0 + warn + total;
				while (Time.time < end && c.Alive)
				{
					yield return new WaitForSeconds(0.1f);
					float a = a0 + Mathf.Deg2Rad * BoneCycleMath.ProfileDeg(Time.time - t0 - warn, segs);
					foreach (Player player in c.LivePlayers())
					{
						Vector3 q = player.transform.position;
						if (SwampSkillCommon.Horizontal(q, c.S) > reach) continue;
						long pid = player.GetPlayerID();
						// With a 0.5 s tick, a player hit at 10.0 s is skipped until 10.5 s,
						// although the loop runs every 0.1 s.
						if (lastTick.TryGetValue(pid, out float lt) && Time.time - lt < tick) continue;
						float d = Mathf.Atan2(q.z - c.S.z, q.x - c.S.x);
						// A player is hit only when RedDepthDeg for their bearing reaches at least
						// grace degrees.
						if (BoneCycleMath.RedDepthDeg(d, a, n) < grace) continue;
						lastTick[pid] = Time.time;
						ticksByPlayer[pid] = ticksByPlayer.TryGetValue(pid, out int seen) ? seen + 1 : 1;
						BoneCycleCommon.HitFlat(c.Boss, nv, player, tickPct);
						// 맞은 플레이어에게 피해 비율(%)을 담은 개인 이벤트를 보낸다.
						BoneCycleCommon.PlayerEvt(nv, pid, 4, Mathf.Round((float)tickPct*100f));
					}
				}
				// On boss death the stop event is left to the finally block.
				if (!c.Alive) yield break;
				BoneCycleCommon.Evt(nv, id, 41, c.S, Vector3.zero); stopSent = true;
				yield return c.Wait(1f);
			}
			finally
			{
				// Sends the stop event when the coroutine is stopped or ended early, so clients
				// still clear the beam.
				if (!stopSent && nv != null && nv.IsValid()) BoneCycleCommon.Evt(nv, id, 41, c.S, Vector3.zero);
				List<string> parts = new List<string>();
				foreach (KeyValuePair<long, int> kv in ticksByPlayer) parts.Add(string.Format("{0}:{1}회", kv.Key, kv.Value));
				Plugin.Log.LogInfo("[Rift] 회전 독 광선 종료: 피해 틱 " + (parts.Count > 0 ? string.Join(", ", parts) : "없음"));
			}
		}
	}
}
