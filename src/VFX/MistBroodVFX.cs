using System.Collections.Generic;
using Rift.Audio;
using Rift.Boss;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// Client-side presentation of the Mist brood: warning, ground ring with a floating mark,
    /// break burst and hatch burst. It only draws and plays sounds.
    /// </summary>
    internal static class MistBroodVFX
    {
        private const float RingRadius = 1.5f;
        private static float _nextWarn, _nextHatchFx;
        private const float FieldSeconds = 30f;   // Field gimmick window: held open, heartbeat only

        internal static GameObject Create(Vector3 pos, float seconds)
        {
            // A duration of 30 seconds or more makes a field brood: no warning message, and it is
            // tracked so ClearField can remove it early.
            if (seconds >= FieldSeconds) return CreateField(pos, seconds);

            // Warn the local player inside the arena, at most every 20 seconds.
            if (Time.time >= _nextWarn && MistVFX.LocalInArena(pos))
            {
                // The throttle is shared by all broods, so a batch of spawns gives one message.
                // _nextWarn starts at 0, so the first spawn always warns.
                _nextWarn = Time.time + 20f;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    Rift.Util.RiftMistTexts.Get("rift_brood_warn"));
            }

            // When the prefab is used, Ring and Mark stay null, and BroodView then only runs the
            // countdown, with no pulse or bobbing.
            GameObject go = MistPrefabVFX.BroodRing(pos, RingRadius);
            Transform mark = null;
            LineRenderer ring = null;
            if (go == null)
            {
                // Procedural fallback when the ring prefab is not available.
                go = new GameObject("Rift_BroodRing");
                go.transform.position = pos;
                ring = MistVFX.NewRing(go.transform, "Ring", 0.14f,
                    new Color(MistVFX.Red.r, MistVFX.Red.g, MistVFX.Red.b, .9f), RingRadius, .08f);
                MistVFX.NewDisc(go.transform, "Fill", MistVFX.RedFill(), RingRadius, .06f);

                // A glowing mark suspended over the ground — visible from across the room.
                var m = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The collider is removed so the floating mark never blocks movement or catches
                // raycasts.
                var c = m.GetComponent<Collider>(); if (c != null) Object.Destroy(c);
                m.name = "Mark";
                m.transform.SetParent(go.transform, false);
                m.transform.localPosition = new Vector3(0f, 2f, 0f);
                m.transform.localScale = Vector3.one * 0.9f;
                m.GetComponent<MeshRenderer>().sharedMaterial = MarkMat();
                mark = m.transform;
            }

            // AddComponent runs Awake at once, so the countdown starts from this moment. Seconds
            // is set before the first LateUpdate reads it.
            var view = go.AddComponent<BroodView>();
            view.Seconds = seconds; view.Ring = ring; view.Mark = mark;
            Object.Destroy(go, seconds + 3f);   // safety net if the server's break ever drops
            MistAudio.PlayBroodSpawn(pos);
            return go;
        }

        /// <summary>Field broods, removed together by <see cref="ClearField"/>.</summary>
        private static readonly List<GameObject> FieldRoots = new List<GameObject>();

        private static GameObject CreateField(Vector3 pos, float seconds)
        {
            var go = new GameObject("Rift_BroodRing");
            go.transform.position = pos;
            var ring = MistVFX.NewRing(go.transform, "Ring", 0.14f,
                new Color(MistVFX.Red.r, MistVFX.Red.g, MistVFX.Red.b, .9f), RingRadius, .08f);

            var m = GameObject.CreatePrimitive(PrimitiveType.Quad);
            var c = m.GetComponent<Collider>(); if (c != null) Object.Destroy(c);
            m.name = "Mark";
            m.transform.SetParent(go.transform, false);
            m.transform.localPosition = new Vector3(0f, 2f, 0f);
            m.transform.localScale = Vector3.one * 0.9f;
            m.GetComponent<MeshRenderer>().sharedMaterial = MarkMat();

            var view = go.AddComponent<BroodView>();
            view.Seconds = seconds;
            view.Ring = ring;
            view.Mark = m.transform;
            view.Light = true;   // heartbeat alone; no chime or floating numbers per second
            Object.Destroy(go, seconds + 3f);
            // Destroyed broods compare equal to null, so they are pruned here, but only once the
            // list passes 64 entries.
            if (FieldRoots.Count > 64) FieldRoots.RemoveAll(g => g == null);
            FieldRoots.Add(go);
            MistAudio.PlayBroodSpawn(pos);
            return go;
        }

        internal static void ClearField()
        {
            // Broods already destroyed by their timeout are null here and skipped.
            foreach (GameObject g in FieldRoots) if (g != null) Object.Destroy(g);
            FieldRoots.Clear();
        }

        internal static void Break(int id, Vector3 pos, bool success)
        {
            // An unknown or already-broken id does nothing, so a repeated break message plays no
            // second burst.
            if (!MistVFX.Live.TryGetValue(id, out GameObject go)) return;
            MistVFX.Live.Remove(id);
            // The object may already be gone through its own destroy timer.
            if (go != null) Object.Destroy(go);
            if (!success) return;                  // expired: it just goes away

            MistAudio.PlayBroodBreak(pos);
            Burst(pos + Vector3.up * .5f, new Color(.85f, .80f, .70f, .95f),
                .12f, .30f, 2.5f, 24, 2.2f);
        }

        /// <summary>The swarm breaking out at the end of the hold.</summary>
        internal static GameObject Hatch(Vector3 pos)
        {
            // Many field broods can hatch at once, so sound and shake are limited to once per 0.25
            // s. With no field broods, every hatch plays them. The particles still spawn for every
            // hatch.
            if (FieldRoots.Count == 0 || Time.time >= _nextHatchFx)
            {
                _nextHatchFx = Time.time + .25f;
                MistAudio.PlayBroodHatch(pos);
                GameCamera.instance?.AddShake(pos, 25f, .5f, false);
            }

            GameObject go = MistPrefabVFX.BroodHatch(pos, 2f);
            if (go != null) return go;

            return Burst(pos + Vector3.up * .6f, new Color(.7f, .4f, 1f, .9f),
                .5f, 1.1f, 3.4f, 60, 2.4f);
        }

        // ---------- internals ----------
        private static GameObject Burst(Vector3 pos, Color color, float sizeMin, float sizeMax,
            float speed, int count, float life)
        {
            var go = new GameObject("Rift_BroodBurst");
            go.transform.position = pos;
            var b = MistVFX.NewParticles(go.transform, "Burst", Vector3.zero,
                new Vector3(90f, 0f, 0f), color, sizeMin, sizeMax, 1.4f, 0f, speed,
                ParticleSystemShapeType.Circle, 0.3f, 0.3f, true, count + 10);
            // A single one-shot emit. The object is kept for life plus 1 second so the last
            // particles can fade.
            b.Emit(count);
            Object.Destroy(go, life + 1f);
            return go;
        }

        private static Material _mark;
        private static Texture2D _markTex;

        /// <summary>
        /// The mark's material: a 64x64 diamond (<c>|x| + |y| ≤ 0.92</c>) with a vertical slot
        /// and a round hole cut out through the alpha channel.
        /// </summary>
        private static Material MarkMat()
        {
            // Built once and shared by every mark through sharedMaterial.
            if (_mark != null) return _mark;

            // No mipmaps, so the cut-outs stay sharp.
            var tex = _markTex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                { name = "Rift_BroodMark" };
            tex.wrapMode = TextureWrapMode.Clamp;

            Color32 fill = new Color32(255, 255, 255, 255);

            var pix = new Color32[64 * 64];
            for (int i = 0; i < 64; i++)
            for (int j = 0; j < 64; j++)
            {
                // Pixel centres map to -1..1. For example, j = 0 gives -0.984 and j = 63 gives
                // 0.984.
                float x = (j + .5f) / 64f * 2f - 1f;
                float y = (i + .5f) / 64f * 2f - 1f;

                // The centre pixel (x ≈ y ≈ 0.016) falls in the slot and is cut out. The hole is
                // centred at y = -0.34 with a radius of about 0.105.
                bool on = Mathf.Abs(x) + Mathf.Abs(y) <= .92f
                       && !(Mathf.Abs(x) <= .090f && y >= -.12f && y <= .50f)    // vertical slot
                       && !(x * x + (y + .34f) * (y + .34f) <= .011f);           // round hole

                // Cut-out pixels keep white RGB, so filtering at the edges blends toward white and
                // leaves no dark fringe.
                pix[i * 64 + j] = on ? fill : new Color32(255, 255, 255, 0);
            }

            tex.SetPixels32(pix);
            // This drops the CPU copy, so the pixels can't be read or changed afterwards.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            _mark = MistVFX.NewMat(new Color(1f, .2f, .18f, .95f), tex);
            return _mark;
        }
    }

    /// <summary>Per-brood presentation: countdown numbers over the ring, a ring that pulses
    /// faster as time runs out, and a bobbing mark that faces the camera.</summary>
    internal class BroodView : MonoBehaviour
    {
        internal float Seconds;
        internal LineRenderer Ring;
        internal Transform Mark;

        internal bool Light;
        private float _born;
        private int _lastShown;

        private void Awake()
        {
            _born = Time.time;
            // int.MaxValue lets the first whole second through.
            _lastShown = int.MaxValue;
        }

        private bool NearLocal(float range)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            Vector3 d = p.transform.position - transform.position;
            // Only horizontal distance counts, so height differences in the arena don't hide the
            // numbers.
            return new Vector2(d.x, d.z).magnitude <= range;
        }

        private void LateUpdate()
        {
            float elapsed = Time.time - _born;
            float left = Seconds - elapsed;

            // Light broods show only every tenth second and the last five, and only near the
            // local player.
            int n = Mathf.CeilToInt(left);
            // n only falls, so each number shows at most once, and 0 never shows. With Seconds 5.3
            // the first number is 6. A long frame that jumps over a second skips that number.
            if (n >= 1 && n < _lastShown && n <= Mathf.CeilToInt(Seconds))
            {
                _lastShown = n;
                if (!Light)
                {
                    DamageText.instance?.ShowText(DamageText.TextType.Bonus,
                        transform.position + Vector3.up * 3.2f, n.ToString());
                    MistAudio.PlayBroodTick(transform.position);
                }
                else if ((n % 10 == 0 || n <= 5) && NearLocal(25f))
                {
                    DamageText.instance?.ShowText(DamageText.TextType.Bonus,
                        transform.position + Vector3.up * 3.2f, n.ToString());
                }
            }

            // The pulse speeds up from 4 to 12 rad/s over the countdown, e.g. Seconds 10 and
            // elapsed 5 gives 8. Max(1, Seconds) avoids a division by zero. Alpha swings between
            // 0.1 and 0.9.
            float drain = Mathf.Lerp(4f, 12f, Mathf.Clamp01(elapsed / Mathf.Max(1f, Seconds)));
            if (Ring != null)
                Ring.endColor = Ring.startColor = new Color(MistVFX.Red.r, MistVFX.Red.g, MistVFX.Red.b,
                    .5f + .4f * Mathf.Sin(elapsed * drain));

            // The mark bobs and faces the camera, so it reads as a target from anywhere in the room.
            if (Mark != null)
            {
                Mark.localPosition = new Vector3(0f, 2f + .1f * Mathf.Sin(elapsed * 3f), 0f);
                Camera cam = Camera.main;
                // Forward points away from the camera, so the quad's visible face, which looks
                // along -Z, faces the viewer.
                if (cam != null) Mark.rotation = Quaternion.LookRotation(Mark.position - cam.transform.position);
            }
        }
    }
}
