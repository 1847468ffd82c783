/*
 * Puts a record table beside every offering bowl whose boss prefab matches an enabled tier, and
 * keeps that table current. When a bowl wakes, the Harmony postfix at the end creates the board.
 * Build then makes the frame from cubes and two text faces: the solo table for the tier key and
 * the duo table for RecordStore.DuoKey. RecordStore.Changed calls Refresh, which rebuilds the
 * column strings from the store's entries and the localized headers. A 0.2-second repeating tick
 * shows the face on the camera's side, hides both faces behind obstacles when no depth-tested text
 * material exists, and rebuilds text meshes after the shared font atlas changes. The font, the
 * text material and the rebuild counters are static, so all boards share them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Rift.Config;
using Rift.UI;
using Rift.Util;
using UnityEngine;

namespace Rift.Altar
{
    /// <summary>
    /// 제단 옆에 세워지는 기록 게시판. 앞면은 솔로, 뒷면은 듀오 최단 클리어 시간을 표로 보여준다.
    /// </summary>
    internal class RecordBoard : MonoBehaviour
    {
        /// <summary>
        /// Create also looks for a child with this name, so a second Create on the same bowl
        /// returns early and each bowl gets at most one board.
        /// </summary>
        internal const string ObjectName = "Rift_RecordBoard";
        internal const float SideOffset = 5.5f;

        /// <summary>
        /// One side of the board. Key is the RecordStore key it lists. Each TextMesh in Columns
        /// holds a header line followed by one line per rank.
        /// </summary>
        private class Face
        {
            public string Key;
            public bool Duo;
            public GameObject Root;
            public TextMesh Title;
            public TextMesh[] Columns;
            public TextMesh Footer;
        }

        /// <summary>
        /// These are the left edges of the columns, in board units: rank, name, job and time on the
        /// solo face; rank, name and time on the duo face. The board spans -1.8 to 1.8 because
        /// BoardWidth is 3.6.
        /// </summary>
        private static readonly float[] ColumnX = { -1.55f, -1.15f, 0.2f, 1.05f };
        private static readonly float[] DuoColumnX = { -1.55f, -1.2f, 1.15f };
        private const float BoardWidth = 3.6f;
        private const float BoardHeight = 3.9f;
        private const float PostHeight = 0.8f;
        private const float FrameThickness = 0.14f;
        private const int FontSize = 56;
        private const float FontScaleFix = 1.7857143f;
        private const float TextScale = 0.028571429f;
        private const float DuoTextScale = 0.021428572f;

        private string _tierId;
        private Face _front;
        private Face _back;

        internal static void Create(OfferingBowl bowl, string tierId)
        {
            if (bowl.transform.Find(ObjectName) != null)
            {
                return;
            }

            // If the bowl's right axis is +X and the bowl is at x=10, the board goes to x=15.5
            // before its height is moved to the ground.
            Vector3 pos = bowl.transform.position + bowl.transform.right * SideOffset;
            if (ZoneSystem.instance != null)
            {
                pos.y = ZoneSystem.instance.GetGroundHeight(pos);
            }
            // The direction is flattened after the ground snap so the board stays upright. Its
            // forward then points away from the bowl, and the front face is read from the bowl's
            // side.
            Vector3 faceDir = pos - bowl.transform.position;
            faceDir.y = 0f;

            var go = new GameObject(ObjectName);
            // The board is parented while keeping its world pose, then positioned in world space,
            // so the bowl's scale has no effect on where it is placed.
            go.transform.SetParent(bowl.transform, true);
            go.transform.position = pos;
            go.transform.rotation = Quaternion.LookRotation(faceDir.normalized, Vector3.up);
            // AddComponent runs OnEnable before Build, so OnChanged can fire while _front is still
            // null; that case is why OnChanged and Refresh check for null.
            go.AddComponent<RecordBoard>().Build(tierId);
        }

        private void Build(string tierId)
        {
            _tierId = tierId;

            Material wood = MakeMaterial(new Color(0.36f, 0.22f, 0.11f));
            Material board = MakeMaterial(new Color(0.16f, 0.11f, 0.07f));
            // This is the plate's vertical centre: PostHeight 0.8 plus half of BoardHeight 3.9
            // gives 2.75. The frame bars then sit at 0.8 and 4.7, and the posts run from the
            // ground to 0.8.
            float center = 2.75f;

            AddCube("Plate", board, new Vector3(0f, center, 0.02f), new Vector3(BoardWidth, BoardHeight, 0.06f));
            AddCube("FrameTop", wood, new Vector3(0f, PostHeight + BoardHeight, 0f), new Vector3(3.74f, FrameThickness, 0.2f));
            AddCube("FrameBottom", wood, new Vector3(0f, PostHeight, 0f), new Vector3(3.74f, FrameThickness, 0.2f));
            AddCube("FrameLeft", wood, new Vector3(-BoardWidth / 2f, center, 0f), new Vector3(FrameThickness, BoardHeight, 0.2f));
            AddCube("FrameRight", wood, new Vector3(BoardWidth / 2f, center, 0f), new Vector3(FrameThickness, BoardHeight, 0.2f));
            AddCube("PostLeft", wood, new Vector3(-1.5f, 0.4f, 0.05f), new Vector3(0.18f, PostHeight, 0.18f));
            AddCube("PostRight", wood, new Vector3(1.5f, 0.4f, 0.05f), new Vector3(0.18f, PostHeight, 0.18f));

            // The plate spans z -0.01 to 0.05, so each face sits just outside one surface. The
            // back face is turned 180 degrees so that it reads correctly from the +Z side.
            _front = BuildFace("Front", tierId, false, new Vector3(0f, 0f, -0.06f), Quaternion.identity);
            _back = BuildFace("Back", RecordStore.DuoKey(tierId), true,
                new Vector3(0f, 0f, 0.095f), Quaternion.Euler(0f, 180f, 0f));

            // The board shows whatever the store already has and sets its visibility at once,
            // without waiting for the first 0.2-second tick.
            Refresh();
            UpdateFaceVisibility();
        }

        private Face BuildFace(string name, string key, bool duo, Vector3 localPos, Quaternion localRot)
        {
            var face = new GameObject(name);
            face.transform.SetParent(transform, false);
            face.transform.localPosition = localPos;
            face.transform.localRotation = localRot;

            // On the duo face only the columns use the smaller scale; the title uses TextScale on
            // both faces. The title sits at 4.45, the columns start at 3.6 and the footer is at
            // 1.4.
            float scale = duo ? DuoTextScale : TextScale;
            float[] columns = duo ? DuoColumnX : ColumnX;
            float top = PostHeight + BoardHeight - 0.25f;
            var f = new Face { Key = key, Duo = duo, Root = face, Columns = new TextMesh[columns.Length] };
            f.Title = AddText(face.transform, "Title", new Vector3(0f, top, 0f), TextAnchor.UpperCenter,
                new Color(1f, 0.85f, 0.45f), TextScale);
            for (int i = 0; i < columns.Length; i++)
            {
                f.Columns[i] = AddText(face.transform, "Col" + i, new Vector3(columns[i], top - 0.85f, 0f),
                    TextAnchor.UpperLeft, Color.white, scale);
            }
            f.Footer = AddText(face.transform, "Footer", new Vector3(0f, 1.4f, 0f), TextAnchor.UpperCenter,
                new Color(0.8f, 0.74f, 0.62f), 0.018214287f);
            return f;
        }

        private static Material MakeMaterial(Color color)
        {
            // When ZNetScene is available, the material is copied from the wood_floor renderer;
            // otherwise a fallback shader is used. Clearing the texture leaves only the tint. Each
            // call makes a new Material.
            var wood = ZNetScene.instance?.GetPrefab("wood_floor")?.GetComponentInChildren<Renderer>();
            Material mat = wood != null ? new Material(wood.sharedMaterial) : new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored"));
            mat.mainTexture = null;
            mat.color = color;
            return mat;
        }

        private void AddCube(string name, Material mat, Vector3 localPos, Vector3 size)
        {
            // Cube primitives come with a collider, which is why IsOccluded skips raycast hits on
            // the board's own parts.
            GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = name;
            part.transform.SetParent(transform, false);
            part.transform.localPosition = localPos;
            part.transform.localScale = size;
            part.GetComponent<Renderer>().sharedMaterial = mat;
        }

        private TextMesh AddText(Transform parent, string name, Vector3 localPos, TextAnchor anchor, Color color, float scale)
        {
            // The font is loaded on first use and shared by all boards. The static flag means the
            // atlas-rebuild handler is subscribed only the first time any board adds text.
            if (_font == null)
            {
                _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }
            if (!_fontHooked)
            {
                _fontHooked = true;
                Font.textureRebuilt += OnFontTextureRebuilt;
            }

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = Vector3.one * scale;

            TextMesh tm = go.AddComponent<TextMesh>();
            tm.font = _font;
            tm.fontSize = FontSize;
            tm.anchor = anchor;
            // Only centred anchors get centred alignment, so the title and footer lines are
            // centred and the column lines are left-aligned.
            tm.alignment = anchor == TextAnchor.UpperCenter ? TextAlignment.Center : TextAlignment.Left;
            tm.color = color;
            tm.lineSpacing = 1f;
            go.GetComponent<MeshRenderer>().sharedMaterial = GetTextMaterial() ?? _font.material;
            return tm;
        }

        // ---------- 깊이 테스트 글자 ----------
        //
        // TextMesh가 쓰는 기본 폰트 머티리얼은 깊이를 쓰지 않아서, 지형·건물 뒤에 있어도 글자가 보인다.
        // 깊이 테스트하는 글자 머티리얼을 얻으면 그 복제본에 폰트 아틀라스를 연결해 쓰고,
        // 얻지 못하면 레이캐스트로 가려짐을 판정해 면을 숨긴다.
        private static Font _font;
        private static Material _textMaterial;
        private static bool _textMaterialTried;
        private static int _fontVersion;                        // 폰트 아틀라스 재구성 세대
        private static bool _fontHooked;
        private int _appliedFontVersion;
        private float _nextRegenerateAllowed;

        private static bool DepthTestedText => _textMaterial != null;

        /// <summary>
        /// The bundle is asked only once per process. After a failure this returns null, and every
        /// text keeps the font's own material. It relies on _font already being set, which AddText
        /// does first.
        /// </summary>
        private static Material GetTextMaterial()
        {
            if (_textMaterial != null)
            {
                return _textMaterial;
            }
            if (_textMaterialTried)
            {
                return null;
            }
            _textMaterialTried = true;
            Material guiIw = VFX.BoardBundle.GetTextMaterial();
            if (guiIw == null)
            {
                return null;
            }
            _textMaterial = new Material(guiIw) { mainTexture = _font.material.mainTexture };
            // Queue 2001 is one step after Unity's Geometry queue (2000), so the text draws after
            // opaque geometry.
            _textMaterial.renderQueue = 2001;
            return _textMaterial;
        }

        /// <summary>
        /// Raising the generation makes every board rebuild its meshes on a later tick, and the
        /// copy of the text material is pointed at the atlas texture again. The counter resets
        /// after more than 60 seconds since the window began, and the warning fires only on exactly
        /// the tenth rebuild, so it appears once per window.
        /// </summary>
        private static void OnFontTextureRebuilt(Font font)
        {
            if ((object)font != _font)
            {
                return;
            }
            _fontVersion++;

            if (Time.time - _rebuildWindowStart > 60f)
            {
                _rebuildWindowStart = Time.time;
                _rebuildsInWindow = 0;
            }
            if (++_rebuildsInWindow == 10)
            {
                Plugin.Log.LogWarning("[Rift] 게시판 폰트 아틀라스가 1분에 10번 이상 재구성됨 — 글자 깜빡임 가능");
            }
            if (_textMaterial != null)
            {
                _textMaterial.mainTexture = _font.material.mainTexture;
            }
        }

        /// <summary>
        /// Each board rebuilds at most once per second. The first rebuild happens at once because
        /// _nextRegenerateAllowed starts at 0. For example, rebuilds at t=10.0 and t=10.3 give one
        /// pass near 10.0, and the second waits for a tick at or after 11.0. The version is copied
        /// before the pass, so a rebuild that happens during the pass is picked up later.
        /// </summary>
        private void RegenerateIfFontChanged()
        {
            if (_appliedFontVersion == _fontVersion || _front == null)
            {
                return;
            }
            if (Time.time < _nextRegenerateAllowed)
            {
                return;                                          // 과호출 차단(잠깐 낡은 글자 허용, 첫 호출은 즉시)
            }
            _nextRegenerateAllowed = Time.time + 1f;
            _appliedFontVersion = _fontVersion;
            foreach (Face face in new[] { _front, _back })
            {
                Regenerate(face.Title);
                Regenerate(face.Footer);
                foreach (TextMesh tm in face.Columns)
                {
                    Regenerate(tm);
                }
            }
        }

        // 같은 문자열을 대입하면 메시를 다시 만들지 않으므로 비웠다가 다시 넣는다
        private static void Regenerate(TextMesh tm)
        {
            if (tm == null)
            {
                return;
            }
            string text = tm.text;
            tm.text = string.Empty;
            tm.text = text;
        }

        // 아틀라스 재구성 폭주 감시: 1분 안에 10회가 되면 경고를 남긴다
        private static float _rebuildWindowStart;
        private static int _rebuildsInWindow;

        /// <summary>
        /// Subscribing only while enabled means disabled boards ignore record changes.
        /// </summary>
        private void OnEnable()
        {
            RecordStore.Changed += OnChanged;
        }

        private void OnDisable()
        {
            RecordStore.Changed -= OnChanged;
        }

        private void Start()
        {
            Invoke(nameof(RequestRecords), 1.5f);           // 접속 직후 서버 네트워킹이 준비될 때까지 대기
            // This tick also drives font regeneration, because UpdateFaceVisibility calls
            // RegenerateIfFontChanged first.
            InvokeRepeating(nameof(UpdateFaceVisibility), 0.2f, 0.2f);
        }

        private void RequestRecords()
        {
            RecordStore.Request(_front.Key);
            RecordStore.Request(_back.Key);
        }

        private void UpdateFaceVisibility()
        {
            RegenerateIfFontChanged();

            Camera cam = Camera.main;
            if (cam == null || _front == null || _back == null)
            {
                return;
            }

            // A camera on the bowl's side gives a negative dot product, so the solo face shows. An
            // occluded camera sees neither face; otherwise exactly one face is active.
            bool showFront = Vector3.Dot(cam.transform.position - transform.position, transform.forward) < 0f;
            bool occluded = !DepthTestedText && IsOccluded(cam.transform.position);
            _front.Root.SetActive(showFront && !occluded);
            _back.Root.SetActive(!showFront && !occluded);
        }

        /// <summary>
        /// Zero means the mask has not been computed yet; the mask is filled on first use.
        /// </summary>
        private static int _occluderMask;

        private bool IsOccluded(Vector3 cameraPos)
        {
            if (_occluderMask == 0)
            {
                _occluderMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vegetation");
            }
            // The ray aims at the plate's centre, the same 2.75 height used in Build. A camera 10
            // units away casts a ray 9.8 long. Under 0.5 units the board is never treated as
            // occluded.
            Vector3 target = transform.position + Vector3.up * 2.75f;   // 판 중앙
            Vector3 delta = target - cameraPos;
            float distance = delta.magnitude;
            if (distance < 0.5f)
            {
                return false;
            }
            RaycastHit[] hits = Physics.RaycastAll(cameraPos, delta / distance, distance - 0.2f, _occluderMask, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                // Hits on this board or on any other RecordBoard are ignored; any other collider
                // on the masked layers hides the faces.
                if (hit.transform.IsChildOf(transform) || hit.transform.GetComponentInParent<RecordBoard>() != null)
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Changes for keys that this board does not show are ignored.
        /// </summary>
        private void OnChanged(string key)
        {
            if (_front == null)
            {
                return;
            }
            if (key == _front.Key || key == _back.Key)
            {
                Refresh();
            }
        }

        private void Refresh()
        {
            if (_front == null)
            {
                return;
            }
            string tierName = RiftLocalization.Get("rift_tier_" + _tierId);
            // Localization returns the key itself when no translation exists, and that result is
            // replaced by the raw tier id.
            if (tierName == "rift_tier_" + _tierId)
            {
                tierName = _tierId;                              // 번역이 없으면 tier id로 대체
            }
            string[] head = RiftLocalization.Get("rift_board_columns").Split('|');
            TierConfig tierDef = Plugin.Tiers?.Find(t => t.TierId == _tierId);
            // The level suffix appears only when the tier exists and its minimum or maximum level
            // is above 0; with both at 0, or with no tier list, it is empty.
            string levelRange = tierDef != null && (tierDef.MinPlayerLevel > 0 || tierDef.MaxPlayerLevel > 0)
                ? " (" + RiftLocalization.Get("rift_board_level_range", tierDef.MinPlayerLevel, tierDef.MaxPlayerLevel) + ")"
                : "";

            RefreshFace(_front, tierName + "\n" + RiftLocalization.Get("rift_board_title_solo") + levelRange, head);
            RefreshFace(_back, tierName + "\n" + RiftLocalization.Get("rift_board_title_duo") + levelRange, head);
        }

        private static void RefreshFace(Face face, string title, string[] head)
        {
            // The duo face skips header 2 (job), so the headers line up with its three columns. A
            // header missing from the split string becomes an empty line.
            int[] headerIndex = face.Duo ? new[] { 0, 1, 3 } : new[] { 0, 1, 2, 3 };
            var cols = new StringBuilder[face.Columns.Length];
            for (int i = 0; i < cols.Length; i++)
            {
                cols[i] = new StringBuilder(headerIndex[i] < head.Length ? head[headerIndex[i]] : "").Append('\n');
            }
            // The time column is the last one: index 3 on the solo face and 2 on the duo face.
            int timeColumn = cols.Length - 1;
            IReadOnlyList<RecordStore.Entry> entries = RecordStore.Get(face.Key);
            // A setting of zero or below still shows one row. With 5 rows and 2 entries, ranks 3
            // to 5 show "-" in every column except rank; entries beyond the row count are not
            // shown.
            int rows = Mathf.Max(1, Plugin.Global.General.RecordBoardRows);

            for (int rank = 0; rank < rows; rank++)
            {
                cols[0].Append(rank + 1).Append('\n');
                if (rank < entries.Count)
                {
                    RecordStore.Entry e = entries[rank];
                    cols[1].Append(e.Name).Append('\n');
                    if (!face.Duo)
                    {
                        string jobId = RiftBoardTexts.JobIdFromName(e.Job);
                        // An empty job shows "-". A job name that maps to an id shows the
                        // localized job name; any other name is shown as it is.
                        cols[2].Append(string.IsNullOrEmpty(e.Job) ? "-" : (jobId.Length > 0 ? RiftBoardTexts.Job(jobId) : e.Job)).Append('\n');
                    }
                    cols[timeColumn].Append(FormatTime(e.Seconds)).Append('\n');
                }
                else
                {
                    for (int c = 1; c < cols.Length; c++)
                    {
                        cols[c].Append("-\n");
                    }
                }
            }

            string footerText = RiftBoardTexts.Get("rb_hint_board_title", RiftBoardSettings.OpenKeyName)
                + "\n" + RiftBoardTexts.Get("rb_hint_board_sub");
            var all = new StringBuilder(title).Append(footerText);
            foreach (StringBuilder c in cols)
            {
                all.Append(c);
            }
            // Asking for all the glyphs before setting the text makes sure they are in the atlas
            // when the meshes are built. This request can itself set off OnFontTextureRebuilt.
            _font?.RequestCharactersInTexture(all.ToString(), FontSize);

            face.Title.text = title;
            face.Footer.text = footerText;
            for (int c = 0; c < cols.Length; c++)
            {
                face.Columns[c].text = cols[c].ToString();
            }
        }

        private static string FormatTime(float seconds)
        {
            // The time is rounded to whole seconds and the minutes are not wrapped: 125.6 becomes
            // "2:06" and 3725 becomes "62:05".
            int total = Mathf.RoundToInt(seconds);
            return string.Format("{0}:{1:00}", total / 60, total % 60);
        }
    }

    /// <summary>
    /// After each bowl's Awake, a board and a guide stone are added for the first enabled tier
    /// whose altar boss prefab name matches. The loop returns after that tier, and any exception is
    /// only logged, so the bowl itself still works.
    /// </summary>
    [HarmonyPatch(typeof(OfferingBowl), "Awake")]
    internal static class OfferingBowl_Awake_RecordBoardPatch
    {
        [HarmonyPostfix]
        private static void Postfix(OfferingBowl __instance)
        {
            try
            {
                if (__instance.m_bossPrefab == null || Plugin.Tiers == null)
                {
                    return;
                }
                foreach (TierConfig t in Plugin.Tiers)
                {
                    if (!t.Enabled || t.Altar == null || t.Altar.BossPrefab != __instance.m_bossPrefab.name)
                    {
                        continue;
                    }
                    RecordBoard.Create(__instance, t.TierId);
                    Arena.RiftGuideStone.CreateAtAltar(__instance, t.TierId);
                    return;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 기록 게시판 생성 실패(제단은 정상 동작): " + e.Message);
            }
        }
    }
}
