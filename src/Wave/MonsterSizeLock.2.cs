/*
 * Caps a creature's uniform scale, read from localScale.x, at baseScale times max. During the
 * first 1.5 seconds the scale follows the actual value clipped to the cap, and the largest clipped
 * value seen becomes the target. After that, any drift is scaled back to that target; differences
 * within 0.1 percent are ignored.
 */
using UnityEngine;

namespace Rift.Wave
{
    /// <summary>랜덤 크기 상한선 — 상한 초과분을 원래 크기로 되돌림.</summary>
    internal class MonsterSizeLock : MonoBehaviour
    {
        private const float SettleSeconds = 1.5f; // 스폰 직후 형체가 잡히는 짧은 동안은 실제 크기를 따름(찌그러짐 방지)

        private float _limit;
        private float _target;
        private float _age;

        internal void Init(float baseScale, float max)
        {
            if (baseScale <= 0f || max <= 0f)
            {
                Destroy(this);
                return;
            }
            _limit = baseScale * max;
            _target = baseScale;
        }

        private void LateUpdate()
        {
            Transform t = transform;
            float actual = t.localScale.x;
            _age += Time.deltaTime;
            float desired;
            if (_age < SettleSeconds)
            {
                float settled = Mathf.Min(actual, _limit);
                if (settled > _target)
                {
                    _target = settled;
                }
                desired = Mathf.Min(actual, _limit);
            }
            else
            {
                desired = _target;
            }
            if (Mathf.Abs(actual - desired) <= desired * 0.001f)
            {
                return;
            }
            // For baseScale 1 and max 1.5, an actual scale of 2.0 early on becomes 1.5; later, an
            // actual 0.8 is multiplied by 1.875. Transforms are synced so physics sees the new
            // size at once.
            t.localScale = t.localScale * (desired / actual);
            Physics.SyncTransforms();
        }
    }
}
