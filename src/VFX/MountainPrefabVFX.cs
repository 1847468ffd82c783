/*
 * Builds frost and quake visual effects by instantiating named prefabs, mostly from MountainBundle
 * with shock rings from MeadowsBundle, then resizing their child quads and particle emitters to a
 * requested radius. Fades, expansions and delayed cleanup run as coroutines started on a
 * caller-supplied MonoBehaviour host. Builders that need a host return the spawned object
 * unanimated when host is null, and every coroutine checks its root for null each step so that it
 * ends once the root is destroyed. Several effects parent their parts under one root, so a single
 * Destroy removes the whole group.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Rift.VFX;

internal static class MountainPrefabVFX
{
    /// <summary>
    /// Shader property IDs are resolved once and shared by every material this class touches.
    /// </summary>
    private static readonly int Color_ = Shader.PropertyToID("_Color");

    /// <summary>
    /// Fall speed in world units per second, used to turn drop height into fall time.
    /// </summary>
    private const float IcicleSpeed = 28f;

    private static readonly int Intensity_ = Shader.PropertyToID("_Intensity");
    private static readonly int Radius_ = Shader.PropertyToID("_Radius");
    private static readonly int Width_ = Shader.PropertyToID("_Width");
    private static readonly int Tail_ = Shader.PropertyToID("_Tail");
    private static readonly int Jag_ = Shader.PropertyToID("_Jag");
    private static readonly Color ShockIce = new(0.55f, 0.88f, 1f, 1f);

    /// <summary>
    /// Instantiates a MeadowsBundle prefab under parent and tints its Ring material with ShockIce.
    /// go is assigned before the material lookup, so the caller receives the object even when null
    /// is returned for a missing Ring renderer. Width, Tail and Jag are only written when the
    /// shader has them. Radius starts at 0.1 so that the caller's coroutine can grow it.
    /// </summary>
    private static Material MeadowsShock(string prefabName, Vector3 pos, Transform parent, out GameObject go)
    {
        go = null;
        var prefab = MeadowsBundle.Get(prefabName);
        if (prefab == null)
            return null;
        go = Object.Instantiate(prefab, pos, Quaternion.identity, parent);
        var shock = Mat(go, "Ring");
        if (shock == null)
            return null;
        shock.SetColor(Color_, ShockIce);
        shock.SetFloat(Intensity_, 2.4f);
        if (shock.HasProperty(Width_))
            shock.SetFloat(Width_, 2.6f);
        if (shock.HasProperty(Tail_))
            shock.SetFloat(Tail_, 11f);
        if (shock.HasProperty(Jag_))
            shock.SetFloat(Jag_, 0.65f);
        shock.SetFloat(Radius_, 0.1f);
        return shock;
    }

    /// <summary>
    /// The null-conditional skips the shake when no camera instance exists.
    /// </summary>
    private static void Shake(Vector3 pos, float strength) =>
        GameCamera.instance?.AddShake(pos, 40f, strength, false);

    private static Transform Child(GameObject go, string name) => go.transform.Find(name);

    /// <summary>
    /// Quads are sized by diameter, so radius 3 gives a local scale of (6, 6, 1). A missing child
    /// is ignored.
    /// </summary>
    private static void QuadRadius(GameObject go, string child, float radius)
    {
        var t = Child(go, child);
        if (t != null)
            t.localScale = new Vector3(radius * 2f, radius * 2f, 1f);
    }

    /// <summary>
    /// The shape module is a Unity struct wrapper, so writing radius through the local copy still
    /// changes the live particle system.
    /// </summary>
    private static void ShapeRadius(GameObject go, string child, float radius)
    {
        var t = Child(go, child);
        var ps = t != null ? t.GetComponent<ParticleSystem>() : null;
        if (ps == null)
            return;
        var shape = ps.shape;
        shape.radius = radius;
    }

    /// <summary>
    /// Returns null if the child or its renderer is missing. Callers pass that null on to SetAlpha,
    /// which ignores it.
    /// </summary>
    internal static Material Mat(GameObject root, string child)
    {
        var t = Child(root, child);
        var renderer = t != null ? t.GetComponent<Renderer>() : null;
        return renderer != null ? SwampMaterialTrack.Instance(root, renderer) : null;
    }

    /// <summary>
    /// Keeps the RGB of _Color and replaces only alpha. A negative intensity, the default, leaves
    /// _Intensity untouched.
    /// </summary>
    internal static void SetAlpha(Material m, float a, float intensity = -1f)
    {
        if (m == null)
            return;
        var c = m.GetColor(Color_);
        c.a = a;
        m.SetColor(Color_, c);
        if (intensity >= 0f)
            m.SetFloat(Intensity_, intensity);
    }

    /// <summary>
    /// Spawns without a parent and names the object after the prefab, e.g. "Rift_FrostSigil"
    /// becomes "Rift_FrostSigilVfx".
    /// </summary>
    private static GameObject Spawn(string prefabName, Vector3 pos)
    {
        var prefab = MountainBundle.Get(prefabName);
        if (prefab == null)
            return null;
        var go = Object.Instantiate(prefab, pos, Quaternion.identity);
        go.name = prefabName + "Vfx";
        return go;
    }

    internal static GameObject Disc(Vector3 pos, float radius)
    {
        var go = Spawn("Rift_FrostSigil", pos);
        if (go == null)
            return null;
        QuadRadius(go, "Fill", radius);
        QuadRadius(go, "Rune", radius);
        QuadRadius(go, "Ground", radius);
        // Snow is pulled in to 95% of the radius so that flakes stay inside the drawn circle.
        ShapeRadius(go, "Snow", radius * 0.95f);
        return go;
    }

    internal static GameObject Fall(MonoBehaviour host, Vector3 sky, float groundY, float radius)
    {
        var go = Spawn("Rift_IcicleFall", sky);
        if (go == null || host == null)
            return go;
        // A drop of 28 units gives 1 second. The 0.05 floor keeps the time positive when sky is at
        // or below groundY.
        var fallTime = Mathf.Max(0.05f, (sky.y - groundY) / IcicleSpeed);
        ShapeRadius(go, "Icicles", radius * 0.9f);
        ShapeRadius(go, "Sparkle", radius * 0.9f);
        var icicles = Child(go, "Icicles");
        if (icicles != null)
        {
            // Icicle lifetime matches the fall time, so the particles die as the impact appears.
            var main = icicles.GetComponent<ParticleSystem>().main;
            main.startLifetime = fallTime;
        }
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            ps.Play(true);
        // The impact point keeps the sky x and z and takes the ground height.
        host.StartCoroutine(FallRoutine(go, new Vector3(sky.x, groundY, sky.z), radius, fallTime));
        return go;
    }

    /// <summary>
    /// Waits out the fall, then spawns the impact under go so that both share one lifetime. The
    /// flash diameter grows from 1.2 × radius to 2.4 × radius while its alpha drops from 1 to 0
    /// over 0.5 s. After another 1.8 s the root and impact are destroyed, so the total life is
    /// about fallTime + 2.3 s.
    /// </summary>
    private static IEnumerator FallRoutine(GameObject go, Vector3 ground, float radius, float fallTime)
    {
        yield return new WaitForSeconds(fallTime);
        if (go == null)
            yield break;
        var impactPrefab = MountainBundle.Get("Rift_FrostImpact");
        if (impactPrefab != null)
        {
            var impact = Object.Instantiate(impactPrefab, ground, Quaternion.identity, go.transform);
            ShapeRadius(impact, "Snow", radius * 0.8f);
            ShapeRadius(impact, "Shards", radius * 0.6f);
            ShapeRadius(impact, "Sparks", radius * 0.6f);
            foreach (var ps in impact.GetComponentsInChildren<ParticleSystem>(true))
                ps.Play(true);
            var flash = Mat(impact, "Flash");
            var flashT = Child(impact, "Flash");
            for (var t = 0f; t < 0.5f && go != null; t += Time.deltaTime)
            {
                var k = t / 0.5f;
                if (flashT != null)
                    flashT.localScale = new Vector3(radius * 2f * (0.6f + 0.6f * k), radius * 2f * (0.6f + 0.6f * k), 1f);
                SetAlpha(flash, 1f - k);
                yield return null;
            }
        }
        yield return new WaitForSeconds(1.8f);
        if (go != null)
            Object.Destroy(go);
    }

    internal static GameObject Orb(Vector3 pos)
    {
        var go = Spawn("Rift_FrostSeeker", pos);
        if (go == null)
            return null;
        var core = Child(go, "Core");
        // Spin rotates only the Core child, leaving the rest of the orb unrotated.
        if (core != null)
            core.gameObject.AddComponent<Spin>();
        return go;
    }

    internal static GameObject Pop(Vector3 pos)
    {
        var go = Spawn("Rift_SeekerPop", pos);
        if (go == null)
            return null;
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            ps.Play(true);
        // Self-destructs after 1.6 s, so callers need not clean up.
        Object.Destroy(go, 1.6f);
        return go;
    }

    /// <summary>
    /// Layers an expanding quake ring, an icy shock ring, a landing slam and a camera shake at pos.
    /// The shock and slam are parented under go, with world position kept, so destroying the ring
    /// after QuakeRoutine finishes also removes them.
    /// </summary>
    internal static GameObject QuakeRing(MonoBehaviour host, Vector3 pos, float endRadius, float duration)
    {
        var go = Spawn("Rift_QuakeRing", pos);
        if (go == null || host == null)
            return go;
        host.StartCoroutine(QuakeRoutine(go, endRadius, duration, dustScale: 1.6f));
        var shock = MeadowsShock("Rift_ShockGround", pos, go.transform, out var root);
        if (shock != null)
            host.StartCoroutine(ShockRoutine(host, go, shock, pos, endRadius, duration));
        var slam = Slam(host, pos);
        if (slam != null)
            slam.transform.SetParent(go.transform, true);
        Shake(pos, 1.2f);
        return go;
    }

    /// <summary>
    /// The radius grows as endRadius × k², slow at first and then faster: with endRadius 20 it is 5
    /// at k = 0.5. Alpha holds at 1 until k = 0.85 and then falls linearly, e.g. to 0.5 at k =
    /// 0.925. A short impact ring then widens from 0.9 to 1.1 × endRadius while fading over 0.35 s.
    /// </summary>
    private static IEnumerator ShockRoutine(MonoBehaviour host, GameObject go, Material shock, Vector3 pos, float endRadius, float duration)
    {
        for (var t = 0f; t < duration && go != null; t += Time.deltaTime)
        {
            var k = t / duration;
            shock.SetFloat(Radius_, Mathf.Max(0.1f, endRadius * k * k));
            SetAlpha(shock, k < 0.85f ? 1f : (1f - k) / 0.15f);
            yield return null;
        }
        if (go == null)
            yield break;
        SetAlpha(shock, 0f);
        var flash = MeadowsShock("Rift_ShockImpact", pos, go.transform, out var flashGo);
        if (flash == null)
            yield break;
        for (var t = 0f; t < 0.35f && go != null && flashGo != null; t += Time.deltaTime)
        {
            var k = t / 0.35f;
            flash.SetFloat(Radius_, Mathf.Lerp(endRadius * 0.9f, endRadius * 1.1f, k));
            SetAlpha(flash, 1f - k);
            yield return null;
        }
    }

    /// <summary>
    /// The warning floor is centred on arenaCenter and sized to floorRadius, while preview pulses
    /// and charge bursts come from origin. Charge bursts only run when previewRadius is positive.
    /// </summary>
    internal static GameObject QuakeWarning(MonoBehaviour host, Vector3 origin, Vector3 arenaCenter, float floorRadius, float previewRadius, float warning)
    {
        var go = Spawn("Rift_PillarWarn", arenaCenter);
        if (go == null || host == null)
            return go;
        QuadRadius(go, "Crack", floorRadius);
        ShapeRadius(go, "Rise", floorRadius);
        host.StartCoroutine(QuakeWarningRoutine(host, go, origin, floorRadius, previewRadius, warning));
        if (previewRadius > 0f)
        {
            var chargePrefab = MeadowsBundle.Get("Rift_ShockCharge");
            if (chargePrefab != null)
                host.StartCoroutine(ChargeRoutine(go, chargePrefab, origin, warning));
        }
        return go;
    }

    private static IEnumerator QuakeWarningRoutine(MonoBehaviour host, GameObject floor, Vector3 origin, float floorRadius, float previewRadius, float warning)
    {
        var crack = Mat(floor, "Crack");
        var riseT = Child(floor, "Rise");
        var rise = riseT != null ? riseT.GetComponent<ParticleSystem>() : null;
        // Emission scales with floor area and is capped at 900. Radius 40 gives 240, and the cap
        // is reached at a radius of about 77.5.
        SetRate(rise, Mathf.Min(900f, floorRadius * floorRadius * 0.15f));
        var nextPulse = 0f;
        for (var t = 0f; t < warning && floor != null; t += Time.deltaTime)
        {
            // The 0.1 floor avoids dividing by zero or by a tiny warning time.
            var k = t / Mathf.Max(0.1f, warning);
            // The blink speeds up from 5 to 18 radians per second as the warning runs out.
            var blink = 0.5f + 0.5f * Mathf.Sin(t * Mathf.Lerp(5f, 18f, k));
            // The base alpha climbs from 0.25 to 0.8, and the blink scales it between 60% and
            // 100%.
            SetAlpha(crack, Mathf.Lerp(0.25f, 0.8f, k) * (0.6f + 0.4f * blink));
            if (previewRadius > 0f && t >= nextPulse)
            {
                // Pulses start at t = 0 and advance in fixed 0.9 s steps, so after a long frame
                // the pulses catch up, one per frame.
                nextPulse += 0.9f;
                var pulse = Spawn("Rift_QuakeRing", origin);
                if (pulse != null)
                {
                    pulse.transform.SetParent(floor.transform, true);
                    // Each 1.44 s pulse outlives the 0.9 s interval, so successive faint rings
                    // (alpha 0.35, quarter dust) overlap. Parenting to floor removes them with it.
                    host.StartCoroutine(QuakeRoutine(pulse, previewRadius, 1.44f, 0.35f, dustScale: 0.25f));
                }
            }
            yield return null;
        }
        if (floor == null)
            yield break;
        if (rise != null)
            rise.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        SetAlpha(crack, 0.9f);
        // The 1.5 s delay lets rising particles already emitted finish before the floor is
        // removed.
        Object.Destroy(floor, 1.5f);
    }

    /// <summary>
    /// Spawns a charge every 1.2 s while t is below warning. A warning of 3 gives charges at 0, 1.2
    /// and 2.4 s, and each lives 1.6 s.
    /// </summary>
    private static IEnumerator ChargeRoutine(GameObject parent, GameObject chargePrefab, Vector3 origin, float warning)
    {
        for (var t = 0f; t < warning && parent != null; t += 1.2f)
        {
            var charge = Object.Instantiate(chargePrefab, origin, Quaternion.identity, parent.transform);
            Object.Destroy(charge, 1.6f);
            yield return new WaitForSeconds(1.2f);
        }
    }

    private static void SetRate(ParticleSystem ps, float rate)
    {
        if (ps == null)
            return;
        var emission = ps.emission;
        emission.rateOverTime = rate;
    }

    /// <summary>
    /// The ring and dust radius follows endRadius × k² with a 0.3 floor. Dust emission rises from
    /// 60 to 260 per second times dustScale. Ring alpha holds until k = 0.8 and then fades: with
    /// endRadius 10 at k = 0.9, the radius is 8.1 and the alpha is half of alpha. Afterwards dust
    /// stops emitting and the root is destroyed 1.3 s later, letting live particles fade.
    /// </summary>
    private static IEnumerator QuakeRoutine(GameObject go, float endRadius, float duration, float alpha = 1f, float dustScale = 1f)
    {
        var ring = Mat(go, "Ring");
        var dustT = Child(go, "Dust");
        var dust = dustT != null ? dustT.GetComponent<ParticleSystem>() : null;
        for (var t = 0f; t < duration && go != null; t += Time.deltaTime)
        {
            var k = t / duration;
            var r = Mathf.Max(0.3f, endRadius * k * k);
            QuadRadius(go, "Ring", r);
            ShapeRadius(go, "Dust", r);
            if (dust != null)
            {
                var emission = dust.emission;
                emission.rateOverTime = Mathf.Lerp(60f, 260f, k) * dustScale;
            }
            SetAlpha(ring, k < 0.8f ? alpha : alpha * (1f - k) / 0.2f);
            yield return null;
        }
        if (go == null)
            yield break;
        if (dust != null)
            dust.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        SetAlpha(ring, 0f);
        Object.Destroy(go, 1.3f);
    }

    internal static GameObject Slam(MonoBehaviour host, Vector3 pos)
    {
        var go = Spawn("Rift_LandSlam", pos);
        if (go == null || host == null)
            return go;
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            ps.Play(true);
        // The crack fades from 0.85 to 0 over 2.2 s, and the destroy then takes the shock ring
        // child with it.
        host.StartCoroutine(FadeAndDestroy(go, Mat(go, "Crack"), 0.85f, 2.2f));
        var shock = MeadowsShock("Rift_ShockImpact", pos, go.transform, out var root);
        if (shock != null)
            host.StartCoroutine(SlamRingRoutine(go, shock));
        return go;
    }

    /// <summary>
    /// The ring widens from 2 to 14 in 0.5 s with alpha 1 − k², so it is still 0.75 at halfway and
    /// drops fast near the end.
    /// </summary>
    private static IEnumerator SlamRingRoutine(GameObject go, Material ring)
    {
        for (var t = 0f; t < 0.5f && go != null; t += Time.deltaTime)
        {
            var k = t / 0.5f;
            ring.SetFloat(Radius_, Mathf.Lerp(2f, 14f, k));
            SetAlpha(ring, 1f - k * k);
            yield return null;
        }
        if (go != null)
            SetAlpha(ring, 0f);
    }

    /// <summary>
    /// Fades linearly from startAlpha to 0 before destroying. A null m only skips the fading.
    /// </summary>
    private static IEnumerator FadeAndDestroy(GameObject go, Material m, float startAlpha, float seconds)
    {
        for (var t = 0f; t < seconds && go != null; t += Time.deltaTime)
        {
            SetAlpha(m, startAlpha * (1f - t / seconds));
            yield return null;
        }
        if (go != null)
            Object.Destroy(go);
    }

    /// <summary>
    /// The crack is drawn 10% wider than the pillar radius. No coroutine is started, so the caller
    /// owns this object's lifetime.
    /// </summary>
    internal static GameObject PillarWarn(Vector3 floorPos, float radius)
    {
        var go = Spawn("Rift_PillarWarn", floorPos);
        if (go == null)
            return null;
        QuadRadius(go, "Crack", radius * 1.1f);
        ShapeRadius(go, "Rise", radius);
        return go;
    }

    internal static GameObject Pillar(float radius, float height)
    {
        // Spawned at the world origin, so the caller must position it.
        var go = Spawn("Rift_IcePillar", Vector3.zero);
        if (go == null)
            return null;
        var rock = Child(go, "Rock");
        if (rock != null)
            rock.localScale = new Vector3(radius, height, radius);
        ShapeRadius(go, "Mist", radius * 1.15f);
        return go;
    }

    /// <summary>
    /// A small fixed-size frost marker at the target's feet. The crack is 1.3 in radius and the
    /// flash is 2.6 across. It fades from 0.95 over seconds + 0.6 and is then destroyed with the
    /// impact under it.
    /// </summary>
    internal static GameObject Frozen(MonoBehaviour host, Vector3 feet, float seconds)
    {
        var go = Spawn("Rift_PillarWarn", feet);
        if (go == null || host == null)
            return go;
        QuadRadius(go, "Crack", 1.3f);
        ShapeRadius(go, "Rise", 0.7f);
        var impactPrefab = MountainBundle.Get("Rift_FrostImpact");
        if (impactPrefab != null)
        {
            var impact = Object.Instantiate(impactPrefab, feet, Quaternion.identity, go.transform);
            ShapeRadius(impact, "Snow", 0.8f);
            ShapeRadius(impact, "Shards", 0.6f);
            ShapeRadius(impact, "Sparks", 0.6f);
            var flash = Child(impact, "Flash");
            if (flash != null)
                flash.localScale = new Vector3(2.6f, 2.6f, 1f);
            foreach (var ps in impact.GetComponentsInChildren<ParticleSystem>(true))
                ps.Play(true);
        }
        host.StartCoroutine(FadeAndDestroy(go, Mat(go, "Crack"), 0.95f, seconds + 0.6f));
        return go;
    }

    /// <summary>
    /// Turns its object 160 degrees per second about world up, scaled by frame time.
    /// </summary>
    private class Spin : MonoBehaviour
    {
        private void LateUpdate() => transform.Rotate(0f, 160f * Time.deltaTime, 0f, Space.World);
    }
}
