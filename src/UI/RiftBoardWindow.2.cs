/*
 * Shows a board window with four tabs (ranking, per-region records, one character's details,
 * rewards) over the inventory and keeps it in step with the progress and record stores. Create
 * makes one persistent host; Awake subscribes to both stores' Changed events, which only set a
 * dirty flag. Each Update first handles the open window: it checks the close conditions, redraws
 * once if dirty, and runs the manual click fallback. It then polls the hotkey. Open builds the
 * prefab lazily, requests data, snapshots up to eight tiers and labels the static text. SwitchTab
 * then calls Refresh, which hands off to one per-tab renderer that finds elements by name in a
 * cache filled at build time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Rift.Altar;
using Rift.Config;
using Rift.Integration;
using Rift.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Rift.UI
{
    /// <summary>
    /// 현황판 창(순위/지역별 기록/나의 항목/보상). 인벤토리와 함께 열리고 인벤토리가 닫히면 함께 닫힌다.
    /// 창은 에셋번들 프리팹(RiftBoardBundle)으로 런타임에 생성하고, 버튼 클릭은 uGUI 리스너와 수동 히트 판정 폴백으로 처리한다.
    /// 핫키는 Input 폴링으로 감지하며 ALT/CTRL 조합은 무시한다. 창이 열린 동안 진행도/기록 변경 시 다시 그린다.
    /// </summary>
    internal class RiftBoardWindow : MonoBehaviour
    {
        /// <summary>
        /// Single live instance. Create returns early while it is set, and OnDestroy clears it only
        /// when it still points at this component.
        /// </summary>
        private static RiftBoardWindow _instance;

        /// <summary>
        /// Root of the instantiated prefab. It stays null until EnsureBuilt succeeds and is reset
        /// to null if building throws.
        /// </summary>
        private GameObject _root;
        /// <summary>
        /// Set once building fails. EnsureBuilt then returns false without retrying, so the window
        /// stays unavailable for the rest of the session.
        /// </summary>
        private bool _failed;
        private bool _visible;
        /// <summary>
        /// True when the inventory was hidden at Open. Close(true) hides the inventory only in that
        /// case, so an inventory the player opened is left alone.
        /// </summary>
        private bool _openedByUs;
        /// <summary>
        /// Set by store events and consumed in UpdateVisible only while the window is visible, so
        /// changes made while hidden redraw nothing until the next Open.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Taken from unscaled time, so pausing or a changed time scale does not stretch the
        /// inventory grace window.
        /// </summary>
        private float _openedAt;
        /// <summary>
        /// Null until the first progress event arrives; until then Refresh shows the loading text
        /// instead of a time.
        /// </summary>
        private DateTime? _lastSync;
        private const float InventoryGrace = 0.6f; // 열린 직후 이 시간 동안은 인벤토리 닫힘으로 자동 닫지 않음
        private const int TopSortingOrder = 3000; // [RIFT RIFT-BOARD-TOP] 모든 GUI 창 위
        /// <summary>
        /// Font cached by GetFont after the first successful lookup.
        /// </summary>
        private Font _font;

        #region 상태

        /// <summary>
        /// Snapshot taken at Open, ordered by Order and capped at eight. Every region index in this
        /// class (_region, RankEntry.TierIdx, grid rows) is a position in this list, and rows past
        /// its count are hidden.
        /// </summary>
        private List<TierConfig> _tiers = new List<TierConfig>();
        private int _tab;       // 0 순위 1 지역별 2 나의 항목 3 보상
        private int _mode;      // 0 솔로 1 듀오 2 이벤트 3 바닐라(순위/진행도)
        /// <summary>
        /// Persists across openings. RefreshRegionRecords resets it to 0 if the tier list has since
        /// shrunk.
        /// </summary>
        private int _region;    // 선택된 지역 그리드 열
        private bool _recDuo;   // 기록 표: false=솔로 true=듀오
        /// <summary>
        /// Index into ViewList. It is reset to 0 on each Open, which is the own entry, and clamped
        /// again in RefreshMine.
        /// </summary>
        private int _charIdx;   // 나의 항목 캐릭터 페이저(캐릭터 슬롯)
        /// <summary>
        /// Filled once in EnsureBuilt. If several elements share a name, the first met in
        /// GetComponentsInChildren order is kept and later ones are ignored.
        /// </summary>
        private readonly Dictionary<string, Transform> _byName = new Dictionary<string, Transform>();
        /// <summary>
        /// Keys already reported by Warn, so each missing element logs a single warning per
        /// instance.
        /// </summary>
        private readonly HashSet<string> _warned = new HashSet<string>();
        #endregion

        #region 계약(프리팹 요소 이름)

        /// <summary>
        /// TabNames, PageNames and TabKeys are parallel arrays: index i of each describes the same
        /// tab, and _tab indexes all three.
        /// </summary>
        private static readonly string[] TabNames = { "Tab_Ranking", "Tab_Region", "Tab_Mine", "Tab_Rewards" };
        private static readonly string[] PageNames = { "Page_Ranking", "Page_Region", "Page_Mine", "Page_Rewards" };
        /// <summary>
        /// Parallel with Modes and ModeKeys: _mode picks the button, the mode string and the label
        /// key at the same index.
        /// </summary>
        private static readonly string[] ModeButtonNames = { "Mode_Solo", "Mode_Duo", "Mode_Event", "Mode_Vanilla" };
        /// <summary>
        /// Label text colour for a selected button; LabelOff is used for the rest.
        /// </summary>
        private static readonly Color LabelOn = new Color(0.91f, 0.78f, 0.50f);
        private static readonly Color LabelOff = new Color(0.80f, 0.74f, 0.62f);

        // 시상대 직업 아이콘 확대 배율.
        private const float PodiumIconScale = 2.3f;

        // [RIFT RIFT-BOARD-DUO]: 듀오 행 보조 아이콘/이름 복제본 이름.
        private const string DuoIconName = "JobIcon2";
        private const string DuoNameName = "Name2";
        private const float DuoGap = 8f; // 첫 이름 끝과 보조 아이콘 사이 간격

        // 모드 순서: 솔로, 듀오, 이벤트, 바닐라.
        private static readonly string[] Modes = { "solo", "duo", "event", "vanilla" };

        // 리프트 모드(바닐라 보스 처치 제외).
        private static readonly string[] RiftModes = { "solo", "duo", "event" };

        // 고정 라벨: (라벨 이름, 번역 키).
        private static readonly string[][] FixedLabels =
        {
            new[] { "Title", "rb_title" },
            new[] { "Label_RegionProgress", "rb_label_region_progress" }, new[] { "Label_Top5", "rb_label_top5" },
            new[] { "Label_RegionPick", "rb_label_region_pick" },
            new[] { "Label_RecRank", "rb_rec_rank" }, new[] { "Label_RecName", "rb_rec_name" },
            new[] { "Label_RecJob", "rb_rec_job" }, new[] { "Label_RecTime", "rb_rec_time" },
            new[] { "Label_MyLvLimit", "rb_my_lvlimit" }, new[] { "Label_MyProgress", "rb_my_progress" },
            new[] { "Label_MyBest", "rb_my_best" }, new[] { "Label_MyTotalClears", "rb_my_total" },
            new[] { "Label_MyEventJoin", "rb_my_event" }, new[] { "Label_MyGrid", "rb_my_grid" },
            new[] { "GridColLabel_solo", "rb_mode_solo" }, new[] { "GridColLabel_duo", "rb_mode_duo" },
            new[] { "GridColLabel_event", "rb_mode_event" }, new[] { "GridColLabel_vanilla", "rb_mode_vanilla" },
            new[] { "Label_RewardPanel", "rb_reward_panel" }, new[] { "Label_RewardSkill", "rb_reward_skill" },
            new[] { "Label_RewardGold", "rb_reward_gold" }, new[] { "Label_RewardEvent", "rb_reward_event" },
            new[] { "Label_RewardTable", "rb_reward_table" },
            new[] { "Label_RwName", "rb_rw_name" }, new[] { "Label_RwGold", "rb_reward_gold" }, new[] { "Label_RwSkill", "rb_reward_skill" }
        };

        /// <summary>
        /// Translation keys for the tab labels, in TabNames order.
        /// </summary>
        private static readonly string[] TabKeys = { "rb_tab_ranking", "rb_tab_region", "rb_tab_mine", "rb_tab_rewards" };
        private static readonly string[] ModeKeys = { "rb_mode_solo", "rb_mode_duo", "rb_mode_event", "rb_mode_vanilla" };
        #endregion

        /// <summary>
        /// Idempotent. The host survives scene loads, and AddComponent runs Awake at once, so the
        /// store subscriptions exist as soon as this returns.
        /// </summary>
        internal static void Create()
        {
            if (_instance != null) return;
            var host = new GameObject("RiftBoardWindowHost");
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<RiftBoardWindow>();
        }

        /// <summary>
        /// Subscribes to the static store events. OnDestroy removes the same handlers so the events
        /// do not keep a destroyed component alive.
        /// </summary>
        void Awake()
        {
            ProgressStore.Changed += OnProgressChanged;
            RecordStore.Changed += OnRecordChanged;
        }

        /// <summary>
        /// The prefab root has its own DontDestroyOnLoad and is not a child of the host, so it must
        /// be destroyed here explicitly.
        /// </summary>
        void OnDestroy()
        {
            ProgressStore.Changed -= OnProgressChanged;
            RecordStore.Changed -= OnRecordChanged;
            if (_root != null) Destroy(_root);
            if (_instance == this) _instance = null;
        }

        #region 갱신 신호

        /// <summary>
        /// Also marks the view dirty, so the next visible Update redraws it.
        /// </summary>
        private void OnProgressChanged(string scope) // 어떤 scope든 동기화 시각을 갱신한다
        {
            _lastSync = DateTime.Now;
            _dirty = true;
        }

        /// <summary>
        /// A record change only marks the view dirty; the LastUpdated time reflects progress events
        /// alone.
        /// </summary>
        private void OnRecordChanged(string tierId) => _dirty = true;

        #endregion

        #region 트리거

        /// <summary>
        /// Visible-state checks run before the hotkey poll; the hotkey then toggles according to
        /// whatever _visible is after those checks.
        /// </summary>
        void Update()
        {
            if (_visible) UpdateVisible();
            PollHotkey();
        }

        /// <summary>
        /// The key is read from config every frame, so a change takes effect at once; KeyCode.None
        /// disables the hotkey.
        /// </summary>
        private void PollHotkey()
        {
            ConfigEntry<KeyCode> key = RiftBoardSettings.OpenKey;
            if (key == null || key.Value == KeyCode.None || !Input.GetKeyDown(key.Value)) return;
            // ALT/CTRL 조합은 무시한다
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)
                || Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) return; // 조합 제외
            // Needs a local player and no active text input, so typing the key into chat, the
            // console or a map pin does not toggle the window.
            if (Player.m_localPlayer == null || IsTyping()) return;
            // Closing by hotkey passes true, so an inventory shown by Open is hidden again.
            if (_visible) Close(true); else Open();
        }

        /// <summary>
        /// True while chat has focus, while the console, a text input or the menu is visible, or
        /// while the minimap is taking text.
        /// </summary>
        private static bool IsTyping()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return true;
            return Minimap.InTextInput();
        }

        /// <summary>[RIFT RIFT-BOARD-INV] 인벤토리가 닫히면 함께 닫힘(열린 직후 InventoryGrace 동안은 제외). ESC로도 닫힌다.</summary>
        private void UpdateVisible()
        {
            // Losing the local player closes the window without touching the inventory.
            if (Player.m_localPlayer == null) { Close(false); return; }
            // For the first InventoryGrace seconds after Open, a hidden inventory does not close
            // the window; after that, a missing or hidden inventory does.
            if (Time.unscaledTime - _openedAt > InventoryGrace
                && (InventoryGui.instance == null || !InventoryGui.IsVisible())) { Close(false); return; }
            // Escape closes the window but passes false, so the inventory state is left as it is.
            if (Input.GetKeyDown(KeyCode.Escape)) { Close(false); return; }
            // The flag is cleared before redrawing, so any number of store events in one frame
            // cause a single Refresh.
            if (_dirty) { _dirty = false; Refresh(); }
            // The click fallback runs only while the window is visible, because UpdateVisible is
            // called only then.
            UpdateClicks();
        }

        /// <summary>
        /// Order matters here. _openedByUs must be read before Show changes the inventory, and
        /// _tiers must be set before RequestRecords and ApplyStaticLabels, which index it. _visible
        /// must be true before SwitchTab, because Refresh does nothing while hidden.
        /// </summary>
        private void Open()
        {
            if (!EnsureBuilt()) return;
            _openedByUs = InventoryGui.instance == null || !InventoryGui.IsVisible();
            // Asks the store for the own entry and the board list; the results arrive later
            // through ProgressStore.Changed.
            ProgressStore.Request("me");
            ProgressStore.Request("board");
            // 지역 목록은 Plugin.Tiers에서 순서대로 최대 8개.
            _tiers = (Plugin.Tiers ?? new List<TierConfig>()).OrderBy(t => t.Order).Take(8).ToList();
            RequestRecords();
            // Opens the inventory alongside the window, so the inventory-closed check in
            // UpdateVisible has something to follow.
            if (InventoryGui.instance != null) InventoryGui.instance.Show(null, 1);
            // The character pager and the record mode go back to their defaults on every Open,
            // while the tab, mode and region persist between openings.
            _charIdx = 0;
            _recDuo = false;
            ApplyStaticLabels();
            _root.SetActive(true);
            _visible = true;
            _openedAt = Time.unscaledTime;
            // Any earlier dirty flag is dropped because SwitchTab below redraws everything anyway.
            _dirty = false;
            SwitchTab(_tab);
        }

        /// <summary>
        /// Does nothing if already hidden. ResetClickState drops any half-finished click, so a
        /// release after reopening cannot fire a stale button.
        /// </summary>
        private void Close(bool hideInventory)
        {
            if (!_visible) return;
            _visible = false;
            ResetClickState();
            if (_root != null) _root.SetActive(false);
            // Hides the inventory only when the caller asks, this window showed it, and it is
            // still visible.
            if (hideInventory && _openedByUs && InventoryGui.instance != null && InventoryGui.IsVisible())
                InventoryGui.instance.Hide();
            _openedByUs = false;
        }

        /// <summary>현재 지역의 기록을 현재 듀오 모드로 요청한다.</summary>
        private void RequestRecords()
        {
            // An out-of-range region, such as any index when the tier list is empty, requests
            // nothing.
            if (_region < 0 || _region >= _tiers.Count) return;
            string tier = _tiers[_region].TierId;
            // Duo records live under a separate store key built by RecordStore.DuoKey.
            RecordStore.Request(_recDuo ? RecordStore.DuoKey(tier) : tier);
        }
        #endregion

        #region 프리팹 생성

        /// <summary>
        /// Builds the window on first use and returns true when the root exists; after a failure it
        /// keeps returning false.
        /// </summary>
        private bool EnsureBuilt()
        {
            if (_root != null) return true;
            if (_failed) return false;
            try
            {
                GameObject prefab = RiftBoardBundle.GetPrefab();
                // A missing prefab marks the failure as permanent without logging anything here.
                if (prefab == null) { _failed = true; return false; }
                _root = Instantiate(prefab);
                _root.name = "RiftBoard";
                DontDestroyOnLoad(_root);
                Canvas canvas = _root.GetComponent<Canvas>();
                if (canvas != null) canvas.sortingOrder = TopSortingOrder; // [RIFT RIFT-BOARD-TOP]
                // 이름 캐시를 먼저 채운다(Get은 캐시만 조회).
                foreach (Transform t in _root.GetComponentsInChildren<Transform>(true))
                    if (!_byName.ContainsKey(t.name)) _byName[t.name] = t;
                // The font is swapped on every Text, inactive ones included, but only when GetFont
                // found one; otherwise the prefab fonts stay.
                Font serverFont = GetFont();
                if (serverFont != null)
                    foreach (Text t in _root.GetComponentsInChildren<Text>(true)) t.font = serverFont;
                // Must come after the name cache is filled, because Add finds buttons through Get.
                RegisterClicks();
                // The root starts inactive; Open activates it.
                _root.SetActive(false);
                return true;
            }
            catch (Exception ex)
            {
                // The partly built root is destroyed and the failure stays sticky, so later Open
                // calls return at once.
                _failed = true;
                Plugin.Log.LogWarning("[Rift] 현황판 창 준비 실패 - 창 기능 비활성: " + ex.Message);
                if (_root != null) Destroy(_root);
                _root = null;
                return false;
            }
        }

        /// <summary>
        /// Tries the OS Arial font at size 40, then the built-in Arial resource, and caches the
        /// first one found. It may return null, in which case the callers keep the prefab fonts.
        /// </summary>
        private Font GetFont()
        {
            if (_font != null) return _font;
            _font = Font.CreateDynamicFontFromOSFont("Arial", 40); // OS 폰트 우선, 없으면 내장 폰트
            if (_font == null)
            {
                try { _font = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
                catch (Exception) { /* 없으면 프리팹 글꼴 유지 */ }
            }
            return _font;
        }

        /// <summary>이름으로 요소 찾기(실패 경고는 1회만).</summary>
        private Transform Get(string name)
        {
            // Looks only in the cache. A cached Transform destroyed later compares equal to null
            // through Unity's == operator, so it is warned about and returned as null.
            Transform t;
            if (_byName.TryGetValue(name, out t) && t != null) return t;
            Warn(name);
            return null;
        }

        /// <summary>부모 하위에서 이름으로 찾기.</summary>
        private Transform Child(Transform parent, string name)
        {
            // Transform.Find searches relative to the parent. The warning key includes the
            // parent's name, so the same child missing under different rows is reported
            // separately.
            if (parent == null) return null;
            Transform t = parent.Find(name);
            if (t == null) Warn(parent.name + "/" + name);
            return t;
        }

        private void Warn(string what)
        {
            // HashSet.Add returns false for a key seen before, which limits the log to one line
            // per missing name.
            if (_warned.Add(what)) Plugin.Log.LogWarning("[Rift] 현황판 프리팹에 계약 이름이 없음: " + what);
        }
        #endregion

        #region 상호작용

        /// <summary>
        /// The clamp makes any integer valid. Only the matching page is activated, and its tab
        /// button is highlighted.
        /// </summary>
        private void SwitchTab(int tab)
        {
            _tab = Mathf.Clamp(tab, 0, PageNames.Length - 1);
            for (int i = 0; i < PageNames.Length; i++)
            {
                Transform page = Get(PageNames[i]);
                if (page != null) page.gameObject.SetActive(i == _tab);
                SetSelected(Get(TabNames[i]), i == _tab);
            }
            if (_tab == 1) RequestRecords(); // 지역별 보기로 올 때 현재 지역 기록을 갱신
            Refresh();
        }

        private void SetMode(int mode)
        {
            // Clamped to 0..3; Refresh turns the index into a mode string through Modes.
            _mode = Mathf.Clamp(mode, 0, ModeButtonNames.Length - 1);
            Refresh();
        }

        private void SetRecDuo(bool duo)
        {
            // Records are re-requested even if the value did not change.
            _recDuo = duo;
            RequestRecords();
            Refresh();
        }

        private void SetRegion(int region)
        {
            // Picks beyond the loaded tier count are ignored, which covers the eight registered
            // buttons when fewer tiers exist.
            if (region < 0 || region >= _tiers.Count) return;
            _region = region;
            RequestRecords();
            Refresh();
        }

        private void StepChar(int delta)
        {
            // Steps the pager and wraps around at both ends, for example count 3, index 0, delta
            // -1 gives ((-1 % 3) + 3) % 3 = 2. Adding count is needed because C# % keeps the sign
            // of the dividend.
            int count = ViewList().Count;
            // With zero or one entry there is nothing to page through.
            if (count <= 1) return;
            _charIdx = ((_charIdx + delta) % count + count) % count;
            Refresh();
        }

        /// <summary>선택 표시: 버튼 하위 "Selected" 활성 + 라벨 텍스트 색.</summary>
        private static void SetSelected(Transform button, bool on)
        {
            if (button == null) return;
            Transform selected = button.Find("Selected"); // 계약: 버튼 하위 선택 표시
            if (selected != null) selected.gameObject.SetActive(on);
            // The tab or mode text lives in a child named "Label"; its colour mirrors the selected
            // state.
            Text label = button.Find("Label") != null ? button.Find("Label").GetComponent<Text>() : null;
            if (label != null) label.color = on ? LabelOn : LabelOff;
        }

        #endregion

        #region 계산(모드별)

        /// <summary>[RIFT RIFT-BOARD-VANILLA] 바닐라 모드 대상 = 보스 프리팹이 설정되어 있고 "TODO"로 시작하지 않는 지역.</summary>
        private static bool HasBoss(TierConfig t) => t.Altar != null
            && !String.IsNullOrEmpty(t.Altar.BossPrefab) && !t.Altar.BossPrefab.StartsWith("TODO", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The vanilla mode needs a real boss prefab; solo, duo and event need the tier to be
        /// enabled.
        /// </summary>
        private static bool IsSupported(TierConfig t, string mode) =>
            mode == "vanilla" ? HasBoss(t) : t.Enabled;

        /// <summary>현재 모드에서 해당 지역을 깼는지. vanilla는 보스 처치 기록, 그 외는 해당 모드 클리어 1회 이상.</summary>
        private static bool Cleared(ProgressStore.CharData c, TierConfig t, string mode)
        {
            // A null character counts as not cleared, so callers may pass a missing own entry.
            if (c == null) return false;
            // Vanilla clears are membership of the tier id in the character's boss-kill set.
            if (mode == "vanilla") return c.VanillaKills.Contains(t.TierId);
            ProgressStore.TierRec rec;
            return c.Tiers.TryGetValue(t.TierId, out rec) && rec.Clears(mode) > 0;
        }

        /// <summary>solo/duo/event 중 한 번이라도 클리어(보스 처치는 포함하지 않음).</summary>
        private static bool ClearedAnyRift(ProgressStore.CharData c, TierConfig t) =>
            RiftModes.Any(m => Cleared(c, t, m));

        /// <summary>
        /// Returns 0 when there is no character or no record. Throughout this class 0 means "no
        /// time", and FormatTime renders it as "-".
        /// </summary>
        private static float BestTime(ProgressStore.CharData c, TierConfig t, string mode)
        {
            ProgressStore.TierRec rec;
            return c != null && c.Tiers.TryGetValue(t.TierId, out rec) ? rec.Best(mode) : 0;
        }

        /// <summary>진행도 분모: vanilla = 보스가 설정된 지역 수, solo/duo/event = 전체 지역 수.</summary>
        private int Denominator(string mode)
        {
            // Example: eight tiers with three boss prefabs set give 3 for vanilla and 8 otherwise.
            // Math.Max keeps the divisor at least 1 when there are no tiers.
            int n = mode == "vanilla" ? _tiers.Count(HasBoss) : _tiers.Count;
            return Math.Max(1, n);
        }

        /// <summary>
        /// Counts the tiers that are supported and cleared in this mode, divided by Denominator and
        /// capped at 1. Example: 3 of 8 solo clears give 0.375, which shows as "38%".
        /// </summary>
        private float Progress(ProgressStore.CharData c, string mode) =>
            Math.Min(1f, _tiers.Count(t => IsSupported(t, mode) && Cleared(c, t, mode)) / (float)Denominator(mode));

        /// <summary>
        /// Copies the board list, so appending the own entry does not alter the store's list.
        /// </summary>
        private static List<ProgressStore.CharData> AllChars()
        {
            // 현황판 명단에 본인이 없으면 본인 데이터를 추가한다
            List<ProgressStore.CharData> list = new List<ProgressStore.CharData>(ProgressStore.Board);
            ProgressStore.CharData me = ProgressStore.Me;
            // The own entry is added only when it has a real id and no board entry already carries
            // that id.
            if (me != null && me.Id != 0 && !list.Any(c => c.Id == me.Id)) list.Add(me);
            return list;
        }

        /// <summary>
        /// 모드별 순위 명단. solo/duo/event는 최고 도달 지역이 깊을수록 높고 동률이면 그 지역 최단 시간(오름차순), 그다음 이름순,
        /// vanilla는 누적 보스 처치 수가 많을수록 높다(동률 이름순).
        /// </summary>
        private List<RankEntry> BuildRanking(List<ProgressStore.CharData> chars, string mode)
        {
            // Each character gets one entry. Because the loop overwrites TierIdx, it ends at the
            // last qualifying position in _tiers, and Time is the best time at that tier.
            // Characters with no qualifying tier get no entry.
            List<RankEntry> rows = new List<RankEntry>();
            foreach (ProgressStore.CharData c in chars)
            {
                RankEntry e = new RankEntry { C = c, TierIdx = -1 };
                for (int i = 0; i < _tiers.Count; i++)
                {
                    TierConfig t = _tiers[i];
                    if (!IsSupported(t, mode)) continue;
                    if (mode == "vanilla")
                    {
                        if (!Cleared(c, t, mode)) continue;
                        // In vanilla every killed tier adds to Kills, and TierIdx still ends at
                        // the last killed one for the region column.
                        e.Kills++;
                        e.TierIdx = i;
                        continue;
                    }
                    // 솔로/듀오/이벤트는 최단 시간 기록이 있을 때만 클리어로 본다
                    float best = BestTime(c, t, mode);
                    // A clear without a positive best time does not count toward the ranking.
                    if (!Cleared(c, t, mode) || best <= 0f) continue;
                    e.TierIdx = i;
                    e.Time = best;
                }
                if (e.TierIdx >= 0) rows.Add(e);
            }
            if (mode == "vanilla")
                return rows.OrderByDescending(e => e.Kills).ThenBy(e => e.C.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // Example: A reached index 4 in 300 s, B reached index 4 in 250 s and C reached index
            // 5, so the order is C, B, A; equal times fall back to a case-insensitive name order.
            return rows.OrderByDescending(e => e.TierIdx).ThenBy(e => e.Time)
                .ThenBy(e => e.C.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The own entry is always first, even with no stored data: it is then a placeholder with
        /// the local player id and name, or "-". Board entries with the same id are skipped, so
        /// index 0 is always the viewer.
        /// </summary>
        private List<ProgressStore.CharData> ViewList()
        {
            List<ProgressStore.CharData> list = new List<ProgressStore.CharData>();
            ProgressStore.CharData me = ProgressStore.Me;
            Player local = Player.m_localPlayer;
            long myId = local != null ? local.GetPlayerID() : 0;
            if (me == null || me.Id == 0) me = new ProgressStore.CharData { Id = myId, Name = local != null ? local.GetPlayerName() : "-" };
            list.Add(me);
            foreach (ProgressStore.CharData b in ProgressStore.Board) if (b.Id != me.Id) list.Add(b);
            return list;
        }

        /// <summary>
        /// Compares against the stored own id when there is one, otherwise against the local
        /// player's id; with neither, nothing is self.
        /// </summary>
        private static bool IsSelf(ProgressStore.CharData c)
        {
            ProgressStore.CharData me = ProgressStore.Me;
            if (me != null && me.Id != 0) return c.Id == me.Id;
            Player local = Player.m_localPlayer;
            return local != null && c.Id == local.GetPlayerID();
        }
        #endregion

        #region 표시 문자열

        /// <summary>
        /// Examples: 3725.4 s rounds to 3725 and shows "1:02:05", while 75 s shows "01:15". Zero or
        /// a negative value gives "-".
        /// </summary>
        private static string FormatTime(float seconds)
        {
            if (seconds <= 0) return "-";
            // Math.Round rounds halves to even, so 2.5 s becomes 2 and 3.5 s becomes 4.
            int t = (int)Math.Round(seconds), h = t / 3600, m = t % 3600 / 60, s = t % 60;
            return h > 0
                ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", h, m, s)
                : string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", m, s);
        }

        /// <summary>
        /// Rounds to the nearest whole percent, halves to even, for example 0.125 gives 12.5, which
        /// shows as "12%". Formatting uses the invariant culture.
        /// </summary>
        private static string Percent(float fraction) =>
            Math.Round(fraction * 100f).ToString(CultureInfo.InvariantCulture) + "%";
        #endregion

        #region 클릭 처리

        /// <summary>
        /// Kept in registration order. HitTest returns the first match, so where rectangles
        /// overlap, the earlier registration wins.
        /// </summary>
        private readonly List<Click> _clicks = new List<Click>();
        /// <summary>
        /// Time of the last Fire for each click name, shared by the listener path and the fallback
        /// path for deduplication.
        /// </summary>
        private readonly Dictionary<string, float> _lastFire = new Dictionary<string, float>();
        /// <summary>
        /// Buffer reused by HitTest for each button's corners.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];
        /// <summary>
        /// Kept across closes, so reopening the window never enlarges a podium icon a second time.
        /// </summary>
        private readonly HashSet<RectTransform> _enlarged = new HashSet<RectTransform>(); // 시상대 아이콘 1회 확대 보장
        private const float DedupeSeconds = 0.2f;  // 같은 클릭의 중복 발사(리스너+수동) 방지 창

        /// <summary>
        /// Each loop copies its index into a local before capturing it. C# for-loop variables are
        /// shared, so capturing i directly would make every lambda see the final value.
        /// </summary>
        private void RegisterClicks()
        {
            Add("CloseButton", () => Close(true));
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
            // All eight region buttons are registered even with fewer tiers. The extra ones are
            // hidden, which HitTest skips, and SetRegion rejects their indices.
            for (int i = 0; i < 8; i++) // 프리팹 계약: 지역 선택 버튼 최대 8개
            {
                int region = i;
                Add("RegionPick_" + i, () => SetRegion(region));
            }
            Add("RecMode_Solo", () => SetRecDuo(false));
            Add("RecMode_Duo", () => SetRecDuo(true));
            Add("CharPrev", () => StepChar(-1));
            Add("CharNext", () => StepChar(1));
        }

        private void Add(string name, Action action)
        {
            Transform t = Get(name);
            if (t == null) return; // 계약 경고는 Get이 이미 남김
            // Rect is null when the element is not a RectTransform; such a click can fire only
            // through its Button listener, because HitTest skips it.
            Click click = new Click { Name = name, Rect = t as RectTransform, Action = action };
            _clicks.Add(click);
            Button b = t.GetComponent<Button>();
            // Both the uGUI listener and the fallback call Fire with the same Click object, so
            // they share one dedupe entry.
            if (b != null) b.onClick.AddListener(() => Fire(click));
        }

        /// <summary>[RIFT RIFT-BOARD-DEDUP] 이중 발사 방지: 같은 클릭은 DedupeSeconds 안에 한 번만 처리.</summary>
        private void Fire(Click click)
        {
            float now = Time.unscaledTime;
            float last;
            // A second fire of the same name within DedupeSeconds is dropped. The timestamp is
            // stored before the action runs, so a failing action still counts as fired, and its
            // exception is only logged.
            if (_lastFire.TryGetValue(click.Name, out last) && now - last < DedupeSeconds) return;
            _lastFire[click.Name] = now;
            try { click.Action(); }
            catch (Exception ex) { Plugin.Log.LogWarning("[Rift] 현황판 클릭 처리 실패(" + click.Name + "): " + ex.Message); }
        }

        /// <summary>
        /// [RIFT RIFT-BOARD-CLICK] 마우스 눌림/뗌을 직접 판정해 uGUI 리스너가 놓친 클릭만 폴백으로 처리한다.
        /// </summary>
        private void UpdateClicks()
        {
            // Records the button under the cursor at press time; the release position is not
            // tested.
            if (Input.GetMouseButtonDown(0)) _down = HitTest(Input.mousePosition);
            if (Input.GetMouseButtonUp(0))
            {
                // The fire is deferred to a later frame, which gives the listener path the rest of
                // this frame to stamp _lastFire first.
                _pending = _down; // 누를 때 맞은 버튼을 다음 프레임에 처리한다
                _down = null;
                _pendingTime = Time.unscaledTime;
                _pendingFrame = Time.frameCount;
                return;
            }
            if (_pending == null || Time.frameCount <= _pendingFrame) return;
            // 리스너 경로(Fire)가 이미 처리했으면 생략하고, 놓친 경우에만 폴백으로 처리한다.
            Click raw = _pending;
            _pending = null;
            float processed;
            // Skips the fallback when a listener fired at or after the release. Example: release
            // at 10.00 and a listener stamp at 10.00 means 10.00 >= 10.00, so nothing more fires.
            if (_lastFire.TryGetValue(raw.Name, out processed) && processed >= _pendingTime) return;
            // The fallback notice is logged once per instance.
            if (!_fallbackLogged)
            {
                _fallbackLogged = true;
                Plugin.Log.LogWarning("[Rift] 현황판 uGUI 버튼 클릭이 동작하지 않아 수동 히트 판정 폴백으로 처리합니다.");
            }
            Fire(raw);
        }

        private bool _fallbackLogged;
        private Click _down, _pending;
        private float _pendingTime;
        private int _pendingFrame;

        /// <summary>마우스 위치가 월드 모서리 사각형 안에 들어가는 첫 활성 버튼.</summary>
        private Click HitTest(Vector2 mouse)
        {
            foreach (Click c in _clicks)
            {
                // Buttons on inactive pages or hidden rows are not hit.
                if (c.Rect == null || !c.Rect.gameObject.activeInHierarchy) continue; // 비활성 버튼 무시
                c.Rect.GetWorldCorners(_corners);
                if (mouse.x >= _corners[0].x && mouse.x <= _corners[2].x
                    && mouse.y >= _corners[0].y && mouse.y <= _corners[2].y) return c;
            }
            return null;
        }

        private void ResetClickState()
        {
            _pending = null;
            _down = null;
            // _enlarged/_lastFire/_fallbackLogged는 유지한다.
        }

        /// <summary>
        /// Name is the dedupe key, Rect is used for hit testing, and Action is run by Fire.
        /// </summary>
        private sealed class Click
        {
            public string Name;
            public RectTransform Rect;
            public Action Action;
        }
        #endregion

        #region UI 조작

        /// <summary>
        /// Skips the assignment when the text is unchanged, so repeated refreshes leave equal
        /// strings untouched.
        /// </summary>
        private static void SetText(Text t, string value) { if (t != null && t.text != value) t.text = value; }

        /// <summary>
        /// A missing child is warned about once through Child and then ignored.
        /// </summary>
        private void SetText(Transform parent, string child, string value) => SetText(Child(parent, child) != null ? Child(parent, child).GetComponent<Text>() : null, value);

        private void SetTextByName(string name, string value) => SetText(Get(name) != null ? Get(name).GetComponent<Text>() : null, value);

        /// <summary>
        /// Clamps the fraction to 0..1 before setting Image.fillAmount.
        /// </summary>
        private void SetFill(Transform parent, string child, float fraction)
        {
            Image img = Child(parent, child) != null ? Child(parent, child).GetComponent<Image>() : null;
            if (img != null) img.fillAmount = Mathf.Clamp01(fraction);
        }

        /// <summary>지역 표시 이름(RiftBoardTexts.Region).</summary>
        private string RegionName(int tierIdx)
        {
            // Out-of-range indices, including the -1 of an unranked entry, show "-".
            return tierIdx < 0 || tierIdx >= _tiers.Count ? "-" : RiftBoardTexts.Region(_tiers[tierIdx].TierId);
        }

        /// <summary>
        /// Shows "-" only when both bounds are 0 or less; a range with one bound of 0 is still
        /// formatted.
        /// </summary>
        private static string LvRange(TierConfig t) =>
            t.MinPlayerLevel > 0 || t.MaxPlayerLevel > 0
                ? RiftBoardTexts.Get("rb_lv_range", t.MinPlayerLevel, t.MaxPlayerLevel)
                : "-";

        /// <summary>
        /// 직업 아이콘 표시. 아이콘은 SkillTreeBridge.TryGetJobIcon에서 가져오고, 찾지 못하면 숨긴다.
        /// </summary>
        private void SetJobIcon(Transform parent, string child, string jobId, string jobName = "")
        {
            ApplyJobIcon(Child(parent, child) != null ? Child(parent, child).GetComponent<Image>() : null, jobId, jobName);
        }

        /// <summary>jobId가 식별자로 풀리지 않으면 jobName(보기 이름)으로 다시 찾는다. 아이콘이 없으면 숨긴다.</summary>
        private static void ApplyJobIcon(Image img, string jobId, string jobName = "")
        {
            // Tries jobId first and then jobName. With no icon found, the Image is disabled and
            // keeps its previous sprite.
            if (img == null) return;
            string id = RiftBoardTexts.JobIdFromName(jobId);
            if (id.Length == 0) id = RiftBoardTexts.JobIdFromName(jobName);
            Sprite icon = id.Length > 0 ? SkillTreeBridge.TryGetJobIcon(id) : null;
            if (icon != null) img.sprite = icon;
            img.enabled = icon != null;
        }

        /// <summary>[RIFT RIFT-BOARD-LOCALIZE] 고정 라벨/탭/모드/지역 버튼에 번역 텍스트를 넣는다.</summary>
        private void ApplyStaticLabels()
        {
            // Each pair maps an element name to a translation key; missing elements are warned
            // about once and skipped.
            foreach (string[] pair in FixedLabels) SetTextByName(pair[0], RiftBoardTexts.Get(pair[1]));
            for (int i = 0; i < TabNames.Length; i++) SetText(Get(TabNames[i]), "Label", RiftBoardTexts.Get(TabKeys[i]));
            for (int i = 0; i < ModeButtonNames.Length; i++) SetText(Get(ModeButtonNames[i]), "Label", RiftBoardTexts.Get(ModeKeys[i]));
            SetText(Get("RecMode_Solo"), "Label", RiftBoardTexts.Get("rb_mode_solo"));
            SetText(Get("RecMode_Duo"), "Label", RiftBoardTexts.Get("rb_mode_duo"));
            // Grid row labels past the tier count show "-", and their pick buttons are hidden.
            for (int i = 0; i < 8; i++) // 지역 그리드 행 이름/선택 버튼, 없는 지역은 비활성
            {
                string region = RegionName(i);
                SetTextByName("GridRowLabel_" + i, region);
                Transform pick = Get("RegionPick_" + i);
                if (pick != null)
                {
                    pick.gameObject.SetActive(i < _tiers.Count);
                    SetText(pick, "Label", region);
                }
            }
        }

        /// <summary>선택 표시와 갱신 시각을 그리고 현재 탭을 다시 그린다.</summary>
        private void Refresh()
        {
            // Does nothing while hidden or unbuilt, which is why Open sets _visible before calling
            // SwitchTab.
            if (!_visible || _root == null) return;
            SetSelected(Get("Mode_Solo"), _mode == 0);
            SetSelected(Get("Mode_Duo"), _mode == 1);
            SetSelected(Get("Mode_Event"), _mode == 2);
            SetSelected(Get("Mode_Vanilla"), _mode == 3);
            for (int i = 0; i < 8; i++) SetSelected(Get("RegionPick_" + i), i == _region);
            SetSelected(Get("RecMode_Solo"), !_recDuo);
            SetSelected(Get("RecMode_Duo"), _recDuo);
            // Shows the time of the last progress event as HH:mm:ss, or the loading text before
            // any event.
            SetTextByName("LastUpdated", _lastSync != null
                ? RiftBoardTexts.Get("rb_updated", _lastSync.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture))
                : RiftBoardTexts.Get("rb_loading"));

            switch (_tab)
            {
                case 0: RefreshRanking(); break;
                case 1: RefreshRegionRecords(); break;
                case 2: RefreshMine(); break;
                // The default branch covers tab 3, the rewards tab.
                default: RefreshRewards(); break;
            }
        }

        /// <summary>
        /// Grows the icon to PodiumIconScale times its size while keeping its left and top edges in
        /// place. Example: 40x40 with pivot (0.5, 0.5) gives grow 52x52 and a move of (26, -26),
        /// ending at 92x92.
        /// </summary>
        private void EnlargePodiumIcon(RectTransform rt)
        {
            if (rt == null || !_enlarged.Add(rt)) return; // 아이콘마다 1회만 확대
            Vector2 size = rt.rect.size;
            Vector2 grow = size * (PodiumIconScale - 1f);
            rt.sizeDelta += grow;
            // 피벗 기준으로 커진 만큼 위치를 보정한다.
            rt.anchoredPosition += new Vector2(grow.x * rt.pivot.x, -grow.y * (1f - rt.pivot.y));
        }

        /// <summary>
        /// Fills three podium slots, five top rows and one row per region, all from the same
        /// ranking and character list.
        /// </summary>
        private void RefreshRanking()
        {
            string mode = Modes[_mode];
            List<ProgressStore.CharData> chars = AllChars();
            List<RankEntry> rows = BuildRanking(chars, mode);

            for (int i = 1; i <= 3; i++)
            {
                Transform p = Get("Podium_" + i);
                if (p == null) continue;
                // Podium slots beyond the ranked count show "-" and no icon.
                RankEntry e = i <= rows.Count ? rows[i - 1] : null;
                SetText(p, "Name", e != null ? e.C.Name : "-");
                SetText(p, "LevelRegion", e != null ? LevelRegionText(e.C.Level, e.TierIdx) : "-");
                // In vanilla the time column shows the kill count instead.
                SetText(p, "Time", e == null ? "-" : mode == "vanilla" ? RiftBoardTexts.Get("rb_kills", e.Kills) : FormatTime(e.Time));
                SetJobIcon(p, "JobIcon", e != null ? e.C.JobId : "");
                EnlargePodiumIcon(Child(p, "JobIcon") as RectTransform);
            }
            for (int i = 0; i < 5; i++)
            {
                Transform row = Get("TopRow_" + i);
                if (row == null) continue;
                RankEntry e = i < rows.Count ? rows[i] : null;
                SetText(row, "Name", e != null ? e.C.Name : "-");
                SetText(row, "Level", e != null && e.C.Level > 0 ? RiftBoardTexts.Get("rb_lv", e.C.Level) : "-");
                SetText(row, "Region", e != null ? RegionName(e.TierIdx) : "-");
                // The bar shows the character's own progress in the mode, not its distance from
                // the leader.
                float fraction = e != null ? Progress(e.C, mode) : 0f;
                SetFill(row, "BarFill", fraction);
                SetText(row, "Percent", e != null ? Percent(fraction) : "-");
                SetJobIcon(row, "JobIcon", e != null ? e.C.JobId : "");
            }
            ProgressStore.CharData my = ProgressStore.Me;
            for (int i = 0; i < 8; i++) // 없는 지역 행은 비활성
            {
                Transform row = Get("RegionRow_" + i);
                if (row == null) continue;
                row.gameObject.SetActive(i < _tiers.Count);
                if (i >= _tiers.Count) continue;
                TierConfig t = _tiers[i];
                bool supported = IsSupported(t, mode);
                // Counts how many listed characters cleared this tier. Example: 2 of 5 gives 40%.
                int cleared = supported ? chars.Count(c => Cleared(c, t, mode)) : 0;
                float fraction = supported && chars.Count > 0 ? cleared / (float)chars.Count : 0f;
                SetText(row, "Name", RegionName(i));
                SetText(row, "LvRange", LvRange(t));
                SetText(row, "Count", RiftBoardTexts.Get("rb_count", cleared));
                SetFill(row, "BarFill", fraction);
                SetText(row, "BarPercent", Percent(fraction));
                SetText(row, "Status", RiftBoardTexts.Get(StatusKey(t, mode, supported, my)));
            }
        }

        /// <summary>나의 상태: 미지원 / 대기 / 진행 / 완료.</summary>
        private static string StatusKey(TierConfig t, string mode, bool supported, ProgressStore.CharData me)
        {
            // An unsupported tier reads "unsupported" in vanilla but "waiting" in the rift modes,
            // where unsupported means the tier is disabled.
            if (!supported) return mode == "vanilla" ? "rb_status_unsupported" : "rb_status_waiting";
            if (me == null || me.Id == 0) return "rb_status_waiting";
            if (Cleared(me, t, mode)) return "rb_status_done";
            // "progress" means cleared in some rift mode other than the selected one.
            if (mode != "vanilla" && ClearedAnyRift(me, t)) return "rb_status_progress";
            return "rb_status_waiting";
        }

        /// <summary>
        /// When the level is known, the region name fills the second slot of the rb_level_job
        /// format.
        /// </summary>
        private string LevelRegionText(int level, int tierIdx) =>
            level > 0 ? RiftBoardTexts.Get("rb_level_job", level, RegionName(tierIdx)) : RegionName(tierIdx);

        /// <summary>지역별 기록표(최대 10행, 솔로/듀오).</summary>
        private void RefreshRegionRecords()
        {
            // Guards against a tier list that shrank since the region was chosen.
            if (_region >= _tiers.Count) _region = 0;
            TierConfig t = _region < _tiers.Count ? _tiers[_region] : null;
            bool duo = _recDuo;
            SetTextByName("RecTitle", t != null ? RiftBoardTexts.Get(duo ? "rb_rec_title_duo" : "rb_rec_title_solo", RegionName(_region)) : "-");
            SetTextByName("RecLvRange", t != null ? LvRange(t) : "-");
            IReadOnlyList<RecordStore.Entry> records = t == null
                ? new List<RecordStore.Entry>()
                : RecordStore.Get(duo ? RecordStore.DuoKey(t.TierId) : t.TierId);

            // Ten rows are drawn. Rows past the record count are blanked, and the first blank row
            // carries the empty message when there are no records.
            for (int i = 0; i < 10; i++)
            {
                Transform row = Get("RecRow_" + i);
                if (row == null) continue;
                if (i < records.Count)
                {
                    RecordStore.Entry e = records[i];
                    // [RIFT RIFT-BOARD-DUO] 듀오 이름은 서버가 한 문자열("A + B")로 보낸다 -> 두 칸으로 쪼갠다.
                    // 둘로 쪼개지지 않는 항목은 단일 이름으로 그린다.
                    string[] parts = duo ? e.Name.Split(new[] { " + " }, StringSplitOptions.None) : null;
                    // Example: "A + B" splits into two parts and gets the two-column layout, while
                    // "A + B + C" gives three parts and is drawn as one name.
                    bool duoAligned = parts != null && parts.Length == 2;
                    if (duoAligned) SetDuoNames(row, parts[0], parts[1]);
                    else { SetDuoClones(row, false); SetText(row, "Name", e.Name); }
                    string jobId = RiftBoardTexts.JobIdFromName(e.Job);
                    // Solo rows show the translated job when it resolves, the raw text otherwise,
                    // and "-" when it is empty. Duo rows leave the column blank.
                    SetText(row, "Job", !duo && !string.IsNullOrEmpty(e.Job) ? (jobId.Length > 0 ? RiftBoardTexts.Job(jobId) : e.Job) : (duo ? "" : "-"));
                    SetText(row, "Time", FormatTime(e.Seconds));
                    if (duoAligned) SetDuoIcons(row, parts[0], parts[1]);
                    else SetJobIcon(row, "JobIcon", "", duo ? "" : e.Job);
                }
                else
                {
                    // Hides the duo clones, so a row that earlier showed a pair does not keep the
                    // old second name and icon.
                    SetDuoClones(row, false);
                    SetText(row, "Name", i == 0 ? RiftBoardTexts.Get("rb_rec_empty") : "-");
                    SetText(row, "Job", "-");
                    SetText(row, "Time", "-");
                    SetJobIcon(row, "JobIcon", "");
                }
            }
        }

        /// <summary>rt 왼쪽 가장자리의 부모(row) 로컬 x.</summary>
        private static float LocalLeft(Transform row, RectTransform rt)
        {
            // Takes the bottom-left world corner into the row's local space and returns its x, the
            // left edge relative to the row.
            Vector3[] c = new Vector3[4];
            rt.GetWorldCorners(c);
            return row.InverseTransformPoint(c[0]).x;
        }

        /// <summary>보조 이름/아이콘 복제본 활성/비활성(필요하면 복제해 만든다).</summary>
        private void SetDuoClones(Transform row, bool on)
        {
            // Clones are found by name under the row, created on the first "on" call and reused
            // after that. If a template child is missing, it returns without toggling anything.
            Transform icon2 = row.Find(DuoIconName);
            Transform name2Tr = row.Find(DuoNameName);
            if (on && (icon2 == null || name2Tr == null))
            {
                Transform iconT = Child(row, "JobIcon");
                Transform nameT = Child(row, "Name");
                if (iconT == null || nameT == null) return;
                if (icon2 == null)
                {
                    // Instantiating with worldPositionStays false keeps the template's local
                    // layout under the row.
                    icon2 = Instantiate(iconT.gameObject, row, false).transform;
                    icon2.name = DuoIconName;
                }
                if (name2Tr == null)
                {
                    name2Tr = Instantiate(nameT.gameObject, row, false).transform;
                    name2Tr.name = DuoNameName;
                }
            }
            if (icon2 != null) icon2.gameObject.SetActive(on);
            if (name2Tr != null) name2Tr.gameObject.SetActive(on);
        }

        /// <summary>듀오 행: 이름 두 칸과 직업 아이콘 두 개를 보여 준다.</summary>
        private void SetDuoNames(Transform row, string a, string b)
        {
            // If any of the four elements cannot be found, the pair is written into the single
            // name field instead.
            SetDuoClones(row, true);
            Text name1 = Child(row, "Name") != null ? Child(row, "Name").GetComponent<Text>() : null;
            Transform name2Tr = Child(row, DuoNameName);
            Transform icon1 = Child(row, "JobIcon");
            Transform icon2 = Child(row, DuoIconName);
            if (name1 == null || name2Tr == null || icon1 == null || icon2 == null)
            {
                SetText(row, "Name", a + " + " + b);
                return;
            }
            SetText(name1, a + " +");
            SetText(name2Tr.GetComponent<Text>(), b);
            name2Tr.GetComponent<Text>().horizontalOverflow = HorizontalWrapMode.Overflow; // 넘침 잘림 방지
            // 보조 아이콘은 첫 이름 끝 + DuoGap에 두고, 보조 이름은 첫 아이콘/이름 간격을 그대로 따른다.
            RectTransform name1Rt = (RectTransform)name1.transform;
            RectTransform icon1Rt = (RectTransform)icon1;
            // Example: icon left 0, name left 30 and name width 80 give shift 118. The second icon
            // then starts 8 past the end of the first name, and the second name keeps the same 30
            // gap after it.
            float offset = LocalLeft(row, name1Rt) - LocalLeft(row, icon1Rt);
            float shift = offset + name1.preferredWidth + DuoGap;
            ((RectTransform)name2Tr).anchoredPosition = name1Rt.anchoredPosition + new Vector2(shift, 0f);
            ((RectTransform)icon2).anchoredPosition = icon1Rt.anchoredPosition + new Vector2(shift, 0f);
        }

        /// <summary>듀오 행 아이콘 - 각 이름의 직업으로 찾는다.</summary>
        private void SetDuoIcons(Transform row, string a, string b)
        {
            // The second argument is left empty, so a name with no resolvable job hides its icon.
            ApplyJobIcon(Child(row, "JobIcon") != null ? Child(row, "JobIcon").GetComponent<Image>() : null, JobIdOfName(a));
            ApplyJobIcon(Child(row, DuoIconName) != null ? Child(row, DuoIconName).GetComponent<Image>() : null, JobIdOfName(b));
        }

        /// <summary>이름으로 직업 식별자를 찾는다(현황판 캐릭터 우선, 없으면 본인 스킬트리).</summary>
        private static string JobIdOfName(string name)
        {
            // The first case-insensitive name match with a job wins. Otherwise, if the name is the
            // local player's, the live job id is read from the skill tree; with neither, it
            // returns "".
            ProgressStore.CharData member = AllChars().Find(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase) && !String.IsNullOrEmpty(x.JobId));
            if (member != null) return member.JobId;
            Player local = Player.m_localPlayer;
            string live;
            if (local != null && string.Equals(local.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase)
                && SkillTreeBridge.TryGetJobId(out live)) return live;
            return "";
        }

        /// <summary>나의 항목 탭: 선택한 캐릭터의 레벨/직업, 도달 지역, 진행도, 기록, 보상 합계.</summary>
        private void RefreshMine()
        {
            List<ProgressStore.CharData> view = ViewList();
            // ViewList always returns at least the own entry, so the clamp range is never empty.
            _charIdx = Mathf.Clamp(_charIdx, 0, view.Count - 1);
            ProgressStore.CharData c = view[_charIdx];
            bool self = IsSelf(c);
            // 본인이면 레벨/직업이 비어 있을 때 스킬트리에서 보완한다.
            int level = c.Level;
            string jobId = c.JobId;
            string jobName = "";
            if (self)
            {
                // Only the viewer's own entry is filled from the live skill tree; board entries
                // keep their stored values.
                int live; if (level <= 0 && SkillTreeBridge.TryGetPlayerLevel(out live)) level = live;
                if (string.IsNullOrEmpty(jobId)) SkillTreeBridge.TryGetJobId(out jobId);
            }
            if (!string.IsNullOrEmpty(jobId)) jobName = RiftBoardTexts.Job(jobId);
            else if (self) jobName = SkillTreeBridge.TryGetJobName(Player.m_localPlayer);
            SetTextByName("CharName", c.Name);
            SetTextByName("MyName", c.Name);
            // The three formats are: no level shows the job or "-", level with job shows both, and
            // level without job shows only the level.
            SetTextByName("MyLevelJob", level <= 0 ? (jobName.Length > 0 ? jobName : "-")
                : jobName.Length > 0 ? RiftBoardTexts.Get("rb_level_job", level, jobName) : RiftBoardTexts.Get("rb_lv", level));
            ApplyJobIcon(Get("MyJobIcon") != null ? Get("MyJobIcon").GetComponent<Image>() : null, jobId, jobName);

            // 도달 지역 = 리프트 모드로 클리어한 가장 깊은 활성 지역, 클리어 수 = 그런 지역 수.
            int reached = -1, cleared = 0;
            for (int i = 0; i < _tiers.Count; i++)
                if (_tiers[i].Enabled && ClearedAnyRift(c, _tiers[i])) { reached = i; cleared++; }
            SetTextByName("MyRegion", RiftBoardTexts.Get("rb_my_region", reached >= 0 ? RegionName(reached) : "-"));
            // 레벨 제한: 현재 레벨로 들어갈 수 있는 첫 지역(레벨을 모르면 도달 지역).
            int limitIdx = _tiers.FindIndex(t => level > 0 && (t.MinPlayerLevel <= 0 || level >= t.MinPlayerLevel)
                && (t.MaxPlayerLevel <= 0 || level <= t.MaxPlayerLevel));
            if (limitIdx < 0) limitIdx = reached;
            SetTextByName("MyLvLimit", limitIdx >= 0 ? LvRange(_tiers[limitIdx]) : "-");
            // 진행도 = 클리어 지역 수 / 전체 지역 수
            float fraction = Math.Min(1f, cleared / (float)Math.Max(1, _tiers.Count));
            Image barFill = Get("MyBarFill") != null ? Get("MyBarFill").GetComponent<Image>() : null;
            if (barFill != null) barFill.fillAmount = Mathf.Clamp01(fraction);
            SetTextByName("MyBarPercent", Percent(fraction));
            float best = 0f;
            // Scans from the deepest tier backward and stops at the first tier with any rift time,
            // taking the smallest time across modes there. Example: solo 300 s and duo 250 s at
            // the deepest cleared tier give 250 s, and shallower tiers are not looked at.
            for (int i = _tiers.Count - 1; i >= 0 && best <= 0f; i--)
                foreach (string m in RiftModes)
                {
                    float t = BestTime(c, _tiers[i], m);
                    if (t > 0f && (best <= 0f || t < best)) best = t;
                }
            int total = 0;
            // Sums the solo, duo and event clear counts over every stored tier record, including
            // tiers outside the loaded snapshot.
            foreach (ProgressStore.TierRec rec in c.Tiers.Values) total += rec.Solo + rec.Duo + rec.Event;
            SetTextByName("MyBest", FormatTime(best));
            SetTextByName("MyTotalClears", RiftBoardTexts.Get("rb_times", total));
            SetTextByName("MyEventJoin", RiftBoardTexts.Get("rb_times", c.EventJoins));

            // 그리드: 지역(최대 8) x 모드(솔로/듀오/이벤트/바닐라)
            for (int region = 0; region < 8; region++)
                foreach (string mode in Modes)
                    SetTextByName("Cell_" + region + "_" + mode, region < _tiers.Count ? CellText(c, _tiers[region], mode) : "-");

            // [RIFT RIFT-BOARD-REWARDPANEL] 본인일 때만 보상 합계(금화/스킬 포인트/이벤트 참여)를 보여 준다.
            Transform reward = Get("RewardPanel");
            // The reward panel is shown only for the viewer's own entry; for others it is hidden
            // and its text is left as it was.
            if (reward != null) reward.gameObject.SetActive(self);
            if (self)
            {
                int coins = 0, skill = 0, events = 0;
                foreach (ProgressStore.TierRec rec in c.Tiers.Values) { coins += rec.Coins; skill += rec.SkillPoints; events += rec.Event; }
                SetTextByName("RewardSkill", skill.ToString(CultureInfo.InvariantCulture));
                SetTextByName("RewardGold", coins.ToString(CultureInfo.InvariantCulture));
                SetTextByName("RewardEvent", RiftBoardTexts.Get("rb_times", events));
            }
        }

        /// <summary>
        /// Example outputs: an unsupported tier gives the unsupported label, a best time of 300 s
        /// with three clears gives "05:00 x3", and clears without a time give the times text.
        /// </summary>
        private static string CellText(ProgressStore.CharData c, TierConfig t, string mode)
        {
            if (!IsSupported(t, mode)) return RiftBoardTexts.Get("rb_status_unsupported");
            if (mode == "vanilla") return Cleared(c, t, mode) ? RiftBoardTexts.Get("rb_kill") : "-";
            ProgressStore.TierRec rec;
            if (!c.Tiers.TryGetValue(t.TierId, out rec)) return "-";
            int n = rec.Clears(mode);
            float best = rec.Best(mode);
            if (best > 0f) return n > 1 ? FormatTime(best) + " x" + n.ToString(CultureInfo.InvariantCulture) : FormatTime(best);
            return n > 0 ? RiftBoardTexts.Get("rb_times", n) : "-";
        }

        /// <summary>보상 표: 지역별 금화(normal 난이도 보상)와 솔로 클리어 스킬 포인트, 비활성 지역은 "대기".</summary>
        private void RefreshRewards()
        {
            // Disabled tiers show the waiting text in both columns. Otherwise gold comes from the
            // "normal" difficulty's coin reward and skill points from the solo clear reward, each
            // 0 when absent.
            for (int i = 0; i < 8; i++) // 없는 지역 행은 비활성
            {
                Transform row = Get("RewardRow_" + i);
                if (row == null) continue;
                row.gameObject.SetActive(i < _tiers.Count);
                if (i >= _tiers.Count) continue;
                TierConfig t = _tiers[i];
                SetText(row, "Name", RegionName(i));
                if (!t.Enabled)
                {
                    string waiting = RiftBoardTexts.Get("rb_status_waiting");
                    SetText(row, "Gold", waiting);
                    SetText(row, "Skill", waiting);
                    continue;
                }
                int gold = t.Difficulties != null && t.Difficulties.TryGetValue("normal", out DifficultyConfig d) && d.Rewards != null
                    ? d.Rewards.Coins : 0;
                int skill = t.ClearReward != null ? t.ClearReward.SoloSkillPoints : 0;
                SetText(row, "Gold", gold.ToString(CultureInfo.InvariantCulture));
                SetText(row, "Skill", skill.ToString(CultureInfo.InvariantCulture));
            }
        }
        #endregion

        /// <summary>
        /// TierIdx stays -1 until a tier qualifies. Time is set only in rift modes and Kills only
        /// in vanilla.
        /// </summary>
        private sealed class RankEntry
        {
            public ProgressStore.CharData C;
            public int TierIdx;
            public float Time;
            public int Kills;
        }
    }
}
