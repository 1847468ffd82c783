/*
 * Guards the boss during a run in two independent ways. Pin and Unpin zero and restore movement
 * speeds; a depth counter on the owner lets nested pins restore the original speeds only when the
 * last one releases. Refresh keeps the ZDO's Rift_InvulnUntil at least 4 s ahead and remembers the
 * earlier value, which Release puts back. TeleportTo and the Leash coroutine keep the boss inside
 * the arena.
 */
using System.Collections;
using UnityEngine;
namespace Rift.Boss.Skills {
    internal sealed class MistBossGuard {
        private long _prev;
        private bool _held;
        private bool _pinned;

        internal bool Held { get { return _held; } }
        /// <summary>
        /// The first pin across all guards (depth 0) saves the speeds, and _pinned makes a repeated
        /// Pin from this guard a no-op.
        /// </summary>
        internal void Pin(BossPhaseController owner, Character boss) {
            if (_pinned || owner == null || boss == null) return;
            _pinned = true;
            if (owner.AnchorDepth == 0) owner.AnchorSavedSpeeds = new Vector4(boss.m_speed, boss.m_walkSpeed, boss.m_runSpeed, boss.m_swimSpeed);
            owner.AnchorDepth++;
            boss.m_speed = 0f;
            boss.m_walkSpeed = 0f;
            boss.m_runSpeed = 0f;
            boss.m_swimSpeed = 0f;
            boss.GetComponent<BaseAI>()?.StopMoving();
        }
        /// <summary>
        /// Restores speeds only when the shared depth reaches 0. Example: two pins give depth 2;
        /// the first Unpin leaves 1 with speeds still zero, and the second restores them.
        /// </summary>
        internal void Unpin(BossPhaseController owner, Character boss) {
            if (!_pinned) return;
            _pinned = false;
            if (owner == null) return;
            owner.AnchorDepth--;
            if (owner.AnchorDepth > 0) return;
            owner.AnchorDepth = 0;
            if (boss == null) return;
            Vector4 s = owner.AnchorSavedSpeeds;
            boss.m_speed = s.x;
            boss.m_walkSpeed = s.y;
            boss.m_runSpeed = s.z;
            boss.m_swimSpeed = s.w;
        }
        /// <summary>
        /// The first call remembers the prior value. Later calls only ever extend the window to
        /// now+4000 ms, so they have to repeat within 4 s to keep it open. Only the owner can
        /// write.
        /// </summary>
        internal void Refresh(Character boss) {
            ZDO zdo = ZdoOf(boss);
            if (zdo == null) return;
            if (!_held) { _prev = zdo.GetLong("Rift_InvulnUntil", 0L); _held = true; }
            long want = PlainsSkillCommon.NowMs() + 4000L;
            if (want > zdo.GetLong("Rift_InvulnUntil", 0L)) zdo.Set("Rift_InvulnUntil", want);
        }
        /// <summary>
        /// The saved value goes back only if it is still in the future, otherwise 0. _held clears
        /// even when no ZDO is available.
        /// </summary>
        internal void Release(Character boss) {
            if (!_held) return;
            _held = false;
            ZDO zdo = ZdoOf(boss);
            if (zdo != null) zdo.Set("Rift_InvulnUntil", _prev > PlainsSkillCommon.NowMs() ? _prev : 0L);
        }
        private static ZDO ZdoOf(Character boss) {
            ZNetView nv = boss != null ? boss.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() && nv.IsOwner() ? nv.GetZDO() : null;
        }
        /// <summary>
        /// Moves both the transform and the rigidbody and zeroes the velocity, so physics does not
        /// carry the old momentum.
        /// </summary>
        internal static void TeleportTo(Character boss, Vector3 pos) {
            if (boss == null) return;
            boss.GetComponent<BaseAI>()?.StopMoving();
            boss.transform.position = pos;
            Rigidbody rb = boss.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = pos; rb.velocity = Vector3.zero; }
        }
        /// <summary>
        /// Runs every 0.2 s while the boss lives, the state is Upper or Deck, the radius is
        /// positive and this peer owns the view. It scales the horizontal offset back to
        /// LeashRadius minus LeashMargin (at least 1). Example: radius 20 and margin 2 give a limit
        /// of 18, so a boss at 24 is scaled by 0.75. A boss more than 1 below the top is lifted to
        /// 0.3 above it. finally clears LeashRunning on every exit.
        /// </summary>
        internal static IEnumerator Leash(BossPhaseController owner, Character boss, MistAscentState st, AscentCfg c) {
            st.LeashRunning = true;
            var wait = new WaitForSeconds(0.2f);
            try {
                while (boss != null && !boss.IsDead() && (st.State == MistAscentState.Upper || st.State == MistAscentState.Deck) && st.LeashRadius > 0f) {
                    ZNetView nview = boss.GetComponent<ZNetView>();
                    if (nview == null || !nview.IsValid() || !nview.IsOwner()) break;
                    float limit = Mathf.Max(1f, st.LeashRadius - c.LeashMargin);
                    float topY = st.Y0 + (st.State == MistAscentState.Deck ? st.DeckTop : c.BossTop);
                    Vector3 pos = boss.transform.position;
                    float dx = pos.x - st.Center.x, dz = pos.z - st.Center.z;
                    float dist = Mathf.Sqrt(dx * dx + dz * dz);
                    if (dist > limit || pos.y < topY - 1f) {
                        float k = dist > limit ? limit / dist : 1f;
                        Vector3 fixedPos = new Vector3(st.Center.x + dx * k, Mathf.Max(pos.y, topY + 0.3f), st.Center.z + dz * k);
                        TeleportTo(boss, fixedPos);
                    }
                    yield return wait;
                }
            } finally { st.LeashRunning = false; }
        }
    }
}
