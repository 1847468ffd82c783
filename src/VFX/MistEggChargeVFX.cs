using UnityEngine;
using Rift.Boss;
using Rift.Util;

namespace Rift.VFX
{
    // Two warnings for the egg charge, because people watch the ring but forget
    // what it does: a centre banner for players in the arena and, around the
    // position, a violet inward swirl for the full charge. The swirl points the
    // same way as the pull, so it reads as cause and effect without a line of text.
    internal static class MistEggChargeVFX
    {
        private static GameObject _live;

        internal static GameObject Event(BossPhaseController owner, Vector3 pos,
            float seconds)
        {
            // Any earlier charge effect is removed first, so at most one exists. A call with
            // seconds of zero or less only clears it.
            Clear();
            if (seconds <= 0f) return null;

            // Only the banner depends on the local player being in the arena. The swirl spawns
            // either way.
            if (MistVFX.LocalInArena(pos) && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    RiftMistTexts.Get("rift_eggfield_warn"));

            GameObject holder = new GameObject("Rift_EggCharge");
            holder.transform.position = pos;
            Color ion = new Color(0.7f, 0.4f, 1f, 0.9f);
            // A whole disc across the radius, rising and being pulled inward.
            MistVFX.NewParticles(holder.transform, "Pull", new Vector3(0f, 1.2f, 0f),
                new Vector3(90f, 0f, 0f), ion, 0.25f, 0.5f, 1.6f, 40f, -4.2f,
                ParticleSystemShapeType.Circle, 7f, 0f, true, 160);
            // A faint glow near the ground so the centre itself is readable.
            MistVFX.NewParticles(holder.transform, "Glow", new Vector3(0f, 0.3f, 0f),
                new Vector3(-90f, 0f, 0f), new Color(0.85f, 0.6f, 1f, 0.8f), 0.2f, 0.4f,
                2f, 12f, 1.2f, ParticleSystemShapeType.Cone, 1.2f, -0.02f, false, 60);
            // The effect is kept 2 s past the charge itself.
            Object.Destroy(holder, seconds + 2f);
            // Kept so the next Event or Clear can remove it early.
            _live = holder;
            return holder;
        }

        internal static void Clear()
        {
            if (_live != null) Object.Destroy(_live);
            _live = null;
        }
    }

}
