/*
 * Routes boss phase events for the mist ascent maze to one shared AscentDriver, and rebuilds that
 * driver's state from the boss's ZDO whenever a new one is created. Event picks an action by type
 * code: 99 tears the view down, 91 starts it and returns the driver's GameObject, and the other
 * codes forward to the driver or to MistCollapseVFX. A single static field holds the driver, so a
 * request from a different owner shuts the old driver down before a new one is made. AttachLate
 * polls for the network view and arena, then creates a driver only if the stored state marks an
 * ascent in progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Rift.Arena;
using Rift.Boss;
using Rift.Boss.Skills;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>안개 미로 상승: 미로 뷰 오케스트레이션(이벤트 90~99, 35~38).
    /// 실제 이펙트는 드라이버(AscentDriver)가 맡는다 — 여기선 드라이버 확보·이벤트 전달·ZDO 복원만 한다.</summary>
    internal static class MistAscentVFX
    {
        /// <summary>
        /// One driver is shared by all bosses, and its Owner decides which boss it currently
        /// serves.
        /// </summary>
        private static AscentDriver _driver;
        internal static AscentDriver Current => _driver;

        /// <summary>ZDO "Rift_AscentPoison"(시작ms:from:to:speed, ×100)에서 현재 독 고도 [m]·목표 고도·속도를 계산.</summary>
        internal static bool HostPoisonLevelNow(ZDO zdo, out float level, out float to, out float speed)
        {
            // All outputs are zeroed first, so every false return leaves them at 0.
            level = to = speed = 0f;
            if (zdo == null) return false;
            // The value holds four colon-separated integers, with heights and speed in hundredths.
            // A missing key splits into one element and fails the length check.
            string[] p = zdo.GetString("Rift_AscentPoison", "").Split(':');
            long startMs; int fromCm, toCm, speedCm;
            if (!(p.Length == 4
                && long.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out startMs)
                && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out fromCm)
                && int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out toCm)
                && int.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out speedCm)))
                return false;
            // Elapsed time is clamped at zero, so a start time later than the local clock yields
            // the starting level.
            float elapsed = Mathf.Max(0f, (PlainsSkillCommon.NowMs() - startMs) / 1000f);
            // For example, from=500, to=1500, speed=50 and 4 s elapsed give 5 + 0.5×4 = 7 m,
            // capped at 15 m. When to is below from, the level falls instead and stops at to.
            level = toCm >= fromCm
                ? Mathf.Min(toCm / 100f, fromCm / 100f + speedCm / 100f * elapsed)
                : Mathf.Max(toCm / 100f, fromCm / 100f - speedCm / 100f * elapsed);
            to = toCm / 100f;
            speed = speedCm / 100f;
            return true;
        }

        internal static bool NearLocal(Vector3 pos, float range) => PlainsVFX.NearLocal(pos, range);

        /// <summary>보스 이벤트를 미로 뷰 드라이버로 전달. 99는 정리, 91은 드라이버 오브젝트를 돌려준다.</summary>
        internal static GameObject Event(BossPhaseController owner, int id, int type, Vector3 pos, float f)
        {
            if (owner == null) return null;
            if (type == 99)
            {
                // The driver is cleared only if it belongs to this owner, and f above 0.5 is
                // passed as the flag. The owner's MazeTraps are cleared in every case.
                if (_driver != null && _driver.Owner == owner) _driver.Clear(f > 0.5f);
                owner.MazeTraps.Clear();
                return null;
            }

            // Every other code first makes sure a driver exists, which may create one and restore
            // it from the ZDO.
            AscentDriver d = GetDriver(owner, pos);
            switch (type)
            {
                case 91:
                    d.OnStart(f);
                    return d.gameObject;
                case 90:
                    d.AddPiece(id, pos, f);
                    return null;
                case 92:
                    // id carries the level in hundredths, so 1250 becomes 12.5.
                    d.OnPoison(id / 100f, f);
                    return null;
                case 93:
                    d.OnFog(id, f, pos);
                    return null;
                case 94:
                    d.OnProgress(id, Mathf.RoundToInt(f));
                    return null;
                case 95:
                    d.OnBanner(id);
                    return null;
                case 96:
                    d.SinkKind(id, f);
                    return null;
                case 97:  // id = row*100+col
                    // For example, 1207 splits into row 12 and cell 7. Elapsed is 0 here, while
                    // the restore path passes the time since the deck started.
                    d.BuildDeck(id / 100, id % 100, f, 0f);
                    return null;
                case 98:
                    d.LowerLedge(f);
                    return null;
                case 35: MistCollapseVFX.Warn(d, pos, f);      return null;
                case 36: MistCollapseVFX.Fall(d, f);           return null;
                case 37: MistCollapseVFX.Feather(d, f);        return null;
                case 38: MistCollapseVFX.Land(d, pos, f);      return null;
            }
            // An unknown code still creates the driver but does nothing else.
            return null;
        }

        /// <summary>이 보스의 드라이버를 돌려주고, 없으면 새로 만들어 ZDO 상태를 복원한다.</summary>
        internal static AscentDriver GetDriver(BossPhaseController owner, Vector3 centerWithY0)
        {
            if (_driver != null && _driver.Owner == owner) return _driver;
            bool hadPrevious = _driver != null;
            // Switching owners discards the previous boss's view entirely.
            if (_driver != null) _driver.Shutdown();
            _driver = new GameObject("Rift_MistAscent").AddComponent<AscentDriver>();
            _driver.Init(owner, centerWithY0);
            Plugin.Log.LogInfo($"[Rift] 미로 뷰: 새 드라이버 id={_driver.GetInstanceID()} center={_driver.Center} 이전드라이버={hadPrevious}");
            ZDO z = OwnerZdo(owner);
            // States 1 to 3 mean an ascent in progress and get a full restore. State 0, 4 or above
            // only brings back the maze layout.
            int state = z != null ? z.GetInt("Rift_AscentState", 0) : 0;
            if (state > 0 && state < 4) RestoreFromZdo(_driver, owner, z);
            else
            {
                // 진행 중이 아니면 미로만 복원.
                string maze = z != null ? z.GetString("Rift_AscentMaze", "") : "";
                if (maze.Length > 0) _driver.SetMaze(maze, false);
            }
            return _driver;
        }

        internal static ZDO OwnerZdo(BossPhaseController owner)
        {
            ZNetView nview = owner != null ? owner.GetComponent<ZNetView>() : null;
            // Returns null when the owner has no ZNetView or it is not valid.
            return nview != null && nview.IsValid() ? nview.GetZDO() : null;
        }

        /// <summary>보스 이름에 따른 이펙트 파라미터 ID.</summary>
        internal static string ParamsIdFor(BossPhaseController owner) => owner != null && owner.gameObject.name.StartsWith("Rift_Fader") ? "ash_ascend_1" : "mist_ascent";

        /// <summary>이 보스 소유의 드라이버, 없으면 null.</summary>
        internal static AscentDriver DriverFor(BossPhaseController owner) => _driver != null && _driver.Owner == owner ? _driver : null;
        internal static void ClearFor(BossPhaseController owner)
        {
            // Also shuts down a driver whose Owner compares equal to null.
            if (_driver != null && (_driver.Owner == owner || _driver.Owner == null)) _driver.Shutdown();
        }

        /// <summary>ZNetView·아레나가 준비되면 진행 중인 상승 상태를 복원한다.</summary>
        internal static void AttachLate(BossPhaseController owner) => owner.StartCoroutine(RestoreRoutine(owner));

        private static IEnumerator RestoreRoutine(BossPhaseController owner)
        {
            var nview = owner != null ? owner.GetComponent<ZNetView>() : null;
            ArenaLifecycleComponent arena = null;
            // Checks every 0.5 s, up to 24 times over 12 s, and stops early once the view, its ZDO
            // and the arena are all ready, or if the owner is destroyed.
            for (float t = 0f; t < 12f && owner != null; t += 0.5f)
            {
                arena = MountainSkillCommon.FindArena(owner.transform.position);
                if (nview != null && nview.IsValid() && nview.GetZDO() != null && arena != null) break;
                yield return new WaitForSeconds(0.5f);
            }
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (owner == null || zdo == null || arena == null) yield break;
            int state = zdo.GetInt("Rift_AscentState", 0);
            if (state <= 0 || state >= 4) yield break;
            // Nothing is done if a driver for this owner already exists, for example one created
            // by an earlier Event.
            if (_driver != null && _driver.Owner == owner) yield break;
            // When no height was stored, the arena's own height is used.
            float y0 = zdo.GetFloat("Rift_AscentY0", arena.transform.position.y);
            GetDriver(owner, new Vector3(arena.transform.position.x, y0, arena.transform.position.z));
        }

        /// <summary>ZDO에 저장된 미로·리프트·함정·레이아웃·독·바닥·덱 상태를 드라이버에 복원한다.</summary>
        private static void RestoreFromZdo(AscentDriver d, BossPhaseController owner, ZDO zdo)
        {
            int state = zdo.GetInt("Rift_AscentState", 0);
            string maze = zdo.GetString("Rift_AscentMaze", "");
            // The maze is set before the traps, because traps are applied only when a maze string
            // exists.
            if (maze.Length > 0) d.SetMaze(maze, false);
            if (AshLiftMath.TryParse(zdo.GetString("Rift_AscentLift", ""), out long liftStartMs, out float liftS, out float liftH, out float liftR)) d.SetLift(liftStartMs, liftS, liftH, liftR);
            string traps = zdo.GetString("Rift_AscentMazeTraps", "");
            if (maze.Length > 0 && traps.Length > 0) owner.OnMazeTraps(traps, false);
            d.Restore(MistAscentLayout.Deserialize(zdo.GetString("Rift_AscentLayout", "")));
            if (HostPoisonLevelNow(zdo, out float poisonHere, out float poisonTo, out float poisonSpeed)) d.RestorePoison(poisonHere, poisonTo, poisonSpeed);
            // Only state 1 shows the lava floor.
            if (state == 1) d.ShowLavaFloor();
            string[] deck = zdo.GetString("Rift_AscentDeck", "").Split(':');
            long t0; int row, cell;
            // The deck value is startMs:row:cell, and the deck is rebuilt with the time elapsed
            // since startMs so it resumes partway through.
            if (deck.Length == 3 && long.TryParse(deck[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out t0)
                && int.TryParse(deck[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out row)
                && int.TryParse(deck[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out cell))
                d.BuildDeck(row, cell, 3f, Mathf.Max(0f, (PlainsSkillCommon.NowMs() - t0) / 1000f));
        }
    }
}
