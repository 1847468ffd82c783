/*
 * Replaces the local player's respawn with a follow camera while they are dead in an arena slot,
 * and keeps the session in static fields so other code can query it without the instance. Begin
 * holds the vanilla respawn with a very long delay, marks the player's ZDO and creates one
 * persistent controller. The controller's Update polls the arena every half second, rebuilds the
 * list of living, non-spectating players inside the arena radius, handles input and refreshes the
 * name label, while a Harmony postfix on GameCamera.UpdateCamera overwrites the camera each frame.
 * EndSpectate restores the spawn point and releases the hold; Abort only drops the state. A debug
 * option also makes the local player and untamed non-player characters report god mode inside
 * active arenas.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Rift.Arena;
using Rift.Util;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;

namespace Rift.Session {

    /// <summary>
    /// 사망한 플레이어 전용 관전 카메라. 추가 캐릭터 생성 없이 살아 있는 아레나 참가자를 따라가는 시점만 전환한다.
    ///
    /// 동작: 본인 사망 시 Begin으로 시작 → 좌클릭/→(다음)·우클릭/←(이전) 대상 순환, 마우스 시점·휠 줌
    ///   → 아레나 소멸/클리어/활성 인원 0 시 EndSpectate로 원래 부활지점에서 부활.
    /// </summary>
    internal class SpectateController : MonoBehaviour {

        /// <summary>
        /// This is the local flag; other clients see the same state through the ZdoKey int on the
        /// player's ZDO.
        /// </summary>
        internal static bool IsSpectating { get; private set; }
        internal const string ZdoKey = "Rift_Spectating";
        /// <summary>
        /// 36000 seconds is ten hours, which keeps the vanilla respawn from firing during a
        /// spectate until EndSpectate requests a zero-second one.
        /// </summary>
        internal const float HoldRespawnSeconds = 36000f;
        private const float PollInterval = 0.5f;
        private const float EmptyGraceSeconds = 3f;

        private static SpectateController _inst;
        private static int _slot = -1;
        private static int _lastSlot = -1;
        /// <summary>
        /// Starts far in the past, so the 10 s and 120 s windows after an end stay closed until a
        /// spectate has actually ended.
        /// </summary>
        private static float _lastEndTime = -1000f;
        private static long _playerId;
        /// <summary>
        /// Reset by Begin, so the exclusion message shows once per spectate session.
        /// </summary>
        private static bool _excludedNotified;

        private Player _target;
        private readonly List<Player> _targets = new List<Player>();
        private float _nextPoll;
        /// <summary>
        /// Time at which both the target list and the dead count were first seen empty, or negative
        /// while they are not.
        /// </summary>
        private float _emptySince = -1f;
        private float _yaw;
        private float _pitch = 25f;
        private float _dist = 6f;
        private Vector3 _smooth;
        private bool _hasSmooth;
        internal static bool ExcludedFromClear(Player local) {
            // True while spectating, and for 10 s after an end while the local player is still
            // dead.
            bool st = IsSpectating || (Time.time - _lastEndTime < 10f && local != null && local.IsDead());
            if (st && !_excludedNotified && local != null) {
                _excludedNotified = true;
                local.Message(MessageHud.MessageType.Center, RiftSpectateTexts.Get("rift_spectate_excluded"));
            }
            return st;
        }

        /// <summary>
        /// Matches the current slot while spectating, or the last ended slot for 120 s afterwards.
        /// </summary>
        internal static bool WasSpectating(int slotIndex) =>
            (IsSpectating && _slot == slotIndex)
            || (_lastSlot == slotIndex && Time.time - _lastEndTime < 120f);

        /// <summary>이 플레이어가 관전 중인지(ZDO 복제 플래그) — 스탯/룩 표시 제외용.</summary>
        internal static bool IsSpectator(Player p) {
            if (p == null) return false;
            // The local player is answered from the static flag, other players from their
            // replicated ZDO, where only the value 1 counts.
            if (p == Player.m_localPlayer) return IsSpectating;
            var nv = p.GetComponent<ZNetView>();
            var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            return z != null && z.GetInt(ZdoKey, 0) == 1;
        }

        private static void SetZdoFlag(Player p, int value) {
            var nv = p != null ? p.GetComponent<ZNetView>() : null;
            var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // Only the ZDO owner writes the flag; on a non-owned or invalid view the call does
            // nothing.
            if (z != null && z.IsOwner()) z.Set(ZdoKey, value);
        }

        /// <summary>사망 확정 시 호출 — 부활 대신 관전을 시작한다.</summary>
        internal static void Begin(Player player, int slotIndex) {
            // A second Begin while already spectating is ignored, so the slot and player id stay
            // those of the first call.
            if (IsSpectating || player == null || Game.instance == null) return;
            _excludedNotified = false;
            IsSpectating = true;
            _slot = slotIndex;
            _playerId = player.GetPlayerID();
            SetZdoFlag(player, 1);

            // 바닐라 사망 흐름이 관전 동안 리스폰/자동 게임종료 하지 못하도록 오래 묶어둔다(우리가 수동 부활).
            Game.instance.RequestRespawn(HoldRespawnSeconds, true);

            // One controller is created lazily, survives scene loads and is reused by later
            // sessions.
            if (_inst == null) {
                var go = new GameObject("Rift_SpectateController");
                DontDestroyOnLoad(go);
                _inst = go.AddComponent<SpectateController>();
            }
            _inst.OnBegin(player);
            Plugin.Log.LogInfo($"[Rift] 관전 시작: slot={slotIndex} 플레이어={player.GetPlayerName()}");
        }

        /// <summary>외부에서 이 슬롯의 관전을 해제(원래 자리로 부활). slotIndex가 일치하거나 음수일 때만.</summary>
        internal static void EndForSlot(int slotIndex, string reason) {
            // A negative slot ends whatever spectate is running.
            if (IsSpectating && (_slot == slotIndex || slotIndex < 0)) EndSpectate(reason);
        }

        internal static void EndSpectate(string reason) {
            if (!IsSpectating) return;
            // Cleared first; the instance's Update and the camera postfix both check this flag and
            // stop acting on the session at once.
            IsSpectating = false;
            _lastSlot = _slot;
            // Last slot and end time open the windows used by WasSpectating and ExcludedFromClear.
            _lastEndTime = Time.time;
            long pid = _playerId;
            Player local = Player.m_localPlayer;
            // The ZDO flag is cleared only if the current local player is the one who started
            // spectating.
            if (local != null && local.GetPlayerID() == pid) SetZdoFlag(local, 0);
            // The spawn point is restored before the zero-delay respawn request at the end, so
            // that request respawns the player there.
            ArenaDeathState.RestoreOriginalSpawnPoint(pid);
            ReturnPositionRegistry.Clear(pid);
            ArenaDeathState.Clear(pid);
            if (_inst != null) _inst.OnEnd();
            Plugin.Log.LogInfo($"[Rift] 관전 종료({reason}) - 원래 부활지점으로 부활");
            if (Game.instance != null && ZNet.instance != null) Game.instance.RequestRespawn(0f, true); // 0초 홀드 해제 → 원래 부활지점으로.
        }

        /// <summary>비정상 종료 — 리스폰 없이 중단(관전 상태만 해제).</summary>
        private static void Abort() {
            // Unlike EndSpectate, this leaves the ZDO flag, spawn state, last slot and end time
            // untouched and requests no respawn.
            IsSpectating = false;
            if (_inst != null) _inst.OnEnd();
        }

        // ===== 인스턴스 동작 =====

        private void OnBegin(Player local) {
            _target = null;
            _targets.Clear();
            _emptySince = -1f;
            _hasSmooth = false;
            // Zero makes the first Update poll at once.
            _nextPoll = 0f;
            // Starting yaw follows the current camera, or the player's facing when there is no
            // main camera, so the view does not jump.
            _yaw = Camera.main != null ? Camera.main.transform.eulerAngles.y : local.transform.eulerAngles.y;

            BuildUi();
            local.Message(MessageHud.MessageType.Center, RiftSpectateTexts.Get("rift_spectate_start"));
        }

        private void OnEnd() {
            _target = null;
            _targets.Clear();
            // Only the UI objects are destroyed; the font stays cached for the next BuildUi.
            if (_uiRoot != null) Destroy(_uiRoot);
            _uiRoot = null;
            _nameText = null;
        }

        // ===== UI =====

        private GameObject _uiRoot;
        private Text _nameText;
        private Font _font;

        private void BuildUi() {
            if (_uiRoot != null) return;
            if (_font == null) _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            _uiRoot = new GameObject("Rift_SpectateUi");
            _uiRoot.transform.SetParent(transform, false);
            var canvas = _uiRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 195;
            var scaler = _uiRoot.AddComponent<CanvasScaler>();
            // Layout uses 1920×1080 reference units, scaled by an even blend of screen width and
            // height.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            // Both labels are anchored to the bottom centre: the name 150 units up, the hint 100.
            _nameText = MakeText("Name", 38, new Vector2(0f, 150f));
            var hint = MakeText("Hint", 22, new Vector2(0f, 100f));
            hint.text = RiftSpectateTexts.Get("rift_spectate_hint");
        }

        private Text MakeText(string name, int size, Vector2 anchoredPos) {
            var go = new GameObject(name);
            go.transform.SetParent(_uiRoot.transform, false);
            var t = go.AddComponent<Text>();
            t.font = _font;
            t.fontSize = size;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = Color.white;
            // The labels take no pointer raycasts, and horizontal overflow keeps long names on one
            // line.
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            var o = go.AddComponent<Outline>();
            o.effectColor = new Color(0f, 0f, 0f, 0.9f);
            var rt = t.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(1600f, 60f);
            rt.anchoredPosition = anchoredPos;
            return t;
        }

        // ===== 갱신/입력 =====

        private void Update() {
            if (!IsSpectating) return;
            var local = Player.m_localPlayer;
            // No local player, a living player or a different player id means the session no
            // longer applies, so the state is dropped without a respawn.
            if (local == null || !local.IsDead() || local.GetPlayerID() != _playerId) { Abort(); return; }

            // Poll may end the session, and then input and UI are skipped for this frame.
            if (Time.time >= _nextPoll) { _nextPoll = Time.time + 0.5f; Poll(local); if (!IsSpectating) return; }

            HandleInput();
            RefreshUi();
        }

        private void Poll(Player local) {
            // A missing or destroyed arena ends the session with a respawn, and so does a cleared
            // arena.
            if (!ArenaSpawnCoordinator.TryGetLifecycle(_slot, out var comp) || comp == null || comp.IsDestroyed) {
                EndSpectate("아레나 소멸"); return;
            }
            if (comp.IsCleared()) {
                EndSpectate("클리어 귀환"); return;
            }

            _targets.Clear();
            int deadCount = 0;
            foreach (var p in Player.GetAllPlayers()) {
                if (p == null || p == local) continue;
                if (IsSpectator(p)) continue; // 관전 중(전투 이탈)인 플레이어는 관전 후보에서 제외
                // Players are filtered by distance from the arena centre; dead players inside it
                // count toward deadCount but cannot be followed.
                if (Vector3.Distance(p.transform.position, comp.transform.position) > comp.Radius) continue;
                if (p.IsDead()) { deadCount++; continue; }
                _targets.Add(p);
            }
            // Sorting by player id keeps the cycle order stable from one poll to the next.
            _targets.Sort((a, b) => a.GetPlayerID().CompareTo(b.GetPlayerID()));

            // '활성 인원 0' 판정: 대상 0 + 사망자도 없음이 유예시간 동안 지속되면 종료(영구 관전 방지).
            if (_targets.Count == 0 && deadCount == 0) {
                // With polls every 0.5 s: emptiness first seen at t=10 sets the mark, t=10.5 to
                // 12.5 keep waiting, and t=13 reaches 3 s and ends; any living or dead player in
                // range resets the mark.
                if (_emptySince < 0f) _emptySince = Time.time;
                else if (Time.time - _emptySince >= 3f) { EndSpectate("활성 인원 0"); return; }
            } else _emptySince = -1f;

            // The current target is kept while it stays in the list; otherwise the lowest id is
            // taken, or no target at all.
            if (_target == null || !_targets.Contains(_target))
                _target = _targets.Count > 0 ? _targets[0] : null;
        }

        private static bool InputBlocked() =>
            (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || InventoryGui.IsVisible()
            || Menu.IsVisible() || TextInput.IsVisible();

        private void HandleInput() {
            if (InputBlocked()) return;

            // 대상 순환: 좌클릭/→ = 다음, 우클릭/← = 이전.
            if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetMouseButtonDown(0)) Cycle(+1);
            else if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetMouseButtonDown(1)) Cycle(-1);

            // 시점: 마우스(커서 잠김 상태).
            if (Cursor.lockState == CursorLockMode.Locked) {
                // Mouse look only applies while the cursor is locked; pitch is held between -15
                // and 75 degrees.
                _yaw += Input.GetAxis("Mouse X") * MouseSens;
                _pitch = Mathf.Clamp(_pitch - Input.GetAxis("Mouse Y") * MouseSens, -15f, 75f);
            }
            // 줌: 휠 위로 = 줌인(거리 감소). 스크롤좌표 스케일별로 들쭉날쭉하지 않도록 입력을 클램프(-1/0/+1).
            _dist = Mathf.Clamp(_dist - Mathf.Clamp(Input.mouseScrollDelta.y, -1f, 1f), 3f, 14f);
        }
        /// <summary>
        /// Multiplier on both mouse axes for yaw and pitch.
        /// </summary>
        private const float MouseSens = 2.2f;

        private void Cycle(int dir) {
            if (_targets.Count == 0) return;
            int idx = _target != null ? _targets.IndexOf(_target) : -1;
            // The double modulo keeps the index in range for negative steps: with 3 targets at
            // index 0, dir -1 gives ((-1 % 3) + 3) % 3 = 2; with no current target idx is -1, so
            // +1 picks index 0.
            int next = ((idx + dir) % _targets.Count + _targets.Count) % _targets.Count;
            _target = _targets[next];
            _hasSmooth = false; // 대상 전환 시 카메라 위치 즉시 이동(덜컹 방지)
        }

        private void RefreshUi() {
            if (_nameText == null) return;
            // Shows the target name between arrow marks, or the no-target text when the list is
            // empty.
            _nameText.text = _target != null ? "<  " + _target.GetPlayerName() + "  >" : RiftSpectateTexts.Get("rift_spectate_notarget");
        }

        // ===== 카메라 (Harmony: GameCamera.UpdateCamera postfix에서 위치/회전 덮어쓰기) =====

        internal static void ApplyCamera(GameCamera cam) {
            // Does nothing without a session, instance, target or camera, which leaves the vanilla
            // camera as it was set.
            if (!IsSpectating || _inst == null || _inst._target == null || cam == null) return;
            _inst.PlaceCamera(cam.transform);
        }

        private void PlaceCamera(Transform camTf) {
            // The focus point is 1.6 units above the target's position.
            Vector3 focus = _target.transform.position + Vector3.up * 1.6f;
            // Smoothing is frame-rate independent: the blend factor 1 - e^(-12·dt) is about 0.18
            // at 60 fps, and unscaled time keeps it moving when the time scale changes. A new
            // session or target snaps straight to the focus.
            _smooth = _hasSmooth ? Vector3.Lerp(_smooth, focus, 1f - Mathf.Exp(-12f * Time.unscaledDeltaTime)) : focus;
            _hasSmooth = true;
            var rot = Quaternion.Euler(_pitch, _yaw, 0f);
            // The camera sits _dist behind the focus along its own view direction, so it looks
            // straight at the focus.
            camTf.position = _smooth - rot * Vector3.forward * _dist;
            camTf.rotation = rot;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class GameCamera_UpdateCamera_SpectatePatch {
        /// <summary>
        /// As a postfix it runs after the vanilla camera update, so these values win for that
        /// frame.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(GameCamera __instance) {
            if (!SpectateController.IsSpectating) return;
            SpectateController.ApplyCamera(__instance);
        }
    }

    /// <summary>[테스트 전용 / testGodMode=true] 아레나 반경 안에서 내 god 모드가 풀리지 않고, 아레나 안의 보스/몬스터가 죽지 않게 한다.</summary>
    internal static class TestGodMode {
        /// <summary>
        /// Unbound until Bind runs, and InArena treats that as disabled.
        /// </summary>
        private static ConfigEntry<bool> _enabled;

        internal static void Bind(ConfigFile config) {
            _enabled = config.Bind("Debug", "testGodMode", false,
                "EN: Testing only. Inside a Rift arena your god mode never turns off and bosses/monsters cannot die. / KO: 테스트 전용. 균열 아레나 안에서 내 god 모드가 풀리지 않고 보스/몬스터가 죽지 않음.");
        }

        internal static bool InArena(Vector3 pos) {
            if (_enabled == null || !_enabled.Value) return false;
            foreach (var c in ArenaLifecycleComponent.Active) {
                if (c == null || c.IsDestroyed) continue;
                // Inclusive radius check against each active arena that is not destroyed.
                if (Vector3.Distance(c.transform.position, pos) <= c.Radius) return true;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "InGodMode")]
    internal static class Player_InGodMode_TestPatch {
        private static void Postfix(Player __instance, ref bool __result) {
            // Only turns a false result into true, and only for the local player.
            if (__result) return;
            if (__instance == Player.m_localPlayer && TestGodMode.InArena(__instance.transform.position)) __result = true; // 내 god이 해제되지 않게
        }
    }

    [HarmonyPatch(typeof(Character), "InGodMode")]
    internal static class Character_InGodMode_TestPatch {
        private static void Postfix(Character __instance, ref bool __result) {
            if (__result) return;
            // Players and tamed creatures keep the vanilla result.
            if (__instance.IsPlayer() || __instance.IsTamed()) return; // 몬스터/보스만 (내 펫은 제외)
            if (TestGodMode.InArena(__instance.transform.position)) __result = true; // 아레나 안의 적(보스)이 죽지 않음
        }
    }
}
