/*
 * Turns parsed JSON dictionaries for three optional boss and wave mechanics into typed settings
 * objects that have built-in defaults. Each FromJson reads its block key by key through RiftJson,
 * so a key left out keeps the field initializer's value. The two boss mechanic classes record a
 * Present flag that is separate from their Enabled toggle. The ring-wave class returns an
 * untouched default instance when its block is missing or empty. Ring-wave settings can also be
 * flattened into a skill-parameter dictionary and checked by Problems, which reports values that
 * will be ignored, clamped or lengthened but does not change them.
 */
using System;
using System.Collections.Generic;
using Rift.Wave;

namespace Rift.Config
{
    /// <summary>이스터 에그(불씨 전달) 파라미터 — boss_taunt.json5 "emberRelay".</summary>
    internal class EmberRelayConfig
    {
        /// <summary>
        /// Each field's fallback is read from a freshly built instance, so the initializers below
        /// are the only place defaults are set. Present is true only when the block is non-null and
        /// has at least one key, even if that block sets enabled to false.
        /// </summary>
        internal static EmberRelayConfig FromJson(Dictionary<string, object> o) => new EmberRelayConfig
        {
            Present = o != null && o.Count > 0,
            Enabled = RiftJson.GetBool(o, "enabled", new EmberRelayConfig().Enabled),
            FirstDelay = RiftJson.GetNum(o, "firstDelay", new EmberRelayConfig().FirstDelay),
            Interval = RiftJson.GetNum(o, "interval", new EmberRelayConfig().Interval),
            GapSeconds = RiftJson.GetNum(o, "gapSeconds", new EmberRelayConfig().GapSeconds),
            TotemDistMin = RiftJson.GetNum(o, "totemDistMin", new EmberRelayConfig().TotemDistMin),
            TotemDistMax = RiftJson.GetNum(o, "totemDistMax", new EmberRelayConfig().TotemDistMax),
            SeparationMin = RiftJson.GetNum(o, "separationMin", new EmberRelayConfig().SeparationMin),
            SeparationMax = RiftJson.GetNum(o, "separationMax", new EmberRelayConfig().SeparationMax),
            IgniteRadius = RiftJson.GetNum(o, "igniteRadius", new EmberRelayConfig().IgniteRadius),
            IgniteSeconds = RiftJson.GetNum(o, "igniteSeconds", new EmberRelayConfig().IgniteSeconds),
            RelaySteps = RiftJson.GetInt(o, "relaySteps", new EmberRelayConfig().RelaySteps),
            StepSeconds = RiftJson.GetNum(o, "stepSeconds", new EmberRelayConfig().StepSeconds),
            FailDamagePercent = RiftJson.GetNum(o, "failDamagePercent", new EmberRelayConfig().FailDamagePercent),
            SuccessHealPercent = RiftJson.GetNum(o, "successHealPercent", new EmberRelayConfig().SuccessHealPercent),
            SuccessStaggerSeconds = RiftJson.GetNum(o, "successStaggerSeconds", new EmberRelayConfig().SuccessStaggerSeconds),
            TotemPrefab = RiftJson.GetStr(o, "totemPrefab", new EmberRelayConfig().TotemPrefab),
        };

        // Present: config에 "emberRelay" 블록이 있는가 — Enabled(활성 토글) 독립.
        public bool Present = false;
        /// <summary>
        /// Off by default, so a block that leaves out "enabled" stays inactive even though Present
        /// is true.
        /// </summary>
        public bool Enabled = false;
        public double FirstDelay = 25;
        public double Interval = 120;
        public double GapSeconds = 20;
        public double TotemDistMin = 6;
        public double TotemDistMax = 10;
        public double SeparationMin = 16;
        public double SeparationMax = 24;
        public double IgniteRadius = 2.2;
        public double IgniteSeconds = 1.5;
        /// <summary>
        /// The only integer field in this class; it is read with GetInt rather than GetNum.
        /// </summary>
        public int RelaySteps = 2;
        public double StepSeconds = 12;
        public double FailDamagePercent = 35;
        public double SuccessHealPercent = 35;
        public double SuccessStaggerSeconds = 2;
        public string TotemPrefab = "goblin_totempole";
    }

