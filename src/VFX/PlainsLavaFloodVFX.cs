/*
 * Drives a boss arena's lava flood on each client. Event keeps one static LavaDriver per boss
 * owner and forwards warnings, flood start, recession, step spawns and crumbles to it. The driver
 * parents one FloodView that raises and lowers the lava, plus StepView platforms that each run
 * their own rise–hold–crumble–sink coroutine, so destroying the driver removes them all. While
 * lava is on, the driver weakens the local player's jump outside steps and restores it afterwards.
 * Poll lets a client that missed the events rebuild flood and steps from timestamps and a step
 * list in the boss ZDO.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Rift.Audio;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Util;

namespace Rift.VFX;

// 평원 용암: 바닥 아래 드라이버 1개가 용암 차오르기·발판 수명·착지 보조를 전부 맡는다.
// 이벤트마다 발판을 만들고, 늦게 들어온 사람은 Poll()로 ZDO를 읽어 이어붙인다.
internal static class PlainsLavaFloodVFX
{
    /// <summary>
    /// Unused in the code shown here.
    /// </summary>
    private const float AirLimit = 3f;
    /// <summary>
    /// SafeMargin widens a step's support radius, and SafeDepth both lets a player stand slightly
    /// below a step top and sets how far under the floor the lava sinks when receding.
    /// StepUnitRadius is the step prefab's radius in its own units.
    /// </summary>
    private const float SafeMargin = 0.25f, SafeDepth = 0.35f, StepUnitRadius = 1.3f;
    /// <summary>
    /// Only one driver exists at a time; Driver replaces it whenever a different owner asks.
    /// </summary>
    private static LavaDriver _driver;

    /// <summary>
    /// Decodes one numbered event and always returns null. The int id carries packed values scaled
    /// by 100, and f is a duration in seconds. Events 113, 114 and 116 do nothing unless a driver
    /// for the same owner already exists; the other driver events create one on demand.
    /// </summary>
    internal static GameObject Event(BossPhaseController owner, int id, int type, Vector3 pos, float f)
    {
        if (owner == null) return null;
        switch (type)
        {
            case 111: Warn(owner, pos, f); break;
            case 112:
            {
                var d = Driver(owner, pos);
                // id holds the lava height in hundredths, so id 35 lifts the lava 0.35 m above the
                // floor.
                d.Lift = id / 100f;
                d.SummitHealed = false; d.SummitHotLeft = 0f;
                // Fraction 0 starts the rise from below the floor; f is the full rise time.
                d.StartFlood(f, 0f);
                d.LavaOn = true;
                var arena = MountainSkillCommon.FindArena(pos);
                Plugin.Log.LogInfo($"[Rift] 용암 시작: 아레나 y={(arena != null ? arena.transform.position.y : float.NaN):0.##}, 이벤트 pos.y={pos.y:0.##}, 레이캐스트 바닥 y={PlainsRotaryVFX.SurfacePoint(pos).y:0.##}, 용암 y={d.Center.y + d.Lift:0.##}");
                if (PlainsVFX.NearLocal(pos, 160f)) YagluthAudio.PlayClip("yagluth_volcano_rise", pos);
                GameCamera.instance?.AddShake(pos, 80f, 1.2f, false);
                break;
            }
            case 113:
                // id / 100 is how long steps stay after the lava drains before they sink.
                if (_driver != null && _driver.Owner == owner) _driver.Recede(f, id / 100f);
                break;
            case 114:
                if (_driver != null && _driver.Owner == owner) _driver.Shutdown();
                break;
            case 115:
                // id packs radius and height with integer division: id 130250 gives 130250 / 1000
                // = 130, so radius 1.30, and 130250 % 1000 = 250, so height 2.50. f is the crumble
                // delay after spawning.
                Driver(owner, pos).AddStep(pos, id / 1000 / 100f, id % 1000 / 100f, f, 0f);
                break;
            case 116:
                // Crumbles the available step whose base is within 0.3 m of pos, after f seconds.
                if (_driver != null && _driver.Owner == owner) _driver.ScheduleCrumble(pos, f);
                break;
            case 117:
                PlainsLavaClimbVFX.Summit(Driver(owner, pos), pos, id / 100f, f); break;
            case 118:
                PlainsLavaClimbVFX.Success(owner, pos, f); break;
        }
        return null;
    }

    /// <summary>
    /// A null owner shuts down whatever driver exists; otherwise only that owner's driver is shut
    /// down.
    /// </summary>
    internal static void ClearFor(BossPhaseController owner)
    {
        if (_driver != null && (owner == null || _driver.Owner == owner)) _driver.Shutdown();
    }

    /// <summary>
    /// Looks key up in the owner's "plains_berserk" phase parameters and falls back to the given
    /// default.
    /// </summary>
    internal static float Param(BossPhaseController owner, string key, double fallback) =>
        (float)RiftJson.GetNum(owner.PhaseParams("plains_berserk", 0.35), key, fallback);

    // 드라이버 생성·재사용. 바닥은 아레나 실측(FloorRadius/y). 아레나를 못 찾으면 이벤트가 보낸 pos를 쓴다.
    internal static LavaDriver Driver(BossPhaseController owner, Vector3 pos)
    {
        // Returns the existing driver only for the same owner; any other driver is shut down
        // before a new one is built.
        if (_driver != null && _driver.Owner == owner) return _driver;
        _driver?.Shutdown();
        var go = new GameObject("Rift_LavaFloodDriver");
        var d = go.AddComponent<LavaDriver>();
        ArenaFind(owner, pos, out var center, out var radius);
        { center.y = pos != Vector3.zero && Mathf.Abs(pos.y - center.y) <= 3f ? pos.y : PlainsRotaryVFX.SurfacePoint(center).y; }
        // Jump scale is clamped to 0.3–1, so lava can cut jump force by at most 70% and never
        // raise it.
        d.Init(owner, center, radius, Mathf.Clamp(Param(owner, "lavaJumpScale", 0.8), 0.3f, 1f));
        _driver = d;
        return d;
    }

    private static void ArenaFind(BossPhaseController owner, Vector3 pos, out Vector3 center, out float radius)
    {
        var arena = MountainSkillCommon.FindArena(pos);
        center = arena != null ? arena.transform.position : pos;
        // Without an arena the flood is centered on pos with a 30 m radius.
        radius = arena != null ? arena.FloorRadius : 30f;
    }

    /// <summary>
    /// Creates the driver at warning time, so the rings below share its center and radius and are
    /// destroyed with it.
    /// </summary>
    private static void Warn(BossPhaseController owner, Vector3 pos, float warn)
    {
        var d = Driver(owner, pos);
        var esrc = owner.Boss != null ? owner.Boss.transform.position : pos;
        if (PlainsVFX.NearLocal(pos, 160f))
        {
            YagluthAudio.PlayClip("yagluth_volcano_explode", esrc, 0.85f, 1f);
            if (!YagluthAudio.PlayLavaWarn(pos)) ProceduralAudio.PlayGroundChargeSfx(pos, warn);
        }
        // 미리보기 원: 아레나 중심에서 바닥 반경까지 넓어지는 붉은 신호 3발
        for (int i = 0; i < 3; i++)
        {
            // Three rings grow from 1 m to the floor radius over 0.8·warn seconds; the last
            // argument steps by 0.2·warn, so with warn 2 the values are 0, 0.4 and 0.8.
            var r = ProceduralVFX.CreateExpandingRing(owner, d.Center, 1f, d.Radius,
                new Color(1f, 0.38f, 0.08f, 0.75f), warn * 0.8f, 0.15f, i * warn * 0.2f);
            if (r != null) r.transform.SetParent(d.transform, true);
        }
        GameCamera.instance?.AddShake(esrc, 60f, 0.8f, false);
    }

    /// <summary>
    /// Called with the boss's network view. end is the flood's end time in the same milliseconds as
    /// PlainsSkillCommon.NowMs.
    /// </summary>
    internal static void Poll(Character boss, ZNetView nview)
    {
        var zdo = nview != null ? nview.GetZDO() : null;
        var owner = boss != null ? boss.GetComponent<BossPhaseController>() : null;
        if (zdo == null || owner == null) return;
        long end = zdo.GetLong("Rift_LavaFlood", 0L), now = PlainsSkillCommon.NowMs();
        // Late join runs only when no driver exists at all. Otherwise this owner's driver is kept
        // for at least 8 s after creation and shut down once the record is cleared or more than 6
        // s past its end.
        if (end > 0L && now < end && !boss.IsDead() && _driver == null) LateJoin(owner, boss, zdo, now);
        else if (_driver != null && _driver.Owner == owner && Time.time - _driver.Created > 8f && (end == 0L || now > end + 6000L))
            _driver.Shutdown();
    }

    // 늦게 들어온 사람: ZDO에서 끝난 시각·발판 목록·진행상황을 읽어 현재 상태로 맞춘다.
    private static void LateJoin(BossPhaseController owner, Character boss, ZDO zdo, long now)
    {
        // Rift_LavaFloodFull is when the lava finished rising, so subtracting the configured rise
        // time gives when it started.
        long endFull = zdo.GetLong("Rift_LavaFloodFull", 0L);
        float rise = Mathf.Max(0.5f, Param(owner, "lavaRiseSeconds", 3.0));
        // Example: rise 3 s and full at 100000 ms give start 97000; at now 98500 the flood resumes
        // half risen.
        long start = endFull - (long)(rise * 1000f);
        if (endFull <= 0L || now < start) return; // 차오르기 시작 전 — 기다린다
        var d = Driver(owner, boss.transform.position);
        // Clamp01 makes a client arriving after the full time start with the lava already at its
        // top.
        d.StartFlood(rise, Mathf.Clamp01((now - start) / (rise * 1000f)));
        d.LavaOn = true;
        string steps = zdo.GetString("Rift_LavaSteps", "");
        if (steps.Length == 0) return;
        // The list is ';'-separated entries of ':'-separated fields: x, y, z, radius and height in
        // hundredths, then rise and crumble times in milliseconds. Entries with fewer than seven
        // fields or an unparsable number are skipped.
        foreach (var entry in steps.Split(';'))
        {
            var p = entry.Split(':');
            if (p.Length < 7) continue;
            if (!int.TryParse(p[0], out int x) || !int.TryParse(p[1], out int y) || !int.TryParse(p[2], out int z)
                || !int.TryParse(p[3], out int rad) || !int.TryParse(p[4], out int hgt)
                || !long.TryParse(p[5], out long riseAt) || !long.TryParse(p[6], out long extAt)) continue;
            // A crumble time of 0 means none was set. Otherwise the delay counts from the rise
            // time, matching how StepView measures from its spawn time.
            float delay = extAt > 0L ? (extAt - riseAt) / 1000f : 0f;
            // Elapsed time lets the step resume its warn, rise or hold phase where it stands now.
            d.AddStep(new Vector3(x / 100f, y / 100f, z / 100f), rad / 100f, hgt / 100f, delay, Mathf.Max(0f, (now - riseAt) / 1000f));
        }
    }

    // 아레나의 용암·발판을 함께 관리하는 드라이버.
    internal sealed class LavaDriver : MonoBehaviour
    {
        /// <summary>
        /// The boss controller this driver belongs to; Update shuts down once its boss is missing
        /// or dead.
        /// </summary>
        internal BossPhaseController Owner;
        internal Vector3 Center;
        /// <summary>
        /// Created is read by Poll to keep a fresh driver alive for its first 8 s.
        /// </summary>
        internal float Radius, Created;
        /// <summary>
        /// Height of the lava surface above FloorY when fully risen.
        /// </summary>
        internal float Lift = 0.35f;
        internal float FloorY => Center.y;
        internal float JumpScale = 0.8f;
        internal float CrumbleSeconds = 1.4f;
        internal bool LavaOn;
        internal bool SummitHealed;
        internal float SummitHotLeft;
        /// <summary>
        /// Summit state consumed by PlainsLavaClimbVFX, which is given this driver.
        /// </summary>
        internal readonly List<PlainsLavaClimbVFX.SummitView> Summits = new List<PlainsLavaClimbVFX.SummitView>();
        internal float NextHot;
        internal FloodView Flood;
        /// <summary>
        /// Steps remove themselves when their sink finishes, so entries may also be destroyed
        /// objects, hence the null checks below.
        /// </summary>
        internal readonly List<StepView> Steps = new List<StepView>();

        internal void Init(BossPhaseController owner, Vector3 center, float radius, float jumpScale)
        {
            Owner = owner; Center = center; Radius = radius; JumpScale = jumpScale;
            Created = Time.time;
            // Crumble shaking lasts at least 0.2 s whatever the parameter says.
            CrumbleSeconds = Mathf.Max(0.2f, PlainsLavaFloodVFX.Param(owner, "crumbleSeconds", 1.4));
        }

        internal void StartFlood(float rise, float fraction)
        {
            // Replaces any running flood, so a restart or late join never stacks two surfaces.
            if (Flood != null) Destroy(Flood.gameObject);
            Flood = FloodView.Create(this, rise, fraction);
        }

        internal void AddStep(Vector3 pos, float radius, float height, float crumbleDelay, float elapsed)
        {
            var go = new GameObject("Rift_LavaStep");
            // Parented to the driver so Shutdown's Destroy removes the step too.
            go.transform.SetParent(transform, false);
            go.transform.position = pos;
            var v = go.AddComponent<StepView>();
            Steps.Add(v);
            // Height is raised to at least 0.1 so scaling and offsets never work on zero.
            v.Init(this, radius, Mathf.Max(0.1f, height), crumbleDelay, elapsed);
        }

        // 가까이 있는 발판이 무너지기 시작하면 알림을 띄운다(6초 스팸 가드).
        private float _nextCue;
        /// <summary>
        /// Shows the crumble banner only to a living local player within the step's radius plus 2 m
        /// horizontally.
        /// </summary>
        internal void CrumbleCue(StepView s)
        {
            var lp = Player.m_localPlayer; float now = Time.time;
            if (now < _nextCue || lp == null || lp.IsDead()) return;
            if (SwampSkillCommon.Horizontal(lp.transform.position, s.transform.position) > s.Radius + 2f) return;
            // The 6 s gate is shared by all steps of this driver, so several steps crumbling
            // together show one banner.
            _nextCue = now + 6f;
            RiftCenterBanner.Show(RiftPlainsTexts.Get("rift_lava_step_crumble"), 3f, true);
        }

        internal void ScheduleCrumble(Vector3 pos, float seconds)
        {
            // Starts at 0.3 m, so only steps within 0.3 m count; with equal distances the later
            // one in the list wins because of <=.
            StepView best = null; float bestD = 0.3f;
            foreach (var s in Steps)
            {
                if (s == null || !s.Available) continue;
                float d = Vector3.Distance(s.BasePos, pos);
                if (d <= bestD) { bestD = d; best = s; }
            }
            if (best != null) best.ScheduleCrumble(seconds);
        }

        /// <summary>
        /// Turning LavaOn off stops Update's jump penalty and burn sounds while the surface drains.
        /// </summary>
        internal void Recede(float seconds, float stepLinger)
        {
            LavaOn = false;
            PlainsLavaClimbVFX.ClearSummits(this);
            RestoreJump();
            YagluthAudio.FadeLava(0.8f);
            if (PlainsVFX.NearLocal(Center, 160f)) YagluthAudio.PlayClip("yagluth_shield_vanish", Center, 0.8f);
            if (Flood != null) Flood.Recede(seconds);
            // Steps already sinking keep their own schedule; SinkAfter only adds a delay to ones
            // still standing.
            foreach (var s in Steps) if (s != null) s.SinkAfter(stepLinger); // 용암이 빠진 뒤
            // 버틴 사람에게 끝났다는 표시를 준다
            if (PlainsRageVFX.LocalInArena(Owner))
                RiftCenterBanner.Show(RiftPlainsTexts.Get("rift_lava_end"), 3.5f, true);
        }

        /// <summary>
        /// Usable at any time; summits and the jump change are undone before the object and its
        /// children go.
        /// </summary>
        internal void Shutdown()
        {
            PlainsLavaClimbVFX.ClearSummits(this);
            RestoreJump();
            YagluthAudio.FadeLava(0.3f);
            // Clears the static slot only if it still points here, so a newer driver is not lost.
            if (PlainsLavaFloodVFX._driver == this) PlainsLavaFloodVFX._driver = null;
            Destroy(gameObject); // 차오르는 본체·발판 전체가 같이 사라진다
        }

        /// <summary>
        /// Covers destruction paths that skip Shutdown, so the local player's jump is never left
        /// reduced.
        /// </summary>
        private void OnDestroy() => RestoreJump();
        private void OnDisable() => RestoreJump();

        // 발판 표면은 지지다 — 이 위에서는 용암으로 치지 않는다
        internal bool OnStep(Vector3 pos)
        {
            // True when any step supports the position; see StepView.Supports for the height rule.
            foreach (var s in Steps) if (s != null && s.Supports(pos, FloorY, Lift)) return true;
            return false;
        }

        /// <summary>
        /// Original jump values of the player last slowed, restored by RestoreJump while _applied
        /// is set.
        /// </summary>
        private Player _jumpPlayer;
        private float _origJump, _origStamina;
        private float _nextBurn;
        private bool _applied;
        private bool _wasInLava;

        // 로컬 플레이어: 용암 속에서는 점프력 감소·점프 스태미나 무소모, 주기적으로 타는 소리.
        private void Update()
        {
            var boss = Owner != null ? Owner.Boss : null;
            // The flood ends with its boss, on every client.
            if (Owner == null || boss == null || boss.IsDead()) { Shutdown(); return; }
            var lp = Player.m_localPlayer;
            Vector3 pos = lp != null ? lp.transform.position : Vector3.zero;
            if (Summits.Count > 0) PlainsLavaClimbVFX.TickHeal(this, lp);
            // Counted as in lava when within the floor radius plus 2 m horizontally and no higher
            // than Lift + 3 m above the floor: with floor 10 and lift 0.35, a player at y 13.5
            // counts and one at 13.5 plus a little more does not.
            bool inside = LavaOn
                && lp != null && !lp.IsDead()
                && SwampSkillCommon.Horizontal(pos, Center) <= Radius + 2f
                && pos.y - FloorY <= Lift + 3f
                && !OnStep(pos); // 발판은 지지다 — 용암 판정에서 뺀다
            if (inside)
            {
                ApplyJump(lp);
                // Burn sounds start only once the surface is full and repeat at most every 0.9 s.
                if (Flood != null && Flood.Full && Time.time >= _nextBurn)
                { _nextBurn = Time.time + 0.9f; YagluthAudio.PlayClip("yagluth_lava_burn", pos, 1f, 0f, 0.5f); }
                _wasInLava = true;
            }
            else
            {
                // 용암에서 발판 위로 올라선 순간 소리를 낸다
                if (_wasInLava && lp != null && !lp.IsDead() && LavaOn && OnStep(pos))
                    YagluthAudio.PlayClip("yagluth_gather_tick", pos, StepUnitRadius, 0f, 0.3f);
                // Leaving lava for any reason restores the jump values.
                _wasInLava = false;
                RestoreJump();
            }
        }

        /// <summary>
        /// The original values are captured once per player, and _applied keeps them from being
        /// scaled again each frame: jump force 8 with scale 0.8 becomes 6.4 and stays there.
        /// </summary>
        private void ApplyJump(Player lp)
        {
            // A different local player first gets the previous one's values back.
            if (_jumpPlayer != lp)
            {
                RestoreJump();
                _jumpPlayer = lp;
                _origJump = lp.m_jumpForce;
                _origStamina = lp.m_jumpStaminaUsage;
            }
            if (_applied) return;
            lp.m_jumpForce = _origJump * JumpScale;
            lp.m_jumpStaminaUsage = 0f;
            _applied = true;
        }

        /// <summary>
        /// Writes back the captured values only if they are currently changed, so repeated calls
        /// are harmless.
        /// </summary>
        private void RestoreJump()
        {
            if (_applied && _jumpPlayer != null) { _jumpPlayer.m_jumpForce = _origJump; _jumpPlayer.m_jumpStaminaUsage = _origStamina; }
            _applied = false;
        }
    }

    // 차오르는 용암 본체: 바닥 아래에서 Center.y+Lift까지 올렸다가(내릴 때는 반대) 표면은 번들, 번들이 없으면 원반.
    internal sealed class FloodView : MonoBehaviour
    {
        /// <summary>
        /// The driver supplies floor height, lift and radius for both rising and receding.
        /// </summary>
        private LavaDriver _driver;
        private Renderer _surface;
        private MaterialPropertyBlock _block;
        private Material _fallbackMat;
        /// <summary>
        /// Alpha moves toward its target each frame and drives the surface fade.
        /// </summary>
        private float _alpha = 1f, _alphaTarget = 1f;
        private bool _bundle, _receding;
        /// <summary>
        /// _y is the current surface height, moved toward _targetY at _speed metres per second.
        /// </summary>
        private float _y, _targetY, _speed, _nextEmber;
        /// <summary>
        /// Set once the rising surface reaches its target; Recede clears it again.
        /// </summary>
        internal bool Full { get; private set; }
        private static readonly int AlphaId = Shader.PropertyToID("_Alpha");

        /// <summary>
        /// Parented to the driver so it goes away with it.
        /// </summary>
        internal static FloodView Create(LavaDriver d, float rise, float fraction)
        {
            var go = new GameObject("Rift_LavaFlood");
            go.transform.SetParent(d.transform, false);
            var v = go.AddComponent<FloodView>();
            v.Build(d, rise, fraction);
            return v;
        }

        /// <summary>
        /// fraction is the share of the rise already done, 0 for a fresh flood.
        /// </summary>
        private void Build(LavaDriver d, float rise, float fraction)
        {
            _driver = d;
            float floorY = d.FloorY, r = d.Radius;
            // The surface starts 0.3 m under the floor so it appears to well up from below.
            float bottom = floorY - 0.3f;
            _targetY = floorY + d.Lift;
            // 늦게 들어왔으면 진행분만큼 올려놓고 나머지를 채운다
            _y = Mathf.Lerp(bottom, _targetY, fraction);
            // Speed covers the full span, so a partly risen flood needs only the remaining share:
            // floor 10 and lift 0.35 give a 0.65 m span; with rise 3 s that is about 0.22 m/s, and
            // from half height it fills in 1.5 s.
            _speed = (_targetY - bottom) / Mathf.Max(0.5f, rise);
            transform.position = new Vector3(d.Center.x, _y, d.Center.z);

            var prefab = PlainsBundle.Get("Plains_LavaFlood");
            if (prefab != null)
            {
                _bundle = true;
                var go = Instantiate(prefab, transform);
                go.transform.localPosition = Vector3.zero;
                // Only x and z are scaled, so the prefab's own height is kept.
                go.transform.localScale = new Vector3(r, 1f, r); // 번들 연출 크기는 반경 배율
                var s = go.transform.Find("Surface");
                _surface = s != null ? s.GetComponent<Renderer>() : null;
                _block = new MaterialPropertyBlock();
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            }
            else
            {
                var go = new GameObject("Surface");
                go.transform.SetParent(transform, false);
                go.transform.localScale = new Vector3(r, 1f, r);
                go.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.DiscMesh();
                _fallbackMat = PlainsVFX.NewMat(new Color(1f, 0.38f, 0.06f, 0.85f));
                go.AddComponent<MeshRenderer>().sharedMaterial = _fallbackMat;
            }
            // The loop sound follows this transform and goes when the flood is destroyed.
            YagluthAudio.StartLavaLoop(transform);
        }

        /// <summary>
        /// Lowers the surface to SafeDepth under the floor in the given time, at least 0.5 s.
        /// </summary>
        internal void Recede(float seconds)
        {
            _receding = true;
            Full = false; _alphaTarget = 0f;
            float bottom = _driver.FloorY - SafeDepth;
            _targetY = bottom;
            // Example: surface at 10.35 over floor 10 sinks to 9.65, 0.7 m in 2 s, so 0.35 m/s.
            _speed = (_y - bottom) / Mathf.Max(0.5f, seconds);
            // Emission stops but live particles finish on their own.
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        private void Update()
        {
            // MoveTowards never overshoots, so the surface stops exactly at its target.
            _y = Mathf.MoveTowards(_y, _targetY, _speed * Time.deltaTime);
            transform.position = new Vector3(transform.position.x, _y, transform.position.z);
            // Full is reported only on the way up, never while receding.
            if (!_receding && !Full && Mathf.Approximately(_y, _targetY)) Full = true;
            // Fading in takes 0.5 s for a full alpha change and fading out 2.5 s.
            _alpha = Mathf.MoveTowards(_alpha, _alphaTarget, Time.deltaTime / (_receding ? 2.5f : 0.5f));
            if (_bundle && _surface != null)
            {
                _surface.GetPropertyBlock(_block);
                _block.SetFloat(AlphaId, _alpha);
                _surface.SetPropertyBlock(_block);
            }
            else if (_fallbackMat != null)
                _fallbackMat.color = new Color(1f, 0.38f, 0.06f, 0.85f * _alpha);

            // 폴백 용암이 다 차오르면 플레이어 주변에서 불씨가 간간이 피어오른다
            if (!_bundle && Full && Time.time >= _nextEmber && Player.m_localPlayer != null)
            {
                // Embers appear at most every 0.7 s, at a random spot within 22 m of the local
                // player, just above the surface.
                _nextEmber = Time.time + 0.7f;
                var off = UnityEngine.Random.insideUnitCircle * 22f;
                Vector3 p = Player.m_localPlayer.transform.position + new Vector3(off.x, 0f, off.y);
                FrostJarViews.BurstAt(new Vector3(p.x, _y + 0.2f, p.z), PlainsBerserkVFX.Ember, 6, 2.2f, 1.2f, 0.12f);
            }
        }

        /// <summary>
        /// Only the fallback disc owns a material made here; the bundle's materials are left alone.
        /// </summary>
        private void OnDestroy()
        {
            if (_fallbackMat != null) Destroy(_fallbackMat);
        }
    }

    // 발판 하나: 경고 → 솟아오름 → 버팀 → 떨림 → 가라앉음(디졸브)
    internal sealed class StepView : MonoBehaviour
    {
        /// <summary>
        /// Phase lengths in seconds for the warning, the rise and the final sink.
        /// </summary>
        private const float WarnSeconds = 1f, RiseSeconds = 1.2f, SinkSeconds = 1.5f;
        private LavaDriver _driver;
        internal float Radius;
        /// <summary>
        /// _offset is how far the top sits below its risen height. _extAt is the scheduled crumble
        /// time in game seconds, 0 when none.
        /// </summary>
        private float _height, _crumbleDelay, _spawnTime, _offset, _extAt;
        private bool _sinkNow, _sinking;
        private Vector2 _shake;
        /// <summary>
        /// Makes the hold and crumble loops in Routine end at once and marks the step unavailable.
        /// </summary>
        internal void SinkNow() { _sinkNow = true; _sinking = true; }

        // delay초 뒤에 가라앉는다(짧으면 바로)
        internal void SinkAfter(float delay)
        {
            // Delays of 0.01 s or less sink now; a step already sinking gets no second coroutine.
            if (delay <= 0.01f) SinkNow();
            else if (!_sinking) StartCoroutine(SinkLater(delay));
        }

        private System.Collections.IEnumerator SinkLater(float delay)
        {
            yield return new WaitForSeconds(delay);
            SinkNow();
        }
        internal Vector3 BasePos => _basePos;
        /// <summary>
        /// Steps that are sinking or already have a crumble scheduled are not chosen by
        /// ScheduleCrumble.
        /// </summary>
        internal bool Available => !_sinking && _extAt <= 0f;
        /// <summary>
        /// A crumble is never scheduled less than 0.05 s ahead.
        /// </summary>
        internal void ScheduleCrumble(float seconds) => _extAt = Time.time + Mathf.Max(0.05f, seconds);
        private Vector3 _basePos;
        private GameObject _visual, _collider, _warn;
        private Transform _body, _top, _rim, _slab, _ring;
        private Vector3 _bodyBase, _topBase, _rimBase;
        private float _scaleY = 1f;
        private Renderer _bodyR, _topR;
        private MaterialPropertyBlock _block;
        private bool _fallback;
        private static readonly int DissolveId = Shader.PropertyToID("_Dissolve");
        private static Mesh _slabMesh;
        private static Material _slabMat;

        /// <summary>
        /// elapsed is how far into its life the step already is; 0 for a fresh spawn.
        /// </summary>
        internal void Init(LavaDriver d, float radius, float height, float crumbleDelay, float elapsed)
        {
            _driver = d; Radius = radius; _height = height; _crumbleDelay = crumbleDelay;
            // Moving the spawn time back lets every phase check below skip what already passed.
            _spawnTime = Time.time - elapsed;
            _basePos = transform.position;
            _offset = -height;
            StartCoroutine(Routine());
        }

        /// <summary>
        /// Height of the top above the base: 0 while buried, the full height once risen.
        /// </summary>
        internal float TopNow => Mathf.Max(0f, _height + _offset);

        // 발판 표면 지지 판정
        internal bool Supports(Vector3 pos, float floorY, float lift)
        {
            // No support before the collider is built, which happens only after the warning phase.
            if (_collider == null) return false;
            if (SwampSkillCommon.Horizontal(pos, _basePos) > Radius + SafeMargin) return false;
            float top = TopNow;
            // The top must stand above the lava lift, and the player at most SafeDepth below it: a
            // 2.5 m step supports from 2.15 m above its base, while a rising top of 0.3 m under a
            // 0.35 m lift does not.
            return top > lift && pos.y - _basePos.y >= top - SafeDepth;
        }

        private static void SetActive(GameObject root, string child, bool on)
        {
            var t = root != null ? root.transform.Find(child) : null;
            if (t != null) t.gameObject.SetActive(on);
        }

        /// <summary>
        /// Runs the step's whole life and finally removes it from the driver's list and destroys
        /// it.
        /// </summary>
        private System.Collections.IEnumerator Routine()
        {
            var prefab = PlainsBundle.Get("Plains_LavaStep");
            if (prefab != null)
            {
                _visual = Instantiate(prefab, transform);
                _visual.transform.localPosition = Vector3.zero;
                _scaleY = _height; // 높이는 번들 원형에 대한 배율이다
                // Example: radius 2.6 scales the prefab twice as wide, and height 2.5 stretches it
                // 2.5 times.
                _visual.transform.localScale = new Vector3(Radius / StepUnitRadius, _scaleY, Radius / StepUnitRadius);
                _body = _visual.transform.Find("Body");
                _top = _visual.transform.Find("Top");
                _rim = _visual.transform.Find("RimGlow");
                if (_body != null) { _bodyBase = _body.localPosition; _bodyR = _body.GetComponent<Renderer>(); }
                if (_top != null) { _topBase = _top.localPosition; _topR = _top.GetComponent<Renderer>(); }
                if (_rim != null) _rimBase = _rim.localPosition;
                _block = new MaterialPropertyBlock();
                // Phase effects start hidden and are switched on as each phase begins.
                foreach (var n in new[] { "RiseBurst", "SinkDust", "Crumble" }) SetActive(_visual, n, false);
                SetActive(_visual, "WarnDecal", true);
            }
            else _fallback = true;
            // The step begins buried by its full height.
            SetOffset(-_height);

            // 1~3. 경고 표시 뒤 바닥에서 솟아오른다
            float elapsed = Time.time - _spawnTime;
            // The fallback ring lasts only the warning time still left.
            if (_fallback && elapsed < WarnSeconds)
            {
                _warn = ProceduralVFX.CreateExpandingRing(this, _basePos, Radius, Radius,
                    new Color(1f, 0.3f, 0.1f, 0.8f), WarnSeconds - elapsed, 0.12f, 0f);
                if (_warn != null) _warn.transform.SetParent(transform, true);
            }
            while (Time.time - _spawnTime < WarnSeconds) yield return null;
            if (_warn != null) Destroy(_warn);
            SetActive(_visual, "WarnDecal", false);
            BuildCollider();
            BuildFallbackVisual();
            // A late joiner may start mid-rise; if the rise is already over, Move only snaps the
            // step to its top.
            float riseElapsed = Mathf.Max(0f, Time.time - _spawnTime - WarnSeconds);
            if (riseElapsed < RiseSeconds)
            {
                SetActive(_visual, "RiseBurst", true);
                if (PlainsVFX.NearLocal(_basePos, 40f)) SwampPhase3Audio.Play("swamp_p3_step_rise", _basePos, 0.2f, 0.5f);
                if (_fallback) FrostJarViews.BurstAt(_basePos + Vector3.up * 0.2f, PlainsBerserkVFX.Ember, 10, 3f, 1f, 0.15f);
            }
            // Entry effects play only while the rise is still running.
            yield return Move(-_height, 0f, RiseSeconds, riseElapsed, false);

            // 4. 무너지기까지 버틴다 — 5분 넘게 남은 발판은 강제로 무너진다.
            while (!_sinkNow && Time.time - _spawnTime < 300f && (_crumbleDelay <= 0f || Time.time - _spawnTime < _crumbleDelay)
                && (_extAt <= 0f || Time.time < _extAt - WarnSeconds)) yield return null;
            // The hold ends after the crumble delay, after 300 s, one warning length before a
            // scheduled crumble, or at once on SinkNow; SinkNow skips the shaking.
            if (!_sinkNow)
            {
                SetActive(_visual, "Crumble", true);
                if (_extAt <= 0f) _driver.CrumbleCue(this);
                if (_extAt <= 0f && PlainsVFX.NearLocal(_basePos, 60f)) YagluthAudio.PlayClip("yagluth_warn", _basePos, StepUnitRadius, 1f, 0.5f);
                float c0 = Time.time;
                // Timed crumbles use the driver's CrumbleSeconds and show the cue and sound;
                // scheduled crumbles instead shake until the scheduled time, about one second
                // after the hold ends.
                float crumble = Mathf.Max(0.2f, _driver.CrumbleSeconds);
                // 접촉 붕괴: 예약된 시각까지 떤다
                if (_extAt > 0f) crumble = Mathf.Max(0.2f, _extAt - Time.time);
                while (!_sinkNow && Time.time - c0 < crumble)
                {
                    float k = (Time.time - c0) / crumble;
                    // The shake grows from 0.08·0.35 = 0.028 m to 0.08 m over the crumble.
                    float amp = 0.08f * Mathf.Lerp(SafeDepth, 1f, k);
                    // 18 cycles per second on x, with z at 0.83 of that phase so the path doesn't
                    // repeat as a line.
                    float ph = (Time.time - c0) * 18f * Mathf.PI * 2f;
                    _shake = new Vector2(Mathf.Sin(ph), Mathf.Cos(ph * 0.83f)) * amp;
                    transform.position = _basePos + new Vector3(_shake.x, 0f, _shake.y);
                    if (_fallback && UnityEngine.Random.value < 0.15f)
                        FrostJarViews.BurstAt(_basePos + Vector3.up * TopNow, new Color(0.4f, 0.25f, 0.2f, 1f), 4, SinkSeconds, 0.7f, 0.1f); // 떠는 동안 표면에서 먼지가 떨어진다
                    yield return null;
                }
                // The shake moves the whole object, so its base is restored before sinking.
                transform.position = _basePos;
            }

            // 5. 가라앉으며 디졸브로 사라진다
            _sinking = true;
            SetActive(_visual, "Crumble", false);
            SetActive(_visual, "SinkDust", true);
            if (PlainsVFX.NearLocal(_basePos, 40f)) SwampPhase3Audio.Play("swamp_p3_rock_sink", _basePos, 0.2f, 0.5f);
            if (_fallback)
                FrostJarViews.BurstAt(_basePos + Vector3.up * 0.3f, new Color(0.45f, 0.3f, 0.25f, 1f), 14, 2f, RiseSeconds, 0.18f);
            // Sinks from the top back to fully buried over SinkSeconds while the dissolve goes to
            // 1.
            yield return Move(0f, -_height, SinkSeconds, 0f, true);

            // Removing itself here keeps the driver's list from holding destroyed steps.
            _driver.Steps.Remove(this);
            Destroy(gameObject);
        }

        /// <summary>
        /// Unity's cylinder is 1 unit wide and 2 tall, so scaling by 2·Radius and height/2 gives
        /// the step's radius and height; SetOffset then puts its bottom at the current offset.
        /// </summary>
        private void BuildCollider()
        {
            _collider = new GameObject("Collider");
            _collider.transform.SetParent(transform, false);
            _collider.transform.localScale = new Vector3(Radius * 2f, _height / 2f, Radius * 2f); // 원기둥 높이 = 발판 높이
            _collider.AddComponent<MeshCollider>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Cylinder);
            // A kinematic body lets the moving collider push and carry players without physics
            // moving it.
            _collider.AddComponent<Rigidbody>().isKinematic = true;
            _collider.layer = LayerMask.NameToLayer("static_solid");
            SetOffset(_offset);
        }

        // 폴백: 번들이 없으면 같은 높이·반경의 8각 기둥과 윗면 테두리선을 붙인다
        private void BuildFallbackVisual()
        {
            if (!_fallback) return;
            // Mesh and material are static and shared by every fallback step.
            if (_slabMesh == null) _slabMesh = BuildSlabMesh();
            if (_slabMat == null) _slabMat = PlainsVFX.NewMat(Color.white);
            var slab = new GameObject("Slab");
            slab.transform.SetParent(transform, false);
            slab.transform.localScale = new Vector3(Radius, _height, Radius);
            slab.AddComponent<MeshFilter>().sharedMesh = _slabMesh;
            var slabR = slab.AddComponent<MeshRenderer>();
            slabR.sharedMaterial = _slabMat;
            _slab = slab.transform;
            var ring = PlainsVFX.NewRing(transform, "Rim", 0.12f, new Color(1f, 0.25f, 0.08f, 0.95f));
            // The mesh's top face has 0.8 of the full radius.
            ring.transform.localScale = new Vector3(Radius * 0.8f, 1f, Radius * 0.8f); // 윗면 반경은 80%
            _ring = ring.transform;
            SetOffset(_offset);
        }

        // 8각 기둥: 흙빛 옆면 + 안쪽으로 좁아지는 모서리 경사면 + 윗면.
        private static Mesh BuildSlabMesh()
        {
            // Builds a unit octagon, radius 1 and height 1, that Radius and height scale.
            var v = new List<Vector3>(); var col = new List<Color>(); var tri = new List<int>();
            var skin = new Color(0.17f, 0.11f, 0.09f, 1f); var cracked = new Color(0.3f, 0.19f, 0.15f, 1f);
            const int n = 8;
            for (int i = 0; i < n; i++)
            {
                float a0 = i * Mathf.PI * 2f / n, a1 = (i + 1) * Mathf.PI * 2f / n;
                Vector3 b0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)), b1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
                // Sides run from y 0 to 0.82 at full radius.
                Vector3 bt0 = new Vector3(b0.x, 0.82f, b0.z), bt1 = new Vector3(b1.x, 0.82f, b1.z);
                // The bevel rises from 0.82 to 1 while narrowing to 0.8 of the radius.
                Vector3 ct0 = new Vector3(b0.x * 0.8f, 1f, b0.z * 0.8f), ct1 = new Vector3(b1.x * 0.8f, 1f, b1.z * 0.8f);
                AddQuad(v, col, tri, b0, b1, bt1, bt0, skin);
                AddQuad(v, col, tri, bt0, bt1, ct1, ct0, cracked);
                int c = v.Count; // 윗면 조각
                v.Add(new Vector3(0f, 1f, 0f)); v.Add(ct0); v.Add(ct1);
                col.Add(cracked); col.Add(cracked); col.Add(cracked);
                // Each top triangle is added in both windings so it shows from either side.
                tri.AddRange(new[] { c, c + 2, c + 1, c, c + 1, c + 2 });
            }
            var m = new Mesh { name = "Rift_LavaSlab" };
            m.SetVertices(v); m.SetColors(col); m.SetTriangles(tri, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Points are given in order around the quad.
        /// </summary>
        private static void AddQuad(List<Vector3> v, List<Color> c, List<int> t, Vector3 a, Vector3 b, Vector3 d, Vector3 e, Color col)
        {
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(d); v.Add(e);
            for (int k = 0; k < 4; k++) c.Add(col);
            // The first six indices are the two triangles one way, the last six the same triangles
            // reversed, so the quad is double-sided.
            t.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2, i, i + 1, i + 2, i, i + 2, i + 3 });
        }

        // 오프셋을 부드럽게 옮기고, 가라앉을 때는 디졸브를 함께 올린다
        private System.Collections.IEnumerator Move(float from, float to, float seconds, float startAt, bool dissolve)
        {
            // Starting at startAt skips time that already passed; if it is at or past seconds, the
            // loop is skipped.
            for (float t = startAt; t < seconds; t += Time.deltaTime)
            {
                float k = Mathf.SmoothStep(0f, 1f, t / seconds);
                SetOffset(Mathf.Lerp(from, to, k));
                if (dissolve) SetDissolve(k);
                yield return null;
            }
            // The final snap guarantees the exact end offset and dissolve regardless of frame
            // timing.
            SetOffset(to);
            if (dissolve) SetDissolve(1f);
        }

        private void SetDissolve(float k)
        {
            // Only bundle renderers dissolve; fallback steps have no property block.
            if (_block == null) return;
            foreach (var r in new[] { _bodyR, _topR })
            {
                if (r == null) continue;
                r.GetPropertyBlock(_block);
                _block.SetFloat(DissolveId, k);
                r.SetPropertyBlock(_block);
            }
        }

        // _offset는 올라오기 전 -height, 다 올라오면 0이다
        private void SetOffset(float off)
        {
            _offset = off;
            // The collider's center sits at half height plus the offset, so its bottom follows the
            // offset.
            if (_collider != null) _collider.transform.localPosition = new Vector3(0f, _height / 2f + off, 0f);
            // Bundle parts live inside the height-scaled prefab, so the offset is divided by that
            // scale: height 2.5 and offset -2.5 move them -1 prefab unit, which is 2.5 m.
            float local = off / Mathf.Max(0.01f, _scaleY);
            if (_body != null) _body.localPosition = _bodyBase + new Vector3(0f, local, 0f);
            if (_top != null) _top.localPosition = _topBase + new Vector3(0f, local, 0f);
            if (_rim != null) _rim.localPosition = _rimBase + new Vector3(0f, local, 0f);
            if (_slab != null) _slab.localPosition = new Vector3(0f, off, 0f);
            // The ring rides on the current top.
            if (_ring != null) _ring.localPosition = new Vector3(0f, _height + off + 0.03f, 0f); // 윗면에서 살짝 올려 겹침을 피한다
        }
    }
}
