/*
 * Each public Create method first asks SwampPrefabVFX for a prefab effect and returns it when
 * non-null. Otherwise it makes an empty root GameObject, starts a coroutine on host that builds
 * children under that root and animates them frame by frame, and returns the root at once. Every
 * loop also tests go != null, so destroying the root early ends the animation, and each routine
 * destroys the root when it finishes. Materials made here are recorded on the root's
 * MaterialCleanup and die with it. The shader and the disc and cone meshes are built once and
 * shared by all effects.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Rift.VFX;

// Procedural fallback VFX for the swamp boss, used when SwampPrefabVFX has no prefab: mesh discs, line renderers,
// sphere primitives and a simple cone mesh. The effects: the poison Mire, the bone Lanes + Spikes,
// the Poison Spore orb + Purple Mire, the Spore Cloud.
internal static class SwampVFX
{
    private static readonly Color MireWarnFill    = new Color(0.08f, 0.2f,  0.06f, 0.55f);
    private static readonly Color MireActiveFill  = new Color(0.12f, 0.32f, 0.1f,  0.85f);
    private static readonly Color MireRim         = new Color(0.55f, 1f,    0.30f, 1f);
    private static readonly Color MireFog         = new Color(0.55f, 0.85f, 0.45f, 0.18f);

    /// <summary>
    /// Sets the number of disc rim vertices and the point count of every ring, 9 degrees apart.
    /// </summary>
    private const int Segments = 40;
    private static Shader _shader;
    private static Mesh _disc;   // flat disc xz, radius 1, local y 0, fan indices
    private static Mesh _cone;   // unit cone: base radius 1 at y 0, apex (0,1,0) (10 sides)

    // Sprites/Default exists in the game's asset bundles; the generic-shader fallbacks are for safety.
    private static Shader SpriteShader => _shader != null
        ? _shader
        : (_shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive"));

    /// <summary>
    /// Every call makes a fresh material; callers pass it through Track so it is destroyed with its
    /// effect.
    /// </summary>
    private static Material NewMaterial(Color color) => new Material(SpriteShader) { color = color };

    /// <summary>
    /// Holds the runtime materials of one effect root and destroys them when that root is
    /// destroyed.
    /// </summary>
    private class MaterialCleanup : MonoBehaviour
    {
        internal readonly List<Material> Materials = new();
        private void OnDestroy()
        {
            foreach (var m in Materials) if (m != null) Destroy(m);
        }
    }

    /// <summary>
    /// Adds the cleanup component on first use and returns m unchanged so it can be assigned
    /// inline.
    /// </summary>
    private static Material Track(GameObject root, Material m)
    {
        var cleanup = root.GetComponent<MaterialCleanup>() ?? root.AddComponent<MaterialCleanup>();
        cleanup.Materials.Add(m);
        return m;
    }

    // Center vertex plus a ring of Segments vertices, all at y 0, so keep the base Y at 0 to sit on the ground.
    private static Mesh DiscMesh()
    {
        if (_disc != null) return _disc;
        var verts = new Vector3[Segments + 1];
        var tris = new int[Segments * 3];
        for (int i = 0; i < Segments; i++)
        {
            float a = i / (float)Segments * Mathf.PI * 2f;
            verts[i + 1] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            // Each triangle joins the centre to the next rim vertex and then the current one,
            // which is clockwise seen from above. The modulo wraps the last triangle back to
            // vertex 1: i 39 gives (40 % 40) + 1 = 1.
            tris[i * 3] = 0; tris[i * 3 + 1] = (i + 1) % Segments + 1; tris[i * 3 + 2] = i + 1;
        }
        // Built once and cached. Scaling x and z by r gives a disc of radius r.
        _disc = new Mesh { name = "Rift_SwampDisc", vertices = verts, triangles = tris };
        _disc.RecalculateBounds();
        return _disc;
    }

    // 10-sided cone (apex at +Y), to scale with localScale.
    private static Mesh ConeMesh()
    {
        if (_cone != null) return _cone;
        // The apex is the last vertex, index 10. Each triangle runs from a base vertex to the apex
        // and on to the next base vertex, with the modulo closing the ring. There are no base
        // triangles.
        const int sides = 10;
        var verts = new Vector3[sides + 1];
        var tris = new int[sides * 3];
        verts[sides] = new Vector3(0f, 1f, 0f);
        for (int i = 0; i < sides; i++)
        {
            float a = i / (float)sides * Mathf.PI * 2f;
            verts[i] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            tris[i * 3] = i; tris[i * 3 + 1] = sides; tris[i * 3 + 2] = (i + 1) % sides;
        }
        _cone = new Mesh { name = "Rift_SwampCone", vertices = verts, triangles = tris };
        _cone.RecalculateBounds();
        return _cone;
    }

    /// <summary>
    /// Parents without keeping world position, then sets the world position, so pos is exact
    /// whatever the parent's transform. The material is tracked on the parent, which is the effect
    /// root in every caller.
    /// </summary>
    private static GameObject NewDisc(Transform parent, string name, Color color, Vector3 pos)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.position = pos;
        go.AddComponent<MeshFilter>().sharedMesh = DiscMesh();
        go.AddComponent<MeshRenderer>().material = Track(parent.gameObject, NewMaterial(color));
        return go;
    }

    // A looping line renderer used as a ring.
    private static LineRenderer NewRing(Transform parent, float width)
    {
        var go = new GameObject("ring");
        go.transform.SetParent(parent, false);
        var line = go.AddComponent<LineRenderer>();
        line.loop = true;
        // World-space points mean SetRing writes absolute positions, and the ring does not follow
        // its parent's transform.
        line.useWorldSpace = true;
        line.positionCount = Segments;
        line.startWidth = line.endWidth = width;
        line.material = Track(parent.gameObject, NewMaterial(Color.white));
        return line;
    }

    /// <summary>
    /// Rewrites all Segments points on each call, so radius, height and color can change every
    /// frame. height is added to center's Y.
    /// </summary>
    private static void SetRing(LineRenderer line, Vector3 center, float radius, float height, Color c)
    {
        line.startColor = line.endColor = c;
        for (int i = 0; i < Segments; i++)
        {
            float a = i / (float)Segments * Mathf.PI * 2f;
            line.SetPosition(i, center + new Vector3(Mathf.Cos(a) * radius, height, Mathf.Sin(a) * radius));
        }
    }

    // The poison Mire: for warnDuration, a warning disc grows under a pulsing outline ring, then it spawns on the ground,
    // with a fog and bubbles that rise inside it for the rest of activeDuration. Players standing inside the poison Mire are slowed.
    // purple = the Purple Mire: a purple disc without the poison slow.
    internal static GameObject CreateMire(MonoBehaviour host, Vector3 center, float radius, float warnDuration, float activeDuration, bool purple = false)
    {
        if (host == null) return null;
        var sharedPrefab = SwampPrefabVFX.Mire(host, center, radius, warnDuration, activeDuration, purple);
        if (sharedPrefab != null) return sharedPrefab;

        // Only the procedural purple mire gets MireJarView attached, before the animation starts.
        var go = new GameObject(purple ? "Rift_PurpleMire" : "Rift_PoisonMire");
        if (purple) MireJarView.AttachProcedural(go, center, radius, warnDuration, activeDuration);
        host.StartCoroutine(MireRoutine(go, center, radius, warnDuration, activeDuration, purple));
        return go;
    }

    private static readonly Color PurpleWarnFill = new Color(0.20f, 0.08f, 0.30f, 0.55f);
    private static readonly Color PurpleActiveFill = new Color(0.38f, 0.18f, 0.62f, 0.85f);
    private static readonly Color PurpleRim = new Color(0.90f, 0.68f, 1.00f, 1f);
    private static readonly Color PurpleFog = new Color(0.70f, 0.50f, 0.95f, 0.18f);

    /// <summary>
    /// Runs three phases on one root: a warning for warnDuration, the active mire for
    /// activeDuration, then a 0.6 s fade. Each phase ends early if the root is destroyed. The disc
    /// mesh has radius 1, so local scale (r, 1, r) gives world radius r.
    /// </summary>
    private static IEnumerator MireRoutine(GameObject go, Vector3 center, float radius, float warnDuration, float activeDuration, bool purple)
    {
        var warnFillC = purple ? PurpleWarnFill : MireWarnFill;
        var activeFillC = purple ? PurpleActiveFill : MireActiveFill;
        var rimC = purple ? PurpleRim : MireRim;
        var fogC = purple ? PurpleFog : MireFog;

        // The fill sits 0.07 above center and the fog 0.18 above it, so the fog layer lies over
        // the fill.
        var ground = center + (Vector3.up * 0.07f);

        // Warning: the fill disc grows while its outline ring pulses at full radius.
        var fill = NewDisc(go.transform, "fill", warnFillC, ground);
        fill.transform.localScale = Vector3.zero;
        // This reference is kept so the fill can switch to the active and fading colors later.
        var fillMat = fill.GetComponent<MeshRenderer>().material;

        var fog = NewDisc(go.transform, "fog", fogC, center + (Vector3.up * 0.18f));
        fog.SetActive(false);

        var rim = NewRing(go.transform, purple ? 0.85f : 0.45f);

        float t = 0;
        // With warnDuration 0 or less the loop is skipped and the mire spawns at once. With radius
        // 6 and warnDuration 2, the fill reaches radius 3 after 1 s while the ring stays at 6.
        while (t < warnDuration && go != null)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / warnDuration);
            float r = radius * k;
            fill.transform.localScale = new Vector3(r, 1f, r);
            // Ring alpha moves between 0.1 and 1.0, and the purple mire pulses faster.
            float pulse = 0.55f + (0.45f * Mathf.Sin(t * (purple ? 15f : 9f)));
            SetRing(rim, center, radius, 0.1f, new Color(rimC.r, rimC.g, rimC.b, pulse));
            yield return null;
        }
        if (go == null) yield break;

        // Spawn.
        fillMat.color = activeFillC;
        fill.transform.localScale = new Vector3(radius, 1f, radius);
        fog.SetActive(true);

        const int BubbleCount = 8;
        var bubbles = new GameObject[BubbleCount];
        // bubbleLife starts at 0 for every bubble, so all eight spawn on the first active frame.
        var bubbleLife = new float[BubbleCount];

        for (int i = 0; i < BubbleCount; i++)
        {
            bubbles[i] = NewDisc(go.transform, "bubble", new Color(0.7f, 1f, 0.6f, 0.7f), ground);
            bubbles[i].SetActive(false);
        }

        float elapsed = 0;
        float nextSlow = 0; // the player slow is checked ~2.5×/sec; no need for a per-frame distance check
        while (elapsed < activeDuration && go != null)
        {
            elapsed += Time.deltaTime;

            SetRing(rim, center, radius, 0.1f, new Color(rimC.r, rimC.g, rimC.b,
                purple ? 0.8f + (0.2f * Mathf.Sin(elapsed * 7f)) : 0.8f));
            fog.transform.Rotate(0f, 12f * Time.deltaTime, 0f);
            float fr = radius * (0.92f + (0.05f * Mathf.Sin(elapsed * 1.7f)));
            fog.transform.localScale = new Vector3(fr, 1f, fr);

            for (int i = 0; i < BubbleCount; i++)
            {
                bubbleLife[i] -= Time.deltaTime;
                // A spent bubble respawns at a random point within 85% of the radius with 0.5 to
                // 1.2 s of life.
                if (bubbleLife[i] <= 0f)
                {
                    var p = Random.insideUnitCircle * (radius * 0.85f);
                    bubbles[i].transform.position = ground + new Vector3(p.x, 0.03f, p.y);
                    bubbleLife[i] = Random.Range(0.5f, 1.2f);
                    bubbles[i].SetActive(true);
                }
                // This is the age fraction against a 1.2 s maximum, so a new 0.5 s bubble starts
                // at 0.58 and appears part-grown. With 0.6 s left it is at 0.5 and 0.25 wide. It
                // hides past 0.85, when under 0.18 s remain.
                float life01 = 1f - Mathf.Clamp01(bubbleLife[i] / 1.2f);
                float s = Mathf.Lerp(0.05f, 0.45f, life01);
                bubbles[i].transform.localScale = new Vector3(s, 1f, s);
                if (life01 > 0.85f) bubbles[i].SetActive(false);
            }

            // nextSlow starts at 0, so the first check runs on the first active frame. The purple
            // mire never slows.
            if (!purple && elapsed >= nextSlow)
            {
                nextSlow = elapsed + 0.4f;
                SwampStatus.SlowLocalPlayerIfInside(center, radius);
            }

            yield return null;
        }
        if (go == null) yield break;

        // Dissipates.
        float fade = 0;
        while (fade < 0.6f && go != null)
        {
            fade += Time.deltaTime;
            float k = Mathf.Clamp01(fade / 0.6f);
            // The fill shrinks to 60% as it fades. Halfway through, the radius is 80% and alpha is
            // half the active fill's.
            float r = radius * (1f - (0.4f * k));
            fill.transform.localScale = new Vector3(r, 1f, r);
            fillMat.color = new Color(activeFillC.r, activeFillC.g, activeFillC.b, activeFillC.a * (1f - k));
            SetRing(rim, center, r, 0.1f, new Color(rimC.r, rimC.g, rimC.b, 0.8f * (1f - k)));
            yield return null;
        }
        if (go != null) Object.Destroy(go);
    }

    // Bone lanes: `count` lanes spread evenly around the origin, each `length` long. Each lane is 2 warn rails + a filled strip,
    // pulsing faster and brighter over `duration`.
    internal static GameObject CreateLanes(MonoBehaviour host, Vector3 origin, float baseAngleDeg, int count, float length, float width, float duration)
    {
        if (host == null) return null;
        var sharedPrefab = SwampPrefabVFX.Lanes(host, origin, baseAngleDeg, count, length, width, duration);
        if (sharedPrefab != null) return sharedPrefab;

        var go = new GameObject("Rift_BoneLanes");
        host.StartCoroutine(LanesRoutine(go, origin, baseAngleDeg, count, length, width, duration));
        return go;
    }

    /// <summary>
    /// Builds all lines once and afterwards only recolors them. Lane i points at baseAngleDeg + i *
    /// 360 / count degrees about Y, so 4 lanes from 0 face 0, 90, 180 and 270. With count 0 no
    /// lines are built and only the timer runs.
    /// </summary>
    private static IEnumerator LanesRoutine(GameObject go, Vector3 origin, float baseAngleDeg, int count, float length, float width, float duration)
    {
        // Per lane: two warn rails on the edges and a filled strip down the middle.
        var rails = new LineRenderer[count * 2];
        var ropes = new LineRenderer[count];
        var yOff = Vector3.up * 0.1f;

        for (int i = 0; i < count; i++)
        {
            var dir = Quaternion.Euler(0f, baseAngleDeg + (i * (360f / count)), 0f) * Vector3.forward;
            // This vector is perpendicular to the lane on the ground plane and half the width
            // long, so the two rails mark the lane edges.
            var side = Vector3.Cross(Vector3.up, dir) * (width * 0.5f);

            for (int j = 0; j < 2; j++)
            {
                var rail = NewLine(go, 0.18f);
                var off = j == 0 ? side : -side;
                rail.SetPosition(0, origin + off + yOff);
                rail.SetPosition(1, origin + off + (dir * length) + yOff);
                rails[i * 2 + j] = rail;
            }

            var rope = NewLine(go, width);
            // The strip lies at 0.06, just below the rails at 0.1.
            rope.SetPosition(0, origin + (yOff * 0.6f));
            rope.SetPosition(1, origin + (dir * length) + (yOff * 0.6f));
            ropes[i] = rope;
        }

        float elapsed = 0;
        while (elapsed < duration && go != null)
        {
            elapsed += Time.deltaTime;
            float e = Mathf.Clamp01(elapsed / duration);
            // Warning pulse: ~6 Hz at the start, ramping toward ~18 Hz by the end.
            float pulse = 0.65f + (0.35f * Mathf.Sin(elapsed * Mathf.Lerp(6f, 18f, e)));
            // Edge alpha ramps from 0.3 to 1 over the duration. The fill's 0.28 alpha is scaled
            // from 0.4 to 1.4, so it peaks at about 0.39.
            var edge = new Color(LaneEdge.r, LaneEdge.g, LaneEdge.b, Mathf.Lerp(0.3f, 1f, e) * pulse);
            var fill = new Color(LaneFill.r, LaneFill.g, LaneFill.b, LaneFill.a * Mathf.Lerp(0.4f, 1.4f, e) * pulse);
            foreach (var r in rails) r.startColor = r.endColor = edge;
            foreach (var r in ropes) r.startColor = r.endColor = fill;
            yield return null;
        }
        if (go != null) Object.Destroy(go);
    }

    private static readonly Color LaneEdge = new Color(1f, 0.25f, 0.2f, 1f);
    private static readonly Color LaneFill = new Color(0.9f, 0.88f, 0.75f, 0.28f);
    private static readonly Color BoneColor = new Color(0.9f, 0.87f, 0.75f, 1f);

    private static LineRenderer NewLine(GameObject parent, float width)
    {
        var go = new GameObject("line");
        go.transform.SetParent(parent.transform, false);
        var line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = true; line.positionCount = 2; line.startWidth = line.endWidth = width;
        // TransformZ alignment, together with the 90-degree X rotation, keeps the ribbon facing up
        // instead of turning toward the camera.
        line.alignment = LineAlignment.TransformZ;
        line.transform.rotation = Quaternion.Euler(90f, 0f, 0f); // a flat ribbon on the ground
        line.material = Track(parent, NewMaterial(Color.white));
        return line;
    }

    // Bone spikes burst out along `count` lanes: each pops up, holds, then sinks back down.
    internal static GameObject CreateSpikeBurst(MonoBehaviour host, Vector3 origin, float baseAngleDeg, int count, float length, float width, float speed)
    {
        if (host == null) return null;
        var sharedPrefab = SwampPrefabVFX.SpikeBurst(host, origin, baseAngleDeg, count, length, width, speed);
        if (sharedPrefab != null) return sharedPrefab;

        var go = new GameObject("Rift_BoneSpikes");
        host.StartCoroutine(SpikeBurstRoutine(go, origin, baseAngleDeg, count, length, width, speed));
        return go;
    }

    private static readonly Color OrbCore = new Color(0.62f, 0.20f, 0.90f, 1f);
    // Green cloud around the violet core.
    private static readonly Color OrbAura = new Color(0.50f, 1.00f, 0.40f, 0.35f);

    /// <summary>
    /// All spikes share one tracked bone material and the cone mesh. They start hidden at zero
    /// scale, and the timer loop reveals each one when its spawn time comes.
    /// </summary>
    private static IEnumerator SpikeBurstRoutine(GameObject go, Vector3 origin, float baseAngleDeg, int count, float length, float width, float speed)
    {
        // One spike every 3 m along each lane.
        int perLane = Mathf.Max(1, Mathf.FloorToInt(length / 3f));
        var boneMat = Track(go, NewMaterial(BoneColor));
        var spikes = new Transform[count * perLane];
        var spawnAt = new float[count * perLane];

        for (int i = 0; i < count; i++)
        {
            var dir = Quaternion.Euler(0f, baseAngleDeg + (i * (360f / count)), 0f) * Vector3.forward;
            for (int j = 0; j < perLane; j++)
            {
                // Each spike rises when the front, moving out at `speed`, reaches it.
                float dist = (j + 1) * 3f;
                var s = new GameObject("spike");
                s.transform.SetParent(go.transform, false);
                s.transform.position = origin + (dir * dist);
                // LookRotation(forward) is the identity, so each spike gets a random yaw and up to
                // 8 degrees of tilt on X and Z.
                s.transform.rotation = Quaternion.LookRotation(Vector3.forward)
                                     * Quaternion.Euler(Random.Range(-8f, 8f), Random.Range(0f, 360f), Random.Range(-8f, 8f));
                s.AddComponent<MeshFilter>().sharedMesh = ConeMesh();
                s.AddComponent<MeshRenderer>().sharedMaterial = boneMat;
                s.transform.localScale = Vector3.zero;
                s.SetActive(false);
                spikes[(i * perLane) + j] = s.transform;
                // Speed below 1 is treated as 1. At speed 6 the spikes above rise at 0.5, 1 and
                // 1.5 s.
                spawnAt[(i * perLane) + j] = dist / Mathf.Max(1f, speed);
            }
        }

        float t = 0;
        // 1.8 s covers one spike's rise, hold and sink. For length 10 and speed 6, total is about
        // 3.47 s, and the last spike finishes at 3.3 s.
        float total = (Mathf.Max(length, perLane * 3f) / Mathf.Max(1f, speed)) + 0.2f + 1.2f + 0.4f;
        var dust = new bool[spikes.Length];
        while (t < total && go != null)
        {
            t += Time.deltaTime;
            for (int n = 0; n < spikes.Length; n++)
            {
                if (spikes[n] == null) continue;
                float life = t - spawnAt[n];
                if (life < 0f) continue;
                if (!spikes[n].gameObject.activeSelf) spikes[n].gameObject.SetActive(true);
                if (!dust[n])
                {
                    dust[n] = true;
                    // One dust ring per eruption at the spike's own position.
                    var dustRing = ProceduralVFX.CreateExpandingRing(
                        go.GetComponent<DustHost>() ?? go.AddComponent<DustHost>(),
                        spikes[n].position, 0.3f, 1.8f,
                        new Color(0.92f, 0.9f, 0.82f, 0.7f), 0.4f, 0.12f, 0f);
                    dustRing.transform.SetParent(go.transform, true);
                }
                // 0 -> 1 (0.2 s), hold (1.2 s), 1 -> 0 (0.4 s).
                float h = life < 0.2f ? Mathf.SmoothStep(0f, 1f, life / 0.2f)
                       : life < 1.4f ? 1f
                       : Mathf.Clamp01(1f - ((life - 0.2f - 1.2f) / 0.4f));
                spikes[n].localScale = new Vector3(width * 0.3f, 2.2f * h, width * 0.3f); // cone: base r1, height 1
            }
            yield return null;
        }
        if (go != null) Object.Destroy(go);
    }

    // An orb arcs from the boss to the target, with an aura + a trail. Destroys itself on arrival.
    internal static GameObject CreateOrb(MonoBehaviour host, Vector3 from, Vector3 to, float flight, float arcHeight)
    {
        if (host == null) return null;
        var sharedPrefab = SwampPrefabVFX.Orb(host, from, to, flight, arcHeight);
        if (sharedPrefab != null) return sharedPrefab;

        var go = new GameObject("Rift_SporeOrb");
        host.StartCoroutine(OrbRoutine(go, from, to, flight, arcHeight));
        return go;
    }

    /// <summary>
    /// Moves the root straight from from to to and adds sin(k·π)·arcHeight to Y. The arc is zero at
    /// both ends and at k 0.5 sits arcHeight above the halfway point. The trail is on the root, so
    /// it follows. A flight of 0 or less skips the loop and destroys the orb at once.
    /// </summary>
    private static IEnumerator OrbRoutine(GameObject go, Vector3 from, Vector3 to, float flight, float arcHeight)
    {
        var core = NewSphere(go.transform, OrbCore, 0.9f);
        var aura = NewSphere(go.transform, OrbAura, 1.6f);
        // Trail: green at the orb, fading out into purple.
        var trail = go.AddComponent<TrailRenderer>();
        trail.time = 0.5f; trail.startWidth = 0.7f; trail.endWidth = 0f;
        var trailMat = Track(go, NewMaterial(Color.white)); trail.material = trailMat;
        trail.startColor = new Color(0.55f, 0.95f, 0.4f, 0.8f);
        trail.endColor = new Color(0.5f, 0.2f, 0.85f, 0f);

        go.transform.position = from;
        float t = 0;
        while (t < flight && go != null)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / flight);
            var p = Vector3.Lerp(from, to, k);
            p.y += Mathf.Sin(k * Mathf.PI) * arcHeight;
            go.transform.position = p;
            // Aura scale pulses ±15% around 1.6.
            float pulse = 1f + (0.15f * Mathf.Sin(t * 14f));
            aura.transform.localScale = Vector3.one * 1.6f * pulse;
            yield return null;
        }
        if (go != null) Object.Destroy(go);
    }

    /// <summary>
    /// DestroyImmediate removes the primitive's collider at once rather than at frame end. size is
    /// the sphere's diameter, since the primitive is 1 unit across.
    /// </summary>
    private static GameObject NewSphere(Transform parent, Color color, float size)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        var col = go.GetComponent<Collider>();
        if (col != null) Object.DestroyImmediate(col);
        go.transform.SetParent(parent, false);
        go.transform.localScale = Vector3.one * size;
        var r = go.GetComponent<Renderer>();
        r.material = Track(parent.gameObject, NewMaterial(color));
        return go;
    }

    // The landing mark: the prefab marker if there is one, else a procedural ground burst at the landing point.
    internal static GameObject CreateMarker(MonoBehaviour host, Vector3 pos, float radius, float flight, Color color, Color flash)
    {
        var sharedPrefab = SwampPrefabVFX.Marker(host, pos, radius, flight);
        if (sharedPrefab != null) return sharedPrefab;

        // The fallback passes flight as the ground burst's last argument.
        return ProceduralVFX.CreateGroundBurst(host, pos, radius, color, flash, flight);
    }

    // The ground of the Spore Cloud on arrival: two rings expand from startRadius to endRadius over `ringDuration`, and a purple
    // cloud disc grows and fades over 2 s. No damage of its own.
    internal static GameObject CreateSporeBurst(MonoBehaviour host, Vector3 center, float startRadius, float endRadius, float ringDuration)
    {
        if (host == null) return null;
        var sharedPrefab = SwampPrefabVFX.Impact(host, center, startRadius, endRadius, ringDuration);
        if (sharedPrefab != null) return sharedPrefab;

        var go = new GameObject("Rift_SporeBurst");
        host.StartCoroutine(SporeBurstRoutine(go, center, startRadius, endRadius, ringDuration));
        return go;
    }

    /// <summary>
    /// Runs a fixed 2 s regardless of ringDuration. Both rings are opaque while t &lt; ringDuration
    /// and invisible after. For start 2, end 10 and ringDuration 1, at t 0.5 the outer ring is at 6
    /// and the inner at 4.8. The inner ring never drops below 0.1.
    /// </summary>
    private static IEnumerator SporeBurstRoutine(GameObject go, Vector3 center, float startRadius, float endRadius, float ringDuration)
    {
        var ring = NewRing(go.transform, 0.9f);
        var innerRing = NewRing(go.transform, 0.5f);
        var cloud = NewDisc(go.transform, "cloud", new Color(0.55f, 0.35f, 0.75f, 0.4f), center + (Vector3.up * 0.15f));
        var cloudMat = cloud.GetComponent<MeshRenderer>().material;

        float t = 0;
        while (t < 2f && go != null)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / ringDuration);
            float r = Mathf.Lerp(startRadius, endRadius, k);
            float alpha = t < ringDuration ? 1f : 0f;
            SetRing(ring, center, r, 0.2f, new Color(0.5f, 1f, 0.4f, alpha));
            SetRing(innerRing, center, Mathf.Max(0.1f, r - 1.2f), 0.2f, new Color(0.7f, 0.3f, 0.95f, alpha * 0.8f));
            // The cloud grows over the whole 2 s while fading out.
            float cr = Mathf.Lerp(startRadius, endRadius * 0.9f, Mathf.Clamp01(t / 2f));
            cloud.transform.localScale = new Vector3(cr, 1f, cr);
            // Alpha falls linearly from 0.4 to 0 at 2 s, while the cloud radius runs from
            // startRadius to 90% of endRadius, 2 to 9 in the example.
            cloudMat.color = new Color(0.55f, 0.4f, 0.75f, 0.4f * (1f - (t / 2f)));
            yield return null;
        }
        if (go != null) Object.Destroy(go);
    }

    /// <summary>
    /// An empty component, used only as the dust-ring host in SpikeBurstRoutine.
    /// </summary>
    private class DustHost : MonoBehaviour
    {
    }
}