    /// <summary>체이닝 족쇄 파라미터 — boss_taunt.json5 "chainedBond".</summary>
    internal class ChainedBondConfig
    {
        /// <summary>
        /// Uses the same pattern as the ember relay: an absent key keeps its initializer default,
        /// and Present only tells whether the block was non-empty.
        /// </summary>
        internal static ChainedBondConfig FromJson(Dictionary<string, object> o) => new ChainedBondConfig
        {
            Present = o != null && o.Count > 0,
            Enabled = RiftJson.GetBool(o, "enabled", new ChainedBondConfig().Enabled),
            FirstDelay = RiftJson.GetNum(o, "firstDelay", new ChainedBondConfig().FirstDelay),
            Interval = RiftJson.GetNum(o, "interval", new ChainedBondConfig().Interval),
            GapSeconds = RiftJson.GetNum(o, "gapSeconds", new ChainedBondConfig().GapSeconds),
            FormSeconds = RiftJson.GetNum(o, "formSeconds", new ChainedBondConfig().FormSeconds),
            DurationSeconds = RiftJson.GetNum(o, "durationSeconds", new ChainedBondConfig().DurationSeconds),
            MaxLength = RiftJson.GetNum(o, "maxLength", new ChainedBondConfig().MaxLength),
            SnapGraceSeconds = RiftJson.GetNum(o, "snapGraceSeconds", new ChainedBondConfig().SnapGraceSeconds),
            MinCrossLength = RiftJson.GetNum(o, "minCrossLength", new ChainedBondConfig().MinCrossLength),
            BossHitRadius = RiftJson.GetNum(o, "bossHitRadius", new ChainedBondConfig().BossHitRadius),
            ChargeSeconds = RiftJson.GetNum(o, "chargeSeconds", new ChainedBondConfig().ChargeSeconds),
            SnapDamagePercent = RiftJson.GetNum(o, "snapDamagePercent", new ChainedBondConfig().SnapDamagePercent),
            FailDamagePercent = RiftJson.GetNum(o, "failDamagePercent", new ChainedBondConfig().FailDamagePercent),
            StaggerSeconds = RiftJson.GetNum(o, "staggerSeconds", new ChainedBondConfig().StaggerSeconds),
            VulnSeconds = RiftJson.GetNum(o, "vulnSeconds", new ChainedBondConfig().VulnSeconds),
            VulnPercent = RiftJson.GetNum(o, "vulnPercent", new ChainedBondConfig().VulnPercent),
        };

        // Present: config에 "chainedBond" 블록이 있는가 — Enabled(활성 토글) 독립.
        public bool Present = false;
        /// <summary>
        /// Off by default, so Present can be true while the mechanic stays inactive.
        /// </summary>
        public bool Enabled = false;
        public double FirstDelay = 50;
        public double Interval = 150;
        public double GapSeconds = 20;
        public double FormSeconds = 2;
        public double DurationSeconds = 22;
        public double MaxLength = 18;
        public double SnapGraceSeconds = 0.75;
        public double MinCrossLength = 6;
        public double BossHitRadius = 3;
        public double ChargeSeconds = 4;
        public double SnapDamagePercent = 12;
        public double FailDamagePercent = 15;
        public double StaggerSeconds = 3;
        public double VulnSeconds = 8;
        public double VulnPercent = 25;
    }

    /// <summary>웨이브 층 돌진 신호 — boss_taunt.json5 "ringWave".</summary>
    /// <remarks>
    /// missing/absent = OFF.
    /// </remarks>
    internal class FloorRingWaveConfig
    {
        /// <summary>
        /// Stays false unless the block is non-empty and sets enabled, which is how a missing block
        /// means OFF.
        /// </summary>
        public bool Enabled = false;
        /// <summary>
        /// Low is used only when the "kind" key is absent; a kind that is given but not recognised
        /// becomes None instead.
        /// </summary>
        public FloorRingKind Kind = FloorRingKind.Low;
        public double Interval = 12;
        public double FirstDelay = 3;
        public double WarningDuration = 3.6;
        public double ChargeLead = 0.3;
        public double KnockbackDistance = 5;
        public double WaveHeight = 2;
        /// <summary>
        /// Defaults to 0, and Problems does not check it.
        /// </summary>
        public double RingRadius = 0;
        public double DamagePercent = 0.2;
        /// <summary>
        /// FromJson replaces this list with whatever GetArr returns for distanceDamageTiers, and no
        /// fallback list is passed.
        /// </summary>
        public List<object> DistanceDamageTiers = new List<object>();

        /// <summary>Disabled 표지 — Enabled=false.</summary>
        internal static readonly FloorRingWaveConfig Disabled = new FloorRingWaveConfig();

