/*
 * Turns boss-phase events, each identified by an integer type, into fire-realm visuals, sounds and
 * banners, and returns the spawned GameObject or null. Event tests type ranges in a fixed order,
 * so where ranges overlap the earliest test wins. Static fields hold the single live chain and
 * shield, and the Beacons map holds beacon views by index, so that later events can reverse,
 * occupy, light or end what earlier events created. Track records loose effects in Misc, and
 * ClearFor destroys every layer, including Misc, when a round changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Audio;
using Rift.Boss.Skills;
using Rift.Util;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>火燄領域 VFX 總閘：依 event type 分派到各機制的畫法。</summary>
    internal static partial class AshVFX
    {
        // ------------------------- 單件狀態 -------------------------
        private static GameObject _chain, _shield;
        /// <summary>
        /// True only when _shield came from BundleShieldOn. ShieldOff then hands teardown to
        /// BundleShieldOff instead of destroying the object itself.
        /// </summary>
        private static bool _shieldBundle;
        private static GameObject _chainCore;
        /// <summary>
        /// ChainEnd calls this when it is set. ChainKill nulls it together with _chainCore, so a
        /// later ChainEnd on a killed chain just runs ChainKill again.
        /// </summary>
        private static Action _chainFade;

        private static AshChargeLineView _chargeLine;   // 蓄力預警線
        private static int _chargeCountGen;             // 本輪蓄力票號

        private const float SanctuaryPrefabRadius = 6f;
        private const float BrandPrefabRadius = 2.5f;

        private static GameObject _eclipseSanctuary;

        private static GameObject _eclipseSky;
        private static float _eclipseRadius;
        private const float MeteorSkyHeight = 22f;      // 隕石出生高度

        private static GameObject _flurryWarn;
        private static GameObject _flurryAura;

        private static AshHolyZoneView _holyZone;
        private static GameObject _holyFloor;
        private static Material _holyRimMat;
        private static int _holyStage;
        private static float _holyKept;
        private static MaterialPropertyBlock _holyBlock;

        private const float DeckLift = 0.25f;

        private static AshStatueView _statue;
        private static AshBreathView _breath;
        private static AshCarrySlow _slow;

        private const float SkyDomeRadius = 400f;
        private const float SkyDomeOnCamera = 0.5f;

        private static GameObject _sky;          // 焦色穹頂
        private static Coroutine _countdown;     // 倒數數字
        private static Coroutine _shaking;       // 世界震動

        private static Rift.Boss.BossPhaseController _p3Owner;

        private const int FractureFxMax = 5;
        private static AshHeatFx _p3bHeat;              // 湧熔熱暈
        private static Rift.Boss.Skills.AshPoint _p3bCenter;
        private static AshSpiralFx _p3bSpiral;          // 噴發前兆螺旋
        private static int _p3bFractureFx;              // 裂縫熔光在場數
        private static int _collapseGen;
        private static GameObject _shrinkFx;
        private static int _shrinkGen;
        private const int DebrisCount = 4;
        private static int _debrisGen;
        // 火燄領域環境常駐層
        private static GameObject _ambient;
        private const float RingFxWindow = 0.25f;
        private const int RingFxMax = 2;
        private const float RimLocalRadius = 2.75f;

        private static float _nextShieldRipple, _nextShieldLabel, _nextShieldHint;

        internal static GameObject Event(Rift.Boss.BossPhaseController owner, int id, int type, Vector3 pos, float f)
        {
            // A null owner returns before dispatch because most handlers read owner.PhaseParams or
            // start coroutines on the owner.
            if (owner == null) return null;
            // P2（51..79）
            if (type >= 51 && type <= 79) return EventP2(owner, id, type, pos, f);
            // P3（81..89）
            if (type >= 81 && type <= 89) return EventP3(owner, id, type, pos, f);
            // 平原巨石（99 顯示／100 判定）
            if (type == 99) return PlainsGiantMeteorVFX.Show(owner, 0, pos, f);
            // Type 100 is the judgement moment only. It tells the giant meteor effect to resolve
            // with false and creates nothing here.
            if (type == 100) { PlainsGiantMeteorVFX.OnJudge(false); return null; }
            if (type == 97) { ClearRocksP1(); return null; }
            if (type == 96) { EmberGone(id); return null; }
            if (type == 98) return EmberExplode(owner, id, pos, f);
            if (type >= 187 && type <= 189) { LavaPatch(owner, id, type, pos, f); return null; }
            // Types 96 to 100 fall inside this range but are caught by the checks above, so
            // EventP3b only receives 91 to 95 and 101 to 109.
            if (type >= 91 && type <= 109) return EventP3b(owner, id, type, pos, f);
            // 神符（44..49）
            if (type >= 44 && type <= 49) return EventHoly(owner, id, type, pos, f);
            // 198 and 199 sit outside the holy range 44..49 but are routed to the holy decay
            // effect, which returns nothing.
            if (type == 198 || type == 199) { HolyDecayFx(owner, id, type, pos, f); return null; }
            // 118 and 119 are claimed here, so the later 111..119 test never sees them and EventP4
            // only gets 111 to 117.
            if (type >= 118 && type <= 122) return EventP4b(owner, id, type, pos, f);
            if (type >= 183 && type <= 185) return EventSteps(id, type, pos, f);
            if (type == 186) { ShrinkTaunt(owner, id, pos); return null; }
            if (type == 200) { LongTaunt(owner, id, pos); return null; }
            if (type >= 123 && type <= 128) return EventPurify(owner, id, type, pos, f);
            if (type == 129) return EventNova(owner, id, pos, f);
            // f is passed straight to the burn mark; 180 selects the blue variant and 181 the
            // orange one.
            if (type == 180 || type == 181) { AshBurnMark.Show(id, f, type == 180 ? AshBurnMark.Blue : AshBurnMark.Orange); return null; }
            if (type == 182) return CycleHealZone(owner, pos, f);
            if (type == 132 || type == 133) return EventRing(owner, id, type, pos, f);
            if (type >= 134 && type <= 139) return EventCharge(owner, id, type, pos, f);
            if (type >= 140 && type <= 143) return EventRoar(owner, id, type, pos, f);
            if (type >= 150 && type <= 155) return EventFlurry(owner, id, type, pos, f);
            if (type >= 190 && type <= 196) return EventEclipse(owner, id, type, pos, f);
            if (type >= 160 && type <= 169) return EventMaze(owner, id, type, pos, f);
            // Maze trap events go directly to the owner, and no visual object is returned.
            if (type >= 170 && type <= 179) { owner.OnMazeTrapEvent(id, type, f); return null; }
            if (type == 131) { AmbientMode(id, pos); return null; }
            if (type == 130) { CollapseDebris(owner, pos, id, f); return null; }
            // 火燄第 IV 波（111..119）
            if (type >= 111 && type <= 119) return EventP4(owner, id, type, pos, f);

            // Types that match no range above land here. Any type not listed, including the
            // explicit group below, returns null.
            switch (type)
            {
                // ash_ember_fall
                case 11: return EmberBundleWarn(owner, id, pos, f) ?? EmberSpikeWarn(owner, id, pos, f) ?? EmberWarn(owner, pos, f);
                // The fall visual tries the spike version, then the bundle version, then the
                // procedural EmberFall. EmberStay receives the first non-null result.
                case 12: return EmberStay(owner, id, pos, f, EmberSpikeFall(owner, id, pos, f) ?? EmberBundleFall(owner, id, pos, f) ?? EmberFall(owner, pos, f));
                // fader_chain_sweep
                case 21: return ChainStart(owner, id, pos, f);
                // Tide variants merge the fader_fire_tide parameters into the chain config. Type
                // 25 also sets still, which replaces the rotation period with infinity.
                case 24: return ChainStart(owner, id, pos, f, tide: true);
                case 25: return ChainStart(owner, id, pos, f, tide: true, still: true);
                case 22: ChainReverse(owner, pos); return null;
                case 23: ChainEnd(f); return null;
                // beacon_ignite
                case 31: return BeaconCreate(id, pos, f);
                // f is the occupancy value pushed into an existing beacon. An unknown or destroyed
                // index is ignored.
                case 32: { if (Beacons.TryGetValue(id, out var b) && b != null) b.SetOccupied(f); return null; }
                case 33: return ShieldOn(owner, f);
                case 34: ShieldOff(owner, pos, f); return null;
                case 35: ClearBeacons(); return null;
                case 36: BeaconLit(owner, id, pos); return null;
                case 37: return HealZone(owner, pos, f);
                case 38: return Horn(owner, pos, f);
                case 41: Banner(id, pos); return null;
                case 42: return Prologue(owner, pos, f);

                case 90: ClearFor(owner, includeMaze: false); return null; // 迷宮不清
                case 13: case 14: case 15: case 16: case 17: case 18: case 19: case 20: case 26: case 27:
                case 28: case 29: case 30: case 39: case 40:
                    return null; // 這些 type 不畫
                default: return null;
            }
        }

        /// <summary>場上只容一輪火燄領域；換輪時舊的全關。</summary>
        internal static void ClearFor(Rift.Boss.BossPhaseController owner, bool includeMaze = true)
        {
            // Teardown runs as a batch: each layer's clear routine, then the maze only when
            // includeMaze is true, then the chain, then the tracked Misc objects, then ClearP2.
            ClearP3(); ClearP3b();
            AshBurnMark.ClearAll();
            ClearBeacons(); ClearRubble(); ClearLavaSteps(); ClearEmberMarks(); ClearEmberMeteors(); ClearAmbient();
            ClearAltars(); ClearHoly(); ClearShards(); ClearEclipse();
            ClearCharge(); PlainsGiantMeteorVFX.ClearAll(); ClearRoar(); ClearFlurry(false);
            if (includeMaze) ClearMaze(owner);
            ChainKill();
            // Misc holds everything passed through Track. Its objects are destroyed and the list
            // is then emptied so that no dead references remain.
            foreach (var go in Misc) if (go != null) UnityEngine.Object.Destroy(go);
            Misc.Clear();
            ClearP2(owner);
        }

        private static GameObject Track(GameObject go)
        {
            if (go == null) return null;
            // Destroyed Unity objects compare equal to null, so this prunes entries already gone
            // and keeps the list from growing over many events. A null input is ignored and
            // returns null, which lets callers wrap creation expressions directly.
            Misc.RemoveAll(g => g == null);
            Misc.Add(go);
            return go;
        }

        /// <summary>
        /// The judgement radius comes from the ash_ember_fall parameters and defaults to 3.5. The
        /// marker and the landing ring both size themselves from it.
        /// </summary>
        private static float MarkRadius(Rift.Boss.BossPhaseController owner) =>
            (float)Rift.Config.RiftJson.GetNum(owner.PhaseParams("ash_ember_fall"), "markRadius", 3.5);

        /// <summary>小型 EmberFall 地面標記，近處伴隨蓄力音</summary>
        private static GameObject EmberWarn(Rift.Boss.BossPhaseController owner, Vector3 pos, float warn)
        {
            // The charge sound plays only when PlainsVFX.NearLocal passes with a range of 30. The
            // ground marker is created either way.
            if (PlainsVFX.NearLocal(pos, 30f)) ProceduralAudio.PlayGroundChargeSfx(pos, warn, 1f);
            return Track(ProceduralVFX.CreateGroundBurst(owner, FloorFx.Marker(pos), MarkRadius(owner), AshFx.Ember, new Color(1f,0.85f,0.4f,1f), warn));
        }

        /// <summary>小型 EmberFall 特效：
        /// fall 秒內碎石由天墜下到地面標記中心，落地時在地上炸裂，
        /// 炸裂環對齊判定半徑 MarkRadius。</summary>
        private static GameObject EmberFall(Rift.Boss.BossPhaseController owner, Vector3 pos, float fall)
        {
            // Keeps the fall time at 0.1 or more so that age / life and the ring delay stay
            // positive.
            fall = Mathf.Max(0.1f, fall);
            var ground = FloorFx.Surface(pos);
            var go = new GameObject("Rift_AshEmberFall");
            var rock = AshFx.Shape(go.transform, "rock", PlainsVFX.PrimMesh(PrimitiveType.Sphere), Vector3.zero, Vector3.one * 2.4f);
            AshFx.Tint(rock, AshFx.WithAlpha(AshFx.Flame, 0.95f));
            // The rock starts 30 units above the ground and lerps to 1.2 above it over the fall.
            // With fall 2 and age 1 it sits at ground + 15.6.
            var from = ground + Vector3.up * 30f;
            go.transform.position = from;
            var to = FloorFx.Marker(pos);
            var markR = MarkRadius(owner);
            AshView.Attach(go, fall, (age, life) =>
            {
                // The callback can run after the object is destroyed, so it checks for that first.
                if (go == null) return;
                go.transform.position = Vector3.Lerp(from, ground + Vector3.up * 1.2f, Mathf.Clamp01(age / life));
            });
            // 落地炸裂
            Track(ProceduralVFX.CreateExpandingRing(owner, to,
                0.5f, markR * 1.6f, new Color(1f, 0.7f, 0.25f, 0.95f), 0.5f, 0.1f, fall));
            // The coroutine waits the same fall time, so the impact sound and shake line up with
            // the landing. It runs on the owner.
            owner.StartCoroutine(ImpactSound(to, fall));
            return Track(go);
        }

        /// <summary>碎石落地炸裂聲</summary>
        private static IEnumerator ImpactSound(Vector3 pos, float delay)
        {
            // Proximity is checked after the wait, so a player who moves away during the fall
            // hears nothing.
            yield return new WaitForSeconds(delay);
            if (PlainsVFX.NearLocal(pos, 45f)) { ProceduralAudio.PlayGroundBurstSfx(pos); RaidVfxUtil.Shake(pos, 0.6f, 30f); }
        }

        // --- Chain ---
        private static GameObject ChainStart(Rift.Boss.BossPhaseController owner, int id, Vector3 pos, float charge, bool tide = false, bool still = false)
        {
            // Only one chain exists at a time; any earlier chain and its core are removed first.
            ChainKill();
            var cfg = owner.PhaseParams("fader_chain_sweep");
            if (tide) cfg = AshTideChain.Params(cfg, owner.PhaseParams("fader_fire_tide"));
            // At least 2 sectors, rounded up to an even count. A config value of 15 becomes 16, so
            // the odd-indexed fans below cover exactly alternate sectors.
            int count = Mathf.Max(2, Rift.Config.RiftJson.GetInt(cfg, "sectorCount", 16));
            if ((count & 1) == 1) count++;
            float len = Mathf.Max(1f, (float)Rift.Config.RiftJson.GetNum(cfg, "laneLength", 48));
            float grow = Mathf.Max(0.1f, (float)Rift.Config.RiftJson.GetNum(cfg, "growSeconds", 0.8));
            float rotate = Mathf.Max(0.5f, (float)Rift.Config.RiftJson.GetNum(cfg, "rotateSeconds", 6));
            float hold = Mathf.Max(0f, (float)Rift.Config.RiftJson.GetNum(cfg, "holdSeconds", 1));
            charge = Mathf.Max(0.1f, charge);
            // Timeline: a charge phase, a grow phase, then judging begins, followed by two
            // rotation periods and a hold. With the defaults and charge 1, judgeStart is 1.8 and
            // total is 1.8 + 12 + 1 = 14.8.
            float judgeStart = charge + grow;
            float total = judgeStart + 2f * rotate + hold;
            float a0 = AshP1Math.SweepStartAngle(id);
            // Set after total is computed, so the lifetime still uses the configured period. Only
            // the sweep calls receive the infinite value.
            if (still) rotate = float.PositiveInfinity;
            // Creation falls back in order: the lane version, then the bundle version, then the
            // procedural fans below. Whichever succeeds becomes _chain.
            var laneRoot = ChainLaneStart(pos, len, charge, grow, judgeStart, rotate, total, a0, count);
            if (laneRoot != null) { _chain = laneRoot; return laneRoot; }
            var bundle = ChainBundle(pos, len, charge, grow, judgeStart, rotate, total, a0, count);
            if (bundle != null) { _chain = bundle; return bundle; }
            var root = new GameObject("Rift_AshChain"); // 落地生成於施放點
            root.transform.position = FloorFx.Marker(pos);
            var meshes = new List<Mesh>();
            var fans = new List<MeshRenderer>();
            // da is one sector's angle. Starting at i = 1 and stepping by 2 builds count / 2 fans
            // over sectors i to i + 1. With 16 sectors the last fan spans 15da to 16da, which is a
            // full turn.
            float da = Mathf.PI * 2f / count;
            for (int i = 1; i < count; i += 2)
            {
                var m = AshFx.FanMesh(len, i * da, (i + 1) * da, 6);
                meshes.Add(m);
                fans.Add(AshFx.Shape(root.transform, "fan" + i, m, Vector3.zero, Vector3.one));
            }
            // The lifetime runs 0.6 s past total to leave room for the fade-out applied below.
            AshView.Attach(root, total + 0.6f, (age, life) =>
            {
                if (root == null) return;
                float a = AshP1Math.SweepAngle(a0, AshP1Math.SweepProgress(age, judgeStart, rotate));
                // The sweep angle is in radians; it is converted to degrees and negated for the Y
                // rotation.
                root.transform.rotation = Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f);
                float ramp = age < charge ? 0f : Mathf.Clamp01((age - charge) / grow);
                // Before charge ends the fans pulse between about 0.04 and 0.16 alpha. After that
                // they ramp linearly from 0.1 to 0.42 over grow seconds.
                float alpha = age < charge ? 0.1f + 0.06f * Mathf.Sin(age * 6f) : Mathf.Lerp(0.1f, 0.42f, ramp);
                // Past total, alpha scales down to zero over the same 0.6 s added to the lifetime.
                if (age > total) alpha *= Mathf.Clamp01(1f - (age - total) / 0.6f);
                var c = AshFx.WithAlpha(Color.Lerp(AshFx.Ember, AshFx.Red, 0.35f), alpha);
                foreach (var f in fans) AshFx.Tint(f, c);
            }, meshes.ToArray());
            // The charge sound is limited to the NearLocal check with a range of 60, matching the
            // charge length.
            if (PlainsVFX.NearLocal(pos, 60f)) ProceduralAudio.PlayGroundChargeSfx(pos, charge, 1f);
            _chain = root;
            return root;
        }

        private static void ChainReverse(Rift.Boss.BossPhaseController owner, Vector3 pos)
        {
            // Only players whose position passes the arena check see the reversal banner and ring.
            if (!MistVFX.LocalInArena(pos)) return;
            RiftCenterBanner.Show(RiftLocalization.Get(AshSkillCommon.BannerKeys[2]), 2f, true);
            Track(ProceduralVFX.CreateExpandingRing(owner, FloorFx.Marker(pos),
                1f, 12f, new Color(1f, 0.6f, 0.2f, 0.9f), 0.5f, 0.1f, 0f));
        }

        // --- Beacon ---
        private static GameObject BeaconCreate(int index, Vector3 pos, float occupyRadius)
        {
            // A second create for the same index replaces the view, and the old GameObject is
            // destroyed first. The event's f value is used as the occupy radius.
            if (Beacons.TryGetValue(index, out var old) && old != null) UnityEngine.Object.Destroy(old.gameObject);
            var v = AshBeaconView.Create(pos, occupyRadius);
            Beacons[index] = v;
            return v.gameObject;
        }
        private static void BeaconLit(Rift.Boss.BossPhaseController owner, int index, Vector3 pos)
        {
            // A missing beacon skips the lit state, but the ring and sound still play at pos.
            if (Beacons.TryGetValue(index, out var v) && v != null) v.SetLit();
            Track(ProceduralVFX.CreateExpandingRing(owner, FloorFx.Marker(pos),
                0.5f, 8f, new Color(1f, 0.7f, 0.25f, 0.95f), 0.6f, 0.1f, 0f));
            if (PlainsVFX.NearLocal(pos, 60f)) ProceduralAudio.PlayGroundBurstSfx(pos);
        }
        /// <summary>護盾：優先用 bundle 版，否則在 boss 身上掛半透明護盾球。
        /// safetySeconds 是存活時間的下界參考</summary>
        private static GameObject ShieldOn(Rift.Boss.BossPhaseController owner, float safetySeconds)
        {
            // Any previous shield is destroyed, and the bundle flag is reset before the new
            // version is chosen.
            if (_shield != null) UnityEngine.Object.Destroy(_shield);
            _shieldBundle = false;
            float d = (float)Rift.Config.RiftJson.GetNum(owner.PhaseParams("beacon_ignite"), "shieldDiameter", 9);
            var bundle = BundleShieldOn(owner, d, safetySeconds);
            if (bundle != null)
            {
                _shield = bundle;
                _shieldBundle = true;
                return bundle;
            }
            var go = new GameObject("Rift_AshShield");
            go.transform.SetParent(owner.transform, false);
            // 避免縮放為零時除以零
            float sx = Mathf.Max(0.01f, owner.transform.lossyScale.x);
            // Offset and size are divided by the boss's X scale so they stay fixed in world units.
            // With d 9 and scale 2, the local height 1.575 gives a world height of 3.15 (0.35 ×
            // 9), and the local size 4.5 gives a world diameter of 9.
            go.transform.localPosition = Vector3.up * (d * 0.35f / sx);
            var sphere = AshFx.Shape(go.transform, "sphere", PlainsVFX.PrimMesh(PrimitiveType.Sphere), Vector3.zero, Vector3.one * d / sx);
            // The lifetime is safetySeconds but never under 5 s. The alpha pulses between 0.14 and
            // 0.26.
            AshView.Attach(go, Mathf.Max(5f, safetySeconds), (age, life) =>
                AshFx.Tint(sphere, AshFx.WithAlpha(AshFx.Flame, 0.2f + 0.06f * Mathf.Sin(age * 4f))));
            _shield = go;
            return go;
        }

        private static void ShieldOff(Rift.Boss.BossPhaseController owner, Vector3 pos, float result)
        {
            // A bundle shield is closed by its own routine and returns early, so _shield is not
            // cleared here.
            if (_shield != null && _shieldBundle) { BundleShieldOff(pos, result); return; }
            if (_shield != null) UnityEngine.Object.Destroy(_shield);
            _shield = null;
            // A result below -0.5 removes the shield silently. Below 0.5 counts as success, giving
            // a golden ring of 14; otherwise it fails, giving a red ring of 20 and a stronger
            // shake. For example, 0 succeeds and 1 fails.
            if (result < -0.5f) return;
            bool success = result < 0.5f;
            Track(ProceduralVFX.CreateExpandingRing(owner, FloorFx.Marker(pos),
                1f, success ? 14f : 20f,
                success ? new Color(1f, 0.85f, 0.4f, 0.95f) : new Color(0.95f, 0.2f, 0.05f, 0.95f),
                0.7f, 0.1f, 0f));
            if (PlainsVFX.NearLocal(pos, 60f))
            {
                if (success) SealAudio.PlaySuccess(pos); else SealAudio.PlayFail(pos);
                RaidVfxUtil.Shake(pos, success ? 1.2f : 1.6f, 50f);
            }
        }

        private static void ClearBeacons()
        {
            // Destroys every beacon view, empties the map, and removes the shield along with them.
            foreach (var kv in Beacons) if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value.gameObject);
            Beacons.Clear();
            if (_shield != null) UnityEngine.Object.Destroy(_shield);
            _shield = null;
        }

        private static GameObject HealZone(Rift.Boss.BossPhaseController owner, Vector3 pos, float seconds)
        {
            // Radius, tick percent and leave time come from beacon_ignite, defaulting to 4.5, 0.04
            // and 10.
            var p = owner.PhaseParams("beacon_ignite");
            return PlainsHealZoneVFX.Show(owner, pos, seconds,
                (float)Rift.Config.RiftJson.GetNum(p, "healRadius", 4.5),
                (float)Rift.Config.RiftJson.GetNum(p, "healTickPercent", 0.04),
                (float)Rift.Config.RiftJson.GetNum(p, "healLeaveSeconds", 10), true);
        }

        /// <summary>淨化疾風（ash_cycle_3）的回復區</summary>
        private static GameObject CycleHealZone(Rift.Boss.BossPhaseController owner, Vector3 pos, float seconds)
        {
            var p = owner.PhaseParams("ash_cycle_3");
            var gate = PlainsHealZoneVFX.Show(owner, pos, seconds,
                (float)Rift.Config.RiftJson.GetNum(p, "cycleHealRadius", 8.0),
                (float)Rift.Config.RiftJson.GetNum(p, "cycleHealTickPercent", 0.02),
                1f, true);
            // The returned zone is raised 0.13 units after creation. A null result is passed
            // through unchanged.
            if (gate != null) gate.transform.position += Vector3.up * 0.13f;
            return gate;
        }

        /// <summary>災禍號角：近處警示音與震動，三道依序擴散的環。</summary>
        private static GameObject Horn(Rift.Boss.BossPhaseController owner, Vector3 pos, float seconds)
        {
            if (PlainsVFX.NearLocal(pos, 80f)) { ProceduralAudio.PlayLayeredWarningSfx(pos); RaidVfxUtil.Shake(pos, 1.2f, 60f); }
            var c = FloorFx.Marker(pos);
            GameObject last = null;
            // Three rings share one duration of max(0.5, seconds / 3) and start at 0, seconds / 3
            // and 2 × seconds / 3. With seconds 6 they start at 0, 2 and 4, each lasting 2 s. Only
            // the last ring is returned.
            for (int i = 0; i < 3; i++)
                last = Track(ProceduralVFX.CreateExpandingRing(owner, c,
                    2f, 30f, new Color(1f, 0.55f, 0.15f, 0.9f), Mathf.Max(0.5f, seconds / 3f), 0.1f, i * seconds / 3f));
            return last;
        }

        private static void Banner(int index, Vector3 pos)
        {
            // An out-of-range index or a player outside the arena shows nothing. Indices 5, 19 and
            // 20 pass true as the last banner argument.
            if (index < 0 || index >= AshSkillCommon.BannerKeys.Length || !MistVFX.LocalInArena(pos)) return;
            RiftCenterBanner.Show(RiftLocalization.Get(AshSkillCommon.BannerKeys[index]), 5f, index == 5 || index == 19 || index == 20);
        }

        /// <summary>縮小前兆的 NPC 氣泡台詞，只給場內玩家看。</summary>
        private static void ShrinkTaunt(Rift.Boss.BossPhaseController owner, int index, Vector3 pos)
        {
            var keys = RiftAshlandsP4Texts.ShrinkTaunts;
            // Rejects indices outside the taunt key table and players outside the arena. A missing
            // Chat instance skips the bubble.
            if (index < 0 || index >= keys.Length || !MistVFX.LocalInArena(pos)) return;
            Chat.instance?.SetNpcText(owner.gameObject, Vector3.up * 7f, 120f, 5f, "",
                RiftLocalization.Get(keys[index]), false);
        }

        private static void LongTaunt(Rift.Boss.BossPhaseController owner, int index, Vector3 pos)
        {
            var keys = AshSkillCommon.LongTauntKeys;
            if (owner == null || index < 0 || index >= keys.Length || !MistVFX.LocalInArena(pos)) return;
            RiftCenterBanner.ShowHead(owner.transform, Vector3.up * 5f, RiftLocalization.Get(keys[index]), 3.5f);
        }

        private static GameObject Prologue(Rift.Boss.BossPhaseController owner, Vector3 pos, float seconds)
        {
            if (!MistVFX.LocalInArena(pos)) return null;
            // The banner stays at least 3 s, and otherwise one second longer than the event's
            // duration.
            RiftCenterBanner.Show(RiftLocalization.Get("rift_taunt_ash_prologue"), Mathf.Max(3f, seconds + 1f), false);
            RaidVfxUtil.Shake(pos, 1.2f, 80f);
            ProceduralAudio.PlayLayeredWarningSfx(pos);
            // 環的半徑取場地地板半徑，找不到場地時用 40
            var arena = MountainSkillCommon.FindArena(pos);
            float radius = arena != null ? arena.FloorRadius : 40f;
            return Track(ProceduralVFX.CreateExpandingRing(owner, FloorFx.Marker(pos),
                2f, radius, new Color(0.95f, 0.2f, 0.05f, 0.9f), Mathf.Max(1f, seconds), 0.1f, 0f));
        }

        private static void ChainKill()
        {
            // Destroys the chain root and core and forgets the fade callback, so a later ChainEnd
            // cannot fade a removed chain.
            if (_chain != null) UnityEngine.Object.Destroy(_chain);
            _chain = null;
            if (_chainCore != null) UnityEngine.Object.Destroy(_chainCore);
            _chainCore = null;
            _chainFade = null;
        }

        /// <summary>結束：quiet 時直接清掉，否則交給淡出。</summary>
        private static void ChainEnd(float quiet)
        {
            // A quiet value of 0.5 or more, or a chain with no fade callback, removes it
            // immediately; otherwise the callback runs.
            if (quiet >= 0.5f || _chainFade == null) ChainKill(); else _chainFade();
        }

        // --- Lane ---
        private static void LaneSet(Renderer[] rs, float fill, float heat, float lead, float alpha)
        {
            foreach (var r in rs)
            {
                if (r == null) continue;
                // Reads the renderer's current block first so that properties not set here are
                // kept. The single shared LaneBlock is reused for each renderer, then four values
                // are overwritten.
                r.GetPropertyBlock(LaneBlock);
                LaneBlock.SetFloat(LFillId, fill);
                LaneBlock.SetFloat(LHeatId, heat);
                LaneBlock.SetFloat(LLeadId, lead);
                // The color is white, with only alpha varying.
                LaneBlock.SetColor(LColorId, new Color(1f, 1f, 1f, alpha));
                r.SetPropertyBlock(LaneBlock);
            }
        }

        /// <summary>符紋環：設定 _Fill 與 _Color</summary>
        private static void RuneSet(Renderer[] rs, float fill, float alpha)
        {
            foreach (var r in rs)
            {
                if (r == null) continue;
                // Same read-modify-write as LaneSet, but only fill and color change, so heat and
                // lead keep whatever the renderer already had.
                r.GetPropertyBlock(LaneBlock);
                LaneBlock.SetFloat(LFillId, fill);
                LaneBlock.SetColor(LColorId, new Color(1f, 1f, 1f, alpha));
                r.SetPropertyBlock(LaneBlock);
            }
        }

        /// <summary>遞歸：子物件底下的粒子系統也收得到</summary>
        private static ParticleSystem[] SystemsUnder(Transform parent, string child)
        {
            // A null parent or missing child gives an empty array. Inactive children are included
            // because of the true flag.
            var t = parent != null ? parent.Find(child) : null;
            return t != null ? t.GetComponentsInChildren<ParticleSystem>(true) : new ParticleSystem[0];
        }

        private static void PlayAll(ParticleSystem[] list, bool play)
        {
            foreach (var ps in list)
            {
                if (ps == null) continue;
                // Stopping only halts emission, so particles already alive finish their lifetime.
                if (play) ps.Play();
                else ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }
    }
}
