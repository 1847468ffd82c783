using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Rift.Dungeon
{
    /// <summary>
    /// 던전 아레나 날씨의 기본값: 목록에서 존재하는 첫 환경(Clear → Crypt → SunkenCrypt → Cave).
    /// 런타임 선택으로 바꿀 수 있다. "off" = 강제하지 않음.
    /// </summary>
    internal static class DungeonEnvironment
    {
        internal static readonly string[] Candidates = { "Clear", "Crypt", "SunkenCrypt", "Cave" };

        /// <summary>런타임 선택: null=기본(해석), 그 외=목록의 환경 이름 또는 "off"</summary>
        internal static string Override;

        /// <summary>바닥이 강제할 환경 이름(기본값 해석) — "off"면 null</summary>
        internal static string Resolve(EnvMan env)
        {
            // "off" is tested first so it is never passed on as an environment name.
            if (Override == "off") return null;
            // An explicit override is returned without checking that it exists.
            if (!string.IsNullOrEmpty(Override)) return Override;
            foreach (string candidate in Candidates)
                if (Exists(env, candidate)) return candidate;
            return null;
        }

        internal static List<string> Names(EnvMan env)
        {
            List<string> names = new List<string>();
            if (env != null && env.m_environments != null)
                foreach (EnvSetup setup in env.m_environments) names.Add(setup.m_name);
            return names;
        }

        internal static bool Exists(EnvMan env, string name)
        {
            if (env == null || env.m_environments == null) return false;
            foreach (EnvSetup setup in env.m_environments)
                if (setup.m_name == name) return true;
            return false;
        }
    }

    /// <summary>
    /// 던전 아레나에서 바깥 날씨(비·파티클)를 막는다. 로컬 플레이어가 던전 아레나 안에 있으면 환경을 강제하고
    /// 현재 파티클을 끄며, 벗어나면 강제를 풀고 파티클을 다시 켠다. 밖에서는 원래 경로 그대로다.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), "FixedUpdate")]
    internal static class EnvMan_FixedUpdate_DungeonEnvPatch
    {
        private static string _forcedName;   // 이 Prefix가 강제한 날씨 이름(SuppressParticles의 판정 근거)

        /// <summary>환경을 강제하는 동안 파티클 적용을 막는다 — 이름으로 판정한다.</summary>
        internal static bool SuppressParticles => _forcedName != null;

        [HarmonyPrefix]
        private static void Prefix(EnvMan __instance)
        {
            Player player = Player.m_localPlayer;
            // 아레나 안이고 던전 층일 때만 강제한다
            string target = player != null && Util.RiftZone.IsInsideActiveArena(player.transform.position)
                && Session.ArenaEntryHeight.IsDungeonLocal()
                ? DungeonEnvironment.Resolve(__instance) : null;
            if (target != null)
            {
                // Forcing happens only on a change, not on every fixed step.
                if (_forcedName == target) return;       // 이미 강제한 상태면 그대로 둔다
                // _forcedName is set before the particles are turned off, so SuppressParticles is
                // already true if the game tries to re-enable them.
                _forcedName = target;
                __instance.SetForceEnvironment(target);
                SetCurrentParticles(__instance, false);
            }
            else if (_forcedName != null)
            {
                // This must be cleared before re-enabling. Otherwise the SetParticleArrayEnabled
                // prefix would still see SuppressParticles and turn the particles back off.
                _forcedName = null;                             // 던전을 벗어난 첫 프레임
                __instance.SetForceEnvironment("");             // 강제 해제
                SetCurrentParticles(__instance, true);
            }
        }

        /// <summary>현재 환경의 파티클을 켜거나 끈다 — 비공개 메서드라 리플렉션으로 호출</summary>
        private static void SetCurrentParticles(EnvMan env, bool on)
        {
            Traverse t = Traverse.Create(env);
            var particles = t.Field("m_currentPSystems").GetValue<GameObject[]>();
            if (particles == null) return;
            t.Method("SetParticleArrayEnabled", new object[] { particles, on }).GetValue();
        }
    }

    /// <summary>
    /// 환경을 강제하는 동안 SetParticleArrayEnabled가 파티클을 다시 켜지 못하게 한다.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), "SetParticleArrayEnabled")]
    internal static class EnvMan_SetParticleArrayEnabled_DungeonPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ref bool enabled)
        {
            // Only enable calls are rewritten; disabling always passes through.
            if (enabled && EnvMan_FixedUpdate_DungeonEnvPatch.SuppressParticles)
                enabled = false;
        }
    }
}
