/*
 * Shows warning text in two lines on a lazily built overlay canvas: one fixed near the top center,
 * and one pinned above a world target. Show and ShowHead go through Put, which decides whether to
 * start, merge, extend, queue or replace a message. Update then ticks each line's fade, pops
 * queued messages once they are due, and follows the head target. Timing uses unscaled time, so
 * pausing or slowing the game does not freeze the fades. The single instance and its canvas are
 * created on first use and survive scene loads.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Rift.VFX
{
    // 화면 중앙 경고 배너.
    // 굵은 글씨+검은 외곽선의 중앙 줄과, 대상 머리 위를 WorldToScreenPoint로 따라가는 줄을 페이드 인/아웃으로 표시한다.
    // 짧은 간격의 메시지는 한 줄에 합치고, 표시 중인 메시지가 최소 표시 시간을 못 채웠으면 대기열에 넣는다.
    // 기준 해상도 1920×1080, 가로·세로 절반씩 맞춤.
    internal sealed class RiftCenterBanner : MonoBehaviour
    {
        /// <summary>
        /// The fade-in time, given in unscaled seconds.
        /// </summary>
        internal const float FadeIn = 0.5f;
        internal const float FadeOut = 0.7f;
        internal const float DefaultHold = 5f;
        /// <summary>
        /// A non-urgent message that arrives before the current one has shown for this long is
        /// queued rather than replacing it.
        /// </summary>
        internal const float MinVisible = 3f;
        /// <summary>
        /// Non-urgent messages that arrive within this many seconds of the current one's start are
        /// appended to it as a new line. This is also the minimum hold time.
        /// </summary>
        internal const float MergeWindow = 0.5f;
        /// <summary>
        /// When the queue is full, the oldest pending message is dropped to make room for the
        /// newest.
        /// </summary>
        private const int QueueCap = 3;

        private sealed class Line
        {
            internal Text Text;
            internal bool Active;
            internal float Start;
            internal float HoldUntil;
            internal readonly Queue<KeyValuePair<string, float>> Pending = new Queue<KeyValuePair<string, float>>();

            internal float Alpha(float now)
            {
                // Alpha ramps up over FadeIn from Start, stays at 1 until HoldUntil, then ramps
                // down over FadeOut. Example: with Start 0 and HoldUntil 5.5, at 6 it gives 1 × (1
                // − 0.5/0.7) ≈ 0.29.
                if (!Active)
                {
                    return 0f;
                }

                float a = Mathf.Clamp01((now - Start) / FadeIn);
                if (now > HoldUntil)
                {
                    a *= 1f - Mathf.Clamp01((now - HoldUntil) / FadeOut);
                }

                return a;
            }
        }

        private static RiftCenterBanner _instance;
        private readonly Line _center = new Line();
        private readonly Line _head = new Line();
        private GameObject _canvasGo;
        private RectTransform _canvasRect;
        private Font _font;
        /// <summary>
        /// Set by each ShowHead call. The most recent target replaces any earlier one.
        /// </summary>
        private Transform _headTarget;
        private Vector3 _headOffset;

        internal static void Show(string text, float hold = DefaultHold, bool urgent = false)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            RiftCenterBanner self = Instance();
            self.Put(self._center, text, hold, urgent);
        }

        internal static void ShowHead(Transform target, Vector3 offset, string text, float hold = DefaultHold)
        {
            if (string.IsNullOrEmpty(text) || target == null)
            {
                return;
            }

            RiftCenterBanner self = Instance();
            self._headTarget = target;
            self._headOffset = offset;
            // Head messages are always treated as urgent, so they never merge or queue. They only
            // extend identical text or replace the current message.
            self.Put(self._head, text, hold, true);
        }

        private static RiftCenterBanner Instance()
        {
            if (_instance != null)
            {
                return _instance;
            }

            GameObject go = new GameObject("RiftCenterBanner");
            // The banner object is kept across scene loads. OnDestroy clears the static so a later
            // call builds a new one.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<RiftCenterBanner>();
            return _instance;
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private void Put(Line line, string text, float hold, bool urgent)
        {
            if (_canvasGo == null)
            {
                // The canvas and both text objects are built lazily, on the first message.
                Build();
            }

            float now = Time.unscaledTime;
            // Holds shorter than MergeWindow are raised to 0.5 s.
            hold = Mathf.Max(MergeWindow, hold);
            if (!line.Active)
            {
                Begin(line, text, hold, now, 0f);
                return;
            }

            float age = now - line.Start;
            // Merge case: the message is not urgent, arrives within 0.5 s of the current start,
            // the line is still holding, and the text differs. The new text is added on a new
            // line, and the hold is extended to cover it.
            if (!urgent && age <= MergeWindow && now <= line.HoldUntil && line.Text.text != text)
            {
                line.Text.text = line.Text.text + "\n" + text;
                line.HoldUntil = Mathf.Max(line.HoldUntil, now + hold);
            }
            else if (line.Text.text == text && now <= line.HoldUntil)
            {
                line.HoldUntil = Mathf.Max(line.HoldUntil, now + hold);
            }
            else if (!urgent && age < MinVisible && now <= line.HoldUntil)
            {
                if (line.Pending.Count >= QueueCap)
                {
                    line.Pending.Dequeue();
                }

                line.Pending.Enqueue(new KeyValuePair<string, float>(text, hold));
            }
            else
            {
                // The line restarts from its current alpha, so a visible message is swapped
                // without a flash back to 0.
                Begin(line, text, hold, now, line.Alpha(now));
            }
        }

        private static void Begin(Line line, string text, float hold, float now, float currentAlpha)
        {
            line.Text.text = text;
            line.Active = true;
            // Start is moved back so that Alpha returns the current opacity right away. Example:
            // an alpha of 0.6 gives Start = now − 0.3, so (now − Start)/0.5 = 0.6 and the fade-in
            // continues from there.
            line.Start = now - FadeIn * Mathf.Clamp01(currentAlpha);
            line.HoldUntil = line.Start + FadeIn + hold;
            line.Text.gameObject.SetActive(true);
        }

        private void Update()
        {
            float now = Time.unscaledTime;
            Tick(_center, now);
            Tick(_head, now);
            if (_head.Active)
            {
                PlaceHead();
            }

            // The canvas is switched off only when both lines have finished. Tick switches it back
            // on when a line is active.
            if (!_center.Active && !_head.Active && _canvasGo != null)
            {
                _canvasGo.SetActive(false);
            }
        }

        private void Tick(Line line, float now)
        {
            if (!line.Active)
            {
                return;
            }

            // A queued message waits until the current one has shown for MinVisible since Start.
            // Because Begin moves Start back, that wait can be shorter than 3 s of actual display.
            if (line.Pending.Count > 0 && now - line.Start >= MinVisible)
            {
                KeyValuePair<string, float> next = line.Pending.Dequeue();
                Begin(line, next.Key, next.Value, now, line.Alpha(now));
            }

            // Once the fade-out has finished, the line is hidden, and any messages still queued
            // are discarded.
            if (now > line.HoldUntil + FadeOut)
            {
                line.Active = false;
                line.Pending.Clear();
                line.Text.gameObject.SetActive(false);
                return;
            }

            Color c = line.Text.color;
            c.a = line.Alpha(now);
            line.Text.color = c;
            if (!_canvasGo.activeSelf)
            {
                _canvasGo.SetActive(true);
            }
        }

        private void PlaceHead()
        {
            Camera cam = Camera.main;
            if (_headTarget == null || cam == null)
            {
                _head.Text.gameObject.SetActive(false);
                return;
            }

            Vector3 sp = cam.WorldToScreenPoint(_headTarget.position + _headOffset);
            // A negative z means the point is behind the camera, so the label is hidden rather
            // than drawn at a mirrored position.
            if (sp.z < 0f)
            {
                _head.Text.gameObject.SetActive(false);
                return;
            }

            _head.Text.gameObject.SetActive(true);
            Vector2 local;
            // The camera argument is null because the canvas is a screen-space overlay.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRect, sp, null, out local))
            {
                ((RectTransform)_head.Text.transform).anchoredPosition = local;
            }
        }

        private void Build()
        {
            _canvasGo = new GameObject("RiftCenterBannerCanvas");
            _canvasGo.transform.SetParent(transform, false);

            Canvas canvas = _canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // This sorting order keeps the banner canvas above overlay canvases that have lower
            // orders.
            canvas.sortingOrder = 192;

            CanvasScaler scaler = _canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // At 0.5 the scale blends evenly between matching the width and matching the height of
            // the 1920×1080 reference.
            scaler.matchWidthOrHeight = 0.5f;

            _canvasRect = (RectTransform)_canvasGo.transform;
            _center.Text = NewText("Center", 36, new Vector2(0.5f, 0.72f), new Vector2(1500f, 220f));
            // The head text starts at the canvas center. PlaceHead moves it each frame while it is
            // active.
            _head.Text = NewText("Head", 26, new Vector2(0.5f, 0.5f), new Vector2(900f, 120f));
        }

        private Text NewText(string name, int size, Vector2 anchor, Vector2 sizeDelta)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_canvasGo.transform, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = sizeDelta;
            rt.anchoredPosition = Vector2.zero;

            Text t = go.AddComponent<Text>();
            t.font = GetFont();
            t.fontSize = size;
            t.fontStyle = FontStyle.Bold;
            t.alignment = TextAnchor.MiddleCenter;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // Starts fully transparent. Tick sets the alpha each frame from Line.Alpha.
            t.color = new Color(1f, 0.93f, 0.7f, 0f);
            t.raycastTarget = false;
            Outline outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outline.effectDistance = new Vector2(2f, -2f);
            // Starts inactive. Begin turns it on when a message arrives.
            go.SetActive(false);
            return t;
        }

        // OS의 Arial 동적 폰트를 쓰고, 없으면 내장 Arial.ttf로 대체한다.
        private Font GetFont()
        {
            // The font is created once and then reused by both text lines.
            if (_font != null)
            {
                return _font;
            }

            _font = Font.CreateDynamicFontFromOSFont("Arial", 40);

            if (_font == null)
            {
                try
                {
                    _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                }
                catch (System.Exception)
                {
                    // 내장 폰트도 없으면 폰트 없이 둔다
                }
            }

            return _font;
        }
    }
}
