using Rift.Config;

namespace Rift.Gimmick
{
    // 기믹 설정 조회 — Plugin.Tiers 의 현재 티어 설정을 읽되,
    // 티어에 해당 설정이 비어 있으면 기본값으로 본다.
    internal static class RoleSwapSettings
    {
        // 설정이 비어 있을 때 쓰는 기본값
        private static readonly Rift.Config.RoleSwapConfig Fallback = new Rift.Config.RoleSwapConfig();

        /// <summary>
        /// Returns the first tier whose id matches and whose RoleSwap is set; a null Plugin.Tiers,
        /// an unknown id or an empty section all yield the shared Fallback instance.
        /// </summary>
        internal static Rift.Config.RoleSwapConfig Get(string tierId)
        {
            if (Plugin.Tiers != null)
            {
                foreach (var t in Plugin.Tiers)
                {
                    if (t.TierId == tierId && t.RoleSwap != null) return t.RoleSwap;
                }
            }

            return Fallback;
        }
    }

    internal static class TwinSealsSettings
    {
        private static readonly Rift.Config.TwinSealsConfig Fallback = new Rift.Config.TwinSealsConfig();

        /// <summary>
        /// Same lookup for TwinSeals; callers share the Fallback object, so it must not be
        /// modified.
        /// </summary>
        internal static Rift.Config.TwinSealsConfig Get(string tierId)
        {
            if (Plugin.Tiers != null)
            {
                foreach (var t in Plugin.Tiers)
                {
                    if (t.TierId == tierId && t.TwinSeals != null) return t.TwinSeals;
                }
            }

            return Fallback;
        }
    }
}