        internal static FloorRingWaveConfig FromJson(Dictionary<string, object> o)
        {
            var c = new FloorRingWaveConfig();
            // An absent or empty block returns every default, with Enabled still false.
            if (o == null || o.Count == 0) return c;
            c.Enabled = RiftJson.GetBool(o, "enabled", false);
            // Unknown kind ⇒ None (fail-closed via Problems()): a typo fires nothing and reports, never defaults to "on".
            c.Kind = o.ContainsKey("kind") ? FloorRingWaveMath.ParseKind(RiftJson.GetStr(o, "kind", "")) : FloorRingKind.Low;
            c.Interval = RiftJson.GetNum(o, "interval", c.Interval);
            c.FirstDelay = RiftJson.GetNum(o, "firstDelay", c.FirstDelay);
            c.WarningDuration = RiftJson.GetNum(o, "warningDuration", c.WarningDuration);
            // JSON key names differ from field names on this line and at damagePercentOfMaxHealth:
            // chargeLeadSeconds feeds ChargeLead, and damagePercentOfMaxHealth feeds
            // DamagePercent.
            c.ChargeLead = RiftJson.GetNum(o, "chargeLeadSeconds", c.ChargeLead);
            c.KnockbackDistance = RiftJson.GetNum(o, "knockbackDistance", c.KnockbackDistance);
            c.WaveHeight = RiftJson.GetNum(o, "waveHeight", c.WaveHeight);
            c.RingRadius = RiftJson.GetNum(o, "ringRadius", c.RingRadius);
            c.DamagePercent = RiftJson.GetNum(o, "damagePercentOfMaxHealth", c.DamagePercent);
            c.DistanceDamageTiers = RiftJson.GetArr(o, "distanceDamageTiers");
            return c;
        }

        /// <summary>
        /// Enabled and Kind are not included. Interval, first delay and warning duration get a
        /// ringWave prefix, while the other values keep their JSON key names. The tier list goes in
        /// by reference, not as a copy.
        /// </summary>
        internal Dictionary<string, object> ToSkillParams() => new Dictionary<string, object>
        {
            ["ringWaveInterval"] = Interval,
            ["ringWaveFirstDelay"] = FirstDelay,
            ["ringWaveWarningDuration"] = WarningDuration,
            ["chargeLeadSeconds"] = ChargeLead,
            ["knockbackDistance"] = KnockbackDistance,
            ["waveHeight"] = WaveHeight,
            ["ringRadius"] = RingRadius,
            ["damagePercentOfMaxHealth"] = DamagePercent,
            ["distanceDamageTiers"] = DistanceDamageTiers,
        };

        /// <summary>물성 검증 — 빈 리스트 = 문제 없음.</summary>
        internal List<string> Problems(bool isBossFloor, bool hasSpawn)
        {
            var problems = new List<string>();
            // A disabled ring wave never yields a problem, whatever its other values are.
            if (!Enabled) return problems;
            if (isBossFloor) problems.Add("보스층에서는 ringWave가 무시됩니다(웨이브 층에서만 동작).");
            if (!hasSpawn) problems.Add("몬스터가 없는 층이라 바로 클리어되어 링웨이브가 돌지 않습니다.");
            if (Kind == FloorRingKind.None) problems.Add("kind가 알 수 없는 값이라 링웨이브가 꺼집니다(low 또는 high).");
            // warningDuration below 0.5 s is reported as clamped to 0.5 s.
            if (WarningDuration < 0.5)
                problems.Add($"warningDuration {WarningDuration}은 0.5초 미만이라 0.5초로 보정됩니다.");
            // These are the effective values the messages describe: the warning is floored at 0.5
            // s, and a negative lead counts as 0.
            double effectiveWarning = WarningDuration < 0.5 ? 0.5 : WarningDuration;
            double effectiveLead = ChargeLead < 0 ? 0 : ChargeLead;
            // Example: interval 3, warningDuration 3.6 and chargeLeadSeconds 0.3 give 3.9, and 3 <
            // 3.9, so the reported interval is max(max(1, 3), 3.9 + 0.5) = 4.4. The defaults pass,
            // because 12 is not below 3.9.
            if (Interval < effectiveWarning + effectiveLead)
                problems.Add($"interval {Interval}이 warningDuration+chargeLeadSeconds({effectiveWarning + effectiveLead})보다 짧아 " +
                             $"겹침 방지로 {Math.Max(Math.Max(1.0, Interval), effectiveWarning + effectiveLead + 0.5)}초로 늘어납니다.");
            // The accepted range is above 0 and at most 1: the default 0.2 passes, while 0 or 20
            // would be reported.
            if (DamagePercent <= 0 || DamagePercent > 1)
                problems.Add($"damagePercentOfMaxHealth {DamagePercent}은 0 초과 1 이하여야 합니다.");
            // WaveHeight is checked only when kind is High.
            if (Kind == FloorRingKind.High && WaveHeight <= 0)
                problems.Add("kind가 high인데 waveHeight가 0 이하입니다.");
            if (KnockbackDistance < 0)
                problems.Add("knockbackDistance가 음수입니다.");
            return problems;
        }
    }
}
