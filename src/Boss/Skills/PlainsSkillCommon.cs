using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Rift.Arena;
using Rift.Config;
using Rift.Util;
using Rift.VFX;
using UnityEngine;
namespace Rift.Boss.Skills
{
	/// <summary>3그룹 공용 풀: 차감 피해, 공격 모션 트리거 조회, 광역 파급 피해.</summary>
	internal static class PlainsSkillCommon
	{
		// 바닥 판정 레이캐스트에 쓰는 레이어: 기본·정적 블록·건축물·지형.
		static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");

		internal static void Taunt(Character boss, string key)
		{
			ZNetView nv = boss != null ? boss.GetComponent<ZNetView>() : null;
			string text = RiftPlainsTexts.Get(key); // 평원 표에 없는 키(요정의 베일 빛기둥)는 안개 표에서 찾는다
			if (nv != null && nv.IsOwner()) RiftCenterBanner.ShowHead(boss.transform,Vector3.up*5f,text != key ? text : RiftMistTexts.Get(key),5f);
		}
		// 화상 한 틱. 피해를 줬으면 true(같은 플레이어는 0.9초에 한 번만).
		internal static bool Burn(Character boss, ZNetView nview, Player player, double percentOfMaxHealth, PlainsHazardState hazards)
		{
			if (boss == null || player == null || player.IsDead()) return false;
			if (!SwampSkillCommon.SameLevel(boss.transform.position, player.transform.position)) return false;
			if (!hazards.CanBurn(player.GetPlayerID(), Time.time, 0.9f)) return false;
			float dmg = DistanceDamageReduction.Apply(player.GetMaxHealth() * (float)percentOfMaxHealth, boss.transform.position, player.transform.position);
			HitData h = new HitData(dmg); h.m_dodgeable = false; h.m_blockable = false; h.m_point = player.transform.position;
			h.SetAttacker(boss); player.Damage(h);
			return true;
		}

		/// <summary>바닥 판정: 아래로 쏜 레이캐스트 지점이 바닥 높이보다 safeHeight 미만으로 높으면 바닥 위로 본다. 맞은 곳이 없으면 아레나 바닥 높이로 판정한다.</summary>
		internal static bool OnFloorSurface(Player p, float floorY, float safeHeight)
		{
			Vector3 origin = p.transform.position;
			RaycastHit hit;
			// The ray starts 0.3 m above the player so a player standing exactly on a surface
			// still hits it. Only surfaces within 30 m below count.
			if (Physics.Raycast(origin + Vector3.up * 0.3f, Vector3.down, out hit, 30f, GroundMask)) return (hit.point.y - floorY) < safeHeight;
			float y;
			// If nothing is hit, the return value of TryGetFloorY is ignored and y is compared as
			// the out call left it.
			ArenaFloor.TryGetFloorY(origin, MountainSkillCommon.FindArena(origin), out y);
			return (y - floorY) < safeHeight;
		}

		static readonly Dictionary<string, string> CastCache = new Dictionary<string, string>();
		// 우선순위: "stomp"(짓밟기) 계열 먼저, 그 다음 강공격·때리기 계열. exclude에 해당하는 이름은 선정 금지.
		static readonly string[] CastPriority = { "stomp", "slam", "smash", "hammer", "pound", "club", "swing", "strike", "attack" };
		static readonly string[] CastExclude = { "death", "dead", "hit", "stagger", "stun", "taunt", "roar", "scream", "idle", "emote", "equip", "block", "jump", "land", "run", "walk" };

