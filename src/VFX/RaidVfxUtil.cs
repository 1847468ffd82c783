using System.Collections.Generic;
using Rift.Boss;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// 위험구역 번들 프리팹을 원하는 자리에 생성하고 정리하는 공용 도우미.
    /// 번들이 로드되지 않았으면 단순 원판/링으로 대체해 동작 확인이 가능하다.
    /// </summary>
    internal static class RaidVfxUtil
    {
        /// <summary>
        /// LoopLife never returns less than this unless a caller passes a smaller minimum.
        /// </summary>
        internal const float MaxLife = 60f;   // 자동 수명의 최소값
        /// <summary>
        /// Any negative lifetime given to Spawn or its fallback variants is replaced by LoopLife(),
        /// so this default means "automatic".
        /// </summary>
        internal const float AutoLife = -1f;   // "끝나는 시점까지 유지" 관례: 마지막 카운트다운+여유(최소 MaxLife)

        internal const float ShakeStrong = 1.6f;
        internal const float ShakeMid = 1.2f;
        internal const float ShakeWeak = 0.6f;

        /// <summary>
        /// A single global value shared by all owners, so the countdown noted most recently sets
        /// the automatic lifetime for every later spawn.
        /// </summary>
        private static float _lastCountdownSeconds;

        internal sealed class FallbackTint : MonoBehaviour
        {
            internal Color Color = Color.white;
        }

        /// <summary>
        /// Example: after a 45 s countdown this gives Max(60, 75) = 75. After a 10 s countdown it
        /// gives Max(60, 40) = 60.
        /// </summary>
        internal static float LoopLife(float min = MaxLife)
        {
            return Mathf.Max(min, _lastCountdownSeconds + 30f);
        }

        // 카운트다운 채움이 공유하는 기록: 마지막 카운트다운 시간을 기억해 루프 라이프에 반영하고,
        // 소유자별 구간(시작/끝)을 남긴다. 죽은 소유자 항목은 기록 전에 정리한다. 0 이하는 무시.
        internal static void NoteCountdown(BossPhaseController owner, float seconds)
        {
            // A null owner or a non-positive length is ignored, so both the previous record and
            // the automatic lifetime stay as they were.
            if (owner == null || seconds <= 0f)
            {
                return;
            }

            _lastCountdownSeconds = seconds;
            // Destroyed owners are dropped here, so records for dead controllers do not build up
            // between countdowns.
            PruneDead(Countdowns);
            // x is the start and y the end, both in Time.time seconds. For example, a call at 100
            // with 8 stores (100, 108) and replaces any earlier record for this owner.
            Countdowns[owner] = new Vector2(Time.time, Time.time + seconds);
        }

        /// <summary>
        /// Holds one countdown interval per owner. NoteCountdown writes it and TryCountdown reads
        /// it.
        /// </summary>
        private static readonly Dictionary<BossPhaseController, Vector2> Countdowns = new Dictionary<BossPhaseController, Vector2>();

        // NoteCountdown과 짝. createdAt 이후의 기록만 인정해 이번 생성의 카운트다운임을 보장한다.
        internal static bool TryCountdown(BossPhaseController owner, float createdAt, out float start, out float end)
        {
            start = 0f;
            end = 0f;
            Vector2 record;
            // A record counts when it starts no more than 1 s before createdAt. For a timer made
            // at 10, a record starting at 9.5 is accepted and one at 8.9 is rejected as belonging
            // to an earlier cast.
            if (owner == null || !Countdowns.TryGetValue(owner, out record) || record.x < createdAt - 1f)
            {
                return false;
            }

            start = record.x;
            end = record.y;
            return true;
        }

        // 채움 진행도: 카운트다운 구간을 공유받아 진행을 보여준다.
        // 실제 스폰 시점이 다르면 EndAt으로 끝을 맞춘다.
        internal sealed class FillTimer
        {
            private readonly BossPhaseController _owner;
            private readonly float _created;
            private float _start;
            private float _end;
            /// <summary>
            /// Stays false until a countdown record or EndAt has fixed the interval. Until then,
            /// every read retries the lookup.
            /// </summary>
            private bool _synced;

            internal FillTimer(BossPhaseController owner, float fallbackSeconds)
            {
                _owner = owner;
                _created = _start = Time.time;
                // The fallback span is at least 0.1 s. A fallbackSeconds of 0 gives an end 0.1 s
                // after creation.
                _end = _created + Mathf.Max(0.1f, fallbackSeconds);
            }

            // 이펙트 스폰 시 호출: 실제 스폰 시점에 끝을 동기화한다.
            internal void EndAt(float time)
            {
                if (!_synced)
                {
                    // Syncing first lets a matching countdown move _start before the end is
                    // replaced by the actual spawn time.
                    Sync();
                }

                // The end is kept at least 0.1 s after the start, even if the given time is
                // earlier.
                _end = Mathf.Max(_start + 0.1f, time);
                _synced = true;
            }

            internal float Value
            {
                get
                {
                    if (!_synced)
                    {
                        Sync();
                    }

                    // Example: start 10, end 15, at time 12.5 gives 2.5 / 5 = 0.5. The result is
                    // clamped to 0–1, and the 0.01 floor avoids dividing by zero.
                    return Mathf.Clamp01((Time.time - _start) / Mathf.Max(0.01f, _end - _start));
                }
            }

            private void Sync()
            {
                float start;
                float end;
                // With no usable record, the fallback span stays in place and _synced stays false,
                // so a later call can still pick up a countdown noted after this timer was
                // created.
                if (!TryCountdown(_owner, _created, out start, out end))
                {
                    return;
                }

                _start = start;
                _end = end;
                _synced = true;
            }
        }

        /// <summary>
        /// 프리팹을 로드해 pos/rot에 배치한다.
        /// lifetime&gt;0이면 해당 시간 뒤 자동 파괴, 음수면 LoopLife()를 쓴다.
        /// </summary>
        internal static GameObject Spawn(string prefabName, Vector3 pos, Quaternion rot, float lifetime = AutoLife)
        {
            if (lifetime < 0f)
            {
                lifetime = LoopLife();
            }

            GameObject prefab = RaidBundle.Get(prefabName);
            if (prefab == null)
            {
                // 번들 프리팹이 없으면 null — 호출처가 폴백으로 대체한다
                return null;
            }

            GameObject go = Object.Instantiate(prefab, pos, rot);
            // A lifetime of exactly 0 skips automatic destruction, leaving the object to the
            // caller (for example through Kill or FadeAndDestroy).
            if (lifetime > 0f)
            {
                Object.Destroy(go, lifetime);
            }

            return go;
        }

        // 번들이 없을 때 단순 원판/링/기둥으로 대체해 '보인다'는 판정은 유지한다.
        private static bool _fallbackWarned;

        private const int FallbackRingPoints = 48;
        private const float SurfaceLift = 0.08f;

        // 지면 스냅: 위치를 지표면에 올리고 살짝 띄운다.
        internal static Vector3 Ground(Vector3 pos)
        {
            // Lifts the surface point by 0.08 so discs and rings drawn at ground level are not
            // hidden in the terrain.
            return PlainsRotaryVFX.SurfacePoint(pos) + Vector3.up * SurfaceLift;
        }

        // 보스전 경계(center+radius) 도우미: 아레나가 있으면 그 중심·바닥 반경을, 없으면 pos와 기본 반경을 돌려준다.
        internal static float ArenaRadius(Vector3 pos, float fallback, out Vector3 center)
        {
            Rift.Arena.ArenaLifecycleComponent arena = Rift.Boss.Skills.MountainSkillCommon.FindArena(pos);
            center = arena != null ? arena.transform.position : pos;
            // The returned radius and the center both come from the arena when FindArena finds
            // one. Otherwise they fall back to the caller's pos and radius.
            return arena != null ? arena.FloorRadius : fallback;
        }

        internal static GameObject SpawnOrFallback(string prefabName, Vector3 pos, Quaternion rot, float radius, Color color, float lifetime = AutoLife)
        {
            if (lifetime < 0f)
            {
                lifetime = LoopLife();
            }

            GameObject go = Spawn(prefabName, pos, rot, lifetime);
            return go != null ? go : BuildFallback(prefabName, pos, rot, radius, color, lifetime, false);
        }

        // 크리스탈류: 폴백에 기다란 결정 본체를 더한다(Collider는 제거).
        internal static GameObject SpawnCrystalOrFallback(string prefabName, Vector3 pos, Quaternion rot, float radius, Color color, float lifetime = AutoLife)
        {
            if (lifetime < 0f)
            {
                lifetime = LoopLife();
            }

            GameObject go = Spawn(prefabName, pos, rot, lifetime);
            return go != null ? go : BuildFallback(prefabName, pos, rot, radius, color, lifetime, true);
        }

        private static GameObject BuildFallback(string prefabName, Vector3 pos, Quaternion rot, float radius, Color color, float lifetime, bool crystal)
        {
            // The static flag means the warning is logged once per session, naming only the first
            // prefab that failed.
            if (!_fallbackWarned)
            {
                _fallbackWarned = true;
                Plugin.Log.LogWarning("[Rift] 레이드 VFX 프리팹을 못 만들어 단순 원판/링으로 대체 표시합니다(첫 대상: " + prefabName + ")");
            }

            // 원판·링·본체 공용 재질
            Material mat = PlainsVFX.LineMat();
            float r = Mathf.Max(0.1f, radius);

            GameObject root = new GameObject("Rift_RaidFallback_" + prefabName);
            // Only the root takes pos and rot. The children use local offsets, so they move and
            // turn with it.
            root.transform.SetPositionAndRotation(pos, rot);
            if (lifetime > 0f)
            {
                Object.Destroy(root, lifetime);
            }

            GameObject disc = new GameObject("Disc");
            disc.transform.SetParent(root.transform, false);
            // The disc is scaled by r on x and z only. ScaleDisc later finds this child by the
            // name "Disc" and applies the same scaling.
            disc.transform.localScale = new Vector3(r, 1f, r);
            disc.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.DiscMesh();
            MeshRenderer discRenderer = disc.AddComponent<MeshRenderer>();
            discRenderer.sharedMaterial = mat;
            discRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            discRenderer.receiveShadows = false;
            // The disc gets 30% of the given alpha, so the outline ring reads stronger than the
            // fill.
            Tint(discRenderer, new Color(color.r, color.g, color.b, color.a * 0.3f));

            GameObject ringGo = new GameObject("Ring");
            ringGo.transform.SetParent(root.transform, false);
            // The ring sits 0.03 above the disc to keep the two from z-fighting.
            ringGo.transform.localPosition = Vector3.up * 0.03f;
            LineRenderer ring = ringGo.AddComponent<LineRenderer>();
            ring.loop = true;
            // Local-space points let the ring follow the root's position and rotation.
            ring.useWorldSpace = false;
            ring.positionCount = FallbackRingPoints;
            ring.startWidth = ring.endWidth = 0.2f;
            ring.sharedMaterial = mat;
            ring.startColor = ring.endColor = new Color(color.r, color.g, color.b, Mathf.Clamp01(color.a));
            ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ring.receiveShadows = false;
            for (int i = 0; i < FallbackRingPoints; i++)
            {
                // The 48 points are evenly spaced. For example, i = 12 gives angle π/2 and the
                // point (0, 0, r), and the loop flag closes the last gap.
                float a = i / (float)FallbackRingPoints * Mathf.PI * 2f;
                ring.SetPosition(i, new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
            }

            if (crystal)
            {
                // 기다란 결정 본체 — Collider는 제거해 물리 간섭을 없앤다
                GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                body.name = "Body";
                Collider col = body.GetComponent<Collider>();
                if (col != null)
                {
                    Object.Destroy(col);
                }

                body.transform.SetParent(root.transform, false);
                // Unity's cylinder primitive is 2 units tall. With a y scale of 1.05 it is 2.1
                // tall, and centering it at 1.05 puts its base on the root.
                body.transform.localPosition = Vector3.up * 1.05f;
                body.transform.localScale = new Vector3(0.8f, 1.05f, 0.8f);
                MeshRenderer bodyRenderer = body.GetComponent<MeshRenderer>();
                bodyRenderer.sharedMaterial = mat;
                bodyRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                bodyRenderer.receiveShadows = false;
                // The body's alpha is fixed at 0.85, whatever alpha the caller passed in.
                Tint(bodyRenderer, new Color(color.r, color.g, color.b, 0.85f));
            }

            return root;
        }

        /// <summary>
        /// This one block is shared by SetFloat, SetVector and SetAlpha. Each of them first reads
        /// the renderer's current block into it, so values set earlier on that renderer are kept.
        /// </summary>
        private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();

        // 폴백 메시는 공유 재질이라 MaterialPropertyBlock로 인스턴스별 색(_Color)을 입히고,
        // 그 색을 FallbackTint에 기억해 페이드 때 다시 쓴다
        private static void Tint(Renderer r, Color c)
        {
            // Tint is called only once per renderer in BuildFallback, so each piece gets one
            // FallbackTint.
            r.gameObject.AddComponent<FallbackTint>().Color = c;
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetColor("_Color", c);
            r.SetPropertyBlock(block);
        }

        // 생성물을 즉시 파괴한다.
        internal static void Kill(GameObject go)
        {
            if (go != null)
            {
                Object.Destroy(go);
            }
        }

        // 생성물 안의 원판(자식 이름 기본 "Disc")을 반경 r로 맞춘다.
        internal static void ScaleDisc(GameObject root, float r, string child = "Disc")
        {
            // Non-positive radii are ignored, leaving the current scale in place.
            if (root == null || r <= 0f)
            {
                return;
            }

            // Transform.Find looks at direct children or a slash-separated path, not at all
            // descendants.
            Transform disc = root.transform.Find(child);
            if (disc != null)
            {
                disc.localScale = new Vector3(r, 1f, r);
            }
        }

        // 생성물(프리팹/폴백)의 렌더러 — child가 null이면 생성물 전체, 아니면 해당 자식 한정.
        // 파티클 렌더러는 제외한다.
        internal static Renderer[] Renderers(GameObject root, string child)
        {
            if (root == null)
            {
                // An empty array rather than null lets callers pass the result straight to the
                // setters below.
                return new Renderer[0];
            }

            Transform node = child == null ? root.transform : root.transform.Find(child);
            if (node == null)
            {
                return new Renderer[0];
            }

            List<Renderer> list = new List<Renderer>();
            // The true argument includes inactive children, so parts that are switched on later
            // are still collected.
            foreach (Renderer r in node.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer)
                {
                    continue; // 파티클 효과는 원본 유지
                }

                list.Add(r);
            }

            return list.ToArray();
        }

        internal static void SetFloat(Renderer[] rs, string prop, float value)
        {
            if (rs == null)
            {
                return;
            }

            foreach (Renderer r in rs)
            {
                if (r == null)
                {
                    continue;
                }

                // Reading the existing block first keeps other per-renderer properties, such as a
                // tint set by SetAlpha.
                r.GetPropertyBlock(Block);
                Block.SetFloat(prop, value);
                r.SetPropertyBlock(Block);
            }
        }

        internal static void SetVector(Renderer[] rs, string prop, Vector4 value)
        {
            if (rs == null)
            {
                return;
            }

            foreach (Renderer r in rs)
            {
                if (r == null)
                {
                    continue;
                }

                r.GetPropertyBlock(Block);
                Block.SetVector(prop, value);
                r.SetPropertyBlock(Block);
            }
        }

        internal static void SetAlpha(Renderer[] rs, float alpha)
        {
            if (rs == null)
            {
                return;
            }

            foreach (Renderer r in rs)
            {
                if (r == null)
                {
                    continue;
                }

                // 폴백 생성물은 기록해 둔 색을, 그 외에는 재질의 _Color를 기준으로 알파를 줄인다
                Color c;
                FallbackTint tint = r.GetComponent<FallbackTint>();
                if (tint != null)
                {
                    c = tint.Color;
                }
                else
                {
                    Material m = r.sharedMaterial;
                    if (m == null || !m.HasProperty("_Color"))
                    {
                        // Renderers with no material or no _Color are skipped, so their alpha is
                        // not changed.
                        continue;
                    }

                    c = m.GetColor("_Color");
                }

                // The alpha always scales the base colour and never the last faded value, so
                // repeated calls with 0.5 stay at half rather than compounding.
                c.a *= alpha;
                r.GetPropertyBlock(Block);
                Block.SetColor("_Color", c);
                r.SetPropertyBlock(Block);
            }
        }

        private static System.Collections.IEnumerator FadeRoutine(GameObject go, float seconds)
        {
            // Emitters stop first, so existing particles can finish while the mesh renderers fade.
            StopParticles(go);
            Renderer[] rs = Renderers(go, null);
            // Example: with seconds = 2, at t = 0.5 the alpha factor is 0.75. The final frames
            // approach 0 before the object is destroyed.
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                // The object can be destroyed during the fade, for example by the delayed Destroy
                // in FadeAndDestroy.
                if (go == null)
                {
                    yield break;
                }

                SetAlpha(rs, 1f - t / seconds);
                yield return null;
            }

            if (go != null)
            {
                Object.Destroy(go);
            }
        }

        internal static void StopParticles(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                // StopEmitting lets live particles finish their lifetime instead of vanishing at
                // once.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        // 지정한 자식의 파티클을 재생한다(자식 자체에 없으면 그 아래 전부)
        internal static void PlayChild(GameObject root, string child)
        {
            if (root == null)
            {
                return;
            }

            Transform t = root.transform.Find(child);
            if (t == null)
            {
                return;
            }

            ParticleSystem ps = t.GetComponent<ParticleSystem>();
            if (ps != null)
            {
                // Play(true) also starts the child systems under this one, which is why the loop
                // below is skipped.
                ps.Play(true);
                return;
            }

            foreach (ParticleSystem p in t.GetComponentsInChildren<ParticleSystem>(true))
            {
                p.Play(true);
            }
        }

        // 파티클을 멈추고 seconds 동안 페이드한 뒤 파괴한다
        internal static void FadeAndDestroy(MonoBehaviour host, GameObject go, float seconds)
        {
            if (go == null)
            {
                return;
            }

            // 호스트가 없거나 비활성이면 코루틴을 돌릴 수 없으므로 즉시 파괴한다.
            if (host == null || seconds <= 0f || !host.isActiveAndEnabled)
            {
                Object.Destroy(go);
                return;
            }

            // This backup destroy removes the object even if the coroutine stops early, for
            // example when the host is disabled during the fade.
            Object.Destroy(go, seconds + 0.5f);
            host.StartCoroutine(FadeRoutine(go, seconds));
        }

        internal static void FadeAll<T>(MonoBehaviour host, Dictionary<int, T> dict, System.Func<T, GameObject> root, float seconds)
        {
            foreach (T v in dict.Values)
            {
                // The root selector picks out the GameObject inside each stored value.
                FadeAndDestroy(host, root(v), seconds);
            }

            // Clearing after the loop leaves the dictionary empty, even though the objects may
            // still be fading.
            dict.Clear();
        }

        internal static void FadeAll(MonoBehaviour host, Dictionary<int, GameObject> dict, float seconds)
        {
            foreach (GameObject g in dict.Values)
            {
                FadeAndDestroy(host, g, seconds);
            }

            dict.Clear();
        }

        // 게임 카메라 흔들림(range 안에서만)
        internal static void Shake(Vector3 pos, float strength, float range = 40f)
        {
            // Does nothing when no GameCamera instance exists. Only cameras within range of pos
            // feel the shake.
            GameCamera.instance?.AddShake(pos, range, strength, false);
        }

        // 파괴된 소유자 키를 사전에서 제거한다
        internal static void PruneDead<T>(Dictionary<BossPhaseController, T> dict)
        {
            if (dict.Count == 0)
            {
                return;
            }

            // The list is created only when a dead key is found, so the common case allocates
            // nothing.
            List<BossPhaseController> dead = null;
            foreach (BossPhaseController key in dict.Keys)
            {
                // The overloaded Unity == reports destroyed controllers as null, even though the
                // key object itself still exists.
                if (key == null)
                {
                    (dead ?? (dead = new List<BossPhaseController>())).Add(key);
                }
            }

            if (dead == null)
            {
                return;
            }

            foreach (BossPhaseController key in dead)
            {
                // Removal happens after the key loop, because changing the dictionary while
                // enumerating it would throw.
                dict.Remove(key);
            }
        }

        // 소유자별 레이드 VFX 상태를 지연 초기화한다
        internal static T StateFor<T>(Dictionary<BossPhaseController, T> dict, BossPhaseController owner) where T : class, new()
        {
            // Dead owners are cleared first, so a new controller never inherits state stored under
            // a destroyed one.
            PruneDead(dict);
            T state;
            if (!dict.TryGetValue(owner, out state))
            {
                state = new T();
                dict[owner] = state;
            }

            return state;
        }
    }
}
