using Rift.Boss;
using Rift.Config;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// The floor disc of the brood cycles: how many of them have been cleared, shown on the
    /// arena floor. Only one disc exists at a time.
    /// </summary>
    internal static class MistCycleProgressVFX
    {
        private static CycleDisc _disc;

        /// <summary>One step cleared: flashes that step on the current owner's disc.</summary>
        internal static void Flash(BossPhaseController owner, int step)
        {
            // Flashes for another owner or a negative step are ignored.
            if (_disc != null && _disc.Owner == owner && step >= 0) _disc.Flash(step);
        }

        /// <summary>
        /// A cycle began with <paramref name="done"/> steps already cleared. A negative value
        /// removes the disc.
        ///
        /// Returns the disc's root when it was newly created, otherwise null.
        /// </summary>
        internal static GameObject Event(BossPhaseController owner, int done, Vector3 pos, float total)
        {
            if (owner == null) return null;
            if (done < 0)
            {
                if (_disc != null && _disc.Owner == owner)
                    Object.Destroy(_disc.gameObject);
                _disc = null;
                return null;
            }

            // A different owner replaces the existing disc, which keeps a single disc at a time.
            bool fresh = _disc == null || _disc.Owner != owner;
            if (fresh)
            {
                if (_disc != null) Object.Destroy(_disc.gameObject);   // another owner's disc
                var go = new GameObject("Rift_MistCycleProgress");
                _disc = go.AddComponent<CycleDisc>();
                _disc.Owner = owner;
            }

            // total carries the step count in its hundreds and the cycle count below them.
            int t = Mathf.RoundToInt(total);
            // For example, 305 gives 3 steps and 5 cycles, 4 gives 2 steps and 4 cycles, and 300
            // gives 3 steps and 1 cycle through the Max below.
            int steps = t >= 100 ? t / 100 : 2;                 // the established base
            _disc.Set(pos, Mathf.Max(1, t % 100), done, steps);
            // The root is returned only on creation, so a caller sees each disc once.
            return fresh ? _disc.gameObject : null;
        }
    }

    /// <summary>The disc's palette and geometry, read from the phase parameters
    /// (mist_cycle_2, or mist_cycle_4 for phase 4).</summary>
    internal sealed class CycleDiscStyle
    {
        internal static CycleDiscStyle Read(BossPhaseController owner, int phase = 2)
        {
            var s = new CycleDiscStyle();
            if (owner == null) return s;

            var nums = owner.PhaseParams(phase == 4 ? "mist_cycle_4" : "mist_cycle_2");
            float slabR = (float)RiftJson.GetNum(owner.PhaseParams("mist_ascent"), "bossPlatformRadius", 21.0);

            // The radius is held between 3 and one unit inside the slab. The defaults give 12,
            // within 3..20.
            s.Radius = Mathf.Clamp((float)RiftJson.GetNum(nums, "progressDiscRadius", 12.0),
                3f, Mathf.Max(3f, slabR - 1f));
            float doneA = Mathf.Clamp01((float)RiftJson.GetNum(nums, "progressDiscDoneAlpha", 0.2));
            // An unparsable colour keeps the field default. Either way, its alpha is then replaced
            // by doneA.
            if (ColorUtility.TryParseHtmlString(RiftJson.GetStr(nums, "progressDiscFirstColor", "#6FCF8E"), out Color c))
                s.First = new Color(c.r, c.g, c.b, 1f);
            if (ColorUtility.TryParseHtmlString(RiftJson.GetStr(nums, "progressDiscColor", "#D96B6B"), out c))
                s.Later = new Color(c.r, c.g, c.b, 1f);
            s.First.a = doneA;
            s.Later.a = doneA;

            s.RedFromStep = Mathf.Max(1, RiftJson.GetInt(nums, "progressDiscRedFromStep", 2));
            s.PulseMin = Mathf.Clamp01((float)RiftJson.GetNum(nums, "progressDiscPulseMinAlpha", 0.07));
            s.PulseMax = Mathf.Clamp01((float)RiftJson.GetNum(nums, "progressDiscPulseMaxAlpha", 0.17));
            s.BaseAlpha = Mathf.Clamp01((float)RiftJson.GetNum(nums, "progressDiscBaseAlpha", 0.07));
            s.LineAlpha = Mathf.Clamp01((float)RiftJson.GetNum(nums, "progressDiscLineAlpha", 0.30));
            return s;
        }

        internal float Radius = 12f;
        internal Color First = new Color(0.44f, 0.81f, 0.56f, .2f);
        internal Color Later = new Color(0.85f, 0.42f, 0.42f, .2f);
        internal int RedFromStep = 2;
        internal float PulseMin = 0.07f, PulseMax = 0.17f, BaseAlpha = 0.07f, LineAlpha = 0.3f;
    }
}
