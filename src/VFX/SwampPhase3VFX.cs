/*
 * Drives the client-side presentation of the swamp boss's third phase: sounds, camera shake,
 * spawned visuals and centered guide messages. Event routes numbered event types from a
 * BossPhaseController to handlers for the intro, rest countdown, enrage, breath rocks, flood
 * steps, rope and beam. PlayerResult reacts to outcomes reported for the local player. All state
 * is static and shared, and _owner remembers the last controller that sent an event. Type 5 takes
 * a snapshot of whether the local player is in the arena and resets the damage flag, and
 * GimmickEnd later uses both to decide whether to play the clear cue.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Audio;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.VFX
{
    internal static class SwampPhase3VFX
    {
        /// <summary>
        /// Pillar views for the current breath rocks; cleared immediately when a new set starts
        /// with id 0, or sunk by BreathEnd.
        /// </summary>
        static readonly List<SwampPhase3Gimmicks.PillarView> Rocks = new List<SwampPhase3Gimmicks.PillarView>();
        /// <summary>
        /// Pillar views for the current flood steps; handled the same way as Rocks, but ended by
        /// FloodEnd.
        /// </summary>
        static readonly List<SwampPhase3Gimmicks.PillarView> Steps = new List<SwampPhase3Gimmicks.PillarView>();
        /// <summary>
        /// Shadow fades cast from the breath source onto each rock, made in RockRiseEffects.
        /// </summary>
        static readonly List<SwampPhase3Gimmicks.ShadowFade> Shadows = new List<SwampPhase3Gimmicks.ShadowFade>();
        /// <summary>
        /// Last controller that sent an Event; ClearFor compares callers against it.
        /// </summary>
        static BossPhaseController _owner;
        /// <summary>
        /// Set to now + 40 s when a rock or step set begins (id 0), on breath charge and on flood
        /// warn; reset to 0 by BreathEnd, FloodEnd and ClearVisuals.
        /// </summary>
        static float _suppressUntil;
        static SwampPhase3Gimmicks.FloodView _flood;
        static SwampPhase3Gimmicks.BoneRopeView _rope;
        static SwampPhase3Gimmicks.BeamSweepView _beam;
        static GameObject _breathWarn, _rest;
        static AudioSource _restLoop, _floodLoop;
        /// <summary>
        /// Text of the last guide message that is still open for merging; empty once it has been
        /// merged.
        /// </summary>
        static string _lastGuide = "";
        static float _lastGuideTime = -10f;
        /// <summary>
        /// Throttle timestamps start at -10 so the first hit of each kind always passes its
        /// interval check.
        /// </summary>
        static float _floodHitGuide = -10f, _beamHitGuide = -10f, _lastTick = -10f;
        /// <summary>
        /// Generation counter; a RestRoutine whose captured generation no longer matches stops
        /// itself.
        /// </summary>
        static int _restGen;
        /// <summary>
        /// Makes sure the breath-safe guide appears once per breath charge.
        /// </summary>
        static bool _breathSafeShown;
        static bool _gimmickLocalIn, _localDamaged;
        /// <summary>
        /// Counters for LimitedPlay's 0.15 s window.
        /// </summary>
        static int _risePlayed; static float _riseWindow = -10f;
        const float GuideMergeWindow = 0.5f;
        /// <summary>
        /// Stays Vector3.zero until a breath is charged; RockRiseEffects casts no shadows while it
        /// is zero.
        /// </summary>
        static Vector3 _breathSource;
        /// <summary>
        /// Set by FloodWarn and read by Step to pick the highlight colour.
        /// </summary>
        static bool _enragedFlood;

        /// <summary>
        /// True until the timestamp in _suppressUntil passes.
        /// </summary>
        internal static bool SuppressFriendship => Time.time < _suppressUntil;

        /// <summary>
        /// Requires a living local player, and checks the boss's position against the mist arena
        /// test, falling back to the controller's own position when there is no boss.
        /// </summary>
        internal static bool LocalInArena(BossPhaseController owner)
        {
            Character boss = owner != null ? owner.Boss : null;
            return Player.m_localPlayer != null && !Player.m_localPlayer.IsDead()
                && MistVFX.LocalInArena(boss != null ? boss.transform.position : owner.transform.position);
        }

        /// <summary>
        /// Shows a localized text as a centered message, but only to a local player inside the
        /// arena; texts that come back empty are dropped.
        /// </summary>
        internal static void Guide(BossPhaseController owner, string key, params object[] args)
        {
            if (owner == null || !LocalInArena(owner)) return;
            string t = RiftSwampPhase3Texts.Get(key, args);
            if (t.Length == 0) return;
            float now = Time.time;
            // Two messages within 0.5 s are shown together. For example, A at t=10.0 is shown
            // alone; B at 10.3 becomes "A\nB" and clears _lastGuide; C at 10.4 is then shown alone
            // and becomes the new base.
            if (_lastGuide.Length > 0 && now - _lastGuideTime <= GuideMergeWindow) { t = _lastGuide + "\n" + t; _lastGuide = ""; }
            else { _lastGuide = t; _lastGuideTime = now; }
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, t);
        }

        /// <summary>
        /// The flag set here stops the gimmick-clear cue for the current gimmick.
        /// </summary>
        internal static void MarkLocalDamaged() { _localDamaged = true; }

        /// <summary>
        /// Reads a numeric phase parameter for the named skill, returning fb when the key is
        /// absent.
        /// </summary>
        static float Num(BossPhaseController o, string skill, string key, double fb)
        { return (float)RiftJson.GetNum(o.PhaseParams(skill), key, fb); }

        // 솟는 레이어 최대 3개 동시, 0.15초 창 단위로 제한
        static void LimitedPlay(string name, Vector3 pos)
        {
            // The window restarts once more than 0.15 s has passed. Because of the post-increment,
            // the fourth and later calls in one window still count but play nothing.
            if (Time.time - _riseWindow > 0.15f) { _riseWindow = Time.time; _risePlayed = 0; }
            if (_risePlayed++ < 3) SwampPhase3Audio.Play(name, pos);
        }

        /// <summary>
        /// The meaning of id and data depends on the type. Types 1, 4, 10, 20, 30 and 40 return the
        /// object they spawn; the others, and unknown types, return null.
        /// </summary>
        internal static GameObject Event(BossPhaseController owner, int id, int type, Vector3 pos, Vector3 data)
        {
            if (owner == null) return null;
            _owner = owner;
            switch (type)
            {
                case 1: return Intro(owner, pos, data.x);
                case 2: RestStart(owner, id, pos, data.x); break;
                case 3: RestEnd(owner, pos); break;
                // The Aura child is moved onto the boss with its world pose kept, so it follows
                // the boss while the rest of the effect stays at pos.
                case 4:
                {
                    GameObject e = SwampPhase3PrefabVFX.Enrage(owner, pos);
                    Transform aura = e != null ? e.transform.Find("Aura") : null;
                    if (aura != null && owner.Boss != null) aura.SetParent(owner.Boss.transform, true);
                    SwampPhase3Audio.Play("swamp_p3_enrage", pos);
                    GameCamera.instance?.AddShake(pos, 40f, 2f);
                    Guide(owner, "rift_p3_enrage");
                    return e;
                }
                // Gimmick start: records arena presence and clears the damage flag that GimmickEnd
                // checks.
                case 5:
                    _gimmickLocalIn = LocalInArena(owner); _localDamaged = false;
                    if (_gimmickLocalIn) SwampPhase3Audio.Play2D("swamp_p3_gimmick_sting"); break;
                case 6: ClearVisuals(); break;
                // id picks a guide key, clamped into range; for example, id 99 with five keys
                // picks Keys[4]. A data.x of 0 or more is passed rounded as a format argument, and
                // a negative value means no argument.
                case 7:
                    if (data.x >= 0f) Guide(owner, RiftSwampPhase3Texts.Keys[Mathf.Clamp(id, 0, RiftSwampPhase3Texts.Keys.Length - 1)], Mathf.RoundToInt(data.x));
                    else Guide(owner, RiftSwampPhase3Texts.Keys[Mathf.Clamp(id, 0, RiftSwampPhase3Texts.Keys.Length - 1)]);
                    if (id == RiftSwampPhase3Texts.IndexOf("rift_p3_rope_spikes")) SwampPhase3Audio.Play("swamp_p3_rope_spike_cue", pos);
                    break;
                case 8: SwampPhase3PrefabVFX.HitFx(pos + Vector3.up * 1.5f, 3); break;
                case 10: return Rock(owner, id, pos, data);
                case 11: BreathCharge(owner, id, pos, data); break;
                case 12: BreathBlast(owner, id, pos); break;
                case 14: BreathEnd(owner, pos); break;
                case 20: return Step(owner, id, pos, data);
                case 21: FloodWarn(owner, id, pos, data); break;
                case 22: FloodRise(owner, pos, data); break;
                case 23: FloodRecede(owner, pos, data.x); break;
                case 24: FloodEnd(owner, pos); break;
                case 30: return RopeStart(owner, id, pos, data);
                // Ends the rope view, then runs the shared gimmick end check.
                case 31: if (_rope != null) _rope.End(); GimmickEnd(owner); break;
                case 40: return BeamStart(owner, id, pos, data);
                case 41: if (_beam != null) _beam.End(); GimmickEnd(owner); break;
            }
            return null;
        }

        /// <summary>
        /// Clears any leftover visuals before the intro; the shock sound and shake follow 0.4 s
        /// later through a coroutine on the controller.
        /// </summary>
        static GameObject Intro(BossPhaseController owner, Vector3 pos, float seconds)
        {
            ClearVisuals();
            SwampPhase3Audio.Play("swamp_p3_intro_roar", pos);
            Guide(owner, "rift_p3_start");
            owner.StartCoroutine(IntroShock(pos));
            return SwampPhase3PrefabVFX.Intro(owner, pos);
        }
        static IEnumerator IntroShock(Vector3 pos)
        {
            yield return new WaitForSeconds(0.4f);
            SwampPhase3Audio.Play("swamp_p3_intro_shock", pos);
            GameCamera.instance?.AddShake(pos, 40f, 3f);
        }
        /// <summary>
        /// RestEndInternal bumps the generation and tears down any previous rest; the next
        /// increment then gives this rest its own generation. The marker sits at 0.8 × the boss
        /// height (6 when there is no boss) above pos, so h=6 puts it 4.8 units up, and it is
        /// parented to the boss.
        /// </summary>
        static void RestStart(BossPhaseController owner, int round, Vector3 pos, float seconds)
        {
            RestEndInternal();
            int gen = ++_restGen;
            Guide(owner, "rift_p3_rest_start", Mathf.RoundToInt(seconds));
            SwampPhase3Audio.Play("swamp_p3_rest_start", pos);
            Character ch = owner.Boss;
            float h = ch != null ? ch.GetHeight() : 6f;
            _rest = SwampPhase3PrefabVFX.Rest(pos + Vector3.up * h * 0.8f, h);
            if (ch != null && _rest != null) _rest.transform.SetParent(ch.transform, true);
            owner.StartCoroutine(RestRoutine(owner, gen, seconds, h));
        }
        /// <summary>
        /// After 0.8 s this starts the loop, then shows a countdown once the remaining time is at
        /// or below restCountdownFrom (default 3). CeilToInt makes 2.4 s left show 3. Each new
        /// number is written once, with a tick for a local player in the arena. The text is created
        /// the first time it is needed, under the rest marker.
        /// </summary>
        static IEnumerator RestRoutine(BossPhaseController owner, int gen, float seconds, float height)
        {
            float end = Time.time + seconds;
            yield return new WaitForSeconds(0.8f);
            if (gen != _restGen || owner == null) yield break;
            _restLoop = SwampPhase3Audio.StartLoop("swamp_p3_rest_loop", owner.Boss != null ? owner.Boss.transform : null, owner.transform.position);
            int from = Mathf.RoundToInt(Num(owner, "bone_cycle", "restCountdownFrom", 3));
            TextMesh text = null;
            int last = 0;
            while (gen == _restGen && owner != null && Time.time < end)
            {
                int n = Mathf.CeilToInt(end - Time.time);
                if (n >= 1 && n <= from && n != last)
                {
                    last = n;
                    if (text == null && owner.Boss != null && _rest != null)
                    {
                        text = SwampJarPrefabVFX.Text(_rest.transform, "Count", 0.12f, Vector3.up * 2f);
                        text.color = new Color(1f, 0.25f, 0.2f, 1f);
                        text.gameObject.AddComponent<Billboard>();
                    }
                    if (text != null) text.text = n.ToString();
                    if (LocalInArena(owner)) SwampPhase3Audio.Play2D("swamp_p3_rest_tick");
                }
                yield return null;
            }
        }
        static void RestEnd(BossPhaseController owner, Vector3 pos)
        { RestEndInternal(); SwampPhase3Audio.Play("swamp_p3_rest_end", pos); Guide(owner, "rift_p3_rest_end"); }
        /// <summary>
        /// Bumping _restGen ends any running RestRoutine on its next frame; the marker is destroyed
        /// after 0.5 s.
        /// </summary>
        static void RestEndInternal()
        {
            _restGen++;
            SwampPhase3Audio.StopLoop(_restLoop); _restLoop = null;
            if (_rest != null) Object.Destroy(_rest, 0.5f);
            _rest = null;
        }

        /// <summary>
        /// id 0 starts a new set by clearing the old rocks and shadows. The data components go to a
        /// type-0 white pillar, and data.x is also used as the shadow radius.
        /// </summary>
        static GameObject Rock(BossPhaseController owner, int id, Vector3 pos, Vector3 data)
        {
            if (id == 0) { ClearRocks(); _suppressUntil = Time.time + 40f; }
            SwampPhase3Gimmicks.PillarView v = SwampPhase3Gimmicks.Pillar(owner, 0, pos, data.x, data.y, data.z, Color.white);
            Rocks.Add(v);
            owner.StartCoroutine(RockRiseEffects(owner, v, pos, data.x));
            return v.gameObject;
        }
        /// <summary>
        /// At 1 s the rise sound plays, plus a shake for a local player within 5 horizontal units.
        /// At 2.2 s a shadow of radius + 0.15 aiming for 0.35 opacity is added, unless the rock or
        /// owner is gone or no breath source is set.
        /// </summary>
        static IEnumerator RockRiseEffects(BossPhaseController owner, SwampPhase3Gimmicks.PillarView v, Vector3 pos, float radius)
        {
            yield return new WaitForSeconds(1.0f);
            if (v == null) yield break;
            LimitedPlay("swamp_p3_rock_rise", pos);
            Player local = Player.m_localPlayer;
            if (local != null && Horizontal(local.transform.position, pos) <= 5f)
                GameCamera.instance?.AddShake(pos, 8f, 0.8f);
            yield return new WaitForSeconds(1.2f);
            if (v == null || owner == null) yield break;
            Vector3 s = _breathSource;
            if (s == Vector3.zero) yield break;
            SwampPhase3Gimmicks.ShadowFade sh = SwampPhase3Gimmicks.Shadow(s, pos, radius + 0.15f, pos.y, 12f);
            if (sh != null) { sh.Target = 0.35f; Shadows.Add(sh); }
        }
        static float Horizontal(Vector3 a, Vector3 b)
        { return Rift.Boss.Skills.SwampSkillCommon.Horizontal(a, b); }

        /// <summary>
        /// data.x is the charge time, used for the warning, the charge sound and the rounded guide
        /// number.
        /// </summary>
        static void BreathCharge(BossPhaseController owner, int seed, Vector3 pos, Vector3 data)
        {
            _breathSource = pos;
            _breathSafeShown = false;
            _suppressUntil = Time.time + 40f;
            if (_breathWarn != null) Object.Destroy(_breathWarn);
            _breathWarn = SwampPhase3PrefabVFX.BreathWarn(owner, pos, data.x);
            SwampPhase3Audio.PlayCharge("swamp_p3_breath_charge", pos, data.x);
            Guide(owner, "rift_p3_breath_warn", Mathf.RoundToInt(data.x));
        }
        static void BreathBlast(BossPhaseController owner, int k, Vector3 pos)
        {
            if (_breathWarn != null) { Object.Destroy(_breathWarn); _breathWarn = null; }
            // The blast size is rockMaxFromBoss + 20 and never under 20, so the default 20 gives
            // 40.
            Collect(SwampPhase3PrefabVFX.BreathBlast(owner, pos, Mathf.Max(20f, Num(owner, "poison_breath", "rockMaxFromBoss", 20) + 20f)), owner);
            // Blast 1 uses a fourth argument of 1 and a 2.5 shake; other blasts use 0.85 and a 1.5
            // shake. Existing shadows then flash.
            SwampPhase3Audio.Play("swamp_p3_breath_blast", pos, 0f, k == 1 ? 1f : 0.85f);
            GameCamera.instance?.AddShake(pos, 60f, k == 1 ? 2.5f : 1.5f);
            foreach (SwampPhase3Gimmicks.ShadowFade sh in Shadows) if (sh != null) sh.Flash();
        }
        /// <summary>
        /// Rocks sink instead of vanishing, shadows fade to 0 and are destroyed after 0.6 s, and
        /// suppression ends before the gimmick end check.
        /// </summary>
        static void BreathEnd(BossPhaseController owner, Vector3 pos)
        {
            if (_breathWarn != null) { Object.Destroy(_breathWarn); _breathWarn = null; }
            foreach (SwampPhase3Gimmicks.PillarView v in Rocks) if (v != null) { v.Sink(); LimitedPlay("swamp_p3_rock_sink", v.transform.position); }
            Rocks.Clear();
            foreach (SwampPhase3Gimmicks.ShadowFade sh in Shadows) if (sh != null) { sh.Target = 0f; DestroyLater(sh.gameObject, 0.6f); }
            Shadows.Clear();
            _suppressUntil = 0f;
            GimmickEnd(owner);
        }
        /// <summary>
        /// Immediate removal, used when a new rock set starts and by ClearVisuals.
        /// </summary>
        static void ClearRocks()
        {
            foreach (SwampPhase3Gimmicks.PillarView v in Rocks) if (v != null) Object.Destroy(v.gameObject);
            Rocks.Clear();
            foreach (SwampPhase3Gimmicks.ShadowFade sh in Shadows) if (sh != null) Object.Destroy(sh.gameObject);
            Shadows.Clear();
        }
        static void DestroyLater(GameObject go, float t) { Object.Destroy(go, t); }

        static GameObject Step(BossPhaseController owner, int id, Vector3 pos, Vector3 data)
        {
            if (id == 0) { ClearSteps(); _suppressUntil = Time.time + 40f; }
            // A step is gold only when id % 10 is at least 1, mire_flood has parameters and the
            // flood is enraged; otherwise it is teal. For example, an enraged id 12 is gold and id
            // 10 is teal.
            bool hi = id % 10 >= 1 && owner.PhaseParams("mire_flood").Count > 0 && _enragedFlood;
            SwampPhase3Gimmicks.PillarView v = SwampPhase3Gimmicks.Pillar(owner, 1, pos, data.x, data.y, data.z,
                hi ? new Color(1f, 0.85f, 0.2f, 1f) : SwampPhase3PrefabVFX.Teal);
            Steps.Add(v);
            owner.StartCoroutine(StepRiseSound(v, pos));
            return v.gameObject;
        }
        static IEnumerator StepRiseSound(SwampPhase3Gimmicks.PillarView v, Vector3 pos)
        {
            yield return new WaitForSeconds(1.0f);
            if (v != null) LimitedPlay("swamp_p3_step_rise", pos);
        }
        /// <summary>
        /// enraged == 1 marks a high flood, which changes the guide key and step colours. The
        /// warning radius is the arena floor radius when a boss and an arena exist, and 30
        /// otherwise.
        /// </summary>
        static void FloodWarn(BossPhaseController owner, int enraged, Vector3 center, Vector3 data)
        {
            _enragedFlood = enraged == 1;
            _suppressUntil = Time.time + 40f;
            float maxR = owner.Boss != null && MountainSkillCommon.FindArena(center) != null ? MountainSkillCommon.FindArena(center).FloorRadius : 30f;
            Collect(SwampPhase3PrefabVFX.FloodWarn(owner, center, maxR, data.x), owner);
            SwampPhase3Audio.Play("swamp_p3_flood_warn", center);
            Guide(owner, _enragedFlood ? "rift_p3_flood_warn_high" : "rift_p3_flood_warn", Mathf.RoundToInt(data.x));
        }
        /// <summary>
        /// Replaces any existing flood surface. The FloodView receives the material and surge, then
        /// Begin gets the base height and data.x and data.y. The loop sound starts after data.y
        /// seconds.
        /// </summary>
        static void FloodRise(BossPhaseController owner, Vector3 center, Vector3 data)
        {
            Arena.ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(center);
            float maxR = arena != null ? arena.FloorRadius : 30f;
            if (_flood != null) Object.Destroy(_flood.gameObject);
            GameObject fgo = SwampPhase3PrefabVFX.FloodSurface(center, maxR, out Material mat, out GameObject surge);
            _flood = fgo.AddComponent<SwampPhase3Gimmicks.FloodView>();
            _flood.Water = mat; _flood.Surge = surge;
            _flood.Begin(center.y, data.x, data.y);
            owner.StartCoroutine(FloodLoopAfter(data.y));
            SwampPhase3Audio.Play("swamp_p3_flood_rise", center);
            GameCamera.instance?.AddShake(center, 60f, 1f);
        }
        static IEnumerator FloodLoopAfter(float rise)
        {
            yield return new WaitForSeconds(rise);
            // Starts the loop only if the flood still exists and no loop is already playing.
            if (_flood != null && _floodLoop == null) _floodLoop = SwampPhase3Audio.StartLoop("swamp_p3_flood_loop", _flood.transform, _flood.transform.position);
        }
        /// <summary>
        /// The loop stops first, then the surface recedes over the given seconds.
        /// </summary>
        static void FloodRecede(BossPhaseController owner, Vector3 center, float seconds)
        {
            SwampPhase3Audio.StopLoop(_floodLoop); _floodLoop = null;
            if (_flood != null) _flood.Recede(seconds);
            SwampPhase3Audio.Play("swamp_p3_flood_recede", center);
            Guide(owner, "rift_p3_flood_end");
        }
        /// <summary>
        /// Steps sink and the flood is destroyed after 1 s; suppression ends before the gimmick end
        /// check.
        /// </summary>
        static void FloodEnd(BossPhaseController owner, Vector3 center)
        {
            foreach (SwampPhase3Gimmicks.PillarView v in Steps) if (v != null) { v.Sink(); LimitedPlay("swamp_p3_step_sink", v.transform.position); }
            Steps.Clear();
            if (_flood != null) Object.Destroy(_flood.gameObject, 1f);
            _flood = null;
            _suppressUntil = 0f;
            GimmickEnd(owner);
        }
        static void ClearSteps()
        {
            foreach (SwampPhase3Gimmicks.PillarView v in Steps) if (v != null) Object.Destroy(v.gameObject);
            Steps.Clear();
        }

        static GameObject RopeStart(BossPhaseController owner, int seed, Vector3 s, Vector3 data)
        {
            // Replaces any existing rope; data.z above 0.5 is passed as a true flag.
            if (_rope != null) Object.Destroy(_rope.gameObject);
            _rope = SwampPhase3Gimmicks.BoneRopeView.Create(owner, seed, s, data.x, data.y, data.z > 0.5f);
            Guide(owner, "rift_p3_rope_warn");
            return _rope.gameObject;
        }
        static GameObject BeamStart(BossPhaseController owner, int seed, Vector3 s, Vector3 data)
        {
            if (_beam != null) Object.Destroy(_beam.gameObject);
            _beam = SwampPhase3Gimmicks.BeamSweepView.Create(owner, seed, s, data.x, data.y, data.z > 0.5f);
            // Both guides are sent in the same frame, so Guide's merge window shows them as one
            // two-line message.
            Guide(owner, "rift_p3_beam_warn");
            Guide(owner, "rift_p3_beam_tip");
            return _beam.gameObject;
        }
        /// <summary>
        /// Plays the clear cue only if the local player was in the arena at gimmick start, took no
        /// damage since, and is still in the arena. The snapshot is then reset, so a later end
        /// without a new start stays silent.
        /// </summary>
        static void GimmickEnd(BossPhaseController owner)
        {
            if (_gimmickLocalIn && !_localDamaged && LocalInArena(owner))
            {
                SwampPhase3Audio.Play2D("swamp_p3_gimmick_clear");
                Guide(owner, "rift_p3_gimmick_clear");
            }
            _gimmickLocalIn = false;
        }

        static void Collect(GameObject go, BossPhaseController owner) { }

        /// <summary>
        /// Ignores results for any player but the local one. Code 1 is a blocked breath, 2 a breath
        /// hit showing the rounded value, 3 a flood tick and 4 a beam hit. Codes 2 to 4 mark the
        /// player as damaged.
        /// </summary>
        internal static void PlayerResult(BossPhaseController owner, long playerId, int code, float value)
        {
            Player p = Player.m_localPlayer;
            if (owner == null || p == null || p.GetPlayerID() != playerId) return;
            Vector3 pos = p.transform.position;
            switch (code)
            {
                case 1:
                    SwampPhase3Audio.Play2D("swamp_p3_breath_blocked", 0.3f);
                    if (!_breathSafeShown) { _breathSafeShown = true; Guide(owner, "rift_p3_breath_safe"); }
                    break;
                case 2:
                    _localDamaged = true;
                    SwampPhase3PrefabVFX.HitFx(pos, 1);
                    SwampPhase3Audio.Play2D("swamp_p3_breath_hit", 0.3f);
                    Guide(owner, "rift_p3_breath_hit", Mathf.RoundToInt(value));
                    break;
                case 3:
                    _localDamaged = true;
                    SwampPhase3PrefabVFX.HitFx(pos, 2);
                    // Flood ticks play a sound at most every 0.5 s and show the guide at most
                    // every 3 s.
                    if (Time.time - _lastTick >= 0.5f) { _lastTick = Time.time; SwampPhase3Audio.Play2D("swamp_p3_flood_tick"); }
                    if (Time.time - _floodHitGuide >= 3f) { _floodHitGuide = Time.time; Guide(owner, "rift_p3_flood_hit"); }
                    break;
                case 4:
                    _localDamaged = true;
                    SwampPhase3PrefabVFX.HitFx(pos, 4);
                    SwampPhase3Audio.Play2D("swamp_p3_beam_hit", 0.5f);
                    // The beam-hit guide repeats at most every 2 s.
                    if (Time.time - _beamHitGuide >= 2f) { _beamHitGuide = Time.time; Guide(owner, "rift_p3_beam_hit"); }
                    break;
            }
        }

        /// <summary>
        /// Destroys every spawned view at once, stops the flood loop, ends any rest, and drops the
        /// suppression window and pending merge text.
        /// </summary>
        static void ClearVisuals()
        {
            ClearRocks(); ClearSteps();
            if (_breathWarn != null) Object.Destroy(_breathWarn);
            _breathWarn = null;
            if (_flood != null) Object.Destroy(_flood.gameObject);
            _flood = null;
            if (_rope != null) Object.Destroy(_rope.gameObject);
            _rope = null;
            if (_beam != null) Object.Destroy(_beam.gameObject);
            _beam = null;
            SwampPhase3Audio.StopLoop(_floodLoop); _floodLoop = null;
            RestEndInternal();
            _suppressUntil = 0f;
            _lastGuide = "";
        }
        /// <summary>
        /// Does nothing when a different controller is recorded; otherwise clears and forgets the
        /// owner.
        /// </summary>
        internal static void ClearFor(BossPhaseController owner)
        {
            if (_owner != null && _owner != owner) return;
            ClearVisuals();
            _owner = null;
        }

        /// <summary>
        /// Copies the main camera's rotation after each frame's movement so the countdown text
        /// faces the view.
        /// </summary>
        sealed class Billboard : MonoBehaviour
        {
            void LateUpdate() { Camera c = Camera.main; if (c != null) transform.rotation = c.transform.rotation; }
        }
    }
}
