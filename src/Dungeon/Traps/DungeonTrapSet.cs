/*
 * Runs the client side of one dungeon floor's traps: it builds pit, platform, pendulum and arrow
 * objects from a layout, then every tick polls the synced arena state and tests the local player
 * against each trap, sending trip, hit and step requests. Positions are taken in this object's
 * local space, and arrow triggers convert them to layout plan units. Pendulum hits come in as
 * candidates through OfferPendHit, and LateUpdate resolves only the earliest one each frame.
 * Create fills the layout, builder and index arrays before it starts the repeating Tick, so
 * instances must be built through it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Rift.Arena;
using Rift.Audio;
using Rift.Session;

namespace Rift.Dungeon.Traps;

// InvokeRepeating 이 "Tick" 이름에 묶임
internal sealed class DungeonTrapSet : MonoBehaviour
{
    /// <summary>
    /// Gates every diagnostic log line in this class.
    /// </summary>
    internal static bool Log;
    private const float TickSeconds = 0.1f;
    private const string RampName = "PitRamp";

    private DungeonBuilder _builder;
    private DungeonLayout _layout;
    private int _floor;
    /// <summary>
    /// Last raw sink string seen by Poll; it starts null, so the first Poll always decodes whatever
    /// string it reads.
    /// </summary>
    private string _sinkRaw;

    // ─── 화살 ───
    private const float ArrowYMin = -2f, ArrowYMax = 8f;

    internal int ArrowCount => _arrows.Count;
    private float _arrowLockUntil;
    internal bool ArrowLocked => Time.time < _arrowLockUntil;
    /// <summary>
    /// Parallel to _arrowInside: entry i of both lists belongs to layout arrow trap i.
    /// </summary>
    private readonly List<DungeonArrowTrap> _arrows = new List<DungeonArrowTrap>();
    /// <summary>
    /// Per trap, one flag per trigger rectangle recording whether the player was inside on the
    /// previous tick; this is used for edge detection.
    /// </summary>
    private readonly List<bool[]> _arrowInside = new List<bool[]>();

    /// <summary>
    /// Material slot 0 is the tip and slot 1 the shaft; a missing slot passes null to
    /// DungeonArrowTrap.Create.
    /// </summary>
    private void CreateArrows(Material[] mats, int layer)
    {
        var tipMat = mats != null && mats.Length > 0 ? mats[0] : null;
        var arrowMat = mats != null && mats.Length > 1 ? mats[1] : null;
        for (var i = 0; i < _layout.Arrows.Count; i++)
        {
            _arrows.Add(DungeonArrowTrap.Create(this, transform, i, _layout.Arrows[i], _layout, tipMat, arrowMat, layer));
            _arrowInside.Add(new bool[_layout.Arrows[i].Triggers.Count]);
        }
    }

    private void ApplyArrowLever(bool pulled)
    {
        // Each arrow trap's own Phase decides whether it runs with the lever pulled or released.
        for (var i = 0; i < _arrows.Count; i++)
            _arrows[i].Active = DungeonTrapRules.IsActive(_layout.Arrows[i].Phase, pulled);
    }

    // 화살 함정 트리거 스캔: 평면도 좌표(미터 ×10) 기준, 진입 순간에만 발사.
    private void TickArrows(Player local, Vector3 p, bool eligible)
    {
        var now = DungeonTrapBase.NowMs();
        // Plan units are metres ×10 offset by the layout origin, e.g. local x 1.5 with OriginX 10
        // gives (1.5+10)×10 = 115.
        var px = (p.x + _layout.OriginX) * 10f;
        var pz = (p.z + _layout.OriginZ) * 10f;
        for (var i = 0; i < _arrows.Count; i++)
        {
            var arrow = _arrows[i];
            arrow.Armed = eligible;
            var inside = _arrowInside[i];
            for (var t = 0; t < inside.Length; t++)
            {
                var r = _layout.Arrows[i].Triggers[t];
                // A trigger r is [minX, minZ, maxX, maxZ] in plan units with inclusive edges, plus
                // an exclusive height window of -2 to 8 m; an ineligible player counts as outside.
                var now_in = eligible && p.y > ArrowYMin && p.y < ArrowYMax &&
                             px >= r[0] && px <= r[2] && pz >= r[1] && pz <= r[3];
                var enter = now_in && !inside[t];
                // The flag is stored even when the arrow is not ready, so a player who stays
                // inside does not fire the trap later once it becomes ready.
                inside[t] = now_in;
                // Local entries pass a zero extra gap to Ready, while broadcast volleys pass 300.
                if (!enter || !arrow.Ready(now, 0)) continue;
                arrow.StartVolley(now, t);
                if (Log) Plugin.Log.LogInfo($"[Rift][던전] 화살 트리거 진입: 함정 #{i} 트리거 {t} -> arrowtrip 보고");
                DungeonReqRpc.SendArrowTrip(_builder.SlotIndex, local.GetPlayerID(), _floor, i, t, false);
            }
        }
    }

    // 방송(다른 플레이어의 진입 연출). 300ms 쓰로틀(시각 전용).
    internal void OnArrowVolley(int index, int trigger)
    {
        var now = DungeonTrapBase.NowMs();
        // Broadcast indices come from the network, so they are bounds-checked before use.
        if (index >= 0 && index < _arrows.Count && _arrows[index].Ready(now, 300))
            _arrows[index].StartVolley(now, trigger);
    }

    // 화살 맞음: 재피격 락 설정 → 보고.
    internal void OnArrowHit(int index, int emitter, long tHit)
    {
        var local = Player.m_localPlayer;
        if (local == null) return;
        // Converts ms to seconds, e.g. ArrowRehitMs 500 locks until 0.5 s from now; ArrowLocked
        // reads this value, and the report below is sent either way.
        _arrowLockUntil = Time.time + _layout.TrapTuning.ArrowRehitMs / 1000f;
        if (Log) Plugin.Log.LogInfo($"[Rift][던전] 화살 맞음 감지: 함정 #{index} 발사구 {emitter} -> arrowhit 보고");
        DungeonReqRpc.SendArrowHit(_builder.SlotIndex, local.GetPlayerID(), _floor, index, emitter, tHit, false);
    }

    // ─── 함정 구멍 / 발판 / 진자 ------------------------------------

    private readonly List<DungeonPitTrap> _pits = new List<DungeonPitTrap>();
    private readonly List<DungeonPlatform> _plats = new List<DungeonPlatform>();
    private readonly List<DungeonPendulum> _pends = new List<DungeonPendulum>();

    internal int PitCount => _pits.Count;
    internal int PlatformCount => _plats.Count;
    internal int PendulumCount => _pends.Count;
    internal bool PendLocked => Time.time < _pendLockUntil;
    /// <summary>
    /// Number of trap defs active under the current lever state, set in ApplyLever.
    /// </summary>
    internal int ActiveDefCount { get; private set; }

    internal static DungeonTrapSet Create(
        DungeonBuilder builder, int floor, DungeonLayout layout,
        Transform container, Material spikeMaterial, Material[] platformMaterials,
        Material[] pendulumMaterials, Material[] arrowMaterials, int layer)
    {
        var go = new GameObject("Traps");
        go.transform.SetParent(container, false);
        var set = go.AddComponent<DungeonTrapSet>();
        set._builder = builder;
        set._layout = layout;
        set._floor = floor;

        for (var i = 0; i < layout.FloorCuts.Count; i++)
            set._pits.Add(DungeonPitTrap.Create(go.transform, i, layout.FloorCuts[i], layout, spikeMaterial));

        for (var i = 0; i < layout.Platforms.Count; i++)
        {
            var def = layout.Platforms[i];
            // Find returns null when no cut has the platform's Cut id, and the depth then falls
            // back to 3.
            var cut = layout.FloorCuts.Find(c => c.Id == def.Cut);
            // Platform material is picked by the numeric value of Kind; a missing slot gives null.
            var mat = platformMaterials != null && (int)def.Kind < platformMaterials.Length
                ? platformMaterials[(int)def.Kind] : null;
            set._plats.Add(DungeonPlatform.Create(go.transform, i, def, layout,
                cut != null ? cut.Depth : 3, mat, layer));
        }

        var rooms = new Dictionary<string, RoomDef>();
        foreach (var r in layout.Rooms) rooms[r.Id] = r;
        for (var i = 0; i < layout.Pendulums.Count; i++)
        {
            var def = layout.Pendulums[i];
            // A pendulum whose room id is unknown is skipped, so its position in _pends can differ
            // from the index i passed to Create.
            if (!rooms.TryGetValue(def.Room, out var room)) continue;
            // Room bounds rounded to ints, ordered minX, minZ, maxX, maxZ.
            var box = new[]
            {
                Mathf.RoundToInt(room.MinX), Mathf.RoundToInt(room.MinZ),
                Mathf.RoundToInt(room.MaxX), Mathf.RoundToInt(room.MaxZ),
            };
            set._pends.Add(DungeonPendulum.Create(set, go.transform, i, def, layout, box, pendulumMaterials, layer));
        }
        // Runs only after every pendulum exists, because each sign compares pendulums in the same
        // room.
        foreach (var pend in set._pends) pend.EntrySign = EntrySignOf(set._pends, pend);
        PendulumAudio.Attach(go, set._pends);

        set._pitDef = new int[layout.FloorCuts.Count];
        for (var i = 0; i < layout.FloorCuts.Count; i++)
        {
            var cut = layout.FloorCuts[i];
            // Maps each cut to its TrapDefs entry by "Room/Trap" id, or to -1 when none matches.
            set._pitDef[i] = layout.TrapDefs.FindIndex(d => d.Id == cut.Room + "/" + cut.Trap);
        }
        set._defActive = new bool[layout.TrapDefs.Count];
        set.CreateArrows(arrowMaterials, layer);

        // Tick is invoked by name, with the first call 0.1 s after creation.
        set.InvokeRepeating(nameof(Tick), TickSeconds, TickSeconds);
        return set;
    }

    // ─── 동기 상태 → 사물 (레버·침강·에포크) ---------------------------

    private void Poll()
    {
        var zdo = _builder.ArenaZdo;
        // If the arena's state tag does not match this floor, every value falls back to its
        // default (epoch 0, empty sink, lever 0), so state written for another floor is not
        // applied.
        var tagOk = zdo != null && zdo.GetLong("Rift_DnStateTag", 0L) == DungeonSyncCodec.FloorTag(_layout, _floor);
        var epoch = tagOk ? zdo.GetLong("Rift_DnTrapEpoch", 0L) : 0L;
        var rawSink = tagOk ? zdo.GetString("Rift_DnSink", "") : "";
        var lever = tagOk ? zdo.GetInt("Rift_DnLever", 0) : 0;
        // The sink list is decoded again only when the raw string changes.
        if (rawSink != _sinkRaw)
        {
            _sinkRaw = rawSink;
            DungeonTrapRules.TryDecodeSink(rawSink, _sink);
        }
        // _lever starts at -1, so the first Poll normally applies the lever state.
        if (lever != _lever)
        {
            _lever = lever;
            ApplyLever(lever != 0);
        }
        for (var i = 0; i < _pends.Count; i++) _pends[i].SetEpoch(epoch);
        for (var i = 0; i < _plats.Count; i++)
        {
            var p = _plats[i];
            p.SetEpoch(epoch);
            if (p.Kind != PlatformKind.Sinking) continue;
            var at = -1L;
            // Linear search of the decoded sink pairs; a platform with no entry gets -1.
            foreach (var kv in _sink) if (kv.Key == p.Index) { at = kv.Value; break; }
            p.SetSink(at);
        }
    }

    private void ApplyLever(bool pulled)
    {
        var active = 0;
        for (var i = 0; i < _defActive.Length; i++)
        {
            _defActive[i] = DungeonTrapRules.IsActive(_layout.TrapDefs[i].Phase, pulled);
            if (_defActive[i]) active++;
        }
        ActiveDefCount = active;
        ApplyArrowLever(pulled);
        for (var i = 0; i < _pits.Count; i++)
            _pits[i].Active = _pitDef[i] < 0 || _defActive[_pitDef[i]];
    }

    private const float PendRadius = 60f, PlatformRadius = 80f;

    private void Tick()
    {
        Poll();
        var local = Player.m_localPlayer;
        var life = _builder != null ? _builder.GetComponent<ArenaLifecycleComponent>() : null;
        // The player must be present, alive, a member of a live arena, not spectating and on this
        // floor.
        var eligible = local != null && life != null && !life.IsDestroyed
                       && life.IsMember(local) && !local.IsDead()
                       && !SpectateController.IsSpectating && _builder.CurrentFloor == _floor;
        // With no local player the position is zero, and every use below first checks local or
        // eligible.
        var p = local != null ? transform.InverseTransformPoint(local.transform.position) : Vector3.zero;

        foreach (var pend in _pends)
        {
            if (local == null) { pend.SetArmed(false); pend.SetVisible(false); continue; }
            var dp = p - pend.PivotLocal;
            // Visibility uses the full 3D distance, while arming counts only horizontal distance,
            // so height differences do not disarm a pendulum.
            pend.SetVisible(dp.sqrMagnitude <= PendRadius * PendRadius);
            pend.SetArmed(eligible && (dp.x * dp.x + dp.z * dp.z) <= PendRadius * PendRadius);
        }
        TickArrows(local, p, eligible);
        // Arrows have already seen eligible = false above, which clears their inside flags; here
        // the sweep segment is dropped, pits are disarmed and moving platforms stop.
        if (!eligible)
        {
            _segValid = false;
            foreach (var pit in _pits) pit.Disarm();
            foreach (var plat in _plats) plat.SetMovingActive(false);
            return;
        }

        var onGround = local.IsOnGround();
        var lastCollider = local.GetLastGroundCollider();
        // Landing on the pit ramp is passed to the pit checks as inRamp.
        var inRamp = lastCollider != null && lastCollider.gameObject.name == "PitRamp";

        foreach (var plat in _plats)
        {
            if (plat.Kind == PlatformKind.Moving)
                plat.SetMovingActive((p - plat.RestLocal).sqrMagnitude <= PlatformRadius * PlatformRadius);
            else if (plat.Kind == PlatformKind.Sinking && onGround
                     && lastCollider != null && lastCollider == plat.Collider
                     && plat.CanStep(Time.time))
            {
                plat.MarkStep(Time.time);   // 요청 전송 버스트 방지
                if (Log) Plugin.Log.LogInfo($"[Rift][던전] 침강 발판 밟음: 발판 #{plat.Index} -> platstep 보고");
                DungeonReqRpc.SendPlatStep(_builder.SlotIndex, local.GetPlayerID(), _floor, plat.Index);
            }
        }

        foreach (var pit in _pits)
        {
            // Pits out of range are disarmed on every tick.
            if (!pit.Near(p)) { pit.Disarm(); continue; }
            if (pit.ShouldReport(p, onGround, inRamp))
            {
                if (Log) Plugin.Log.LogInfo($"[Rift][던전] 함정 착지 감지: cut #{pit.Index} local=({p.x:0.#},{p.y:0.#},{p.z:0.#}) -> pithit 보고");
                pit.MarkReported(Time.time);
                DungeonReqRpc.SendPitHit(_builder.SlotIndex, local.GetPlayerID(), _floor, pit.Index, false);
            }
            else if (pit.TakeRetry(Time.time, pit.Landed(p, onGround, inRamp)))
            {
                // 보고 후 타임아웃까지 damage 이벤트 미도착 = wire 이슈 가능성 → 1회 재보고
                if (Log) Plugin.Log.LogInfo($"[Rift][던전] 함정 피해 이벤트가 안 와서 pithit 재시도 1회: cut #{pit.Index}");
                DungeonReqRpc.SendPitHit(_builder.SlotIndex, local.GetPlayerID(), _floor, pit.Index, false);
            }
        }
    }

    // 같은 방 첫 진자와 마지막 진자의 피벗 차이 방향 기준 한쪽=+1/반대쪽=-1.
    // 방에 진자가 하나뿐이거나 차이가 거의 없으면 0(미판정).
    private static int EntrySignOf(List<DungeonPendulum> pends, DungeonPendulum pend)
    {
        // sibling ends up as the first pendulum in the room and second as the last; a room with
        // one pendulum leaves both the same.
        DungeonPendulum sibling = null, second = null;
        foreach (var o in pends) if (o.RoomId == pend.RoomId)
        {
            if (sibling == null) sibling = o;
            second = o;
        }
        if (sibling == null || sibling == second) return 0;
        var c = sibling.PivotLocal - second.PivotLocal;
        // Projects first-minus-last pivot onto this pendulum's axis, e.g. c = (2,0,0) with axis
        // (1,0,0) gives v = 2 and a sign of +1.
        var v = c.x * pend.WAxisSet.x + c.z * pend.WAxisSet.z;
        return v > 0.01f ? 1 : v < -0.01f ? -1 : 0;
    }

    // ─── 진자 휩쓸기 스윕 --------------------------------------------

    private int _segFrame = -1;

    // 이 거리·시간 간격을 넘으면 세그먼트를 새로 시작.
    private const float SegResetM = 50f;
    private const long SegResetGapMs = 1000L;

    /// <summary>
    /// Returns the player's movement since the previous frame for sweep tests, computed once per
    /// frame, so every pendulum calling in the same frame gets the same segment.
    /// </summary>
    internal bool PlayerSegment(out Vector3 p0, out long t0, out Vector3 p1, out long t1)
    {
        var local = Player.m_localPlayer;
        if (local == null) { _segValid = false; p0 = p1 = Vector3.zero; t0 = t1 = 0; return false; }
        if (_segFrame != Time.frameCount)
        {
            _segFrame = Time.frameCount;
            var now = transform.InverseTransformPoint(local.transform.position);
            var t = DungeonTrapBase.NowMs();
            // On reset both ends become the current point, e.g. a 1200 ms gap exceeds 1000 and
            // gives a zero-length segment.
            var reset = !_segValid
                || (now - _segP1).sqrMagnitude > SegResetM * SegResetM
                || t - _segT1 > SegResetGapMs    // Tick 지연 등
                || t < _segT1;                   // 클럭 역행
            _segP0 = reset ? now : _segP1;
            _segT0 = reset ? t : _segT1;
            _segP1 = now; _segT1 = t; _segValid = true;
        }
        p0 = _segP0; t0 = _segT0; p1 = _segP1; t1 = _segT1;
        return true;
    }

    // 텔레포트(되돌림·부활) 후 세그먼트 리셋 — 순간이동을 이동으로 오판 방지.
    internal void ResetMotion()
    {
        var local = Player.m_localPlayer;
        if (local == null) { _segValid = false; return; }
        var now = transform.InverseTransformPoint(local.transform.position);
        var t = DungeonTrapBase.NowMs();
        // Marking the current frame stops PlayerSegment from advancing again this frame, so the
        // teleport is never swept as motion.
        _segP0 = _segP1 = now; _segT0 = _segT1 = t; _segFrame = Time.frameCount; _segValid = true;
    }

    private readonly List<KeyValuePair<int, long>> _sink = new List<KeyValuePair<int, long>>();
    private int[] _pitDef = new int[0];
    private bool[] _defActive = new bool[0];
    private int _lever = -1;
    private const float ReturnTriggerM = 1.2f, ReturnW = 1.75f, ReturnFallbackW = 1.2f;

    private float _pendLockUntil;
    private Vector3 _segP0, _segP1;
    private long _segT0, _segT1;
    private bool _segValid;

    /// <summary>
    /// Handles the one resolved pendulum hit: return move, then pushback, then lock and report,
    /// with tunnels stopping after the return.
    /// </summary>
    private void OnPendHit(DungeonPendulum pend, PendSweep kind, long tHit, double hu, double hw, double hy, double w0)
    {
        var local = Player.m_localPlayer;
        if (local == null || local.IsDead()) return;
        var tn = _layout.TrapTuning;
        // Without a room-derived sign, the side the player was on decides it; a w0 of 0 gives -1.
        var sign = pend.EntrySign != 0 ? pend.EntrySign : (w0 > 0 ? 1 : -1);

        // 되돌림은 락과 독립 수행.
        var returned = TryReturn(local, pend, sign, tn);
        if (kind == PendSweep.Tunnel)
        {
            // 관통: 넉백·락·보고 없이 기록만.
            if (Log) Plugin.Log.LogInfo($"[Rift][던전] 진자 #{pend.Index} 칸막이 관통 감지: 되돌림={(returned ? "적용" : "생략")}");
            return;
        }

        // 타격 넉백(입구 쪽) — 락 중에도 적용.
        local.ApplyPushback(transform.TransformDirection(pend.WAxisSet) * sign, (float)tn.PendPushForce);

        if (PendLocked) // 보고 생략
        {
            if (Log) Plugin.Log.LogInfo($"[Rift][던전] 진자 #{pend.Index} 맞음(재피격 잠금 중, 보고 생략): 되돌림={(returned ? "적용" : "생략")}");
            return;
        }
        // The lock starts only when a hit is reported, so hits during the lock do not extend it.
        _pendLockUntil = Time.time + tn.PendRehitMs / 1000f;
        if (Log) Plugin.Log.LogInfo($"[Rift][던전] 진자 맞음 감지: 진자 #{pend.Index} 입구 쪽={sign} 되돌림={(returned ? "적용" : "생략")} -> pendhit 보고");
        // Hit coordinates are sent as whole centimetres.
        DungeonReqRpc.SendPendHit(_builder.SlotIndex, local.GetPlayerID(), _floor, pend.Index, tHit, Cm(hu), Cm(hw), Cm(hy));
    }

    // 같은 프레임 후보 중 가장 이른 타격만 남겨 LateUpdate 에서 처리.
    internal void OfferPendHit(DungeonPendulum pend, PendSweep kind, long tHit, double hu, double hw, double hy, double w0)
    {
        // On equal tHit the earlier offer is kept.
        if (_candPend != null && _candT <= tHit) return;
        _candPend = pend; _candKind = kind; _candT = tHit;
        _candU = hu; _candW = hw; _candY = hy; _candW0 = w0;
    }

    private void LateUpdate()
    {
        if (_candPend == null) return;
        var pend = _candPend;
        // The candidate is cleared before handling, so the next frame starts from an empty slot.
        _candPend = null;
        OnPendHit(pend, _candKind, _candT, _candU, _candW, _candY, _candW0);
    }

    private DungeonPendulum _candPend;
    private PendSweep _candKind;
    private long _candT;
    private double _candU, _candW, _candY, _candW0;

    /// <summary>
    /// e.g. 1.234 m gives 123.
    /// </summary>
    private static int Cm(double m) => (int)System.Math.Round(m * 100);   // 단위 미터 → 센티미터 단일 정수

    // 되돌림: 입구 쪽 1.2m 안에 있으면 입구 밖 1.75m(막히면 1.2m) 지점으로 옮긴다. x 는 개구 안으로 클램프, 발 높이는 ReturnFootY. 목표 캡슐이 모두 막히면 생략.
    private bool TryReturn(Player local, DungeonPendulum pend, int s, TrapTuning tn)
    {
        // l is the player in the pendulum's frame, with z along the swing axis.
        var l = pend.ToPend(transform.InverseTransformPoint(local.transform.position));
        // Skips the move only when the player is at least 1.2 m out on the entry side, e.g. s = 1
        // and l.z = 2; l.z = 0.5 or -3 both proceed.
        if (s * l.z >= ReturnTriggerM) return false;
        // e.g. a PendGateM of 3 gives a half-width of 1.1.
        var hw = tn.PendGateM / 2f - 0.4f;                 // 개구 절반에서 0.4m 안쪽
        var ux = Mathf.Clamp(l.x, -hw, hw);
        // ReturnFootY works in pivot-relative height, so PendPivotM is added before the call and
        // subtracted after it.
        var fy = (float)PendulumMath.ReturnFootY(tn, l.y + tn.PendPivotM) - tn.PendPivotM;
        foreach (var uw in new[] { ReturnW, ReturnFallbackW })
        {
            var q = transform.TransformPoint(pend.ToSet(new Vector3(ux, fy, s * uw)));
            // 목표 위치 캡슐이 막혀 있으면 다음 후보.
            if (Physics.CheckCapsule(q + Vector3.up * 0.4f, q + Vector3.up * 1.4f, 0.35f, 1 << pend.Layer, QueryTriggerInteraction.Ignore)) continue;
            ArenaRespawnInvulnerability.PlaceAt(local, q);
            // Resets the segment after placement so the jump is not treated as a sweep.
            ResetMotion();
            return true;
        }
        return false;
    }

    internal void NotifyDamaged()
    {
        // Every pit is marked, whichever pit caused the damage.
        for (var i = 0; i < _pits.Count; i++) _pits[i].MarkDamaged();
    }

    /// <summary>
    /// Only the first pit whose area contains the point's x and z gets the spike; returns false
    /// when none does.
    /// </summary>
    internal bool Spike(Vector3 world)
    {
        var p = transform.InverseTransformPoint(world);
        for (var i = 0; i < _pits.Count; i++)
        {
            if (!_pits[i].Inside(p.x, p.z)) continue;
            _pits[i].Spike(p);
            return true;
        }
        return false;
    }
}
