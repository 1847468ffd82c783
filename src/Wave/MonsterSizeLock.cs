/*
 * Caps a character's uniform scale at baseScale times max, then locks it. For the first 1.5
 * seconds it follows the observed scale, clipped to that cap, and remembers the largest value
 * seen. After that it holds that value and undoes any later change in every LateUpdate.
 */
using UnityEngine;

namespace Rift.Wave
{
    internal class MonsterSizeLock : MonoBehaviour
    {
        private const float SettleSeconds = 1.5f;

        private float _limit;
        private float _target;
        private float _age;

        internal void Init(float baseScale, float max)
        {
            if (baseScale <= 0f || max <= 0f) { Destroy(this); return; }
            // Example: baseScale 1.2 and max 1.5 give a limit of 1.8.
            _limit = baseScale * max;
            // Starts from the scale already set (a spawner's shrink included), cut to the limit.
            _target = Mathf.Min(transform.localScale.x, _limit);
        }

        private void LateUpdate()
        {
            Transform me = transform;
            float observed = me.localScale.x;
            _age += Time.deltaTime;
            if (_age < SettleSeconds)
            {
                float settled = Mathf.Min(observed, _limit);
                // The target only grows while settling, so a brief shrink in that window is not
                // locked in.
                if (settled > _target) _target = settled;
            }
            float desired = _age < SettleSeconds ? Mathf.Min(observed, _limit) : _target;

            // A 0.1% tolerance keeps float noise from causing a rescale every frame.
            if (Mathf.Abs(observed - desired) > desired * 0.001f)
            {
                // All three axes are multiplied by one ratio taken from x, so proportions stay;
                // SyncTransforms pushes the new size to colliders at once.
                me.localScale = me.localScale * (desired / observed);
                Physics.SyncTransforms();
            }
        }
    }
}
