/*
 * A floating directional cue for the local player that points, level with the ground, toward a
 * world position fixed when the cue is created. It sits 1.6 units out from the player, bobbing
 * about a metre up. Create uses a bundle prefab when SwampBundle provides one, and otherwise
 * builds three line chevrons. Update picks the matching path by whether _chevrons is set. Both
 * paths share one strength ramp that fades the cue as the player nears the target, and the cue
 * destroys itself once there is no local player or that player is dead.
 */
using Rift.Boss;
using UnityEngine;

namespace Rift.VFX
{
    // chevron cue beside the local player pointing toward the target;
    // it fades out as the player gets close
    internal sealed class JarArrowView : MonoBehaviour
    {
        private Vector3 _target;
        private LineRenderer[] _chevrons;
        private Material _bundleMat;
        private ParticleSystem _flow;
        private float _t;

        internal static JarArrowView Create(Vector3 giantPos)
        {
            var go = new GameObject("Rift_JarArrow");
            var v = go.AddComponent<JarArrowView>();
            v._target = giantPos;
            GameObject prefab = SwampBundle.Get("Rift_JarArrow");
            if (prefab != null)
            {
                GameObject inst = Object.Instantiate(prefab, go.transform);
                inst.transform.localPosition = Vector3.zero;
                // The arrow material comes from the prefab's "Arrow" child. The "Flow" particle
                // system is optional and may stay null.
                v._bundleMat = SwampJarPrefabVFX.ChildMat(inst, "Arrow");
                Transform flow = inst.transform.Find("Flow");
                v._flow = flow != null ? flow.GetComponent<ParticleSystem>() : null;
            }
            else
            {
                v._chevrons = new LineRenderer[3];
                for (int i = 0; i < 3; i++)
                {
                    var ch = new GameObject("chevron" + i);
                    ch.transform.SetParent(go.transform, false);
                    // The chevrons sit at local z -0.4, 0 and 0.4, so LookRotation in Update lines
                    // them up along the direction of travel.
                    ch.transform.localPosition = new Vector3(0f, 0f, -0.4f + 0.4f * i);
                    var lr = ch.AddComponent<LineRenderer>();
                    lr.useWorldSpace = false;
                    lr.positionCount = 3;
                    lr.startWidth = lr.endWidth = 0.07f;
                    lr.sharedMaterial = MistVFX.LineMat();
                    // Each chevron is a V with its tip at +z, the local forward axis.
                    lr.SetPosition(0, new Vector3(-0.35f, 0f, -0.2f));
                    lr.SetPosition(1, new Vector3(0f, 0f, 0.2f));
                    lr.SetPosition(2, new Vector3(0.35f, 0f, -0.2f));
                    v._chevrons[i] = lr;
                }
            }
            return v;
        }

        private void Update()
        {
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead()) { Object.Destroy(gameObject); return; }
            _t += Time.deltaTime;

            Vector3 to = _target - me.transform.position;
            // The height difference is dropped so the arrow stays level even if the target is
            // above or below the player.
            to.y = 0f;
            float dist = to.magnitude;
            // Standing almost on the target gives a fixed forward direction instead of dividing by
            // a near-zero length.
            Vector3 dir = dist > 0.01f ? to / dist : Vector3.forward;
            transform.position = me.transform.position + Vector3.up *
                (1f + 0.08f * Mathf.Sin(_t * 3f)) + dir * 1.6f;
            transform.rotation = Quaternion.LookRotation(dir);

            // At a distance of 4 or less the strength is 0, at 5.5 it is 0.5, and at 7 or more it
            // is 1.
            float strength = Mathf.Clamp01((dist - 4f) / 3f);
            if (_chevrons != null)
            {
                for (int i = 0; i < _chevrons.Length; i++)
                {
                    // Each chevron's phase lags the one before by 1.3 rad, so the brightness seems
                    // to run along the row.
                    float pulse = 0.5f + 0.5f * Mathf.Sin(_t * 6f - i * 1.3f);
                    var col = new Color(SwampJarPrefabVFX.Purple.r, SwampJarPrefabVFX.Purple.g,
                        SwampJarPrefabVFX.Purple.b, (0.35f + 0.6f * pulse) * strength);
                    _chevrons[i].startColor = _chevrons[i].endColor = col;
                }
            }
            else
            {
                // bundle arrow: alpha follows the same strength ramp as the
                // chevrons, and the flow particles stop once it has faded
                SwampJarPrefabVFX.SetCol(_bundleMat, new Color(SwampJarPrefabVFX.Purple.r,
                    SwampJarPrefabVFX.Purple.g, SwampJarPrefabVFX.Purple.b, 0.9f * strength));
                if (_flow != null)
                {
                    var em = _flow.emission;
                    bool want = strength > 0.05f;
                    // The emission flag is written only when it changes.
                    if (em.enabled != want) em.enabled = want;
                }
            }
        }
    }
}
