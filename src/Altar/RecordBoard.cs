/*
 * Builds a wooden leaderboard beside each tier altar and keeps its text current from RecordStore.
 * A Harmony postfix on OfferingBowl.Awake finds the first enabled tier whose altar boss prefab
 * name matches the bowl's, then calls Create. Create places the board either on a ledge spot or
 * beside the bowl, and builds shared frame cubes plus two text faces: solo records on the front
 * and duo records on the back. Records are requested 1.5 seconds after Start, and Refresh reruns
 * whenever RecordStore.Changed fires for either face's key. A 0.2-second poll shows only the face
 * toward the camera, and it also regenerates text after the shared font atlas is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Rift.Arena;
using Rift.Config;
using Rift.UI;
using Rift.Util;
using Rift.VFX;
using UnityEngine;

namespace Rift.Altar
{
    // 제단(OfferingBowl.Awake)마다 근처에 기록 게시판을 만든다.
    // 보는 면이 둘: 앞면 = 혼자 기록, 뒷면 = 그 티어 듀오 기록. 카메라가 있는 쪽 면만 켠다.
    internal class RecordBoard : MonoBehaviour
    {
        /// <summary>
        /// Create looks for a child with this name under the bowl, so a repeated Awake does not
        /// stack a second board.
        /// </summary>
        internal const string ObjectName = "Rift_RecordBoard";
        /// <summary>
        /// Distance along the bowl's right axis, used only when the board is not on a ledge.
        /// </summary>
        internal const float SideOffset = 5.5f;
        private const float BoardWidth = 3.6f;
        private const float BoardHeight = 3.9f;
        private const float FrameThickness = 0.14f;
        // 글씨는 크게 만들고 scale은 목판 치수에 맞춰 줄인다.
        private const int FontSize = 56;
        private const float FontScaleFix = 1.7857143f;
        /// <summary>
        /// Titles on both faces use TextScale. Columns use TextScale on the solo face and
        /// DuoTextScale on the duo face.
        /// </summary>
        private const float TextScale = 0.028571429f;
        private const float DuoTextScale = 0.021428572f;

        private string _tierId;
        private Face _front;
        private Face _back;

        /// <summary>
        /// The font, text material and hook state are static and shared by every board. Only
        /// _appliedFontVersion and _nextRegenerateAllowed are per board.
        /// </summary>
        private static Font _font;
        private static Material _textMaterial;
        private static bool _textMaterialTried;
        /// <summary>
        /// Incremented on each atlas rebuild. Each board compares it with its own
        /// _appliedFontVersion to know whether its text is stale.
        /// </summary>
        private static int _fontVersion;
        private static bool _fontHooked;
        private int _appliedFontVersion;
        private float _nextRegenerateAllowed;
        /// <summary>
        /// Start of the 60-second window in which atlas rebuilds are counted for the warning.
        /// </summary>
        private static float _rebuildWindowStart;
        private static int _rebuildsInWindow;
        /// <summary>
        /// Zero means the mask has not been computed yet. IsOccluded fills it on first use.
        /// </summary>
        private static int _occluderMask;

        /// <summary>
        /// Local x offsets of the rank, name, job and time columns. The duo list has no job column.
        /// </summary>
        private static readonly float[] ColumnX = { -1.55f, -1.15f, 0.2f, 1.05f };
        private static readonly float[] DuoColumnX = { -1.55f, -1.2f, 1.15f };

        /// <summary>
        /// Every vertical position adds PostHeight, so the mistlands board sits 3 units higher than
        /// the others (3.8 vs 0.8).
        /// </summary>
        private float PostHeight => _tierId == "mistlands" ? 3.8f : 0.8f;

        private class Face
        {
            /// <summary>
            /// Key passed to RecordStore.Request and Get, and matched in OnChanged.
            /// </summary>
            public string Key;       // 앞 = tierId, 뒤 = 듀오 키
            public bool Duo;
            public GameObject Root;  // 한 면의 글씨를 묶는 부모
            public TextMesh Title;
            public TextMesh[] Columns; // 순위·이름·직업·기록 (듀오는 직업 열이 없다)
            public TextMesh Footer;
        }

        internal static void Create(OfferingBowl bowl, string tierId)
        {
            // 이미 있으면 중복 생성하지 않는다.
            if (bowl.transform.Find(ObjectName) != null) return;

            // Mistlands ledges use a fixed offset spot and other ledges search for a spot.
            // Otherwise the board goes 5.5 units to the bowl's right, placed on the surface using
            // the bowl's height.
            bool onLedge = AltarSurface.UseLedge(bowl.transform.position, tierId);
            Vector3 pos;
            if (onLedge && tierId == "mistlands")
                AltarSurface.FixedSpot(bowl.transform.position, AltarSurface.FacingDir(bowl.transform), AltarSurface.MistlandsBoardOffset, out pos);
            else if (onLedge)
                AltarSurface.FindSpot(bowl.transform.position, AltarSurface.FacingDir(bowl.transform), 0f, out pos);
            else
                pos = RiftGuideStone.PlaceSurface(bowl.transform.position + bowl.transform.right * SideOffset, bowl.transform.position.y);
            // Only the horizontal direction is kept, so the board stays upright even when its spot
            // is higher or lower than the bowl.
            Vector3 flatDir = pos - bowl.transform.position;
            flatDir.y = 0f;

            GameObject go = new GameObject(ObjectName);
            go.transform.SetParent(bowl.transform, true); // 정리는 부모(캠프) 삭제에 맡긴다
            go.transform.position = pos;
            // 제단에서 바깥쪽을 향한다.
            go.transform.rotation = Quaternion.LookRotation(flatDir.normalized, Vector3.up);

            RecordBoard board = go.AddComponent<RecordBoard>();
            board.Build(tierId);
            if (onLedge)
            {
                // On a ledge, EnsureStanding is given the board's transform, and the cell count it
                // returns is only logged.
                int cells = AltarSurface.EnsureStanding(pos, go.transform.rotation, go.transform);
                Plugin.Log.LogWarning(string.Format("[Rift] 던전 게시판 배치: 티어={0} 제단y={1:0.##} 배치y={2:0.##} 플랫폼칸={3}",
                    tierId, bowl.transform.position.y, pos.y, cells));
            }
        }

        private void Build(string tierId)
        {
            _tierId = tierId;
            Material wood = MakeMaterial(new Color(0.36f, 0.22f, 0.11f)); // 틀·기둥
            Material mount = MakeMaterial(new Color(0.16f, 0.11f, 0.07f)); // 글씨판 등판
            // Example for a non-mistlands tier: 0.8 + 3.9 × 0.5 = 2.75 above the board's origin.
            float center = PostHeight + BoardHeight * 0.5f; // 글씨판 중심 높이(기둥 기준)

            // 글씨판 등판·틀·기둥은 양쪽 면이 공유
            AddCube("Plate", mount, new Vector3(0f, center, 0.02f), new Vector3(BoardWidth, BoardHeight, 0.06f));
            AddCube("FrameTop", wood, new Vector3(0f, PostHeight + BoardHeight, 0f), new Vector3(BoardWidth + FrameThickness, FrameThickness, 0.2f));
            AddCube("FrameBottom", wood, new Vector3(0f, PostHeight, 0f), new Vector3(BoardWidth + FrameThickness, FrameThickness, 0.2f));
            AddCube("FrameLeft", wood, new Vector3(-BoardWidth / 2f, center, 0f), new Vector3(FrameThickness, BoardHeight, 0.2f));
            AddCube("FrameRight", wood, new Vector3(BoardWidth / 2f, center, 0f), new Vector3(FrameThickness, BoardHeight, 0.2f));
            AddCube("PostLeft", wood, new Vector3(-BoardWidth / 2f + 0.3f, PostHeight / 2f, 0.05f), new Vector3(0.18f, PostHeight, 0.18f));
            AddCube("PostRight", wood, new Vector3(BoardWidth / 2f - 0.3f, PostHeight / 2f, 0.05f), new Vector3(0.18f, PostHeight, 0.18f));

            // 앞면 — 혼자 기록.
            _front = BuildFace("Front", tierId, false, new Vector3(0f, 0f, -0.06f), Quaternion.identity);
            // 뒷면 — 듀오 기록. 앞면을 y축 180° 돌린 자리.
            _back = BuildFace("Back", RecordStore.DuoKey(tierId), true, new Vector3(0f, 0f, 0.095f), Quaternion.Euler(0, 180f, 0f));

            // Fills both faces from whatever RecordStore already holds, then sets visibility at
            // once so neither face waits for the first 0.2-second poll.
            Refresh();
            UpdateFaceVisibility();
        }

        /// <summary>
        /// Text rows start at top = PostHeight + 3.65. Columns begin 0.85 below the title and the
        /// footer sits 0.6 above the post tops. The title always uses TextScale, whatever the
        /// column scale.
        /// </summary>
        private Face BuildFace(string name, string key, bool duo, Vector3 localPos, Quaternion localRot)
        {
            GameObject root = new GameObject(name);
            root.transform.SetParent(transform, false);
            root.transform.localPosition = localPos;
            root.transform.localRotation = localRot;

            float scale = duo ? DuoTextScale : TextScale;
            float[] columnX = duo ? DuoColumnX : ColumnX;
            float top = PostHeight + BoardHeight - 0.25f;

            Face face = new Face();
            face.Key = key;
            face.Duo = duo;
            face.Root = root;
            face.Columns = new TextMesh[columnX.Length];
            face.Title = AddText(root.transform, "Title", new Vector3(0f, top, 0f), TextAnchor.UpperCenter, new Color(1f, 0.85f, 0.45f), TextScale);
            for (int i = 0; i < columnX.Length; i++)
                face.Columns[i] = AddText(root.transform, "Col" + i, new Vector3(columnX[i], top - 0.85f, 0f), TextAnchor.UpperLeft, Color.white, scale);
            face.Footer = AddText(root.transform, "Footer", new Vector3(0f, PostHeight + 0.6f, 0f), TextAnchor.UpperCenter, new Color(0.8f, 0.74f, 0.62f), 0.018214287f);
            return face;
        }

        // Valheim 목재 바닥 재질을 복제해 색만 입힌다. 없으면 기본 셰이더로 대신한다.
        internal static Material MakeMaterial(Color color)
        {
            // A null at any step of the chain (no scene, no prefab, no renderer) leads to the
            // shader fallback.
            Renderer source = ZNetScene.instance?.GetPrefab("wood_floor")?.GetComponentInChildren<Renderer>();
            Material mat = source != null
                ? new Material(source.sharedMaterial)
                : new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored"));
            // Clearing the texture leaves the wood material showing only the given color.
            mat.mainTexture = null;
            mat.color = color;
            return mat;
        }

        private void AddCube(string name, Material mat, Vector3 localPos, Vector3 size)
        {
            // CreatePrimitive cubes carry box colliders. IsOccluded skips hits on these so the
            // board never hides itself.
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = size;
            go.GetComponent<Renderer>().sharedMaterial = mat;
        }

        private TextMesh AddText(Transform parent, string name, Vector3 localPos, TextAnchor anchor, Color color, float scale)
        {
            // The font and atlas hook are set up once for all boards, the first time any text is
            // made.
            if (_font == null) _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (!_fontHooked)
            {
                _fontHooked = true;
                Font.textureRebuilt += OnFontTextureRebuilt;
            }
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = Vector3.one * scale;
            TextMesh tm = go.AddComponent<TextMesh>();
            tm.font = _font;
            tm.fontSize = FontSize;
            tm.anchor = anchor;
            tm.alignment = anchor == TextAnchor.UpperCenter ? TextAlignment.Center : TextAlignment.Left;
            tm.color = color;
            tm.lineSpacing = 1.0f;
            // Falls back to the font's own material when the bundle material is unavailable. In
            // that case occlusion is checked by raycast instead.
            go.GetComponent<MeshRenderer>().sharedMaterial = GetTextMaterial() ?? _font.material;
            return tm;
        }

        // 깊이 검사를 하는 글씨 재질을 얻었으면 가림 판정이 필요 없다.
        private static bool DepthTestedText => _textMaterial != null;

        private static Material GetTextMaterial()
        {
            if (_textMaterial != null) return _textMaterial;
            // The bundle is asked only once. If it returns null, every later call returns null
            // without retrying.
            if (_textMaterialTried) return null;
            _textMaterialTried = true;
            Material source = BoardBundle.GetTextMaterial();
            if (source == null) return null;
            // The copy takes the font atlas as its texture. OnFontTextureRebuilt keeps it pointing
            // at the current atlas.
            _textMaterial = new Material(source) { mainTexture = _font.material.mainTexture };
            // One past Unity's Geometry queue value of 2000, so the text draws after default
            // opaque geometry such as the plate.
            _textMaterial.renderQueue = 2001;
            return _textMaterial;
        }

        // ── 글씨 재생성 ──
        // 폰트 아틀라스가 다시 만들어지면 TextMesh 글씨를 다시 만들어야 글자가 깨지지 않는다.
        private static void OnFontTextureRebuilt(Font font)
        {
            if (font != _font) return;
            _fontVersion++;
            // When more than 60 seconds have passed since the window began, a new window starts at
            // the count of zero.
            if (Time.time - _rebuildWindowStart > 60f)
            {
                _rebuildWindowStart = Time.time;
                _rebuildsInWindow = 0;
            }
            // Uses == so the warning logs once per window, on the tenth rebuild, not on every one
            // after it.
            if (++_rebuildsInWindow == 10)
                Plugin.Log.LogWarning("[Rift] 게시판 폰트 아틀라스가 1분에 10번 이상 재구성됨 — 글자 깜빡임 가능");
            if (_textMaterial != null) _textMaterial.mainTexture = _font.material.mainTexture;
        }

        private void RegenerateIfFontChanged()
        {
            // Nothing to do if this board already matches the current version or was never built.
            if (_appliedFontVersion == _fontVersion || _front == null) return;
            // At most once per second per board. A rebuild during the cooldown leaves the versions
            // different, so a later poll catches it.
            if (Time.time < _nextRegenerateAllowed) return;
            _nextRegenerateAllowed = Time.time + 1f;
            _appliedFontVersion = _fontVersion;
            // _back is built together with _front in Build, so it is non-null here too.
            foreach (Face face in new[] { _front, _back })
            {
                Regenerate(face.Title);
                Regenerate(face.Footer);
                foreach (TextMesh column in face.Columns) Regenerate(column);
            }
        }

        private static void Regenerate(TextMesh tm)
        {
            if (tm == null) return;
            // Setting empty text and then the old text again forces the mesh to be rebuilt against
            // the current atlas.
            string text = tm.text;
            tm.text = "";
            tm.text = text;
        }

        /// <summary>
        /// Changed is only handled while the board is enabled. Events fired while it is disabled
        /// are not replayed.
        /// </summary>
        private void OnEnable() => RecordStore.Changed += OnChanged;

        private void OnDisable() => RecordStore.Changed -= OnChanged;

        private void Start()
        {
            // Both calls name their methods as strings, so renaming RequestRecords or
            // UpdateFaceVisibility breaks them without any compile error.
            Invoke("RequestRecords", 1.5f);
            InvokeRepeating("UpdateFaceVisibility", 0.2f, 0.2f);
        }

        private void RequestRecords()
        {
            // Results arrive later through RecordStore.Changed and OnChanged, not from this call.
            RecordStore.Request(_front.Key);
            RecordStore.Request(_back.Key);
        }

        // ── 보이는 쪽 ──
        // 카메라가 있는 쪽 면만 켜고, 깊이 검사 재질이 없으면 가려진 글씨도 끈다.
        private void UpdateFaceVisibility()
        {
            RegenerateIfFontChanged();
            if (_front == null || _back == null) return;

            bool boardEnabled = Plugin.Global.General.RecordBoardEnabled;
            // Frame, plate and posts follow the config on every poll. The two face roots are
            // handled below.
            foreach (Transform child in transform)
                if (child.gameObject != _front.Root && child.gameObject != _back.Root)
                    child.gameObject.SetActive(boardEnabled);

            if (!boardEnabled)
            {
                _front.Root.SetActive(false);
                _back.Root.SetActive(false);
                return;
            }

            Camera cam = Camera.main;
            // Without a main camera the faces keep whatever state they last had.
            if (cam == null) return;
            // Forward points away from the altar, so a camera on the local −z side, toward the
            // altar, sees the front (solo) face.
            bool seesFront = Vector3.Dot(cam.transform.position - transform.position, transform.forward) < 0f;
            // Raycasts are needed only when no depth-tested material exists. Otherwise the depth
            // buffer hides the text.
            bool occluded = !DepthTestedText && IsOccluded(cam.transform.position);
            _front.Root.SetActive(seesFront && !occluded);
            _back.Root.SetActive(!seesFront && !occluded);
        }

        private bool IsOccluded(Vector3 cameraPos)
        {
            if (_occluderMask == 0)
                _occluderMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vegetation");
            // Aims at the plate center, the same height as center in Build.
            Vector3 target = transform.position + Vector3.up * (PostHeight + BoardHeight * 0.5f);
            Vector3 toTarget = target - cameraPos;
            float distance = toTarget.magnitude;
            // A camera within half a unit counts as unoccluded.
            if (distance < 0.5f) return false;
            // The ray stops 0.2 short of the target so the plate itself is not a hit. Triggers are
            // ignored.
            RaycastHit[] hits = Physics.RaycastAll(cameraPos, toTarget / distance, distance - 0.2f, _occluderMask, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
                if (!hit.transform.IsChildOf(transform) && hit.transform.GetComponentInParent<RecordBoard>() == null)
                    return true;
            return false;
        }

        private void OnChanged(string key)
        {
            if (_front != null && (key == _front.Key || key == _back.Key)) Refresh();
        }

        private void Refresh()
        {
            if (_front == null) return;
            string tierKey = "rift_tier_" + _tierId;
            string tierName = RiftLocalization.Get(tierKey);
            // When a localization lookup returns the key itself, the translation is treated as
            // missing and the raw tier id is shown.
            if (tierName == tierKey) tierName = _tierId;
            // If the localized header has fewer parts than a face has columns, the missing headers
            // are left blank.
            string[] head = RiftLocalization.Get("rift_board_columns").Split('|'); // 순위|이름|직업|기록

            TierConfig tier = Plugin.Tiers?.Find(t => t.TierId == _tierId);
            // The range is shown only when the tier config exists and at least one bound is above
            // zero. For example, Min 20 and Max 30 give " (" + the localized range + ")".
            string range = tier == null || (tier.MinPlayerLevel <= 0 && tier.MaxPlayerLevel <= 0)
                ? "" : " (" + RiftLocalization.Get("rift_board_level_range", tier.MinPlayerLevel, tier.MaxPlayerLevel) + ")";

            RefreshFace(_front, tierName + "\n" + RiftLocalization.Get("rift_board_title_solo") + range, head);
            RefreshFace(_back, tierName + "\n" + RiftLocalization.Get("rift_board_title_duo") + range, head);
        }

        // 열 순서 [0]순위 [1]이름 [(2)직업] [마지막]시간 — 듀오 면은 직업 열이 빠진다.
        private static void RefreshFace(Face face, string title, string[] head)
        {
            // Maps each face column to a header index. On the duo face, column 2 takes header 3,
            // the time header.
            int[] columnMap = face.Duo ? new[] { 0, 1, 3 } : new[] { 0, 1, 2, 3 };
            var lines = new StringBuilder[face.Columns.Length];
            for (int i = 0; i < lines.Length; i++)
                lines[i] = new StringBuilder(columnMap[i] < head.Length ? head[columnMap[i]] : "").Append('\n');
            // Index of the time column: 3 on the solo face, 2 on the duo face.
            int time = lines.Length - 1;

            IReadOnlyList<RecordStore.Entry> entries = RecordStore.Get(face.Key);
            // At least one row is shown even if the config is zero or negative. Entries beyond the
            // row count are not shown.
            int rows = Mathf.Max(1, Plugin.Global.General.RecordBoardRows);
            for (int i = 0; i < rows; i++)
            {
                lines[0].Append(i + 1).Append('\n');
                if (i < entries.Count)
                {
                    RecordStore.Entry e = entries[i];
                    lines[1].Append(e.Name).Append('\n');
                    if (!face.Duo)
                    {
                        string jobId = RiftBoardTexts.JobIdFromName(e.Job); // 표기명으로 남은 옛 행도 코드명으로 보정
                        // An empty job shows "-". A job that maps to an id shows its translated
                        // name, and anything else shows the stored text as is.
                        lines[2].Append(string.IsNullOrEmpty(e.Job) ? "-" : jobId.Length > 0 ? RiftBoardTexts.Job(jobId) : e.Job).Append('\n');
                    }
                    lines[time].Append(FormatTime(e.Seconds)).Append('\n');
                }
                else for (int j = 1; j < lines.Length; j++) lines[j].Append("-\n");
            }

            string footerText = RiftBoardTexts.Get("rb_hint_board_title", RiftBoardSettings.OpenKeyName) + "\n" + RiftBoardTexts.Get("rb_hint_board_sub");
            // 쓸 글자를 폰트 아틀라스에 미리 요청한다.
            var all = new StringBuilder(title).Append(footerText);
            foreach (StringBuilder line in lines) all.Append(line);
            // Adds every glyph to the atlas at the mesh's font size before the text is assigned.
            // This request can itself trigger OnFontTextureRebuilt.
            _font?.RequestCharactersInTexture(all.ToString(), FontSize);

            face.Title.text = title;
            face.Footer.text = footerText;
            for (int i = 0; i < face.Columns.Length; i++) face.Columns[i].text = lines[i].ToString();
        }

        private static string FormatTime(float seconds)
        {
            // Rounds to whole seconds, so 125.6 → 126 → "2:06". Minutes are not capped: 3725 →
            // "62:05".
            int total = Mathf.RoundToInt(seconds);
            return string.Format("{0}:{1:00}", total / 60, total % 60);
        }
    }

    // OfferingBowl.Awake — 티어 제단에 기록 게시판과 안내석을 붙인다
    [HarmonyPatch(typeof(OfferingBowl), "Awake")]
    internal static class OfferingBowl_Awake_RecordBoardPatch
    {
        [HarmonyPostfix]
        private static void Postfix(OfferingBowl __instance)
        {
            try
            {
                // Bowls without a boss prefab, or with no tier list loaded, get no board.
                if (__instance.m_bossPrefab == null || Plugin.Tiers == null) return;
                foreach (var tier in Plugin.Tiers)
                {
                    if (!tier.Enabled || tier.Altar == null) continue;
                    if (tier.Altar.BossPrefab != __instance.m_bossPrefab.name) continue;

                    RecordBoard.Create(__instance, tier.TierId);
                    RiftGuideStone.CreateAtAltar(__instance, tier.TierId);
                    // Stops at the first matching tier, so a bowl gets at most one board and one
                    // guide stone from this patch.
                    return;
                }
            }
            catch (Exception e)
            {
                // 기록 기능은 부가 기능이다 — 어떤 이유로든 실패해도 제단 본래 기능을 막지 않는다.
                Plugin.Log.LogWarning("[Rift] 기록 게시판 생성 실패(제단은 정상 동작): " + e.Message);
            }
        }
    }
}
