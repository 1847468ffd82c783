/*
 * Client-side effects for a boss arena's phase events. It builds the stage-layered holy floor,
 * lava patches, maze prompts, and the second-phase bridge, breath, pillar and core effects.
 * Dispatchers (LavaPatch, EventMaze, EventP2) receive an id, a type code, a position and a float
 * argument, and route them to spawn, update or clear helpers. Spawned objects live in shared keyed
 * collections (LavaPatches, BridgeFx, Pillars, Cores) and fields such as _holyFloor, _breath and
 * _slow. Spawn helpers destroy any earlier object under the same key, and clear helpers destroy
 * everything and empty the collections. A bundle prefab is used when AshBundle.Spawn returns one,
 * with a procedural or alternate effect otherwise.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rift.VFX {
    internal static partial class AshVFX {
        /// <summary>
        /// Rebuilds the single holy floor for the given stage and stores stage and radius in
        /// _holyStage and _holyKept. It tries the bundle floor first. If that fails, it draws a
        /// fill disc, one thin ring for each earlier stage, and two edge rings at the current
        /// radius.
        /// </summary>
        private static void HolyBuildFloor(Rift.Boss.BossPhaseController owner, int stage, Vector3 center, float radius, bool animate) {
            // A non-positive stage or radius returns before the old floor is destroyed, so the
            // previous floor stays visible.
            if (stage <= 0 || radius <= 0f) return;
            if (_holyFloor != null) Object.Destroy(_holyFloor);
            // The rim material is created once and then reused by every rebuild and every ring.
            if (_holyRimMat == null) _holyRimMat = new Material(PlainsVFX.LineMat()) { renderQueue = 3110 };
            _holyStage = stage;
            _holyKept = radius;
            var go = new GameObject("Rift_AshHolyFloor");
            go.transform.position = FloorFx.Marker(center) + Vector3.up * 0.05f;
            // On success the bundle floor owns all visuals, so the procedural path below is
            // skipped.
            if (HolyBundleFloor(owner, go, stage, radius, animate)) {
                _holyFloor = go;
                return;
            }
            var fill = AshFx.Disc(go.transform, "fill", radius, 0f);
            var rings = new List<LineRenderer>();
            // At stage 3 this adds rings at KeptRadius(owner, 1) and KeptRadius(owner, 2). The
            // current stage is drawn only by the edge rings at radius.
            for (int f = 1; f < stage; f++)
                rings.Add(AshFx.Ring(go.transform, "layer" + f,
                    Boss.Skills.AshHolyZoneSkill.KeptRadius(owner, f), 0.25f, HolyFloorColor, 0.04f));
            rings.Add(AshFx.Ring(go.transform, "edge", radius, 0.6f, HolyFloorColor, 0.05f));
            rings.Add(AshFx.Ring(go.transform, "edgeHigh", radius, 0.14f, HolyFloorColor, 0.55f));
            foreach (var r in rings) r.sharedMaterial = _holyRimMat;
            // The start scale is the previous stage's radius as a fraction of the new one. For
            // example, 8 / 12 gives 0.667, so the floor grows from two thirds to full size.
            // Without animation it starts at full size.
            float from = animate ? Mathf.Clamp01(Boss.Skills.AshHolyZoneSkill.KeptRadius(owner, stage - 1) / radius) : 1f;
            AshView.Attach(go, 3600f, (age, life) => {
                // The pulse runs between 0 and 1 with a period of about 2.5 seconds. It drives
                // both fill alpha and ring brightness.
                float pulse = 0.5f + 0.5f * Mathf.Sin(age * 2.5f);
                // The growth completes at age 0.8 s. The floor of 0.001 keeps the scale non-zero
                // when `from` is 0.
                float ease = Mathf.Max(0.001f, Mathf.Lerp(from, 1f, Mathf.SmoothStep(0f, 1f, age / 0.8f)));
                go.transform.localScale = new Vector3(ease, 1f, ease);
                AshFx.Tint(fill, AshFx.WithAlpha(HolyFloorColor, 0.18f + 0.1f * pulse));
                var tint = AshFx.WithAlpha(Color.Lerp(HolyFloorColor, Color.white, 0.5f * pulse), 0.8f + 0.2f * pulse);
                // Rings are null-checked because the callback can outlive destroyed children.
                foreach (var r in rings) if (r != null) r.startColor = r.endColor = tint;
            });
            _holyFloor = go;
        }

        /// <summary>
        /// Returns false only when the bundle prefab cannot be spawned. Otherwise it parents the
        /// bundle 0.08 below the floor root and expects children named Slab, Rune and Edge.
        /// </summary>
        private static bool HolyBundleFloor(Rift.Boss.BossPhaseController owner, GameObject go, int stage, float radius, bool animate) {
            var b = AshBundle.Spawn("Rift_FxHolyFloor", Vector3.one);
            if (b == null) return false;
            var t = b.transform;
            t.SetParent(go.transform, false);
            t.localPosition = Vector3.down * 0.08f;
            var slab = t.Find("Slab");
            var rune = t.Find("Rune").GetComponent<Renderer>();
            var edge = t.Find("Edge").GetComponent<Renderer>();
            Renderer newest = rune;
            // Builds one rune band per stage. Stages 1 to stage-1 get clones of the template, and
            // the template itself serves the current stage, so `newest` ends as the current
            // stage's band. Each band spans from its radius minus 1.05 to minus 0.35.
            for (int f = 1; f <= stage; f++) {
                newest = f == stage ? rune : Object.Instantiate(rune.gameObject, t).GetComponent<Renderer>();
                float inner = Boss.Skills.AshHolyZoneSkill.KeptRadius(owner, f);
                HolyBand(newest, inner, inner - 1.05f, inner - 0.35f, 0.035f, 0.8f, Color.white);
            }
            // `prev` is the radius the slab grows from. Without animation it equals `radius`, so
            // the slab is static.
            float prev = animate ? Boss.Skills.AshHolyZoneSkill.KeptRadius(owner, stage - 1) : radius;
            // An inner value of 0 leaves radiusThickness untouched, so the bundle's particles fill
            // the whole disc.
            HolyFit(t, radius, 0f);
            foreach (var p in b.GetComponentsInChildren<ParticleSystem>(true)) p.Play(true);
            // The rise effect appears only when animating. It is fitted as a ring between `prev`
            // and `radius` and destroyed after 5 seconds.
            GameObject rise = animate ? AshBundle.Spawn("Rift_FxHolyRise", Vector3.one) : null;
            if (rise != null) {
                rise.transform.position = t.position;
                HolyFit(rise.transform, radius, prev);
                foreach (var p in rise.GetComponentsInChildren<ParticleSystem>(true)) p.Play(true);
                Object.Destroy(rise, 5f);
            }
            // Paints the state at a given age. With prev 8 and radius 12 at age 0.4,
            // SmoothStep(0.5) is 0.5, giving a slab radius of 10. The flare is 3.5 at age 0 and
            // about 1.21 at age 1.
            System.Action<float> paint = age => {
                float slabRadius = Mathf.Max(0.05f, Mathf.Lerp(prev, radius, Mathf.SmoothStep(0f, 1f, age / 0.8f)));
                // Brightness starts at 1 + 2.5 and decays exponentially toward 1.
                // Values above 1 overbrighten the edge and the newest band.
                float flare = animate ? 1f + 2.5f * Mathf.Exp(-age * 2.5f) : 1f;
                slab.localScale = new Vector3(slabRadius, 1f, slabRadius);
                HolyBand(edge, slabRadius + 0.9f, slabRadius - 0.3f, slabRadius + 0.15f, 0.14f, 1.5f,
                    new Color(flare, flare, flare, 1f));
                // The newest band's alpha fades in between age 0.3 and 0.9 while it flares with
                // the edge.
                if (animate) HolyBand(newest, radius, radius - 1.05f, radius - 0.35f, 0.035f, 0.8f,
                    new Color(flare, flare, flare, Mathf.SmoothStep(0f, 1f, (age - 0.3f) / 0.6f)));
            };
            // Painting age 0 at once keeps the first rendered frame from showing the prefab's
            // default sizes.
            paint(0f);
            AshView.Attach(go, 3600f, (age, life) => {
                // After 3 seconds painting stops. By then growth has ended and the flare is within
                // about 0.002 of 1, so the frozen values are effectively final.
                if (age < 3f) paint(age);
            });
            return true;
        }

        /// <summary>
        /// Scales the renderer to quad by quad and writes ring radii and width as fractions of quad
        /// into a shared property block. GetPropertyBlock is called first so other per-renderer
        /// properties survive.
        /// </summary>
        private static void HolyBand(Renderer r, float quad, float inner, float outer, float width, float glyph, Color c) {
            if (_holyBlock == null) _holyBlock = new MaterialPropertyBlock();
            r.transform.localScale = new Vector3(quad, 1f, quad);
            r.GetPropertyBlock(_holyBlock);
            // Inner is clamped to 0.01 before normalising. A band at radius 1 would otherwise give
            // -0.05.
            _holyBlock.SetFloat(HolyInnerId, Mathf.Max(0.01f, inner) / quad);
            _holyBlock.SetFloat(HolyOuterId, outer / quad);
            _holyBlock.SetFloat(HolyWidthId, width / quad);
            // The segment count is the mean circumference divided by the glyph spacing, with a
            // minimum of 8. At radius 12 the band spans 10.95 to 11.65, giving π × 22.6 / 0.8 ≈
            // 88.75, which rounds to 89.
            _holyBlock.SetFloat(HolySegId, Mathf.Max(8f, Mathf.Round(Mathf.PI * (inner + outer) / glyph)));
            _holyBlock.SetColor(HolyColorId, c);
            r.SetPropertyBlock(_holyBlock);
        }

        /// <summary>
        /// Adjusts only enabled circle-shaped particle systems. Rates and bursts are multiplied
        /// into their current values, so each spawned instance should be fitted once.
        /// </summary>
        private static void HolyFit(Transform root, float radius, float inner) {
            foreach (var p in root.GetComponentsInChildren<ParticleSystem>(true)) {
                var shape = p.shape;
                if (!shape.enabled || shape.shapeType != ParticleSystemShapeType.Circle) continue;
                // The bundle is scaled relative to a radius of 12. At radius 6 rates halve, and
                // the Motes system, squared, drops to a quarter.
                float rateScale = radius / 12f;
                if (p.name == "Motes") rateScale *= rateScale;
                shape.radius = radius;
                // Emits only from the outer band. With inner 8 and radius 12 the thickness is
                // 0.333. The Curtain system is excluded from this.
                if (inner > 0f && p.name != "Curtain") shape.radiusThickness = Mathf.Clamp01(1f - inner / radius);
                var emission = p.emission;
                emission.rateOverTimeMultiplier *= rateScale;
                for (int i = 0; i < emission.burstCount; i++) {
                    var burst = emission.GetBurst(i);
                    // Burst counts are taken from the constant value, rounded, and kept at least
                    // 1. For example, 20 at a scale of 0.5 becomes 10.
                    burst.count = Mathf.Max(1f, Mathf.Round(burst.count.constant * rateScale));
                    emission.SetBurst(i, burst);
                }
            }
        }

        /// <summary>
        /// Type 189 clears every patch and fracture. The low 8 bits of id select the patch slot,
        /// and the remaining bits, divided by 10, set the spawn scale with a minimum of 0.5. For
        /// example, 20 in the upper bits gives a scale of 2.
        /// </summary>
        private static void LavaPatch(Rift.Boss.BossPhaseController owner, int id, int type, Vector3 pos, float f) {
            if (type == 189) {
                ClearLavaPatches();
                ClearFractures();
                return;
            }
            int index = id & 0xff;
            // Type 188 erupts the live patch in that slot. If the slot is empty it falls back to
            // the fracture effect.
            if (type == 188) {
                if (LavaPatches.TryGetValue(index, out var live) && live != null) {
                    live.Erupt(f);
                } else {
                    FractureErupt(id, pos, f);
                }
                return;
            }
            // Any other type replaces the patch in the slot.
            if (LavaPatches.TryGetValue(index, out var old) && old != null) Object.Destroy(old.gameObject);
            var go = AshBundle.Spawn("Rift_FxLavaPatch", Vector3.one * Mathf.Max(0.5f, (id >> 8) / 10f));
            // Without the bundle prefab, the fracture warning is shown instead and nothing is
            // stored.
            if (go == null) {
                FractureWarn(owner, id, pos, f);
                return;
            }
            go.transform.position = new Vector3(pos.x, pos.y + 0.25f, pos.z);
            var view = go.AddComponent<AshLavaPatchFx>();
            view.Begin(Mathf.Max(0.1f, f));
            LavaPatches[index] = view;
            // Only slot 0 plays the charge sound, and only within 60 units of the local player.
            if (index == 0 && PlainsVFX.NearLocal(pos, 60f)) {
                Audio.ProceduralAudio.PlayGroundChargeSfx(pos, f, 1f);
            }
        }

        private static void ClearLavaPatches() {
            foreach (var v in LavaPatches.Values) if (v != null) Object.Destroy(v.gameObject);
            LavaPatches.Clear();
        }

        /// <summary>
        /// Handles maze events and always returns null, including for unknown types. Banners show
        /// only when MistVFX.LocalInArena(pos) holds, and most last max(1, f) + 1 seconds.
        /// </summary>
        private static GameObject EventMaze(Rift.Boss.BossPhaseController owner, int id, int type, Vector3 pos, float f) {
            switch (type) {
                case 160:
                    if (MistVFX.LocalInArena(pos)) RiftCenterBanner.Show(Util.RiftLocalization.Get("rift_ash_maze_warn"), Mathf.Max(1f, f) + 1f, true);
                    if (PlainsVFX.NearLocal(pos, 90f)) Rift.Audio.ProceduralAudio.PlayLayeredWarningSfx(pos, 1f);
                    break;
                // An f of 10 or more selects the stuck text rather than the group text. The
                // placement uses 2 seconds of fall protection and logs diagnostics.
                case 161: PlaceLocal(id, pos, 2f, f >= 10f ? "rift_ash_maze_stuck" : "rift_ash_maze_group", true); break;
                case 162:
                    if (MistVFX.LocalInArena(pos)) RiftCenterBanner.Show(Util.RiftLocalization.Get("rift_ash_maze_deadline", Mathf.RoundToInt(f)), 5f, true);
                    break;
                case 163:
                    if (MistVFX.LocalInArena(pos)) RiftCenterBanner.Show(Util.RiftLocalization.Get("rift_ash_ring_expand"), Mathf.Max(1f, f) + 1f, true);
                    if (PlainsVFX.NearLocal(pos, 90f)) { Rift.Audio.ProceduralAudio.PlayGroundBurstSfx(pos, 1f); RaidVfxUtil.Shake(pos, 1.2f, 90f); }
                    break;
                // Rescue fall protection length comes from the phase config. An f that rounds to 1
                // selects the timeout text.
                case 164: PlaceLocal(id, pos, new Boss.Skills.AshMazeFlowMath.FanFlowCfg(owner.PhaseParams(MistAscentVFX.ParamsIdFor(owner))).RescueFeatherSeconds, Mathf.RoundToInt(f) == 1 ? "rift_ash_maze_timeout" : "rift_ash_ring_rescue"); break;
                case 166: MistAscentVFX.DriverFor(owner)?.RemoveKindNow(id); break;
                case 167:
                    MistAscentVFX.GetDriver(owner, pos).OnLiftStart(id, f);
                    if (MistVFX.LocalInArena(pos)) RiftCenterBanner.Show(Util.RiftLocalization.Get("rift_ash_maze_lift_up"), Mathf.Max(2f, f * 0.5f), true);
                    break;
                case 168:
                    if (MistVFX.LocalInArena(pos)) RiftCenterBanner.Show(Util.RiftLocalization.Get("rift_ash_maze_time_left"), 3f, true);
                    break;
                case 169: ClearMaze(owner); break;
            }
            return null;
        }

        /// <summary>
        /// Acts only for a live local player whose pack id equals packId. Fall protection is set
        /// before the player is moved to pos.
        /// </summary>
        private static void PlaceLocal(int packId, Vector3 pos, float feather, string textKey, bool diag = false) {
            var me = Player.m_localPlayer;
            if (me == null || me.IsDead() || Boss.Skills.AshDeck.PackId(me.GetPlayerID()) != packId) return;
            if (diag) Plugin.Log.LogInfo($"[Rift] 미로 뷰: 입구 재배치 현재 발아래={Below(me.transform.position)} / 배치점 아래={Below(pos)}");
            Session.ArenaFallProtection.FeatherFor(me, feather);
            Session.ArenaRespawnInvulnerability.PlaceAt(me, pos);
            me.Message(MessageHud.MessageType.Center, Util.RiftLocalization.Get(textKey));
        }

        /// <summary>
        /// Casts from 0.5 above p down 5.5 units, reaching 5 below p. It ignores triggers and
        /// excludes layer 2, which Unity reserves as Ignore Raycast. It returns the hit collider,
        /// its parent, its layer and its height, or a fixed text when nothing is hit.
        /// </summary>
        private static string Below(Vector3 p) {
            if (!Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out var hit, 5.5f, ~(1 << 2), QueryTriggerInteraction.Ignore))
                return "충돌체 없음";
            return $"{hit.collider.name}(부모={(hit.collider.transform.parent != null ? hit.collider.transform.parent.name : "-")}, 레이어={LayerMask.LayerToName(hit.collider.gameObject.layer)}, y={hit.point.y:0.##})";
        }

        /// <summary>
        /// The driver may be absent, and owner is null-checked before its trap list is cleared.
        /// </summary>
        private static void ClearMaze(Rift.Boss.BossPhaseController owner) {
            MistAscentVFX.DriverFor(owner)?.ClearMaze();
            if (owner != null) owner.MazeTraps.Clear();
        }

        private static Vector3 DeckMarker(Vector3 pos) => new Vector3(pos.x, pos.y + DeckLift, pos.z);

        /// <summary>
        /// Routes phase-two type codes. For pillar hits and core pickups, f is rounded to an int.
        /// It always returns null.
        /// </summary>
        private static GameObject EventP2(Rift.Boss.BossPhaseController owner, int id, int type, Vector3 pos, float f) {
            switch (type) {
                case 51: BridgeWarn(owner, id, pos, f); return null;
                case 52: BridgeBroken(owner, id, pos); return null;
                case 53: BridgeRestored(owner, id, pos); return null;
                case 54: BreathWarn(owner, id, pos, f); return null;
                case 55: BreathFire(owner, id, pos); return null;
                case 56: PillarSpawn(id, pos, f); return null;
                case 57: PillarHit(owner, id, pos, Mathf.RoundToInt(f)); return null;
                case 58: ClearPillars(); return null;
                case 61: CoreSpawn(id, pos, f); return null;
                case 62: CorePickup(owner, id, Mathf.RoundToInt(f)); return null;
                case 63: CoreDrop(id, pos, f); return null;
                case 64: CoreDelivered(owner, id, pos); return null;
                case 65: CoreGone(id); return null;
                case 66: SpringSpawn(owner, pos, f); return null;
                case 67: StatueSpawn(owner, pos, f); return null;
                case 69: ClearCarry(owner); return null;
                case 70: LavaReturn(owner, id, pos, f); return null;
                case 71: Stun(owner, pos, f); return null;
                case 75: P2Banner(id, pos); return null;
                case 78: ClearP2(owner); return null;
            }
            return null;
        }

        /// <summary>
        /// ClearPillars also destroys the breath view, so this removes breath, pillars, carried
        /// cores and every bridge burn.
        /// </summary>
        private static void ClearP2(Rift.Boss.BossPhaseController owner) {
            ClearPillars();
            ClearCarry(owner);
            foreach (var f in BridgeFx.Values) if (f != null) Object.Destroy(f);
            BridgeFx.Clear();
        }

        /// <summary>
        /// Scans every piece view in the scene on each call. It returns the first one of kind 6
        /// that is not sinking and whose rounded yaw matches.
        /// </summary>
        private static MistAscentPieceView FindBridgePiece(int yaw) {
            foreach (var p in Object.FindObjectsByType<MistAscentPieceView>(FindObjectsSortMode.None))
                if (p != null && p.Kind == 6 && !p.Sinking && Mathf.RoundToInt(p.Yaw) == yaw) return p;
            return null;
        }

        /// <summary>
        /// Uses the live piece's dimensions when one exists. Otherwise it derives them from the
        /// ascent config. For example, LedgeInner 30 and BossR 10 give a half-length of 10.5.
        /// </summary>
        private static void BridgeSize(Rift.Boss.BossPhaseController owner, MistAscentPieceView piece,
                                       out float half, out float width) {
            if (piece != null) { half = piece.Radius; width = piece.Width; return; }
            var asc = new Boss.Skills.AscentCfg(owner.PhaseParams(MistAscentVFX.ParamsIdFor(owner)));
            half = (asc.LedgeInner - asc.BossR) * 0.5f + 0.5f;
            width = asc.BridgeWidth;
        }

        /// <summary>
        /// Shows a burn warning over the bridge at this yaw, keyed by yaw in BridgeFx. Over `warn`
        /// seconds (at least 0.5), the slab shifts from flame to red, gains alpha, flickers faster,
        /// and pushes the same burn progress into the piece's renderers.
        /// </summary>
        private static void BridgeWarn(Rift.Boss.BossPhaseController owner, int yaw, Vector3 pos, float warn) {
            DestroyBridgeFx(yaw);
            var piece = FindBridgePiece(yaw);
            BridgeSize(owner, piece, out float half, out float width);
            warn = Mathf.Max(0.5f, warn);
            var go = new GameObject("Rift_AshBridgeBurn");
            go.transform.position = new Vector3(pos.x, pos.y + 0.25f, pos.z);
            // The yaw is taken in degrees and converted to this rotation, so the slab's long axis
            // follows the bridge.
            go.transform.rotation = Quaternion.Euler(0f, 90f - yaw, 0f);
            var slab = AshFx.Shape(go.transform, "slab", PlainsVFX.PrimMesh(PrimitiveType.Cube),
                Vector3.zero, new Vector3(width, 0.06f, half * 2f));
            var burnTargets = piece != null ? piece.GetComponentsInChildren<Renderer>(true) : null;
            AshView.Attach(go, warn + 20f, (age, life) => {
                float t = Mathf.Clamp01(age / warn);
                float flicker = 0.8f + 0.2f * Mathf.Sin(age * (6f + 10f * t));
                AshFx.Tint(slab, AshFx.WithAlpha(Color.Lerp(AshFx.Flame, AshFx.Red, t), 0.12f + 0.45f * t * flicker));
                AshP2Props.SetFloat(burnTargets, BurnId, t);
            });
            BridgeFx[yaw] = go;
            if (PlainsVFX.NearLocal(pos, 60f))
                Rift.Audio.ProceduralAudio.PlayGroundChargeSfx(pos, warn, 1f);
        }

        /// <summary>
        /// Fully burns the piece, removes the warning and plays a ring sized to the bridge. A live
        /// local player standing on the bridge footprint (0.6 margin, no more than 1.5 below) gets
        /// 7 seconds of fall protection.
        /// </summary>
        private static void BridgeBroken(Rift.Boss.BossPhaseController owner, int yaw, Vector3 pos) {
            var piece = FindBridgePiece(yaw);
            BridgeSize(owner, piece, out float half, out float width);
            AshP2Props.SetFloat(piece != null ? piece.GetComponentsInChildren<Renderer>(true) : null, BurnId, 1f);
            DestroyBridgeFx(yaw);
            Track(ProceduralVFX.CreateExpandingRing(owner, DeckMarker(pos), 1f, half * 1.2f,
                new Color(1f, 0.45f, 0.1f, 0.95f), 0.8f, 0.1f));
            if (PlainsVFX.NearLocal(pos, 70f)) {
                Rift.Audio.ProceduralAudio.PlayGroundBurstSfx(pos, 1f);
                RaidVfxUtil.Shake(pos, 1.2f, 60f);
            }
            var me = Player.m_localPlayer;
            if (me == null || me.IsDead()) return;
            var ppos = me.transform.position;
            var rect = new Boss.Skills.AshBridgeRect(pos.x, pos.z, yaw, half, width);
            if (Boss.Skills.AshP2Math.OnBridge(rect, ppos.x, ppos.z, 0.6f) && ppos.y >= pos.y - 1.5f)
                Session.ArenaFallProtection.FeatherFor(me, 7f);
        }

        /// <summary>
        /// The restore ring plays only when no burn effect was registered for this yaw.
        /// </summary>
        private static void BridgeRestored(Rift.Boss.BossPhaseController owner, int yaw, Vector3 pos) {
            bool wasBurning = BridgeFx.ContainsKey(yaw);
            DestroyBridgeFx(yaw);
            if (!wasBurning && PlainsVFX.NearLocal(pos, 70f))
                Track(ProceduralVFX.CreateExpandingRing(owner, DeckMarker(pos), 0.5f, 5f,
                    new Color(1f, 0.8f, 0.4f, 0.8f), 0.7f, 0.1f));
        }

        private static void DestroyBridgeFx(int yaw) {
            if (BridgeFx.TryGetValue(yaw, out var old) && old != null) Object.Destroy(old);
            BridgeFx.Remove(yaw);
        }

        /// <summary>
        /// Only one breath view exists at a time. angleCode is in tenths of a degree, so 900 means
        /// 90° (about 1.571 rad). With warn 2 and the config defaults, the view lives 2 + 1.5 × 3 +
        /// 2 = 8.5 seconds.
        /// </summary>
        private static void BreathWarn(Rift.Boss.BossPhaseController owner, int angleCode, Vector3 pos, float warn) {
            if (_breath != null) Object.Destroy(_breath.gameObject);
            var p = owner.PhaseParams("fader_flame_breath");
            float half = (float)Config.RiftJson.GetNum(p, "halfAngleDeg", 40d);
            float length = (float)Config.RiftJson.GetNum(p, "fanLength", 40d);
            int shots = Mathf.Max(1, Config.RiftJson.GetInt(p, "shots", 3));
            float interval = (float)Config.RiftJson.GetNum(p, "shotInterval", 1.5);
            float yaw = angleCode * 0.1f * Mathf.Deg2Rad;
            _breath = AshBreathView.Create(DeckMarker(pos), yaw, half, length, warn, warn + interval * shots + 2f);
            if (PlainsVFX.NearLocal(pos, 80f)) {
                Rift.Audio.ProceduralAudio.PlayGroundChargeSfx(pos, warn, 1f);
                Rift.Audio.ProceduralAudio.PlayLayeredWarningSfx(pos);
            }
        }

        /// <summary>
        /// Fires the existing breath view if there is one, then plays the bundle spray scaled so a
        /// 40-unit fan gives a scale of 2. The spray is aimed with the same tenth-degree code and
        /// removed after 3 seconds.
        /// </summary>
        private static void BreathFire(Rift.Boss.BossPhaseController owner, int angleCode, Vector3 pos) {
            if (_breath != null) _breath.Fire();
            float flameScale = (float)Config.RiftJson.GetNum(owner.PhaseParams("fader_flame_breath"),
                "fanLength", 40d) / 20f;
            var go = AshBundle.Spawn("Rift_FxFlameBreath", Vector3.one * flameScale);
            if (go != null) {
                go.transform.position = DeckMarker(pos);
                go.transform.rotation = Quaternion.Euler(0f, 90f - angleCode * 0.1f, 0f);
                // 번들의 예고용 부채꼴 Warn은 숨기고, 발사 VFX에서는 불꽃 분사만 재생한다.
                var warn = go.transform.Find("Warn");
                if (warn != null) warn.gameObject.SetActive(false);
                var spray = go.transform.Find("Spray");
                var systems = (spray != null ? spray : go.transform).GetComponentsInChildren<ParticleSystem>(true);
                foreach (var p in systems) p.Play(true);
                Object.Destroy(go, 3f);
                Track(go);
            }
            Track(ProceduralVFX.CreateExpandingRing(owner, DeckMarker(pos), 1f, 9f,
                new Color(1f, 0.55f, 0.12f, 0.9f), 0.5f, 0.1f));
            if (PlainsVFX.NearLocal(pos, 80f)) {
                Rift.Audio.ProceduralAudio.PlayGroundBurstSfx(pos, 1f);
                RaidVfxUtil.Shake(pos, 1.2f, 60f);
            }
        }

        private static void PillarSpawn(int index, Vector3 pos, float radius) {
            if (Pillars.TryGetValue(index, out var old) && old != null) Object.Destroy(old.gameObject);
            // The radius is floored at 0.3, and any pillar at the same index is replaced.
            Pillars[index] = AshPillarView.Create(pos, Mathf.Max(0.3f, radius));
        }

        /// <summary>
        /// `left` is the remaining hit count. Above zero only the view is updated. At zero the
        /// entry is dropped from Pillars (the view is not destroyed here), and a ring and sound
        /// play.
        /// </summary>
        private static void PillarHit(Rift.Boss.BossPhaseController owner, int index, Vector3 pos, int left) {
            if (!Pillars.TryGetValue(index, out var v) || v == null) return;
            v.Hit(left);
            if (left > 0) return;
            Pillars.Remove(index);
            Track(ProceduralVFX.CreateExpandingRing(owner, DeckMarker(pos), 0.5f, 4f,
                new Color(0.9f, 0.4f, 0.1f, 0.8f), 0.8f, 0.1f));
            if (PlainsVFX.NearLocal(pos, 50f))
                Rift.Audio.ProceduralAudio.PlayGroundBurstSfx(pos, 1f);
        }

        private static void ClearPillars() {
            foreach (var kv in Pillars) if (kv.Value != null) Object.Destroy(kv.Value.gameObject);
            Pillars.Clear();
            if (_breath != null) Object.Destroy(_breath.gameObject);
            _breath = null;
        }

        private static void CoreSpawn(int index, Vector3 pos, float pickup) {
            if (Cores.TryGetValue(index, out var old) && old != null) Object.Destroy(old.gameObject);
            Cores[index] = AshCoreView.Create(pos, pickup);
        }

        /// <summary>
        /// Every client shows the core as carried. Only the local holder gets a slow, and any
        /// earlier slow is cleared first. _slowCore records which core owns it.
        /// </summary>
        private static void CorePickup(Rift.Boss.BossPhaseController owner, int holderId, int index) {
            if (Cores.TryGetValue(index, out var core) && core != null) core.Carry(holderId);
            var me = Player.m_localPlayer;
            if (me == null || Boss.Skills.AshDeck.PackId(me.GetPlayerID()) != holderId) return;
            ClearSlow();
            _slow = AshCarrySlow.Begin((float)Config.RiftJson.GetNum(owner.PhaseParams("core_carry"),
                "slowPercent", 0.25));
            _slowCore = index;
        }

        /// <summary>
        /// The slow ends only if the dropped core is the one the local player carries.
        /// </summary>
        private static void CoreDrop(int index, Vector3 pos, float life) {
            if (Cores.TryGetValue(index, out var core) && core != null) core.Drop(pos, life);
            if (_slowCore == index) ClearSlow();
        }

        /// <summary>
        /// Delivery removes the core entry, ends the matching slow, adds a core to the statue when
        /// one exists, and plays a ring and a success sound within 60 units.
        /// </summary>
        private static void CoreDelivered(Rift.Boss.BossPhaseController owner, int index, Vector3 statuePos) {
            if (Cores.TryGetValue(index, out var core) && core != null) core.Deliver(statuePos);
            Cores.Remove(index);
            if (_slowCore == index) ClearSlow();
            if (_statue != null) _statue.AddCore();
            Track(ProceduralVFX.CreateExpandingRing(owner, DeckMarker(statuePos), 0.5f, 6f,
                new Color(1f, 0.85f, 0.4f, 0.95f), 0.7f, 0.1f));
            if (PlainsVFX.NearLocal(statuePos, 60f))
                Rift.Audio.SealAudio.PlaySuccess(statuePos);
        }

        /// <summary>
        /// Destroys the core view and ends the local slow if it was tied to this core.
        /// </summary>
        private static void CoreGone(int index) {
            if (Cores.TryGetValue(index, out var core) && core != null) Object.Destroy(core.gameObject);
            Cores.Remove(index);
            if (_slowCore == index) ClearSlow();
        }
    }
}
