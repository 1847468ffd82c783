/*
 * Plays the client side of the arena collapse in the order the calls arrive. Warn runs a per-frame
 * coroutine on the driver that counts down in center messages and shakes platform tiles and
 * bridges harder over time. Fall drops every piece view, outer ring first, Feather grants fall
 * protection, and Land shows the landing message, stun, dust and shake. Sounds play when the local
 * player is inside the arena or near the point (HearCollapse), while visual effects need nearness
 * alone. Debris uses a zone prefab when one spawns and builds a short particle cone otherwise.
 */
using System.Collections.Generic;
using Rift.Audio;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// Client-side presentation of the Mist Ascent collapse: warning countdown and shaking
    /// pieces, the fall, feather fall and the landing.
    /// </summary>
    internal static class MistCollapseVFX
    {
        /// <summary>
        /// Seconds is floored at 0.5 so the warning always runs briefly; the coroutine is started
        /// on the driver, so it ends when the driver goes away.
        /// </summary>
        internal static void Warn(AscentDriver d, Vector3 pos, float seconds) =>
            d.StartCoroutine(WarnRoutine(d, pos, Mathf.Max(0.5f, seconds)));

        private static System.Collections.IEnumerator WarnRoutine(AscentDriver d, Vector3 pos,
            float seconds)
        {
            float start = Time.time;
            // -1 never equals a ceiling of positive remaining time, so the first frame inside the
            // arena always shows the message.
            int lastShown = -1;
            if (MistAscentVFX.NearLocal(pos, 80f)) MistAudio.PlayFogPeak(pos);
            if (HearCollapse(d, pos, 80f)) MistAudio.PlayCollapseWarn(pos);
            while (d != null && Time.time - start < seconds)
            {
                float t = Time.time - start;
                // Example: seconds 5, t 0.3 gives remain 5; the message is sent again only when
                // this whole number changes.
                int remain = Mathf.CeilToInt(seconds - t);
                if (remain != lastShown && Player.m_localPlayer != null
                    && MistVFX.LocalInArena(d.Center))
                {
                    lastShown = remain;
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        Rift.Util.RiftMistAscentTexts.Format("rift_collapse_warn", remain));
                }

                // Amplitude rises linearly from 0.02 toward 0.12; halfway through the window it is
                // 0.07.
                float amp = 0.02f + 0.10f * (t / seconds);
                foreach (MistAscentPieceView p in d.Pieces)
                    if (p != null && (p.Kind == (int)AscentDriver.PieceKind.PlatformTile
                                      || p.Kind == (int)AscentDriver.PieceKind.Bridge))
                        p.Shake(amp);

                // About one frame in twenty-five spawns a debris puff at a random spot between 2
                // units from the center and 2 units inside the floor edge.
                if (UnityEngine.Random.value < 0.04f && MistAscentVFX.NearLocal(pos, 60f))
                {
                    float a = UnityEngine.Random.value * Mathf.PI * 2f;
                    float r = UnityEngine.Random.Range(2f, d.FloorR - 2f);
                    Debris(new Vector3(d.Center.x + Mathf.Cos(a) * r, pos.y, d.Center.z + Mathf.Sin(a) * r),
                        1.5f, 1.2f);
                }
                yield return null;
            }
            // Sets the shake back to zero once the window ends; skipped if the driver was
            // destroyed mid-warning.
            if (d != null)
                foreach (MistAscentPieceView p in d.Pieces)
                    if (p != null && (p.Kind == (int)AscentDriver.PieceKind.PlatformTile
                                      || p.Kind == (int)AscentDriver.PieceKind.Bridge))
                        p.Shake(0f);
        }

        internal static void Fall(AscentDriver d, float fallSeconds)
        {
            MistPhase3ScreamVFX.ClearAll();
            MistPhase3RingVFX.ClearAll();

            float stagger = (float)Rift.Config.RiftJson.GetNum(
                d.CollapseParams, "collapseStaggerSeconds", 1.5);

            // Joins child views, including inactive ones, with the driver's Pieces list; the set
            // drops duplicates so each piece falls once.
            var all = new HashSet<MistAscentPieceView>(d.GetComponentsInChildren<MistAscentPieceView>(true));
            foreach (MistAscentPieceView v in d.Pieces) if (v != null) all.Add(v);

            foreach (MistAscentPieceView p in all)
            {
                if (p == null) continue;
                p.DisableCollider();
                // Outer pieces fall first: with FloorR 20 and stagger 1.5, radius 20 waits 0,
                // radius 10 waits 0.75, radius 0 waits 1.5; radii past FloorR clamp to 0.
                float delay = Mathf.Clamp01((d.FloorR - p.Radius) / Mathf.Max(1f, d.FloorR)) * stagger;
                p.Fall(delay, fallSeconds);
            }

            // Sound and debris are placed at the boss-top height above the arena center.
            Vector3 pos = new Vector3(d.Center.x, d.Center.y + d.Cfg.BossTop, d.Center.z);
            if (HearCollapse(d, pos, 90f)) MistAudio.PlayCollapseFall(pos);

            if (MistAscentVFX.NearLocal(pos, 80f))
            {
                MistAudio.PlayFogPeak(pos);
                GameCamera.instance?.AddShake(pos, 80f, 0.8f, false);
            }
            // Six debris puffs at random angles, between 3 units from the center and 3 units
            // inside the edge.
            for (int i = 0; i < 6; i++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                float r = UnityEngine.Random.Range(3f, d.FloorR - 3f);
                Debris(new Vector3(d.Center.x + Mathf.Cos(a) * r, pos.y, d.Center.z + Mathf.Sin(a) * r),
                    2f, 2f);
            }
        }

        internal static void Feather(AscentDriver d, float seconds)
        {
            Player p = Player.m_localPlayer;
            if (p != null && MistVFX.LocalInArena(d.Center))
                Rift.Session.ArenaFallProtection.FeatherFor(p, seconds);
        }

        internal static void Land(AscentDriver d, Vector3 pos, float stunSeconds)
        {
            Vector3 c = new Vector3(d.Center.x, d.Center.y, d.Center.z);
            if (Player.m_localPlayer != null && MistVFX.LocalInArena(d.Center))
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    Rift.Util.RiftMistTexts.Get("rift_collapse_land"));
                // No stun when the duration is zero or the local player is dead.
                if (stunSeconds > 0f && !Player.m_localPlayer.IsDead())
                {
                    Rift.Gimmick.PlayerStun.Apply(Player.m_localPlayer, stunSeconds);
                    MistStunVFX.Play(d, Player.m_localPlayer, stunSeconds);
                }
            }

            if (HearCollapse(d, c, 90f)) MistAudio.PlayCollapseLand(c);

            // Dust, camera shake and the extra sound need the player within 90 units of the
            // center.
            if (!MistAscentVFX.NearLocal(c, 90f)) return;
            GameObject prefab = MistZonePrefabVFX.Dust(c, d.FloorR * 0.4f);
            // Fallback dust spreads over 0.3 of the floor radius and is removed after 5 seconds.
            if (prefab == null)
            {
                var go = new GameObject("Rift_MistLandDust");
                go.transform.position = c;
                MistVFX.NewParticles(go.transform, "Dust", new Vector3(0f, 0.3f, 0f), new Vector3(90f, 0f, 0f),
                    new Color(0.7f, 0.68f, 0.72f, 0.5f), 2.5f, 5f, 3f, 40f, 6f, ParticleSystemShapeType.Circle,
                    d.FloorR * 0.3f, -0.02f, false, 300);
                Object.Destroy(go, 5f);
            }

            GameCamera.instance?.AddShake(c, 90f, 1.2f, false);
            MistAudio.PlayFogPeak(c);
        }

        private static bool HearCollapse(AscentDriver d, Vector3 pos, float range) =>
            MistVFX.LocalInArena(d.Center) || MistAscentVFX.NearLocal(pos, range);

        private static void Debris(Vector3 pos, float radius, float life)
        {
            // A spawned zone prefab replaces the procedural puff entirely.
            if (MistZonePrefabVFX.Debris(pos) != null) return;
            var go = new GameObject("Rift_MistDebris");
            go.transform.position = pos;
            MistVFX.NewParticles(go.transform, "Dust", Vector3.zero, new Vector3(-90f, 0f, 0f),
                new Color(0.55f, 0.55f, 0.6f, 0.6f), 0.3f, 0.7f, life, 18f, 2.5f,
                ParticleSystemShapeType.Cone, radius * 0.5f, 0.6f, false, 40);
            // Kept two seconds past the particle life so the last particles can fade out.
            Object.Destroy(go, life + 2f);
        }
    }
}
