/*
 * Plays the Ash boss's prefab effects from a loaded bundle. Whenever AshBundle.Spawn returns null,
 * it falls back to procedural rings and bursts. Server events arrive as a type code, an int id and
 * a float. EventRoar and EventSteps route on the code, and handlers store what they build in the
 * static lists and dictionaries below, so a later event with the same id can find, arm or clear
 * it. Animated parts run through AshView.Attach callbacks that turn the effect's age into shader
 * fills, rotations or particle start and stop. Most sounds and shakes depend on the local player's
 * distance.
 */
using System.Collections.Generic;
using BepInEx;
using Jotunn.Utils;

using UnityEngine;
using Rift.Boss;
using Rift.Util;
using Rift.Audio;
using Rift.Boss.Skills;

namespace Rift.VFX;

internal static partial class AshVFX
{
    private static readonly Dictionary<int, AshBrandView> Brands = new();

    /// <summary>
    /// Keyed by event id, like the other int-keyed dictionaries here, so follow-up events can reach
    /// the object an earlier event created.
    /// </summary>
    private static readonly Dictionary<int, UnityEngine.GameObject> Shards = new();
    private static readonly Dictionary<int, AshLavaPatchFx> LavaPatches = new();
    /// <summary>
    /// One property block shared by every lane update rather than allocated per call, so its values
    /// must be fully set before each use.
    /// </summary>
    private static readonly MaterialPropertyBlock LaneBlock = new();
    private static readonly int LFillId = Shader.PropertyToID("_Fill");
    private static readonly int LHeatId = Shader.PropertyToID("_Heat");
    private static readonly int LLeadId = Shader.PropertyToID("_Lead");
    private static readonly int LColorId = Shader.PropertyToID("_Color");
    private static readonly int RoarFillId = Shader.PropertyToID("_Fill");
    /// <summary>
    /// Every object from the current roar cycle; each new warn or blast destroys the previous set
    /// first.
    /// </summary>
    private static readonly List<GameObject> RoarFx = new();
    /// <summary>
    /// Ember warning markers by id; an entry lives from EmberBundleWarn until the matching
    /// EmberBundleFall removes it.
    /// </summary>
    private static readonly Dictionary<int, GameObject> EmberMarks = new();

    private static readonly List<UnityEngine.GameObject> SearPatches = new();

    private static readonly HashSet<string> EclipseMissing = new();

    private static readonly int AlphaId = Shader.PropertyToID("_Alpha");

    private static readonly Color EclipseSafe = new(1f, 0.9f, 0.55f, 1f);

    private static readonly Color EclipseCrimson = new(0.85f, 0.02f, 0.1f, 1f);

    private static readonly Color EclipseSear = new(0.12f, 0.03f, 0.01f, 1f);

    private static readonly List<GameObject> EclipseObjects = new();

    private static readonly List<GameObject> FlurryFx = new();

    private static readonly int FlurryFillId = Shader.PropertyToID("_Fill");

    private static readonly int FlurryArcId = Shader.PropertyToID("_Arc");

    private static readonly int FlurryDirId = Shader.PropertyToID("_Dir");

    private static readonly int FlurryModeId = Shader.PropertyToID("_Mode");

    private static readonly int FlurryColorId = Shader.PropertyToID("_Color");

    private static readonly int FlurryProgressId = Shader.PropertyToID("_Progress");

    /// <summary>
    /// Shared scratch block for flurry renderers, set fresh before each use like LaneBlock.
    /// </summary>
    private static readonly MaterialPropertyBlock FlurryBlock = new();

    private static readonly Color FlurryClawColor = new(1.00f, 0.50f, 0.10f, 0.9f);

    private static readonly Color FlurryBiteColor = new(0.85f, 0.05f, 0.10f, 0.95f);

    private static readonly Dictionary<int, AshPillarView> Pillars = new();
    private static readonly Dictionary<int, AshRubbleView> LavaSteps = new();

    private static int _slowCore = -1;

    private static readonly Dictionary<int, AshCoreView> Cores = new();

    private static readonly Dictionary<int, GameObject> BridgeFx = new();

    private static readonly List<UnityEngine.GameObject> Misc = new();

    private static readonly List<UnityEngine.GameObject> Springs = new();

    private static float _shrinkRadius = -1f;

    private static readonly Dictionary<int, AshFractureFx> P3bFractures = new();

