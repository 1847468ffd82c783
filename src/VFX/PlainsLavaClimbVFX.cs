/*
 * Builds and runs the summit discs of the lava climb phase. Summit spawns a disc under the given
 * driver, using the bundle prefab scaled to the radius when it has a Disc child and procedural
 * disc, rim and beam geometry otherwise, and records each disc in the driver's Summits list.
 * TickHeal reads that list and keeps its progress in the driver's SummitHealed, SummitHotLeft and
 * NextHot fields, so it can only heal after Summit has run. ClearSummits destroys the recorded
 * discs and empties the list, and Success plays the phase-end banner, ring, sounds and shake on
 * its own.
 */
using System;
using System.Globalization;
using Rift.Audio;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Util;
using UnityEngine;

namespace Rift.VFX
{
    // The opening climb: the summit disc players must reach, its heal on arrival, and the
    // phase-end shockwave.
    internal static class PlainsLavaClimbVFX
    {
        /// <summary>
        /// Tint for the fallback geometry; each fallback renderer replaces the alpha with its own
        /// value.
        /// </summary>
        private static readonly Color Blue = new Color(0.3f, 0.65f, 1f, 1f);

        /// <summary>
        /// The Disc child is scaled straight to the radius, but the Beam and Motes children are
        /// scaled by radius divided by this value.
        /// </summary>
        private const float PrefabBaseRadius = 2.5f; // Prefabs/plains/Plains_SafeCircle.prefab Disc base radius
        private const float BeamHeight = 8f;

        // Places a summit disc at `pos` raised by `topHeight`. TickHeal heals the player once when they
        // stand within `radius` of it (horizontally) at its top height, then a little each second.
        internal static void Summit(PlainsLavaFloodVFX.LavaDriver d, Vector3 pos, float radius, float topHeight)
        {
            if (d == null) return;
            // The 0.5 floor keeps a zero or negative radius from giving an invisible disc and an
            // empty heal area.
            radius = Mathf.Max(0.5f, radius);
            GameObject go = new GameObject("Rift_LavaSummit");
            go.transform.SetParent(d.transform, true);
            // The visual sits 0.1 above the summit so it shows on the surface, while Top keeps the
            // exact height that TickHeal measures against.
            go.transform.position = pos + Vector3.up * (topHeight + 0.1f);
            SummitView sv = go.AddComponent<SummitView>();
            sv.Top = pos + Vector3.up * topHeight;
            sv.Radius = radius;
            // Only discs added here are checked by TickHeal and destroyed by ClearSummits.
            d.Summits.Add(sv);
            MeshRenderer[] renderers = null;
            GameObject model = PlainsBundle.Get("Plains_SafeCircle"); // Prefabs/plains/Plains_SafeCircle.prefab
            bool scaled;
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            if (model != null)
            {
                GameObject inst = UnityEngine.Object.Instantiate(model, go.transform);
                inst.transform.localPosition = Vector3.zero;
                Transform disc = inst.transform.Find("Disc");
                // With no Disc child the instance is discarded and renderers stays null, so the
                // fallback geometry is built instead.
                if (disc == null) UnityEngine.Object.Destroy(inst);
                else
                {
                    disc.localScale = new Vector3(radius, 1f, radius);
                    // Example: radius 5 gives k = 2, so Beam and Motes double in x and z but keep
                    // their height.
                    float k = radius / PrefabBaseRadius;
                    foreach (string child in new[] { "Beam", "Motes" })
                    {
                        Transform tr = inst.transform.Find(child);
                        if (tr != null) tr.localScale = new Vector3(tr.localScale.x * k, tr.localScale.y, tr.localScale.z * k);
                    }
                    renderers = disc.GetComponentsInChildren<MeshRenderer>(true);
                    foreach (ParticleSystem ps in inst.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
                }
            }
            // True only when the prefab was found and had a Disc child.
            scaled = renderers != null;
            if (!scaled)
            {
                // Fallback geometry when the bundle model isn't usable.
                GameObject fill = new GameObject("fill");
                fill.transform.SetParent(go.transform, false);
                fill.transform.localScale = new Vector3(radius, 1f, radius);
                fill.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.DiscMesh();
                MeshRenderer fmr = fill.AddComponent<MeshRenderer>();
                fmr.sharedMaterial = PlainsVFX.LineMat();
                block.SetColor("_Color", new Color(Blue.r, Blue.g, Blue.b, 0.35f));
                fmr.SetPropertyBlock(block);
                LineRenderer rim = PlainsVFX.NewRing(go.transform, "rim", 0.25f, new Color(0.6f, 0.85f, 1f, 0.95f));
                rim.transform.localScale = new Vector3(radius, 1f, radius);
                GameObject beam = new GameObject("beam");
                beam.transform.SetParent(go.transform, false);
                beam.transform.localPosition = new Vector3(0f, 4f, 0f);
                beam.transform.localScale = new Vector3(radius * 0.9f, 4f, radius * 0.9f);
                beam.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Cylinder);
                MeshRenderer bmr = beam.AddComponent<MeshRenderer>();
                bmr.sharedMaterial = PlainsVFX.LineMat();
                // The shared block is given a new colour here, so the beam gets alpha 0.18 instead
                // of the fill's 0.35.
                block.SetColor("_Color", new Color(Blue.r, Blue.g, Blue.b, 0.18f));
                bmr.SetPropertyBlock(block);
            }
            else
            {
                // Prefab disc renderers get a white tint rather than the blue used by the
                // fallback.
                block.SetColor("_Color", Color.white);
                foreach (MeshRenderer mr in renderers) if (mr != null) mr.SetPropertyBlock(block);
            }
        }

