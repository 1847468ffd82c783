/*
 * Builds a boss-phase mini-volcano effect: a cone rises out of the ground, lobs a bomb in an arc
 * at a target while a warning mark fills in, and leaves a burning crater where the bomb lands.
 * Volcano builds the cone from a bundle prefab or a procedural vertex-coloured mesh and registers
 * its crater transform under the caller's id. Lob then launches from that transform. Kill flags
 * the id so the rise coroutine breaks off and sinks the cone. The two static collections are
 * shared by every volcano and keyed by that id. Coroutines run on the owner, and each root also
 * gets a timed Destroy beyond its coroutine's length.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Boss;
using Rift.Config;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>Plains mini volcano: a cone rises from the ground, lobs a fiery bomb at a target
    /// and leaves a lava crater at the landing spot. Killing it sinks the cone early.</summary>
    internal static class PlainsVolcanoVFX
    {
        /// <summary>
        /// Used for the burial depth (with SinkExtra), the fallback crater's local height and the
        /// top ring of the procedural cone.
        /// </summary>
        internal const float Height = 3.5f; // cone height
        const float Skirt = 1f;
        /// <summary>
        /// Burying by Height + SinkExtra = 3.8 puts the procedural cone's top ring at -0.3, below
        /// the spawn point's height.
        /// </summary>
        const float SinkExtra = 0.3f;       // buried depth beyond the cone height
        const int Sides = 16;               // cone segments
        /// <summary>
        /// Length of the sink played after a kill, starting from wherever the cone stands at that
        /// moment.
        /// </summary>
        const float KillSinkSeconds = 0.6f;
        /// <summary>
        /// Built on first use and then shared by every procedural cone.
        /// </summary>
        static Mesh _coneMesh;
        static Material _coneMat;

        /// <summary>
        /// Maps a volcano id to its crater transform. Volcano writes it, Lob and Kill read it, and
        /// VolcanoRoutine removes it when it ends.
        /// </summary>
        readonly static Dictionary<int, Transform> Craters = new Dictionary<int, Transform>();
        /// <summary>
        /// Ids flagged by Kill and consumed by the next frame of VolcanoRoutine for that id.
        /// </summary>
        readonly static HashSet<int> Killing = new HashSet<int>();

        /// <summary>
        /// Reads soundVolume from the mini_volcano phase parameters, defaulting to 0.35, and clamps
        /// it to 0..1.
        /// </summary>
        static float SoundVolume(BossPhaseController owner)
        {
            return Mathf.Clamp01((float)RiftJson.GetNum(owner.PhaseParams("mini_volcano"),
                "soundVolume", 0.35));
        }

        static void ScaleAudio(GameObject go, float scale)
        {
            // Global sound volume option scales every SFX instance.
            scale = Rift.Audio.RiftVolume.Scale(scale);
            // A scale of 1 or more leaves the sources untouched, so this only ever lowers volumes.
            if (go == null || scale >= 1f) return;
            // Passing true includes inactive children, so sources that are enabled later are
            // scaled as well.
            foreach (AudioSource audioSource in go.GetComponentsInChildren<AudioSource>(true))
                audioSource.volume *= scale;
        }

        // ------------------------------------------------------------- cone mesh
        static Mesh ConeMesh()
        {
            // Cached after the first build, so repeated volcanoes reuse one mesh.
            if (_coneMesh != null) return _coneMesh;
            Color baseC = new Color(0.12f, 0.10f, 0.09f);
            Color midC = new Color(0.20f, 0.16f, 0.14f);
            Color topC = new Color(0.40f, 0.14f, 0.06f);
            Color crater = new Color(1.00f, 0.45f, 0.10f);
            // Three rings: a skirt at y=-1 with radius 2.3, a ground ring at y=0 with radius 2.0
            // and the rim at Height with radius 0.8.
            float[] radius = { 2.3f, 2.0f, 0.8f };
            float[] ring = { -1f, 0f, Height };
            Color[] ringColor = { baseC, midC, topC };

            List<Vector3> verts = new List<Vector3>();
            List<Color> vcols = new List<Color>();
            // Ring i, segment s lands at index i*Sides+s, giving 48 ring vertices. The apex
            // follows at index 48.
            for (int i = 0; i < 3; i++)
                for (int s = 0; s < Sides; s++)
                {
                    float a = (s / (float)Sides) * Mathf.PI * 2f;
                    verts.Add(new Vector3(Mathf.Cos(a) * radius[i], ring[i],
                        Mathf.Sin(a) * radius[i]));
                    vcols.Add(ringColor[i]);
                }
            int apex = verts.Count;
            // The apex sits at 3.1, below the 3.5 rim, so the cap forms a shallow pit whose centre
            // takes the crater colour.
            verts.Add(new Vector3(0f, 3.1f, 0f));
            vcols.Add(crater);

            List<int> idx = new List<int>();
            // Each of the two bands between adjacent rings gets two triangles per segment, sharing
            // the b-c edge. The (s+1)%Sides wraps the last segment onto the first, so with s=15 on
            // level 0, b=0 and d=16.
            for (int lev = 0; lev < 2; lev++)
                for (int s = 0; s < Sides; s++)
                {
                    int a = lev * Sides + s, b = lev * Sides + (s + 1) % Sides;
                    int c = (lev + 1) * Sides + s, d = (lev + 1) * Sides + (s + 1) % Sides;
                    idx.Add(a); idx.Add(c); idx.Add(b);
                    idx.Add(b); idx.Add(c); idx.Add(d);
                }
            // Fan from the top ring (indices 32..47) to the apex. That adds 16 triangles to the 64
            // band triangles, for 240 indices in all.
            for (int s = 0; s < Sides; s++)
            { idx.Add(2 * Sides + s); idx.Add(apex); idx.Add(2 * Sides + (s + 1) % Sides); }

            _coneMesh = new Mesh { name = "Rift_PlainsVolcanoCone" };
            _coneMesh.SetVertices(verts);
            _coneMesh.SetColors(vcols);
            _coneMesh.SetTriangles(idx, 0);
            _coneMesh.RecalculateBounds();
            return _coneMesh;
        }

        static Material ConeMat()
        {
            // Created once with a white colour and reused for every procedural cone body.
            return _coneMat != null ? _coneMat : (_coneMat = PlainsVFX.NewMat(Color.white));
        }

        // --------------------------------------------------------- volcano
        internal static GameObject Volcano(BossPhaseController owner, int id, Vector3 pos,
            float lifetime, float rise, float sink)
        {
            // Without an owner there is nothing to run the coroutine on, so nothing is spawned.
            if (owner == null) return null;
            // Rise and sink are floored at 0.1 s. Lifetime is raised to at least rise + sink +
            // 0.5, so rise 1, sink 1 and lifetime 2 become 2.5, with a 0.5 s hold at full height.
            rise = Mathf.Max(0.1f, rise);
            sink = Mathf.Max(0.1f, sink);
            lifetime = Mathf.Max(rise + sink + 0.5f, lifetime);
            // Spawns fully buried, matching depth 1 at t=0 in VolcanoRoutine.
            Vector3 baseBuried = pos + Vector3.down * (Height + SinkExtra);

            GameObject root;
            Transform crater;
            Transform glow = null;
            // Uses the bundled prefab when it is present; otherwise it builds the procedural cone.
            GameObject prefab = PlainsBundle.Get("Plains_Volcano");
            if (prefab != null)
            {
                root = Object.Instantiate(prefab, baseBuried, Quaternion.identity);
                root.name = "Plains_VolcanoVfx";
                ScaleAudio(root, SoundVolume(owner));
                foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Play(true);
                // The prefab's own "Crater" child is used when it exists. Otherwise the block
                // below adds one at Height.
                crater = root.transform.Find("Crater");
            }
            else
            {
                root = new GameObject("Rift_MiniVolcano");
                root.transform.position = baseBuried;

                GameObject body = new GameObject("Body");
                body.transform.SetParent(root.transform, false);
                body.AddComponent<MeshFilter>().sharedMesh = ConeMesh();
                body.AddComponent<MeshRenderer>().sharedMaterial = ConeMat();
                crater = null;
            }
            if (crater == null)
            {
                GameObject craterGo = new GameObject("Crater");
                craterGo.transform.SetParent(root.transform, false);
                craterGo.transform.localPosition = Vector3.up * Height;
                crater = craterGo.transform;
            }

            // The pulsing glow exists only on the procedural cone, so VolcanoRoutine skips the
            // pulse when glow is null.
            if (prefab == null)
            {
                GameObject glowGo = new GameObject("Glow");
                glowGo.transform.SetParent(crater, false);
                glowGo.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Sphere);
                glowGo.AddComponent<MeshRenderer>().sharedMaterial = PlainsVFX.FlameMat();
                glow = glowGo.transform;
            }

            // Overwrites any earlier crater under the same id, so Lob and Kill act on the newest
            // volcano.
            Craters[id] = crater;
            float volume = SoundVolume(owner);
            // The rise sound plays only when NearLocal passes for pos with a range of 60.
            if (PlainsVFX.NearLocal(pos, 60f)) Rift.Audio.VolcanoAudio.PlayRise(pos, volume);
            GameCamera.instance?.AddShake(pos, 30f, 0.5f, false);
            // Clears a leftover flag for this id, so a kill aimed at an earlier volcano does not
            // sink the new one on its first frame.
            Killing.Remove(id);
            owner.StartCoroutine(VolcanoRoutine(root, glow, id, pos, lifetime, rise, sink));
            // Backstop removal 3 s after the lifetime, in case the coroutine never reaches its own
            // Destroy.
            Object.Destroy(root, lifetime + 3f);
            return root;
        }

        static IEnumerator VolcanoRoutine(GameObject root, Transform glow, int id, Vector3 pos,
            float lifetime, float rise, float sink)
        {
            // Time at which the normal sink begins, for example 4 - 1 = 3 with lifetime 4 and sink
            // 1.
            float sinkStart = lifetime - sink;
            bool killed = false;
            // The loop also ends early if the root has been destroyed elsewhere.
            for (float t = 0f; t < lifetime && root != null; t += Time.deltaTime)
            {
                if (Killing.Remove(id)) { killed = true; break; } // killed mid-rise: jump to sink
                // Depth is 1 when fully buried and 0 when fully raised. With rise 1, sink 1 and
                // lifetime 4: t=0.5 gives 0.5, t=2 gives 0, and t=3.5 gives 0.5 on the way down.
                float depth = t < rise ? (1f - Mathf.SmoothStep(0f, 1f, t / rise))
                    : (t > sinkStart ? Mathf.SmoothStep(0f, 1f, (t - sinkStart) / sink) : 0f);
                root.transform.position = pos + Vector3.down * ((Height + SinkExtra) * depth);
                if (glow != null)
                    glow.localScale = Vector3.one * (1.2f + 0.25f * Mathf.Sin(t * 7f));
                yield return null;
            }
            // Lerps from the current height, not from full height, so a half-risen cone sinks the
            // rest of the way in 0.6 s.
            if (killed && root != null)
            {
                Vector3 from = root.transform.position;
                Vector3 to = pos + Vector3.down * (Height + SinkExtra);
                for (float k = 0f; k < KillSinkSeconds && root != null; k += Time.deltaTime)
                {
                    root.transform.position = Vector3.Lerp(from, to,
                        Mathf.SmoothStep(0f, 1f, k / KillSinkSeconds));
                    yield return null;
                }
            }
            // Shared state for the id is cleared on both the normal and the kill path. Later Lobs
            // then use the passed launch point.
            Craters.Remove(id);
            Killing.Remove(id);
            if (root != null) Object.Destroy(root);
        }

        // ------------------------------------------------------------- cancel (kill mini boss)
        internal static void Kill(BossPhaseController owner, int id)
        {
            // Returns without effect when the id has no live crater, for example after the
            // volcano's routine has finished.
            if (owner == null || !Craters.TryGetValue(id, out Transform crater)
                || crater == null) return;
            Killing.Add(id); // a volcano still rising sinks, then is destroyed
            // The impact effect, sound and shake are placed at the crater's current world
            // position.
            Vector3 p = crater.position;
            float volume = SoundVolume(owner);
            // Falls back to a procedural expanding ring when the impact prefab is missing.
            if (OneShot("Plains_Impact", p, null, 3f, volume) == null)
                ProceduralVFX.CreateExpandingRing(owner, p, 0.5f, 3f, PlainsVFX.Orange,
                    0.4f, 0.15f, 0f);
            Rift.Audio.StormAudio.PlayStrike(p, volume);
            GameCamera.instance?.AddShake(p, 30f, 0.4f, false);
        }

        // -------------------------------------------------------- warning + fiery bomb + crater
        internal static GameObject Lob(BossPhaseController owner, int id, Vector3 from, Vector3 to,
            float flight)
        {
            if (owner == null) return null;
            // Flight time is floored at 0.3 s, which also bounds the divisions by flight in
            // LobRoutine.
            flight = Mathf.Max(0.3f, flight);
            // While a volcano with this id is registered, its crater position replaces the passed
            // launch point.
            if (Craters.TryGetValue(id, out Transform ct) && ct != null) from = ct.position;
            Dictionary<string, object> p = owner.PhaseParams("mini_volcano");
            // Read here only to size the backstop lifetime; LobRoutine reads it again for the
            // burn.
            float burnSecs = (float)RiftJson.GetNum(p, "burnSeconds", 3.0);
            float sound = SoundVolume(owner);

            GameObject root = new GameObject("Rift_VolcanoLob");
            root.transform.position = to;
            owner.StartCoroutine(LobRoutine(owner, root, from, to, flight, p, sound));
            // The backstop outlasts the routine's own flight + burnSecs + 0.5 s by 5.5 s.
            Object.Destroy(root, flight + burnSecs + 6f);
            return root;
        }

        static IEnumerator LobRoutine(BossPhaseController owner, GameObject root, Vector3 from,
            Vector3 to, float flight, Dictionary<string, object> p, float sound)
        {
            // Defaults apply when a key is absent: mark radius 3, burn radius 2.5 and burn time 3
            // s.
            float markRadius = (float)RiftJson.GetNum(p, "markRadius", 3.0);
            float burnRadius = (float)RiftJson.GetNum(p, "burnRadius", 2.5);
            float burnSecs = (float)RiftJson.GetNum(p, "burnSeconds", 3.0);
            Transform rootT = root.transform;

            // Launch eruption (prefab, else a short flash).
            if (PlainsVFX.NearLocal(from, 60f)) Rift.Audio.VolcanoAudio.PlayLaunch(from, sound);
            GameObject eruption = null;
            // OneShot returns null when the prefab is missing. The flash sphere made instead is
            // removed by the flight loop after 0.3 s.
            if (OneShot("Plains_Eruption", from, rootT, 2.5f, sound) == null)
            {
                eruption = new GameObject("flash");
                eruption.transform.SetParent(rootT, true);
                eruption.transform.position = from;
                eruption.transform.localScale = Vector3.one * 2f;
                eruption.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Sphere);
                eruption.AddComponent<MeshRenderer>().sharedMaterial = PlainsVFX.FlameMat();
            }

            // Bomb's descent plays on the landing spot.
            if (PlainsVFX.NearLocal(to, 40f)) Rift.Audio.VolcanoAudio.PlayLanding(to, flight, sound);

            // Warning until the bomb lands: prefab, else a procedural ground burst; plus the
            // ground mark (outer disc + growing core + rim, orange -> deep red).
            GameObject warning = null;
            GameObject warnFx = PlainsBundle.Get("Plains_Warn");
            if (warnFx != null)
            {
                // Lifted 0.08 above the target and scaled by markRadius in x and z only.
                warning = Object.Instantiate(warnFx, to + Vector3.up * 0.08f,
                    Quaternion.identity, rootT);
                warning.transform.localScale = new Vector3(markRadius, 1f, markRadius);
                ScaleAudio(warning, sound);
                foreach (ParticleSystem ps in warning.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Play(true);
            }
            else
            {
                // parent retarget keeps it with the lob's cleanup
                GameObject burst = ProceduralVFX.CreateGroundBurst(owner, to, markRadius,
                    PlainsVFX.Orange, new Color(1f, 0.85f, 0.4f, 1f), flight);
                if (burst != null) burst.transform.SetParent(rootT, true);
            }
            GameObject mark = new GameObject("mark");
            mark.transform.SetParent(rootT, true);
            mark.transform.position = to + Vector3.up * 0.08f;
            // Heights 0, 0.02 and 0.03 stack the fill above the base and the rim above both. The
            // fill starts at radius 0.01 and grows during flight.
            MeshRenderer markBase = PlainsVolcanoVFX.AddDisc(mark.transform, "base", markRadius, 0f);
            MeshRenderer markFill = PlainsVolcanoVFX.AddDisc(mark.transform, "fill", 0.01f, 0.02f);
            LineRenderer markRim = PlainsVFX.NewRing(mark.transform, "rim", 0.3f, PlainsVFX.Orange);
            markRim.transform.localPosition = Vector3.up * 0.03f;
            markRim.transform.localScale = new Vector3(markRadius, 1f, markRadius);
            // One block is shared: its colour is set again before each renderer's SetPropertyBlock
            // call.
            MaterialPropertyBlock markBlock = new MaterialPropertyBlock();

            // The bomb: a fiery ball with a trail, arcing to an apex.
            GameObject meteor = null;
            GameObject meteorFx = PlainsBundle.Get("Plains_Meteor");
            if (meteorFx != null)
            {
                meteor = Object.Instantiate(meteorFx, from, Quaternion.identity, rootT);
                ScaleAudio(meteor, sound);
                foreach (ParticleSystem ps in meteor.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Play(true);
            }
            else
            {
                meteor = new GameObject("meteor");
                meteor.transform.SetParent(rootT, true);
                meteor.transform.position = from;
                GameObject ball = new GameObject("ball");
                ball.transform.SetParent(meteor.transform, false);
                ball.transform.localScale = Vector3.one * 1.0f;
                ball.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Sphere);
                ball.AddComponent<MeshRenderer>().sharedMaterial = PlainsVFX.FlameMat();
                TrailRenderer trail = meteor.AddComponent<TrailRenderer>();
                trail.time = 0.45f;
                trail.startWidth = 0.9f;
                trail.endWidth = 0.0f;
                trail.sharedMaterial = PlainsVFX.LineMat();
                trail.startColor = new Color(1f, 0.6f, 0.15f, 0.9f);
                trail.endColor = new Color(0.9f, 0.15f, 0.05f, 0f);
            }
            // Arc height is 3 plus 0.4 times the horizontal distance, with the extra capped at 8.
            // Points 10 apart give 7; 20 or more give 11.
            float arc = 3f + Mathf.Min(8f, new Vector2(to.x - from.x, to.z - from.z).magnitude * 0.4f);

            for (float t = 0f; t < flight && root != null; t += Time.deltaTime)
            {
                float u = t / flight;
                Vector3 pos = Vector3.Lerp(from, to, u);
                // 4u(1-u) is 0 at both ends and 1 at u=0.5, so the bomb peaks arc units above the
                // straight line at midflight.
                pos.y += arc * 4f * u * (1f - u); // apex at midflight
                meteor.transform.position = pos;

                // danger fills in: outer blinks orange -> deep red, core grows to the mark radius
                float pulse = 0.5f + 0.5f * Mathf.Sin(t * (6f + 10f * u));
                Color col = Color.Lerp(PlainsVFX.DeepRed, PlainsVFX.Orange, pulse);
                markBlock.SetColor("_Color", new Color(col.r, col.g, col.b, 0.20f + 0.15f * pulse));
                markBase.SetPropertyBlock(markBlock);
                // The core grows linearly to markRadius at landing. The 0.01 floor keeps its scale
                // above zero at t=0.
                float core = Mathf.Max(0.01f, markRadius * u);
                markFill.transform.localScale = new Vector3(core, 1f, core);
                markBlock.SetColor("_Color", new Color(col.r, col.g, col.b, 0.35f + 0.45f * u));
                markFill.SetPropertyBlock(markBlock);
                // Rim width multiplier climbs from 0.7 to 1.5 over the flight.
                markRim.widthMultiplier = 0.7f + 0.8f * u;
                markRim.startColor = markRim.endColor = new Color(1f, 0.3f + 0.3f * pulse,
                    0.08f, 0.65f + 0.35f * u);

                if (eruption != null && t > 0.3f) { Object.Destroy(eruption); eruption = null; } // short burst
                yield return null;
            }

            // ---------------------------------------------------- impact
            if (root == null) yield break;
            // The flash can survive the loop when the flight ends before t passes 0.3, as the 0.3
            // s minimum allows.
            if (eruption != null) Object.Destroy(eruption);
            Object.Destroy(meteor);
            if (warning != null) Object.Destroy(warning);
            Object.Destroy(mark);

            // With no impact prefab, a shockwave ring sized to the mark radius is reparented under
            // the lob root so it goes with it.
            if (OneShot("Plains_Impact", to, rootT, 3f, sound) == null)
            {
                GameObject shock = ProceduralVFX.CreateExpandingRing(owner, to, 0.5f, markRadius,
                    PlainsVFX.Orange, 0.4f, 0.15f, 0f);
                if (shock != null) shock.transform.SetParent(rootT, true);
            }
            Rift.Audio.StormAudio.PlayStrike(to, sound);
            GameCamera.instance?.AddShake(to, 30f, 0.6f, false);

            // crater: burn-radius floor + rim, persists burnSecs
            GameObject fire = new GameObject("fire");
            fire.transform.SetParent(rootT, true);
            // The fire sits at 0.07, just under where the warning mark stood.
            fire.transform.position = to + Vector3.up * 0.07f;
            GameObject fill = new GameObject("fill");
            fill.transform.SetParent(fire.transform, false);
            fill.transform.localScale = new Vector3(burnRadius, 1f, burnRadius);
            fill.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.DiscMesh();
            MeshRenderer fillR = fill.AddComponent<MeshRenderer>();
            fillR.sharedMaterial = PlainsVFX.LineMat();
            LineRenderer rim = PlainsVFX.NewRing(fire.transform, "rim", 0.3f, PlainsVFX.Orange);
            rim.transform.localScale = new Vector3(burnRadius, 1f, burnRadius);
            MaterialPropertyBlock fireBlock = new MaterialPropertyBlock();

            // Full strength for burnSecs, then a linear fade over 0.5 s. With burnSecs 3, t=3.25
            // gives fade 0.5.
            for (float t = 0f; t < burnSecs + 0.5f && root != null; t += Time.deltaTime)
            {
                // Flicker cycles about every 1.26 s and shifts the fill between orange and deep
                // red.
                float flicker = 0.5f + 0.5f * Mathf.Sin(t * 5f);
                float fade = t < burnSecs ? 1f : 1f - (t - burnSecs) / 0.5f;
                Color col = Color.Lerp(PlainsVFX.Orange, PlainsVFX.DeepRed, flicker);
                fireBlock.SetColor("_Color", new Color(col.r, col.g, col.b, (0.3f + 0.2f * flicker) * fade));
                fillR.SetPropertyBlock(fireBlock);
                rim.startColor = rim.endColor = new Color(1f, 0.55f, 0.15f, 0.9f * fade);
                yield return null;
            }
            // Ends the whole lob, including any one-shot children parented to it.
            if (root != null) Object.Destroy(root);
        }

        // ------------------------------------------------------------------------------ helpers
        static MeshRenderer AddDisc(Transform parent, string name, float radius, float y)
        {
            // Scales the shared disc mesh by radius in x and z and offsets it y above the parent.
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.up * y;
            go.transform.localScale = new Vector3(radius, 1f, radius);
            go.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.DiscMesh();
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = PlainsVFX.LineMat();
            return mr;
        }

        /// <summary>World-space one-shot prefab at a position (auto-destroyed). Returns null when missing.</summary>
        static GameObject OneShot(string prefabName, Vector3 pos, Transform parent, float life,
            float sound)
        {
            // The instance plays all of its particle systems, has its audio scaled and is
            // destroyed after life seconds.
            GameObject prefab = PlainsBundle.Get(prefabName);
            if (prefab == null) return null;
            GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity, parent);
            ScaleAudio(go, sound);
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                ps.Play(true);
            Object.Destroy(go, life);
            return go;
        }
    }
}