    private static readonly List<UnityEngine.GameObject> P3bPathHints = new();

    private static readonly List<AshCoolZoneFx> P3bCoolZones = new();

    private static readonly System.Collections.Generic.Dictionary<int, UnityEngine.GameObject> EmberRanges = new();

    private static readonly System.Collections.Generic.Dictionary<int, AshRubbleView> Rubble = new();

    private static readonly Dictionary<int, UnityEngine.GameObject> EmberMeteors = new();

    private static readonly System.Collections.Generic.List<AshVFX.RingSlot> RingSlots = new();

    private static float _ringWindowStart = -10f;

    private static readonly UnityEngine.Color HolyFloorColor = new(0.35f, 0.9f, 1f, 1f);

    private static readonly UnityEngine.Color HolyWhite = new(0.72f, 0.9f, 1f, 1f);

    private static readonly int HolyInnerId = Shader.PropertyToID("_Inner");

    private static readonly int HolyOuterId = Shader.PropertyToID("_Outer");

    private static readonly int HolyWidthId = Shader.PropertyToID("_Width");

    private static readonly int HolySegId = Shader.PropertyToID("_Seg");

    private static readonly int HolyColorId = Shader.PropertyToID("_Color");

    private static readonly int BurnId = Shader.PropertyToID("_Burn");

    private static readonly int ColorId = Shader.PropertyToID("_Color");

    private static readonly Dictionary<int, AshBeaconView> Beacons = new();

    private static readonly int FillId = Shader.PropertyToID("_Fill");

    private static readonly MaterialPropertyBlock ShardBlock = new();

    private static readonly Dictionary<int, AshAltarView> Altars = new();

    private static readonly int NovaFillId = Shader.PropertyToID("_Fill");

    private static readonly MaterialPropertyBlock NovaBlock = new();

    private static readonly int SectorsId = Shader.PropertyToID("_Sectors");

    private static int _ambientMode = -1;

    private static readonly int TintId = Shader.PropertyToID("_Tint");

    private static readonly MaterialPropertyBlock AmbientBlock = new();

    /// <summary>
    /// Spawns the block-ward burst on the floor under the given feet position. Without the bundle,
    /// two procedural rings are tracked instead: a wide one near the floor and a smaller one about
    /// chest height. Only the upper ring is returned.
    /// </summary>
    private static GameObject BlockWard(BossPhaseController owner, Vector3 feet, float scale)
    {
        Vector3 ground = FloorFx.Surface(feet);
        GameObject fx = AshBundle.Spawn("Rift_FxBlockWard", Vector3.one * scale);
        if (fx == null)
        {
            Track(ProceduralVFX.CreateExpandingRing(owner, ground + Vector3.up * 0.15f, 0.5f, 3f * scale, new Color(1f, 0.82f, 0.35f, 0.95f), 0.45f, 0f, 0f));
            return Track(ProceduralVFX.CreateExpandingRing(owner, ground + Vector3.up * 0.9f, 0.3f, 2.2f * scale, new Color(1f, 0.9f, 0.55f, 0.8f), 0.35f, 0f, 0f));
        }

        fx.transform.position = ground;
        // Passing true plays child particle systems too, including inactive ones found through the
        // includeInactive lookup.
        foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
        Object.Destroy(fx, 3f);
        return Track(fx);
    }

    /// <summary>
    /// Falls back to the shared wave hit effect and returns null when the bundle prefab is missing,
    /// so callers get nothing to track in that case.
    /// </summary>
    private static GameObject PlayerHit(Vector3 chest, float scale)
    {
        GameObject fx = AshBundle.Spawn("Rift_FxPlayerHit", Vector3.one * scale);
        if (fx == null)
        {
            WaveSkillCommon.PlayHitVfx(chest);
            return null;
        }

        fx.transform.position = chest;
        foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
        Object.Destroy(fx, 3f);
        return Track(fx);
    }

    /// <summary>
    /// Routes roar events by type: 140 warns, 141 blasts, 142 reports a per-pack result, 143 clears
    /// visuals. Any other code does nothing. The int and float carry different things per type,
    /// such as a size, a radius or a pack id, and a duration. It always returns null, so roar
    /// objects are tracked only in RoarFx.
    /// </summary>
    private static GameObject EventRoar(BossPhaseController owner, int id, int type, Vector3 pos, float f)
    {
        switch (type)
        {
            case 140:
                RoarWarn(owner, id, pos, f);
                break;
            case 141:
                RoarBlast(owner, id, pos);
                break;
            case 142:
                RoarResult(owner, id, pos, f);
                break;
            case 143:
                ClearRoarFx();
                break;
        }
        return null;
    }

