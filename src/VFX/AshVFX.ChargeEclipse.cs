/*
 * Turns numbered boss events into the visuals and sounds of two attacks: a phase-one charge slash
 * and a phase-two eclipse. EventCharge and EventEclipse switch on the event type and pass work to
 * helpers. Each helper spawns a bundle prefab through AshBundle when one exists, or builds rings,
 * discs and shapes in code otherwise. Static state links the events: _chargeLine lasts from aim to
 * lock until a dash or clear removes it, and _chargeCountGen cancels stale countdowns. The eclipse
 * keeps its sanctuary, sky, brands and sear patches in collections that ClearEclipse empties, and
 * animated pieces update through AshView.Attach callbacks that receive their age.
 */
namespace Rift.VFX;

using Rift.Arena;
using Rift.Audio;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Util;
using UnityEngine;

/// <summary>
/// 재의 군주 연출: 1페이즈 충전 슬래시 + 2페이즈 일식.
/// 번들 프리팹이 있으면 그것을 쓰고, 없으면 코드로 만든 연출로 대신한다.
/// </summary>
internal static partial class AshVFX
{
    // ---- 1페이즈 충전 슬래시 ------------------------------------

    /// <summary>
    /// 사슬 슬래시의 회전 연출: 16각 발판의 홀수 변마다 레인을 세우고,
    /// AshP1Math.SweepProgress에 맞춰 돌린다 (16각이 아니거나 레인 프리팹이 없으면 null).
    /// </summary>
    private static GameObject? ChainLaneStart(Vector3 pos, float length, float charge, float grow, float judgeStart, float rotate, float total, float a0, int sectors)
    {
        // Lanes sit only on odd sectors, so 16 sectors give eight lanes, at s = 1, 3, ..., 15.
        if (sectors != 16 || AshBundle.Get("Rift_FxChainLane") == null) return null;
        GameObject root = new("Rift_AshChainLanes");
        root.transform.position = FloorFx.Marker(pos);
        var laneRenderers = new System.Collections.Generic.List<Renderer>();
        var laneParticles = new System.Collections.Generic.List<ParticleSystem>();
        for (int s = 1; s < sectors; s += 2)
        {
            // Only the horizontal axes follow the slash length. A length of 24 gives a scale of
            // 0.5 on x and z, and y stays 1.
            GameObject lane = AshBundle.Spawn("Rift_FxChainLane", new Vector3(length / 48f, 1f, length / 48f));
            // A failed spawn destroys root together with the lanes already parented to it. No
            // partial fan is left, and the core has not been spawned yet.
            if (lane == null) { Object.Destroy(root); return null; }
            lane.transform.SetParent(root.transform, false);
            // Each sector spans 360/16 = 22.5 degrees, and the lane points at the middle of its
            // sector. For s = 1 the rotation is 90 - 1.5 * 22.5 = 56.25 degrees.
            lane.transform.localRotation = Quaternion.Euler(0f, 90f - (s + 0.5f) * 22.5f, 0f);
            // LaneSet fades only the renderers under the Ground and Walls children. A lane without
            // one of them is skipped for that part.
            foreach (string part in new[] { "Ground", "Walls" })
            {
                Transform pt = lane.transform.Find(part);
                if (pt != null) laneRenderers.AddRange(pt.GetComponentsInChildren<Renderer>(true));
            }
            foreach (string set in new[] { "Flames", "Embers" }) laneParticles.AddRange(SystemsUnder(lane.transform, set));
        }
        Renderer[] laneR = laneRenderers.ToArray();
        ParticleSystem[] laneP = laneParticles.ToArray();
        PlayAll(laneP, false);   // pre-warmed systems idle until it is time
        GameObject? core = AshBundle.Spawn("Rift_FxChainCore", Vector3.one);
        Renderer[] rune = System.Array.Empty<Renderer>();
        ParticleSystem[] charged = System.Array.Empty<ParticleSystem>(),
            igniteP = System.Array.Empty<ParticleSystem>(),
            loopP = System.Array.Empty<ParticleSystem>();
        if (core != null)
        {
            core.transform.position = root.transform.position;
            var runeTransform = core.transform.Find("Rune");
            if (runeTransform != null) rune = runeTransform.GetComponentsInChildren<Renderer>(true);
            charged = SystemsUnder(core.transform, "Charge");
            igniteP = SystemsUnder(core.transform, "Ignite");
            loopP = SystemsUnder(core.transform, "Loop");
            PlayAll(igniteP, false);
            PlayAll(loopP, false);
            // The charge particles are retimed against a 3-second baseline. A charge of 1.5 s
            // gives simulationSpeed 2, and a charge within 0.01 of 3 keeps the prefab's speed.
            if (Mathf.Abs(charge - 3f) > 0.01f)
                foreach (ParticleSystem ps in charged) { var main = ps.main; main.simulationSpeed = 3f / charge; }
            PlayAll(charged, true);
            Object.Destroy(core, total + 4f);   // safety net
        }
        // At the end of the fade, cleanup clears _chainCore only if it still holds this core. A
        // newer chain that replaced it is left alone.
        _chainCore = core;
        LaneSet(laneR, 0f, 1f, 0f, 1f);
        RuneSet(rune, 0f, 1f);
        bool ignited = false, ended = false, loopStopped = false;
        float endAge = 0f, lead = 0f, lastAge = 0f;
        // Calling _chainFade sets endAge to -1 as a marker. On the next frame the callback
        // replaces it with the current age, so the fade counts from that frame.
        _chainFade = () => { if (!ended) { ended = true; endAge = -1f; } };
        AshView.Attach(root, total + 3f, (float age, float life) =>
        {
            if (root == null) return;
            // The frame step is measured from the previous age and clamped at zero. It drives how
            // far lead moves this frame.
            float deltaAge = Mathf.Max(0f, age - lastAge); lastAge = age;
            // The sweep angle is in radians. It is converted and negated for the rotation around
            // the Y axis.
            float ang = AshP1Math.SweepAngle(a0, AshP1Math.SweepProgress(age, judgeStart, rotate));
            root.transform.rotation = Quaternion.Euler(0f, -ang * Mathf.Rad2Deg, 0f);
            // A natural end pins endAge to total rather than the current age, so the fade timing
            // does not depend on frame rate.
            if (!ended && age > total) { ended = true; endAge = total; }
            else if (ended && endAge < 0f) endAge = age;
            // charging rises from 0 to 1 over the charge time. growth starts only once the charge
            // ends: with charge 3 and grow 1, age 3.5 gives growth 0.5.
            float charging = Mathf.Clamp01(age / charge);
            float growth = age < charge ? 0f : Mathf.Clamp01((age - charge) / grow);
            // Ignition runs once, the first frame the age reaches charge. It starts the ignite,
            // loop and lane systems that were left idle at spawn.
            if (!ignited && age >= charge)
            {
                ignited = true;
                PlayAll(igniteP, true);
                PlayAll(loopP, true);
                PlayAll(laneP, true);
            }
            float sinceJudge = age - judgeStart;
            // dir is -1 for the first rotate seconds after judgeStart and +1 for the next rotate
            // seconds. It is 0 before judgeStart, after 2 * rotate, or when rotate is infinite.
            // With rotate 2 and sinceJudge 3, dir is +1.
            float dir = float.IsInfinity(rotate) || sinceJudge <= 0f || sinceJudge >= 2f * rotate ? 0f : (sinceJudge < rotate ? -1f : 1f);
            // lead moves toward dir at 4 units per second, so a swing from -1 to +1 takes 0.5 s.
            lead = Mathf.MoveTowards(lead, dir, deltaAge / 0.25f);
            float laneAlpha = 1f, coreAlpha = 1f, flatAlpha = 1f;
            if (ended)
            {
                float fadeAge = age - endAge;
                // The looping systems are stopped only once, on the first frame after the end,
                // while already emitted particles play out.
                if (!loopStopped)
                {
                    loopStopped = true;
                    PlayAll(loopP, false);
                    PlayAll(laneP, false);
                }
                // Lanes fade over 0.5 s, the core over 0.7 s and the rune over 1.2 s. Removal at
                // 1.8 s comes after all three fades are done.
                laneAlpha = 1f - Mathf.Clamp01(fadeAge / 0.5f);
                coreAlpha = 1f - Mathf.Clamp01(fadeAge / 0.7f);
                flatAlpha = 1f - Mathf.Clamp01(fadeAge / 1.2f);
                if (fadeAge >= 1.8f)
                {
                    if (_chainCore == core) _chainCore = null;
                    if (core != null) Object.Destroy(core);
                    Object.Destroy(root);
                    return;
                }
            }
            LaneSet(laneR, growth, laneAlpha, lead, coreAlpha);
            RuneSet(rune, charging, flatAlpha);
        });
        // The charge sound plays only when PlainsVFX.NearLocal accepts pos within 60.
        if (PlainsVFX.NearLocal(pos, 60f)) ProceduralAudio.PlayGroundChargeSfx(pos, charge, 1f);
        return root;
    }