		/// <summary>시전 모션 우선순위(짓밟기·강공격) + 제외(사망·맞음 등).</summary>
		internal static string ResolveCastTrigger(Character boss, string configured)
		{
			// A configured trigger always overrides the scan and is never cached.
			if (!string.IsNullOrEmpty(configured)) return configured;
			string cached;
			// The cache is keyed by boss.name, so every boss sharing a name reuses the first
			// lookup and the scan and logging run once per name.
			if (CastCache.TryGetValue(boss.name, out cached)) return cached;
			List<string> attackAnims = new List<string>();
			Humanoid humanoid = boss as Humanoid;
			if (humanoid != null)
			{
				List<GameObject> gear = new List<GameObject>();
				if (humanoid.m_defaultItems != null) gear.AddRange(humanoid.m_defaultItems);
				if (humanoid.m_randomWeapon != null) gear.AddRange(humanoid.m_randomWeapon);
				foreach (GameObject item in gear)
				{
					ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
					string anim = drop != null ? drop.m_itemData?.m_shared?.m_attack?.m_attackAnimation : null;
					if (!string.IsNullOrEmpty(anim)) attackAnims.Add(anim);
				}
			}
			List<string> triggers = new List<string>();
			Animator animator = boss.GetComponentInChildren<Animator>();
			if (animator != null)
			{
				foreach (AnimatorControllerParameter param in animator.parameters) if (param.type == AnimatorControllerParameterType.Trigger) triggers.Add(param.name);
			}
			// 후보: 무기 공격 모션 + Animator 트리거 (제외 이름은 빼서, 우선순위도 제외를 건너뛴다 -> idle이 선곡되는 일 차단).
			List<string> candidates = new List<string>();
			foreach (string a in attackAnims) if (!IsExcludedCast(a)) candidates.Add(a);
			foreach (string t in triggers) if (!IsExcludedCast(t)) candidates.Add(t);
			string selected = "";
			// Priority wins over candidate order: a "stomp" trigger beats an earlier "slam" weapon
			// animation. If nothing matches, the result is the empty string, and that empty result
			// is cached too.
			foreach (string key in CastPriority) { selected = candidates.Find(n => n.ToLowerInvariant().Contains(key)) ?? ""; if (selected.Length > 0) break; }
			Plugin.Log.LogInfo("[Rift] " + boss.name + " 시전 모션 후보 공격애니메이션: " + string.Join(", ", attackAnims) + " / Animator트리거: " + string.Join(", ", triggers));
			Plugin.Log.LogInfo("[Rift] " + boss.name + " 시전 모션 후보 선택 결과: " + (selected.Length > 0 ? selected : "(없음)"));
			CastCache[boss.name] = selected;
			return selected;
		}

		/// <summary>
		/// A name is excluded if it contains any exclude word as a substring, so "attack_idle" is
		/// dropped along with "idle".
		/// </summary>
		static bool IsExcludedCast(string name) { string l = name.ToLowerInvariant(); foreach (string x in CastExclude) if (l.Contains(x)) return true; return false; }
		/// <summary>Rift_PlainsEvt 용암 오르기 이벤트(PlainsLavaFloodVFX.Event 가 받는다)와 Rift_FrostEvt 안내 글.</summary>
		internal enum Kind
		{
			LavaHintText = 15,      // Rift_FrostEvt: id = 글 번호(RiftPlainsTexts.FrostIndexOf)
			LavaFloodStart = 111,   // 예고, f = 예고 초
			LavaRiseStart = 112,    // 차오르기, id = 높이 x100, f = 오르는 초
			LavaRecede = 113,       // 내려가기, id = 발판 잔류 x100, f = 내려가는 초
			LavaFloodEnd = 114,     // 정리
			LavaStepSpawn = 115,    // 발판, id = 반지름 x100 * 1000 + 높이 x100
			LavaCrumble = 116,      // 발판 무너짐, f = 무너지는 초
			LavaSummitSpawn = 117,  // 정상, id = 반지름 x100, f = 윗면 높이
			LavaClimbSuccess = 118, // 성공, f = 보스 기절 초
		}
		internal static void Evt(ZNetView nview,int id,int type,Vector3 pos,float f=0f)=>nview.InvokeRPC(ZNetView.Everybody,"Rift_PlainsEvt",id,type,pos,f);
		internal static void SendEruption(BossPhaseController owner, ZNetView nview, Character boss, ArenaLifecycleComponent arena, Dictionary<string, object> p)
		{
			if (arena == null || owner == null) return;
			float secondsToNextSpell = (float)RiftJson.GetNum(p, "eruptSeconds", 2.5);
			double damagePercent = RiftJson.GetNum(p, "waveDamagePercentOfMaxHealth", 0.35);
			Vector3 origin = new Vector3(arena.transform.position.x, FloorY(arena, boss), arena.transform.position.z);
			// The eruption id is random and never 0, since Range(1, int.MaxValue) excludes 0 and
			// the upper bound.
			if (secondsToNextSpell > 0f) Evt(nview, UnityEngine.Random.Range(1, int.MaxValue), 71, origin, secondsToNextSpell);
			if (damagePercent <= 0d) return;
			// 아레나 바닥 안에 있고 안전지대 밖인 플레이어만 즉시 피해를 받는다.
			float time = Time.time;
			foreach (Player player in Player.GetAllPlayers())
			{
				if (player == null || player.IsDead()) continue;
				// Players up to 2 m beyond the floor radius still count as inside, the same margin
				// Pair uses.
				if (SwampSkillCommon.Horizontal(player.transform.position, arena.transform.position) > arena.FloorRadius + 2f) continue;
				if (owner.Hazards.InSafeCircle(player.transform.position,time)) continue;
				SwampSkillCommon.Hit(boss, nview, player, damagePercent);
			}
		}
		internal static float FloorY(ArenaLifecycleComponent arena, Character boss)
		{
			if (arena != null) return arena.transform.position.y;
			float y;
			ArenaFloor.TryGetFloorY(boss.transform.position, null, out y);
			return y;
		}