    /// <summary>
    /// Unlike ClearRoarFx, this also removes the silence marks and ends the local silence, so it
    /// resets the whole roar state, not just the visuals.
    /// </summary>
    private static void ClearRoar()
    {
        ClearRoarFx();
        AshSilenceMark.ClearAll();
        AshRoarSilence.EndLocal();
    }

    private static void ClearRoarFx()
    {
        foreach (GameObject go in RoarFx)
        {
            if (go != null) Object.Destroy(go);
        }
        RoarFx.Clear();
    }

    /// <summary>
    /// Destroyed entries are pruned before adding, so the list does not grow across many roars.
    /// Null input is ignored, which covers fallback calls that return nothing.
    /// </summary>
    private static void RoarTrack(GameObject go)
    {
        if (go == null) return;
        RoarFx.RemoveAll(g => g == null);
        RoarFx.Add(go);
    }

    /// <summary>
    /// The int is divided by ten with a floor of 1, e.g. 45 gives size 4.5 and 5 gives 1. Warn time
    /// is floored at 0.5 s so the fill division below never hits zero.
    /// </summary>
    private static void RoarWarn(BossPhaseController owner, int nearDm, Vector3 pos, float warn)
    {
        ClearRoarFx();
        float size = Mathf.Max(1f, nearDm / 10f);
        warn = Mathf.Max(0.5f, warn);
        Vector3 marker = DeckMarker(pos);
        GameObject fx = AshBundle.Spawn("Rift_FxRoarWarn", Vector3.one * size);
        if (fx != null)
        {
            fx.transform.position = marker;
            Transform rim = fx.transform.Find("Rim");
            // Rescales only the Rim child, so the rim edge lands on the summit radius while the
            // rest of the prefab keeps the spawn scale. E.g. summit 20 with size 4 and a rim local
            // radius of 5 gives 1. Factors within 0.01 of 1, or at or below 0.01, leave the rim as
            // is.
            float rimScale = SummitRadius(owner) / (RimLocalRadius * size);
            if (rim != null && rimScale > 0.01f && Mathf.Abs(rimScale - 1f) > 0.01f)
                rim.localScale = Vector3.Scale(rim.localScale, new Vector3(rimScale, 1f, rimScale));
            foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            Renderer[] renderers = fx.GetComponentsInChildren<Renderer>(true);
            // The fill climbs from 0 at spawn to 1 when the warn time ends. The view lives half a
            // second longer so the full state is seen before removal.
            AshView.Attach(fx, warn + 0.5f, (age, life) => AshP2Props.SetFloat(renderers, RoarFillId, Mathf.Clamp01(age / warn)), System.Array.Empty<Mesh>());
            RoarTrack(fx);
        }
        else
        {
            // Fallback: a ground burst plus a hand-built ring at the summit radius, both tracked
            // so the next roar event clears them.
            RoarTrack(ProceduralVFX.CreateGroundBurst(owner, marker, size, new Color(1f, 0.45f, 0.1f, 0.5f), new Color(1f, 0.85f, 0.4f, 1f), warn));
            GameObject rimRoot = new GameObject("Rift_AshRoarRim");
            rimRoot.transform.position = marker;
            AshFx.Ring(rimRoot.transform, "ring", SummitRadius(owner), 0.2f, AshFx.WithAlpha(AshFx.Red, 0.55f), 0f);
            AshView.Attach(rimRoot, warn + 0.5f, null, System.Array.Empty<Mesh>());
            RoarTrack(rimRoot);
        }

        if (PlainsVFX.NearLocal(pos, 60f)) AshRoarSfx.PlayWarn(pos, warn);
    }

