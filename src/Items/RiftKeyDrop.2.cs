/*
 * Drives a dropped key item on the ground. It can swap the item's visible model for one from the
 * key bundle, spins and bobs whatever models it animates, and detects landing either when the
 * object stays still or when it hits something that is not a character. Landing happens once: it
 * plays the drop sound and attaches the coloured beam, which LateUpdate then keeps upright in
 * world space. All per-frame work waits until the object's ZNetView is valid, and the model swap
 * runs on the first such Update, not in Awake.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Rift.Items {
    internal class RiftKeyDrop : MonoBehaviour {
        /// <summary>
        /// Tier id passed to the bundle, both for the beam colour and for tinting a swapped model.
        /// </summary>
        public string TierId = "";
        /// <summary>번들에서 꺼내 원본 모델 대신 보여줄 모델 이름(비어 있으면 원본 모델 유지).</summary>
        public string ModelName = "";

        private ZNetView _nview;
        /// <summary>
        /// Animated roots, with their starting local rotations and positions at matching indices;
        /// Animate offsets from these, so spin and bob never accumulate drift.
        /// </summary>
        private Transform[] _models = new Transform[0];
        private Quaternion[] _baseRotations = new Quaternion[0];
        private Vector3[] _basePositions = new Vector3[0];
        private float _age;
        private float _spin;
        private bool _landed;
        private bool _swapped;
        private GameObject _beam;
        /// <summary>
        /// Position and age at the last settle sample; the time starts at zero, so the first sample
        /// compares against the position recorded in Awake.
        /// </summary>
        private Vector3 _lastCheckPos;
        private float _lastCheckTime;

        private const float SpinSpeed = 150f;
        private const float HoverHeight = 0.1f;
        private const float BobAmplitude = 0.08f;
        private const float SettleCheckSeconds = 0.1f;
        private const float SettleDistance = 0.01f;
        private const float MinAgeBeforeLanded = 0.15f;
        private const float MinAgeBeforeCollision = 0.05f;

        private void Awake() {
            _nview = GetComponent<ZNetView>();
            var roots = new List<Transform>();
            for (int i = 0; i < transform.childCount; i++) {
                var child = transform.GetChild(i);
                // Only direct children with a renderer somewhere below them, inactive ones
                // included, count as model roots.
                if (child.GetComponentInChildren<Renderer>(true) != null) roots.Add(child);
            }
            SetModels(roots.ToArray());
            _lastCheckPos = transform.position;
            // 스왑할 모델이 있으면 원본 모델은 숨긴다(스왑 실패 시 SwapModel에서 다시 켠다).
            if (ModelName.Length > 0) SetRenderers(_models, false);
        }

        private static void SetRenderers(Transform[] roots, bool enabled) {
            foreach (var root in roots) {
                if (root == null) continue;
                foreach (var r in root.GetComponentsInChildren<Renderer>(true)) r.enabled = enabled;
            }
        }

        /// <summary>바닥 연출(회전/부유, Animate)이 참조하는 대상을 새 모델로 교체한다.</summary>
        private void SetModels(Transform[] models) {
            _models = models;
            _baseRotations = new Quaternion[_models.Length];
            _basePositions = new Vector3[_models.Length];
            for (int i = 0; i < _models.Length; i++) {
                _baseRotations[i] = _models[i].localRotation;
                _basePositions[i] = _models[i].localPosition;
            }
        }

        private void SwapModel() {
            // Set first so that a skipped or failed swap is not retried on later frames.
            _swapped = true;
            if (ModelName.Length == 0) return;
            var model = RiftKeyBeamBundle.InstantiateModel(transform, ModelName, TierId);
            if (model == null) { SetRenderers(_models, true); return; } // bundle 미도착/모델 없음 — 원본 모델 폴백.
            // The original roots stay hidden and are no longer animated; the new model's base pose
            // is the identity rotation and zero position set by InstantiateModel.
            SetModels(new Transform[] { model.transform });
        }

        private void Update() {
            // Nothing swaps, animates or lands until the network view is valid.
            if (_nview == null || !_nview.IsValid()) return;
            if (!_swapped) SwapModel();
            _age += Time.deltaTime;
            Animate();
            if (!_landed) CheckLanded();
        }

        private void Animate() {
            _spin += SpinSpeed * Time.deltaTime;
            // Spin advances 150 degrees per second; bob ranges from 0.02 to 0.18 above the base
            // position (0.1 ± 0.08) and repeats every π seconds, about 3.14 s.
            float bob = HoverHeight + Mathf.Sin(_age * 2f) * BobAmplitude;
            var spinRot = Quaternion.AngleAxis(_spin, Vector3.up);
            for (int i = 0; i < _models.Length; i++) {
                var m = _models[i];
                if (m == null) continue;
                // Multiplying on the left applies the spin about the parent's up axis, on top of
                // the model's own base rotation.
                m.localRotation = spinRot * _baseRotations[i];
                m.localPosition = _basePositions[i] + Vector3.up * bob;
            }
        }

        private void CheckLanded() {
            if (_age < MinAgeBeforeLanded) return;
            // After the first 0.15 s, samples at most every 0.1 s; settled means it moved less
            // than 0.01 units since the previous sample, compared squared, so a 0.005 move gives
            // 0.000025 < 0.0001 and lands.
            if (_age - _lastCheckTime < SettleCheckSeconds) return;
            bool settled = (transform.position - _lastCheckPos).sqrMagnitude < SettleDistance * SettleDistance;
            _lastCheckPos = transform.position;
            _lastCheckTime = _age;
            if (!settled) return;
            Land();
        }

        private void OnCollisionEnter(Collision collision) {
            // Collisions during the first 0.05 s are ignored.
            if (_landed || _age < MinAgeBeforeCollision) return;
            // 플레이어/크리처 위로 떨어지는 경우는 땅이 아니므로 착지로 보지 않는다.
            if (collision.collider != null && collision.collider.GetComponentInParent<Character>() != null) return;
            Land();
        }

        private void Land() {
            // Both the settle check and collisions call this, so the guard makes the sound and the
            // beam happen only once.
            if (_landed) return;
            _landed = true;
            Rift.Audio.RiftKeyAudio.PlayDrop(transform.position);
            _beam = RiftKeyBeamBundle.Attach(transform, TierId);
        }

        /// <summary>빛기둥은 부모 회전과 무관하게 항상 월드 기준 수직으로 유지한다.</summary>
        private void LateUpdate() {
            // The beam is parented to the drop root, not to the spun models, so only the root's
            // own rotation has to be cancelled here, after Update has run.
            if (_beam != null) _beam.transform.rotation = Quaternion.identity;
        }
    }
}
