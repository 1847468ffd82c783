/*
 * Drives the boss's ground-mark effects for event types 20 to 23: it places a disc that fills on a
 * local timer, slides it to new spots, swaps it for a blast, or clears every mark. Marks are kept
 * per owner and keyed by id in States. Create registers a Mark and starts Drive on the owner.
 * Drive reads the From, To and T0 fields that Move rewrites, and it runs until the mark's root is
 * gone. Remove and ClearAll drop entries and hand their roots to the fade helpers.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Audio;
using Rift.Boss;
using UnityEngine;

namespace Rift.VFX {
internal static class RaidBrandVFX {
    /// <summary>
    /// Every mark fills over this many seconds, because the event's f carries a radius and not a
    /// duration.
    /// </summary>
    private const float DefaultCountdown = 8f;
    private const float DefaultRadius = 6f;
    /// <summary>
    /// Each move slides over this time. For example, 0.1 s after a move k is 0.4, so the mark sits
    /// 40% of the way from From to To.
    /// </summary>
    private const float UpdateInterval = 0.25f;
    private const float BlastBaseRadius = 6f;
    private const float BlastLife = 2.5f;
    private const float EndFade = 0.4f;

    /// <summary>
    /// For each owner, maps an event id to its live mark. The inner dictionary is fetched or
    /// created through StateFor.
    /// </summary>
    private static readonly Dictionary<BossPhaseController, Dictionary<int, Mark>> States =
        new Dictionary<BossPhaseController, Dictionary<int, Mark>>();

    // ---- 디스패처 (Type 20~23) ----

    internal static GameObject Event(BossPhaseController owner, int id, int type,
        Vector3 pos, float f) {
        if (owner == null) return null;
        Dictionary<int, Mark> marks = RaidVfxUtil.StateFor(States, owner);
        switch (type) {
            case 20: {
                Vector3 g = RaidVfxUtil.Ground(pos);
                RaidAudio.PlayOnce("raid_brand_mark", g, 0.3f);
                // A zero or negative f falls back to the 6 m radius.
                return Create(owner, marks, id, g, f > 0f ? f : DefaultRadius);
            }
            case 21:
                return Move(owner, marks, id, pos, f);
            case 22: {
                Vector3 g = RaidVfxUtil.Ground(pos);
                RaidAudio.PlayOnce("raid_brand_blast", g, 0.3f);
                return Blast(owner, marks, id, g, f > 0f ? f : DefaultRadius);
            }
            case 23:
                RaidGimmickVFX.StopCountdown();
                // A negative f clears at once; any other value fades over EndFade.
                ClearAll(owner, marks, f < 0f);
                return null;
            default:
                return null;
        }
    }

    // ---- 동작 ----

    private static GameObject Create(BossPhaseController owner, Dictionary<int, Mark> marks,
        int id, Vector3 ground, float radius) {
        // Drops any mark already using this id first, with no fade, so a repeated create never
        // leaves an orphaned disc behind.
        Remove(owner, marks, id, 0f);
        GameObject root = RaidVfxUtil.SpawnOrFallback(
            RaidBundle.BrandMark, ground, Quaternion.identity, radius,
            new Color(1f, 0.35f, 0.1f, 1f), -1f);
        if (root == null) return null;

        RaidVfxUtil.ScaleDisc(root, radius, "Disc");

        // 진행도(채워짐)는 클라 로컬 타이머로 직접 계산한다(서버 송신 없음).
        var m = new Mark {
            Root = root, Fill = new RaidVfxUtil.FillTimer(owner, DefaultCountdown),
            From = ground, To = ground, T0 = Time.time
        };
        marks[id] = m;
        // Drive polls the Mark object itself, so Move's later changes to From, To and T0 reach it
        // without restarting the coroutine.
        owner.StartCoroutine(Drive(m, RaidVfxUtil.Renderers(root, "Disc")));
        return root;
    }

    private static GameObject Move(BossPhaseController owner, Dictionary<int, Mark> marks,
        int id, Vector3 pos, float f) {
        // A negative f on a move means this mark ends, fading out over EndFade.
        if (f < 0f) {
            Remove(owner, marks, id, EndFade);
            return null;
        }
        Vector3 ground = RaidVfxUtil.Ground(pos);
        Mark m;
        // An unknown id, or a mark whose root is destroyed, turns the move into a create at the
        // destination.
        if (!marks.TryGetValue(id, out m) || m.Root == null)
            return Create(owner, marks, id, ground, f > 0f ? f : DefaultRadius);
        // The slide starts from the current position, so retargeting in the middle of a slide
        // continues without a jump.
        m.From = m.Root.transform.position;
        m.To = ground;
        m.T0 = Time.time;
        return null;
    }

    private static IEnumerator Drive(Mark m, Renderer[] disc) {
        while (m.Root != null) {
            float k = Mathf.Clamp01((Time.time - m.T0) / UpdateInterval);
            m.Root.transform.position = Vector3.Lerp(m.From, m.To, k);
            RaidVfxUtil.SetFloat(disc, "_Fill", m.Fill.Value);
            yield return null;
        }
    }

    private static GameObject Blast(BossPhaseController owner, Dictionary<int, Mark> marks,
        int id, Vector3 ground, float radius) {
        // The blast replaces the mark, which is removed at once with no fade.
        Remove(owner, marks, id, 0f);
        GameObject root = RaidVfxUtil.Spawn(RaidBundle.BrandBlast, ground, Quaternion.identity, BlastLife);
        // Scales against the 6 m base. For example, a radius of 9 gives a scale of 1.5.
        if (root != null) root.transform.localScale = Vector3.one * (radius / BlastBaseRadius);
        RaidVfxUtil.Shake(ground, 1.2f, 30f);
        return root;
    }

    // ---- 정리 ----

    private static void Remove(BossPhaseController owner, Dictionary<int, Mark> marks, int id,
        float fade) {
        Mark m;
        // An id with no mark is a no-op, which is what lets Create and Blast call this without
        // checking first.
        if (!marks.TryGetValue(id, out m)) return;
        marks.Remove(id);
        RaidVfxUtil.FadeAndDestroy(owner, m.Root, fade);
    }

    private static void ClearAll(BossPhaseController owner, Dictionary<int, Mark> marks,
        bool immediate) {
        // Picks each mark's root for FadeAll; the fade length depends on the immediate flag.
        RaidVfxUtil.FadeAll(owner, marks, m => m.Root, immediate ? 0f : EndFade);
    }

    /// <summary>
    /// Shared by Move, which writes the target, and Drive, which reads it each frame.
    /// </summary>
    private sealed class Mark {
        internal GameObject Root;
        internal RaidVfxUtil.FillTimer Fill;
        internal Vector3 From, To;
        internal float T0;
    }
}
}