		internal static void TeleportToCenter(Character boss, ZNetView nview, ArenaLifecycleComponent arena, Dictionary<string, object> p)
		{
			if (boss == null || arena == null || nview == null || !nview.IsOwner()) return;
			if (!RiftJson.GetBool(p, "teleportToCenter", false)) return;
			Vector3 origin = boss.transform.position;
			Vector3 target = new Vector3(arena.transform.position.x, origin.y, arena.transform.position.z);
			// A boss already within centerSkipDistance (default 3 m) horizontally is left in
			// place. The boss keeps its own height, not the arena's.
			if (SwampSkillCommon.Horizontal(origin, target) <= (float)RiftJson.GetNum(p, "centerSkipDistance", 3.0)) return;
			boss.GetComponent<BaseAI>()?.StopMoving();
			boss.transform.position = target;
			Rigidbody body = boss.GetComponent<Rigidbody>();
			// The Rigidbody position is set as well as the transform, and velocity is cleared, so
			// the body does not pull the boss back or carry old momentum.
			if (body != null) { body.position = target; body.velocity = Vector3.zero; }
		}

		// 2인 공용 --------------------------------------
		internal static void DuoEvt(ZNetView nview, int id, int type, Vector3 pos, float f) => nview.InvokeRPC(ZNetView.Everybody, "Rift_DuoEvt", id, type, pos, f);

		/// <summary>전투 상태 두 플레이어(ID 오름차순). 2명이 아니면 null.</summary>
		internal static List<Player> Pair(ArenaLifecycleComponent arena)
		{
			if (arena == null) return null;
			List<Player> list = new List<Player>();
			foreach (Player p in Player.GetAllPlayers())
			{
				if (p == null || p.IsDead() || !arena.IsMember(p)) continue;
				if (SwampSkillCommon.Horizontal(p.transform.position, arena.transform.position) > arena.FloorRadius + 2f) continue;
				list.Add(p);
			}
			if (list.Count != 2) return null;
			// Sorting by player ID gives both indexes the same player on every peer that computes
			// the pair.
			list.Sort((a, b) => a.GetPlayerID().CompareTo(b.GetPlayerID()));
			return list;
		}

		internal static List<Player> ResolvePair(Vector3 arenaPos) => Pair(MountainSkillCommon.FindArena(arenaPos));

		/// <summary>두 플레이어가 있으면 순번으로 대상을 정하고, 아니면 fallbackPos에서 3m 안의 가장 가까운 플레이어를 찾는다.</summary>
		internal static Player PlayerByIndex(Vector3 arenaPos, int index, Vector3 fallbackPos)
		{
			List<Player> pair = ResolvePair(arenaPos);
			if (pair != null && index >= 0 && index < pair.Count) return pair[index];
			Player best = null;
			// Only a player closer than 3 m to fallbackPos can be chosen. Dead players are not
			// filtered out here.
			float bestD = 3f;
			foreach (Player p in Player.GetAllPlayers())
			{
				if (p == null) continue;
				float d = Vector3.Distance(p.transform.position, fallbackPos);
				if (d < bestD) { bestD = d; best = p; }
			}
			return best;
		}

