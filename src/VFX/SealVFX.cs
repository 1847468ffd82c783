/*
 * Drives the seal encounter visuals from numbered events. Event dispatches on a type code to
 * create a seal, light it, set the shared charge progress, play success or failure, toggle a boss
 * shield, or clear everything. Live seals are kept by id in a static dictionary, and the beam,
 * progress value and shield are static too, so every call shares one set of state. Each builder
 * first asks SealPrefabVFX for a prefab version and builds primitives, line renderers and runtime
 * materials itself when that returns null. Per-frame animation runs in the SealView and
 * ShieldPulse components, and sounds go through SealAudio with ProceduralAudio as fallback.
 */
using System.Collections.Generic;
using Rift.Arena;
using UnityEngine;
using UnityEngine.Rendering;

namespace Rift.VFX;

internal static class SealVFX
{
    /// <summary>
    /// Per-seal animator. Each frame LateUpdate reads Lit, Radius and the progress given through
    /// SetProgress. With PrefabMode set it tints the supplied prefab materials; otherwise it
    /// recolors the primitive renderers it was handed.
    /// </summary>
    class SealView : MonoBehaviour
    {
        internal Color Color; internal float Radius; internal bool Lit;
        internal Renderer Fill, Pillar; internal Transform Progress; internal LineRenderer Ring;
        internal bool PrefabMode; internal Material FillMat, RuneMat, ProgressMat, PillarMat; internal Transform ProgressT, RuneT; float _progress;
        internal void SetProgress(float p) => _progress = p;
        void LateUpdate()
        {
            // pulse swings between 0 and 1, and a lit seal cycles faster, at 6 rad/s against 2.5.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * (Lit ? 6f : 2.5f));
            if (PrefabMode)
            {
                SealPrefabVFX.SetAlpha(FillMat, Lit ? Mathf.Lerp(0.45f, 0.7f, pulse) : Mathf.Lerp(0.2f, 0.32f, pulse));
                SealPrefabVFX.SetAlpha(RuneMat, 1f, Lit ? Mathf.Lerp(1.4f, 2.2f, pulse) : 0.85f);
                SealPrefabVFX.SetAlpha(PillarMat, Lit ? Mathf.Lerp(0.4f, 0.6f, pulse) : 0.18f);
                SealPrefabVFX.SetAlpha(ProgressMat, _progress > 0.001f ? 0.85f : 0f);
                // Scale is clamped to at least 1% so the progress disc never collapses to zero.
                // With radius 3 and progress 0.5 it spans 3 units across.
                if (ProgressT != null) ProgressT.localScale = new Vector3(Radius * 2f * Mathf.Max(0.01f, _progress), Radius * 2f * Mathf.Max(0.01f, _progress), 1f);
                // X stays at 90 degrees while the rune spins about Y at 45 degrees per second when
                // lit and 12 otherwise.
                if (RuneT != null) RuneT.localEulerAngles = new Vector3(90f, Time.time * (Lit ? 45f : 12f), 0f);
            }
            else
            {
                float a = Lit ? Mathf.Lerp(0.35f, 0.6f, pulse) : Mathf.Lerp(0.12f, 0.25f, pulse);
                // Reading Renderer.material gives this renderer its own material instance, which
                // OnDestroy later destroys. Only alpha varies; the RGB stays the seal color.
                if (Fill != null) Fill.material.color = new Color(Color.r, Color.g, Color.b, a);
                if (Pillar != null) Pillar.material.color = new Color(Color.r, Color.g, Color.b, Lit ? Mathf.Lerp(0.2f, 0.4f, pulse) : 0.1f);
                if (Ring != null) Ring.endColor = Ring.startColor = new Color(Color.r, Color.g, Color.b, Lit ? 1f : 0.55f);
                // Unlike the prefab branch there is no minimum, so progress 0 flattens the disc to
                // nothing. The cylinder primitive is 1 unit wide, hence Radius * 2 for full size.
                if (Progress != null) Progress.localScale = new Vector3(Radius * 2f * _progress, 0.02f, Radius * 2f * _progress);
            }
        }
        void OnDestroy()
        {
            // In prefab mode this component created no materials, so it destroys none.
            if (PrefabMode) return;
            if (Fill != null) Destroy(Fill.material);
            if (Pillar != null) Destroy(Pillar.material);
            if (Progress != null) Destroy(Progress.GetComponent<Renderer>().material);
        }
    }
    static readonly Color Sun = new Color(1f, 0.82f, 0.30f, 1f);
    static readonly Color Moon = new Color(0.62f, 0.82f, 1f, 1f);
    /// <summary>
    /// Seals by id. Only ids 0 and 1 feed the beam and the charge position, and id 0 gets the Sun
    /// color.
    /// </summary>
    static readonly Dictionary<int, SealView> Seals = new Dictionary<int, SealView>();
    /// <summary>
    /// _beamPrefab records whether _beam came from SealPrefabVFX.Beam, which decides how UpdateBeam
    /// drives it.
    /// </summary>
    static GameObject _shield, _beam; static bool _beamPrefab;
    static float _progress;
    static Material _lineMat, _shieldMat;
    static readonly Color ShieldColor = new Color(0.55f, 0.85f, 1f, 0.22f);

