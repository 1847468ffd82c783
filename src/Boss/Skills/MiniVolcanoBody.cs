using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Rift.Wave;
using Rift.Util;
using UnityEngine;
using Rift.Config;

namespace Rift.Boss.Skills
{
	// 미니 화산 몸체: 부술 수 있는 고정·투명 몬스터. ZDO 태그로 판별하고,
	// Character.Awake 때 태그가 있으면 외형/이동 봉인을 다시 적용한다.
	[HarmonyPatch(typeof(Character), "Awake")]
	internal static class MiniVolcanoBody
	{
		internal const string BodyKey = "Rift_VolcanoBody";

		internal static bool IsBody(Character c)
		{
			ZDO z = c != null && c.GetComponent<ZNetView>() != null
				? c.GetComponent<ZNetView>().GetZDO() : null;
			// A stored scale above 0 marks the body, and the same value is later used as the size
			// multiplier.
			return z != null && z.GetFloat(BodyKey, 0f) > 0f;
		}

		[HarmonyPostfix]
		private static void Postfix(Character __instance)
		{
			// 모든 몬스터 Awake를 타므로 싸게 거른다(BodyKey는 몸체에만 들어감)
			ZNetView nview = __instance.GetComponent<ZNetView>();
			ZDO z = nview != null ? nview.GetZDO() : null;
			if (z == null) return;
			float scale = z.GetFloat(BodyKey, 0f);
			// A networked object can run Awake again when it is loaded, so the stored scale
			// reapplies the hiding and freezing that are not saved in the ZDO.
			if (scale > 0f) Apply(__instance, scale);
		}

		// 몸체 프리팹을 생성하고 레벨·그룹·태그를 설정한 뒤 Apply로 화산 외형을 입힌다.
		internal static Character Spawn(Dictionary<string, object> p, Vector3 pos)
		{
			string prefab = RiftJson.GetStr(p, "bodyPrefab", "Hatchling");
			int level = RiftJson.GetInt(p, "bodyLevel", 3);
			// The scale is clamped so it cannot be zero or negative, because a value of 0 would
			// also make IsBody fail.
			float scale = Mathf.Max(0.1f, (float)RiftJson.GetNum(p, "bodyScale", 2.5));
			GameObject prefabObj = ZNetScene.instance != null
				? ZNetScene.instance.GetPrefab(prefab) : null;
			if (prefabObj == null)
			{
				Plugin.Log.LogWarning($"[Rift] 미니 화산 몸체 프리팹 없음: {prefab} — 이 화산은 부술 수 없음");
				return null;
			}
			GameObject go = UnityEngine.Object.Instantiate(
				prefabObj, pos + Vector3.up * 0.1f, Quaternion.identity);
			Character c = go.GetComponent<Character>();
			if (c == null) { UnityEngine.Object.Destroy(go); return null; }
			// 바닐라 월드 레벨 규칙을 쓰도록 설정된 경우에만 월드 레벨을 더한다.
			int spawnLevel = level;
			if (Plugin.Global.Spawn.UseVanillaLevelScaling && Game.m_worldLevel > 0)
				spawnLevel += Game.m_worldLevel;
			c.SetLevel(spawnLevel);
			c.m_group = "rift_monsters";
			RiftAllyPatch.Mark(c);
			ZNetView bodyView = c.GetComponent<ZNetView>();
			ZDO bodyZdo = bodyView != null ? bodyView.GetZDO() : null;
			// The tag is written before Apply so later Awake calls for this object find it.
			if (bodyZdo != null) bodyZdo.Set(BodyKey, scale); // 몸체 판별 + Awake 패치 재적용용
			Apply(c, scale);
			// The lock is built from the size after Apply has scaled it.
			go.AddComponent<MonsterSizeLock>().Init(go.transform.localScale.x, 1f);
			// The design value is read after SetLevel, so it already includes the level scaling.
			go.AddComponent<BodyCleaner>().DesignMax = c.GetMaxHealth();
			return c;
		}

		// 몸체를 보이지 않고 움직이지 않는 화산 판정체로 만든다
		private static void Apply(Character c, float scale)
		{
			// Because the scale multiplies the current size, Apply must run only once per
			// instance, or the body keeps growing.
			c.transform.localScale *= scale; // 절대값 아님: 현재 크기에 곱한다
			c.m_name = RiftPlainsTexts.Get("rift_volcano_body_name");
			MonsterAI ai = c.GetComponent<MonsterAI>();
			if (ai != null) ai.enabled = false; // 가만히 서 있음
			// 이동 자체를 봉인
			if (c.m_body != null)
				c.m_body.constraints = RigidbodyConstraints.FreezePositionX
					| RigidbodyConstraints.FreezePositionZ
					| RigidbodyConstraints.FreezePositionY
					| RigidbodyConstraints.FreezeRotation;
			foreach (Renderer r in c.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
			foreach (Light l in c.GetComponentsInChildren<Light>(true)) l.enabled = false;
			CharacterDrop drop = c.GetComponent<CharacterDrop>();
			if (drop != null) { drop.m_drops.Clear(); drop.SetDropsEnabled(false); }
			// 사망 연출 제거
			c.m_deathEffects = new EffectList();
		}

		// 스폰 후 몇 차례 MonsterModifier 컴포넌트와 상태 효과를 지우고,
		// 최대 체력이 설계값에서 벗어나면 현재 체력 비율을 유지한 채 설계값으로 되돌린다.
		internal sealed class BodyCleaner : MonoBehaviour
		{
			// 스폰 시점의 최대 체력
			internal float DesignMax;

			private IEnumerator Start()
			{
				Character c = GetComponent<Character>();
				for (int pass = 0; pass < 3; pass++)
				{
					// The passes run at about 1.5, 3.5 and 5.5 seconds, to catch modifiers and
					// effects that other code adds shortly after spawning.
					yield return new WaitForSeconds(pass == 0 ? 1.5f : 2.0f);
					if (c == null || c.IsDead()) yield break;
					Clean(c);
				}
			}

			private void Clean(Character c)
			{
				foreach (MonoBehaviour mb in c.GetComponents<MonoBehaviour>())
					if (mb != null && mb.GetType().Name == "MonsterModifier")
						UnityEngine.Object.Destroy(mb);
				SEMan se = c.GetSEMan();
				if (se != null)
					foreach (StatusEffect s in new List<StatusEffect>(se.GetStatusEffects()))
						if (s != null) se.RemoveStatusEffect(s, true);
				ZNetView nview = c.GetComponent<ZNetView>();
				if (DesignMax > 0f && nview != null && nview.IsValid() && nview.IsOwner())
				{
					// Clamped to 1 so the ratio below never divides by zero.
					float current = Mathf.Max(1f, c.GetMaxHealth());
					// The 1-point tolerance ignores float drift. For example, a max of 300 with
					// health 150 against a design max of 200 becomes health 100, keeping half.
					if (Mathf.Abs(current - DesignMax) > 1f)
					{
						float ratio = Mathf.Clamp01(c.GetHealth() / current);
						c.SetMaxHealth(DesignMax);
						c.SetHealth(DesignMax * ratio);
					}
				}
			}
		}
	}
}
