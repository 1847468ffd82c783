/*
 * Applies a temporary silence to the local player. Begin builds one SE_Stats from the parameter
 * dictionary, replaces any previous state object, drains Eitr and optionally stamina, and blocks
 * the skill tree until the end time. The state component re-adds the status effect every 0.4 s
 * while the player lives, is still the local player and is in the arena. The state ends at its end
 * time, on leaving the arena, through EndLocal, or through the scheduled destroy. A Harmony prefix
 * on StartGuardianPower asks GuardPower, which cancels the power while Blocking holds.
 */
using UnityEngine;
using Rift.Audio;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Integration;
using Rift.Util;

namespace Rift.VFX
{
    /// <summary>Silence: suppresses the victim's Eitr/stamina regen locally (server-driven)
    /// plus a Eitr drain on cast. Purely client-side - StatusEffect is toggled via the
    /// effect manager. Skill spam further suppressed by Eitr drain.</summary>
    internal sealed class AshRoarSilence : MonoBehaviour
    {
        /// <summary>
        /// Only one state object is current; the static status effect and flag belong to it.
        /// </summary>
        private static AshRoarSilence _active;
        private static SE_Stats _se;
        private static bool _blockPower;

        internal static bool Blocking => _active != null && _blockPower;

        internal static void Begin(float seconds, System.Collections.Generic.Dictionary<string, object> p)
        {
            var me = Player.m_localPlayer;
            // A duration of zero or less does nothing.
            if (me == null || me.IsDead() || seconds <= 0f) return;

            // Eitr regen defaults to a multiplier of 0, and stamina regen defaults to 1, which
            // leaves it unchanged.
            float regen = (float)RiftJson.GetNum(p, "silenceEitrRegen", 0d);
            _blockPower = RiftJson.GetBool(p, "silenceBlockGuardianPower", true);
            if (_se != null) Object.Destroy(_se);
            _se = ScriptableObject.CreateInstance<SE_Stats>();
            _se.name = "Rift_AshRoarSilence";
            _se.m_name = "Rift_AshRoarSilence";
            _se.m_eitrRegenMultiplier = regen;
            _se.m_staminaRegenMultiplier = (float)RiftJson.GetNum(p, "silenceStaminaRegen", 1d);
            // A 1 s lifetime refreshed every 0.4 s keeps the effect continuous, and it lapses
            // within a second once refreshing stops.
            _se.m_ttl = 1f; // refreshed each tick

            if (_active != null)
            {
                // The old state's scheduled backstop cannot be cancelled, so it is replaced.
                Object.Destroy(_active.gameObject);
                _active = null;
            }
            if (_active == null)
            {
                var go = new GameObject("Rift_AshRoarSilenceState");
                _active = go.AddComponent<AshRoarSilence>();
            }
            _active._player = me;
            _active._end = Time.time + seconds;
            // A zero tick time makes the first Update apply the effect at once.
            _active._nextTick = 0f;
            // This backstop destroys the state 2 s after the planned end even if Update stops
            // running.
            Object.Destroy(_active.gameObject, seconds + 2f);

            if (RiftJson.GetBool(p, "silenceEitrDrain", true)) me.UseEitr(me.GetMaxEitr());
            float stamPct = (float)RiftJson.GetNum(p, "silenceStaminaDrainPercent", 0d);
            // The percent is a fraction clamped to 0–1, so 0.5 drains half of max stamina.
            if (stamPct > 0f) me.UseStamina(me.GetMaxStamina() * Mathf.Clamp01(stamPct));
            SkillTreeSilence.SetUntil(Time.time + seconds, RiftLocalization.Get("rift_ash_roar_skill_blocked"));
        }

        internal static void EndLocal()
        {
            if (_active != null) Object.Destroy(_active.gameObject);
        }

        private Player _player;
        private float _end;
        private float _nextTick;

        private void Update()
        {
            // The state ends if the local player changes, not only on death.
            if (_player == null || _player.IsDead() || Player.m_localPlayer != _player)
            {
                Destroy(gameObject);
                return;
            }
            if (Time.time >= _end)
            {
                // The release sound plays only on natural expiry.
                AshRoarSfx.PlayRelease();
                Destroy(gameObject);
                return;
            }
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 0.4f;
            if (!MistVFX.LocalInArena(_player.transform.position))
            {
                Destroy(gameObject);
                return;
            }
            if (_se != null) _player.GetSEMan()?.AddStatusEffect(_se, true);
        }

        private void OnDestroy()
        {
            // Destroy is deferred, so a replaced instance reaches this point after the new one is
            // current; the check stops it from clearing the new state.
            if (_active != this) return;
            _active = null;
            if (_player != null && _se != null)
                _player.GetSEMan()?.RemoveStatusEffect(_se.NameHash(), true);
            SkillTreeSilence.Clear();
        }

        internal static bool GuardPower(Player player)
        {
            if (!Blocking || player != Player.m_localPlayer) return false;
            // The message is throttled to once per second; the -10 start lets the first one show
            // at once.
            if (Time.time - _lastPowerMsg > 1f)
            {
                _lastPowerMsg = Time.time;
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, RiftLocalization.Get("rift_ash_roar_power_blocked"));
            }
            return true;
        }
        private static float _lastPowerMsg = -10f;
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.StartGuardianPower))]
    internal static class Player_StartGuardianPower_RoarSilencePatch
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(Player __instance, ref bool __result)
        {
            // Returning false skips the original method and reports false as its result.
            if (!AshRoarSilence.GuardPower(__instance)) return true;
            __result = false;
            return false;
        }
    }
}
