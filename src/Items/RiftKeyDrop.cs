/*
 * Drives a dropped key item. Awake hides the drop's own renderers when a replacement model is
 * named, and the first Update with a valid ZNetView spawns the tinted key model in their place.
 * Every frame the current models spin and bob around their recorded local pose. Landing is
 * detected either by a collision with something that isn't a character, or by the drop barely
 * moving between checks. Landing happens once: it plays the drop sound and spawns the beam, and
 * LateUpdate clears the beam's world rotation.
 */
using UnityEngine;

namespace Rift.Items
{
    /// <summary>
    /// Minimal dropped-key behavior: swaps in the key model, hovers and spins it,
    /// and spawns the tier beam once the drop has landed.
    /// </summary>
    internal class RiftKeyDrop : MonoBehaviour
    {
        /// <summary>
        /// Public so Unity serializes them with the prefab and copies them into each spawned drop.
        /// An empty ModelName keeps the original model.
        /// </summary>
        public string TierId = "";
        public string ModelName = "";

        private const float SpinSpeed = 150f;
        private const float HoverHeight = 0.1f;
        private const float BobAmplitude = 0.08f;
        private const float SettleCheckSeconds = 0.1f;
        private const float SettleDistance = 0.01f;
        private const float MinAgeBeforeLanded = 0.15f;
        private const float MinAgeBeforeCollision = 0.05f;

        private ZNetView _nview;
        /// <summary>
        /// Transforms moved by Animate, with their starting local rotation and position stored at
        /// the same index.
        /// </summary>
        private Transform[] _models = new Transform[0];
        private Quaternion[] _baseRotations = new Quaternion[0];
        private Vector3[] _basePositions = new Vector3[0];
        private float _age;
        private float _spin;
        private bool _landed;
        private bool _swapped;
        private GameObject _beam;
        private Vector3 _lastCheckPos;
        private float _lastCheckTime;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();

            // Each direct child that has a renderer anywhere below it, active or not, counts as
            // one model root.
            var roots = new System.Collections.Generic.List<Transform>();
            for (int i = 0; i < transform.childCount; i++)
                if (transform.GetChild(i).GetComponentInChildren<Renderer>(true) != null)
                    roots.Add(transform.GetChild(i));
            SetModels(roots.ToArray());
            _lastCheckPos = transform.position;
            // Hide the vanilla drop model until SwapModel replaces it with the key model.
            if (ModelName.Length > 0) SetRenderers(_models, false);
        }

        private static void SetRenderers(Transform[] roots, bool enabled)
        {
            foreach (var root in roots)
                if (root != null)
                    foreach (var r in root.GetComponentsInChildren<Renderer>(true)) r.enabled = enabled;
        }

        private void SetModels(Transform[] models)
        {
            _models = models;
            _baseRotations = new Quaternion[_models.Length];
            _basePositions = new Vector3[_models.Length];
            for (int i = 0; i < _models.Length; i++)
            {
                _baseRotations[i] = _models[i].localRotation;
                _basePositions[i] = _models[i].localPosition;
            }
        }

        private void SwapModel()
        {
            // Set first, so a failed swap is not retried every frame.
            _swapped = true;
            if (ModelName.Length == 0) return;

            var rune = RiftKeyBeamBundle.InstantiateModel(transform, ModelName, TierId);
            if (rune == null)
            {
                // No key model was spawned, so the original renderers come back and keep being
                // animated.
                SetRenderers(_models, true);
                return;
            }

            // From now on only the key model is animated, and the original model stays hidden.
            SetModels(new[] { rune.transform });
        }

        private void Update()
        {
            if (_nview == null || !_nview.IsValid()) return;
            if (!_swapped) SwapModel();
            _age += Time.deltaTime;
            Animate();
            if (!_landed) CheckLanded();
        }

        private void Animate()
        {
            _spin += SpinSpeed * Time.deltaTime;
            // The offset swings between 0.02 and 0.18 above the base position, completing one
            // cycle every pi seconds of age.
            float bob = HoverHeight + Mathf.Sin(_age * 2f) * BobAmplitude;
            var spinRot = Quaternion.AngleAxis(_spin, Vector3.up);

            for (int i = 0; i < _models.Length; i++)
            {
                if (_models[i] == null) continue;
                _models[i].localRotation = spinRot * _baseRotations[i];
                _models[i].localPosition = _basePositions[i] + Vector3.up * bob;
            }
        }

        private void CheckLanded()
        {
            // Checks run at most every 0.1 s, starting once the drop is 0.15 s old. The first
            // check compares against the position stored in Awake.
            if (_age < MinAgeBeforeLanded) return;
            if (_age - _lastCheckTime < SettleCheckSeconds) return;

            // Moving less than 0.01 units since the last check counts as settled. Comparing
            // squared values avoids a square root.
            bool stopped = (transform.position - _lastCheckPos).sqrMagnitude < SettleDistance * SettleDistance;
            _lastCheckPos = transform.position;
            _lastCheckTime = _age;
            if (!stopped) return;

            Land();
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (_landed || _age < MinAgeBeforeCollision) return;
            var other = collision.collider;
            // Hitting anything under a Character does not count as landing.
            if (other != null && other.GetComponentInParent<Character>() != null) return;

            Land();
        }

        private void Land()
        {
            // Both landing paths can fire, and this guard keeps the sound and beam to a single
            // spawn.
            if (_landed) return;
            _landed = true;
            Audio.RiftKeyAudio.PlayDrop(transform.position);
            // 드롭 오브젝트 아래에 빛기둥 프리팹을 스폰한다.
            _beam = RiftKeyBeamBundle.Attach(transform, TierId);
        }

        // 열쇠 모델은 호버링·자전 애니메이션을 돌린다. 빛기둥은 드롭 루트의 자식이라 위치는
        // 드롭을 따라가고, 회전 성분만 매 프레임 지운다.
        private void LateUpdate()
        {
            if (_beam != null) _beam.transform.rotation = Quaternion.identity;
        }

    }
}