    /// <summary>
    /// Handles charge-slash types 134 to 139. The meaning of f depends on the type: countdown
    /// seconds for 134, the Lock argument for 136, dash seconds for 137 and the stun argument for
    /// 138.
    /// </summary>
    private static GameObject? EventCharge(BossPhaseController owner, int id, int type, Vector3 pos, float f)
    {
        var p = owner.PhaseParams("fader_charge_slash");
        if (type == 134)
        {
            // Incrementing the generation before starting means any older countdown coroutine sees
            // a mismatch on its next frame and stops.
            owner.StartCoroutine(ChargeCountdown(pos, f, (float)RiftJson.GetNum(p, "lockSeconds", 0.3), ++_chargeCountGen));
            var localPlayer = Player.m_localPlayer;
            // For type 134, id is compared with the local player's ID packed by AshDeck.
            if (localPlayer != null && AshDeck.PackId(localPlayer.GetPlayerID()) == id)
            {
                RiftCenterBanner.Show(RiftLocalization.Get("rift_ash_charge_targeted"), 3f, true);   // only the targeted player sees the banner and ring
                return Track(ProceduralVFX.CreateExpandingRing(owner, FloorFx.Marker(pos), 0.5f, 3f,
                    new Color(1f, 0.55f, 0.12f, 0.95f), Mathf.Max(0.5f, f), 0.1f, 0f));
            }
            return null;
        }
        if (type == 135 || type == 136)
            return ChargeLine(owner, p, id, type, pos, f);
        if (type == 137)
            return ChargeDash(owner, id, pos, f);
        if (type == 138)
        {
            ChargeImpact(owner, id, pos);
            // Only an impact with id 2 also starts the stun visuals.
            if (id == 2) PlainsRageVFX.StunBegin(owner, f);
            return null;
        }
        if (type == 139)
        {
            // Type 139 ends the whole attack. Bumping the generation stops a running countdown,
            // and the line, rocks, meteor and stun visuals are then cleared.
            _chargeCountGen++;
            ClearCharge();
            ClearRocksP1();
            PlainsGiantMeteorVFX.End();
            PlainsRageVFX.StunEnd();
        }
        return null;
    }
    /// <summary>
    /// Counts whole seconds down to the lock, not to the end of the timer. With seconds 5 and lock
    /// 0.3, it shows ceil(4.7) = 5 at the start and then shows 0 through the final lock window. A
    /// number is sent only when it changes, and only while the local player is in the arena at pos.
    /// </summary>
    private static System.Collections.IEnumerator ChargeCountdown(Vector3 pos, float seconds, float lockSeconds, int gen)
    {
        float start = Time.time;
        int lastShown = -1;
        while (gen == _chargeCountGen && Time.time - start < seconds)
        {
            int remaining = Mathf.Max(0, Mathf.CeilToInt(seconds - lockSeconds - (Time.time - start)));
            if (remaining != lastShown && Player.m_localPlayer != null && MistVFX.LocalInArena(pos))
            {
                lastShown = remaining;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, remaining.ToString());
            }
            yield return null;
        }
    }
    /// <summary>
    /// 조준(135)·고정(136) 공통: 충전 선을 놓고, 선이 벽에 닿는지 표시한다.
    /// </summary>
    private static GameObject? ChargeLine(BossPhaseController owner, System.Collections.Generic.Dictionary<string, object> p, int id, int type, Vector3 pos, float f)
    {
        // id carries the line's angle and length, unpacked by AshP1Math.
        AshP1Math.UnpackLine(id, out float angle, out float length);
        float halfWidth = (float)RiftJson.GetNum(p, "halfWidth", 2.0);
        // The first aim or lock event creates the shared line view. Later events move and restyle
        // that same view.
        bool fresh = _chargeLine == null;
        if (fresh) _chargeLine = AshChargeLineView.Create();
        // Length is clamped to at least 0.1, and the view receives the full width, twice
        // halfWidth.
        _chargeLine!.Place(FloorFx.Marker(pos), angle, Mathf.Max(0.1f, length), halfWidth * 2f);
        _chargeLine.SetWall(IsWallEnd(pos, angle, length, (float)RiftJson.GetNum(p, "wallMargin", 3.0)), halfWidth);
        if (type == 135)
        {
            _chargeLine.Touch();
            // The target sound plays only when the line is first created, while the lock sound
            // plays on every lock event.
            if (fresh && PlainsVFX.NearLocal(pos, 60f)) AshChargeSfx.PlayTarget(pos);
        }
        else
        {
            _chargeLine.Lock(f);
            if (PlainsVFX.NearLocal(pos, 60f)) AshChargeSfx.PlayLock(pos, f);
        }
        return _chargeLine.gameObject;
    }
    /// <summary>
    /// 충전 방향 선이 아레나 바닥 가장자리(벽 여유 안쪽)에서 끝나는지.
    /// </summary>
    private static bool IsWallEnd(Vector3 pos, float angle, float length, float wallMargin)
    {
        ArenaLifecycleComponent? arena = MountainSkillCommon.FindArena(pos);
        if (arena == null) return false;
        Vector3 a = arena.transform.position;
        // Uses the horizontal distance of the line's end point from the arena center. With
        // FloorRadius 40 and wallMargin 3, any end point at 36.5 or more counts as a wall hit.
        // Outside any arena the result is false.
        float dx = pos.x + Mathf.Cos(angle) * length - a.x, dz = pos.z + Mathf.Sin(angle) * length - a.z;
        return Mathf.Sqrt(dx * dx + dz * dz) >= arena.FloorRadius - wallMargin - 0.5f;
    }
    /// <summary>
    /// 돌진: 고정된 선을 지우고, 불꽃 자국이 선을 따라 주어진 시간 동안 전진한다.
    /// </summary>
    private static GameObject? ChargeDash(BossPhaseController owner, int id, Vector3 pos, float seconds)
    {
        if (_chargeLine != null) { Object.Destroy(_chargeLine.gameObject); _chargeLine = null; }   // the dash replaces the held line
        AshP1Math.UnpackLine(id, out float angle, out float length);
        // The duration is clamped so the division below never divides by zero. A length of 30 over
        // 0.5 s gives a speed of 60.
        seconds = Mathf.Max(0.05f, seconds);
        float speed = length / seconds;
        Vector3 ground = FloorFx.Surface(pos);
        var start = new AshPoint(ground.x, ground.z);
        GameObject? go = AshBundle.Spawn("Rift_FxChargeTrail", Vector3.one);
        // The prefab path plays all its particles. The fallback builds a single flame-tinted
        // sphere instead.
        if (go != null) foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
        else
        {
            go = new GameObject("Rift_AshChargeTrail");
            var flame = AshFx.Shape(go.transform, "flame", PlainsVFX.PrimMesh(PrimitiveType.Sphere), new Vector3(0f, 0.4f, 0f), new Vector3(1.6f, 0.7f, 1.6f));
            AshFx.Tint(flame, AshFx.WithAlpha(AshFx.Flame, 0.7f));
        }
        go.transform.position = ground;
        // The trail lives 0.6 s past the dash. Each frame AshP1Math.ChargePoint places it, and its
        // height stays at the starting ground y.
        AshView.Attach(go, seconds + 0.6f, (float age, float life) =>
        {
            if (go == null) return;
            AshPoint np = AshP1Math.ChargePoint(start, angle, length, speed, age);
            go.transform.position = new Vector3(np.X, ground.y, np.Z);
        });
        if (PlainsVFX.NearLocal(pos, 60f)) AshChargeSfx.PlayDash(pos);
        return Track(go);
    }
    /// <summary>
    /// Plays the same impact prefab as ChargeImpact, but without rotation or Track, or falls back
    /// to one expanding ring at pos.
    /// </summary>
    internal static void BackShakeBurst(MonoBehaviour host, Vector3 pos)
    {
        GameObject? burst = AshBundle.Spawn("Rift_FxChargeImpact", Vector3.one);
        if (burst == null)
        {
            ProceduralVFX.CreateExpandingRing(host, pos, 0.3f, 3f, new Color(1f, 0.6f, 0.2f, 0.95f), 0.4f, 0f, 0f);
            return;
        }
        burst.transform.position = pos;
        foreach (ParticleSystem ps in burst.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
        Object.Destroy(burst, 4f);
    }
    private static void ChargeImpact(BossPhaseController owner, int kind, Vector3 pos)
    {
        Vector3 center = FloorFx.Marker(pos);
        // Forward is flattened to the ground plane. The rotation below is skipped when the
        // flattened forward is near zero, so LookRotation never gets a zero vector.
        Vector3 fwd = owner.transform.forward; fwd.y = 0f;
        GameObject? burst = AshBundle.Spawn("Rift_FxChargeImpact", Vector3.one);
        if (burst != null)
        {
            // The prefab sits on FloorFx.Surface, while the fallback rings use FloorFx.Marker.
            burst.transform.position = FloorFx.Surface(pos);
            if (fwd.sqrMagnitude > 0.0001f) burst.transform.rotation = Quaternion.LookRotation(fwd);
            foreach (ParticleSystem ps in burst.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            Object.Destroy(burst, 4f);
            Track(burst);
        }
        else
        {
            Track(ProceduralVFX.CreateExpandingRing(owner, center, 1f, 4f, new Color(1f, 0.6f, 0.2f, 0.95f),
                0.5f, 0.1f, 0f));
            Track(ProceduralVFX.CreateExpandingRing(owner, center + Vector3.up * 0.4f, 0.5f, 2.5f,
                new Color(0.9f, 0.85f, 0.7f, 0.8f), 0.4f, 0.1f, 0f));
        }
        // The wall sound and camera shake apply only when pos is within the NearLocal range of 60.
        if (PlainsVFX.NearLocal(pos, 60f))
        {
            AshChargeSfx.PlayWall(pos);
            RaidVfxUtil.Shake(pos, 1.6f, 30f);
        }
    }
    private static void ClearCharge()
    {
        if (_chargeLine != null) Object.Destroy(_chargeLine.gameObject);
        _chargeLine = null;
    }

    // ---- 2페이즈 일식 -------------------------------------------

    private static float EclipseKept => _eclipseSanctuary != null ? _eclipseRadius : 0f;
    private static void ClearEmberMeteors()
    {
        // Destroys the objects in both dictionaries, skipping destroyed entries, and then empties
        // both.
        foreach (GameObject g in EmberMeteors.Values) if (g != null) Object.Destroy(g);
        foreach (GameObject g in EmberRanges.Values) if (g != null) Object.Destroy(g);
        EmberMeteors.Clear();
        EmberRanges.Clear();
    }

    private static GameObject? EventEclipse(BossPhaseController owner, int id, int type, Vector3 pos, float f)
    {
        // Handles eclipse types 190 to 196 and returns null for all of them. Unknown types do
        // nothing.
        switch (type)
        {
            case 190: EclipseStart(owner, pos, f); break;
            // 191 and 192 both move a brand, and only 192 marks it locked.
            case 191: case 192: EclipseMark(owner, id, pos, f, type == 192); break;
            case 193: EclipseBurst(owner, id, pos, f); break;
            case 194: EclipseBlast(owner, pos); break;
            case 195:
                // The result sound receives whether f is below 0.5.
                if (PlainsVFX.NearLocal(pos, 80f)) AshEclipseSfx.PlayResult(pos, f < 0.5f);
                break;
            case 196: ClearEclipse(); break;
        }
        return null;
    }
    private static void ClearEclipse()
    {
        foreach (GameObject g in EclipseObjects) if (g != null) Object.Destroy(g);
        EclipseObjects.Clear();
        // Brands are destroyed here. SearPatches only needs clearing because every patch was also
        // added to EclipseObjects and destroyed above.
        foreach (System.Collections.Generic.KeyValuePair<int, AshBrandView> entry in Brands) if (entry.Value != null) Object.Destroy(entry.Value.gameObject);
        Brands.Clear();
        SearPatches.Clear();
        _eclipseSky = _eclipseSanctuary = null;
        _eclipseRadius = 0f;
    }
    private static GameObject EclipseTrack(GameObject go)
    {
        // Destroyed entries are pruned before each add, so the list does not grow with dead
        // objects.
        EclipseObjects.RemoveAll(g => g == null);
        EclipseObjects.Add(go);
        return go;
    }
    /// <summary>
    /// 번들의 프리팹을 parent 아래에 만든다. 프리팹이 없으면 false - 호출자가
    /// 코드 연출(AshView/AshFx)로 대신한다.
    /// </summary>
    private static bool EclipsePrefab(string name, Transform parent, float scale)
    {
        // The scale is uniform. Callers pass their radius divided by the prefab's base radius.
        GameObject? go = AshBundle.Spawn(name, Vector3.one * scale);
        if (go == null)
        {
            // One warning per prefab and session.
            if (EclipseMissing.Add(name))
                Plugin.Log.LogWarning($"[Rift] 일식 연출: 번들 프리팹 {name} 없음 - 코드 연출로 대신합니다");
            return false;
        }
        // The prefab is parented with local values kept and then centered on the parent.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = Vector3.zero;
        foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
        return true;
    }

    private static void EclipseStart(BossPhaseController owner, Vector3 center, float radius)
    {
        // Any eclipse still present is cleared first, so a repeated start replaces it rather than
        // stacking.
        ClearEclipse();
        var p = owner.PhaseParams("fader_eclipse");
        // The blast time is cast plus channel seconds, which is 2.5 + 10 = 12.5 s with the
        // defaults.
        float blastAt = (float)RiftJson.GetNum(p, "eclipseCastSeconds", 2.5) + (float)RiftJson.GetNum(p, "eclipseChannelSeconds", 10.0);
        int countdown = RiftJson.GetInt(p, "eclipseCountdownSeconds", 3);
        // The sanctuary outlives the blast by the longer of the two stagger times plus 15 s. With
        // the defaults that is 12.5 + 30 + 15 = 57.5 s.
        float linger = blastAt + Mathf.Max((float)RiftJson.GetNum(p, "eclipseStaggerSeconds", 30.0), (float)RiftJson.GetNum(p, "eclipseFailStaggerSeconds", 20.0)) + 15f;
        _eclipseRadius = radius;
        var sanct = new GameObject("Rift_AshEclipseSanctuary");
        sanct.transform.position = FloorFx.Marker(center) + Vector3.up * 0.07f;
        bool sanctuaryPrefab = EclipsePrefab("Rift_FxEclipseSanctuary", sanct.transform, radius / SanctuaryPrefabRadius);
        // The fill disc is built only when the prefab is missing, while both edge rings are always
        // drawn.
        MeshRenderer? fill = sanctuaryPrefab ? null : AshFx.Disc(sanct.transform, "fill", radius, 0f);
        LineRenderer edge = AshFx.Ring(sanct.transform, "edge", radius, 0.35f, EclipseSafe, 0.04f);
        LineRenderer high = AshFx.Ring(sanct.transform, "edgeHigh", radius, 0.12f, EclipseSafe, 0.55f);
        AshView.Attach(sanct, linger, (float age, float _) =>
        {
            // glow oscillates between 0 and 1 with a period of about 2.5 s.
            float glow = 0.5f + 0.5f * Mathf.Sin(age * 2.5f);
            if (fill != null) AshFx.Tint(fill, AshFx.WithAlpha(EclipseSafe, 0.14f + 0.08f * glow));
            if (edge != null) edge.startColor = edge.endColor = AshFx.WithAlpha(EclipseSafe, 0.75f + 0.25f * glow);
            if (high != null) high.startColor = high.endColor = AshFx.WithAlpha(EclipseSafe, 0.35f + 0.2f * glow);
        });
        _eclipseSanctuary = EclipseTrack(sanct);
        foreach (System.Collections.Generic.KeyValuePair<int, AshRubbleView> entry in Rubble)
        {
            int gid = entry.Key;
            AshRubbleView rubble = entry.Value;
            // Rubble with gid 1000 or above, null rubble and fallen rubble gets no safe-zone ring.
            // The rings that are drawn vanish 0.5 s after the blast time.
            if (gid >= 1000 || rubble == null || !rubble.Standing) continue;
            var mark = new GameObject("Rift_AshEclipseRubbleMark");
            mark.transform.position = rubble.transform.position;
            AshFx.Ring(mark.transform, "safe", rubble.Radius, 0.18f, EclipseSafe, rubble.Top + 0.15f);
            Object.Destroy(mark, blastAt + 0.5f);
            EclipseTrack(mark);
        }
        var sky = new GameObject("Rift_AshEclipseSky");
        sky.transform.position = center;
        MeshRenderer? sun = null; LineRenderer? corona = null;
        if (!EclipsePrefab("Rift_FxEclipseSky", sky.transform, 1f))
        {
            sun = AshFx.Shape(sky.transform, "sun", PlainsVFX.PrimMesh(PrimitiveType.Sphere), new Vector3(0f, 32f, 0f), Vector3.one * 7f);
            corona = AshFx.Ring(sky.transform, "corona", 4.4f, 0.9f, AshFx.Ember, 32f);
        }
        // shown starts above countdown so that the first number in range is accepted.
        int shown = countdown + 1;
        AshView.Attach(sky, blastAt + 1f, (float age, float _) =>
        {
            float darkening = Mathf.Clamp01(age / blastAt);
            if (sun != null) AshFx.Tint(sun, new Color(0.02f, 0.01f, 0.01f, 0.35f + 0.65f * darkening));
            if (corona != null) corona.startColor = corona.endColor = AshFx.WithAlpha(Color.Lerp(EclipseSafe, AshFx.Red, darkening), 0.9f);
            // n is the whole number of seconds left until the blast. With blastAt 12.5 and
            // countdown 3, 3 appears at age 9.5, 2 at 10.5 and 1 at 11.5. Each value shows once
            // because it must be lower than shown.
            int n = Mathf.CeilToInt(blastAt - age);
            if (n >= 1 && n <= countdown && n < shown)
            {
                shown = n;
                if (MistVFX.LocalInArena(center))
                {
                    RiftCenterBanner.Show(n.ToString(), 0.9f, true);
                    AshEclipseSfx.PlayCount(center);
                }
            }
        });
        _eclipseSky = EclipseTrack(sky);
        if (PlainsVFX.NearLocal(center, 80f))
        {
            AshEclipseSfx.PlayCast(center);
            RaidVfxUtil.Shake(center, 1.2f, 60f);
        }
        // The ambient sound is attached to the sky object's transform.
        AshEclipseSfx.StartAmbient(sky.transform);
    }
    private static void EclipseMark(BossPhaseController owner, int id, Vector3 pos, float remain, bool locked)
    {
        // A brand is created when none exists for this id or the stored one was destroyed.
        bool fresh = !Brands.TryGetValue(id, out AshBrandView? b) || b == null;
        if (fresh)
        {
            float radius = (float)RiftJson.GetNum(owner.PhaseParams("fader_eclipse"), "eclipseBrandRadius", 2.5);
            b = AshBrandView.Create(FloorFx.Marker(pos), radius);
            if (!EclipsePrefab("Rift_FxSunBrand", b!.transform, radius / BrandPrefabRadius)) b.AddFill();
            Brands[id] = b;
        }
        // lockedNow is read before Move, so it compares against the brand's state from before this
        // event.
        bool lockedNow = locked && !b!.Locked;
        b!.Move(FloorFx.Marker(pos), locked, remain);
        if (PlainsVFX.NearLocal(pos, 50f))
        {
            // The mark sound plays only for a new unlocked brand, and the lock sound only on the
            // event that first locks it.
            if (fresh && !locked) AshEclipseSfx.PlayMark(pos);
            else if (lockedNow) AshEclipseSfx.PlayLock(pos);
        }
    }
    private static void EclipseBurst(BossPhaseController owner, int id, Vector3 pos, float radius)
    {
        // The brand for this id is removed and replaced by a sear patch at the burst position.
        if (Brands.TryGetValue(id, out AshBrandView? mine) && mine != null) Object.Destroy(mine.gameObject);
        Brands.Remove(id);
        Vector3 center = FloorFx.Marker(pos);
        Track(ProceduralVFX.CreateExpandingRing(owner, center, 0.3f, radius, AshFx.WithAlpha(EclipseCrimson, 0.95f), 0.35f, 0.1f, 0f));
        var patch = new GameObject("Rift_AshSearPatch");
        patch.transform.position = center;
        // The prefab scale uses BrandPrefabRadius, the same base as the brand itself.
        if (!EclipsePrefab("Rift_FxSearPatch", patch.transform, radius / BrandPrefabRadius)) AshFx.Tint(AshFx.Disc(patch.transform, "fill", radius, 0.01f), AshFx.WithAlpha(EclipseSear, 0.65f));
        LineRenderer edge = AshFx.Ring(patch.transform, "edge", radius, 0.16f, AshFx.Ember, 0.03f);
        // The patch edge pulses and lives 30 s, unless a blast or clear removes it first.
        AshView.Attach(patch, 30f, (float age, float _) => { if (edge != null) edge.startColor = edge.endColor = AshFx.WithAlpha(AshFx.Ember, 0.6f + 0.35f * Mathf.Sin(age * 7f)); });
        // The patch goes in both lists: SearPatches for the blast's delayed removal and
        // EclipseObjects for ClearEclipse.
        SearPatches.Add(EclipseTrack(patch));
        if (PlainsVFX.NearLocal(pos, 30f))
        {
            AshEclipseSfx.PlayBurst(pos);
            RaidVfxUtil.Shake(pos, 0.6f, 20f);
        }
    }
    private static void EclipseBlast(BossPhaseController owner, Vector3 center)
    {
        // The blast removes the sky. Each sear patch then lasts searLinger more seconds, 2 by
        // default.
        if (_eclipseSky != null) Object.Destroy(_eclipseSky);
        float searLinger = (float)RiftJson.GetNum(owner.PhaseParams("fader_eclipse"), "eclipseSearLingerSeconds", 2.0);
        foreach (GameObject g in SearPatches) if (g != null) Object.Destroy(g, searLinger);
        SearPatches.Clear();
        Vector3 c = FloorFx.Marker(center);
        var blast = new GameObject("Rift_AshEclipseBlast");
        blast.transform.position = c;
        if (!EclipsePrefab("Rift_FxEclipseBlast", blast.transform, 1f))
        {
            ArenaLifecycleComponent? arena = MountainSkillCommon.FindArena(center);
            // The fallback rings expand from the sanctuary radius, at least 1, out to the arena
            // floor radius, or to 48 outside an arena. The three rings use different colors,
            // timings and offsets.
            float fill = Mathf.Max(1f, _eclipseRadius);
            float ring = arena != null ? arena.FloorRadius : 48f;
            Track(ProceduralVFX.CreateExpandingRing(owner, c, fill, ring, AshFx.WithAlpha(AshFx.Red, 0.95f), 0.9f, 0.1f, 0f));
            Track(ProceduralVFX.CreateExpandingRing(owner, c, fill, ring, AshFx.WithAlpha(AshFx.Ember, 0.9f), 0.9f, 1.2f, 0.12f));
            Track(ProceduralVFX.CreateExpandingRing(owner, c, fill, ring, AshFx.WithAlpha(EclipseSear, 0.9f), 1.2f, 0.5f, 0.2f));
        }
        // The blast object is destroyed after 6 s and also tracked, so ClearEclipse can remove it
        // sooner.
        Object.Destroy(blast, 6f);
        EclipseTrack(blast);
        if (PlainsVFX.NearLocal(center, 80f))
        {
            AshEclipseSfx.PlayBlast(center);
            RaidVfxUtil.Shake(center, 1.6f, 70f);
        }
    }
}
