/*
 * Drives the client-side visuals, sounds and centered hints for a poison-jar boss phase. Event,
 * Player and Bomb take packed event data from the phase controller and turn it into a giant jar,
 * pressure plates, head jars, bomb marks, explosions and heal zones. These entry points share
 * static state: head jars keyed by player ID, bomb marks keyed by player and group, the plate
 * list, fill counters, and a generation counter that stops stale countdown coroutines.
 * ClearVisuals tears all of it down, and ClearFor does so only when no other owner has been
 * recorded since. MireJarView is a separate component that animates a floating jar over a mire
 * each frame and swells it while the local player is inside and LocalFilling is set.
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
    /// <summary>Everything jar-related on screen: shield, giant jar, plates, head jars,
    ///     bomb marks, explosions and heal zones, plus the matching hints and sounds.</summary>
    internal static class SwampJarVFX
    {
        /// <summary>
        /// Head jar views keyed by player ID; Installed replaces an entry, and Gone, Dead and
        /// ClearVisuals remove it.
        /// </summary>
        private static readonly Dictionary<long, HeadJarView> Heads = new Dictionary<long, HeadJarView>();
        /// <summary>
        /// Bomb marks keyed by MarkKey, so one player can hold separate marks for different groups
        /// at once.
        /// </summary>
        private static readonly Dictionary<string, BombMarkView> Marks =
            new Dictionary<string, BombMarkView>();
        /// <summary>
        /// Plate views in ring order; index i matches bit i of the pressed mask handled in
        /// PlatesPressed.
        /// </summary>
        private static readonly List<SwampJarPrefabVFX.PlateView> Plates =
            new List<SwampJarPrefabVFX.PlateView>();
        /// <summary>
        /// Time.time until which SuppressFriendship reports true; Charged sets it 30 s ahead, and
        /// launch, plate failure and clearing set it back to zero.
        /// </summary>
        private static float _suppressUntil;
        /// <summary>
        /// Last owner passed to Event, Player or Bomb; ClearFor ignores clear requests from any
        /// other owner.
        /// </summary>
        private static BossPhaseController _owner;
        private static SwampJarPrefabVFX.GiantJarView _giant;
        private static GameObject _platesRoot;
        /// <summary>
        /// Whole seconds shown on the plate labels; zero means no countdown is running, so
        /// PlatesPressed leaves the labels alone.
        /// </summary>
        private static int _countLeft;
        private static JarArrowView _arrow;
        /// <summary>
        /// Jar fill count and target, decoded from Progress events and updated from PlateFail; also
        /// used in the poured hint.
        /// </summary>
        private static int _filled;
        private static int _required;
        /// <summary>
        /// Pressed-plate bitmask from the previous PlatesPressed call, compared bit by bit so
        /// sounds play only for plates that changed.
        /// </summary>
        private static int _lastMask;
        private static int _pressedCount;
        /// <summary>
        /// Latch so the all-plates-ready effect, sound and hint fire once until some plate is
        /// released again.
        /// </summary>
        private static bool _allShown;
        /// <summary>
        /// Generation counter; each CountdownRoutine keeps the value it started with and stops once
        /// this moves on (new countdown, launch, failure or clear).
        /// </summary>
        private static int _countGen;
        /// <summary>
        /// Until this time the countdown does not overwrite the center message with its digit, so a
        /// hint stays readable for GuideHold seconds.
        /// </summary>
        private static float _guideUntil;
        /// <summary>
        /// Name of the last player who poured; Bomb credits that player with a defuse if the bomb
        /// ends within 1.5 s of the pour.
        /// </summary>
        private static string _pourName = "";
        private static float _pourTime = -10f;
        /// <summary>
        /// Last hint shown and when; a second hint within GuideMergeWindow is shown under it
        /// instead of replacing it.
        /// </summary>
        private static string _lastGuide = "";
        private static float _lastGuideTime = -10f;
        private const float GuideMergeWindow = 0.5f;
        private const float GuideHold = 2.5f;
        /// <summary>
        /// True while the window started by a Charged event is still open.
        /// </summary>
        internal static bool SuppressFriendship
        {
            get { return Time.time < _suppressUntil; }
        }

        /// <summary>
        /// Linear scan of all players for a matching ID; returns null when none matches.
        /// </summary>
        internal static Player FindPlayer(long id)
        {
            var all = global::Player.GetAllPlayers();
            for (var i = 0; i < all.Count; i++)
            {
                if (all[i] != null && all[i].GetPlayerID() == id) return all[i];
            }

            return null;
        }

        private static bool IsLocal(long id)
        {
            return global::Player.m_localPlayer != null && global::Player.m_localPlayer.GetPlayerID() == id;
        }

        /// <summary>
        /// False when there is no local player or the local player is dead; otherwise tests the
        /// arena around the boss, or around the owner when the boss is missing.
        /// </summary>
        private static bool LocalInArena(BossPhaseController owner)
        {
            var boss = owner != null ? owner.Boss : null;
            if (global::Player.m_localPlayer == null || global::Player.m_localPlayer.IsDead()) return false;
            return MistVFX.LocalInArena(boss != null ? boss.transform.position
                : owner.transform.position);
        }

        /// <summary>
        /// Shows a localized hint only to a local player in the arena. For example, a hint at
        /// t=10.0 is stored; a second at t=10.3 is shown as "first\nsecond" and the stored text is
        /// cleared, so a third at t=10.4 starts fresh. Every shown hint pushes _guideUntil to now +
        /// 2.5 s.
        /// </summary>
        internal static void Guide(BossPhaseController owner, string key, params object[] args)
        {
            if (!LocalInArena(owner)) return;
            var text = RiftSwampTexts.Get(key, args);
            // A key with no text is dropped without touching the merge state or the hold time.
            if (text.Length == 0) return;
            float now = Time.time;
            _guideUntil = now + GuideHold;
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

        /// <summary>
        /// Reads a number from this owner's "poison_jar" phase parameters, using the fallback when
        /// the key is absent.
        /// </summary>
        private static float Param(BossPhaseController owner, string key, double fallback)
        {
            return (float)RiftJson.GetNum(owner.PhaseParams("poison_jar"), key, fallback);
        }

        /// <summary>
        /// Dispatches one jar event by type; id, pos and f carry different meanings per type.
        /// Returns the created root object for types that spawn one, otherwise null.
        /// </summary>
        internal static GameObject Event(BossPhaseController owner, int id, int type, Vector3 pos, float f)
        {
            if (owner == null) return null;
            _owner = owner;
            switch (type)
            {
                case PoisonJarEvent.ShieldOn:
                    // A new shield starts from a clean slate; f is a fraction shown as a percent,
                    // e.g. 0.35 becomes 35.
                    ClearVisuals(owner);
                    var shield = owner.GetComponent<SwampShieldView>();
                    if (shield != null) shield.PlayAppear();
                    SwampJarAudio.Play("swamp_shield_up", pos);
                    Guide(owner, "rift_jar_shield_on", Mathf.RoundToInt(f * 100f));
                    return null;
                case PoisonJarEvent.GiantJar:
                    return CreateGiant(owner, pos, Mathf.RoundToInt(f));
                case PoisonJarEvent.Progress:
                    // f packs filled * 1000 + required, e.g. 3008 gives filled 3 and required 8;
                    // the +0.001 keeps a value a hair under a whole thousand from flooring one
                    // short.
                    _filled = Mathf.FloorToInt(f / 1000f + 0.001f);
                    _required = Mathf.RoundToInt(f - _filled * 1000f);
                    if (_giant != null) _giant.SetProgress(_filled, _required);
                    return null;
                case PoisonJarEvent.Charged:
                    if (_giant != null) _giant.SetCharged(true);
                    SwampJarAudio.Play("swamp_giant_charged", pos);
                    // Suppression lasts 30 s or until launch, plate failure or clear resets it.
                    _suppressUntil = Time.time + 30f;
                    Guide(owner, "rift_jar_charged",
                        Mathf.RoundToInt(Param(owner, "launchCountdownSeconds", 10)));
                    return null;
                case PoisonJarEvent.Plates:
                    return CreatePlates(owner, id, pos, f);
                case PoisonJarEvent.PlatesPress:
                    PlatesPressed(owner, id, pos, Mathf.RoundToInt(f));
                    return null;
                case PoisonJarEvent.PlatesFire:
                    StartCountdown(owner, id, f);
                    return null;
                case PoisonJarEvent.Launch:
                    return Launch(owner, pos, f);
                case PoisonJarEvent.Hit:
                    return Hit(owner, pos);
                case PoisonJarEvent.PlateFail:
                    PlateFail(owner, id, pos, f);
                    return null;
                case PoisonJarEvent.ShieldStun:
                    var stunShield = owner.GetComponent<SwampShieldView>();
                    if (stunShield != null) stunShield.SetStun(true, f);
                    SwampJarAudio.Play("swamp_stun_start", pos);
                    Guide(owner, "rift_jar_stun", Mathf.RoundToInt(f));
                    return null;
                case PoisonJarEvent.ShieldStunEnd:
                    var endShield = owner.GetComponent<SwampShieldView>();
                    if (endShield != null) endShield.SetStun(false, 0f);
                    SwampJarAudio.Play("swamp_stun_end", pos);
                    Guide(owner, "rift_jar_stun_end");
                    return null;
                case PoisonJarEvent.Explode:
                    return Explode(owner, id, pos, f);
                case PoisonJarEvent.Heal:
                    return HealZone(owner, id, pos, f);
                case PoisonJarEvent.Clear:
                    ClearVisuals(owner);
                    return null;
                case PoisonJarEvent.Guide:
                    // id picks a hint key, clamped into RiftSwampTexts.Keys; a negative f means
                    // the hint takes no number argument.
                    if (f >= 0f) Guide(owner, RiftSwampTexts.Keys[
                        Mathf.Clamp(id, 0, RiftSwampTexts.Keys.Length - 1)], Mathf.RoundToInt(f));
                    else Guide(owner, RiftSwampTexts.Keys[
                        Mathf.Clamp(id, 0, RiftSwampTexts.Keys.Length - 1)]);
                    return null;
            }
            // Unknown event types do nothing.
            return null;
        }

        /// <summary>
        /// Replaces any previous giant jar, destroys existing plates at once, and resets fill
        /// progress to 0 of the required count.
        /// </summary>
        private static GameObject CreateGiant(BossPhaseController owner, Vector3 pos, int required)
        {
            if (_giant != null) Object.Destroy(_giant.gameObject);
            ClearPlates(false);
            _giant = SwampJarPrefabVFX.GiantJarView.Create(pos,
                Param(owner, "giantJarRadius", 1.2d));
            _required = required;
            _filled = 0;
            _giant.KeepoutRadius = Param(owner, "giantJarKeepoutRadius", 3d);
            _giant.SetProgress(0, required);
            SwampJarAudio.PlaySummon(pos);
            Guide(owner, "rift_jar_giant_appear", required);
            return _giant.gameObject;
        }

        private static GameObject CreatePlates(BossPhaseController owner, int count,
            Vector3 center, float startDeg)
        {
            ClearPlates(false);
            // Clamped to 1..31 so every plate index fits a bit of the int mask used by
            // PlatesPressed.
            count = Mathf.Clamp(count, 1, 31);
            // Ring radius comes from PoisonJarLaunch based on the plate count and the configured
            // base radius.
            var ringR = PoisonJarLaunch.RingRadius(count, Param(owner, "plateRingRadius", 5.3d));
            var plateR = Param(owner, "plateRadius", 0.6d);
            _platesRoot = new GameObject("Rift_JarPlates");
            var slots = PoisonJarLaunch.PlatePositions(center, count, startDeg, ringR);
            for (var i = 0; i < slots.Length; i++)
            {
                Plates.Add(SwampJarPrefabVFX.PlateView.Create(_platesRoot.transform, slots[i], plateR));
            }

            // New plates start unpressed and without the all-ready latch.
            _lastMask = 0;
            _pressedCount = 0;
            _allShown = false;
            return _platesRoot;
        }

        /// <summary>
        /// Bit i of mask is plate i's pressed state, and count is the pressed total as sent. For
        /// example, last mask 0b011 and new mask 0b110: plate 0 releases, plate 2 presses, plate 1
        /// stays silent.
        /// </summary>
        private static void PlatesPressed(BossPhaseController owner, int mask,
            Vector3 center, int count)
        {
            for (var i = 0; i < Plates.Count; i++)
            {
                if (Plates[i] == null) continue;
                var now = (mask & (1 << i)) != 0;
                var before = (_lastMask & (1 << i)) != 0;
                if (now != before)
                {
                    Plates[i].SetPressed(now);
                    SwampJarAudio.Play(now ? "swamp_plate_press" : "swamp_plate_release",
                        Plates[i].transform.position, 0.05f);
                }
            }

            _lastMask = mask;
            _pressedCount = count;
            // Labels carry the press count only while a countdown is running.
            if (_countLeft > 0) RefreshPlateLabels();
            // All plates pressed; count > 0 keeps an empty plate list from ever counting as ready.
            if (count == Plates.Count && count > 0)
            {
                if (_allShown) return;
                _allShown = true;
                for (var i = 0; i < Plates.Count; i++)
                {
                    if (Plates[i] != null) Plates[i].AllReady();
                }

                SwampJarAudio.Play("swamp_plates_all", center);
                Guide(owner, "rift_jar_plates_all");
            }
            else
            {
                // Any shortfall re-arms the latch so a later full press plays the effect again.
                _allShown = false;
            }
        }

        /// <summary>
        /// Every plate shows the same label: pressed count, plate total and seconds left.
        /// </summary>
        private static void RefreshPlateLabels()
        {
            if (Plates.Count == 0) return;
            var text = RiftSwampTexts.Get("rift_jar_plate_count", _pressedCount, Plates.Count, _countLeft);
            for (var i = 0; i < Plates.Count; i++)
            {
                if (Plates[i] != null) Plates[i].SetLabel(text);
            }
        }

        /// <summary>
        /// With fade, plates fade and their root is destroyed after 1 s; without it, everything is
        /// destroyed now. Either way the list and press counters reset immediately.
        /// </summary>
        private static void ClearPlates(bool fade)
        {
            for (var i = 0; i < Plates.Count; i++)
            {
                if (Plates[i] == null) continue;
                if (fade) Plates[i].FadeOut();
                else Object.Destroy(Plates[i].gameObject);
            }

            Plates.Clear();
            if (_platesRoot != null) Object.Destroy(_platesRoot, fade ? 1f : 0f);
            _platesRoot = null;
            _countLeft = 0;
            _lastMask = 0;
            _pressedCount = 0;
            _allShown = false;
        }

        /// <summary>
        /// Non-positive durations are ignored. The label starts at the rounded-up seconds, e.g. 9.2
        /// shows 10. Bumping the generation stops any earlier routine, and the arena check is taken
        /// once here, not every frame.
        /// </summary>
        private static void StartCountdown(BossPhaseController owner, int attempt, float seconds)
        {
            if (seconds <= 0f) return;
            _countLeft = Mathf.CeilToInt(seconds);
            var gen = ++_countGen;
            var end = Time.time + seconds;
            owner.StartCoroutine(CountdownRoutine(owner, end, gen, LocalInArena(owner)));
        }

        /// <summary>
        /// Each frame computes whole seconds remaining, rounded up, and acts only when that number
        /// changes: labels refresh, a tick plays for the last 10, and the digit shows unless a hint
        /// is being held.
        /// </summary>
        private static IEnumerator CountdownRoutine(BossPhaseController owner, float endTime,
            int gen, bool center)
        {
            var last = 0;
            while (gen == _countGen && owner != null && Time.time < endTime)
            {
                var n = Mathf.CeilToInt(endTime - Time.time);
                if (n >= 1 && n != last)
                {
                    last = n;
                    var player = global::Player.m_localPlayer;
                    _countLeft = n;
                    RefreshPlateLabels();
                    if (center && player != null && !player.IsDead())
                    {
                        if (n <= 10) SwampJarAudio.PlayTick(player.transform.position);
                        if (Time.time >= _guideUntil)
                            player.Message(MessageHud.MessageType.Center, n.ToString());
                    }
                }

                // Re-checks once per frame; the loop ends at the deadline, on a newer generation,
                // or when the owner is destroyed.
                yield return null;
            }
        }

        /// <summary>
        /// Stops the countdown and suppression, then hands the giant to its own Launch and forgets
        /// it, so a later ClearVisuals will not destroy it. Projectile scale is relative to the 1.2
        /// default radius, so the default gives 1.
        /// </summary>
        private static GameObject Launch(BossPhaseController owner, Vector3 mouth, float flight)
        {
            _countGen++;
            _suppressUntil = 0f;
            var scale = Param(owner, "giantJarRadius", 1.2d) / 1.2f;
            if (_giant != null)
            {
                _giant.Launch();
                _giant = null;
            }

            ClearPlates(true);
            SwampJarAudio.Play("swamp_jar_launch", mouth);
            return SwampJarPrefabVFX.Projectile(owner, mouth, flight, scale);
        }

        private static GameObject Hit(BossPhaseController owner, Vector3 pos)
        {
            var shield = owner.GetComponent<SwampShieldView>();
            if (shield != null) shield.PlayBreak();
            SwampJarAudio.Play("swamp_jar_impact", pos);
            // Camera shake centered on the impact point.
            if (GameCamera.instance != null) GameCamera.instance.AddShake(pos, 30f, 0.6f, false);
            Guide(owner, "rift_jar_hit");
            return SwampJarPrefabVFX.Impact(owner, pos);
        }

        /// <summary>
        /// id 0 is a retry notice only and leaves all state alone. Otherwise the attempt has
        /// failed: the countdown stops, progress takes the new fill value from f, plates fade, and
        /// the giant spills and loses its charge.
        /// </summary>
        private static void PlateFail(BossPhaseController owner, int id, Vector3 pos, float newFilled)
        {
            if (id == 0)
            {
                Guide(owner, "rift_jar_launch_retry",
                    Mathf.RoundToInt(Param(owner, "launchCountdownSeconds", 10)));
                return;
            }

            _countGen++;
            _suppressUntil = 0f;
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

        /// <summary>
        /// Last explosion-sound time per bomb group, used to throttle the sound.
        /// </summary>
        private static readonly Dictionary<int, float> ExplodeSoundAt = new Dictionary<int, float>();

        /// <summary>
        /// f packs whole seconds and hundredths, e.g. 2.35 gives 2 and 35. The sound plays at most
        /// once per 0.3 s per group, and the map is emptied once it exceeds 16 entries to keep it
        /// small. The hint appears only for a living local player within 1.2 m horizontally.
        /// </summary>
        private static GameObject Explode(BossPhaseController owner, int groupId, Vector3 pos, float f)
        {
            var secondsInt = Mathf.FloorToInt(f + 0.0001f);
            var frac = Mathf.RoundToInt((f - secondsInt) * 100f);
            float last;
            if (!ExplodeSoundAt.TryGetValue(groupId, out last) || Time.time - last > 0.3f)
            {
                ExplodeSoundAt[groupId] = Time.time;
                if (ExplodeSoundAt.Count > 16) ExplodeSoundAt.Clear();
                SwampJarAudio.Play("swamp_jar_explode", pos);
            }

            var player = global::Player.m_localPlayer;
            if (player != null && !player.IsDead()
                && SwampSkillCommon.Horizontal(player.transform.position, pos) < 1.2f)
            {
                Guide(owner, "rift_jar_explode", secondsInt, frac);
            }

            return SwampJarPrefabVFX.Explode(owner, pos);
        }

        /// <summary>
        /// Shows the shared heal-zone visual and starts a separate one-time instant heal for the
        /// local player.
        /// </summary>
        private static GameObject HealZone(BossPhaseController owner, int zoneId, Vector3 pos, float seconds)
        {
            var radius = Param(owner, "healRadius", 4d);
            var root = PlainsHealZoneVFX.Show(owner, pos, seconds, radius,
                Param(owner, "healTickPercent", 0.02d),
                Param(owner, "healLingerSeconds", 1d));
            owner.StartCoroutine(HealInstant(owner, pos, radius, seconds,
                Param(owner, "healInstantPercent", 0.15d)));
            Guide(owner, "rift_jar_heal_zone");
            return root;
        }

        /// <summary>
        /// Polls every 0.2 s until the zone expires or the owner is gone. The first time the living
        /// local player stands within the radius horizontally and 3 m vertically, they get percent
        /// of max health once and the loop ends.
        /// </summary>
        private static IEnumerator HealInstant(BossPhaseController owner, Vector3 pos,
            float radius, float seconds, float percent)
        {
            var end = Time.time + seconds;
            while (Time.time < end && owner != null)
            {
                var p = global::Player.m_localPlayer;
                if (p != null && !p.IsDead()
                    && SwampSkillCommon.Horizontal(p.transform.position, pos) <= radius
                    && Mathf.Abs(p.transform.position.y - pos.y) <= 3f)
                {
                    p.Heal(p.GetMaxHealth() * percent, true);
                    PlainsHealZoneVFX.AttachTargetFx(p);
                    break;
                }

                yield return new WaitForSeconds(0.2f);
            }
        }

        /// <summary>
        /// Applies one per-player jar state; f means different things per state (duration, fill
        /// amount, or a flag for Gone).
        /// </summary>
        internal static void Player(BossPhaseController owner, long playerId, int state, float f)
        {
            if (owner == null) return;
            _owner = owner;
            HeadJarView head;
            Heads.TryGetValue(playerId, out head);
            var local = IsLocal(playerId);
            switch (state)
            {
                case PoisonJarPlayer.Gone:
                case PoisonJarPlayer.Dead:
                    // Only Gone with f >= 1 passes true to Remove; Dead or a smaller f pass false.
                    if (head != null) head.Remove(state == PoisonJarPlayer.Gone && f >= 1f);
                    Heads.Remove(playerId);
                    if (local) ClearArrow();
                    break;
                case PoisonJarPlayer.Installed:
                    // A repeated install replaces the old head jar instead of stacking a second
                    // one.
                    if (head != null) head.Remove(false);
                    head = HeadJarView.Create(owner, playerId, f);
                    Heads[playerId] = head;
                    SwampJarAudio.Play("swamp_jar_place", head.transform.position);
                    if (local)
                    {
                        Guide(owner, "rift_jar_install_self", Mathf.RoundToInt(f));
                        Guide(owner, "rift_jar_howto_fill");
                    }
                    else
                    {
                        // The other-player hint is skipped when that player cannot be found.
                        var q = FindPlayer(playerId);
                        if (q != null) Guide(owner, "rift_jar_install_other", q.GetPlayerName());
                    }

                    break;
                case PoisonJarPlayer.FillStart:
                    if (head != null) head.SetFilling(true, f);
                    break;
                case PoisonJarPlayer.FillEnd:
                    if (head != null) head.SetFilling(false, f);
                    break;
                case PoisonJarPlayer.Full:
                    // A Full state for a player with no head jar is ignored, including the local
                    // arrow and hint.
                    if (head == null) return;
                    head.SetFull(f);
                    if (local)
                    {
                        ClearArrow();
                        // The arrow toward the giant jar appears only if a giant exists.
                        if (_giant != null) _arrow = JarArrowView.Create(_giant.transform.position);
                        Guide(owner, "rift_jar_full");
                    }

                    break;
                case PoisonJarPlayer.Poured:
                    var seen = FindPlayer(playerId);
                    // Records who poured and when, so Bomb can credit a defuse that follows
                    // shortly.
                    _pourName = seen != null ? seen.GetPlayerName() : "";
                    _pourTime = Time.time;
                    // The pour aims at the giant's mouth, or at the head jar's own spot when no
                    // giant exists.
                    if (head != null) head.Pour(f, _giant != null ? _giant.Mouth
                        : head.transform.position);
                    if (local)
                    {
                        ClearArrow();
                        Guide(owner, "rift_jar_poured", _filled, _required);
                        var self = global::Player.m_localPlayer;
                        if (self != null && !self.IsDead())
                        {
                            // The local pourer heals by a configured share of max health, 10% by
                            // default.
                            self.Heal(self.GetMaxHealth()
                                * Param(owner, "pourHealPercent", 0.10d), true);
                            PlainsHealZoneVFX.AttachTargetFx(self);
                        }
                    }

                    break;
            }
        }

        private static void ClearArrow()
        {
            if (_arrow != null) Object.Destroy(_arrow.gameObject);
            _arrow = null;
        }

        /// <summary>
        /// Combines player and group into one key, e.g. player 42 in group 3 gives "42_3".
        /// </summary>
        private static string MarkKey(long playerId, int groupId)
        {
            return playerId.ToString() + "_" + groupId.ToString();
        }

        /// <summary>
        /// A negative secondsLeft ends the mark, with -1.5 or below passed to Remove as true; then
        /// a defuse hint plays if the holder is local and a pour happened under 1.5 s ago. An
        /// existing mark only gets its deadline updated. A new mark counts as a transfer: sound, a
        /// link from the nearest previous holder, and a hint.
        /// </summary>
        internal static void Bomb(BossPhaseController owner, long playerId, int groupId,
            float secondsLeft)
        {
            if (owner == null) return;
            _owner = owner;
            var key = MarkKey(playerId, groupId);
            BombMarkView mark;
            Marks.TryGetValue(key, out mark);
            if (secondsLeft < 0f)
            {
                if (mark != null) mark.Remove(secondsLeft <= -1.5f);
                Marks.Remove(key);
                if (secondsLeft <= -1.5f && IsLocal(playerId)
                    && Time.time - _pourTime < 1.5f && _pourName.Length > 0)
                {
                    Guide(owner, "rift_jar_bomb_defused", _pourName);
                    // This branch runs only when IsLocal matched, so the local player exists here.
                    SwampJarAudio.PlayDefuse(global::Player.m_localPlayer.transform.position);
                }

                return;
            }

            if (mark != null)
            {
                mark.SetDeadline(secondsLeft);
                return;
            }

            mark = BombMarkView.Create(playerId, groupId, secondsLeft);
            Marks[key] = mark;
            var q = FindPlayer(playerId);
            // Without a resolvable player there is no transfer sound, link or hint.
            if (q == null) return;
            SwampJarAudio.Play("swamp_bomb_transfer", q.transform.position);
            var prev = FindTransferrer(q, groupId);
            if (prev == null) return;
            // The link line runs 1.2 m above both players' positions.
            SwampJarPrefabVFX.Link(prev.transform.position + Vector3.up * 1.2f,
                q.transform.position + Vector3.up * 1.2f);
            // Starts at 1, adds one per other mark in the same group, then adds one more; two
            // other marks give 1 + 2 + 1 = 4.
            var ordinal = 1;
            foreach (var kv in Marks)
            {
                if (kv.Value != null && kv.Value.GroupId == groupId && kv.Value != mark) ordinal++;
            }

            ordinal++;
            if (IsLocal(playerId))
            {
                Guide(owner, "rift_jar_bomb_transfer_self", prev.GetPlayerName(),
                    Mathf.CeilToInt(secondsLeft));
            }
            else
            {
                Guide(owner, "rift_jar_bomb_transfer_other", prev.GetPlayerName(),
                    q.GetPlayerName(), ordinal);
            }
        }

        /// <summary>The bomb holder of the same group closest to `q` within 4 m —
        ///     i.e. the player who passed.</summary>
        private static Player FindTransferrer(Player q, long groupId)
        {
            // Only holders strictly closer than 4 m count; each closer match tightens the limit.
            Player best = null;
            var bestDist = 4f;
            foreach (var kv in Marks)
            {
                var mark = kv.Value;
                if (mark == null || mark.GroupId != groupId || mark.Holder == null) continue;
                if (mark.Holder == q) continue;
                var d = Vector3.Distance(mark.Holder.transform.position, q.transform.position);
                if (d >= bestDist) continue;
                bestDist = d;
                best = mark.Holder;
            }

            // Head jars still in their bomb phase compete on the same distance limit as bomb
            // marks.
            foreach (var kv in Heads)
            {
                var head = kv.Value;
                if (head == null || !head.InBombPhase || head.Holder == null) continue;
                if (head.Holder == q) continue;
                var d = Vector3.Distance(head.Holder.transform.position, q.transform.position);
                if (d >= bestDist) continue;
                bestDist = d;
                best = head.Holder;
            }

            return best;
        }

        /// <summary>
        /// Removes every head jar, mark, arrow, plate and the giant, stops any countdown, ends
        /// suppression, and resets the sound throttle and hint merging.
        /// </summary>
        private static void ClearVisuals(BossPhaseController owner)
        {
            foreach (var kv in Heads)
            {
                if (kv.Value != null) kv.Value.Remove(false);
            }

            Heads.Clear();
            foreach (var kv in Marks)
            {
                if (kv.Value != null) kv.Value.Remove(false);
            }

            Marks.Clear();
            ClearArrow();
            ClearPlates(false);
            if (_giant != null) Object.Destroy(_giant.gameObject);
            _giant = null;
            _countGen++;
            _suppressUntil = 0f;
            ExplodeSoundAt.Clear();
            _lastGuide = "";
        }

        /// <summary>Drops all visuals for one phase owner (idempotent).</summary>
        internal static void ClearFor(BossPhaseController owner)
        {
            // With no recorded owner the clear still runs; only a different recorded owner blocks
            // it.
            if (_owner != null && _owner != owner) return;
            ClearVisuals(owner);
            _owner = null;
        }
    }

    /// <summary>Client world prop: a floating jar that pops in over the warn time, bobs,
    ///     sloshes and fades out after its lifetime.</summary>
    internal sealed class MireJarView : MonoBehaviour
    {
        /// <summary>
        /// Hover height above the mire center, bob amplitude, slosh period in phase time, and
        /// fade-out duration, all in seconds or meters.
        /// </summary>
        private const float Height = 1.6f;
        private const float Bob = 0.1f;
        private const float Period = 2.5f;
        private const float FadeOut = 0.6f;

        private Transform _jar;
        private Transform _liquid;
        private Vector3 _center;
        private float _radius;
        private float _warn;
        private float _life;
        /// <summary>
        /// Seconds since the component started; drives pop-in, fade and bob.
        /// </summary>
        private float _t;
        /// <summary>
        /// Slosh phase, advanced faster while boosted.
        /// </summary>
        private float _phase;
        /// <summary>
        /// Swell amount from 0 to 1, eased toward 1 while the local player is filling inside the
        /// radius.
        /// </summary>
        private float _boost;
        /// <summary>
        /// True when the jar comes from the prefab; then only the swell is animated.
        /// </summary>
        private bool _bundle;

        /// <summary>
        /// Prefab jar's own scale, kept so the swell multiplies it instead of replacing it.
        /// </summary>
        private Vector3 _baseScale = Vector3.one;

        /// <summary>
        /// Static flag read by every MireJarView each frame; together with being inside the radius
        /// it drives the swell.
        /// </summary>
        internal static bool LocalFilling;

        /// <summary>
        /// Uses a prefab child named "FloatJar"; does nothing when that child is missing.
        /// </summary>
        internal static void AttachBundle(GameObject mire, Vector3 center, float radius)
        {
            var jar = mire.transform.Find("FloatJar");
            if (jar == null) return;
            var view = mire.AddComponent<MireJarView>();
            view._bundle = true;
            view._jar = jar;
            view._baseScale = jar.localScale;
            view._center = center;
            view._radius = radius;
        }

        /// <summary>
        /// Builds the jar from primitives: a glass body and neck plus a flattened purple liquid
        /// sphere. Its lifetime is warn + active before fading.
        /// </summary>
        internal static void AttachProcedural(GameObject mire, Vector3 center, float radius,
            float warn, float active)
        {
            var jar = new GameObject("FloatJar");
            jar.transform.SetParent(mire.transform, false);
            jar.transform.position = center + Vector3.up * Height;
            Material mat;
            SwampJarPrefabVFX.Prim(mire, jar.transform, PrimitiveType.Sphere, "Body",
                SwampJarPrefabVFX.Glass, Vector3.zero, Vector3.one * 0.6f, out mat);
            SwampJarPrefabVFX.Prim(mire, jar.transform, PrimitiveType.Cylinder, "Neck",
                SwampJarPrefabVFX.Glass, new Vector3(0f, 0.32f, 0f),
                new Vector3(0.2f, 0.06f, 0.2f), out mat);
            var liquid = SwampJarPrefabVFX.Prim(mire, jar.transform, PrimitiveType.Sphere,
                "Liquid", SwampJarPrefabVFX.LiquidPurple, new Vector3(0f, -0.24f, 0f),
                new Vector3(0.52f, 0.01f, 0.52f), out mat);
            var view = mire.AddComponent<MireJarView>();
            view._jar = jar.transform;
            view._liquid = liquid.transform;
            view._center = center;
            view._radius = radius;
            view._warn = warn;
            view._life = warn + active;
            // Starts invisible so Update can pop it in over the warn time.
            jar.transform.localScale = Vector3.zero;
        }

        private void Update()
        {
            if (_jar == null) return;
            _t += Time.deltaTime;
            var p = Player.m_localPlayer;
            var inside = false;
            if (p != null)
            {
                var d = p.transform.position - _center;
                d.y = 0f;
                // Inside test is horizontal only, comparing squared distance with the squared
                // radius.
                inside = d.sqrMagnitude <= _radius * _radius;
            }

            var target = LocalFilling && inside ? 1f : 0f;
            // Swell changes at 3 per second, so 0 to 1 takes about 0.33 s.
            _boost = Mathf.MoveTowards(_boost, target, Time.deltaTime * 3f);
            if (_bundle)
            {
                _jar.localScale = _baseScale * (1f + 0.08f * _boost);
                return;
            }

            // Pop-in eases from 0 to 1 over warn seconds; a warn of 0 shows the jar at full size
            // at once.
            var pop = _warn > 0f ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_t / _warn)) : 1f;
            // After the lifetime the jar shrinks over FadeOut, e.g. life 5 and t 5.3 gives 0.5.
            var fade = _t > _life ? 1f - Mathf.Clamp01((_t - _life) / FadeOut) : 1f;
            _jar.localScale = Vector3.one * (pop * fade * (1f + 0.08f * _boost));
            // Bobs 0.1 m around the hover height with sin(2t).
            _jar.position = _center + Vector3.up * (Height + Bob * Mathf.Sin(_t * 2f));
            _phase += Time.deltaTime * Mathf.Lerp(1f, 2.2f, _boost);
            // half cycles from 0 to 1 and back once per Period of phase time, which runs up to 2.2
            // times faster at full swell.
            var half = 0.5f - 0.5f * Mathf.Cos(_phase * Mathf.PI * 2f / Period);
            // At half 0 the liquid is a 0.01-high disc at the bottom (-0.24); at half 1 it is 0.5
            // high and centered.
            _liquid.localScale = new Vector3(0.52f, Mathf.Max(0.01f, 0.5f * half), 0.52f);
            _liquid.localPosition = new Vector3(0f, -0.24f + 0.24f * half, 0f);
        }
    }
}
