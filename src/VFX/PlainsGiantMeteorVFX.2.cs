/*
 * Drives one giant meteor visual at a time. Show places the meteor high up and past the landing
 * point, on the far side from the boss. A MeteorView component then moves it toward a point above
 * the ground and scales it up. OnJudge hands the meteor to Block, which bursts it in the air, or
 * to Fall, which drops it to the ground before its impact effect plays. The static _active field
 * holds the only meteor that can still be judged, so Show must run before OnJudge. Detached
 * effects go into the shared Effects list so that ClearAll can remove them early.
 */
using System;
using System.Collections.Generic;
using Rift.Boss;
using UnityEngine;

namespace Rift.VFX
{
    // Yagluth giant meteor skill phase: summon effect -> one meteor targeting one player ->
    // if that player blocks, it detonates in the air above the target; if not, it falls
    // to the ground and detonates at the landing site.
    internal static class PlainsGiantMeteorVFX
    {
        internal const string MeteorPrefab = "Rift_GiantMeteor";
        private const float TargetHeight = 9f;
        private const float StartDistance = 40f;
        private const float StartHeight = 80f;
        private const float ScaleFar = 0.4f;
        private const float ScaleNear = 1f;
        private const float ScaleImpact = 1.2f;
        private const float SafetySeconds = 8f;
        private const float EffectLifeSeconds = 6f;

        /// <summary>
        /// The meteor still awaiting a judgement. OnJudge clears it before calling Block or Fall,
        /// so a second judgement does nothing.
        /// </summary>
        private static MeteorView _active;
        /// <summary>
        /// Detached burst effects that outlive the meteor object; ClearAll destroys any that remain
        /// before their timed destruction.
        /// </summary>
        private static readonly List<GameObject> Effects = new List<GameObject>();
        internal static bool Active => _active != null;

        /// <summary>
        /// Returns null without spawning when the prefab is missing or owner is null. The previous
        /// meteor is ended first, so only one is ever flying.
        /// </summary>
        internal static GameObject Show(BossPhaseController owner, int round, Vector3 pos, float seconds)
        {
            var meteor = PlainsBundle.Get(MeteorPrefab);
            if (meteor == null || owner == null) return null;
            End();

            Vector3 land = PlainsRotaryVFX.SurfacePoint(pos);
            // Takes the horizontal direction from boss to landing point, falling back to world
            // forward when the boss is within 0.1 units of it. The start then lies 40 units beyond
            // the landing point on that line and 80 up: a boss at the origin and land at (10,0,0)
            // give a start of (50,80,0).
            Vector3 dir = land - owner.transform.position; dir.y = 0f;
            dir = dir.sqrMagnitude < 0.01f ? Vector3.forward : dir.normalized;
            Vector3 start = land + dir * StartDistance + Vector3.up * StartHeight;
            Vector3 target = land + Vector3.up * TargetHeight;
            var go = UnityEngine.Object.Instantiate(meteor, start, Quaternion.identity);
            go.name = MeteorPrefab; go.transform.localScale = Vector3.one * ScaleFar;
            foreach (var p in go.GetComponentsInChildren<ParticleSystem>(false)) p.Play(true);
            var view = go.AddComponent<MeteorView>();
            // The flight time is floored at 0.5s, so the progress division in Update never uses
            // zero or a tiny duration.
            view.Init(start, target, land, Mathf.Max(0.5f, seconds));
            _active = view;
            Rift.Audio.YagluthAudio.PlayMeteorSummon(owner.transform.position, land, go.transform, seconds);
            // An optional child named Spawn is moved to the boss's hand and detached, so the
            // summon flash stays there while the meteor flies off.
            var spawn = go.transform.Find("Spawn");
            if (spawn != null) { spawn.position = HandPos(owner.transform); PlayDetached(spawn); }
            return go;
        }

