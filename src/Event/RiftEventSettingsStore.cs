/*
 * Loads, caches, saves and validates the event settings kept as JSON under the BepInEx config
 * folder, and turns a tier's settings into the strings an event opening needs. Current loads the
 * file lazily once, and Save replaces that cache only after a successful write. Sanitize clamps
 * numbers, trims names and drops unknown tiers, slots and gimmicks in place; it rejects a payload
 * only for an item prefab that is malformed or, when prefabs are checked, missing. BuildOpen tries
 * the tier's own slots, then an automatic assignment, then the legacy cfg selection.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Rift.Command;
using Rift.Config;

namespace Rift.Event
{
    /// Reads/writes BepInEx/config/Rift/event_settings.json and sanitizes input for
    /// both the RPC and the file. A missing or unreadable file yields empty settings,
    /// so tiers keep the legacy cfg behavior.
    internal static class RiftEventSettingsStore
    {
        /// <summary>
        /// Null until Current is first read; replaced by each successful Save.
        /// </summary>
        private static RiftEventSettings _current;

        private static string FilePath
            => System.IO.Path.Combine(Paths.ConfigPath, "Rift", "event_settings.json");

        /// Lazily loaded; reflects the last accepted save.
        internal static RiftEventSettings Current => _current ?? (_current = LoadFile());

        private static RiftEventSettings LoadFile()
        {
            string path = FilePath;
            // A missing file gives empty settings with no warning; an unparsable file or a read
            // exception logs a warning and gives empty settings, leaving the file on disk as it
            // is.
            if (!System.IO.File.Exists(path)) return new RiftEventSettings();
            try
            {
                if (RiftEventSettings.TryParse(System.IO.File.ReadAllText(path), out RiftEventSettings s))
                {
                    // Prefab existence isn't checked when loading, and a false result is ignored,
                    // so the settings are used as far as sanitizing got.
                    Sanitize(s, checkPrefabs: false, out _);
                    return s;
                }
                Plugin.Log.LogWarning("[Rift] event_settings.json 읽기 실패, 기본값 사용(파일은 설정을 저장할 때까지 그대로 둡니다)");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Rift] event_settings.json 읽기 실패, 기본값 사용: {ex.Message}");
            }
            return new RiftEventSettings();
        }

        internal static bool Save(RiftEventSettings settings)
        {
            try
            {
                string path = FilePath;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                // Written as UTF-8 without a byte order mark; the cache changes only after the
                // write succeeds, so a failed save leaves the previous settings in effect.
                System.IO.File.WriteAllText(path, settings.ToJson(), new System.Text.UTF8Encoding(false));
                _current = settings;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Rift] event_settings.json 저장 실패: {ex.Message}");
                return false;
            }
        }

        /// <summary>Config for the tier under its canonical id; null → keep legacy cfg.</summary>
        internal static EventTierSettings GetTier(string tierId)
            => Current.Tiers.TryGetValue(tierId, out EventTierSettings t) ? t : null;

        internal static EventTierSettings GetTierOrDefault(string tierId)
            => GetTier(tierId) ?? EventTierSettings.Default(tierId);

        /// <summary>Clamps numbers and validates names. False = unsalvageable payload (RPC rejects).</summary>
        internal static bool Sanitize(RiftEventSettings s, bool checkPrefabs, out string reason)
        {
            reason = "";
            s.FormatVersion = 1;
            if (!SanitizeTiers(s.Tiers, checkPrefabs, out reason)) return false;
            // Presets share the tier sanitizer; only the name is normalized.
            var names = new List<string>(s.Presets.Keys);
            foreach (var name in names)
            {
                string key = (name ?? "").Trim();
                bool bad = key.Length == 0 || key.Length > 32 || HasControlChar(key);
                var body = s.Presets[name];
                s.Presets.Remove(name);
                // Each preset is removed and re-added under its trimmed name, and one is dropped
                // while 20 or more others remain. For example, 25 valid presets lose the first
                // five enumerated and keep the last 20.
                if (bad || s.Presets.Count >= 20) continue;
                if (!SanitizeTiers(body, checkPrefabs, out reason)) return false;
                s.Presets[key] = body;
            }
            return true;
        }

        private static bool HasControlChar(string v)
        {
            foreach (char c in v) if (c < 32) return true;
            return false;
        }

        private static bool SanitizeTiers(Dictionary<string, EventTierSettings> tiers, bool checkPrefabs, out string reason)
        {
            reason = "";
            foreach (var id in new List<string>(tiers.Keys))
            {
                // Only canonical tier ids are accepted; others and empty entries are dropped.
                if (!RiftEventTiers.TryResolve(id, out string canon) || canon != id) { tiers.Remove(id); continue; }
                EventTierSettings tier = tiers[id];
                if (tier == null) { tiers.Remove(id); continue; }
                // A malformed or missing item prefab in any tier aborts the whole sanitize with
                // its reason, while raid data is only filtered and never rejected.
                if (!SanitizeReward(tier.Reward, checkPrefabs, out reason)) return false;
                SanitizeRaid(tier.Raid);
            }
            return true;
        }

        private static bool SanitizeReward(EventReward r, bool checkPrefabs, out string reason)
        {
            reason = "";
            // Ranges: skill points 0 to 20, gold 0 to 100000, card values 0 to 200, with NaN or
            // infinity becoming 0.
            r.SkillPoints = Math.Min(20, Math.Max(0, r.SkillPoints));
            r.Gold = Math.Min(100000, Math.Max(0, r.Gold));
            r.CardHp = ClampCard(r.CardHp);
            r.CardStamina = ClampCard(r.CardStamina);
            r.CardEitr = ClampCard(r.CardEitr);

            var items = new List<EventItem>();
            foreach (EventItem item in r.Items)
            {
                string prefab = (item?.Prefab ?? "").Trim();
                if (prefab.Length == 0) continue;
                if (!IsPlainName(prefab))
                {
                    reason = "prefab_invalid:" + prefab;
                    return false;
                }
                // When prefabs are checked, the item must exist in the loaded ZNetScene; with no
                // scene loaded, every item counts as missing.
                if (checkPrefabs && (!ZNetScene.instance || ZNetScene.instance.GetPrefab(prefab) == null))
                {
                    reason = "prefab_missing:" + prefab;
                    return false;
                }
                // Counts are clamped to 1..9999 and repeated prefabs merge, e.g. prefab A at 6000
                // and again at 5000 becomes one entry of 9999. At most eight distinct prefabs are
                // kept, and later new ones are dropped.
                int count = Math.Min(9999, Math.Max(1, item.Count));
                EventItem existing = items.Find(m => m.Prefab == prefab);
                if (existing != null) existing.Count = Math.Min(9999, existing.Count + count);
                else if (items.Count < 8) items.Add(new EventItem { Prefab = prefab, Count = count });
            }
            r.Items = items;
            return true;
        }

        private static float ClampCard(float v)
            => float.IsNaN(v) || float.IsInfinity(v)
                ? 0f : Math.Min(200f, Math.Max(0f, v));

        private static bool IsPlainName(string v)
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits.
            foreach (char c in v) if (!char.IsLetterOrDigit(c) && c != '_' && c != '-') return false;
            return v.Length > 0;
        }

        private static void SanitizeRaid(EventRaid raid)
        {
            var slots = new List<EventSlot>();
            foreach (EventSlot s in raid.Slots)
            {
                string sid = (s?.SlotId ?? "").Trim();
                string gid = (s?.GimmickId ?? "").Trim();
                // A slot is kept only if its trimmed slot id has 1 to 24 allowed characters, its
                // gimmick id is in RaidGimmickConfig.AllIds, and neither id repeats an earlier
                // slot; only the first 16 valid slots are kept.
                if (sid.Length == 0 || sid.Length > 24 || !IsSlotId(sid)) continue;
                if (Array.IndexOf(RaidGimmickConfig.AllIds, gid) < 0) continue;
                if (slots.Exists(x => x.SlotId == sid || x.GimmickId == gid)) continue;
                if (slots.Count >= 16) break;
                slots.Add(new EventSlot { SlotId = sid, GimmickId = gid });
            }
            var selected = new List<string>();
            foreach (string g in raid.Selected)
            {
                string gid = (g ?? "").Trim();
                if (Array.IndexOf(RaidGimmickConfig.AllIds, gid) >= 0 && !selected.Contains(gid)) selected.Add(gid);
            }
            // An empty selection defaults to every kept slot's gimmick; slots whose gimmick isn't
            // selected are then removed, so every remaining slot's gimmick is selected.
            if (selected.Count == 0) foreach (EventSlot s in slots) selected.Add(s.GimmickId);
            slots.RemoveAll(s => !selected.Contains(s.GimmickId));
            var ov = new Dictionary<string, int>();
            // Overrides for unknown gimmick ids are dropped, and values are clamped to 1..40
            // players.
            foreach (var kv in raid.MinPlayersOverride)
                if (Array.IndexOf(RaidGimmickConfig.AllIds, kv.Key) >= 0)
                    ov[kv.Key] = Math.Min(40, Math.Max(1, kv.Value));
            raid.Selected = selected;
            raid.Slots = slots;
            raid.MinPlayersOverride = ov;
        }

        /// Letters, digits and _ - : . only; no length policy.
        private static bool IsSlotId(string v)
        {
            foreach (char c in v) if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != ':' && c != '.') return false;
            return true;
        }

        /// <summary>
        /// Open: serialized reward snapshot + manual gimmick selection (empty → keep
        /// the legacy cfg weighted selection for gimmicks_per_floor).
        /// </summary>
        internal static void BuildOpen(string tierId, out string gimmickCsv, out string hpCsv,
            out string cfgStr, out string rewardSnapshot, out string holdCsv)
        {
            // All outputs start empty; with no stored tier settings the reward snapshot stays
            // empty and only the legacy selection runs.
            EventTierSettings t = GetTier(tierId);
            rewardSnapshot = t != null ? RewardSnapshot.Build(t.Reward) : "";
            gimmickCsv = ""; hpCsv = ""; cfgStr = ""; holdCsv = "";

            if (t != null)
            {
                var plan = EventSlotPlanner.Compute(tierId);
                // The tier's explicit slots are tried first; if there are none or ToCsv rejects
                // them against the plan, the selection, or the slots' gimmicks when nothing is
                // selected, is auto-assigned onto the plan.
                bool planned = plan.Count > 0 && t.Raid.Slots.Count > 0
                    && EventSlotPlanner.ToCsv(t.Raid.Slots, plan, out gimmickCsv, out hpCsv, out holdCsv);
                if (!planned && plan.Count > 0)
                {
                    var sel = new List<string>(t.Raid.Selected);
                    if (sel.Count == 0) foreach (EventSlot s in t.Raid.Slots) sel.Add(s.GimmickId);
                    EventSlotPlanner.AssignResult assign = EventSlotPlanner.AutoAssign(sel, plan);
                    // Selected-set excess: log skipped gimmicks instead of dropping them silently.
                    foreach (string w in assign.Warnings)
                        Plugin.Log.LogWarning($"[Rift] 이벤트 기믹 슬롯 초과로 제외({tierId}): {w}");
                    planned = EventSlotPlanner.ToCsv(assign.Assigned, plan, out gimmickCsv, out hpCsv, out holdCsv);
                }
                if (planned)
                {
                    // A planned layout uses the cfg overrides plus this tier's min-player
                    // overrides and skips the legacy selection.
                    cfgStr = MergeMinPlayers(RaidGimmickConfig.Load().SerializeOverrides(), t.Raid);
                    return;
                }
                gimmickCsv = ""; hpCsv = ""; holdCsv = "";
            }

            // No settings (or no usable layout) → legacy cfg gimmicks_per_floor.
            if (RaidGimmickConfig.TrySelect(tierId, true, out gimmickCsv, out hpCsv, out cfgStr) && t != null)
                cfgStr = MergeMinPlayers(cfgStr, t.Raid);
        }

        private static string MergeMinPlayers(string cfg, EventRaid raid)
        {
            if (raid.MinPlayersOverride.Count == 0) return cfg;
            var parts = new List<string>();
            foreach (var kv in raid.MinPlayersOverride) parts.Add(kv.Key + ".minPlayers=" + kv.Value);
            // Appends one id.minPlayers=N entry per override, joined by semicolons. For example,
            // cfg "k=v" with an override of 3 for gimmick a gives "k=v;a.minPlayers=3"; with no
            // overrides the cfg string is returned unchanged.
            return cfg.Length > 0 ? cfg + ";" + string.Join(";", parts) : string.Join(";", parts);
        }
    }
}
