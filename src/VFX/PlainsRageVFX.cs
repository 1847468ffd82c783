/*
 * Turns numbered boss rage-pattern events into sound, camera shake, HUD gauges, banners and visual
 * objects. Event is the single entry point and dispatches on the event type, and sometimes on id,
 * to one handler per effect. Each handler prefers a prefab from PlainsBundle and otherwise builds
 * a procedural version from line rings and primitive meshes, animated by coroutines that run on
 * the owner component. Static fields hold the current volcano, its prefab effect, the stun stars
 * and the charge object. A new rise or stun therefore removes the previous one, and later events
 * such as hit, gauge end, explode and charge end act on what earlier events created.
 */
using System.Collections;
using Rift.Arena;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Audio;
using Rift.Gimmick;
using Rift.Util;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>빙하티르(YagluthBoss) 분노 패턴 전용 연출.
    ///
    /// 이벤트 타입 85~94는 [RIFT_BOSS_YAGLUTH_EVENT] 로그 타입과 번호를 맞췄다.
    /// 번들 없는 실행도 진행 불능이 되지 않도록
    /// 프로시저럴 폴백을 함께 제공한다.</summary>
    internal static class PlainsRageVFX
    {
        /// <summary>
        /// These names are looked up in PlainsBundle. PrefabVolcano also names the runtime root
        /// object that VolcanoRise creates.
        /// </summary>
        internal const string PrefabVolcano = "Rift_RageVolcano";
        internal const string PrefabCircle = "Rift_RageVolcanoCircle";
        internal const string PrefabCharge = "Rift_YagluthCharge";
        internal const string PrefabStars = "Rift_StunStars";
        internal const string PrefabWrath = "Rift_WrathWave";
        /// <summary>
        /// Widens the circle prefab and the procedural mound relative to the event radius; radius 5
        /// gives a footprint scale of 8.
        /// </summary>
        const float CircleScale = 1.6f;
        /// <summary>
        /// How long the detached Explode child of the volcano effect lives after it is activated.
        /// </summary>
        const float ExplodeLifeSeconds = 6f;
        static readonly Color Ember = new Color(1f, 0.5f, 0.12f, 1f);
        static readonly Color Magma = new Color(0.55f, 0.1f, 0.04f, 1f);

        /// <summary>
        /// _volcano is the root of the active volcano. _volcanoFx is set only when the volcano
        /// effect prefab exists, and DestroyVolcano clears both fields together.
        /// </summary>
        static GameObject _volcano;
        static Transform _volcanoFx;
        static GameObject _stun;
        /// <summary>
        /// Set only on the prefab charge path, so ChargeEnd can hide that instance's Immune child.
        /// </summary>
        static GameObject _charge;

        /// <summary>
        /// Returns the created object, or null when the event only plays sound, HUD or gameplay
        /// effects. The meaning of f depends on type: seconds for charge and stun, radius for rise,
        /// explode and wrath, and a gauge value for VolcanoGauge. id picks a sub-case for
        /// VolcanoRise and VolcanoGauge and is the text index for BossShout.
        /// </summary>
        internal static GameObject Event(BossPhaseController owner, int id, int type, Vector3 pos, float f)
        {
            if (owner == null) return null;
            switch (type)
            {
                case (int)RiftEventLog.PlainsVfxType.RageCharge:
                    return Charge(owner, pos, f);
                case (int)RiftEventLog.PlainsVfxType.RageChargeEnd:
                    return ChargeEnd(owner, pos);
                case (int)RiftEventLog.PlainsVfxType.VolcanoRise:
                    // id 1 on VolcanoRise is a hit on the existing volcano, not a new one.
                    if (id == 1) { VolcanoHit(pos); return null; }
                    return VolcanoRise(owner, pos, f);
                case (int)RiftEventLog.PlainsVfxType.VolcanoGauge:
                    // id 1 shows the gauge only for a local player inside the arena. Any other id
                    // hides it without checking the arena and queues the volcano for delayed
                    // removal.
                    if (id == 1) { if (LocalInArena(owner)) RageGaugeHud.Show(owner, f); }
                    else { RageGaugeHud.Hide(); ScheduleVolcanoCleanup(owner); }
                    return null;
                case (int)RiftEventLog.PlainsVfxType.VolcanoExplode:
                    return Explode(owner, pos, f);
                case (int)RiftEventLog.PlainsVfxType.BossStun:
                    return StunBegin(owner, f);
                case (int)RiftEventLog.PlainsVfxType.BossStunEnd:
                    StunEnd(); return null;
                case (int)RiftEventLog.PlainsVfxType.WrathWave:
                    return Wrath(owner, pos, f);
                case (int)RiftEventLog.PlainsVfxType.LocalStun:
                    LocalStun(owner, f); return null;
                case (int)RiftEventLog.PlainsVfxType.SummonFlash:
                    return SummonFlash(owner, pos);
                case (int)RiftEventLog.PlainsVfxType.BossShout:
                    Shout(owner, id); return null;
                default:
                    return null;
            }
        }

        // ---------- 퍼텐셜 볼케이노 ----------

        static GameObject Charge(BossPhaseController owner, Vector3 pos, float seconds)
        {
            // The 0.5 s floor keeps the division in ChargeRoutine away from zero and keeps the
            // destroy delays positive; an input of 0 becomes 0.5.
            seconds = Mathf.Max(0.5f, seconds);
            // Sound plays only within 60 units, and the procedural sound is used only when
            // YagluthAudio.PlayCharge returns false.
            if (PlainsVFX.NearLocal(pos, 60f) && !YagluthAudio.PlayCharge(pos, seconds))
                ProceduralAudio.PlayGroundChargeSfx(pos, seconds);

            Character boss = owner.Boss;
            Vector3 bossPos = boss != null ? boss.transform.position : pos;

            var prefab = PlainsBundle.Get(PrefabCharge);
            if (prefab != null)
            {
                var go = UnityEngine.Object.Instantiate(prefab, bossPos, Quaternion.identity);
                var orb = go.transform.Find("Orb");
                if (orb != null)
                    orb.localPosition = Vector3.up * ((boss != null ? boss.GetHeight() : 4f) + 0.6f);
                UnityEngine.Object.Destroy(go, seconds + 1.5f);
                _charge = go;
                return go;
            }

            var root = new GameObject("Rift_RageCharge");
            root.transform.position = bossPos;
            var sphere = new GameObject("orb");
            sphere.transform.SetParent(root.transform, false);
            sphere.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Sphere);
            var orbRenderer = sphere.AddComponent<MeshRenderer>();
            orbRenderer.sharedMaterial = PlainsVFX.LineMat();
            var ring = PlainsVFX.NewRing(root.transform, "ring", 0.4f, Ember);
            // The coroutine animates and tracks the boss, then destroys the root when time runs
            // out. The timed destroy two seconds later still removes it if the coroutine stops
            // early with its owner.
            owner.StartCoroutine(ChargeRoutine(root, boss, sphere.transform, orbRenderer, ring, seconds));
            UnityEngine.Object.Destroy(root, seconds + 2f);
            return root;
        }

        static IEnumerator ChargeRoutine(GameObject root, Character boss, Transform orb,
            MeshRenderer orbRenderer, LineRenderer ring, float seconds)
        {
            var block = new MaterialPropertyBlock();
            float start = Time.time;
            // The loop stops when the root has been destroyed or the charge time has passed.
            while (root != null && Time.time - start < seconds)
            {
                // k runs from 0 to 1 over the charge. The pulse speeds up from 6 to 16 radians per
                // second, and the orb grows from 0.4 to 2.6 with a pulse of up to 10%. At k = 0.5
                // the base size is 1.5.
                float k = Mathf.Clamp01((Time.time - start) / seconds);
                if (boss != null) root.transform.position = boss.transform.position;
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * (6f + 10f * k));
                float size = Mathf.Lerp(0.4f, 2.6f, k) * (0.9f + 0.1f * pulse);
                orb.localPosition = Vector3.up * ((boss != null ? boss.GetHeight() : 4f) + 0.6f);
                orb.localScale = Vector3.one * size;
                var c = Color.Lerp(Ember, Color.white, k * 0.6f);
                block.SetColor("_Color", new Color(c.r, c.g, c.b, 0.35f + 0.35f * pulse));
                orbRenderer.SetPropertyBlock(block);

                // The ring closes in from scale 10 to 2 while its alpha rises from 0.3 to 0.9; at
                // k = 0.5 the scale is 6.
                float r = Mathf.Lerp(10f, 2f, k);
                ring.transform.localScale = new Vector3(r, 1f, r);
                ring.transform.localPosition = Vector3.up * 0.1f;
                ring.endColor = ring.startColor = new Color(1f, 0.55f, 0.15f, 0.3f + 0.6f * k);
                yield return null;
            }
            if (root != null) UnityEngine.Object.Destroy(root);
        }

        static GameObject ChargeEnd(BossPhaseController owner, Vector3 pos)
        {
            // Charge audio stops whatever the distance; only the burst sound is limited to 60
            // units.
            YagluthAudio.StopCharge();
            if (PlainsVFX.NearLocal(pos, 60f)) ProceduralAudio.PlayGroundBurstSfx(pos);
            // The prefab charge object is not destroyed here. Only its Immune child is hidden, and
            // the object ends on its own timed destroy.
            if (_charge != null)
            {
                var immune = _charge.transform.Find("Immune");
                if (immune != null) immune.gameObject.SetActive(false);
                _charge = null;
            }
            // Ring from radius 1 to 8.
            return ProceduralVFX.CreateExpandingRing(owner, pos, 1f, 8f, Ember, 0.5f, 0.2f);
        }

        // ---------- 불기둥 ----------

        static GameObject VolcanoRise(BossPhaseController owner, Vector3 pos, float radius)
        {
            // The radius floor of 1 keeps the mound, circle and effect scales from collapsing to
            // zero.
            radius = Mathf.Max(1f, radius);
            // Only one volcano exists at a time; any earlier one is removed before the new root is
            // built.
            DestroyVolcano();
            if (PlainsVFX.NearLocal(pos, 80f) && !YagluthAudio.PlayVolcanoRise(pos))
                ProceduralAudio.PlayGroundBurstSfx(pos);
            GameCamera.instance?.AddShake(pos, 60f, 1.5f);

            var go = new GameObject(PrefabVolcano);
            go.transform.position = pos;

            var circlePrefab = PlainsBundle.Get(PrefabCircle);
            if (circlePrefab != null)
            {
                var c = UnityEngine.Object.Instantiate(circlePrefab, pos + Vector3.up * 0.05f, Quaternion.identity, go.transform);
                c.transform.localScale = new Vector3(radius * CircleScale, 1f, radius * CircleScale);
            }
            else
            {
                var ring = PlainsVFX.NewRing(go.transform, "rim", 0.5f, Ember);
                ring.transform.localScale = new Vector3(radius, 1f, radius);
                ring.transform.localPosition = Vector3.up * 0.1f;
            }

            var fxPrefab = PlainsBundle.Get(PrefabVolcano);
            if (fxPrefab != null)
            {
                var fxGo = UnityEngine.Object.Instantiate(fxPrefab, pos, Quaternion.identity, go.transform);
                // The effect prefab is scaled by radius / 5, so radius 5 gives scale 1. _volcanoFx
                // is only set here, which means VolcanoHit and Explode can only reach their prefab
                // children when this prefab exists.
                fxGo.transform.localScale = Vector3.one * (radius / 5f);
                _volcanoFx = fxGo.transform;
            }
            else
            {
                var mound = new GameObject("mound");
                mound.transform.SetParent(go.transform, false);
                mound.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Cylinder);
                var moundRenderer = mound.AddComponent<MeshRenderer>();
                moundRenderer.sharedMaterial = PlainsVFX.LineMat();
                var block = new MaterialPropertyBlock();
                block.SetColor("_Color", new Color(Magma.r, Magma.g, Magma.b, 0.85f));
                moundRenderer.SetPropertyBlock(block);

                var glow = new GameObject("glow");
                glow.transform.SetParent(go.transform, false);
                glow.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.DiscMesh();
                var glowRenderer = glow.AddComponent<MeshRenderer>();
                glowRenderer.sharedMaterial = PlainsVFX.LineMat();
                owner.StartCoroutine(MoundRoutine(go, mound.transform, glow.transform, glowRenderer, radius));
            }

            _volcano = go;
            // The 240 s timed destroy removes the volcano even if no gauge-end or explode event
            // arrives.
            UnityEngine.Object.Destroy(go, 240f);
            return go;
        }

        static IEnumerator MoundRoutine(GameObject root, Transform mound, Transform glow,
            MeshRenderer glowRenderer, float radius)
        {
            var block = new MaterialPropertyBlock();
            // The mound rises to 0.8 × radius over 1.5 s with SmoothStep easing. A Unity cylinder
            // primitive is 2 units tall, so a Y scale of top * 0.5 gives height top, and centring
            // it at top * 0.5 puts its base on the ground. The 0.01 floor avoids a zero scale at
            // the start.
            float height = radius * 0.8f;
            float start = Time.time;
            // There is no time limit; the loop ends only when the root is destroyed.
            while (root != null)
            {
                float t = Time.time - start;
                float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 1.5f));
                float top = height * rise;
                mound.localScale = new Vector3(radius * CircleScale, Mathf.Max(0.01f, top * 0.5f), radius * CircleScale);
                mound.localPosition = Vector3.up * (top * 0.5f);
                glow.localScale = new Vector3(radius * 0.7f, 1f, radius * 0.7f);
                glow.localPosition = Vector3.up * (top + 0.05f);
                float pulse = 0.5f + 0.5f * Mathf.Sin(t * 5f);
                block.SetColor("_Color", new Color(1f, 0.45f + 0.2f * pulse, 0.1f, 0.6f + 0.3f * pulse));
                glowRenderer.SetPropertyBlock(block);
                yield return null;
            }
        }

        /// <summary>
        /// Unity destroys the object at the end of the frame, but the fields clear at once, so
        /// later events in the same frame already see no volcano.
        /// </summary>
        static void DestroyVolcano()
        {
            if (_volcano != null) UnityEngine.Object.Destroy(_volcano);
            _volcano = null;
            _volcanoFx = null;
        }

        static void VolcanoHit(Vector3 pos)
        {
            // A position within 0.1 units of the world origin (sqrMagnitude ≤ 0.01) counts as "no
            // position", and the current volcano's position is used instead. With no volcano, the
            // origin is passed through.
            YagluthAudio.PlayVolcanoHit(pos.sqrMagnitude > 0.01f ? pos
                : (_volcano != null ? _volcano.transform.position : pos));
            if (_volcanoFx == null) return;
            var hit = _volcanoFx.Find("Hit");
            if (hit == null) return;
            // The Hit child moves only when a real position was given; otherwise it plays where it
            // sits.
            if (pos.sqrMagnitude > 0.01f) hit.position = pos;
            // Passing true also includes inactive particle systems, so systems that are switched
            // off still get Play calls.
            foreach (ParticleSystem p in hit.GetComponentsInChildren<ParticleSystem>(true))
                p.Play();
        }

        static void ScheduleVolcanoCleanup(BossPhaseController owner)
        {
            var v = _volcano;
            // The coroutine receives a snapshot of the current volcano, so the cleanup targets
            // that object only.
            if (v != null) owner.StartCoroutine(CleanupLater(v));
        }

        static IEnumerator CleanupLater(GameObject v)
        {
            yield return new WaitForSeconds(8f);
            // After 8 s the volcano is removed only if it is still the current one; a newer
            // volcano from a later rise survives.
            if (v != null && v == _volcano) DestroyVolcano();
        }

        static GameObject Explode(BossPhaseController owner, Vector3 pos, float radius)
        {
            // The Explode child must be looked up before DestroyVolcano clears _volcanoFx.
            Transform explode = _volcanoFx != null ? _volcanoFx.Find("Explode") : null;
            if (explode != null)
            {
                // The child is detached with its world pose kept, so it outlives the volcano it
                // came from and is destroyed after ExplodeLifeSeconds.
                explode.SetParent(null, true);
                explode.gameObject.SetActive(true);
                UnityEngine.Object.Destroy(explode.gameObject, ExplodeLifeSeconds);
            }
            DestroyVolcano();
            if (PlainsVFX.NearLocal(pos, 100f) && !YagluthAudio.PlayVolcanoExplode(pos))
                ProceduralAudio.PlayGroundBurstSfx(pos);
            GameCamera.instance?.AddShake(pos, 80f, 3f);
            // With a prefab explosion, that object is returned. Otherwise a ring expands from
            // radius to 5 × radius and a ground burst of 1.5 × radius is added; only the burst is
            // returned.
            if (explode != null) return explode.gameObject;
            ProceduralVFX.CreateExpandingRing(owner, pos, radius, radius * 5f, Ember, 1f, 0.3f);
            return ProceduralVFX.CreateGroundBurst(owner, pos, radius * 1.5f, PlainsVFX.DeepRed, Color.white, 0.4f);
        }

        // ---------- 스턴 ----------

        internal static GameObject StunBegin(BossPhaseController owner, float seconds)
        {
            // Any earlier stars are removed first, so repeated stun events never stack.
            StunEnd();
            Character boss = owner.Boss;
            if (boss == null) return null;
            YagluthAudio.PlayBossStun(boss.transform.position);
            var prefab = PlainsBundle.Get(PrefabStars);
            // The prefab is created at its default pose, and StunFollower moves it above the boss
            // on its first Update.
            var go = prefab != null
                ? UnityEngine.Object.Instantiate(prefab)
                : new GameObject("Rift_RageStunStars");
            var follower = go.AddComponent<StunFollower>();
            // The stars last one second longer than the stun. The third argument asks for
            // procedural stars only when the prefab was missing.
            follower.Init(boss, seconds + 1f, prefab == null);
            _stun = go;
            return go;
        }

        internal static void StunEnd()
        {
            // The follower may already have destroyed the object, and Unity's null check treats
            // that object as null here.
            if (_stun != null) UnityEngine.Object.Destroy(_stun);
            _stun = null;
        }

        /// <summary>별이 보스를 따라다니도록 매 프레임 위치를 갱신한다.</summary>
        private sealed class StunFollower : MonoBehaviour
        {
            Character _boss;
            float _until;
            /// <summary>
            /// Filled only on the procedural path; on the prefab path it stays null and Update
            /// skips the orbit loop.
            /// </summary>
            Transform[] _orbit;

            internal void Init(Character boss, float seconds, bool procedural)
            {
                _boss = boss;
                _until = Time.time + seconds;
                if (!procedural) return;

                _orbit = new Transform[3];
                for (int i = 0; i < 3; i++)
                {
                    var star = new GameObject("star" + i);
                    star.transform.SetParent(transform, false);
                    star.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Sphere);
                    var r = star.AddComponent<MeshRenderer>();
                    r.sharedMaterial = PlainsVFX.LineMat();
                    var block = new MaterialPropertyBlock();
                    block.SetColor("_Color", new Color(1f, 0.9f, 0.3f, 0.95f));
                    r.SetPropertyBlock(block);
                    star.transform.localScale = Vector3.one * 0.6f;
                    _orbit[i] = star.transform;
                }
            }

            void Update()
            {
                // The stars remove themselves when the boss is gone or dead, or when the time is
                // up. StunEnd then finds the field already null.
                if (_boss == null || _boss.IsDead() || Time.time > _until)
                {
                    Destroy(gameObject);
                    return;
                }

                transform.position = _boss.transform.position + Vector3.up * (_boss.GetHeight() + 1.5f);
                for (int i = 0; _orbit != null && i < _orbit.Length; i++)
                {
                    // The three stars are 2π/3 apart and circle at 2.5 radians per second on a
                    // radius of 2.5, with a vertical bob of up to 0.375.
                    float a = Time.time * 2.5f + i * Mathf.PI * 2f / _orbit.Length;
                    _orbit[i].localPosition = new Vector3(Mathf.Cos(a), 0.15f * Mathf.Sin(Time.time * 4f + i), Mathf.Sin(a)) * 2.5f;
                }
            }
        }

        // ---------- 분노 브레스 ----------

        static GameObject Wrath(BossPhaseController owner, Vector3 pos, float radius)
        {
            radius = Mathf.Max(1f, radius);
            if (PlainsVFX.NearLocal(pos, 120f) && !YagluthAudio.PlayWrath(pos))
                ProceduralAudio.PlayGroundBurstSfx(pos);
            GameCamera.instance?.AddShake(pos, 80f, 2.5f);

            var prefab = PlainsBundle.Get(PrefabWrath);
            if (prefab != null)
            {
                var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                // The prefab is stretched on X and Z only, by the radius, and lasts 4 s. Without
                // the prefab, a ring grows from 1 to the radius.
                go.transform.localScale = new Vector3(radius, 1f, radius);
                UnityEngine.Object.Destroy(go, 4f);
                return go;
            }
            return ProceduralVFX.CreateExpandingRing(owner, pos, 1f, radius, PlainsVFX.DeepRed, 1.2f, 0.25f);
        }

        // ---------- 폴백들 ----------

        static void LocalStun(BossPhaseController owner, float seconds)
        {
            // The stun applies only to a local player who is alive and inside the owner's arena.
            if (!LocalInArena(owner)) return;
            PlayerStun.Apply(Player.m_localPlayer, seconds);
        }

        static GameObject SummonFlash(BossPhaseController owner, Vector3 pos)
        {
            if (PlainsVFX.NearLocal(pos, 60f) && !YagluthAudio.PlaySummon(pos))
                ProceduralAudio.PlayGroundBurstSfx(pos);
            return ProceduralVFX.CreateExpandingRing(owner, pos, 0.5f, 4f, Ember, 0.5f, 0.2f);
        }

        static void Shout(BossPhaseController owner, int index)
        {
            string text = RiftYagluthTexts.GetByIndex(index);
            if (text.Length == 0) return;
            Character boss = owner.Boss;
            // The overhead banner is shown whenever the boss exists; the centre-screen banner only
            // for a local player inside the arena.
            if (boss != null)
                RiftCenterBanner.ShowHead(boss.transform, Vector3.up * 5f, text, 5f);
            if (LocalInArena(owner)) RiftCenterBanner.Show(text, 5f);
        }

        // ---------- 공통 ----------

        internal static bool LocalInArena(BossPhaseController owner)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || owner == null) return false;
            // The arena is searched from the owner's position, not the player's.
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(owner.transform.position);
            if (arena == null) return false;
            Vector3 delta = player.transform.position - arena.transform.position;
            // The player must be within FloorRadius + 2 horizontally and within 15 vertically.
            // With FloorRadius 30, a player 31 units away and 10 units up counts as inside.
            return new Vector2(delta.x, delta.z).magnitude <= arena.FloorRadius + 2f
                   && Mathf.Abs(delta.y) <= 15f;
        }
    }
}