    /// <summary>
    /// The type codes are: 0 creates a seal at pos with radius f, 1 sets lit when f &gt; 0.5, 2
    /// sets charge progress f, 3 is success at pos, 4 is fail, 5 turns the shield on when f &gt;
    /// 0.5, and 6 clears all. Only 0 and 3 return an object; unknown codes and a null host return
    /// null.
    /// </summary>
    internal static GameObject Event(MonoBehaviour host, int id, int type, Vector3 pos, float f)
    {
        if (host == null) return null;
        switch (type)
        {
            case 0:
                return CreateSeal(id, pos, f);
            case 1:
                if (Seals.TryGetValue(id, out var v) && v != null)
                {
                    bool lit = f > 0.5f;
                    // One-shot at the changing edge
                    // 변화하는 경계에서만 1회 재생
                    if (lit && !v.Lit) Audio.SealAudio.PlayLight(v.transform.position);
                    v.Lit = lit;
                }
                return null;
            case 2:
                // The stored progress is compared before it is overwritten below. As a result,
                // charge audio starts only when progress rises above 0.001 and stops only when it
                // falls back, and repeated values change nothing.
                if (f > 0.001f && _progress <= 0.001f) Audio.SealAudio.StartCharge(ChargePos());
                else if (f <= 0.001f && _progress > 0.001f) Audio.SealAudio.StopCharge();
                _progress = f;
                UpdateBeam();
                return null;
            case 3:
                return Succeed(host, pos);
            case 4:
                return Fail(host);
            case 5:
                SetShield(pos, f > 0.5f);
                return null;
            case 6:
                ClearAll();
                return null;
        }
        return null;
    }
    /// <summary>
    /// Returns the midpoint of seals 0 and 1 when both exist, else the local player's position,
    /// else the world origin.
    /// </summary>
    static Vector3 ChargePos()
    {
        if (Seals.TryGetValue(0, out var a) && Seals.TryGetValue(1, out var b)
            && a != null && b != null)
            return (a.transform.position + b.transform.position) * 0.5f;
        return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
    }

