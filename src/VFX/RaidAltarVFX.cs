using System.Collections.Generic;
using Rift.Audio;
using Rift.Boss;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// Raid sacrifice-altar mechanic VFX: one flame per sacrifice altar that
    /// fills with the altar's sacrifice progress, a burst when an altar is
    /// satisfied, and the blast when the run ends without completing. All
    /// driven by raid gimmick events.
    /// </summary>
    internal static class RaidAltarVFX
    {
        /// <summary>
        /// Event type codes from raid gimmick events; sender and receiver must use the same
        /// numbers.
        /// </summary>
        private const int EventAltarIgnite = 30;
        private const int EventAltarFill = 31;
        private const int EventAltarDouse = 32;
        private const int EventAltarsClear = 33;
        private const int EventAltarFail = 34;

        // long enough to survive prep + gimmick + summon (or a failed gimmick,
        // whose altars must OUTLIVE the kill that ends the run)
        private const float AltarLife = 90f;
        private const float DefaultRadius = 2.5f;
        private const float FillSpeed = 4f;                  // fill fraction per second
        private const float BlastLife = 3f;
        private const float DouseFade = 2.5f;
        // blast scales: the failure burst on the centre is large, the
        // per-altar burst smaller so it doesn't bleed into neighbouring altars
        private const float CenterBlastScale = 2.5f;
        private const float AltarBlastScale = 1.3f;
        private const float EndFade = 1f;

        /// <summary>
        /// Altar state is kept per boss controller, so two bosses running at the same time keep
        /// separate altar ids.
        /// </summary>
        private static readonly Dictionary<BossPhaseController, Dictionary<int, Altar>> States =
            new Dictionary<BossPhaseController, Dictionary<int, Altar>>();

        private sealed class Altar
        {
            internal GameObject Root;
            internal Vector3 Pos;
            internal float Target;
            internal float Shown;
        }

        internal static GameObject Event(BossPhaseController owner, int id, int type,
            Vector3 pos, float f)
        {
            if (owner == null) return null;
            Dictionary<int, Altar> altars = RaidVfxUtil.StateFor(States, owner);
            switch (type)
            {
                case EventAltarIgnite:
                {
                    Vector3 ground = RaidVfxUtil.Ground(pos);
                    RaidAudio.PlayOnce("raid_altar_ignite", ground, 0.3f);
                    // A radius of zero or less in the event falls back to the default.
                    return Ignite(owner, altars, id, ground, f > 0f ? f : DefaultRadius);
                }
                case EventAltarFill:
                {
                    Altar altar;
                    if (altars.TryGetValue(id, out altar))
                    {
                        altar.Target = Mathf.Clamp01(f);
                        return null;
                    }
                    // fill for an unseen altar (joined mid-run): create it in its
                    // reported state (not from 0) so it doesn't visibly rewind
                    GameObject made = Ignite(owner, altars, id, RaidVfxUtil.Ground(pos), DefaultRadius);
                    Altar created;
                    // Both values are set so the disc starts at the reported fill instead of
                    // animating up from zero.
                    if (altars.TryGetValue(id, out created)) created.Target = created.Shown = Mathf.Clamp01(f);
                    return made;
                }
                case EventAltarDouse:
                {
                    Vector3 ground = RaidVfxUtil.Ground(pos);
                    RaidAudio.Play("raid_altar_douse", ground);
                    return Douse(owner, altars, id, ground);
                }
                case EventAltarsClear:
                    // Stops the countdown for both outcomes; a negative f means the altars vanish
                    // with no fade.
                    RaidGimmickVFX.StopCountdown();   // success or failure: the gimmick is over
                    ClearAll(owner, altars, f < 0f);
                    return null;
                case EventAltarFail:
                {
                    Vector3 ground = RaidVfxUtil.Ground(pos);
                    RaidAudio.Play("raid_altar_blast", ground);
                    return FailBlast(owner, altars, ground, f);
                }
            }
            return null;
        }

        private static GameObject Ignite(BossPhaseController owner,
            Dictionary<int, Altar> altars, int id, Vector3 ground, float radius)
        {
            Altar existing;
            // A second ignite for the same id replaces the old altar instead of stacking two
            // flames.
            if (altars.TryGetValue(id, out existing)) RaidVfxUtil.Kill(existing.Root);
            altars.Remove(id);
            GameObject root = RaidVfxUtil.SpawnOrFallback("Raid_AltarFlame", ground,
                Quaternion.identity, radius, new Color(1f, 0.5f, 0.1f, 1f), RaidVfxUtil.LoopLife(AltarLife));
            if (root == null) return null;
            RaidVfxUtil.ScaleDisc(root, radius, "Disc");
            Altar altar = new Altar { Root = root, Pos = ground };
            altars[id] = altar;
            owner.StartCoroutine(Drive(altar, RaidVfxUtil.Renderers(root, "Disc")));
            return root;
        }

        private static System.Collections.IEnumerator Drive(Altar a, Renderer[] disc)
        {
            RaidVfxUtil.SetFloat(disc, "_Fill", 0f);
            // The loop ends by itself once the flame root is destroyed, whether by its lifetime, a
            // fade or a replacement.
            while (a.Root != null)
            {
                // 4 per second means a full fill shows in 0.25 s, so fill updates look close to
                // instant.
                a.Shown = Mathf.MoveTowards(a.Shown, a.Target, FillSpeed * Time.deltaTime);
                RaidVfxUtil.SetFloat(disc, "_Fill", a.Shown);
                yield return null;
            }
        }

        private static GameObject Douse(BossPhaseController owner,
            Dictionary<int, Altar> altars, int id, Vector3 ground)
        {
            Vector3 pos = ground;
            Altar altar;
            if (altars.TryGetValue(id, out altar))
            {
                // Removed first so later fill events for this id create a new altar instead of
                // refilling the dying one.
                altars.Remove(id);
                // The burst goes at the stored altar position, not the event position, when the
                // altar is known.
                pos = altar.Pos;
                altar.Target = altar.Shown = 1f;
                if (altar.Root != null)
                {
                    RaidVfxUtil.SetFloat(RaidVfxUtil.Renderers(altar.Root, "Disc"), "_Fill", 1f);
                    Transform flame = altar.Root.transform.Find("Flame");
                    if (flame != null) RaidVfxUtil.StopParticles(flame.gameObject);
                    RaidVfxUtil.FadeAndDestroy(owner, altar.Root, DouseFade);
                }
            }
            // the douse burst at normal scale
            return SpawnBlast(pos, false, 1f);
        }

        /// <summary>The burst around EVERY altar when the gimmick fails, plus a larger
        /// burst and a camera shake on the arena centre.</summary>
        private static GameObject FailBlast(BossPhaseController owner,
            Dictionary<int, Altar> altars, Vector3 ground, float radius)
        {
            foreach (Altar altar in altars.Values)
            {
                SpawnBlast(altar.Pos, true, AltarBlastScale);
                RaidVfxUtil.FadeAndDestroy(owner, altar.Root, 1.5f);
            }
            // Every altar is faded above, so the map is emptied and a late clear event finds
            // nothing to fade twice.
            altars.Clear();
            // The shake reaches at least 40 units, and further for arenas larger than 20.
            RaidVfxUtil.Shake(ground, 1.6f, Mathf.Max(40f, radius + 20f));
            return SpawnBlast(ground, true, CenterBlastScale);
        }

        /// <summary>Spawns the burst prefab, hides the child marker of the other
        /// burst kind and scales the burst.</summary>
        private static GameObject SpawnBlast(Vector3 pos, bool explode, float scale)
        {
            GameObject blast = RaidVfxUtil.Spawn("Raid_AltarBlast", pos, Quaternion.identity, BlastLife);
            if (blast == null) return null;
            // The prefab holds both markers; the one that does not match this burst kind is
            // hidden.
            Transform marker = blast.transform.Find(explode ? "Douse" : "Explode");
            if (marker != null) marker.gameObject.SetActive(false);
            blast.transform.localScale = Vector3.one * scale;
            return blast;
        }

        private static void ClearAll(BossPhaseController owner,
            Dictionary<int, Altar> altars, bool immediate)
        {
            RaidVfxUtil.FadeAll(owner, altars, a => a.Root, immediate ? 0f : EndFade);
        }
    }
}
