/*
 * Plays the client-side visuals and sounds for a fourth boss phase: collapse warnings, landings
 * and healing springs, a shrinking lava edge, spin casts, rubble and shard falls, purify altars, a
 * final nova warning, falling debris, ambient ash, and a cap on nearby ring effects. Most helpers
 * spawn a bundle prefab with AshBundle.Spawn, play all of its particle systems, set a destroy
 * timer and register it with Track. When the spawn returns null, many fall back to procedural
 * rings or older skill and beacon paths. Static generation counters (_collapseGen, _shrinkGen,
 * _debrisGen) are bumped when a new effect starts, and running coroutines compare them each frame
 * so older animations stop. Numeric event dispatchers route by type code and keep per-id views in
 * the Rubble, Shards and Altars dictionaries.
 */
using System.Collections;
using System.Collections.Generic;
using Rift;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.VFX
{
    // 기술별 연출:
    //   ash_collapse      → FxCollapseCrack + FxLandingShock, 회복 샘은 FxBeaconHealZone
    //   shrink_arena_ruin → FxShrinkLava
    //   spin_cast         → FxSpinCast
    internal static partial class AshVFX
    {
        /// <summary>
        /// Shows the warning for a collapse at pos and starts an on-screen countdown; the warning
        /// time is clamped to at least 0.5 seconds.
        /// </summary>
        private static void CollapseWarn(BossPhaseController owner, Vector3 pos, float seconds)
        {
            seconds = Mathf.Max(0.5f, seconds);
            // Pre-incrementing gives this call a new generation, so any earlier Countdown sees a
            // mismatch and exits on its next frame. Only the newest warning keeps counting.
            int gen = ++_collapseGen;
            if (PlainsVFX.NearLocal(pos, 80f)) RaidVfxUtil.Shake(pos, 1.2f, 80f);
            GameObject crack = AshBundle.Spawn("Rift_FxCollapseCrack", Vector3.one);
            if (crack != null)
            {
                crack.transform.position = pos + Vector3.up * 0.15f;
                foreach (ParticleSystem ps in crack.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                // Keeps the crack two seconds past the warning, so its particles can finish; a 3 s
                // warning is destroyed at 5 s.
                Object.Destroy(crack, seconds + 2.0f);
                Track(crack);
            }
            else
            {
                // Used only when the crack prefab could not be spawned: an orange ring on the
                // floor marker that grows from radius 2 to 22 over the warning time.
                Track(ProceduralVFX.CreateExpandingRing(owner, FloorFx.Marker(pos), 2f,
                    22f, new Color(1f, 0.3f, 0.05f, 0.9f), seconds, 0.1f, 0f));
            }
            owner.StartCoroutine(Countdown(pos, seconds, gen));
        }

        /// <summary>
        /// Runs once per frame until the time is up or a newer warning has bumped _collapseGen. It
        /// sends a center message only when the whole-second count changes. With seconds = 3,
        /// elapsed 0.2 gives ceil(2.8) = 3 and elapsed 1.1 gives ceil(1.9) = 2, so about three
        /// messages appear.
        /// </summary>
        private static IEnumerator Countdown(Vector3 pos, float seconds, int gen)
        {
            float start = Time.time;
            int lastShown = -1;
            while (gen == _collapseGen && Time.time - start < seconds)
            {
                int remaining = Mathf.CeilToInt(seconds - (Time.time - start));
                // lastShown is updated only when the message is actually sent, so a player who
                // enters the arena mid-countdown still sees the current number.
                if (remaining != lastShown && Player.m_localPlayer != null && MistVFX.LocalInArena(pos))
                {
                    lastShown = remaining;
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        RiftAshlandsP4Texts.Format("rift_ash_collapse_warn", remaining), 0, null);
                }
                yield return null;
            }
        }

        /// <summary>
        /// Shows the landing banner to anyone in the arena before the distance check. Shake and
        /// shock effects only play within 90 units.
        /// </summary>
        private static void CollapseLand(BossPhaseController owner, Vector3 pos)
        {
            if (MistVFX.LocalInArena(pos)) RiftCenterBanner.Show(RiftLocalization.Get("rift_ash_collapse_land"), 5f, true);
            if (!PlainsVFX.NearLocal(pos, 90f)) return;
            RaidVfxUtil.Shake(pos, 1.6f, 90f);
            Vector3 ground = FloorFx.Marker(pos);
            // The shock is scaled 1.5 and lasts 8 s. Without the prefab, a ring grows from 2 to 18
            // over 1.2 s.
            GameObject shock = AshBundle.Spawn("Rift_FxLandingShock", Vector3.one * 1.5f);
            if (shock != null)
            {
                shock.transform.position = ground;
                foreach (ParticleSystem ps in shock.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                Object.Destroy(shock, 8f);
                Track(shock);
            }
            else
            {
                Track(ProceduralVFX.CreateExpandingRing(owner, ground, 2f, 18f,
                    new Color(1f, 0.5f, 0.15f, 0.9f), 1.2f, 0.1f, 0f));
            }
        }

        /// <summary>
        /// Creates the healing spring using the ash_collapse phase parameters. springRadius
        /// defaults to 3, and the prefab is scaled by radius / 4.5, so the default gives about
        /// 0.67. The return value always comes from PlainsHealZoneVFX.Show, whether or not the
        /// bundle prefab spawned. The prefab is only an extra visual. The tick percent defaults to
        /// 0.04 and the leave time to 10 s.
        /// </summary>
        private static GameObject CollapseSpring(BossPhaseController owner, Vector3 pos, float seconds)
        {
            System.Collections.Generic.Dictionary<string, object> p = owner.PhaseParams("ash_collapse");
            float radius = (float)RiftJson.GetNum(p, "springRadius", 3.0);
            if (MistVFX.LocalInArena(pos)) RiftCenterBanner.Show(RiftLocalization.Get("rift_ash_collapse_spring"), 6f, false);
            GameObject fx = AshBundle.Spawn("Rift_FxBeaconHealZone", Vector3.one * (radius / 4.5f));
            if (fx != null)
            {
                fx.transform.position = FloorFx.Marker(pos);
                foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                Object.Destroy(fx, seconds + 2f);
                Track(fx);
            }
            return PlainsHealZoneVFX.Show(owner, pos, seconds, radius,
                (float)RiftJson.GetNum(p, "springTickPercent", 0.04),
                (float)RiftJson.GetNum(p, "springLeaveSeconds", 10.0),
                true);
        }

        // ---------- 경계 축소 ----------
        private static void ShrinkClear()
        {
            // Bumping _shrinkGen stops any running ShrinkLerp. Setting the radius to -1 marks that
            // no previous edge exists.
            _shrinkGen++;
            ClearHolyFloor();
            if (_shrinkFx != null) Object.Destroy(_shrinkFx);
            _shrinkFx = null;
            _shrinkRadius = -1f;
        }

        /// <summary>
        /// Does nothing beyond 120 units. On the first call, or whenever no lava object exists, it
        /// spawns the prefab scaled (target, 1, target), adds AshLavaCarve and sets the starting
        /// radius to target + 2. A first target of 30 therefore animates from 32 to 30.
        /// </summary>
        private static void ShrinkRadius(BossPhaseController owner, Vector3 center, float target, float seconds)
        {
            if (!PlainsVFX.NearLocal(center, 120f)) return;
            Vector3 ground = FloorFx.Marker(center);
            HolySyncFloor(owner, center);
            if (_shrinkFx == null)
            {
                _shrinkFx = AshBundle.Spawn("Rift_FxShrinkLava", new Vector3(target, 1f, target));
                if (_shrinkFx != null)
                {
                    _shrinkFx.transform.position = ground;
                    foreach (ParticleSystem ps in _shrinkFx.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                    _shrinkFx.AddComponent<AshLavaCarve>();
                    Track(_shrinkFx);
                }
                // This runs even when the spawn failed, so every call without a lava object
                // retries the spawn and resets the start to the requested target + 2.
                _shrinkRadius = target + 2f;
            }
            if (_shrinkFx == null)
            {
                // 효과 프리팹을 만들지 못했을 때는 반지름 확산 링으로 대체한다.
                target = Mathf.Max(new[] { target, _holyKept, EclipseKept });
                Track(ProceduralVFX.CreateExpandingRing(owner, ground, _shrinkRadius > 0f ? _shrinkRadius : target,
                    target, new Color(1f, 0.25f, 0.05f, 0.9f), Mathf.Max(1f, seconds), 0.1f, 0f));
                _shrinkRadius = target;
            }
            else
            {
                // Starts a new lerp and cancels the previous one through the generation bump. The
                // new lerp starts from the last stored target, not the value shown on screen. If a
                // 40→30 shrink is interrupted at 35 and the new target is 20, the animation starts
                // at 30.
                owner.StartCoroutine(ShrinkLerp(_shrinkFx, _shrinkRadius, target, Mathf.Max(0.5f, seconds), ++_shrinkGen));
                _shrinkRadius = target;
            }
        }

        /// <summary>
        /// Sets the safe radius on AshLavaCarve each frame by linear interpolation. It snaps to the
        /// final value only if it is still the current generation and the object still exists.
        /// </summary>
        private static IEnumerator ShrinkLerp(GameObject fx, float from, float to, float seconds, int gen)
        {
            for (float t = 0f; t < seconds && gen == _shrinkGen && fx != null; t += Time.deltaTime)
            {
                fx.GetComponent<AshLavaCarve>().SetSafe(Mathf.Lerp(from, to, t / seconds));
                yield return null;
            }
            if (gen == _shrinkGen && fx != null) fx.GetComponent<AshLavaCarve>().SetSafe(to);
        }

        /// <summary>
        /// Has no fallback: nothing appears beyond 90 units or if the prefab is missing. The object
        /// lives for at least 1 s plus 1.5 s.
        /// </summary>
        private static void SpinCast(Vector3 pos, float seconds)
        {
            if (!PlainsVFX.NearLocal(pos, 90f)) return;
            GameObject fx = AshBundle.Spawn("Rift_FxSpinCast", Vector3.one);
            if (fx == null) return;
            fx.transform.position = FloorFx.Marker(pos);
            foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            Object.Destroy(fx, Mathf.Max(1f, seconds) + 1.5f);
            Track(fx);
        }

        /// <summary>
        /// Dispatches rubble and shard events for codes 118–122. Every branch returns null, and
        /// unknown codes are ignored.
        /// </summary>
        private static GameObject EventP4b(BossPhaseController owner, int id, int type, Vector3 pos, float f)
        {
            switch (type)
            {
                case 118: // ROCKRAIN_RUBBLE_CREATE  f=land(s)
                    // A repeated create for an id whose view is still alive is dropped. A
                    // destroyed view counts as null under Unity's comparison, so it can be
                    // recreated. The land time is raised to at least 0.8 s.
                    if (Rubble.TryGetValue(id, out AshRubbleView cur) && cur != null) return null; // 중복 수신 방어
                    Rubble[id] = AshRubbleView.Create(id, pos, Mathf.Max(0.8f, f), 0f);
                    return null;
                case 119: // ROCKRAIN_RUBBLE_HIT
                    // f carries the hit value, rounded to the nearest integer.
                    if (Rubble.TryGetValue(id, out AshRubbleView hit) && hit != null) hit.Hit(Mathf.RoundToInt(f));
                    return null;
                case 120: // ROCKRAIN_RUBBLE_CLEAR
                    ClearRubble();
                    return null;
                case 121: // SHARD_WARN
                    ShardWarn(owner, id, pos, f);
                    return null;
                case 122: // SHARD_FALL
                    ShardFall(owner, id, pos, f);
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Collects ids of 1000 and above into a separate list first, because removing entries
        /// while enumerating the dictionary would throw. Each view gets Hit(0) before removal; this
        /// method does not destroy the objects itself.
        /// </summary>
        private static void ClearRocksP1()
        {
            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, AshRubbleView> kv in Rubble) if (kv.Key >= 1000) stale.Add(kv.Key);
            foreach (int id in stale)
            {
                if (Rubble[id] != null) Rubble[id].Hit(0);
                Rubble.Remove(id);
            }
        }

        /// <summary>
        /// Destroys every live rubble GameObject and empties the dictionary.
        /// </summary>
        private static void ClearRubble()
        {
            foreach (KeyValuePair<int, AshRubbleView> kv in Rubble) if (kv.Value != null) Object.Destroy(kv.Value.gameObject);
            Rubble.Clear();
        }

        // ---------- 조각 낙하 표식 + 낙하 ----------
        // 번들 프리팹 FxShardMeteor: Marker(땅 표식/원형 채움) + Fall(낙하 꼬리) + Impact(착탄 연출).
        private static float ShardRadius(BossPhaseController o) =>
            (float)RiftJson.GetNum(o.PhaseParams("fader_shard_fall"), "markRadius", 3.5);
        /// <summary>
        /// Destroys every pending shard effect and empties the dictionary.
        /// </summary>
        private static void ClearShards()
        {
            foreach (KeyValuePair<int, GameObject> kv in Shards) if (kv.Value != null) Object.Destroy(kv.Value);
            Shards.Clear();
        }

        /// <summary>
        /// Replaces any shard already stored for this id. The prefab is scaled by markRadius / 3,
        /// so the default 3.5 gives about 1.17.
        /// </summary>
        private static void ShardWarn(BossPhaseController owner, int id, Vector3 pos, float warn)
        {
            if (Shards.TryGetValue(id, out GameObject old) && old != null) Object.Destroy(old);
            Shards.Remove(id);
            float radius = ShardRadius(owner);
            GameObject fx = AshBundle.Spawn("Rift_FxShardMeteor", Vector3.one * (radius / 3f));
            // When the prefab is missing, nothing is stored for the id, so the matching ShardFall
            // also takes the ember path.
            if (fx == null) { EmberWarn(owner, pos, warn); return; }
            fx.transform.position = FloorFx.Marker(pos);
            Shards[id] = fx;
            Transform marker = fx.transform.Find("Marker");
            if (marker != null)
            {
                // Drives the ground marker's fill from 0 to 1 over the warning. With warn = 2 at
                // age 1, fill is 0.5. The shared ShardBlock is read from each renderer before it
                // is written, so the other per-renderer properties are kept.
                AshView.Attach(fx, Mathf.Max(0.3f, warn) + 8f, (age, life) =>
                {
                    if (marker == null) return;
                    float fill = Mathf.Clamp01(age / Mathf.Max(0.3f, warn));
                    foreach (Renderer r in marker.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r == null) continue;
                        r.GetPropertyBlock(ShardBlock);
                        ShardBlock.SetFloat(FillId, fill);
                        r.SetPropertyBlock(ShardBlock);
                    }
                });
            }
            else
            {
                // Without a Marker child, the object is removed on a plain timer with the same
                // lifetime.
                Object.Destroy(fx, Mathf.Max(0.3f, warn) + 8f);
            }
            // The charge sound plays only within 30 units.
            if (PlainsVFX.NearLocal(pos, 30f)) Rift.Audio.ProceduralAudio.PlayGroundChargeSfx(pos, warn, 1.0f);
        }

        /// <summary>
        /// The fall time is clamped to at least 0.1 s. A shard with no stored warning effect falls
        /// back to EmberFall.
        /// </summary>
        private static void ShardFall(BossPhaseController owner, int id, Vector3 pos, float fall)
        {
            fall = Mathf.Max(0.1f, fall);
            if (!Shards.TryGetValue(id, out GameObject fx) || fx == null) { EmberFall(owner, pos, fall); return; }
            Transform tail = fx.transform.Find("Fall");
            Transform impact = fx.transform.Find("Impact");
            Vector3 from = tail != null ? tail.localPosition : new Vector3(0f, 30f, 0f);
            if (tail != null)
            {
                foreach (ParticleSystem ps in tail.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                // The tail slide and the impact use the same fall time, so the impact plays as the
                // tail reaches the ground.
                owner.StartCoroutine(ShardDrop(tail, from, fall));
            }
            owner.StartCoroutine(ShardImpact(fx, impact, pos, fall));
            Object.Destroy(fx, fall + 6.0f);
            // The id is removed at once, so a later warning with the same id does not destroy this
            // falling effect. The timer destroys it 6 s after impact.
            Shards.Remove(id);
        }

        // 낙하 꼬리는 y=1.2 지점에 닿으면 꺼진다.
        private static IEnumerator ShardDrop(Transform tail, Vector3 from, float fall)
        {
            const float endY = 1.2f;
            // Moves the tail in a straight line in local space from its authored position down to
            // height 1.2 over the fall time. It then hides the tail.
            for (float t = 0f; t < fall && tail != null; t += Time.deltaTime)
            {
                tail.localPosition = Vector3.Lerp(from, new Vector3(0f, endY, 0f), t / fall);
                yield return null;
            }
            if (tail != null) tail.gameObject.SetActive(false);
        }

        private static IEnumerator ShardImpact(GameObject fx, Transform impact, Vector3 pos, float delay)
        {
            // Waits the full fall time before playing the Impact children.
            yield return new WaitForSeconds(delay);
            if (impact != null)
            {
                foreach (ParticleSystem ps in impact.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            }
            // The burst sound and shake only play within 45 units.
            if (PlainsVFX.NearLocal(pos, 45f))
            {
                Rift.Audio.ProceduralAudio.PlayGroundBurstSfx(pos, 1.0f);
                RaidVfxUtil.Shake(pos, 0.6f, 30f);
            }
        }

        // ---------- 다중 POI 정화 제단 ----------
        // 제단 번들이 없으면 구 봉화(AshBeaconView) 경로로 폴백한다.
        private static GameObject EventPurify(BossPhaseController owner, int id, int type, Vector3 pos, float f)
        {
            // Handles purify events for codes 123–128. Only the create and shield-on events return
            // an object.
            switch (type)
            {
                case 123: // PURIFY_POI_CREATE  f=occupyRadius
                    return AltarCreate(id, pos, f);
                case 124: // PURIFY_POI_PROGRESS f=0~1
                    // Progress goes to the altar view if one exists for the id, otherwise to a
                    // beacon with the same id.
                    if (Altars.TryGetValue(id, out AshAltarView alt) && alt != null) alt.SetOccupied(f);
                    else if (Beacons.TryGetValue(id, out AshBeaconView b) && b != null) b.SetOccupied(f); // 구 번들 폴백
                    return null;
                case 125: // PURIFY_POI_DONE
                    AltarPurified(owner, id, pos);
                    return null;
                case 126: // PURIFY_SHIELD_ON  f=보호막 반경
                    Plugin.Log.LogInfo($"[Rift] 정화 연출: 보호막 켬 위치={pos}");
                    return ShieldOn(owner, f);
                case 127: // PURIFY_SHIELD_OFF f=결과
                    Plugin.Log.LogInfo($"[Rift] 정화 연출: 보호막 해제 결과={f}");
                    ShieldOff(owner, pos, f);
                    return null;
                case 128: // PURIFY_CLEAR
                    Plugin.Log.LogInfo("[Rift] 정화 연출: 정리");
                    ClearPurify();
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Replaces any existing altar for the id and logs whether the bundle view was created.
        /// Only real altar views are stored in Altars; beacon fallbacks are returned from
        /// BeaconCreate instead.
        /// </summary>
        private static GameObject AltarCreate(int id, Vector3 pos, float occupyRadius)
        {
            if (Altars.TryGetValue(id, out AshAltarView old) && old != null) Object.Destroy(old.gameObject);
            Altars.Remove(id);
            AshAltarView view = AshAltarView.Create(pos, occupyRadius);
            Player lp = Player.m_localPlayer;
            Plugin.Log.LogInfo($"[Rift] 정화 연출: 제단 {id} 생성 번들={(view != null ? "성공" : "폴백(봉화)")} 위치={pos} 로컬 플레이어 거리={(lp != null ? Vector3.Distance(lp.transform.position, pos).ToString("0.#") : "-")}");
            // 번들이 없으면 구 봉화로 되돌아간다.
            if (view == null) return BeaconCreate(id, pos, occupyRadius);
            Altars[id] = view;
            return view.gameObject;
        }

        /// <summary>
        /// Plays success on the stored altar, with a burst sound and shake within 60 units. Ids
        /// with no altar take the beacon path.
        /// </summary>
        private static void AltarPurified(BossPhaseController owner, int id, Vector3 pos)
        {
            if (Altars.TryGetValue(id, out AshAltarView view) && view != null)
            {
                view.Success();
                if (PlainsVFX.NearLocal(pos, 60f))
                {
                    Rift.Audio.ProceduralAudio.PlayGroundBurstSfx(pos, 1.0f);
                    RaidVfxUtil.Shake(pos, 0.6f, 40f);
                }
            }
            else
            {
                BeaconLit(owner, id, pos); // 번들 없을 때만 구 경로
            }
        }

        /// <summary>
        /// Destroys every live altar GameObject and empties the dictionary.
        /// </summary>
        private static void ClearAltars()
        {
            foreach (KeyValuePair<int, AshAltarView> kv in Altars) if (kv.Value != null) Object.Destroy(kv.Value.gameObject);
            Altars.Clear();
        }

        // 정리는 봉화(구 경로)까지 치운다.
        private static void ClearPurify()
        {
            // Clears both altars and beacons, because a round may have created either, depending
            // on bundle availability.
            ClearAltars();
            ClearBeacons();
        }

        // ---------- 종말의 광휘 광역 전조 ----------
        // 번들 프리팹 FxFinalNova: Floor + RingLow/RingHigh. id 1 이면 RingHigh 를 쓴다.
        private static GameObject EventNova(BossPhaseController owner, int id, Vector3 pos, float radius)
        {
            // Reads the warning time (default 3.6, at least 0.5) and the lead time (default 0.3,
            // at least 0) from fader_final_nova. Id 1 selects the high ring; any other id selects
            // the low ring.
            Dictionary<string, object> p = owner.PhaseParams("fader_final_nova");
            float warn = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "ringWaveWarningDuration", 3.6));
            float lead = Mathf.Max(0f, (float)RiftJson.GetNum(p, "chargeLeadSeconds", 0.3));
            bool high = id == 1;
            radius = Mathf.Max(1f, radius);
            Vector3 ground = FloorFx.Marker(pos);
            // Spawned almost flat at 0.05 horizontal scale; NovaExpand later widens it to the
            // radius.
            GameObject fx = AshBundle.Spawn("Rift_FxFinalNova", new Vector3(0.05f, 1f, 0.05f));
            if (fx == null) return NovaFallback(owner, ground, radius, warn, lead, high);
            fx.transform.position = ground;
            Transform ringLow = fx.transform.Find("RingLow");
            Transform ringHigh = fx.transform.Find("RingHigh");
            Transform floor = fx.transform.Find("Floor");
            // Only the selected ring stays active, and only its particles are started.
            if (ringLow != null) ringLow.gameObject.SetActive(!high);
            if (ringHigh != null) ringHigh.gameObject.SetActive(high);
            if (floor != null) SetNovaFill(floor, 0.6f);
            Transform active = high ? ringHigh : ringLow;
            if (active != null)
            {
                foreach (ParticleSystem ps in active.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            }
            if (PlainsVFX.NearLocal(pos, 80f)) Rift.Audio.ProceduralAudio.PlayLayeredWarningSfx(pos, 1.0f);
            // The whole effect runs lead + warn seconds and is destroyed 2 s after that.
            owner.StartCoroutine(NovaExpand(fx, active, floor, radius, warn, lead));
            return Track(fx);
        }

        /// <summary>
        /// Uses the wave skills' own warning effects. The high variant passes waveHeight (default
        /// 2). The matching impact effect is scheduled after warn + lead.
        /// </summary>
        private static GameObject NovaFallback(BossPhaseController owner, Vector3 ground, float radius,
            float warn, float lead, bool high)
        {
            // 번들 에셋 로딩 실패 시 스킬 기본 연출로 되돌린다.
            GameObject go = high
                ? PatternWaveSkill.PlayWarningEffect(owner, ground, radius, warn,
                    (float)RiftJson.GetNum(owner.PhaseParams("fader_final_nova"), "waveHeight", 2.0), true, lead)
                : FloorWaveSkill.PlayWarningEffect(owner, ground, radius, warn, lead);
            owner.StartCoroutine(NovaFallbackImpact(owner, ground, radius, warn + lead, high));
            return Track(go);
        }

        private static IEnumerator NovaFallbackImpact(BossPhaseController owner, Vector3 ground, float radius,
            float delay, bool high)
        {
            yield return new WaitForSeconds(delay);
            // The owner may be gone after the wait, so the impact is skipped instead of calling
            // into a destroyed controller.
            if (owner == null) yield break;
            GameObject go = high
                ? PatternWaveSkill.PlayImpactEffect(owner, ground, radius,
                    (float)RiftJson.GetNum(owner.PhaseParams("fader_final_nova"), "waveHeight", 2.0), true)
                : FloorWaveSkill.PlayImpactEffect(owner, ground, radius);
            Track(go);
        }

        /// <summary>
        /// Waits through the lead time, then sets the horizontal scale each frame from
        /// AshP4Math.WaveFront at progress t / warn, never below 0.05. At the end it snaps to the
        /// full radius, stops the ring particles, hides the floor and destroys the object 2 s
        /// later. The loops stop early if fx is destroyed.
        /// </summary>
        private static IEnumerator NovaExpand(GameObject fx, Transform ring, Transform floor,
            float radius, float warn, float lead)
        {
            // 전조: lead 동안 기다린 뒤 0.05 에서 반지름까지 펴진다.
            for (float t = 0f; t < lead && fx != null; t += Time.deltaTime) yield return null;
            for (float t = 0f; t < warn && fx != null; t += Time.deltaTime)
            {
                float r = Mathf.Max(0.05f, AshP4Math.WaveFront(radius, t / warn));
                fx.transform.localScale = new Vector3(r, 1f, r);
                yield return null;
            }
            if (fx == null) yield break;
            fx.transform.localScale = new Vector3(radius, 1f, radius);
            if (ring != null)
            {
                foreach (ParticleSystem ps in ring.GetComponentsInChildren<ParticleSystem>(true)) ps.Stop(true);
            }
            if (floor != null) floor.gameObject.SetActive(false);
            Object.Destroy(fx, 2f);
        }

        /// <summary>
        /// Writes the fill value through the shared NovaBlock, reading each renderer's block first
        /// so its other overrides are kept.
        /// </summary>
        private static void SetNovaFill(Transform t, float fill)
        {
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                r.GetPropertyBlock(NovaBlock);
                NovaBlock.SetFloat(NovaFillId, fill);
                r.SetPropertyBlock(NovaBlock);
            }
        }

        // ---------- 붕괴 돌무더기 ----------
        private static void CollapseDebris(BossPhaseController owner, Vector3 top, float heightDm, float fall)
        {
            // Skipped beyond 110 units. heightDm is in tenths, so 150 gives a drop of 15 units;
            // the drop is at least 2 and the fall at least 0.6 s. Bumping _debrisGen cuts short
            // the falls of any earlier batch.
            if (!PlainsVFX.NearLocal(top, 110f)) return;
            float height = Mathf.Max(2f, heightDm * 0.1f);
            fall = Mathf.Max(0.6f, fall);
            int gen = ++_debrisGen;
            float baseAngle = UnityEngine.Random.value * Mathf.PI * 2f;
            for (int i = 0; i < DebrisCount; i++)
            {
                GameObject fx = AshBundle.Spawn("Rift_FxCollapseDebris",
                    Vector3.one * UnityEngine.Random.Range(1f, 1.8f));
                // A failed spawn stops the rest of the batch, but pieces already started keep
                // falling.
                if (fx == null) return;
                // Each piece is placed a quarter turn after the previous one from a random base
                // angle, with ±0.35 rad jitter. Its start is 4–17 units out and 1.5 above top.
                float angle = baseAngle + i * Mathf.PI * 0.5f + UnityEngine.Random.Range(-0.35f, 0.35f);
                float radius = UnityEngine.Random.Range(4f, 17f);
                Vector3 start = new Vector3(top.x + Mathf.Cos(angle) * radius,
                    top.y + 1.5f, top.z + Mathf.Sin(angle) * radius);
                foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                Track(fx);
                owner.StartCoroutine(DebrisFall(fx, start, height,
                    fall * UnityEngine.Random.Range(0.85f, 1.1f),
                    UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(40f, 140f), gen));
            }
        }

        /// <summary>
        /// The landing point is height + 1.5 below the start, which is height below top. Position
        /// follows u², so the piece speeds up: with a 1 s fall it has covered 25% at 0.5 s. Spin is
        /// in degrees per second.
        /// </summary>
        private static IEnumerator DebrisFall(GameObject fx, Vector3 start, float height,
            float seconds, Vector3 spin, int gen)
        {
            Vector3 land = start + Vector3.down * (height + 1.5f);
            for (float t = 0f; t < seconds && fx != null && gen == _debrisGen; t += Time.deltaTime)
            {
                float u = t / seconds;
                fx.transform.position = Vector3.Lerp(start, land, u * u);
                fx.transform.Rotate(spin * Time.deltaTime, Space.Self);
                yield return null;
            }
            // If a newer batch interrupted the fall, the piece still snaps to its landing point
            // and sinks.
            if (fx == null) yield break;
            fx.transform.position = land;
            foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true)) ps.Stop(true);
            // Sinks about 0.96 units over 1.2 s, then is destroyed 1.5 s later.
            for (float t = 0f; t < 1.2f && fx != null; t += Time.deltaTime)
            {
                fx.transform.position = land + Vector3.down * (t * 0.8f);
                yield return null;
            }
            if (fx != null) Object.Destroy(fx, 1.5f);
        }

        // ---------- 앰비언트 먼지/불씨 ----------
        private static void ClearAmbient()
        {
            // -1 marks that no ambient mode is active, so any positive mode will rebuild the
            // effect.
            if (_ambient != null) Object.Destroy(_ambient);
            _ambient = null;
            _ambientMode = -1;
        }

        /// <summary>
        /// Mode 0 or below clears the effect. Repeating the current mode with a live object does
        /// nothing. A player outside the arena gets no change, so an older effect stays in place.
        /// </summary>
        private static void AmbientMode(int mode, Vector3 bossPos)
        {
            if (mode <= 0) { ClearAmbient(); return; }
            if (_ambient != null && _ambientMode == mode) return; // 명령 갱신은 모드가 바뀔 때만
            if (!MistVFX.LocalInArena(bossPos)) return;
            ClearAmbient();
            GameObject fx = AshBundle.Spawn("Rift_FxAshAmbient", Vector3.one);
            if (fx == null) return;
            Transform ash = fx.transform.Find("Ash");
            Transform embers = fx.transform.Find("Embers");
            // Mode 2 hides the ash layer and keeps only embers. Modes other than 1–3 use the
            // default warm tint.
            if (ash != null) ash.gameObject.SetActive(mode != 2);
            Color c = mode switch
            {
                1 => new Color(0.82f, 0.8f, 0.78f, 1f),
                2 => new Color(1f, 0.55f, 0.22f, 1f),
                3 => new Color(0.9f, 0.4f, 0.32f, 1f),
                _ => new Color(1f, 0.86f, 0.5f, 1f),
            };
            if (ash != null) AmbientTint(ash, c);
            if (embers != null) AmbientTint(embers, c);
            // Only particle systems left active after the mode toggle are started.
            foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                if (ps.gameObject.activeInHierarchy) ps.Play(true);
            fx.AddComponent<AshAmbientFollow>().Origin = bossPos;
            _ambient = fx;
            _ambientMode = mode;
        }

        /// <summary>
        /// Sets the tint through the shared AmbientBlock, reading each renderer's block first so
        /// its other values are kept.
        /// </summary>
        private static void AmbientTint(Transform t, Color c)
        {
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                r.GetPropertyBlock(AmbientBlock);
                AmbientBlock.SetColor(TintId, c);
                r.SetPropertyBlock(AmbientBlock);
            }
        }

        // ---------- 근거리 링 연출 제한 ----------
        // 0.25s 구간마다 로컬 플레이어에게 가장 가까운 2개까지만 유지한다.
        private const float RingWindow = 0.25f;

        /// <summary>
        /// Ignored beyond 90 units. Duration is max(0.5, f) / 3, so f = 3 gives 1 s. Slots reset
        /// when more than RingWindow has passed since the current window began.
        /// </summary>
        private static GameObject EventRing(BossPhaseController owner, int id, int type, Vector3 pos, float f)
        {
            if (!PlainsVFX.NearLocal(pos, 90f)) return null;
            float duration = Mathf.Max(0.5f, f) / 3f;
            float now = Time.time;
            if (now - _ringWindowStart > RingWindow) { _ringWindowStart = now; RingSlots.Clear(); }
            Player lp = Player.m_localPlayer;
            // With no local player, every ring counts as distance 0.
            float myDist = lp != null ? Vector3.Distance(lp.transform.position, pos) : 0f;
            RingSlot victim = null;
            // When all slots are full, the farthest ring is found. A new ring at the same distance
            // or farther is dropped; a closer one replaces it. With slots at 10 and 25, a ring at
            // 15 replaces the 25 and a ring at 30 is dropped.
            if (RingSlots.Count >= RingFxMax)
            {
                foreach (RingSlot s in RingSlots) if (victim == null || s.Dist > victim.Dist) victim = s;
                if (myDist >= victim.Dist) return null; // 내가 더 멀면 표시하지 않는다
                if (victim.Fx != null) Object.Destroy(victim.Fx);
                RingSlots.Remove(victim);
            }
            // Code 132 shows a block ward; every other code shows a player hit.
            GameObject fx = type == 132
                ? BlockWard(owner, pos, duration)
                : PlayerHit(pos, duration);
            // The slot is taken even if the effect call returned null.
            RingSlots.Add(new RingSlot { Dist = myDist, Fx = fx });
            return fx;
        }
    }
}
