/*
 * Builds the brooding marker at a position. If MistVFX.LocalInArena accepts the position, the
 * local player gets a centre message, at most once per 20 s. A bundle ring prefab is used when
 * MistPrefabVFX returns one; otherwise a red ring, filled disc and floating mark quad are built. A
 * BroodView on the root then runs the countdown. Break removes an entry from MistVFX.Live by id
 * and, only on success, plays a sound and a white shard burst. Hatch plays a sound, shakes the
 * camera, and returns the hatch prefab or a purple burst. The mark material is built once and
 * cached.
 */
using Rift.Audio;
using Rift.Util;
using UnityEngine;
using UnityEngine.Rendering;

namespace Rift.VFX
{
    // 알 품기 — 땅에 깔리는 붉은 링 + 위에 뜬 붉은 ⌖ 표시. 정해진 시간 동안 유지되면 해치(보스 소환),
    // 끊기면 깨지는 파편을 뿌린다.
    internal static class MistBroodVFX
    {
        private const float RingRadius = 1.5f;

        // 경고 메시지가 너무 자주 뜨지 않도록 한동안 침묵.
        private static float _nextWarn;
        /// <summary>
        /// Shared by every procedural mark; built on first use by MarkMat.
        /// </summary>
        private static Material _mark;
        private static Texture2D _markTex;

        // ===== 생성 =====
        internal static GameObject Create(Vector3 pos, float seconds)
        {
            // _nextWarn starts at 0, so the first call in the arena always warns.
            if (Time.time >= _nextWarn && MistVFX.LocalInArena(pos))
            {
                _nextWarn = Time.time + 20f;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, RiftMistTexts.Get("rift_brood_warn"));
            }

            // 번들이 있으면 그 바닥 링 프리팹을 통째로 쓴다.
            GameObject go = MistPrefabVFX.BroodRing(pos, RingRadius);
            LineRenderer ring = null;
            Transform mark = null;
            // On the bundle path ring and mark stay null, and BroodView then skips their
            // animation.
            if (go == null)
            {
                go = new GameObject("Rift_BroodRing");
                go.transform.position = pos;

                ring = MistVFX.NewRing(go.transform, "Ring", 0.14f, new Color(MistVFX.Red.r, MistVFX.Red.g, MistVFX.Red.b, 0.9f), RingRadius, 0.08f);
                MistVFX.NewDisc(go.transform, "Fill", MistVFX.RedFill(), RingRadius, 0.06f);

                // 붉은 ⌖ 표시는 링 위 2m에 띄운다.
                GameObject m = GameObject.CreatePrimitive(PrimitiveType.Quad);
                var col = m.GetComponent<Collider>();
                if (col != null) Object.Destroy(col);
                m.name = "Mark";
                m.transform.SetParent(go.transform, false);
                m.transform.localPosition = new Vector3(0f, 2f, 0f);
                m.transform.localScale = Vector3.one * 0.9f;
                m.GetComponent<MeshRenderer>().sharedMaterial = MarkMat();
                mark = m.transform;
            }

            var view = go.AddComponent<BroodView>();
            view.Seconds = seconds;
            view.Ring = ring; // 번들을 쓰면 null — 프리팹이 링을 대신한다.
            view.Mark = mark;
            // The marker lasts 3 s past its countdown unless Break destroys it sooner.
            Object.Destroy(go, seconds + 3f);
            return go;
        }

        // ===== 끊김 =====
        internal static void Break(int id, Vector3 pos, bool success)
        {
            // An unknown id does nothing, so a second Break for the same id plays no sound or
            // burst.
            if (!MistVFX.Live.TryGetValue(id, out GameObject go)) return;
            MistVFX.Live.Remove(id);
            if (go != null) Object.Destroy(go);
            // A failed break only removes and destroys the marker.
            if (!success) return;

            MistAudio.PlayBroodBreak(pos);
            Burst(pos + Vector3.up * 0.5f, new Color(0.85f, 0.8f, 0.7f, 0.95f), 0.12f, 0.3f, 2.5f, 24, 2.2f); // 흰 파편
        }

        // ===== 해치 — 보스 소환 =====
        internal static GameObject Hatch(Vector3 pos)
        {
            MistAudio.PlayBroodHatch(pos);
            GameCamera.instance?.AddShake(pos, 25f, 0.5f, false);

            GameObject npc = MistPrefabVFX.BroodHatch(pos, 2f);
            // The fallback returns the burst object, which destroys itself 3.4 s later.
            if (npc != null) return npc;

            return Burst(pos + Vector3.up * 0.6f, new Color(0.7f, 0.4f, 1f, 0.9f), 0.5f, 1.1f, 3.4f, 60, 2.4f); // 번들 폴백 — 보랏빛 파편
        }

