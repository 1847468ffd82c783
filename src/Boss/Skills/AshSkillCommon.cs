/*
 * Holds the shared constants and helpers that the ash skills use to talk to clients and share
 * state. Banner numbers are positions in BannerKeys, and event type codes and shield kinds are
 * plain ints. Evt broadcasts a Rift_AshEvt RPC to everybody, and Banner, Ambient, AnnounceOnce and
 * TauntLong all build on it, mostly gated so only the ZNetView owner sends. The static Announced
 * set and LastTauntAt are shared by all callers in the process, and the shield state is kept on
 * the boss ZDO under ShieldKindKey and Rift_GuardMult.
 */
using System.Collections.Generic;
using Rift.Arena;
using UnityEngine;

namespace Rift.Boss.Skills
{
    internal static class AshSkillCommon
    {
        /// <summary>
        /// Each Banner constant is an index into BannerKeys, so the values 0 to 20 must follow the
        /// order of its 21 keys.
        /// </summary>
        internal const int BannerEmber = 0;
        internal const int BannerChain = 1;
        internal const int BannerChainReverse = 2;
        internal const int BannerBeacon = 3;
        internal const int BannerBeaconSuccess = 4;
        internal const int BannerBeaconFail = 5;
        internal const int BannerPurify = 6;
        internal const int BannerPurifySuccess = 7;
        internal const int BannerPurifyFail = 8;
        internal const int BannerShadow = 9;
        internal const int BannerChargeWarn = 10;
        internal const int BannerChargeWall = 11;
        internal const int BannerFlurry = 12;
        internal const int BannerCoreHeat = 13;
        internal const int BannerHolyStart = 14;
        internal const int BannerHolyOk = 15;
        internal const int BannerHolyFail = 16;
        internal const int BannerEclipse = 17;
        internal const int BannerEclipseOk = 18;
        internal const int BannerEclipseFail = 19;
        internal const int BannerP4Intro = 20;
        // The purify and rune-ring skills name the banners above by their magma wording.
        internal const int BannerMagmaBinding = BannerPurify;
        internal const int BannerMagmaLifted = BannerPurifySuccess;
        internal const int BannerMagmaOverflow = BannerPurifyFail;
        internal const int BannerMagmaImpact = BannerShadow;
        /// <summary>Index of the roar warning in AshSummit.BannerKeys (sent through AshSummit.Banner).</summary>
        internal const int BannerMagmaRoar = 3;
        internal const int EvLongTaunt = 200;
        // AshVFX codes: a heal zone (f = seconds), the guarded and hit rings over a player, and the
        // purify altars (warn f = occupy radius, hold f = ratio or -1, dead = purified), shield and clear.
        internal const int EvHealZone = 37;
        internal const int EvWarn = 123;
        internal const int EvHold = 124;
        internal const int EvDead = 125;
        internal const int EvShieldOn = 126;
        internal const int EvShieldOff = 127;
        internal const int EvClear = 128;
        internal const int EvGuarded = 132;
        internal const int EvHit = 133;

        /// <summary>
        /// The order must match the Banner constants above; inserting a key shifts every later
        /// banner.
        /// </summary>
        internal static readonly string[] BannerKeys =
        {
            "rift_ash_ember_warn", "rift_ash_chain_warn", "rift_ash_chain_reverse", "rift_ash_beacon_warn",
            "rift_ash_beacon_success", "rift_ash_beacon_fail", "rift_ash_purify_warn", "rift_ash_purify_success",
            "rift_ash_purify_fail", "rift_ash_shadow_hint", "rift_ash_charge_warn", "rift_ash_charge_wall",
            "rift_ash_flurry_warn", "rift_ash_core_heat", "rift_ash_holy_start", "rift_ash_holy_ok",
            "rift_ash_holy_fail", "rift_ash_eclipse_warn", "rift_ash_eclipse_ok", "rift_ash_eclipse_fail",
            "rift_taunt_p4_intro"
        };
        internal const string ShieldKindKey = "Rift_AshShieldKind";
        internal const int ShieldBeacon = 1;
        internal const int ShieldCore = 2;
        internal const int ShieldPurify = 3;
        /// <summary>
        /// Cleanse shares purify's value, so the two kinds cannot be told apart in the ZDO.
        /// </summary>
        internal const int ShieldCleanse = ShieldPurify;
        /// <summary>
        /// Keys combine a ZDO uid and a banner index; nothing in this class removes entries, so
        /// each boss and banner pair is announced at most once while the set lives.
        /// </summary>
        private static readonly HashSet<string> Announced = new HashSet<string>();
        /// <summary>
        /// Starts far in the past so the first taunt is never treated as recent by callers
        /// comparing against Time.time.
        /// </summary>
        internal static float LastTauntAt = -999f;
        /// <summary>
        /// A key's position in this array is the id sent with EvLongTaunt, so the order matters to
        /// whoever decodes it.
        /// </summary>
        internal static readonly string[] LongTauntKeys =
        {
            "rift_taunt_ash_ascend1", "rift_taunt_ash_horn", "rift_taunt_ash_bridge", "rift_taunt_ash_core", "rift_taunt_ash_core_fail", "rift_taunt_ash_heat", "rift_taunt_ash_flurry"
        };

