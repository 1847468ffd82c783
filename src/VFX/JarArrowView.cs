/*
 * Floats an arrow in front of the local player pointing at a target. The arrow comes from a bundle
 * prefab if one exists, otherwise from three line chevrons built in code. Create sets the first
 * target. Update then asks Provider, if set, for a new target each frame, keeps the last target
 * when none comes, and fades the arrow out near the target or when Provider returns null. The
 * arrow destroys itself once the local player is missing or dead.
 */
using System;
using Rift.Audio;
using Rift.Boss;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// 로컬 플레이어 앞에 떠서 목표 위치를 가리키는 화살표(Rift_JarArrow).
    /// 목표는 Provider가 알려주며, Provider가 null을 주면 화살표를 숨긴다.
    /// </summary>
    internal sealed class JarArrowView : MonoBehaviour
    {
        /// <summary>
        /// When Provider is null, the target given to Create is used for the whole lifetime.
        /// </summary>
        internal Func<Vector3?> Provider;

        private Vector3 _target;
        private LineRenderer[] _chevrons;    // 번들 화살표가 없을 때
        private Material _bundleMat;
        private ParticleSystem _flow;
        private float _t;

        // 화살표 색
        internal Color Tint = SwampJarPrefabVFX.Purple;
        internal float FadeNear = 4f;        // 목표가 이 거리 안이면 화살표를 숨긴다

        internal static JarArrowView Create(Vector3 giantPos)
        {
            var go = new GameObject("Rift_JarArrow");
            var v = go.AddComponent<JarArrowView>();
            v._target = giantPos;

            GameObject prefab = SwampBundle.Get("Rift_JarArrow");
            if (prefab != null)
            {
                // The bundle path returns early and leaves _chevrons null, which is how Update
                // picks its colouring branch.
                var arrow = UnityEngine.Object.Instantiate(prefab, go.transform);
                arrow.transform.localPosition = Vector3.zero;
                v._bundleMat = SwampJarPrefabVFX.ChildMat(arrow, "Arrow");
                Transform f = arrow.transform.Find("Flow");
                v._flow = f != null ? f.GetComponent<ParticleSystem>() : null;
                return v;
            }

            v._chevrons = new LineRenderer[3];
            for (int i = 0; i < 3; i++)
            {
                var ch = new GameObject("chevron" + i);
                ch.transform.SetParent(go.transform, false);
                // Chevrons are spaced 0.4 apart along local z. Each is a V with its tip toward +z,
                // so they point the way the arrow faces.
                ch.transform.localPosition = new Vector3(0, 0, -0.4f + 0.4f * i);
                var lr = ch.AddComponent<LineRenderer>();
                lr.useWorldSpace = false;
                lr.positionCount = 3;
                lr.startWidth = lr.endWidth = 0.07f;
                lr.sharedMaterial = MistVFX.LineMat();
                lr.SetPosition(0, new Vector3(-0.35f, 0, -0.2f));
                lr.SetPosition(1, new Vector3(0, 0, 0.2f));
                lr.SetPosition(2, new Vector3(0.35f, 0, -0.2f));
                v._chevrons[i] = lr;
            }
            return v;
        }

        // 플레이어 앞 1.6m, 높이 1m 부근에서 출렁이며 목표 방향을 향한다. 목표에 가까우면 흐려진다
        private void Update()
        {
            Player local = Player.m_localPlayer;
            if (local == null || local.IsDead())
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            _t += Time.deltaTime;
            bool valid = true;
            if (Provider != null)
            {
                Vector3? p = Provider();
                if (p.HasValue) _target = p.Value;
                else valid = false;
            }
            Vector3 d = _target - local.transform.position;
            d.y = 0f;
            float dist = d.magnitude;
            // The direction is flattened to the ground. When the target is within 0.01
            // horizontally, forward is used to avoid dividing by zero.
            Vector3 dir = dist > 0.01f ? d / dist : Vector3.forward;

            // Bobs 0.08 up and down around a height of 1 unit.
            transform.position = local.transform.position + Vector3.up * (1f + 0.08f * Mathf.Sin(_t * 3f)) + dir * 1.6f;
            transform.rotation = Quaternion.LookRotation(dir);

            // Alpha is 0 within FadeNear and full 3 units beyond it. With FadeNear 4, a distance
            // of 5.5 gives 0.5. An invalid target gives 0 but keeps the last direction.
            float fade = valid ? Mathf.Clamp01((dist - FadeNear) / 3f) : 0f;
            if (_chevrons != null)
            {
                for (int i = 0; i < _chevrons.Length; i++)
                {
                    // Each chevron lags the one before it by 1.3 radians, so the brightness seems
                    // to travel along the arrow.
                    float a = 0.5f + 0.5f * Mathf.Sin(_t * 6f - i * 1.3f);
                    var col = new Color(Tint.r, Tint.g, Tint.b, (0.35f + 0.6f * a) * fade);
                    _chevrons[i].startColor = _chevrons[i].endColor = col;
                }
            }
            else
            {
                SwampJarPrefabVFX.SetCol(_bundleMat, new Color(Tint.r, Tint.g, Tint.b, 0.9f * fade));
                if (_flow != null)
                {
                    // 숨겨진 동안은 파편을 뿌리지 않는다
                    var em = _flow.emission;
                    bool show = fade > 0.05f;
                    // Emission is written only when the visibility actually changes.
                    if (em.enabled != show) em.enabled = show;
                }
            }
        }
    }
}
