/*
 * Turns a rift guide stone's text into a scrollable view and gives guide stones their start,
 * repair and hover behaviour. A RuneStone.Interact prefix sets the static Pending flag only for a
 * plain interaction with a stone under RiftGuideStone, and the postfix clears it. A Normal-style
 * TextViewer.ShowText that runs while the flag is set wraps the text in a masked viewport with a
 * scroll bar; any other Normal-style ShowText undoes the earlier wrap. Only one wrap exists at a
 * time, held in _active. RiftGuideStone builds its text on Start from the tier in its ZDO or from
 * LocalTierId, sends a start request on Shift+F, and places a copy with ZNetView initialisation
 * disabled beside altar bowls.
 */
using System.Text;
using Rift.Gimmick;
using Rift.UI;
using Rift.Util;
using Rift.Wave;
using UnityEngine;

namespace Rift.Arena
{

/// <summary>
/// Lives on the created viewport object. It remembers the text's original parent, sibling index and
/// layout so Restore can put the text back, and it scrolls by moving the text's anchoredPosition.y
/// between 0 and _maxOffset.
/// </summary>
internal class RiftGuideScrollView : MonoBehaviour
{
    internal const string ViewportName = "Rift_ScrollViewport";
    private const float BarWidth = 6f, BarInset = 4f;
    private RectTransform _text, _origParent;
    private int _origSibling;
    private Vector2 _origAnchorMin, _origAnchorMax, _origPivot, _origSize, _origPos;
    private Vector3 _origScale;
    private RectTransform _handle;
    private GameObject _track;
    private float _maxOffset, _step, _offset;
    /// <summary>
    /// Set only by the RuneStone.Interact prefix and cleared in its postfix, so Configure wraps
    /// text only when a guide stone is read.
    /// </summary>
    internal static bool Pending;
    /// <summary>
    /// The viewport currently wrapping the text; Configure restores it before doing anything else,
    /// so wraps never nest.
    /// </summary>
    private static RiftGuideScrollView _active;

    internal static void Configure(TextViewer viewer)
    {
        if (viewer == null || viewer.m_text == null) return;
        // When no guide read is pending, any earlier wrap is undone so other texts show in the
        // viewer's own layout.
        if (!Pending) { if (_active != null) _active.Restore(); return; }
        if (_active != null) _active.Restore();
        TMPro.TMP_Text text = viewer.m_text;
        RectTransform textRt = text.rectTransform;
        if (!(textRt.parent is RectTransform parentRt)) return;
        if (parentRt.GetComponent<UnityEngine.UI.LayoutGroup>() != null) return;

        float visibleH = textRt.rect.height;
        // Width left after the 6-wide bar and 4 units of inset on each side, 14 in all; a 500-wide
        // text area lays out at 486.
        float availW = textRt.rect.width - BarWidth - BarInset * 2f;
        if (availW <= 0f || visibleH <= 0f) return;
        // Height the text needs at that width with unbounded height; content within 1 unit of the
        // visible height gets no scrolling.
        float contentH = text.GetPreferredValues(text.text, availW, 0f).y;
        if (contentH <= visibleH + 1f) return;

        // The viewport copies the text's anchors, size, position, scale, rotation and sibling slot
        // so it occupies the same place, and RectMask2D clips the text to it.
        GameObject vpGo = new GameObject(ViewportName, typeof(RectTransform), typeof(UnityEngine.UI.RectMask2D));
        RectTransform vp = vpGo.GetComponent<RectTransform>();
        vp.SetParent(parentRt, false);
        vp.anchorMin = textRt.anchorMin;
        vp.anchorMax = textRt.anchorMax;
        vp.pivot = textRt.pivot;
        vp.sizeDelta = textRt.sizeDelta;
        vp.anchoredPosition = textRt.anchoredPosition;
        vp.localScale = textRt.localScale;
        vp.localRotation = textRt.localRotation;
        vp.SetSiblingIndex(textRt.GetSiblingIndex());

        RiftGuideScrollView sv = vpGo.AddComponent<RiftGuideScrollView>();
        sv._text = textRt;
        sv._origParent = parentRt;
        // Read after the viewport has taken the text's slot, so this is one past the original
        // index. Restore uses it while the viewport still sits in front, and after Unity's
        // deferred Destroy the text ends up at its first position.
        sv._origSibling = textRt.GetSiblingIndex();
        sv._origAnchorMin = textRt.anchorMin;
        sv._origAnchorMax = textRt.anchorMax;
        sv._origPivot = textRt.pivot;
        sv._origSize = textRt.sizeDelta;
        sv._origPos = textRt.anchoredPosition;
        sv._origScale = textRt.localScale;

        // The reparented text is pinned to the viewport's top edge and stretched across its width
        // minus the 14 bar units, with the full content height. The -7 x shift keeps it centred in
        // the space left of the bar.
        textRt.SetParent(vp, false);
        textRt.localScale = Vector3.one;
        textRt.anchorMin = new Vector2(0f, 1f);
        textRt.anchorMax = new Vector2(1f, 1f);
        textRt.pivot = new Vector2(0.5f, 1f);
        textRt.sizeDelta = new Vector2(-(BarWidth + BarInset * 2f), contentH);
        textRt.anchoredPosition = new Vector2(-(BarWidth + BarInset * 2f) / 2f, 0f);

        // Scroll range; 900 of content with 400 visible gives 500 units. Each wheel notch moves
        // 2.5 font sizes, and at least 24, so a 20-point font steps 50.
        sv._maxOffset = contentH - visibleH;
        sv._step = Mathf.Max(24f, text.fontSize * 2.5f);
        sv.BuildBar(vp, visibleH, contentH);
        sv.Apply();
        _active = sv;
    }

