/*
 * Builds a status-board window from a bundled prefab and drives it, opening by hotkey alongside
 * the inventory and filling ranking, region-record, per-character, reward-table and admin
 * event-settings pages. Create makes a single host object. Its Awake subscribes to ProgressStore
 * and RecordStore change events, which only set flags, and Update refreshes the visible page and
 * polls the hotkey each frame. EnsureBuilt instantiates the prefab once and indexes every widget
 * by name in _byName, so Refresh only rewrites text, fills and icons instead of rebuilding. The
 * event tab edits a cloned copy of server settings, commits its input fields before each action,
 * and follows save replies, a reply timeout and broadcast messages through RPC callbacks. Clicks
 * arrive through uGUI onClick or a manual hit-test fallback, and per-name fire times stop one
 * press from running twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Rift.Altar;
using Rift.Command;
using Rift.Config;
using Rift.Event;
using Rift.Integration;
using Rift.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Rift.UI
{
    // 번들 프리팹으로 만드는 현황판 창 - 단축키로 손패 창과 함께 열리고, 랭킹·지역 기록·내 기록·보상표·이벤트 설정 탭을 채운다.
    internal class RiftBoardWindow : MonoBehaviour
    {
        /// <summary>
        /// Makes the single host object; while _instance is set, later calls return at once.
        /// DontDestroyOnLoad keeps the host, and so the window, alive across scene loads.
        /// </summary>
        internal static void Create()
        {
            if (_instance != null) return;
            var go = new GameObject("RiftBoardWindowHost");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<RiftBoardWindow>();
        }

        /// <summary>
        /// Both store events only mark the view dirty. The redraw happens later in UpdateVisible,
        /// so several changes arriving in one frame cost a single Refresh.
        /// </summary>
        private void Awake()
        {
            ProgressStore.Changed += OnProgressChanged;
            RecordStore.Changed += OnRecordChanged;
        }

        /// <summary>
        /// Unsubscribes from the static store events and, through OnEventLeave, from the RPC
        /// events, so the destroyed component is no longer called. _instance is cleared only when
        /// it still points at this component.
        /// </summary>
        private void OnDestroy()
        {
            ProgressStore.Changed -= OnProgressChanged;
            RecordStore.Changed -= OnRecordChanged;
            OnEventLeave();
            if (_root != null) Destroy(_root);
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// The scope argument is ignored. Any progress change stamps the local time shown in the
        /// "LastUpdated" label and schedules a refresh.
        /// </summary>
        private void OnProgressChanged(string scope)
        {
            _lastSync = DateTime.Now;
            _dirty = true;
        }

        /// <summary>
        /// The tier id is ignored, so a change to any record board refreshes whichever page is
        /// visible.
        /// </summary>
        private void OnRecordChanged(string tierId)
        {
            _dirty = true;
        }

        /// <summary>
        /// The hotkey is polled even while the window is hidden, because that is the only way Open
        /// is reached. The visible-state work runs first in the frame.
        /// </summary>
        private void Update()
        {
            if (_visible) UpdateVisible();
            PollHotkey();
        }

        // ---------------------------------------------------------------- 열고 닫기

        private void PollHotkey()
        {
            // Returns when the setting is absent, bound to None, or the key was not pressed this
            // frame.
            ConfigEntry<KeyCode> key = RiftBoardSettings.OpenKey;
            if (key == null || key.Value == KeyCode.None || !Input.GetKeyDown(key.Value)) return;
            // 조합키면 가로채지 않는다
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ||
                Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) return;
            // With no local player, or while chat, console, text input, menu or map text entry has
            // focus, the key is left to the game so typing its letter does not toggle the board.
            if (Player.m_localPlayer == null || IsTyping()) return;
            // While one of the event form's input fields is focused, the key does nothing at all:
            // it neither closes nor reopens the board.
            if (_visible && EventInputFocused()) return;       // 이벤트 폼 입력 중 - 아무 반응 없음
            // A hotkey close passes true, so an inventory that Open itself showed is hidden again.
            if (_visible) Close(true);
            else Open();
        }

        /// <summary>
        /// Returns true if any game text-entry surface is active: chat focus, console, text input
        /// dialog, menu, or the minimap's text entry.
        /// </summary>
        private static bool IsTyping()
        {
            bool chatFocused = Chat.instance != null && Chat.instance.HasFocus();
            if (chatFocused || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return true;
            return Minimap.InTextInput();
        }

        /// <summary>
        /// Runs each frame while visible. Checks run in a fixed order: player gone, inventory
        /// closed, then ESC. Each check that closes returns before event timers, the dirty refresh
        /// and click handling run.
        /// </summary>
        private void UpdateVisible()
        {
            if (Player.m_localPlayer == null)
            {
                Close(false);
                return;
            }
            // For InventoryGrace (0.6 s) after Open the inventory state is not checked. After
            // that, a missing or hidden inventory closes the board.
            if (Time.unscaledTime - _openedAt > InventoryGrace &&
                (InventoryGui.instance == null || !InventoryGui.IsVisible()))
            {
                Close(false);                                  // 손패가 닫혔다 - 창만 정리한다
                return;
            }
            // Close(false) leaves the inventory alone here, since the game handles its own ESC
            // close.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Close(false);                                  // ESC로 같이 닫힌 손패는 게임이 직접 닫는다
                return;
            }
            // Save timeout, end-confirm expiry and list polling only run while the event tab is
            // shown.
            if (_tab == EventTab) UpdateEvent();
            // The flag is cleared before Refresh, so a store change raised during the refresh sets
            // it again and is picked up next frame.
            if (_dirty)
            {
                _dirty = false;
                Refresh();                                     // 재빌드가 아니라 채우기만
            }
            // Click handling is reached only while visible and not closed this frame, so the
            // hit-test fallback never fires on a hidden board.
            UpdateClicks();
        }

        /// <summary>
        /// Builds on first use; if the build fails, Open does nothing. Keeps _tab, _mode, _region
        /// and _recOver from the last session, but resets the character index and the solo/duo
        /// record choice.
        /// </summary>
        private void Open()
        {
            if (!EnsureBuilt()) return;
            // Sampled before Show is called. It is true only when the inventory was not already
            // open, so a later Close(true) hides only an inventory this window opened.
            _openedByUs = InventoryGui.instance == null || !InventoryGui.IsVisible();
            ProgressStore.Request("me");
            ProgressStore.Request("board");
            // Sorted by Order and capped at 8 because the prefab has eight rows. Example: ten
            // tiers give the eight lowest Order values; a null Plugin.Tiers gives an empty list.
            _tiers = Plugin.Tiers == null
                ? new List<TierConfig>()
                : Plugin.Tiers.OrderBy(t => t.Order).Take(8).ToList();   // 프리팹 행은 8개
            // Must follow the _tiers assignment because RequestRecords indexes _tiers with
            // _region.
            RequestRecords();
            if (InventoryGui.instance != null)
                InventoryGui.instance.Show(null, 1);
            _charIdx = 0;
            _recDuo = false;
            // Labels are re-applied on every open, so localized texts and the region names of the
            // current tier list stay current.
            ApplyStaticLabels();
            _root.SetActive(true);
            _visible = true;
            _openedAt = Time.unscaledTime;
            // SwitchTab ends with a Refresh, so any earlier dirty flag is already satisfied.
            _dirty = false;
            SwitchTab(_tab);
        }

        /// <summary>
        /// Returns at once if already hidden. Leaving the event tab drops RPC handlers and pending
        /// save/open/end flags, and clearing the click state stops a press from before the close
        /// firing later.
        /// </summary>
        private void Close(bool hideInventory)
        {
            if (!_visible) return;
            _visible = false;
            OnEventLeave();
            ResetClickState();
            if (_root != null) _root.SetActive(false);
            // The inventory is hidden only when asked to, when this window opened it, and when it
            // is still showing.
            if (hideInventory && _openedByUs && InventoryGui.instance != null && InventoryGui.IsVisible())
                InventoryGui.instance.Hide();
            _openedByUs = false;
        }

        private void RequestRecords()
        {
            // Skips when the selected region is outside the current list. Example: _region 5 with
            // three tiers loaded sends nothing.
            if (_region < 0 || _region >= _tiers.Count) return;
            string tier = _tiers[_region].TierId;
            // The key from CurrentRecordKey selects the solo, duo or over-level board, so each
            // view asks for its own record list.
            RecordStore.Request(CurrentRecordKey(tier));
        }

        // ---------------------------------------------------------------- 빌드

        private bool EnsureBuilt()
        {
            // Builds at most once per host. _failed makes a failure permanent, so later opens
            // return false without retrying.
            if (_root != null) return true;
            if (_failed) return false;
            try
            {
                GameObject proto = RiftBoardBundle.GetPrefab();
                if (proto == null)
                {
                    // A missing prefab fails quietly, with no log line.
                    _failed = true;            // 번들이 없는 환경이면 창만 포기
                    return false;
                }
                _root = Instantiate(proto);
                _root.name = "RiftBoard";
                DontDestroyOnLoad(_root);
                Canvas canvas = _root.GetComponent<Canvas>();
                // The high sorting order places this canvas above ordinary UI canvases.
                if (canvas != null) canvas.sortingOrder = TopSortingOrder;
                // Includes inactive children so hidden pages are indexed too. When two objects
                // share a name only the first found is kept, so contract names must be unique in
                // the prefab.
                foreach (Transform t in _root.GetComponentsInChildren<Transform>(true))
                    if (!_byName.ContainsKey(t.name)) _byName[t.name] = t;
                // When a font is available it replaces the font on every Text, inactive ones
                // included.
                Font font = GetFont();
                if (font != null)
                    foreach (Text text in _root.GetComponentsInChildren<Text>(true))
                        text.font = font;
                // Needs _byName filled first, since every registration looks its control up by
                // name.
                RegisterClicks();
                // The instance stays inactive until Open shows it.
                _root.SetActive(false);
                return true;
            }
            catch (Exception e)
            {
                // Any exception during setup logs once, destroys the partial instance and disables
                // the window for the rest of the session.
                _failed = true;
                Plugin.Log.LogWarning("[Rift] 현황판 창 준비 실패 - 창 기능 비활성: " + e.Message);
                if (_root != null) Destroy(_root);
                _root = null;
                return false;
            }
        }

        /// <summary>
        /// Cached after the first success. Tries OS Arial at size 40, then the built-in Arial.ttf.
        /// A null result leaves the prefab's own fonts in place.
        /// </summary>
        private Font GetFont()
        {
            if (_font != null) return _font;
            _font = Font.CreateDynamicFontFromOSFont("Arial", 40);
            if (_font == null)
                try { _font = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch (Exception) { }
            return _font;
        }

        private Transform Get(string name)
        {
            // The lookup is by exact name. A missing or destroyed transform logs one warning and
            // returns null, and every caller checks for that null.
            if (_byName.TryGetValue(name, out Transform t) && t != null) return t;
            Warn(name);
            return null;
        }

        private Transform Child(Transform parent, string name)
        {
            // Uses Transform.Find, so name can be a direct child or a slash path below parent; a
            // null parent returns null without a warning.
            if (parent == null) return null;
            Transform c = parent.Find(name);
            if (c == null) Warn(parent.name + "/" + name);
            return c;
        }

        private void Warn(string what)
        {
            // HashSet.Add returns false for names already logged, so each missing contract name is
            // reported once per session.
            if (_warned.Add(what))
                Plugin.Log.LogWarning("[Rift] 현황판 프리팹에 계약 이름이 없음: " + what);
        }

        // ---------------------------------------------------------------- 탭·칩

        private void SwitchTab(int tab)
        {
            // Runs first so a change in admin rights shows or hides the event button before the
            // tab choice.
            UpdateEventButton();
            // Non-admins who ask for the event tab land on the ranking tab instead.
            if (tab == EventTab && !IsEventAdmin) tab = 0;       // 관리자가 아니면 이벤트 탭으로 가지 않는다
            // Clamped to 0..4. Example: a request for 7 by an admin becomes 4.
            _tab = Mathf.Clamp(tab, 0, PageNames.Length - 1);
            // Pages and tab buttons are matched by index, so PageNames and TabNames must list them
            // in the same order.
            for (int i = 0; i < PageNames.Length; i++)
            {
                Transform page = Get(PageNames[i]);
                if (page != null) page.gameObject.SetActive(i == _tab);
                SetSelected(Get(TabNames[i]), i == _tab);
            }
            // Entering the event tab subscribes its RPC handlers; any other tab calls
            // OnEventLeave, which does nothing if they were not subscribed.
            if (_tab == EventTab) OnEventEnter();
            else OnEventLeave();
            // The region-records tab asks for fresh records each time it is shown.
            if (_tab == 1) RequestRecords();
            Refresh();
        }

        private void SetMode(int mode)
        {
            // Clamped to 0..3; the value indexes Modes, and Modes must follow the order of
            // ModeButtonNames.
            _mode = Mathf.Clamp(mode, 0, ModeButtonNames.Length - 1);
            Refresh();
        }

        private void SetRecDuo(bool duo)
        {
            // Solo and duo records are kept on separate boards, so switching asks for the other
            // list.
            _recDuo = duo;
            RequestRecords();                                  // 홀로/듀오 판이 따로 있으니 바꿀 때 새로 받는다
            Refresh();
        }

        private void SetRecOver()
        {
            // Toggles the over-level board; it affects only tiers that have a level cap, as
            // CurrentRecordKey decides.
            _recOver = !_recOver;
            RequestRecords();
            Refresh();
        }

        /// <summary>
        /// The over key is used only when the flag is set and the tier has a positive
        /// MaxPlayerLevel; otherwise duo or plain. Example: flag on and a tier with max 0 uses
        /// DuoKey or the plain id, the same rule RefreshRegionRecords applies.
        /// </summary>
        private string CurrentRecordKey(string tierId)
            => _recOver && _tiers.Exists(t => t.TierId == tierId && t.MaxPlayerLevel > 0) ? RecordStore.OverKey(tierId, _recDuo)
            : _recDuo ? RecordStore.DuoKey(tierId)
            : tierId;

        private void SetRegion(int region)
        {
            // Ignores indexes outside the loaded tiers, e.g. pick buttons that are hidden.
            if (region < 0 || region >= _tiers.Count) return;
            _region = region;
            RequestRecords();
            Refresh();
        }

        private void StepChar(int delta)
        {
            // Wraps in both directions and does nothing with one entry or fewer. C# % can return a
            // negative value, hence the extra + count: index 0, step -1, count 3 gives ((-1 % 3) +
            // 3) % 3 = 2.
            int count = ViewList().Count;
            if (count <= 1) return;
            _charIdx = ((_charIdx + delta) % count + count) % count;
            Refresh();
        }

        private static void SetSelected(Transform button, bool on)
        {
            // Turns the "Selected" child on or off and recolors the "Label" child. It uses Find,
            // not Child, so a button without these children is skipped with no warning.
            if (button == null) return;
            Transform sel = button.Find("Selected");
            if (sel != null) sel.gameObject.SetActive(on);
            Text label = button.Find("Label")?.GetComponent<Text>();
            if (label != null) label.color = on ? LabelOn : LabelOff;
        }

        // ---------------------------------------------------------------- 진행도 집계

        private static bool HasBoss(TierConfig t)
            => t.Altar != null && !string.IsNullOrEmpty(t.Altar.BossPrefab)
               && !t.Altar.BossPrefab.StartsWith("TODO", StringComparison.OrdinalIgnoreCase);

        private static bool IsSupported(TierConfig t, string mode)
            => mode == "vanilla" ? HasBoss(t) : t.Enabled;

        /// <summary>
        /// A null character never counts as cleared. Vanilla checks the kill list by tier id; rift
        /// modes need a record with Clears(mode) above zero.
        /// </summary>
        private static bool Cleared(ProgressStore.CharData c, TierConfig t, string mode)
        {
            if (c == null) return false;
            if (mode == "vanilla") return c.VanillaKills.Contains(t.TierId);
            return c.Tiers.TryGetValue(t.TierId, out ProgressStore.TierRec rec) && rec.Clears(mode) > 0;
        }

        /// <summary>
        /// True when the tier is cleared in solo, duo or event mode.
        /// </summary>
        private static bool ClearedAnyRift(ProgressStore.CharData c, TierConfig t)
            => RiftModes.Any(m => Cleared(c, t, m));

        /// <summary>
        /// Returns 0 when there is no character or no record; callers read 0 as "no time".
        /// </summary>
        private static float BestTime(ProgressStore.CharData c, TierConfig t, string mode)
            => c != null && c.Tiers.TryGetValue(t.TierId, out ProgressStore.TierRec rec) ? rec.Best(mode) : 0f;

        /// <summary>
        /// Vanilla counts only tiers with a boss; other modes count every loaded tier, enabled or
        /// not. The floor of 1 prevents division by zero.
        /// </summary>
        private int Denominator(string mode)
        {
            int value = mode == "vanilla" ? _tiers.Count(HasBoss) : _tiers.Count;
            return Math.Max(1, value);
        }

        private float Progress(ProgressStore.CharData c, string mode)
        {
            // Example: five loaded tiers, four enabled, three cleared in solo gives 3 / 5 = 0.6.
            // The result is capped at 1.
            int done = _tiers.Count(t => IsSupported(t, mode) && Cleared(c, t, mode));
            return Math.Min(1f, (float)done / Denominator(mode));
        }

        /// <summary>
        /// Copies the board into a new list, then adds the local character when it has a nonzero id
        /// that is not already listed.
        /// </summary>
        private static List<ProgressStore.CharData> AllChars()
        {
            var list = new List<ProgressStore.CharData>(ProgressStore.Board);
            ProgressStore.CharData me = ProgressStore.Me;
            if (me != null && me.Id != 0 && !list.Any(c => c.Id == me.Id)) list.Add(me);
            return list;
        }

        /// <summary>
        /// Makes one entry per character. TierIdx starts at -1, meaning nothing qualifying was
        /// found, and such entries are left out.
        /// </summary>
        private List<RankEntry> BuildRanking(List<ProgressStore.CharData> chars, string mode)
        {
            var entries = new List<RankEntry>();
            foreach (ProgressStore.CharData c in chars)
            {
                var e = new RankEntry { C = c, TierIdx = -1 };
                if (mode == "event")
                {
                    // Event mode sums event clears over enabled tiers. TierIdx and Time are
                    // overwritten as the loop moves on, so they end up holding the last tier with
                    // event clears and that tier's EventBest.
                    e.Joins = c.EventJoins;
                    for (int i = 0; i < _tiers.Count; i++)
                    {
                        if (!_tiers[i].Enabled || !c.Tiers.TryGetValue(_tiers[i].TierId, out ProgressStore.TierRec rec)
                            || rec.Event <= 0) continue;
                        e.Total += rec.Event;
                        e.TierIdx = i;
                        e.Time = rec.EventBest;
                    }
                    // In event mode a character is listed only with at least one event clear,
                    // whatever its join count.
                    if (e.Total > 0) entries.Add(e);
                    continue;
                }
                for (int i = 0; i < _tiers.Count; i++)
                {
                    TierConfig t = _tiers[i];
                    if (!IsSupported(t, mode)) continue;
                    // Vanilla counts killed tiers that have a boss. Total takes the larger of
                    // TotalKills and that count; e.g. 2 listed kills with TotalKills 5 gives Total
                    // 5.
                    if (mode == "vanilla")
                    {
                        if (!Cleared(c, t, mode)) continue;
                        e.Kills++;
                        e.TierIdx = i;
                        e.Total = Math.Max(c.TotalKills, e.Kills);
                        continue;
                    }
                    // Solo and duo need a clear and a positive best time. Tiers are walked in
                    // ascending order, so TierIdx ends at the furthest qualifying tier and Time is
                    // that tier's best.
                    float time = BestTime(c, t, mode);
                    if (!Cleared(c, t, mode) || time <= 0f) continue;
                    e.TierIdx = i;
                    e.Time = time;
                }
                if (e.TierIdx >= 0) entries.Add(e);
            }
            // 동점이면 이름순
            if (mode == "event")
                return entries
                    .OrderByDescending(e => e.Total).ThenByDescending(e => e.Joins)
                    .ThenBy(e => e.C.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // Vanilla ranks by kills in listed tiers, then by Total, then by name ignoring case.
            if (mode == "vanilla")
                return entries
                    .OrderByDescending(e => e.Kills).ThenByDescending(e => e.Total)
                    .ThenBy(e => e.C.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // Rift modes rank the furthest tier first, then the faster time. Example: A tier 3 at
            // 600 s, B tier 3 at 540 s, C tier 2 at 300 s ranks B, A, C.
            return entries
                .OrderByDescending(e => e.TierIdx).ThenBy(e => e.Time)
                .ThenBy(e => e.C.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // 이벤트·바닐라는 횟수 문구, 리프트 모드는 null(호출 쪽이 시간/지역을 쓴다)
        private static string RankStatText(RankEntry e, string mode)
        {
            // The second number is never below the first; e.g. Total 3 with Joins 2 shows 3 and 3.
            if (mode == "event") return RiftBoardTexts.Get("rb_rank_event", e.Total, Math.Max(e.Joins, e.Total));
            if (mode == "vanilla") return RiftBoardTexts.Get("rb_rank_vanilla", e.Kills, e.Total);
            return null;
        }

        /// <summary>
        /// Never empty, so RefreshMine can index 0. The local character comes first; when Me is
        /// unknown it is a stub built from the local player (id 0 and name "-" if there is no
        /// player). Board entries with the same id are skipped.
        /// </summary>
        private List<ProgressStore.CharData> ViewList()
        {
            var list = new List<ProgressStore.CharData>();
            ProgressStore.CharData me = ProgressStore.Me;
            Player p = Player.m_localPlayer;
            long selfId = p != null ? p.GetPlayerID() : 0L;
            if (me == null || me.Id == 0) me = new ProgressStore.CharData { Id = selfId, Name = p != null ? p.GetPlayerName() : "-" };
            list.Add(me);
            foreach (ProgressStore.CharData c in ProgressStore.Board)
                if (c.Id != me.Id) list.Add(c);
            return list;
        }

        private static bool IsSelf(ProgressStore.CharData c)
        {
            ProgressStore.CharData me = ProgressStore.Me;
            // Compares against Me's id when known, otherwise against the live local player's id;
            // with neither, the result is false.
            if (me != null && me.Id != 0) return c.Id == me.Id;
            Player p = Player.m_localPlayer;
            return p != null && c.Id == p.GetPlayerID();
        }

        /// <summary>
        /// Rounds to whole seconds; zero or less shows "-". Example: 3725.4 s gives 3725, shown as
        /// "1:02:05"; 65 s shows "01:05".
        /// </summary>
        private static string FormatTime(float seconds)
        {
            if (seconds <= 0f) return "-";
            int total = (int)Math.Round(seconds);
            int h = total / 3600, m = total % 3600 / 60, s = total % 60;
            return h > 0
                ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", h, m, s)
                : string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", m, s);
        }

        /// <summary>
        /// Example: 0.666 gives 66.6, rounded to 67, shown as "67%". Invariant culture keeps the
        /// digits the same in every locale.
        /// </summary>
        private static string Percent(float fraction)
            => Math.Round(fraction * 100f).ToString(CultureInfo.InvariantCulture) + "%";

        // ---------------------------------------------------------------- 이벤트 설정 메뉴

        private bool IsEventAdmin
        {
            // Read fresh on each access, so a change in admin rights takes effect on the next
            // check without any notification.
            get => AdminStatus.IsLocalAdmin;
        }

        private void UpdateEventButton()
        {
            Transform button = Get("EventButton");
            if (button == null) return;
            bool on = IsEventAdmin;
            // SetActive is called only when the state actually changes.
            if (button.gameObject.activeSelf != on) button.gameObject.SetActive(on);
        }

        private void RegisterEventClicks()
        {
            // Copies each id into a fresh local before building a closure, so every handler keeps
            // its own tier or gimmick.
            foreach (string tier in EventTierIds)
            {
                string captured = tier;
                Add("Event_Tier_" + captured, () => EventSelectTier(captured));
            }
            Add("Event_BtnAddItem", EventAddItem);
            Add("Event_BtnAutoAssign", EventAutoAssign);
            Add("Event_BtnPresetSave", EventPresetSave);
            Add("Event_BtnPresetLoad", EventPresetLoad);
            Add("Event_BtnSave", EventSave);
            Add("Event_BtnOpen", EventOpen);
            Add("Event_BtnForceEnd", EventForceEnd);
            AddToggle("Event_TogCard", on => EventSetCard(on));
            foreach (string id in RaidGimmickConfig.AllIds)
            {
                string captured = id;
                AddToggle("Event_TogGimmick_" + captured, on => EventSetGimmick(captured, on));
            }
            foreach (string field in EventFieldNames)
            {
                InputField input = Field(field);
                // Fields commit on end-edit. EventFieldEdited ignores calls made while the form is
                // being filled or while the tab is inactive.
                if (input != null) input.onEndEdit.AddListener(_ => EventFieldEdited());
            }
            // The item and slot rows are templates that get cloned, so the originals stay hidden
            // and only the clones show.
            Transform itemRow = Get("Event_ItemRow");         // 아이템 줄은 복제 원본 - 원본은 감춰 둔다
            if (itemRow != null) itemRow.gameObject.SetActive(false);
            Transform slotRow = Get("Event_SlotRow");
            if (slotRow != null) slotRow.gameObject.SetActive(false);
        }

        /// <summary>
        /// The Click entry only flips the toggle, so onValueChanged runs the real handler. Its
        /// _lastFire stamp tells the click fallback that the press was already handled. Changes
        /// made during binding or with the tab inactive are ignored, and exceptions are logged.
        /// </summary>
        private void AddToggle(string name, Action<bool> onChanged)
        {
            Transform outline = Get(name);
            Toggle toggle = outline != null ? outline.GetComponent<Toggle>() : null;
            if (toggle == null) return;
            var click = new Click { Name = name, Rect = outline as RectTransform,
                Action = () => toggle.isOn = !toggle.isOn };   // 플립 - onValueChanged가 처리한다
            _clicks.Add(click);
            toggle.onValueChanged.AddListener(on =>
            {
                _lastFire[name] = Time.unscaledTime;          // 같은 클릭이 두 번 처리되지 않게
                if (_evBinding || !_evActive) return;
                try { onChanged(on); }
                catch (Exception e) { Plugin.Log.LogWarning("[Rift] 이벤트 메뉴 토글 처리 실패(" + name + "): " + e.Message); }
            });
        }

        private void OnEventEnter()
        {
            // Safe to call again; it only runs on the way into the tab.
            if (_evActive) return;
            _evActive = true;
            RiftEventSettingsRpc.Received += OnEventSettingsReply;
            RiftEventListRpc.Received += OnEventListReply;
            RiftEventRpc.Shown += OnEventShown;
            // Default minimums are loaded before the form is filled, because RebuildEvent uses
            // them as placeholders.
            LoadDefaultMinPlayers();
            _evLoaded = false;
            // Fills the form at once from the last settings received, if any, so the tab is not
            // blank; the request below may replace them when the reply comes in.
            if (RiftEventSettingsRpc.LastSettings != null) { LoadEditFromServer(RiftEventSettingsRpc.LastSettings); _evLoaded = true; }
            else LoadEditFromServer(null);
            _evRunText = "-";
            SetEventStatus(RiftBoardTexts.Get("rb_ev_loading"), 0);
            RebuildEvent();
            SetTextByName("Event_Running", _evRunText);
            // The reply goes to OnEventSettingsReply, which refills the form only if it was not
            // loaded yet or has no unsaved edits.
            RiftEventSettingsRpc.SendRequest();
            RiftEventListRpc.SendRequest();
            // The next running-list poll is scheduled EventListInterval (10 s) from now.
            _evNextList = Time.unscaledTime + EventListInterval;
        }

        private void OnEventLeave()
        {
            // Returns unless the tab was active. It unsubscribes all three RPC events, so later
            // replies do not reach this window.
            if (!_evActive) return;
            _evActive = false;
            RiftEventSettingsRpc.Received -= OnEventSettingsReply;
            RiftEventListRpc.Received -= OnEventListReply;
            RiftEventRpc.Shown -= OnEventShown;
            // Unsaved edits are dropped here, so the next entry reloads the form from the server
            // copy.
            _evDirty = false;                                  // 다시 열 때 서버 값으로 채운다
            _evSaving = false;
            _evPendingOpen = false;
            _evEndPending = false;
            // Destroys the cloned item and slot rows; RebuildEvent makes them again on the next
            // entry.
            ClearRows(_evItemRows);
            ClearRows(_evSlotRows);
        }

        private void UpdateEvent()
        {
            if (!IsEventAdmin)
            {
                // Rights were lost while the tab was open; switching to the ranking tab also
                // unsubscribes the RPC handlers.
                SwitchTab(0);                                  // 관리자 자격이 사라졌다
                return;
            }
            float now = Time.unscaledTime;
            // Once EventSaveTimeout (8 s) passes with no reply, the save lock is released and an
            // error shown.
            if (_evSaving && now > _evSaveDeadline) FailSave(RiftBoardTexts.Get("rb_ev_timeout"));
            // An unconfirmed force-end is disarmed after EventEndConfirmSeconds (3 s) and its
            // label reset.
            if (_evEndPending && now > _evEndConfirmUntil)
            {
                _evEndPending = false;
                ApplyEndLabel();
            }
            // Polls the running-event list every 10 s; SendOpenRequest, EventForceEnd and
            // OnEventShown move the next poll closer.
            if (now >= _evNextList)
            {
                _evNextList = now + EventListInterval;
                RiftEventListRpc.SendRequest();
            }
        }

        private static bool EventInputFocused()
        {
            // True only when the UI's selected object has an InputField that has keyboard focus.
            EventSystem es = EventSystem.current;
            GameObject selected = es != null ? es.currentSelectedGameObject : null;
            InputField input = selected != null ? selected.GetComponent<InputField>() : null;
            return input != null && input.isFocused;
        }

        private void ApplyEventLabels()
        {
            // Labels come from RiftBoardTexts, so they follow the current language. Gimmick names
            // are written both on the toggles and on the minimum-player labels.
            foreach (string tier in EventTierIds)
                SetText(Get("Event_Tier_" + tier), "Label", RiftBoardTexts.Region(tier));
            foreach (string id in RaidGimmickConfig.AllIds)
            {
                string name = GimmickName(id);
                SetText(Get("Event_TogGimmick_" + id), "Label", name);
                SetTextByName("Label_EvMin_" + id, name);
            }
            SetText(Get("Event_TogCard"), "Label", RiftBoardTexts.Get("rb_ev_card_coin"));
            SetText(Get("Event_BtnAddItem"), "Label", RiftBoardTexts.Get("rb_ev_add"));
            SetText(Get("Event_BtnAutoAssign"), "Label", RiftBoardTexts.Get("rb_ev_auto"));
            SetText(Get("Event_BtnPresetSave"), "Label", RiftBoardTexts.Get("rb_ev_preset_save"));
            SetText(Get("Event_BtnPresetLoad"), "Label", RiftBoardTexts.Get("rb_ev_preset_load"));
            SetText(Get("Event_BtnSave"), "Label", RiftBoardTexts.Get("rb_ev_save"));
            SetText(Get("Event_BtnOpen"), "Label", RiftBoardTexts.Get("rb_ev_open"));
            // The remove label is written on the template row, so clones made later inherit it.
            SetText(Child(Child(Get("Event_ItemRow"), "Remove"), "Label")?.GetComponent<Text>(), RiftBoardTexts.Get("rb_ev_remove"));
            SetText(Child(Get("Event_InItemName"), "Placeholder")?.GetComponent<Text>(), RiftBoardTexts.Get("rb_ev_item_name"));
            SetText(Child(Get("Event_InPresetName"), "Placeholder")?.GetComponent<Text>(), RiftBoardTexts.Get("rb_ev_preset_name"));
            ApplyEndLabel();
        }

        /// <summary>
        /// Shows the confirm text while a force-end is armed, otherwise the normal end text.
        /// </summary>
        private void ApplyEndLabel()
            => SetText(Get("Event_BtnForceEnd"), "Label", RiftBoardTexts.Get(_evEndPending ? "rb_ev_end_confirm" : "rb_ev_end"));

        /// <summary>
        /// Writes the stored status text and color, so status set while the page was being rebuilt
        /// stays on screen.
        /// </summary>
        private void ApplyEventStatus()
        {
            Text text = Get("Event_Status")?.GetComponent<Text>();
            if (text == null) return;
            SetText(text, _evStatusText);
            text.color = _evStatusColor;
        }

        /// <summary>
        /// Touches only selection, status and running text, never input fields, so a Refresh does
        /// not overwrite unsaved edits.
        /// </summary>
        private void RefreshEvent()
        {
            ApplyTierSelection();
            ApplyEventStatus();
            SetTextByName("Event_Running", _evRunText);
        }

        private void ApplyTierSelection()
        {
            foreach (string tier in EventTierIds)
            {
                Transform outline = Get("Event_Tier_" + tier);
                if (outline == null) continue;
                // The selected tier gets the Selected marker and the on label color.
                bool on = tier == _evTier;
                SetSelected(outline, on);
                Image image = outline.GetComponent<Image>();   // SetSelected는 Label의 Text만 본다 - 행 그림은 여기서 따로
                if (image == null) continue;
                // Each row's original color is stored on first sight. A selected row takes
                // TierSelectedColor but keeps its original alpha, and an unselected row gets its
                // original color back.
                if (!_evTierBase.ContainsKey(tier)) _evTierBase[tier] = image.color;   // 행마다 원래 색을 기억해 둔다
                Color halo = _evTierBase[tier];
                image.color = on ? new Color(TierSelectedColor.r, TierSelectedColor.g, TierSelectedColor.b, halo.a) : halo;
            }
        }

        private void SetInput(string name, string value, string placeholder = null)
        {
            InputField input = Field(name);
            if (input == null) return;
            // Sets the text without notification, so onEndEdit does not fire and start a commit
            // while the form is being filled.
            input.SetTextWithoutNotify(value);
            if (placeholder != null) SetText(Child(input.transform, "Placeholder")?.GetComponent<Text>(), placeholder);
        }

        /// <summary>
        /// Up to two decimals, invariant culture: 12.5 shows "12.5", 10 shows "10".
        /// </summary>
        private static string Num(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns when no prefab is built or no tier is being edited. _evBinding is set while
        /// values are pushed so toggle and field handlers ignore them; the finally block clears it
        /// even if a step throws.
        /// </summary>
        private void RebuildEvent()
        {
            if (_root == null) return;
            EventTierSettings tier = CurTier();
            if (tier == null) return;
            _evBinding = true;
            try
            {
                ApplyTierSelection();
                SetInput("Event_InSkillPoints", tier.Reward.SkillPoints.ToString(CultureInfo.InvariantCulture), null);
                SetInput("Event_InGold", tier.Reward.Gold.ToString(CultureInfo.InvariantCulture), null);
                SetInput("Event_InCardHp", Num(tier.Reward.CardHp), null);
                SetInput("Event_InCardStamina", Num(tier.Reward.CardStamina), null);
                SetInput("Event_InCardEitr", Num(tier.Reward.CardEitr), null);
                Toggle cardToggle = Get("Event_TogCard")?.GetComponent<Toggle>();
                if (cardToggle != null) cardToggle.SetIsOnWithoutNotify(tier.Reward.CardCoin);
                foreach (string id in RaidGimmickConfig.AllIds)
                {
                    Toggle toggle = Get("Event_TogGimmick_" + id)?.GetComponent<Toggle>();
                    if (toggle != null) toggle.SetIsOnWithoutNotify(tier.Raid.Selected.Contains(id));
                    // The placeholder shows the configured default minimum, or "1". The field
                    // itself stays empty when there is no override, so an empty field means "use
                    // the default".
                    string ph = _evDefaultMin.TryGetValue(id, out int def) ? def.ToString(CultureInfo.InvariantCulture) : "1";
                    SetInput("Event_InMin_" + id,
                        tier.Raid.MinPlayersOverride.TryGetValue(id, out int min) ? min.ToString(CultureInfo.InvariantCulture) : "",
                        ph);
                }
            }
            finally
            {
                _evBinding = false;
            }
            RebuildItemRows();
            RebuildSlotRows();
            ApplyEventStatus();
        }

        private static void ClearRows(List<GameObject> rows)
        {
            foreach (GameObject row in rows)
            {
                if (row == null) continue;
                // Destroy takes effect only at the end of the frame, so the row is hidden first to
                // remove it from view at once; null entries are skipped.
                row.SetActive(false);                          // Destroy만으로는 이번 프레임 끝까지 남는다
                Destroy(row);
            }
            rows.Clear();
        }

        private void RebuildItemRows()
        {
            ClearRows(_evItemRows);
            EventTierSettings tier = CurTier();
            Transform proto = Get("Event_ItemRow");
            if (tier == null || proto == null) return;
            // Each row captures its own index. Removing an item rebuilds all rows, so those
            // indexes stay lined up with the list.
            for (int i = 0; i < tier.Reward.Items.Count; i++)
            {
                int index = i;
                EventItem item = tier.Reward.Items[i];
                // The clone goes under the template's parent so it shares the same layout group.
                GameObject row = Instantiate(proto.gameObject, proto.parent);   // 원본과 같은 부모에 붙여 배치를 맞춘다
                row.name = "Event_ItemRowItem";
                row.SetActive(true);
                SetText(row.transform, "Name", item.Prefab);
                SetText(row.transform, "Count", "x" + item.Count.ToString(CultureInfo.InvariantCulture));
                Button remove = row.transform.Find("Remove")?.GetComponent<Button>();
                if (remove != null) remove.onClick.AddListener(() => EventRemoveItem(index));
                _evItemRows.Add(row);
            }
        }

        private void RebuildSlotRows()
        {
            ClearRows(_evSlotRows);
            EventTierSettings tier = CurTier();
            Transform proto = Get("Event_SlotRow");
            if (tier != null && proto != null)
            {
                // Makes one row per slot that EventSlotPlanner computes for the selected tier. A
                // boundary slot and a mid slot use different label texts, each with the slot index
                // and HP percent.
                foreach (EventSlotPlanner.Slot s in EventSlotPlanner.Compute(_evTier))
                {
                    string slotId = s.Id;
                    EventSlot assigned = tier.Raid.Slots.Find(x => x.SlotId == slotId);
                    GameObject row = Instantiate(proto.gameObject, proto.parent);
                    row.name = "Event_SlotRowItem";
                    row.SetActive(true);
                    SetText(row.transform, "SlotLabel", RiftBoardTexts.Get(s.Boundary ? "rb_ev_slot_boundary" : "rb_ev_slot_mid",
                        s.Index, EventSlotPlanner.HpPercentText(s.Hp)));
                    Transform cycle = row.transform.Find("Gimmick");
                    SetText(cycle, "Label", assigned != null ? GimmickName(assigned.GimmickId) : RiftBoardTexts.Get("rb_ev_none"));
                    Text cycleLabel = cycle?.Find("Label")?.GetComponent<Text>();
                    // Slots with a gimmick get the on color; empty slots show the "none" text in
                    // the off color.
                    if (cycleLabel != null) cycleLabel.color = assigned != null ? LabelOn : LabelOff;
                    Button button = cycle != null ? cycle.GetComponent<Button>() : null;
                    if (button != null) button.onClick.AddListener(() => EventCycleSlot(slotId));
                    _evSlotRows.Add(row);
                }
            }
            // Runs after the rows are rebuilt, because the no-slots warning reads
            // _evSlotRows.Count.
            UpdateRaidWarn();
        }

        /// <summary>
        /// Collects warnings line by line and trims the trailing newline. Example: a gimmick with a
        /// minimum of 4 and 2 players connected adds the player warning with 4 and 2.
        /// </summary>
        private void UpdateRaidWarn()
        {
            Text warn = Get("Event_RaidWarn")?.GetComponent<Text>();
            if (warn == null) return;
            var sb = new StringBuilder();
            EventTierSettings tier = CurTier();
            if (tier != null)
            {
                // Selected gimmicks with no slot rows at all give a single warning.
                if (tier.Raid.Selected.Count > 0 && _evSlotRows.Count == 0)
                    sb.AppendLine(RiftBoardTexts.Get("rb_ev_warn_noslots"));
                foreach (string w in _evAutoWarn) sb.AppendLine(w);
                // The unslotted warning is checked only once at least one slot is assigned, naming
                // each selected gimmick that has none.
                if (tier.Raid.Slots.Count > 0)
                    foreach (string id in tier.Raid.Selected)
                        if (!tier.Raid.Slots.Exists(s => s.GimmickId == id))
                            sb.AppendLine(RiftBoardTexts.Get("rb_ev_warn_unslotted", GimmickName(id)));
                int now = ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 0;
                // The player-count warning is skipped when there is no network instance or the
                // count is zero. A gimmick's minimum is its override, else the configured default,
                // else 1.
                if (now > 0)
                    foreach (string id in tier.Raid.Selected)
                    {
                        int min = tier.Raid.MinPlayersOverride.TryGetValue(id, out int m) ? m
                                : _evDefaultMin.TryGetValue(id, out int d) ? d : 1;
                        if (min > now) sb.AppendLine(RiftBoardTexts.Get("rb_ev_warn_players", GimmickName(id), min, now));
                    }
            }
            SetText(warn, sb.ToString().TrimEnd());
        }

        /// <summary>
        /// Null when the selected tier has no entry in the edit copy.
        /// </summary>
        private EventTierSettings CurTier()
            => _evEdit.TryGetValue(_evTier, out EventTierSettings t) ? t : null;

        private InputField Field(string name)
            => Get(name)?.GetComponent<InputField>();

        /// <summary>
        /// The name is looked up by the id's position in RaidGimmickConfig.AllIds.
        /// </summary>
        private static string GimmickName(string id)
            => RiftGimmickTexts.GetByIndex(Array.IndexOf(RaidGimmickConfig.AllIds, id));

        private void SetEventStatus(string text, int kind)
        {
            _evStatusText = text;
            // kind 2 is error, 1 is success, any other value is normal.
            _evStatusColor = kind == 2 ? StatusErrorColor : kind == 1 ? StatusOkColor : StatusNormalColor;
            ApplyEventStatus();
        }

        // ---------------------------------------------------------------- 서버 왕복

        private void LoadEditFromServer(RiftEventSettings s)
        {
            // A null argument gives empty settings. The received object is kept as-is in _evData,
            // and each known tier gets a clone or its default, so edits never change the received
            // copy.
            _evData = s ?? new RiftEventSettings();            // 수신본은 건드리지 않고 편집본을 따로 만든다
            _evEdit.Clear();
            _evTouched.Clear();
            foreach (string tier in EventTierIds)
                _evEdit[tier] = _evData.Tiers.TryGetValue(tier, out EventTierSettings value)
                                    ? value.Clone()
                                    : EventTierSettings.Default(tier);
            // Touched tiers, the dirty flag and auto-assign warnings all reset, so the form
            // matches the server again.
            _evDirty = false;
            _evAutoWarn.Clear();
        }

        private void LoadDefaultMinPlayers()
        {
            _evDefaultMin.Clear();
            RaidGimmickConfig config = null;
            // If the config cannot be read, every gimmick defaults to a minimum of 1.
            try { config = RaidGimmickConfig.Load(); } catch (Exception) { }   // 읽지 못하면 전부 1
            foreach (string id in RaidGimmickConfig.AllIds)
                _evDefaultMin[id] = config != null ? config.MinPlayersFor(id) : 1;
        }

        private RiftEventSettings BuildSaveSettings()
        {
            var s = new RiftEventSettings();
            foreach (KeyValuePair<string, EventTierSettings> kv in _evData.Tiers)
                if (Array.IndexOf(EventTierIds, kv.Key) < 0) s.Tiers[kv.Key] = kv.Value;   // 이 창이 모르는 지역은 그대로 남긴다
            foreach (string tier in EventTierIds)
            {
                if (!_evEdit.TryGetValue(tier, out EventTierSettings edit)) continue;
                // 서버에 없던 지역은 건드렸을 때만 보낸다
                if (!_evData.Tiers.ContainsKey(tier) && !_evTouched.Contains(tier)) continue;
                s.Tiers[tier] = edit.Clone();
            }
            // Presets are carried over as received, so a plain save keeps all of them.
            foreach (KeyValuePair<string, Dictionary<string, EventTierSettings>> kv in _evData.Presets)
                s.Presets[kv.Key] = kv.Value;
            return s;
        }

        private void MarkEdited()
        {
            // Records the tier as touched, so BuildSaveSettings sends it even if the server had no
            // entry for it.
            _evDirty = true;
            _evTouched.Add(_evTier);
        }

        /// <summary>
        /// Serializes the tier to JSON; CommitFields compares two such strings to detect a real
        /// change.
        /// </summary>
        private static string TierSig(EventTierSettings t)
        {
            var sb = new StringBuilder();
            JsonOut.Write(sb, EventTierSettings.ToObject(t));
            return sb.ToString();
        }

        // 입력칸 커밋 - 비우면 기본값, 범위를 벗어나면 상태줄에 알리고 칸은 그대로 둔다
        private bool ReadInt(string name, string labelKey, int min, int max, int emptyValue, int current, out int value)
        {
            // A missing field returns true with the current value. An empty field gives
            // emptyValue. Out-of-range or non-numeric text sets an error status and returns false,
            // leaving the field unchanged; e.g. "25" for skill points (max 20).
            value = current;
            InputField input = Field(name);
            if (input == null) return true;
            string raw = input.text.Trim();
            if (raw.Length == 0) { value = emptyValue; return true; }
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v >= min && v <= max)
            { value = v; return true; }
            SetEventStatus(RiftBoardTexts.Get("rb_ev_err_range", RiftBoardTexts.Get(labelKey), min, max), 2);
            return false;
        }

        private bool ReadFloat(string name, string labelKey, float max, float emptyValue, float current, out float value)
        {
            value = current;
            InputField input = Field(name);
            if (input == null) return true;
            // Commas become dots, so "1,5" reads as 1.5. NaN, infinity, negatives and values above
            // max are rejected.
            string raw = input.text.Trim().Replace(',', '.');  // 쉼표 소수점도 받는다
            if (raw.Length == 0) { value = emptyValue; return true; }
            if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                && !float.IsNaN(v) && !float.IsInfinity(v) && v >= 0f && v <= max)
            { value = v; return true; }
            SetEventStatus(RiftBoardTexts.Get("rb_ev_err_range", RiftBoardTexts.Get(labelKey), 0, max.ToString("0.##", CultureInfo.InvariantCulture)), 2);
            return false;
        }

        // 수치칸을 현재 지역 설정에 읽어 넣는다
        private bool CommitFields()
        {
            // Every field is read and checked before any value is assigned, so one bad field
            // leaves the tier completely unchanged.
            EventTierSettings tier = CurTier();
            if (tier == null) return true;
            string before = TierSig(tier);
            EventReward r = tier.Reward;
            // Empty values fall back to: the tier's default skill points, 0 gold, card HP 10,
            // stamina 8, eitr 8.
            if (!ReadInt("Event_InSkillPoints", "rb_reward_skill", 0, 20, RiftEventSettings.DefaultSkillPoints(_evTier), r.SkillPoints, out int sp)) return false;
            if (!ReadInt("Event_InGold", "rb_reward_gold", 0, 100000, 0, r.Gold, out int gold)) return false;
            if (!ReadFloat("Event_InCardHp", "rb_ev_card_hp", 200f, 10f, r.CardHp, out float hp)) return false;
            if (!ReadFloat("Event_InCardStamina", "rb_ev_card_stamina", 200f, 8f, r.CardStamina, out float stamina)) return false;
            if (!ReadFloat("Event_InCardEitr", "rb_ev_card_eitr", 200f, 8f, r.CardEitr, out float eitr)) return false;
            var minOverride = new Dictionary<string, int>();
            foreach (string id in RaidGimmickConfig.AllIds)
            {
                tier.Raid.MinPlayersOverride.TryGetValue(id, out int held);
                // An empty minimum reads as 0, and 0 is left out of the new map, so the gimmick
                // goes back to its configured default.
                if (!ReadInt("Event_InMin_" + id, "rb_ev_minplayers", 1, 40, 0, held, out int min)) return false;
                if (min > 0) minOverride[id] = min;            // 비운 칸은 남기지 않는다 - 기본값을 따른다
            }
            r.SkillPoints = sp;
            r.Gold = gold;
            r.CardHp = hp;
            r.CardStamina = stamina;
            r.CardEitr = eitr;
            tier.Raid.MinPlayersOverride = minOverride;
            // The tier is marked edited only when its serialized form changes, so committing the
            // same values again does not set the dirty flag.
            if (TierSig(tier) != before) MarkEdited();
            return true;
        }

        private void EventSelectTier(string tierId)
        {
            // Selecting the same tier does nothing. An invalid field blocks the switch, so the bad
            // input stays visible instead of being lost.
            if (tierId == _evTier || !CommitFields()) return;
            _evTier = tierId;
            _evAutoWarn.Clear();
            RebuildEvent();
        }

        private void EventFieldEdited()
        {
            if (_evBinding || !_evActive) return;
            // The raid warning is refreshed only after a successful commit, since new minimums can
            // change it.
            if (CommitFields()) UpdateRaidWarn();
        }

        private void EventSetCard(bool on)
        {
            EventTierSettings tier = CurTier();
            // Does nothing while binding, with no tier, or when the value is already the same.
            if (_evBinding || tier == null || tier.Reward.CardCoin == on) return;
            tier.Reward.CardCoin = on;
            MarkEdited();
        }

        private void EventSetGimmick(string id, bool on)
        {
            EventTierSettings tier = CurTier();
            if (_evBinding || tier == null) return;
            if (on)
            {
                if (!tier.Raid.Selected.Contains(id)) tier.Raid.Selected.Add(id);
            }
            else
            {
                // Unchecking a gimmick also removes its slot assignments, so slots only hold
                // selected gimmicks.
                tier.Raid.Selected.Remove(id);
                tier.Raid.Slots.RemoveAll(s => s.GimmickId == id);
            }
            // Warnings from an earlier auto-assign are cleared because the selection they
            // described has changed.
            _evAutoWarn.Clear();
            MarkEdited();
            RebuildSlotRows();
            UpdateRaidWarn();
        }

        private void EventAddItem()
        {
            EventTierSettings tier = CurTier();
            InputField name = Field("Event_InItemName");
            if (tier == null || name == null) return;
            string item = name.text.Trim();
            // The name must be non-empty and made only of letters, digits, '_' or '-'; it must
            // also exist as a prefab when a scene is loaded.
            if (!IsPlainItemName(item))
            {
                SetEventStatus(RiftBoardTexts.Get("rb_ev_err_item_name"), 2);
                return;
            }
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(item) == null)
            {
                SetEventStatus(RiftBoardTexts.Get("rb_ev_err_item_missing", item), 2);
                return;
            }
            int count = 1;
            string raw = Field("Event_InItemCount")?.text.Trim() ?? "";
            // An empty count means 1; otherwise it must parse as 1..9999.
            if (raw.Length > 0 && (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count < 1 || count > 9999))
            {
                SetEventStatus(RiftBoardTexts.Get("rb_ev_err_item_count", 9999), 2);
                return;
            }
            // Matching prefabs merge, capped at 9999 (9990 + 20 gives 9999); a new prefab is
            // refused once 8 kinds are listed.
            EventItem existing = tier.Reward.Items.Find(i => i.Prefab == item);
            if (existing != null)
                existing.Count = Math.Min(9999, existing.Count + count);
            else
            {
                if (tier.Reward.Items.Count >= 8)
                {
                    SetEventStatus(RiftBoardTexts.Get("rb_ev_err_item_kinds", 8), 2);
                    return;
                }
                tier.Reward.Items.Add(new EventItem { Prefab = item, Count = count });
            }
            // Both inputs are cleared only after a successful add; on an error the typed values
            // stay.
            name.SetTextWithoutNotify("");
            Field("Event_InItemCount")?.SetTextWithoutNotify("");
            MarkEdited();
            RebuildItemRows();
        }

        private static bool IsPlainItemName(string v)
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits.
            if (v.Length == 0) return false;
            foreach (char ch in v)
                if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '-') return false;
            return true;
        }

        private void EventRemoveItem(int index)
        {
            EventTierSettings tier = CurTier();
            // Out-of-range indexes are ignored.
            if (tier == null || index < 0 || index >= tier.Reward.Items.Count) return;
            tier.Reward.Items.RemoveAt(index);
            MarkEdited();
            RebuildItemRows();
        }

        private void EventCycleSlot(string slotId)
        {
            EventTierSettings tier = CurTier();
            if (tier == null) return;
            List<EventSlot> slots = tier.Raid.Slots;
            // Moves the slot to the next gimmick in AllIds order after its current one, skipping
            // gimmicks that other slots already use. When none is left the slot becomes empty, and
            // the next click starts again from the first id.
            EventSlot current = slots.Find(s => s.SlotId == slotId);
            int start = current == null ? -1 : Array.IndexOf(RaidGimmickConfig.AllIds, current.GimmickId);
            string next = "";
            for (int i = start + 1; i < RaidGimmickConfig.AllIds.Length; i++)
            {
                string id = RaidGimmickConfig.AllIds[i];       // 이 칸을 뺀 나머지에 아직 안 들어간 기믹
                // Example: ids a, b, c, d with this slot on b and c used elsewhere picks d; from d
                // nothing follows, so the slot is cleared.
                if (!slots.Exists(s => s.GimmickId == id && s.SlotId != slotId)) { next = id; break; }
            }
            if (current != null) slots.Remove(current);        // 다음 후보가 없으면 비운다
            if (next.Length > 0)
            {
                slots.Add(new EventSlot { SlotId = slotId, GimmickId = next });
                // Assigning a gimmick also marks it selected, so the slot and selection stay
                // consistent.
                if (!tier.Raid.Selected.Contains(next)) tier.Raid.Selected.Add(next);
            }
            _evAutoWarn.Clear();
            MarkEdited();
            RebuildEvent();
        }

        private void EventAutoAssign()
        {
            EventTierSettings tier = CurTier();
            if (tier == null) return;
            // Refuses with an error when no gimmick is selected.
            if (tier.Raid.Selected.Count == 0)
            {
                SetEventStatus(RiftBoardTexts.Get("rb_ev_err_nogimmick"), 2);
                return;
            }
            EventSlotPlanner.AssignResult r = EventSlotPlanner.AutoAssign(tier.Raid.Selected,
                EventSlotPlanner.Compute(_evTier));
            // Replaces every slot with the planner's result, dropping manual assignments.
            tier.Raid.Slots = r.Assigned;
            _evAutoWarn.Clear();
            foreach (string w in r.Warnings)
            {
                int colon = w.IndexOf(':');
                // Text after the first colon is read as a gimmick id; with no colon the whole
                // warning is used.
                string id = colon >= 0 ? w.Substring(colon + 1) : w;   // 경고 뒤쪽이 기믹 id라 이름으로 푼다
                _evAutoWarn.Add(RiftBoardTexts.Get("rb_ev_warn_excess", GimmickName(id)));
            }
            MarkEdited();
            RebuildEvent();
        }

        private string ReadPresetName()
        {
            string name = Field("Event_InPresetName")?.text.Trim() ?? "";
            // The trimmed name must be 1 to 32 characters long.
            if (name.Length == 0 || name.Length > 32)
            {
                SetEventStatus(RiftBoardTexts.Get("rb_ev_preset_name_err", 32), 2);
                return null;
            }
            return name;
        }

        private void EventPresetSave()
        {
            // Blocked while a save is in flight or a field is invalid.
            if (_evSaving || !CommitFields()) return;
            string name = ReadPresetName();
            if (name == null) return;
            // At most 20 presets; overwriting an existing name is allowed even when full.
            if (!_evData.Presets.ContainsKey(name) && _evData.Presets.Count >= 20)
            {
                SetEventStatus(RiftBoardTexts.Get("rb_ev_preset_full", 20), 2);
                return;
            }
            // The saved settings include the current edits, plus a preset holding clones of every
            // edit tier under that name.
            RiftEventSettings s = BuildSaveSettings();
            var sess = new Dictionary<string, EventTierSettings>();
            foreach (string tier in EventTierIds)
                if (_evEdit.TryGetValue(tier, out EventTierSettings e)) sess[tier] = e.Clone();
            s.Presets[name] = sess;
            SendSettings(s, RiftBoardTexts.Get("rb_ev_preset_saved", name), false);
        }

        private void EventPresetLoad()
        {
            string name = ReadPresetName();
            if (name == null) return;
            // An unknown name lists the existing preset names, or "-" when there are none.
            if (!_evData.Presets.TryGetValue(name, out Dictionary<string, EventTierSettings> preset))
            {
                string names = _evData.Presets.Count > 0 ? string.Join(", ", _evData.Presets.Keys) : "-";
                SetEventStatus(RiftBoardTexts.Get("rb_ev_preset_none", names), 2);
                return;
            }
            _evEdit.Clear();
            foreach (string tier in EventTierIds)
            {
                if (preset.TryGetValue(tier, out EventTierSettings src))
                {
                    _evEdit[tier] = src.Clone();
                    // Loaded tiers are marked touched, so the next save includes them even if the
                    // server had none. Tiers missing from the preset reset to defaults.
                    _evTouched.Add(tier);
                }
                else _evEdit[tier] = EventTierSettings.Default(tier);
            }
            // Loading only changes the local form; nothing is sent until Save or Open.
            _evDirty = true;
            _evAutoWarn.Clear();
            RebuildEvent();
            SetEventStatus(RiftBoardTexts.Get("rb_ev_preset_loaded", name), 1);
        }

        private void EventSave()
        {
            // Blocked while a save is in flight or any field fails to commit.
            if (_evSaving || !CommitFields()) return;
            SendSettings(BuildSaveSettings(), RiftBoardTexts.Get("rb_ev_saved"), false);
        }

        /// <summary>
        /// The pending state is set before SendSet, since on the server's own client the reply
        /// lands inside SendSet; if SendSet refuses, it is undone and nothing stays locked.
        /// Otherwise _evSaving blocks more saves until a reply arrives, or until EventSaveTimeout
        /// (8 s) passes and UpdateEvent calls FailSave.
        /// </summary>
        private void SendSettings(RiftEventSettings s, string okText, bool thenOpen)
        {
            _evSaving = true;
            _evPendingOpen = thenOpen;
            _evOkText = okText;
            _evSaveDeadline = Time.unscaledTime + EventSaveTimeout;
            // The status shows the "saving before open" text when an open request will follow the
            // save.
            SetEventStatus(RiftBoardTexts.Get(thenOpen ? "rb_ev_open_saving" : "rb_ev_saving"), 0);
            if (!RiftEventSettingsRpc.SendSet(s.ToJson()))
            {
                _evSaving = false;
                _evPendingOpen = false;
                SetEventStatus(RiftBoardTexts.Get("rb_ev_senderr"), 2);
            }
        }

        private void EventOpen()
        {
            // Does nothing while a save is in flight or a field is invalid.
            if (_evSaving) return;
            if (!CommitFields()) return;
            // 저장하지 않은 편집이 있으면 저장을 먼저 보내고, 확정을 받은 뒤 연다
            if (_evDirty) SendSettings(BuildSaveSettings(), RiftBoardTexts.Get("rb_ev_saved"), true);
            else SendOpenRequest();
        }

        private void SendOpenRequest()
        {
            // Only broadcasts within EventReplyWindow (6 s) of this request are written to the
            // status line.
            _evAwaitUntil = Time.unscaledTime + EventReplyWindow;
            // Delays the list refresh by 2 s so the broadcast result shows before the list
            // updates.
            _evNextList = Time.unscaledTime + 2f;             // 방송이 먼저 보이도록 목록 갱신을 늦춰 둔다
            SetEventStatus(RiftBoardTexts.Get("rb_ev_open_sent"), 0);
            RiftEventRpc.SendRequest(true, _evTier, 0);
        }

        private void EventForceEnd()
        {
            // The first press only arms for 3 s and changes the label; a second press within that
            // time sends the end request.
            if (!_evEndPending)
            {
                _evEndPending = true;                          // 두 번 눌러야 끝난다
                _evEndConfirmUntil = Time.unscaledTime + EventEndConfirmSeconds;
                ApplyEndLabel();
                return;
            }
            _evEndPending = false;
            ApplyEndLabel();
            _evAwaitUntil = Time.unscaledTime + EventReplyWindow;
            _evNextList = Time.unscaledTime + 2f;
            SetEventStatus(RiftBoardTexts.Get("rb_ev_end_sent"), 0);
            RiftEventRpc.SendRequest(false, _evTier, 0);
        }

        private void OnEventSettingsReply(string code, string body)
        {
            // Replies that arrive while the tab is inactive are ignored; unknown codes fall
            // through without effect.
            if (!_evActive) return;
            switch (code)
            {
                case "data":                                   // 아직 안 받았거나 편집 중이 아니면 채운다
                    // Fresh data replaces the form only if nothing was loaded yet or there are no
                    // unsaved edits.
                    if (!_evLoaded || !_evDirty)
                    {
                        LoadEditFromServer(RiftEventSettingsRpc.LastSettings);
                        _evLoaded = true;
                        RebuildEvent();
                        if (!_evSaving) SetEventStatus(RiftBoardTexts.Get("rb_ev_loaded"), 0);
                    }
                    break;
                // After a successful save the form reloads from the server copy and an open
                // chained by EventOpen is sent.
                case "ok":
                    _evSaving = false;
                    LoadEditFromServer(RiftEventSettingsRpc.LastSettings);
                    _evLoaded = true;
                    RebuildEvent();
                    SetEventStatus(_evOkText, 1);
                    if (_evPendingOpen)
                    {
                        _evPendingOpen = false;
                        SendOpenRequest();
                    }
                    break;
                case "sync":                                   // 다른 관리자의 저장이 들어왔다 - 편집 중인 폼은 보존
                    // Another save arrived while there are unsaved edits: the form is kept and
                    // only a warning is shown.
                    if (_evDirty) SetEventStatus(RiftBoardTexts.Get("rb_ev_synced"), 2);
                    else
                    {
                        LoadEditFromServer(RiftEventSettingsRpc.LastSettings);
                        RebuildEvent();
                    }
                    break;
                case "denied":
                    FailSave(RiftBoardTexts.Get("rb_ev_denied"));
                    break;
                case "toolarge":
                    FailSave(RiftBoardTexts.Get("rb_ev_toolarge"));
                    break;
                case "savefail":
                    FailSave(RiftBoardTexts.Get("rb_ev_savefail"));
                    break;
                case "invalid":
                    FailSave(InvalidText(body));
                    break;
            }
        }

        /// <summary>
        /// Releases the save lock and cancels any chained open, so the next Save or Open can run.
        /// </summary>
        private void FailSave(string text)
        {
            _evSaving = false;
            _evPendingOpen = false;
            SetEventStatus(text, 2);
        }

        private static string InvalidText(string reason)
        {
            // The reason is read as "tag:extra". Example: "prefab_missing:Foo" shows the
            // missing-prefab text with Foo. Without a colon the whole string is the tag, and
            // unknown tags show the whole reason.
            reason = reason ?? "";
            int colon = reason.IndexOf(':');
            string tag = colon >= 0 ? reason.Substring(0, colon) : reason;
            string extra = colon >= 0 ? reason.Substring(colon + 1) : "";
            switch (tag)
            {
                case "prefab_missing":
                    return RiftBoardTexts.Get("rb_ev_inv_prefab_missing", extra);
                case "prefab_invalid":
                    return RiftBoardTexts.Get("rb_ev_inv_prefab_invalid", extra);
                case "parse_error":
                    return RiftBoardTexts.Get("rb_ev_inv_parse");
                default:
                    return RiftBoardTexts.Get("rb_ev_inv_other", reason);
            }
        }

        private void OnEventShown(string text)
        {
            // Broadcasts outside the reply window after a request are ignored.
            if (!_evActive || Time.unscaledTime > _evAwaitUntil) return;   // 요청하지 않은 방송은 창에 쓰지 않는다
            string tier = RiftEventTexts.TierName(_evTier);
            // Success coloring is used only when the text matches the opened or closed broadcast
            // for the selected tier exactly; any other text shows as an error.
            bool success = text == RiftEventTexts.Get("rift_event_opened", tier)
                        || text == RiftEventTexts.Get("rift_event_closed", tier);
            SetEventStatus(text, success ? 1 : 2);
            _evNextList = Time.unscaledTime + 1.5f;            // 방송이 먼저 온다 - 목록은 곧 따라온다
        }

        /// <summary>
        /// Entries are split by ';' and each must have four comma-separated fields: tier id, state,
        /// remaining seconds and a fourth value shown as-is. Malformed entries are skipped.
        /// </summary>
        private void OnEventListReply(string payload)
        {
            if (!_evActive) return;
            var lines = new List<string>();
            foreach (string chunk in (payload ?? "").Split(';'))
            {
                string[] parts = chunk.Split(',');
                if (parts.Length != 4) continue;
                string region = RiftBoardTexts.Region(parts[0]);
                long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long rest);
                // A state other than "a" gives the open text; "a" with negative seconds omits the
                // timer; otherwise 125 s shows "2:05". An unparsable number reads as 0.
                if (parts[1] != "a") lines.Add(RiftBoardTexts.Get("rb_ev_run_open", region));
                else if (rest < 0) lines.Add(RiftBoardTexts.Get("rb_ev_run_active_nt", region, parts[3]));
                else lines.Add(RiftBoardTexts.Get("rb_ev_run_active", region,
                    (rest / 60).ToString() + ":" + (rest % 60).ToString("00", CultureInfo.InvariantCulture), parts[3]));
            }
            _evRunText = lines.Count > 0 ? string.Join("\n", lines) : RiftBoardTexts.Get("rb_ev_run_none");
            SetTextByName("Event_Running", _evRunText);
        }

        private void RegisterClicks()
        {
            // The close button passes true, so it also hides an inventory this window opened.
            Add("CloseButton", () => Close(true));                 // 손패까지 닫는다
            for (int i = 0; i < TabNames.Length; i++)
            {
                int tab = i;
                Add(TabNames[i], () => SwitchTab(tab));
            }
            for (int i = 0; i < ModeButtonNames.Length; i++)
            {
                int mode = i;
                Add(ModeButtonNames[i], () => SetMode(mode));
            }
            // Eight region picks match the eight prefab rows and the tier cap in Open.
            for (int i = 0; i < 8; i++)
            {
                int region = i;
                Add("RegionPick_" + i, () => SetRegion(region));
            }
            Add("RecMode_Solo", () => SetRecDuo(false));
            Add("RecMode_Duo", () => SetRecDuo(true));
            // Registered only when present, so a prefab without it logs no warning.
            if (_byName.ContainsKey("RecOverBtn")) Add("RecOverBtn", SetRecOver);
            Add("CharPrev", () => StepChar(-1));
            Add("CharNext", () => StepChar(1));
            RegisterEventClicks();
        }

        /// <summary>
        /// Registers every control for the hit-test fallback as well as onClick; a control not
        /// found in the prefab is skipped after Get's warning.
        /// </summary>
        private void Add(string name, Action action)
        {
            Transform t = Get(name);
            if (t == null) return;
            var click = new Click { Name = name, Rect = t as RectTransform, Action = action };
            _clicks.Add(click);
            Button button = t.GetComponent<Button>();
            // onClick이 동작하지 않으면 히트판정 폴백(UpdateClicks)이 같은 클릭을 처리한다 - 처리 시각으로 이중 처리를 막는다.
            if (button != null) button.onClick.AddListener(() => Fire(click));
        }

        private void Fire(Click click)
        {
            float now = Time.unscaledTime;
            // A second fire of the same name within DedupeSeconds (0.2 s) is dropped, whichever
            // path raised it.
            if (_lastFire.TryGetValue(click.Name, out float prev) && now - prev < DedupeSeconds) return;
            _lastFire[click.Name] = now;
            // Exceptions are logged per control, so one failing action does not break later
            // frames.
            try { click.Action(); }
            catch (Exception e) { Plugin.Log.LogWarning("[Rift] 현황판 클릭 처리 실패(" + click.Name + "): " + e.Message); }
        }

        private void UpdateClicks()
        {
            // The target is taken from where the button was pressed, not where it was released.
            if (Input.GetMouseButtonDown(0)) _down = HitTest(Input.mousePosition);   // 누른 위치 기준
            if (Input.GetMouseButtonUp(0))
            {
                // The release is held until a later frame, so uGUI's onClick, raised in the
                // release frame, can stamp _lastFire first.
                _pending = _down;
                _down = null;
                _pendingTime = Time.unscaledTime;
                _pendingFrame = Time.frameCount;               // 폴백은 다음 프레임에 본다
                return;
            }
            if (_pending == null || Time.frameCount <= _pendingFrame) return;
            Click click = _pending;
            _pending = null;
            // A fire stamped at or after the release time means onClick already ran, so the
            // fallback stays silent.
            if (_lastFire.TryGetValue(click.Name, out float prev) && prev >= _pendingTime) return;   // onClick이 이미 처리했다
            // The warning is logged only the first time the fallback actually fires a click.
            if (!_fallbackLogged)
            {
                _fallbackLogged = true;
                Plugin.Log.LogWarning("[Rift] 현황판 uGUI 버튼 클릭이 동작하지 않아 수동 히트 판정 폴백으로 처리합니다.");
            }
            Fire(click);
        }

        private Click HitTest(Vector2 mouse)
        {
            foreach (Click c in _clicks)
            {
                // Returns the first registered control that is active in the hierarchy and whose
                // rectangle contains the point. Corner 0 is bottom-left and corner 2 top-right;
                // controls on hidden pages never match.
                if (c.Rect == null || !c.Rect.gameObject.activeInHierarchy) continue;   // 다른 탭의 버튼은 맞지 않는다
                c.Rect.GetWorldCorners(_corners);
                if (mouse.x >= _corners[0].x && mouse.x <= _corners[2].x && mouse.y >= _corners[0].y && mouse.y <= _corners[2].y)
                    return c;
            }
            return null;
        }

        private void ResetClickState()
        {
            // Drops any press or release that was still waiting.
            _pending = null;
            _down = null;
        }

        // ---------------------------------------------------------------- 텍스트·채움바

        private static void SetText(Text t, string value)
        {
            // Assigns only when the text changes; a null Text is ignored.
            if (t != null && t.text != value) t.text = value;
        }

        private void SetText(Transform parent, string child, string value)
            => SetText(Child(parent, child)?.GetComponent<Text>(), value);

        private void SetTextByName(string name, string value)
            => SetText(Get(name)?.GetComponent<Text>(), value);

        private void SetFill(Transform parent, string child, float fraction)
        {
            Image img = Child(parent, child)?.GetComponent<Image>();
            // The fill is clamped to 0..1.
            if (img != null) img.fillAmount = Mathf.Clamp01(fraction);
        }

        /// <summary>
        /// Indexes outside the loaded tiers show "-".
        /// </summary>
        private string RegionName(int tierIdx)
            => tierIdx >= 0 && tierIdx < _tiers.Count ? RiftBoardTexts.Region(_tiers[tierIdx].TierId) : "-";

        /// <summary>
        /// "-" when neither level bound is positive.
        /// </summary>
        private static string LvRange(TierConfig t)
            => t.MinPlayerLevel > 0 || t.MaxPlayerLevel > 0 ? RiftBoardTexts.Get("rb_lv_range", t.MinPlayerLevel, t.MaxPlayerLevel) : "-";

        private void SetJobIcon(Transform parent, string child, string jobId, string jobName = "")
        {
            ApplyJobIcon(Child(parent, child)?.GetComponent<Image>(), jobId, jobName);
        }

        private static void ApplyJobIcon(Image img, string jobId, string jobName = "")
        {
            // The id is tried first, then the job name. The image is hidden when no sprite is
            // found, so no stale icon stays on screen.
            if (img == null) return;
            // id로 못 찾으면 직업 이름으로 찾아 본다
            string job = RiftBoardTexts.JobIdFromName(jobId);
            if (job.Length == 0) job = RiftBoardTexts.JobIdFromName(jobName);
            Sprite sprite = job.Length > 0 ? SkillTreeBridge.TryGetJobIcon(job) : null;
            if (sprite != null) img.sprite = sprite;
            img.enabled = sprite != null;
        }

        /// <summary>
        /// Fills fixed labels, tab and mode texts, event labels and region names. Region picks
        /// beyond the loaded tier count are hidden.
        /// </summary>
        private void ApplyStaticLabels()
        {
            foreach (string[] pair in FixedLabels) SetTextByName(pair[0], RiftBoardTexts.Get(pair[1]));
            for (int i = 0; i < TabNames.Length; i++)
                SetText(Get(TabNames[i]), "Label", RiftBoardTexts.Get(TabKeys[i]));
            for (int i = 0; i < ModeButtonNames.Length; i++)
                SetText(Get(ModeButtonNames[i]), "Label", RiftBoardTexts.Get(ModeKeys[i]));
            SetText(Get("RecMode_Solo"), "Label", RiftBoardTexts.Get("rb_mode_solo"));
            SetText(Get("RecMode_Duo"), "Label", RiftBoardTexts.Get("rb_mode_duo"));
            ApplyEventLabels();
            for (int i = 0; i < 8; i++)
            {
                string region = RegionName(i);
                SetTextByName("GridRowLabel_" + i, region);
                Transform pick = Get("RegionPick_" + i);
                if (pick != null)
                {
                    pick.gameObject.SetActive(i < _tiers.Count);   // 지역이 없는 칸은 숨긴다
                    SetText(pick, "Label", region);
                }
            }
        }

        // ---------------------------------------------------------------- 채우기(빌드와 분리)

        private void Refresh()
        {
            // Does nothing while hidden or before the prefab exists.
            if (!_visible || _root == null) return;
            UpdateEventButton();                               // 권한은 알림 없이 바뀔 수 있어 채울 때마다 본다
            // Button highlights follow the stored choices, so they survive tab switches.
            SetSelected(Get("Mode_Solo"), _mode == 0);
            SetSelected(Get("Mode_Duo"), _mode == 1);
            SetSelected(Get("Mode_Event"), _mode == 2);
            SetSelected(Get("Mode_Vanilla"), _mode == 3);
            for (int i = 0; i < 8; i++) SetSelected(Get("RegionPick_" + i), i == _region);
            SetSelected(Get("RecMode_Solo"), !_recDuo);
            SetSelected(Get("RecMode_Duo"), _recDuo);
            if (_byName.TryGetValue("RecOverBtn", out Transform over) && over != null) SetSelected(over, _recOver);
            // Shows the time of the last progress change, or a loading text until one arrives.
            SetTextByName("LastUpdated", _lastSync.HasValue
                ? RiftBoardTexts.Get("rb_updated", _lastSync.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture))
                : RiftBoardTexts.Get("rb_loading"));
            // Tab 3 and any value not listed go to the reward table.
            switch (_tab)
            {
                case 0: RefreshRanking(); break;
                case 1: RefreshRegionRecords(); break;
                case 2: RefreshMine(); break;
                case 4: RefreshEvent(); break;                 // 관리자 설정 탭 - 편집 중 폼은 덮지 않는다
                default: RefreshRewards(); break;
            }
        }

        // 단상 직업 아이콘을 PodiumIconScale배로 키운다(아이콘마다 한 번만) - 피벗 기준으로 위치를 보정한다
        private void EnlargePodiumIcon(RectTransform rt)
        {
            // _enlarged makes the resize happen once per icon, since sizeDelta accumulates.
            // Example: a 40x40 icon at 2.3 grows by 52 to 92x92; with pivot (0.5, 0.5) it moves by
            // (26, -26).
            if (rt == null || !_enlarged.Add(rt)) return;
            Vector2 size = rt.rect.size;
            Vector2 grow = size * (PodiumIconScale - 1f);
            rt.sizeDelta += grow;
            rt.anchoredPosition += new Vector2(grow.x * rt.pivot.x, -grow.y * (1f - rt.pivot.y));
        }

        private void RefreshRanking()
        {
            // Podium, top-five and region rows all use one ranked list built for the selected
            // mode.
            string mode = Modes[_mode];
            List<ProgressStore.CharData> chars = AllChars();
            List<RankEntry> ranked = BuildRanking(chars, mode);
            for (int i = 1; i <= 3; i++)                       // 번호 = 순위
            {
                Transform pod = Get("Podium_" + i);
                if (pod == null) continue;
                RankEntry e = i <= ranked.Count ? ranked[i - 1] : null;
                SetText(pod, "Name", e != null ? e.C.Name : "-");
                SetText(pod, "LevelRegion", e != null ? LevelRegionText(e.C.Level, e.TierIdx) : "-");
                // Event and vanilla show count text; rift modes show the best time.
                SetText(pod, "Time", e != null ? RankStatText(e, mode) ?? FormatTime(e.Time) : "-");
                SetJobIcon(pod, "JobIcon", e != null ? e.C.JobId : "");
                EnlargePodiumIcon(Child(pod, "JobIcon") as RectTransform);
            }
            for (int i = 0; i < 5; i++)
            {
                Transform row = Get("TopRow_" + i);
                if (row == null) continue;
                RankEntry e = i < ranked.Count ? ranked[i] : null;
                SetText(row, "Name", e != null ? e.C.Name : "-");
                SetText(row, "Level", e != null && e.C.Level > 0 ? RiftBoardTexts.Get("rb_lv", e.C.Level) : "-");
                SetText(row, "Region", e != null ? RankStatText(e, mode) ?? RegionName(e.TierIdx) : "-");
                float fraction = e != null ? Progress(e.C, mode) : 0f;
                SetFill(row, "BarFill", fraction);
                SetText(row, "Percent", e != null ? Percent(fraction) : "-");
                SetJobIcon(row, "JobIcon", e != null ? e.C.JobId : "");
            }
            ProgressStore.CharData me = ProgressStore.Me;
            for (int i = 0; i < 8; i++)
            {
                Transform row = Get("RegionRow_" + i);
                if (row == null) continue;
                // Rows beyond the loaded tiers are hidden.
                row.gameObject.SetActive(i < _tiers.Count);
                if (i >= _tiers.Count) continue;
                TierConfig t = _tiers[i];
                bool supported = IsSupported(t, mode);
                int cleared = supported ? chars.Count(c => Cleared(c, t, mode)) : 0;
                // The bar is the share of all known characters who cleared the tier; e.g. 2 of 5
                // gives 40%.
                float fraction = supported && chars.Count > 0 ? (float)cleared / chars.Count : 0f;
                SetText(row, "Name", RegionName(i));
                SetText(row, "LvRange", LvRange(t));
                SetText(row, "Count", RiftBoardTexts.Get("rb_count", cleared));
                SetFill(row, "BarFill", fraction);
                SetText(row, "BarPercent", Percent(fraction));
                SetText(row, "Status", RiftBoardTexts.Get(StatusKey(t, mode, supported, me)));
            }
        }

        /// <summary>
        /// Unsupported tiers show "unsupported" in vanilla and "waiting" otherwise. With no known
        /// self the result is waiting. In rift modes, a clear in another rift mode shows as in
        /// progress.
        /// </summary>
        private static string StatusKey(TierConfig t, string mode, bool supported, ProgressStore.CharData me)
        {
            if (!supported) return mode == "vanilla" ? "rb_status_unsupported" : "rb_status_waiting";
            if (me == null || me.Id == 0) return "rb_status_waiting";
            if (Cleared(me, t, mode)) return "rb_status_done";
            if (mode != "vanilla" && ClearedAnyRift(me, t)) return "rb_status_progress";
            return "rb_status_waiting";
        }

        /// <summary>
        /// With no positive level only the region name is shown.
        /// </summary>
        private string LevelRegionText(int level, int tierIdx)
            => level > 0 ? RiftBoardTexts.Get("rb_level_job", level, RegionName(tierIdx)) : RegionName(tierIdx);

        private void RefreshRegionRecords()
        {
            // A selection beyond the loaded list goes back to the first region.
            if (_region >= _tiers.Count) _region = 0;
            TierConfig tier = _region < _tiers.Count ? _tiers[_region] : null;
            bool duo = _recDuo;
            // Over-level applies only to tiers with a level cap; other tiers fall back to the
            // normal board.
            bool over = _recOver && tier != null && tier.MaxPlayerLevel > 0;   // 레벨 상한이 없는 지역은 일반 판과 같다
            string titleKey = over
                ? duo ? "rb_rec_title_over_duo" : "rb_rec_title_over_solo"
                : duo ? "rb_rec_title_duo" : "rb_rec_title_solo";
            SetTextByName("RecTitle", tier != null ? RiftBoardTexts.Get(titleKey, RegionName(_region)) : "-");
            // The over button reads MaxPlayerLevel + 1; e.g. a cap of 30 shows 31.
            string overLabel = tier != null && tier.MaxPlayerLevel > 0
                ? RiftBoardTexts.Get("rb_rec_over_btn", tier.MaxPlayerLevel + 1) : "-";
            SetTextByName("RecLvRange", tier == null ? "-" : over ? overLabel : LvRange(tier));
            if (_byName.TryGetValue("RecOverBtn", out Transform overBtn) && overBtn != null)
                SetText(overBtn, "Label", overLabel);
            IReadOnlyList<RecordStore.Entry> recs = tier == null
                ? new List<RecordStore.Entry>()
                : RecordStore.Get(over
                    ? RecordStore.OverKey(tier.TierId, duo)
                    : duo ? RecordStore.DuoKey(tier.TierId) : tier.TierId);
            // Up to ten rows. The first empty row says there are no records and the rest show "-".
            for (int i = 0; i < 10; i++)
            {
                Transform row = Get("RecRow_" + i);
                if (row == null) continue;
                if (i < recs.Count)
                {
                    RecordStore.Entry r = recs[i];
                    // 듀오 기록은 이름이 ` + `로 합쳐져 있다 - 둘로 나눌 수 있으면 두 사람을 한 줄에 따로 놓는다
                    string[] duoNames = duo ? r.Name.Split(new[] { " + " }, StringSplitOptions.None) : null;
                    // Only an exact two-part split counts as a pair; any other duo name shows on
                    // one line.
                    bool isDuo = duoNames != null && duoNames.Length == 2;
                    if (isDuo) SetDuoNames(row, duoNames[0], duoNames[1]);
                    else
                    {
                        SetDuoClones(row, false);
                        SetText(row, "Name", r.Name);
                    }
                    string job = RiftBoardTexts.JobIdFromName(r.Job);
                    // Duo rows leave the job empty; solo rows show "-" with no job, else the
                    // localized job name, falling back to the raw text.
                    SetText(row, "Job", duo || string.IsNullOrEmpty(r.Job)
                        ? (duo ? "" : "-")
                        : job.Length > 0 ? RiftBoardTexts.Job(job) : r.Job);   // 현재 언어의 직업 이름
                    SetText(row, "Time", FormatTime(r.Seconds));
                    if (isDuo) SetDuoIcons(row, duoNames[0], duoNames[1]);
                    else SetJobIcon(row, "JobIcon", "", duo ? "" : r.Job);
                    continue;
                }
                SetDuoClones(row, false);
                SetText(row, "Name", i == 0 ? RiftBoardTexts.Get("rb_rec_empty") : "-");
                SetText(row, "Job", "-");
                SetText(row, "Time", "-");
                SetJobIcon(row, "JobIcon", "");
            }
        }

        // 듀오용 두 번째 이름·아이콘은 런타임에 원본을 복제해 만들고 켜고 끈다

        private static float LocalLeft(Transform row, RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return row.InverseTransformPoint(c[0]).x;
        }

        /// <summary>
        /// Clones the name and icon the first time a duo row needs them and reuses them after;
        /// otherwise it only toggles them. Instantiate with false keeps the original local layout.
        /// </summary>
        private void SetDuoClones(Transform row, bool on)
        {
            Transform icon2 = row.Find(DuoIconName);
            Transform name2 = row.Find(DuoNameName);
            if (on && (icon2 == null || name2 == null))
            {
                Transform icon = Child(row, "JobIcon");
                Transform name = Child(row, "Name");
                if (icon == null || name == null) return;
                if (icon2 == null)
                {
                    icon2 = Instantiate(icon.gameObject, row, false).transform;
                    icon2.name = DuoIconName;
                }
                if (name2 == null)
                {
                    name2 = Instantiate(name.gameObject, row, false).transform;
                    name2.name = DuoNameName;
                }
            }
            if (icon2 != null) icon2.gameObject.SetActive(on);
            if (name2 != null) name2.gameObject.SetActive(on);
        }

        private void SetDuoNames(Transform row, string a, string b)
        {
            SetDuoClones(row, true);
            var first = Child(row, "Name")?.GetComponent<Text>();
            Transform second = Child(row, DuoNameName);
            Transform icon1 = Child(row, "JobIcon");
            Transform icon2 = Child(row, DuoIconName);
            // If any part is missing, both names are written as one joined line.
            if (first == null || second == null || icon1 == null || icon2 == null)
            {
                SetText(row, "Name", a + " + " + b);    // 복제 실패 - 합쳐 한 줄로
                return;
            }
            SetText(first, a + " +");
            var t2 = second.GetComponent<Text>();
            SetText(t2, b);
            t2.horizontalOverflow = HorizontalWrapMode.Overflow;   // 인스턴스만 바꾼다
            var rt1 = (RectTransform)first.transform;
            var rt2 = (RectTransform)icon1;
            // Example: name 30 units right of the icon, first name 80 wide, gap 8 gives a shift of
            // 118. The second icon starts 8 units past the first name's text, and the second name
            // keeps the 30-unit offset.
            float gap = LocalLeft(row, rt1) - LocalLeft(row, rt2);
            float shift = gap + first.preferredWidth + DuoGap;
            ((RectTransform)second).anchoredPosition = rt1.anchoredPosition + new Vector2(shift, 0f);
            ((RectTransform)icon2).anchoredPosition = rt2.anchoredPosition + new Vector2(shift, 0f);
        }

        private void SetDuoIcons(Transform row, string a, string b)
        {
            // Each partner's icon is looked up from their name.
            ApplyJobIcon(Child(row, "JobIcon")?.GetComponent<Image>(), JobIdOfName(a));
            ApplyJobIcon(Child(row, DuoIconName)?.GetComponent<Image>(), JobIdOfName(b));
        }

        /// <summary>
        /// Matches the name ignoring case among known characters that have a job, then tries the
        /// local player's live job, else returns an empty id.
        /// </summary>
        private static string JobIdOfName(string name)
        {
            ProgressStore.CharData s = AllChars().Find(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(x.JobId));
            if (s != null) return s.JobId;
            Player self = Player.m_localPlayer;
            if (self != null && string.Equals(self.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase)
                && SkillTreeBridge.TryGetJobId(out string selfJob)) return selfJob;
            return "";
        }

        private void RefreshMine()
        {
            List<ProgressStore.CharData> chars = ViewList();
            // Clamped because the list can shrink while the window is open.
            _charIdx = Mathf.Clamp(_charIdx, 0, chars.Count - 1);
            ProgressStore.CharData c = chars[_charIdx];
            bool mine = IsSelf(c);
            int level = c.Level;
            string jobId = c.JobId;
            string jobName = "";
            // For the local character, a missing level or job is read live from the skill tree.
            if (mine)
            {
                // 본인이면 아직 받지 못한 레벨·직업을 스킬트리에서 직접 읽는다
                if (level <= 0 && SkillTreeBridge.TryGetPlayerLevel(out int liveLevel)) level = liveLevel;
                if (string.IsNullOrEmpty(jobId)) SkillTreeBridge.TryGetJobId(out jobId);
            }
            if (!string.IsNullOrEmpty(jobId)) jobName = RiftBoardTexts.Job(jobId);
            else if (mine) jobName = SkillTreeBridge.TryGetJobName(Player.m_localPlayer);
            SetTextByName("CharName", c.Name);
            SetTextByName("MyName", c.Name);
            SetTextByName("MyLevelJob", level <= 0 ? (jobName.Length > 0 ? jobName : "-")
                : jobName.Length > 0 ? RiftBoardTexts.Get("rb_level_job", level, jobName) : RiftBoardTexts.Get("rb_lv", level));
            ApplyJobIcon(Get("MyJobIcon")?.GetComponent<Image>(), jobId, jobName);
            // Counts enabled tiers cleared in any rift mode; furthest holds the highest such
            // index.
            int cleared = 0, furthest = -1;
            for (int i = 0; i < _tiers.Count; i++)
                if (_tiers[i].Enabled && ClearedAnyRift(c, _tiers[i])) { furthest = i; cleared++; }
            SetTextByName("MyRegion", RiftBoardTexts.Get("rb_my_region", furthest >= 0 ? RegionName(furthest) : "-"));
            // The first tier in Order whose bounds include the level; with no level, or none
            // matching, the furthest cleared tier is used.
            int unlocked = _tiers.FindIndex(t => level > 0
                && (t.MinPlayerLevel <= 0 || level >= t.MinPlayerLevel)
                && (t.MaxPlayerLevel <= 0 || level <= t.MaxPlayerLevel));   // 레벨에 맞는 지역이 없으면 가장 먼 클리어 지역
            if (unlocked < 0) unlocked = furthest;
            SetTextByName("MyLvLimit", unlocked >= 0 ? LvRange(_tiers[unlocked]) : "-");
            // Example: 3 cleared of 8 loaded tiers gives 38%.
            float pct = Math.Min(1f, (float)cleared / Math.Max(1, _tiers.Count));
            Image bar = Get("MyBarFill")?.GetComponent<Image>();
            if (bar != null) bar.fillAmount = Mathf.Clamp01(pct);
            SetTextByName("MyBarPercent", Percent(pct));
            float best = 0f;
            // Scans from the last tier back and stops at the first tier with any time, keeping the
            // fastest mode there.
            for (int i = _tiers.Count - 1; i >= 0 && best <= 0f; i--)   // 가장 뒤 지역부터 기록이 있는 곳을 찾는다
                foreach (string mode in RiftModes)
                {
                    float t = BestTime(c, _tiers[i], mode);
                    if (t > 0f && (best <= 0f || t < best)) best = t;
                }
            int totalClears = 0;
            // Sums solo, duo and event clears over every stored record, including tiers not
            // loaded.
            foreach (ProgressStore.TierRec t in c.Tiers.Values) totalClears += t.Solo + t.Duo + t.Event;
            SetTextByName("MyBest", FormatTime(best));
            SetTextByName("MyTotalClears", RiftBoardTexts.Get("rb_times", totalClears));
            SetTextByName("MyEventJoin", RiftBoardTexts.Get("rb_times", c.EventJoins));
            // Eight rows by four modes; cells past the loaded tiers show "-".
            for (int i = 0; i < 8; i++)
                foreach (string mode in Modes)
                    SetTextByName("Cell_" + i + "_" + mode,
                        i < _tiers.Count ? CellText(c, _tiers[i], mode) : "-");
            Transform panel = Get("RewardPanel");
            // The reward panel is shown only for the local character.
            if (panel != null) panel.gameObject.SetActive(mine);
            if (mine)                                          // 보상 합계는 본인 캐릭터만
            {
                int soloGold = 0, soloSkill = 0, duoGold = 0, duoSkill = 0, duoCards = 0, evGold = 0, evSkill = 0, evCards = 0;
                float evHp = 0f, evStamina = 0f, evEitr = 0f, duoHp = 0f, duoStamina = 0f, duoEitr = 0f;
                foreach (ProgressStore.TierRec tr in c.Tiers.Values)
                {
                    soloGold += tr.SoloCoins;
                    soloSkill += tr.SoloSkillPoints;
                    duoGold += tr.DuoCoins;
                    duoSkill += tr.DuoSkillPoints;
                    duoCards += tr.DuoCards;
                    evGold += tr.EventCoins;
                    evSkill += tr.EventSkillPoints;
                    evCards += tr.EventCards;
                    evHp += tr.EventCardHp;
                    evStamina += tr.EventCardStamina;
                    evEitr += tr.EventCardEitr;
                    duoHp += tr.DuoCardHp;
                    duoStamina += tr.DuoCardStamina;
                    duoEitr += tr.DuoCardEitr;
                }
                SetTextByName("RewardSolo_Gold", Int(soloGold));
                SetTextByName("RewardSolo_Skill", Int(soloSkill));
                SetTextByName("RewardDuo_Gold", Int(duoGold));
                SetTextByName("RewardDuo_Skill", Int(duoSkill));
                SetTextByName("RewardDuo_Card", RiftBoardTexts.Get("rb_times", duoCards));
                SetTextByName("RewardDuo_Hp", Dec(duoHp));
                SetTextByName("RewardDuo_Stamina", Dec(duoStamina));
                SetTextByName("RewardDuo_Eitr", Dec(duoEitr));
                SetTextByName("RewardEv_Gold", Int(evGold));
                SetTextByName("RewardEv_Skill", Int(evSkill));
                SetTextByName("RewardEv_Card", RiftBoardTexts.Get("rb_times", evCards));
                SetTextByName("RewardEv_Hp", Dec(evHp));
                SetTextByName("RewardEv_Stamina", Dec(evStamina));
                SetTextByName("RewardEv_Eitr", Dec(evEitr));
            }
        }

        private static string Int(int v) => v.ToString(CultureInfo.InvariantCulture);

        private static string Dec(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);   // 카드값은 소수도 있다

        /// <summary>
        /// Example: best 125 s with 3 wins shows "02:05 x3"; clears with no time show the count
        /// text.
        /// </summary>
        private static string CellText(ProgressStore.CharData c, TierConfig t, string mode)
        {
            if (!IsSupported(t, mode)) return RiftBoardTexts.Get("rb_status_unsupported");
            if (mode == "vanilla") return Cleared(c, t, mode) ? RiftBoardTexts.Get("rb_kill") : "-";
            if (!c.Tiers.TryGetValue(t.TierId, out ProgressStore.TierRec rec)) return "-";
            int wins = rec.Clears(mode);
            float best = rec.Best(mode);
            if (best > 0f) return wins > 1
                ? FormatTime(best) + " x" + wins.ToString(CultureInfo.InvariantCulture)
                : FormatTime(best);
            return wins > 0 ? RiftBoardTexts.Get("rb_times", wins) : "-";
        }

        private void RefreshRewards()
        {
            // Gold comes from the "normal" difficulty's coins; skill points and duo values come
            // from ClearReward, and missing values show 0.
            for (int i = 0; i < 8; i++)
            {
                Transform row = Get("RewardRow_" + i);
                if (row == null) continue;
                row.gameObject.SetActive(i < _tiers.Count);
                if (i >= _tiers.Count) continue;
                TierConfig t = _tiers[i];
                SetText(row, "Name", RegionName(i));
                // Disabled tiers show the waiting text in all five reward cells.
                if (!t.Enabled)
                {
                    string dash = RiftBoardTexts.Get("rb_status_waiting");
                    SetText(row, "Gold", dash);                // 비활성 지역은 모든 보상 칸에 대기 문구
                    SetText(row, "Skill", dash);
                    SetText(row, "GoldDuo", dash);
                    SetText(row, "SkillDuo", dash);
                    SetText(row, "CardDuo", dash);
                    continue;
                }
                DifficultyConfig normal = t.Difficulties != null && t.Difficulties.TryGetValue("normal", out DifficultyConfig d)
                    ? d : null;
                int gold = normal?.Rewards?.Coins ?? 0;
                int skill = t.ClearReward?.SoloSkillPoints ?? 0;
                int skillDuo = t.ClearReward?.DuoSkillPoints ?? 0;
                SetText(row, "Gold", gold.ToString(CultureInfo.InvariantCulture));
                SetText(row, "Skill", skill.ToString(CultureInfo.InvariantCulture));
                SetText(row, "GoldDuo", (t.ClearReward?.DuoCoins ?? 0).ToString(CultureInfo.InvariantCulture));
                SetText(row, "SkillDuo", skillDuo.ToString(CultureInfo.InvariantCulture));
                ClearRewardConfig cr = t.ClearReward;
                // Explicit duo card values are shown when present, otherwise a default text.
                SetText(row, "CardDuo", cr != null && cr.HasDuoCardValues
                    ? RiftBoardTexts.Get("rb_card_values", Dec((float)cr.DuoCardHp), Dec((float)cr.DuoCardStamina), Dec((float)cr.DuoCardEitr))
                    : RiftBoardTexts.Get("rb_card_default"));
            }
        }

        // ---------------------------------------------------------------- 상태

        private const float InventoryGrace = 0.6f;
        /// <summary>
        /// Draw order given to the board canvas in EnsureBuilt.
        /// </summary>
        private const int TopSortingOrder = 3000;
        /// <summary>
        /// Index of the event page in PageNames and TabNames.
        /// </summary>
        private const int EventTab = 4;

        /// <summary>
        /// The single host component; cleared in OnDestroy.
        /// </summary>
        private static RiftBoardWindow _instance;
        private GameObject _root;
        /// <summary>
        /// Set once a build fails; EnsureBuilt never retries after that.
        /// </summary>
        private bool _failed;
        private bool _visible;
        /// <summary>
        /// True when Open showed the inventory, so Close(true) may hide it.
        /// </summary>
        private bool _openedByUs;
        private bool _dirty;
        private float _openedAt;
        /// <summary>
        /// Null until the first progress change.
        /// </summary>
        private DateTime? _lastSync;
        private Font _font;
        private int _tab;
        private int _mode;
        private int _region;
        private bool _recDuo;
        private bool _recOver;
        private int _charIdx;

        /// <summary>
        /// Up to eight tiers sorted by Order, reloaded on each Open.
        /// </summary>
        private List<TierConfig> _tiers = new List<TierConfig>();
        /// <summary>
        /// Prefab transforms by name, first match wins.
        /// </summary>
        private readonly Dictionary<string, Transform> _byName = new Dictionary<string, Transform>();
        /// <summary>
        /// Names already warned about as missing.
        /// </summary>
        private readonly HashSet<string> _warned = new HashSet<string>();

        // ---------------------------------------------------------------- 이벤트 설정 메뉴(탭 4) 상태

        private const float EventListInterval = 10f;       // 활동 지역 목록 갱신 주기
        private const float EventSaveTimeout = 8f;         // 저장 답신 대기 한도 - 넘으면 잠금을 풀고 알린다
        private const float EventReplyWindow = 6f;         // 요청 뒤 이 시간 안에 온 방송만 상태줄에 쓴다
        private const float EventEndConfirmSeconds = 3f;   // 강제 종료 확인 시한

        /// <summary>
        /// True while the event tab is entered and its RPC handlers are subscribed.
        /// </summary>
        private bool _evActive;
        private bool _evBinding;                           // 폼 채우기 중 - 입력 이벤트가 되돌아 오지 않게
        /// <summary>
        /// Whether settings have been loaded since entering the tab.
        /// </summary>
        private bool _evLoaded;
        private bool _evDirty;                             // 저장하지 않은 편집
        /// <summary>
        /// Save in flight; blocks further saves, preset saves and opens.
        /// </summary>
        private bool _evSaving;
        private bool _evPendingOpen;                       // 저장 확정을 받으면 열기 요청을 보낸다
        /// <summary>
        /// Force-end armed and waiting for a second press.
        /// </summary>
        private bool _evEndPending;
        private float _evSaveDeadline;
        private float _evEndConfirmUntil;
        /// <summary>
        /// End of the window in which broadcasts are written to status.
        /// </summary>
        private float _evAwaitUntil;
        private float _evNextList;

        private readonly List<GameObject> _evItemRows = new List<GameObject>();
        private readonly List<GameObject> _evSlotRows = new List<GameObject>();
        /// <summary>
        /// Original row color for each tier button.
        /// </summary>
        private readonly Dictionary<string, Color> _evTierBase = new Dictionary<string, Color>();
        /// <summary>
        /// Tier being edited; starts at the first event tier.
        /// </summary>
        private string _evTier = EventTierIds[0];
        private string _evOkText = "";
        private string _evStatusText = "-";
        private Color _evStatusColor = StatusNormalColor;
        private string _evRunText = "-";
        /// <summary>
        /// Last received settings, never edited directly.
        /// </summary>
        private RiftEventSettings _evData = new RiftEventSettings();
        /// <summary>
        /// Working copy, one entry per event tier.
        /// </summary>
        private readonly Dictionary<string, EventTierSettings> _evEdit = new Dictionary<string, EventTierSettings>();
        /// <summary>
        /// Tiers edited or loaded from a preset; they are sent even when the server lacks them.
        /// </summary>
        private readonly HashSet<string> _evTouched = new HashSet<string>();
        /// <summary>
        /// Localized warnings from the last auto-assign.
        /// </summary>
        private readonly List<string> _evAutoWarn = new List<string>();
        /// <summary>
        /// Configured default minimum player count per gimmick.
        /// </summary>
        private readonly Dictionary<string, int> _evDefaultMin = new Dictionary<string, int>();

        // ---------------------------------------------------------------- 클릭 상태

        private const float DedupeSeconds = 0.2f;
        /// <summary>
        /// Control under the mouse at press time.
        /// </summary>
        private Click _down;
        /// <summary>
        /// Release waiting for the fallback check on a later frame.
        /// </summary>
        private Click _pending;
        private float _pendingTime;
        private int _pendingFrame;
        private bool _fallbackLogged;
        private readonly List<Click> _clicks = new List<Click>();
        /// <summary>
        /// Last fire time per control name; the toggle listener writes it too.
        /// </summary>
        private readonly Dictionary<string, float> _lastFire = new Dictionary<string, float>();
        /// <summary>
        /// Reused buffer for GetWorldCorners.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];

        private const float PodiumIconScale = 2.3f;
        private const string DuoIconName = "JobIcon2";
        private const string DuoNameName = "Name2";
        private const float DuoGap = 8f;
        /// <summary>
        /// Podium icons already enlarged.
        /// </summary>
        private readonly HashSet<RectTransform> _enlarged = new HashSet<RectTransform>();

        // ---------------------------------------------------------------- 프리팹 계약 이름·표시값

        private static readonly string[] TabNames = { "Tab_Ranking", "Tab_Region", "Tab_Mine", "Tab_Rewards", "EventButton" };
        /// <summary>
        /// Same order as TabNames; index 4 is the event page.
        /// </summary>
        private static readonly string[] PageNames = { "Page_Ranking", "Page_Region", "Page_Mine", "Page_Rewards", "Page_Event" };
        private static readonly string[] ModeButtonNames = { "Mode_Solo", "Mode_Duo", "Mode_Event", "Mode_Vanilla" };
        private static readonly Color LabelOn = new Color(0.91f, 0.78f, 0.5f);
        private static readonly Color LabelOff = new Color(0.8f, 0.74f, 0.62f);
        /// <summary>
        /// Same order as ModeButtonNames; also names the grid cells.
        /// </summary>
        private static readonly string[] Modes = { "solo", "duo", "event", "vanilla" };
        /// <summary>
        /// The modes that count as rift clears.
        /// </summary>
        private static readonly string[] RiftModes = { "solo", "duo", "event" };
        /// <summary>
        /// Fields whose end-edit commits the form.
        /// </summary>
        private static readonly string[] EventFieldNames =
        {
            "Event_InSkillPoints", "Event_InGold", "Event_InCardHp", "Event_InCardStamina", "Event_InCardEitr",
            "Event_InMin_meteor_sacrifice", "Event_InMin_flame_brand", "Event_InMin_altar_purify", "Event_InMin_crystal_break"
        };
        private static readonly Color TierSelectedColor = new Color(0.95f, 0.78f, 0.35f);
        /// <summary>
        /// Regions shown as tier buttons in the event form.
        /// </summary>
        private static readonly string[] EventTierIds = { "meadows", "blackforest", "swamp", "mountain", "plains", "mistlands", "ashlands" };
        private static readonly Color StatusNormalColor = new Color(0.9f, 0.88f, 0.8f);
        private static readonly Color StatusOkColor = new Color(0.55f, 0.9f, 0.5f);
        private static readonly Color StatusErrorColor = new Color(1f, 0.38f, 0.32f);
        /// <summary>
        /// Prefab object name and text key pairs, applied on each open.
        /// </summary>
        private static readonly string[][] FixedLabels =
        {
            new[] { "Title", "rb_title" },
            new[] { "Label_RegionProgress", "rb_label_region_progress" },
            new[] { "Label_Top5", "rb_label_top5" },
            new[] { "Label_RegionPick", "rb_label_region_pick" },
            new[] { "Label_RecRank", "rb_rec_rank" },
            new[] { "Label_RecName", "rb_rec_name" },
            new[] { "Label_RecJob", "rb_rec_job" },
            new[] { "Label_RecTime", "rb_rec_time" },
            new[] { "Label_MyLvLimit", "rb_my_lvlimit" },
            new[] { "Label_MyProgress", "rb_my_progress" },
            new[] { "Label_MyBest", "rb_my_best" },
            new[] { "Label_MyTotalClears", "rb_my_total" },
            new[] { "Label_MyEventJoin", "rb_my_event" },
            new[] { "Label_MyGrid", "rb_my_grid" },
            new[] { "GridColLabel_solo", "rb_mode_solo" },
            new[] { "GridColLabel_duo", "rb_mode_duo" },
            new[] { "GridColLabel_event", "rb_mode_event" },
            new[] { "GridColLabel_vanilla", "rb_mode_vanilla" },
            new[] { "Label_RewardPanel", "rb_reward_panel" },
            new[] { "Label_RewardSkill", "rb_reward_skill" },
            new[] { "Label_RewardGold", "rb_reward_gold" },
            new[] { "Label_RewardTable", "rb_reward_table" },
            new[] { "Label_RwName", "rb_rw_name" },
            new[] { "Label_RwGold", "rb_reward_gold" },
            new[] { "Label_RwSkill", "rb_reward_skill" },
            new[] { "Label_RwGoldDuo", "rb_reward_gold" },
            new[] { "Label_RwSkillDuo", "rb_reward_skill" },
            new[] { "Label_RwSolo", "rb_mode_solo" },
            new[] { "Label_RwDuo", "rb_mode_duo" },
            new[] { "Label_RwCardDuo", "rb_reward_card" },
            new[] { "Label_RewardSolo", "rb_mode_solo" },
            new[] { "Label_RewardDuo", "rb_mode_duo" },
            new[] { "Label_RewardEv", "rb_mode_event" },
            new[] { "Label_RewardCard", "rb_reward_card" },
            new[] { "Label_RewardHp", "rb_ev_card_hp" },
            new[] { "Label_RewardStamina", "rb_ev_card_stamina" },
            new[] { "Label_RewardEitr", "rb_ev_card_eitr" },
            new[] { "Event_Title", "rb_ev_title" },
            new[] { "Label_EvRegion", "rb_ev_region" },
            new[] { "Label_EvSkillPoints", "rb_reward_skill" },
            new[] { "Label_EvGold", "rb_reward_gold" },
            new[] { "Label_EvCardHp", "rb_ev_card_hp" },
            new[] { "Label_EvCardStamina", "rb_ev_card_stamina" },
            new[] { "Label_EvCardEitr", "rb_ev_card_eitr" },
            new[] { "Label_EvItems", "rb_ev_items" },
            new[] { "Label_EvRaid", "rb_ev_raid" },
            new[] { "Label_EvSlots", "rb_ev_slots" },
            new[] { "Label_EvMinPlayers", "rb_ev_minplayers" },
            new[] { "Label_EvOps", "rb_ev_ops" },
            new[] { "Event_Notice", "rb_ev_notice" },
            new[] { "Label_EvPreset", "rb_ev_preset" },
            new[] { "Label_EvRunning", "rb_ev_running" },
        };
        /// <summary>
        /// Label keys in the same order as TabNames.
        /// </summary>
        private static readonly string[] TabKeys = { "rb_tab_ranking", "rb_tab_region", "rb_tab_mine", "rb_tab_rewards", "rb_mode_event" };
        private static readonly string[] ModeKeys = { "rb_mode_solo", "rb_mode_duo", "rb_mode_event", "rb_mode_vanilla" };

        /// <summary>
        /// One ranked character; TierIdx -1 means not ranked.
        /// </summary>
        private sealed class RankEntry
        {
            internal ProgressStore.CharData C;
            internal int TierIdx;
            internal float Time;
            internal int Kills;
            internal int Total;
            internal int Joins;
        }

        /// <summary>
        /// A clickable control for onClick and the hit-test fallback.
        /// </summary>
        private sealed class Click
        {
            internal string Name;
            internal RectTransform Rect;
            internal Action Action;
        }
    }
}
