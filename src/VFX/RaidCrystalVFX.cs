/*
 * Drives crystal effects for event types 40 to 44. It spawns crystals by id, shatters them one at
 * a time, aims beams from every crystal at the boss, clears them, or blows them all up on failure.
 * A State per owner holds the crystals, the beam transforms keyed by crystal id, the current beam
 * root and the beam end time. StartBeams builds the beams under one root, and BeamRoutine re-aims
 * them every frame while that root is still current. KillBeams and ClearAll detach the root, which
 * makes the routine exit.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Audio;
using Rift.Boss;
using UnityEngine;

namespace Rift.VFX {
internal static class RaidCrystalVFX {
    private const float CrystalLife = 90f;
    private const float DefaultRadius = 1.6f;
    private const float BeamStartHeight = 1.3f;
    private const float ShatterLife = 2.5f;
    private const float FailImpactScale = 1f;
    private const float FailImpactLife = 5f;
    private const float EndFade = 0.8f;

    private static readonly Dictionary<BossPhaseController, State> States =
        new Dictionary<BossPhaseController, State>();

    private sealed class State {
        internal GameObject BeamRoot;
        /// <summary>
        /// The Time.time after which BeamRoutine tears the beams down.
        /// </summary>
        internal float BeamUntil;
        internal readonly Dictionary<int, GameObject> Crystals = new Dictionary<int, GameObject>();
        /// <summary>
        /// Keyed by the same id as Crystals, so a shatter can remove just the matching beam.
        /// </summary>
        internal readonly Dictionary<int, Transform> Beams = new Dictionary<int, Transform>();
    }

    // ---- 디스패처 (Type 40~44) ----

    internal static GameObject Event(BossPhaseController owner, int id, int type,
        Vector3 pos, float f) {
        if (owner == null) return null;
        State st = RaidVfxUtil.StateFor(States, owner);
        switch (type) {
            case 40: {
                Vector3 g = RaidVfxUtil.Ground(pos);
                RaidAudio.PlayOnce("raid_crystal_spawn", g, 0.3f);
                // A zero or negative f falls back to the 1.6 m radius.
                return Create(st, id, g, f > 0f ? f : DefaultRadius);
            }
            case 41: {
                Vector3 g = RaidVfxUtil.Ground(pos);
                RaidAudio.Play("raid_crystal_shatter", g);
                return Shatter(st, id, g);
            }
            case 42:
                RaidAudio.Play("raid_crystal_beam", pos);
                return StartBeams(owner, st, f);
            case 43:
                RaidGimmickVFX.StopCountdown();
                ClearAll(owner, st, f < 0f);
                return null;
            case 44:
                // Plays the sound at the boss when one exists, and at the event position
                // otherwise.
                RaidAudio.Play("raid_crystal_blast", owner.Boss != null ? owner.Boss.transform.position : pos);
                return FailBlast(owner, st, pos);
            default:
                return null;
        }
    }

    // ---- 크리스탈 ----

    private static GameObject Create(State st, int id, Vector3 ground, float radius) {
        GameObject old;
        // Reusing an id kills the earlier crystal before the new one is spawned.
        if (st.Crystals.TryGetValue(id, out old)) RaidVfxUtil.Kill(old);
        st.Crystals.Remove(id);

        GameObject root = RaidVfxUtil.SpawnCrystalOrFallback(
            RaidBundle.Crystal, ground, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f),
            radius, new Color(1f, 0.45f, 0.1f, 1f), RaidVfxUtil.LoopLife(CrystalLife));
        if (root == null) return null;

        RaidVfxUtil.ScaleDisc(root, radius, "Disc");
        st.Crystals[id] = root;
        return root;
    }

    private static GameObject Shatter(State st, int id, Vector3 ground) {
        Vector3 at = ground;
        GameObject cr;
        if (st.Crystals.TryGetValue(id, out cr)) {
            // Shatters where the crystal actually is, and falls back to the event's ground point
            // if the crystal is already gone.
            if (cr != null) at = cr.transform.position;
            RaidVfxUtil.Kill(cr);
            st.Crystals.Remove(id);
        }
        // Runs even when no crystal was tracked, so a stray beam for this id is still removed.
        KillBeam(st, id);
        RaidVfxUtil.Shake(at, 0.6f, 25f);
        return RaidVfxUtil.Spawn(RaidBundle.CrystalShatter, at, Quaternion.identity, ShatterLife);
    }

    // ---- 보스 실드 광선 ----

    private static GameObject StartBeams(BossPhaseController owner, State st, float seconds) {
        // Clears BeamRoot, so any earlier BeamRoutine fails its root check and exits.
        KillBeams(st);
        // Adds a one-second margin after a one-second floor. For example, seconds = 5 gives 6, and
        // 0 or a negative value gives 2.
        float life = Mathf.Max(1f, seconds) + 1f;
        st.BeamUntil = Time.time + life;

        // 프리팹이 없거나 크리스탈이 없으면 줄기를 만들지 않는다(폴백하지 않음).
        GameObject prefab = RaidBundle.Get(RaidBundle.BossShieldBeam);
        if (prefab == null || st.Crystals.Count == 0) return null;

        var root = new GameObject("Rift_RaidShieldBeams");
        // Sets a backstop destroy of at least 60 s. For example, a life of 6 gives 60, and a life
        // of 50 gives 65.
        Object.Destroy(root, Mathf.Max(60f, life + 15f));
        st.BeamRoot = root;

        foreach (KeyValuePair<int, GameObject> kv in st.Crystals) {
            // Destroyed crystals are skipped, so there can be fewer beams than crystal entries.
            if (kv.Value == null) continue;
            GameObject b = Object.Instantiate(prefab,
                kv.Value.transform.position + Vector3.up * BeamStartHeight,
                Quaternion.identity, root.transform);
            st.Beams[kv.Key] = b.transform;
        }

        owner.StartCoroutine(BeamRoutine(owner, st, root));
        return root;
    }

    // 보스를 추적해 줄기를 늘린다.
    private static IEnumerator BeamRoutine(BossPhaseController owner, State st, GameObject root) {
        // Ties the routine to this one root: a new StartBeams or a cleanup changes BeamRoot and
        // stops it.
        while (root != null && st.BeamRoot == root) {
            Character boss = owner != null ? owner.Boss : null;
            if (boss == null || boss.IsDead() || Time.time > st.BeamUntil) {
                KillBeams(st);
                yield break;
            }
            Vector3 target = boss.GetCenterPoint();
            foreach (Transform b in st.Beams.Values) {
                if (b == null) continue;
                Vector3 d = target - b.position;
                float len = d.magnitude;
                // Skips vectors shorter than 0.1 m so LookRotation never gets a near-zero
                // direction.
                if (len < 0.1f) continue;
                b.rotation = Quaternion.LookRotation(d / len, Vector3.up);
                // Stretches only local z, by the distance to the boss's centre.
                b.localScale = new Vector3(1f, 1f, len);
            }
            yield return null;
        }
    }

    private static void KillBeam(State st, int id) {
        Transform b;
        if (!st.Beams.TryGetValue(id, out b)) return;
        // Removes the entry before destroying, so the routine stops finding this beam even if it
        // was already destroyed.
        st.Beams.Remove(id);
        if (b != null) Object.Destroy(b.gameObject);
    }

    private static void KillBeams(State st) {
        st.Beams.Clear();
        RaidVfxUtil.Kill(st.BeamRoot);
        st.BeamRoot = null;
    }

    // 실패 폭발: 크리스탈 전부 파괴 + 보스 위치 충격.
    private static GameObject FailBlast(BossPhaseController owner, State st, Vector3 bossPos) {
        // Every live crystal leaves a shatter effect at its own position before it is destroyed.
        foreach (GameObject cr in st.Crystals.Values) {
            if (cr == null) continue;
            RaidVfxUtil.Spawn(RaidBundle.CrystalShatter, cr.transform.position, Quaternion.identity, ShatterLife);
            Object.Destroy(cr);
        }
        st.Crystals.Clear();
        KillBeams(st);

        Vector3 ground = RaidVfxUtil.Ground(owner.Boss != null ? owner.Boss.transform.position : bossPos);
        // Shakes the ground using the crystal default radius of 1.6 and a strength of 60.
        RaidVfxUtil.Shake(ground, DefaultRadius, 60f);
        GameObject imp = RaidVfxUtil.Spawn(RaidBundle.MeteorImpact, ground, Quaternion.identity, FailImpactLife);
        if (imp != null) imp.transform.localScale = Vector3.one * FailImpactScale;
        return imp;
    }

    // ---- 정리 ----

    private static void ClearAll(BossPhaseController owner, State st, bool immediate) {
        float fade = immediate ? 0f : EndFade;
        RaidVfxUtil.FadeAll(owner, st.Crystals, fade);
        // Kills the beams outright on an immediate clear or when no root exists; otherwise the
        // root fades, and nulling BeamRoot ends BeamRoutine.
        if (immediate || st.BeamRoot == null) {
            KillBeams(st);
            return;
        }
        RaidVfxUtil.FadeAndDestroy(owner, st.BeamRoot, fade);
        st.BeamRoot = null;
        st.Beams.Clear();
    }
}
}
