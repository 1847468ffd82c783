/*
 * Builds and animates the visuals for the frost jar mechanic and makes no gameplay decisions of
 * its own. Each view first asks PlainsBundle for a named prefab and, when that returns null,
 * builds a fallback from primitives, rings, particles and text in the shared ice colours. Static
 * helpers spawn one-shot bursts, a shatter effect and a projectile whose arc runs as a coroutine
 * hosted by the boss phase controller. The ground pool, per-player head jar, giant jar and boss
 * ice shell are built by their Create methods and then driven by outside calls such as SetCells,
 * SetProgress, SetCharged, Launch, Pop and Shatter, while each Update handles pulsing, following
 * and billboarding.
 */
using System.Collections;
using Rift.Audio;
using Rift.Boss;
using Rift.Boss.Skills;
using UnityEngine;

namespace Rift.VFX;

/// <summary>
/// 서리 시럽 항아리 (plains_frost_jar) — 연출 레이어.
/// 채집/폭발 판정은 없다 — 여기는 보이기만 한다.
/// 상수(반경 등)도 표시 레이어 이야기라 여기에 둔다.
/// </summary>
internal static class FrostJarViews
{
    /// <summary>얼음 색 — RGB(140,215,255), 두껍게·불투명이 원칙.</summary>
    internal static readonly Color Ice = new Color(0.55f, 0.85f, 1f, 1f);
    /// <summary>하얀 결정색 — RGB(242,250,255). 찬 백색.</summary>
    internal static readonly Color White = new Color(0.95f, 0.98f, 1f, 1f);
    /// <summary>작은 항아리/거대 항아리 몸체 — 반투명 유리에 차가운 틴트.</summary>
    internal static readonly Color IceGlass = new Color(0.7f, 0.9f, 1f, 0.35f);
    /// <summary>점액 대용 — 은은히 빛나는 얼음 액체.</summary>
    internal static readonly Color IceLiquid = new Color(0.45f, 0.78f, 1f, 0.8f);

    // ---------------------------------------------------------- 파밍/공용

    /// <summary>버스트 프리팹이 없을 때 쓰는 기본 폭발.</summary>
    internal static void BurstAt(Vector3 pos, Color color, int count, float speed, float life, float size)
    {
        // Each burst gets its own host object so it outlives whatever spawned it; the host is
        // destroyed one second after the particle life, so life 0.9 removes it at 1.9 s.
        var go = new GameObject("Rift_FrostBurst");
        go.transform.position = pos;
        SwampJarPrefabVFX.Burst(go.transform, Vector3.zero, color, count, speed, life, size);
        Object.Destroy(go, life + 1f);
    }

    /// <summary>
    /// 사격/채집 적중의 짧은 깨짐. 번들 프리팹이 있으면 그걸 쓰고,
    /// 없으면 위 BurstAt으로 폴백.
    /// </summary>
    internal static GameObject ShatterHit(Vector3 pos)
    {
        // The prefab instance is destroyed after a fixed 3 s, while the fallback path returns
        // null, so callers must accept a null result.
        var def = PlainsBundle.Get("Plains_FrostShatter");
        if (def != null)
        {
            var go = Object.Instantiate(def, pos, Quaternion.identity);
            Object.Destroy(go, 3f);
            return go;
        }
        // The fallback stacks two bursts: 22 white particles at speed 5 and size 0.25, then 14 ice
        // particles at speed 3.5 and size 0.18.
        BurstAt(pos, White, 22, 5f, 0.9f, 0.25f);
        BurstAt(pos, Ice, 14, 3.5f, 0.8f, 0.18f);
        return null;
    }

