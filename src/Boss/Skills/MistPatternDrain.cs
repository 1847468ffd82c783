using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills;

/// <summary>
/// The 2/3/4-phase pattern health drain. The pattern is a cost of its own: the boss
/// loses a share of its phase's span, capped at a share of that span, and never
/// crosses the floor.
/// </summary>
internal static class MistPatternDrain
{
    internal const int EventType = 55;
    private const double MarginAboveEnd = 0.01;
    private const float TickSeconds = 0.1f;

    /// <summary>The band a pattern phase spends from, the skill that carries its parameters.</summary>
    private static void Span(int phase, out double start, out double end, out string skillId)
    {
        // Phase 2 spends from 60% to 40% health, phase 3 from 40% to 20%. Any other phase value
        // uses the last band, 20% to 0%.
        if (phase == 2) { start = 0.60; end = 0.40; skillId = "mist_cycle_2"; }
        else if (phase == 3) { start = 0.40; end = 0.20; skillId = "mist_cycle_3"; }
        else { start = 0.20; end = 0.00; skillId = "mist_cycle_4"; }
    }

    /// <summary>
    /// One pattern step ended. Spends this step's health, announces it, and drains over
    /// <c>drainSeconds</c>. A step that cannot spend says so in the log.
    /// </summary>
    internal static void OnPatternDone(BossPhaseController owner, Character boss, int phase, int step)
    {
        if (owner == null || boss == null || boss.IsDead()) return;
        var nview = boss.GetComponent<ZNetView>();
        // Only the boss's owner drains, so health is not spent once per peer.
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        var zdo = nview.GetZDO();
        if (zdo == null) return;

        Span(phase, out double start, out double end, out string skillId);
        // While the skill's invulnerable bonus window is enabled, the boss loses no health here.
        var sp = owner.PhaseParams(skillId);
        if (InvulnBonusWindow.Enabled(sp)) return;
        double stepPct = RiftJson.GetNum(sp, "drainPercentOfSpan", 0.10);
        double capPct = RiftJson.GetNum(sp, "drainCapPercentOfSpan", 0.50);
        // At least 0.2 s, so the drain always has a real duration.
        float seconds = Mathf.Max(0.2f, (float)RiftJson.GetNum(sp, "drainSeconds", 2.0));

        string key = "Rift_MistDrain" + phase;
        // Spent is kept per phase on the ZDO, not in memory. The cap shown in the log is the span
        // times capPct: 0.20 × 0.50 = 10 percentage points.
        double spent = zdo.GetFloat(key, 0f);
        double amount = MistPatternDrainMath.Amount(
            start, end, stepPct, capPct, spent, boss.GetHealthPercentage(), MarginAboveEnd);

        // Below 0.05% of max health the step is skipped and nothing is recorded.
        if (amount < 0.0005)
        {
            Plugin.Log.LogInfo($"[Rift] 패턴 체력 감소 건너뜀(상한/경계): 페이즈 {phase}, 누적 {spent * 100:0.0}%p, 체력 {boss.GetHealthPercentage() * 100f:0.0}%");
            return;
        }

        // Recorded before the drain runs, so a drain cut short by death or ownership loss still
        // counts against the cap.
        zdo.Set(key, (float)(spent + amount));
        var pos = boss.GetCenterPoint() + Vector3.up * 2.5f;
        if (DamageText.instance != null)
            DamageText.instance.ShowText(DamageText.TextType.Bonus, pos, "-" + (amount * 100).ToString("0.0") + "%", false);
        MistSkillCommon.Evt(nview, step, EventType, boss.transform.position, (float)(amount * 100f));
        Plugin.Log.LogInfo($"[Rift] 패턴 체력 감소: 페이즈 {phase}, 칸 {step}, -{amount * 100f:0.0}%p (누적 {(spent + amount) * 100:0.0}%p / 상한 {(start - end) * capPct * 100:0.0}%p)");
        // The floor sits 1% above the band's end. Example: phase 2 stops at 41%.
        owner.StartCoroutine(Drain(boss, amount, (float)(end + MarginAboveEnd), seconds));
    }

    /// <summary>Spends the amount in ticks over the drain time without ever crossing the floor.</summary>
    private static System.Collections.IEnumerator Drain(Character boss, double amount, float floorRatio, float seconds)
    {
        // Example: 2 s at 0.1 s per tick gives 20 ticks, and never fewer than 1.
        int ticks = Mathf.Max(1, Mathf.RoundToInt(seconds / TickSeconds));
        var parts = MistPatternDrainMath.Ticks(amount, ticks);
        var wait = new WaitForSeconds(TickSeconds);
        for (int i = 0; i < parts.Length; i++)
        {
            if (boss == null || boss.IsDead()) yield break;
            var nview = boss.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) yield break;
            // The floor is absolute health, so it is recomputed every tick: max health
            // may have changed while this ran.
            float maxHp = boss.GetMaxHealth();
            float floorHp = maxHp * floorRatio;
            float next = boss.GetHealth() - maxHp * (float)parts[i];
            float target = Mathf.Max(floorHp, next);
            // Only ever lowers health. If the boss is already at or below the floor, nothing
            // changes.
            if (target < boss.GetHealth()) boss.SetHealth(target);
            yield return wait;
        }
    }
}
