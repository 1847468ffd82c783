/*
 * Client-side presentation for the later ash boss phases. The dispatchers EventP3, EventP3b and
 * EventP4 take an integer type code plus an id, a position and a float, and route them to handlers
 * that spawn rings, prefab bundles, banners, sounds and camera shake around the local player. Live
 * objects are kept in static fields and lists shared by this partial class (springs, cores,
 * statue, sky tint, heat wave, spiral, fractures, path hints), and each matching Clear method
 * destroys them and resets that state. The shake and countdown coroutines run on the
 * BossPhaseController stored in _p3Owner, so only ClearP3 or a restart can stop them. Tuning
 * values come from the owner's per-skill phase parameters through RiftJson, with a default given
 * in each call.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using Rift.Arena;
using Rift.Audio;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Session;
using Rift.Util;
using Rift.VFX;
using UnityEngine;

namespace Rift.VFX
{
    internal static partial class AshVFX
    {
        /// <summary>
        /// Builds a cooling spring at pos from the prefab bundle, or from a procedural disc and
        /// ring when the bundle cannot be spawned. Its lifetime is core_carry limitSeconds plus 8
        /// s, so 58 s with the 50 s default, and the view is kept 2 s longer. A heal zone with the
        /// same life and radius is shown through PlainsHealZoneVFX. The root and an (x, z, radius)
        /// entry are registered so that ClearCarry can remove both.
        /// </summary>
        private static void SpringSpawn(BossPhaseController owner, Vector3 pos, float radius)
        {
            var carry = owner.PhaseParams("core_carry");
            float bornLife = (float)RiftJson.GetNum(carry, "limitSeconds", 50.0) + 8f;
            // Keeps the radius at 0.5 m or more, so a requested 0.2 m becomes 0.5 m and scales and
            // ring sizes stay positive.
            radius = Mathf.Max(0.5f, radius);
            var root = new GameObject("Rift_AshCoolSpring");
            root.transform.position = pos;
            // The bundle is scaled by radius / 3, so a 6 m spring renders it at twice its authored
            // size.
            var bundle = AshBundle.Spawn("Rift_AshCoolSpring", Vector3.one * (radius / 3f));
            MeshRenderer disc = null;
            LineRenderer ring = null;
            AshSpringFade bundleFade = null;
            if (bundle != null)
            {
                bundle.transform.SetParent(root.transform, false);
                bundle.transform.localPosition = Vector3.up * 0.25f;
                // Only the bundle path gets a fade helper; the disc and ring of the fallback path
                // are tinted directly in the update callback below.
                bundleFade = new AshSpringFade(bundle);
            }
            else
            {
                disc = AshFx.Disc(root.transform, "disc", radius, 0.25f);
                ring = AshFx.Ring(root.transform, "ring", radius, 0.2f,
                    new Color(0.35f, 0.8f, 1f, 0.9f), 0.27f);
            }
            AshView.Attach(root, bornLife + 2f, (age, life) =>
            {
                // Fades in over the first 0.5 s and out over the last 1 s. At age 0.25 alpha is
                // 0.5; with a life of 60, at age 59.5 it is also 0.5.
                float alpha = Mathf.Clamp01(
                    Mathf.Min(age / 0.5f, (life - age) / 1f));
                // Oscillates between 0.5 and 1.0, scaling the disc alpha only.
                float pulse = 0.75f + 0.25f * Mathf.Sin(age * 3f);
                // The second argument is true during the final second of the view's life.
                if (bundleFade != null) bundleFade.Apply(alpha, life - age < 1f);
                if (disc != null)
                    AshFx.Tint(disc, new Color(0.3f, 0.7f, 1f, 0.28f * pulse * alpha));
                if (ring != null)
                    ring.startColor = ring.endColor =
                        new Color(0.55f, 0.9f, 1f, 0.9f * alpha);
            });
            Springs.Add(root);
            // Packed as (x, z, radius) into a Vector3, with world z in the y slot. ClearCarry must
            // clear this list along with Springs, since both are filled here.
            AshCarryHeatMark.Springs.Add(new Vector3(pos.x, pos.z, radius));
            // The last argument is true when the bundle failed to spawn and the disc and ring
            // fallback is in use.
            PlainsHealZoneVFX.Show(owner, pos, bornLife, radius,
                (float)RiftJson.GetNum(carry, "springHealTickPercent", 0.04),
                (float)RiftJson.GetNum(carry, "springHealLeaveSeconds", 6.0), bundle == null);
        }

        private static void StatueSpawn(BossPhaseController owner, Vector3 islandPos,
            float radius)
        {
            // Only one statue exists at a time; any previous one is destroyed first. The core
            // count comes from core_carry coreMax (default 2) and is at least 1.
            if (_statue != null) Object.Destroy(_statue.gameObject);
            _statue = AshStatueView.Create(islandPos, radius,
                Mathf.Max(1,
                    RiftJson.GetInt(owner.PhaseParams("core_carry"),
                        "coreMax", 2)));
        }

        private static void ClearSlow()
        {
            if (_slow != null) Object.Destroy(_slow.gameObject);
            _slow = null;
            // -1 is the value used here when no core is tracked by the slow effect.
            _slowCore = -1;
        }

        /// <summary>
        /// Tears down every carry-phase object: cores, springs and their heat-mark entries, the
        /// statue, the slow effect and, when owner is given, that owner's heal zones. Null entries
        /// are skipped, so objects already destroyed elsewhere do not break the loops.
        /// </summary>
        private static void ClearCarry(BossPhaseController owner)
        {
            foreach (var c in Cores)
                if (c.Value != null) Object.Destroy(c.Value.gameObject);
            Cores.Clear();
            foreach (var s in Springs) if (s != null) Object.Destroy(s);
            Springs.Clear();
            AshCarryHeatMark.Springs.Clear();
            if (_statue != null) Object.Destroy(_statue.gameObject);
            _statue = null;
            ClearSlow();
            if (owner != null) PlainsHealZoneVFX.ClearFor(owner);
        }

        /// <summary>
        /// Only a living local player whose packed id equals packedId is caught: they get fall
        /// protection for at least 1 s and are placed 0.8 m above pos. The return ring is shown on
        /// every client, and the burst sound plays for any client within 50 m.
        /// </summary>
        private static void LavaReturn(BossPhaseController owner, int packedId,
            Vector3 pos, float featherSeconds)
        {
            var p = Player.m_localPlayer;
            if (p != null && !p.IsDead() &&
                AshDeck.PackId(p.GetPlayerID()) == packedId)
            {
                ArenaFallProtection.FeatherFor(p,
                    Mathf.Max(1f, featherSeconds));
                ArenaRespawnInvulnerability.PlaceAt(p,
                    pos + Vector3.up * 0.8f);
                // The banner appears only when MistVFX.LocalInArena accepts the landing point.
                if (MistVFX.LocalInArena(pos))
                    RiftCenterBanner.Show(RiftLocalization.Get("rift_ash_lava_return"),
                        3f, true);
            }
            Track(ProceduralVFX.CreateExpandingRing(owner, DeckMarker(pos),
                0.5f, 5f, new Color(1f, 0.6f, 0.2f, 0.9f), 0.7f, 0.1f));
            if (PlainsVFX.NearLocal(pos, 50f))
                ProceduralAudio.PlayGroundBurstSfx(pos, 1f);
        }

        private static void Stun(BossPhaseController owner, Vector3 pos, float seconds)
        {
            Vector3 marker = DeckMarker(pos);
            // Three rings expand from 1 m to 14 m, offset by i * 0.25 (0, 0.25 and 0.5). Sound and
            // shake play only within 80 m.
            for (int i = 0; i < 3; i++)
                Track(ProceduralVFX.CreateExpandingRing(owner, marker,
                    1f, 14f, new Color(1f, 0.85f, 0.4f, 0.9f), 0.8f, 0.1f, i * 0.25f));
            if (PlainsVFX.NearLocal(pos, 80f))
            {
                SealAudio.PlaySuccess(pos);
                RaidVfxUtil.Shake(pos, 1.6f, 60f);
            }
        }

        private static void P2Banner(int index, Vector3 pos)
        {
            // Out-of-range indices and positions outside the local arena show nothing.
            if (index < 0 || index >= AshDeck.BannerKeys.Length ||
                !MistVFX.LocalInArena(pos)) return;
            // Indices 0, 1, 4 and 5 pass true as the third Show argument. Index 5 is shown for 3.5
            // s and every other index for 5 s.
            bool inflate = index == 0 || index == 1 || index == 4;
            bool resident = index == 5;
            RiftCenterBanner.Show(RiftLocalization.Get(AshDeck.BannerKeys[index]),
                resident ? 3.5f : 5f,
                inflate || resident);
        }

        private static GameObject EventP3(BossPhaseController owner, int id,
            int type, Vector3 pos, float f)
        {
            // Every phase-3 case returns null, as does any unknown code. The id and float mean
            // different things per code: 83 reads id as a radius in centimetres, 86 as a mode, 87
            // as a timeout flag and 89 as a target radius in centimetres.
            switch (type)
            {
                case 81: SpireWarn(owner, pos, f); return null;
                case 82: SpireRise(owner, pos, f); return null;
                case 83: SummitReady(id, pos, f); return null;
                case 84: Surge(owner, pos, f); return null;
                case 85: Countdown(owner, pos, f); return null;
                case 86: Sky(id, f); return null;
                case 87: SpireFight(id, pos); return null;
                case 88: ClearP3(); return null;
                case 89: Knock(owner, id, pos); return null;
            }
            return null;
        }

        private static void ClearP3()
        {
            if (_sky != null) Object.Destroy(_sky);
            _sky = null;
            // The coroutines are stopped on the stored owner before it is forgotten; clearing
            // _p3Owner first would leave them running with no handle to stop them.
            if (_p3Owner != null)
            {
                if (_countdown != null) _p3Owner.StopCoroutine(_countdown);
                if (_shaking != null) _p3Owner.StopCoroutine(_shaking);
            }
            _shaking = null;
            _countdown = null;
            _p3Owner = null;
            ClearPathHints();
        }

        /// <summary>
        /// Parses the ash_ascend_2 params with the skill's own Cfg type to read SummitR.
        /// </summary>
        private static float SummitRadius(BossPhaseController owner) =>
            new AshAscend2Skill.Cfg(owner.PhaseParams("ash_ascend_2")).SummitR;

        private static void SpireWarn(BossPhaseController owner, Vector3 pos, float warn)
        {
            // Warn is at least 0.5 s. Each of the three rings shrinks from 1.15x to 0.9x the
            // summit radius and lasts warn / 3 (at least 0.5 s). They are offset by warn / 3, so
            // with warn 6 they start at 0, 2 and 4 s.
            warn = Mathf.Max(0.5f, warn);
            if (MistVFX.LocalInArena(pos))
                RiftCenterBanner.Show(RiftLocalization.Get("rift_ash_spire_warn"),
                    warn + 1f, true);
            if (PlainsVFX.NearLocal(pos, 80f)) ProceduralAudio.PlayLayeredWarningSfx(pos, 1f);
            Vector3 at = new Vector3(pos.x, pos.y + 0.25f, pos.z);
            float top = SummitRadius(owner);
            for (int i = 0; i < 3; i++)
                Track(ProceduralVFX.CreateExpandingRing(owner, at,
                    top * 1.15f, top * 0.9f, new Color(1f, 0.45f, 0.12f, 0.85f),
                    Mathf.Max(0.5f, warn / 3f), 0.1f, i * warn / 3f));
            // A light shake of strength 0.6 runs for the whole warning.
            StartShake(owner, pos, warn, 0.6f);
        }

        private static void SpireRise(BossPhaseController owner, Vector3 pos, float riseSeconds)
        {
            float top = SummitRadius(owner);
            Vector3 marker = FloorFx.Marker(pos);
            // A single ring grows from 2 m to 1.6x the summit radius.
            Track(ProceduralVFX.CreateExpandingRing(owner, marker,
                2f, top * 1.6f, new Color(1f, 0.55f, 0.15f, 0.9f), 1.2f, 0.1f));
            if (PlainsVFX.NearLocal(pos, 90f))
            {
                ProceduralAudio.PlayGroundBurstSfx(pos, 1f);
                RaidVfxUtil.Shake(pos, 1.6f, 90f);
            }
            // The shake lasts riseSeconds (at least 1) plus 1.5 s, at strength 1.2.
            StartShake(owner, pos, Mathf.Max(1f, riseSeconds) + 1.5f, 1.2f);
        }

        private static void StartShake(BossPhaseController owner, Vector3 pos, float seconds,
            float strength)
        {
            // Only one shake coroutine runs at a time. The previous one is stopped on the owner
            // that started it, and only then is the new owner stored.
            if (_p3Owner != null && _shaking != null) _p3Owner.StopCoroutine(_shaking);
            _p3Owner = owner;
            _shaking = owner.StartCoroutine(ShakeRoutine(pos, seconds, strength));
        }

        private static IEnumerator ShakeRoutine(Vector3 pos, float seconds, float strength)
        {
            // t advances in 0.4 s steps matching the waits, so seconds 3 gives 8 pulses (t from 0
            // to 2.8). Each pulse shakes only if the player is within 90 m at that moment.
            for (float t = 0f; t < seconds; t += 0.4f)
            {
                if (PlainsVFX.NearLocal(pos, 90f)) RaidVfxUtil.Shake(pos, strength, 90f);
                yield return new WaitForSeconds(0.4f);
            }
        }

        /// <summary>
        /// Lifts the local player onto the summit if they stand inside the summit circle but below
        /// its top. radiusCm is converted to metres, and first under 0.5 skips the handler.
        /// </summary>
        private static void SummitReady(int radiusCm, Vector3 top, float first)
        {
            if (first < 0.5f) return;
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || !MistVFX.LocalInArena(top)) return;
            float r = radiusCm / 100f;
            Vector3 pp = p.transform.position;
            float dx = pp.x - top.x, dz = pp.z - top.z, flat = Mathf.Sqrt(dx * dx + dz * dz);
            // Players more than 0.3 m outside the circle, or standing less than 1.5 m below the
            // top, are left alone.
            if (flat > r + 0.3f || pp.y > top.y - 1.5f) return;
            // Keeps the player's bearing from the centre but caps the distance at r - 1.5. With
            // 600 cm and a player 5.8 m out, they land 4.5 m out; at 2 m out they stay 2 m out.
            float roomR = Mathf.Min(flat, r - 1.5f);
            // A player within 1 cm of the centre gets the +x direction, which avoids dividing by
            // nearly zero.
            Vector2 dir = flat > 0.01f ? new Vector2(dx, dz) / flat : Vector2.right;
            ArenaFallProtection.FeatherFor(p, 3f);
            ArenaRespawnInvulnerability.PlaceAt(p, new Vector3(
                top.x + dir.x * roomR, top.y + 0.8f,
                top.z + dir.y * roomR));
        }

        private static void Knock(BossPhaseController owner, int targetCm,
            Vector3 top)
        {
            // The target in metres is the final radius of three rings that start at 2 m and are
            // offset by 0.2 s.
            float target = targetCm / 100f;
            if (MistVFX.LocalInArena(top))
                RiftCenterBanner.Show(RiftLocalization.Get("rift_ash_spire_knock"),
                    3f, true);
            Vector3 c = new Vector3(top.x, top.y + 0.2f, top.z);
            for (int i = 0; i < 3; i++)
                Track(ProceduralVFX.CreateExpandingRing(owner, c, 2f, target,
                    new Color(1f, 0.5f, 0.15f, 0.9f), 0.9f, 0.1f, i * 0.2f));
            if (PlainsVFX.NearLocal(top, 90f))
            {
                ProceduralAudio.PlayGroundBurstSfx(top, 1f);
                RaidVfxUtil.Shake(top, 1.6f, 90f);
            }
        }

        /// <summary>
        /// Shows the lava surge at center, raised by the ascent config's PoisonMax, across the
        /// arena floor.
        /// </summary>
        private static void Surge(BossPhaseController owner, Vector3 center, float targetLevel)
        {
            if (MistVFX.LocalInArena(center))
                RiftCenterBanner.Show(RiftLocalization.Get("rift_ash_spire_surge"),
                    6f, true);
            // The params id is chosen per owner through MistAscentVFX.ParamsIdFor.
            var ascent = new AscentCfg(owner.PhaseParams(MistAscentVFX.ParamsIdFor(owner)));
            var arena = MountainSkillCommon.FindArena(center);
            // Falls back to a 40 m radius when no arena is found at center.
            float floorR = arena != null ? arena.FloorRadius : 40f;
            Vector3 lavaTop = new Vector3(center.x, center.y + ascent.PoisonMax, center.z);
            var lava = AshBundle.Spawn("Rift_FxLavaRise", new Vector3(floorR, 1f, floorR));
            if (lava != null)
            {
                lava.transform.position = lavaTop;
                // Plays every particle system in the bundle, inactive children included. The
                // bundle is destroyed after 10 s.
                foreach (var ps in lava.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                Object.Destroy(lava, 10f);
                Track(lava);
            }
            else
                Track(ProceduralVFX.CreateExpandingRing(owner, lavaTop + Vector3.up * 0.2f,
                    4f, floorR, new Color(1f, 0.4f, 0.08f, 0.9f),
                    1.6f, 0.1f));
            if (PlainsVFX.NearLocal(center, 120f))
            {
                ProceduralAudio.PlayLayeredWarningSfx(center, 1f);
                RaidVfxUtil.Shake(center, 1.6f, 120f);
            }
        }

        private static void Countdown(BossPhaseController owner, Vector3 pos, float seconds)
        {
            // Like StartShake, this replaces any running countdown and records the owner so
            // ClearP3 can stop it.
            if (_p3Owner != null && _countdown != null) _p3Owner.StopCoroutine(_countdown);
            _p3Owner = owner;
            _countdown = owner.StartCoroutine(CountdownRoutine(pos, seconds));
        }

        /// <summary>
        /// Polls every 0.2 s and shows the whole seconds left (rounded up) when the value is 5 or
        /// less or a multiple of 5. Starting from 12 s this shows 10, 5, 4, 3, 2 and 1; the third
        /// Show argument is true from 10 down.
        /// </summary>
        private static IEnumerator CountdownRoutine(Vector3 pos, float seconds)
        {
            float end = Time.time + seconds;
            int lastShown = -1;
            while (Time.time < end)
            {
                int left = Mathf.CeilToInt(end - Time.time);
                bool step = left <= 5 || left % 5 == 0;
                // lastShown changes only when a banner is shown, so each count appears once
                // despite five polls per second.
                if (left != lastShown && step && MistVFX.LocalInArena(pos))
                {
                    lastShown = left;
                    RiftCenterBanner.Show(
                        string.Format(RiftLocalization.Get("rift_ash_spire_climb"), left),
                        1.2f, left <= 10);
                }
                yield return new WaitForSeconds(0.2f);
            }
        }

        private static void Sky(int mode, float seconds)
        {
            // The previous tint is always removed. A nonzero mode only clears it.
            if (_sky != null) Object.Destroy(_sky);
            _sky = null;
            if (mode != 0) return;
            var cam = Camera.main;
            var sky = cam != null
                ? AshBundle.Spawn("Rift_FxSkyTint", Vector3.one * (SkyDomeOnCamera / SkyDomeRadius))
                : null;
            if (sky == null) return;
            sky.transform.SetParent(cam.transform, false);
            sky.transform.localPosition = Vector3.zero;
            var mats = sky.GetComponentsInChildren<Renderer>(true);
            var block = new MaterialPropertyBlock();
            var target = new Color(0.55f, 0.08f, 0.05f, 0.35f);
            // Alpha rises linearly to 0.35 over seconds (at least 0.5), then holds. The 3600 s
            // view life means removal normally comes from ClearP3 or the next Sky call.
            float life = Mathf.Max(0.5f, seconds);
            AshView.Attach(sky, 3600f, (age, _) =>
            {
                var c = new Color(target.r, target.g, target.b,
                    target.a * Mathf.Clamp01(age / life));
                foreach (var r in mats)
                {
                    if (r == null) continue;
                    // One property block is reused for every renderer. It is refilled from each
                    // renderer before the colour is set, so that renderer's other block values are
                    // kept.
                    r.GetPropertyBlock(block);
                    block.SetColor(ColorId, c);
                    r.SetPropertyBlock(block);
                }
            });
            _sky = sky;
        }

        private static void SpireFight(int timeout, Vector3 pos)
        {
            if (!MistVFX.LocalInArena(pos)) return;
            // A timeout of 1 picks the timeout banner; any other value picks the fight banner.
            RiftCenterBanner.Show(
                RiftLocalization.Get(timeout == 1 ? "rift_ash_spire_timeout" : "rift_ash_spire_fight"),
                4f, false);
        }

        // ══════════════ Phase 3b 灼浪登峰 ══════════════
        private static GameObject EventP3b(BossPhaseController owner, int id, int type,
            Vector3 pos, float f)
        {
            // All phase-3b cases return null. For 102, an f of exactly 1 destroys the spiral at
            // once and any other value calls its Stop; 109 passes the same f != 1 test to
            // AshTideFx.Clear.
            switch (type)
            {
                case 91: HeatWarn(owner, id, pos, f); return null;
                case 92: HeatStart(pos, f); return null;
                case 93: CoolZone(owner, id, pos, f); return null;
                case 94: ClearHeat(); return null;
                case 95: SkillBanner(id, pos); return null;
                case 104: AshTideFx.Start(owner, id, pos, f); return null;
                case 108: AshTideFx.Wave(id); return null;
                case 109: AshTideFx.Clear(f != 1f); return null;
                case 101: SpiralStart(owner, id, pos, f); return null;
                case 102: ClearSpiral(f != 1f); return null;
                case 105: FractureWarn(owner, id, pos, f); return null;
                case 106: FractureErupt(id, pos, f); return null;
                case 107: ClearFractures(); return null;
                case 103: PathHint(owner, id, pos, f); return null;
            }
            return null;
        }

        /// <summary>
        /// Removes every 3b effect, including the path hints that ClearP3 also clears.
        /// </summary>
        private static void ClearP3b()
        {
            ClearTide();
            ClearHeat();
            ClearSpiral();
            ClearFractures();
            ClearLavaPatches();
            ClearPathHints();
        }

        private static void ClearTide() => AshTideFx.Clear(false);

        private static void SkillBanner(int index, Vector3 pos)
        {
            // Out-of-range indices and positions outside the local arena show nothing.
            if (index < 0 || index >= AshSummit.BannerKeys.Length) return;
            if (!MistVFX.LocalInArena(pos)) return;
            RiftCenterBanner.Show(RiftLocalization.Get(AshSummit.BannerKeys[index]),
                5f, true);
        }

        private static void HeatWarn(BossPhaseController owner, int radiusCm, Vector3 pos, float warn)
        {
            // Any previous heat wave and its cool zones are removed before the new one is built.
            ClearHeat();
            // Values over 100 are read as centimetres (2500 gives 25 m); 100 or less falls back to
            // the summit radius.
            float radius = radiusCm > 100 ? radiusCm / 100f : SummitRadius(owner);
            // CoolZone passes this stored centre to every zone it creates afterwards.
            _p3bCenter = new AshPoint(pos.x, pos.z);
            var cfg = owner.PhaseParams("fader_heat_wave");
            float heatT = (float)RiftJson.GetNum(cfg, "heatSeconds", 10.0);
            // The effect lives warn + heatSeconds + 3 s, with its warning lasting at least 0.5 s.
            _p3bHeat = new AshHeatFx(new Vector3(pos.x, pos.y + 0.25f, pos.z),
                radius, Mathf.Max(0.5f, warn), warn + heatT + 3f);
            if (PlainsVFX.NearLocal(pos, 80f))
                ProceduralAudio.PlayLayeredWarningSfx(pos, 1f);
        }

        private static void HeatStart(Vector3 pos, float seconds)
        {
            // A missing heat effect is skipped, but the cool zones still start moving.
            if (_p3bHeat != null) _p3bHeat.Activate();
            foreach (var c in P3bCoolZones) c.BeginMoving();
            if (PlainsVFX.NearLocal(pos, 80f))
            {
                ProceduralAudio.PlayGroundBurstSfx(pos, 1f);
                RaidVfxUtil.Shake(pos, 0.6f, 60f);
            }
        }

        private static void CoolZone(BossPhaseController owner, int index, Vector3 pos, float omega)
        {
            var cfg = owner.PhaseParams("fader_heat_wave");
            float radius = (float)RiftJson.GetNum(cfg, "coolZoneRadius", 4.0);
            // Zone life is warnSeconds + heatSeconds + 3, which is 16 s with the defaults of 3 and
            // 10. The float arrives as omega and is handed to the zone with the shared centre.
            float life = (float)RiftJson.GetNum(cfg, "warnSeconds", 3.0)
                       + (float)RiftJson.GetNum(cfg, "heatSeconds", 10.0) + 3f;
            P3bCoolZones.Add(new AshCoolZoneFx(new AshPoint(pos.x, pos.z),
                _p3bCenter, omega, radius,
                pos.y + 0.25f, pos.y,
                (float)RiftJson.GetNum(cfg, "healTickPercent", 0.01),
                life));
        }

        private static void ClearHeat()
        {
            // The Root checks guard against effects already destroyed by the scene.
            if (_p3bHeat != null && _p3bHeat.Root != null) Object.Destroy(_p3bHeat.Root);
            _p3bHeat = null;
            foreach (var c in P3bCoolZones) if (c.Root != null) Object.Destroy(c.Root);
            P3bCoolZones.Clear();
        }

        private static void SpiralStart(BossPhaseController owner, int id, Vector3 pos, float warn)
        {
            // Any current spiral is destroyed before a new one is built.
            ClearSpiral();
            var cfg = owner.PhaseParams("fader_inferno_spiral");
            // At least 1 arm and at least 1 s of duration; the grow time is never negative.
            int arms = Mathf.Max(1, RiftJson.GetInt(cfg, "spiralArms", 4));
            float seconds = Mathf.Max(1f, (float)RiftJson.GetNum(cfg, "spiralSeconds", 40.0));
            float rad = AshP3Math.SpiralTurnRad(
                (float)RiftJson.GetNum(cfg, "spiralTurnSpeed", 33.75),
                RiftJson.GetBool(cfg, "spiralClockwise", true));
            // id drives the home slot, the maximum radius and, through
            // AshInfernoSpiralSkill.AngleFromCode, the start angle.
            int homeSlot = AshP3Math.SpiralAngleCode(id);
            float maxR = AshP3Math.SpiralMaxR(id);
            _p3bSpiral = new AshSpiralFx(new Vector3(pos.x, pos.y + 0.25f, pos.z),
                maxR, arms,
                (float)RiftJson.GetNum(cfg, "spiralTwist", 50.0 / 22.5),
                AshInfernoSpiralSkill.AngleFromCode(id), rad,
                Mathf.Max(0f, (float)RiftJson.GetNum(cfg, "spiralGrowSeconds", 4.0)),
                Mathf.Max(0.5f, warn), seconds, homeSlot,
                (float)RiftJson.GetNum(cfg, "spiralWallHalfThickness", 0.8),
                (float)RiftJson.GetNum(cfg, "spiralGapWidth", 4.5),
                (float)RiftJson.GetNum(cfg, "spiralHoleMinR", 20.0),
                (float)RiftJson.GetNum(cfg, "spiralHoleMaxR", 41.0),
                (float)RiftJson.GetNum(cfg, "spiralHoleMaxStep", 7.0),
                (float)RiftJson.GetNum(cfg, "spiralWallHeight", 9.0),
                Mathf.Max(maxR, (float)RiftJson.GetNum(cfg, "spiralReachRadius", 50.0)),
                AshP3Math.SpiralNearHoles(arms,
                    (float)RiftJson.GetNum(cfg, "spiralNearHoleRadius", 3.5),
                    (float)RiftJson.GetNum(cfg, "spiralNearHoleStep", 3.0)),
                (float)RiftJson.GetNum(cfg, "spiralNearHoleWidth", 2.2));
            if (PlainsVFX.NearLocal(pos, 80f))
            {
                ProceduralAudio.PlayLayeredWarningSfx(pos, 1f);
                RaidVfxUtil.Shake(pos, 0.6f, 60f);
            }
        }

        private static void ClearSpiral(bool fade = false)
        {
            if (_p3bSpiral != null && _p3bSpiral.Root != null)
            {
                // With fade the spiral's Stop is called and its root is left alive; without it the
                // root is destroyed immediately. The field is released either way.
                if (fade) _p3bSpiral.Stop(); else Object.Destroy(_p3bSpiral.Root);
            }
            _p3bSpiral = null;
        }

        private static void PathHint(BossPhaseController owner, int packedId, Vector3 pos, float seconds)
        {
            var p = Player.m_localPlayer;
            // Only the local player whose packed id matches packedId gets the hint.
            if (p == null || AshDeck.PackId(p.GetPlayerID()) != packedId) return;
            if (!MistVFX.LocalInArena(pos)) return;
            // The sign of seconds selects the text and its magnitude sets the duration: -4 shows
            // the floor variant for 4 s (banners last at least 1 s).
            string key = seconds < 0f ? "rift_ash_spire_path_hint_floor"
                                      : "rift_ash_spire_path_hint";
            seconds = Mathf.Abs(seconds);
            RiftCenterBanner.Show(RiftLocalization.Get(key), Mathf.Max(1f, seconds), true);
            // Earlier hints are destroyed, so at most one marker stands; it lives at least 0.5 s.
            P3bPathHints.RemoveAll(x => x == null);
            foreach (var h in P3bPathHints) Object.Destroy(h);
            P3bPathHints.Clear();
            var root = new GameObject("Rift_AshPathHint");
            root.transform.position = pos + Vector3.up * 0.05f;
            var bundle = AshBundle.Spawn("Rift_FxMazeExit", Vector3.one);
            if (bundle != null)
            {
                bundle.transform.SetParent(root.transform, false);
                foreach (var ps in bundle.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            }
            else AshFx.Ring(root.transform, "ring", 1.4f, 0.18f, AshFx.Flame);
            AshView.Attach(root, Mathf.Max(0.5f, seconds), null);
            P3bPathHints.Add(root);
        }

        private static void ClearPathHints()
        {
            foreach (var h in P3bPathHints) if (h != null) Object.Destroy(h);
            P3bPathHints.Clear();
        }

        private static void FractureWarn(BossPhaseController owner, int packedId, Vector3 pos, float warn)
        {
            // The low 8 bits hold the fracture index and the higher bits hold haz in tenths. For
            // example, 0x1E03 (7683) gives index 3 and haz 30 / 10 = 3.0.
            int fi = packedId & 0xFF;
            float haz = (packedId >> 8) / 10f;
            // Index 0 clears all existing fractures first; an index that is reused destroys only
            // its own previous effect.
            if (fi == 0) ClearFractures();
            AshFractureFx prev;
            if (P3bFractures.TryGetValue(fi, out prev) && prev.Root != null)
                Object.Destroy(prev.Root);
            float active = (float)RiftJson.GetNum(owner.PhaseParams("fader_fracture"),
                "fractureActiveSeconds", 4.0);
            // Life is warn + fractureActiveSeconds + 1.5 s, with haz and warn each at least 0.5.
            P3bFractures[fi] = new AshFractureFx(new Vector3(pos.x, pos.y + 0.25f, pos.z),
                Mathf.Max(0.5f, haz), Mathf.Max(0.5f, warn), warn + active + 1.5f);
            // Only index 0 plays the charge sound, so each set of fractures plays it once.
            if (fi == 0 && PlainsVFX.NearLocal(pos, 80f))
                ProceduralAudio.PlayGroundChargeSfx(pos, warn, 1f);
        }

        private static void FractureErupt(int packedId, Vector3 pos, float seconds)
        {
            int fi = packedId & 0xFF;
            AshFractureFx f;
            // Indices never warned, or whose root is gone, are ignored.
            if (!P3bFractures.TryGetValue(fi, out f) || f.Root == null) return;
            // Full effects are allowed only while fewer than FractureFxMax have them. The counter
            // grows for each fracture whose HasFx is set and resets in ClearFractures.
            f.Erupt(seconds, _p3bFractureFx < FractureFxMax);
            if (f.HasFx) _p3bFractureFx++;
            if (fi == 0 && PlainsVFX.NearLocal(pos, 80f))
            {
                ProceduralAudio.PlayGroundBurstSfx(pos, 1f);
                RaidVfxUtil.Shake(pos, 1.2f, 60f);
            }
        }

        private static void ClearFractures()
        {
            foreach (var kv in P3bFractures)
                if (kv.Value != null && kv.Value.Root != null) Object.Destroy(kv.Value.Root);
            // The effect counter resets with the dictionary, so the next set starts again at zero.
            P3bFractures.Clear();
            _p3bFractureFx = 0;
        }

        // ══════════════ Phase 4 灼土神冢 ══════════════

        private static GameObject EventP4(BossPhaseController owner, int id,
            int type, Vector3 pos, float f)
        {
            // Code 113 returns the object from CollapseSpring; every other case returns null. Code
            // 114 only increments _collapseGen, and 115 scales id by 0.1, so 250 gives 25.
            switch (type)
            {
                case 111: CollapseWarn(owner, pos, f); return null;
                case 112: CollapseLand(owner, pos); return null;
                case 113: return CollapseSpring(owner, pos, f);
                case 114: _collapseGen++; return null;
                case 115: ShrinkRadius(owner, pos, id * 0.1f, f); return null;
                case 116: ShrinkClear(); return null;
                case 117: SpinCast(pos, f); return null;
            }
            return null;
        }
    }
}