        /// <summary>
        /// success means the player blocked, so the meteor bursts at its airborne target; otherwise
        /// it drops to the ground. Does nothing when no meteor is pending.
        /// </summary>
        internal static void OnJudge(bool success)
        {
            if (_active == null) return;
            var v = _active; _active = null;
            if (success) v.Block(); else v.Fall();
        }
        /// <summary>
        /// Destroys only the pending meteor. A meteor that is already blocked or falling is no
        /// longer in _active and finishes on its own.
        /// </summary>
        internal static void End() { if (_active != null) UnityEngine.Object.Destroy(_active.gameObject); _active = null; }
        internal static void ClearAll()
        {
            End();
            foreach (var g in Effects) if (g != null) UnityEngine.Object.Destroy(g);
            Effects.Clear();
        }
        /// <summary>
        /// Unparents fx while keeping its world position, so destroying the former parent does not
        /// remove it. It then plays all particles, including inactive children, and schedules
        /// destruction after life seconds. Destroyed entries are pruned from Effects before the
        /// add. A null fx is ignored, so callers can pass a child lookup directly.
        /// </summary>
        internal static void PlayDetached(Transform fx, float life = 6f)
        {
            if (fx == null) return;
            fx.SetParent(null, true);
            fx.gameObject.SetActive(true);
            foreach (var p in fx.GetComponentsInChildren<ParticleSystem>(true)) p.Play(true);
            Effects.RemoveAll(e => e == null);
            Effects.Add(fx.gameObject);
            UnityEngine.Object.Destroy(fx.gameObject, life);
        }

        /// <summary>
        /// Prefers a child whose name contains both "hand" and "right" (the first such match ends
        /// the search), else the first "hand" match. With neither, it returns a point 3 units above
        /// the boss root.
        /// </summary>
        private static Vector3 HandPos(Transform boss)
        {
            Transform hand = null;
            foreach (var t in boss.GetComponentsInChildren<Transform>())
            {
                var n = t.name.ToLowerInvariant();
                if (!n.Contains("hand")) continue;
                if (n.Contains("right")) { hand = t; break; }
                if (hand == null) hand = t;
            }
            return hand != null ? hand.position : boss.position + Vector3.up * 3f;
        }

        // One falling meteor. Init lerps from a high distant start to a point over the target at
        // TargetHeight. Block() detonates it there; Fall() drops it onto the ground point.
        private sealed class MeteorView : MonoBehaviour
        {
            /// <summary>
            /// _fallFrom and _fallScaleFrom capture the position and scale when Fall starts, so the
            /// drop continues from wherever the approach had reached.
            /// </summary>
            private Vector3 _start, _target, _ground, _fallFrom;
            private float _born, _duration, _fallBorn, _fallScaleFrom;
            private bool _falling;

            internal void Init(Vector3 start, Vector3 target, Vector3 ground, float duration)
            { _start = start; _target = target; _ground = ground; _duration = duration; _born = Time.time; }

            /// <summary>
            /// Moves the optional Block child to the air target, detaches and plays it, then
            /// destroys the meteor; the detached burst survives that destroy.
            /// </summary>
            internal void Block()
            {
                var block = transform.Find("Block");
                if (block != null) block.position = _target; PlayDetached(block);
                UnityEngine.Object.Destroy(gameObject);
            }
            internal void Fall()
            { _falling = true; _fallBorn = Time.time; _fallFrom = transform.position; _fallScaleFrom = transform.localScale.x; }

            private void Update()
            {
                float now = Time.time;
                if (!_falling)
                {
                    // Approach progress runs from 0 to 1, moving the meteor from start to target
                    // and its scale from 0.4 to 1. Without a judgement, the meteor is destroyed 8s
                    // after the approach should end; a 3s duration removes it at 11s.
                    float t = Mathf.Clamp01((now - _born) / _duration);
                    transform.position = Vector3.Lerp(_start, _target, t);
                    transform.localScale = Vector3.one * Mathf.Lerp(ScaleFar, ScaleNear, t);
                    if (now - _born > _duration + SafetySeconds) UnityEngine.Object.Destroy(gameObject);
                }
                else
                {
                    // The drop always takes 0.5s and grows from the captured scale to 1.2. The
                    // Impact child is detached at the ground point only once t reaches 1.
                    float t = Mathf.Clamp01((now - _fallBorn) / 0.5f);
                    transform.position = Vector3.Lerp(_fallFrom, _ground, t);
                    transform.localScale = Vector3.one * Mathf.Lerp(_fallScaleFrom, ScaleImpact, t);
                    if (t < 1f) return;
                    var impact = transform.Find("Impact");
                    if (impact != null) impact.position = _ground; PlayDetached(impact);
                    UnityEngine.Object.Destroy(gameObject);
                }
            }
        }
    }
}
