/*
 * Caps captain experience from another mod's level system at the current level cap. Patch finds
 * that mod's level system, experience table and config by type name through reflection and caches
 * their members in static fields. Only if every member resolves does it add AddExpPrefix as a
 * prefix on AddExp(int). The prefix turns the cap into an experience budget, then trims the
 * incoming gain to fit or cancels it and shows a notice. Whenever a check fails or throws, the
 * gain goes through unchanged.
 */
using HarmonyLib;

namespace Rift.Integration
{
    internal static class CaptainLevelCap
    {
        /// <summary>
        /// Set before the lookups, so Patch runs its lookups and patching at most once, even when
        /// they fail.
        /// </summary>
        private static bool _patched;
        private static bool _warned;
        private static System.Reflection.PropertyInfo _level;
        private static System.Reflection.PropertyInfo _currentExp;
        private static System.Reflection.PropertyInfo _initialized;
        private static System.Reflection.PropertyInfo _rate;
        private static System.Reflection.PropertyInfo _enableValue;
        private static System.Reflection.FieldInfo _enable;
        private static System.Reflection.MethodInfo _expForLevel;

        internal static void Patch(Harmony harmony)
        {
            if (_patched)
                return;
            _patched = true;
            try
            {
                var type = AccessTools.TypeByName("CaptainSkillTree.MMO_System.CaptainLevelSystem");
                var tableType = AccessTools.TypeByName("CaptainSkillTree.MMO_System.CaptainExpTable");
                var configType = AccessTools.TypeByName("CaptainSkillTree.MMO_System.CaptainLevelConfig");
                if (type == null)
                    return;
                var add = AccessTools.Method(type, "AddExp", new[] { typeof(int) });
                _level = AccessTools.Property(type, "Level");
                _currentExp = AccessTools.Property(type, "CurrentExp");
                _initialized = AccessTools.Property(type, "IsInitialized");
                _expForLevel = tableType == null ? null : AccessTools.Method(tableType, "GetExpForLevel", new[] { typeof(int) });
                _rate = configType == null ? null : AccessTools.Property(configType, "RateExpValue");
                _enable = configType == null ? null : AccessTools.Field(configType, "EnableCaptainLevel");
                // EnableCaptainLevel is a static field holding a wrapper object, and this Value
                // property is read from it later to get the boolean.
                _enableValue = _enable?.FieldType.GetProperty("Value");
                if (add == null || _level == null || _currentExp == null || _initialized == null || _expForLevel == null || _rate == null || _enable == null || _enableValue == null)
                {
                    Plugin.Log.LogWarning("[Rift] CST 자체 레벨 멤버를 찾지 못해 레벨 제한(CST 레벨)을 건너뜀");
                    return;
                }
                // Priority.Last places this prefix after prefixes of higher priority, so it sees
                // the exp they leave.
                harmony.Patch(add, prefix: new HarmonyMethod(typeof(CaptainLevelCap), nameof(AddExpPrefix)) { priority = Priority.Last });
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[Rift] CST 레벨 제한 패치 실패: " + e.Message);
            }
        }

        private static bool AddExpPrefix(object __instance, ref int exp)
        {
            try
            {
                if (exp <= 0)
                    return true;
                if (!Altar.LevelCapSync.Enabled)
                    return true;
                var enable = _enable?.GetValue(null);
                // No cap while the config wrapper is null, the system isn't initialized, or
                // captain levels are disabled.
                if (enable == null || !(bool)_initialized.GetValue(__instance, null) || !(bool)_enableValue.GetValue(enable, null))
                    return true;
                var level = (int)_level.GetValue(__instance, null);
                var cap = Altar.LevelCapSync.CurrentCap(level);
                // A cap of zero or less means this level has no cap.
                if (cap <= 0)
                    return true;
                // Stays -1 when the level is already above the cap, so the code falls through to
                // blocking the whole gain.
                long needed = -1;
                if (level <= cap)
                {
                    long total = 0;
                    // Sums the table entries for levels level+1 through cap+1. For level 5 and cap
                    // 5 that is just GetExpForLevel(6).
                    for (var next = level + 1; next <= cap + 1; next++)
                    {
                        var add = (long)_expForLevel.Invoke(null, new object[] { next });
                        // A huge table entry stops the capping and lets the gain through, keeping
                        // the sum clear of overflow.
                        if (add >= long.MaxValue / 4)
                            return true;
                        total += add;
                    }
                    // One point short of that total, minus what is already held. With
                    // GetExpForLevel(6) = 1000 and CurrentExp 400, needed is 599.
                    needed = total - (long)_currentExp.GetValue(__instance, null) - 1;
                }
                if (needed >= 0)
                {
                    var rate = System.Convert.ToDouble(_rate.GetValue(null, null));
                    if (rate <= 0)
                        return true;
                    // With needed 599 and rate 2, allowedExp is floor(299.5) = 299.
                    var allowedExp = (long)System.Math.Floor(needed / rate);
                    if (allowedExp >= exp)
                        return true;
                    // A gain of 500 is trimmed to 299 and still applied.
                    if (allowedExp >= 1)
                    {
                        exp = (int)allowedExp;
                        Util.LevelCapNotice.Blocked(cap, Altar.LevelCapSync.CurrentGateTierId(level), level);
                        return true;
                    }
                }
                // Reached when the level is above the cap or less than one point fits. Returning
                // false skips AddExp, so nothing is gained.
                Util.LevelCapNotice.Blocked(cap, Altar.LevelCapSync.CurrentGateTierId(level), level);
                return false;
            }
            catch (System.Exception e)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("[Rift] CST 레벨 제한 계산 실패(이번 경험치는 제한 없음): " + e.Message);
                }
                return true;
            }
        }
    }

}