    /// <summary>
    /// Clears the warning visuals before the blast. Without the bundle it fires three rings to the
    /// same radius with staggered timing and darker colour per ring.
    /// </summary>
    private static void RoarBlast(BossPhaseController owner, int radiusDm, Vector3 pos)
    {
        ClearRoarFx();
        float radius = Mathf.Max(1f, radiusDm / 10f);
        Vector3 marker = DeckMarker(pos);
        GameObject fx = AshBundle.Spawn("Rift_FxRoarBlast", Vector3.one * radius);
        if (fx != null)
        {
            fx.transform.position = marker;
            foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            Object.Destroy(fx, 4f);
            RoarTrack(fx);
        }
        else
        {
            for (int i = 0; i < 3; i++)
                RoarTrack(ProceduralVFX.CreateExpandingRing(owner, marker, 1f, radius, new Color(1f, 0.45f - 0.1f * i, 0.15f, 0.9f), 0.7f + 0.15f * i, 0.1f + 0.5f * i, i * 0.15f));
        }

        if (PlainsVFX.NearLocal(pos, 80f))
        {
            AshRoarSfx.PlayBlast(pos);
            RaidVfxUtil.Shake(pos, 1.6f, 40f);
        }
    }

    /// <summary>
    /// Does nothing without a local player. A result of zero or less means the pack was guarded. A
    /// positive value starts silence for that many seconds, but only the player whose pack id
    /// matches gets the silence, sound and banner. Anyone else in the arena just sees the mark.
    /// </summary>
    private static void RoarResult(BossPhaseController owner, int packId, Vector3 pos, float seconds)
    {
        Player local = Player.m_localPlayer;
        if (local == null) return;
        bool mine = AshDeck.PackId(local.GetPlayerID()) == packId;
        if (seconds <= 0f)
        {
            if (mine) RiftCenterBanner.Show(RiftLocalization.Get("rift_ash_roar_guarded"), 3f, false);
            if (PlainsVFX.NearLocal(pos, 30f)) AshRoarSfx.PlayGuard(pos);
        }
        else
        {
            if (mine)
            {
                AshRoarSilence.Begin(seconds, owner.PhaseParams("fader_roar"));
                AshRoarSfx.PlaySilence();
                RiftCenterBanner.Show(RiftLocalization.Get("rift_ash_roar_silenced"), 4f, true);
            }
            if (MistVFX.LocalInArena(pos)) AshSilenceMark.Show(packId, seconds);
        }
    }

    private static void ClearEmberMarks()
    {
        foreach (KeyValuePair<int, GameObject> entry in EmberMarks)
        {
            if (entry.Value != null) Object.Destroy(entry.Value);
        }
        EmberMarks.Clear();
    }

    /// <summary>
    /// Replaces any existing mark with the same id. Scale follows the mark radius, e.g. radius 7
    /// gives 2. The Fall child stays hidden until the fall event. Returns null and stores nothing
    /// if the bundle is missing, so a later fall for this id will find nothing.
    /// </summary>
    private static GameObject EmberBundleWarn(BossPhaseController owner, int id, Vector3 pos, float warn)
    {
        if (EmberMarks.TryGetValue(id, out GameObject old) && old != null) Object.Destroy(old);
        EmberMarks.Remove(id);
        float radius = MarkRadius(owner);
        GameObject fx = AshBundle.Spawn("Rift_FxEmberFall", Vector3.one * (radius / 3.5f));
        if (fx == null) return null;

        fx.transform.position = FloorFx.Marker(pos);
        warn = Mathf.Max(0.3f, warn);
        Transform marker = fx.transform.Find("Marker");
        Transform fall = fx.transform.Find("Fall");
        if (fall != null) fall.gameObject.SetActive(false);
        EmberMarks[id] = fx;
        // The lifetime is warn plus 8 s so the same object can still carry the fall and impact
        // that EmberBundleFall adds later.
        AshView.Attach(fx, warn + 8f, (age, life) =>
        {
            if (marker != null) SetNovaFill(marker, Mathf.Clamp01(age / warn));
        }, System.Array.Empty<Mesh>());
        if (PlainsVFX.NearLocal(pos, 30f)) ProceduralAudio.PlayGroundChargeSfx(pos, warn, 1f);
        return fx;
    }

