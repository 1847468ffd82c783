using UnityEngine;
using Rift.Boss;
using Rift.Util;

namespace Rift.VFX
{
    // Tutorial banners tied to the puzzle demonstration, for players in the arena:
    //   - on the demo start event: a centre banner that a pattern is being shown
    //   - on the demo end event: a centre banner that it is the group's turn
    // Every handler returns null; no object is spawned.
    internal static class MistDemoVFX
    {
        private const int DemoStartEvent = 127;
        private const int DemoEndEvent = 128;

        // Two starts close together must not stack.
        private const float Dedupe = 2f;
        /// <summary>
        /// Starting at -100 means the first event is never dropped by the dedupe window.
        /// </summary>
        private static float _lastStart = -100f;
        private static float _lastEnd = -100f;

        internal static GameObject Event(BossPhaseController owner, int id, int type,
            Vector3 pos, float f)
        {
            if (owner == null) return null;
            // A demo end with f at -0.5 or below shows nothing.
            if (type == DemoStartEvent) Start(pos);
            else if (type == DemoEndEvent && f > -0.5f) End(pos);
            return null;
        }

        /// <summary>
        /// Resets the windows so the next start and end banners show at once.
        /// </summary>
        internal static void Clear()
        {
            _lastStart = -100f;
            _lastEnd = -100f;
        }

        private static void Start(Vector3 pos)
        {
            // The time is recorded only when the banner was shown. A call from outside the arena
            // therefore does not block the next one within 2 s.
            if (Time.time - _lastStart < Dedupe || !Show(pos, "rift_demo_banner")) return;
            _lastStart = Time.time;
        }

        private static void End(Vector3 pos)
        {
            if (Time.time - _lastEnd < Dedupe || !Show(pos, "rift_demo_end_banner")) return;
            _lastEnd = Time.time;
        }

        private static bool Show(Vector3 pos, string key)
        {
            Player p = Player.m_localPlayer;
            // The banner and its sound are for the local player only, and only inside the arena.
            if (p == null || !MistVFX.LocalInArena(pos)) return false;
            p.Message(MessageHud.MessageType.Center, RiftMistTexts.Get(key));
            Audio.MistRoleAudio.PlayDemoNotice();
            return true;
        }
    }
}