    /// <summary>서리 항아리 발사체 — 구체+궤적, 보스를 향해 포물선으로 난다.</summary>
    internal static GameObject Projectile(BossPhaseController owner, Vector3 from, float flight, float scale)
    {
        var go = new GameObject("Rift_FrostProjectile");
        go.transform.position = from;
        SwampJarPrefabVFX.Prim(go, go.transform, PrimitiveType.Sphere, "orb",
            new Color(White.r, White.g, White.b, 0.9f),
            Vector3.zero, Vector3.one * 2f * scale, out _);
        // The trail tapers from 1.2 × scale to zero width and fades from ice blue to transparent
        // white over 0.6 s.
        var trail = go.AddComponent<TrailRenderer>();
        trail.time = 0.6f;
        trail.startWidth = 1.2f * scale;
        trail.endWidth = 0f;
        trail.sharedMaterial = MistVFX.LineMat();
        trail.startColor = new Color(Ice.r, Ice.g, Ice.b, 0.8f);
        trail.endColor = new Color(White.r, White.g, White.b, 0f);
        // The arc coroutine runs on owner, so owner must be an active MonoBehaviour; flight is
        // floored at 0.2 s so the t / flight division in the routine never sees zero or a negative
        // value.
        owner.StartCoroutine(ProjectileRoutine(owner, go, from, Mathf.Max(0.2f, flight)));
        return go;
    }