        internal static void ClearSummits(PlainsLavaFloodVFX.LavaDriver d)
        {
            // The null check skips views that were already destroyed elsewhere.
            foreach (SummitView sv in d.Summits)
                if (sv != null) UnityEngine.Object.Destroy(sv.gameObject);
            d.Summits.Clear();
        }

        internal sealed class SummitView : MonoBehaviour
        {
            internal Vector3 Top;
            internal float Radius;
        }

        // On first reaching a summit the player gets summitHealPercent of max HP once; afterwards each
        // second adds summitHotPercent of max HP and counts one of the summitHotSeconds down.
        private const float HeightTolerance = 1f; // ±1 m vertically of the summit disc
        /// <summary>
        /// Only the first summit that contains the player counts, because the loop returns after
        /// it, so overlapping summits never heal twice in one call.
        /// </summary>
        internal static void TickHeal(PlainsLavaFloodVFX.LavaDriver d, Player lp)
        {
            if (lp == null || lp.IsDead()) return;
            // Once the arrival heal is done and the timed heal has run out, the whole scan is
            // skipped.
            if (d.SummitHealed && d.SummitHotLeft <= 0f) return;
            Vector3 pos = lp.transform.position;
            foreach (SummitView sv in d.Summits)
            {
                if (sv == null || SwampSkillCommon.Horizontal(pos, sv.Top) > sv.Radius) continue;
                // Together with the radius check this is a cylinder test: inside the radius
                // horizontally and within one metre of the top height.
                if (Mathf.Abs(pos.y - sv.Top.y) > HeightTolerance) continue;
                if (!d.SummitHealed)
                {
                    d.SummitHealed = true;
                    // With the defaults, 10 ticks of 2% follow the 10% arrival heal, 30% of max HP
                    // in total.
                    d.SummitHotLeft = Mathf.Max(0f, PlainsLavaFloodVFX.Param(d.Owner, "summitHotSeconds", 10.0));
                    // The first timed tick comes one second after arrival, not in the same call.
                    d.NextHot = Time.time + 1f;
                    float heal = Mathf.Max(0f, PlainsLavaFloodVFX.Param(d.Owner, "summitHealPercent", 0.10));
                    if (heal > 0f) lp.Heal(lp.GetMaxHealth() * heal, true);
                    PlainsHealZoneVFX.AttachTargetFx(lp);
                    YagluthAudio.PlayClip("yagluth_gather_tick", pos, 1.3f, 0f, 0.3f);
                }
                else if (Time.time >= d.NextHot)
                {
                    // The next tick is scheduled from the current time. Ticks and the countdown
                    // only advance while the player stands on a summit, so stepping off pauses
                    // them.
                    d.NextHot = Time.time + 1f;
                    d.SummitHotLeft -= 1f;
                    float hot = Mathf.Max(0f, PlainsLavaFloodVFX.Param(d.Owner, "summitHotPercent", 0.02));
                    if (hot > 0f) lp.Heal(lp.GetMaxHealth() * hot, true);
                }
                return;
            }
        }

        // End of the opening climb: a banner for players in the arena, an expanding ring, sounds near
        // the local player and a camera shake.
        internal static void Success(BossPhaseController owner, Vector3 pos, float stunSeconds)
        {
            if (owner == null) return;
            // The banner shows only to a local player in the arena. Stun seconds are formatted
            // with at most one decimal in invariant culture, e.g. 2.0 gives "2" and 1.5 gives
            // "1.5".
            if (PlainsRageVFX.LocalInArena(owner)) RiftCenterBanner.Show(RiftPlainsTexts.Get("rift_lava_climb_success", stunSeconds.ToString("0.#", CultureInfo.InvariantCulture)), 4f, true);
            ProceduralVFX.CreateExpandingRing(owner, pos, 1f, 8f, new Color(0.6f, 0.85f, 1f, 0.9f), 0.8f, 0.10f, 0f);
            // The sounds play only when the position is within 160 of the local player. The ring
            // and shake do not depend on this check.
            if (PlainsVFX.NearLocal(pos, 160f))
            {
                YagluthAudio.PlayClip("yagluth_gather_tick", pos, 0.8f, 1f, 0.3f);
                YagluthAudio.PlayClip("yagluth_shield_vanish", pos, 1f, 1f, 0.3f);
            }
            // The null-conditional call skips the shake when no game camera exists.
            GameCamera.instance?.AddShake(pos, 40f, 0.6f, false);
        }
    }
}
