/*
 * Shows a boss's remaining invulnerability count above its head, reading the networked
 * "Rift_InvLeft" integer every 0.25 seconds. Poll compares each reading with the previous one and
 * picks a transition. The first appearance builds the display and announces it, a change between
 * positive values updates the number and pips with a short pulse, and a drop to zero plays the
 * release effect before a timed teardown. Build prefers the asset-bundle prefab and falls back to
 * two text meshes; a non-null _pips marks the bundle path everywhere. The root is a separate scene
 * object, so LateUpdate moves it over the boss each frame and OnDestroy removes it.
 */
using System.Collections.Generic;
using Rift.Audio;
using Rift.Util;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// 무적 카운터 — 보스 머리 위 책갈피. Rift_InvLeft(ZDO)를 폴링:
    /// 생성 시=책갈피+보스 대사, 감소=펄스+글자, 0=해제+해제 소리.
    /// 내 위치가 전장 밖이면 화면 배너/소리 없이 글자만 조용히 갱신.
    /// </summary>
    internal sealed class InvulnCounterView : MonoBehaviour
    {
        private const float PollSeconds = 0.25f;
        private const float PulseSeconds = 0.3f;
        private const float OpenHold = 1.5f;
        private Character _boss;
        private ZNetView _nview;
        /// <summary>
        /// Last count acted on; each poll compares against it to choose a transition.
        /// </summary>
        private int _last;
        /// <summary>
        /// False until the first poll, which adopts the current count and builds without the appear
        /// effect, banners or sounds, so a count already running when this view starts is not
        /// announced.
        /// </summary>
        private bool _seeded;
        private float _next;
        private float _pulseUntil;
        /// <summary>
        /// Time at which the release display is destroyed; zero means no release is in progress,
        /// and only then does Update apply the pulse.
        /// </summary>
        private float _openUntil;
        private GameObject _root;
        private TextMesh _label;
        private TextMesh _number;
        private Transform[] _pips;
        /// <summary>
        /// One-element holder for the bundle's NumberAnchor, whose scale carries the pulse so the
        /// distance scale PlaceOverHead writes on the root is not overwritten.
        /// </summary>
        private Transform[] _anchor;
        private Vector3 _anchorScale;
        private Material _numberMat;
        private bool _visible;
        private const float NumberScale = 0.25f;
        private const float LabelScale = 0.1f;

        internal static void Attach(Component owner)
        {
            if (owner == null) return;
            // Adds the view only once per object.
            if (owner.GetComponent<InvulnCounterView>() == null) owner.gameObject.AddComponent<InvulnCounterView>();
        }

        private void Awake()
        {
            _boss = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
        }

        private static string T(string key)
        {
            Dictionary<string, string> e;
            // A missing key returns the key itself, and a missing language falls back to the "en"
            // entry.
            if (!RiftInvulnTexts.TryGet(key, out e)) return key;
            string code = GameLanguage.CurrentCode;
            string v;
            return e.TryGetValue(code, out v) ? v : e["en"];
        }

        private void Update()
        {
            // 교체·해제 연출 진행을 매 프레임 본다 — 펄스는 0.3초 안에서 1.0으로 가라앉고,
            // 0이 된 뒤 유지 시간이 지나면 파괴한다.
            if (_root != null)
            {
                // Scale falls linearly from 1.4 to 1.0; with 0.15 s left it is 1 + 0.4 × 0.15 /
                // 0.3 = 1.2.
                float pulse = Time.time < _pulseUntil ? 1f + 0.4f * (_pulseUntil - Time.time) / PulseSeconds : 1f;
                if (_openUntil > 0f && Time.time >= _openUntil)
                {
                    DestroyRoot();
                    _openUntil = 0f;
                }
                else if (_root != null && _openUntil <= 0f)
                {
                    // During a release neither branch runs, so the fallback's 0.6 shrink holds
                    // until teardown.
                    if (_pips != null) _anchor[0].localScale = _anchorScale * pulse;
                    else _root.transform.localScale = Vector3.one * pulse;
                }
            }
            if (Time.time < _next) return;
            _next = Time.time + PollSeconds;
            Poll();
        }

        private void LateUpdate()
        {
            if (_root == null || _boss == null) return;
            if (_pips != null) PlaceOverHead(); // 번들만 매 프레임 재배치
            else
            {
                // Fallback placement: one unit above the boss's top point, turned toward the
                // camera.
                _root.transform.position = _boss.GetTopPoint() + Vector3.up * 1f;
                SwampJarPrefabVFX.Billboard(_root.transform);
            }
        }

        private void Poll()
        {
            ZDO z = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (z == null) return;
            int left = z.GetInt("Rift_InvLeft", 0);
            if (_boss != null) _visible = MistVFX.LocalInArena(_boss.transform.position);
            // Fallback visibility is switched here; the bundle's is handled in PlaceOverHead.
            if (_root != null && _pips == null) _root.SetActive(_visible);

            if (!_seeded)
            {
                _seeded = true;
                _last = left;
                if (left > 0) Build(left);
                return;
            }
            if (left == _last) return;

            bool inArena = _boss != null && MistVFX.LocalInArena(_boss.transform.position);
            // From zero or below to a positive count: rebuild with the appear effect and announce
            // only to a local player inside the arena.
            if (_last <= 0 && left > 0)
            {
                Build(left, true);
                if (inArena)
                {
                    RiftCenterBanner.ShowHead(_boss.transform, Vector3.up * 5f, T("rift_invuln_taunt"), 5f);
                    RiftCenterBanner.Show(T("rift_invuln_banner"), 5f, false);
                }
            }
            else if (left > 0)
            {
                if (_number != null) _number.text = left.ToString();
                if (_pips != null) SetPips(left, _last);
                // Any change between positive values, rise or fall, restarts the pulse.
                _pulseUntil = Time.time + PulseSeconds;
            }
            else if (_last > 0)
            {
                // A positive count dropped to zero or below: play the release effect, then Update
                // destroys the display once the hold time passes.
                if (_root != null && _pips != null)
                {
                    // 번들 해제 경로 — 상시 장식은 끄고 번들의 Open 연출을 재생.
                    foreach (Transform p in _pips) p.gameObject.SetActive(false);
                    foreach (var n in new[] { "Sigil", "NumberBack" })
                    {
                        Transform b0 = _root.transform.Find(n);
                        if (b0 != null) b0.gameObject.SetActive(false);
                    }
                    _anchor[0].gameObject.SetActive(false);
                    PlayChild(_root.transform, "Open");
                    _openUntil = Time.time + BundleOpenHold;
                }
                else if (_root != null && _number != null) // 폴백 경로
                {
                    _label.text = "";
                    _number.text = T("rift_invuln_open");
                    _root.transform.localScale = Vector3.one * 0.6f;
                    _openUntil = Time.time + OpenHold;
                }
                if (inArena)
                {
                    RiftCenterBanner.Show(T("rift_invuln_open"), 2f, true);
                    MistRoleAudio.PlayDemoNotice();
                }
            }
            _last = left;
        }

        private static void PlayChild(Transform parent, string name)
        {
            Transform t = parent.Find(name);
            ParticleSystem ps = t != null ? t.GetComponent<ParticleSystem>() : null;
            // Nothing happens unless the child exists and has a ParticleSystem; Play(true) also
            // starts its child systems.
            if (ps != null) { t.gameObject.SetActive(true); ps.Play(true); }
        }

        private void SetPips(int left, int prev)
        {
            for (int i = 1; i <= 3; i++)
            {
                Transform p = _pips[i - 1];
                Transform on = p.Find("On"), off = p.Find("Off");
                if (on != null) on.gameObject.SetActive(i <= left);
                if (off != null) off.gameObject.SetActive(i > left);
                // Pips lit at prev but not at left get the snuff effect: left 1 after prev 3
                // snuffs pips 2 and 3. Counts above 3 light all three pips.
                if (i > left && i <= prev) PlayChild(p, "Snuff");
            }
        }

        private bool BuildBundle(int left, bool appear)
        {
            GameObject prefab = InvulnCounterBundle.GetPrefab();
            if (prefab == null) return false;
            _root = Instantiate(prefab);
            _root.name = "RiftInvulnCounter";
            Transform anchor = _root.transform.Find("NumberAnchor");
            _pips = new Transform[3];
            for (int i = 0; i < 3; i++)
                _pips[i] = _root.transform.Find("Pip" + (i + 1));
            // If the prefab lacks the anchor or any pip, it is discarded and the false result
            // sends Build to the text fallback.
            if (anchor == null || _pips[0] == null || _pips[1] == null || _pips[2] == null)
            {
                Plugin.Log.LogWarning("[Rift] 무적 카운터 프리팹 자식 구성이 계약과 다름 — 머리 위 글자 표시로 폴백");
                Destroy(_root); _root = null; _pips = null;
                return false;
            }
            _anchor = new[] { anchor };
            _anchorScale = anchor.localScale;
            // 숫자 공(앵커) 중앙의 3D TextMesh
            _number = SwampJarPrefabVFX.Text(anchor, "Number", 0.0242f, Vector3.zero);
            _number.anchor = TextAnchor.MiddleCenter;
            _number.text = left.ToString();
            _number.color = new Color(1f, 0.85f, 0.3f);
            // Reading .material makes a copy for this renderer; DestroyRoot destroys it
            // separately, since destroying the root does not free it.
            _numberMat = _number.GetComponent<MeshRenderer>().material; // 보스 실루엣에 가리지 않게 ZTest 끔
            _numberMat.SetInt("unity_GUIZTestMode", 8);
            _numberMat.renderQueue = 3010;
            // Passing left as prev lights the pips without playing any snuff.
            SetPips(left, left);
            if (appear) PlayChild(_root.transform, "Appear");
            return true;
        }

        private void PlaceOverHead()
        {
            Camera cam = Camera.main;
            // Hidden outside the arena or when there is no camera, boss or local player.
            bool vis = _visible && cam != null && _boss != null && Player.m_localPlayer != null;
            if (_root.activeSelf != vis) _root.SetActive(vis);
            if (!vis) return;
            Vector3 pos = _boss.GetTopPoint() + Vector3.up * 1f;
            float dist = Vector3.Distance(cam.transform.position, pos);
            _root.transform.position = pos;
            // 거리 비례 스케일 — 카메라에서 멀수록 커지게, 너무 멀거나 가까우면 클램프
            _root.transform.localScale = Vector3.one * Mathf.Clamp(BaseScale * (dist / RefDistance) * (TargetWidth / RefWidth), MinScale, MaxScale);
            SwampJarPrefabVFX.Billboard(_root.transform);
        }

        private void Build(int left, bool appear = false)
        {
            // Clearing the old root and release timer means a count that returns before the hold
            // ends starts a fresh display.
            DestroyRoot();
            _openUntil = 0f;
            if (BuildBundle(left, appear)) return;
            // Fallback: label at the root origin and number 1.2 units above it, positioned by
            // LateUpdate and pulsed by Update.
            _root = new GameObject("RiftInvulnCounter");
            _label = SwampJarPrefabVFX.Text(_root.transform, "Label", LabelScale, Vector3.up * 0f);
            _label.text = T("rift_invuln_label");
            _label.color = new Color(1f, 0.85f, 0.3f);
            _number = SwampJarPrefabVFX.Text(_root.transform, "Number", NumberScale, Vector3.up * 1.2f);
            _number.text = left.ToString();
            _number.color = new Color(1f, 0.85f, 0.3f);
        }

        private void DestroyRoot()
        {
            if (_root != null) Destroy(_root);
            if (_numberMat != null) Destroy(_numberMat);
            _root = null;
            _label = null;
            _number = null;
            _pips = null;
            _anchor = null;
            _numberMat = null;
        }

        /// <summary>
        /// The root is not parented to the boss, so it must be destroyed here or it would outlive
        /// the boss.
        /// </summary>
        private void OnDestroy() => DestroyRoot();
        private const float BundleOpenHold = 1.3f;
        private const float BaseScale = 0.4f;
        // 카메라에서 멀수록 커보이게 거리 비례 스케일, 너무 멀거나 가까우면 클램프.
        private const float RefDistance = 2.5f;
        private const float RefWidth = 0.113f;
        private const float TargetWidth = 0.045f;
        private const float MinScale = 0.25f;
        private const float MaxScale = 3f;
    }
}