        /// <summary>
        /// Silently drops the event when the view is missing or invalid; the id, type, position and
        /// float go to every peer unchanged.
        /// </summary>
        internal static void Evt(ZNetView nview, int id, int type, Vector3 pos, float f)
        {
            if (nview == null || !nview.IsValid()) return;
            nview.InvokeRPC(ZNetView.Everybody, "Rift_AshEvt", id, type, pos, f);
        }

        internal static void Evt(ZNetView nview, int id, int type, Vector3 pos) => Evt(nview, id, type, pos, 0f);

        /// <summary>
        /// The mode travels as the event id under type 131, and is sent only by the owner.
        /// </summary>
        internal static void Ambient(Character boss, int mode)
        {
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            if (nview != null && nview.IsOwner()) Evt(nview, mode, 131, boss.transform.position, 0f);
        }

        internal static void AnnounceOnce(ZNetView nview, int index, Vector3 pos)
        {
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null || !nview.IsOwner()) return;
            // The key looks like the uid text followed by ":3" for index 3, so different bosses
            // track their banners separately.
            if (Announced.Add(zdo.m_uid + ":" + index)) Banner(nview, index, pos);
        }

        /// <summary>
        /// A banner is an event of type 41 whose id is the BannerKeys index.
        /// </summary>
        internal static void Banner(ZNetView nview, int index, Vector3 pos) => Evt(nview, index, 41, pos, 0f);

        internal static void Taunt(Character boss, string key)
        {
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            if (nview != null && nview.IsOwner()) LastTauntAt = Time.time;
            // This text is shown through the local DamageText instance, not through Evt, and only
            // when this peer owns the boss.
            if (nview != null && nview.IsOwner()) DamageText.instance?.ShowText(DamageText.TextType.Bonus, boss.transform.position + Vector3.up * 5f, Util.RiftLocalization.Get(key), false);
        }

        internal static void TauntLong(Character boss, string key)
        {
            ZNetView nview = boss != null ? boss.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsOwner()) return;
            int index = System.Array.IndexOf(LongTauntKeys, key);
            // Keys not in LongTauntKeys fall back to the short local taunt, which also sets
            // LastTauntAt.
            if (index < 0) { Taunt(boss, key); return; }
            LastTauntAt = Time.time;
            Evt(nview, index, EvLongTaunt, boss.transform.position, 0f);
        }

        /// <summary>
        /// Null players are skipped, so the list may be shorter than the input; only X and Z are
        /// captured.
        /// </summary>
        internal static List<AshPlayerPos> Probes(IList<Player> players)
        {
            List<AshPlayerPos> list = new List<AshPlayerPos>(players.Count);
            foreach (Player player in players)
                if (player != null) list.Add(new AshPlayerPos(player.GetPlayerID(), player.transform.position.x, player.transform.position.z));
            return list;
        }

        /// <summary>
        /// Without an arena, the boss's own position serves as the center.
        /// </summary>
        internal static Vector3 ArenaCenter(ArenaLifecycleComponent arena, Character boss) => arena != null ? arena.transform.position : boss.transform.position;

        // Null-safe arena floor radius — the shared fallback so a missing link can never throw.
        internal static float ArenaRadius(ArenaLifecycleComponent arena) => arena != null ? arena.FloorRadius : 25f;

        // Reset the shared guard lane (owner-only).
        internal static void ClearShield(ZNetView nview)
        {
            // Each value is written only when it differs from the reset state, so an already
            // cleared shield causes no ZDO writes.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            ZDO zdo = nview.GetZDO();
            if (zdo == null) return;
            if (zdo.GetFloat("Rift_GuardMult", 1f) != 1f) zdo.Set("Rift_GuardMult", 1f);
            if (zdo.GetInt(ShieldKindKey, 0) != 0) zdo.Set(ShieldKindKey, 0);
        }

        internal static void SetShield(ZNetView nview, float mult, int kind = ShieldBeacon)
        {
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            ZDO zdo = nview.GetZDO();
            if (zdo == null) return;
            zdo.Set(ShieldKindKey, kind);
            // The multiplier is clamped to 0 to 1, so 1.5 is stored as 1 and -0.2 as 0.
            zdo.Set("Rift_GuardMult", Mathf.Clamp01(mult));
        }
    }
}
