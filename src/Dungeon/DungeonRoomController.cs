/*
 * Tracks which room of the current dungeon floor each arena member is in and, on the host, turns
 * those reports into zone, door, lever, portal and trap outcomes. Every 0.25 s, Tick first
 * rebuilds room data when the builder's floor or layout object changes. It then lets the local
 * client report its own room, on change or every 2 s. When this client owns the FloorWaveSpawner,
 * Tick runs the zone state machines, the entry countdown and the portal rule, and ends with
 * HostSync. HostSync packs doors, zone codes, entry time, lever, portal, sink list and trap epoch
 * into the arena ZDO, writing only keys that differ, and diffs against the previous tick's values
 * to send dungeon events. Most request handlers check the sender's last accepted room report, and
 * a new host reads the same ZDO keys back under a floor tag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using Rift.Arena;
using Rift.Dungeon.Traps;
using Rift.Gateway;
using Rift.Session;
using Rift.Wave;
using UnityEngine;

namespace Rift.Dungeon
{
    // Room/zone controller for one running dungeon floor. Lives on the slot runtime
    // object next to DungeonBuilder and ticks every 0.25 s: clients report their room,
    // the host runs zones, the entry countdown, lever/portal and trap checks and
    // syncs the result through the arena ZDO.
    internal sealed class DungeonRoomController : MonoBehaviour
    {
        /// <summary>
        /// Host-side record of one player's room reports, keyed by player ID in _reports.
        /// HandleRoomReport creates and updates it, CountMembers and PullAheadMembers read it, and
        /// PruneStale drops it once LastHeard is too old.
        /// </summary>
        private sealed class Report
        {
            internal int Room;                 // accepted room; -1 = outside; -2 = dead/spectating
            internal bool Inner;
            /// <summary>
            /// Validate receives now minus LastAccepted, so a TooSoon rejection is measured from
            /// the last accepted report, not from the last report merely heard.
            /// </summary>
            internal double LastAccepted;      // last local time of the accepted upsert
            internal double LastHeard;         // last local time of any valid upsert (presence)
            /// <summary>
            /// Only updated for room &gt;= 0, so reporting outside (-1) or dead (-2) keeps the
            /// previous real room for adjacency checks and for PullAheadMembers.
            /// </summary>
            internal int LastRoom = -1;        // last real (>= 0) room; teleport-sanity anchor
            internal int RejectRoom = int.MinValue; // last rejected room (countability)
            /// <summary>
            /// Consecutive rejections of the same room. HandleRoomReport passes the streak to
            /// Validate, so a repeated non-adjacent report can eventually be accepted; a different
            /// rejected room restarts the count at one.
            /// </summary>
            internal int RejectStreak;
        }

        /// <summary>
        /// Every live controller registers in Awake and leaves in OnDestroy; ForLocal scans this
        /// list to find the run the local player belongs to.
        /// </summary>
        internal static readonly List<DungeonRoomController> Instances = new List<DungeonRoomController>();
        internal static bool ReportLog;        // logs accepted room changes
        // Zone gather time and entry countdown, in seconds.
        internal static double GatherSeconds = DungeonRoomRules.DefaultGatherSeconds;
        /// <summary>
        /// Both durations are static, so a change applies to every controller instance at once;
        /// they are read each host tick, so a new value takes effect on the next tick.
        /// </summary>
        internal static double EntryHoldSeconds = DungeonRoomRules.DefaultEntryHoldSeconds;
        /// <summary>
        /// Interval of the InvokeRepeating call in Awake, and also the delay before the first Tick.
        /// </summary>
        private const float TickSeconds = 0.25f;
        /// <summary>
        /// ClientTick resends an unchanged room at least this often, which is the only presence
        /// signal the host gets; PruneStale removes players whose reports stop.
        /// </summary>
        private const float HeartbeatSeconds = 2.0f;
        /// <summary>
        /// Fits accepts heights from 6 m below the floor base up to the room height plus 2 m; for a
        /// room 4 m high, that is y from -6 to 6.
        /// </summary>
        private const float FloorYBelow = 6.0f;  // tolerance below the floor
        private const float FloorYSlack = 2.0f;  // ... and above the room height

        // Pull target depth: how far inside the zone door members are placed.
        private const float InnerEntranceDepth = 2.0f;

        /// <summary>
        /// Sibling components fetched once in Awake; Tick returns immediately while either is
        /// missing or the arena is destroyed.
        /// </summary>
        private DungeonBuilder _builder;
        private ArenaLifecycleComponent _arena;
        /// <summary>
        /// The layout object SyncRooms last accepted; a different reference for the same floor
        /// triggers a full rebuild.
        /// </summary>
        private DungeonLayout _layout;
        private List<DungeonRoom> _rooms = new List<DungeonRoom>();
        private DungeonRoomGraph _graph;
        /// <summary>
        /// -1 until the first built floor is accepted; handlers compare incoming floor numbers
        /// against it and drop mismatches.
        /// </summary>
        private int _floor = -1;
        /// <summary>
        /// Index into _rooms of the room holding the entry-hold doors, or -1 when the layout has
        /// none, which disables EntryTick and PullAheadMembers.
        /// </summary>
        private int _entryRoom = -1;

        // Client
        private int _sentRoom = int.MinValue; // unsent sentinel
        /// <summary>
        /// Last sent inner flag and send time; together with _sentRoom they decide whether
        /// ClientTick sends anything.
        /// </summary>
        private bool _sentInner;
        private float _sentAt;
        /// <summary>
        /// Room found by the previous Locate call, used as the starting point of the next search;
        /// -1 means start with a full scan.
        /// </summary>
        private int _lastLocal = -1;

        // Host
        private readonly Dictionary<long, Report> _reports = new Dictionary<long, Report>();
        /// <summary>
        /// Entry countdown runtime; default means not started and not opened. EntryStep mutates it
        /// and HostSync writes its start time as milliseconds.
        /// </summary>
        private EntryRuntime _entry;
        /// <summary>
        /// IsHost value seen on the previous tick, so Tick can notice gaining or losing host status
        /// and reset state once.
        /// </summary>
        private bool _wasHost;

        // Lever + portal room.
        private int _lever;              // 0 unpulled / 1 pulled (effective rule)
        private int _portal;             // 0 sealed / 1 boss-portal / 2 next-floor / 3 used
        /// <summary>
        /// Both indexes are found by InitLeverRooms from the room slot IDs "lever" and "portal"; -1
        /// disables the matching rule.
        /// </summary>
        private int _leverRoom = -1;     // room index of slot lever, -1 = none on this floor
        private int _portalRoom = -1;

        // Host change detection (written to the ZDO at the tick end)
        private int _wLever;
        /// <summary>
        /// Values HostSync produced on its last run. EmitChangeEvents compares the new values with
        /// these, so events fire once per change rather than every tick.
        /// </summary>
        private int _wPortal;
        /// <summary>
        /// False after ClearSync, so the first HostSync after a reset records a baseline without
        /// sending any change events.
        /// </summary>
        private bool _wValid;
        private long _wDoorMask0;
        private long _wDoorMask1;
        private long _wState;
        private long _wEntry;

        private bool _noPlanReset; // host cleanup flag: this floor has no door plan yet

        // Host sync lookups and manual door flags (-1 = automatic).
        private Func<string, ZoneRuntime> _zoneOf;
        /// <summary>
        /// Manual override per door bit: -1 automatic, 0 forced closed, 1 forced open. There are
        /// 128 entries because door bits fill two 64-bit masks.
        /// </summary>
        private readonly sbyte[] _manual = new sbyte[128];
        /// <summary>
        /// Maps a room Id string to its runtime room. The trap handlers use it to turn a trap's
        /// room Id into a room index, and _zoneOf uses it to find zone state.
        /// </summary>
        private readonly Dictionary<string, DungeonRoom> _roomById = new Dictionary<string, DungeonRoom>();
        /// <summary>
        /// Reverse lookup from door bit to door, used by EmitChangeEvents to name toggled bits; a
        /// door whose Bit lies outside 0..127 is never stored here.
        /// </summary>
        private DoorDef[] _doorByBit = new DoorDef[128];

        // Host trap state: per-player rehit times, arrow volley starts and the sink list.
        private readonly Dictionary<long, long> _arrowLast = new Dictionary<long, long>();
        /// <summary>
        /// Keyed by arrow trap index, holding the millisecond time of that trap's last accepted
        /// trip; HandleArrowHit measures its hit window from this value.
        /// </summary>
        private readonly Dictionary<int, long> _arrowVolley = new Dictionary<int, long>();
        private readonly Dictionary<long, long> _pendLast = new Dictionary<long, long>();
        private readonly Dictionary<long, long> _pitLast = new Dictionary<long, long>();
        /// <summary>
        /// Host-owned list of sinking platforms as (platform index, start ms), kept sorted by index
        /// so its encoded string stays stable.
        /// </summary>
        private readonly List<KeyValuePair<int, long>> _sink = new List<KeyValuePair<int, long>>();

        /// <summary>
        /// Zero when no layout is loaded, so callers can use it as a bound without a null check.
        /// </summary>
        internal int ArrowCount => _layout != null ? _layout.Arrows.Count : 0;

        /// <summary>
        /// Returns null for a missing layout or an index out of range, so each caller needs only a
        /// null check.
        /// </summary>
        private ArrowTrapDef ArrowAt(int index) =>
            _layout == null || index < 0 || index >= _layout.Arrows.Count ? null : _layout.Arrows[index];

        // Shared room lookup for arrow traps (control room / last reported room /
        // rearm teleport). -1 indices = unknown.
        private void ArrowRooms(long playerId, ArrowTrapDef d, out int reported, out int last,
            out int trapRoom, out bool lastNeighbor)
        {
            // With no report for the player, both the reported and the last room come back as -1.
            bool have = _reports.TryGetValue(playerId, out Report rep);
            reported = have ? rep.Room : -1;
            last = have ? rep.LastRoom : -1;
            DungeonRoom tr;
            // -1 when the trap def is null or its room Id is not among this floor's rooms.
            trapRoom = d != null && _roomById.TryGetValue(d.Room, out tr) ? tr.Index : -1;
            // Neighbour includes the same room (chain spans the room entirely).
            lastNeighbor = _graph.Near(last, trapRoom, 1);
        }

        // --- Arrow traps: host entries (called by DungeonEventRouter) ----

        internal void HandleArrowTrip(long playerId, int trap, int floor, int trigger, bool test)
        {
            // Requests are ignored unless this client is host with a door-plan layout. A wrong
            // floor does not return here: it becomes floorOk = false, so the verdict and the log
            // name the reason.
            if (!IsHost || _rooms.Count == 0 || _layout == null) return;
            bool floorOk = floor == _floor;
            ArrowTrapDef d = floorOk ? ArrowAt(trap) : null;
            ArrowRooms(playerId, d, out int reported, out int last, out int trapRoom, out bool lastNbr);
            long now = NowMs();
            // ArrowMath decides. Its inputs are the trigger index range, whether the trap's phase
            // is active for the current lever, the player's rooms, the trap's last volley start
            // (-1 for none), the current time, the trap cycle length and the test flag.
            ArrowTripVerdict v = ArrowMath.TripDecision(floorOk,
                d != null && trigger >= 0 && trigger < d.Triggers.Count,
                d != null && DungeonTrapRules.IsActive(d.Phase, LeverPulled),
                reported, last, trapRoom, lastNbr,
                _arrowVolley.TryGetValue(trap, out long v0) ? v0 : -1L, now,
                d != null ? ArrowMath.CycleMs(d, _layout.TrapTuning) : 0, test);
            if (v != ArrowTripVerdict.Accept)
            {
                if (DungeonTrapSet.Log) Plugin.Log.LogInfo(
                    $"[Rift][던전] arrowtrip 거부({v}): player={playerId} trap={trap} 층={floor + 1} 보고 방={RoomName(reported)} 함정 방={RoomName(trapRoom)}{(test ? " (시험)" : "")}");
                return;
            }
            // Cross-room chain rule: the volley start resets to this (legal) trip.
            _arrowVolley[trap] = now;
            // Broadcasts event 16 with the trap index, the world position of emitter 0 and the
            // trigger index. This needs the trap to have at least one emitter.
            _builder.SendDungeonEvt(16, trap, ArrowEmitterWorld(d, 0), trigger);
        }

        /// <summary>
        /// Host check of an arrow hit reported by a client. The hit must fall inside the window
        /// that starts at the volley recorded by HandleArrowTrip, and the player must be outside
        /// the rehit lock.
        /// </summary>
        internal void HandleArrowHit(long playerId, int trap, int floor, int emitter, long tHit,
            bool test)
        {
            if (!IsHost || _rooms.Count == 0 || _layout == null) return;
            bool floorOk = floor == _floor;
            ArrowTrapDef d = floorOk ? ArrowAt(trap) : null;
            bool emitterOk = d != null && emitter >= 0 && emitter < d.Emitters.Count;
            ArrowRooms(playerId, d, out int reported, out int last, out int trapRoom, out bool lastNbr);
            TrapTuning tn = _layout.TrapTuning;
            long now = NowMs();
            // The lock is keyed by player only, so an accepted hit from any arrow trap blocks that
            // player against all arrow traps for ArrowRehitMs.
            bool player = DungeonTrapRules.RehitAllowed(
                _arrowLast.TryGetValue(playerId, out long ar) ? ar : -1L, now, tn.ArrowRehitMs);
            ArrowHitVerdict v = ArrowMath.HitDecision(floorOk, emitterOk, reported, last, trapRoom,
                lastNbr, player,
                _arrowVolley.TryGetValue(trap, out long v0) ? v0 : -1L, now,
                d != null ? ArrowMath.HitWindowMs(d, tn) : 0, test);
            if (v != ArrowHitVerdict.Accept)
            {
                if (DungeonTrapSet.Log) Plugin.Log.LogInfo(
                    $"[Rift][던전] arrowhit 거부({v}): player={playerId} trap={trap} 발사구={emitter} 맞은 시각={tHit} 층={floor + 1} 보고 방={RoomName(reported)} 함정 방={RoomName(trapRoom)}{(test ? " (시험)" : "")}");
                return;
            }
            // Rehit lock: only an accepted hit starts the player's lock.
            _arrowLast[playerId] = now;
            // Test requests skip the player lookup, so the hit point falls back to the emitter's
            // own position.
            Player defender = test ? null : FindPlayer(playerId);
            Vector3 hitPoint = defender != null ? defender.transform.position : ArrowEmitterWorld(d, emitter);
            float frac = DungeonTrapRules.DamageFractionFromPct(tn.ArrowDamagePct);
            if (DungeonTrapSet.Log) Plugin.Log.LogInfo(
                $"[Rift][던전] arrowhit 통과: player={playerId} trap={trap} 피해 {frac:0.##} (이벤트 17 송신){(test ? " (시험)" : "")}");
            // Broadcasts event 17 carrying the packed player ID, the hit point and the damage
            // fraction from the tuning percentage.
            _builder.SendDungeonEvt(17, DungeonSyncCodec.PackPlayerId(playerId),
                hitPoint, frac);
        }

        // World position of an arrow emitter at the tuned arrow height.
        private Vector3 ArrowEmitterWorld(ArrowTrapDef d, int emitter)
        {
            // The emitter index is not range-checked here, so callers must pass a valid one.
            ArrowEmitterDef em = d.Emitters[emitter];
            // Layout coordinates are decimetres. For example, XDm 125 gives 12.5 m, and with
            // OriginX 10 the emitter sits 2.5 m along X from this runner's transform.
            float hx = em.XDm / 10f, hz = em.ZDm / 10f;
            // Height is the floor base plus ArrowHeightCm in metres; for example, 120 cm puts the
            // emitter 1.2 m above the floor base.
            return transform.position + new Vector3(hx - _layout.OriginX,
                DungeonFloorStack.BaseY(_floor) + _layout.TrapTuning.ArrowHeightCm / 100f,
                hz - _layout.OriginZ);
        }

        /// <summary>
        /// Diagnostic summary that reads the lever from the ZDO rather than _lever, so it works on
        /// non-host clients too. The lever counts as pulled only when the floor tag matches.
        /// </summary>
        internal List<string> ArrowStatusLines()
        {
            List<string> lines = new List<string>();
            if (_layout == null) return lines;
            ZDO zdo = _builder.ArenaZdo;
            bool stateOk = zdo != null && zdo.GetLong("Rift_DnStateTag", 0L) == ExpectedTag() &&
                           zdo.GetInt("Rift_DnLever", 0) != 0;
            int always = 0, active = 0, minNearestM = -1;
            foreach (ArrowTrapDef d in _layout.Arrows)
            {
                if (DungeonTrapRules.IsActive(d.Phase, stateOk)) active++;
                // Fixed traps are counted apart; for the rest, the smallest path distance among
                // non-branch traps is shown as "near", with "-" when there is none.
                if (d.Source == ArrowSource.Fixed) always++;
                else if (!d.Branch && (minNearestM < 0 || d.PathDistM < minNearestM))
                    minNearestM = d.PathDistM;
            }
            string host = IsHost ? $" | host: rehit={_arrowLast.Count} volley={_arrowVolley.Count}" : "";
            lines.Add($"arrows={_layout.Arrows.Count} fixed={always} random={_layout.Arrows.Count - always} near={(minNearestM < 0 ? "-" : minNearestM + "m")} active={active}{host}");
            return lines;
        }

        /// <summary>
        /// Lists arrow traps, optionally filtered by room Id with a case-insensitive comparison; an
        /// empty roomId lists all of them.
        /// </summary>
        internal List<string> ArrowListLines(string roomId)
        {
            List<string> lines = new List<string>();
            if (_layout == null || _layout.Arrows.Count == 0)
            {
                lines.Add("no arrow traps on this floor");
                return lines;
            }
            for (int i = 0; i < _layout.Arrows.Count; i++)
            {
                ArrowTrapDef d = _layout.Arrows[i];
                if (roomId.Length > 0 && !string.Equals(d.Room, roomId, StringComparison.OrdinalIgnoreCase))
                    continue;
                RoomDef rd = _layout.FindRoom(d.Room);
                // Lanes are shown relative to the room's min edge across the firing direction.
                float minZ = rd == null ? 0f : ((d.Emitters[0].Dir & 1) == 1 ? rd.MinZ : rd.MinX);
                List<string> lanes = new List<string>();
                foreach (ArrowEmitterDef e in d.Emitters) lanes.Add((e.LaneDm / 10f - minZ).ToString("0.#"));
                lines.Add(
                    $"  #{i} {d.Id} room={d.Room} src={d.Source} phase={d.Phase} {d.Pattern} emitters={d.Emitters.Count} lanes=[{string.Join(",", lanes)}] trig={d.Triggers.Count} dist={d.PathDistM}m{(d.Branch ? " (branch)" : "")}");
            }
            return lines;
        }

        /// <summary>
        /// Local debug teleport that places the local player in front of a trap trigger.
        /// </summary>
        internal string ArrowGoto(int index, int trigger)
        {
            Player p = Player.m_localPlayer;
            ArrowTrapDef d = ArrowAt(index);
            RoomDef rd = d != null ? _layout.FindRoom(d.Room) : null;
            if (p == null || rd == null || trigger < 0 || trigger >= d.Triggers.Count)
                return "No such arrow trap/trigger. See riftdn trap alist.";
            // Room bounds are converted to decimetre integers in the order minX, minZ, maxX, maxZ,
            // the same order the trigger rectangles use.
            int[] room = { Mathf.RoundToInt(rd.MinX * 10f), Mathf.RoundToInt(rd.MinZ * 10f),
                           Mathf.RoundToInt(rd.MaxX * 10f), Mathf.RoundToInt(rd.MaxZ * 10f) };
            // ArrowMath reports whether the trigger is crossed along the firing direction and the
            // sign of the entry side, which pick the axis and the side of the stand spot.
            ArrowMath.Entry(d, trigger, room, out bool along, out int entryCm);
            bool faceX = along == ((d.Emitters[0].Dir & 1) == 0);
            // One metre in front of the trigger on the entry side, kept a metre inside the room.
            int[] t = d.Triggers[trigger];
            // The stand spot is 10 dm before the trigger's low edge when entryCm is positive,
            // otherwise 10 dm past its high edge, clamped 1 m inside the room. For example, t[0]
            // 120 in a room spanning 100..300 gives 110, which is 11 m.
            float cross = Mathf.Clamp(entryCm > 0 ? (faceX ? t[0] : t[1]) - 10 : (faceX ? t[2] : t[3]) + 10,
                (faceX ? room[0] : room[1]) + 10, (faceX ? room[2] : room[3]) - 10);
            // On the other axis, the spot is centred on the trigger rectangle.
            float mid = faceX ? (t[1] + t[3]) / 2f : (t[0] + t[2]) / 2f;
            float wx = (faceX ? cross : mid) / 10f - _layout.OriginX;
            float wz = (faceX ? mid : cross) / 10f - _layout.OriginZ;
            // Places the player 1 m above the floor base. ResetMotion on the floor's trap set,
            // when there is one, follows right after.
            ArenaRespawnInvulnerability.PlaceAt(p, transform.position +
                new Vector3(wx, DungeonFloorStack.BaseY(_floor) + 1.0f, wz));
            _builder.TrapSetOf(_floor)?.ResetMotion();
            return $"moved in front of arrow trap #{index} trigger {trigger} ({d.Id}).";
        }

        // Slot of this controller's runner (-1 if the runner is gone).
        internal int SlotIndex => _arena != null ? _arena.SlotIndex : -1;
        /// <summary>
        /// Floor index this controller currently works on, or -1 before any built floor.
        /// </summary>
        internal int Floor => _floor;

        // Host = the client that has the FloorWaveSpawner component on this runner.
        internal bool IsHost => _arena != null && !_arena.IsDestroyed &&
                                GetComponent<FloorWaveSpawner>() != null;

        /// <summary>
        /// Expects DungeonBuilder and ArenaLifecycleComponent on the same GameObject; the first
        /// Tick runs 0.25 s after Awake.
        /// </summary>
        private void Awake()
        {
            _builder = GetComponent<DungeonBuilder>();
            _arena = GetComponent<ArenaLifecycleComponent>();
            Instances.Add(this);
            InvokeRepeating(nameof(Tick), TickSeconds, TickSeconds);
        }

        /// <summary>
        /// Unregisters the instance so ForLocal no longer returns it.
        /// </summary>
        private void OnDestroy()
        {
            Instances.Remove(this);
        }

        private void Tick()
        {
            // Order matters. SyncRooms runs first so every later step works on the current
            // layout's rooms. OnHostChanged runs before HostTick, so a new host restores ZDO state
            // before its first host tick.
            if (_arena == null || _arena.IsDestroyed || _builder == null) return;
            SyncRooms();
            if (_rooms.Count == 0)
            {
                // Runs only while the flag is set, and NoPlanReset clears it, so the cleanup
                // happens at most once per no-plan layout.
                if (_noPlanReset && IsHost) NoPlanReset();
                return; // no door plan on this layout
            }
            ClientTick();
            bool host = IsHost;
            if (host != _wasHost) OnHostChanged(host);
            if (host) HostTick(Time.timeAsDouble);
        }

        // The controller is activated when the floor is built, and rebuilt when the layout
        // changes (new plan version / rerolled slide offsets).
        private void SyncRooms()
        {
            // Waits until the builder's current floor is built. A rebuild happens only when the
            // floor number or the layout object reference changes.
            int floor = _builder.CurrentFloor;
            if (!_builder.IsFloorBuilt(floor)) return;
            DungeonLayout layout = _builder.LayoutOf(floor);
            if (layout == null || (floor == _floor && ReferenceEquals(layout, _layout))) return;
            _floor = floor;
            _layout = layout;
            // Room indexes from the old layout are meaningless now, so the next ClientTick sends
            // at once and Locate starts with a full scan.
            _sentRoom = int.MinValue;
            _lastLocal = -1;

            if (layout.Doors.Count == 0)
            {
                // Built from the old fixed/fallback layout (or a plan is coming): no doors, no
                // zones; ClientTick/HostTick early-return while _rooms is empty. Reset any
                // leftover host state of the old layout.
                _rooms = new List<DungeonRoom>();
                _graph = null;
                _entryRoom = -1;
                InitLeverRooms();
                _noPlanReset = true; // host: write initial flags over any leftover ZDO tag
                ResetHostState();
                Plugin.Log.LogInfo(
                    $"[Rift][던전] 방 컨트롤러 비활성: 층 {floor + 1} 레이아웃에 문 계획이 없음(고정/폴백 레이아웃)");
                return;
            }

            // The order is needed: lookups need _rooms, and ResetHostState may call
            // RestoreFromZdo, which needs the rooms, the tag inputs and the lever and portal room
            // indexes.
            _rooms = DungeonRoom.Build(layout);
            _graph = new DungeonRoomGraph(layout);
            _entryRoom = DungeonRoomRules.FindEntryRoom(layout);
            BuildSyncLookups();
            InitLeverRooms();
            _noPlanReset = false;
            ResetHostState();
            int gate = 0;
            foreach (DungeonRoom r in _rooms) if (r.IsGate) gate++;
            Plugin.Log.LogInfo(
                $"[Rift][던전] 방 컨트롤러 구성: slot={SlotIndex} 층={floor + 1} 방={_rooms.Count} 관문={gate} 입구방={(_entryRoom >= 0 ? _rooms[_entryRoom].Id : "-")} 호스트={IsHost}");
        }

        // Report the local player's room when it changes or on heartbeat (the heartbeat is
        // the host's presence signal; there is no join/leave RPC in the protocol).
        private void ClientTick()
        {
            // Only arena members report; audience and outsiders are ignored.
            Player p = Player.m_localPlayer;
            if (p == null || !_arena.IsMember(p)) return; // audience / outsider: not gameplay

            int current;
            bool inner = false;
            // Dead or spectating players report -2 even outside the boundary, which CountMembers
            // excludes from the live count.
            if (p.IsDead() || SpectateController.IsSpectating) current = -2;
            else
            {
                // Outside the boundary nothing is sent, not even a heartbeat, so the host
                // eventually prunes this player as stale.
                if (!_arena.IsInsideBoundary(p)) return; // lobby / teleport / tutorial: no report
                current = Locate(p.transform.position, out inner);
            }

            float now = Time.time;
            // Sends when the room or the inner flag changes, or when 2 s have passed since the
            // last send. A result of -1, meaning in no room, is reported like any other value.
            if (current == _sentRoom && inner == _sentInner &&
                now - _sentAt < HeartbeatSeconds) return;
            _sentRoom = current;
            _sentInner = inner;
            _sentAt = now;
            DungeonReqRpc.SendRoom(SlotIndex, p.GetPlayerID(), current, _floor, inner);
        }

        // Local room containing a world position: checks the last room and its adjacent
        // rooms first, then everything.
        private int Locate(Vector3 world, out bool inner)
        {
            // Position relative to this runner's transform; y is made relative to the current
            // floor's base height.
            Vector3 d = world - transform.position;
            float y = d.y - DungeonFloorStack.BaseY(_floor);
            int hit = -1;
            // Searches the last room, then its graph neighbours, and finally every room in index
            // order. When rooms overlap, the first match wins.
            if (_lastLocal >= 0)
            {
                if (Fits(_lastLocal, d.x, d.z, y)) hit = _lastLocal;
                else
                {
                    foreach (int n in _graph.Neighbors(_lastLocal))
                        if (Fits(n, d.x, d.z, y)) { hit = n; break; }
                }
            }
            if (hit < 0)
            {
                for (int i = 0; i < _rooms.Count; i++)
                    if (Fits(i, d.x, d.z, y)) { hit = i; break; }
            }
            // A miss keeps _lastLocal, so the next search still starts near the last known room.
            if (hit >= 0) _lastLocal = hit;
            // Inner is only true inside a found room, using the room's own inner bounds.
            inner = hit >= 0 && _rooms[hit].ContainsInner(d.x, d.z);
            return hit;
        }

        private bool Fits(int i, float x, float z, float y)
        {
            DungeonRoom r = _rooms[i];
            // XZ must be inside the room bounds and y must lie between 6 m below the floor and 2 m
            // above the room height.
            return r.Contains(x, z) && y >= -FloorYBelow && y <= r.Height + FloorYSlack;
        }

        // This run's controller for event mirroring / diagnostics. Prefers the
        // instance whose runner the local player is a member of.
        internal static DungeonRoomController ForLocal()
        {
            // Returns the first live instance when the local player belongs to none of them, and
            // null when there are no live instances.
            Player lp = Player.m_localPlayer;
            DungeonRoomController any = null;
            foreach (DungeonRoomController c in Instances)
            {
                if (c == null || c._arena == null || c._arena.IsDestroyed) continue;
                if (any == null) any = c;
                if (lp != null && c._arena.IsMember(lp)) return c;
            }
            return any;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator in log lines on any locale.
        /// </summary>
        private static string Fmt(double v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Clears reports, zone runtimes and per-room counts, then ClearSync resets manual door
        /// flags, lever, portal, trap timers and _wValid.
        /// </summary>
        private void ResetHostState()
        {
            _reports.Clear();
            _entry = default;
            foreach (DungeonRoom r in _rooms)
            {
                r.Zone = default;
                r.InRoom = 0;
                r.Inner = 0;
            }
            ClearSync();
            // A host restores the synced state left in the arena ZDO.
            if (_rooms.Count > 0 && IsHost) RestoreFromZdo();
        }

        private void OnHostChanged(bool host)
        {
            // Runs both on gaining and on losing host status; on loss, the cleared tables stay
            // empty because the host-only paths stop running.
            _wasHost = host;
            // Reset and wait for the clients to report again.
            ResetHostState();
            Plugin.Log.LogInfo(
                $"[Rift][던전] 호스트 {(host ? "획득" : "상실")}: slot={SlotIndex} 보고 표/방 상태를 비우고 클라이언트 재보고(최대 {Fmt(HeartbeatSeconds)}초 주기)를 기다림");
        }

        /// <summary>
        /// Host validation of a client room report. The time comes from the caller, and reports for
        /// another floor are dropped.
        /// </summary>
        internal void HandleRoomReport(long playerId, int room, int floor, bool inner, double now)
        {
            if (!IsHost || _rooms.Count == 0) return;
            if (floor != _floor) return;
            bool have = _reports.TryGetValue(playerId, out Report r);
            // A first report gets a provisional record that is stored only if accepted, so
            // rejected first reports never create presence.
            if (!have) r = new Report { Room = -1, LastAccepted = now, LastHeard = now };
            // The streak continues only when the same room is rejected again; a different room
            // starts from zero.
            int prevStreak = have && r.RejectRoom == room ? r.RejectStreak : 0;

            ReportVerdict v = DungeonRoomRules.Validate(_graph, _rooms.Count, _entryRoom,
                have, r.LastRoom, room, now - r.LastAccepted, prevStreak);

            if (have) r.LastHeard = now; // presence counts even for rejected reports

            // TooSoon is dropped silently, and BadRoom is logged every time. NotNear bumps the
            // streak but logs only its first rejection. Any other verdict falls through to accept.
            switch (v)
            {
                case ReportVerdict.TooSoon:
                    return;
                case ReportVerdict.BadRoom:
                    Plugin.Log.LogWarning($"[Rift][던전] 방 보고 무시(방 번호 범위 밖): player={playerId} room={room} 방수={_rooms.Count}");
                    return;
                case ReportVerdict.NotNear:
                    r.RejectRoom = room;
                    r.RejectStreak = prevStreak + 1;
                    if (r.RejectStreak == 1) Plugin.Log.LogWarning(
                        $"[Rift][던전] 방 보고 무시(직전 방과 통로로 이어지지 않음): player={playerId} {RoomName(r.LastRoom)} -> {RoomName(room)}");
                    return;
            }

            // Accept.
            bool changed = !have || r.Room != room || r.Inner != inner;
            if (prevStreak > 0) Plugin.Log.LogWarning(
                $"[Rift][던전] 비인접 방 보고를 {prevStreak + 1}회 연속 받아 수락(텔레포트/구제 도착으로 봄): player={playerId} -> {RoomName(room)}");
            r.Room = room;
            r.Inner = inner;
            // -1 and -2 leave LastRoom unchanged, so it always names a real room once one was
            // accepted.
            if (room >= 0) r.LastRoom = room;
            r.LastAccepted = now;
            r.RejectRoom = int.MinValue;
            r.RejectStreak = 0;
            if (!have) _reports[playerId] = r; // a new report is stored on its first accept
            if (changed && ReportLog) Plugin.Log.LogInfo(
                $"[Rift][던전] 방 보고: slot={SlotIndex} player={playerId} {RoomName(room)}{(inner ? " (안쪽)" : "")}");
        }

        /// <summary>
        /// Test command that clears the zone of the room the player last reported. It needs a
        /// stored report with room &gt;= 0.
        /// </summary>
        internal void HandleZoneClear(long playerId, int floor)
        {
            if (!IsHost || _rooms.Count == 0) return;
            if (floor != _floor) return;
            bool have = _reports.TryGetValue(playerId, out Report r);
            if (!have || r.Room < 0)
            {
                Plugin.Log.LogWarning($"[Rift][던전] 구역 클리어 요청 무시: player={playerId}의 현재 방 보고가 없음(방 안에 있어야 함)");
                return;
            }
            DungeonRoom room = _rooms[r.Room];
            // TryClear decides on the zone state; the refusal log shows the state, or notes that
            // the room is not a gate. Door changes follow in HostSync, which reads zones through
            // _zoneOf.
            if (!DungeonRoomRules.TryClear(ref room.Zone))
            {
                Plugin.Log.LogWarning($"[Rift][던전] 구역 클리어 요청 무시: {RoomName(r.Room)} 상태={(room.IsGate ? room.Zone.State.ToString() : "비관문 방")} (Active여야 함)");
                return;
            }
            Plugin.Log.LogInfo(
                $"[Rift][던전] 구역 클리어(시험 명령): {RoomName(r.Room)} Active -> Cleared, 열릴 문(zone_clear)={DoorKeys(room.ZoneDoorIds)}");
        }

        private void HostTick(double now)
        {
            // Order: drop stale reports, recount presence, step zones, then entry, portal and
            // sync, so every step sees this tick's counts.
            PruneStale(now);
            // Besides returning the live count, CountMembers refreshes each room's InRoom and
            // Inner, which Step and PortalTick read.
            int totalAlive = CountMembers(); // live members over all reports

            FloorWaveSpawner spawner = GetComponent<FloorWaveSpawner>();
            foreach (DungeonRoom room in _rooms)
            {
                // Non-gate and cleared rooms are skipped. Idle rooms with nobody on the inner side
                // are skipped too, so Step runs only where a transition can happen.
                if (!room.IsGate || room.Zone.State == RoomState.Cleared) continue;
                if (room.Zone.State == RoomState.Idle && room.Inner == 0) continue;
                RoomState before = room.Zone.State;
                // Step returns combinable ZoneEvent flags, so one tick can log several transitions
                // for the same room.
                ZoneEvent ev = DungeonRoomRules.Step(ref room.Zone, room.Inner, room.InRoom,
                    totalAlive, now, GatherSeconds);
                if (ev == ZoneEvent.None) continue;
                // Every transition named in the log, with the door lists it touches.
                string counts = $"안쪽 {room.Inner}/방 안 {room.InRoom}/생존 {totalAlive}";
                if ((ev & ZoneEvent.Entered) != 0) Plugin.Log.LogInfo(
                    $"[Rift][던전] 구역 진입 확정: {RoomName(room.Index)} {before} -> Active ({counts})");
                if ((ev & ZoneEvent.Locked) != 0)
                {
                    // A lock is logged either as everyone inside (InRoom at least the live count)
                    // or as the gather time running out, and then members still on the entry side
                    // are pulled in.
                    Plugin.Log.LogInfo(
                        $"[Rift][던전] 구역 잠금: {RoomName(room.Index)} ({(room.InRoom >= totalAlive ? "전원 안" : "집결 " + Fmt(GatherSeconds) + "초 경과")}, {counts}) 닫힐 문={DoorKeys(room.ZoneDoorIds)}");
                    PullAheadMembers(room);
                }
                if ((ev & ZoneEvent.Reset) != 0) Plugin.Log.LogInfo(
                    $"[Rift][던전] 구역 초기화: {RoomName(room.Index)} Active -> Idle (방이 {Fmt(DungeonRoomRules.ResetEmptySeconds)}초 비어 있음)");
            }

            // The entry countdown runs only while the entry doors are not yet open.
            if (_entryRoom >= 0 && !_entry.Opened) EntryTick(spawner);

            PortalTick();
            HostSync();
        }

        private void EntryTick(FloorWaveSpawner spawner)
        {
            // Uses server time, not the local time HostTick gets, because the start time is
            // written to the ZDO in milliseconds and restored by a later host.
            double now = ServerSeconds();
            // Start condition from the event flag, the party size, the entered count of
            // the run (when known) and the entry room's occupancy.
            bool eventFloor = spawner != null && spawner.IsEvent;
            // Stays -1 when the run has no entered count (no open run slot) or on event floors,
            // and the rule then judges without it.
            int partyEntered = -1; // unknown when no open run slot (solo host test mode)
            if (!eventFloor && RiftRunStartFlag.TryGetEnteredCount(SlotIndex, out int partyEnter))
                partyEntered = partyEnter;
            // EntryStartMet combines the event flag, the two-player flag, the entered count and
            // the entry room's occupancy.
            bool startConditionMet = DungeonRoomRules.EntryStartMet(
                eventFloor, _arena.IsParty2(), partyEntered, _rooms[_entryRoom].InRoom);

            // EntryStep updates _entry in place; only Started and Opened are logged here, and any
            // other event is ignored.
            switch (DungeonRoomRules.EntryStep(ref _entry, startConditionMet, now, EntryHoldSeconds))
            {
                case EntryEvent.Started:
                    Plugin.Log.LogInfo(
                        $"[Rift][던전] 입구 카운트다운 시작: {Fmt(EntryHoldSeconds)}초 (이벤트={eventFloor} 2인={_arena.IsParty2()} 입장수={partyEntered} 입구방 인원={_rooms[_entryRoom].InRoom})");
                    break;
                case EntryEvent.Opened:
                    Plugin.Log.LogInfo(
                        $"[Rift][던전] 입구 카운트다운 종료: 입구 문(entry_hold) 열림 대상={DoorKeys(_rooms[_entryRoom].EntryDoorIds)}");
                    break;
            }
        }

        private void PruneStale(double now)
        {
            // Stale IDs are collected first and removed afterwards, since removing from a
            // dictionary while enumerating it throws. The list is allocated only when needed.
            List<long> stale = null;
            foreach (KeyValuePair<long, Report> kv in _reports)
                if (now - kv.Value.LastHeard > DungeonRoomRules.ReportStaleSeconds)
                    (stale ??= new List<long>()).Add(kv.Key);
            if (stale == null) return;
            foreach (long id in stale)
            {
                _reports.Remove(id);
                Plugin.Log.LogInfo(
                    $"[Rift][던전] 보고 끊김으로 멤버 제외: slot={SlotIndex} player={id} ({6.0:0}초간 보고 없음)");
            }
        }

        // Recounts per-room presence from the reports. Returns the live member count:
        // reports outside any room (-1) count toward it, dead/spectating (-2) do not.
        private int CountMembers()
        {
            // Counts are rebuilt from zero each call. For example, reports in rooms 3, 3, -1 and
            // -2 give alive 3, with room 3 at InRoom 2.
            foreach (DungeonRoom r in _rooms) { r.InRoom = 0; r.Inner = 0; }
            int alive = 0;
            foreach (Report rep in _reports.Values)
            {
                if (rep.Room == -2) continue;
                alive++;
                if (rep.Room < 0) continue;
                _rooms[rep.Room].InRoom++;
                if (rep.Inner) _rooms[rep.Room].Inner++;
            }
            return alive;
        }

        private string RoomName(int idx)
        {
            // Formats as Id[slot id, or room type when the slot id is empty]#index.
            if (idx >= 0 && idx < _rooms.Count)
                return $"{_rooms[idx].Id}[{((_rooms[idx].SlotId.Length > 0) ? _rooms[idx].SlotId : _rooms[idx].Type.ToString())}]#{idx}";
            // Any other index, including -1 and out-of-range values, is shown as outside a room.
            return idx == -2 ? "(사망/관전)" : "(방 밖)";
        }

        private string DoorKeys(List<int> ids)
        {
            // Empty lists print "-"; IDs outside the layout's door list print as "#id".
            if (ids.Count == 0) return "-";
            List<string> keys = new List<string>(ids.Count);
            foreach (int id in ids) keys.Add(_layout != null && id >= 0 && id < _layout.Doors.Count
                ? _layout.Doors[id].Key : "#" + id);
            return string.Join(",", keys);
        }

        /// <summary>
        /// Diagnostic dump. Zone, report and entry details appear only on the host, because only
        /// the host fills those tables.
        /// </summary>
        internal List<string> StatusLines(double now)
        {
            List<string> lines = new List<string>();
            lines.Add($"slot={SlotIndex} floor={_floor + 1} rooms={_rooms.Count} host={IsHost} gather={Fmt(GatherSeconds)}s entryHold={Fmt(EntryHoldSeconds)}s");
            if (_rooms.Count == 0)
            {
                lines.Add("controller inactive (layout has no door plan: fixed/fallback layout, or floor not built yet)");
                return lines;
            }
            if (!IsHost)
            {
                lines.Add("this client is not the host (the FloorWaveSpawner owner); run this command on the host client");
                return lines;
            }
            lines.Add("gate rooms:");
            foreach (DungeonRoom r in _rooms)
                if (r.IsGate) lines.Add(
                    $"  {RoomName(r.Index)} state={r.Zone.State}{(r.Zone.Locked ? " LOCKED" : "")} in={r.InRoom} inner={r.Inner} zoneDoors={DoorKeys(r.ZoneDoorIds)}");
            lines.Add($"reports ({_reports.Count}):");
            foreach (KeyValuePair<long, Report> kv in _reports)
                lines.Add(
                    $"  player={kv.Key} {RoomName(kv.Value.Room)}{(kv.Value.Inner ? " inner" : "")} lastRoom={RoomName(kv.Value.LastRoom)} age={Fmt(now - kv.Value.LastHeard)}s rejectStreak={kv.Value.RejectStreak}");
            // The remaining time uses server seconds, matching how EntryTick started the
            // countdown.
            string entryState = _entryRoom < 0 ? "no entry room"
                : _entry.Opened ? "opened"
                : _entry.Started
                    ? "counting, remaining " + Fmt(DungeonRoomRules.EntryRemaining(_entry, ServerSeconds(), EntryHoldSeconds)) + "s"
                    : "waiting for start condition";
            lines.Add("entry: " + entryState + (_entryRoom >= 0 ? $" (entry room in={_rooms[_entryRoom].InRoom})" : ""));
            lines.AddRange(PortalStatusLines());
            return lines;
        }

        // --- Lever + portal room -------------------------------

        // Host-side lever state (the client never writes it). Other callers treat it
        // as a read-only getter.
        internal bool LeverPulled => _lever != 0;
        /// <summary>
        /// Folds in whether this floor has a lever room at all; DungeonLeverRules decides the
        /// result. HostSync and PortalTick use this, not the raw flag.
        /// </summary>
        private bool LeverEffective => DungeonLeverRules.LeverEffective(_lever, _leverRoom >= 0);

        private void InitLeverRooms()
        {
            // Scans the layout's rooms by slot ID. If several rooms share a slot ID, the last one
            // wins, and both indexes stay -1 without a layout.
            _leverRoom = -1;
            _portalRoom = -1;
            if (_layout == null) return;
            for (int i = 0; i < _layout.Rooms.Count; i++)
            {
                if (_layout.Rooms[i].SlotId == "lever") _leverRoom = i;
                else if (_layout.Rooms[i].SlotId == "portal") _portalRoom = i;
            }
        }

        // A different layout / host re-election: back to the defaults.
        private void ClearLever()
        {
            // The written copies are zeroed too, so change detection compares against the
            // defaults.
            _lever = 0;
            _portal = 0;
            _wLever = 0;
            _wPortal = 0;
        }

        // Reads the synced lever and portal flags (host recovery and handover).
        private void RestoreLever(ZDO zdo)
        {
            // The _w copies are not set here. Since _wValid is false after ClearSync, the first
            // HostSync records the restored values as a baseline and does not resend lever or
            // portal events.
            _lever = zdo.GetInt("Rift_DnLever", 0);
            _portal = zdo.GetInt("Rift_DnPortal", 0);
        }

        // Host side of a lever pull: the lever stays pulled once accepted.
        internal void HandleLever(long playerId, int floor)
        {
            // CanPull checks the current lever, the reporter's room and the lever room. Once set,
            // only HandleLeverSet clears the flag; the event and the ZDO write follow in the next
            // HostSync.
            if (!IsHost || _rooms.Count == 0) return;
            if (floor != _floor) return;
            int room = _reports.TryGetValue(playerId, out Report r) ? r.Room : -1;
            if (!DungeonLeverRules.CanPull(_lever, room, _leverRoom))
            {
                Plugin.Log.LogWarning(
                    $"[Rift][던전] 레버 요청 무시: player={playerId} 보고 방={RoomName(room)} 레버 방={RoomName(_leverRoom)} 레버={_lever}");
                return;
            }
            _lever = 1;
        }

        internal void HandlePortal(long playerId, int floor)
        {
            if (!IsHost || _rooms.Count == 0) return;
            if (floor != _floor) return;
            // The reporter's room is checked against the portal room and the current portal state;
            // refusals are logged as warnings.
            int room = _reports.TryGetValue(playerId, out Report r) ? r.Room : -1;
            if (!DungeonLeverRules.CanUsePortal(_portal, room, _portalRoom))
            {
                Plugin.Log.LogWarning(
                    $"[Rift][던전] 포탈 사용 요청 무시: player={playerId} 보고 방={RoomName(room)} 포탈 방={RoomName(_portalRoom)} 포탈={_portal}");
                return;
            }
            if (!DungeonLeverRules.BossZoneReady) Plugin.Log.LogInfo(
                "[Rift][던전] 보스 포탈 사용(보스 구역은 M7 예정)");
        }

        // Test command: toggles the lever.
        internal void HandleLeverSet(int floor)
        {
            if (!IsHost || _rooms.Count == 0 || floor != _floor) return;
            // Toggles the lever. When unpulling, a sealed or boss portal (0 or 1) is set back to
            // sealed, while a next-floor (2) or used (3) portal is kept.
            _lever = _lever == 0 ? 1 : 0;
            if (_lever == 0 && _portal <= 1) _portal = 0;
            Plugin.Log.LogInfo($"[Rift][던전] 레버 시험 명령: 레버 -> {_lever}");
        }

        // Test command: simulates the boss kill, which opens the next-floor portal.
        internal void HandleBossKill(int floor)
        {
            if (!IsHost || _rooms.Count == 0 || floor != _floor) return;
            // CanBossKill decides on the portal state; on success the portal moves to next-floor
            // (2), and HostSync announces it.
            if (!DungeonLeverRules.CanBossKill(_portal))
            {
                Plugin.Log.LogWarning(
                    $"[Rift][던전] bosskill 무시: 보스 포탈이 나와 있지 않음(포탈={_portal}, 레버={_lever})");
                return;
            }
            _portal = 2;
        }

        // Portal flag: host decides it every tick.
        private void PortalTick()
        {
            // No-op on floors without a portal room. Otherwise the state is recomputed every tick
            // from the current state, the effective lever and the portal room's occupancy.
            if (_portalRoom < 0) return;
            _portal = DungeonLeverRules.NextPortalState(_portal, LeverEffective,
                _rooms[_portalRoom].InRoom);
        }

        // Lever/portal change events, detected against the last written values.
        private void EmitLeverEvents()
        {
            if (_lever != _wLever)
            {
                Plugin.Log.LogInfo(
                    $"[Rift][던전] 레버 {(_lever != 0 ? "당김(afterLever 활성, 가지 함정 교체는 M4)" : "해제(시험 명령)")}: slot={SlotIndex} 층={_floor + 1} 교체 방={SwapRoomText()}");
                Vector3 p = _leverRoom >= 0 ? RoomWorldCenter(_rooms[_leverRoom]) : transform.position;
                // Event 5 carries the lever room index, its centre (the runner position when there
                // is no lever room) and the new lever value.
                _builder.SendDungeonEvt(5, _leverRoom, p, _lever);
                // A lever change resets the host pit rehit times and the sink list.
                TrapsOnLever(_lever != 0);
            }
            if (_portal != _wPortal)
            {
                Plugin.Log.LogInfo($"[Rift][던전] 포탈 상태 {_wPortal} -> {_portal} ({(_portal == 1 ? "보스 포탈 출현" : _portal == 2 ? "다음 층 포탈 출현" : "봉인")})");
                // Portal 1 maps to event 6 and 2 to event 7; sealed and used states are only
                // logged.
                int kind = _portal == 1 ? 6 : _portal == 2 ? 7 : 0;
                if (kind != 0 && _portalRoom >= 0)
                    _builder.SendDungeonEvt(kind, _portalRoom, RoomWorldCenter(_rooms[_portalRoom]), _portal);
            }
        }

        // Host cleanup for the no-plan layout (fixed/fallback), once after changing
        // from a door-plan layout: writes the initial flag values (lever unpulled,
        // portal sealed, no latched doors, empty rooms, no entry start) over the
        // previous layout's leftover keys, and skips while everything is zero.
        private void NoPlanReset()
        {
            ZDO zdo = _builder.ArenaZdo;
            if (zdo == null) return;
            // The flag is cleared before the checks, so this runs once even when nothing needs
            // writing.
            _noPlanReset = false;
            // When every read key already holds its default, nothing is written and ownership is
            // not taken.
            if (zdo.GetLong("Rift_DnStateTag", 0L) == 0L &&
                zdo.GetInt("Rift_DnLever", 0) == 0 &&
                zdo.GetInt("Rift_DnPortal", 0) == 0 &&
                zdo.GetLong("Rift_DnTrapEpoch", 0L) == 0L &&
                zdo.GetString("Rift_DnSink", "").Length == 0) return;
            // Takes ZDO ownership before writing so the writes belong to this client.
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set("Rift_DnStateTag", 0L);
            zdo.Set("Rift_DoorMask0", 0L);
            zdo.Set("Rift_DoorMask1", 0L);
            zdo.Set("Rift_RoomState", 0L);
            zdo.Set("Rift_DnEntryAt", 0L);
            zdo.Set("Rift_DnLever", 0);
            zdo.Set("Rift_DnPortal", 0);
            zdo.Set("Rift_DnTrapEpoch", 0L);
            zdo.Set("Rift_DnSink", "");
            Plugin.Log.LogInfo(
                $"[Rift][던전] 층 상태 초기화 기록(문 계획 없는 층): slot={SlotIndex} 층={_floor + 1} 레버/포탈/문 비트/방 상태/함정 에포크/침강 목록을 0으로");
        }

        private string SwapRoomText()
        {
            // Room IDs the builder lists for this floor's lever swap, joined with commas, or "-"
            // when empty.
            List<string> ids = _builder.LeverSwapRoomIds(_floor);
            return ids.Count == 0 ? "-" : string.Join(",", ids);
        }

        internal List<string> PortalStatusLines()
        {
            List<string> lines = new List<string>();
            ZDO zdo = _builder != null ? _builder.ArenaZdo : null;
            if (zdo == null || _layout == null)
            {
                lines.Add("lever/portal: no ZDO or layout on this client");
                return lines;
            }
            // A tag match requires a door plan and a ZDO tag equal to this floor's expected tag;
            // without it, the ZDO values shown may belong to another floor.
            bool tagOk = _rooms.Count > 0 && zdo.GetLong("Rift_DnStateTag", 0L) == ExpectedTag();
            lines.Add(
                $"lever/portal (zdo, tag {(tagOk ? "match" : "no plan or mismatch")}): lever={zdo.GetInt("Rift_DnLever", 0)} portal={zdo.GetInt("Rift_DnPortal", 0)} (0 sealed, 1 boss portal, 2 next-floor portal, 3 used) bossZoneReady={DungeonLeverRules.BossZoneReady}");
            if (_rooms.Count == 0) return lines;
            lines.Add(
                $"rooms: lever={RoomName(_leverRoom)} portal={RoomName(_portalRoom)} leverRequired={(_leverRoom >= 0)}");
            lines.Add("afterLever swap rooms (branch trap rooms that change after the lever; trap behaviour is M4): " + SwapRoomText());
            // Host-only line comparing the raw lever, LeverPulled, the effective lever, the portal
            // state and the portal room's occupancy.
            if (IsHost) lines.Add(
                $"host: lever={_lever} LeverPulled={LeverPulled} effective={LeverEffective} portal={_portal} portalRoomIn={(_portalRoom >= 0 ? _rooms[_portalRoom].InRoom : 0)}");
            return lines;
        }

        // --- Pendulum traps ---------------------------------

        internal int PendulumCount => _layout != null ? _layout.Pendulums.Count : 0;

        /// <summary>
        /// Pendulum hit request. The optional tail (hit time and the uCm, wCm and yCm offsets) is
        /// present only when the client sends its own hit geometry.
        /// </summary>
        internal void HandlePendHit(long playerId, int pendIndex, int floor, bool test,
            bool hasReport = false, long tHit = 0L, int uCm = 0, int wCm = 0, int yCm = 0)
        {
            if (!IsHost || _rooms.Count == 0 || _layout == null) return;
            bool floorOk = floor == _floor;
            // Null for a wrong floor or an out-of-range index, which the decision turns into a
            // rejection verdict.
            PendulumDef pd = floorOk && pendIndex >= 0 && pendIndex < _layout.Pendulums.Count
                ? _layout.Pendulums[pendIndex] : null;
            int trapRoom = pd != null && _roomById.TryGetValue(pd.Room, out DungeonRoom tr)
                ? tr.Index : -1;
            bool have = _reports.TryGetValue(playerId, out Report r);
            int reported = have ? r.Room : -1;
            TrapTuning tn = _layout.TrapTuning;
            long now = NowMs();
            // Keyed by player only, so one accepted pendulum hit locks the player against all
            // pendulums for PendRehitMs.
            bool allowed = DungeonTrapRules.RehitAllowed(
                _pendLast.TryGetValue(playerId, out long pl) ? pl : -1L, now, tn.PendRehitMs);
            // Test requests never look the player up, so they rely on the report path alone.
            Player seen = test ? null : FindPlayer(playerId);
            // Without a report the host checks the player's position against the swing;
            // with one, the report's own geometry is checked.
            bool hostNear = !hasReport && seen != null && pd != null && PendNear(pd, tn, seen.transform.position, now);
            bool reportOk = hasReport && pd != null && PendReportOk(pd, tn, seen, now, tHit, uCm, wCm, yCm);

            // DungeonTrapRules combines floor, room match, rehit lock, whether the player is seen,
            // the host proximity check and the report check into one verdict.
            PendHitVerdict v = DungeonTrapRules.PendHitDecision(floorOk, reported, trapRoom,
                allowed, seen != null, hostNear, hasReport, reportOk);
            if (v != PendHitVerdict.Accept)
            {
                if (DungeonTrapSet.Log) Plugin.Log.LogInfo(
                    $"[Rift][던전] pendhit 거부({v}): player={playerId} pend={pendIndex} 층={floor + 1} 보고 방={RoomName(reported)} 진자 방={RoomName(trapRoom)}{(test ? " (시험)" : "")}");
                return;
            }
            // Rehit lock: only an accepted hit starts the player's lock.
            _pendLast[playerId] = now;
            // When the player is not seen, the hit point is 1 m above the pivot's floor spot.
            Vector3 hitPoint = seen != null ? seen.transform.position : PendulumPivotFloorWorld(pd) + Vector3.up;
            float frac = DungeonTrapRules.DamageFractionFromPct(tn.PendDamagePct);
            if (DungeonTrapSet.Log) Plugin.Log.LogInfo(
                $"[Rift][던전] pendhit 통과: player={playerId} pend={pendIndex} 피해 {frac:0.##} (이벤트 15 송신){(test ? " (시험)" : "")}");
            // Broadcasts event 15 with the packed player ID, the hit point and the damage
            // fraction.
            _builder.SendDungeonEvt(15, DungeonSyncCodec.PackPlayerId(playerId),
                hitPoint, frac);
        }

        /// <summary>
        /// The pivot's XZ in decimetres, converted to runner-relative metres, at the floor base
        /// height.
        /// </summary>
        private Vector3 PendulumPivotFloorWorld(PendulumDef pd) =>
            transform.position + new Vector3(pd.XDm / 10f - _layout.OriginX,
                DungeonFloorStack.BaseY(_floor), pd.ZDm / 10f - _layout.OriginZ);

        // Checks a client's hit report against the swing at its reported time, the
        // room span along the swing axis and, when the player is seen, the player's
        // position as the host sees it.
        private bool PendReportOk(PendulumDef pd, TrapTuning tn, Player seen, long now,
            long tHit, int uCm, int wCm, int yCm)
        {
            // Offsets stay zero when the player is not seen; the seen flag passed below says
            // whether they matter.
            double u = 0d, w = 0d;
            if (seen != null)
            {
                Vector3 d = seen.transform.position - PendulumPivotFloorWorld(pd);
                // An odd SwingDir swings along X: u is the offset along the swing and w the offset
                // across it. For a Z-axis swing, the across value is -x.
                bool xAxis = (pd.SwingDir & 1) == 1;
                u = xAxis ? d.x : d.z;
                w = xAxis ? d.z : -d.x;
            }
            // The room span along the swing axis, relative to the pivot in metres. For example,
            // MinX 4 with the pivot at 10 gives roomLo -6. Both bounds stay 0 when the room is
            // unknown.
            double roomLo = 0d, roomHi = 0d;
            if (_roomById.TryGetValue(pd.Room, out DungeonRoom room))
            {
                bool xAxis = (pd.SwingDir & 1) == 1;
                roomLo = xAxis
                    ? room.MinX - (pd.XDm / 10.0 - _layout.OriginX)
                    : room.MinZ - (pd.ZDm / 10.0 - _layout.OriginZ);
                roomHi = xAxis
                    ? room.MaxX - (pd.XDm / 10.0 - _layout.OriginX)
                    : room.MaxZ - (pd.ZDm / 10.0 - _layout.OriginZ);
            }
            // PendulumMath compares the report with the swing at the reported time, using the
            // shared trap epoch so host and clients agree on the swing phase.
            return PendulumMath.ReportConsistent(tn, PendEpoch(),
                pd.PeriodMs, pd.PhaseMs, now, tHit, uCm, wCm, yCm,
                roomLo, roomHi, seen != null, u, w);
        }

        // Host position check: the player's offset from the pivot, split along and
        // across the swing axis, tested against the swing window.
        private bool PendNear(PendulumDef pd, TrapTuning tn, Vector3 world, long now)
        {
            // The player's offset from the pivot's floor spot, split into along-axis, across-axis
            // and height values for the window test.
            Vector3 ml = world - PendulumPivotFloorWorld(pd);
            bool xAxis = (pd.SwingDir & 1) == 1;
            return PendulumMath.NearInWindow(PendEpoch(), now, pd.PeriodMs, pd.PhaseMs, tn,
                xAxis ? ml.x : ml.z, xAxis ? ml.z : ml.x, ml.y);
        }

        /// <summary>
        /// 0 without a ZDO or with a floor tag mismatch, so an epoch left by another floor never
        /// drives the swing timing.
        /// </summary>
        private long PendEpoch()
        {
            ZDO zdo = _builder.ArenaZdo;
            return zdo != null && zdo.GetLong("Rift_DnStateTag", 0L) == ExpectedTag()
                ? zdo.GetLong("Rift_DnTrapEpoch", 0L) : 0L;
        }

        internal List<string> PendulumStatusLines()
        {
            List<string> lines = new List<string>();
            if (_layout == null) return lines;
            DungeonTrapSet set = _builder.TrapSetOf(_floor);
            TrapTuning tn = _layout.TrapTuning;
            string host = IsHost ? $" | host: pend rehit table size={_pendLast.Count}" : "";
            // Shows tuning values with the distinct periods, plus the rehit table size on the
            // host.
            lines.Add($"pendulums={_layout.Pendulums.Count} trapSet={(set != null ? set.PendulumCount.ToString() : "none")} damage={tn.PendDamagePct}% rehit={tn.PendRehitMs}ms amp={tn.PendAmpDeg}deg periods={PendulumPeriodsText()}{host}");
            return lines;
        }

        private string PendulumPeriodsText()
        {
            // Distinct periods in first-seen order, or "-" when the floor has no pendulums.
            List<int> periods = new List<int>();
            foreach (PendulumDef pd in _layout.Pendulums)
                if (!periods.Contains(pd.PeriodMs)) periods.Add(pd.PeriodMs);
            return periods.Count == 0 ? "-" : string.Join(",", periods);
        }

        /// <summary>
        /// Lists pendulums with pivot, axis, period and phase, optionally filtered by room Id with
        /// a case-insensitive comparison.
        /// </summary>
        internal List<string> PendulumListLines(string roomId)
        {
            List<string> lines = new List<string>();
            if (_layout == null) return lines;
            for (int i = 0; i < _layout.Pendulums.Count; i++)
            {
                PendulumDef pd = _layout.Pendulums[i];
                if (roomId.Length > 0 && !string.Equals(pd.Room, roomId, StringComparison.OrdinalIgnoreCase))
                    continue;
                Vector3 p = PendulumPivotFloorWorld(pd);
                string axis = (pd.SwingDir & 1) == 1 ? "X" : "Z";
                lines.Add($"  pend #{i} {pd.Id} room={pd.Room} pivot=({p.x:0.#},{p.y:0.#},{p.z:0.#}) axis={axis} period={pd.PeriodMs}ms phase={pd.PhaseMs}ms");
            }
            return lines;
        }

        /// <summary>
        /// Local debug teleport beside a pendulum. The two candidate spots are 1.75 m to either
        /// side, across the swing axis.
        /// </summary>
        internal string PendulumGoto(int index)
        {
            Player p = Player.m_localPlayer;
            if (p == null || _layout == null || index < 0 || index >= _layout.Pendulums.Count)
                return $"No such pendulum. See riftdn trap list (0..{PendulumCount - 1}).";
            PendulumDef pd = _layout.Pendulums[index];
            float x = pd.XDm / 10f - _layout.OriginX;
            float z = pd.ZDm / 10f - _layout.OriginZ;
            // Candidate stand spots 1.75 m to either side across the swing axis; take
            // the first one inside the pendulum's room (or the first when the room is unknown).
            Vector2[] candidates = (pd.SwingDir & 1) == 1
                ? new[] { new Vector2(x, z - 1.75f), new Vector2(x, z + 1.75f) }
                : new[] { new Vector2(x - 1.75f, z), new Vector2(x + 1.75f, z) };
            // The room can be unknown; in that case the first candidate is used unchecked.
            _roomById.TryGetValue(pd.Room, out DungeonRoom room);
            Vector2 pos = candidates[0];
            for (int ci = 0; ci < candidates.Length; ci++)
            {
                if (room == null || room.Contains(candidates[ci].x, candidates[ci].y))
                {
                    pos = candidates[ci];
                    break;
                }
            }
            ArenaRespawnInvulnerability.PlaceAt(p, transform.position +
                new Vector3(pos.x, DungeonFloorStack.BaseY(_floor) + 1.0f, pos.y));
            _builder.TrapSetOf(_floor)?.ResetMotion();
            return $"moved next to pendulum #{index} ({pd.Id}).";
        }

        // --- Platform traps (sinking + moving) --------------

        internal int PlatformCount => _layout != null ? _layout.Platforms.Count : 0;

        // Index -1 = not sinking. The list is host-owned and ordered by index.
        private int SinkIndexOf(int platIndex)
        {
            // Linear search; the list holds only platforms that are currently sinking.
            for (int i = 0; i < _sink.Count; i++) if (_sink[i].Key == platIndex) return i;
            return -1;
        }

        // Host recovery: reload the sink list, dropping entries for platforms this
        // layout does not have.
        private void RestoreTraps(ZDO zdo)
        {
            // Reloads the sink list from the ZDO string. ClearTraps has already emptied _sink
            // during ResetHostState.
            DungeonTrapRules.TryDecodeSink(zdo.GetString("Rift_DnSink", ""), _sink);
            // Entries for platform indexes this layout does not have are dropped, so later lookups
            // stay in range.
            _sink.RemoveAll(kv => kv.Key >= _layout.Platforms.Count);
        }

        /// <summary>
        /// Platform bounds are in metres, with no decimetre scaling. For example, X0 4, X1 8 and
        /// OriginX 2 give a centre 4 m along X at the floor base.
        /// </summary>
        private Vector3 PlatformCenterWorld(PlatformDef p) => transform.position +
            new Vector3((p.X0 + p.X1) / 2f - _layout.OriginX, DungeonFloorStack.BaseY(_floor),
                (p.Z0 + p.Z1) / 2f - _layout.OriginZ);

        /// <summary>
        /// Only sinking platforms qualify, and a platform already in the sink list is rejected as
        /// busy until TrapsHostTick removes it.
        /// </summary>
        internal void HandlePlatStep(long playerId, int platIndex, int floor)
        {
            if (!IsHost || _rooms.Count == 0 || _layout == null) return;
            bool floorOk = floor == _floor;
            PlatformDef pd = floorOk && platIndex >= 0 && platIndex < _layout.Platforms.Count
                ? _layout.Platforms[platIndex] : null;
            int trapRoom = pd != null && _roomById.TryGetValue(pd.Room, out DungeonRoom tr) ? tr.Index : -1;
            int reported = _reports.TryGetValue(playerId, out Report r) ? r.Room : -1;
            PlatStepVerdict v = DungeonTrapRules.PlatStepDecision(floorOk,
                pd != null && pd.Kind == PlatformKind.Sinking, reported, trapRoom, SinkIndexOf(platIndex) < 0);
            if (v != PlatStepVerdict.Accept)
            {
                // Busy rejections are not logged, so repeated steps on a platform that is already
                // sinking add no log lines.
                if (DungeonTrapSet.Log && v != PlatStepVerdict.Busy) Plugin.Log.LogInfo(
                    $"[Rift][던전] platstep 거부({v}): player={playerId} 발판={platIndex} 층={floor + 1} 보고 방={RoomName(reported)} 발판 방={RoomName(trapRoom)}");
                return;
            }
            BeginSink(platIndex, pd);
        }

        private void BeginSink(int platIndex, PlatformDef p)
        {
            // The start time is server milliseconds, so every client can work out how far the
            // platform has sunk from the same value.
            _sink.Add(new KeyValuePair<int, long>(platIndex, NowMs()));
            _sink.Sort((a, b) => a.Key.CompareTo(b.Key)); // stable list -> stable string -> no churn writes
            // Written at once rather than waiting for HostSync, so clients see the sink start
            // without a tick of delay.
            WriteSink();
            if (DungeonTrapSet.Log) Plugin.Log.LogInfo(
                $"[Rift][던전] 침강 시작: 발판 #{platIndex} {p.Id} (이벤트 13 송신)");
            // Event 13 announces the sink start at the platform's centre.
            _builder.SendDungeonEvt(13, platIndex, PlatformCenterWorld(p), 0f);
        }

        // The host writes the whole list and reads it back on other clients via ZDO
        // update, so host handover mid-cycle just restores from the same list.
        private void WriteSink()
        {
            // Skips writing when the encoded string already matches the ZDO, and takes ownership
            // before writing.
            ZDO zdo = _builder.ArenaZdo;
            if (zdo == null) return;
            string s = DungeonTrapRules.EncodeSink(_sink);
            if (zdo.GetString("Rift_DnSink", "") == s) return;
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set("Rift_DnSink", s);
        }

        // Drops finished sink entries (and ones stamped more than a second ahead)
        // and announces each platform's return.
        private void TrapsHostTick()
        {
            // Iterates backwards so RemoveAt does not shift entries still to be visited.
            if (_sink.Count == 0 || _layout == null) return;
            long now = NowMs();
            long total = DungeonTrapRules.SinkTotalMs(_layout.TrapTuning);
            for (int i = _sink.Count - 1; i >= 0; i--)
            {
                KeyValuePair<int, long> kv = _sink[i];
                // An entry is kept while its start is no more than 1 s in the future and less than
                // the total sink time has passed. For a total of 5000 ms from start 10000, it
                // stays until 14999 and goes at 15000.
                if (now + 1000L >= kv.Value && now - kv.Value < total) continue;
                _sink.RemoveAt(i);
                // Event 14 announces that the platform is back. The shortened list reaches the ZDO
                // in the HostSync that called this.
                if (kv.Key >= 0 && kv.Key < _layout.Platforms.Count)
                    _builder.SendDungeonEvt(14, kv.Key, PlatformCenterWorld(_layout.Platforms[kv.Key]), 0f);
            }
        }

        // Test command: code 2 rewrites the trap epoch, code 1 forces a sinking
        // platform down through the real sink path.
        internal void HandleTrapSet(int platIndex, int floor, int code)
        {
            // Test command gated by host, door plan, layout and floor; the action code is compared
            // with DungeonTrapRules constants.
            if (!IsHost || _rooms.Count == 0 || _layout == null || floor != _floor) return;
            if (code == DungeonTrapRules.TrapSetEpoch)
            {
                ZDO zdo = _builder.ArenaZdo;
                // The epoch is rewritten only when the ZDO already carries this floor's tag, so it
                // cannot land on another floor's state.
                if (zdo == null || zdo.GetLong("Rift_DnStateTag", 0L) != ExpectedTag())
                {
                    Plugin.Log.LogWarning("[Rift][던전] 에포크 재기록 무시: 아레나 ZDO 없음 또는 상태 태그 불일치");
                    return;
                }
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set("Rift_DnTrapEpoch", NowMs());
                Plugin.Log.LogInfo("[Rift][던전] 시험 명령: 함정 에포크 재기록(움직이는 발판 위상이 한꺼번에 0으로 점프)");
                return;
            }
            if (code != DungeonTrapRules.TrapSetSink)
            {
                Plugin.Log.LogWarning($"[Rift][던전] trapset 무시: 알 수 없는 동작 코드 {code}");
                return;
            }
            PlatformDef pd = platIndex >= 0 && platIndex < _layout.Platforms.Count ? _layout.Platforms[platIndex] : null;
            if (pd == null || pd.Kind != PlatformKind.Sinking)
            {
                Plugin.Log.LogWarning($"[Rift][던전] 침강 강제 무시: 발판 #{platIndex}는 없거나 sinking이 아님");
                return;
            }
            // Goes through BeginSink like a real step, and does nothing for a platform that is
            // already sinking.
            if (SinkIndexOf(platIndex) < 0) BeginSink(platIndex, pd);
        }

        // Number of trap defs active for the given lever state.
        private int ActiveTrapCount(bool leverPulled)
        {
            // Counts trap defs whose phase is active for the given lever state.
            int n = 0;
            foreach (TrapDef d in _layout.TrapDefs)
                if (DungeonTrapRules.IsActive(d.Phase, leverPulled)) n++;
            return n;
        }

        // Host side of a lever toggle: forgets the pit rehit times and the sink list.
        private void TrapsOnLever(bool pulled)
        {
            // The log shows the active trap count before and after by evaluating both lever
            // states.
            if (_layout == null) return;
            _pitLast.Clear();
            _sink.Clear();
            Plugin.Log.LogInfo(
                $"[Rift][던전] 레버: 함정 재무장 slot={SlotIndex} 층={_floor + 1} 활성 함정 {ActiveTrapCount(!pulled)} -> {ActiveTrapCount(pulled)} / 전체 {_layout.TrapDefs.Count}, 교체 방={SwapRoomText()}");
        }

        internal List<string> PlatformListLines(string roomId)
        {
            List<string> lines = new List<string>();
            if (_layout == null) return lines;
            for (int i = 0; i < _layout.Platforms.Count; i++)
            {
                PlatformDef p = _layout.Platforms[i];
                if (roomId.Length > 0 && !string.Equals(p.Room, roomId, StringComparison.OrdinalIgnoreCase))
                    continue;
                Vector3 c = PlatformCenterWorld(p);
                // Only moving platforms get path, speed, pause and phase details.
                string extra = p.Kind == PlatformKind.Moving
                    ? $" path={TrapDir.Name(p.PathDir)}{p.Travel}m {p.SpeedCmps}cm/s pause={p.PauseMs}ms phase={p.PhaseMs}ms"
                    : "";
                lines.Add($"  plat #{i} {p.Id} room={p.Room} {p.Kind} center=({c.x:0.#},{c.y:0.#},{c.z:0.#}) size={p.X1 - p.X0}x{p.Z1 - p.Z0}{extra}");
            }
            return lines;
        }

        internal List<string> PlatformStatusLines()
        {
            List<string> lines = new List<string>();
            int fixedN = 0, sinkN = 0, moveN = 0;
            foreach (PlatformDef p in _layout.Platforms)
            {
                if (p.Kind == PlatformKind.Sinking) sinkN++;
                else if (p.Kind == PlatformKind.Moving) moveN++;
                else fixedN++;
            }
            ZDO zdo = _builder.ArenaZdo;
            // Reads ZDO values as clients see them; the sink list and the lever count only when
            // the floor tag matches.
            bool stateOk = zdo != null && zdo.GetLong("Rift_DnStateTag", 0L) == ExpectedTag();
            long epoch = zdo != null ? zdo.GetLong("Rift_DnTrapEpoch", 0L) : 0L;
            long now = NowMs();
            List<KeyValuePair<int, long>> sinks = new List<KeyValuePair<int, long>>();
            if (stateOk) DungeonTrapRules.TryDecodeSink(zdo.GetString("Rift_DnSink", ""), sinks);
            StringBuilder list = new StringBuilder();
            foreach (KeyValuePair<int, long> kv in sinks)
                list.Append(list.Length > 0 ? ", " : "").Append('#').Append(kv.Key).Append(" +").Append(now - kv.Value).Append("ms");
            int leverVal = stateOk ? zdo.GetInt("Rift_DnLever", 0) : 0;
            bool leverPulled = leverVal != 0;
            int before = 0, after = 0, both = 0;
            foreach (TrapDef d in _layout.TrapDefs)
            {
                // Phase strings other than "before" and "after" are counted as both.
                if (d.Phase == "before") before++;
                else if (d.Phase == "after") after++;
                else both++;
            }
            DungeonTrapSet set = _builder.TrapSetOf(_floor);
            string epochText = stateOk && epoch > 0 ? $"{epoch} (elapsed {(now - epoch) / 1000.0:0.#}s)" : "none (moving platforms rest at phase 0)";
            lines.Add($"platforms: fixed={fixedN} sinking={sinkN} moving={moveN} | epoch={epochText} | sink list: {(list.Length > 0 ? list.ToString() : "empty")}{(IsHost ? $" (host list size={_sink.Count})" : "")}");
            lines.Add($"lever={leverVal} (LeverPulled={leverPulled}) trap defs: before={before} after={after} both={both} active now={ActiveTrapCount(leverPulled)} client active={(set != null ? set.ActiveDefCount.ToString() : "-")} swap rooms={SwapRoomText()}");
            return lines;
        }

        // --- Host sync through the arena ZDO ----

        internal static double ServerSeconds()
        {
            // ZNet server time when the network exists, else local Unity time; all millisecond
            // stamps in the ZDO come from here.
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
        }

        private static long NowMs()
        {
            // Truncates to whole milliseconds; 12.3456 s becomes 12345.
            return (long)(ServerSeconds() * 1000.0);
        }

        private ZoneRuntime ZoneOfRoomId(string roomId)
        {
            // Unknown room IDs yield a default zone, so door mask computation still gets a value.
            return _roomById.TryGetValue(roomId, out DungeonRoom r) ? r.Zone : default(ZoneRuntime);
        }

        private void BuildSyncLookups()
        {
            _roomById.Clear();
            // Rebuilt for each door-plan layout. The door table is reallocated so doors of an
            // older layout cannot linger under their bits.
            foreach (DungeonRoom r in _rooms) _roomById[r.Id] = r;
            _doorByBit = new DoorDef[128];
            if (_layout == null) return;
            foreach (DoorDef d in _layout.Doors)
                if (d.Bit >= 0 && d.Bit < _doorByBit.Length) _doorByBit[d.Bit] = d;
            // The delegate is created once and then reused; HostSync waits until it exists.
            if (_zoneOf == null) _zoneOf = ZoneOfRoomId;
        }

        private void ClearSync()
        {
            // Sets every door back to automatic and clears the written baseline, the lever and
            // portal, and all host trap timers.
            for (int i = 0; i < _manual.Length; i++) _manual[i] = -1;
            _wValid = false;
            ClearLever();
            ClearTraps();
        }

        /// <summary>
        /// Tag derived from the layout and floor. ZDO keys are trusted only while the stored tag
        /// equals this value.
        /// </summary>
        private long ExpectedTag() => DungeonSyncCodec.FloorTag(_layout, _floor);

        // Host recovery: read zdo flags left by the previous host and restore state.
        // Tag mismatch = old floor's stale state or initial-value leftovers -> all
        // stays at Idle.
        private void RestoreFromZdo()
        {
            ZDO zdo = _builder.ArenaZdo;
            if (zdo == null || _layout == null || _rooms.Count == 0) return;
            long zdoTag = zdo.GetLong("Rift_DnStateTag", 0L);
            // A mismatch means the ZDO holds another floor's state or initial values, so zones
            // stay idle and the next HostSync writes a fresh tag.
            if (zdoTag != ExpectedTag()) return;

            // Last-known flag per room: restore the full state (InProgress restores
            // as Active + lock, Cleared as Cleared + open).
            long states = zdo.GetLong("Rift_RoomState", 0L);
            // Only gate rooms have a code in the packed state; FirstEntryAt is set to local now
            // because the original entry time is not stored.
            int restored = 0;
            foreach (DungeonRoom r in _rooms)
            {
                if (r.GateOrdinal < 0) continue;
                DungeonSyncCodec.ZoneFromZdo(true, states, r.GateOrdinal, out RoomState st, out bool locked);
                r.Zone = new ZoneRuntime { State = st, Locked = locked, FirstEntryAt = Time.timeAsDouble };
                if (st != RoomState.Idle) restored++;
            }

            // A nonzero start in milliseconds restores the countdown as started, converted back to
            // server seconds.
            long entryMs = zdo.GetLong("Rift_DnEntryAt", 0L);
            if (entryMs > 0L)
            {
                _entry.Started = true;
                _entry.StartedAt = entryMs / 1000.0;
            }

            // Latched doors: difference against initial = restore. Lever doors are
            // skipped (they are computed every tick and would overwrite).
            long m0 = zdo.GetLong("Rift_DoorMask0", 0L);
            long m1 = zdo.GetLong("Rift_DoorMask1", 0L);
            int latched = 0;
            foreach (DoorDef d in _layout.Doors)
            {
                // Doors without a bit, lever doors and non-latched kinds are skipped; only latched
                // doors whose bit differs from their initial state become manual overrides.
                if (d.Bit < 0 || d.Kind == DoorKind.LeverDoor || !DungeonSyncCodec.IsLatchedKind(d.Kind)) continue;
                bool open = DungeonSyncCodec.GetBit(m0, m1, d.Bit);
                if (open == d.InitialOpen) continue;
                _manual[d.Bit] = (sbyte)(open ? 1 : 0);
                latched++;
            }
            RestoreLever(zdo);
            RestoreTraps(zdo);
            Plugin.Log.LogInfo(
                $"[Rift][던전] 호스트 복구: ZDO에서 레버={_lever} 포탈={_portal}, 방 상태 {restored}개(Idle 아님)/입구 시작={entryMs > 0L}/래치 문 {latched}개를 되살림 (slot={SlotIndex} 층={_floor + 1})");
        }

        // Host sync write. Batch updates: one zdo write per change (no per-tick writes when
        // nothing changed).
        private void HostSync()
        {
            ZDO zdo = _builder.ArenaZdo;
            // Needs the ZDO, a layout, door-plan rooms and the zone lookup; otherwise nothing is
            // computed or written.
            if (zdo == null || _layout == null || _rooms.Count == 0 || _zoneOf == null) return;
            TrapsHostTick(); // expire finished sinks before the sink list is written

            long tag = ExpectedTag();
            // ComputeMasks turns door kinds, zone states, the entry-opened flag, manual overrides
            // and the effective lever into two 64-bit open masks.
            DungeonSyncCodec.ComputeMasks(_layout.Doors, _zoneOf, _entry.Opened, _manual,
                out long m0, out long m1, LeverEffective);
            long state = 0L;
            // Each gate room's zone state and lock flag are packed as a code at its gate ordinal.
            foreach (DungeonRoom r in _rooms)
                if (r.GateOrdinal >= 0)
                    state = DungeonSyncCodec.SetCode(state, r.GateOrdinal,
                        DungeonSyncCodec.ZoneCode(r.Zone.State, r.Zone.Locked));
            // 0 means the countdown has not started, matching the ZDO default.
            long entryMs = _entry.Started ? (long)Math.Round(_entry.StartedAt * 1000.0) : 0L;

            // The new values are stored as the baseline whether or not anything is written below,
            // so the next tick diffs against this one.
            if (_wValid) EmitChangeEvents(m0, m1, state, entryMs);
            _wValid = true;
            _wDoorMask0 = m0;
            _wDoorMask1 = m1;
            _wState = state;
            _wEntry = entryMs;
            _wLever = _lever;
            _wPortal = _portal;

            // Each key is compared with its current ZDO value, so only real differences lead to a
            // write.
            bool tagDirty = zdo.GetLong("Rift_DnStateTag", 0L) != tag;
            bool m0Dirty = zdo.GetLong("Rift_DoorMask0", 0L) != m0;
            bool m1Dirty = zdo.GetLong("Rift_DoorMask1", 0L) != m1;
            bool stateDirty = zdo.GetLong("Rift_RoomState", 0L) != state;
            bool entryDirty = zdo.GetLong("Rift_DnEntryAt", 0L) != entryMs;
            bool leverDirty = zdo.GetInt("Rift_DnLever", 0) != _lever;
            bool portalDirty = zdo.GetInt("Rift_DnPortal", 0) != _portal;
            string sinkStr = DungeonTrapRules.EncodeSink(_sink);
            bool sinkDirty = zdo.GetString("Rift_DnSink", "") != sinkStr;
            // A current floor without a trap epoch gets one; a floor reset always
            // starts a fresh one.
            bool epochDirty = !tagDirty && zdo.GetLong("Rift_DnTrapEpoch", 0L) == 0L;
            // When nothing differs, the method returns without taking ownership or writing.
            if (!(tagDirty || m0Dirty || m1Dirty || stateDirty || entryDirty || leverDirty || portalDirty || sinkDirty || epochDirty)) return;
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            // A new tag rewrites every key, including a fresh trap epoch, so no value from the old
            // floor survives under the new tag.
            if (tagDirty)
            {
                zdo.Set("Rift_DnStateTag", tag);
                Plugin.Log.LogInfo(
                    $"[Rift][던전] 층 상태 초기화 기록: slot={SlotIndex} 층={_floor + 1} tag={tag:x} 문 비트 {CountBits()}개 mask0={m0:x} (옛 값은 태그로 무효)");
            }
            if (m0Dirty || tagDirty) zdo.Set("Rift_DoorMask0", m0);
            if (m1Dirty || tagDirty) zdo.Set("Rift_DoorMask1", m1);
            if (stateDirty || tagDirty) zdo.Set("Rift_RoomState", state);
            if (entryDirty || tagDirty) zdo.Set("Rift_DnEntryAt", entryMs);
            if (leverDirty || tagDirty) zdo.Set("Rift_DnLever", _lever);
            if (portalDirty || tagDirty) zdo.Set("Rift_DnPortal", _portal);
            if (sinkDirty || tagDirty) zdo.Set("Rift_DnSink", sinkStr);
            if (epochDirty || tagDirty) zdo.Set("Rift_DnTrapEpoch", NowMs());
        }

        /// <summary>
        /// Counts doors that own a state bit, for logs and diagnostics.
        /// </summary>
        private int CountBits()
        {
            int n = 0;
            foreach (DoorDef d in _layout.Doors) if (d.Bit >= 0) n++;
            return n;
        }

        private Vector3 DoorWorldPos(DoorDef d)
        {
            // Door coordinates X2 and Z2 are doubled values: X2 25 means 12.5. The point is 1 m
            // above the floor base.
            return transform.position + new Vector3(
                d.X2 / 2f - _layout.OriginX, DungeonFloorStack.BaseY(_floor) + 1.0f, d.Z2 / 2f - _layout.OriginZ);
        }

        private Vector3 RoomWorldCenter(DungeonRoom r)
        {
            // Room bounds are used as they are, with no origin shift, and the point is 1 m above
            // the floor base.
            return transform.position + new Vector3(
                (r.MinX + r.MaxX) / 2f, DungeonFloorStack.BaseY(_floor) + 1.0f, (r.MinZ + r.MaxZ) / 2f);
        }

        private void EmitChangeEvents(long m0, long m1, long state, long entryAt)
        {
            // XOR with the last written masks leaves exactly the bits that changed this tick.
            long toggled0 = m0 ^ _wDoorMask0;
            long toggled1 = m1 ^ _wDoorMask1;
            if (toggled0 != 0L || toggled1 != 0L)
            {
                for (int bit = 0; bit < 128; bit++)
                {
                    DoorDef d = _doorByBit[bit];
                    if (d == null || !DungeonSyncCodec.GetBit(toggled0, toggled1, bit)) continue;
                    bool open = DungeonSyncCodec.GetBit(m0, m1, bit);
                    Plugin.Log.LogInfo(
                        $"[Rift][던전] 문 {(open ? "열림" : "닫힘")}: {d.Key} ({d.Kind}) bit={bit}");
                    // Event 1 for opening and 2 for closing, with the door Id and its position.
                    _builder.SendDungeonEvt(open ? 1 : 2, d.Id, DoorWorldPos(d), 0f);
                }
            }
            if (state != _wState)
            {
                foreach (DungeonRoom r in _rooms)
                {
                    if (r.GateOrdinal < 0) continue;
                    int before = DungeonSyncCodec.CodeAt(_wState, r.GateOrdinal);
                    int after = DungeonSyncCodec.CodeAt(state, r.GateOrdinal);
                    if (before == after) continue;
                    // Only new zone codes 3, 2 and 0 produce events (3, 4 and 9); any other code
                    // change is not announced.
                    int kind = after == 3 ? 3 :
                               after == 2 ? 4 :
                               after == 0 ? 9 : 0;
                    if (kind != 0) _builder.SendDungeonEvt(kind, r.Index, RoomWorldCenter(r), 0f);
                }
            }
            // Event 8 fires once, when the entry start goes from unset to set, and carries the
            // hold duration in seconds.
            if (_wEntry == 0L && entryAt != 0L && _entryRoom >= 0)
                _builder.SendDungeonEvt(8, 0, RoomWorldCenter(_rooms[_entryRoom]),
                    (float)EntryHoldSeconds);
            // Lever and portal events run last, with the _w copies still holding the previous
            // tick's values.
            EmitLeverEvents();
        }

        // Gathering rule: when a zone locks, members still on the entry side of it
        // (judged by their reported or last room) are pulled to its inner entrance.
        private void PullAheadMembers(DungeonRoom room)
        {
            // Rooms reachable from the entry room without passing the locked room count as being
            // in front of the zone.
            if (_entryRoom < 0 || _graph == null) return;
            bool[] allowed = _graph.ReachableAvoiding(_entryRoom, room.Index);
            Vector3 target = InnerEntrance(room);
            foreach (KeyValuePair<long, Report> kv in _reports)
            {
                Report r = kv.Value;
                if (r.Room == -2 || r.Room == room.Index) continue;
                // Players outside any room are judged by their last room, and those with no room
                // history at all are pulled too.
                int roomForPath = r.Room >= 0 ? r.Room : r.LastRoom;
                if (roomForPath >= 0 && !allowed[roomForPath]) continue; // already past: stay
                Plugin.Log.LogInfo(
                    $"[Rift][던전] 구역 잠금 앞 구간 멤버 이동 지시: {RoomName(room.Index)} player={kv.Key} 위치={RoomName(r.Room)}(마지막 방 {RoomName(r.LastRoom)})");
                // Event 10 carries the packed player ID and the target position.
                _builder.SendDungeonEvt(10,
                    DungeonSyncCodec.PackPlayerId(kv.Key), target, 1f);
            }
        }

        // Where to pull members: just inside a corridor door of the room (the "in"
        // role door first); falls back to the room center.
        private Vector3 InnerEntrance(DungeonRoom room)
        {
            // Prefers a corridor door with role "in", otherwise the first corridor door; doors
            // without a corridor are not candidates.
            DoorDef innerDoor = null;
            foreach (int id in room.DoorIds)
            {
                DoorDef d = _layout.Doors[id];
                if (d.CorridorId.Length == 0) continue; // entry_hold: not a side door
                if (d.Role == "in") { innerDoor = d; break; }
                if (innerDoor == null) innerDoor = d;
            }
            float y = DungeonFloorStack.BaseY(_floor) + 1.5f;
            if (innerDoor == null)
                return transform.position + new Vector3(
                    (room.MinX + room.MaxX) / 2f, y, (room.MinZ + room.MaxZ) / 2f);
            // Steps 2 m against the door's outward vector. For example, a door at X2 40 (20 m)
            // facing +X with origin 0 gives 18 m.
            DungeonSyncCodec.OutwardVector(innerDoor.Dir, out float ox, out float oz);
            float wx = innerDoor.X2 / 2f - _layout.OriginX - ox * InnerEntranceDepth;
            float wz = innerDoor.Z2 / 2f - _layout.OriginZ - oz * InnerEntranceDepth;
            return transform.position + new Vector3(wx, y, wz);
        }

        internal bool TryFindDoor(string token, out DoorDef door)
        {
            door = null;
            if (_layout == null) return false;
            // A numeric token is always taken as a door index, even if some door's key is that
            // same text.
            if (int.TryParse(token, out int id))
            {
                if (id >= 0 && id < _layout.Doors.Count) door = _layout.Doors[id];
                return door != null;
            }
            foreach (DoorDef d in _layout.Doors)
                if (string.Equals(d.Key, token, StringComparison.OrdinalIgnoreCase))
                {
                    door = d;
                    return true;
                }
            return false;
        }

        // Test command: host-only manual flag for latched doors (the zone state machine
        // still has priority). mode: 0 forces closed, 1 forces open, 2 returns control
        // to automatic.
        internal void HandleDoorSet(int doorId, int floor, int mode)
        {
            // Test command. Modes other than 1 (open) and 2 (automatic) force the door closed;
            // HostSync picks up the flag on its next run.
            if (!IsHost || _rooms.Count == 0 || floor != _floor) return;
            if (doorId < 0 || doorId >= _layout.Doors.Count)
            {
                Plugin.Log.LogWarning($"[Rift][던전] 문 시험 명령 무시: 문 번호 범위 밖 {doorId}");
                return;
            }
            DoorDef d = _layout.Doors[doorId];
            // Doors without a state bit cannot be overridden, because the masks have no place for
            // them.
            if (d.Bit < 0)
            {
                Plugin.Log.LogWarning($"[Rift][던전] 문 시험 명령 무시: {d.Key}({d.Kind})는 상태 비트가 없는 문(항상 열림/봉인)");
                return;
            }
            _manual[d.Bit] = mode == 2 ? (sbyte)-1 : mode == 1 ? (sbyte)1 : (sbyte)0;
            Plugin.Log.LogInfo(
                $"[Rift][던전] 문 시험 명령: {d.Key}({d.Kind}) bit={d.Bit} -> {(mode == 2 ? "자동" : mode == 1 ? "열림 강제" : "닫힘 강제")}");
        }

        internal List<string> DoorStatusLines()
        {
            List<string> lines = new List<string>();
            if (_layout == null || _layout.Doors.Count == 0)
            {
                lines.Add("no door plan on this client (fixed/fallback layout, or floor not built yet)");
                return lines;
            }
            ZDO zdo = _builder.ArenaZdo;
            long tag = ExpectedTag();
            long zdoTag = zdo != null ? zdo.GetLong("Rift_DnStateTag", 0L) : 0L;
            // A mismatched tag means the masks are not this floor's, and DoorOpenFromZdo receives
            // that flag.
            bool tagOk = zdo != null && zdoTag == tag;
            long m0 = zdo != null ? zdo.GetLong("Rift_DoorMask0", 0L) : 0L;
            long m1 = zdo != null ? zdo.GetLong("Rift_DoorMask1", 0L) : 0L;
            long entryAt = zdo != null ? zdo.GetLong("Rift_DnEntryAt", 0L) : 0L;
            lines.Add(
                $"slot={SlotIndex} floor={_floor + 1} host={IsHost} doors={_layout.Doors.Count} bitDoors={CountBits()} zdo={(zdo != null ? "ok" : "none")} tag={(tagOk ? "match" : "MISMATCH(initial values)")} (zdo {zdoTag:x} / expect {tag:x})");
            lines.Add(
                $"zdo mask0={m0:x16} mask1={m1:x16} roomState={(zdo != null ? zdo.GetLong("Rift_RoomState", 0L) : 0L):x} entryAt={entryAt} entryRemaining={DungeonSyncCodec.EntryRemaining(entryAt, NowMs(), EntryHoldSeconds):0.#}s portal={(zdo != null ? zdo.GetInt("Rift_DnPortal", 0) : 0)} lever={(zdo != null ? zdo.GetInt("Rift_DnLever", 0) : 0)}");

            DungeonDoorSet doorSet = _builder.DoorSetOf(_floor);
            foreach (DoorDef d in _layout.Doors)
            {
                // Doors of kind Open are left out of the listing.
                if (d.Kind == DoorKind.Open) continue; // nothing changes (report noise)
                string zdoState = d.Bit < 0 ? "-" :
                    (DungeonSyncCodec.DoorOpenFromZdo(d, tagOk, m0, m1) ? "open" : "closed");
                // Compares the ZDO view with what the local door set shows and whether its
                // collider is on; -1 means no door set exists.
                int visual = doorSet != null ? doorSet.VisualState(d.Id) : -1;
                string manual = IsHost && d.Bit >= 0 && _manual[d.Bit] >= 0
                    ? (_manual[d.Bit] == 1 ? " manual=open" : " manual=closed") : "";
                lines.Add(
                    $"  #{d.Id} {d.Key} {d.Kind} bit={d.Bit} zdo={zdoState} view={(visual < 0 ? "none" : visual == 1 ? "open" : "closed")} collider={(doorSet != null && doorSet.ColliderOn(d.Id) ? "on" : "off")}{manual}");
            }
            return lines;
        }

        // --- Pit traps: listing and goto ----

        internal int CutCount => _layout != null ? _layout.FloorCuts.Count : 0;

        private Vector3 CutCenterWorld(FloorCutDef c) => transform.position +
            new Vector3((c.X0 + c.X1) / 2f - _layout.OriginX, DungeonFloorStack.BaseY(_floor),
                (c.Z0 + c.Z1) / 2f - _layout.OriginZ);

        // Forgets the host-side trap timers and the sink list.
        private void ClearTraps()
        {
            // Clears every host trap table; the ZDO sink string changes only on the next HostSync.
            _pitLast.Clear();
            _sink.Clear();
            _pendLast.Clear();
            _arrowLast.Clear();
            _arrowVolley.Clear();
        }

        /// <summary>
        /// Pit hit request. It must pass floor, room, rehit and seen checks, and a host check that
        /// the player's position lies in the cut volume.
        /// </summary>
        internal void HandlePitHit(long playerId, int cutIndex, int floor, bool test)
        {
            if (!IsHost || _rooms.Count == 0 || _layout == null) return;
            bool floorOk = floor == _floor;
            FloorCutDef cut = floorOk && cutIndex >= 0 && cutIndex < _layout.FloorCuts.Count
                ? _layout.FloorCuts[cutIndex] : null;
            int trapRoom = cut != null && _roomById.TryGetValue(cut.Room, out DungeonRoom tr) ? tr.Index : -1;
            bool have = _reports.TryGetValue(playerId, out Report r);
            int reported = have ? r.Room : -1;
            TrapTuning tn = _layout.TrapTuning;
            long now = NowMs();
            bool allowed = DungeonTrapRules.RehitAllowed(
                _pitLast.TryGetValue(playerId, out long pl) ? pl : -1L, now, tn.PitRehitMs);
            Player seen = test ? null : FindPlayer(playerId);
            // Test requests have no seen player, so the volume check is false for them.
            bool inVolume = seen != null && cut != null && InPitVolume(cut, seen.transform.position);

            PitHitVerdict v = DungeonTrapRules.PitHitDecision(floorOk, reported, trapRoom,
                allowed, seen != null, inVolume);
            if (v != PitHitVerdict.Accept)
            {
                if (DungeonTrapSet.Log) Plugin.Log.LogInfo(
                    $"[Rift][던전] pithit 거부({v}): player={playerId} cut={cutIndex} 층={floor + 1} 보고 방={RoomName(reported)} cut 방={RoomName(trapRoom)}{(test ? " (시험)" : "")}");
                return;
            }
            // Lock only after an accepted hit.
            _pitLast[playerId] = now;
            // Fall point: the player's own spot clamped into the cut, or the cut's
            // centre at its bottom when the player is not seen.
            Vector3 fallPoint = seen != null ? ClampIntoCutWorld(cut, seen.transform.position) :
                transform.position + new Vector3((cut.X0 + cut.X1) / 2f - _layout.OriginX,
                    DungeonFloorStack.BaseY(_floor) - cut.Depth,
                    (cut.Z0 + cut.Z1) / 2f - _layout.OriginZ);
            // Event 12 below carries the packed player ID, the fall point and the damage fraction.
            float frac = DungeonTrapRules.DamageFractionFromPct(tn.PitDamagePct);
            if (DungeonTrapSet.Log) Plugin.Log.LogInfo(
                $"[Rift][던전] pithit 통과: player={playerId} cut={cutIndex} 피해 {frac:0.##} (이벤트 12 송신){(test ? " (시험)" : "")}");
            _builder.SendDungeonEvt(12, DungeonSyncCodec.PackPlayerId(playerId), fallPoint, frac);
        }

        private Vector3 ClampIntoCutWorld(FloorCutDef cut, Vector3 world)
        {
            Vector3 t = transform.position;
            // Clamps the player's XZ into the cut with a 0.5 m margin, keeping the player's own
            // height.
            float x = DungeonTrapRules.ClampIntoCut(world.x - t.x, cut.X0 - _layout.OriginX, cut.X1 - _layout.OriginX, 0.5f);
            float z = DungeonTrapRules.ClampIntoCut(world.z - t.z, cut.Z0 - _layout.OriginZ, cut.Z1 - _layout.OriginZ, 0.5f);
            return new Vector3(t.x + x, world.y, t.z + z);
        }

        private static Player FindPlayer(long playerId)
        {
            // Linear scan of loaded players; returns null when the player is not loaded on the
            // host.
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == playerId) return p;
            return null;
        }

        private bool InPitVolume(FloorCutDef cut, Vector3 world)
        {
            Vector3 d = world - transform.position;
            float ly = d.y - DungeonFloorStack.BaseY(_floor);
            // Offsets are relative to the runner, with height from the floor base, tested against
            // the cut rectangle down to its depth.
            return DungeonTrapRules.PitHitInVolume(d.x, ly, d.z,
                cut.X0 - _layout.OriginX, cut.Z0 - _layout.OriginZ,
                cut.X1 - _layout.OriginX, cut.Z1 - _layout.OriginZ, cut.Depth, 0f);
        }

        /// <summary>
        /// Summary across pits, platforms, pendulums and arrows, with ZDO trap version and tag
        /// status.
        /// </summary>
        internal List<string> TrapStatusLines()
        {
            List<string> lines = new List<string>();
            if (_layout == null)
            {
                lines.Add("no layout on this client (floor not built yet)");
                return lines;
            }
            ZDO zdo = _builder.ArenaZdo;
            long zdoTag = zdo != null ? zdo.GetLong("Rift_DnStateTag", 0L) : 0L;
            long tag = ExpectedTag();
            int ver = zdo != null ? zdo.GetInt("Rift_DungeonTrapVer", 0) : 0;
            DungeonTrapSet set = _builder.TrapSetOf(_floor);
            lines.Add($"slot={SlotIndex} floor={_floor + 1} host={IsHost} cuts={_layout.FloorCuts.Count} platforms={_layout.Platforms.Count} trapDefs={_layout.TrapDefs.Count} trapSet={(set != null ? set.PitCount + " pits" : "none")}");
            lines.Add($"TrapPlanVersion={_layout.TrapPlanVersion} zdo TrapVer={ver} tag={(zdo != null && zdoTag == tag ? "match" : "no zdo or mismatch")} log={DungeonTrapSet.Log} pitDamage={_layout.TrapTuning.PitDamagePct}% rehit={_layout.TrapTuning.PitRehitMs}ms");
            if (IsHost) lines.Add($"host: rehit table size={_pitLast.Count}");
            lines.AddRange(PlatformStatusLines());
            lines.AddRange(PendulumStatusLines());
            lines.AddRange(ArrowStatusLines());
            return lines;
        }

        internal List<string> TrapListLines(string roomId)
        {
            List<string> lines = new List<string>();
            // An empty roomId lists all pits; otherwise the room filter is case-insensitive.
            if (_layout == null || _layout.FloorCuts.Count == 0)
            {
                lines.Add("no pits on this floor");
                return lines;
            }
            for (int i = 0; i < _layout.FloorCuts.Count; i++)
            {
                FloorCutDef c = _layout.FloorCuts[i];
                if (roomId.Length > 0 && !string.Equals(c.Room, roomId, StringComparison.OrdinalIgnoreCase)) continue;
                Vector3 p = CutCenterWorld(c);
                lines.Add(
                    $"  #{i} {c.Id} room={c.Room} center=({p.x:0.#},{p.y:0.#},{p.z:0.#}) size={c.X1 - c.X0}x{c.Z1 - c.Z0} depth={c.Depth} ramp edge={TrapDir.Name(c.RampEdge)} rise={TrapDir.Name(c.RampRise)} width={c.RampWidth}");
            }
            return lines;
        }

        internal string TrapGoto(int cutIndex)
        {
            Player p = Player.m_localPlayer;
            if (p == null || _layout == null || cutIndex < 0 || cutIndex >= _layout.FloorCuts.Count)
                return $"No such pit. See riftdn trap list (0..{CutCount - 1}).";
            FloorCutDef c = _layout.FloorCuts[cutIndex];
            float cx = (c.X0 + c.X1) / 2f - _layout.OriginX, cz = (c.Z0 + c.Z1) / 2f - _layout.OriginZ;
            // Candidate spots 2 m outside each edge of the cut.
            float lowX = c.X0 - _layout.OriginX, highX = c.X1 - _layout.OriginX;
            float lowZ = c.Z0 - _layout.OriginZ, highZ = c.Z1 - _layout.OriginZ;
            // Candidates are 2 m outside the +Z, -X, -Z and +X edges, tried in that order; the
            // first inside the cut's room is used.
            Vector2[] candidates = { new Vector2(cx, highZ + 2f), new Vector2(lowX - 2f, cz), new Vector2(cx, lowZ - 2f), new Vector2(highX + 2f, cz) };
            // Take the first candidate inside the cut's own room (or the first when
            // the room is unknown).
            _roomById.TryGetValue(c.Room, out DungeonRoom pRoom);
            Vector2 spot = candidates[0];
            for (int ci = 0; ci < candidates.Length; ci++)
            {
                if (pRoom == null || pRoom.Contains(candidates[ci].x, candidates[ci].y)) { spot = candidates[ci]; break; }
            }
            ArenaRespawnInvulnerability.PlaceAt(p, transform.position +
                new Vector3(spot.x, DungeonFloorStack.BaseY(_floor) + 1.0f, spot.y));
            return $"moved next to pit #{cutIndex} ({c.Id}).";
        }
    }
}
