/*
 * Drives the client-side view of a boss ascent phase around one arena: Init centers it on the
 * arena and reads phase configuration, then later calls add rising pieces, a poison or lava
 * surface, fog, banners and a maze layout that some pieces wait for. Pieces enter through AddPiece
 * for live events or through Restore for a rejoining client with elapsed time. CreatePiece filters
 * duplicates before adding each view to the shared Pieces list, which PushOut, SinkKind,
 * LowerLedge and RemoveKindNow later walk. Update and Clear end the driver either at once or after
 * sinking everything. MistBoomVFX and BoomFlash add a short expanding, fading disc flash near the
 * local player.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Rift.Arena;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Session;
using Rift.Util;
using UnityEngine;

namespace Rift.VFX
{
    // 미로 들어올림 뷰 드라이버.
    internal sealed class AscentDriver : MonoBehaviour
    {
        // Piece view kinds by name: BuildDeck makes the platform tiles, kind 6 is a bridge.
        internal enum PieceKind { PlatformTile = 5, Bridge = 6 }

        /// <summary>
        /// Passed by BuildDeck to each platform tile view in the argument slot where other kinds
        /// pass their local top.
        /// </summary>
        private const float DeckThickness = 1.5f;
        internal BossPhaseController Owner;
        internal AscentCfg Cfg;
        internal Vector3 Center;
        internal float FloorR;
        /// <summary>
        /// Time.time deadline set by OnStart; CreatePiece uses the time left as the warning delay
        /// on first display, and StartRoutine waits until it before PushOut.
        /// </summary>
        internal float WarnUntil;
        internal readonly List<MistAscentPieceView> Pieces = new List<MistAscentPieceView>();
        internal MistPoisonView Poison;
        /// <summary>
        /// _deckParams is read only by BuildDeck for the outer inset; _collapseParams is exposed
        /// read-only through CollapseParams.
        /// </summary>
        Dictionary<string, object> _deckParams, _collapseParams;
        internal Dictionary<string, object> CollapseParams
        {
            get { return _collapseParams; }
        }
        /// <summary>
        /// Time of the last wait message, so OnProgress shows at most one per second.
        /// </summary>
        float _lastWaitMsg;
        /// <summary>
        /// Next Time.time at which Update searches for the arena, giving a 2 second check interval.
        /// </summary>
        float _nextArenaCheck;

        /// <summary>
        /// Decoded maze layout; null until SetMaze succeeds and reset by ClearMaze, and kinds 7 and
        /// up cannot be built while it is null.
        /// </summary>
        internal AshFanMaze.Layout Fan;
        /// <summary>
        /// Lift curve state written by SetLift and read by LiftTop; times are in the same
        /// millisecond clock as PlainsSkillCommon.NowMs.
        /// </summary>
        internal bool LiftOn;
        internal long LiftStartMs;
        internal float LiftFrom;
        internal float LiftTo;
        internal float LiftSeconds;
        /// <summary>
        /// Wall thickness read in SetMaze and used to derive the inner radius of kind 10 pieces.
        /// </summary>
        internal float MazeWall;
        internal AshAscend2Skill.Cfg Stones; // 링 모드일 때만

        internal void Init(BossPhaseController owner, Vector3 center)
        {
            Owner = owner;
            Center = center;
            var arena = MountainSkillCommon.FindArena(center);
            // Without an arena the floor radius falls back to 40 and Center stays at the given
            // point unchanged.
            FloorR = arena != null ? arena.FloorRadius : 40f;
            // 센터를 사냥터 중심으로 잡고, 바닥 높이 y만 생성점 것을 따른다.
            if (arena != null)
                Center = new Vector3(arena.transform.position.x, center.y, arena.transform.position.z);
            // The ascent config id depends on the owner; deck and collapse parameter sets are read
            // once here and kept for later calls.
            Cfg = new AscentCfg(owner.PhaseParams(MistAscentVFX.ParamsIdFor(owner)));
            _deckParams = owner.PhaseParams("mist_deck");
            _collapseParams = owner.PhaseParams("mist_collapse");
            MistZoneBundle.Preload();
            // Ring mode also needs the ash bundle and the stepping-stone config.
            if (Cfg.IsRing)
            {
                AshBundle.Preload();
                Stones = new AshAscend2Skill.Cfg(owner.PhaseParams("ash_ascend_2"));
            }
        }

        void Update()
        {
            // Missing owner, missing boss or a dead boss ends the view on the very next frame,
            // without the arena throttle below.
            if (Owner == null || Owner.Boss == null || Owner.Boss.IsDead())
            {
                Shutdown();
                return;
            }
            if (Time.time < _nextArenaCheck)
                return;
            _nextArenaCheck = Time.time + 2f;
            if (MountainSkillCommon.FindArena(Center) == null)
                Shutdown();
        }

        internal void Clear(bool graceful)
        {
            Plugin.Log.LogInfo("[Rift] 미로 뷰: 드라이버 Clear id=" + GetInstanceID() + " graceful=" + graceful);
            // A non-graceful clear skips the sinking animation and destroys immediately.
            if (!graceful)
            {
                Shutdown();
                return;
            }
            // 로컬 플레이어가 사냥터 안이면 낙하 보호를 걸고, 조각을 모두 가라앉힌다.
            Player p = Player.m_localPlayer;
            if (p != null && MistVFX.LocalInArena(Center))
                ArenaFallProtection.FeatherFor(p, 5f);
            // Sends the same -1 target that OnPoison forwards for negative targets, lowering the
            // surface over 0.6 seconds.
            if (Poison != null) Poison.Set(-1f, 0.6f);
            // A negative kind matches every piece in SinkKind, so all pieces sink over 1.5
            // seconds; the 2.5 second destroy below leaves one second after that.
            SinkKind(-1, 1.5f);
            // 가라앉는 연출이 끝난 뒤에 정리한다.
            Destroy(gameObject, 2.5f);
        }

        // 즉시 종료: 조각 목록을 비우고 드라이버를 파괴한다.
        internal void Shutdown()
        {
            // Unity's overloaded equality makes this true once the object is destroyed, so a late
            // call does nothing.
            if (this == null) return;
            Plugin.Log.LogInfo("[Rift] 미로 뷰: 드라이버 Shutdown id=" + GetInstanceID()
                + " 조각=" + Pieces.Count + " 호출=" + AshMazeView.Caller());
            // Only drops the references; Destroy is not called on the piece views here.
            Pieces.Clear();
            Destroy(gameObject);
        }

        void OnDestroy()
        {
            Plugin.Log.LogInfo("[Rift] 미로 뷰: 드라이버 파괴 id=" + GetInstanceID()
                + " 조각=" + Pieces.Count + " 호출=" + AshMazeView.Caller());
            // The poison view is destroyed explicitly together with the driver.
            if (Poison != null) Destroy(Poison.gameObject);
        }

        internal void Forget(MistAscentPieceView view)
        {
            // Drops the view from the list without destroying it; a view not in the list is
            // ignored by Remove.
            Pieces.Remove(view);
        }

        bool LocalInside()
        {
            // 메시지·낙하 보호는 아레나 판정으로.
            return Player.m_localPlayer != null && MistVFX.LocalInArena(Center);
        }

        // ---- 피드백 ----

        internal void OnStart(float warnSeconds)
        {
            // Set before ShowLavaFloor and before any piece is created so CreatePiece sees the new
            // deadline.
            WarnUntil = Time.time + warnSeconds;
            ShowLavaFloor();
            // The warning routine runs only for a local player inside the arena and only when no
            // maze layout has arrived yet.
            if (LocalInside() && Fan == null)
                StartCoroutine(StartRoutine(warnSeconds));
        }

        IEnumerator StartRoutine(float warn)
        {
            // Not null-checked because OnStart started this routine only after LocalInside
            // succeeded.
            Player self = Player.m_localPlayer;
            self.Message(MessageHud.MessageType.Center, Cfg.IsRing
                ? RiftLocalization.Get("rift_ash_ascent_warn")
                : RiftMistTexts.Get("rift_ascent_warn"));
            // First message lasts 40 percent of the warning, capped at 1.5 seconds: a 5 second
            // warning gives 1.5, a 2 second warning gives 0.8.
            yield return new WaitForSeconds(Mathf.Min(1.5f, warn * 0.4f));
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, RiftMistTexts.Get("rift_ascent_center_clear"));
            // Waits out whatever remains of WarnUntil, clamped to zero, so PushOut happens as the
            // warning ends.
            yield return new WaitForSeconds(Mathf.Max(0f, WarnUntil - Time.time));
            PushOut();
        }

        /// <summary>
        /// Moves the local player horizontally out of the space that rising pieces will fill,
        /// keeping their direction from Center.
        /// </summary>
        void PushOut()
        {
            Player p = Player.m_localPlayer;
            if (p == null || !MistVFX.LocalInArena(Center)) return;
            Vector3 position = p.transform.position;
            float dy = position.y - Center.y;
            // Players more than 1 above the floor height are already off the floor and are left
            // alone.
            if (dy > 1f) return;
            float dx = position.x - Center.x;
            float dz = position.z - Center.z;
            float r = Mathf.Sqrt(dx * dx + dz * dz);
            // A player at the exact center has no direction, so +x is used.
            Vector2 dir = r > 0.01f ? new Vector2(dx, dz) / r : Vector2.right;
            float angle = Mathf.Atan2(dz, dx) * Mathf.Rad2Deg;
            float d = -1f;
            // Inside the boss disc plus 0.5 the player goes outward to BossR + PushOut; with BossR
            // 6 and PushOut 2 a player at radius 4 lands at radius 8.
            if (r <= Cfg.BossR + 0.5f)
                d = Cfg.BossR + Cfg.PushOut;
            else
                foreach (MistAscentPieceView piece in Pieces)
                    if (piece != null && piece.Kind == 4
                        && r >= Cfg.LedgeInner - 0.5f
                        && Mathf.Abs(Mathf.DeltaAngle(angle, LedgeYaw(piece))) <= Cfg.LedgeArc * 0.5f)
                    {
                        d = Cfg.LedgeInner - Cfg.PushOut;
                        break;
                    }
            // Ring mode replaces whatever was chosen above: within LedgeOuter + 0.5 the player
            // goes to LedgeOuter + 0.9, otherwise nowhere.
            if (Cfg.IsRing) // 링 모드: 바닥가 안쪽이면 바닥가 바깥까지 밀어낸다
                d = r <= Cfg.LedgeOuter(FloorR) + 0.5f ? Cfg.LedgeOuter(FloorR) + 0.9f : -1f;
            if (d < 0f) return;
            Vector3 target = new Vector3(Center.x + dir.x * d, Center.y, Center.z + dir.y * d);
            float floorY;
            ArenaFloor.TryGetFloorY(target, MountainSkillCommon.FindArena(Center), out floorY);
            // Placed 0.3 above the arena floor height found at the target point.
            ArenaRespawnInvulnerability.PlaceAt(p, new Vector3(target.x, floorY + 0.3f, target.z));
        }

        static float LedgeYaw(MistAscentPieceView piece)
        {
            // Negated because a positive Unity yaw turns +x toward -z while Atan2(dz, dx) grows
            // from +x toward +z, so both angles are measured in the same sense.
            return -piece.transform.eulerAngles.y;
        }

        internal void AddPiece(int id, Vector3 pos, float f)
        {
            int kind; float radius, top;
            MistAscentLayout.DecodeId(id, out kind, out radius, out top);
            // Accepts kinds up to 4, 6, and 7 through 11; kind 5 tiles come from BuildDeck
            // instead.
            if (kind > 4 && kind != 6
                && (kind < 7 || kind > 11)) return;
            // f packs variant * 1000 + yaw: f = 2045.5 gives yaw 45.5 and variant 2.
            float yaw = f % 1000f;
            int variant = Mathf.RoundToInt((f - yaw) / 1000f);
            // The height is taken from Center, not from the given position.
            CreatePiece(kind, new Vector3(pos.x, Center.y, pos.z), radius, top, yaw, variant, 0.0f);
            // Logs once per loaded type, in ring mode, for the first kind 1 piece above the ledge
            // top.
            if (kind == 1 && !_spiralLogged
                && Cfg.IsRing && top > Cfg.LedgeTop + 0.01f)
            {
                _spiralLogged = true;
                StartCoroutine(LogSpiralViews());
            }
        }

        /// <summary>
        /// Static, so the spiral log is shared by every driver instance.
        /// </summary>
        private static bool _spiralLogged;
        /// <summary>
        /// Difference between local and host poison level at which OnPoison snaps instead of
        /// animating.
        /// </summary>
        private const float PoisonSnapGap = 1.5f;

        IEnumerator LogSpiralViews()
        {
            // Waits 1.5 seconds so the other spiral pieces of the same burst are in the list; with
            // none found the range keeps its MaxValue/MinValue start values.
            yield return new WaitForSeconds(1.5f);
            int n = 0;
            float minY = float.MaxValue, maxY = float.MinValue;
            foreach (MistAscentPieceView pv in Pieces)
            {
                if (pv == null || pv.Kind != 1 || pv.Top <= Cfg.LedgeTop + 0.01f) continue;
                n++;
                minY = Mathf.Min(minY, Center.y + pv.Top);
                maxY = Mathf.Max(maxY, Center.y + pv.Top);
            }
            Plugin.Log.LogInfo("[Rift] 나선 칸 뷰: " + n + "개, 윗면 " + minY.ToString("0.##") + "~" + maxY.ToString("0.##") + "(월드y)"
                + ", 프리팹=" + (AshBundle.Get("Rift_AshStepStone0") != null ? "Rift_AshStepStoneN" : "폴백"));
        }

        // 재입장 복원: 생성 시각부터 지난 시간만큼 진행된 모습으로 조각을 놓는다.
        internal void Restore(List<AscentPiece> pieces)
        {
            // Elapsed time per piece is now minus its spawn time: a piece spawned 4500 ms ago is
            // restored 4.5 seconds into its animation, clamped at zero.
            long now = PlainsSkillCommon.NowMs();
            foreach (AscentPiece p in pieces)
            {
                if (p.Kind <= 4 || p.Kind == 6
                    || (p.Kind >= 7 && p.Kind <= 11))
                    CreatePiece(p.Kind, new Vector3(p.X, Center.y, p.Z), p.Radius, p.Top, p.Yaw, p.Variant,
                        Mathf.Max(0f, (now - p.SpawnMs) / 1000f));
            }
        }

        void CreatePiece(int kind, Vector3 basePos, float radius, float top, float yaw, int variant, float elapsed)
        {
            // 칸은 높이 단계에 따라 차례로 오른다.
            float delay = 0f;
            // Kind 0 steps rise in turn by height: top 3 with StepRise 1 and StepStagger 0.2 waits
            // 0.6 seconds; kind 1 counts steps from BossTop instead.
            if (kind == 0)
                delay = Mathf.Round(top / Cfg.StepRise) * Cfg.StepStagger;
            else if (kind == 1)
                delay = Mathf.Round((top - Cfg.BossTop) / Cfg.StepRise) * Cfg.StepStagger;
            // 재입장 복원이면 경고 시간 전부, 최초 표시면 남은 경고 시간.
            float warn = elapsed > 0f ? Cfg.WarnSeconds : Mathf.Max(0f, WarnUntil - Time.time);
            if (kind >= 7)
            {
                // Kind 8 is never given a view.
                if (kind == 8)
                    return;
                if (Fan == null)
                {
                    // 미로 비트맵이 아직 없으면 기다렸다 만든다.
                    StartCoroutine(CreateWhenMaze(kind, basePos, radius, top, yaw, variant, elapsed));
                    return;
                }
                // Kind 10 starts at the deck inner radius for the current wall thickness, kinds 7
                // and 11 at the center, and the rest at the maze floor inner radius; all span 360
                // degrees with no step delay.
                float innerR = kind == 10
                    ? Fan.DeckInner(MazeWall)
                    : kind == 7 || kind == 11
                        ? 0f
                        : AshFanPieces.FloorInner(Fan);
                float localTop = kind == 10
                    ? top - Fan.CeilingTop // 윗칸 바닥(CeilingTop) = 보스 윗면 0 기준
                    : top;
                Pieces.Add(MistAscentPieceView.Create(this, kind, basePos, radius, top, yaw, variant,
                    innerR, 360f, localTop, warn, Cfg.PieceRise, elapsed));
                return;
            }
            if (kind == 6)
            {
                // One bridge per rounded yaw; a bridge that is already sinking does not block a
                // new one.
                foreach (MistAscentPieceView existing in Pieces)
                    if (existing != null && existing.Kind == 6
                        && Mathf.RoundToInt(existing.Yaw) == Mathf.RoundToInt(yaw) && !existing.Sinking)
                        return;
                Pieces.Add(MistAscentPieceView.Create(this, kind, basePos, radius, top, yaw, variant,
                    0f, 360f, 0.6f, warn, Cfg.PieceRise, elapsed, Cfg.BridgeWidth));
                return;
            }
            // Other kinds are duplicates when kind and top (within 0.05) match a non-sinking view
            // whose x/z position is within 0.05 (0.0025 is 0.05 squared).
            foreach (MistAscentPieceView existing in Pieces)
            {
                if (existing != null && existing.Kind == kind && !existing.Sinking
                    && Mathf.Abs(existing.Top - top) <= 0.05f)
                {
                    Vector2 d = new Vector2(existing.transform.position.x - basePos.x, existing.transform.position.z - basePos.z);
                    if (d.sqrMagnitude <= 0.0025f) return;
                }
            }
            // Ledges get an inner radius and a partial arc; the other kinds are full discs from
            // the center.
            float inner = kind == 4 ? Cfg.LedgeInner : 0f;
            Pieces.Add(MistAscentPieceView.Create(this, kind, basePos, radius, top, yaw, variant,
                inner, kind == 4 ? Cfg.LedgeArc : 360f, top, warn + delay, Cfg.PieceRise, elapsed));
        }

        IEnumerator CreateWhenMaze(int kind, Vector3 basePos, float radius, float top, float yaw, int variant, float elapsed)
        {
            // Polls every 0.1 seconds for up to about 3 seconds while Fan stays null.
            for (float t = 0f; Fan == null && t < 3f; t += 0.1f)
                yield return new WaitForSeconds(0.1f);
            if (Fan == null)
            {
                string zMaze = MistAscentVFX.OwnerZdo(Owner)?.GetString("Rift_AscentMaze", "") ?? "";
                Plugin.Log.LogWarning("[Rift] 미로 뷰: 비트맵 3초 대기 초과 kind="
                    + kind + " ZDO미로=" + (zMaze.Length > 0 ? "있음 -> 재시도" : "없음 -> 조각 생략"));
                // live is false here, so no self-check is started for a maze applied from the ZDO.
                if (zMaze.Length > 0) // ZDO에 비트맵이 있는데 드라이버만 못 받은 경우: 여기서 직접 적용
                    SetMaze(zMaze, false);
            }
            // When the maze is still missing the piece is dropped.
            if (Fan != null) CreatePiece(kind, basePos, radius, top, yaw, variant, elapsed);
        }

        internal void SetMaze(string text, bool live)
        {
            // On failure Fan is null again, so kinds 7 and up wait or are dropped.
            Fan = AshFanMaze.Decode(text);
            if (Fan == null)
            {
                Plugin.Log.LogWarning("[Rift] 미로 문자열 해석 실패 - 미로 표시를 생략");
                return;
            }
            MazeWall = new AshFanMaze.Cfg(Owner.PhaseParams(MistAscentVFX.ParamsIdFor(Owner))).WallThickness;
            AshMazeRespawn.Begin(this);
            // Live mazes get a self-check after warning, rise and one extra second: 5 + 2 + 1
            // gives 8 seconds.
            if (live)
                StartCoroutine(AshMazeView.SelfCheck(this, Cfg.WarnSeconds + Cfg.PieceRise + 1f));
        }

        internal void ClearMaze()
        {
            Fan = null;
            // Sinks kinds 7 to 9 only; kinds 10 and 11 are left as they are.
            for (int k = 7; k <= 9; k++)
                SinkKind(k, Cfg.PieceSink);
        }

        internal void SetLift(long startMs, float from, float to, float seconds)
        {
            LiftOn = true;
            LiftStartMs = startMs;
            LiftFrom = from;
            LiftTo = to;
            // Keeps the lift duration at least 0.1 seconds.
            LiftSeconds = Mathf.Max(0.1f, seconds);
        }

        internal void OnLiftStart(int id, float seconds)
        {
            // Lifts from the maze floor top, or from 0.3 when no maze is set, up to the boss top.
            SetLift(AshLiftMath.DecodeStartMs(id, PlainsSkillCommon.NowMs()), Fan != null ? Fan.FloorTop : 0.3f, Cfg.BossTop, seconds);
        }

        // 들어올림 곡선의 현재 윗면(시간 없으면 휴지값)
        internal float LiftTop(float rest)
        {
            return AshLiftMath.Top(LiftOn, LiftStartMs, LiftFrom, LiftTo, LiftSeconds, PlainsSkillCommon.NowMs(), rest);
        }

        internal void RemoveKindNow(int kind)
        {
            // Iterates a copy because views are removed from Pieces during the loop; unlike
            // SinkKind this destroys without animation.
            foreach (MistAscentPieceView v in Pieces.ToArray())
            {
                if (v == null || v.Kind != kind) continue;
                Pieces.Remove(v);
                Destroy(v.gameObject);
            }
        }

        internal void SinkKind(int kind, float seconds)
        {
            // kind < 0 sinks everything; kind >= 1000 picks the bridge with that rounded yaw, so
            // 1090 sinks the kind 6 bridge at yaw 90; otherwise kind must match exactly. Sunk
            // views are not removed from the list here.
            foreach (MistAscentPieceView p in Pieces.ToArray())
                if (p != null && (kind < 0
                    || (kind >= 1000
                        ? p.Kind == 6 && Mathf.RoundToInt(p.Yaw) == kind - 1000
                        : p.Kind == kind)))
                    p.Sink(seconds);
        }

        internal void OnPoison(float targetMeters, float speed)
        {
            // A negative target lowers an existing surface and never creates one.
            if (targetMeters < 0f)
            {
                if (Poison != null) Poison.Set(-1f, speed);
                return;
            }
            ZNetView zn = Owner != null ? Owner.GetComponent<ZNetView>() : null;
            float hostLevel, lavaFrom, lavaTop;
            bool have = MistAscentVFX.HostPoisonLevelNow(zn != null && zn.IsValid() ? zn.GetZDO() : null,
                out hostLevel, out lavaFrom, out lavaTop);
            // A new view starts at the host level when it could be read, or 0; an existing view
            // jumps to the host level only when off by PoisonSnapGap or more, e.g. 2.0 locally
            // against 4.0 on the host.
            if (Poison == null)
            {
                float start = have ? hostLevel : 0f;
                Poison = MistPoisonView.Create(transform, Center, FloorR, start, Cfg.IsLava);
                LogPoisonView("생성", start, have, hostLevel);
            }
            else if (have && Mathf.Abs(Poison.Level - hostLevel) >= PoisonSnapGap)
            {
                float before = Poison.Level;
                Poison.Snap(hostLevel);
                LogPoisonView("스냅", before, have, hostLevel);
            }
            Poison.Set(targetMeters, speed);
        }

        // 클라별 화염 바닥 수위 로그 - 시작수위와 호출 스택을 남긴다.
        static void LogPoisonView(string what, float startLevel, bool host, float hostLevel)
        {
            // Skipping two frames leaves out this method and its direct caller; at most two
            // further callers are joined with "<-".
            StackFrame[] frames = new StackTrace(2, false).GetFrames();
            List<string> callers = new List<string>();
            if (frames != null)
                for (int i = 0; i < frames.Length && callers.Count < 2; i++)
                {
                    MethodBase m = frames[i].GetMethod();
                    if (m != null)
                        callers.Add(m.DeclaringType?.Name + "." + m.Name);
                }
            Plugin.Log.LogInfo("[Rift] 용암 뷰 " + what + ": 시작수위=" + startLevel.ToString("0.##")
                + ", 호스트수위=" + (host ? hostLevel.ToString("0.##") : "읽기실패")
                + ", 호출=" + string.Join("<-", callers));
        }

        internal void ShowLavaFloor()
        {
            // Lava mode shows its floor at level 0 from the start of the warning, before any
            // OnPoison call.
            if (Cfg.IsLava && Poison == null)
                Poison = MistPoisonView.Create(transform, Center, FloorR, 0f, true);
        }

        internal void RestorePoison(float level, float target, float speed)
        {
            // An existing view is only retargeted here, not moved to the given level.
            if (Poison == null)
                Poison = MistPoisonView.Create(transform, Center, FloorR, level, Cfg.IsLava);
            Poison.Set(target, speed);
        }

        internal void OnFog(int id, float seconds, Vector3 pos)
        {
            if (id == 0)
            {
                // The fog is kept for the longest arrival, the fight, this fade and 30 more
                // seconds: 20 + 60 + 5 + 30 gives 115.
                float padded = Cfg.ArriveMax + Cfg.FightSeconds + seconds + 30f;
                MistVFX.BeginAscentFog(Owner, pos, seconds, Cfg.FogDensityMax, Cfg.OverlayAlphaMax, padded);
            }
            else
                MistVFX.PeakAscentFog(seconds);
        }

        internal void OnProgress(int arrived, int total)
        {
            // At most one wait message per second, shown as arrived/total such as 3/5.
            if (!LocalInside() || Time.time - _lastWaitMsg < 1f) return;
            _lastWaitMsg = Time.time;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, RiftMistAscentTexts.Format("rift_ascent_wait", arrived + "/" + total));
        }

        internal void OnBanner(int id)
        {
            if (!LocalInside()) return;
            // Ids 3 and 4 and any id not listed fall through to the deck warning text.
            string key = id == 0 ? "rift_ascent_fight"
                : id == 1 ? "rift_ascent_timeout"
                : id == 2 ? "rift_surge_warn"
                : id == 5
                    ? "rift_roles_warn"
                : id == 6
                    ? "rift_role_solo"
                : id == 7
                    ? "rift_role_solo_2"
                : id == 8
                    ? "rift_role_solo_3"
                : id == 9
                    ? "rift_verdict_after"
                : id == 10
                    ? "rift_lantern_floor_hint"
                : "rift_deck_warn";
            // Ring mode takes its fight and timeout banners from RiftLocalization instead.
            string message = Cfg.IsRing && id <= 1
                ? RiftLocalization.Get(id == 0 ? "rift_ash_ascent_fight" : "rift_ash_ascent_timeout")
                : RiftMistTexts.Get(key);
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
        }

        internal void LowerLedge(float seconds)
        {
            // Every ledge view is lowered to the boss top over the given time.
            foreach (MistAscentPieceView piece in Pieces.ToArray())
                if (piece != null && piece.Kind == 4)
                    piece.LowerTo(Cfg.BossTop, seconds, 4f);
        }

        internal void BuildDeck(int rings, int sectors, float riseSeconds, float elapsed)
        {
            // At least one ring and three sectors.
            rings = Mathf.Max(1, rings);
            sectors = Mathf.Max(3, sectors);
            // Outer edge is the floor radius minus the inset (default 0.5) but never less than
            // BossR + 1.
            float outer = Mathf.Max(Cfg.BossR + 1f, FloorR - (float)RiftJson.GetNum(_deckParams, "deckOuterInset", 0.5));
            for (int ring = 0; ring < rings; ring++)
            {
                // Rings split BossR to outer evenly: BossR 6, outer 36, 3 rings give 6-16, 16-26
                // and 26-36.
                float r0 = Mathf.Lerp(Cfg.BossR, outer, (float)ring / rings);
                float r1 = Mathf.Lerp(Cfg.BossR, outer, (float)(ring + 1) / rings);
                for (int sector = 0; sector < sectors; sector++)
                {
                    // Sector centers sit mid-arc, so 8 sectors put the first tile at 22.5 degrees
                    // with a 45 degree arc.
                    float yaw = 360f * (sector + 0.5f) / sectors;
                    // Each tile is delayed 0.15 seconds per ring, so outer rings rise later;
                    // BuildDeck does not check for existing tiles.
                    Pieces.Add(MistAscentPieceView.Create(this, 5, new Vector3(Center.x, Center.y, Center.z),
                        r1, Cfg.BossTop, yaw, 0, r0, 360f / sectors, DeckThickness, ring * 0.15f,
                        riseSeconds, elapsed));
                }
            }
            Player p = Player.m_localPlayer;
            // Only on a fresh build (no elapsed time) does a local player inside the arena get
            // handled.
            if (elapsed <= 0f && p != null && MistVFX.LocalInArena(Center))
            {
                Vector3 ppos = p.transform.position;
                float dist = Mathf.Sqrt((ppos.x - Center.x) * (ppos.x - Center.x) + (ppos.z - Center.z) * (ppos.z - Center.z));
                // A player standing on the deck area within 2 above the floor is lifted onto the
                // deck top plus 0.3; feather fall is given to any player inside the arena for the
                // rise time plus 1.5 seconds.
                if (dist > Cfg.BossR && dist < outer && ppos.y - Center.y < 2f)
                    ArenaRespawnInvulnerability.PlaceAt(p, new Vector3(ppos.x, Center.y + Cfg.BossTop + 0.3f, ppos.z));
                ArenaFallProtection.FeatherFor(p, riseSeconds + 1.5f);
            }
        }
    }

    // 폭발 섬광 연출.
    internal static class MistBoomVFX
    {
        internal static void Boom(Vector3 pos, float radius)
        {
            Flash(pos, radius, new Color(1f, 0.28f, 0.2f, 1f));
        }

        // 로컬 플레이어 근처에서만 퍼지는 원판 섬광을 만든다.
        internal static void Flash(Vector3 pos, float radius, Color color)
        {
            // Nothing is created farther than 90 from the local player; the flash sits 0.2 above
            // the point and is destroyed after 2 seconds at most.
            if (!MistAscentVFX.NearLocal(pos, 90f)) return;
            GameObject go = new GameObject("Rift_MistBoom");
            go.transform.position = new Vector3(pos.x, pos.y + 0.2f, pos.z);
            BoomFlash flash = go.AddComponent<BoomFlash>();
            // The radius is at least 1.
            flash.Init(Mathf.Max(1f, radius), color);
            UnityEngine.Object.Destroy(go, 2f);
        }
    }

    internal sealed class BoomFlash : MonoBehaviour
    {
        /// <summary>
        /// Flash duration in seconds; Update destroys the object once it is reached.
        /// </summary>
        private const float Life = 0.7f;
        private Material _mat;
        private Transform _disc;
        private float _born;
        private float _radius;

        internal void Init(float radius, Color color)
        {
            _radius = radius;
            _born = Time.time;
            _color = color;
            _mat = MistVFX.NewMat(new Color(color.r, color.g, color.b, 0.35f));
            GameObject disc = MistVFX.NewDisc(transform, "Disc", _mat, 0.1f);
            disc.transform.localPosition = Vector3.zero;
            _disc = disc.transform;
        }

        void Update()
        {
            float t = Mathf.Clamp01((Time.time - _born) / Life);
            // The radius grows with the square root of time, so it spreads fast at first: at t =
            // 0.25 it is halfway from 0.1 to the full radius.
            float r = Mathf.Lerp(0.1f, _radius, Mathf.Sqrt(t));
            if (_disc != null) _disc.localScale = new Vector3(r, 1f, r);
            // Alpha fades linearly from 0.35 to zero over the life.
            if (_mat != null) _mat.color = new Color(_color.r, _color.g, _color.b, 0.35f * (1f - t));
            if (t >= 1f) Destroy(gameObject);
        }

        /// <summary>
        /// Default colour, replaced by Init.
        /// </summary>
        private Color _color = new Color(1f, 0.28f, 0.2f, 1f);
    }
}