		/// <summary>두 플레이어 근처에 서로 떨어진 두 지점을 고른다. 실패하면 임의 배치, 끝으로 중심 좌우에 둔다.</summary>
		internal static void PlacePair(ArenaLifecycleComponent arena, List<Player> pair, float objRadius, double distMin, double distMax, double sepMin, double sepMax, PlainsHazardState hazards, out Vector3 a, out Vector3 b)
		{
			Vector3 c = arena.transform.position;
			// Spots keep objRadius plus a 4 m margin from the floor edge. For example, a radius of
			// 20 and objRadius 2 give a limit of 14.
			float limit = arena.FloorRadius - objRadius - 4f;
			// The upper separation bound is widened by 4 m, so sepMax 10 accepts up to 14 m.
			float s0 = (float)sepMin, s1 = (float)sepMax + 4f;
			for (int attempt = 0; attempt < 60; attempt++)
			{
				a = NearPlayer(pair[0].transform.position, distMin, distMax, c, limit);
				b = NearPlayer(pair[1].transform.position, distMin, distMax, c, limit);
				float sep = SwampSkillCommon.Horizontal(a, b);
				if (sep >= s0 && sep <= s1 && !hazards.IsHazard(a) && !hazards.IsHazard(b)) return;
			}
			for (int attempt = 0; attempt < 30; attempt++)
			{
				Vector2 c2 = UnityEngine.Random.insideUnitCircle * limit * 0.8f;
				a = new Vector3(c.x + c2.x, c.y, c.z + c2.y);
				float ang = UnityEngine.Random.value * Mathf.PI * 2f;
				b = MountainSkillCommon.ClampInside(a + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * UnityEngine.Random.Range(s0, (float)sepMax), c, limit);
				b.y = c.y;
				// This phase accepts a separation down to 80% of sepMin and checks no upper bound.
				if (SwampSkillCommon.Horizontal(a, b) >= s0 * 0.8f && !hazards.IsHazard(a) && !hazards.IsHazard(b)) return;
			}
			// The last resort ignores hazards: the spots sit sepMin/2 left and right of the
			// center, so they are exactly sepMin apart.
			a = c + Vector3.left * (s0 * 0.5f); b = c + Vector3.right * (s0 * 0.5f);
		}

		static Vector3 NearPlayer(Vector3 playerPos, double distMin, double distMax, Vector3 center, float limit)
		{
			float ang = UnityEngine.Random.value * Mathf.PI * 2f;
			Vector3 p = playerPos + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * UnityEngine.Random.Range((float)distMin, (float)distMax);
			p = MountainSkillCommon.ClampInside(p, center, limit); p.y = center.y; return p;
		}

		/// <summary>세계 시각(ms). ZNet이 없으면 0.</summary>
		internal static long NowMs() => ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0L;

		/// <summary>취약 종료 시각과 피해 배율을 ZDO에 기록한다.</summary>
		internal static void ApplyVuln(ZNetView nview, double seconds, double percent)
		{
			ZDO zdo = nview != null ? nview.GetZDO() : null;
			if (zdo == null) return;
			// The end time is in world milliseconds from NowMs. It is only meaningful when ZNet
			// exists, since NowMs returns 0 otherwise.
			zdo.Set("Rift_VulnUntil", NowMs() + (long)(seconds * 1000.0));
			// The percent is stored as a multiplier: 25 gives 1.25.
			zdo.Set("Rift_VulnMult", 1f + (float)percent / 100f);
		}

		/// <summary>보스를 잠시 멈추고 비틀거리게 한다. 끝나면 AI를 원래대로 되돌린다.</summary>
		internal static IEnumerator StaggerBoss(Character boss,float seconds)
		{
			// The AI is re-enabled in finally so an interrupted coroutine still restores it, but
			// only if it was enabled before the stagger.
			if(boss==null||seconds<=0f) yield break; BaseAI ai=boss.GetComponent<BaseAI>(); Rigidbody body=boss.GetComponent<Rigidbody>(); bool wasEnabled=ai!=null&&ai.enabled; ai?.StopMoving(); if(ai!=null) ai.enabled=false; if(body!=null) body.velocity=Vector3.zero; boss.Stagger(Vector3.zero); try{yield return new WaitForSeconds(seconds);} finally{if(ai!=null&&wasEnabled)ai.enabled=true;}
		}
	}
}
