using System.Collections.Generic;
using UnityEngine;

namespace Rift.VFX
{
    // 역할 전환 에디터 프리팹 번들(riftduo) — 악사/방패 사인 공용 로딩 창구.
    // 묶음이 빠지거나 문제면 연출 없이 진행한다.
    internal static class DuoBundle
    {
        private static readonly RiftVfxBundle Loader = new RiftVfxBundle("riftduo", "역할 전환", "연출 없이 진행");

        internal static void Preload() => Loader.Preload();

        internal static GameObject Get(string prefabName) => Loader.Get(prefabName);
    }

    // 역할 사인의 프리팹 표현 — Rift_DuoAxes(악사)/Rift_DuoShield(방패)를 플레이어의
    // 자식으로 붙인다. 묶음이 빠지거나 문제면 SetRole 이 false 를 돌려 호출부가 폴백한다.
    internal static class DuoPrefabVFX
    {
        /// <summary>
        /// Holds at most one sign per player. Entries leave through Remove, Clear or
        /// SignView.OnDestroy.
        /// </summary>
        private static readonly Dictionary<Player, SignView> Signs = new Dictionary<Player, SignView>();

        internal static void Preload() => DuoBundle.Preload();

        // 역할 사인을 만든다/바꾼다. false = 프리팹 표현 못 씀(묶음 없음·문제).
        internal static bool SetRole(Player player, bool red)
        {
            if (player == null) return false;
            // The old sign starts fading and its entry is dropped first. If the new prefab is
            // missing, the player ends up with no sign and false is returned.
            Remove(player);
            GameObject prefab = DuoBundle.Get(red ? "Rift_DuoAxes" : "Rift_DuoShield");
            if (prefab == null) return false;
            var go = Object.Instantiate(prefab, player.transform); // 플레이어 자식 — 원점에 겹친 채 따라간다
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.name = red ? "Rift_DuoAxesVfx" : "Rift_DuoShieldVfx";
            var view = go.AddComponent<SignView>();
            view.Init(player);
            Signs[player] = view;
            return true;
        }

        // 경고 섬광 — 0.9초 동안 깜빡인다.
        internal static void Warn(Player player)
        {
            // A destroyed SignView compares equal to null, so a stale entry is ignored.
            if (player != null && Signs.TryGetValue(player, out var view) && view != null)
                view.Flash(0.9f);
        }

        // 사인을 끈다(페이드 후 파괴) — 역할이 풀릴 때.
        internal static void Remove(Player player)
        {
            if (player == null) return;
            if (Signs.TryGetValue(player, out var view) && view != null)
                view.FadeOutAndDestroy();
            // The entry is dropped at once while the fade plays on. A new sign can then be
            // registered for the same player during the fade.
            Signs.Remove(player);
        }

        internal static void Clear()
        {
            // Clear destroys at once with no fade.
            foreach (var view in Signs.Values)
                if (view != null) Object.Destroy(view.gameObject);
            Signs.Clear();
        }

        // 사인 본체 — LateUpdate 에서 Emblem 을 카메라로 돌리고, 0.35초에 걸쳐 알파로 나타난다.
        // Emblem 하위 렌더러는 알파가 천천히 맥동한다.
        private class SignView : MonoBehaviour
        {
            private Player _target;
            private Transform _emblem;
            private Renderer[] _renderers;
            private bool[] _isEmblem; // Emblem 하위 여부 — 이 렌더러들만 알파 맥동을 받는다
            private ParticleSystem[] _particles; // 사인의 입자 — 페이드 시작 때 방출을 멈춘다
            private MaterialPropertyBlock _block;
            private float _age;
            private float _flashUntil;
            private float _fadeOutStart = -1f;
            private static readonly int Color_ = Shader.PropertyToID("_Color");

            internal void Init(Player target)
            {
                _target = target;
                _emblem = transform.Find("Emblem");
                _renderers = GetComponentsInChildren<Renderer>(true);
                _particles = GetComponentsInChildren<ParticleSystem>(true);
                _isEmblem = new bool[_renderers.Length];
                for (int i = 0; i < _renderers.Length; i++)
                    _isEmblem[i] = _emblem != null && _renderers[i].transform.IsChildOf(_emblem);
                _block = new MaterialPropertyBlock();
                // Starts fully transparent so the first frame does not pop in before the fade-in.
                ApplyAlpha(0f, 1f);
            }

            internal void Flash(float seconds) => _flashUntil = _age + seconds;

            internal void FadeOutAndDestroy()
            {
                // Repeated calls keep the first fade start, so the 0.3 s fade is not restarted.
                if (_fadeOutStart >= 0f) return;
                _fadeOutStart = _age;
                // 입자 방출도 페이드와 함께 멈춘다.
                foreach (var ps in _particles)
                    if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            // 파괴될 때 아직 등록된 자신이면 목록에서 뺀다.
            private void OnDestroy()
            {
                // The view == this check keeps a fading old sign from removing a newer sign
                // registered for the same player.
                if (_target != null && Signs.TryGetValue(_target, out var view) && view == this)
                    Signs.Remove(_target);
            }

            private void ApplyAlpha(float common, float emblemPulse = 1f)
            {
                for (int i = 0; i < _renderers.Length; i++)
                {
                    var r = _renderers[i];
                    if (r == null) continue;
                    _block.SetColor(Color_, new Color(1f, 1f, 1f, common * (_isEmblem[i] ? emblemPulse : 1f)));
                    r.SetPropertyBlock(_block);
                }
            }

            private void LateUpdate()
            {
                _age += Time.deltaTime;
                // The sign destroys itself when its player is gone, and OnDestroy then clears the
                // entry.
                if (_target == null) { Destroy(gameObject); return; }

                // Emblem 을 카메라 쪽으로 돌린다.
                if (_emblem != null)
                {
                    var cam = Camera.main;
                    if (cam != null)
                    {
                        Vector3 toCam = cam.transform.position - _emblem.position;
                        // Skipped when the camera sits on the emblem, since LookRotation needs a
                        // non-zero direction.
                        if (toCam.sqrMagnitude > 0.0001f)
                            _emblem.rotation = Quaternion.LookRotation(toCam);
                    }
                }

                // The pulse ranges over 0.64..1.0 with a period of about 2.86 s (2π/2.2).
                float emblemPulse = 0.82f + 0.18f * Mathf.Sin(_age * 2.2f);
                // Fade-in: at an age of 0.175 s, common is 0.5.
                float common = Mathf.Clamp01(_age / 0.35f);
                // During a flash the multiplier swings over 0.45..1.0 about every 0.22 s (π/14).
                if (_age < _flashUntil) common *= 0.45f + 0.55f * Mathf.Abs(Mathf.Sin(_age * 14f));

                if (_fadeOutStart >= 0f)
                {
                    // Fade-out: 0.15 s after it starts, common is halved. At 0.3 s the object is
                    // destroyed.
                    float t = (_age - _fadeOutStart) / 0.3f;
                    if (t >= 1f)
                    {
                        Destroy(gameObject);
                        return;
                    }
                    common *= 1f - t;
                }

                ApplyAlpha(common, emblemPulse);
            }
        }
    }
}