    /// <summary>
    /// Distance is horizontal only: a player 3 m east, 4 m north and 50 m above pos counts as 5 m
    /// away.
    /// </summary>
    static bool NearLocal(Vector3 pos, float range)
    {
        var p = Player.m_localPlayer; if (p == null) return false;
        Vector3 d = p.transform.position - pos;
        return new Vector2(d.x, d.z).magnitude <= range;
    }
    /// <summary>
    /// Shows centered HUD text from RiftSealTexts, but only to a local player within 140 m
    /// horizontally of pos.
    /// </summary>
    static void Message(string key, Vector3 pos)
    {
        if (Player.m_localPlayer != null && NearLocal(pos, 140f))
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, Util.RiftSealTexts.Get(key));
    }

    /// <summary>
    /// Replaces any seal already stored under id, grounds the position, then builds either a prefab
    /// seal or a primitive one. Both paths register the view in Seals, play the appear sound and
    /// schedule destruction after 60 seconds.
    /// </summary>
    static GameObject CreateSeal(int id, Vector3 pos, float radius)
    {
        if (Seals.TryGetValue(id, out var old) && old != null) UnityEngine.Object.Destroy(old.gameObject);
        Color c = id == 0 ? Sun : Moon;
        Vector3 ground = GroundPoint(pos);
        var prefabRoot = SealPrefabVFX.Seal(id == 0, ground, radius,
            out var fillMat, out var runeMat, out var progressMat, out var pillarMat,
            out var progressT, out var runeT);
        if (prefabRoot != null)
        {
            var pview = prefabRoot.AddComponent<SealView>();
            pview.Color = c; pview.Radius = radius; pview.PrefabMode = true;
            pview.FillMat = fillMat; pview.RuneMat = runeMat; pview.ProgressMat = progressMat; pview.PillarMat = pillarMat;
            pview.ProgressT = progressT; pview.RuneT = runeT;
            Seals[id] = pview;
            // If SealAudio.PlayAppear returns false, the procedural warning sound plays instead.
            if (!Audio.SealAudio.PlayAppear(ground))
                Audio.ProceduralAudio.PlayLayeredWarningSfx(ground);
            // Only id 0 posts the appear message, so creating both seals shows it once.
            if (id == 0) Message("rift_seal_appear", ground);
            UnityEngine.Object.Destroy(prefabRoot, 60f);
            return prefabRoot;
        }
        var root = new GameObject("Rift_Seal" + id);
        root.transform.position = ground;
        // Cylinder primitives are 1 unit wide and 2 tall. Scale radius * 2 therefore gives a disc
        // of the seal's radius, and Y 0.02 gives a 0.04-unit slab. Fill at 0.06, progress at 0.09
        // and ring at 0.12 stack in that order. The pillar, scaled 6 and centred at 6, spans 0 to
        // 12 above the ground.
        var fill = Cyl(root.transform, "Fill", new Vector3(0f, 0.06f, 0f),
            new Vector3(radius * 2f, 0.02f, radius * 2f), Alpha(c, 0.25f));
        var prog = Cyl(root.transform, "Progress", new Vector3(0f, 0.09f, 0f),
            new Vector3(0.01f, 0.02f, 0.01f), Alpha(c, 0.7f));
        // The pillar must grow upward from the ground.
        // 기둥은 지면에서 위로 치솟아야 한다.
        var pillar = Cyl(root.transform, "Pillar", new Vector3(0f, 6f, 0f),
            new Vector3(radius * 0.5f, 6f, radius * 0.5f), Alpha(c, 0.12f));
        var ring = Ring(root.transform, radius, c);
        // PrefabMode stays false here, so LateUpdate drives these renderers directly.
        var view = root.AddComponent<SealView>();
        view.Color = c; view.Radius = radius;
        view.Fill = fill.GetComponent<Renderer>();
        view.Progress = prog.transform;
        view.Pillar = pillar.GetComponent<Renderer>();
        view.Ring = ring;
        Seals[id] = view;
        if (!Audio.SealAudio.PlayAppear(ground))
            Audio.ProceduralAudio.PlayLayeredWarningSfx(ground);
        if (id == 0) Message("rift_seal_appear", ground);
        UnityEngine.Object.Destroy(root, 60f);
        return root;
    }
    // Prefer the actual mesh, not the center plane of a flat arena.
    // 평평한 아레나의 중앙 평면이 아니라 실제 메시를 우선한다.
    static Vector3 GroundPoint(Vector3 pos)
    {
        // Casts from 5 m above pos straight down for 30 m, so ground between 5 m above and 25 m
        // below pos is found.
        if (Physics.Raycast(pos + Vector3.up * 5f, Vector3.down, out var hit, 30f,
            LayerMask.GetMask("Default", "static_solid", "piece", "terrain")))
            return hit.point;
        // With no hit, x and z are kept and the height comes from ArenaFloor for the arena that
        // FindArena returns for pos.
        ArenaFloor.TryGetFloorY(pos, Boss.Skills.MountainSkillCommon.FindArena(pos), out float y);
        return new Vector3(pos.x, y, pos.z);
    }

    static Color Alpha(Color c, float a) => new Color(c.r, c.g, c.b, a);
    /// <summary>
    /// Builds a shadowless cylinder child with its own material. The collider is removed so the
    /// visual adds no physics.
    /// </summary>
    static GameObject Cyl(Transform parent, string name, Vector3 localPos, Vector3 scale, Color color)
    {
        var o = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        UnityEngine.Object.Destroy(o.GetComponent<Collider>());
        o.name = name; o.transform.SetParent(parent, false);
        o.transform.localPosition = localPos; o.transform.localScale = scale;
        var mr = o.GetComponent<MeshRenderer>();
        mr.material = NewMat(color);
        mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
        return o;
    }
    static Material NewMat(Color c)
    {
        var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
        return new Material(sh) { color = c };
    }
    /// <summary>
    /// A single white material, created on first use, is shared by every ring and beam line. Its
    /// white color leaves the tint to each line's startColor and endColor.
    /// </summary>
    static Material LineMat() => _lineMat != null ? _lineMat : (_lineMat = NewMat(Color.white));
    /// <summary>
    /// Draws a closed 48-point circle in the seal's local space, so it moves with the root. At
    /// radius 3, neighbouring points are about 0.39 m apart.
    /// </summary>
    static LineRenderer Ring(Transform parent, float radius, Color color)
    {
        var go = new GameObject("Ring");
        go.transform.SetParent(parent, false);
        var lr = go.AddComponent<LineRenderer>();
        lr.loop = true; lr.useWorldSpace = false; lr.positionCount = 48;
        lr.startWidth = lr.endWidth = 0.22f; lr.sharedMaterial = LineMat();
        lr.startColor = lr.endColor = color;
        for (int i = 0; i < 48; i++)
        {
            float a = i / 48f * Mathf.PI * 2f;
            lr.SetPosition(i, new Vector3(Mathf.Cos(a) * radius, 0.12f, Mathf.Sin(a) * radius));
        }
        return lr;
    }

    /// <summary>
    /// Needs both seal 0 and seal 1; without them it returns before pushing progress to the views.
    /// Progress at or below 0.001 hides the beam. A prefab beam is tried only when no beam exists.
    /// If that returns null, a two-point line renderer is built instead. Once ClearAll or the
    /// 60-second timer destroys the beam, Unity's null check lets the next call rebuild it.
    /// </summary>
    static void UpdateBeam()
    {
        if (!(Seals.TryGetValue(0, out var a) && Seals.TryGetValue(1, out var b)
              && a != null && b != null)) return;
        foreach (var v in Seals.Values) if (v != null) v.SetProgress(_progress);
        if (_progress <= 0.001f) { if (_beam != null) _beam.SetActive(false); return; }
        if (_beam == null || _beamPrefab)
        {
            if (_beam == null) { _beam = SealPrefabVFX.Beam(); _beamPrefab = _beam != null; if (_beamPrefab) UnityEngine.Object.Destroy(_beam, 60f); }
            if (_beamPrefab)
            {
                _beam.SetActive(true);
                SealPrefabVFX.UpdateBeam(_beam, a.transform.position + Vector3.up * 1.2f,
                    b.transform.position + Vector3.up * 1.2f, _progress);
                return;
            }
        }
        if (_beam == null)
        {
            _beam = new GameObject("Rift_SealBeam");
            var lr0 = _beam.AddComponent<LineRenderer>();
            lr0.positionCount = 2; lr0.useWorldSpace = true; lr0.sharedMaterial = LineMat();
            UnityEngine.Object.Destroy(_beam, 60f);
        }
        _beam.SetActive(true);
        var lr = _beam.GetComponent<LineRenderer>();
        lr.SetPosition(0, a.transform.position + Vector3.up * 1.2f);
        lr.SetPosition(1, b.transform.position + Vector3.up * 1.2f);
        // Width and alpha grow with progress: at 0.5 the line is 0.5 wide and 0.65 opaque. Its
        // color shades from Sun at seal 0 to Moon at seal 1.
        lr.startWidth = lr.endWidth = Mathf.Lerp(0.1f, 0.9f, _progress);
        lr.startColor = Alpha(Sun, Mathf.Lerp(0.3f, 1f, _progress));
        lr.endColor = Alpha(Moon, Mathf.Lerp(0.3f, 1f, _progress));
    }
    /// <summary>
    /// Announces and sounds the success and shakes the camera. It then draws a 0.7-wide line from
    /// each live seal to 2 m above bossPos in that seal's color and fades them over 0.8 s. The
    /// lines are placed in world space before ClearAll(false) destroys the seals, so they outlive
    /// them, and the shield stays.
    /// </summary>
    static GameObject Succeed(MonoBehaviour host, Vector3 bossPos)
    {
        Message("rift_seal_success", bossPos);
        Audio.SealAudio.StopCharge();
        if (!Audio.SealAudio.PlaySuccess(bossPos)) Audio.ProceduralAudio.PlayGroundBurstSfx(bossPos);
        GameCamera.instance?.AddShake(bossPos, 40f, 1.4f, false);
        var go = new GameObject("Rift_SealSuccess");
        foreach (var v in Seals.Values)
        {
            if (v == null) continue;
            var child = new GameObject("Beam");
            child.transform.SetParent(go.transform, false);
            var lr = child.AddComponent<LineRenderer>();
            lr.positionCount = 2; lr.useWorldSpace = true; lr.sharedMaterial = LineMat();
            lr.SetPosition(0, v.transform.position + Vector3.up * 1.2f);
            lr.SetPosition(1, bossPos + Vector3.up * 2f);
            lr.startWidth = lr.endWidth = 0.7f;
            lr.startColor = lr.endColor = Alpha(v.Color, 1f);
        }
        host.StartCoroutine(FadeLines(go, 0.8f));
        var burst = SealPrefabVFX.Success(host, bossPos + Vector3.up * 1f);
        // The prefab burst is reparented under the success root, keeping its world position, so
        // the fade's final Destroy removes it too.
        if (burst != null) burst.transform.SetParent(go.transform, true);
        else ProceduralVFX.CreateExpandingRing(host, bossPos, 0.5f, 9f,
                 Color.white, 0.7f, 1.2f, 0f);
        ClearAll(false);
        return go;
    }
    /// <summary>
    /// Plays a failure effect at each live seal and sums their positions. Only the first seal also
    /// stops the charge loop and plays the fail sound; every seal adds a camera shake. The message
    /// goes to the average position, so seals at x 0 and x 20 put it at x 10. It is skipped when no
    /// seal was alive.
    /// </summary>
    static GameObject Fail(MonoBehaviour host)
    {
        Vector3 avg = Vector3.zero; int n = 0;
        foreach (var v in Seals.Values)
        {
            if (v == null) continue;
            avg += v.transform.position; n++;
            if (SealPrefabVFX.Fail(host, v.transform.position) == null)
                ProceduralVFX.CreateExpandingRing(host, v.transform.position, 0.5f, 7f,
                    new Color(1f, 0.35f, 0.25f, 1f), 0.6f, 0.2f, 0f);
            if (n == 1)
            {
                Audio.SealAudio.StopCharge();
                if (!Audio.SealAudio.PlayFail(v.transform.position)) Audio.ProceduralAudio.PlayGroundBurstSfx(v.transform.position);
            }
            GameCamera.instance?.AddShake(v.transform.position, 40f, 1f, false);
        }
        if (n > 0) Message("rift_seal_fail", avg / n);
        ClearAll(false);
        return null;
    }
    /// <summary>
    /// Snapshots each line's start color once, then scales alpha linearly to zero: with 0.8 s, the
    /// factor is 0.5 after 0.4 s. Both ends take the start color. It stops early if go is destroyed
    /// and destroys go at the end.
    /// </summary>
    static System.Collections.IEnumerator FadeLines(GameObject go, float seconds)
    {
        var lines = go.GetComponentsInChildren<LineRenderer>();
        var colors = new Color[lines.Length];
        for (int i = 0; i < lines.Length; i++)
            colors[i] = lines[i].startColor;
        for (float t = 0f; t < seconds && go != null; t += Time.deltaTime)
        {
            float k = 1f - t / seconds;
            for (int i = 0; i < lines.Length; i++)
                if (lines[i] != null)
                    lines[i].startColor = lines[i].endColor = Alpha(colors[i], k);
            yield return null;
        }
        if (go != null) UnityEngine.Object.Destroy(go);
    }
    /// <summary>
    /// Destroys every seal and the beam, empties the dictionary, resets progress and stops the
    /// charge sound. Success and failure pass false so the boss shield survives; type 6 uses the
    /// default and removes it.
    /// </summary>
    static void ClearAll(bool shield = true)
    {
        foreach (var v in Seals.Values) if (v != null) UnityEngine.Object.Destroy(v.gameObject);
        Seals.Clear();
        if (_beam != null) UnityEngine.Object.Destroy(_beam);
        _beam = null; _beamPrefab = false; _progress = 0f;
        Audio.SealAudio.StopCharge();
        if (shield) SetShield(Vector3.zero, false);
    }

    // Protection is a boss child and a large scale relative to its local space.
    // 보호막은 보스의 하위 객체이며 로컬 공간에 비해 큰 배율이다.
    static void SetShield(Vector3 pos, bool on)
    {
        // Turning off destroys the shield. Turning on while one exists does nothing, so the first
        // shield's boss and size are kept.
        if (!on)
        {
            if (_shield != null) UnityEngine.Object.Destroy(_shield);
            _shield = null; return;
        }
        if (_shield != null) return;
        Boss.BossPhaseController ph = null;
        // Starts at 60, so only a boss strictly closer than 60 m to pos qualifies; with none, no
        // shield is made.
        float best = 60f;
        foreach (var p in Boss.BossPhaseController.Active)
        {
            if (p == null || p.Boss == null) continue;
            float d = Vector3.Distance(p.Boss.transform.position, pos);
            if (d < best) { best = d; ph = p; }
        }
        if (ph == null) return;
        // Bounds start as a 1-unit box at the boss position and grow to cover every enabled,
        // non-trigger collider under the boss.
        Bounds bounds = new Bounds(ph.Boss.transform.position, Vector3.one);
        foreach (var c in ph.Boss.GetComponentsInChildren<Collider>())
            if (c != null && c.enabled && !c.isTrigger) bounds.Encapsulate(c.bounds);
        // Diameter is the largest extent plus 15%, with a floor of 4. A 10 by 6 by 8 box gives
        // 11.5; a 2-unit box gives 4.
        float diameter = Mathf.Max(4f, Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)) * 1.15f);
        _shield = SealPrefabVFX.Shield(ph.Boss.transform, bounds.center, diameter, out var shieldMat);
        if (_shield != null)
        {
            // The prefab material's _Color alpha becomes the pulse base, or 0 when there is no
            // material.
            float a = shieldMat != null ? shieldMat.GetColor("_Color").a : 0f;
            _shield.AddComponent<ShieldPulse>().SetPrefab(shieldMat, a);
            UnityEngine.Object.Destroy(_shield, 90f);
        }
        else
        {
            // The sphere primitive is 1 unit across. For a boss with lossy X scale 2, a diameter
            // of 11.5 becomes local scale 5.75.
            _shield = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            UnityEngine.Object.Destroy(_shield.GetComponent<Collider>()); _shield.name = "Rift_SealShield";
            _shield.transform.SetParent(ph.Boss.transform, true);
            _shield.transform.position = bounds.center;
            // N.B.: Scale back from the world diameter to the parent's lossy scale.
            // N.B.: 세계 지름에서 부모의 lossy 배율을 다시 역산한다.
            _shield.transform.localScale = Vector3.one * diameter / Mathf.Max(0.01f, ph.Boss.transform.lossyScale.x);
            var mr = _shield.GetComponent<MeshRenderer>();
            // The fallback material is kept in _shieldMat and handed to ShieldPulse, whose
            // OnDestroy frees it.
            _shieldMat = NewMat(ShieldColor);
            mr.material = _shieldMat; mr.shadowCastingMode = ShadowCastingMode.Off;
            _shield.AddComponent<ShieldPulse>().Mat = _shieldMat;
            UnityEngine.Object.Destroy(_shield, 90f);
        }
    }
    /// <summary>
    /// Pulses shield alpha each frame. A prefab shell swings between 76% and 100% of its base
    /// alpha; the fallback sphere swings between 0.06 and 0.26. Only the fallback material is
    /// destroyed with the component.
    /// </summary>
    class ShieldPulse : MonoBehaviour
    {
        internal Material Mat;
        bool _prefab;
        float _baseAlpha;
        internal void SetPrefab(Material shell, float baseAlpha) { _prefab = true; Mat = shell; _baseAlpha = baseAlpha; }
        void LateUpdate()
        {
            if (Mat == null) return;
            if (_prefab)
            {
                SealPrefabVFX.SetAlpha(Mat, _baseAlpha * (0.88f + 0.12f * Mathf.Sin(Time.time * 3f)));
                return;
            }
            float a = 0.16f + 0.1f * Mathf.Sin(Time.time * 3f);
            Mat.color = new Color(ShieldColor.r, ShieldColor.g, ShieldColor.b, a);
        }
        void OnDestroy() { if (!_prefab && Mat != null) Destroy(Mat); }
    }

    // A light half-resonance: not the success sphere and not a fake
    // object floating on the barrier, but just a small blue flash on the barrier surface.
    // 가벼운 공명 반응: 성공 구체도 아니고 보호막 위에 떠 있는 가짜
    // 객체도 아니며 보호막 표면의 작은 파란 섬광일 뿐이다.
    internal static void ShieldBounce(MonoBehaviour host, Vector3 hitPoint)
    {
        if (host == null) return;
        // The flash normal points from the shield centre through the hit point, or straight up
        // without a shield. When Hit returns null, a small light-blue ring is drawn instead.
        Vector3 normal = _shield != null ? hitPoint - _shield.transform.position : Vector3.up;
        if (SealPrefabVFX.Hit(hitPoint, normal) == null)
            ProceduralVFX.CreateExpandingRing(host, hitPoint, 0.2f, 2.2f,
                new Color(0.7f, 0.92f, 1f, 1f), 0.35f, 0f, 0f);
        if (!Audio.SealAudio.PlayHit(hitPoint))
            Audio.ProceduralAudio.PlayCountdownBeep();
    }
}
