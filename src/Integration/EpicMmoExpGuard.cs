/*
 * Applies two groups of Harmony patches to EpicMMO members that are looked up by name through
 * reflection; each group is skipped with a warning if those members are not found. The first group
 * reduces experience from kills inside an active arena. The kill handler's prefix reads the kill
 * package and sets the shared static _scale, AddExp applies that scale while the handler runs, and
 * the finalizer resets it to 1. Group experience is reduced separately, based on the position
 * passed with it. The second group trims or blocks AddExp and AddLevel so the player's level
 * cannot exceed the cap that Altar.LevelCapSync gives.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Rift.Util;

namespace Rift.Integration
{
    /// <summary>
    /// 균열 아레나 안에서 얻는 EpicMMO 경험치를 설정된 비율(기본 25%)로 줄인다.
    /// 킬 처리 직전에 배율을 정하고 처리가 끝나면 곧바로 복원하는 스코프만 추가한다.
    /// </summary>
    internal static class EpicMmoExpGuard
    {
        /// <summary>
        /// Returns silently when either EpicMMO type is absent, and logs a warning without patching
        /// when any of the three method signatures differs. Any other exception is logged and not
        /// rethrown.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            try
            {
                Type monsterDeath = AccessTools.TypeByName("EpicMMOSystem.MonsterDeath_Path");
                Type levelSystem  = AccessTools.TypeByName("EpicMMOSystem.LevelSystem");
                if (monsterDeath == null || levelSystem == null) return;

                MethodInfo deadMonster = AccessTools.Method(monsterDeath, "RPC_DeadMonster", new[] { typeof(long), typeof(ZPackage) });
                MethodInfo groupExp    = AccessTools.Method(monsterDeath, "RPC_AddGroupExp", new[] { typeof(long), typeof(int), typeof(Vector3), typeof(int) });
                MethodInfo addExp      = AccessTools.Method(levelSystem, "AddExp", new[] { typeof(int), typeof(bool) });
                if (deadMonster == null || groupExp == null || addExp == null)
                {
                    Plugin.Log.LogWarning("[Rift] EpicMMO 경험치 메서드 시그니처가 달라 균열 경험치 감소를 건너뜀");
                    return;
                }

                // The prefix and finalizer bracket the kill handler, so AddExp calls made during
                // the kill see _scale and later calls do not, even when the handler throws.
                harmony.Patch(deadMonster, prefix: new HarmonyMethod(typeof(EpicMmoExpGuard), nameof(DeadMonsterPrefix)),
                    finalizer: new HarmonyMethod(typeof(EpicMmoExpGuard), nameof(DeadMonsterFinalizer)));
                harmony.Patch(addExp, prefix: new HarmonyMethod(typeof(EpicMmoExpGuard), nameof(AddExpPrefix)));
                harmony.Patch(groupExp, prefix: new HarmonyMethod(typeof(EpicMmoExpGuard), nameof(GroupExpPrefix)));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Rift] EpicMMO 경험치 감소 패치 실패: " + e.Message); }
        }

        /// <summary>
        /// Falls back to 25 when Global or General is null. For example, 40 gives 0.4, 150 is
        /// clamped to 1 (no reduction) and a negative value is clamped to 0.
        /// </summary>
        private static float Percent()
            => Mathf.Clamp((float)(Plugin.Global?.General?.WaveExpPercent ?? 25) / 100f, 0f, 1f);

        // 킬 패키지 복사본을 읽어 공격자, 해시, [선택적 bool], 시체 위치 순으로 판독한다.
        // 공격자가 플레이어면 감소하지 않고, 시체 위치가 활성 아레나 안이면 배율을 설정한다.
        private static void DeadMonsterPrefix(ZPackage pkg)
        {
            // Resetting first means a kill whose package cannot be read gets no reduction.
            _scale = 1f;
            try
            {
                if (pkg == null) return;
                // Reading a new package built from the bytes leaves the read position of pkg
                // untouched for the original handler.
                ZPackage copy = new ZPackage(pkg.GetArray());
                string attacker = copy.ReadString();
                copy.ReadInt();
                // Kills credited to the attacker name "Player(Clone)" keep their full experience.
                if (attacker == "Player(Clone)") return;
                // At least 13 remaining bytes means there is room for a one-byte bool before the
                // 12-byte vector of three floats. Otherwise the vector comes next.
                if (copy.Size() - copy.GetPos() >= 13) copy.ReadBool();
                Vector3 corpse = copy.ReadVector3();
                if (RiftZone.IsInsideActiveArena(corpse)) _scale = Percent();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Rift] EpicMMO 킬 패키지 판독 실패(이 킬은 경험치 감소 없음): " + e.Message);
            }
        }

        /// <summary>
        /// Returning __exception unchanged lets any exception from the original propagate.
        /// </summary>
        private static Exception DeadMonsterFinalizer(Exception __exception)
        {
            _scale = 1f;
            return __exception; // 원본 예외는 그대로 전파한다
        }

        // 아레나 킬 처리 중에 한해 '현재 배율'로 경험치를 줄인다(최소 1).
        private static void AddExpPrefix(ref int exp)
        {
            // With _scale 0.25, an exp of 7 gives 1.75, which rounds to 2. An exp of 1 gives 0.25,
            // which rounds to 0 and is raised to the minimum of 1.
            if (_scale >= 1f || exp <= 0) return;
            exp = Mathf.Max(1, Mathf.RoundToInt(exp * _scale));
        }

        /// <summary>
        /// Uses the position argument and Percent directly instead of _scale, so it works whether
        /// or not a kill handler is running.
        /// </summary>
        private static void GroupExpPrefix(ref int exp, Vector3 position)
        {
            if (exp <= 0 || !RiftZone.IsInsideActiveArena(position)) return;
            // 그룹 공유 몫도 균열 한정으로 감소
            float s = Percent();
            if (s < 1f) exp = Mathf.Max(1, Mathf.RoundToInt(exp * s));
        }

        private static float _scale = 1f;
    }

    /// <summary>
    /// 균열 레벨 상한을 EpicMMO 경험치 획득 경로에서 강제한다. 상한에 이미 도달했으면
    /// 경험치 지급을 막고, 상한 근처면 상한을 넘지 않을 만큼만 지급한다.
    /// 리플렉션 대상(EpicMMOSystem.LevelSystem.*, singleRate 등)은 EpicMMO 버전에 의존한다.
    /// </summary>
    internal static class EpicMmoLevelCap
    {
        /// <summary>
        /// Set before any lookup, so Patch does its work only on the first call, even if that call
        /// returned early.
        /// </summary>
        private static bool _patched;
        private static bool _warned;

        // EpicMMOSystem.LevelSystem / EpicMMOSystem.EpicMMOSystem 멤버(리플렉션 바인딩 실패 시 해당 기능만 비활성)
        private static MethodInfo _getLevel, _getCurrentExp, _getNeedExp;
        private static FieldInfo _singleRate, _rateExp, _potionGreater, _potionMedium, _potionMinor;
        private static PropertyInfo _entryValue;
        /// <summary>
        /// True only when every multiplier member bound. Otherwise Multiplier returns 1 and only
        /// the cap arithmetic applies.
        /// </summary>
        private static bool _multOk;

        internal static void Patch(Harmony harmony)
        {
            if (_patched) return;
            _patched = true;
            try
            {
                Type ls = AccessTools.TypeByName("EpicMMOSystem.LevelSystem");
                Type em = AccessTools.TypeByName("EpicMMOSystem.EpicMMOSystem");
                if (ls == null) return; // EpicMMO 미설치
                _getLevel = AccessTools.Method(ls, "getLevel", Type.EmptyTypes);
                _getCurrentExp = AccessTools.Method(ls, "getCurrentExp", Type.EmptyTypes);
                _getNeedExp = AccessTools.Method(ls, "getNeedExp", new[] { typeof(int) });
                MethodInfo addExp = AccessTools.Method(ls, "AddExp", new[] { typeof(int), typeof(bool) });
                MethodInfo addLevel = AccessTools.Method(ls, "AddLevel", new[] { typeof(int) });
                if (_getLevel == null || _getCurrentExp == null || _getNeedExp == null || addExp == null || addLevel == null)
                {
                    Plugin.Log.LogWarning("[Rift] EpicMMO 레벨 메서드 시그니처가 달라 레벨 제한(경험치 차단)을 건너뜀");
                    return;
                }
                _singleRate = AccessTools.Field(ls, "singleRate");
                if (em != null)
                {
                    _rateExp = AccessTools.Field(em, "rateExp");
                    _potionGreater = AccessTools.Field(em, "XPforGreaterPotion");
                    _potionMedium = AccessTools.Field(em, "XPforMediumPotion");
                    _potionMinor = AccessTools.Field(em, "XPforMinorPotion");
                }
                // The same Value property is later read both on the rateExp entry and on whichever
                // potion field Multiplier picks.
                _entryValue = _rateExp?.FieldType.GetProperty("Value");
                _multOk = _singleRate != null && _rateExp != null && _potionGreater != null
                          && _potionMedium != null && _potionMinor != null && _entryValue != null;
                if (!_multOk)
                    Plugin.Log.LogWarning("[Rift] EpicMMO 경험치 배율 멤버를 찾지 못해 레벨 제한은 AddLevel 안전망 위주로 동작함");

                // Priority.Last makes these prefixes run after other prefixes on the same methods,
                // such as EpicMmoExpGuard's, so exp arrives already reduced.
                harmony.Patch(addExp, prefix: new HarmonyMethod(typeof(EpicMmoLevelCap), nameof(AddExpPrefix)) { priority = Priority.Last });
                harmony.Patch(addLevel, prefix: new HarmonyMethod(typeof(EpicMmoLevelCap), nameof(AddLevelPrefix)) { priority = Priority.Last });
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Rift] EpicMMO 레벨 제한 패치 실패: " + e.Message); }
        }

        // LevelSystem.AddExp 전처리. 원본이 배율을 곱하기 직전의 '기본 경험치'를 제한한다.
        private static bool AddExpPrefix(object __instance, ref int exp, bool noxpMulti)
        {
            try
            {
                // Returning true runs the original AddExp unchanged.
                if (exp < 1 || Player.m_localPlayer == null || !Altar.LevelCapSync.Enabled) return true;

                int level = (int)_getLevel.Invoke(__instance, null);
                int cap = Altar.LevelCapSync.CurrentCap(level);
                if (cap <= 0) return true; // 균열 제한 없음

                // 상한까지 필요한 경험치 = (cap-level)단계 구간 합 - 현재 경험치 - 1
                long needed = -1;
                // Above the cap, needed stays -1, which leads to the block below.
                if (level <= cap)
                {
                    long sum = 0;
                    // Example: level 10, cap 11, getNeedExp(0)=100 and getNeedExp(1)=150 give sum
                    // 250. With current exp 40, needed = 250 - 40 - 1 = 209.
                    for (int i = 0; i <= cap - level; i++) sum += (long)_getNeedExp.Invoke(__instance, new object[] { i });
                    needed = sum - (long)_getCurrentExp.Invoke(__instance, null) - 1;
                }

                if (needed >= 0)
                {
                    double factor = Multiplier(__instance, noxpMulti);
                    if (factor <= 0) return true;
                    // Converts the remaining room into base exp before the original multiplies it.
                    // With needed 209 and factor 2, screened is 104: an exp of 300 becomes 104,
                    // and an exp of 50 passes unchanged.
                    long screened = (long)Math.Floor(needed / factor);
                    if (screened >= exp) return true; // 상한 근처가 아님
                    if (screened >= 1)
                    {
                        exp = (int)screened;
                        LevelCapNotice.Blocked(cap, Altar.LevelCapSync.CurrentGateTierId(level), level);
                        return true; // 상한을 넘지 않는 만큼만 정상 정산
                    }
                }
                // Reached when the level is above the cap, when needed is 0, or when screened
                // rounds below 1. Returning false skips the original, so no experience is granted.
                LevelCapNotice.Blocked(cap, Altar.LevelCapSync.CurrentGateTierId(level), level);
                return false; // 이미 상한 → 경험치 지급 차단
            }
            catch (Exception e) { WarnOnce("[Rift] EpicMMO 레벨 제한 계산 실패(이번 경험치는 제한 없음): " + e.Message); return true; }
        }

        // 포션/스크롤 레벨업(LevelSystem.AddLevel) 안전망: 상한까지만 레벨업시킨다.
        private static bool AddLevelPrefix(object __instance, ref int count)
        {
            try
            {
                if (count <= 0 || Player.m_localPlayer == null || !Altar.LevelCapSync.Enabled) return true;
                int level = (int)_getLevel.Invoke(__instance, null);
                int cap = Altar.LevelCapSync.CurrentCap(level);
                if (cap <= 0) return true;
                // Example: level 8, cap 10, count 5 gives count 2. Level 10 with count 1 gives
                // count 0, and the original is skipped.
                if (level + count <= cap) return true; // 상한 도달 전
                count = cap - level;
                return count > 0; // count가 0 이하이면 원본을 건너뛴다
            }
            catch (Exception e) { WarnOnce("[Rift] EpicMMO 레벨 제한 안전망 실패: " + e.Message); return true; }
        }

        // 원본 증폭식의 주요 항(noxpMulti ? 1 : rateExp.Value + singleRate) × 경험치 포션 항.
        // 그 밖의 보조 항은 생략하므로 남는 차이는 AddLevel 안전망이 막는다.
        private static double Multiplier(object levelSystem, bool noxpMulti)
        {
            // Potions are checked Greater, then Medium, then Minor, and only the first active one
            // counts. Example: rateExp 1.5 plus singleRate 0.5 gives 2, and a potion value of 1.5
            // makes 3. With noxpMulti, only the potion factor remains.
            if (!_multOk) return 1;
            double mult = 1;
            if (!noxpMulti)
                mult = Convert.ToDouble(_entryValue.GetValue(_rateExp.GetValue(null), null))
                       + Convert.ToDouble(_singleRate.GetValue(levelSystem));
            SEMan seman = Player.m_localPlayer.m_seman;
            FieldInfo potion = seman.HaveStatusEffect("Potion_MMO_Greater".GetStableHashCode()) ? _potionGreater
                : seman.HaveStatusEffect("Potion_MMO_Medium".GetStableHashCode()) ? _potionMedium
                : seman.HaveStatusEffect("Potion_MMO_Minor".GetStableHashCode()) ? _potionMinor : null;
            if (potion != null) mult *= Convert.ToDouble(_entryValue.GetValue(potion.GetValue(null), null));
            return mult;
        }

        /// <summary>
        /// A single flag is shared by both prefixes, so only the first failure from either one is
        /// logged.
        /// </summary>
        private static void WarnOnce(string msg) { if (!_warned) { _warned = true; Plugin.Log.LogWarning(msg); } }
    }
}
