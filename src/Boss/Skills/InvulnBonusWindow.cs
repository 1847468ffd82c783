/*
 * Keeps a boss's health from falling below a per-phase floor until it has finished a set number of
 * skill casts, with an optional second window later in the phase. InvulnBonusMath holds the pure
 * rules: which stage to use, how casts are counted, what the floor values are, and a six-field
 * colon-separated state string. InvulnBonusWindow writes that string, the current floor and the
 * remaining count to the boss's ZDO, so peers and later owners can read them. Per-boss settings
 * and the watcher coroutine stay in a static dictionary on this peer. Begin runs at each phase
 * start, Track wraps each skill so finished casts count down, Watch polls for the second-window
 * boundary and for timeouts, and Release ends a phase's windows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// 체력 판정 설정. 페이즈에서 지정 스킬 누적 횟수가
    /// 설정 횟수에 닿기 전까지 그 페이즈의 체력 구간은 유지된다.
    /// 누적 횟수는 사용한 스킬마다 1점이 되는 계수다.
    /// </summary>
    internal static class InvulnBonusMath
    {
        /// <summary>
        /// Upper bound for both the start and the mid cast counts; TryParse also rejects a stored
        /// remaining count above it.
        /// </summary>
        internal const int CastCap = 3;
        /// <summary>
        /// Tolerance so that a health fraction a hair above the midpoint, such as 0.75005 against
        /// 0.75, still counts as having reached it.
        /// </summary>
        internal const double Eps = 1e-4;

        internal static int ClampCasts(int n)
        {
            // A negative configured count becomes 0, which disables that window, and anything
            // above 3 becomes 3.
            return n < 0 ? 0 : (n > CastCap ? CastCap : n);
        }

        /// <summary>
        /// 전이 경계는 선형 보간으로 구한다.
        /// </summary>
        internal static double MidPoint(double start, double end, double frac)
        {
            // frac is measured from the phase's end: with start 1.0, end 0.5 and frac 0.5 the
            // result is 0.75, frac 0 gives the end and frac 1 gives the start.
            return end + (start - end) * frac;
        }

        internal static float FloorAtBegin(double hp, double start)
        {
            // A NaN or non-positive input yields 0, which the callers write as "no floor".
            if (double.IsNaN(hp) || double.IsNaN(start) || hp <= 0 || start <= 0) return 0f;
            // The floor is capped at current health, so hp 0.6 with start 0.8 gives 0.6.
            return (float)Math.Min(hp, start);
        }

        internal static string Serialize(int phase, Stage st, int left, long begin, long elapsed, bool skip)
        {
            // Invariant culture keeps the fields free of locale formatting for every reader. The
            // field order is phase, stage number, remaining casts, window begin ms, counted
            // elapsed ms and skip flag.
            return string.Join(":", new[] {
                phase.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ((int)st).ToString(System.Globalization.CultureInfo.InvariantCulture),
                left.ToString(System.Globalization.CultureInfo.InvariantCulture),
                begin.ToString(System.Globalization.CultureInfo.InvariantCulture),
                elapsed.ToString(System.Globalization.CultureInfo.InvariantCulture),
                skip ? "1" : "0"});
        }

        internal static bool TryParse(string s, out int phase, out Stage st, out int left, out long begin, out long elapsed, out bool skip)
        {
            // Outputs are reset first, so a false return always leaves the defaults.
            phase = 0; st = Stage.None; left = 0; begin = 0; elapsed = 0; skip = false;
            if (string.IsNullOrEmpty(s)) return false;
            string[] parts = s.Split(':');
            if (parts.Length != 6) return false;
            // NumberStyles.None accepts digits only, so a sign, whitespace, or a negative begin or
            // elapsed value makes the whole string invalid.
            var ns = System.Globalization.NumberStyles.None;
            var c = System.Globalization.CultureInfo.InvariantCulture;
            int p, stage, rem; long b, e;
            // Phases are accepted only from 1 to 4.
            if (!int.TryParse(parts[0], ns, c, out p) || p < 1 || p > 4) return false;
            // Stage.None (0) is rejected, so a parsed state is always Start, MidArmed, Mid or
            // Done.
            if (!int.TryParse(parts[1], ns, c, out stage) || stage < (int)Stage.Start || stage > (int)Stage.Done) return false;
            if (!int.TryParse(parts[2], ns, c, out rem) || rem < 0 || rem > CastCap) return false;
            if (!long.TryParse(parts[3], ns, c, out b) || !long.TryParse(parts[4], ns, c, out e)) return false;
            if (parts[5] != "0" && parts[5] != "1") return false;
            phase = p; st = (Stage)stage; left = rem; begin = b; elapsed = e; skip = parts[5] == "1";
            return true;
        }

        internal static Decision Decide(bool enabled, string stored, int phase)
        {
            if (!enabled) return Decision.Off;
            int p; Stage st; int left; long b; long e; bool s;
            // A stored state from another phase, or an unreadable one, starts the phase fresh
            // instead of resuming it.
            if (TryParse(stored, out p, out st, out left, out b, out e, out s) && p == phase) return Decision.Resume;
            return Decision.Fresh;
        }

        internal static Stage FreshStage(int startCasts, int midCasts, double hp, double mid)
        {
            // Start wins whenever start casts are configured. The mid window is armed only while
            // health is still above the midpoint; otherwise the phase needs nothing and is Done.
            if (startCasts > 0) return Stage.Start;
            if (midCasts > 0 && !MidReached(hp, mid)) return Stage.MidArmed;
            return Stage.Done;
        }

        /// <summary>
        /// 2차 체력 경계에 이미 닿았으면 2차 창을 건너뛴다.
        /// </summary>
        internal static bool SkipMid(double hpAtBegin, double mid)
        {
            return MidReached(hpAtBegin, mid);
        }

        internal static bool MidReached(double hp, double mid)
        {
            return hp <= mid + Eps;
        }

        internal static int AfterSkill(Stage st, int left, long skillStartMs, long beginMs)
        {
            // Lowers the count by one only in a counting window that has casts left, and only for
            // a skill that started no earlier than the window's begin time.
            if ((st != Stage.Start && st != Stage.Mid) || left <= 0) return left;
            if (skillStartMs < beginMs) return left;
            return left - 1;
        }

        internal static Stage NextAfterOpen(Stage st, bool midSkipped, int midCasts)
        {
            // After the start window, the mid window is armed unless it was skipped or has no
            // casts.
            if (st == Stage.Start) return midSkipped || midCasts <= 0 ? Stage.Done : Stage.MidArmed;
            if (st == Stage.Mid) return Stage.Done;
            return st;
        }

        internal static bool TimedOut(long elapsedMs, double maxSeconds)
        {
            // A NaN, zero or negative limit counts as already timed out.
            if (double.IsNaN(maxSeconds) || maxSeconds <= 0) return true;
            return elapsedMs >= maxSeconds * 1000d;
        }

        internal static double UnlockedFraction(int casts, double unlock, int done)
        {
            if (casts <= 0 || done >= casts) return 1d;
            // With casts 3 and unlock 0.33, no finished casts release 0 of the range, one releases
            // 0.33, two release 0.66 and all three release 1.
            if (done <= 0) return 0d;
            if (double.IsNaN(unlock) || unlock < 0d) unlock = 0d;
            // Each cast releases unlock of the range, capped at 1/(casts-1) so that the
            // second-to-last cast reaches the end at most. For example, casts 3 with unlock 0.8 is
            // capped at 0.5, so two casts release 1.0.
            if (casts > 1 && unlock > 1d / (casts - 1)) unlock = 1d / (casts - 1);
            return Math.Min(1d, unlock * done);
        }

        /// <summary>
        /// 체력 바닥 구간의 끝은 현재 페이즈 끝 체력이다.
        /// </summary>
        internal static float StepFloor(double phaseStart, double phaseEnd, int casts, int left, double unlock, double currentHp)
        {
            if (casts <= 0 || left <= 0) return 0f;
            // done comes from the remaining count. With start 1.0, end 0.5, casts 3, left 2 and
            // unlock 0.33, done is 1 and the floor is 1 - 0.5*0.33 = 0.835, then capped at current
            // health.
            int done = Math.Max(0, Math.Min(casts, casts - left));
            double floor = phaseStart - (phaseStart - phaseEnd) * UnlockedFraction(casts, unlock, done);
            return FloorAtBegin(currentHp, floor);
        }

        /// <summary>
        /// 구간 체력 바닥에서 버틸 수 있는 피해를 넘을 때 통과시킬 몫.
        /// </summary>
        internal static double ClipScale(double health, double maxHealth, double floorRatio, double total)
        {
            // Returns the share of incoming damage to let through. Zero or invalid damage passes
            // whole, and health already at or below the floor lets nothing through.
            if (double.IsNaN(total) || total <= 0) return 1d;
            double budget = health - maxHealth * floorRatio;
            if (double.IsNaN(budget) || budget <= 0) return 0d;
            // For example, health 800 of 1000 with floor ratio 0.75 leaves a budget of 50, so a
            // 200 hit is scaled by 0.25.
            return total <= budget ? 1d : budget / total;
        }

        internal enum Decision { Off, Fresh, Resume }
        /// <summary>
        /// Stage numbers are stored in the state string, and TryParse's range check relies on this
        /// order.
        /// </summary>
        internal enum Stage { None, Start, MidArmed, Mid, Done }
    }

    /// <summary>
    /// 체력 판정을 보스 객체에 붙인다. 활성 코루틴과 설정은
    /// 인스턴스에만 두고, ZDO에는 페이즈, 단계, 남은 횟수, 시작 시각,
    /// 경과 시간, 2차 건너뜀 여부만 기록한다.
    /// </summary>
    internal static class InvulnBonusWindow
    {
        internal const string FloorKey = "Rift_InvFloor";
        internal const string StateKey = "Rift_InvState";
        /// <summary>
        /// FloorKey holds the floor as a health fraction, LeftKey the casts left in the open window
        /// (0 otherwise), and StateKey the serialized state.
        /// </summary>
        internal const string LeftKey = "Rift_InvLeft";

        internal static bool Enabled(Dictionary<string, object> p)
        {
            // Defaults to enabled when the key is absent.
            return RiftJson.GetBool(p, "invulnEnabled", true);
        }

        private static long NowMs()
        {
            // Network time in milliseconds, or 0 when there is no ZNet instance.
            return ZNet.instance == null ? 0 : (long)(ZNet.instance.GetTimeSeconds() * 1000d);
        }

        private static ZDO ZdoOf(Character boss)
        {
            var nv = boss == null ? null : boss.GetComponent<ZNetView>();
            // Readable on any peer; OwnedZdo below also requires ownership, so only the owner
            // writes state.
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }

        private static ZDO OwnedZdo(Character boss)
        {
            var nv = boss == null ? null : boss.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() && nv.IsOwner() ? nv.GetZDO() : null;
        }

        /// <summary>
        /// Per-boss settings for the phase in progress, rebuilt by each Begin. Tracked turns on
        /// once a wrapped skill starts, and only after that does Watch count time.
        /// </summary>
        private sealed class Inst
        {
            internal BossPhaseController Owner;
            internal int Phase;
            internal int MidCasts;
            internal int StartCasts;
            internal double Unlock;
            internal double Start;
            internal double Mid;
            internal double Stop;
            internal double MaxSeconds;
            internal float Rest;
            internal bool Tracked;
            internal Coroutine Routine;
        }

        /// <summary>
        /// Keyed by Unity instance ID, so entries belong to one boss object on this peer and are
        /// not shared.
        /// </summary>
        private static readonly Dictionary<int, Inst> Insts = new Dictionary<int, Inst>();

        private static Inst Find(Character boss)
        {
            if (boss != null)
            {
                Inst i;
                if (Insts.TryGetValue(boss.GetInstanceID(), out i)) return i;
            }
            return null;
        }

        private static void Save(ZDO zdo, int phase, InvulnBonusMath.Stage st, int left,
            long begin, long elapsed, bool skip)
        {
            zdo.Set(StateKey, InvulnBonusMath.Serialize(phase, st, left, begin, elapsed, skip));
        }

        /// <summary>
        /// MidArmed stores the midpoint uncapped, while Start and Mid are capped at current health
        /// through FloorAtBegin.
        /// </summary>
        private static void ApplyFloor(ZDO zdo, Inst i, InvulnBonusMath.Stage st, double hp, int left)
        {
            float v;
            switch (st)
            {
                case InvulnBonusMath.Stage.Start:    v = InvulnBonusMath.StepFloor(i.Start, i.Stop, i.StartCasts, left, i.Unlock, hp); break;
                case InvulnBonusMath.Stage.Mid:      v = InvulnBonusMath.FloorAtBegin(hp, i.Mid); break;
                case InvulnBonusMath.Stage.MidArmed: v = (float)i.Mid;                break;
                default:                             v = 0f; break;
            }
            zdo.Set(FloorKey, v);
        }

        /// <summary>
        /// 페이즈 체력 바닥 갱신 + 감시 시작.
        /// phaseStart/phaseEnd는 이번 페이즈의 체력 구간이다.
        /// </summary>
        internal static void Begin(BossPhaseController owner, Character boss, int phase,
            double phaseStart, double phaseEnd, Dictionary<string, object> p)
        {
            ZDO zdo = OwnedZdo(boss);
            // Only the owner of a living boss's ZDO sets up windows.
            if (zdo == null || owner == null || boss.IsDead()) return;
            InvulnBonusMath.Decision d = InvulnBonusMath.Decide(Enabled(p), zdo.GetString(StateKey, ""), phase);
            if (d == InvulnBonusMath.Decision.Off) return;

            // Mid is a health fraction taken from the phase range, for example 0.75 for a 1.0–0.5
            // phase at the default fraction 0.5. The unlock percent becomes a fraction, so the
            // default 33 becomes 0.33.
            var inst = new Inst
            {
                Owner = owner, Phase = phase, Start = phaseStart, Stop = phaseEnd,
                Mid = InvulnBonusMath.MidPoint(phaseStart, phaseEnd, RiftJson.GetNum(p, "invulnMidFraction", 0.5)),
                MidCasts = InvulnBonusMath.ClampCasts(RiftJson.GetInt(p, "invulnMidCasts", 0)),
                StartCasts = InvulnBonusMath.ClampCasts(RiftJson.GetInt(p, "invulnStartCasts", 3)),
                Unlock = RiftJson.GetNum(p, "invulnUnlockPercent", 33) / 100d,
                Rest = (float)RiftJson.GetNum(p, "invulnRestSeconds", 5),
                MaxSeconds = RiftJson.GetNum(p, "invulnMaxSeconds", 420)
            };

            double hp = boss.GetHealthPercentage();
            InvulnBonusMath.Stage st;
            if (d == InvulnBonusMath.Decision.Fresh)
            {
                st = InvulnBonusMath.FreshStage(inst.StartCasts, inst.MidCasts, hp, inst.Mid);
                int left = st == InvulnBonusMath.Stage.Start ? inst.StartCasts : 0;
                // The skip flag comes from health at the start, so a phase entered already below
                // the midpoint never opens the mid window.
                Save(zdo, phase, st, left, NowMs(), 0, InvulnBonusMath.SkipMid(hp, inst.Mid));
                ApplyFloor(zdo, inst, st, hp, left);
                // A Done stage is still saved, so a repeated Begin for the same phase resumes as
                // Done and stops there.
                zdo.Set(LeftKey, left);
                if (st != InvulnBonusMath.Stage.Done)
                    Plugin.Log.LogInfo("[Rift] 무적 시전 규칙 시작: 페이즈 " + phase + ", 단계 " + st
                        + ", 횟수 " + left + ", 체력 " + (hp * 100d).ToString("0.0")
                        + "%, 중간점 " + (inst.Mid * 100d).ToString("0.0") + "%");
            }
            else
            {
                int p0; int left; long b; long e; bool s;
                // Resuming keeps the stored begin time, remaining count and elapsed time, so a new
                // owner continues the window in progress.
                if (!InvulnBonusMath.TryParse(zdo.GetString(StateKey, ""), out p0, out st, out left, out b, out e, out s)) return;
                if (st == InvulnBonusMath.Stage.Done) return;
                // The start floor is recomputed from current health. Other stages keep their
                // stored floor unless it is zero or missing.
                if (st == InvulnBonusMath.Stage.Start || zdo.GetFloat(FloorKey, 0f) <= 0f) ApplyFloor(zdo, inst, st, hp, left);
                zdo.Set(LeftKey, left);
            }
            if (st == InvulnBonusMath.Stage.Done) return;

            // Entries whose controller was destroyed are dropped, and Stop ends this boss's
            // previous watcher, so one watcher runs per boss.
            var stale = new List<int>();
            foreach (var kv in Insts) if (kv.Value.Owner == null) stale.Add(kv.Key);
            foreach (int k in stale) Insts.Remove(k);
            Stop(boss);
            Insts[boss.GetInstanceID()] = inst;
            inst.Routine = owner.StartCoroutine(Watch(boss, inst));
        }

        /// <summary>
        /// 스킬 실행을 감싼다. 시작 시각은 스킬 시작에서 기록한다.
        /// </summary>
        internal static IEnumerator Track(Character boss, IEnumerator skill)
        {
            Inst i = Find(boss);
            // Taken before the skill runs, so AfterSkill can compare it with the window's begin
            // time.
            long startMs = NowMs();
            if (i != null) i.Tracked = true;
            yield return skill;
            // i is the instance found when the skill began. The cast counts only if the boss can
            // still run at the phase's stop health.
            if (i == null || boss == null || !MistSkillCommon.CanRun(boss, i.Stop)) yield break;
            OnSkillDone(i, boss, startMs);
        }

        /// <summary>
        /// 휴식 대기를 Rest 초로 자른다. Rest가 음수이면 자르지 않는다.
        /// </summary>
        internal static IEnumerator Rest(Character boss, float seconds, double stopAtHp)
        {
            Inst i = Find(boss);
            // Shortens waits only while a counting window has casts left and Rest is non-negative.
            if (i != null && i.Rest >= 0f && Active(boss)) seconds = Mathf.Min(seconds, i.Rest);
            yield return MistSkillCommon.Wait(boss, seconds, stopAtHp);
        }

        internal static bool CutRest(Character boss, float elapsed)
        {
            Inst i = Find(boss);
            // Same condition as Rest, for callers that track their own elapsed wait.
            return i != null && i.Rest >= 0f && elapsed >= i.Rest && Active(boss);
        }

        internal static bool Active(Character boss)
        {
            ZDO zdo = ZdoOf(boss);
            // Works on any peer, since it reads the shared remaining count.
            return zdo != null && zdo.GetInt(LeftKey, 0) > 0;
        }

        internal static void Release(Character boss, int phase, double stopAtHp)
        {
            Inst i = Find(boss);
            // The watcher is stopped only if it belongs to this phase.
            if (i != null && i.Phase == phase) Stop(boss);
            ZDO zdo = OwnedZdo(boss);
            if (zdo == null) return;
            int p; InvulnBonusMath.Stage st; long b; long e; int left; bool s;
            if (!InvulnBonusMath.TryParse(zdo.GetString(StateKey, ""), out p, out st, out left, out b, out e, out s)
                || p != phase) return;
            zdo.Set(FloorKey, 0f);
            zdo.Set(LeftKey, 0);
            // The begin time and skip flag are kept, and Done makes later Begin calls for this
            // phase do nothing.
            if (st != InvulnBonusMath.Stage.Done) Save(zdo, phase, InvulnBonusMath.Stage.Done, 0, b, 0, s);
        }

        private static void Stop(Character boss)
        {
            Inst i = Find(boss);
            if (i == null) return;
            Insts.Remove(boss.GetInstanceID());
            if (i.Owner != null && i.Routine != null) i.Owner.StopCoroutine(i.Routine);
        }

        private static void OnSkillDone(Inst i, Character boss, long skillStartMs)
        {
            ZDO zdo = OwnedZdo(boss);
            if (zdo == null) return;
            int p; InvulnBonusMath.Stage st; int left; long b; long e; bool s;
            if (!InvulnBonusMath.TryParse(zdo.GetString(StateKey, ""), out p, out st, out left, out b, out e, out s)) return;
            int next = InvulnBonusMath.AfterSkill(st, left, skillStartMs, b);
            // Nothing is written when the cast does not count.
            if (next == left) return;
            zdo.Set(LeftKey, next);
            if (next > 0)
            {
                // Only the start window loosens step by step. The mid floor stays at the value set
                // when that window opened.
                if (st == InvulnBonusMath.Stage.Start) ApplyFloor(zdo, i, st, boss.GetHealthPercentage(), next);
                Save(zdo, p, st, next, b, e, s);
                return;
            }
            // The last counted cast closes the window.
            Close(zdo, i, p, st, b, s, boss.GetHealthPercentage());
        }

        private static void Close(ZDO zdo, Inst i, int p, InvulnBonusMath.Stage st, long b, bool s, double hp)
        {
            // The mid window is also skipped when health reached the midpoint during the start
            // window.
            bool skip = s || (st == InvulnBonusMath.Stage.Start && InvulnBonusMath.SkipMid(hp, i.Mid));
            InvulnBonusMath.Stage next = InvulnBonusMath.NextAfterOpen(st, skip, i.MidCasts);
            zdo.Set(LeftKey, 0);
            // 다음 단계가 MidArmed면 바닥을 Mid에 고정하고, 그 외에는 바닥을 푼다(0).
            zdo.Set(FloorKey, next == InvulnBonusMath.Stage.MidArmed ? (float)i.Mid : 0f);
            // Elapsed resets to 0, but the begin time stays until Watch opens the mid window with
            // a new one.
            Save(zdo, p, next, 0, b, 0, skip);
            Plugin.Log.LogInfo("[Rift] 무적 시전 규칙 해제: 페이즈 " + p + ", " + st + " 창 종료, 다음 " + next);
        }

        /// <summary>
        /// 감시 루프. 2차 경계 도달과 시간 초과를 0.25초마다 확인한다.
        /// </summary>
        private static IEnumerator Watch(Character boss, Inst watchInst)
        {
            var poll = new WaitForSeconds(0.25f);
            // Ends when the boss dies or is destroyed or its controller is gone, and also below on
            // lost ownership or a Done or unreadable state.
            while (boss != null && !boss.IsDead() && watchInst.Owner != null)
            {
                ZDO zdo = OwnedZdo(boss);
                if (zdo == null) yield break;
                int p; InvulnBonusMath.Stage st; int left; long beginMs; long elapsed; bool skip;
                if (!InvulnBonusMath.TryParse(zdo.GetString(StateKey, ""), out p, out st, out left, out beginMs, out elapsed, out skip)
                    || st == InvulnBonusMath.Stage.Done) yield break;
                if (st == InvulnBonusMath.Stage.MidArmed)
                {
                    double hp = boss.GetHealthPercentage();
                    if (InvulnBonusMath.MidReached(hp, watchInst.Mid))
                    {
                        zdo.Set(FloorKey, InvulnBonusMath.FloorAtBegin(hp, watchInst.Mid));
                        zdo.Set(LeftKey, watchInst.MidCasts);
                        // The mid window gets a new begin time, so skills already running when it
                        // opens do not count toward it.
                        Save(zdo, p, InvulnBonusMath.Stage.Mid, watchInst.MidCasts, NowMs(), 0, skip);
                        Plugin.Log.LogInfo("[Rift] 무적 시전 규칙 2차 창 시작: 페이즈 " + p + ", 횟수 " + watchInst.MidCasts + ", 체력 " + (hp * 100d).ToString("0.0") + "%");
                    }
                }
                else if ((st == InvulnBonusMath.Stage.Start || st == InvulnBonusMath.Stage.Mid) && watchInst.Tracked
                    && !watchInst.Owner.RaidActive)
                {
                    // Elapsed is the stored value plus 250 ms, and it is written back on every
                    // counted tick, so the limit is checked against what was last saved plus one
                    // tick.
                    elapsed += 250;
                    // At the default 420 seconds, this fires after 1680 counted ticks.
                    if (InvulnBonusMath.TimedOut(elapsed, watchInst.MaxSeconds))
                    {
                        Plugin.Log.LogWarning("[Rift] 무적 시전 규칙 시간 초과로 강제 해제: 페이즈 " + p + ", " + st + ", 남은 횟수 " + left);
                        Close(zdo, watchInst, p, st, beginMs, skip, boss.GetHealthPercentage());
                    }
                    else
                    {
                        // Saving elapsed on every tick lets a later owner resume the count.
                        Save(zdo, p, st, left, beginMs, elapsed, skip);
                    }
                }
                yield return poll;
            }
        }
    }
}
