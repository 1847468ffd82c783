/*
 * Adds a mouse-wheel scroll bar to the rune text window, but only when a guide stone opened it.
 * The Interact prefix sets Pending for a plain interaction with a RiftGuideStone, and the postfix
 * clears it, so only a ShowText that runs inside that call sees the flag. The ShowText postfix
 * calls Configure, which measures the wrapped text height, moves the text into a masked viewport
 * and builds the bar. Update then turns wheel input into an offset that Apply pushes to the text
 * and the handle. Hide only hides the bar; the next Configure call puts the text back.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Rift;
using Rift.Util;

namespace Rift.Arena
{
    /// <summary>
    /// 공략 비석이 여는 TextViewer 창에 스크롤 막대를 단다.
    ///
    /// 내용이 텍스트 자리보다 길면 Text를 RectMask2D 뷰포트 안으로 옮겨 자연 높이로 펼치고, 마우스 휠로 밀어 올린다.
    /// 막대는 비석이 연 창에만 나타난다.
    /// </summary>
    internal class RiftGuideScrollView : MonoBehaviour
    {
        /// <summary>뷰포트 오브젝트 이름.</summary>
        internal const string ViewportName = "Rift_ScrollViewport";

        /// <summary>막대 폭(px).</summary>
        private const float BarWidth = 6f;

        /// <summary>막대의 뷰포트 가장자리 안쪽 여백(px).</summary>
        private const float BarInset = 4f;

        /// <summary>원래 TMP 텍스트(재사용하므로 원위치로 돌린다).</summary>
        private RectTransform _text;
        /// <summary>
        /// Where the reused text came from and how it was laid out, captured so Restore can put it
        /// back exactly.
        /// </summary>
        private RectTransform _origParent;
        private int _origSibling;
        private Vector2 _origAnchorMin, _origAnchorMax, _origPivot, _origSize, _origPos;
        private Vector3 _origScale;

        /// <summary>막대의 손잡이 RectTransform.</summary>
        private RectTransform _handle;
        private GameObject _track;
        /// <summary>
        /// Scroll range is 0.._maxOffset pixels, _step is pixels per wheel notch, and _offset is
        /// the current push.
        /// </summary>
        private float _maxOffset;
        private float _step;
        private float _offset;

        /// <summary>다음 Show에 스크롤을 다는 플래그 — 공략 비석의 Interact 동안 세워진다.</summary>
        internal static bool Pending;

        /// <summary>
        /// The one viewport that currently holds the text, or null; Configure and Restore keep this
        /// pointing at the live one.
        /// </summary>
        private static RiftGuideScrollView _active;

        /// <summary>ShowText 직후, 내용이 뷰포트보다 길면 스크롤과 막대를 단다(아니면 흘려보낸다).</summary>
        internal static void Configure(TextViewer viewer)
        {
            if (viewer == null || viewer.m_text == null) return;
            if (!Pending)
            {
                // 비석이 아닌 경로로 창이 열렸다 — 옛 스크롤 뷰가 남아 있으면 정리해 본래 창을 되돌린다.
                if (_active != null) _active.Restore();
                return;
            }
            // Restoring first puts the text back in its own rect, so the measurements below use
            // the window's layout and not the stretched scroll layout.
            if (_active != null) _active.Restore();
            TMP_Text t = viewer.m_text;
            RectTransform textRect = t.rectTransform;
            RectTransform baseRect = textRect.parent as RectTransform;
            // A LayoutGroup parent drives its children's rects itself, so the text is left
            // untouched.
            if (baseRect == null || baseRect.GetComponent<LayoutGroup>() != null) return;
            float width = textRect.rect.width - BarWidth - 8f; // 줄바꿈은 줄어든 폭으로
            float visible = textRect.rect.height;
            if (width <= 0f || visible <= 0f) return;
            // Example: a 400x300 text rect wraps at 386 px; if the text needs 900 px, full=900,
            // visible=300 and the scroll range becomes 600.
            float full = t.GetPreferredValues(t.text, width, 0f).y;
            if (full <= visible + 1f) return; // 한 화면에 담기면 스크롤할 것이 없다.
            // 뷰포트 — 텍스트의 원위치·크기를 그대로 받아 마스크를 얹는다.
            GameObject vpObj = new GameObject(ViewportName, typeof(RectTransform), typeof(RectMask2D));
            // The viewport copies the text's anchors, size, position, scale and sibling index, so
            // it takes the same spot and draw order.
            RectTransform vp = vpObj.GetComponent<RectTransform>();
            vp.SetParent(baseRect, false);
            vp.anchorMin = textRect.anchorMin;
            vp.anchorMax = textRect.anchorMax;
            vp.pivot = textRect.pivot;
            vp.sizeDelta = textRect.sizeDelta;
            vp.anchoredPosition = textRect.anchoredPosition;
            vp.localScale = textRect.localScale;
            vp.localRotation = textRect.localRotation;
            vp.SetSiblingIndex(textRect.GetSiblingIndex());
            // The component lives on the viewport, so destroying the viewport in Restore removes
            // the mask, bar and component together.
            RiftGuideScrollView scroll = vpObj.AddComponent<RiftGuideScrollView>();
            scroll._text = textRect;
            scroll._origParent = baseRect;
            scroll._origSibling = textRect.GetSiblingIndex();
            scroll._origAnchorMin = textRect.anchorMin;
            scroll._origAnchorMax = textRect.anchorMax;
            scroll._origPivot = textRect.pivot;
            scroll._origSize = textRect.sizeDelta;
            scroll._origPos = textRect.anchoredPosition;
            scroll._origScale = textRect.localScale;
            // Reparenting without keeping the world pose; the anchors and size are overwritten
            // right after.
            textRect.SetParent(vp, false);
            textRect.localScale = Vector3.one;
            textRect.anchorMin = new Vector2(0f, 1f); // 위앵커로 자연 높이만큼 펼쳐 두고 offsetY로 민다.
            textRect.anchorMax = new Vector2(1f, 1f);
            textRect.pivot = new Vector2(0.5f, 1f);
            // With stretched anchors, a -14 width trims 6+4+4 px, and the -7 x shift takes all of
            // it off the right edge, leaving room for the bar.
            textRect.sizeDelta = new Vector2(-(BarWidth + BarInset + 4f), full);
            textRect.anchoredPosition = new Vector2(-(BarWidth + BarInset + 4f) / 2f, 0f);
            scroll._maxOffset = full - visible;
            // Example: font size 20 gives 50 px per notch; font size 8 would give 20, so the 24 px
            // floor applies.
            scroll._step = Mathf.Max(24f, t.fontSize * 2.5f); // 한 번의 휠 = 약 2.5줄
            scroll.BuildBar(vp, visible, full);
            scroll.Apply();
            _active = scroll;
        }

        /// <summary>창이 닫혔다 — 막대를 숨긴다. 텍스트 원위치는 다음 Configure에서 돌린다.</summary>
        internal static void HideBar()
        {
            // The text stays inside the viewport while it is hidden; only the track (and the
            // handle under it) goes invisible.
            if (_active != null && _active._track != null) _active._track.SetActive(false);
        }

        /// <summary>
        /// The track is stretched down the viewport's right edge, 4 px in, and the handle is pinned
        /// to the track's top; neither image takes raycasts.
        /// </summary>
        private void BuildBar(RectTransform vp, float visibleHeight, float contentHeight)
        {
            GameObject track = new GameObject("Track", typeof(RectTransform), typeof(Image));
            _track = track;
            RectTransform trackRect = track.GetComponent<RectTransform>();
            trackRect.SetParent(vp, false);
            trackRect.anchorMin = new Vector2(1f, 0f);
            trackRect.anchorMax = new Vector2(1f, 1f);
            trackRect.pivot = new Vector2(1f, 0.5f);
            trackRect.sizeDelta = new Vector2(BarWidth, 0f);
            trackRect.anchoredPosition = new Vector2(-BarInset, 0f);
            Image trackImage = track.GetComponent<Image>();
            trackImage.color = new Color(1f, 1f, 1f, 0.12f);
            trackImage.raycastTarget = false;
            GameObject handleObj = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            _handle = handleObj.GetComponent<RectTransform>();
            _handle.SetParent(trackRect, false);
            _handle.anchorMin = new Vector2(0f, 1f);
            _handle.anchorMax = new Vector2(1f, 1f);
            _handle.pivot = new Vector2(0.5f, 1f);
            // The handle's share of the track matches the visible share of the content, e.g.
            // 300*300/900 = 100 px, with at least 24 px.
            float handleHeight = Mathf.Max(24f, visibleHeight * visibleHeight / contentHeight);
            _handle.sizeDelta = new Vector2(0f, handleHeight);
            Image handleImage = handleObj.GetComponent<Image>();
            handleImage.color = new Color(0.91f, 0.78f, 0.5f, 0.85f);
            handleImage.raycastTarget = false;
        }

        private void Update()
        {
            float wheel = Input.mouseScrollDelta.y;
            // Frames with a near-zero wheel delta change nothing.
            if (Mathf.Abs(wheel) < 0.01f) return;
            // Wheel up (positive) lowers the offset back toward the top; e.g. with step 50 one
            // notch down moves from 0 to 50, and the clamp stops at the scroll range.
            _offset = Mathf.Clamp(_offset - wheel * _step, 0f, _maxOffset);
            Apply();
        }

        private void Apply()
        {
            if (_text == null) return;
            Vector2 p = _text.anchoredPosition;
            // The text is anchored at the top, so a positive y moves it up and brings lower lines
            // into the mask.
            _text.anchoredPosition = new Vector2(p.x, _offset); // 위앵커 텍스트를 위로 미는 양.
            if (_handle == null || _maxOffset <= 0f) return;
            RectTransform trackRect = _handle.parent as RectTransform;
            // The handle travels the track height minus its own height; e.g. a 300 px track with a
            // 100 px handle gives 200, and offset 300 of 600 places it 100 px down.
            float track = Mathf.Max(0f, trackRect.rect.height - _handle.sizeDelta.y);
            _handle.anchoredPosition = new Vector2(0f, -track * (_offset / _maxOffset));
        }

        /// <summary>텍스트를 원위치로 돌리고 뷰포트(막대 포함)를 없앤다.</summary>
        private void Restore()
        {
            // The static slot is cleared before anything else, so it never points at a destroyed
            // viewport.
            if (_active == this) _active = null;
            if (_text != null && _origParent != null)
            {
                _text.SetParent(_origParent, false);
                _text.SetSiblingIndex(_origSibling);
                _text.anchorMin = _origAnchorMin;
                _text.anchorMax = _origAnchorMax;
                _text.pivot = _origPivot;
                _text.sizeDelta = _origSize;
                _text.anchoredPosition = _origPos;
                _text.localScale = _origScale;
            }
            // The text has already been moved out, so destroying the viewport does not take the
            // text with it.
            Destroy(gameObject);
        }
    }

    /// <summary>공략 비석을 일반 상호작용으로 읽는 동안만 스크롤 플래그를 세운다.</summary>
    [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
    internal static class RuneStone_Interact_GuideScrollFlag
    {
        [HarmonyPrefix]
        private static void Prefix(RuneStone __instance, bool hold, bool alt)
        {
            // Only a plain interaction (not hold, not alt) on an object with RiftGuideStone among
            // its parents arms the flag; an alt interaction is the repair path.
            RiftGuideScrollView.Pending = !hold && !alt && __instance != null
                && __instance.GetComponentInParent<RiftGuideStone>() != null;
        }

        [HarmonyPostfix]
        private static void Postfix() => RiftGuideScrollView.Pending = false;
    }

    [HarmonyPatch(typeof(TextViewer), "Hide")]
    internal static class TextViewer_Hide_GuideScroll
    {
        [HarmonyPostfix]
        private static void Postfix() => RiftGuideScrollView.HideBar();
    }

    [HarmonyPatch(typeof(TextViewer), "ShowText")]
    internal static class TextViewer_ShowText_GuideScroll
    {
        [HarmonyPostfix]
        private static void Postfix(TextViewer __instance, TextViewer.Style style)
        {
            // Only the Rune style is handled; other viewer styles keep their normal layout.
            if (style != TextViewer.Style.Rune) return;
            // A failure is only logged, so the window still shows the plain text without a bar.
            try
            {
                RiftGuideScrollView.Configure(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 공략 비석 스크롤 설정 실패(안내 창은 그대로 표시): " + e.Message);
            }
        }
    }
}