        // ===== 일회성 파편 폭발 =====
        private static GameObject Burst(Vector3 pos, Color color, float sizeMin, float sizeMax, float speed, int count, float life)
        {
            GameObject go = new GameObject("Rift_BroodBurst");
            go.transform.position = pos;
            var sys = MistVFX.NewParticles(go.transform, "Burst", Vector3.zero, new Vector3(90f, 0f, 0f), color,
                sizeMin, sizeMax, 1.4f, 0f, speed, ParticleSystemShapeType.Circle, 0.3f, 0.3f, true, count + 10);
            // All particles are emitted at once in a single burst.
            sys.Emit(count);
            Object.Destroy(go, life + 1f);
            return go;
        }

        // ===== ⌖ 표시 =====
        // 마름모 몸통에서 세로 틈과 아래쪽 점을 도려낸 흰 무늬 — 색은 재질이 붉게 입힌다.
        private static Material MarkMat()
        {
            // Built once; later calls reuse the cached material and texture.
            if (_mark != null) return _mark;

            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Rift_BroodMark" };
            tex.wrapMode = TextureWrapMode.Clamp;
            _markTex = tex;
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Pixel centres map to -1..1, so x = 0 gives about -0.984 and x = 63 about
                    // 0.984.
                    float u = (x + 0.5f) / 64f * 2f - 1f;
                    float v = (y + 0.5f) / 64f * 2f - 1f;
                    bool inShape = Mathf.Abs(u) + Mathf.Abs(v) <= 0.92f; // 마름모 몸통
                    // A slit 0.18 wide, running from v = -0.12 to v = 0.5, is cut out of the
                    // diamond.
                    if (Mathf.Abs(u) <= 0.09f && v >= -0.12f && v <= 0.5f) inShape = false; // 세로 틈
                    // Cuts a dot of radius about 0.105 centred at v = -0.34, below the slit; row 0
                    // is the texture's bottom.
                    if (u * u + (v + 0.34f) * (v + 0.34f) <= 0.011f) inShape = false;        // 아래쪽 점
                    // Pixels are white and only alpha carries the shape, so the material colour
                    // decides the hue.
                    px[y * 64 + x] = inShape
                        ? new Color32(255, 255, 255, 255)
                        : new Color32(255, 255, 255, 0);
                }
            }
            _markTex.SetPixels32(px);
            // Uploads without mipmaps and makes the texture unreadable, so its pixels can't be
            // read back from script.
            _markTex.Apply(false, true);

            _mark = MistVFX.NewMat(new Color(1f, 0.2f, 0.18f, 0.95f), _markTex);
            return _mark;
        }
    }

    // 남은 시간 표시 — 초가 줄어들 때마다 숫자 한 번과 틱 소리, 링의 빨강은 시간이 갈수록 빨리 맥동한다.
    internal class BroodView : MonoBehaviour
    {
        internal float Seconds;
        internal LineRenderer Ring;
        internal Transform Mark;
        private float _born;
        private int _lastShown;

        private void Awake()
        {
            _born = Time.time;
            // Starting at int.MaxValue lets the first whole second show.
            _lastShown = int.MaxValue;
        }

        private void LateUpdate()
        {
            float age = Time.time - _born;
            float left = Seconds - age;

            // 큰 숫자 — 줄어들 때마다 한 번 — 와 틱 소리.
            int shown = Mathf.CeilToInt(left);
            // shown only moves down: with Seconds 5, left 4.99 shows "5", then 4, 3, 2, 1, and
            // nothing once left reaches 0. A skipped frame shows only the current second.
            if (shown >= 1 && shown < _lastShown && shown <= Mathf.CeilToInt(Seconds))
            {
                _lastShown = shown;
                DamageText.instance?.ShowText(DamageText.TextType.Bonus, transform.position + Vector3.up * 3.2f, shown.ToString());
                MistAudio.PlayBroodTick(transform.position);
            }

            // The sine rate climbs from 4 to 12 rad/s over the countdown; Max(1, Seconds) keeps
            // the division finite when Seconds is 0.
            float bpm = Mathf.Lerp(4f, 12f, Mathf.Clamp01(age / Mathf.Max(1f, Seconds)));
            if (Ring != null)
            {
                // Alpha swings between 0.1 and 0.9.
                float a = 0.5f + 0.4f * Mathf.Sin(age * bpm);
                Ring.startColor = Ring.endColor = new Color(MistVFX.Red.r, MistVFX.Red.g, MistVFX.Red.b, a);
            }
            if (Mark != null)
            {
                Mark.localPosition = new Vector3(0f, 2f + 0.1f * Mathf.Sin(age * 3f), 0f);
                Camera cam = Camera.main;
                if (cam != null) Mark.rotation = Quaternion.LookRotation(Mark.position - cam.transform.position);
            }
        }
    }
}
