/*
 * Shows a ring and countdown above the player matching a packId, with at most one mark per id held
 * in a static dictionary. Show extends the existing mark when the new end plus the fade still fits
 * under that mark's destroy cap; otherwise it replaces the mark with a bundle (whose renderers get
 * a fill) or a plain ring. LateUpdate follows the target, re-resolves the player and checks the
 * arena every 0.5 s, shrinks the mark over 0.2 s after the end, and writes the remaining-time
 * fraction into the bundle renderers.
 */
using System.Collections.Generic;
using UnityEngine;
using Rift.Boss.Skills;

namespace Rift.VFX
{
    /// <summary>Floats a moon-cold ring + visible countdown above each silenced player for the whole
    /// Silence duration. Follows the target with a wall-time cap so it never sits forever.</summary>
    internal sealed class AshSilenceMark : MonoBehaviour
    {
        private static readonly Dictionary<int, AshSilenceMark> Marks = new Dictionary<int, AshSilenceMark>();
        private static readonly int FillId = Shader.PropertyToID("_Fill");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly Color Tint = new Color(0.62f, 0.55f, 0.85f, 0.9f);
        private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
        private int _packId;
        private Player _target;
        private float _end;
        private float _total;
        private float _nextCheck;
        /// <summary>
        /// A value of -1 means not fading; LateUpdate sets it on the first frame past _end.
        /// </summary>
        private float _fadeStart = -1f;
        /// <summary>
        /// The time at which the scheduled Destroy fires; an extension must finish fading before
        /// it.
        /// </summary>
        private float _cap;
        private Renderer[] _bundle;
        private const float Height = 2.3f;
        private const float FadeSeconds = 0.2f;

        internal static void Show(int packId, float seconds)
        {
            var player = AshP2Props.FindPlayer(packId);
            if (player == null) return;

            // Example: a 5 s mark made at t=10 has a cap of 17; Show(4) at t=12 ends its fade at
            // 16.2 and extends, while Show(6) gives 18.2 and replaces it.
            if (Marks.TryGetValue(packId, out var existing) && existing != null
                && Time.time + seconds + FadeSeconds <= existing._cap)
            {
                existing._end = Time.time + seconds; // re-silenced: just extend
                // Resetting the total restarts the countdown fill at 1.
                existing._total = seconds;
                // Cancels a fade in progress so the re-silenced mark stays.
                existing._fadeStart = -1f;
                return;
            }
            // A silence that outlasts the current mark's cap gets a fresh mark.
            if (existing != null) Destroy(existing.gameObject);

            // The bundle carries its own spellseal wisps + a radial fill shader for the countdown.
            var go = AshBundle.Spawn("Rift_FxSilence", Vector3.one);
            Renderer[] bundle = null;
            if (go != null)
            {
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                bundle = go.GetComponentsInChildren<Renderer>(true);
            }
            else
            {
                go = new GameObject("Rift_AshSilenceRing");
                // The fallback ring has no fill, so _bundle stays null and LateUpdate returns
                // before tinting.
                AshFx.Ring(go.transform, "ring", 0.5f, 0.08f, AshFx.WithAlpha(new Color(0.6f, 0.6f, 0.65f, 1f), 0.9f), 0f);
            }

            var mark = go.AddComponent<AshSilenceMark>();
            mark._packId = packId;
            mark._target = player;
            mark._bundle = bundle;
            mark._end = Time.time + seconds;
            // The 0.1 floor keeps the fill division away from zero.
            mark._total = Mathf.Max(0.1f, seconds);
            mark._nextCheck = Time.time + 0.5f;
            // Positions the mark at once so it never shows a frame at the spawn point.
            mark.Follow();
            // Overwriting the entry before the replaced mark's deferred OnDestroy runs is what the
            // identity check there relies on.
            Marks[packId] = mark;
            mark._cap = Time.time + seconds + 2f;
            Object.Destroy(go, seconds + 2f);
        }

        internal static void ClearAll()
        {
            // Iterates over a copy, then clears, so no entry for a destroyed mark remains.
            foreach (var kv in new List<KeyValuePair<int, AshSilenceMark>>(Marks))
                if (kv.Value != null) Destroy(kv.Value.gameObject);
            Marks.Clear();
        }

        private void Follow()
        {
            if (_target != null) transform.position = _target.transform.position + Vector3.up * Height;
        }

        private void LateUpdate()
        {
            if (_target == null || _target.IsDead())
            {
                Destroy(gameObject);
                return;
            }
            Follow();

            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 0.5f;
                // Re-resolving by id picks up a replaced player object, or ends the mark when the
                // player is gone.
                _target = AshP2Props.FindPlayer(_packId);
                if (_target == null || !MistVFX.LocalInArena(_target.transform.position))
                {
                    Destroy(gameObject);
                    return;
                }
            }

            if (Time.time >= _end)
            {
                if (_fadeStart < 0f) _fadeStart = Time.time;
                // Example: 0.1 s after the end, f is 0.5 and the mark is drawn at half scale.
                float f = 1f - (Time.time - _fadeStart) / FadeSeconds;
                if (f <= 0f) { Destroy(gameObject); return; }
                transform.localScale = Vector3.one * f;
            }

            // drive the bundle's radial Fill from remaining silence time.
            if (_bundle == null) return;
            // The fraction of time left, e.g. 4 s left of 10 gives 0.4; past the end it is 0.
            float fill = Mathf.Clamp01((_end - Time.time) / _total);
            foreach (var r in _bundle)
            {
                if (r == null) continue;
                r.GetPropertyBlock(Block);
                Block.SetFloat(FillId, fill);
                Block.SetColor(ColorId, Tint);
                r.SetPropertyBlock(Block);
            }
        }

        private void OnDestroy()
        {
            // Removes the entry only if it still points here, so a destroyed old mark cannot
            // unregister its replacement.
            if (Marks.TryGetValue(_packId, out var mine) && mine == this) Marks.Remove(_packId);
        }
    }
}
