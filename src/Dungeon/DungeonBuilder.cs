/*
 * Builds and maintains the geometry of a stacked, multi-floor dungeon on an arena object. Awake
 * first decides where floor 1 comes from. That is either the generator driven by a seed on the
 * arena's networked ZDO or a one-shot handoff, or the fixed resource layout. It waits for that
 * seed or rejects a mismatched one before anything is built. Floors are then built through
 * BuildMissing, the current floor first and the rest one per frame, and unwanted floors are pruned
 * after a delay. Each floor's container, meshes, materials, doors, props, traps and pit volumes
 * live in a FloorState keyed by floor index. The floor index is shared through a ZDO int polled
 * every second, and one RPC delivers dungeon events that are applied locally and re-raised through
 * a static event.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Bootstrap;
using Rift;
using Rift.Arena;
using Rift.Dungeon.Gen;
using Rift.Dungeon.Traps;
using Rift.Session;
using Rift.Util;
using UnityEngine;
using UnityEngine.Rendering;

namespace Rift.Dungeon
{
    /// <summary>
    /// Expects to sit on the arena root next to a ZNetView and an ArenaLifecycleComponent. Each
    /// networking, shape, membership and boundary step checks for these and skips its work when
    /// they are missing.
    /// </summary>
    internal sealed class DungeonBuilder : MonoBehaviour
    {
        /// <summary>
        /// Shared by every builder. Changing them affects only materials created afterwards until
        /// RetintAll pushes the new tones onto existing floors.
        /// </summary>
        internal static float FloorBrightness = DefaultFloorBrightness;
        internal static float WallBrightness = DefaultWallBrightness;
        internal const float DefaultFloorBrightness = 0.08f;
        internal const float DefaultWallBrightness = 0.07f;
        internal const float CeilingDarken = 0.85f;
        /// <summary>
        /// Near-grey tone with blue raised by 10% and capped at 1, for example b = 0.08 gives
        /// (0.08, 0.08, 0.088, 1).
        /// </summary>
        private static Color Tone(float b) => new Color(b, b, Mathf.Min(1f, b * 1.1f), 1f);
        internal static Color FloorTint => Tone(FloorBrightness);
        internal static Color WallTint => Tone(WallBrightness);
        /// <summary>
        /// The ceiling is the wall tone scaled down, for example 0.07 × 0.85 = 0.0595 before the
        /// blue lift.
        /// </summary>
        internal static Color CeilingTint => Tone(WallBrightness * CeilingDarken);

        /// <summary>
        /// Awake adds a builder only after the blocked and missing-layout checks pass, and
        /// OnDestroy removes it. CurrentFloorAt and IsInPit search this list, while RetintAll and
        /// RefreshBoundaryAll use FindObjectsOfType instead.
        /// </summary>
        internal static readonly List<DungeonBuilder> Instances = new List<DungeonBuilder>();

        private static readonly Color LeverAccent = new Color(1f, 0.55f, 0.1f, 1f);
        private static readonly Color BossPortalColor = new Color(0.55f, 0.25f, 1f, 1f);
        private static readonly Color NextPortalColor = new Color(1f, 0.8f, 0.25f, 1f);
        private static readonly Color PitMarkerColor = new Color(0.95f, 0.1f, 0.05f, 1f);
        private static readonly Color PendMarkerColor = new Color(1f, 0.55f, 0.1f, 1f);
        private static readonly Color PendBladeColor = new Color(0.6f, 0.62f, 0.66f, 1f);
        private static readonly Color PitSpikeColor = new Color(0.55f, 0.55f, 0.6f, 1f);
        private static readonly Color ArrowStickColor = new Color(0.4f, 0.25f, 0.12f, 1f);

        // 바닥/벽 타일로 쓰는 돌 피스 프리팹 이름.
        private const string FloorPiece = "stone_floor_2x2";
        /// <summary>
        /// Both piece names are resolved by DungeonTileTemplate.Prepare for every floor build, on
        /// the tile paths and on the mesh path alike.
        /// </summary>
        private const string WallPiece = "stone_wall_4x2";

        // 콜라이더 두께.
        private const float FloorColliderMinThickness = 0.5f;    // 바닥 콜라이더 하단 기준 (타일 아래로도 최소 50cm)
        private const float CeilingColliderThickness = 0.5f;     // 천장도 바닥과 같은 50cm 두께
        private const float WallColliderMinThickness = 1f;       // 벽 콜라이더 최소 두께 1m

        /// <summary>
        /// ZDO int holding the 0-based current floor. Only the ZDO owner writes it (in
        /// SetCurrentFloor), and every builder polls it in SyncFloorFromZdo.
        /// </summary>
        internal const string FloorKey = "Rift_DungeonFloor";
        private const float FloorSyncInterval = 1f;
        /// <summary>
        /// Floors that are no longer wanted survive this long after a build pass before
        /// PruneAfterDelay destroys them.
        /// </summary>
        private const float PruneDelaySeconds = 2f;
        /// <summary>
        /// Compared squared (72 900) against the distance from the arena root. Event positions
        /// farther out are ignored, and ExitMismatched uses the same radius to decide whether the
        /// local player is inside.
        /// </summary>
        private const float EvtMoveMaxRadius = 270f;

        /// <summary>
        /// These three point at the FloorState currently being built. MakeFace, CombineInto and
        /// BuildMesh write through them, so they are only meaningful during BuildFloor, and Cleanup
        /// resets them to null.
        /// </summary>
        private GameObject _container;
        private List<Mesh> _meshes;
        private List<Material> _materials;

        // 층별 라이브 상태. 현재 층과 인접 층만 짓고, _container/_meshes/_materials는
        // 지금 짓고 있는 층을 가리킨다.
        internal int CurrentFloor => _current;
        /// <summary>
        /// True as soon as BuildFloor registers the FloorState, before tiles exist. A template
        /// failure removes the entry again.
        /// </summary>
        internal bool IsFloorBuilt(int floor) => _floors.ContainsKey(floor);

        /// <summary>root(아레나 루트)에 붙은 빌더의 현재 층 — 없으면 0(층1).</summary>
        internal static int CurrentFloorAt(Vector3 root)
        {
            // The first builder whose position lies within 3 m of root (squared distance under 9)
            // wins. With no match the caller gets floor index 0.
            foreach (DungeonBuilder b in Instances)
                if (b != null && (b.transform.position - root).sqrMagnitude < 9f)
                    return b._current;
            return 0;
        }

        /// <summary>
        /// Keyed by 0-based floor index. Entries are added only by BuildFloor and removed by
        /// CleanupFloor and Cleanup.
        /// </summary>
        private readonly Dictionary<int, FloorState> _floors = new Dictionary<int, FloorState>();

        // 시드 기반 생성. 아레나 ZDO에 시드가 실릴 때만 생성기를 돌리고, 아니면 고정 레이아웃으로 폴백한다.
        private GenResult _seeded;                       // 층1 시드 생성 결과(폴백이면 null)
        /// <summary>
        /// Stays -2 when no seed was resolved or the generator returned null, becomes -1 when the
        /// generator fell back, and otherwise holds the generator's attempt number.
        /// </summary>
        internal int GenAttempt { get; private set; } = -2;   // -2=시드 없음, -1=폴백

        // 생성기 버전/계획이 맞지 않으면 지오메트리를 짓지 않고 이벤트 밖으로 밀어낸다.
        private bool _blocked;
        /// <summary>
        /// True while a ZDO exists but no usable seed is known yet, or while the ZDO seed is
        /// present but its generator metadata is not ready. While set, BuildFloor, ApplyShape and
        /// RefreshBoundary do nothing.
        /// </summary>
        private bool _waitSeed;                          // 소유자 시드 대기
        private const float SeedWaitSeconds = 5f;        // 시드가 오지 않을 때 고정 레이아웃 폴백까지의 시간
        /// <summary>
        /// With a 5 s limit and 0.25 s steps, WaitForSeed retries DecideSeed at most 20 times.
        /// </summary>
        private const float SeedWaitStep = 0.25f;
        /// <summary>
        /// ExitMismatched checks every 0.5 s, so this allows 120 checks.
        /// </summary>
        private const float MismatchWaitSeconds = 60f;

        // 층 이벤트(문·함정·레버·포탈) 수신 알림.
        internal static event System.Action<DungeonBuilder, int, int, Vector3, float> DungeonEvent;
        internal ZDO ArenaZdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
        private ZNetView _nview;
        /// <summary>
        /// Together with _zdoSeeded, this lets SyncFloorFromZdo act only when the ZDO value
        /// changes. The first read always counts because _zdoSeeded starts false.
        /// </summary>
        private int _zdoSeen;          // 아레나 ZDO에서 마지막으로 읽은 층
        private bool _zdoSeeded;
        internal int SlotIndex
        {
            get
            {
                ArenaLifecycleComponent life = GetComponent<ArenaLifecycleComponent>();
                // -1 signals that the arena has no lifecycle component.
                return life != null ? life.SlotIndex : -1;
            }
        }

        /// <summary>월드 좌표가 지어진 층의 구덩이 부피 안에 있는지.</summary>
        internal static bool IsInPit(Vector3 world)
        {
            // Pit volumes are stored in each floor container's local space, and containers sit at
            // BaseY(floor). The world point is therefore transformed per floor, so one call checks
            // every built floor of every builder and returns on the first hit.
            foreach (DungeonBuilder b in Instances)
            {
                if (b == null) continue;
                foreach (FloorState fs in b._floors.Values)
                {
                    // Only floors that went through AttachTraps with floor cuts have pits, so
                    // other floors are skipped cheaply.
                    if (fs.Container == null || fs.Pits.Count == 0) continue;
                    Vector3 local = fs.Container.transform.InverseTransformPoint(world);
                    foreach (PitVolume v in fs.Pits)
                        if (DungeonPitGeometry.InVolume(local.x, local.y, local.z, v.X0, v.Z0, v.X1, v.Z1, v.MinY))
                            return true;
                }
            }
            return false;
        }

        /// <summary>층 하나의 런타임 재료 — 컨테이너·메시·재질·문·설치물·함정.</summary>
        private sealed class FloorState
        {
            /// <summary>
            /// Everything DestroyFloor frees. Doors, Props and Traps stay null until attached, and
            /// a non-null value stops the matching Attach method from running twice.
            /// </summary>
            internal GameObject Container;
            internal DungeonDoorSet Doors;
            internal GameObject Props;
            internal DungeonTrapSet Traps;
            internal readonly List<Mesh> Meshes = new List<Mesh>();
            internal readonly List<Material> Materials = new List<Material>();
            /// <summary>
            /// Filled only in AttachTraps, one entry per floor cut.
            /// </summary>
            internal readonly List<PitVolume> Pits = new List<PitVolume>();
        }

        /// <summary>구덩이 부피(층 컨테이너 로컬 좌표).</summary>
        private sealed class PitVolume
        {
            internal float X0;
            internal float Z0;
            internal float X1;
            internal float Z1;
            /// <summary>
            /// Bottom of the pit volume, set to one metre below the cut depth.
            /// </summary>
            internal float MinY;
        }

        /// <summary>
        /// 0-based and always passed through DungeonFloorStack.Clamp before assignment.
        /// </summary>
        private int _current;

        /// <summary>층1 지오메트리용 시드 생성 결과(실패·시드없음이면 null).</summary>
        private DungeonLayout SeededFloor0
            => _seeded != null && DungeonSelection.UseSeeded ? _seeded.Layout : null;

        /// <summary>층 지오메트리 소스 — 층1은 시드 결과가 있으면 그것을, 아니면 리소스 레이아웃을 쓴다.</summary>
        private DungeonLayout LayoutForFloor(int floor)
            => floor == 0 && SeededFloor0 != null ? SeededFloor0 : DungeonLayoutResource.FloorLayout(floor);

        /// <summary>해당 층의 레이아웃.</summary>
        internal DungeonLayout LayoutOf(int floor) => LayoutForFloor(floor);

        /// <summary>
        /// The seed decision must come first, because LayoutForFloor and ApplyShape read _seeded
        /// and _waitSeed. A blocked builder only starts the eviction coroutine, so it never joins
        /// Instances, registers the RPC or builds anything.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            DecideSeed(_nview != null ? _nview.GetZDO() : null, consumeHandoff: true);
            if (_blocked)
            {
                StartCoroutine(ExitMismatched());
                return;
            }
            // While waiting for a seed the layout check is deferred. WaitForSeed repeats it once
            // the wait ends.
            if (!_waitSeed && LayoutForFloor(0) == null)
            {
                Plugin.Log.LogError("[Rift][Dungeon] 레이아웃을 읽지 못해 던전 지오메트리를 만들지 못함");
                return;
            }
            Instances.Add(this);

            gameObject.AddComponent<DungeonRoomController>();
            // The RPC is registered here only, so builders that returned early above never receive
            // dungeon events.
            RegisterDungeonEvt();

            // Skipped internally while _waitSeed is set. WaitForSeed calls it again after the
            // wait.
            ApplyShape();
            StartCoroutine(BuildNextFrame());
            // The first poll comes one interval after Awake and repeats every FloorSyncInterval
            // seconds.
            InvokeRepeating(nameof(SyncFloorFromZdo), FloorSyncInterval, FloorSyncInterval);
        }

        /// <summary>한 프레임 뒤(필요하면 시드를 기다린 뒤) 현재 층을 정하고 빠진 층을 짓는다.</summary>
        private IEnumerator BuildNextFrame()
        {
            yield return null;
            // The seed wait runs inside this coroutine, so floor building always follows it, and a
            // mismatch found while waiting stops the build below.
            if (_waitSeed) yield return WaitForSeed();
            if (_blocked) yield break;
            ZDO zdo = _nview != null ? _nview.GetZDO() : null;
            if (zdo != null)
            {
                // Reading the stored floor here lets a builder created mid-run start on the floor
                // already recorded in the ZDO. Marking it seen stops the next poll from rebuilding
                // the same value.
                _zdoSeen = zdo.GetInt(FloorKey, 0);
                _zdoSeeded = true;
                _current = DungeonFloorStack.Clamp(_zdoSeen, DungeonLayoutResource.FloorCount);
            }

            // Pruning is only scheduled after all missing floors were built.
            yield return BuildMissing();
            StartCoroutine(PruneAfterDelay());
        }

        private void OnDestroy()
        {
            // Removing the builder before Cleanup keeps static lookups from reaching a builder
            // whose floors are being destroyed.
            Instances.Remove(this);
            Cleanup();
        }

        /// <summary>
        /// Each call starts by clearing _waitSeed, so the flag reflects only the latest ZDO read.
        /// consumeHandoff is true only from Awake, so the handoff seed is considered at most once
        /// and cleared whether or not it was used.
        /// </summary>
        private void DecideSeed(ZDO zdo, bool consumeHandoff)
        {
            _waitSeed = false;
            int zdoSeed = zdo != null ? zdo.GetInt("Rift_DungeonSeed", 0) : 0;
            bool hasHandoff = consumeHandoff && DungeonSeedHandoff.Active;
            int handoff = hasHandoff ? DungeonSeedHandoff.Seed : 0;
            if (consumeHandoff) DungeonSeedHandoff.Clear();   // 누수 방지

            int seed;
            SeedSource source = DungeonSeedRules.Resolve(zdoSeed, hasHandoff, handoff, out seed);
            // No seed from either source. The builder waits only if a ZDO exists, and with no ZDO
            // it proceeds straight to the fixed layout.
            if (source == SeedSource.None)
            {
                _waitSeed = zdo != null;
                return;
            }

            // A ZDO seed is used only after the arena's generator version and template hash are
            // present. Then the generator, door plan and trap plan versions must all match this
            // client's, or entry is blocked.
            if (source == SeedSource.Zdo)
            {
                int arenaVer = zdo.GetInt("Rift_DungeonGenVer", 0);
                string arenaHash = zdo.GetString("Rift_DungeonTplHash", "");
                if (!DungeonSeedRules.IsReady(arenaVer, arenaHash))
                {
                    _waitSeed = true;
                    return;
                }
                int arenaDoorVer = zdo.GetInt("Rift_DungeonDoorVer", 0);
                int arenaTrapVer = zdo.GetInt("Rift_DungeonTrapVer", 0);
                bool verMismatch = DungeonSeedRules.IsMismatch(
                    arenaVer, arenaHash, DungeonGenerator.GenVersion, DungeonGenResource.TplHashText);
                // 문·함정 계획 버전이 이 클라이언트와 다르면 차단한다.
                bool doorMismatch = DungeonSeedRules.IsDoorVerMismatch(arenaDoorVer, DungeonDoorPlan.DoorPlanVersion);
                bool trapMismatch = DungeonSeedRules.IsTrapVerMismatch(arenaTrapVer, DungeonTrapPlan.TrapPlanVersion);
                // On any mismatch _blocked is set and DecideSeed returns before generation, so
                // nothing is built for this arena.
                if (verMismatch || doorMismatch || trapMismatch)
                {
                    _blocked = true;
                    Plugin.Log.LogWarning(
                        $"[Rift][Dungeon] 생성기 버전/템플릿/문·함정 계획 불일치로 입장 차단: "
                        + $"아레나 genVer={arenaVer} tplHash={arenaHash} doorVer={arenaDoorVer} trapVer={arenaTrapVer}, "
                        + $"내 genVer=4 tplHash={DungeonGenResource.TplHashText} "
                        + $"doorVer=1 trapVer=8");
                    return;
                }
            }

            // The seed is recorded by arena position before the positive-seed check, so a zero or
            // negative seed is remembered but still leads to the fixed layout.
            DungeonSeedRegistry.Remember(transform.position, seed);
            if (seed <= 0) return;

            // 층1만 생성한다. 실패 시 폴백.
            GenResult g = DungeonGenResource.Generate(seed, 0);
            // A null result leaves _seeded null and GenAttempt untouched, and floor 1 falls back
            // to the resource layout.
            if (g == null) return;                       // 리소스 읽기 실패 → 파일 경로 폴백
            // A fallback result only sets GenAttempt to -1 and is not stored in _seeded, so
            // geometry comes from the fixed layout in that case too.
            GenAttempt = g.Fallback ? -1 : g.Meta.Attempt;
            if (g.Fallback)
                Plugin.Log.LogWarning($"[Rift][Dungeon] seed={seed} genVer=4 attempt=-1 폴백: 고정 레이아웃 '{DungeonSelection.LayoutKey}'로 지음 ({g.FailReason})");
            else
            {
                _seeded = g;
                Plugin.Log.LogInfo($"[Rift][Dungeon] seed={seed} genVer=4 attempt={GenAttempt}");
            }
        }

        private IEnumerator WaitForSeed()
        {
            // The loop ends when DecideSeed clears _waitSeed, when the 5 s limit is reached, or
            // when the ZDO disappears. Later calls pass consumeHandoff false, so the
            // already-cleared handoff is not consulted again.
            for (float t = 0f; t < SeedWaitSeconds && _waitSeed; t += SeedWaitStep)
            {
                yield return new WaitForSeconds(SeedWaitStep);
                ZDO zdo = _nview != null ? _nview.GetZDO() : null;
                if (zdo == null) break;                  // ZDO가 끝내 없음
                DecideSeed(zdo, consumeHandoff: false);
            }
            // A mismatch can only appear here if the seed arrived during the wait. BuildNextFrame
            // also sees _blocked after this returns and builds nothing.
            if (_blocked)
            {
                StartCoroutine(ExitMismatched());
                yield break;
            }
            // On timeout the flag is cleared so BuildFloor accepts work. With _seeded still null,
            // floor 1 is built from the resource layout.
            if (_waitSeed)
            {
                _waitSeed = false;
                Plugin.Log.LogWarning("[Rift][Dungeon] 아레나 ZDO에 시드가 오지 않아 고정 레이아웃으로 지음");
            }
            // With no layout at all ApplyShape is skipped. BuildFloor later logs the missing
            // layout.
            if (LayoutForFloor(0) == null) yield break;
            ApplyShape();      // 대기 동안 미뤘던 경계/입장 규칙 반영
        }

        /// <summary>생성기가 맞지 않는 던전에서 로컬 플레이어를 밀어낸다 — 60초 동안 0.5초마다
        /// 플레이어가 아레나 반경 안에 있는지 본다.</summary>
        private IEnumerator ExitMismatched()
        {
            // Squared radius, so a player exactly 270 m away still counts as inside.
            const float limitSqr = EvtMoveMaxRadius * EvtMoveMaxRadius;
            for (float t = 0f; t < MismatchWaitSeconds; t += 0.5f)
            {
                Player local = Player.m_localPlayer;
                // Only the first check that finds the local player inside triggers the message and
                // eviction. If the player never enters within 60 s the coroutine simply ends.
                if (local != null && (local.transform.position - transform.position).sqrMagnitude <= limitSqr)
                {
                    local.Message(MessageHud.MessageType.Center, RiftDungeonTexts.Get("rift_dn_version_mismatch"));
                    ArenaLifecycleComponent.EvictLocalForEventEnd(local);
                    yield break;
                }
                yield return new WaitForSeconds(0.5f);
            }
        }

        // 모든 빌더의 층 재질에 현재 밝기 색을 다시 적용한다.
        internal static int RetintAll()
        {
            // Returns the number of recolored materials. Only names starting with the floor, wall
            // or ceiling prefixes are touched, so door, prop, trap and marker materials keep their
            // own colors.
            int n = 0;
            foreach (DungeonBuilder b in UnityEngine.Object.FindObjectsOfType<DungeonBuilder>())
            foreach (FloorState fs in b._floors.Values)
            foreach (Material m in fs.Materials)
            {
                if (m == null || !m.HasProperty("_Color")) continue;
                if (m.name.StartsWith("Rift_DN_Floor")) m.SetColor("_Color", FloorTint);
                else if (m.name.StartsWith("Rift_DN_Wall")) m.SetColor("_Color", WallTint);
                else if (m.name.StartsWith("Rift_DN_Ceiling")) m.SetColor("_Color", CeilingTint);
                else continue;
                n++;
            }
            return n;
        }

        internal void SetCurrentFloor(int floor)
        {
            // The boundary is refreshed before the floor changes. ComputeBoundaryHeight scans
            // every floor's layout and does not read _current.
            RefreshBoundary();
            _current = DungeonFloorStack.Clamp(floor, DungeonLayoutResource.FloorCount);
            ZDO zdo = _nview != null ? _nview.GetZDO() : null;
            // Only the ZDO owner writes the floor, and only when the value differs, to avoid a
            // redundant ZDO update. Other clients change floor locally and later see the owner's
            // value through SyncFloorFromZdo.
            if (zdo != null && zdo.IsOwner() && zdo.GetInt(FloorKey, 0) != _current)
                zdo.Set(FloorKey, _current);
            // Building is deferred to a coroutine, so this method returns before any geometry
            // exists.
            StartCoroutine(ApplyFloors());
        }

        // 없는 층을 짓고 오래된 층을 치운다.
        private IEnumerator ApplyFloors()
        {
            // One frame passes before building, matching the delay in BuildNextFrame.
            yield return null;
            yield return BuildMissing();
            StartCoroutine(PruneAfterDelay());
        }

        /// <summary>아레나 ZDO의 층 값이 바뀌면 현재 층을 따라간다.</summary>
        private void SyncFloorFromZdo()
        {
            ZDO zdo = _nview != null ? _nview.GetZDO() : null;
            if (zdo == null) return;
            int floor = zdo.GetInt(FloorKey, 0);
            // A repeated value is ignored after the first read. A new value is recorded, and
            // SetCurrentFloor runs only when its clamped form differs from _current.
            if (_zdoSeeded && floor == _zdoSeen) return;
            _zdoSeen = floor;
            _zdoSeeded = true;
            if (DungeonFloorStack.Clamp(floor, DungeonLayoutResource.FloorCount) == _current) return;
            SetCurrentFloor(floor);
        }

        /// <summary>빠진 층을 짓는다. 현재 층을 먼저 짓고, 나머지는 한 프레임에 하나씩 짓는다.</summary>
        private IEnumerator BuildMissing()
        {
            // Example: with the FloorsToBuild result [0, 1] and _current = 1, floor 1 is built,
            // one frame is yielded, then floor 0 is built. No frame is yielded after the last
            // floor.
            int count = DungeonLayoutResource.FloorCount;
            List<int> todo = DungeonFloorStack.FloorsToBuild(_floors.Keys, _current, count);
            // Remove returns true only if the current floor was missing, so an already built
            // current floor is not rebuilt.
            if (todo.Remove(_current))
            {
                BuildFloor(_current);
                if (todo.Count > 0) yield return null;
            }
            for (int i = 0; i < todo.Count; i++)
            {
                BuildFloor(todo[i]);
                if (i < todo.Count - 1) yield return null;
            }
        }

        /// <summary>잠시 뒤 더는 필요 없는 층을 치운다.</summary>
        private IEnumerator PruneAfterDelay()
        {
            // _current is read when the delay ends, not when the coroutine starts. A floor change
            // within those 2 s is therefore pruned against the new floor, and overlapping
            // coroutines may call CleanupFloor on floors already gone, which it ignores.
            yield return new WaitForSeconds(PruneDelaySeconds);
            foreach (int floor in DungeonFloorStack.FloorsToRemove(_floors.Keys, _current,
                         DungeonLayoutResource.FloorCount))
                CleanupFloor(floor);
        }

        // 아레나 컴포넌트의 형상·반경·경계 높이를 레이아웃에 맞춘다.
        private void ApplyShape()
        {
            // Does nothing while waiting for a seed, so the arena keeps its existing shape until
            // WaitForSeed calls this again.
            ArenaLifecycleComponent life = GetComponent<ArenaLifecycleComponent>();
            if (life == null || _waitSeed) return;
            DungeonLayout g = SeededFloor0;
            if (g != null)
            {
                // Seeded layouts set the shape from the generated floor 1, and the outer radius is
                // the floor radius plus 10, for example 40 → 50. The boundary height is derived
                // from every floor's layout rather than from the prefab.
                life.Shape = g.Shape;
                life.FloorRadius = g.Shape.BoundingRadius;
                life.Radius = life.FloorRadius + 10f;
                life.BoundaryHeight = ComputeBoundaryHeight();
                return;
            }
            // For the fixed layout the shape comes from the layout resource, and the boundary
            // height comes from the arena prefab's name. If the resource has no shape, nothing is
            // changed.
            if (!DungeonLayoutResource.TryShape(out ArenaShape shape)) return;
            life.Shape = shape;
            life.FloorRadius = shape.BoundingRadius;
            life.Radius = life.FloorRadius + 10f;
            life.BoundaryHeight = RiftArenaPrefab.BoundaryHeightOf(gameObject.name);
        }

        /// <summary>층들의 최고 높이로 장벽 높이를 정한다.</summary>
        private float ComputeBoundaryHeight()
        {
            // The configured arena boundary height is the baseline. The tallest MaxHeight among
            // floors that have a layout is passed with the floor count and a 2 m value to
            // DungeonFloorStack.BoundaryHeightAtLeast.
            float baseH = (float)Plugin.Global.Arena.BoundaryHeight;
            int floors = DungeonLayoutResource.FloorCount;
            var any = false;
            var top = 0f;
            for (var i = 0; i < floors; i++)
            {
                DungeonLayout g = LayoutForFloor(i);
                if (g == null) continue;
                any = true;
                if (g.MaxHeight > top) top = g.MaxHeight;
            }
            // 레이아웃이 하나도 없으면 기본 높이를 그대로 쓴다
            return any ? DungeonFloorStack.BoundaryHeightAtLeast(baseH, floors, top, 2f) : baseH;
        }

        /// <summary>
        /// Skipped while waiting for a seed, like ApplyShape, since the floor 1 layout is not
        /// decided yet.
        /// </summary>
        internal void RefreshBoundary()
        {
            ArenaLifecycleComponent life = GetComponent<ArenaLifecycleComponent>();
            if (life == null || _waitSeed) return;
            life.BoundaryHeight = ComputeBoundaryHeight();
        }

        /// <summary>
        /// Refreshes every builder in the scene, including ones not listed in Instances.
        /// </summary>
        internal static void RefreshBoundaryAll()
        {
            foreach (DungeonBuilder b in FindObjectsOfType<DungeonBuilder>()) b.RefreshBoundary();
        }

        // 모든 층 컨테이너를 지운다.
        internal void Cleanup()
        {
            // The values are copied to a new list before destroying. The dictionary is cleared
            // afterwards in one step.
            foreach (FloorState fs in new List<FloorState>(_floors.Values)) DestroyFloor(fs);
            _floors.Clear();
            _container = null; _meshes = null; _materials = null;
        }

        // 층 하나를 치운다.
        internal void CleanupFloor(int floor)
        {
            // Building a floor that was never built is a no-op. The entry is removed before
            // destruction, so lookups stop finding the floor immediately.
            if (!_floors.TryGetValue(floor, out FloorState fs)) return;
            _floors.Remove(floor);
            DestroyFloor(fs);
        }

        /// <summary>
        /// Destroying the container also destroys every tile, prop, door and trap object under it.
        /// Meshes and materials are destroyed separately because only the FloorState lists own
        /// them.
        /// </summary>
        private static void DestroyFloor(FloorState fs)
        {
            if (fs.Container != null) Destroy(fs.Container);
            foreach (Mesh m in fs.Meshes) if (m != null) Destroy(m);
            fs.Meshes.Clear();
            foreach (Material m in fs.Materials) if (m != null) Destroy(m);
            fs.Materials.Clear();
        }

        /// <summary>층 하나를 짓고 문·설치물·함정을 붙인다.</summary>
        internal bool BuildFloor(int floor)
        {
            // Returns false without logging while blocked or waiting for a seed. Callers such as
            // BuildMissing simply move on.
            if (_blocked || _waitSeed) return false;
            DungeonLayout layout = LayoutForFloor(floor);
            if (layout == null)
            {
                Plugin.Log.LogError($"[Rift][Dungeon] 층 {floor + 1} 레이아웃을 읽지 못해 짓지 못함");
                return false;
            }
            // The geometry pass may remove the floor again if the tile templates are missing. That
            // is why doors, props and traps are attached only if the floor is still registered,
            // and why the return value re-checks it.
            BuildFloor(floor, layout, DungeonSelection.Mode);
            if (_floors.TryGetValue(floor, out FloorState fs))
            {
                AttachDoors(floor, layout, fs);
                AttachInteractables(floor, layout, fs);
                AttachTraps(floor, layout, fs);
            }
            return _floors.ContainsKey(floor);
        }

        /// <summary>
        /// Discards every floor and rebuilds only floor 0 from the given layout and mode. Doors,
        /// props and traps are not attached on this path.
        /// </summary>
        internal void Build(DungeonLayout layout, DungeonBuildMode requested)
        {
            Cleanup();
            BuildFloor(0, layout, requested);
        }

        /// <summary>
        /// Any previous build of the same floor is destroyed first. The new FloorState is
        /// registered before geometry is made, so failure paths can remove it with CleanupFloor.
        /// </summary>
        private void BuildFloor(int floor, DungeonLayout layout, DungeonBuildMode requested)
        {
            CleanupFloor(floor);
            FloorState fs = new FloorState();
            _meshes = fs.Meshes;
            _materials = fs.Materials;
            Stopwatch sw = Stopwatch.StartNew();

            // Floor 0 keeps the plain container name and other floors get a 1-based suffix. For
            // example floor 2 becomes "DungeonGeometry_F3".
            fs.Container = new GameObject(floor == 0 ? "DungeonGeometry" : $"DungeonGeometry_F{floor + 1}");
            fs.Container.transform.SetParent(transform, false);
            fs.Container.transform.localPosition = new Vector3(0f, DungeonFloorStack.BaseY(floor), 0f);
            _container = fs.Container;
            _floors[floor] = fs;

            // The mesh path builds into the same container and returns here, skipping the tile
            // templates' hard failure below.
            if (requested == DungeonBuildMode.Mesh)
            {
                BuildMesh(floor, layout, sw);
                return;
            }

            // 돌 피스 템플릿 — 원본 불변, 타일별 복제.
            DungeonTileTemplate floorT = DungeonTileTemplate.Prepare(FloorPiece, FloorTint);
            // Unlike the mesh path, a missing template here aborts the floor and removes its
            // FloorState.
            DungeonTileTemplate wallT = DungeonTileTemplate.Prepare(WallPiece, WallTint);
            if (floorT == null || wallT == null)
            {
                Plugin.Log.LogError("[Rift][Dungeon] 타일 템플릿을 만들지 못함(stone_floor_2x2/stone_wall_4x2) — ZNetScene에 프리팹이 없음");
                CleanupFloor(floor);
                return;
            }

            DungeonBuildMode mode = requested;
            string fallback = null;
            // CombineMeshes needs readable source meshes, so Combined mode drops to separate tile
            // instances if either template is not readable.
            if (mode == DungeonBuildMode.Combined && (!floorT.AllReadable || !wallT.AllReadable))
            {
                mode = DungeonBuildMode.Tiles;
                fallback = $"메시 읽기 불가(floor={floorT.AllReadable}, wall={wallT.AllReadable})";
                Plugin.Log.LogWarning($"[Rift][Dungeon] 타일 메시가 읽기 불가라 CombineMeshes를 쓸 수 없음 — Tiles로 폴백 ({fallback})");
            }

            // count sums tile poses on all floor, ceiling and wall faces, so it is reported to the
            // budget even in Combined mode, where poses are merged.
            var geometry = DungeonGeometry.Build(layout);
            var count = 0;
            foreach (FloorBox box in geometry.Boxes)
                count += BuildFloorAndCeiling(layout, box, floorT, mode);
            foreach (WallRun run in geometry.Runs)
                count += BuildWallRun(layout, run, wallT, mode);

            sw.Stop();
            string tileDesc =
                $"floor={floorT.SizeX:0.##}x{floorT.SizeY:0.##}x{floorT.SizeZ:0.##}(parts {floorT.Parts.Count}) "
                + $"wall={wallT.SizeX:0.##}x{wallT.SizeY:0.##}x{wallT.SizeZ:0.##}(parts {wallT.Parts.Count}) "
                + $"읽기가능={floorT.AllReadable}/{wallT.AllReadable}";
            DungeonBudgetReport report = DungeonBudget.Measure(
                _container.transform, layout, requested, mode, fallback, count, sw.ElapsedMilliseconds, tileDesc, floor);
            Plugin.Log.LogInfo(DungeonBudget.Format(report));
            // Only the current floor's container is handed to the probe, but ProbeAfterPhysics
            // logs after every build.
            if (floor == _current)   // 현재 층만 프로브에 등록
                DungeonProbe.Register(layout, _container.transform, floorT);
            StartCoroutine(ProbeAfterPhysics());
        }

        // 면 메시 경로: 층 컨테이너 안에 메시 덩어리를 만든다.
        private void BuildMesh(int floor, DungeonLayout layout, Stopwatch sw)
        {
            // 돌 타일 템플릿은 재질과 레이어를 빌리는 데 쓴다.
            DungeonTileTemplate floorT = DungeonTileTemplate.Prepare(FloorPiece, FloorTint);
            // Here missing templates only produce a warning. DungeonMeshBuilder.Build receives the
            // null templates and builds anyway.
            DungeonTileTemplate wallT = DungeonTileTemplate.Prepare(WallPiece, WallTint);
            if (floorT == null || wallT == null)
                Plugin.Log.LogWarning("[Rift][Dungeon] 돌 피스 템플릿을 얻지 못함(stone_floor_2x2/stone_wall_4x2) — 단색 폴백 재질/기본 레이어로 메시를 만듦");

            // New meshes and materials go into the current FloorState's lists through _meshes and
            // _materials, so DestroyFloor frees them with the floor.
            DungeonMeshBuilder.Build(layout, _container.transform, floorT, wallT, _meshes, _materials, out string tileDesc);
            sw.Stop();
            DungeonBudgetReport report = DungeonBudget.Measure(
                _container.transform, layout, DungeonBuildMode.Mesh, DungeonBuildMode.Mesh, null, 0, sw.ElapsedMilliseconds, tileDesc, floor);
            Plugin.Log.LogInfo(DungeonBudget.Format(report));
            if (floor == _current)   // 현재 층만 프로브에 등록
                DungeonProbe.RegisterMesh(layout, _container.transform);
            StartCoroutine(ProbeAfterPhysics());
        }

        // 한 프레임과 물리 한 틱을 넘긴 뒤 바닥 프로브를 기록한다.
        private IEnumerator ProbeAfterPhysics()
        {
            // Waits one frame and then one fixed update, so the probe runs after at least one
            // physics step since the colliders were added.
            yield return null;
            yield return new WaitForFixedUpdate();
            DungeonProbe.LogFloorProbe();
        }

        /// <summary>
        /// Parents to _container, so it must only be called while a floor is being built.
        /// </summary>
        private GameObject MakeFace(string name, Vector3 localPos, Quaternion localRot, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(_container.transform, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            return go;
        }

        private static BoxCollider AddBox(GameObject face, Vector3 center, Vector3 size)
        {
            var collider = face.AddComponent<BoxCollider>();
            collider.center = center;
            collider.size = size;
            return collider;
        }

        /// <summary>바닥·천장 면 하나를 같은 타일 격자로 채운다.</summary>
        private int BuildFloorAndCeiling(DungeonLayout layout, FloorBox box, DungeonTileTemplate t, DungeonBuildMode mode)
        {
            // Face centers are relative to the layout origin because the floor container is the
            // local origin.
            float cx = box.CenterX - layout.OriginX;
            float cz = box.CenterZ - layout.OriginZ;
            int nx = DungeonGeometry.CountTiles(box.SizeX, t.SizeX);
            int nz = DungeonGeometry.CountTiles(box.SizeZ, t.SizeZ);
            // Dividing the box by the tile count stretches the spacing to fill the box exactly.
            // For example, if CountTiles gives 5 for a 10 m box, the step is 2 m and tile centers
            // fall at -4, -2, 0, 2 and 4.
            float stepX = box.SizeX / nx;
            float stepZ = box.SizeZ / nz;

            var floorPoses = new List<TilePose>(nx * nz);
            var ceilingPoses = new List<TilePose>(nx * nz);
            Quaternion flip = Quaternion.Euler(180f, 0f, 0f);
            for (var i = 0; i < nx; i++)
                for (var j = 0; j < nz; j++)
                {
                    float lx = -box.SizeX / 2f + (i + 0.5f) * stepX;
                    float lz = -box.SizeZ / 2f + (j + 0.5f) * stepZ;
                    floorPoses.Add(new TilePose { Pos = new Vector3(lx, 0f, lz), Rot = Quaternion.identity });
                    // Ceiling tiles are flipped 180° about X and raised by the tile's MaxY inside
                    // a face that sits at the room height.
                    ceilingPoses.Add(new TilePose { Pos = new Vector3(lx, t.MaxY, lz), Rot = flip });
                }

            // 바닥 — 윗면은 Y=0.
            GameObject floor = MakeFace("Floor_" + box.Id, new Vector3(cx, 0f, cz), Quaternion.identity, t.ColliderLayer);
            // The floor collider reaches at least 0.5 m below the tile top. For example, MinY -0.1
            // and MaxY 0.1 give yMin = min(-0.1, -0.4) = -0.4, a center of -0.15 and a height of
            // 0.5.
            float yMin = Mathf.Min(t.MinY, t.MaxY - FloorColliderMinThickness);
            AddBox(floor, new Vector3(0f, (t.MaxY + yMin) / 2f, 0f),
                new Vector3(box.SizeX, t.MaxY - yMin, box.SizeZ));
            Fill(floor, t, floorPoses, mode);

            // 천장 — 슬라브 아랫면이 곧 방 높이.
            GameObject ceiling = MakeFace("Ceiling_" + box.Id, new Vector3(cx, box.Height, cz), Quaternion.identity, t.ColliderLayer);
            // The ceiling collider runs from the room height up 0.5 m, centered 0.25 m above the
            // face.
            AddBox(ceiling, new Vector3(0f, CeilingColliderThickness / 2f, 0f),
                new Vector3(box.SizeX, CeilingColliderThickness, box.SizeZ));
            Fill(ceiling, t, ceilingPoses, mode);

            // Returns the tiles placed on both faces, which is twice the grid count, nx × nz.
            return floorPoses.Count + ceilingPoses.Count;
        }

        /// <summary>벽 한 가닥을 타일 폭으로 나누고 높이 단계마다 위로 쌓는다.</summary>
        private int BuildWallRun(DungeonLayout layout, WallRun run, DungeonTileTemplate t, DungeonBuildMode mode)
        {
            // A run spans From..To along its axis at the fixed coordinate Fixed. The face is
            // centered at the midpoint and tiles are spread evenly across the full length.
            float length = run.To - run.From;
            float mid = (run.From + run.To) / 2f;
            int n = DungeonGeometry.CountTiles(length, t.SizeX);
            float step = length / n;
            int bottom = DungeonGeometry.TierIndex(run.HeightFrom, t.SizeY);
            // top is forced at least one tier above bottom, so every run gets at least one row of
            // tiles, even a run whose height range rounds to a single tier index.
            int top = Mathf.Max(bottom + 1, DungeonGeometry.TierIndex(run.HeightTo, t.SizeY));

            Vector3 localPos = run.AlongX
                ? new Vector3(mid - layout.OriginX, 0f, run.Fixed - layout.OriginZ)
                : new Vector3(run.Fixed - layout.OriginX, 0f, mid - layout.OriginZ);
            // Runs along Z turn the face 90° about Y, so tile offsets along local X follow the
            // run.
            Quaternion rot = run.AlongX ? Quaternion.identity : Quaternion.Euler(0f, 90f, 0f);
            GameObject wall = MakeFace("Wall_" + run.Id, localPos, rot, t.ColliderLayer);

            // The collider covers whole tiers. For example, tile height 2 with bottom 0 and top 2
            // gives 0..4 m, centered at 2. Its thickness is the tile depth but never below 1 m.
            float vLo = bottom * t.SizeY;
            float vHi = top * t.SizeY;
            float vMid = (vLo + vHi) / 2f;
            AddBox(wall, new Vector3(0f, vMid, 0f),
                new Vector3(length, vHi - vLo, Mathf.Max(t.Size.z, WallColliderMinThickness)));

            // Tiers stack from bottom up, each holding n tiles, so the count is n × (top -
            // bottom).
            var poses = new List<TilePose>(n * (top - bottom));
            for (int tier = bottom; tier < top; tier++)
            {
                float y = tier * t.SizeY;   // 벽 타일 Y는 타일 높이의 배수
                for (int i = 0; i < n; i++)
                    poses.Add(new TilePose
                    {
                        Pos = new Vector3(-length / 2f + (i + 0.5f) * step, y, 0f),
                        Rot = Quaternion.identity
                    });
            }
            Fill(wall, t, poses, mode);
            return poses.Count;
        }

        private void Fill(GameObject face, DungeonTileTemplate t, List<TilePose> poses, DungeonBuildMode mode)
        {
            // Tiles mode clones the whole template object once per pose under the face. Every
            // other mode that reaches Fill combines instead, since Mesh mode never gets here.
            if (mode == DungeonBuildMode.Tiles)
            {
                foreach (TilePose p in poses)
                {
                    GameObject tile = Instantiate(t.Go, face.transform);
                    tile.transform.localPosition = p.Pos;
                    tile.transform.localRotation = p.Rot;
                }
                return;
            }
            CombineInto(face, t, poses);
        }

        /// <summary>한 면에 들어가는 모든 타일 파트를 재질별로 합쳐 면 하나의 메시로 만든다.</summary>
        private void CombineInto(GameObject face, DungeonTileTemplate t, List<TilePose> poses)
        {
            // Submeshes are grouped by material in first-seen order, so renderer material slots
            // line up with the combined submesh order.
            var byMat = new Dictionary<Material, List<CombineInstance>>();
            var matOrder = new List<Material>();

            foreach (TilePart part in t.Parts)
                for (int s = 0; s < part.Mesh.subMeshCount; s++)
                {
                    if (part.Materials == null || part.Materials.Length == 0) continue;
                    // A part with fewer materials than submeshes reuses its last material for the
                    // extra submeshes.
                    Material mat = part.Materials[Mathf.Min(s, part.Materials.Length - 1)];
                    if (mat == null) continue;
                    if (!byMat.TryGetValue(mat, out var list))
                    {
                        list = new List<CombineInstance>();
                        byMat[mat] = list;
                        matOrder.Add(mat);
                    }
                    foreach (TilePose p in poses)
                        list.Add(new CombineInstance
                        {
                            mesh = part.Mesh,
                            subMeshIndex = s,
                            transform = Matrix4x4.TRS(p.Pos, p.Rot, Vector3.one) * part.Local
                        });
                }

            // With no usable material the face gets no renderer and keeps only its collider.
            if (matOrder.Count == 0) return;

            // 재질이 둘 이상이면 재질별 메시를 서브메시로 두고 렌더러 재질과 1:1로 맞춘다.
            Mesh combined;
            // A single material merges everything into one submesh.
            if (matOrder.Count == 1)
            {
                combined = CombineList(byMat[matOrder[0]], true);
            }
            else
            {
                // With several materials, each group is first merged into its own temporary mesh.
                // These are then combined without merging, one submesh per material, and the
                // temporaries are destroyed.
                var group = new CombineInstance[matOrder.Count];
                for (var m = 0; m < matOrder.Count; m++)
                    group[m] = new CombineInstance
                    {
                        mesh = CombineList(byMat[matOrder[m]], true),
                        subMeshIndex = 0,
                        transform = Matrix4x4.identity
                    };
                // 32-bit indices let a face exceed 65 535 vertices.
                combined = new Mesh { indexFormat = IndexFormat.UInt32 };
                combined.CombineMeshes(group, false, false);
                foreach (CombineInstance ci in group) Destroy(ci.mesh);
            }
            combined.name = face.name;
            combined.RecalculateBounds();
            // Tracking the combined mesh in the current floor's list lets DestroyFloor free it
            // when the floor goes.
            _meshes.Add(combined);

            face.AddComponent<MeshFilter>().sharedMesh = combined;
            face.AddComponent<MeshRenderer>().sharedMaterials = matOrder.ToArray();
        }

        /// <summary>
        /// Applies each instance's transform matrix when merging, so pose and part offsets are
        /// baked into the vertices.
        /// </summary>
        private static Mesh CombineList(List<CombineInstance> instances, bool mergeSubMeshes)
        {
            var mesh = new Mesh { indexFormat = IndexFormat.UInt32 };
            mesh.CombineMeshes(instances.ToArray(), mergeSubMeshes, true);  // 원본 파트 메시는 템플릿이 소유 — 이 조합 메시만 버퍼에 둔다
            return mesh;
        }

        /// <summary>
        /// One tile placement in the face's local space.
        /// </summary>
        private struct TilePose
        {
            internal Vector3 Pos;
            internal Quaternion Rot;
        }

        /// <summary>층의 문 세트(없으면 null).</summary>
        internal DungeonDoorSet DoorSetOf(int floor) => _floors.TryGetValue(floor, out FloorState f) ? f.Doors : null;

        /// <summary>층에 문 세트를 붙인다.</summary>
        private void AttachDoors(int floor, DungeonLayout layout, FloorState fs)
        {
            // Skipped for layouts without doors, when the container is missing, or when doors are
            // already attached.
            if (layout.Doors.Count == 0 || fs.Container == null || fs.Doors != null) return;
            // The layer comes from the floor's first BoxCollider, else "piece", and falls back to
            // 0 if that name is unknown.
            int layer = LayerMask.NameToLayer("piece");   // 층 콜라이더가 없을 때 쓰는 레이어
            BoxCollider any = fs.Container.GetComponentInChildren<BoxCollider>();
            if (any != null) layer = any.gameObject.layer;
            if (layer < 0) layer = 0;
            // The door material joins the floor's materials so it is destroyed with the floor.
            Material dest = MakeDoorMaterial(fs);
            if (dest != null) fs.Materials.Add(dest);
            fs.Doors = DungeonDoorSet.Create(this, floor, layout, fs.Container.transform, layer, dest);
            Plugin.Log.LogInfo($"[Rift][던전] 문 오브젝트 생성: 층 {floor + 1} 문 계획 {layout.Doors.Count}개 중 표시 대상 {CountVisibleDoors(layout)}개 (비트 문 {CountBitDoors(layout)}개)");
        }

        /// <summary>
        /// Used only for the log line. Side doors and both portal kinds are excluded from the
        /// count.
        /// </summary>
        private static int CountVisibleDoors(DungeonLayout layout)
        {
            var n = 0;
            foreach (DoorDef d in layout.Doors)
                if (d.Kind != DoorKind.Side && d.Kind != DoorKind.BossPortal && d.Kind != DoorKind.NextPortal)
                    n++;
            return n;
        }

        /// <summary>
        /// Counts door definitions with a non-negative Bit, for logging only.
        /// </summary>
        private static int CountBitDoors(DungeonLayout layout)
        {
            var n = 0;
            foreach (DoorDef d in layout.Doors)
                if (d.Bit >= 0) n++;
            return n;
        }

        /// <summary>문 판 재질 — 벽 재질보다 밝게 칠한다.</summary>
        private static Material MakeDoorMaterial(FloorState fs)
        {
            // Doors are 1.8× the wall brightness. For example 0.07 gives (0.126, 0.126, 0.1386).
            float b = WallBrightness * 1.8f;
            var color = new Color(b, b, Mathf.Min(1f, b * 1.1f), 1f);
            foreach (Material m in fs.Materials)
            {
                if (m == null || !m.name.StartsWith("Rift_DN_Wall") || !m.HasProperty("_Color")) continue;
                // Copies the first material named with the wall prefix, so the door keeps the
                // wall's shader and textures. Without one it falls back to a flat Sprites/Default
                // material or returns null.
                var mat = new Material(m) { name = "Rift_DN_Door" };
                mat.SetColor("_Color", color);
                return mat;
            }
            Shader flat = Shader.Find("Sprites/Default");
            if (flat == null) { Plugin.Log.LogError("[Rift][던전] 문 재질을 만들지 못함(벽 재질 사본도 폴백 셰이더도 없음)"); return null; }
            return new Material(flat) { name = "Rift_DN_Door", color = color };
        }

        /// <summary>
        /// Without a ZNetView no RPC is registered and this builder receives no dungeon events.
        /// </summary>
        private void RegisterDungeonEvt()
        {
            if (_nview == null) return;
            _nview.Register<int, int, Vector3, float>("Rift_DungeonEvt", RPC_DungeonEvt);
        }

        /// <summary>모든 클라이언트에 던전 이벤트를 보낸다.</summary>
        internal void SendDungeonEvt(int type, int id, Vector3 pos, float f)
        {
            // Silently drops the event when the network view is missing or invalid.
            if (_nview == null || !_nview.IsValid()) return;
            _nview.InvokeRPC(ZNetView.Everybody, "Rift_DungeonEvt", new object[] { type, id, pos, f });
        }

        private void RPC_DungeonEvt(long sender, int type, int id, Vector3 pos, float f)
        {
            // Arrow volleys (type 16) are not logged per event.
            if (type != 16)
                Plugin.Log.LogInfo($"[Rift][던전] 표시 이벤트 수신: type={type} id={id} pos=({pos.x:0.#},{pos.y:0.#},{pos.z:0.#}) f={f:0.##} (sender={sender})");
            // Only types 10, 12, 15, 16 and 17 change anything locally. Every type still reaches
            // ShowInteractMessage and the DungeonEvent subscribers.
            if (type == 10) ApplyPlayerMove(id, pos);                                   // 이동
            else if (type == 12) ApplyTrapHit(id, pos, f);                              // 가시 함정
            else if (type == 15) ApplyPendulumHit(id, pos, f, "진자");                   // 진자
            else if (type == 16) TrapSetOf(_current)?.OnArrowVolley(id, (int)f);        // 화살 일제 사격
            else if (type == 17) ApplyArrowHit(id, pos, f);                             // 화살 명중
            // Any type other than the interaction message types falls through without showing
            // anything.
            ShowInteractMessage(type, f);
            // Subscribers get the same arguments after local handling, with this builder as the
            // first.
            DungeonEvent?.Invoke(this, type, id, pos, f);
        }

        /// <summary>이동 이벤트: 대상이 로컬 멤버이고 위치가 아레나 반경 안이면 그 위치로 옮긴다.</summary>
        private void ApplyPlayerMove(int packedId, Vector3 pos)
        {
            // Only the local player whose packed id matches is moved, and only if alive, not
            // spectating and a member of a live arena.
            Player local = Player.m_localPlayer;
            if (local == null || local.IsDead() || SpectateController.IsSpectating) return;
            if (DungeonSyncCodec.PackPlayerId(local.GetPlayerID()) != packedId) return;
            ArenaLifecycleComponent life = GetComponent<ArenaLifecycleComponent>();
            if (life == null || life.IsDestroyed || !life.IsMember(local)) return;
            // Targets farther than 270 m from the arena root are rejected.
            if ((pos - transform.position).sqrMagnitude > EvtMoveMaxRadius * EvtMoveMaxRadius) return;
            ArenaRespawnInvulnerability.PlaceAt(local, pos);
            Plugin.Log.LogInfo($"[Rift][던전] 구역 잠금: 방 밖 앞 구간 멤버를 안쪽 입구로 이동 (pos={pos.x:0.#},{pos.y:0.#},{pos.z:0.#})");
        }

        /// <summary>시드로 생성된 층1의 생성 결과(다른 층·폴백이면 null).</summary>
        private GenResult GenResultOf(int floor) => floor == 0 && SeededFloor0 != null ? _seeded : null;

        /// <summary>레버 스왑 방 id 목록 — 시드로 생성된 층에서만 채워진다.</summary>
        internal List<string> LeverSwapRoomIds(int floor)
        {
            // Returns an empty list for floors other than 0, for fallback layouts, or when
            // DungeonSelection.UseSeeded is off, because GenResultOf then yields null.
            List<string> ids = new List<string>();
            GenResult g = GenResultOf(floor);
            if (g != null) foreach (GenRoom r in g.Rooms) if (r.LeverSwap) ids.Add(r.Id);
            return ids;
        }

        /// <summary>
        /// Runs only for layouts with doors. The Props child is created before the material check,
        /// so a failed material leaves an empty Props object that still blocks re-attachment.
        /// </summary>
        private void AttachInteractables(int floor, DungeonLayout layout, FloorState fs)
        {
            if (layout.Doors.Count == 0 || fs.Container == null || fs.Props != null) return;
            GenResult gen = GenResultOf(floor);
            int layer = LayerMask.NameToLayer("piece");
            BoxCollider any = fs.Container.GetComponentInChildren<BoxCollider>();
            if (any != null) layer = any.gameObject.layer;
            if (layer < 0) layer = 0;
            var props = new GameObject("Props") { layer = layer };
            props.transform.SetParent(fs.Container.transform, false);
            fs.Props = props;

            // The prop stone is twice the wall brightness with a slightly stronger blue. For
            // example 0.07 gives (0.14, 0.14, 0.154).
            Material dest = MakeTintedMaterial(fs, "Rift_DN_PropStone", new Color(WallBrightness * 2f, WallBrightness * 2f,
                WallBrightness * 2.2f, 1f), false);
            if (dest == null) return;

            var made = 0;

            // 레버는 시드 생성 층의 레버 앵커가 있을 때만 놓는다.
            if (gen != null && TryLeverAnchor(gen, out Vector3 leverPos))
            {
                // The knob glows when the shader supports emission, and falls back to the stone
                // material if no knob material could be made.
                var knobMat = MakeTintedMaterial(fs, "Rift_DN_LeverKnob", LeverAccent, true);   // 노브는 주황으로 발광
                DungeonLever.Create(this, floor, layout, props.transform, leverPos, layer, dest, knobMat ?? dest);
                made++;
            }

            // Only the first door of kind BossPortal places a portal, positioned at half its X2/Z2
            // values minus the origin. For example X2 = 40 with OriginX = 5 gives x = 15.
            foreach (DoorDef d in layout.Doors)
            {
                if (d.Kind != DoorKind.BossPortal) continue;
                Material bossMat = MakeTintedMaterial(fs, "Rift_DN_PortalBoss", BossPortalColor, true);
                Material nextMat = MakeTintedMaterial(fs, "Rift_DN_PortalNext", NextPortalColor, true);
                // Y 0.02 puts the portal just above the floor top at Y = 0.
                var pos = new Vector3(d.X2 / 2f - layout.OriginX, 0.02f, d.Z2 / 2f - layout.OriginZ);
                DungeonPortal.Create(this, floor, layout, props.transform, pos, layer,
                    bossMat ?? dest, nextMat ?? dest, dest);
                made++;
                break;    // 보스 포탈 문 하나만
            }

            // The anchor search runs again only to report it in the log.
            Plugin.Log.LogInfo($"[Rift][던전] 레버/포탈 오브젝트 생성: 층 {floor + 1} {made}개 (레버 앵커={(gen != null && TryLeverAnchor(gen, out Vector3 _))})");
        }

        /// <summary>slotId lever 방의 lever 앵커를 층 컨테이너 로컬 좌표(바닥면 Y≈0.02)로 찾는다.</summary>
        private static bool TryLeverAnchor(GenResult gen, out Vector3 local)
        {
            // Returns the first "lever" anchor of the first room with SlotId "lever" that has one.
            // A lever room without such an anchor does not stop the search.
            local = default;
            foreach (GenRoom room in gen.Rooms)
            {
                if (room.SlotId != "lever") continue;
                foreach (GenAnchor anchor in room.Anchors)
                {
                    if (anchor.Kind != "lever") continue;
                    // Converted into container-local space and lifted 0.02 m above the floor top.
                    local = new Vector3(anchor.X - gen.Layout.OriginX, 0.02f, anchor.Z - gen.Layout.OriginZ);
                    return true;
                }
            }
            return false;
        }

        /// <summary>벽 재질을 베이스로 색만 바꾼 재질을 만든다.</summary>
        private static Material MakeTintedMaterial(FloorState fs, string name, Color color, bool glow)
        {
            // Each call makes a new material and adds it to the floor's list, so it is freed with
            // the floor. Null is returned only if there is neither a wall material to copy nor the
            // fallback shader.
            Material m = null;
            foreach (Material wm in fs.Materials)
            {
                if (wm == null || !wm.name.StartsWith("Rift_DN_Wall") || !wm.HasProperty("_Color")) continue;
                m = new Material(wm) { name = name };
                m.SetColor("_Color", color);
                break;
            }
            if (m == null)
            {
                Shader flat = Shader.Find("Sprites/Default");
                if (flat == null) { Plugin.Log.LogError("[Rift][던전] 재질 " + name + "을 만들지 못함(벽 재질 사본도 폴백 셰이더도 없음)"); return null; }
                m = new Material(flat) { name = name, color = color };
            }
            // 발광은 셰이더가 _EmissionColor를 가질 때만 건다.
            if (glow && m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", color * 0.8f); }
            // Glowing copies get emission at 80% of the color.
            fs.Materials.Add(m);
            return m;
        }

        private void ShowInteractMessage(int type, float f)
        {
            string key = null;
            // Type 5 shows its message only when f is above 0.5, while types 6 and 7 always
            // qualify.
            if (type == 5 && f > 0.5f) key = "rift_dn_lever_done";
            else if (type == 6) key = "rift_dn_portal_boss_up";
            else if (type == 7) key = "rift_dn_portal_next_up";
            if (key == null) return;
            Player player = Player.m_localPlayer;
            ArenaLifecycleComponent life = GetComponent<ArenaLifecycleComponent>();
            // Messages reach only living members of a live arena, so other players nearby see
            // nothing.
            if (player == null || player.IsDead() || life == null || life.IsDestroyed || !life.IsMember(player)) return;
            player.Message(MessageHud.MessageType.Center, RiftDungeonTexts.Get(key));
        }

        /// <summary>함정(구덩이·진자·화살)을 붙인다 — 면 메시 경로에서만.</summary>
        private void AttachTraps(int floor, DungeonLayout layout, FloorState fs)
        {
            // Runs only when the layout has at least one floor cut, pendulum or arrow, and only
            // when the current selection is the mesh mode. Tile-built floors therefore have no
            // traps and no pit volumes.
            if ((layout.FloorCuts.Count == 0 && layout.Pendulums.Count == 0 && layout.Arrows.Count == 0)
                || fs.Container == null || fs.Traps != null) return;
            if (DungeonSelection.Mode != DungeonBuildMode.Mesh) return;

            // Maps room ids to their definitions for the marker bounds. A duplicate id keeps the
            // last definition.
            var roomBottom = new Dictionary<string, RoomDef>();
            foreach (RoomDef d in layout.Rooms) roomBottom[d.Id] = d;
            var rims = new List<Vector3>();      // 구덩이 표시 띠 꼭짓점
            var rimTriangles = new List<int>();  // 표시 띠 삼각형
            Shader shader = Shader.Find("Sprites/Default");

            // 구덩이 부피(컨테이너 로컬)와 방 안쪽 표시 띠.
            foreach (FloorCutDef c in layout.FloorCuts)
            {
                // The pit volume is recorded even if its room is unknown. Only the markers are
                // skipped then. For example depth 3 gives MinY -4.
                fs.Pits.Add(new PitVolume
                {
                    X0 = c.X0 - layout.OriginX, Z0 = c.Z0 - layout.OriginZ,
                    X1 = c.X1 - layout.OriginX, Z1 = c.Z1 - layout.OriginZ,
                    MinY = -c.Depth - 1f
                });
                if (!roomBottom.TryGetValue(c.Room, out RoomDef r)) continue;
                foreach (PitMarker m in DungeonPitGeometry.Markers(c, new PitRect(r.MinX, r.MinZ, r.MaxX, r.MaxZ)))
                {
                    // Each marker is a flat quad 1.2 m by 0.4 m, long along X when AlongX is set,
                    // drawn 0.15 m above the floor.
                    float localX = m.AlongX ? 0.6f : 0.2f;
                    float localZ = m.AlongX ? 0.2f : 0.6f;
                    float x = m.X - layout.OriginX, z = m.Z - layout.OriginZ;
                    const float y = 0.15f;
                    int i = rims.Count;
                    rims.Add(new Vector3(x - localX, y, z - localZ));
                    rims.Add(new Vector3(x - localX, y, z + localZ));
                    rims.Add(new Vector3(x + localX, y, z + localZ));
                    rims.Add(new Vector3(x + localX, y, z - localZ));
                    // Two triangles per quad, offset by the index of its first vertex.
                    rimTriangles.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
                }
            }

            // Without the flat shader the spikes get a null material, and the pit band is skipped
            // further down.
            Material spikeMat = null;
            if (shader != null)
            {
                spikeMat = new Material(shader) { name = "Rift_DN_PitSpike", color = PitSpikeColor };
                fs.Materials.Add(spikeMat);
            }

            // 플랫폼 재질 — 고정/가라앉기/무빙.
            float tone = WallBrightness * 2f;
            // Order is fixed, sinking, moving. Any entry can be null if MakeTintedMaterial failed.
            var platformMats = new[]
            {
                MakeTintedMaterial(fs, "Rift_DN_PlatFixed", new Color(tone, tone, tone * 1.1f, 1f), false),
                MakeTintedMaterial(fs, "Rift_DN_PlatSinking", new Color(tone * 1.3f, tone * 1f, tone * 0.8f, 1f), false),
                MakeTintedMaterial(fs, "Rift_DN_PlatMoving", new Color(tone * 0.8f, tone * 1f, tone * 1.4f, 1f), false)
            };
            // 진자 재질 — 가로보·칼날·방패.
            Material[] swingMats = null;
            // Pendulum materials exist only when the layout has pendulums, in the order beam,
            // blade, baffle. The blade is null without the shader.
            if (layout.Pendulums.Count > 0)
            {
                Material mEdge = shader != null
                    ? new Material(shader) { name = "Rift_DN_PendBlade", color = PendBladeColor } : null;
                if (mEdge != null) fs.Materials.Add(mEdge);
                swingMats = new[]
                {
                    MakeTintedMaterial(fs, "Rift_DN_PendBeam", new Color(tone * 0.7f, tone * 0.7f, tone * 0.75f, 1f), false),
                    mEdge,
                    MakeTintedMaterial(fs, "Rift_DN_PendBaffle", new Color(tone, tone, tone * 1.1f, 1f), false)
                };
            }
            // 화살 재질 — 바닥판·화살대.
            Material[] arrowMats = null;
            // Arrow materials are the plate at 80% of the wall tint, then the stick, which is null
            // without the shader.
            if (layout.Arrows.Count > 0)
            {
                Color wallTone = WallTint;
                Material arrowMat = shader != null
                    ? new Material(shader) { name = "Rift_DN_ArrowStick", color = ArrowStickColor } : null;
                if (arrowMat != null) fs.Materials.Add(arrowMat);
                var plateColor = new Color(wallTone.r * 0.8f, wallTone.g * 0.8f, wallTone.b * 0.8f, 1f);
                arrowMats = new[]
                {
                    MakeTintedMaterial(fs, "Rift_DN_ArrowPlate", plateColor, false),   // 벽 톤보다 어둡다
                    arrowMat
                };
            }

            // 함정 레이어 = 층 첫 콜라이더 레이어, 없으면 piece.
            int layer = LayerMask.NameToLayer("piece");
            // The trap layer comes from the first BoxCollider in the floor, matching doors and
            // props.
            BoxCollider col = fs.Container.GetComponentInChildren<BoxCollider>();
            if (col != null) layer = col.gameObject.layer;
            if (layer < 0) layer = 0;
            fs.Traps = DungeonTrapSet.Create(this, floor, layout, fs.Container.transform, spikeMat, platformMats, swingMats, arrowMats, layer);
            AttachPendulumMarkers(fs, layout, shader);

            // The red band mesh is built only when at least one marker was made and the shader
            // exists.
            if (rims.Count == 0 || shader == null) return;
            var bandMesh = new Mesh { name = "PitMarkers" };
            bandMesh.SetVertices(rims);
            bandMesh.SetTriangles(rimTriangles, 0);
            bandMesh.RecalculateBounds();
            Material bandMat = new Material(shader) { name = "Rift_DN_PitMarker", color = PitMarkerColor };
            fs.Meshes.Add(bandMesh);
            fs.Materials.Add(bandMat);
            var band = new GameObject("PitMarkers");
            band.transform.SetParent(fs.Container.transform, false);
            band.AddComponent<MeshFilter>().sharedMesh = bandMesh;
            band.AddComponent<MeshRenderer>().sharedMaterial = bandMat;
        }

        /// <summary>진자 위치의 바닥 표시 — 흔들리는 방향으로 긴 띠를 그린다.</summary>
        private static void AttachPendulumMarkers(FloorState fs, DungeonLayout layout, Shader flat)
        {
            // Returns without building a mesh when there are no pendulums or no flat shader.
            if (layout.Pendulums.Count == 0 || flat == null) return;
            var verts = new List<Vector3>();
            var tris = new List<int>();
            const float h = 0.15f;

            // The band length equals the tuned gate size. For example 4 gives a half length of 2,
            // so each band is 4 m by 0.3 m.
            float halfSeg = layout.TrapTuning.PendGateM / 2f;
            foreach (PendulumDef x in layout.Pendulums)
            {
                // Only the lowest bit of SwingDir is used. When set, the band is long along X,
                // otherwise along Z.
                bool swingDir = (x.SwingDir & 1) == 1;
                // XDm and ZDm are divided by 10 and shifted by the layout origin into
                // container-local space.
                float px = x.XDm / 10f - layout.OriginX, pz = x.ZDm / 10f - layout.OriginZ;
                float segX = swingDir ? halfSeg : h, segZ = swingDir ? h : halfSeg;
                int b = verts.Count;
                verts.Add(new Vector3(px - segX, h, pz - segZ));
                verts.Add(new Vector3(px - segX, h, pz + segZ));
                verts.Add(new Vector3(px + segX, h, pz + segZ));
                verts.Add(new Vector3(px + segX, h, pz - segZ));
                tris.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }

            var mesh = new Mesh { name = "PendMarkers" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            Material mat = new Material(flat) { name = "Rift_DN_PendMarker", color = PendMarkerColor };
            fs.Meshes.Add(mesh);
            fs.Materials.Add(mat);

            var go = new GameObject("PendMarkers");
            go.transform.SetParent(fs.Container.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        /// <summary>층의 함정 세트(없으면 null).</summary>
        internal DungeonTrapSet TrapSetOf(int floor) => _floors.TryGetValue(floor, out FloorState f) ? f.Traps : null;

        /// <summary>가시 함정: 연출은 모두에게, 피해는 대상 로컬 멤버에게 최대 체력 비율로.</summary>
        private void ApplyTrapHit(int packedId, Vector3 pos, float fraction)
        {
            // Hits outside the 270 m radius are dropped before any effect. Inside it, every
            // receiver plays the spike on its current floor's trap set.
            if ((pos - transform.position).sqrMagnitude > EvtMoveMaxRadius * EvtMoveMaxRadius) return;
            DungeonTrapSet traps = TrapSetOf(_current);
            traps?.Spike(pos);
            Player local = Player.m_localPlayer;
            if (local == null || local.IsDead() || SpectateController.IsSpectating) return;
            if (DungeonSyncCodec.PackPlayerId(local.GetPlayerID()) != packedId) return;
            ArenaLifecycleComponent life = GetComponent<ArenaLifecycleComponent>();
            if (life == null || life.IsDestroyed || !life.IsMember(local)) return;
            // The trap set is told about the damage before the share is checked, so a zero share
            // still notifies it.
            traps?.NotifyDamaged();
            // Damage is a share of maximum health. For example 200 max health with a share of 0.25
            // deals 50, and it can be neither dodged nor blocked.
            float share = DungeonTrapRules.ClampDamageFraction(fraction);
            if (share <= 0f) return;
            var hit = new HitData(local.GetMaxHealth() * share)
            {
                m_dodgeable = false,
                m_blockable = false,
                m_point = local.transform.position
            };
            local.Damage(hit);
            if (DungeonTrapSet.Log) Plugin.Log.LogInfo($"[Rift][던전] 가시 피해 적용: 최대 체력의 {share:0.##}");
        }

        /// <summary>진자(또는 화살) 명중: 대상 로컬 멤버에게 피해를 준다.</summary>
        private void ApplyPendulumHit(int packedId, Vector3 pos, float fraction, string source = "진자")
        {
            // Unlike spikes, no visual is played here. Only the targeted local member is damaged,
            // by an amount DungeonTrapRules.PendulumDamage derives from max health, current health
            // and the fraction.
            if ((pos - transform.position).sqrMagnitude > EvtMoveMaxRadius * EvtMoveMaxRadius) return;
            Player local = Player.m_localPlayer;
            if (local == null || local.IsDead() || SpectateController.IsSpectating) return;
            if (DungeonSyncCodec.PackPlayerId(local.GetPlayerID()) != packedId) return;
            ArenaLifecycleComponent life = GetComponent<ArenaLifecycleComponent>();
            if (life == null || life.IsDestroyed || !life.IsMember(local)) return;
            float damage = DungeonTrapRules.PendulumDamage(local.GetMaxHealth(), local.GetHealth(), fraction);
            // A zero or negative amount skips the hit but is still logged when trap logging is on.
            if (damage > 0f)
                local.Damage(new HitData(damage)
                {
                    m_dodgeable = false,
                    m_blockable = false,
                    m_point = local.transform.position
                });
            if (DungeonTrapSet.Log) Plugin.Log.LogInfo($"[Rift][던전] {source} 피해 적용: {damage:0.#} (비율 {fraction:0.##})");
        }

        /// <summary>
        /// Arrow hits use the pendulum damage rules and differ only in the log label.
        /// </summary>
        private void ApplyArrowHit(int packedId, Vector3 pos, float fraction) => ApplyPendulumHit(packedId, pos, fraction, "화살");
    }
}