    static IEnumerator ProjectileRoutine(BossPhaseController owner, GameObject go, Vector3 from, float flight)
    {
        float t = 0f;
        // The loop ends when the flight time is used up, when the projectile has been destroyed
        // elsewhere, or when the owner is gone.
        while (t < flight && go != null && owner != null)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / flight);
            var boss = owner.Boss;
            // The target is read again every frame, so the projectile follows a moving boss,
            // aiming at 60% of its height; with no boss the target falls back to the start point.
            Vector3 target = boss != null ? boss.transform.position + Vector3.up * boss.GetHeight() * 0.6f : from;
            var p = Vector3.Lerp(from, target, k);
            // The sine adds the arc height on top of the straight line: zero at both ends and 6
            // units at the midpoint, so with flight 1 s and t 0.5 s, k is 0.5 and the orb is 6
            // units above the line.
            p.y += Mathf.Sin(k * Mathf.PI) * 6f;
            go.transform.position = p;
            yield return null;
        }
        if (go != null) Object.Destroy(go);
    }

    // ---------------------------------------------------------- 서리 웅덩이

    internal sealed class PoolView : MonoBehaviour
    {
        /// <summary>
        /// ColumnHeight shapes only the fallback column, and BurstLife is how long a detached
        /// prefab burst lives before it is destroyed.
        /// </summary>
        const float ColumnHeight = 4.5f;
        const float BurstLife = 2f;

        /// <summary>
        /// _mat is set only by the fallback build, so the breathing in Update has no effect on the
        /// prefab pool.
        /// </summary>
        Material _mat;
        /// <summary>
        /// _burst is set only when the prefab has a child named "Burst", and PlayBurstDetached
        /// clears it so it can play once.
        /// </summary>
        Transform _burst;
        float _t;
        float _radius;
        /// <summary>
        /// _popping keeps Pop to a single run and also freezes the breathing once removal starts.
        /// </summary>
        bool _popping;

        internal static PoolView Create(Vector3 pos, float radius)
        {
            var go = new GameObject("Rift_FrostPool");
            go.transform.position = PlainsRotaryVFX.SurfacePoint(pos) + Vector3.up * 0.1f;
            var v = go.AddComponent<PoolView>();
            v._radius = radius;

            var def = PlainsBundle.Get("Plains_FrostPool");
            if (def != null)
            {
                var model = Object.Instantiate(def, go.transform);
                model.transform.localPosition = Vector3.zero;
                // The pool radius is used directly as the prefab's X and Z scale, with Y left at
                // 1.
                model.transform.localScale = new Vector3(radius, 1f, radius);
                // 버스트는 모델 자식으로 기다렸다가 웅덩이 삭제와 같이 사라지면 튀지 못한다.
                // 채집 때는 Pop(true)가 떼어 재생한다.
                var burst = model.transform.Find("Burst");
                if (burst != null)
                {
                    v._burst = burst;
                    // The burst's particle systems, children included, are stopped at spawn so
                    // they stay silent until Pop(true) plays them.
                    foreach (var ps in burst.GetComponentsInChildren<ParticleSystem>(true)) ps.Stop(true);
                }
                return v;
            }

            // 기둥 — 원기둥(Prim), 피벗이 중심이라 위로 4.5/2(=2.25) 올린다.
            var column = new GameObject("column");
            column.transform.SetParent(go.transform, false);
            column.transform.localPosition = Vector3.up * (ColumnHeight * 0.5f);
            // The fallback column is 1.8 × radius wide, so radius 2 gives a 3.6-unit-wide column.
            column.transform.localScale = new Vector3(radius * 1.8f, ColumnHeight * 0.5f, radius * 1.8f);
            column.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Cylinder);
            v._mat = SwampJarPrefabVFX.Mat(go, new Color(Ice.r, Ice.g, Ice.b, 0.45f));
            column.AddComponent<MeshRenderer>().sharedMaterial = v._mat;

            // 바닥 링
            var ring = PlainsVFX.NewRing(go.transform, "rim", 0.12f, new Color(White.r, White.g, White.b, 0.9f));
            ring.transform.localScale = new Vector3(radius, 1f, radius);
            return v;
        }

        void Update()
        {
            // _t keeps running even after a pop, but only the alpha below depends on it.
            _t += Time.deltaTime;
            // 숨쉬듯 은은한 일렁임 (모양 규칙: 기둥은 숨쉬듯 0.38~0.48)
            if (_mat != null && !_popping)
                SwampJarPrefabVFX.SetCol(_mat, new Color(Ice.r, Ice.g, Ice.b,
                    0.38f + 0.1f * Mathf.Sin(_t * 3f)));
        }

        /// <summary>치우기 — picked=채집(버스트를 떼어 재생 후 곧 삭제), false=만료(버스트 없이 사라짐).</summary>
        internal void Pop(bool picked)
        {
            // Pop can be reached from both expiry and pickup, so a second call returns at once.
            if (_popping) return;   // 이미 치우는 중 — 만료+회수 동시에 와도 한 번만.
            _popping = true;
            // Only a picked prefab pool with a Burst child takes the detach path and is destroyed
            // at once. A fallback pickup gets a generic burst and then shrinks. Expiry always
            // shrinks with no burst.
            if (picked && _burst != null)
            {
                PlayBurstDetached();
                Object.Destroy(gameObject);
            }
            else
            {
                if (picked) FrostJarViews.BurstAt(transform.position + Vector3.up * 1.2f, White, 28, 3.2f, 0.8f, 0.16f);
                StartCoroutine(Shrink());
            }
        }

        /// <summary>프리팹 버스트 — 부모에서 떼어 현재 위치·크기로 재생, 끝나면 소멸.</summary>
        void PlayBurstDetached()
        {
            // The reference is cleared before the burst is detached, so the pool can never play it
            // twice.
            var t = _burst;
            _burst = null;
            // Detaching with worldPositionStays true keeps the burst's current world position and
            // scale, so it survives the pool's Destroy on the next line of Pop.
            t.SetParent(null, true);
            t.gameObject.SetActive(true);
            foreach (var ps in t.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            Object.Destroy(t.gameObject, BurstLife);
        }

        System.Collections.IEnumerator Shrink()
        {
            // The scale falls linearly from 1 to 0 over 0.25 s, so at t 0.1 it is 0.6, and the
            // object is destroyed when the loop ends.
            for (float t = 0f; t < 0.25f; t += Time.deltaTime)
            {
                transform.localScale = Vector3.one * (1f - t / 0.25f);
                yield return null;
            }
            Object.Destroy(gameObject);
        }
    }

    // ---------------------------------------------------------- 반짝 항아리 리드 표시 (참가자별, 머리 위)

    /// <summary>머리 위 작은 항아리 + 채우는 액체 + "3/4" 텍스트.</summary>
    internal sealed class HeadView : MonoBehaviour
    {
        /// <summary>
        /// _id is the player lookup key for Follow, and _cap is replaced in Create by the clamped
        /// capacity.
        /// </summary>
        long _id;
        int _cap = 4;
        Player _player;
        GameObject _root;
        Material _liquidMat;
        Transform _liquidT;
        TextMesh _text;
        bool _bundle;
        /// <summary>
        /// _lastCells remembers the previous count so sounds play only on an increase.
        /// </summary>
        int _lastCells;
        AudioSource _loop;
        Coroutine _loopStop;

        internal static HeadView Create(long id, int cap)
        {
            var go = new GameObject("Rift_FrostHead_" + id);
            var v = go.AddComponent<HeadView>();
            // Capacity is floored at 1 so the n / _cap division in SetCells is always defined.
            v._id = id; v._cap = Mathf.Max(1, cap);

            var def = PlainsBundle.Get("Plains_FrostJarHead");
            if (def != null)
            {
                var model = Object.Instantiate(def, go.transform);
                model.transform.localPosition = Vector3.zero;
                v._root = model;
                v._bundle = true;
                // In the prefab path _liquidT stays null, so fill is driven only through the
                // material's fill float.
                v._liquidMat = SwampJarPrefabVFX.ChildMat(model, "Liquid");
            }
            else
            {
                v._root = new GameObject("model");
                v._root.transform.SetParent(go.transform, false);
                // 항아리 — 몸통(구)+목(원기둥) 유리, 액체는 채움 양에 따라 차오른다.
                SwampJarPrefabVFX.Prim(go, v._root.transform, PrimitiveType.Sphere, "Body", IceGlass,
                    new Vector3(0f, 0.25f, 0f), Vector3.one * 0.38f, out _);
                SwampJarPrefabVFX.Prim(go, v._root.transform, PrimitiveType.Cylinder, "Neck", IceGlass,
                    new Vector3(0f, 0.47f, 0f), new Vector3(0.14f, 0.05f, 0.14f), out _);
                var liquid = SwampJarPrefabVFX.Prim(go, v._root.transform, PrimitiveType.Sphere, "Liquid", IceLiquid,
                    new Vector3(0f, 0.25f, 0f), new Vector3(0.33f, 0.01f, 0.33f), out v._liquidMat);
                v._liquidT = liquid.transform;
            }

            // 카운트 텍스트
            v._text = SwampJarPrefabVFX.Text(go.transform, "count", 0.07f, new Vector3(0f, 0.95f, 0f));
            // The first SetCells(0) makes no sound because 0 does not exceed _lastCells, and
            // Follow places the view before its first frame.
            v.SetCells(0);
            v.Follow();
            SwampJarAudio.Play("swamp_jar_place", v.transform.position, 0f);
            return v;
        }

        /// <summary>채운 칸 수. 칸이 늘면 채움 소리, 꽉 차면 가득 찬 소리.</summary>
        internal void SetCells(int n)
        {
            // Counts outside 0..cap are clamped, so 6 with cap 4 is shown as 4/4.
            n = Mathf.Clamp(n, 0, _cap);
            if (n > _lastCells)
            {
                // Reaching the cap cuts the fill loop short and plays the full sound. A drop in
                // count updates the display silently.
                if (n >= _cap) { StopFill(); SwampJarAudio.Play("swamp_jar_full", transform.position, 0f); }
                else FillBlip();
            }
            _lastCells = n;
            float f = (float)n / _cap;
            _text.text = n + "/" + _cap;
            _text.color = n >= _cap ? White : new Color(0.7f, 0.92f, 1f);   // 꽉 차면 밝은 백색 강조
            if (_bundle)
            {
                SwampJarPrefabVFX.SetFloat(_liquidMat, SwampJarPrefabVFX.Fill_, f);
            }
            else if (_liquidT != null)
            {
                // The fallback liquid grows from the bottom. With cap 4 and n 3, f is 0.75, the Y
                // scale is 0.2475 and the centre sits at 0.08 + 0.1275 = 0.2075. The 0.01 floor
                // keeps the disc visible when empty.
                _liquidT.localScale = new Vector3(0.33f, Mathf.Max(0.01f, 0.33f * f), 0.33f);
                _liquidT.localPosition = new Vector3(0f, 0.08f + 0.17f * f, 0f);   // 바닥부터 차오름
            }
        }

        /// <summary>칸이 차오를 때 채집 소리 — 항아리에 붙어 0.6초 동안 루프, 연속이면 이어진다.</summary>
        void FillBlip()
        {
            // The loop starts once and is reused. Each new fill restarts the 0.6 s stop timer, so
            // fills closer together than 0.6 s keep one loop playing.
            if (_loop == null) _loop = SwampJarAudio.StartLoop("swamp_jar_fill_loop", transform);
            if (_loopStop != null) StopCoroutine(_loopStop);
            _loopStop = StartCoroutine(StopFillLater());
        }

        IEnumerator StopFillLater()
        {
            yield return new WaitForSeconds(0.6f);
            StopFill();
        }

        void StopFill()
        {
            // StopFill can be called repeatedly, because it clears _loop after stopping it.
            if (_loop != null) SwampJarAudio.StopLoop(_loop);
            _loop = null;
        }

        void OnDestroy() => StopFill();   // 파괴돼도 루프가 남지 않게

        /// <summary>플레이어를 찾아 머리 위로 따라가고, 로그아웃/사망 중이면 숨긴다.</summary>
        void Follow()
        {
            // Once found, the player is cached; while none is found the lookup is repeated every
            // frame.
            if (_player == null) _player = FrostJarVFX.FindPlayer(_id);
            bool alive = _player != null && !_player.IsDead();
            // A missing or dead player only hides the model and the text. The view object stays,
            // and its position freezes until the player is alive again.
            if (_root != null && _root.activeSelf != alive) _root.SetActive(alive);
            if (_text != null && _text.gameObject.activeSelf != alive) _text.gameObject.SetActive(alive);
            if (alive) transform.position = _player.transform.position + Vector3.up * 2.3f;   // 머리 위
        }

        void Update()
        {
            Follow();
            // Only the count text is turned toward the camera; the jar model keeps its own
            // rotation.
            if (_text != null) SwampJarPrefabVFX.Billboard(_text.transform);
        }
    }

    // ---------------------------------------------------------- 거대한 서리 항아리 (채움 진행 표시)

    /// <summary>보스 시전 위치의 큰 항아리 — 채움 비율대로 액체가 차오르고, 충전되면 빛난다.</summary>
    internal sealed class GiantView : MonoBehaviour
    {
        /// <summary>발사구(입)의 월드 좌표.</summary>
        internal Vector3 Mouth;
        /// <summary>발사 전까지 주기적으로 밀어내는 반경(0이면 끔).</summary>
        internal float KeepoutRadius;
        /// <summary>
        /// _nextKeep starts at 0, so the first keepout push happens on the first Update.
        /// </summary>
        float _nextKeep;
        float _scale = 1f;
        float _fill;
        float _t;
        bool _bundle;
        bool _charged;
        bool _launched;
        Material _body;
        Material _liquidMat;
        Material _glowMat;
        Transform _liquidT;
        GameObject _aura;
        TextMesh _count;

        internal static GiantView Create(Vector3 pos, float radius, float keepout)
        {
            var go = new GameObject("Rift_FrostGiantJar");
            go.transform.position = pos;
            var v = go.AddComponent<GiantView>();
            // _scale maps radius to the base size of 1.2, so radius 2.4 gives scale 2, floored at
            // 0.1.
            v._scale = Mathf.Max(0.1f, radius / 1.2f);
            v.KeepoutRadius = keepout;

            var def = PlainsBundle.Get("Plains_FrostGiantJar");
            if (def != null)
            {
                var model = Object.Instantiate(def, go.transform);
                model.transform.localPosition = Vector3.zero;
                model.transform.localScale = Vector3.one * v._scale;
                v._bundle = true;
                v._body = SwampJarPrefabVFX.ChildMat(model, "Body");
                v._liquidMat = SwampJarPrefabVFX.ChildMat(model, "ChargeLiquid");
                var mouth = model.transform.Find("Mouth");
                // Mouth is a world point fixed at creation: the prefab's Mouth child if present,
                // otherwise 2.6 × scale above the base. It does not follow the jar if the jar
                // moves.
                v.Mouth = mouth != null ? mouth.position : (pos + Vector3.up * 2.6f * v._scale);
            }
            else
            {
                // The fallback sizes its primitives by radius directly. For radius of at least
                // 0.12 this equals 1.2 × _scale, the d that SetProgress uses.
                float g = radius;
                v.Mouth = pos + Vector3.up * 2.6f * v._scale;
                SwampJarPrefabVFX.Prim(go, go.transform, PrimitiveType.Sphere, "Body", IceGlass,
                    new Vector3(0f, g * 1.1f, 0f), Vector3.one * g * 2f, out v._body);
                SwampJarPrefabVFX.Prim(go, go.transform, PrimitiveType.Cylinder, "Neck", IceGlass,
                    new Vector3(0f, g * 2.35f, 0f), new Vector3(g * 0.75f, g * 0.35f, g * 0.75f), out _);
                var liquid = SwampJarPrefabVFX.Prim(go, go.transform, PrimitiveType.Sphere, "Liquid", IceLiquid,
                    new Vector3(0f, g * 0.25f, 0f), new Vector3(g * 1.7f, 0.01f, g * 1.7f), out v._liquidMat);
                v._liquidT = liquid.transform;
                SwampJarPrefabVFX.Ring(go.transform, "rim", g * 1.05f, 0.08f, new Color(White.r, White.g, White.b, 0.8f), g * 1.1f);
                SwampJarPrefabVFX.Prim(go, go.transform, PrimitiveType.Sphere, "Aura",
                    new Color(Ice.r, Ice.g, Ice.b, 0.22f),
                    new Vector3(0f, g * 1.1f, 0f), Vector3.one * g * 2.6f, out v._glowMat);
                // Only the fallback has an aura object. The prefab path shows its glow through the
                // body material's intensity.
                v._aura = go.transform.Find("Aura").gameObject;
                v._aura.SetActive(false);
            }

            v._count = SwampJarPrefabVFX.Text(go.transform, "count", 0.12f, new Vector3(0f, 3.4f * v._scale, 0f));
            v._count.color = White;
            v._count.text = "";
            return v;
        }

        /// <summary>채움 진행 갱신 — filled/required 비율만큼 액체가 차오른다.</summary>
        internal void SetProgress(int filled, int required)
        {
            // A required value of zero or less gives a fill of 0, but the text still shows the raw
            // "filled/required" pair.
            _fill = required > 0 ? Mathf.Clamp01((float)filled / required) : 0f;
            if (_count != null) _count.text = filled + "/" + required;
            if (_bundle)
            {
                SwampJarPrefabVFX.SetFloat(_liquidMat, SwampJarPrefabVFX.Fill_, _fill);
            }
            else if (_liquidT != null)
            {
                float d = 1.2f * _scale;
                _liquidT.localScale = new Vector3(d * 1.7f, Mathf.Max(0.01f, d * 1.7f * _fill), d * 1.7f);
                // The liquid's centre runs from d × 0.25 when empty to d × 1.1, the body centre,
                // when full. With radius 1.2 and 3 of 6 filled, d is 1.2, the Y scale is 1.02 and
                // the centre is at 0.3 + 0.51 = 0.81.
                _liquidT.localPosition = new Vector3(0f, d * 0.25f + d * 0.85f * _fill, 0f);   // 바닥부터 차오름
            }
        }

        /// <summary>충전 상태 — 켜지면 오라와 버스트, 이후 Update가 빛을 일렁인다.</summary>
        internal void SetCharged(bool on)
        {
            _charged = on;
            if (_aura != null) _aura.SetActive(on);
            // The burst fires on every call with true, not only when the state changes.
            if (on)
                FrostJarViews.BurstAt(transform.position + Vector3.up * 2.4f * _scale, White, 40, 4f, 1.2f, 0.3f);
        }

        /// <summary>발사 — 파티클을 뺀 렌더러를 끄고 잠시 뒤 파괴.</summary>
        internal void Launch()
        {
            _launched = true;
            // Particle renderers are left on so bursts already in flight can finish within the 0.5
            // s before the jar is destroyed.
            foreach (Renderer c in GetComponentsInChildren<Renderer>(true))
                if (!(c is ParticleSystemRenderer)) c.enabled = false;
            Object.Destroy(gameObject, 0.5f);
        }

        void Update()
        {
            _t += Time.deltaTime;
            // While not launched, the jar pushes characters out of KeepoutRadius every 0.25 s of
            // game time; a radius of 0 disables this.
            if (!_launched && KeepoutRadius > 0f && Time.time >= _nextKeep)
            {
                _nextKeep = Time.time + 0.25f;
                PoisonJarKeepout.Push(transform.position, KeepoutRadius);
            }
            if (_count != null) SwampJarPrefabVFX.Billboard(_count.transform);
            if (_launched || !_charged) return;
            // a swings between 0 and 1, so the prefab body intensity pulses between 1.2 and 1.8
            // and the fallback aura alpha between 0.15 and 0.30.
            float a = 0.5f + 0.5f * Mathf.Sin(_t * 3f);
            if (_bundle)
                SwampJarPrefabVFX.SetFloat(_body, SwampJarPrefabVFX.Intensity_, 1.2f + 0.6f * a);
            else if (_glowMat != null)
                SwampJarPrefabVFX.SetCol(_glowMat, new Color(Ice.r, Ice.g, Ice.b, 0.15f + 0.15f * a));
        }
    }

    // ---------------------------------------------------------- 보스 얼음 껍질

    /// <summary>보스 몸을 감싸는 얼음 껍질 — 정해진 시간 뒤 스스로 사라지고, Shatter로 깨진다.</summary>
    internal sealed class BodyView : MonoBehaviour
    {
        internal static BodyView Create(Character boss, float seconds)
        {
            // The radius is floored at 0.5 and the height at 1, so a tiny or zero-sized boss still
            // gets a visible shell.
            float r = Mathf.Max(0.5f, boss.GetRadius());
            float h = Mathf.Max(1f, boss.GetHeight());
            var go = new GameObject("Rift_FrostBody");
            // Parenting to the boss at local zero makes the shell move with the boss.
            go.transform.SetParent(boss.transform, false);
            var v = go.AddComponent<BodyView>();

            var def = PlainsBundle.Get("Plains_FrostBody");
            if (def != null)
            {
                var model = Object.Instantiate(def, go.transform);
                model.transform.localPosition = Vector3.zero;
                model.transform.localScale = new Vector3(r * 2f, h, r * 2f);
            }
            else
            {
                SwampJarPrefabVFX.Prim(go, go.transform, PrimitiveType.Capsule, "shell",
                    new Color(Ice.r, Ice.g, Ice.b, 0.32f),
                    new Vector3(0f, h * 0.5f, 0f), new Vector3(r * 2.4f, h * 0.55f, r * 2.4f), out _);
                MistVFX.NewParticles(go.transform, "snow", new Vector3(0f, h * 0.5f, 0f), Vector3.zero,
                    new Color(White.r, White.g, White.b, 0.8f), 0.05f, 0.12f, 1.2f, 18f, 0.3f,
                    ParticleSystemShapeType.Sphere, r, 0f, false, 60);
            }

            // The shell removes itself 3 s after the given duration, and that duration is floored
            // at 1 s. Shatter can remove it earlier.
            Object.Destroy(go, Mathf.Max(1f, seconds) + 3f);
            return v;
        }

        /// <summary>껍질 깨짐 — 흰·얼음색 버스트 후 삭제.</summary>
        internal void Shatter()
        {
            var pos = transform.position;
            // Both bursts sit on their own host objects, so destroying the shell right after does
            // not cut them off.
            FrostJarViews.BurstAt(pos + Vector3.up * 1.5f, White, 60, 7f, 1.4f, 0.4f);
            FrostJarViews.BurstAt(pos + Vector3.up * 1.5f, Ice, 40, 5f, 1.2f, 0.3f);
            Object.Destroy(gameObject);
        }
    }
}