    internal static void HideBar()
    {
        if (_active != null && _active._track != null) _active._track.SetActive(false);
    }

    /// <summary>
    /// Draws a 6-wide translucent track along the viewport's right edge, 4 units in, with a gold
    /// handle hanging from its top. Handle height is visible squared over content, at least 24; 400
    /// visible of 900 gives about 178. Neither image takes raycasts, so the bar only shows the
    /// position.
    /// </summary>
    private void BuildBar(RectTransform vp, float visibleHeight, float contentHeight)
    {
        _track = new GameObject("Track", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        RectTransform track = _track.GetComponent<RectTransform>();
        track.SetParent(vp, false);
        track.anchorMin = new Vector2(1f, 0f);
        track.anchorMax = new Vector2(1f, 1f);
        track.pivot = new Vector2(1f, 0.5f);
        track.sizeDelta = new Vector2(BarWidth, 0f);
        track.anchoredPosition = new Vector2(-BarInset, 0f);
        UnityEngine.UI.Image trackImg = track.GetComponent<UnityEngine.UI.Image>();
        trackImg.color = new Color(1f, 1f, 1f, 0.12f);
        trackImg.raycastTarget = false;

        GameObject handleGo = new GameObject("Handle", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        _handle = handleGo.GetComponent<RectTransform>();
        _handle.SetParent(track, false);
        _handle.anchorMin = new Vector2(0f, 1f);
        _handle.anchorMax = new Vector2(1f, 1f);
        _handle.pivot = new Vector2(0.5f, 1f);
        float handleH = Mathf.Max(24f, visibleHeight * visibleHeight / contentHeight);
        _handle.sizeDelta = new Vector2(0f, handleH);
        UnityEngine.UI.Image handleImg = handleGo.GetComponent<UnityEngine.UI.Image>();
        handleImg.color = new Color(0.91f, 0.78f, 0.5f, 0.85f);
        handleImg.raycastTarget = false;
    }

    private void Update()
    {
        // A positive wheel value lowers the offset, and the clamp keeps it in 0.._maxOffset;
        // offset 30 with one notch up and step 50 lands at 0.
        float wheel = Input.mouseScrollDelta.y;
        if (Mathf.Abs(wheel) < 0.01f) return;
        _offset = Mathf.Clamp(_offset - wheel * _step, 0f, _maxOffset);
        Apply();
    }

    private void Apply()
    {
        if (_text == null) return;
        Vector2 p = _text.anchoredPosition;
        // Raising anchoredPosition.y by the offset slides the top-pivoted text upward inside the
        // mask.
        _text.anchoredPosition = new Vector2(p.x, _offset);
        if (_handle == null || _maxOffset <= 0f || !(_handle.parent is RectTransform track)) return;
        // The handle travels the track height minus its own height in proportion to
        // offset/_maxOffset; track 400, handle 178 and offset 250 of 500 place it 111 down.
        float travel = Mathf.Max(0f, track.rect.height - _handle.sizeDelta.y);
        _handle.anchoredPosition = new Vector2(0f, -travel * (_offset / _maxOffset));
    }

    private void Restore()
    {
        // Clears _active only if it still points here, and puts the text's saved layout back
        // before the viewport object is destroyed with this component.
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
        Destroy(this.gameObject);
    }
}

[HarmonyLib.HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
internal static class RuneStone_Interact_GuideScrollFlag
{
    [HarmonyLib.HarmonyPrefix]
    private static void Prefix(RuneStone __instance, bool hold, bool alt)
    {
        // Only a plain interaction, neither hold nor alt, on a rune stone under a RiftGuideStone
        // marks the next ShowText for scrolling.
        RiftGuideScrollView.Pending = !hold && !alt && __instance != null && __instance.GetComponentInParent<RiftGuideStone>() != null;
    }

    [HarmonyLib.HarmonyPostfix]
    private static void Postfix() => RiftGuideScrollView.Pending = false;
}

[HarmonyLib.HarmonyPatch(typeof(TextViewer), nameof(TextViewer.Hide))]
internal static class TextViewer_Hide_GuideScroll
{
    /// <summary>
    /// Closing the viewer only hides the track; the wrap stays until the next Normal-style ShowText
    /// restores or replaces it.
    /// </summary>
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix() => RiftGuideScrollView.HideBar();
}

[HarmonyLib.HarmonyPatch(typeof(TextViewer), nameof(TextViewer.ShowText))]
internal static class TextViewer_ShowText_GuideScroll
{
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(TextViewer __instance, TextViewer.Style style)
    {
        // Other styles leave any wrap as it is; exceptions from Configure are logged as warnings
        // so ShowText still completes.
        if (style != TextViewer.Style.Normal) return;
        try { RiftGuideScrollView.Configure(__instance); }
        catch (System.Exception ex) { Plugin.Log.LogWarning("[Rift] 공략 비석 스크롤 설정 실패(안내 창은 그대로 표시): " + ex.Message); }
    }
}

/// <summary>
/// Sits on guide-stone objects that have a RuneStone child. Arena stones take Shift+F as a start
/// request. Altar stones, marked by IsAltarStone, are guides that still offer repair.
/// </summary>
internal class RiftGuideStone : MonoBehaviour
{
    /// <summary>
    /// Layers that the placement raycast and the clearance sphere treat as solid.
    /// </summary>
    private static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

    internal const string TierKey = "Rift_TierId";
    internal string LocalTierId = "";
    internal bool IsAltarStone;

    private void Update()
    {
        if (IsAltarStone) return;
        Player p = Player.m_localPlayer;
        if (p == null || !p.TakeInput()) return;
        if (!Input.GetKeyDown(KeyCode.F) || (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift))) return;
        const float StartKeyRange = 6f;
        // Shift+F counts only within 6 units while the player takes input. Nothing is sent when no
        // arena qualifies or its SlotIndex is negative.
        if (Vector3.Distance(p.transform.position, transform.position) > StartKeyRange) return;
        ArenaLifecycleComponent arena = FindArena();
        if (arena == null || arena.SlotIndex < 0) return;
        RiftStartRpc.Send(arena.SlotIndex, p.GetPlayerID());
    }

    /// <summary>
    /// Picks the closest live arena whose floor radius contains the stone horizontally and whose
    /// height differs by at most 10. A stone 8 out beats one 12 out, and one 30 from a radius-25
    /// floor is skipped.
    /// </summary>
    internal ArenaLifecycleComponent FindArena()
    {
        ArenaLifecycleComponent best = null;
        float bestDist = float.MaxValue;
        foreach (ArenaLifecycleComponent arena in ArenaLifecycleComponent.Active)
        {
            if (arena == null || arena.IsDestroyed) continue;
            Vector3 rel = arena.transform.position - transform.position;
            float radial = new Vector2(rel.x, rel.z).magnitude;
            if (radial > arena.FloorRadius || Mathf.Abs(rel.y) > 10f || radial >= bestDist) continue;
            best = arena;
            bestDist = radial;
        }
        return best;
    }

    internal static void CreateAtAltar(OfferingBowl bowl, string tierId)
    {
        // An existing child named Rift_AltarGuideStone means the stone is already placed, so
        // repeated calls add nothing.
        if (bowl.transform.Find("Rift_AltarGuideStone") != null) return;
        GameObject stonePrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Rift_AbandonStone") : null;
        if (stonePrefab == null)
        {
            Plugin.Log.LogWarning("[Rift] 제단 공략 비석 생성 생략: " + "Rift_AbandonStone" + " 프리팹을 찾지 못함(티어=" + tierId + ", ZNetScene=" + (ZNetScene.instance != null) + ")");
            return;
        }

        Vector3 altarPos = bowl.transform.position;
        float altarY = altarPos.y;
        // Fallback spots are 5.5 units to the bowl's left, behind it, then in front of it.
        Vector3[] candidateDirs = { -bowl.transform.right, -bowl.transform.forward, bowl.transform.forward };
        Vector3 spot = altarPos;
        bool found = false;
        // Ledge altars take their spot from AltarSurface, a fixed offset for mistlands and a
        // search at -3.6 for other tiers. The spot is used even when the search fails; ok only
        // affects the log.
        if (Rift.Altar.AltarSurface.UseLedge(altarPos, tierId))
        {
            Vector3 facingDir = Rift.Altar.AltarSurface.FacingDir(bowl.transform);
            bool ok = tierId == "mistlands"
                ? Rift.Altar.AltarSurface.FixedSpot(altarPos, facingDir, Rift.Altar.AltarSurface.MistlandsStoneOffset, out spot)
                : Rift.Altar.AltarSurface.FindSpot(altarPos, facingDir, -3.6f, out spot);
            found = true;
            Plugin.Log.LogWarning("[Rift] 던전 룬석 배치: 티어=" + tierId + " 제단y=" + altarPos.y.ToString("0.##") + " 배치y=" + spot.y.ToString("0.##") + " 난간탐색=" + (ok ? "성공" : "기본자리"));
        }
        // Each fallback spot is set onto the surface and kept if a 0.9-radius sphere 1.4 above it
        // touches nothing solid. The last direction is accepted regardless, so a spot is always
        // chosen.
        for (int i = 0; i < candidateDirs.Length && !found; i++)
        {
            spot = PlaceSurface(altarPos + candidateDirs[i] * 5.5f, altarY);
            found = i == candidateDirs.Length - 1 || !Physics.CheckSphere(spot + Vector3.up * 1.4f, 0.9f, SolidMask);
        }
        float groundY = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(spot) : spot.y;
        Plugin.Log.LogWarning("[Rift] 제단 공략 비석 배치: 티어=" + tierId + " 제단=" + altarPos + " 비석=" + spot + " 지형높이=" + groundY.ToString("0.##") + " 구조물높이차=" + (spot.y - groundY).ToString("0.##"));

        // The stone faces the bowl on the horizontal plane; for mistlands it faces away.
        Vector3 toBowl = bowl.transform.position - spot;
        toBowl.y = 0f;
        // Initialisation is disabled only around this Instantiate and reset in finally, so a
        // throwing Instantiate cannot leave it set for later objects.
        ZNetView.m_forceDisableInit = true;
        GameObject go;
        try
        {
            go = Object.Instantiate(stonePrefab, spot, Quaternion.LookRotation(tierId == "mistlands" ? -toBowl.normalized : toBowl.normalized, Vector3.up));
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        go.name = "Rift_AltarGuideStone";
        // Parented to the bowl with its world position kept, which lets the name check at the top
        // find it later.
        go.transform.SetParent(bowl.transform, true);
        if (tierId == "mistlands") Rift.Altar.AltarSurface.EnsureStanding(spot, go.transform.rotation, bowl.transform);

        var guideStone = go.GetComponent<RiftGuideStone>();
        if (guideStone == null) return;
        guideStone.IsAltarStone = true;
        guideStone.LocalTierId = tierId ?? "";
    }

    /// <summary>
    /// Starts at terrain height, then lifts onto a non-rigidbody hit from a 12-unit downward ray
    /// cast from 2 above the altar, if the hit is above the terrain and no higher than the ray
    /// start. Altar y 30, terrain 25 and a floor hit at 29 give 29.
    /// </summary>
    internal static Vector3 PlaceSurface(Vector3 p, float altarY)
    {
        float groundY = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : p.y;
        p.y = groundY;
        if (Physics.Raycast(new Vector3(p.x, altarY + 2f, p.z), Vector3.down, out var hit, 12f, SolidMask) && !hit.collider.attachedRigidbody && hit.point.y > groundY && hit.point.y <= altarY + 2f) p.y = hit.point.y;
        return p;
    }

    private void Start()
    {
        var stone = GetComponentInChildren<RuneStone>(true);
        if (stone == null) return;
        ZNetView nv = GetComponent<ZNetView>();
        // A valid ZNetView supplies the tier from the ZDO's Rift_TierId; stones without a valid
        // view use LocalTierId.
        string effectiveTier = nv != null && nv.IsValid() ? nv.GetZDO().GetString(TierKey, "") : LocalTierId;
        string tierName = RiftLocalization.Get("rift_tier_" + effectiveTier);
        stone.m_name = RiftGuideTexts.Get("rift_guide_stone_name");
        // Uses the localized tier name unless the tier is empty or the lookup returned its own
        // key, and otherwise repeats the stone name.
        stone.m_topic = effectiveTier.Length > 0 && tierName != "rift_tier_" + effectiveTier ? tierName : RiftGuideTexts.Get("rift_guide_stone_name");
        stone.m_text = BuildText(effectiveTier, IsAltarStone);
        stone.m_randomTexts?.Clear();
    }

    /// <summary>
    /// Joins paragraphs with blank lines: the start hint on arena stones only, any tier guide, the
    /// mistlands extra, the duo section, the board hint, then the repair, stamina, spectate and
    /// abandon guides. DistantFriendship adds the full duo text; without it, a header precedes the
    /// lines for the other enabled modes.
    /// </summary>
    private static string BuildText(string tierId, bool altarStone)
    {
        var sb = new StringBuilder();
        if (!altarStone) sb.Append("[Shift+F] ").Append(RiftGuideTexts.Get("rift_start_hover")).Append("\n\n");
        string tierGuide = RiftGuideTexts.TierKey(tierId);
        if (RiftGuideTexts.Has(tierGuide)) sb.Append(RiftGuideTexts.Get(tierGuide)).Append("\n\n");
        if (tierId == "mistlands") sb.Append(RiftMistTexts.Get("rift_guide_mistlands_p4")).Append("\n\n");
        bool dfOn = DistantFriendshipSettings.Get(tierId).Enabled;
        bool rsOn = RoleSwapSettings.Get(tierId).Enabled;
        bool tsOn = TwinSealsSettings.Get(tierId).Enabled;
        bool erOn = EmberRelaySettings.Get(tierId).Enabled;
        bool cbOn = ChainedBondSettings.Get(tierId).Enabled;
        bool duoAny = dfOn || rsOn || tsOn || erOn || cbOn;
        if (dfOn) sb.Append(RiftGuideTexts.Get("rift_guide_duo"));
        else if (duoAny) sb.Append(RiftGuideTexts.Get("rift_guide_duo_header"));
        if (rsOn) sb.Append("\n").Append(RiftGuideTexts.Get("rift_guide_duo_roleswap"));
        if (tsOn) sb.Append("\n").Append(RiftGuideTexts.Get("rift_guide_duo_twinseals"));
        if (erOn) sb.Append("\n").Append(RiftGuideTexts.Get("rift_guide_duo_ember"));
        if (cbOn) sb.Append("\n").Append(RiftGuideTexts.Get("rift_guide_duo_chain"));
        if (duoAny) sb.Append("\n\n");
        sb.Append(RiftBoardTexts.Get("rb_hint_stone", RiftBoardSettings.OpenKeyName)).Append("\n\n");
        sb.Append(RiftGuideTexts.Get("rift_guide_repair"));
        sb.Append("\n\n").Append(RiftGuideTexts.Get("rift_guide_stamina"));
        sb.Append("\n\n").Append(RiftGuideTexts.Get("rift_guide_spectate"));
        sb.Append("\n\n").Append(RiftLocalization.Get("rift_abandon_guide"));
        return sb.ToString();
    }

    /// <summary>
    /// Sets every durability item below its maximum to full, then reports on the centre HUD whether
    /// anything was repaired.
    /// </summary>
    private static void RepairAll(Player player)
    {
        int repaired = 0;
        var inventory = player.GetInventory();
        foreach (var item in inventory.GetAllItems())
        {
            if (!item.m_shared.m_useDurability) continue;
            float max = item.GetMaxDurability();
            if (item.m_durability >= max) continue;
            item.m_durability = max;
            repaired++;
        }
        player.Message(MessageHud.MessageType.Center, RiftGuideTexts.Get(repaired > 0 ? "rift_guide_repair_done" : "rift_guide_repair_none"));
    }

    [HarmonyLib.HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
    private static class RuneStone_Interact_RepairPatch
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(RuneStone __instance, Humanoid character, bool hold, bool alt)
        {
            // Only an alt, non-hold interaction by the local player on a guide stone repairs;
            // returning false skips the normal reading.
            if (!alt || hold || !(character is Player p) || p != Player.m_localPlayer) return true;
            if (__instance.GetComponentInParent<RiftGuideStone>() == null) return true;
            RepairAll(p);
            return false;
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(RuneStone), nameof(RuneStone.GetHoverText))]
internal static class RuneStone_GetHoverText_RepairPatch
{
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(RuneStone __instance, ref string __result)
    {
        // Hover lines list the extra keys; Shift+F appears only on arena stones.
        var guide = __instance.GetComponentInParent<RiftGuideStone>();
        if (guide == null) return;
        if (!guide.IsAltarStone) __result += "\n[<color=yellow><b>Shift+F</b></color>] " + RiftGuideTexts.Get("rift_start_hover");
        __result += "\n[<color=yellow><b>Shift+E</b></color>] " + RiftGuideTexts.Get("rift_guide_repair_hover");
        __result += "\n[<color=yellow><b>Alt+X</b></color>] " + RiftGuideTexts.Get("rift_guide_abandon_hover");
        __result += "\n" + RiftGuideTexts.Get("rift_guide_spectate_hover");
    }
}
}