    /// <summary>
    /// Works only on a mark stored by EmberBundleWarn under the same id, and removes it so a
    /// repeated fall event is ignored. The marker is forced to full fill, then the fall and impact
    /// coroutines run on the owner for the given duration, floored at 0.1 s.
    /// </summary>
    private static GameObject EmberBundleFall(BossPhaseController owner, int id, Vector3 pos, float fall)
    {
        if (!EmberMarks.TryGetValue(id, out GameObject fx) || fx == null) return null;

        EmberMarks.Remove(id);
        fall = Mathf.Max(0.1f, fall);
        Transform fallPart = fx.transform.Find("Fall");
        Transform impact = fx.transform.Find("Impact");
        Transform marker = fx.transform.Find("Marker");
        if (marker != null) SetNovaFill(marker, 1f);
        Vector3 start = new Vector3(0f, 30f, 0f);
        if (fallPart != null)
        {
            // The drop starts from the Fall child's authored local position only when it sits
            // higher than 5 units. Otherwise it starts 30 units above.
            start = fallPart.localPosition.y > 5f ? fallPart.localPosition : start;
            fallPart.gameObject.SetActive(true);
            foreach (ParticleSystem ps in fallPart.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            owner.StartCoroutine(ShardDrop(fallPart, start, fall));
        }
        owner.StartCoroutine(ShardImpact(fx, impact, pos, fall));
        Object.Destroy(fx, fall + 6f);
        return fx;
    }

    /// <summary>
    /// Scale is length over 48, e.g. length 96 doubles the prefab. Floor fill sits at 0.12 during
    /// the charge, then grows to 1 over the grow time. Arm particles start once when charge ends
    /// and stop emitting once after total. Rotation follows AshP1Math's sweep for every frame of
    /// the view.
    /// </summary>
    private static GameObject ChainBundle(Vector3 pos, float length, float charge, float grow, float judgeStart, float rotate, float total, float a0, int sectors)
    {
        GameObject fx = AshBundle.Spawn("Rift_FxChainSweep", Vector3.one * (length / 48f));
        if (fx == null) return null;

        fx.transform.position = FloorFx.Marker(pos);
        Transform floor = fx.transform.Find("Floor");
        if (floor != null) AshP2Props.SetFloat(floor.GetComponentsInChildren<Renderer>(true), SectorsId, sectors);
        ParticleSystem[] systems = fx.GetComponentsInChildren<ParticleSystem>(true);
        // For any count other than 16, each direct child named with an Arm prefix is deactivated.
        // Its particle systems are dropped from the list, so the charge-end Play never restarts
        // them.
        if (sectors != 16)
        {
            List<ParticleSystem> kept = new List<ParticleSystem>();
            foreach (ParticleSystem ps in systems)
            {
                bool inArm = false;
                // Walks up from each particle system to the root to see whether it sits under an
                // Arm child, at any depth.
                for (Transform t = ps.transform; t != null && t != fx.transform; t = t.parent)
                {
                    if (t.parent == fx.transform && t.name.StartsWith("Arm"))
                    {
                        inArm = true;
                        t.gameObject.SetActive(false);
                    }
                }
                if (!inArm) kept.Add(ps);
            }
            systems = kept.ToArray();
        }

        bool armsOn = false;
        bool armsOff = false;
        AshView.Attach(fx, total + 0.6f, (age, life) =>
        {
            if (fx == null) return;
            float angle = AshP1Math.SweepAngle(a0, AshP1Math.SweepProgress(age, judgeStart, rotate));
            fx.transform.rotation = Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f);
            float growth = age < charge ? 0f : Mathf.Clamp01((age - charge) / grow);
            if (floor != null) SetNovaFill(floor, Mathf.Lerp(0.12f, 1f, growth));
            if (!armsOn && age >= charge)
            {
                armsOn = true;
                foreach (ParticleSystem ps in systems)
                {
                    if (ps != null) ps.Play(true);
                }
            }
            if (!armsOff && age > total)
            {
                armsOff = true;
                foreach (ParticleSystem ps in systems)
                {
                    if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }, System.Array.Empty<Mesh>());
        if (PlainsVFX.NearLocal(pos, 60f)) ProceduralAudio.PlayGroundChargeSfx(pos, charge, 1f);
        return fx;
    }

    /// <summary>
    /// Scale is divided by the owner's X scale because the shield is parented with local scale,
    /// e.g. diameter 18 on an owner scaled 2 gives local scale 1, which is 9 units across in the
    /// world. Break particles are held back for the break effect. The shield self-destructs after
    /// the safety time, at least 5 s.
    /// </summary>
    private static GameObject BundleShieldOn(BossPhaseController owner, float diameter, float safetySeconds)
    {
        float ownerScale = Mathf.Max(0.01f, owner.transform.lossyScale.x);
        float scale = diameter / 9f / ownerScale;
        GameObject fx = AshBundle.Spawn("Rift_FxFireShield", Vector3.one * scale);
        if (fx == null) return null;

        fx.transform.SetParent(owner.transform, false);
        fx.transform.localPosition = Vector3.zero;
        fx.transform.localScale = Vector3.one * scale;
        Transform breakPart = fx.transform.Find("Break");
        foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (breakPart == null || !ps.transform.IsChildOf(breakPart)) ps.Play(true);
        }
        Object.Destroy(fx, Mathf.Max(5f, safetySeconds));
        return fx;
    }

    /// <summary>
    /// Takes the shield out of the shared fields first, so later calls see none. A result below
    /// -0.5 just removes it. Otherwise the sphere hides, embers stop emitting, and the break plays
    /// after unparenting so it stays put while the boss moves. Below 0.5 counts as success for
    /// sound and a lighter shake.
    /// </summary>
    private static void BundleShieldOff(Vector3 pos, float result)
    {
        GameObject shield = _shield;
        _shield = null;
        _shieldBundle = false;
        if (shield == null) return;
        if (result < -0.5f)
        {
            Object.Destroy(shield);
            return;
        }

        Transform sphere = shield.transform.Find("Sphere");
        Transform embers = shield.transform.Find("Embers");
        Transform breakPart = shield.transform.Find("Break");
        if (sphere != null) sphere.gameObject.SetActive(false);
        if (embers != null)
        {
            foreach (ParticleSystem ps in embers.GetComponentsInChildren<ParticleSystem>(true)) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        if (breakPart != null)
        {
            foreach (ParticleSystem ps in breakPart.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
        }
        shield.transform.SetParent(null, true);
        Object.Destroy(shield, 4f);
        if (PlainsVFX.NearLocal(pos, 60f))
        {
            if (result < 0.5f) SealAudio.PlaySuccess(pos);
            else SealAudio.PlayFail(pos);
            RaidVfxUtil.Shake(pos, result < 0.5f ? 1.2f : 1.6f, 50f);
        }
    }

    /// <summary>
    /// The blocked percentage is one minus the guard multiplier, clamped 0 to 100, e.g. 0.35 gives
    /// 65 and 1.2 gives 0. The hit sound plays on every call. The ripple is throttled to one per
    /// 0.15 s, the damage label to one per 0.6 s, and the hint message to one per 8 s. Kind 2 and 3
    /// pick their own hint text; any other kind uses the beacon hint.
    /// </summary>
    internal static void ShieldHit(MonoBehaviour host, Character boss, Vector3 point, int kind, float guardMult)
    {
        if (host == null || boss == null) return;
        int blocked = Mathf.Clamp(Mathf.RoundToInt((1f - guardMult) * 100f), 0, 100);
        if (Time.time >= _nextShieldRipple)
        {
            _nextShieldRipple = Time.time + 0.15f;
            Vector3 outward = point - boss.GetCenterPoint();
            GameObject ripple = AshBundle.Spawn("Rift_FxShieldRipple", Vector3.one);
            if (ripple != null)
            {
                // LookRotation needs a non-zero direction, so a hit at the boss center falls back
                // to identity.
                ripple.transform.SetPositionAndRotation(point, outward.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(outward.normalized) : Quaternion.identity);
                foreach (ParticleSystem ps in ripple.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                Object.Destroy(ripple, 1.5f);
            }
            else
            {
                ProceduralVFX.CreateExpandingRing(host, point, 0.2f, 1.8f, new Color(1f, 0.5f, 0.12f, 0.9f), 0.4f, 0f, 0f);
            }
        }

        AshShieldSfx.PlayHit(point);
        if (Time.time >= _nextShieldLabel && DamageText.instance != null)
        {
            _nextShieldLabel = Time.time + 0.6f;
            DamageText.instance.ShowText(DamageText.TextType.Bonus, boss.GetCenterPoint() + Vector3.up * 2.2f, RiftAshlandsP4Texts.Format("rift_ash_shield_hit_label", blocked), false);
        }

        if (Time.time >= _nextShieldHint && Player.m_localPlayer != null)
        {
            _nextShieldHint = Time.time + 8f;
            string key = kind switch
            {
                2 => "rift_ash_shield_hint_core",
                3 => "rift_ash_shield_hint_purify",
                _ => "rift_ash_shield_hint_beacon",
            };
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, RiftAshlandsP4Texts.Format(key, blocked), 0, null, false);
        }
    }

    /// <summary>
    /// Type 185 clears all steps. 183 creates a step only if the id has none, so duplicates are
    /// ignored. 184 arms only an existing step. The float packs two values: for f = 25350, upper is
    /// floor(25.35) / 10 = 2.5 and lower is 350 / 100 = 3.5.
    /// </summary>
    private static GameObject EventSteps(int id, int type, Vector3 pos, float f)
    {
        if (type == 185)
        {
            ClearLavaSteps();
            return null;
        }

        bool exists = LavaSteps.TryGetValue(id, out AshRubbleView step) && step != null;
        if (type == 183 && !exists)
        {
            float upper = Mathf.Floor(f / 1000f) / 10f;
            float lower = f % 1000f / 100f;
            LavaSteps[id] = AshRubbleView.CreateStep(id, pos, upper, lower);
        }
        else if (type == 184 && exists)
        {
            float upper = Mathf.Floor(f / 1000f) / 10f;
            // The arm call gets the raw low three digits, e.g. 350 from 25350, rather than the
            // lower value divided by 100 that creation uses.
            step.Arm(f % 1000f, upper);
        }
        return null;
    }

    private static void ClearLavaSteps()
    {
        foreach (KeyValuePair<int, AshRubbleView> entry in LavaSteps)
        {
            if (entry.Value != null) Object.Destroy(entry.Value.gameObject);
        }
        LavaSteps.Clear();
    }

    private sealed partial class AshLavaCarve : UnityEngine.MonoBehaviour
    {
        private const int Segments = 96;

        private const float OuterRadius = 4f;

        /// <summary>
        /// Floor for the ring's scale, so the carve never shrinks below this radius even when the
        /// safe radius is smaller.
        /// </summary>
        private const float MinRingRadius = 14f;

        private const float FillOverlap = 1.03f;

        private float _safe;
        private Mesh _mesh;
        private Mesh _fillMesh;
        private MeshRenderer _fill;
        private MaterialPropertyBlock _block;
        private ParticleSystem[] _particles;
        private float _builtKept;

        internal void SetSafe(float safe) => _shrunk = safe;

        /// <summary>
        /// A negative shrink radius disables all work. The safe radius is the larger of the shrink
        /// and kept radii, and the ring scale is floored at MinRingRadius. Rebuild runs only when
        /// kept or ring moves more than 0.05. Particles are culled only while kept is positive.
        /// </summary>
        private void LateUpdate()
        {
            if (_shrunk < 0f) return;
            float kept = Mathf.Max(AshVFX._holyKept, AshVFX.EclipseKept);
            _safe = Mathf.Max(_shrunk, kept);
            float ring = Mathf.Max(_safe, MinRingRadius);
            transform.localScale = new Vector3(ring, 1f, ring);
            Fill();
            if (kept <= 0f && _builtKept <= 0f) return;
            if (Mathf.Abs(kept - _builtKept) > 0.05f || Mathf.Abs(ring - _builtRing) > 0.05f) Rebuild(ring, kept);
            if (kept <= 0f) return;
            if (_particles == null) _particles = GetComponentsInChildren<ParticleSystem>(true);
            Vector3 center = transform.position;
            foreach (ParticleSystem ps in _particles)
            {
                // The buffer is grown to each system's max particle count, so GetParticles never
                // truncates and the array is reused across frames.
                if (_buffer.Length < ps.main.maxParticles) _buffer = new ParticleSystem.Particle[ps.main.maxParticles];
                bool world = ps.main.simulationSpace == ParticleSystemSimulationSpace.World;
                int count = ps.GetParticles(_buffer);
                bool changed = false;
                for (int i = 0; i < count; i++)
                {
                    // Local-space particles are moved to world space so the distance test matches
                    // the world-space center.
                    Vector3 p = world ? _buffer[i].position : ps.transform.TransformPoint(_buffer[i].position);
                    float dx = p.x - center.x;
                    float dz = p.z - center.z;
                    // Horizontal distance only: any particle within the kept radius gets a
                    // negative remaining lifetime, which removes it once the particles are written
                    // back.
                    if (dx * dx + dz * dz <= kept * kept)
                    {
                        _buffer[i].remainingLifetime = -1f;
                        changed = true;
                    }
                }
                if (changed) ps.SetParticles(_buffer, count);
            }
        }
    }
}
