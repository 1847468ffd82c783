/*
 * Builds forest-themed effects from prefabs fetched through ForestBundle: a ground charge that
 * grows over a given duration and then erupts into thorns and a burst, and vines that crawl toward
 * a moving target while leaving a line trail and thorns. Ground starts GroundRoutine on the host
 * behaviour, which animates child materials by charge progress and then fades them over a fixed
 * 2.2 s tail. Thorns run their own ThornAnim timeline and destroy themselves. VineEvent dispatches
 * on a numeric type and tracks each vine by caller id in the static Vines map. Type 0 creates a
 * vine, 1 retargets it, 2 burrows it and starts a Ground at the given spot, and 3 finishes it and
 * drops the map entry.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Boss.Skills;
using UnityEngine;

namespace Rift.VFX
{
    internal static class ForestPrefabVFX
    {
        private static readonly int Color_ = Shader.PropertyToID("_Color");
        private static readonly int Intensity_ = Shader.PropertyToID("_Intensity");
        private static readonly int Emerge_ = Shader.PropertyToID("_Emerge");
        /// <summary>
        /// Shared by all callers and keyed by the caller's id. Only type 3 in VineEvent removes an
        /// entry, and a repeated type 0 with the same id replaces the stored view without finishing
        /// the old one.
        /// </summary>
        private static readonly Dictionary<int, VineView> Vines = new Dictionary<int, VineView>();

        private static Transform Child(GameObject go, string name) => go.transform.Find(name);

        /// <summary>
        /// Keeps the material's RGB and changes only its alpha. The default intensity of -1 leaves
        /// _Intensity untouched, and a null material is ignored, so callers can pass materials for
        /// children that were not found.
        /// </summary>
        private static void SetAlpha(Material m, float a, float intensity = -1f)
        {
            if (m == null) return;
            Color color = m.GetColor(Color_);
            color.a = a;
            m.SetColor(Color_, color);
            if (intensity >= 0f) m.SetFloat(Intensity_, intensity);
        }

        /// <summary>
        /// Includes inactive children. The shape module is a handle into the particle system, so
        /// writing radius through the local copy changes the system itself.
        /// </summary>
        private static void SetShapeRadius(GameObject go, float radius)
        {
            foreach (ParticleSystem sys in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var shape = sys.shape;
                shape.radius = radius;
            }
        }

        /// <summary>
        /// Returns null when the prefab or host is missing. Otherwise it returns the instance at
        /// once while the animation runs as a coroutine on the host. A negative duration counts as
        /// 0 for the destroy timer; for example, duration 1.5 gives 1.5 + 2.2 + 3 = 6.7 s.
        /// </summary>
        internal static GameObject Ground(MonoBehaviour host, Vector3 pos, float radius, float duration)
        {
            GameObject prefab = ForestBundle.Get("Rift_ForestGround");
            if (prefab == null || host == null) return null;

            GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
            go.name = "Rift_ForestGroundVfx";
            // Backstop three seconds past the charge and the 2.2 s tail, in case the host stops the
            // routine.
            Object.Destroy(go, Mathf.Max(0f, duration) + 2.2f + 3f);
            host.StartCoroutine(GroundRoutine(go, pos, radius, duration));
            return go;
        }

        /// <summary>
        /// Runs in two phases: a charge phase over duration driven by progress p, then a 2.2 s tail
        /// after the thorns and burst spawn. With duration 0 or less, the charge loop is skipped
        /// and the eruption happens on the first frame.
        /// </summary>
        private static IEnumerator GroundRoutine(GameObject go, Vector3 pos, float radius, float duration)
        {
            Transform roots = Child(go, "Roots");
            Transform rune = Child(go, "Rune");
            Transform fill = Child(go, "Fill");
            Transform leaves = Child(go, "Leaves");

            Material black = roots != null ? SwampMaterialTrack.Instance(go, roots.GetComponent<Renderer>()) : null;
            Material gold = rune != null ? SwampMaterialTrack.Instance(go, rune.GetComponent<Renderer>()) : null;
            Material greenFill = fill != null ? SwampMaterialTrack.Instance(go, fill.GetComponent<Renderer>()) : null;

            // Sizes are relative to radius. For radius 4, roots span 8.4 and rune 8, and the fill
            // grows from 0 to 7.2 as p goes from 0 to 1.
            if (roots != null) roots.localScale = new Vector3(radius * 2.1f, radius * 2.1f, 1f);
            if (rune != null) rune.localScale = new Vector3(radius * 2f, radius * 2f, 1f);
            if (leaves != null) SetShapeRadius(leaves.gameObject, radius * 0.95f);

            float t = 0f;
            while (t < duration && go != null)
            {
                t += Time.deltaTime;
                float p = Mathf.Clamp01(t / duration);

                if (fill != null) fill.localScale = new Vector3(radius * 1.8f * p, radius * 1.8f * p, 1f);
                // The spin speeds up from 12 to 90 degrees per second as the charge completes.
                if (rune != null) rune.Rotate(Vector3.up, Mathf.Lerp(12f, 90f, p) * Time.deltaTime, Space.World);

                SetAlpha(black, Mathf.Lerp(0.25f, 0.95f, p));
                // Gold alpha flickers between 82% and 100% of a base that rises from 0.5 to 1. The
                // flicker rate climbs from 6 to 22 as p rises, so at full charge alpha swings
                // between 0.82 and 1.0 with intensity 2.6.
                SetAlpha(gold, Mathf.Lerp(0.5f, 1f, p) * (0.82f + 0.18f * Mathf.Sin(t * Mathf.Lerp(6f, 22f, p))),
                    Mathf.Lerp(1.5f, 2.6f, p));
                SetAlpha(greenFill, Mathf.Lerp(0.15f, 0.65f, p));
                yield return null;
            }

            // Unity's null check is true once the object is destroyed, for example by the backstop
            // timer, so nothing below touches a dead object.
            if (go == null) yield break;
            // Stops new emission but lets leaves already in flight finish.
            if (leaves != null) leaves.GetComponent<ParticleSystem>().Stop(true, ParticleSystemStopBehavior.StopEmitting);
            SpawnThorns(go.transform, pos, radius);

            GameObject burstTemplate = ForestBundle.Get("Rift_ForestBurst");
            if (burstTemplate != null)
            {
                // Parented to the ground object so the burst is destroyed with it.
                GameObject burst = Object.Instantiate(burstTemplate, pos, Quaternion.identity, go.transform);
                SetShapeRadius(burst, radius * 0.9f);
                foreach (ParticleSystem sys in burst.GetComponentsInChildren<ParticleSystem>(true)) sys.Play(true);
            }

            // Gold and fill fade to zero in the first 0.4 s, with gold pushed to intensity 3.
            // Black holds at 0.95 until t = 1.0 s and then falls linearly to 0 at 2.2 s.
            t = 0f;
            while (t < 2.2f && go != null)
            {
                t += Time.deltaTime;
                float p = Mathf.Clamp01(1f - t / 0.4f);
                SetAlpha(gold, p, 3f);
                SetAlpha(greenFill, 0.7f * p);
                SetAlpha(black, 0.95f * Mathf.Clamp01((2.2f - t) / 1.2f));
                yield return null;
            }

            if (go != null) Object.Destroy(go);
        }

        private static void SpawnThorns(Transform parent, Vector3 pos, float radius)
        {
            string[] thornNames = new string[] { "Rift_ForestThornA", "Rift_ForestThornB", "Rift_ForestThornC" };
            // The seed comes only from the rounded x and z of pos, so the same spot always gives
            // the same thorn layout.
            System.Random rng = new System.Random(Mathf.RoundToInt(pos.x * 13f) ^ Mathf.RoundToInt(pos.z * 29f));
            // For example, radius 5 gives round(10) = 10 thorns; radius 3 gives 4, raised to 6;
            // radius 9 gives 32, capped at 30.
            int count = Mathf.Clamp(Mathf.RoundToInt(radius * radius * 0.4f), 6, 30);
            // Radius 4 gives 0.8. Radius 2 gives 0.675, raised to 0.7, and radius 8 gives 1.05,
            // capped at 1.
            float scale = Mathf.Clamp(0.55f + radius / 16f, 0.7f, 1f);

            for (int i = 0; i < count; i++)
            {
                // Cycles through A, B and C. A missing template is skipped before any random draw,
                // so it shifts the values the later thorns get.
                GameObject template = ForestBundle.Get(thornNames[i % 3]);
                if (template == null) continue;

                float a = (float)(rng.NextDouble() * Mathf.PI * 2f);
                // The square root spreads thorns evenly by area over a disc of 0.95 × radius
                // instead of bunching them at the centre.
                float d = Mathf.Sqrt((float)rng.NextDouble()) * radius * 0.95f;
                float height = Mathf.Lerp(2.4f, 5.5f, (float)rng.NextDouble()) * scale;
                float thick = Mathf.Lerp(0.5f, 0.95f, (float)rng.NextDouble()) * scale;
                Quaternion rot = Quaternion.Euler((float)(rng.NextDouble() - 0.5) * 24f, (float)(rng.NextDouble() * 360d),
                    (float)(rng.NextDouble() - 0.5) * 24f);

                // The base is sunk 0.2 below pos.
                GameObject thorn = Object.Instantiate(template, pos + new Vector3(Mathf.Cos(a) * d, -0.2f, Mathf.Sin(a) * d), rot,
                    parent);
                thorn.transform.localScale = new Vector3(thick, height, thick);
                // Each thorn waits up to 0.12 s, then takes 0.16 s to rise, holds 0.75 s and
                // retracts over 0.5 s. It destroys itself at most 1.53 s after spawning.
                thorn.AddComponent<ThornAnim>().Begin((float)rng.NextDouble() * 0.12f, 0.16f, 0.75f, 0.5f);
            }
        }

        /// <summary>
        /// Drives the shader's _Emerge value from 0 to 1 and back on this object's renderer through
        /// a MaterialPropertyBlock, then destroys the object. Begin must be called right after
        /// AddComponent so the timings are set before the first Update.
        /// </summary>
        internal class ThornAnim : MonoBehaviour
        {
            private Renderer _renderer;
            private MaterialPropertyBlock _block;
            private float _delay;
            private float _emerge;
            private float _hold;
            private float _retract;
            private float _t;

            internal void Begin(float delay, float emerge, float hold, float retract)
            {
                _renderer = GetComponent<Renderer>();
                _block = new MaterialPropertyBlock();
                _delay = delay;
                // The floor of 0.01 on emerge and retract keeps the divisions in Update away from
                // zero.
                _emerge = Mathf.Max(0.01f, emerge);
                _hold = hold;
                _retract = Mathf.Max(0.01f, retract);
                Apply(0f);
            }

            private void Apply(float v)
            {
                if (_renderer == null) return;
                // Reads the existing block first so other per-renderer values set on it are kept.
                _renderer.GetPropertyBlock(_block);
                _block.SetFloat(Emerge_, v);
                _renderer.SetPropertyBlock(_block);
            }

            private void Update()
            {
                _t += Time.deltaTime;
                float tt = _t - _delay;
                if (tt < 0f)
                {
                    Apply(0f);
                    return;
                }

                if (tt < _emerge)
                {
                    float p = tt / _emerge;
                    // For example, p = 0.5 gives 0.75.
                    Apply(1f - (1f - p) * (1f - p)); // 솟구침: ease-out
                }
                else if (tt < _emerge + _hold)
                {
                    Apply(1f);
                }
                else if (tt < _emerge + _hold + _retract)
                {
                    // Falls linearly from 1 to 0 across the retract time.
                    Apply(1f - (tt - _emerge - _hold) / _retract);
                }
                else
                {
                    Destroy(gameObject);
                }
            }
        }

        /// <summary>
        /// Moves a head object along the ground toward a target and records its path as up to 40
        /// points drawn by a LineRenderer. It pops a thorn every 2.4 units of travel. After Burrow
        /// it eats the trail from its oldest end, and it destroys itself after 14 s in any case.
        /// </summary>
        internal class VineView : MonoBehaviour
        {
            private const float PointSpacing = 0.4f;
            private const float ThornSpacing = 2.4f;
            private const float MaxLifetime = 14f;
            private const int MaxPoints = 40;
            private static readonly int GroundMask =
                LayerMask.GetMask("Default", "static_solid", "terrain", "piece");

            private readonly List<Vector3> _points = new List<Vector3>();
            private GameObject _head;
            private LineRenderer _line;
            private Vector3 _target;
            private float _speed;
            private float _sinceThorn;
            private float _age;
            private bool _burrowed;
            private float _shrink;

            /// <summary>
            /// Speed is at least 1. The target starts at the head's position, so the head stays put
            /// until SetTarget is called. The first ground point is seeded here because Update
            /// reads the last point and needs the list to be non-empty. The width curve tapers the
            /// oldest end to 0.15 and widens toward the head.
            /// </summary>
            internal void Init(GameObject head, LineRenderer line, float speed)
            {
                _head = head;
                _line = line;
                _speed = Mathf.Max(1f, speed);
                _target = head.transform.position;
                if (_line != null)
                {
                    _line.textureScale = new Vector2(0.67f, 1f);
                    _line.widthMultiplier = 1.1f;
                    _line.widthCurve = new AnimationCurve(new Keyframe(0f, 0.15f), new Keyframe(0.35f, 0.8f), new Keyframe(1f, 1f));
                    _line.positionCount = 0;
                }
                _points.Add(GroundPoint(head.transform.position));
            }

            /// <summary>
            /// Ignored once the vine has burrowed.
            /// </summary>
            internal void SetTarget(Vector3 pos)
            {
                if (!_burrowed) _target = pos;
            }

            internal void Burrow()
            {
                _burrowed = true;
                if (_head != null) _head.SetActive(false);
            }

            internal void Finish()
            {
                Burrow();
                // The shrink rate of 40 points per second removes 32 points in this 0.8 s, so a
                // full 40-point trail is destroyed with some points left.
                Destroy(gameObject, 0.8f);
            }

            private static Vector3 GroundPoint(Vector3 p)
            {
                // Casts from 2 above the point down 8, so it finds ground between 2 above and 6
                // below. If nothing is hit, it falls back to the arena floor height. Either result
                // is lifted by 0.06.
                if (Physics.Raycast(p + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 8f, GroundMask,
                    QueryTriggerInteraction.Ignore))
                    return hit.point + Vector3.up * 0.06f;
                ArenaFloor.TryGetFloorY(p, MountainSkillCommon.FindArena(p), out float floorY);
                return new Vector3(p.x, floorY, p.z) + Vector3.up * 0.06f;
            }

            private void Update()
            {
                _age += Time.deltaTime;
                if (_age > MaxLifetime)
                {
                    Destroy(gameObject);
                    return;
                }

                if (!_burrowed && _head != null)
                {
                    Vector3 cur = _head.transform.position;
                    // Aims at the head's own height so MoveTowards moves horizontally at 1.35 ×
                    // speed, and GroundPoint then snaps the result onto the ground.
                    Vector3 aim = new Vector3(_target.x, cur.y, _target.z);
                    Vector3 next = Vector3.MoveTowards(cur, aim, _speed * 1.35f * Time.deltaTime);
                    Vector3 ground = GroundPoint(next);
                    // Measured after snapping, so climbing or dropping also counts toward the
                    // thorn spacing.
                    float moveDist = Vector3.Distance(cur, ground);
                    _head.transform.position = ground;

                    Vector3 dir = ground - cur;
                    dir.y = 0f;
                    // Rotation is skipped when the head barely moved, which keeps LookRotation
                    // away from a zero vector.
                    if (dir.sqrMagnitude > 1e-4f) _head.transform.rotation = Quaternion.LookRotation(dir);
                    _head.transform.Find("Head").Rotate(Vector3.right, 260f * Time.deltaTime, Space.Self);

                    // Records a point every 0.4 units of travel and drops the oldest beyond 40, so
                    // the trail covers about 16 units.
                    if (Vector3.Distance(_points[_points.Count - 1], ground) >= PointSpacing)
                    {
                        _points.Add(ground);
                        if (_points.Count > MaxPoints) _points.RemoveAt(0);
                    }

                    _sinceThorn += moveDist;
                    if (_sinceThorn >= ThornSpacing)
                    {
                        // Reset to zero rather than reduced by the spacing, so any distance past
                        // 2.4 is discarded.
                        _sinceThorn = 0f;
                        PopThorn(ground, dir);
                    }
                }
                else if (_burrowed && _points.Count > 1)
                {
                    _shrink += Time.deltaTime * 40f; // 지면으로 꺼져 들어감: 초당 40점
                    // The accumulator carries fractions between frames. At 60 fps each frame adds
                    // 0.667, so two points go every three frames. At least one point always
                    // remains.
                    while (_shrink >= 1f && _points.Count > 1)
                    {
                        _points.RemoveAt(0);
                        _shrink -= 1f;
                    }
                }

                if (_line != null)
                {
                    // Rebuilt every frame from the list, oldest point first.
                    _line.positionCount = _points.Count;
                    for (int i = 0; i < _points.Count; i++) _line.SetPosition(i, _points[i]);
                }
            }

            private void PopThorn(Vector3 at, Vector3 dir)
            {
                GameObject template = ForestBundle.Get("Rift_ForestThornB");
                if (template == null) return;
                // Sideways to the direction of travel, 0.7 to a random side, or relative to world
                // forward when the head did not move.
                Vector3 side = Vector3.Cross(Vector3.up, dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward) *
                               (Random.value < 0.5f ? 0.7f : -0.7f);
                GameObject thorn = Object.Instantiate(template, at + side + Vector3.down * 0.1f,
                    Quaternion.Euler(Random.Range(-10f, 10f), Random.Range(0f, 360f), Random.Range(-10f, 10f)), transform);
                thorn.transform.localScale = new Vector3(0.26f, Random.Range(0.9f, 1.4f), 0.26f);
                // Each of these thorns lives 0.14 + 0.5 + 0.6 = 1.24 s and is parented to the
                // vine, so it also goes when the vine is destroyed.
                thorn.AddComponent<ThornAnim>().Begin(0f, 0.14f, 0.5f, 0.6f);
            }
        }

        /// <summary>
        /// The meaning of f depends on type: it is the vine speed for type 0 and the charge
        /// duration for type 2, and radius is used only by type 2. Returns the vine root for type
        /// 0, the ground effect for type 2, and null otherwise.
        /// </summary>
        internal static GameObject VineEvent(MonoBehaviour host, int id, int type, Vector3 pos, float f, float radius)
        {
            if (host == null) return null;

            switch (type)
            {
                case 0: // 머리 등장
                {
                    GameObject head = ForestBundle.Get("Rift_VineHead");
                    GameObject trailTemplate = ForestBundle.Get("Rift_VineTrail");
                    if (head == null || trailTemplate == null) return null;

                    GameObject root = new GameObject("Rift_VineVfx");
                    root.transform.position = pos;
                    GameObject headObj = Object.Instantiate(head, pos, Quaternion.identity, root.transform);
                    headObj.transform.Find("Head").localScale = Vector3.one * 1.15f;

                    // The trail sits at the origin under the root because its line positions are
                    // set in world space by VineView. If the trail has no LineRenderer, Init
                    // receives null and the vine draws no line.
                    GameObject trail = Object.Instantiate(trailTemplate, Vector3.zero, Quaternion.identity, root.transform);
                    VineView view = root.AddComponent<VineView>();
                    view.Init(headObj, trail.GetComponentInChildren<LineRenderer>(), f);
                    Vines[id] = view;
                    return root;
                }
                case 1: // 추적 갱신
                    if (Vines.TryGetValue(id, out VineView vineTarget) && vineTarget != null) vineTarget.SetTarget(pos);
                    return null;
                case 2: // Burrow + 지면 버스트
                {
                    if (Vines.TryGetValue(id, out VineView vineBurrow) && vineBurrow != null) vineBurrow.Burrow();
                    // The ground effect starts at pos, not at the head's position, and the id
                    // stays in Vines until type 3 arrives.
                    return Ground(host, pos, radius, f);
                }
                case 3: // 유지 종료: 트레일 소멸
                {
                    if (Vines.TryGetValue(id, out VineView vineEnd) && vineEnd != null) vineEnd.Finish();
                    // Removed even when the view was already destroyed, for example by its 14 s
                    // limit.
                    Vines.Remove(id);
                    return null;
                }
                default:
                    return null;
            }
        }
    }
}
