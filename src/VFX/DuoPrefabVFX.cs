/*
 * Shows a role emblem on a player by instantiating the axes or shield prefab from the riftduo
 * bundle as a child of the player's transform, then attaching a SignView that drives its look
 * every frame. Signs maps each player to at most one registered view: SetRole replaces it, Remove
 * lets it fade out, and Clear destroys every view at once. SignView fades in, pulses the emblem
 * alpha, blinks during a warning and fades out on request.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// 직업(역할) 표시 연출 — riftduo 번들의 도끼/방패 엠블럼 프리팹 사용.
    /// 번들을 못 읽거나 프리팹이 없으면 false를 반환합니다.
    /// </summary>
    internal static class DuoPrefabVFX
    {
        /// <summary>
        /// Keyed by player. An entry can point at an already destroyed view, which is why lookups
        /// also test view != null.
        /// </summary>
        private static readonly Dictionary<Player, SignView> Signs = new Dictionary<Player, SignView>();

        internal static void Preload()
        {
            DuoBundle.Preload();
        }

        internal static bool SetRole(Player player, bool red)
        {
            if (player == null)
            {
                return false;
            }
            // The old emblem is sent to fade out first, so switching roles never leaves two
            // registered views. If the prefab cannot be obtained, false is returned after the old
            // emblem has already been removed.
            Remove(player);
            var prefab = DuoBundle.Get(red ? "Rift_DuoAxes" : "Rift_DuoShield");
            if (prefab == null)
            {
                return false;
            }

            GameObject instance = UnityEngine.Object.Instantiate(prefab, player.transform);
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            instance.name = red ? "Rift_DuoAxesVfx" : "Rift_DuoShieldVfx";
            SignView view = instance.AddComponent<SignView>();
            view.Init(player);
            Signs[player] = view;
            return true;
        }

        /// <summary>궁지 경고 — 엠블럼을 잠깐 깜빡임.</summary>
        internal static void Warn(Player player)
        {
            if (player != null && Signs.TryGetValue(player, out SignView view) && view != null)
            {
                view.Flash(0.9f);
            }
        }

        internal static void Remove(Player player)
        {
            if (player == null)
            {
                return;
            }
            if (Signs.TryGetValue(player, out SignView view) && view != null)
            {
                view.FadeOutAndDestroy();
            }
            // The entry is dropped at once even though the view keeps fading for 0.3 seconds, so a
            // following SetRole can register a replacement immediately.
            Signs.Remove(player);
        }

        internal static void Clear()
        {
            foreach (SignView view in Signs.Values)
            {
                if (view != null)
                {
                    UnityEngine.Object.Destroy(view.gameObject);
                }
            }
            Signs.Clear();
        }

        /// <summary>
        /// 어깨 엠블럼 뷰 — 알파 맥동으로 표시, 경고 시 깜빡임, 꺼질 때 페이드 아웃 후 파괴.
        /// </summary>
        private class SignView : MonoBehaviour
        {
            private static readonly int Color_ = Shader.PropertyToID("_Color");

            private Player _target;
            private Transform _emblem;
            private Renderer[] _renderers;
            private bool[] _isEmblem;
            private ParticleSystem[] _particles;
            private MaterialPropertyBlock _block;
            private float _age;

            private float _flashUntil;
            private float _fadeOutStart = -1f;

            internal void Init(Player target)
            {
                _target = target;
                // Renderers under a child named Emblem are flagged so only they get the pulsing
                // alpha. Without that child, no renderer is flagged and the pulse has no effect.
                _emblem = transform.Find("Emblem");
                _renderers = GetComponentsInChildren<Renderer>(true);
                _particles = GetComponentsInChildren<ParticleSystem>(true);
                _isEmblem = new bool[_renderers.Length];
                for (int i = 0; i < _renderers.Length; i++)
                {
                    _isEmblem[i] = _emblem != null && _renderers[i].transform.IsChildOf(_emblem);
                }
                _block = new MaterialPropertyBlock();
                ApplyAlpha(0f);
            }

            /// <summary>엠블럼을 잠깐 깜빡임 — 경고 표시.</summary>
            internal void Flash(float seconds)
            {
                _flashUntil = _age + seconds;
            }

            /// <summary>꺼짐 — 소스 파티클을 멈추고 알파를 내린 뒤 파괴.</summary>
            internal void FadeOutAndDestroy()
            {
                // A second call is ignored so the fade timing is not restarted. Emission stops,
                // but particles already emitted are left to finish.
                if (_fadeOutStart >= 0f)
                {
                    return;
                }
                _fadeOutStart = _age;
                foreach (ParticleSystem particle in _particles)
                {
                    if (particle != null)
                    {
                        particle.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    }
                }
            }

            private void OnDestroy()
            {
                // Removes the entry only if it still points at this view, so a fading old emblem
                // cannot unregister a replacement made by a later SetRole.
                if (_target != null && Signs.TryGetValue(_target, out SignView view) && view == this)
                {
                    Signs.Remove(_target);
                }
            }

            private void ApplyAlpha(float common, float emblemPulse = 1f)
            {
                for (int i = 0; i < _renderers.Length; i++)
                {
                    Renderer renderer = _renderers[i];
                    if (renderer == null)
                    {
                        continue;
                    }
                    // One shared property block is reused: a white tint with alpha common,
                    // multiplied by emblemPulse for emblem renderers only.
                    _block.SetColor(Color_, new Color(1f, 1f, 1f, common * (_isEmblem[i] ? emblemPulse : 1f)));
                    renderer.SetPropertyBlock(_block);
                }
            }

            private void LateUpdate()
            {
                _age += Time.deltaTime;

                // The emblem destroys itself once its player object is gone.
                if (_target == null)
                {
                    Destroy(gameObject);
                    return;
                }

                // 엠블럼만 카메라 쪽을 향함.
                Camera cam = Camera.main;
                if (_emblem != null && cam != null)
                {
                    Vector3 FaceCam = cam.transform.position - _emblem.position;
                    if (FaceCam.sqrMagnitude > 0.0001f)
                    {
                        _emblem.rotation = Quaternion.LookRotation(FaceCam);
                    }
                }

                // Fade-in over 0.35 seconds. At age 0.175, common is 0.5; from 0.35 on, it stays
                // 1.
                float common = Mathf.Clamp01(_age / 0.35f);

                // Oscillates between 0.64 and 1.0.
                float emblemPulse = 0.82f + (0.18f * Mathf.Sin(_age * 2.2f));

                // 경고 — 깜빡임.
                if (_age < _flashUntil)
                {
                    // The blink factor ranges from 0.45 to 1.0 and repeats about every 0.22
                    // seconds, since the absolute sine of 14t has period pi/14.
                    common *= 0.45f + 0.55f * Mathf.Abs(Mathf.Sin(_age * 14f));
                }

                // 꺼짐 — 페이드 아웃 후 파괴.
                if (_fadeOutStart >= 0f)
                {
                    float fade = (_age - _fadeOutStart) / 0.3f;
                    if (fade >= 1f)
                    {
                        Destroy(gameObject);
                        return;
                    }
                    // Linear fade over 0.3 seconds of age after FadeOutAndDestroy. For example,
                    // 0.15 seconds in, alpha is halved, and at 0.3 seconds the object is
                    // destroyed.
                    common *= 1f - fade;
                }

                ApplyAlpha(common, emblemPulse);
            }
        }
    }
}
