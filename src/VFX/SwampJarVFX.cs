/*
 * Shows a boss's poison-jar phase on the client from server state that arrives through three entry
 * points. Event handles ritual-wide steps chosen by a numeric type, Player handles per-player jar
 * states, and Bomb handles per-carrier bomb timers; each records the calling controller as owner.
 * All state is static, so one ritual is shown at a time. Head jars and bomb marks are keyed by
 * player and group, and plates are indexed in the order of the server's pressed-plate bit mask. A
 * generation counter lets a launch, fail or clear stop a running countdown coroutine. Guide writes
 * center-screen lines for the local player in the arena, and ClearVisuals or ClearFor reset
 * everything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Rift.Audio;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Util;

namespace Rift.VFX
{
    internal static class SwampJarVFX
    {
        private static readonly Dictionary<long, HeadJarView> Heads = new Dictionary<long, HeadJarView>();
        private static readonly SwampPourTally Pours = new SwampPourTally();
        private static readonly Dictionary<string, BombMarkView> Marks = new Dictionary<string, BombMarkView>();
        private static readonly List<SwampJarPrefabVFX.PlateView> Plates = new List<SwampJarPrefabVFX.PlateView>();
        /// <summary>
        /// Last explosion-sound time for each group id, used to allow one sound per group every 0.3
        /// s.
        /// </summary>
        private static readonly Dictionary<int, float> ExplodeSoundAt = new Dictionary<int, float>();
        /// <summary>
        /// SuppressFriendship stays true until this time; it is set 30 s ahead when the giant
        /// charges and zeroed on launch, fail and clear.
        /// </summary>
        private static float _suppressUntil;
        /// <summary>
        /// The name and time of the latest pour; Bomb reads them to credit a defuse that happens
        /// within 1.5 s.
        /// </summary>
        private static string _pourName = "";
        private static float _pourTime = -10f;
        /// <summary>
        /// Controller of the ritual now shown; ClearFor compares against it.
        /// </summary>
        private static BossPhaseController _owner;
        private static SwampJarPrefabVFX.GiantJarView _giant;
        private static GameObject _platesRoot;
        private static int _countLeft;
        private static JarArrowView _arrow;
        private static JarArrowView _plateArrow;
        /// <summary>
        /// Progress decoded from type 3 events and echoed in the poured and fail messages.
        /// </summary>
        private static int _filled;
        private static int _required;
        /// <summary>
        /// Bit i is set when plate i was pressed in the last PlatesPressed call.
        /// </summary>
        private static int _lastMask;
        private static int _pressedCount;
        private static bool _allShown;
        /// <summary>
        /// Bumped to end a running CountdownRoutine, which keeps looping only while this matches
        /// the generation it started with.
        /// </summary>
        private static int _countGen;
        /// <summary>
        /// Starts far in the past so install messages for other players are not held back before
        /// any giant has appeared.
        /// </summary>
        private static float _giantAt = -100f;
        /// <summary>
        /// Time at which the newest guide line stops hiding the countdown number.
        /// </summary>
        private static float _guideUntil;
        private static string _lastGuide = "";
        private static float _lastGuideTime = -10f;
        private const float GuideMergeWindow = 0.5f;
        private const float GuideHold = 2.5f;

        internal static bool SuppressFriendship => Time.time < _suppressUntil;

        /// <summary>
        /// Linear scan over all players; returns null when no one has that id.
        /// </summary>
        internal static Player FindPlayer(long id)
        {
            foreach (var p in global::Player.GetAllPlayers())
            {
                if (p != null && p.GetPlayerID() == id) return p;
            }
            return null;
        }

        internal static int PoursOf(long id) => Pours.Of(id);

        private static bool IsLocal(long id)
        {
            return global::Player.m_localPlayer != null && global::Player.m_localPlayer.GetPlayerID() == id;
        }

        private static bool LocalInArena(BossPhaseController owner)
        {
            // Uses the boss position when a boss exists, otherwise the controller's own; a dead
            // local player counts as outside.
            var boss = owner != null ? owner.Boss : null;
            return global::Player.m_localPlayer != null
                && !global::Player.m_localPlayer.IsDead()
                && MistVFX.LocalInArena(boss != null ? boss.transform.position : owner.transform.position);
        }

        // same text for everyone in the arena; lines arriving within the merge window are shown together
        internal static void Guide(BossPhaseController owner, string key, params object[] args)
        {
            if (!LocalInArena(owner)) return;
            var text = RiftSwampTexts.Get(key, args);
            if (text.Length == 0) return;
            float now = Time.time;
            // Each shown line extends the hold, so the countdown number stays hidden for 2.5 s
            // after the newest line.
            _guideUntil = now + GuideHold;
            // Example: lines at 10.0 s and 10.4 s are joined with a newline; clearing _lastGuide
            // makes a third line at 10.6 s start a new group instead of stacking three.
            if (_lastGuide.Length > 0 && now - _lastGuideTime <= GuideMergeWindow)
            {
                text = _lastGuide + "\n" + text;
                _lastGuide = "";
            }
            else
            {
                _lastGuide = text;
                _lastGuideTime = now;
            }
            global::Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }

        private static float Param(BossPhaseController owner, string key, double fallback)
        {
            // Reads a number from the poison_jar phase parameters, with the given fallback.
            return (float)RiftJson.GetNum(owner.PhaseParams("poison_jar"), key, fallback);
        }

        /// <summary>
        /// Returns the spawned object for types 2, 5, 8, 9, 13 and 14 and null for every other
        /// type; id and f mean different things per type and are decoded in each branch.
        /// </summary>
        internal static GameObject Event(BossPhaseController owner, int id, int type, Vector3 pos, float f)
        {
            if (owner == null) return null;
            _owner = owner;
            switch (type)
            {
                case 1:
                    // Raising the shield first wipes any leftover ritual visuals; f is a fraction
                    // shown as a percent, so 0.35 becomes 35.
                    ClearVisuals(owner);
                    var shield = owner.GetComponent<SwampShieldView>();
                    if (shield != null) shield.PlayAppear();
                    SwampJarAudio.Play("swamp_shield_up", pos);
                    Guide(owner, "rift_jar_shield_on", Mathf.RoundToInt(f * 100f));
                    return null;
                case 2:
                    // f is the number of pours required.
                    return CreateGiant(owner, pos, Mathf.RoundToInt(f));
                case 3:
                    // f packs filled·1000 + required, so 3005 gives filled 3 and required 5; the
                    // +0.001 keeps a float just under the exact value from flooring one lower.
                    _filled = Mathf.FloorToInt(f / 1000f + 0.001f);
                    _required = Mathf.RoundToInt(f - _filled * 1000f);
                    if (_giant != null) _giant.SetProgress(_filled, _required);
                    return null;
                case 4:
                    if (_giant != null) _giant.SetCharged(true);
                    SwampJarAudio.Play("swamp_giant_charged", pos);
                    // Opens a 30 s window in which SuppressFriendship is true, unless a launch,
                    // fail or clear ends it earlier.
                    _suppressUntil = Time.time + 30f;
                    Guide(owner, "rift_jar_charged", Mathf.RoundToInt(Param(owner, "launchCountdownSeconds", 10d)));
                    return null;
                case 5:
                    // Here id is the plate count and f the start angle in degrees.
                    return CreatePlates(owner, id, pos, f);
                case 6:
                    // Here id is the pressed-plate bit mask and f the pressed count.
                    PlatesPressed(owner, id, pos, Mathf.RoundToInt(f));
                    return null;
                case 7:
                    StartCountdown(owner, id, f);
                    return null;
                case 8:
                    return Launch(owner, pos, f);
                case 9:
                    return Hit(owner, pos);
                case 10:
                    PlateFail(owner, id, pos, f);
                    return null;
                case 11:
                    var sh = owner.GetComponent<SwampShieldView>();
                    if (sh != null) sh.SetStun(true, f);
                    SwampJarAudio.Play("swamp_stun_start", pos);
                    Guide(owner, "rift_jar_stun", Mathf.RoundToInt(f));
                    return null;
                case 12:
                    var sh2 = owner.GetComponent<SwampShieldView>();
                    if (sh2 != null) sh2.SetStun(false, 0f);
                    SwampJarAudio.Play("swamp_stun_end", pos);
                    Guide(owner, "rift_jar_stun_end");
                    return null;
                case 13:
                    return Explode(owner, id, pos, f);
                case 14:
                    return HealZone(owner, id, pos, f);
                case 15:
                    ClearVisuals(owner);
                    return null;
                case 16:
                {
                    // Clamped so an out-of-range id shows the first or last key instead of
                    // indexing past the table.
                    int k = Mathf.Clamp(id, 0, RiftSwampTexts.Keys.Length - 1);
                    // f < 0 means the server passed no number: empty value must not poison the message
                    if (f >= 0f) Guide(owner, RiftSwampTexts.Keys[k], Mathf.RoundToInt(f));
                    else Guide(owner, RiftSwampTexts.Keys[k]);
                    return null;
                }
            }
            return null;
        }

        private static GameObject CreateGiant(BossPhaseController owner, Vector3 pos, int required)
        {
            // A new giant replaces the old one and drops any plates without fading; progress
            // restarts at zero of required.
            if (_giant != null) UnityEngine.Object.Destroy(_giant.gameObject);
            ClearPlates(false);
            _giant = SwampJarPrefabVFX.GiantJarView.Create(pos, Param(owner, "giantJarRadius", 1.2));
            _giantAt = Time.time;
            _required = required;
            _filled = 0;
            _giant.KeepoutRadius = Param(owner, "giantJarKeepoutRadius", 3.0);
            _giant.SetProgress(0, required);
            SwampJarAudio.PlaySummon(pos);
            Guide(owner, "rift_jar_giant_appear", required);
            return _giant.gameObject;
        }

        private static GameObject CreatePlates(BossPhaseController owner, int count, Vector3 center, float startDeg)
        {
            ClearPlates(false);
            // At most 31 plates, so each index has its own bit in the int mask read by
            // PlatesPressed and NextPlateTarget.
            count = Mathf.Clamp(count, 1, 31);
            float radius = PoisonJarLaunch.RingRadius(count, Param(owner, "plateRingRadius", 5.3));
            float plateRadius = Param(owner, "plateRadius", 0.6);
            _platesRoot = new GameObject("Rift_JarPlates");
            // Plates are added in the order PlatePositions yields them, and that order is the
            // index each mask bit refers to.
            foreach (var position in PoisonJarLaunch.PlatePositions(center, count, startDeg, radius))
                Plates.Add(SwampJarPrefabVFX.PlateView.Create(_platesRoot.transform, position, plateRadius));
            _lastMask = 0;
            _pressedCount = 0;
            _allShown = false;
            // The guidance arrow is built only if the local player is inside the arena at this
            // moment.
            if (LocalInArena(owner))
            {
                _plateArrow = JarArrowView.Create(center);
                _plateArrow.FadeNear = 1.5f;
                _plateArrow.Provider = () => NextPlateTarget(plateRadius);
            }
            return _platesRoot;
        }

        // arrow points to the free plate closest to the player
        private static Vector3? NextPlateTarget(float plateRadius)
        {
            var p = global::Player.m_localPlayer;
            if (p == null || p.IsDead()) return null;
            Vector3? target = null;
            float best = float.MaxValue;
            for (int i = 0; i < Plates.Count; i++)
            {
                if (Plates[i] == null) continue;
                var pos = Plates[i].transform.position;
                float d = SwampSkillCommon.Horizontal(p.transform.position, pos);
                // Standing within 1.2 plate radii of any plate, pressed or not, returns null at
                // once, because this check runs before the pressed check.
                if (d <= plateRadius * 1.2f) return null;
                // Pressed plates are skipped, so the result is the nearest free plate, or null
                // when every plate is pressed.
                if ((_lastMask & (1 << i)) != 0) continue;
                if (d < best) { best = d; target = pos; }
            }
            return target;
        }

        private static void PlatesPressed(BossPhaseController owner, int mask, Vector3 center, int count)
        {
            for (int i = 0; i < Plates.Count; i++)
            {
                if (Plates[i] == null) continue;
                bool down = (mask & (1 << i)) != 0;
                bool was = (_lastMask & (1 << i)) != 0;
                // Only plates whose bit changed get a visual and sound, so repeating the same mask
                // is silent.
                if (down != was)
                {
                    Plates[i].SetPressed(down);
                    SwampJarAudio.Play(down ? "swamp_plate_press" : "swamp_plate_release", Plates[i].transform.position, 0.05f);
                }
            }
            _lastMask = mask;
            _pressedCount = count;
            if (_countLeft > 0) RefreshPlateLabels();
            // count > 0 keeps an empty plate list from counting as all pressed.
            if (count == Plates.Count && count > 0)
            {
                if (_allShown) return; // first fill only; one pulse when everyone gathered
                _allShown = true;
                foreach (var v in Plates)
                {
                    if (v != null) v.AllReady();
                }
                SwampJarAudio.Play("swamp_plates_all", center);
                Guide(owner, "rift_jar_plates_all");
            }
            else
            {
                _allShown = false; // someone left mid-success: wait for the refill again
            }
        }

        private static void RefreshPlateLabels()
        {
            if (Plates.Count == 0) return;
            // One shared label for every plate, filled from the text table with pressed count,
            // total and seconds left.
            string label = RiftSwampTexts.Get("rift_jar_plate_count",
                _pressedCount, Plates.Count, _countLeft);
            foreach (var v in Plates)
            {
                if (v != null) v.SetLabel(label);
            }
        }

        /// <summary>
        /// With fade, the plates fade out and the root is destroyed after 1 s; without it,
        /// everything goes at once. Either way the counters return to zero, so the next
        /// PlatesPressed treats every set bit as a change.
        /// </summary>
        private static void ClearPlates(bool fade)
        {
            foreach (var v in Plates)
            {
                if (v == null) continue;
                if (fade) v.FadeOut();
                else UnityEngine.Object.Destroy(v.gameObject);
            }
            Plates.Clear();
            if (_plateArrow != null) UnityEngine.Object.Destroy(_plateArrow.gameObject);
            _plateArrow = null;
            if (_platesRoot != null) UnityEngine.Object.Destroy(_platesRoot, fade ? 1f : 0f);
            _platesRoot = null;
            _countLeft = 0;
            _lastMask = 0;
            _pressedCount = 0;
            _allShown = false;
        }

        private static void StartCountdown(BossPhaseController owner, int attempt, float seconds)
        {
            // A non-positive duration starts nothing and leaves any earlier countdown running.
            if (seconds <= 0f) return;
            _countLeft = Mathf.CeilToInt(seconds);
            // Any routine started earlier now sees a different generation and ends on its next
            // frame.
            _countGen++;
            bool local = LocalInArena(owner); // arena gate at start: left while counting and it stays silent
            owner.StartCoroutine(CountdownRoutine(owner, Time.time + seconds, _countGen, local));
        }

        // seconds to the launch; the center number yields to a guide line still on screen,
        // so a ritual failing mid-countdown still gets its line first
        private static System.Collections.IEnumerator CountdownRoutine(BossPhaseController owner, float endTime, int gen, bool center)
        {
            int last = 0;
            while (gen == _countGen && owner != null && Time.time < endTime)
            {
                // Example: 9.3 s left gives 10; the number updates only when the whole-second
                // value changes, so 10, 9 … 1 each appear once.
                int n = Mathf.CeilToInt(endTime - Time.time);
                if (n >= 1 && n != last)
                {
                    last = n;
                    var lp = global::Player.m_localPlayer;
                    _countLeft = n;
                    RefreshPlateLabels();
                    if (center && lp != null && !lp.IsDead())
                    {
                        // Ticks play only in the last ten seconds.
                        if (n <= 10) SwampJarAudio.PlayTick(lp.transform.position);
                        if (Time.time >= _guideUntil) lp.Message(MessageHud.MessageType.Center, n.ToString());
                    }
                }
                yield return null;
            }
        }

        /// <summary>
        /// f is the flight time handed to the projectile.
        /// </summary>
        private static GameObject Launch(BossPhaseController owner, Vector3 mouth, float flight)
        {
            _countGen++; // stops the countdown: the ball is on its way
            _suppressUntil = 0f; // break window ended with the flight
            // Projectile scale is relative to the default radius of 1.2, so a radius of 2.4
            // doubles it.
            float scale = Param(owner, "giantJarRadius", 1.2) / 1.2f;
            if (_giant != null)
            {
                _giant.Launch();
                // The reference is dropped after Launch, so later clears here no longer destroy
                // that object.
                _giant = null;
            }
            ClearPlates(true);
            SwampJarAudio.Play("swamp_jar_launch", mouth);
            return SwampJarPrefabVFX.Projectile(owner, mouth, flight, scale);
        }

        private static GameObject Hit(BossPhaseController owner, Vector3 pos)
        {
            var sh = owner.GetComponent<SwampShieldView>();
            if (sh != null) sh.PlayBreak();
            SwampJarAudio.Play("swamp_jar_impact", pos);
            if (GameCamera.instance != null) GameCamera.instance.AddShake(pos, 30f, 0.6f, false);
            Guide(owner, "rift_jar_hit");
            return SwampJarPrefabVFX.Impact(owner, pos);
        }

        private static void PlateFail(BossPhaseController owner, int id, Vector3 pos, float newFilled)
        {
            // id 0 only announces a retry and leaves plates, countdown and giant as they are; any
            // other id ends the attempt, spills the giant back to the new fill level and uncharges
            // it.
            if (id == 0)
            {
                Guide(owner, "rift_jar_launch_retry",
                    Mathf.RoundToInt(Param(owner, "launchCountdownSeconds", 10d)));
                return;
            }
            _countGen++; // countdown died with the ball on the server: the labels would lie forever
            _suppressUntil = 0f; // server closed its break window when the ball died
            _filled = Mathf.RoundToInt(newFilled);
            ClearPlates(true);
            if (_giant != null)
            {
                _giant.Spill();
                _giant.SetCharged(false);
                _giant.SetProgress(_filled, _required);
            }
            SwampJarAudio.PlayRaidFail(pos);
            Guide(owner, "rift_jar_launch_fail");
        }

        private static GameObject Explode(BossPhaseController owner, int groupId, Vector3 pos, float f)
        {
            // f packs r + p/100, so 2.35 gives r 2 and p 35; the small offset keeps a float just
            // under a whole number from flooring one lower.
            int r = Mathf.FloorToInt(f + 0.0001f);
            int p = Mathf.RoundToInt((f - r) * 100f);
            float lastSound;
            // One explosion sound per group every 0.3 s; the table is emptied once it holds more
            // than 16 entries.
            if (!ExplodeSoundAt.TryGetValue(groupId, out lastSound) || Time.time - lastSound > 0.3f)
            {
                ExplodeSoundAt[groupId] = Time.time;
                if (ExplodeSoundAt.Count > 16) ExplodeSoundAt.Clear();
                SwampJarAudio.Play("swamp_jar_explode", pos);
            }
            var lp = global::Player.m_localPlayer;
            // The guide line appears only for a living local player within 1.2 m horizontally of
            // the blast.
            if (lp != null && !lp.IsDead()
                && SwampSkillCommon.Horizontal(lp.transform.position, pos) < 1.2f)
                Guide(owner, "rift_jar_explode", r, p);
            return SwampJarPrefabVFX.Explode(owner, pos);
        }

        private static GameObject HealZone(BossPhaseController owner, int zoneId, Vector3 pos, float seconds)
        {
            float radius = Param(owner, "healRadius", 4d);
            GameObject go = PlainsHealZoneVFX.Show(owner, pos, seconds, radius,
                Param(owner, "healTickPercent", 0.02), Param(owner, "healLingerSeconds", 1.0), true);
            // Runs beside the visual zone for the same duration.
            owner.StartCoroutine(HealInstant(owner, pos, radius, seconds, Param(owner, "healInstantPercent", 0.15)));
            Guide(owner, "rift_jar_heal_zone");
            return go;
        }

        private static System.Collections.IEnumerator HealInstant(BossPhaseController owner, Vector3 pos, float radius, float seconds, float percent)
        {
            // Checks every 0.2 s and heals the local player once, by percent of max health, the
            // first time they are within radius horizontally and 3 m vertically, then stops.
            // Staying out until the end, or losing the controller, gives nothing.
            float end = Time.time + seconds;
            while (Time.time < end && owner != null)
            {
                var lp = global::Player.m_localPlayer;
                if (lp != null && !lp.IsDead()
                    && SwampSkillCommon.Horizontal(lp.transform.position, pos) <= radius
                    && Mathf.Abs(lp.transform.position.y - pos.y) <= 3f)
                {
                    lp.Heal(lp.GetMaxHealth() * percent, true);
                    PlainsHealZoneVFX.AttachTargetFx(lp);
                    yield break;
                }
                yield return new WaitForSeconds(0.2f);
            }
        }

        internal static void Player(BossPhaseController owner, long playerId, int state, float f)
        {
            // Fill changes are ignored for players with no view in Heads, and Full returns early
            // without one.
            if (owner == null) return;
            _owner = owner;
            switch (state)
            {
                case PoisonJarState.PS.Lost:   // PS.Removed 도 같은 0
                    HeadJarView gone;
                    // The flag passed to Remove is true only when state is 0 and f is at least 1.
                    if (Heads.TryGetValue(playerId, out gone) && gone != null) gone.Remove(state == 0 && f >= 1f);
                    Heads.Remove(playerId);
                    if (IsLocal(playerId)) ClearArrow();
                    break;
                case PoisonJarState.PS.Installed:
                    // Reinstalling replaces an existing view, removing it without the flag.
                    if (Heads.TryGetValue(playerId, out gone) && gone != null) gone.Remove(false);
                    var jar = HeadJarView.Create(owner, playerId, f);
                    Heads[playerId] = jar;
                    SwampJarAudio.Play("swamp_jar_place", jar.transform.position);
                    if (IsLocal(playerId))
                    {
                        // These two calls fall within the merge window, so both lines show
                        // together.
                        Guide(owner, "rift_jar_install_self", Mathf.RoundToInt(f));
                        Guide(owner, "rift_jar_howto_fill");
                    }
                    // within 8 s of the giant appearing its own guide line has the floor
                    else if (Time.time - _giantAt > 8f)
                    {
                        var o = FindPlayer(playerId);
                        if (o != null) Guide(owner, "rift_jar_install_other", o.GetPlayerName());
                    }
                    break;
                case PoisonJarState.PS.Filling:
                    {
                        if (Heads.TryGetValue(playerId, out var hj) && hj != null) hj.SetFilling(true, f);
                        break;
                    }
                case PoisonJarState.PS.Emptying:
                    {
                        if (Heads.TryGetValue(playerId, out var hj) && hj != null) hj.SetFilling(false, f);
                        break;
                    }
                case PoisonJarState.PS.Full:
                    {
                        HeadJarView hj;
                        if (!Heads.TryGetValue(playerId, out hj) || hj == null) return;
                        hj.SetFull(f);
                        if (IsLocal(playerId))
                        {
                            ClearArrow();
                            // The arrow to the giant is made only if a giant exists when the jar
                            // fills; it is cleared on pour, loss or reset.
                            if (_giant != null) _arrow = JarArrowView.Create(_giant.transform.position);
                            Guide(owner, "rift_jar_full");
                        }
                        break;
                    }
                case PoisonJarState.PS.Poured:
                    {
                        HeadJarView hj;
                        Heads.TryGetValue(playerId, out hj);
                        var poured = FindPlayer(playerId);
                        // Recorded first so a bomb defuse within 1.5 s can name this pourer.
                        _pourName = poured != null ? poured.GetPlayerName() : "";
                        _pourTime = Time.time;
                        // Pours.Add returns the player's running total.
                        int pours = Pours.Add(playerId);
                        if (hj != null)
                        {
                            hj.SetPours(pours);
                            // The liquid aims at the giant's mouth, or at the jar itself when no
                            // giant exists.
                            hj.Pour(f, _giant != null ? _giant.Mouth : hj.transform.position);
                        }
                        if (IsLocal(playerId))
                        {
                            ClearArrow();
                            Guide(owner, "rift_jar_poured", _filled, _required);
                            var lp = global::Player.m_localPlayer;
                            if (lp != null && !lp.IsDead())
                            {
                                // The pour heal, 10 % of max health by default, goes only to the
                                // local pourer.
                                lp.Heal(lp.GetMaxHealth() * Param(owner, "pourHealPercent", 0.1), true);
                                PlainsHealZoneVFX.AttachTargetFx(lp);
                            }
                        }
                        break;
                    }
            }
        }

        private static void ClearArrow()
        {
            if (_arrow != null) UnityEngine.Object.Destroy(_arrow.gameObject);
            _arrow = null;
        }

        private static string MarkKey(long playerId, int groupId)
        {
            // Player id and group id joined by an underscore, for example 42_3.
            return playerId + "_" + groupId;
        }

        internal static void Bomb(BossPhaseController owner, long playerId, int groupId, float secondsLeft)
        {
            if (owner == null) return;
            _owner = owner;
            string key = MarkKey(playerId, groupId);
            BombMarkView mark;
            Marks.TryGetValue(key, out mark);
            // A secondsLeft of 0 or more creates or updates a mark; a negative value removes it,
            // and −1.5 or lower counts as defused.
            if (secondsLeft < 0f)
            {
                if (mark != null) mark.Remove(secondsLeft <= -1.5f); // -(done)-1: defused
                Marks.Remove(key);
                // The defuse line shows only for the local holder and only when a named pour
                // landed less than 1.5 s before.
                if (secondsLeft <= -1.5f && IsLocal(playerId) && Time.time - _pourTime < 1.5f && _pourName.Length > 0)
                {
                    Guide(owner, "rift_jar_bomb_defused", _pourName);
                    SwampJarAudio.PlayDefuse(global::Player.m_localPlayer.transform.position);
                }
            }
            else if (mark != null)
            {
                mark.SetDeadline(secondsLeft);
            }
            else
            {
                // The mark is stored before the holder lookup, so it exists even when the holder
                // isn't found.
                mark = BombMarkView.Create(playerId, groupId, secondsLeft);
                Marks[key] = mark;
                var holder = FindPlayer(playerId);
                if (holder == null) return;
                SwampJarAudio.Play("swamp_bomb_transfer", holder.transform.position);
                var other = FindTransferrer(holder, groupId);
                // With no other carrier within 4 m, no link or message is shown.
                if (other == null) return;
                SwampJarPrefabVFX.Link(other.transform.position + Vector3.up * 1.2f,
                    holder.transform.position + Vector3.up * 1.2f);
                int holding = 1;
                foreach (var m in Marks)
                    if (m.Value != null && m.Value.GroupId == groupId && m.Value != mark) holding++;
                holding++;
                if (IsLocal(playerId))
                    Guide(owner, "rift_jar_bomb_transfer_self", other.GetPlayerName(), Mathf.CeilToInt(secondsLeft));
                else
                    Guide(owner, "rift_jar_bomb_transfer_other", other.GetPlayerName(), holder.GetPlayerName(), holding);
            }
        }

        // another carrier of the same bomb, nearest to the new holder
        private static Player FindTransferrer(Player q, long groupId)
        {
            Player best = null;
            // Starting at 4 m means only carriers closer than that qualify; both bomb marks and
            // head jars in bomb phase are searched, and the new holder is skipped.
            float bd = 4f;
            foreach (var kv in Marks)
            {
                var m = kv.Value;
                if (m == null || m.GroupId != groupId || m.Holder == null || m.Holder == q) continue;
                float d = Vector3.Distance(m.Holder.transform.position, q.transform.position);
                if (d < bd) { bd = d; best = m.Holder; }
            }
            foreach (var kv in Heads)
            {
                var h = kv.Value;
                if (h == null || !h.InBombPhase || h.Holder == null || h.Holder == q) continue;
                float d = Vector3.Distance(h.Holder.transform.position, q.transform.position);
                if (d < bd) { bd = d; best = h.Holder; }
            }
            return best;
        }

        private static void ClearVisuals(BossPhaseController owner)
        {
            foreach (var j in Heads.Values) if (j != null) j.Remove(false);
            Heads.Clear();
            Pours.Clear();
            foreach (var m in Marks.Values) if (m != null) m.Remove(false);
            Marks.Clear();
            ClearArrow();
            ClearPlates(false);
            if (_giant != null) UnityEngine.Object.Destroy(_giant.gameObject);
            _giant = null;
            // Bumping the generation also stops a running countdown; _owner is left as it is.
            _countGen++;
            _suppressUntil = 0f;
            ExplodeSoundAt.Clear();
            _lastGuide = ""; // a new ritual's own line is not "the last"
        }

        internal static void ClearFor(BossPhaseController owner)
        {
            if (_owner != null && _owner != owner) return; // another boss's own visuals
            ClearVisuals(owner);
            // Clearing _owner lets the next controller's clear go through.
            _owner = null;
        }
    }
}
