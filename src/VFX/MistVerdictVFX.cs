using System.Collections;
using UnityEngine;
using Rift.Audio;
using Rift.Boss;
using Rift.Boss.Skills;

namespace Rift.VFX
{
    /// <summary>
    /// The mist verdict: a countdown warning (event 100) followed by the strike (event 101), which
    /// lowers the local player's health to the verdict's target and plays the hit effects. Clearing
    /// is visual only.
    /// </summary>
    internal static class MistVerdictVFX
    {
        static readonly Color Crimson = new Color(1f, 0.12f, 0.12f, 0.55f);
        static VerdictDriver _driver;
        static int _lastShock;

        internal static GameObject Event(BossPhaseController owner, int id, int type, Vector3 pos, float f)
        {
            if (owner == null) return null;
            // Type 100 treats f as countdown seconds and type 101 treats it as the health ratio.
            // Other types do nothing.
            if (type == 100) return Warn(pos, f);
            if (type == 101) Strike(id, pos, f);
            return null;
        }

        internal static void Clear()
        {
            // Resetting _lastShock lets the next shock play even if its id matches the previous
            // one.
            if (_driver != null) Object.Destroy(_driver.gameObject);
            _driver = null;
            _lastShock = 0;
        }

        static GameObject Warn(Vector3 pos, float seconds)
        {
            // A new warning always replaces a running countdown, even one rejected just below.
            Clear();
            if (seconds <= 0f || !MistVFX.LocalInArena(pos)) return null;
            GameObject go = new GameObject("Rift_MistVerdictFx");
            _driver = go.AddComponent<VerdictDriver>();
            _driver.StartCoroutine(_driver.Countdown(pos, seconds));
            return go;
        }

        static void Strike(int shockId, Vector3 pos, float ratio)
        {
            if (shockId == _lastShock) return;   // the same shock may arrive more than once; play it once
            // The id is recorded before the dead or arena checks, so a repeat is dropped even when
            // the first did nothing.
            _lastShock = shockId;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || !MistVFX.LocalInArena(pos)) return;
            // lower health to the verdict's target when the shared math says so
            float max = p.GetMaxHealth();
            if (MistVerdictMath.ShouldClamp(p.GetHealth(), max, ratio)) p.SetHealth(MistVerdictMath.TargetHealth(max, ratio));
            // Sound, shake and the large ring play only within 90 units, while the player-centred
            // effects below always play.
            if (MistAscentVFX.NearLocal(pos, 90f))
            {
                MistRoleAudio.PlayVerdictHit(pos);
                GameCamera.instance?.AddShake(pos, 90f, 0.5f, false);
                MistFxExpand.Spawn(null, pos, new Color(Crimson.r, Crimson.g, Crimson.b, 0.7f), 1f, 14f, 0.8f);
            }
            Vector3 c = p.transform.position;
            MistFxExpand.Spawn(null, c, new Color(Crimson.r, Crimson.g, Crimson.b, 0.6f), 0.3f, 2.2f, 0.6f);
            // red hit burst over the player
            GameObject h = new GameObject("Rift_MistVerdictHit");
            h.transform.position = c;
            MistVFX.NewParticles(h.transform, "Hit", new Vector3(0f, 1f, 0f), Vector3.zero,
                new Color(1f, 0.2f, 0.18f, 0.7f), 0.1f, 0.3f, 0.7f, 60f, 2.5f, ParticleSystemShapeType.Sphere, 0.5f, 0.2f, false, 60);
            Object.Destroy(h, 1.5f);
        }

        internal sealed class VerdictDriver : MonoBehaviour
        {
            internal IEnumerator Countdown(Vector3 pos, float seconds)
            {
                float start = Time.time;
                int last = -1;
                // one message per second in the arena, plus a growing red pulse when near
                while (Time.time - start < seconds)
                {
                    float elapsed = Time.time - start;
                    // Rounding up means the number never shows 0: 2.4 s left shows 3, and 0.1 s
                    // shows 1.
                    int remaining = Mathf.CeilToInt(seconds - elapsed);
                    // Fires once per whole-second change, not every frame.
                    if (remaining != last)
                    {
                        last = remaining;
                        Player local = Player.m_localPlayer;
                        if (local != null && MistVFX.LocalInArena(pos))
                            local.Message(MessageHud.MessageType.Center, string.Format(Rift.Util.RiftMistTexts.Get("rift_verdict_warn"), remaining), 0, null);
                        if (MistAscentVFX.NearLocal(pos, 90f))
                            MistFxExpand.Spawn(transform, pos, MistVerdictVFX.Crimson, 0.5f, 2.5f + 5f * (elapsed / seconds), 0.9f);
                    }
                    yield return null;
                }
                // The driver removes itself when done. The static reference then compares equal to
                // null under Unity.
                Object.Destroy(gameObject);
            }
        }
    }
}
