/*
 * Lays a field of egg objects around an arena centre for a boss phase, keeps adding eggs for a
 * timed window, and hatches them into seeker or brute minions. PlaceField puts down unarmed eggs,
 * keeping clear of the mist role slots when those are enabled. Run arms every egg with one shared
 * countdown, spawns armed eggs at an interval, and then hands the leftover eggs to HatchWatch. The
 * static Field list, Avoid list and the _prepared and _weakenOn flags are shared by every method,
 * so only one field exists at a time. Hatched minions get a MistHatchHunter and, while weakening
 * is on, a scaled attack multiplier that ClearWeaken later restores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rift.Arena;
using Rift.Config;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Rift.Boss.Skills
{
    internal static class MistEggFieldSkill
    {
        /// <summary>
        /// ZDO flag on the boss, set to 1 only when the timed window finishes. Run clears any
        /// leftover eggs and exits when it reads 1, so each boss object gets at most one full
        /// window.
        /// </summary>
        internal const string KeyDone = "Rift_MistEggFieldDone";
        /// <summary>
        /// ZDO key on hatched minions that holds their attack multiplier from before Weaken.
        /// ClearWeaken treats -1, or a missing key, as nothing to restore.
        /// </summary>
        internal const string KeyWeakOrig = "Rift_EggWeakOrig";
        /// <summary>
        /// Event code sent by Run with the window length when it starts and with 0 when it ends.
        /// </summary>
        internal const int EvtCharge = 63;
        private const string EggPrefab = "SeekerEgg";
        private const string SeekerPrefab = "Seeker";
        private const string BrutePrefab = "SeekerBrute";
        /// <summary>
        /// One shared 0.2 s wait object, reused by every polling coroutine here.
        /// </summary>
        private static readonly WaitForSeconds Poll = new WaitForSeconds(0.2f);

        /// <summary>
        /// HatchAt is float.MaxValue while an egg is unarmed, so Tick never hatches it before
        /// ArmAll. Done marks an egg that hatched or was lost, and every loop skips it, but it
        /// stays in Field until ClearField. BruteOnly is set on eggs spawned already armed during
        /// the window.
        /// </summary>
        private sealed class FieldEgg
        {
            internal GameObject Go;
            internal Vector3 Pos;
            internal int Id;
            internal bool Done;
            internal float HatchAt;
            internal bool Armed;
            internal bool BruteOnly;
        }

        /// <summary>
        /// Holds every egg of the current field, including done ones, so Placed stays true after
        /// all have hatched.
        /// </summary>
        private static readonly List<FieldEgg> Field = new List<FieldEgg>();
        /// <summary>
        /// Role-slot positions that new eggs must keep slotClear away from. PlaceField rebuilds
        /// this list; it is empty when mist roles are off.
        /// </summary>
        private static readonly List<EggSpot> Avoid = new List<EggSpot>();
        /// <summary>
        /// Yaw picked by PlaceField for the role layout. TakeRoleYaw hands it out once, so the
        /// roles can line up with the slots the eggs avoided.
        /// </summary>
        private static float? _roleYaw;
        /// <summary>
        /// Set by PlaceField so that Run does not place a second field. Run resets it on every
        /// exit.
        /// </summary>
        private static bool _prepared;
        /// <summary>
        /// Turned on by Run and turned off only by ClearWeaken, so minions that hatch after the
        /// window still get weakened until then.
        /// </summary>
        private static bool _weakenOn;

        internal static bool Enabled(Dictionary<string, object> p)
        {
            // Off for null or empty params. Otherwise the eggFieldEnabled flag decides, defaulting
            // to true.
            return p != null && p.Count > 0 && RiftJson.GetBool(p, "eggFieldEnabled", true);
        }

        internal static bool Placed { get { return Field.Count > 0; } }

        /// <summary>
        /// Read-and-clear, so a second call returns the fallback. For example, after PlaceField
        /// picks 120, the first call returns 120 and the next returns its fallback.
        /// </summary>
        internal static float TakeRoleYaw(float fallback)
        {
            float y = _roleYaw ?? fallback;
            _roleYaw = null;
            return y;
        }

        internal static void PlaceField(BossPhaseController owner, Character boss,
            ArenaLifecycleComponent arena, Dictionary<string, object> p, Vector3 center,
            float floorY, float arenaCheckRadius)
        {
            // Removes the previous eggs first so that placing again does not stack two fields.
            ClearField(boss);
            Avoid.Clear();
            _roleYaw = null;
            if (MistRolesSkill.Enabled(owner))
            {
                float yaw = Random.Range(0f, 360f);
                _roleYaw = yaw;
                RoleCfg rc = new RoleCfg(owner.PhaseParams("mist_roles"));
                // The yaw is converted from degrees to radians for MistRoleLayout.
                RoleSlot[] slots = MistRoleLayout.Slots(rc, yaw * Math.PI / 180.0, center.x, center.z);
                foreach (RoleSlot s in slots) Avoid.Add(new EggSpot(s.X, s.Z));
            }
            _prepared = true;
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(EggPrefab) : null;
            // Without the prefab, _prepared stays true and Field stays empty. Run looks the prefab
            // up again and backs out on its own.
            if (prefab == null) return;
            float health = BroodSacSkill.EggHealth(SeekerPrefab,
                RiftJson.GetInt(p, "cycleSummonMonsterLevel", 3));
            int players = ArenaPlayerCount.Get(boss, arena, arenaCheckRadius);
            // Example with the defaults and 3 players: 30 + 10 × 2 = 50 eggs. With 0 players it is
            // 30 − 10 = 20, and it never goes below 0.
            int total = Math.Max(0,
                RiftJson.GetInt(p, "eggFieldInitialCount", 30)
                + RiftJson.GetInt(p, "eggFieldPerPlayerExtra", 10) * (players - 1));
            int spawned = 0;
            for (int i = 0; i < total; i++)
            {
                // Pre-placed eggs are unarmed, with a null view, so no event is sent for them.
                // Their countdown starts in ArmAll.
                FieldEgg f = SpawnOne(boss, null, prefab, p, arena, center, floorY,
                    health, 0f, false);
                if (f != null) spawned++;
            }
            Plugin.Log.LogInfo(string.Format(
                "[Rift] 붕괴 알밭: 인원 {0}명, 알 {1}/{2}개 미리 놓음(카운트다운은 착지 뒤 시작)",
                players, spawned, total));
        }

        /// <summary>
        /// Gives every unarmed, pending egg the same hatch time, now + hatchDelay, and sends event
        /// 40 with the delay. Eggs that are already armed keep their own times.
        /// </summary>
        private static void ArmAll(ZNetView nview, float hatchDelay)
        {
            foreach (FieldEgg f in Field)
            {
                if (f.Armed || f.Done) continue;
                float at = Time.time + hatchDelay;
                if (!f.Armed) f.HatchAt = at;
                f.Armed = true;
                MistSkillCommon.Evt(nview, f.Id, 40, f.Pos, hatchDelay);
            }
        }

        private static FieldEgg SpawnOne(Character boss, ZNetView nview, GameObject prefab, Dictionary<string, object> p,
            ArenaLifecycleComponent arena, Vector3 center, float floorY, float health, float hatchDelay, bool armed = true)
        {
            float arenaR = arena != null ? arena.FloorRadius : 25f;
            // Example: floor radius 25 and margin 3 give 22. Without an arena the radius is 25,
            // and the result is never below 3.
            double maxR = Math.Max(3, arenaR - RiftJson.GetNum(p, "eggFieldWallMargin", 3));
            double centerR = RiftJson.GetNum(p, "eggFieldCenterClear", 8);
            double slotR = RiftJson.GetNum(p, "eggFieldSlotClear", 6);
            EggSpot? pick = null;
            // Up to 8 tries. Each one samples a single point within maxR, outside centerR of the
            // centre, and slotR away from the Avoid spots. The point is rejected when it lies
            // within 3 units (squared distance 9) of a pending egg. Done eggs do not block, so
            // their places can be reused.
            for (int tries = 0; tries < 8 && pick == null; tries++)
            {
                List<EggSpot> cand = MistEggFieldMath.Sample(center.x, center.z, maxR, 1,
                    0, 0, centerR, Avoid, slotR, () => Random.value);
                if (cand.Count == 0) continue;
                bool free = true;
                foreach (FieldEgg e in Field)
                {
                    if (e.Done) continue;
                    double dx = e.Pos.x - cand[0].X;
                    double dz = e.Pos.z - cand[0].Z;
                    if (dx * dx + dz * dz < 9.0) { free = false; break; }
                }
                if (free) pick = cand[0];
            }
            // Null when all 8 tries fail or the spawn fails. Run counts this as a missed spot.
            if (pick == null) { return null; }
            Vector3 pos = new Vector3((float)pick.Value.X, floorY, (float)pick.Value.Z);
            GameObject go = BroodSacSkill.SpawnEgg(prefab, pos, health);
            if (go == null) { return null; }
            // An armed egg hatches hatchDelay after its own spawn and is always a brute. An
            // unarmed egg waits for ArmAll.
            FieldEgg egg = new FieldEgg
            {
                Go = go,
                Pos = pos,
                Id = MistSkillCommon.NextId(),
                HatchAt = armed ? Time.time + hatchDelay : float.MaxValue,
                Armed = armed,
                BruteOnly = armed,
            };
            Field.Add(egg);
            if (armed)
            {
                MistSkillCommon.Evt(nview, egg.Id, 40, pos, hatchDelay);
            }
            return egg;
        }

        /// <summary>
        /// Coroutine for the timed window. Order: check and place, pin the boss at the centre, arm,
        /// spawn and tick until the time is up, then mark done and start HatchWatch. A finally
        /// block releases the boss whichever way it ends.
        /// </summary>
        internal static IEnumerator Run(BossPhaseController owner, Character boss,
            Dictionary<string, object> p, float arenaCheckRadius, double stopAtHp)
        {
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            // Exits before changing any state when the boss has no valid view or CanRun refuses.
            if (nview == null || !nview.IsValid() || !MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
            if (nview.GetZDO().GetInt(KeyDone, 0) == 1) { ClearField(boss); yield break; }
            MistAscentState st = owner.Ascent;
            ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(boss.transform.position);
            // Centre fallback: the ascent centre unless it is zero, then the arena position, then
            // the boss position.
            Vector3 center = st.Center != Vector3.zero ? st.Center
                : (arena != null ? arena.transform.position : boss.transform.position);
            float floorY = MistLevel.BaseY(owner, arena, boss);
            // Places the field here if nothing prepared it beforehand.
            if (!_prepared)
                PlaceField(owner, boss, arena, p, center, floorY, arenaCheckRadius);
            GameObject eggPrefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(EggPrefab) : null;
            if (eggPrefab == null)
            {
                Plugin.Log.LogWarning("[Rift] 4페이즈 알밭 건너뜀: 프리팹 없음 (SeekerEgg)");
                // Resets the flag so a later Run places a fresh field.
                _prepared = false;
                yield break;
            }
            // Lower bounds: at least 5 s for the window, 0.5 s between spawns and 1 s for the
            // countdown. The defaults are 30, 2 and 30.
            float seconds = Mathf.Max(5f, (float)RiftJson.GetNum(p, "eggFieldSeconds", 30));
            float interval = Mathf.Max(0.5f, (float)RiftJson.GetNum(p, "eggSpawnInterval", 2));
            float hatchDelay = Mathf.Max(1f, (float)RiftJson.GetNum(p, "eggHatchDelay", 30));
            float eggHealth = BroodSacSkill.EggHealth(SeekerPrefab,
                RiftJson.GetInt(p, "cycleSummonMonsterLevel", 3));
            // The seeker share is clamped to 0..1, and the attack multiplier can't go below 0.
            float seekerRatio = Mathf.Clamp01((float)RiftJson.GetNum(p, "eggFieldHatchSeekerRatio", 0.5));
            float atkMult = Mathf.Max(0f, (float)RiftJson.GetNum(p, "eggFieldHatchAtkMult", 0.2));
            int level = RiftJson.GetInt(p, "cycleSummonMonsterLevel", 3);
            GameObject seekerPrefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(SeekerPrefab) : null;
            GameObject brutePrefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(BrutePrefab) : null;
            Vector3 guardPos = new Vector3(center.x, floorY + 0.3f, center.z);
            bool completed = false;
            // The finally runs on every exit, including the yield breaks inside the loop. Only
            // when completed is false does it clear the eggs.
            try
            {
                st.Guard.Pin(owner, boss);
                st.Guard.Refresh(boss);
                MistBossGuard.TeleportTo(boss, guardPos);
                MistSkillCommon.Evt(nview, 0, EvtCharge,
                    new Vector3(center.x, floorY, center.z), seconds);
                MistSkillCommon.TauntLong(boss, "rift_taunt_eggfield_start");
                float start = Time.time;
                float nextSpawn = start;
                bool cheerA = false, cheerB = false;
                int spawned = 0, noSpot = 0;
                Hatcher hatch = new Hatcher
                {
                    P = p,
                    CheckRadius = arenaCheckRadius,
                    StopAtHp = stopAtHp,
                    Boss = boss,
                    Nview = nview,
                    Arena = arena,
                    FloorY = floorY,
                    Level = level,
                    SeekerRatio = seekerRatio,
                    AtkMult = atkMult,
                    SeekerPrefab = seekerPrefab,
                    BrutePrefab = brutePrefab,
                };
                // Set before any egg can hatch, so every minion from this field is weakened.
                _weakenOn = true;
                // All pre-placed eggs share one countdown, and the reward fires at the same
                // moment.
                ArmAll(nview, hatchDelay);
                hatch.RewardAt = Time.time + hatchDelay;
                owner.StartCoroutine(RewardAfterCountdown(hatch));
                // Starts from Field.Count, so the logged total includes the pre-placed eggs.
                spawned = Field.Count;
                // Spawns at most one egg per 0.2 s poll. nextSpawn steps from start by the
                // interval, so timing does not drift. Example: 30 s at 2 s spawns at t = 0, 2, …,
                // 28, which is 15 eggs.
                while (Time.time - start < seconds)
                {
                    if (!MistSkillCommon.CanRun(boss, stopAtHp)) yield break;
                    st.Guard.Refresh(boss);
                    float now = Time.time;
                    float t = now - start;
                    if (now >= nextSpawn)
                    {
                        nextSpawn += interval;
                        FieldEgg f = SpawnOne(boss, nview, eggPrefab, p, arena, center, floorY,
                            eggHealth, hatchDelay);
                        if (f != null) spawned++;
                        else noSpot++;
                    }
                    // Taunts at one third and two thirds of the window, for example 9.9 s and 19.8
                    // s for 30 s. The flags make each fire only once.
                    if (!cheerA && t >= seconds * 0.33f)
                    {
                        cheerA = true;
                        MistSkillCommon.TauntLong(boss, "rift_taunt_eggfield_cheer_a");
                    }
                    if (!cheerB && t >= seconds * 0.66f)
                    {
                        cheerB = true;
                        MistSkillCommon.TauntLong(boss, "rift_taunt_eggfield_cheer_b");
                    }
                    // Hatches eggs whose time has come while the window is still running.
                    hatch.Tick(now);
                    yield return Poll;
                }
                Plugin.Log.LogInfo(string.Format(
                    "[Rift] 4페이즈 알 소환 {0}개(자리 못 찾음 {1}), 지금까지 부화: 추적자 {2}, 병사 {3}, 실패 {4}",
                    spawned, noSpot, hatch.Seekers, hatch.Brutes, hatch.Failed));
                // Set only here, so an interrupted window can run again on this boss.
                nview.GetZDO().Set(KeyDone, 1);
                completed = true;
                // Eggs still counting down keep hatching after Run returns. completed keeps the
                // finally block from clearing them.
                owner.StartCoroutine(HatchWatch(hatch, stopAtHp));
            }
            finally
            {
                _prepared = false;
                if (!completed) ClearField(boss);
                st.Guard.Unpin(owner, boss);
                st.Guard.Release(boss);
                // The charge event is ended with duration 0 on both paths: inside the finally on
                // interruption, after it on completion.
                if (!completed && nview != null)
                    MistSkillCommon.Evt(nview, 0, EvtCharge,
                        boss != null ? boss.transform.position : center, 0f);
            }
            if (completed)
                MistSkillCommon.Evt(nview, 0, EvtCharge,
                    boss != null ? boss.transform.position : center, 0f);
        }

        /// <summary>
        /// Polls until no egg is pending. It stops early without a log if CanRun fails, leaving the
        /// remaining eggs in place.
        /// </summary>
        private static IEnumerator HatchWatch(Hatcher h, double stopAtHp)
        {
            while (h.Pending(Time.time))
            {
                if (!MistSkillCommon.CanRun(h.Boss, stopAtHp)) yield break;
                h.Tick(Time.time);
                yield return Poll;
            }
            Plugin.Log.LogInfo(string.Format(
                "[Rift] 4페이즈 알 부화 완료: 추적자 {0}, 병사 {1}, 실패 {2}",
                h.Seekers, h.Brutes, h.Failed));
        }

        /// <summary>
        /// Waits until the shared hatch time, then summons one brute per player in the arena, at
        /// least 1. The Rewarded flag makes this happen at most once per Hatcher.
        /// </summary>
        private static IEnumerator RewardAfterCountdown(Hatcher h)
        {
            while (Time.time < h.RewardAt)
            {
                if (!MistSkillCommon.CanRun(h.Boss, h.StopAtHp)) yield break;
                yield return Poll;
            }
            if (h.Rewarded || h.Boss == null || !MistSkillCommon.CanRun(h.Boss, h.StopAtHp)) yield break;
            h.Rewarded = true;
            int players = Math.Max(1,
                ArenaPlayerCount.Get(h.Boss, MountainSkillCommon.FindArena(h.Boss.transform.position),
                    h.CheckRadius));
            MistSkillCommon.TauntLong(h.Boss, "rift_taunt_eggfield_reward");
            MistMilestoneSummon.SummonMix(h.Boss, h.P, h.CheckRadius, "알밭 카운트 종료 추가 소환",
                new List<MistMilestoneSummon.MixEntry>
                {
                    new MistMilestoneSummon.MixEntry(BrutePrefab, players, 0f),
                }, 1f, 10);
        }

        /// <summary>
        /// Destroys each egg's network object and sends event 41 for every egg, done ones included,
        /// then empties Field. With a null boss the event gets a null view.
        /// </summary>
        internal static void ClearField(Character boss)
        {
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            foreach (FieldEgg f in Field)
            {
                if (f.Go != null) ArenaLifecycleComponent.DestroyNet(f.Go.GetComponent<ZNetView>());
                MistSkillCommon.Evt(nview, f.Id, 41, f.Pos, 1f);
            }
            Field.Clear();
        }

        /// <summary>
        /// Saves the current Rift_AtkMult (1 when unset) under KeyWeakOrig, then scales it.
        /// Example: 1 × 0.2 = 0.2.
        /// </summary>
        private static void Weaken(Character c, float mult)
        {
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return;
            float cur = zdo.GetFloat("Rift_AtkMult", 1f);
            zdo.Set(KeyWeakOrig, cur);
            zdo.Set("Rift_AtkMult", cur * mult);
        }

        /// <summary>
        /// Scans every non-player character except the boss, not only minions from this field. Any
        /// character with a stored value of 0 or more gets it back, after ownership is claimed. The
        /// stored value is then reset to -1, so repeat calls skip it.
        /// </summary>
        internal static void ClearWeaken(Character boss)
        {
            _weakenOn = false;
            List<Character> all = new List<Character>(Character.GetAllCharacters());
            int restored = 0;
            foreach (Character c in all)
            {
                if (c == null || c.IsPlayer() || c == boss) continue;
                ZNetView view = c.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                ZDO zdo = view.GetZDO();
                float backup = zdo != null ? zdo.GetFloat(KeyWeakOrig, -1f) : -1f;
                if (backup < 0f) continue;
                if (!view.IsOwner()) view.ClaimOwnership();
                zdo.Set("Rift_AtkMult", backup);
                zdo.Set(KeyWeakOrig, -1f);
                restored++;
            }
            if (restored > 0) Plugin.Log.LogInfo(string.Format("[Rift] 4페이즈 부화 몬스터 공격력 복구: {0}마리", restored));
        }

        /// <summary>
        /// Context captured by Run and shared by Tick, HatchWatch and RewardAfterCountdown. The
        /// counters feed the log lines.
        /// </summary>
        private sealed class Hatcher
        {
            internal Character Boss;
            internal ZNetView Nview;
            internal ArenaLifecycleComponent Arena;
            internal float FloorY;
            internal float SeekerRatio;
            internal float AtkMult;
            internal int Level;
            internal GameObject SeekerPrefab;
            internal GameObject BrutePrefab;
            internal int Seekers;
            internal int Brutes;
            internal int Failed;
            internal Dictionary<string, object> P;
            internal float CheckRadius;
            internal double StopAtHp;
            internal bool Rewarded;
            internal float RewardAt;

            /// <summary>
            /// True while any egg in the shared Field is neither hatched nor lost.
            /// </summary>
            internal bool Pending(float now)
            {
                foreach (FieldEgg f in Field) { if (!f.Done) return true; }
                return false;
            }

            /// <summary>
            /// For each pending egg: if its object is gone, it is marked done and event 41 is sent.
            /// Once its hatch time arrives, event 42 is sent, the egg object is destroyed, and a
            /// minion is spawned unless the arena is destroyed.
            /// </summary>
            internal void Tick(float now)
            {
                foreach (FieldEgg f in Field)
                {
                    if (f.Done) continue;
                    if (!BroodSacSkill.Alive(f.Go))
                    {
                        f.Done = true;
                        MistSkillCommon.Evt(Nview, f.Id, 41, f.Pos, 0f);
                        continue;
                    }
                    if (now < f.HatchAt) continue;
                    f.Done = true;
                    MistSkillCommon.Evt(Nview, f.Id, 42, f.Pos, 0f);
                    if (f.Go != null) ArenaLifecycleComponent.DestroyNet(f.Go.GetComponent<ZNetView>());
                    if (Arena != null && Arena.IsDestroyed) continue;
                    // BruteOnly eggs always give brutes. The others are seekers when IsSeeker
                    // accepts the random value against SeekerRatio.
                    bool seeker = !f.BruteOnly && MistEggFieldMath.IsSeeker(Random.value, SeekerRatio);
                    Character baby = MistMinionSpawn.Spawn(seeker ? SeekerPrefab : BrutePrefab,
                        Boss, Nview, Arena, Level, f.Pos, false, FloorY);
                    // A failed spawn still leaves the egg done, so it is counted only in Failed.
                    if (baby == null) { Failed++; continue; }
                    if (seeker) Seekers++; else Brutes++;
                    baby.gameObject.AddComponent<MistHatchHunter>().Init(Arena);
                    if (_weakenOn) Weaken(baby, AtkMult);
                }
            }
        }
    }

    /// <summary>
    /// Once per second, on the owning client, keeps a hatched minion's AI locked onto a player.
    /// Ownership changes and sensing state are logged as it goes.
    /// </summary>
    internal sealed class MistHatchHunter : MonoBehaviour
    {
        private const float Interval = 1f;
        private const float LogInterval = 10f;
        /// <summary>
        /// The budget is static and shared by every hunter, so all of them together write at most
        /// 120 log lines.
        /// </summary>
        private const int LogBudgetMax = 120;
        private float _next;
        private float _nextLog;
        private float _radius = 50f;
        /// <summary>
        /// long.MinValue means no owner has been read yet.
        /// </summary>
        private long _lastOwner = long.MinValue;
        private static int _logBudget = LogBudgetMax;
        private MonsterAI _ai;
        private Character _character;
        private ZNetView _view;

        internal void Init(ArenaLifecycleComponent arena)
        {
            // 2.5 times the floor radius: 25 gives 62.5. Before Init the radius is 50.
            _radius = (arena != null ? arena.FloorRadius : 25f) * 2.5f;
        }

        private void Awake()
        {
            _ai = GetComponent<MonsterAI>();
            _character = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
        }

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + Interval;
            if (_ai == null || _character == null || _view == null || !_view.IsValid()
                || _character.IsDead()) return;
            // Ownership changes are logged on every client, before the owner check.
            LogOwnerChange();
            if (!_view.IsOwner()) return;
            LogSensing();
            // When the AI already targets a player, only its sensed timer is reset so the target
            // is kept. Otherwise the closest player within _radius is woken on, alerted and
            // targeted.
            if (_ai.GetTargetCreature() is Player) { _ai.m_timeSinceSensedTargetCreature = 0; return; }
            Player pc = Player.GetClosestPlayer(transform.position, _radius);
            if (pc == null) return;
            _ai.Wakeup();
            _ai.SetAlerted(true);
            _ai.SetTarget(pc);
            _ai.m_timeSinceSensedTargetCreature = 0f;
        }

        private void LogOwnerChange()
        {
            ZDO zdo = _view.GetZDO();
            if (zdo == null) return;
            long owner = zdo.GetOwner();
            // The first read only records the owner, without logging.
            if (_lastOwner == long.MinValue)
            {
                _lastOwner = owner;
                return;
            }
            if (owner == _lastOwner) return;
            if (_logBudget > 0)
            {
                _logBudget--;
                Plugin.Log.LogInfo(string.Format(
                    "[Rift][소유권] {0} 소유자 {1} -> {2} 내세션={3} 영속={4} 표적={5}",
                    Utils.GetPrefabName(gameObject), _lastOwner, owner,
                    ZDOMan.GetSessionID(), zdo.Persistent,
                    _ai.GetTargetCreature() != null ? _ai.GetTargetCreature().name : "없음"));
            }
            _lastOwner = owner;
        }

        private void LogSensing()
        {
            // At most every 10 s while budget remains. It is skipped when the target is a player
            // sensed within the last 5 s.
            if (_logBudget <= 0 || Time.time < _nextLog) return;
            Character target = _ai.GetTargetCreature();
            float since = _ai.m_timeSinceSensedTargetCreature;
            if (target is Player && since <= 5f) return;
            _nextLog = Time.time + LogInterval;
            _logBudget--;
            Player near = Player.GetClosestPlayer(transform.position, 300f);
            // The distance is -1 when no player is within 300 units.
            float dist = near != null ? Vector3.Distance(near.transform.position, transform.position) : -1f;
            bool hear = near != null && _ai.CanHearTarget(near);
            bool see = near != null && _ai.CanSeeTarget(near);
            Plugin.Log.LogInfo(string.Format(
                "[Rift][감지진단] {0} 표적={1} 감지타이머={2:0.0}s 경계={3} "
                + "가까운플레이어거리={4:0.0}m 청각={5} 시야={6} 실내판정={7} y={8:0} "
                + "소유자={9} 내세션={10} 영속={11}",
                Utils.GetPrefabName(gameObject),
                target != null ? target.name : "없음", since, _ai.IsAlerted(),
                dist, hear, see, Character.InInterior(transform), transform.position.y,
                _view.GetZDO()?.GetOwner(), ZDOMan.GetSessionID(), _view.GetZDO()?.Persistent));
        }
    }
}
