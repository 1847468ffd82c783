/*
 * Builds a custom segmented boss health bar and hides the game's own boss bar for any boss it can
 * draw. BossBarLayout turns a boss's configured phase HP thresholds into 3 or 4 bar segments plus
 * phase boundaries, and caches the result per object name. When no config matches, it uses a
 * built-in fallback table, and the queen boss has its own rule. BossHealthBarHud is one persistent
 * component that finds a nearby boss and instantiates the matching prefab from BossBarBundle,
 * stacking the HP and name texts above it with BossBarTextLayout. Each frame it then smooths the
 * segment fills, trails grey ghost fills and fires phase transitions. EnemyHudBossPatch runs after
 * every vanilla HUD update and switches off the vanilla bar for each boss whose layout resolves
 * and whose prefab is available.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Rift.Config;
using UnityEngine;
using UnityEngine.UI;

namespace Rift.UI
{
    // 보스 체력바 구간(칸) 레이아웃 — 보스별 페이즈 경계에서 유도
    internal sealed class BossBarLayout
    {
        /// <summary>
        /// Bosses whose object name starts with this prefix skip the generic threshold path and go
        /// to BuildQueen instead.
        /// </summary>
        private const string QueenPrefix = "Rift_SeekerQueen";

        internal int SegCount;                 // 전체 칸 수
        internal string PrefabName;            // RiftBossBar / RiftBossBar4
        internal float[] SegUpper;             // 칸별 상단 체력 분수(progress 1 값)
        internal float[] SegLower;             // 칸별 하단 체력 분수(progress 0 값)
        internal double[] PhaseBounds;         // 페이즈 경계(내림차순) — 체력바 표시 페이즈 전환점
        private int _phaseBase;                // 경계를 하나도 넘지 않았을 때의 페이즈 번호

        /// <summary>
        /// Used only when no boss floor in the loaded config matches the name. Entries are matched
        /// by name prefix and the first match wins; each array is already descending and inside
        /// (0,1).
        /// </summary>
        private static readonly KeyValuePair<string, double[]>[] Fallback = new[]
        {
            new KeyValuePair<string, double[]>("Rift_Eikthyr", new[] { 0.75, 0.5, 0.25 }),
            new KeyValuePair<string, double[]>("Rift_GDKing", new[] { 0.75, 0.5 }),
            new KeyValuePair<string, double[]>("Rift_Bonemass", new[] { 0.8, 0.6 }),
            new KeyValuePair<string, double[]>("Rift_Dragon", new[] { 0.75, 0.5, 0.25 }),
            new KeyValuePair<string, double[]>("Rift_GoblinKing", new[] { 0.8, 0.6, 0.35 }),
            new KeyValuePair<string, double[]>("Rift_Fader", new[] { 0.75, 0.5, 0.25 }),
        };

        /// <summary>
        /// Keyed by object name. A null result is stored too, so once configuration is loaded a
        /// boss that yields no layout is not computed again.
        /// </summary>
        private static readonly Dictionary<string, BossBarLayout> Cache =
            new Dictionary<string, BossBarLayout>();

        // 체력 비율에 해당하는 페이즈 번호
        internal int PhaseAt(float hp)
        {
            // Counts the boundaries at or above hp. With bounds 0.75/0.5/0.25 and base 1: hp 1.0
            // gives 1, hp 0.6 gives 2, exactly 0.5 gives 3 because the test is <=, and 0.1 gives
            // 4.
            int phase = _phaseBase;
            for (int i = 0; i < PhaseBounds.Length; i++)
            {
                if (hp <= PhaseBounds[i]) phase++;
            }
            return phase;
        }

        internal static BossBarLayout Resolve(string objectName)
        {
            if (string.IsNullOrEmpty(objectName)) return null;
            if (Cache.TryGetValue(objectName, out BossBarLayout cached)) return cached;

            // cacheNull is true once Plugin.Tiers is loaded, and only then is the result (null
            // included) stored. A lookup made before loading is therefore retried later against
            // the real config.
            bool cacheNull = Plugin.Tiers != null; // 설정 로드 전이면 기본값으로 그리고 캐시 안 함
            BossBarLayout layout = null;
            // Any exception during computation leaves layout null, which every caller treats as
            // keeping the vanilla bar.
            try
            {
                layout = Compute(objectName);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Rift] 보스 체력바 구간 계산 실패({objectName}): {e.Message} - 바닐라 보스 바 유지");
            }
            if (cacheNull) Cache[objectName] = layout;
            if (layout != null)
                Plugin.Log.LogInfo($"[Rift] 보스 체력바 구간: {objectName} 칸 {layout.SegCount}개, 프리팹 {layout.PrefabName}, 경계 [{string.Join(", ", System.Linq.Enumerable.Select(layout.PhaseBounds, b => b.ToString("0.##")))}]");
            return layout;
        }

        private static BossBarLayout Compute(string objectName)
        {
            if (objectName.StartsWith(QueenPrefix, StringComparison.Ordinal))
                return BuildQueen(objectName);

            // 체력 구간 경계 = 페이즈 경계(HP 높은 순). 보스 플로어 설정이 없으면 기본값 폴백
            double[] bounds = null;
            FloorConfig boss = FindBossFloor(objectName);
            if (boss != null)
            {
                // Keeps phase thresholds strictly between 0 and 1, drops duplicates and sorts them
                // high to low. A boss floor with no usable phases yields an empty array, which
                // then fails the segment count check below.
                bounds = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderByDescending(
                        System.Linq.Enumerable.Distinct(
                            System.Linq.Enumerable.Where(
                                System.Linq.Enumerable.Select(boss.Phases ?? new List<PhaseConfig>(), p => p.HpThreshold),
                                t => t > 0.0 && t < 1.0)), t => t));
            }
            else
            {
                foreach (KeyValuePair<string, double[]> e in Fallback)
                    if (objectName.StartsWith(e.Key, StringComparison.Ordinal)) { bounds = e.Value; break; }
                if (bounds == null) return null;
            }

            // N boundaries split the bar into N+1 segments. Only 3- and 4-segment prefabs exist,
            // so only 2 or 3 boundaries are accepted.
            int segCount = bounds.Length + 1;
            if (segCount != 3 && segCount != 4)
            {
                Plugin.Log.LogWarning($"[Rift] 보스 체력바 칸 수 {segCount}는 지원하지 않음({objectName}) - 바닐라 보스 바 유지");
                return null;
            }

            var layout = new BossBarLayout
            {
                SegCount = segCount,
                PrefabName = segCount == 4 ? "RiftBossBar4" : "RiftBossBar",
                PhaseBounds = bounds,
                SegUpper = new float[segCount],
                SegLower = new float[segCount],
                _phaseBase = 1,
            };
            // Segment i runs from the previous boundary (or 1 for the first) down to the next one
            // (or 0 for the last). Bounds 0.75/0.5/0.25 give upper 1/0.75/0.5/0.25 and lower
            // 0.75/0.5/0.25/0.
            for (int i = 0; i < segCount; i++)
            {
                layout.SegUpper[i] = (float)(i == 0 ? 1.0 : bounds[i - 1]);
                layout.SegLower[i] = (float)(i == segCount - 1 ? 0.0 : bounds[i]);
            }
            return layout;
        }

        // 여왕 보스: mist_cycle 페이즈의 체력 경계와 각 페이즈의 stopAtHpPercent로 칸을 정한다.
        // 세 번째 정지점이 있으면 4칸, 없거나 설정을 못 읽으면 3칸(기본 0.8/0.6/0.4).
        private static BossBarLayout BuildQueen(string objectName)
        {
            // These defaults stay unless the config passes the ordering check below. A p40Stop of
            // 0 means no fourth segment.
            double p80 = 0.8, p60 = 0.6, p40 = 0.4, p40Stop = 0.0;
            try
            {
                FloorConfig f = FindBossFloor(objectName);
                PhaseConfig phase1 = f?.Phases?.Find(p => p.SkillId == "mist_cycle");
                PhaseConfig phase2 = f?.Phases?.Find(p => p.SkillId == "mist_cycle_2");
                PhaseConfig phase3 = f?.Phases?.Find(p => p.SkillId == "mist_cycle_3");
                // The HP threshold of the mist_cycle phase supplies the first boundary, and the
                // stop points of the three phases supply the rest. ReadStop returns 0 for a
                // missing phase or key, so a missing phase fails the check below.
                double hp1 = phase1 != null ? phase1.HpThreshold : 0.0;
                double stop1 = ReadStop(phase1);
                double stop2 = ReadStop(phase2);
                double stop3 = ReadStop(phase3);
                // Config values replace the defaults only when they strictly descend from below 1
                // to above 0. The third stop is kept only if it is positive and below the second.
                if (hp1 > 0 && stop1 > 0 && stop2 > 0 && hp1 > stop1 && stop1 > stop2 && hp1 < 1)
                {
                    p80 = hp1;
                    p60 = stop1;
                    p40 = stop2;
                    p40Stop = stop3 > 0 && stop2 > stop3 ? stop3 : 0.0;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Rift] 보스 체력바 구간 경계 읽기 실패, 기본값 사용: {e.Message}");
                p80 = 0.8; p60 = 0.6; p40 = 0.4; p40Stop = 0.0;
            }

            // Here the first boundary p80 changes the phase but is not a segment edge: segments
            // split at p60, p40 and p40Stop, and base phase 0 makes PhaseAt return 0 above p80.
            // With the defaults, hp 0.7 is phase 1 and fills the first segment to (0.7-0.6)/0.4 =
            // 0.25.
            if (p40Stop > 0.0)
            {
                return new BossBarLayout
                {
                    SegCount = 4,
                    PrefabName = "RiftBossBar4",
                    PhaseBounds = new[] { p80, p60, p40, p40Stop },
                    SegUpper = new[] { 1f, (float)p60, (float)p40, (float)p40Stop },
                    SegLower = new[] { (float)p60, (float)p40, (float)p40Stop, 0f },
                    _phaseBase = 0,
                };
            }

            return new BossBarLayout
            {
                SegCount = 3,
                PrefabName = "RiftBossBar",
                PhaseBounds = new[] { p80, p60, p40 },
                SegUpper = new[] { 1f, (float)p60, (float)p40 },
                SegLower = new[] { (float)p60, (float)p40, 0f },
                _phaseBase = 0,
            };
        }

        // 보스 웨이브가 있는 보스 플로어 (일반 난이도 기준)
        private static FloorConfig FindBossFloor(string objectName)
        {
            // With no tiers loaded no floor is found, so Compute falls back to the built-in table.
            if (Plugin.Tiers == null) return null;
            foreach (TierConfig tier in Plugin.Tiers)
            {
                // Only the normal difficulty of each tier is inspected, and within it only the
                // first floor flagged as a boss floor.
                if (!tier.Difficulties.TryGetValue("normal", out DifficultyConfig diff)) continue;
                FloorConfig floor = diff.Floors.Find(f => f.IsBossFloor);
                if (floor == null) continue;
                // The prefix test lets an instance name that extends the spawn prefab name still
                // match. The first tier in list order that matches wins.
                if (floor.Waves.Exists(w => w.Spawns.Exists(sp =>
                        sp.IsBoss && sp.Prefab != null && objectName.StartsWith(sp.Prefab, StringComparison.Ordinal))))
                    return floor;
            }
            return null;
        }

        private static double ReadStop(PhaseConfig phase)
        {
            if (phase?.Params == null) return 0.0;
            return phase.Params.TryGetValue("stopAtHpPercent", out object raw) && raw != null
                ? Convert.ToDouble(raw)
                : 0.0;
        }
    }

    internal static class BossBarTextLayout
    {
        // 체력바 위 체력 표시와 이름표 사이의 간격(UI 단위)
        internal const float Gap = 4f;

        internal static void Place(float barTop, float hpHeight, float gap, out float hpBottom, out float nameBottom)
        {
            // A negative gap or height counts as 0, so the texts never overlap the bar. Example:
            // barTop 20, hpHeight 32 and gap 4 give hpBottom 24 and nameBottom 60.
            gap = Math.Max(0f, gap);
            hpBottom = barTop + gap;
            nameBottom = hpBottom + Math.Max(0f, hpHeight) + gap;
        }
    }

    // 보스 체력바 HUD — 체력 비율만큼 칸 채우기(감소량만큼 회색 잔상), 칸 수는 보스별(프리팹 3칸/4칸),
    // 보스 이름표와 그 아래 체력 표시.
    // 붙는 보스: 플레이어 100m 안의 첫 보스, 110m 밖으로 벗어나거나 죽으면 해제
    internal class BossHealthBarHud : MonoBehaviour
    {
        /// <summary>
        /// Scans are timed with unscaled time, so the interval is unaffected by the game's time
        /// scale.
        /// </summary>
        private const float ScanInterval = 0.5f;
        /// <summary>
        /// A boss is picked up within 100 m but dropped only beyond 110 m, so a player hovering
        /// near the edge does not make the bar flicker.
        /// </summary>
        private const float ShowDistance = 100f;
        private const float HideDistance = 110f;
        private const float FillSmooth = 12f;     // 채움 추적 속도(1/s)
        private const float GhostHoldSeconds = 0.4f; // 감소 후 잔상 유지 시간
        private const float GhostSpeed = 0.5f;    // 잔상 감소 속도(채움/s)
        private const int MaxSegs = 4;

        /// <summary>
        /// Create returns early while this is set, so at most one HUD exists; OnDestroy clears it.
        /// </summary>
        private static BossHealthBarHud _instance;

        private Character _boss;
        private float _nextScan;

        private GameObject _canvasGo;
        private GameObject _barGo;
        /// <summary>
        /// These arrays are sized for the largest prefab; only the first SegCount entries are used
        /// for the current boss.
        /// </summary>
        private readonly Image[] _seg = new Image[MaxSegs];
        private readonly Image[] _ghost = new Image[MaxSegs];
        private readonly float[] _shown = new float[MaxSegs];
        private readonly float[] _ghostVal = new float[MaxSegs];
        private readonly float[] _ghostHold = new float[MaxSegs];
        private Font _font;
        private Animator _animator;
        private Text _nameText;
        private Text _hpText;
        private long _lastHp = -1;
        private string _lastName;
        private BossBarLayout _layout;
        private int _phase;
        private bool _snap;                // 보스 교체 직후는 전이(흐름) 없이 현재 칸 즉시 설정

        internal static void Create()
        {
            if (_instance != null) return;

            var go = new GameObject("RiftBossBarHud");
            // Keeps the HUD alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<BossHealthBarHud>();
        }

        private void Update()
        {
            if (Player.m_localPlayer == null)
            {
                if (_boss != null || _canvasGo != null) Cleanup();
                return;
            }

            if (_boss != null)
            {
                // Compares squared distances, so no square root is needed.
                if (_boss.IsDead() ||
                    (_boss.transform.position - Player.m_localPlayer.transform.position).sqrMagnitude > HideDistance * HideDistance)
                {
                    Cleanup();
                    return;
                }
                Tick(Time.deltaTime);
            }
            else
            {
                // Under Unity's null comparison a destroyed boss reads as null, so this also
                // removes a bar left behind by a despawned boss.
                if (_canvasGo != null) Cleanup();
                if (Time.unscaledTime < _nextScan) return;
                _nextScan = Time.unscaledTime + ScanInterval;
                TryAcquire();
            }
        }

        private void OnDestroy()
        {
            Cleanup();
            if (_instance == this) _instance = null;
        }

        private void TryAcquire()
        {
            Vector3 pos = Player.m_localPlayer.transform.position;
            // Takes the first character in list order that passes every check, not the closest
            // one.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsPlayer()) continue;
                // Resolving before the distance test also fills the layout cache for boss-like
                // characters farther away.
                BossBarLayout layout = BossBarLayout.Resolve(c.name);
                if (layout == null) continue;
                GameObject prefab = BossBarBundle.GetPrefab(layout.SegCount);
                if (prefab == null) continue; // 번들 로드 시도 후에도 없으면 다른 후보(보스)를 계속 찾는다
                if ((c.transform.position - pos).sqrMagnitude > ShowDistance * ShowDistance) continue;
                try
                {
                    Build(prefab, layout, c);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[Rift] 보스 체력바 생성 예외: {e.Message} - 바닐라 보스 바 유지");
                    BossBarBundle.MarkFailed(layout.SegCount);
                    Cleanup();
                }
                // Returns after one Build attempt whether or not it succeeded; the next attempt
                // waits for the next scan.
                return;
            }
        }

        private void Build(GameObject prefab, BossBarLayout layout, Character boss)
        {
            _boss = boss;
            _layout = layout;

            // A new canvas is made per boss and destroyed in Cleanup, taking the instantiated bar
            // with it.
            _canvasGo = new GameObject("RiftBossBarCanvas");
            var canvas = _canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 500;
            var scaler = _canvasGo.AddComponent<CanvasScaler>();
            // Scales against a 1920x1080 reference and weighs width and height equally, so prefab
            // coordinates are in reference units.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            _barGo = UnityEngine.Object.Instantiate(prefab, _canvasGo.transform, false);
            _barGo.name = layout.PrefabName;
            _barGo.SetActive(true);

            // May be null, in which case PlayTransition does nothing.
            _animator = _barGo.GetComponentInChildren<Animator>(true);

            for (int i = 0; i < layout.SegCount; i++)
            {
                // A missing child leaves a null entry, and Tick skips it.
                _seg[i] = FindDeep(_barGo.transform, "Seg" + i)?.GetComponent<Image>();
                _ghost[i] = FindDeep(_barGo.transform, "Ghost" + i)?.GetComponent<Image>();
                // Starts full; the first Tick then snaps the fills to the real health.
                _shown[i] = _ghostVal[i] = 1f;
                _ghostHold[i] = 0f;
                // 페이즈 칸 라벨: 칸 번호(1~N)로 덮어쓴다
                Text pl = FindDeep(_barGo.transform, "PhaseLabel" + i)?.GetComponent<Text>();
                if (pl != null)
                {
                    ApplyFont(pl);
                    pl.text = (i + 1).ToString();
                }
            }

            _nameText = FindDeep(_barGo.transform, "NameText")?.GetComponent<Text>();
            if (_nameText != null) ApplyFont(_nameText);

            GameObject hpGo = new GameObject("HpText", typeof(RectTransform));
            hpGo.transform.SetParent(_barGo.transform, false);
            // 이름표 배치 전에 체력 표시의 높이를 정해 둔다.
            var hpRt = (RectTransform)hpGo.transform;
            hpRt.sizeDelta = new Vector2(600f, 32f);

            // Forces a layout pass so GetWorldCorners in TryGetBarTopLocal sees settled rects.
            Canvas.ForceUpdateCanvases();
            if (TryGetBarTopLocal(layout.SegCount, out float topLocal, out float centerX))
            {
                // 체력바 → 체력 표시 → 이름표 순서로 같은 간격을 두고 쌓는다.
                BossBarTextLayout.Place(
                    topLocal,
                    hpRt.sizeDelta.y,
                    BossBarTextLayout.Gap,
                    out float hpBottomLocal,
                    out float nameBottomLocal);
                PlaceAboveBar(hpRt, centerX, hpBottomLocal);

                if (_nameText != null)
                {
                    var nameRt = (RectTransform)_nameText.transform;
                    // Size is captured before reparenting and written to sizeDelta, so once
                    // PlaceAboveBar collapses the anchors to a point the name keeps the size it
                    // rendered at.
                    Vector2 size = new Vector2(nameRt.rect.width, nameRt.rect.height);
                    nameRt.SetParent(_barGo.transform, false);
                    nameRt.sizeDelta = size;
                    PlaceAboveBar(nameRt, centerX, nameBottomLocal);
                }
            }
            else
            {
                // 안전 폴백: 체력바 위치를 모르면 상단 중앙 기준으로 둔다.
                hpRt.anchorMin = hpRt.anchorMax = new Vector2(0.5f, 1f);
                hpRt.pivot = new Vector2(0.5f, 0f);
                hpRt.anchoredPosition = new Vector2(0f, BossBarTextLayout.Gap);
            }

            _hpText = hpGo.AddComponent<Text>();
            _hpText.fontSize = 24;
            _hpText.fontStyle = FontStyle.Bold;
            _hpText.alignment = TextAnchor.LowerCenter;
            _hpText.color = Color.white;
            _hpText.raycastTarget = false;
            ApplyFont(_hpText);
            var outline = hpGo.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);

            // -1 never equals a real key, so the first Tick always writes the HP text.
            _lastHp = -1;
            _lastName = null;
            RefreshName();

            // On the first Tick the fills are set directly and UpdatePhase records the starting
            // phase without a transition.
            _snap = true;
            _phase = 0;
        }

        private bool TryGetBarTopLocal(int segCount, out float top, out float centerX)
        {
            top = centerX = 0f;
            float minX = 0f, maxX = 0f, maxY = 0f;
            bool any = false;
            Vector3[] corners = new Vector3[4];
            // Grows a bounding box over the four corners of each rect, converted into the bar
            // root's local space.
            void add(Transform tr)
            {
                if (tr == null) return;
                ((RectTransform)tr).GetWorldCorners(corners);
                for (int i = 0; i < 4; i++)
                {
                    Vector3 c = _barGo.transform.InverseTransformPoint(corners[i]);
                    if (!any) { minX = maxX = c.x; maxY = c.y; any = true; }
                    else
                    {
                        minX = Mathf.Min(minX, c.x); maxX = Mathf.Max(maxX, c.x); maxY = Mathf.Max(maxY, c.y);
                    }
                }
            }

            // The frame outline is preferred; without it, the union of the segment rects is used.
            Transform frame = FindDeep(_barGo.transform, "Frame");
            if (frame != null) add(frame);
            else
                for (int i = 0; i < segCount; i++) add(FindDeep(_barGo.transform, "Seg" + i));

            if (!any) return false;
            // The highest edge becomes the base for the texts, and the horizontal midpoint becomes
            // their centre line.
            top = maxY;
            centerX = (minX + maxX) * 0.5f;
            return true;
        }

        private void PlaceAboveBar(RectTransform r, float centerX, float bottomY)
        {
            Vector2 barPivot = ((RectTransform)_barGo.transform).pivot;
            // Anchoring at the parent's pivot puts the anchor reference at the parent's local
            // origin, so anchoredPosition matches the local coordinates from TryGetBarTopLocal. A
            // bottom-centre pivot then puts the rect's lower edge at bottomY.
            r.anchorMin = r.anchorMax = barPivot;
            r.pivot = new Vector2(0.5f, 0f);
            r.anchoredPosition = new Vector2(centerX, bottomY);
        }

        private void Tick(float dt)
        {
            float hp = Mathf.Clamp01(_boss.GetHealthPercentage());

            // Exponential approach that does not depend on frame rate: at 60 fps each frame closes
            // about 18% of the remaining gap.
            float lerpK = 1f - Mathf.Exp(-FillSmooth * dt);
            for (int i = 0; i < _layout.SegCount; i++)
            {
                float up = _layout.SegUpper[i];
                float lo = _layout.SegLower[i];
                // Maps overall hp into this segment's 0-1 fill. With bounds 0.75/0.5/0.25 and hp
                // 0.6, segment 0 clamps to 0, segment 1 gets 0.4, and segments 2 and 3 clamp to 1.
                // The 0.0001 floor avoids dividing by zero for a zero-width segment.
                float target = Mathf.Clamp01((hp - lo) / Mathf.Max(0.0001f, up - lo));

                if (_snap)
                {
                    _shown[i] = _ghostVal[i] = target;
                    _ghostHold[i] = 0f;
                }
                else
                {
                    float prev = _shown[i];
                    _shown[i] += (target - _shown[i]) * lerpK;
                    // Lands exactly on the target so the lerp does not keep creeping.
                    if (Mathf.Abs(_shown[i] - target) < 0.0005f) _shown[i] = target;
                    // While the fill is still falling toward a lower target, the hold is reset
                    // every frame, so the ghost starts shrinking 0.4 s after the fill has caught
                    // up.
                    if (target < prev - 0.0001f) _ghostHold[i] = GhostHoldSeconds;

                    // The ghost never stays below the fill: on healing it jumps up with the fill;
                    // otherwise it waits out the hold, then drains at 0.5 fill per second.
                    if (_ghostVal[i] < _shown[i]) _ghostVal[i] = _shown[i];
                    else if (_ghostHold[i] > 0f) _ghostHold[i] -= dt;
                    else _ghostVal[i] = Mathf.MoveTowards(_ghostVal[i], _shown[i], GhostSpeed * dt);
                }

                if (_seg[i] != null) _seg[i].fillAmount = _shown[i];
                if (_ghost[i] != null) _ghost[i].fillAmount = _ghostVal[i];
            }

            // Called before _snap is cleared, so the first frame records the phase silently.
            UpdatePhase(hp);
            _snap = false;

            if (_hpText != null)
            {
                int cur = Mathf.CeilToInt(_boss.GetHealth());
                int max = Mathf.CeilToInt(_boss.GetMaxHealth());
                // Packs current and max health into one value so the text is rebuilt only when
                // either changes. Keys stay distinct while max is below 4,000,000.
                long key = ((long)cur * 4000000L) + max;
                if (key != _lastHp)
                {
                    _lastHp = key;
                    _hpText.text = cur.ToString("N0") + " / " + max.ToString("N0");
                }
            }

            // Polls the name every 30 frames; RefreshName writes only when the localized text
            // differs.
            if (Time.frameCount % 30 == 0) RefreshName();
        }

        private void UpdatePhase(float hp)
        {
            int p = _layout.PhaseAt(hp);
            // A transition plays only when the phase rises to 1 or more. _phase also follows
            // drops, so healing back above a boundary and falling again replays the transition.
            if (!_snap && p > _phase && p >= 1)
            {
                PlayTransition(p);
                // 페이즈 전환 효과음: Rift_Eikthyr 보스의 3페이즈부터는 0.65
                Audio.BossBarAudio.Play(p, p >= 3 && _boss != null && _boss.name.StartsWith("Rift_Eikthyr")
                    ? 0.65f
                    : 1f);
            }
            _phase = p;
        }

        private void PlayTransition(int phase)
        {
            if (_animator == null) return;
            // Each parameter is set only when the controller declares it with the right type, so a
            // controller lacking either one is left alone.
            if (HasParam(_animator, "Phase", AnimatorControllerParameterType.Int))
                _animator.SetInteger("Phase", phase);
            if (HasParam(_animator, "Transition", AnimatorControllerParameterType.Trigger))
                _animator.SetTrigger("Transition");
        }

        private static bool HasParam(Animator a, string name, AnimatorControllerParameterType type)
        {
            foreach (AnimatorControllerParameter p in a.parameters)
                if (p.type == type && p.name == name) return true;
            return false;
        }

        private void RefreshName()
        {
            if (_nameText == null || _boss == null) return;
            // Localizes on every poll, so a changed hover name or language shows up.
            string n = Localization.instance.Localize(_boss.GetHoverName());
            if (n == _lastName) return;
            _lastName = n;
            _nameText.text = n;
        }

        private void ApplyFont(Text t)
        {
            // One dynamic OS font serves all texts of the current bar. Its size comes from the
            // first text passed in (at least 12), and Cleanup destroys it so the next Build makes
            // a new one.
            if (_font == null)
                _font = Font.CreateDynamicFontFromOSFont("Arial", Mathf.Max(12, t.fontSize));
            t.font = _font;
            // Overflow modes let long names and numbers draw past their rects instead of wrapping
            // or being cut off.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
        }

        private void Cleanup()
        {
            // Destroying the canvas also removes the bar and texts under it. The fill value arrays
            // are left as they are, and Build resets them.
            if (_canvasGo != null) UnityEngine.Object.Destroy(_canvasGo);
            if (_font != null) UnityEngine.Object.Destroy(_font);
            _canvasGo = null;
            _barGo = null;
            _font = null;
            _animator = null;
            _nameText = null;
            _hpText = null;
            _boss = null;
            _layout = null;
            for (int i = 0; i < MaxSegs; i++) { _seg[i] = null; _ghost[i] = null; }
        }

        private static Transform FindDeep(Transform root, string name)
        {
            // Tries the immediate-child path first, then searches the whole hierarchy, including
            // inactive objects and the root, and returns the first name match.
            Transform direct = root.Find(name);
            if (direct != null) return direct;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }
    }

    // 바닐라 보스 체력 바 숨김 — 전용 체력바 프리팹(RiftBossBar*)을 쓸 수 있는 보스는 바닐라 HUD를 끈다.
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    internal static class EnemyHudBossPatch
    {
        /// <summary>
        /// Private EnemyHud members are reached by reflection. If either lookup fails, the patch
        /// does nothing and warns once.
        /// </summary>
        private static readonly System.Reflection.FieldInfo HudsField =
            AccessTools.Field(typeof(EnemyHud), "m_huds");
        private static readonly Type HudDataType = AccessTools.Inner(typeof(EnemyHud), "HudData");
        private static readonly System.Reflection.FieldInfo GuiField =
            HudDataType != null ? AccessTools.Field(HudDataType, "m_gui") : null;
        private static bool _warned;

        /// <summary>
        /// Runs after each UpdateHuds, so a bar the vanilla code reactivates is switched off again
        /// in the same frame.
        /// </summary>
        private static void Postfix(EnemyHud __instance)
        {
            try
            {
                if (HudsField == null || GuiField == null)
                {
                    if (!_warned)
                    {
                        _warned = true;
                        Plugin.Log.LogWarning("[Rift] EnemyHud 필드(m_huds/HudData.m_gui)를 찾지 못해 바닐라 보스 바 숨김을 끕니다");
                    }
                    return;
                }
                if (!(HudsField.GetValue(__instance) is System.Collections.IDictionary huds)) return;
                foreach (System.Collections.DictionaryEntry entry in huds)
                {
                    if (!(entry.Key is Character c) || c == null || !c.IsBoss()) continue;
                    BossBarLayout layout = BossBarLayout.Resolve(c.name);
                    // The vanilla bar is hidden only when the custom one can actually be drawn, so
                    // bosses without a layout or an available prefab keep it.
                    if (layout == null || !BossBarBundle.IsAvailable(layout.SegCount)) continue;
                    if (!(GuiField.GetValue(entry.Value) is GameObject gui) || gui == null) continue;
                    // SetActive is called only while the GUI is active; nothing here turns it back
                    // on.
                    if (gui.activeSelf) gui.SetActive(false);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Rift] 바닐라 보스 바 숨김 실패: {e.Message}");
            }
        }
    }
}
