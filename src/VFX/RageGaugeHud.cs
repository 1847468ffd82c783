/*
 * Shows a boss rage countdown panel at the top of the screen. The static Show creates one
 * persistent host on first use and restarts it, and Hide switches it off. While visible, Update
 * polls the boss's networked state every 0.1 s of unscaled time for the gauge fraction and end
 * time, and passes them to the audio side. Between polls the drawn fill eases toward the latest
 * value. The UI is built on the first Begin and reused by later phases, and Poll closes the panel
 * once the boss or its state is gone.
 */
using System;
using Rift.Audio;
using Rift.Boss;
using Rift.Config;
using Rift.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Rift.VFX
{
    /// <summary>
    /// The Yagluth rage countdown gauge, shown on every client while the
    /// phase runs. It reads the boss's synced ZDO state locally
    /// (Rift_RageEndTime / Rift_RageGauge), so every player sees the gauge
    /// climb without any extra messaging. The gauge fills orange -> red and
    /// the time flashes red in the last seconds of the countdown.
    /// </summary>
    internal sealed class RageGaugeHud : MonoBehaviour
    {
        /// <summary>
        /// Unscaled seconds between reads of networked state; smoothing and redrawing still run
        /// every frame.
        /// </summary>
        private const float PollInterval = 0.1f;
        private const float BarWidth = 560f;
        private const float BarHeight = 26f;

        /// <summary>
        /// Cleared in OnDestroy so the next Show creates a fresh host instead of using a destroyed
        /// one.
        /// </summary>
        private static RageGaugeHud _instance;

        private GameObject _canvasGo;
        private RectTransform _fill;
        private Image _fillImage;
        private Text _title;
        private Text _time;
        private Text _percent;
        private Font _font;

        private BossPhaseController _owner;
        private bool _visible;
        private float _total = 120f;
        private float _warnLast = 10f;
        /// <summary>
        /// Unscaled time the current display began; Poll waits two seconds from here before giving
        /// up on missing countdown state.
        /// </summary>
        private float _shownAt;
        private float _nextPoll;
        private float _shown;      // displayed (smoothed) gauge value
        private float _target;     // target gauge value
        private float _remaining;  // seconds left on the countdown

        internal static void Show(BossPhaseController owner, float limitSeconds)
        {
            if (_instance == null)
            {
                GameObject go = new GameObject("RiftRageGaugeHud");
                // Keeps the host and its canvas across scene loads, so later phases reuse them
                // instead of rebuilding.
                UnityEngine.Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<RageGaugeHud>();
            }
            // Calling Show while already visible restarts with the new owner and limit and resets
            // the gauge to zero.
            _instance.Begin(owner, limitSeconds);
        }

        internal static void Hide()
        {
            if (_instance != null) _instance.End();
        }

        private void Begin(BossPhaseController owner, float limitSeconds)
        {
            _owner = owner;
            // Held at one second or more so the remaining-time clamp in Poll always has a positive
            // range.
            _total = Mathf.Max(1f, limitSeconds);
            // The warning window comes from the phase parameters and falls back to 10 seconds when
            // the key is absent.
            _warnLast = (float)RiftJson.GetNum(owner.PhaseParams("rage_volcano"), "warnLastSeconds", 10);
            _shown = _target = 0f;
            _remaining = _total;
            YagluthAudio.ResetRageGauge();
            _shownAt = Time.unscaledTime;
            // Build must run before the title is set, because it creates _title.
            if (_canvasGo == null) Build();
            _title.text = RiftYagluthTexts.Get("rift_yag_hud_title");
            _canvasGo.SetActive(true);
            _visible = true;
            // Draws the empty bar and the full time at once, so the previous phase's fill is not
            // shown for a frame.
            Refresh(0f);
        }

        private void End()
        {
            // Hides the canvas without destroying it, so Build is skipped next time.
            _visible = false;
            _owner = null;
            if (_canvasGo != null) _canvasGo.SetActive(false);
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        private void Update()
        {
            if (!_visible) return;
            if (Time.unscaledTime >= _nextPoll)
            {
                _nextPoll = Time.unscaledTime + PollInterval;
                Poll();
                // If Poll called End, _visible is now false, and returning skips drawing a hidden
                // panel.
                if (!_visible) return; // Poll closed the gauge (boss gone)
            }
            // smooth the gauge fill toward the latest synced target
            _shown = Mathf.MoveTowards(_shown, _target, Time.unscaledDeltaTime * 1.5f);
            // At 1.5 per second the fill crosses the whole bar in about two thirds of a second, so
            // jumps in the synced value are eased rather than snapped.
            Refresh(_shown);
        }

        /// <summary>Reads the boss's synced ZDO state; closes the gauge once the
        /// boss is gone or dead, or after a grace period without state.</summary>
        private void Poll()
        {
            Character boss = _owner != null ? _owner.Boss : null;
            ZNetView view = boss != null ? boss.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // A missing local player counts the same as a dead boss and closes the gauge.
            bool alive = zdo != null && !boss.IsDead() && Player.m_localPlayer != null;
            if (!alive)
            {
                End();
                return;
            }
            // The end time is read in network-clock seconds, and zero means no countdown has been
            // written yet.
            double end = zdo.GetFloat("Rift_RageEndTime", 0f);
            if (end <= 0f)
            {
                // no countdown state (yet): keep the gauge up for a moment
                // in case the first tick hasn't landed
                if (Time.unscaledTime - _shownAt > 2f) End();
                return;
            }
            _target = Mathf.Clamp01(zdo.GetFloat("Rift_RageGauge", 0f));
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
            // For example, end 150, now 100 and total 120 give 50 seconds. With no ZNet instance,
            // now is 0, so remaining clamps to _total.
            _remaining = Mathf.Clamp((float)(end - now), 0f, _total);
            // Audio gets every polled value, ten times a second, not only changes.
            YagluthAudio.OnRageGauge(_target, _remaining, _warnLast);
        }

        private void Refresh(float gauge)
        {
            if (_fill == null) return;
            // The fill's right anchor sets its width as a fraction of the bar, with no padding
            // because Build zeroed its offsets.
            _fill.anchorMax = new Vector2(Mathf.Clamp01(gauge), 1f);
            _fillImage.color = Color.Lerp(new Color(1f, 0.6f, 0.1f, 0.95f),
                new Color(1f, 0.15f, 0.05f, 0.95f), gauge);
            _percent.text = Mathf.RoundToInt(gauge * 100f) + "%";
            // Rounds up, so 75.2 seconds shows as 76, which is "1:16", and 0.3 seconds still shows
            // "0:01".
            int seconds = Mathf.CeilToInt(_remaining);
            _time.text = (seconds / 60) + ":" + (seconds % 60).ToString("00");
            bool warn = _remaining <= _warnLast;
            // Repeat(t*3, 1) is below 0.5 for half of each third of a second, so the time blinks
            // red three times per second during the warning window.
            _time.color = warn && Mathf.Repeat(Time.unscaledTime * 3f, 1f) < 0.5f
                ? new Color(1f, 0.25f, 0.2f, 1f)
                : Color.white;
        }

        private void Build()
        {
            _canvasGo = new GameObject("RiftRageGaugeCanvas");
            _canvasGo.transform.SetParent(transform, false);
            Canvas canvas = _canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 191;
            CanvasScaler scaler = _canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A 0.5 match blends width and height scaling against the 1920x1080 reference.
            scaler.matchWidthOrHeight = 0.5f;

            RectTransform panel = NewRect("Panel", _canvasGo.transform);
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 1f);
            panel.pivot = new Vector2(0.5f, 1f);
            // The panel hangs from the top centre, 170 reference pixels down.
            panel.anchoredPosition = new Vector2(0f, -170f);
            panel.sizeDelta = new Vector2(600f, 92f);
            NewImage(panel, new Color(0f, 0f, 0f, 0.5f));

            // The title takes the left 70% and the time the right 30% of a 30-pixel row, 4 pixels
            // below the panel top, with 20-pixel side margins.
            _title = NewText("Title", panel, 26, TextAnchor.MiddleLeft,
                new Vector2(0f, 1f), new Vector2(0.7f, 1f),
                new Vector2(20f, -34f), new Vector2(0f, -4f));
            _time = NewText("Time", panel, 28, TextAnchor.MiddleRight,
                new Vector2(0.7f, 1f), new Vector2(1f, 1f),
                new Vector2(0f, -34f), new Vector2(-20f, -4f));

            RectTransform bar = NewRect("Bar", panel);
            bar.anchorMin = bar.anchorMax = new Vector2(0.5f, 0f);
            bar.pivot = new Vector2(0.5f, 0f);
            bar.anchoredPosition = new Vector2(0f, 12f);
            bar.sizeDelta = new Vector2(BarWidth, BarHeight);
            NewImage(bar, new Color(0.15f, 0.05f, 0.03f, 0.9f));

            _fill = NewRect("Fill", bar);
            _fill.anchorMin = Vector2.zero;
            // Starts at zero width; Refresh widens it.
            _fill.anchorMax = new Vector2(0f, 1f);
            _fill.offsetMin = _fill.offsetMax = Vector2.zero;
            _fillImage = NewImage(_fill, new Color(1f, 0.6f, 0.1f, 0.95f));

            // Spans the whole bar and draws over the fill because it is created after it.
            _percent = NewText("Percent", bar, 20, TextAnchor.MiddleCenter,
                Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        private static Image NewImage(RectTransform rt, Color color)
        {
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            // With raycasts off, the overlay does not block clicks meant for the game UI.
            img.raycastTarget = false;
            return img;
        }

        private Text NewText(string name, RectTransform parent, int size,
            TextAnchor anchor, Vector2 aMin, Vector2 aMax, Vector2 offMin, Vector2 offMax)
        {
            RectTransform rt = NewRect(name, parent);
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            rt.offsetMin = offMin;
            rt.offsetMax = offMax;
            Text t = rt.gameObject.AddComponent<Text>();
            t.font = GetFont();
            t.fontSize = size;
            t.alignment = anchor;
            // Overflow keeps text from being clipped by its rect.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.color = Color.white;
            t.raycastTarget = false;
            return t;
        }

        private Font GetFont()
        {
            if (_font != null) return _font;
            // Tries an OS Arial font first, then Unity's built-in one, ignoring errors. The result
            // may stay null and is cached.
            _font = Font.CreateDynamicFontFromOSFont("Arial", 40);
            if (_font == null)
            {
                try { _font = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch (Exception) { }
            }
            return _font;
        }
    }
}
