/*
 * Shows one jar above a player's head, found by id, with a countdown, a fill level and an optional
 * pour-count label. It drives the jar from empty through filling and full into a bomb phase.
 * Create reads the fill time and bomb threshold from the boss's poison_jar parameters, builds the
 * parts and calls Reset. Callers then drive the jar with SetFilling, SetFull, Pour or Restart,
 * while Update advances the fill, enters the bomb phase on time and refreshes the number. Only
 * Reset clears the bomb phase. Remove and OnDestroy stop the fill loop sound.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Audio;
using Rift.Boss;
using Rift.Config;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// 플레이어 머리 위를 따라다니는 독단지(Rift_JarHead) 한 개의 표시·수명.
    /// </summary>
    internal sealed class HeadJarView : MonoBehaviour
    {
        private BossPhaseController _owner;
        private Player _player;
        private SwampJarPrefabVFX.HeadParts _parts;
        private SwampJarPrefabVFX.MarkParts _mark;          // 폭탄 단계에서 만든다
        private TextMesh _text;

        private static readonly Color EmptyColor = SwampJarPrefabVFX.Glass;
        private static readonly Color FullColor = new Color(0.62f, 0.3f, 0.95f, 0.75f);
        private static readonly Color BombColor = new Color(0.85f, 0.15f, 0.35f, 0.8f);

        /// <summary>
        /// These defaults hold only until Create overwrites them from the phase parameters.
        /// </summary>
        private float _fillSeconds = 2f;
        private float _contagionFrom = 10f;

        // 붓기 횟수 표시(머리 위, CountAnchor 아래). CountAnchor가 없으면 만들지 않는다.
        private TextMesh _pourText;
        /// <summary>
        /// Static, so the missing-anchor warning is logged once across all jars rather than once
        /// per jar.
        /// </summary>
        private static bool _warnedNoAnchor;

        private AudioSource _loop;
        private long _id;
        private float _deadline;
        private float _progress;
        private float _t;
        private bool _filling;
        private bool _full;
        private bool _bomb;
        private bool _warned;
        private bool _removing;
        private bool _noBomb;   // 음수 초로 만들면 폭탄 단계로 들어가지 않는다
        private int _lastSec = -1;

        // 단지를 든 플레이어
        internal Player Holder { get { return _player; } }

        /// <summary>폭탄 단계에 들어갔는지</summary>
        internal bool InBombPhase { get { return _bomb; } }

        internal static HeadJarView Create(BossPhaseController owner, long id, float secondsLeft)
        {
            var go = new GameObject("Rift_JarHead_" + id);
            var v = go.AddComponent<HeadJarView>();
            v._owner = owner;
            v._id = id;
            // With a negative secondsLeft, its absolute value still sets the countdown, so -30
            // gives 30 s with no bomb phase. Only Create sets _noBomb, so Reset keeps it.
            v._noBomb = secondsLeft < 0f;
            secondsLeft = Mathf.Abs(secondsLeft);

            Dictionary<string, object> ph = owner.PhaseParams("poison_jar");
            // Floored at 0.1 s because Update divides by it.
            v._fillSeconds = Mathf.Max(0.1f, (float)RiftJson.GetNum(ph, "fillSeconds", 2.0));
            // A threshold of 0 or less puts the jar into the bomb phase on its first Update once
            // the holder is found.
            v._contagionFrom = (float)RiftJson.GetNum(ph, "contagionFromSeconds", 10.0);

            v._parts = SwampJarPrefabVFX.HeadJar(go);
            v._text = SwampJarPrefabVFX.Text(go.transform, "count", 0.07f, new Vector3(0f, 0.95f, 0f));
            v.MakePourText();
            v.SetPours(SwampJarVFX.PoursOf(id));
            v.Reset(secondsLeft);
            SwampJarPrefabVFX.Burst(go.transform, new Vector3(0f, 0.3f, 0f), SwampJarPrefabVFX.Yellow, 12, 1.5f, 0.6f, 0.15f);
            v.Follow();
            return v;
        }

        // 단지를 빈 평상시 상태로 되돌린다(FullGlow 등이 켜진 채일 수 있음)
        private void Reset(float secondsLeft)
        {
            _deadline = Time.time + secondsLeft;
            _progress = 0f;
            _filling = _full = _bomb = _warned = false;
            _lastSec = -1;
            StopFillLoop();
            if (_mark != null) { UnityEngine.Object.Destroy(_mark.Root); _mark = null; }
            SwampJarPrefabVFX.SetHeadFill(_parts, 0f);
            if (!_parts.Bundle) SwampJarPrefabVFX.SetCol(_parts.Body, EmptyColor);
            SwampJarPrefabVFX.SetFloat(_parts.Body, SwampJarPrefabVFX.Intensity_, 1f);
            if (_parts.FullGlow != null) _parts.FullGlow.SetActive(false);
            if (_parts.FillSplash != null) _parts.FillSplash.SetActive(false);
            if (_parts.FullBurst != null) _parts.FullBurst.SetActive(false);
            if (_parts.FullBeam != null) _parts.FullBeam.SetActive(false);
            SetLocalFilling(false);
        }

        private bool IsLocalHolder { get { return Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == _id; } }
        /// <summary>
        /// MireJarView.LocalFilling is shared static state. Only the jar held by the local player
        /// writes it, so other players' jars never change it.
        /// </summary>
        private void SetLocalFilling(bool on) { if (IsLocalHolder) MireJarView.LocalFilling = on; }

        internal void Restart(float secondsLeft) { Reset(secondsLeft); }

        internal void SetPours(int count)
        {
            if (_pourText == null) return;
            _pourText.text = SwampPourTally.Label(count);
            // The anchor, and with it the label, stays hidden while the count is zero.
            _parts.CountAnchor.gameObject.SetActive(count > 0);
        }

        // 머리 위 붓기 횟수. CountAnchor에 3D Text를 둔다(없으면 한 번 경고하고 만들지 않는다).
        // CountAnchor를 카메라 쪽으로 돌리므로 텍스트는 국소 좌표(0,0,0) 그대로 둔다.
        private void MakePourText()
        {
            if (_parts.CountAnchor == null)
            {
                if (!_warnedNoAnchor)
                {
                    _warnedNoAnchor = true;
                    Plugin.Log.LogWarning("[Rift] Rift_JarHead에 CountAnchor 없음(구 번들): 붓기 횟수 숫자는 표시하지 않는다");
                }
                return;
            }
            _pourText = SwampJarPrefabVFX.Text(_parts.CountAnchor, "pours", 0.025f, Vector3.zero);
            _pourText.anchor = TextAnchor.MiddleCenter;
            _pourText.fontStyle = FontStyle.Bold;
            _pourText.color = new Color(1f, 0.85f, 0.3f);
            // 다른 물체에 가리지 않도록 렌더큐를 뒤로 두고 깊이 검사를 끈다.
            Material mat = SwampMaterialTrack.Instance(gameObject, _pourText.GetComponent<MeshRenderer>());
            mat.renderQueue = 3010;
            mat.SetInt("unity_GUIZTestMode", 8);   // CompareFunction.Always
        }

        // 붓기 횟수를 단지 옆(카메라 기준 오른쪽 위)에 두고 매 프레임 카메라를 향하게 한다
        private void LateUpdate()
        {
            Camera c = Camera.main;
            if (_pourText == null || c == null || _removing) return;
            Transform a = _parts.CountAnchor;
            a.position = transform.position + c.transform.right * 0.34f + Vector3.up * 0.25f;
            SwampJarPrefabVFX.Billboard(a);
        }

        // ── 충전 상태 ──

        internal void SetFilling(bool filling, float progress)
        {
            if (_full) return;   // 꽉 찬 단지는 그대로 둔다
            _filling = filling;
            // The given progress is clamped to 0..1 and shown at once. Update keeps advancing it
            // while filling stays on.
            _progress = Mathf.Clamp01(progress);
            SwampJarPrefabVFX.SetHeadFill(_parts, _progress);
            if (_parts.FillSplash != null) _parts.FillSplash.SetActive(filling);
            SetLocalFilling(filling);
            if (filling)
            {
                // 충전 루프음(swamp_jar_fill_loop)은 이미 재생 중이면 다시 시작하지 않는다
                if (_loop == null) _loop = SwampJarAudio.StartLoop("swamp_jar_fill_loop", transform);
            }
            else StopFillLoop();
        }

        /// <summary>
        /// Locks the jar full, so SetFilling and the fill step in Update are ignored until Reset. A
        /// secondsLeft of zero or less keeps the current deadline.
        /// </summary>
        internal void SetFull(float secondsLeft)
        {
            _full = true;
            _filling = false;
            _progress = 1f;
            if (secondsLeft > 0f) _deadline = Time.time + secondsLeft;
            StopFillLoop();
            SwampJarPrefabVFX.SetHeadFill(_parts, 1f);
            if (!_parts.Bundle) SwampJarPrefabVFX.SetCol(_parts.Body, FullColor);
            if (_parts.FullGlow != null) _parts.FullGlow.SetActive(true);
            if (_parts.FillSplash != null) _parts.FillSplash.SetActive(false);
            // 꽉 찬 표시 빔을 켠다
            if (_parts.FullBeam != null) _parts.FullBeam.SetActive(true);
            if (_parts.FullBurst != null)
            {
                _parts.FullBurst.SetActive(false);
                _parts.FullBurst.SetActive(true);   // ParticleSystem을 처음부터 다시 재생
            }
            else SwampJarPrefabVFX.Burst(transform, new Vector3(0f, 0.3f, 0f), SwampJarPrefabVFX.Purple, 40, 3.5f, 0.9f, 0.22f);
            SetLocalFilling(false);
            SwampJarAudio.Play("swamp_jar_full", transform.position, 0f);
        }

        internal void Pour(float secondsLeft, Vector3 mouth)
        {
            SwampJarAudio.Play("swamp_jar_pour", mouth, 0f);
            StartCoroutine(PourArc(mouth));
            // Reset runs right after the arc starts, so the jar is already empty while the drop is
            // still in flight.
            Reset(secondsLeft);
        }

        /// <summary>
        /// Moves a separate, unparented sphere from just above the jar to mouth over 0.6 s. It
        /// follows a sine arc that peaks 1.2 units above the straight line at the halfway point,
        /// then the sphere is destroyed.
        /// </summary>
        private IEnumerator PourArc(Vector3 mouth)
        {
            Vector3 from = transform.position + Vector3.up * 0.3f;
            var go = new GameObject("Rift_JarPourArc");
            Material m;
            SwampJarPrefabVFX.Prim(go, go.transform, PrimitiveType.Sphere, "drop",
                new Color(SwampJarPrefabVFX.Purple.r, SwampJarPrefabVFX.Purple.g, SwampJarPrefabVFX.Purple.b, 0.9f),
                Vector3.zero, Vector3.one * 0.35f, out m);
            for (float t = 0f; t < 0.6f && go != null; t += Time.deltaTime)
            {
                float k = t / 0.6f;
                Vector3 p = Vector3.Lerp(from, mouth, k);
                p.y += Mathf.Sin(k * Mathf.PI) * 1.2f;
                go.transform.position = p;
                yield return null;
            }
            if (go != null) UnityEngine.Object.Destroy(go);
        }

        // ── 제거(purify면 줄어들며 사라진다) ──
        internal void Remove(bool purify)
        {
            if (_removing) return;
            _removing = true;
            StopFillLoop();
            // A coroutine cannot run on an inactive object, so an inactive jar is destroyed at
            // once instead of shrinking.
            if (purify && gameObject.activeInHierarchy) StartCoroutine(Shrink());
            else UnityEngine.Object.Destroy(gameObject);
        }

        private IEnumerator Shrink()
        {
            for (float t = 0f; t < 0.4f; t += Time.deltaTime)
            {
                transform.localScale = Vector3.one * (1f - t / 0.4f);
                yield return null;
            }
            UnityEngine.Object.Destroy(gameObject);
        }

        private void StopFillLoop()
        {
            if (_loop != null) SwampJarAudio.StopLoop(_loop);
            _loop = null;
        }

        private void OnDestroy()
        {
            StopFillLoop();
            SetLocalFilling(false);
        }

        private void Follow()
        {
            // The holder is looked up by id until found. While the holder is missing or dead, the
            // jar root is hidden and its position is not updated.
            if (_player == null) _player = SwampJarVFX.FindPlayer(_id);
            bool alive = _player != null && !_player.IsDead();
            if (_parts.Root != null && _parts.Root.activeSelf != alive) _parts.Root.SetActive(alive);
            if (alive) transform.position = _player.transform.position + Vector3.up * 2.3f;
        }

        private void Update()
        {
            if (_removing) return;
            _t += Time.deltaTime;
            Follow();
            // Until the holder is found, nothing advances, including the countdown text.
            if (_player == null) return;

            if (_filling && !_full)
            {
                // Capped at 0.999 so that only SetFull shows a full jar. With fillSeconds 2, each
                // second adds 0.5.
                _progress = Mathf.Min(0.999f, _progress + Time.deltaTime / _fillSeconds);
                SwampJarPrefabVFX.SetHeadFill(_parts, _progress);
                if (_parts.Bundle) SwampJarPrefabVFX.SetFloat(_parts.Body, SwampJarPrefabVFX.Intensity_, Mathf.Lerp(1f, 1.3f, _progress));
                else SwampJarPrefabVFX.SetCol(_parts.Body, new Color(SwampJarPrefabVFX.Glass.r, SwampJarPrefabVFX.Glass.g, SwampJarPrefabVFX.Glass.b,
                    Mathf.Lerp(SwampJarPrefabVFX.Glass.a, 0.5f, _progress)));
            }

            float left = _deadline - Time.time;
            // Entered once, when the time left drops to the threshold (for example 10 s), unless
            // the jar was created with negative seconds.
            if (!_noBomb && (_contagionFrom <= 0f || left <= _contagionFrom) && !_bomb) EnterBomb();

            if (_bomb)
            {
                // 남은 시간이 줄수록 맥동이 빨라진다
                float lvl = Mathf.Clamp01(1f - left / Mathf.Max(1f, _contagionFrom > 0f ? _contagionFrom : 30f));
                float k = 0.5f + 0.5f * Mathf.Sin(_t * Mathf.Lerp(4f, 14f, lvl));
                // The tint swings between 40% and 100% of the way to BombColor.
                if (!_parts.Bundle) SwampJarPrefabVFX.SetCol(_parts.Body, Color.Lerp(_full ? FullColor : EmptyColor, BombColor, 0.4f + 0.6f * k));
                else SwampJarPrefabVFX.SetFloat(_parts.Body, SwampJarPrefabVFX.Intensity_, 1f + k);
                if (_mark != null) SwampJarPrefabVFX.PulseMark(_mark, _t, lvl);
            }
            else if (_full && _parts.Bundle)
            {
                SwampJarPrefabVFX.SetFloat(_parts.Body, SwampJarPrefabVFX.Intensity_, 1.6f + 0.3f * Mathf.Sin(_t * 4f));
            }

            // Rounds up and stops at 0, so 2.4 s shows 3. Text, colour and tick change only when
            // the whole second changes, and ticks play only in the bomb phase for 1 to 10.
            int sec = Mathf.CeilToInt(Mathf.Max(0f, left));
            if (sec != _lastSec)
            {
                _lastSec = sec;
                _text.text = sec.ToString();
                _text.color = _bomb ? new Color(1f, 0.3f, 0.25f) : new Color(1f, 0.85f, 0.4f);
                if (_bomb && sec > 0 && sec <= 10) SwampJarAudio.PlayTick(transform.position);
            }
            SwampJarPrefabVFX.Billboard(_text.transform);
        }

        // 폭탄 단계 진입: 표식을 붙이고, 내 단지면 한 번 경고 안내를 띄운다
        private void EnterBomb()
        {
            _bomb = true;
            // The mark sits 0.85 above the jar, and an existing mark is reused.
            if (_mark == null) _mark = SwampJarPrefabVFX.BombMark(gameObject, transform, new Vector3(0f, 0.85f, 0f));
            Player local = Player.m_localPlayer;
            if (!_warned && local != null && _player == local)
            {
                _warned = true;
                SwampJarVFX.Guide(_owner, "rift_jar_warn10");
            }
        }
    }
}
