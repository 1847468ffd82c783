/*
 * A per-client toggle, bound once into the BepInEx config, turns the lives display on or off.
 * LivesHud is one persistent MonoBehaviour made by Create. It polls on unscaled time, decides
 * visibility from the local player, the toggle, spectating and arena membership, builds its
 * overlay canvas lazily the first time it is shown, and redraws only when the remaining or maximum
 * lives change. Hearts are either a row of sprite images or a text line, and only one of the two
 * is active.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Rift.Session;
using UnityEngine;
using UnityEngine.UI;

namespace Rift.UI
{
    /// <summary>목숨 HUD 설정(클라이언트별, 서버 동기화 안 함).</summary>
    internal static class LivesHudSettings
    {
        /// <summary>
        /// Null until Bind runs; Update treats null as enabled, so the HUD shows even before the
        /// config is bound.
        /// </summary>
        internal static ConfigEntry<bool> Enabled { get; private set; }

        internal static void Bind(ConfigFile config, string section)
        {
            Enabled = config.Bind(section, "livesHud", true,
                new ConfigDescription(
                    "EN: Show your remaining lives at the top of the screen while inside a Rift. Per-client setting, not synced from the server. / " +
                    "KO: 균열 안에서 남은 목숨을 화면 위쪽에 표시. 각 클라이언트 설정이며 서버에서 동기화하지 않습니다."));
        }
    }

    /// <summary>
    /// 균열 안에서 남은 목숨(최대 목숨 - 사망 수)을 화면 위쪽 가운데에 하트로 보여 준다.
    /// 하트는 번들 "riftlives"의 스프라이트 Lives_Heart / Lives_HeartEmpty, 번들이 없으면 글자 하트.
    /// 관전 중이거나 균열 밖이면 숨긴다.
    /// </summary>
    internal class LivesHud : MonoBehaviour
    {
        /// <summary>
        /// Four checks per second on unscaled time, so pausing or a changed time scale does not
        /// stop updates.
        /// </summary>
        private const float RefreshInterval = 0.25f;
        private const float HeartSize = 36f;
        private const float HeartGap = 6f;
        private const float TopOffset = 110f;

        private static LivesHud _instance;

        private GameObject _canvasGo;
        private RectTransform _row;
        private Text _text;
        private readonly List<Image> _hearts = new List<Image>();
        private Sprite _full, _empty;
        private bool _spritesTried;
        private float _nextRefresh;
        /// <summary>
        /// The -1 values force the first Apply. Setting _shownMax back to -1 when hidden forces a
        /// redraw the next time the HUD is shown, even if the counts did not change.
        /// </summary>
        private int _shownLeft = -1, _shownMax = -1;

        /// <summary>One host object that survives scene loads; later calls do nothing.</summary>
        internal static void Create()
        {
            if (_instance != null) return;
            var go = new GameObject("RiftLivesHud");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<LivesHud>();
        }

        private void Update()
        {
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + RefreshInterval;

            Player player = Player.m_localPlayer;
            bool show = player != null
                && (LivesHudSettings.Enabled == null || LivesHudSettings.Enabled.Value)
                && !SpectateController.IsSpectating
                && ArenaDeathState.IsInArena(player.GetPlayerID());
            if (!show)
            {
                // Hiding keeps the canvas and hearts for reuse instead of destroying them.
                if (_canvasGo != null) _canvasGo.SetActive(false);
                _shownMax = -1;
                return;
            }

            long id = player.GetPlayerID();
            int max = ArenaDeathState.MaxDeathsFor(id);
            ArenaDeathState.TryGetDeathCount(id, out int deaths);
            // Deaths beyond the maximum clamp to zero hearts, e.g. max 3 with 5 deaths gives 0
            // rather than -2.
            int left = Mathf.Clamp(max - deaths, 0, max);
            // Runs on every visible refresh, but it returns at once after the canvas exists.
            Build();
            _canvasGo.SetActive(true);
            if (left == _shownLeft && max == _shownMax) return;
            _shownLeft = left;
            _shownMax = max;
            Apply(left, max);
        }

        /// <summary>
        /// The heart row and the text fallback share the same top-centre anchor, TopOffset units
        /// down, on an overlay canvas scaled from a 1920x1080 reference with width and height
        /// weighted equally.
        /// </summary>
        private void Build()
        {
            if (_canvasGo != null) return;
            _canvasGo = new GameObject("RiftLivesCanvas");
            _canvasGo.transform.SetParent(transform, false);
            var canvas = _canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 190;
            var scaler = _canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            var rowGo = new GameObject("Hearts", typeof(RectTransform));
            rowGo.transform.SetParent(_canvasGo.transform, false);
            _row = (RectTransform)rowGo.transform;
            _row.anchorMin = _row.anchorMax = new Vector2(0.5f, 1f);
            _row.pivot = new Vector2(0.5f, 1f);
            _row.anchoredPosition = new Vector2(0f, -TopOffset);

            var textGo = new GameObject("LivesText", typeof(RectTransform));
            textGo.transform.SetParent(_canvasGo.transform, false);
            _text = textGo.AddComponent<Text>();
            _text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            _text.fontSize = 30;
            _text.alignment = TextAnchor.MiddleCenter;
            _text.color = new Color(1f, 0.35f, 0.35f, 1f);
            _text.raycastTarget = false;
            _text.horizontalOverflow = HorizontalWrapMode.Overflow;
            textGo.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.9f);
            RectTransform rt = _text.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // 800 units wide and one heart tall; overflow lets a long text line run past that
            // width instead of wrapping.
            rt.sizeDelta = new Vector2(800f, HeartSize);
            rt.anchoredPosition = new Vector2(0f, -TopOffset);
        }

        private void Apply(int left, int max)
        {
            // Sprites are looked up once; if either is missing, this instance keeps using the text
            // fallback.
            if (!_spritesTried)
            {
                _spritesTried = true;
                _full = RiftLivesBundle.GetSprite("Lives_Heart");
                _empty = RiftLivesBundle.GetSprite("Lives_HeartEmpty");
            }

            // Without both sprites the hearts are drawn as text, e.g. 3 of 5 left gives "♥♥♥♡♡  3/5".
            bool useSprites = _full != null && _empty != null;
            _text.gameObject.SetActive(!useSprites);
            _row.gameObject.SetActive(useSprites);
            if (!useSprites)
            {
                _text.text = new string('♥', left) + new string('♡', max - left) + "  " + left + "/" + max;
                return;
            }

            while (_hearts.Count < max) _hearts.Add(MakeHeart(_hearts.Count));
            // Total row width for centring, e.g. max 3 gives 3*36 + 2*6 = 120, so heart centres
            // fall at -42, 0 and 42.
            float width = max * HeartSize + (max - 1) * HeartGap;
            for (int i = 0; i < _hearts.Count; i++)
            {
                Image heart = _hearts[i];
                // Hearts are only ever added, so when max shrinks the extra images are hidden, not
                // destroyed.
                heart.gameObject.SetActive(i < max);
                if (i >= max) continue;
                heart.sprite = i < left ? _full : _empty;
                heart.rectTransform.anchoredPosition = new Vector2(-width / 2f + HeartSize / 2f + i * (HeartSize + HeartGap), 0f);
            }
        }

        /// <summary>
        /// Each heart hangs from the row's top centre; Apply sets its x position, and
        /// preserveAspect keeps the sprite's proportions inside the square.
        /// </summary>
        private Image MakeHeart(int index)
        {
            var go = new GameObject("Heart_" + index, typeof(RectTransform));
            go.transform.SetParent(_row, false);
            var img = go.AddComponent<Image>();
            img.raycastTarget = false;
            img.preserveAspect = true;
            RectTransform rt = img.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(HeartSize, HeartSize);
            return img;
        }
    }
}
