/*
 * Runs the charged and launch stage of the poison jar mechanic as a coroutine. It clears the
 * carried jars and bombs, lays a ring of plates around the giant jar sized to the current player
 * count, and waits until every counted player holds a distinct plate for the hold time. The plate
 * layout and the player-to-plate matching are pure helpers, while BuildPlates also widens the
 * shared no-pool radius in state. On success, Launch waits out the flight, clears the boss guard
 * values, starts the stun and reports true; after the last failed attempt, Filled is cut, the
 * stage returns to Filling and false is reported.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Boss.Skills
{
    // ---------------------------------------------------------------
    // 독 항아리 발판 투석 단계.
    // ---------------------------------------------------------------
    internal static class PoisonJarLaunch
    {
        // 보스 방어 상태를 ZDO에 싣는 키. 내부 상태 전송 전용이다.
        internal const string GuardMultKey = "Rift_GuardMult";
        internal const string GuardHpFloorKey = "Rift_GuardHpFloor";

        internal static float RingRadius(int count, float baseRadius)
        {
            // The ring's circumference allows at least 1.4 per plate: 4 plates need about 0.89, so
            // the base 5.3 wins, while 30 plates need 42/2π ≈ 6.68.
            return Mathf.Max(baseRadius, (count * 1.4f) / (2f * Mathf.PI));
        }

        // 순수 함수: 중심 둘레에 놓이는 count개 발판의 월드 위치.
        internal static List<Vector3> PlatePositions(Vector3 center, int count, float startDeg, float ringR)
        {
            List<Vector3> result = new List<Vector3>(count);
            for (int i = 0; i < count; i++)
            {
                // Plates are evenly spaced from startDeg, e.g. count 4 at 10° gives 10°, 100°,
                // 190° and 280°; with count 0 the loop never runs.
                float rad = (startDeg + i * 360f / Mathf.Max(1, count)) * Mathf.Deg2Rad;
                result.Add(center + new Vector3(Mathf.Cos(rad) * ringR, 0f, Mathf.Sin(rad) * ringR));
            }
            return result;
        }

        // 순수 함수: radius 안의 플레이어·발판 쌍을 가까운 순으로 하나씩 잇는다. mask는 점유된 발판 비트다.
        internal static int AssignPlates(List<Player> players, List<Vector3> plates, float radius, out int mask)
        {
            List<KeyValuePair<float, long>> pairs = new List<KeyValuePair<float, long>>();
            // Plates past index 30 are never considered, so every plate index fits a bit of the
            // int mask.
            for (int i = 0; i < players.Count; i++)
                for (int j = 0; j < plates.Count && j < 31; j++)
                {
                    float dist = SwampSkillCommon.Horizontal(players[i].transform.position, plates[j]);
                    // The pair value packs the player index above 8 bits and the plate index in
                    // the low 8 bits.
                    if (dist <= radius) pairs.Add(new KeyValuePair<float, long>(dist, ((long)i << 8) | j));
                }
            // Sorting by distance makes the matching greedy: the closest pairs claim first.
            pairs.Sort((a, b) => a.Key.CompareTo(b.Key));

            HashSet<int> usedPlayers = new HashSet<int>();
            mask = 0;
            int assigned = 0;
            foreach (KeyValuePair<float, long> pair in pairs)
            {
                int playerIdx = (int)(pair.Value >> 8);
                int plateIdx = (int)(pair.Value & 0xff);
                // Each player and each plate is taken at most once. Example: A is 0.3 from plate
                // 0, and B is 0.5 from plate 0 and 0.7 from plate 1; A gets 0, B gets 1, the mask
                // is 3 and the method returns 2.
                if (usedPlayers.Contains(playerIdx) || (mask & (1 << plateIdx)) != 0) continue;
                usedPlayers.Add(playerIdx);
                mask |= 1 << plateIdx;
                assigned++;
            }
            return assigned;
        }

        // 소유자일 때만 ZDO에 방어 배율과 HP 하한을 쓴다.
        internal static void SetGuard(JarCtx c, float mult, float hpFloor)
        {
            // Without a valid, owned view nothing is written.
            ZDO z = c.NView != null && c.NView.IsValid() && c.NView.IsOwner() ? c.NView.GetZDO() : null;
            if (z == null) return;
            z.Set(GuardMultKey, mult);
            z.Set(GuardHpFloorKey, hpFloor);
        }

        // (a) Charged 단계
        internal static IEnumerator ChargedStage(JarCtx c, Action<bool> result)
        {
            PoisonJarState s = c.S;
            s.Current = PoisonJarState.Stage.Charged;

            Vector3 giantPos = s.GiantJarPos;
            float seqStart = Time.time;
            PoisonJarState.Evt(c.NView, s.JarId, 4, giantPos, 0f);
            // The loop walks a copy because Jars is cleared right after, and each holder's
            // LastLostAt is stamped with the same sequence start time.
            foreach (KeyValuePair<long, PoisonJarState.HeadJar> kv in new List<KeyValuePair<long, PoisonJarState.HeadJar>>(s.Jars))
            {
                PoisonJarState.PlayerEvt(c.NView, kv.Key, 0, 1f);
                s.LastLostAt[kv.Key] = seqStart;
            }
            s.Jars.Clear();
            foreach (int slot in new List<int>(s.Bombs.Keys)) PoisonJarBomb.Defuse(c, slot);

            float plateRingR = c.Num("plateRingRadius", 5.3);
            float plateR = c.Num("plateRadius", 0.6);
            float launchWindow = c.Num("launchCountdownSeconds", 10);
            float hold = c.Num("holdSeconds", 0.5);
            // At least one attempt always runs.
            int attempts = Mathf.Max(1, c.Int("launchAttempts", 2));
            float startDeg = UnityEngine.Random.value * 360f;

            // 인원이 바뀌면 그때마다 발판을 새로 짓는다.
            int n = Mathf.Max(1, c.Players().Count);
            // n is at least 1, so plates exist even when no players are found.
            List<Vector3> plates = BuildPlates(c, giantPos, n, startDeg, plateRingR);
            PoisonJarState.Evt(c.NView, n, 5, giantPos, startDeg);

            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                PoisonJarState.Evt(c.NView, attempt, 7, giantPos, launchWindow);

                float keep = launchWindow;
                float held = 0f;
                int lastCount = 0;
                // Masks are never negative, so -1 forces the first plate event.
                int lastMask = -1;
                bool empty = false;
                while (keep > 0f)
                {
                    yield return new WaitForSeconds(0.1f);
                    // When the context can no longer run, the stage reports false and stops.
                    if (!c.CanRun) { result(false); yield break; }

                    List<Player> onPlates = c.Players();
                    // 비면 윈도를 멈추고 홀드도 끊는다.
                    if (onPlates.Count == 0)
                    {
                        // The countdown does not tick while empty, so the window pauses for as
                        // long as nobody is present.
                        empty = true;
                        held = 0f;
                        continue;
                    }
                    // 다시 사람이 들어오면 카운트다운을 처음부터 다시 건다.
                    if (empty)
                    {
                        // The full window is restarted and announced again once players return.
                        empty = false;
                        keep = launchWindow;
                        PoisonJarState.Evt(c.NView, attempt, 7, giantPos, launchWindow);
                    }
                    keep -= 0.1f;

                    // 인원이 바뀌면 그 수로 발판을 다시 짓고 홀드 기준도 바꾼다.
                    if (onPlates.Count != n)
                    {
                        n = onPlates.Count;
                        plates = BuildPlates(c, giantPos, n, startDeg, plateRingR);
                        PoisonJarState.Evt(c.NView, n, 5, giantPos, startDeg);
                        lastCount = 0;
                        lastMask = -1;
                    }

                    int mask;
                    // The match radius is the plate radius plus 0.2, which is 0.8 by default.
                    int pressed = AssignPlates(onPlates, plates, plateR + 0.2f, out mask);
                    if (mask != lastMask || pressed != lastCount)
                    {
                        lastMask = mask;
                        lastCount = pressed;
                        PoisonJarState.Evt(c.NView, mask, 6, giantPos, pressed);
                        Plugin.Log.LogInfo($"[Rift] 독 항아리: 발판 mask={mask}, n={n}, pressed={pressed}");
                    }

                    // Hold time grows only on ticks where every player is matched; any miss resets
                    // it, so the default 0.5 needs about five straight ticks.
                    held = pressed == n ? held + 0.1f : 0f;
                    if (held >= hold)
                    {
                        // Launch itself calls result, so this stage only stops after it.
                        yield return Launch(c, result);
                        yield break;
                    }
                }

                // A non-final failure leaves Filled alone, and the next attempt starts with a
                // fresh window.
                if (attempt < attempts) PoisonJarState.Evt(c.NView, 0, 10, giantPos, s.Filled);
                else
                {
                    // 마지막 시도 실패만 점유량을 spillKeepRatio 비율로 줄인다.
                    s.Filled = Mathf.FloorToInt(s.Filled * c.Num("spillKeepRatio", 0.5));
                    // For example, with Filled 7 and ratio 0.5, floor(3.5) leaves 3.
                    PoisonJarState.Evt(c.NView, 1, 10, giantPos, s.Filled);
                    // Filled and Required share one float, e.g. 3 of 10 is sent as 3010.
                    PoisonJarState.Evt(c.NView, s.JarId, 3, giantPos, s.Filled * 1000f + s.Required);
                    Plugin.Log.LogInfo($"[Rift] 독 항아리: 발판 최종 실패 -> filled={s.Filled}/{s.Required}");
                    s.Current = PoisonJarState.Stage.Filling;
                    result(false);
                    yield break;
                }
            }
        }

        private static List<Vector3> BuildPlates(JarCtx c, Vector3 giant, int count, float startDeg, float ringBase)
        {
            float ringR = RingRadius(count, ringBase);
            // NoPoolRadius only ever grows; it covers the ring, the plate radius and 0.3 more, the
            // same sum GiantJar uses for plateOuter.
            c.S.NoPoolRadius = Mathf.Max(c.S.NoPoolRadius, ringR + c.Num("plateRadius", 0.6) + 0.3f);
            return PlatePositions(giant, count, startDeg, ringR);
        }

        // (a) 투석: 비행 시간 뒤 보스에 맞고 스턴을 건다.
        private static IEnumerator Launch(JarCtx c, Action<bool> result)
        {
            PoisonJarState s = c.S;
            s.Current = PoisonJarState.Stage.Launch;
            float flight = c.Num("flightSeconds", 1.5);
            // The projectile starts 2.6 above the giant jar's position.
            Vector3 mouth = s.GiantJarPos + Vector3.up * 2.6f;

            PoisonJarState.Evt(c.NView, s.JarId, 8, mouth, flight);
            Plugin.Log.LogInfo("[Rift] 독 항아리: 발사");

            yield return new WaitForSeconds(flight);

            // If the boss is gone or dead after the flight, the guard stays set and false is
            // reported.
            if (c.Boss == null || c.Boss.IsDead()) { result(false); yield break; }

            // 맞는 순간 방어 배율과 HP 하한을 푼다.
            PoisonJarLaunch.SetGuard(c, 1f, 0f);                       // hpFloor=0, mult=1 (수령 시점)

            PoisonJarState.Evt(c.NView, s.JarId, 9, c.Boss.transform.position, 0f);

            s.Current = PoisonJarState.Stage.Stunned;
            // The stun runs as its own coroutine on Owner, and result(true) does not wait for it
            // to end.
            c.Owner.StartCoroutine(PoisonJarStun.Run(c.Owner, c.Boss, c.Num("stunSeconds", 30)));
            result(true);
        }
    }
}
