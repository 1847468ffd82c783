/*
 * Turns synchronized boss events, picked by an integer type code, into client-side visuals, sound,
 * camera shake and banner text for two duo mechanics: an ember relay between two totems and a
 * flame chain tying two players together. Event dispatches on the code. Creation codes build
 * GameObjects and start coroutines on the owning BossPhaseController, while update codes only
 * write synced values (Progress, Tension, Charge) into static state that TotemRoutine and
 * ChainView read every frame. Totems live in a static dictionary keyed by event id, and at most
 * one carrier marker and one chain exist at a time, because creating either clears the previous
 * one. Update and ignite codes do nothing for a totem id that was never created or is already
 * destroyed, and code 56 tears down both mechanics.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Audio;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Gimmick;
using Rift.Util;
using UnityEngine;
using UnityEngine.Rendering;

namespace Rift.VFX;

internal static class PlainsDuoVFX
{
    /// <summary>
    /// Per-totem view state: event handlers write Progress, Target and Lit, and TotemRoutine eases
    /// Shown toward them and redraws from them.
    /// </summary>
    private class TotemState
    {
        internal GameObject Root;
        internal LineRenderer Ring;
        internal LineRenderer Pillar;
        internal MeshRenderer Fill;
        internal Transform FillT;
        internal Vector3 Top;
        internal float Radius;
        internal float Progress;   // 게이지 0..1 — 동기화된 값
        internal float Shown = 0f; // 화면 보간값, Progress 에 매 프레임 수렴한다
        /// <summary>
        /// Set by Carrier on the totem to carry toward; it shows the pillar and makes the ring
        /// pulse.
        /// </summary>
        internal bool Target;
        /// <summary>
        /// Set only in Ignited; it pins the gauge at full and hides the pillar until a new
        /// CreateTotem replaces this state.
        /// </summary>
        internal bool Lit;
    }

    /// <summary>
    /// Dim is the idle ring colour, and Hot is the bright end of the target pulse and of the chain
    /// contact ring.
    /// </summary>
    private static readonly Color Dim = new(0.55f, 0.35f, 0.2f, 0.7f);
    private static readonly Color Hot = new(1f, 0.85f, 0.4f, 1f);
    private static readonly Color Wood = new(0.36f, 0.24f, 0.14f, 1f);

    private static Material _woodMat;
    private static Font _font;
    /// <summary>
    /// Keyed by event id; Carrier treats keys 0 and 1 as the two opposite totems of the relay.
    /// </summary>
    private static readonly Dictionary<int, TotemState> Totems = new();
    private static GameObject _marker;
    private static ChainView _chain;
    /// <summary>
    /// Seconds after which a totem root destroys itself even if no clear event arrives.
    /// </summary>
    private const float MaxLife = 90f;

    // 동기화된 이벤트 종류에 따라 연출을 고른다
    internal static GameObject Event(MonoBehaviour host, int id, int type, Vector3 pos, float f)
    {
        // Coroutines are started on the owner, so a host of any other type produces nothing.
        BossPhaseController owner = host as BossPhaseController;
        if (owner == null) return null;
        // Codes 50–56 drive the ember relay and 60–65 the flame chain; any other code returns
        // null.
        switch (type)
        {
            case 50:
                return CreateTotem(owner, id, pos, f);
            case 51:
                return Carrier(owner, id, pos, f);
            case 52:
                // Only stores the synced gauge value; TotemRoutine eases the disc toward it.
                if (Totems.TryGetValue(id, out TotemState total) && total.Root != null) total.Progress = f;
                return null;
            case 53:
                return Ignited(owner, id);
            case 54:
                return EmberSuccess(owner, pos);
            case 55:
                return EmberFail(owner, id, pos);
            case 56:
                ClearEmber();
                ClearChain();
                return null;
            case 60:
                return CreateChain(owner, pos, f);
            case 61:
                // Tension and Charge are only stored here, and ChainView.LateUpdate reads them
                // every frame.
                if (_chain != null) _chain.Tension = f;
                return null;
            case 62:
                if (_chain != null) _chain.Charge = f;
                return null;
            case 63:
                // Snap and fail share ChainBreak and differ only in the banner key.
                return ChainBreak(owner, pos, "rift_chain_snap");
            case 64:
                return ChainSuccess(owner, pos);
            case 65:
                return ChainBreak(owner, pos, "rift_chain_fail");
            default:
                return null;
        }
    }

    private static void Message(string key, Vector3 pos, params object[] args)
    {
        // Banner text appears only for a local player within 140 units of the event position; args
        // go with the key to RiftPlainsTexts.Get.
        if (Player.m_localPlayer != null && PlainsVFX.NearLocal(pos, 140f))
            RiftCenterBanner.Show(RiftPlainsTexts.Get(key, args));
    }

    // 바닥을 찾지 못하면 보스방 arena 의 바닥 높이를 쓴다
    private static Vector3 GroundPoint(Vector3 pos)
    {
        // The ray starts 5 units above pos and reaches 30 down, so it finds surfaces from 5 above
        // to 25 below the event point.
        if (Physics.Raycast(pos + Vector3.up * 5f, Vector3.down, out RaycastHit hit, 30f,
                LayerMask.GetMask("Default", "static_solid", "piece", "terrain")))
            return hit.point;
        // Used when the ray hits nothing, for example over a gap in the boss arena; the point
        // keeps pos's x and z.
        ArenaFloor.TryGetFloorY(pos, MountainSkillCommon.FindArena(pos), out float floorY);
        return new Vector3(pos.x, floorY, pos.z);
    }

    /// <summary>
    /// Created on first use and then shared by every procedural totem.
    /// </summary>
    private static Material WoodMat() => _woodMat != null ? _woodMat : _woodMat = PlainsVFX.NewMat(Wood);

    /// <summary>
    /// Builds a child primitive at a position local to parent, with a shared mesh and material and
    /// shadows off.
    /// </summary>
    private static MeshRenderer AddMesh(Transform parent, string name, PrimitiveType prim,
        Vector3 localPos, Vector3 scale, Material mat)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localScale = scale;
        go.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.PrimMesh(prim);
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        return r;
    }

    // ================================================================ 불씨 릴레이 토템 ====

    private static GameObject CreateTotem(BossPhaseController owner, int id, Vector3 pos, float radius)
    {
        // Recreating an id destroys the previous root so the dictionary never holds two live
        // totems for one id.
        if (Totems.TryGetValue(id, out TotemState old) && old.Root != null) Object.Destroy(old.Root);
        Vector3 pivot = GroundPoint(pos);
        GameObject root = new GameObject("Rift_EmberTotem" + id);
        root.transform.position = pivot;

        // 티어 설정의 토템 프리팹을 쓰고, 없으면 절차적 나무 토템으로 대체한다
        string prefab = owner.Tier != null && owner.Tier.EmberRelay != null ? owner.Tier.EmberRelay.TotemPrefab : "";
        // An empty prefab name, or a missing ZNetScene, leaves source null and falls through to
        // the procedural totem.
        GameObject source = !string.IsNullOrEmpty(prefab) && ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab(prefab) : null;
        GameObject prop = source != null ? CleanVfx.SpawnProp("rift_ember_totem", source, pivot) : null;
        if (prop != null) prop.transform.SetParent(root.transform, true);
        else
        {
            // The warning is logged only for id 0, so one relay pair logs it at most once.
            if (id == 0) Plugin.Log.LogWarning("[Rift] 불씨 릴레이 토템 프리팹을 쓸 수 없어 절차적 토템으로 대체: '" + prefab + "'");
            AddMesh(root.transform, "pole", PrimitiveType.Cylinder, new Vector3(0f, 1.5f, 0f), new Vector3(0.35f, 1.5f, 0.35f), WoodMat());
            AddMesh(root.transform, "top", PrimitiveType.Cube, new Vector3(0f, 3.2f, 0f), new Vector3(0.8f, 0.8f, 0.8f), WoodMat());
        }

        // Radius is clamped to at least 0.5 (radius 0 becomes 0.5); Top, 3.6 above the ground
        // point, anchors the flame, light, sound and flight start.
        TotemState state = new TotemState { Root = root, Radius = Mathf.Max(0.5f, radius), Top = pivot + Vector3.up * 3.6f };
        state.Ring = PlainsVFX.NewRing(root.transform, "ring", 0.25f, Dim);
        state.Ring.transform.localPosition = new Vector3(0f, 0.12f, 0f);
        // The ring lies just above the ground and is scaled by Radius in x and z.
        state.Ring.transform.localScale = new Vector3(state.Radius, 1f, state.Radius);

        // 게이지 원판 — Progress 만큼 키운다
        GameObject fill = new GameObject("fill");
        fill.transform.SetParent(root.transform, false);
        fill.transform.localPosition = new Vector3(0f, 0.1f, 0f);
        fill.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.DiscMesh();
        state.Fill = fill.AddComponent<MeshRenderer>();
        state.Fill.sharedMaterial = PlainsVFX.LineMat();
        state.FillT = fill.transform;
        // The gauge disc starts at 0.01 rather than zero scale, the same floor TotemRoutine keeps.
        state.FillT.localScale = new Vector3(0.01f, 1f, 0.01f);

        // 운반 지목 표시 — 기둥을 세운다
        GameObject pillar = new GameObject("pillar");
        pillar.transform.SetParent(root.transform, false);
        state.Pillar = pillar.AddComponent<LineRenderer>();
        // Local space lets the pillar (0.2 to 9 units up) follow the root; it stays hidden until
        // TotemRoutine enables it.
        state.Pillar.useWorldSpace = false;
        state.Pillar.positionCount = 2;
        state.Pillar.startWidth = 0.9f;
        state.Pillar.endWidth = 0.15f;
        state.Pillar.sharedMaterial = PlainsVFX.LineMat();
        state.Pillar.SetPosition(0, Vector3.up * 0.2f);
        state.Pillar.SetPosition(1, Vector3.up * 9f);
        state.Pillar.enabled = false;

        Totems[id] = state;
        // The warning sound plays once per pair (id 0) and only near the local player.
        if (id == 0 && PlainsVFX.NearLocal(pivot)) ProceduralAudio.PlayLayeredWarningSfx(pivot, 1f);
        owner.StartCoroutine(TotemRoutine(state));
        // When the root is destroyed, TotemRoutine's loop sees Root as null and ends.
        Object.Destroy(root, MaxLife);
        return root;
    }

    // 게이지·지목·점화 표식을 보여준다 — 값은 동기화된 Progress/Target/Lit 이고 이 코루틴은 보간만 한다
    private static IEnumerator TotemRoutine(TotemState s)
    {
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        while (s.Root != null)
        {
            // pulse swings 0..1 at 6 radians per second, a little under one cycle per second.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 6f);
            // Shown moves 3 units per second, so an empty-to-full gauge takes about a third of a
            // second; a lit totem always eases to full.
            s.Shown = Mathf.MoveTowards(s.Shown, s.Lit ? 1f : s.Progress, Time.deltaTime * 3f);
            // Example: Radius 4 with Shown 0.5 scales the disc to 2 in x and z; the 0.01 floor
            // avoids a zero scale.
            float p = Mathf.Max(0.01f, s.Shown);
            s.FillT.localScale = new Vector3(s.Radius * p, 1f, s.Radius * p);

            // Colour priority is lit flame, then pulsing target, then Dim.
            s.Ring.startColor = s.Ring.endColor = s.Lit ? PlainsVFX.Flame
                : s.Target ? Color.Lerp(PlainsVFX.Orange, Hot, pulse) : Dim;
            s.Pillar.enabled = s.Target && !s.Lit;
            if (s.Pillar.enabled)
            {
                s.Pillar.startColor = new Color(1f, 0.6f, 0.15f, 0.55f + 0.3f * pulse);
                s.Pillar.endColor = new Color(1f, 0.3f, 0.05f, 0f);
            }
            Color fillColor = s.Lit ? PlainsVFX.Flame : Color.Lerp(PlainsVFX.Orange, PlainsVFX.DeepRed, pulse);
            // A property block tints this disc without changing the shared line material used
            // elsewhere; lit alpha is 0.35, otherwise it pulses between 0.3 and 0.5.
            block.SetColor("_Color", new Color(fillColor.r, fillColor.g, fillColor.b, s.Lit ? 0.35f : 0.3f + 0.2f * pulse));
            s.Fill.SetPropertyBlock(block);
            yield return null;
        }
    }

    // 토템이 켜진다 — 표식을 끄고 불꽃·광원을 얹고, 다음 운반자에게 날아가는 불씨를 띄운다
    private static GameObject Ignited(BossPhaseController owner, int id)
    {
        // Ignition of an unknown or destroyed totem does nothing.
        if (!Totems.TryGetValue(id, out TotemState s) || s.Root == null) return null;
        s.Lit = true;
        s.Target = false;
        // Progress is set to 1 so the gauge stays full even though Shown already targets 1 when
        // Lit.
        s.Progress = 1f;
        // Top is converted to root-local space because AddMesh places children by local position.
        AddMesh(s.Root.transform, "flame", PrimitiveType.Sphere,
            s.Root.transform.InverseTransformPoint(s.Top), Vector3.one * 0.9f, PlainsVFX.FlameMat()).gameObject.name = "flame";
        GameObject light = new GameObject("light");
        light.transform.SetParent(s.Root.transform, false);
        light.transform.localPosition = s.Root.transform.InverseTransformPoint(s.Top);
        Light l = light.AddComponent<Light>();
        l.type = LightType.Point;
        l.range = 6f;
        l.intensity = 1.6f;
        l.color = new Color(1f, 0.6f, 0.2f);

        // When SealAudio reports it did not play, the procedural ground burst is used instead.
        if (!SealAudio.PlayLight(s.Top)) ProceduralAudio.PlayGroundBurstSfx(s.Top);
        // The carrier marker is removed as soon as a totem lights.
        ClearMarker();

        // The orb flies to the player PlayerByIndex resolves for this totem's id; if none is
        // found, no orb is made.
        Player carrier = PlainsSkillCommon.PlayerByIndex(owner.transform.position, id, s.Top);
        if (carrier == null) return null;

        GameObject orb = new GameObject("Rift_EmberFlight");
        AddMesh(orb.transform, "orb", PrimitiveType.Sphere, Vector3.zero, Vector3.one * 0.4f, PlainsVFX.FlameMat());
        TrailRenderer trail = orb.AddComponent<TrailRenderer>();
        trail.time = 0.35f;
        trail.startWidth = 0.3f;
        trail.endWidth = 0f;
        trail.sharedMaterial = PlainsVFX.LineMat();
        trail.startColor = new Color(1f, 0.6f, 0.15f, 0.9f);
        trail.endColor = new Color(0.9f, 0.15f, 0.05f, 0f);
        orb.transform.position = s.Top;
        owner.StartCoroutine(FlightRoutine(orb, s.Top, carrier, 0.7f));
        // Four-second backstop; FlightRoutine itself destroys the orb after 0.7 seconds.
        Object.Destroy(orb, 4f);
        return orb;
    }

    private static IEnumerator FlightRoutine(GameObject orb, Vector3 from, Player target, float seconds)
    {
        // Stops when time runs out, the orb is destroyed or the target player is gone.
        for (float t = 0f; t < seconds && orb != null; t += Time.deltaTime)
        {
            if (target == null) break;
            float k = t / seconds;
            // The target is re-read every frame so the orb homes onto a moving player.
            Vector3 to = target.transform.position + Vector3.up * 2f;
            // The arc adds sin(kπ)·2 upward: at half time (k 0.5) the orb is midway and 2 units
            // higher.
            orb.transform.position = Vector3.Lerp(from, to, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 2f;
            yield return null;
        }
        if (orb != null) Object.Destroy(orb);
    }

    // 운반자 지목 — 반대편 토템을 목표로 표시하고 운반자 머리 위에 카운트다운을 띄운다
    private static GameObject Carrier(BossPhaseController owner, int carrierIndex, Vector3 pos, float seconds)
    {
        // Any previous marker is removed before a new carrier is named.
        ClearMarker();

        foreach (KeyValuePair<int, TotemState> t in Totems)
        {
            // Carrier 0 targets totem 1 and carrier 1 targets totem 0; lit totems and any other
            // keys are never targeted.
            t.Value.Target = t.Key == 1 - carrierIndex && !t.Value.Lit;
            // The target's gauge restarts from empty for the new carry.
            if (t.Value.Target) { t.Value.Progress = 0f; t.Value.Shown = 0f; }
        }

        Player carrier = PlainsSkillCommon.PlayerByIndex(owner.transform.position, carrierIndex, pos);
        Player local = Player.m_localPlayer;
        bool carryingMe = local != null && carrier == local;
        List<Player> pair = PlainsSkillCommon.ResolvePair(owner.transform.position);
        bool partnerIsMe = local != null && pair != null && pair.Contains(local);
        // The carrier sees the carrier banner with the seconds rounded; because of the else, only
        // a local player who is not the carrier sees the partner banner.
        if (carryingMe) Message("rift_ember_carrier", pos, Mathf.RoundToInt(seconds));
        else if (partnerIsMe) Message("rift_ember_partner", pos);
        // The charge sound plays only within 60 units of the event.
        if (PlainsVFX.NearLocal(pos, 60f)) ProceduralAudio.PlayGroundChargeSfx(pos, 1.5f);
        // Target totems and banners are already set even when no carrier player is found.
        if (carrier == null) return null;

        GameObject root = new GameObject("Rift_EmberMarker");
        // Two orbs that MarkerRoutine keeps half a turn apart around the carrier's head.
        Transform[] orbs = new Transform[2];
        for (int i = 0; i < 2; i++)
        {
            MeshRenderer r = AddMesh(root.transform, "orb" + i, PrimitiveType.Sphere, Vector3.zero, Vector3.one * 0.28f, PlainsVFX.FlameMat());
            TrailRenderer tr = r.gameObject.AddComponent<TrailRenderer>();
            tr.time = 0.3f;
            tr.startWidth = 0.22f;
            tr.endWidth = 0f;
            tr.sharedMaterial = PlainsVFX.LineMat();
            tr.startColor = new Color(1f, 0.6f, 0.15f, 0.9f);
            tr.endColor = new Color(0.9f, 0.15f, 0.05f, 0f);
            orbs[i] = r.transform;
        }

        // 숫자 TextMesh
        if (_font == null) _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        GameObject textGo = new GameObject("count");
        textGo.transform.SetParent(root.transform, false);
        // The text uses font size 100 shrunk by 0.06 in world scale.
        textGo.transform.localScale = Vector3.one * 0.06f;
        TextMesh tm = textGo.AddComponent<TextMesh>();
        tm.font = _font;
        tm.fontSize = 100;
        tm.anchor = TextAnchor.LowerCenter;
        tm.alignment = TextAlignment.Center;
        // A TextMesh renders its glyphs only with the font's own material on its MeshRenderer.
        textGo.GetComponent<MeshRenderer>().sharedMaterial = _font.material;

        _marker = root;
        // Beeps are enabled whenever the local player is in the resolved pair.
        owner.StartCoroutine(MarkerRoutine(root, carrier, orbs, tm, seconds, partnerIsMe));
        // Backstop four seconds after the countdown should end.
        Object.Destroy(root, seconds + 4f);
        return root;
    }

    // 운반자 머리 위를 도는 불꽃 점과 남은 초를 보인다
    private static IEnumerator MarkerRoutine(GameObject root, Player carrier, Transform[] orbs,
        TextMesh text, float seconds, bool beep)
    {
        float start = Time.time;
        int lastShown = -1;
        // Ends at timeout, when ClearMarker destroys the root, or when the carrier is gone.
        while (root != null && carrier != null && Time.time - start < seconds)
        {
            float t = Time.time - start;
            Vector3 head = carrier.transform.position + Vector3.up * 3.2f;
            for (int i = 0; i < orbs.Length; i++)
            {
                // The orbs circle at radius 0.55, 4 radians per second, π apart, with a small
                // vertical bob.
                float a = t * 4f + i * Mathf.PI;
                orbs[i].position = head + new Vector3(Mathf.Cos(a), 0.15f * Mathf.Sin(t * 5f), Mathf.Sin(a)) * 0.55f;
            }

            // Ceil keeps the starting number shown: with 10 seconds, t 0.2 shows 10 and t 9.1
            // shows 1.
            int remain = Mathf.CeilToInt(seconds - t);
            Camera cam = Camera.main;
            // 빌보드 — 카메라 회전을 따른다
            text.transform.position = head + Vector3.up * 0.7f;
            if (cam != null) text.transform.rotation = cam.transform.rotation;
            // The text changes only when the whole second changes, so the beep sounds once each
            // for 5, 4, 3, 2 and 1.
            if (remain != lastShown)
            {
                lastShown = remain;
                text.text = remain.ToString();
                text.color = remain <= 5 ? new Color(1f, 0.35f, 0.25f) : new Color(1f, 0.8f, 0.4f);
                if (beep && remain <= 5) ProceduralAudio.PlayCountdownBeep();
            }
            yield return null;
        }
        if (root != null) Object.Destroy(root);
    }

    private static void ClearMarker()
    {
        // Clearing _marker afterward keeps later calls from destroying it twice.
        if (_marker != null) Object.Destroy(_marker);
        _marker = null;
    }

    private static void ClearEmber()
    {
        ClearMarker();
        // Destroys every totem root and empties the dictionary; each TotemRoutine ends once it
        // sees its root gone.
        foreach (TotemState s in Totems.Values) if (s.Root != null) Object.Destroy(s.Root);
        Totems.Clear();
    }

    private static GameObject EmberSuccess(BossPhaseController owner, Vector3 bossPos)
    {
        Message("rift_ember_success", bossPos);
        ClearMarker();
        if (!SealAudio.PlaySuccess(bossPos)) ProceduralAudio.PlayGroundBurstSfx(bossPos);
        GameCamera.instance?.AddShake(bossPos, 40f, 1.2f, false);
        return ProceduralVFX.CreateExpandingRing(owner, bossPos, 0.5f, 9f, PlainsVFX.Flame, 0.7f, 0.15f, 0f);
    }

    private static GameObject EmberFail(BossPhaseController owner, int carrier, Vector3 carrierPos)
    {
        Message("rift_ember_fail", carrierPos);
        ClearMarker();
        if (!SealAudio.PlayFail(carrierPos)) ProceduralAudio.PlayGroundBurstSfx(carrierPos);
        GameCamera.instance?.AddShake(carrierPos, 40f, 1f, false);
        // A failure flashes a red ring at every remaining totem as well as at the carrier's
        // position.
        foreach (TotemState s in Totems.Values)
            if (s.Root != null) ProceduralVFX.CreateExpandingRing(owner, s.Root.transform.position, 0.5f, 6f, PlainsVFX.DeepRed, 0.6f, 0.2f, 0f);
        return ProceduralVFX.CreateExpandingRing(owner, carrierPos, 0.5f, 7f, PlainsVFX.DeepRed, 0.6f, 0.2f, 0f);
    }

    // ================================================================ 화염 사슬 ====

    // 두 플레이어를 잇는 16 점 사슬과 보스 접점 고리를 그린다 — 장력·충전 값은 동기화되어 들어온다
    private class ChainView : MonoBehaviour
    {
        /// <summary>
        /// Must match the positionCount of 16 set in CreateChain.
        /// </summary>
        internal const int Points = 16;

        internal Player A;
        internal Player B;
        internal Transform Boss;
        internal LineRenderer Line;
        internal LineRenderer Contact;
        internal float Tension;  // 0..1 장력
        internal float Charge;
        private float _shownCharge;

        private void LateUpdate()
        {
            // If either player or the line is gone, the chain removes itself.
            if (A == null || B == null || Line == null) { Object.Destroy(gameObject); return; }

            Vector3 from = A.transform.position + Vector3.up * 1.2f;
            Vector3 to = B.transform.position + Vector3.up * 1.2f;
            // Sag is 1.5 at tension 0 and 0 at tension 1; 4k(1−k) peaks at 1 mid-chain, so at
            // tension 0.5 the middle point hangs 0.75 lower.
            float sag = Mathf.Max(0f, 1f - Tension) * 1.5f;
            for (int i = 0; i < Points; i++)
            {
                float k = i / (float)(Points - 1);
                Line.SetPosition(i, Vector3.Lerp(from, to, k) + Vector3.down * (sag * 4f * k * (1f - k)));
            }

            bool warn = Tension >= 0.7f;
            // At 0.7 tension or above the chain turns red and blinks at about 6 Hz with half the
            // time dimmed.
            bool flick = !warn || Mathf.Repeat(Time.time * 6f, 1f) < 0.5f;
            Color chain = warn ? new Color(1f, 0.15f, 0.1f, flick ? 1f : 0.35f) : new Color(1f, 0.5f, 0.12f, 1f);
            Line.startColor = Line.endColor = chain;
            // Width wobbles between 0.16 and 0.28.
            Line.widthMultiplier = 0.22f + 0.06f * Mathf.Sin(Time.time * 9f);

            // The displayed charge eases toward the synced value at 2 units per second.
            _shownCharge = Mathf.MoveTowards(_shownCharge, Charge, Time.deltaTime * 2f);
            // 보스 위치를 사슬 위에 투영한 점에 접점 고리를 두고, 충전될수록 키우고 밝힌다
            if (Boss != null && Contact != null)
            {
                Vector3 seg = to - from;
                float sq = seg.sqrMagnitude;
                // Projects the boss onto the segment and clamps to 0..1; coincident endpoints give
                // 0, and a boss beside the middle gives 0.5.
                float along = sq > 0.0001f ? Mathf.Clamp01(Vector3.Dot(Boss.position - from, seg) / sq) : 0f;
                Contact.transform.position = Vector3.Lerp(from, to, along);
                // The ring grows from 0.8 to 2.2 as the shown charge goes from 0 to 1.
                float r = 0.8f + 1.4f * _shownCharge;
                Contact.transform.localScale = new Vector3(r, 1f, r);
                Color ring = Color.Lerp(new Color(1f, 0.45f, 0.1f, 0.4f), Hot, _shownCharge);
                Contact.startColor = Contact.endColor = ring;
            }
        }
    }

    private static GameObject CreateChain(BossPhaseController owner, Vector3 posA, float maxLength)
    {
        // Only one chain exists; without a resolved pair nothing is drawn and no banner is shown.
        ClearChain();
        List<Player> pair = PlainsSkillCommon.ResolvePair(owner.transform.position);
        if (pair == null) return null;
        Message("rift_chain_start", posA, Mathf.RoundToInt(maxLength));
        if (PlainsVFX.NearLocal(posA)) ProceduralAudio.PlayLayeredWarningSfx(posA, 1f);

        GameObject go = new GameObject("Rift_FlameChain");
        LineRenderer line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = 16;
        line.sharedMaterial = PlainsVFX.LineMat();
        LineRenderer contact = PlainsVFX.NewRing(go.transform, "contact", 0.2f, PlainsVFX.Orange);
        contact.transform.localScale = new Vector3(1.2f, 1f, 1.2f);

        ChainView view = go.AddComponent<ChainView>();
        view.A = pair[0];
        view.B = pair[1];
        // Without a boss, LateUpdate leaves the contact ring where it is.
        view.Boss = owner.Boss != null ? owner.Boss.transform : null;
        view.Line = line;
        view.Contact = contact;
        _chain = view;
        // Forty-second backstop if no break, success or clear event arrives.
        Object.Destroy(go, 40f);
        return go;
    }

    private static void ClearChain()
    {
        // Destroying the view's GameObject also removes its line and contact ring.
        if (_chain != null) Object.Destroy(_chain.gameObject);
        _chain = null;
    }

    // 사슬이 끊기면 모습을 지우고 경고를 낸다
    private static GameObject ChainBreak(BossPhaseController owner, Vector3 pos, string messageKey)
    {
        Message(messageKey, pos);
        ClearChain();
        // A break uses the fail sound, falling back to the procedural burst when SealAudio does
        // not play it.
        if (!SealAudio.PlayFail(pos)) ProceduralAudio.PlayGroundBurstSfx(pos);
        GameCamera.instance?.AddShake(pos, 40f, 1f, false);
        return ProceduralVFX.CreateExpandingRing(owner, pos, 0.5f, 7f, PlainsVFX.DeepRed, 0.6f, 0.2f, 0f);
    }

    private static GameObject ChainSuccess(BossPhaseController owner, Vector3 bossPos)
    {
        Message("rift_chain_success", bossPos);
        ClearChain();
        // Success shakes harder than a break and ends with a flame-coloured ring instead of a red
        // one.
        if (!SealAudio.PlaySuccess(bossPos)) ProceduralAudio.PlayGroundBurstSfx(bossPos);
        GameCamera.instance?.AddShake(bossPos, 40f, 1.4f, false);
        return ProceduralVFX.CreateExpandingRing(owner, bossPos, 0.5f, 10f, PlainsVFX.Flame, 0.7f, 0.15f, 0f);
    }
}
