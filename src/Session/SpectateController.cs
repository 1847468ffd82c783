/*
 * Turns a dead match participant into a spectator camera for one arena slot. Begin records the
 * slot and player ID as static state, sets a ZDO flag that other clients read, holds the vanilla
 * respawn with a very long timer and creates one persistent instance that builds the UI. Every
 * frame the instance checks the local player, polls the arena every half second for living member
 * targets and handles cycling, orbit and zoom input. The GameCamera postfix then places the camera
 * around the chosen target, and the Hud postfix hides the black, loading, sleep and teleport
 * overlays. EndSpectate clears the flag and per-player arena state, then requests an immediate
 * respawn.
 */
using System.Collections.Generic;
using HarmonyLib;
using Rift.Arena;
using Rift.UI;
using Rift.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Rift.Session
{
    /// <summary>
    /// 매치 아레나(slot) 관전 모드. 참여 중 사망한 플레이어는 이 모드로 관전 전용 유령이 된다.
    ///
    /// 신뢰성 원칙:
    ///  1) 부활고착: 사망 시 Game.RequestRespawn(긴 값)로 바닐라 부활창을 억제, 관전 종료 시 해제.
    ///  2) Upstream 토글 파손 방지: m_isSleeping을 건드리지 않는다.
    ///  3) 관전 상태는 재생성되는 Player 인스턴스가 아니라 플레이어 ID 기준으로 추적한다.
    /// </summary>
    internal class SpectateController : MonoBehaviour
    {
        /// <summary>타 클라 로컬 Player에 실리는 관전 플래그 ZDO 키(즉시 제외/리니어 판정용).</summary>
        internal const string ZdoKey = "Rift_Spectating";

        /// <summary>해제 전까지 바닐라 부활창 차단용 대기 시간(초).</summary>
        internal const float HoldRespawnSeconds = 36000f;

        /// <summary>
        /// Created lazily by the first Begin and kept across scene loads; the static API reaches
        /// the camera, UI and target state through it.
        /// </summary>
        private static SpectateController _inst;
        /// <summary>
        /// Spectating is tied to this ID rather than a Player object, so Update aborts when the
        /// local player no longer has this ID.
        /// </summary>
        private static long _playerId;
        /// <summary>
        /// Cleared in Begin, so the "excluded" center message appears at most once per spectating
        /// session.
        /// </summary>
        private static bool _excludedNotified;

        internal static bool IsSpectating { get; private set; }

        /// <summary>관전 중이거나 관전 종료 직후 사망 상태인 경우 클리어 처리에서 제외한다.</summary>
        internal static bool ExcludedFromClear(Player local)
        {
            // Also covers a short window after the end. If spectating ended at t=100, a dead
            // player is still excluded at t=105 but not at t=111. _lastEndTime starts at -1000, so
            // this never applies before a first session.
            bool excluded = IsSpectating || (Time.time - _lastEndTime < 10f && local != null && local.IsDead());
            if (excluded && !_excludedNotified && local != null)
            {
                _excludedNotified = true;
                local.Message(MessageHud.MessageType.Center, RiftSpectateTexts.Get("rift_spectate_excluded"), 0, null);
            }
            return excluded;
        }

        /// <summary>해당 슬롯에서 관전 중이었는지(현재/직전 — 부활 재판정 상태 방어용).</summary>
        internal static bool WasSpectating(int slotIndex)
        {
            // Has a longer 120-second memory than ExcludedFromClear, keyed by the last slot that
            // ended.
            return (IsSpectating && _slot == slotIndex) || (_lastSlot == slotIndex && Time.time - _lastEndTime < 120f);
        }

        /// <summary>다른 플레이어의 관전 플래그(호스트 권위 ZDO)를 읽는다(타 클라 로컬 필터용).</summary>
        internal static bool IsSpectator(Player p)
        {
            if (p == null) return false;
            // The local player answers from the static flag, so this works even before its own ZDO
            // write is seen.
            if (p == Player.m_localPlayer) return IsSpectating;
            var nv = p.GetComponent<ZNetView>();
            var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // A missing key reads as 0, so players who never spectated are not spectators.
            return zdo != null && zdo.GetInt(ZdoKey, 0) == 1;
        }

        private static void SetZdoFlag(Player p, int value)
        {
            var nv = p != null ? p.GetComponent<ZNetView>() : null;
            var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // Only the ZDO owner writes the flag, so a call on a non-owned player does nothing.
            if (zdo != null && zdo.IsOwner()) zdo.Set(ZdoKey, value);
        }

        internal static void Begin(Player player, int slotIndex)
        {
            // A second Begin while already spectating is ignored and keeps the first session's
            // slot and player ID.
            if (IsSpectating || player == null || Game.instance == null) return;

            _excludedNotified = false;
            IsSpectating = true;
            _slot = slotIndex;
            _playerId = player.GetPlayerID();
            SetZdoFlag(player, 1);
            // This long timer keeps the vanilla respawn from firing while spectating; EndSpectate
            // replaces it with a zero delay.
            Game.instance.RequestRespawn(HoldRespawnSeconds, true);

            if (_inst == null)
            {
                var go = new GameObject("Rift_SpectateController");
                DontDestroyOnLoad(go);
                _inst = go.AddComponent<SpectateController>();
            }
            // Resets the per-session target, smoothing and poll state and builds the UI if it is
            // absent.
            _inst.OnBegin(player);
            Plugin.Log.LogWarning($"[Rift] 관전 시작: slot={slotIndex} 플레이어={player.GetPlayerName()}");
        }

        internal static void EndForSlot(int slotIndex, string reason)
        {
            // A negative slot index ends spectating whatever slot is active.
            if (IsSpectating && (_slot == slotIndex || slotIndex < 0)) EndSpectate(reason);
        }

        internal static void EndSpectate(string reason)
        {
            if (!IsSpectating) return;

            IsSpectating = false;
            // These two records feed WasSpectating and ExcludedFromClear after the session is
            // over.
            _lastSlot = _slot;
            _lastEndTime = Time.time;
            long playerId = _playerId;
            var player = Player.m_localPlayer;
            // The flag is cleared only when the current local player is the same character that
            // started spectating.
            if (player != null && player.GetPlayerID() == playerId) SetZdoFlag(player, 0);
            // The spawn point is restored before the zero-delay respawn below, so the player comes
            // back at the original spawn point.
            ArenaDeathState.RestoreOriginalSpawnPoint(playerId);
            ReturnPositionRegistry.Clear(playerId);
            ArenaDeathState.Clear(playerId);
            if (_inst != null) _inst.OnEnd();

            Plugin.Log.LogWarning($"[Rift] 관전 종료({reason}) - 원래 부활지점으로 부활");
            // Needs both Game and ZNet; without them the respawn hold set in Begin is not replaced
            // here.
            if (Game.instance != null && ZNet.instance != null) Game.instance.RequestRespawn(0f, true);
        }

        /// <summary>플레이어 파괴 등 비정상 상황 - 정리만 수행.</summary>
        private static void Abort()
        {
            // Unlike EndSpectate, only the flag and UI are reset; the last slot and end time stay
            // unchanged.
            IsSpectating = false;
            if (_inst != null) _inst.OnEnd();
        }

        // ---------- instance ----------

        private Player _target;
        private readonly List<Player> _targets = new List<Player>();
        private float _nextPoll;
        private int _diagTargets = -1, _diagPending = -1;
        /// <summary>
        /// -1 means "not counting"; otherwise it is the Time.time when targets and pending players
        /// first became zero.
        /// </summary>
        private float _emptySince = -1f;               // 대상·대기자 0 -> 재생성 공백 유예: 이 시간 넘기면 강제 종료
        /// <summary>
        /// Orbit state: yaw and pitch in degrees and camera distance from the look point.
        /// </summary>
        private float _yaw, _pitch = 25f, _dist = 6f;
        private Vector3 _smooth;
        private bool _hasSmooth;

        private GameObject _uiRoot;
        private Text _nameText;
        private SpectateHud _hud;
        private Font _font;

        private static int _slot = -1;
        private static int _lastSlot = -1;
        private static float _lastEndTime = -1000f;

        private void OnBegin(Player local)
        {
            _target = null;
            _targets.Clear();
            _emptySince = -1f;
            _hasSmooth = false;
            _nextPoll = 0f;
            // Starts from the current camera yaw, so the view does not jump when spectating
            // begins.
            _yaw = Camera.main != null ? Camera.main.transform.eulerAngles.y : local.transform.eulerAngles.y;
            BuildUi();
            local.Message(MessageHud.MessageType.Center, RiftSpectateTexts.Get("rift_spectate_start"), 0, null);
        }

        private void OnEnd()
        {
            _target = null;
            _targets.Clear();
            if (_uiRoot != null) Destroy(_uiRoot);
            _uiRoot = null;
            _nameText = null;
            _hud = null;
        }

        private void BuildUi()
        {
            // Idempotent: a UI that already exists is reused.
            if (_uiRoot != null) return;

            if (_font == null) _font = Resources.GetBuiltinResource<Font>("Arial.ttf");

            _uiRoot = new GameObject("Rift_SpectateUi");
            _uiRoot.transform.SetParent(transform, false);

            var canvas = _uiRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 195;

            var scaler = _uiRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales against 1920x1080 with a 0.5 blend of width and height, so the fixed offsets
            // below keep their proportions.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            // The name sits 150 units above the bottom edge and the hint 100 units above it.
            _nameText = MakeText("Name", 38, new Vector2(0f, 150f));
            var hint = MakeText("Hint", 22, new Vector2(0f, 100f));
            hint.text = RiftSpectateTexts.Get("rift_spectate_hint");

            _hud = new SpectateHud(_uiRoot.transform, _font);
        }

        private Text MakeText(string name, int size, Vector2 anchoredPos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_uiRoot.transform, false);
            var t = go.AddComponent<Text>();
            t.font = _font;
            t.fontSize = size;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = Color.white;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            var sh = go.AddComponent<Outline>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.9f);

            // 기본 레이아웃은 화면 하단 중앙 기준으로 통일한다.
            var rt = t.rectTransform;
            // Bottom-centre anchoring makes anchoredPos an offset from the bottom middle of the
            // screen.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(1600f, 60f);
            rt.anchoredPosition = anchoredPos;
            return t;
        }

        private void Update()
        {
            if (!IsSpectating) return;
            var local = Player.m_localPlayer;
            // Aborts if the local player is gone, has respawned (no longer dead) or is a different
            // character.
            if (local == null || !local.IsDead() || local.GetPlayerID() != _playerId)
            {
                Abort();
                return;
            }

            if (Time.time >= _nextPoll)
            {
                // Poll can end spectating, so input and UI are skipped for the rest of that frame.
                _nextPoll = Time.time + PollInterval;
                Poll(local);
                if (!IsSpectating) return;
            }

            HandleInput();
            RefreshUi();
        }

        private const float PollInterval = 0.5f;

        /// <summary>
        /// 대상 목록/종료 판정 폴링.
        /// 층 스폰 왕복 동안 Members가 비어 보일 수 있으므로, 단순 시점 판정이 아니라
        /// "비어 있는 상황이 3초 넘게 지속"일 때만 종료한다.
        /// </summary>
        private void Poll(Player local)
        {
            ArenaLifecycleComponent arena;
            // A missing or destroyed arena ends the session at once; no grace period applies.
            if (!ArenaSpawnCoordinator.TryGetLifecycle(_slot, out arena) || arena == null || arena.IsDestroyed)
            {
                EndSpectate("아레나 소멸");
                return;
            }
            if (arena.IsCleared())
            {
                EndSpectate("클리어 귀환");
                return;
            }

            _targets.Clear();
            int pending = 0;
            foreach (var p in Player.GetAllPlayers())
            {
                // Other spectators and the local player are never targets.
                if (p == null || p == local || IsSpectator(p)) continue;
                if (!arena.IsMember(p)) continue;
                // Members more than 200 units from the arena centre are ignored entirely, neither
                // targets nor pending.
                if (Vector3.Distance(p.transform.position, arena.transform.position) > MemberPresenceRange) continue;
                // Dead members count as pending, which keeps the session alive without making them
                // targets.
                if (p.IsDead()) pending++;
                else _targets.Add(p);
            }
            // Sorting by player ID gives a stable cycling order across polls.
            _targets.Sort((a, b) => a.GetPlayerID().CompareTo(b.GetPlayerID()));

            // Logs only when the counts change, not on every poll.
            if (_targets.Count != _diagTargets || pending != _diagPending)
            {
                _diagTargets = _targets.Count;
                _diagPending = pending;
                Plugin.Log.LogWarning($"[Rift] 관전 대상 변화: 대상={_targets.Count} 부활대기={pending} 전체플레이어={Player.GetAllPlayers().Count} 반경={arena.Radius:0.#} slot={_slot}");
            }

            // Ends only after an empty spell lasts 3 seconds. Empty first seen at t=10 sets
            // _emptySince=10, polls at 10.5 to 12.5 wait, and the poll at t=13 ends the session.
            // Any non-empty poll resets the timer.
            if (_targets.Count == 0 && pending == 0)
            {
                if (_emptySince < 0f) _emptySince = Time.time;
                else if (Time.time - _emptySince >= EmptyGraceSeconds) { EndSpectate("참여 인원 전원 탈락"); return; }
            }
            else _emptySince = -1f;

            // Keeps the current target while it is still valid; otherwise falls back to the lowest
            // ID or to none.
            if (_target == null || !_targets.Contains(_target))
                _target = _targets.Count > 0 ? _targets[0] : null;
        }

        private const float EmptyGraceSeconds = 3f;
        private const float MemberPresenceRange = 200f;

        /// <summary>채팅/인벤토리/콘솔/메뉴가 열린 동안 마우스·키 입력을 전부 무시.</summary>
        private static bool InputBlocked() =>
            (Chat.instance != null && Chat.instance.HasFocus()) ||
            Console.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible() ||
            TextInput.IsVisible();

        private void HandleInput()
        {
            // Cycling, rotation and zoom are all ignored while chat, console, inventory, menu or
            // text input is open.
            if (InputBlocked()) return;

            // Right arrow or right mouse moves forward; left arrow or left mouse moves back. Right
            // wins if both happen in one frame.
            if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetMouseButtonDown(1))
            {
                Cycle(+1);
                _hud?.Press(+1);
            }
            else if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetMouseButtonDown(0))
            {
                Cycle(-1);
                _hud?.Press(-1);
            }

            // 마우스 회전은 Cursor.lockState == Locked일 때만(게임플레이 동기).
            if (Cursor.lockState == CursorLockMode.Locked)
            {
                _yaw += Input.GetAxis("Mouse X") * MouseSens;
                // Mouse-up lowers the pitch; the result is clamped between -15 and 75 degrees.
                _pitch = Mathf.Clamp(_pitch - Input.GetAxis("Mouse Y") * MouseSens, -15f, 75f);
            }

            // Each frame the scroll changes the distance by at most 1 unit, within 3 to 14.
            _dist = Mathf.Clamp(_dist - Mathf.Clamp(Input.mouseScrollDelta.y, -1f, 1f), 3f, 14f);
        }
        private const float MouseSens = 2.2f;

        private void Cycle(int dir)
        {
            if (_targets.Count == 0) return;
            int idx = _target != null ? _targets.IndexOf(_target) : -1;
            // Double modulo wraps negatives. With 3 targets and idx 0, dir -1 gives ((-1%3)+3)%3 =
            // 2. With no current target (idx -1), dir +1 picks 0 and dir -1 picks 1.
            _target = _targets[((idx + dir) % _targets.Count + _targets.Count) % _targets.Count];
            _hasSmooth = false; // 대상 전환 시 보간 스냅
        }

        private void RefreshUi()
        {
            _hud?.Tick();
            if (_nameText == null) return;
            // Shows the target name between arrow marks, or the no-target text.
            _nameText.text = _target != null ? "<  " + _target.GetPlayerName() + "  >" : RiftSpectateTexts.Get("rift_spectate_notarget");
        }

        // ---------- camera ----------

        /// <summary>카메라를 관전 대상 위에 고정한다.</summary>
        internal static void ApplyCamera(GameCamera cam)
        {
            // Without a target the vanilla camera placement is left as it is.
            if (!IsSpectating || _inst == null || _inst._target == null || cam == null) return;
            _inst.PlaceCamera(cam.transform);
        }

        private void PlaceCamera(Transform camTf)
        {
            // Looks at a point 1.6 units above the target's position.
            var desired = _target.transform.position + Vector3.up * 1.6f;
            // Frame-rate independent smoothing on unscaled time: at 60 fps the step is 1 -
            // exp(-0.2) ≈ 0.18 of the remaining gap. The first frame, or the first after a target
            // switch, snaps.
            _smooth = _hasSmooth ? Vector3.Lerp(_smooth, desired, 1f - Mathf.Exp(-12f * Time.unscaledDeltaTime)) : desired;
            _hasSmooth = true;

            var rot = Quaternion.Euler(_pitch, _yaw, 0f);
            // The camera sits _dist units behind the look point along the orbit rotation and faces
            // it.
            camTf.position = _smooth - rot * Vector3.forward * _dist;
            camTf.rotation = rot;
        }
    }

    /// <summary>
    /// 관전 HUD 우하단의 마우스/버튼 아이콘.
    /// 마우스 아이콘은 고정, 버튼과 곁에서 튀어나오는 화살표만 스프라이트를 교체해 누름 피드백을 준다.
    /// 평소에는 해당 방향의 화살표가 "예시 모드"로 주기 점등되고, 실제 입력 순간에만 버튼이 눌린다.
    /// </summary>
    internal sealed class SpectateHud
    {
        /// <summary>
        /// Demo cycle of 2.4 s with 0.4 s lit phases; a real press lights for 0.18 s; idle arrows
        /// are at 40% alpha.
        /// </summary>
        private const float DemoPeriod = 2.4f, DemoHold = 0.4f, RealHold = 0.18f, IdleArrowAlpha = 0.4f;
        private const float IconSize = 230f, ArrowSize = 84f;
        private Image _btnL, _btnR, _arrowL, _arrowR;
        private Sprite _lUp, _lDown, _rUp, _rDown;
        /// <summary>
        /// Start far in the past, so no real-press highlight shows before the first press.
        /// </summary>
        private float _realL = -10f, _realR = -10f;

        internal SpectateHud(Transform canvasRoot, Font font)
        {
            var go = new GameObject("Rift_SpectateHud", typeof(RectTransform));
            go.transform.SetParent(canvasRoot, false);
            var rt = (RectTransform)go.transform;
            // Bottom-right anchoring; the panel sits 50 units in from the right edge and 40 up.
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);  // 우하단 앵커
            rt.pivot = new Vector2(1f, 0f);
            rt.sizeDelta = new Vector2(520f, 360f);
            rt.anchoredPosition = new Vector2(-50f, 40f);

            BuildIcons(rt);
            MakeText(rt, font, RiftSpectateTexts.Get("rift_spectate_exit"));
        }

        private void BuildIcons(RectTransform parent)
        {
            var body = RiftSpectateBundle.GetSprite("Spectate_MouseBody");
            _lUp = RiftSpectateBundle.GetSprite("Spectate_BtnL_Up");
            _lDown = RiftSpectateBundle.GetSprite("Spectate_BtnL_Down");
            _rUp = RiftSpectateBundle.GetSprite("Spectate_BtnR_Up");
            _rDown = RiftSpectateBundle.GetSprite("Spectate_BtnR_Down");
            var aL = RiftSpectateBundle.GetSprite("Spectate_ArrowL");
            var aR = RiftSpectateBundle.GetSprite("Spectate_ArrowR");
            // If any sprite is missing, no icons are built; _btnL stays null, so Tick becomes a
            // no-op.
            if (body == null || _lUp == null || _lDown == null || _rUp == null || _rDown == null || aL == null || aR == null) return;

            MakeImage(parent, "Body", body, new Vector2(0f, -10f), IconSize);
            _btnL = MakeImage(parent, "BtnL", _lUp, new Vector2(0f, -10f), IconSize);
            _btnR = MakeImage(parent, "BtnR", _rUp, new Vector2(0f, -10f), IconSize);
            // Arrows sit 169 units left and right of centre and 79 units below the top.
            const float spread = 169f;
            _arrowL = MakeImage(parent, "ArrowL", aL, new Vector2(-spread, -79f), ArrowSize);
            _arrowR = MakeImage(parent, "ArrowR", aR, new Vector2(spread, -79f), ArrowSize);
        }

        private static Image MakeImage(RectTransform parent, string name, Sprite sprite, Vector2 pos, float size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.raycastTarget = false;
            img.preserveAspect = true;
            var rt = (RectTransform)go.transform;
            // Top-centre anchoring makes the positions offsets from the panel's top middle.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(size, size);
            rt.anchoredPosition = pos;
            return img;
        }

        private static void MakeText(RectTransform parent, Font font, string text)
        {
            var go = new GameObject("ExitText", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<Text>();
            t.font = font;
            t.fontSize = 34;
            t.fontStyle = FontStyle.Bold;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = Color.white;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.text = text;
            var sh = go.AddComponent<Outline>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.9f);
            var rt = t.rectTransform;
            // Exit text is pinned to the panel's bottom centre, 8 units up.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(520f, 50f);
            rt.anchoredPosition = new Vector2(0f, 8f);
        }

        /// <summary>실제 입력 알림(+1=우, -1=좌) - 방향 버튼 눌림을 잠깐 킨다.</summary>
        internal void Press(int dir)
        {
            // Uses unscaled time to match Tick; a dir of 0 is ignored.
            if (dir < 0) _realL = Time.unscaledTime;
            else if (dir > 0) _realR = Time.unscaledTime;
        }

        /// <summary>매 프레임 상태 갱신 - 예시 주기 점등 + 실제 입력 오버레이.</summary>
        internal void Tick()
        {
            // Null only when BuildIcons bailed out on a missing sprite.
            if (_btnL == null) return;
            float t = Time.unscaledTime;
            // Left demo is lit for cyc 0 to 0.4 and right demo for 1.2 to 1.6. For example, t=5.0
            // gives cyc 0.2, so the left demo is on.
            float cyc = t % DemoPeriod;
            bool demoL = cyc < DemoHold;                              // 왼쪽 버튼 예시(좌클릭 시연)
            bool demoR = cyc >= DemoHold * 3f && cyc < DemoHold * 4f; // 오른쪽 버튼 예시(우클릭 시연)
            // A real press stays lit for 0.18 s after Press.
            bool realL = t - _realL < RealHold;
            bool realR = t - _realR < RealHold;
            Apply(_btnL, _arrowL, _lUp, _lDown, demoL, realL);
            Apply(_btnR, _arrowR, _rUp, _rDown, demoR, realR);
        }

        private static void Apply(Image btn, Image arrow, Sprite up, Sprite down, bool demo, bool real)
        {
            bool on = demo || real;
            btn.sprite = on ? down : up;
            // Arrow scale is 1.25 for a real press, 1.1 for a demo and 1 when idle.
            float s = real ? 1.25f : (demo ? 1.1f : 1f);
            arrow.transform.localScale = new Vector3(s, s, 1f);
            var c = real ? new Color(1f, 0.9f, 0.4f, 1f) : Color.white;  // 실제 입력은 호박색 강조
            // Lit arrows are fully opaque; idle ones drop to IdleArrowAlpha.
            c.a = on ? 1f : IdleArrowAlpha;
            arrow.color = c;
        }
    }

    /// <summary>유령(자식 컨트롤러)이어도 대상 시점으로 따라가게 한다.</summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class GameCamera_UpdateCamera_SpectatePatch
    {
        /// <summary>
        /// Runs after the vanilla camera update, so this placement overrides it for the frame.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(GameCamera __instance)
        {
            if (!SpectateController.IsSpectating) return;
            SpectateController.ApplyCamera(__instance);
        }
    }

    /// <summary>
    /// 관전자에게 "사망 -> 진행바 -> 부활" 흐름을 숨기고, 바닐라 암전/로딩/수면 오버레이만 숨긴다.
    ///
    /// Hud.UpdateBlackScreen이 로딩 화면을 켜고 덮어쓴 뒤 실행 순서가 뒤바뀔 수 있으므로
    /// Prefix가 아니라 Postfix에서 이 관전 프레임의 모든 강제 켜짐을 되돌린다.
    /// 이 Canvas와 RiftSpectateUi는 별도 object라 영향이 없다.
    /// </summary>
    [HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
    internal static class Hud_UpdateBlackScreen_SpectatePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Hud __instance)
        {
            // Outside spectating, or with no loading screen, the vanilla overlays are left
            // untouched.
            if (!SpectateController.IsSpectating || __instance.m_loadingScreen == null) return;

            // Both alpha and active state are reset, since the vanilla update may have turned
            // either on this frame.
            __instance.m_loadingScreen.alpha = 0f;
            __instance.m_loadingScreen.gameObject.SetActive(false);
            if (__instance.m_loadingProgress != null) __instance.m_loadingProgress.SetActive(false);
            if (__instance.m_sleepingProgress != null) __instance.m_sleepingProgress.SetActive(false);
            if (__instance.m_teleportingProgress != null) __instance.m_teleportingProgress.SetActive(false);
        }
    }
}
