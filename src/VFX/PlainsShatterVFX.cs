/*
 * Spawns short-lived bursts of rock pieces that fly out from a point, fall under gravity, bounce
 * off a fixed ground height and shrink away. Block and Impact differ only in the count, speed,
 * launch-angle and size ranges they pass to Spawn. Spawn builds a root object with a ShatterView,
 * which creates the child pieces in Init and moves them each frame in Update. The static Live list
 * holds every burst root so ClearAll can destroy them together.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// Rock shatter for the Plains attacks. Pure presentation: it carries its own
    /// physics (gravity, ground bounce) and shrinks out on a clock.
    /// </summary>
    internal static class PlainsShatterVFX
    {
        internal const int DefaultCount = 40;
        internal const int MaxCount = 60;
        private const float Gravity = 20f;
        private const float MinLife = 1.5f;
        private const float MaxLife = 2.5f;
        private const float ShrinkSeconds = 0.4f;
        private static readonly Color Rock = new Color(0.22f, 0.15f, 0.11f);
        private static readonly Color Hot = new Color(1f, 0.5f, 0.12f);

        // The rocks are child meshes driven by a view; MaxCount caps each burst.

        // Every burst in flight; several can overlap and each runs its own
        // timeline, so they must never stop each other's shatter.
        private static readonly List<GameObject> Live = new List<GameObject>();

        /// <summary>
        /// A single block strike: a smaller scatter off the block.
        /// </summary>
        internal static void Block(Vector3 origin, float groundY)
            => Spawn(origin, groundY, DefaultCount, 5f, 13f, -10f, 60f, 0.3f, 0.8f);

        /// <summary>
        /// The big one: maximum count, faster and larger pieces on higher arcs.
        /// </summary>
        internal static void Impact(Vector3 ground)
            => Spawn(ground + Vector3.up * 0.3f, ground.y, MaxCount, 9f, 22f, 25f, 85f, ShrinkSeconds, 1.1f);

        /// <summary>Removes every burst still in flight.</summary>
        internal static void ClearAll()
        {
            // Roots already destroyed by their timers compare equal to null and are skipped; Clear
            // then drops every entry either way.
            foreach (var e in Live) if (e != null) Object.Destroy(e);
            Live.Clear();
        }

        private static void Spawn(Vector3 origin, float groundY, int count,
                                  float speedMin, float speedMax, float elevMin,
                                  float elevMax, float sizeMin, float sizeMax)
        {
            // A count of zero or less still yields one piece, and anything above 60 is cut to 60.
            count = Mathf.Clamp(count, 1, MaxCount);
            var go = new GameObject("Rift_MeteorShatter");
            go.transform.position = origin;
            var view = go.AddComponent<ShatterView>();
            view.Init(count, groundY, speedMin, speedMax, elevMin, elevMax,
                      sizeMin, sizeMax);
            // Destroyed roots are pruned before adding, so the list does not grow with every
            // burst.
            Live.RemoveAll(e => e == null);
            Live.Add(go);
            // Backstop only: Update destroys the burst earlier, once MaxLife has passed.
            Object.Destroy(go, 3.5f);
        }

        private sealed class ShatterView : MonoBehaviour
        {
            private struct Piece
            {
                internal Transform T;
                internal MeshRenderer R;
                internal Vector3 Vel;
                internal Vector3 Spin;
                internal Vector3 Scale;
                internal float Life;
                internal float Radius;
                internal bool Ember;
            }

            private Piece[] _pieces;
            private float _groundY;
            private float _born;
            /// <summary>
            /// One block is shared by all pieces; its colour is set just before each
            /// SetPropertyBlock call, so pieces keep the shared material but get their own tint.
            /// </summary>
            private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

            internal void Init(int count, float groundY,
                               float speedMin, float speedMax,
                               float elevMin, float elevMax,
                               float sizeMin, float sizeMax)
            {
                _groundY = groundY;
                _born = Time.time;
                _pieces = new Piece[count];
                var cube = PlainsVFX.PrimMesh(PrimitiveType.Cube);
                var sphere = PlainsVFX.PrimMesh(PrimitiveType.Sphere);
                for (int i = 0; i < count; i++)
                {
                    var child = new GameObject("p");
                    child.transform.SetParent(transform, false);
                    child.AddComponent<MeshFilter>().sharedMesh =
                        Random.value < 0.6f ? cube : sphere;
                    var mr = child.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = PlainsVFX.LineMat();
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                    // Jittered per axis so the pieces aren't uniform blocks.
                    float t = Random.Range(sizeMin, sizeMax);
                    var scale = new Vector3(t * Random.Range(0.6f, 1.4f),
                        t * Random.Range(0.6f, 1.4f),
                        t * Random.Range(0.6f, 1.4f));
                    child.transform.localScale = scale;
                    child.transform.localRotation = Random.rotation;
                    // The direction is a unit vector from a random yaw and the chosen elevation:
                    // 90 degrees points straight up, while Block's lower bound of -10 degrees
                    // sends some pieces slightly downward, and they soon meet the ground and
                    // bounce.
                    float yaw = Random.value * Mathf.PI * 2f;
                    float elev = Random.Range(elevMin, elevMax) * Mathf.Deg2Rad;
                    var dir = new Vector3(Mathf.Cos(yaw) * Mathf.Cos(elev),
                                          Mathf.Sin(elev),
                                          Mathf.Sin(yaw) * Mathf.Cos(elev));
                    // About a third start as glowing embers and cool to rock colour.
                    _pieces[i] = new Piece
                    {
                        T = child.transform,
                        R = mr,
                        Vel = dir * Random.Range(speedMin, speedMax),
                        Spin = Random.insideUnitSphere * 540f,
                        Scale = scale,
                        Life = Random.Range(MinLife, MaxLife),
                        Radius = t * 0.5f,
                        Ember = Random.value < 0.35f
                    };
                }
            }

            private void Update()
            {
                float dt = Time.deltaTime;
                float elapsed = Time.time - _born;
                // MaxLife is also the longest piece Life, so by this point every piece has already
                // shrunk to zero.
                if (elapsed > MaxLife) { Destroy(gameObject); return; }
                for (int i = 0; i < _pieces.Length; i++)
                {
                    // Piece is a struct, so p is a copy; the changes only take effect through the
                    // write-back at the end of the loop.
                    var p = _pieces[i];
                    if (p.T == null) continue;
                    p.Vel.y -= Gravity * dt;
                    var pos = p.T.position + p.Vel * dt;
                    // The rest height uses half the base size t, not the jittered axes, so
                    // elongated pieces can sink in or float a little.
                    float rest = _groundY + p.Radius;
                    if (pos.y < rest)
                    {
                        pos.y = rest;
                        // A bounce keeps 35% of the fall speed, reversed. A piece landing at -10
                        // leaves at 3.5 upward, while one landing at -1.5 stops dead, which ends
                        // endless micro-bounces.
                        p.Vel.y = Mathf.Abs(p.Vel.y) > 2f ? -p.Vel.y * 0.35f : 0f;
                        p.Vel.x *= 0.6f; p.Vel.z *= 0.6f;
                        p.Spin *= 0.5f;
                    }
                    p.T.position = pos;
                    p.T.Rotate(p.Spin * dt, Space.World);
                    float left = p.Life - elapsed;
                    // The shrink starts ShrinkSeconds before the piece's own Life runs out. With
                    // Life 2.0 and elapsed 1.8, left is 0.2 and the scale is half; once elapsed
                    // passes Life the scale clamps to zero.
                    p.T.localScale = p.Scale * Mathf.Clamp01(left / ShrinkSeconds);
                    // Embers blend from hot to rock colour over the first 0.8 seconds of the
                    // burst, whatever the piece's Life.
                    var c = p.Ember
                        ? Color.Lerp(Hot, Rock, Mathf.Clamp01(elapsed / 0.8f))
                        : Rock;
                    _block.SetColor("_Color", c);
                    p.R.SetPropertyBlock(_block);
                    _pieces[i] = p;
                }
            }
        }
    }
}
