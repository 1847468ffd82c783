/*
 * Drives the client-side visuals, sounds and text hints of a boss's frost jar phase from numbered
 * events and per-player updates. Event and Player record the calling controller in _owner and
 * dispatch on an integer code to create, update or remove the giant jar, head views, pools, a
 * guide arrow and a frozen boss body, all kept in static fields shared across calls. Some codes
 * pack two integers into one float as a*1000+b. Hints wait in a queue that a coroutine on the
 * owner drains, spaced by _hintBusyUntil. ClearVisuals resets that state, and ClearFor runs it
 * only for the recorded owner or when none is recorded.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Audio;
using Rift.Boss;
using Rift.Config;
using Rift.Util;
using UnityEngine;

namespace Rift.VFX
{
    internal static class FrostJarVFX
    {
        /// <summary>
        /// The controller from the most recent Event or Player call; ClearFor compares against it.
        /// </summary>
        private static BossPhaseController _owner;
        /// <summary>
        /// Head views keyed by player id, created lazily by Player state 1 and removed by state 0.
        /// </summary>
        private static readonly Dictionary<long, FrostJarViews.HeadView> Heads =
            new Dictionary<long, FrostJarViews.HeadView>();
        /// <summary>
        /// Cell count per player id, read by LocalCells to decide whether the guide arrow points
        /// anywhere.
        /// </summary>
        private static readonly Dictionary<long, int> Cells = new Dictionary<long, int>();
        /// <summary>
        /// Pool views keyed by the event id so a later event 9 with the same id can pop the
        /// matching pool.
        /// </summary>
        private static readonly Dictionary<int, FrostJarViews.PoolView> Pools =
            new Dictionary<int, FrostJarViews.PoolView>();
        private static FrostJarViews.GiantView _giant;
        private static FrostJarViews.BodyView _body;
        private static JarArrowView _arrow;
        /// <summary>
        /// _cap is the head size used when a head view is created; event 1 sets it to at least 1,
        /// and until then it is 4.
        /// </summary>
        private static int _cap = 4, _filled, _required;
        private static bool _full;
        /// <summary>
        /// Time.time until which the banner counts as occupied; each shown hint sets it to its
        /// duration plus 0.5 seconds.
        /// </summary>
        private static float _hintBusyUntil;
        private static readonly Queue<string> HintQueue = new Queue<string>();
        private static bool _hintRunning;

        /// <summary>
        /// Linear scan of all players; returns null when no live player has this id.
        /// </summary>
        internal static Player FindPlayer(long id)
        {
            foreach (var p in global::Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == id) return p;
            return null;
        }

        /// <summary>
        /// Reads a number from the "frost_jar" phase parameters, falling back to the given default.
        /// </summary>
        private static float Param(BossPhaseController owner, string key, double fallback)
            => (float)RiftJson.GetNum(owner.PhaseParams("frost_jar"), key, fallback);

        /// <summary>
        /// Uses the boss position when the owner has a boss, otherwise the owner's own position,
        /// and also requires a live local player.
        /// </summary>
        private static bool LocalInArena(BossPhaseController owner)
        {
            var boss = owner != null ? owner.Boss : null;
            return global::Player.m_localPlayer != null && !global::Player.m_localPlayer.IsDead() &&
                   MistVFX.LocalInArena(boss != null ? boss.transform.position : owner.transform.position);
        }

        private static bool IsLocal(long id)
            => global::Player.m_localPlayer != null && global::Player.m_localPlayer.GetPlayerID() == id;

        /// <summary>
        /// Returns the created GameObject for events 2, 8, 12 and 17 and null for every other code,
        /// including unknown ones.
        /// </summary>
        internal static GameObject Event(BossPhaseController owner, int id, int type, Vector3 pos, float f)
        {
            if (owner == null) return null;
            _owner = owner;
            switch (type)
            {
                case 1:
                    // Starting fresh wipes heads, pools, arrow, giant, body and hints before the
                    // new cap is set.
                    ClearVisuals();
                    _cap = Mathf.Max(1, Mathf.RoundToInt(f));
                    SwampJarAudio.Play("swamp_shield_up", pos, 0f);
                    break;
                case 2:
                    return CreateGiant(owner, pos, Mathf.RoundToInt(f));
                case 3:
                    // Unpacks f = filled*1000 + required; for f = 3005, _filled = floor(3.005 +
                    // 0.001) = 3 and _required = 5. The 0.001 keeps a float just under a whole
                    // thousand from flooring one too low.
                    _filled = Mathf.FloorToInt(f / 1000f + 0.001f);
                    _required = Mathf.RoundToInt(f - _filled * 1000);
                    if (_giant != null) _giant.SetProgress(_filled, _required);
                    break;
                case 4:
                    _full = true;
                    if (_giant != null) _giant.SetCharged(true);
                    SwampJarAudio.Play("swamp_giant_charged", pos, 0f);
                    break;
                case 8:
                    // A second pool with the same id replaces the first, destroying the old
                    // object.
                    if (Pools.TryGetValue(id, out var old) && old != null)
                        Object.Destroy(old.gameObject);
                    var pool = FrostJarViews.PoolView.Create(pos, f);
                    Pools[id] = pool;
                    return pool.gameObject;
                case 9:
                    // The entry is removed even when its view is already destroyed; f above 0.5
                    // passes true to Pop.
                    if (Pools.TryGetValue(id, out var ready))
                    {
                        if (ready != null) ready.Pop(f > 0.5f);
                        Pools.Remove(id);
                    }
                    break;
                case 12:
                    return Launch(owner, pos, f);
                case 13:
                    FreezeStart(owner, pos, f);
                    break;
                case 14:
                    SwampJarAudio.Play("swamp_stun_end", pos, 0f);
                    // The body shatters and the reference is dropped so a later clear does not
                    // destroy it again.
                    if (_body != null) _body.Shatter();
                    _body = null;
                    break;
                case 15:
                    Guide(owner, id, f);
                    break;
                case 16:
                    SetArrowMode(owner, id);
                    break;
                case 17:
                    SwampJarAudio.PlayShieldHit(pos, 0.15f);
                    return FrostJarViews.ShatterHit(pos);
                case 18:
                    ClearVisuals();
                    break;
                case 19:
                    ClearPools();
                    break;
                case 20:
                    // The id carries the first value scaled by 100, so id 150 passes 1.5 along
                    // with f.
                    PlainsRotaryVFX.SetFrostSpeed(id / 100f, f);
                    break;
            }
            return null;
        }

        private static GameObject CreateGiant(BossPhaseController owner, Vector3 pos, int required)
        {
            // Only one giant exists at a time; a new one destroys the previous view and resets the
            // charged flag and progress.
            if (_giant != null) Object.Destroy(_giant.gameObject);
            _full = false;
            _giant = FrostJarViews.GiantView.Create(pos,
                Param(owner, "giantJarRadius", 1.2),
                Param(owner, "giantJarKeepoutRadius", 3));
            SwampJarAudio.PlaySummon(pos);
            _required = required;
            _filled = 0;
            _giant.SetProgress(0, required);
            return _giant.gameObject;
        }

        private static void ClearPools()
        {
            // Pools are popped with false rather than destroyed, then forgotten.
            foreach (var p in Pools.Values) if (p != null) p.Pop(false);
            Pools.Clear();
        }

        private static GameObject Launch(BossPhaseController owner, Vector3 mouth, float flight)
        {
            // Scale relative to the 1.2 default radius; a radius of 1.8 gives 1.5.
            var scale = Param(owner, "giantJarRadius", 1.2) / 1.2f;
            // The giant view takes over its own launch, and clearing the reference keeps
            // ClearVisuals from destroying it mid-flight.
            if (_giant != null) { _giant.Launch(); _giant = null; }
            SwampJarAudio.Play("swamp_jar_launch", mouth, 0f);
            // Mode 0 removes the guide arrow, since the giant it pointed at is gone.
            SetArrowMode(owner, 0);
            return FrostJarViews.Projectile(owner, mouth, flight, scale);
        }

        private static void FreezeStart(BossPhaseController owner, Vector3 pos, float seconds)
        {
            // Any earlier frozen body is destroyed; with no boss the body stays null and only the
            // sounds and bursts play.
            if (_body != null) Object.Destroy(_body.gameObject);
            var boss = owner.Boss;
            _body = boss != null ? FrostJarViews.BodyView.Create(boss, seconds) : null;
            SwampJarAudio.Play("swamp_jar_impact", pos, 0f);
            SwampJarAudio.Play("swamp_shield_break", pos, 0f);
            SwampJarAudio.Play("swamp_stun_start", pos, 0f);
            FrostJarViews.ShatterHit(pos + Vector3.up * 1.5f);
            FrostJarViews.BurstAt(pos + Vector3.up * 1.5f, FrostJarViews.White, 50, 6f, 1.2f, 0.35f);
            if (GameCamera.instance != null)
                GameCamera.instance.AddShake(pos, 30f, 0.6f, false);
        }

        /// <summary>
        /// Always removes the current arrow first, then builds a new one only for mode 1 when a
        /// giant exists and the local player is in the arena.
        /// </summary>
        private static void SetArrowMode(BossPhaseController owner, int mode)
        {
            if (_arrow != null) Object.Destroy(_arrow.gameObject);
            _arrow = null;
            if (mode != 1 || _giant == null || !LocalInArena(owner)) return;
            _arrow = JarArrowView.Create(_giant.transform.position);
            _arrow.Tint = FrostJarViews.Ice;
            // Evaluated each time the arrow asks: it points at the giant only while the local
            // player holds cells and the jar is not full, otherwise it gets null.
            _arrow.Provider = () => LocalCells() > 0 && !_full && _giant != null
                ? (Vector3?)_giant.transform.position : null;
        }

        private static int LocalCells()
        {
            var me = global::Player.m_localPlayer;
            return me != null && Cells.TryGetValue(me.GetPlayerID(), out var n) ? n : 0;
        }

        /// <summary>
        /// Duration grows with visible characters and is clamped; at the defaults a 50-character
        /// text gives 50 * 0.08 = 4 seconds, inside 3 to 8. max is raised to min if configured
        /// lower.
        /// </summary>
        private static float HintSeconds(BossPhaseController owner, string text)
        {
            var chars = text.Replace("\n", "").Length;
            var min = Param(owner, "hintMinSeconds", 3);
            var max = Mathf.Max(min, Param(owner, "hintMaxSeconds", 8));
            return Mathf.Clamp(chars * Param(owner, "hintSecondsPerChar", 0.08), min, max);
        }

        /// <summary>
        /// Out-of-range indexes, players outside the arena and empty texts show nothing; a
        /// non-negative f is rounded and passed into the text.
        /// </summary>
        private static void Guide(BossPhaseController owner, int index, float f)
        {
            if (index < 0 || index >= RiftPlainsTexts.FrostKeys.Length) return;
            if (!LocalInArena(owner)) return;
            var key = RiftPlainsTexts.FrostKeys[index];
            var text = f >= 0
                ? RiftPlainsTexts.Get(key, Mathf.RoundToInt(f))
                : RiftPlainsTexts.Get(key);
            if (text.Length == 0) return;
            // The wave hint skips the queue and shows at once, pushing back any queued hints until
            // it ends.
            if (key == "rift_frost_wave_hint")
            {
                var seconds = HintSeconds(owner, text);
                RiftCenterBanner.Show(text, seconds, true);
                _hintBusyUntil = Time.time + seconds + 0.5f;
                return;
            }
            HintQueue.Enqueue(text);
            // Only one coroutine drains the queue; later hints just join it.
            if (!_hintRunning) { _hintRunning = true; owner.StartCoroutine(HintRoutine(owner)); }
        }

        private static IEnumerator HintRoutine(BossPhaseController owner)
        {
            while (HintQueue.Count > 0 && owner != null)
            {
                while (Time.time < _hintBusyUntil && owner != null) yield return null;
                // Stops if the owner was destroyed or the queue was cleared while waiting.
                if (owner == null || HintQueue.Count == 0) break;
                var text = HintQueue.Dequeue();
                var seconds = HintSeconds(owner, text);
                RiftCenterBanner.Show(text, seconds, true);
                _hintBusyUntil = Time.time + seconds + 0.5f;
            }
            // Resetting the flag lets the next Guide call start a new drain.
            _hintRunning = false;
        }

        /// <summary>
        /// Tracks one player's state by code: 0 forgets the player, 1 sets cells, 2 shows a pour, 3
        /// shows local heal progress.
        /// </summary>
        internal static void Player(BossPhaseController owner, long playerId, int state, float f)
        {
            if (owner == null) return;
            _owner = owner;
            Heads.TryGetValue(playerId, out var head);
            switch (state)
            {
                case 0:
                    if (head != null) Object.Destroy(head.gameObject);
                    Heads.Remove(playerId); Cells.Remove(playerId);
                    break;
                case 1:
                    // The head view is created on first use with the current _cap, then shows the
                    // stored cell count.
                    Cells[playerId] = Mathf.RoundToInt(f);
                    if (head == null)
                    {
                        head = FrostJarViews.HeadView.Create(playerId, _cap);
                        Heads[playerId] = head;
                    }
                    head.SetCells(Cells[playerId]);
                    break;
                case 2:
                    // Effects play at the giant's mouth, or at the player's head if no giant
                    // exists, or at the origin.
                    var mouth = _giant != null ? _giant.Mouth
                        : (head != null ? head.transform.position : Vector3.zero);
                    FrostJarViews.BurstAt(mouth, FrostJarViews.Ice, 16, 2.5f, 0.8f, 0.2f);
                    SwampJarAudio.Play("swamp_jar_pour", mouth, 0f);
                    if (IsLocal(playerId) && global::Player.m_localPlayer != null)
                        global::Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                            RiftPlainsTexts.Get("rift_frost_poured",
                                Mathf.Min(_filled + Mathf.RoundToInt(f), Mathf.Max(1, _required)), _required));
                    break;
                case 3:
                    if (!IsLocal(playerId) || !LocalInArena(owner)) return;
                    // Same a*1000+b packing as event 3, split into the two numbers shown in the
                    // heal banner.
                    var heal = Mathf.FloorToInt(f / 1000f + 0.001f);
                    RiftCenterBanner.Show(RiftPlainsTexts.Get("rift_meteor_heal_progress",
                        heal, Mathf.RoundToInt(f - heal * 1000)), 2.5f, true);
                    break;
            }
        }

        /// <summary>
        /// Destroys every tracked view and resets counters and hint state, leaving _cap and _owner
        /// as they are.
        /// </summary>
        private static void ClearVisuals()
        {
            PlainsRotaryVFX.SetFrostSpeed(0, 0);
            foreach (var h in Heads.Values) if (h != null) Object.Destroy(h.gameObject);
            Heads.Clear(); Cells.Clear();
            ClearPools();
            if (_arrow != null) Object.Destroy(_arrow.gameObject);
            _arrow = null;
            if (_giant != null) Object.Destroy(_giant.gameObject);
            _giant = null;
            if (_body != null) Object.Destroy(_body.gameObject);
            _body = null;
            HintQueue.Clear();
            _hintRunning = false;
            _hintBusyUntil = 0;
            _full = false; _filled = _required = 0;
        }

        internal static void ClearFor(BossPhaseController owner)
        {
            // A different controller's cleanup leaves the current owner's visuals alone.
            if (_owner != null && _owner != owner) return;
            ClearVisuals();
            _owner = null;
        }
    }
}
