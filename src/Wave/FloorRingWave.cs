/*
 * Runs a recurring expanding-ring hazard on an arena's wave floors and mirrors its visuals to all
 * peers. FloorRingWaveRunner checks each frame which floor should host a ring. When its timer
 * fires, it starts a Pulse coroutine that broadcasts a warning, grows the ring radius to resolve
 * players it reaches, then broadcasts the impact. FloorRingWaveRpc packs each event into one
 * pipe-delimited string. Receivers parse that string, match it to a nearby arena and play or clear
 * effects on that arena's view. A generation counter ties each pulse to the floor activation that
 * started it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rift.Arena;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Session;
using Rift.VFX;
using HarmonyLib;
using UnityEngine;

namespace Rift.Wave
{
    internal static class FloorRingWaveRpc
    {
        private const string RpcName = "Rift.FloorRingWave";
        /// <summary>
        /// A receiver drops a message unless the arena found for its center lies within this many
        /// units of that center.
        /// </summary>
        private const float ArenaMatchDistance = 5f;

        internal static void Register()
        {
            ZRoutedRpc.instance?.Register<string>(RpcName, OnReceive);
        }

        /// <summary>
        /// Preload and clear carry only a center, and their other slots are zero, so every payload
        /// keeps all eight fields.
        /// </summary>
        internal static void SendPreload(Vector3 center) => Send("P", false, center, center, 0f, 0f, 0f, 0f);
        internal static void SendWarn(bool high, Vector3 center, float radius, float warning, float lead, float height)
            => Send("W", high, center, center, radius, warning, lead, height);
        internal static void SendImpact(bool high, Vector3 center, float radius, float height)
            => Send("I", high, center, center, radius, 0f, 0f, height);
        internal static void SendHit(bool high, Vector3 center, Vector3 hitPos)
            => Send("H", high, center, hitPos, 0f, 0f, 0f, 0f);
        internal static void SendClear(Vector3 center) => Send("C", false, center, center, 0f, 0f, 0f, 0f);

        /// <summary>
        /// Invariant culture always writes '.' as the decimal point, so a number never adds a comma
        /// that Vec or ParseVec would mistake for a component separator.
        /// </summary>
        private static string F(float v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        private static string Vec(Vector3 v) => F(v.x) + "," + F(v.y) + "," + F(v.z);

        /// <summary>
        /// Layout is op|H-or-L|center|pos|radius|warning|lead|height. For example, SendClear at
        /// (1,2,3) yields "C|L|1,2,3|1,2,3|0|0|0|0".
        /// </summary>
        private static void Send(string op, bool high, Vector3 center, Vector3 pos,
            float radius, float warning, float lead, float height)
        {
            if (ZRoutedRpc.instance == null) return;
            string payload = op + "|" + (high ? "H" : "L") + "|" + Vec(center) + "|" + Vec(pos) + "|" +
                             F(radius) + "|" + F(warning) + "|" + F(lead) + "|" + F(height);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, payload);
        }

        /// <summary>
        /// Expects at least three comma-separated floats. Fewer throws, and OnReceive catches it
        /// and logs a warning.
        /// </summary>
        private static Vector3 ParseVec(string text)
        {
            string[] p = text.Split(',');
            return new Vector3(
                float.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture));
        }

        private static void OnReceive(long sender, string payload)
        {
            try
            {
                // A null payload becomes one empty field and is dropped by the length check.
                // Malformed numbers throw into the catch block below.
                string[] p = (payload ?? "").Split('|');
                if (p.Length < 8) return;
                string op = p[0];
                // Any value other than "H" is treated as a low ring.
                bool high = p[1] == "H";
                Vector3 center = ParseVec(p[2]);
                Vector3 pos = ParseVec(p[3]);
                float radius = float.Parse(p[4], System.Globalization.CultureInfo.InvariantCulture);
                float warning = float.Parse(p[5], System.Globalization.CultureInfo.InvariantCulture);
                float lead = float.Parse(p[6], System.Globalization.CultureInfo.InvariantCulture);
                float height = float.Parse(p[7], System.Globalization.CultureInfo.InvariantCulture);

                var arena = MountainSkillCommon.FindArena(center);
                if (arena == null || Vector3.Distance(arena.transform.position, center) > ArenaMatchDistance) return;
                var view = FloorRingWaveView.For(arena);

                // Unknown op codes fall through and do nothing.
                switch (op)
                {
                    case "P":
                        MeadowsBundle.Preload();
                        break;
                    case "W":
                        view.Track(high
                            ? PatternWaveSkill.PlayWarningEffect(view, FloorFx.Marker(center), radius, warning, height, true, lead)
                            : FloorWaveSkill.PlayWarningEffect(view, FloorFx.Marker(center), radius, warning, lead));
                        break;
                    case "I":
                        view.Track(high
                            ? PatternWaveSkill.PlayImpactEffect(view, FloorFx.Marker(center), radius, height, true)
                            : FloorWaveSkill.PlayImpactEffect(view, FloorFx.Marker(center), radius));
                        break;
                    case "H":
                        // Hit effects use pos, which Send fills with the hit point instead of the
                        // ring center.
                        WaveSkillCommon.PlayHitVfx(pos);
                        break;
                    case "C":
                        view.ClearAll();
                        break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] FloorRingWave RPC 처리 실패: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNet_Awake_FloorRingWaveRpcPatch
    {
        /// <summary>
        /// Registers the handler after every ZNet.Awake, so each new network session gets it.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix() => FloorRingWaveRpc.Register();
    }

    /// <summary>
    /// Reads FloorWaveSpawner and ArenaLifecycleComponent from its own GameObject and sends all
    /// ring visuals through FloorRingWaveRpc.
    /// </summary>
    internal class FloorRingWaveRunner : MonoBehaviour
    {
        private FloorWaveSpawner _spawner;
        private ArenaLifecycleComponent _arena;
        private TierConfig _tier;
        private List<FloorConfig> _floors;
        private FloorRingWaveConfig _ring;
        private AshRuneRingWaveSkill.Cfg _cfg;
        private float _interval;
        private float _radius;
        private Coroutine _pulse;
        /// <summary>
        /// Bumped by StopPulse and by each new pulse. A pulse clears _pulse on exit only if its
        /// generation is still current, so an old pulse cannot null out a newer one's handle.
        /// </summary>
        private int _gen;
        private bool _resolved;
        /// <summary>
        /// -1 means no floor currently runs a ring.
        /// </summary>
        private int _activeFloor = -1;
        private readonly FloorRingWaveTimer _timer = new FloorRingWaveTimer();

        private void Update()
        {
            if (!Resolve()) return;

            int desired = CurrentDesired();
            // Also fires when the desired floor becomes -1, which stops the pulse and clears
            // remote effects.
            if (desired != _activeFloor) Switch(desired);
            if (_activeFloor < 0) return;

            // 안전 게이트: 구역 안에 살아있는 플레이어가 없으면 펄스·쿨다운 정지.
            bool idle = !AnyActivePlayerInside();
            // A pulse starts only when the timer reports due and none is running, so pulses never
            // overlap. The idle flag is passed on so the timer can hold while nobody is inside.
            if (_timer.Tick(Time.deltaTime, idle, _interval) && _pulse == null)
            {
                int floorAtFire = _activeFloor;
                _pulse = StartCoroutine(Pulse(floorAtFire, ++_gen));
            }
        }

        private bool Resolve()
        {
            if (_resolved) return true;
            if (_spawner == null) _spawner = GetComponent<FloorWaveSpawner>();
            if (_arena == null) _arena = GetComponent<ArenaLifecycleComponent>();
            // Returns false without disabling, so resolution is retried every frame until the
            // components and tier id exist.
            if (_spawner == null || _arena == null || string.IsNullOrEmpty(_spawner.TierId)) return false;
            _tier = Plugin.Tiers?.Find(t => t.TierId == _spawner.TierId);
            // Only the "normal" difficulty's floors are used. A missing tier or difficulty
            // disables the runner for good.
            if (_tier == null || !_tier.Difficulties.TryGetValue("normal", out var diff))
            {
                enabled = false; return false;
            }
            _floors = diff.Floors;
            _resolved = true;
            // With no ring floor at all, the runner disables itself even though resolution
            // succeeded.
            if (!_floors.Exists(IsRingFloor)) { enabled = false; return false; }
            return true;
        }

        /// <summary>
        /// Boss floors never get a ring, even when their ring settings are enabled.
        /// </summary>
        private static bool IsRingFloor(FloorConfig f) =>
            f.RingWave.Enabled && f.RingWave.Kind != FloorRingKind.None && !f.IsBossFloor;

        private int CurrentDesired()
        {
            if (_arena == null || _arena.IsDestroyed || _spawner == null) return -1;
            int d = FloorRingWaveMath.DesiredFloor(_spawner._runStarted, _spawner._waitingStart,
                _spawner._finished, _spawner._floorIndex, _floors.Count,
                _spawner.AllWavesFired, _spawner.AliveCount);
            // A floor chosen by the math that has no ring maps to -1.
            return d >= 0 && IsRingFloor(_floors[d]) ? d : -1;
        }

        private void Switch(int d)
        {
            StopPulse();
            // Remote effects of the previous floor are cleared before the new floor's settings
            // load.
            if (_activeFloor >= 0) FloorRingWaveRpc.SendClear(transform.position);
            _activeFloor = d;
            if (d < 0)
            {
                Plugin.Log.LogInfo("[Rift] 웨이브 층 링웨이브 정지");
                return;
            }
            var f = _floors[d];
            _ring = f.RingWave;
            _cfg = new AshRuneRingWaveSkill.Cfg(_tier, _ring.ToSkillParams());
            // 주기 = 설정 주기. 단 조작 시간(예고+차징) 합보다 짧을 수 없다
            _interval = FloorRingWaveMath.EffectiveInterval(
                _cfg.Interval, _cfg.WarningDuration, _cfg.ChargeLead);
            _radius = FloorRingWaveMath.RingRadius(_arena.FloorRadius, _cfg.RingRadiusOverride);
            // The first pulse on a newly active floor waits FirstDelay, not a full interval.
            _timer.Reset(_cfg.FirstDelay);
            FloorRingWaveRpc.SendPreload(transform.position);
            Plugin.Log.LogInfo($"[Rift] 웨이브 층 링웨이브 시작: {f.Floor}층 {_ring.Kind} 주기={_interval:0.#}s 반경={_radius:0.#}m");
        }

        private void StopPulse()
        {
            if (_pulse != null) StopCoroutine(_pulse);
            _pulse = null;
            _gen++;
        }

        private IEnumerator Pulse(int floorIdx, int gen)
        {
            try
            {
                // Settings are copied at start. Each frame re-checks CurrentDesired and abandons
                // the pulse if the floor changed.
                bool high = _ring.Kind == FloorRingKind.High;
                var c = transform.position;
                float R = _radius;
                var cfg = _cfg;

                FloorRingWaveRpc.SendWarn(high, c, R, cfg.WarningDuration, cfg.ChargeLead, cfg.WaveHeight);

                // Charge phase: waits ChargeLead seconds of frame time before any player is
                // checked.
                for (float lead = 0f; lead < cfg.ChargeLead; lead += Time.deltaTime)
                {
                    if (CurrentDesired() != floorIdx) yield break;
                    yield return null;
                }

                // Kept across frames of this pulse and passed to ResolveReachedPlayers so already
                // handled players are remembered.
                var resolved = new HashSet<long>();
                float checkRadius = R + 5f;
                // High rings are dodged by crouching or rolling, low rings by being airborne.
                var dodged = high
                    ? (Func<Player, bool>)WaveSkillCommon.IsCrouchingOrRolling
                    : WaveSkillCommon.IsAirborne;

                float elapsed = 0f;
                while (elapsed < cfg.WarningDuration)
                {
                    if (CurrentDesired() != floorIdx) yield break;
                    elapsed += Time.deltaTime;
                    // The radius grows as R·t². For example, with R=20 and half the warning
                    // elapsed, t=0.5 and the reach is 5 m.
                    float t = Mathf.Clamp01(elapsed / cfg.WarningDuration);
                    WaveSkillCommon.ResolveReachedPlayers(null, c, R * t * t /*단일링=루트패턴 궤적 Sq(t)*/, checkRadius, cfg.Tiers, resolved,
                        dodged, p => FloorRingWaveRpc.SendHit(high, c,
                            high ? p.GetHeadPoint() : p.transform.position + Vector3.up * 0.3f),
                        cfg.KnockbackDistance);
                    yield return null;
                }
                // The impact is sent only if the floor is still active after the sweep.
                if (CurrentDesired() == floorIdx) FloorRingWaveRpc.SendImpact(high, c, R, cfg.WaveHeight);
            }
            finally
            {
                if (gen == _gen) _pulse = null;
            }
        }

        private bool AnyActivePlayerInside()
        {
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && !p.IsDead() && !SpectateController.IsSpectator(p) && _arena.IsInsideBoundary(p))
                    return true;
            return false;
        }

        private void OnDestroy()
        {
            StopPulse();
            // Clears remote effects on teardown only if a floor was active and the network still
            // exists.
            if (_activeFloor >= 0 && ZRoutedRpc.instance != null) FloorRingWaveRpc.SendClear(transform.position);
        }
    }
}
