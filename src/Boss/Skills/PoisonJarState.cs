/*
 * Holds the shared, mutable state of the poison jar ritual: stage, giant jar, fill counts, each
 * player's head jar, bomb groups, loss times and purple pools. The skill coroutines read and
 * change it in place. Static helpers send the three ritual RPCs to everybody, provided the network
 * view is valid, and show taunts. Clear resets the per-ritual data but keeps CycleNo and the id
 * counter.
 */
using System.Collections.Generic;
using Rift.Util;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // 독 항아리 의식 상태.
    internal sealed class PoisonJarState
    {
        internal Stage Current = Stage.Idle;
        internal bool HasGiantJar;
        internal Vector3 GiantJarPos;
        /// <summary>
        /// Radius around the giant jar; it is only raised during a ritual and reset by Clear.
        /// </summary>
        internal float NoPoolRadius;
        /// <summary>
        /// Filled counts pours into the giant jar; the filling stage ends when it reaches Required.
        /// </summary>
        internal int Filled;
        internal int Required;
        /// <summary>
        /// Id of the current giant jar, taken from NextId; it tags the giant jar and fill events.
        /// </summary>
        internal int JarId;

        internal int CycleNo;
        internal enum Stage { Idle, Filling, Charged, Launch, Stunned, Rest }

        // 의식 이벤트 종류(Rift_JarEvt)
        internal static class Ev
        {
            internal const int ShieldOn = 1;
            internal const int GiantJar = 2;
            internal const int FilledChanged = 3;
            internal const int Stun = 11;
            internal const int StunEnd = 12;
            internal const int RemovePurple = 15;
            internal const int Toast = 16;
        }

        // 유저 항아리 상태 이벤트(Rift_JarPlayer)
        internal static class PS
        {
            internal const int Lost = 0;
            /// <summary>
            /// Lost and Removed send the same value, 0.
            /// </summary>
            internal const int Removed = 0;
            internal const int Installed = 1;
            internal const int Filling = 2;
            internal const int Emptying = 3;
            internal const int Full = 4;
            internal const int Poured = 5;
        }

        private int _nextId;

        /// <summary>
        /// True only while filling, not during the charged or launch stages.
        /// </summary>
        internal bool Active => Current == Stage.Filling;

        // 실드 기대 구간
        internal bool ShieldExpected => Current == Stage.Filling || Current == Stage.Charged ||
                                        Current == Stage.Launch;

        /// <summary>
        /// Pre-increment, so the first id is 1.
        /// </summary>
        internal int NextId() => ++_nextId;

        // 유저가 든 항아리
        internal sealed class HeadJar
        {
            internal JarStage State;
            /// <summary>
            /// Both deadlines are Time.time values.
            /// </summary>
            internal float Deadline;    // 제한 시각
            internal float Progress;    // 0..1
            /// <summary>
            /// 0 when bombs are off.
            /// </summary>
            internal int GroupId;
            internal bool Inside;
        }

        // 폭탄 그룹
        internal sealed class BombGroup
        {
            internal int Id;
            internal long Origin; // 처음 보유자
            internal float Deadline;
            /// <summary>
            /// Origin stays listed here until it leaves; a group with no holders is dropped by the
            /// skill.
            /// </summary>
            internal readonly HashSet<long> Holders = new HashSet<long>();
        }

        internal sealed class PurplePool
        {
            internal Vector3 Center;
            internal float Radius;
            internal float ActiveFrom;  // 이 시각부터 거리 판정 시작
            internal float ActiveUntil; // 이 시각에 소멸
        }

        internal enum JarStage { Empty, Filling, Full }

        internal readonly Dictionary<long, HeadJar> Jars = new Dictionary<long, HeadJar>();
        internal readonly Dictionary<int, BombGroup> Bombs = new Dictionary<int, BombGroup>();
        internal readonly Dictionary<long, float> LastLostAt = new Dictionary<long, float>();
        internal readonly List<PurplePool> PurplePools = new List<PurplePool>();

        internal void AddPurplePool(Vector3 c, float r, float from, float until)
        {
            PurplePools.Add(new PurplePool { Center = c, Radius = r, ActiveFrom = from, ActiveUntil = until });
        }

        // 활성 보라 풀 안인지 판정하고, 만료된 풀은 지운다.
        internal bool InActivePurple(Vector3 pos, float now)
        {
            bool found = false;
            for (int i = PurplePools.Count - 1; i >= 0; i--)
            {
                PurplePool pool = PurplePools[i];
                if (now >= pool.ActiveUntil) { PurplePools.RemoveAt(i); continue; }
                if (!found && now >= pool.ActiveFrom && SwampSkillCommon.Horizontal(pos, pool.Center) <= pool.Radius) found = true;
            }
            return found;
        }

        /// <summary>
        /// CycleNo, JarId and the id counter are left alone, so later ids do not repeat earlier
        /// ones.
        /// </summary>
        internal void Clear()
        {
            Current = Stage.Idle;
            HasGiantJar = false;
            NoPoolRadius = 0;
            Filled = Required = 0;
            Jars.Clear();
            Bombs.Clear();
            LastLostAt.Clear();
            PurplePools.Clear();
        }

        /// <summary>
        /// When the view is null or invalid the event is dropped without error; PlayerEvt and
        /// BombEvt follow the same rule.
        /// </summary>
        internal static void Evt(ZNetView nview, int id, int type, Vector3 pos, float f)
        {
            if (nview != null && nview.IsValid())
                nview.InvokeRPC(ZNetView.Everybody, "Rift_JarEvt", id, type, pos, f);
        }

        internal static void PlayerEvt(ZNetView nview, long playerId, int state, float f)
        {
            if (nview != null && nview.IsValid())
                nview.InvokeRPC(ZNetView.Everybody, "Rift_JarPlayer", playerId, state, f);
        }

        internal static void BombEvt(ZNetView nview, long playerId, int groupId, float secondsLeft)
        {
            if (nview != null && nview.IsValid())
                nview.InvokeRPC(ZNetView.Everybody, "Rift_JarBomb", playerId, groupId, secondsLeft);
        }

        /// <summary>
        /// The text is shown locally on the owning peer only, five units above the boss; no RPC is
        /// sent.
        /// </summary>
        internal static void Taunt(Character boss, string key)
        {
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            if (nview != null && nview.IsOwner())
                DamageText.instance?.ShowText(DamageText.TextType.Bonus,
                    boss.transform.position + Vector3.up * 5f, RiftSwampTexts.Get(key), false);
        }
    }
}
