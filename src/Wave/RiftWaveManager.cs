/*
 * Handles arena floor clears, boss health and floor-ring wave timing. ArenaStragglerSweep removes
 * flagged wave or ally creatures left inside an arena cylinder. BossHealthGuard pins a boss's
 * maximum health to a design value. ClearCoinRpc sends a pipe-separated clear payload to all
 * peers. Each receiving client validates and deduplicates it, pays coins through ClearCoinGrant,
 * drops skill-point or card coins, grants event rewards and reports to ProgressStore. The ZNet
 * Awake postfix registers these RPC handlers, and FloorRingWaveMath and FloorRingWaveTimer are
 * stateless or small helpers that decide which floor gets a ring and when it fires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using Rift.Altar;
using Rift.Arena;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Integration;
using Rift.Session;
using Rift.Util;

namespace Rift.Wave
{
    // 층 클리어 시 아레나 안에 남은 균열 몬스터(웨이브/아군)를 찾아 정리
    internal static class ArenaStragglerSweep
    {
        /// <summary>
        /// Shared scratch list for the sector query. Run copies it and clears it straight away, so
        /// no ZDO references stay in the static list between calls.
        /// </summary>
        private static readonly List<ZDO> Buffer = new List<ZDO>();

        /// <summary>
        /// Returns how many creatures it attempted to remove; a creature is counted even if its
        /// destroy throws. The floor, aliveTracked and players arguments are used only in log text.
        /// It returns 0 when the network managers are absent.
        /// </summary>
        internal static int Run(Vector3 center, float radius, int floor, int aliveTracked, int players) {
            if (ZDOMan.instance == null || ZNetScene.instance == null) return 0;
            Buffer.Clear();
            // The sector query is coarse, pulling in every ZDO in the zones around the centre. The
            // exact cylinder test below narrows it down.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center), ArenaReach.SectorSearch(radius), Buffer, null);
            List<ZDO> found = new List<ZDO>(Buffer);
            Buffer.Clear();
            int removed = 0;
            foreach (ZDO zdo in found) {
                if (zdo == null || !zdo.IsValid()) continue;
                Vector3 pos = zdo.GetPosition();
                float dx = pos.x - center.x;
                float dz = pos.z - center.z;
                // Horizontal distance is compared squared to avoid a square root, within a
                // vertical band of 50 m either way. Example: radius 30, dx 20 and dz 25 give 400 +
                // 625 = 1025, which is over 900, so the creature is skipped.
                if (dx * dx + dz * dz > radius * radius || Mathf.Abs(pos.y - center.y) > 50f) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab == null || prefab.GetComponent<Character>() == null || prefab.GetComponent<Player>() != null) continue;
                if (zdo.GetBool(ZDOVars.s_tamed, false)) continue;
                // Only creatures flagged with Rift_WaveMob or Rift_Ally set to 1 are touched.
                // Tamed creatures, players and non-character prefabs are left alone.
                if (zdo.GetInt("Rift_WaveMob", 0) != 1 && zdo.GetInt("Rift_Ally", 0) != 1) continue;
                ZNetView view = ZNetScene.instance.FindInstance(zdo);
                Character character = view != null ? view.GetComponent<Character>() : null;
                // Dead and MiniVolcanoBody checks need a loaded instance. A ZDO with no local
                // instance is removed on its flags alone.
                if (character != null && (character.IsDead() || MiniVolcanoBody.IsBody(character))) continue;
                removed++;
                Plugin.Log.LogWarning(string.Format("[Rift] 층 클리어 확인: 남은 몬스터 {0} 위치={1} 소유자={2} 로컬로드={3} 체력={4:F0} (층={5}, 추적={6}, 인원={7}, 내세션={8}) — 정리",
                    prefab.name, pos, zdo.GetOwner(), view != null, zdo.GetFloat(ZDOVars.s_health, -1f), floor, aliveTracked, players, ZDOMan.GetSessionID()));
                try {
                    // A loaded creature goes through DestroyNet. An unloaded ZDO is first claimed
                    // by this session if another peer owns it, then destroyed directly. Each
                    // failure is caught per creature, so the sweep continues.
                    if (view != null) {
                        ArenaLifecycleComponent.DestroyNet(view);
                    }
                    else {
                        if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(zdo);
                    }
                }
                catch (Exception ex) {
                    Plugin.Log.LogWarning("[Rift] 층 클리어 잔존 몬스터 정리 실패(" + prefab.name + "): " + ex.Message);
                }
            }
            Plugin.Log.LogInfo(string.Format("[Rift] 층 클리어 확인: {0}층 잔존 균열 몬스터 {1}마리 (추적 {2}, 인원 {3})", floor, removed, aliveTracked, players));
            return removed;
        }
    }

    // 외부 모드가 보스 최대 체력을 바꿔도 설계값으로 되돌림
    internal sealed class BossHealthGuard : MonoBehaviour
    {
        /// <summary>
        /// ZDO float key that Start reads as a fallback when DesignMax was not set on the
        /// component.
        /// </summary>
        internal const string DesignKey = "Rift_BossDesignMax";

        /// <summary>
        /// Target maximum health. Zero or less means unknown, and Enforce then does nothing.
        /// </summary>
        internal float DesignMax;
        internal TierConfig Tier;
        private bool _logged;

        /// <summary>
        /// With no DesignMax but a Tier, it waits one second and tries the ZDO value. If the value
        /// is still missing and this peer owns a living boss, it derives the target from base
        /// health × level × percent. The level is first forced to Tier.BossLevel when that is
        /// positive. Example: m_health 500, level 3, percent 150 gives 500 × 3 × 1.5 = 2250,
        /// applied as both max and current health.
        /// </summary>
        private IEnumerator Start() {
            Character character = GetComponent<Character>();
            ZNetView view = GetComponent<ZNetView>();
            WaitForSeconds wait = new WaitForSeconds(1f);
            if (DesignMax <= 0f && Tier != null) {
                yield return wait;
                ZDO saved = view != null && view.IsValid() ? view.GetZDO() : null;
                if (DesignMax <= 0f && saved != null) DesignMax = saved.GetFloat(DesignKey, 0f);
                if (character != null && !character.IsDead() && DesignMax <= 0f && view != null && view.IsValid() && view.IsOwner() && Tier.BossHealthPercent > 0d) {
                    if (Tier.BossLevel > 0 && character.GetLevel() != Tier.BossLevel) character.SetLevel(Tier.BossLevel);
                    DesignMax = character.m_health * Mathf.Max(1, character.GetLevel()) * (float)Tier.BossHealthPercent / 100f;
                    Plugin.Log.LogInfo(string.Format("[Rift] 스포너 밖 보스 체력 컨피그 적용: {0} 설계 {1:N0} (레벨 {2})", character.name, DesignMax, character.GetLevel()));
                    character.SetMaxHealth(DesignMax);
                    character.SetHealth(DesignMax);
                }
            }
            // Checks once a second for the first 15 ticks, then every 5 seconds, until the
            // character is dead or destroyed. Only the owning peer writes health.
            int tick = 0;
            while (character != null && !character.IsDead()) {
                yield return tick < 15 ? wait : new WaitForSeconds(5f);
                if (character == null || character.IsDead()) yield break;
                if (view != null && view.IsValid() && view.IsOwner()) Enforce(character);
                tick++;
            }
        }

        private void Enforce(Character character) {
            float actual = character.GetMaxHealth();
            // A 1 HP tolerance keeps rounding differences from causing a reset every tick. The
            // mismatch is logged only once per component.
            if (DesignMax <= 0f || Mathf.Abs(actual - DesignMax) <= 1f) return;
            if (!_logged) {
                _logged = true;
                Plugin.Log.LogInfo(string.Format("[Rift] 보스 최대 체력 보정: {0} 실제 {1:N0} -> 설계 {2:N0} (외부 모드 배율 x{3:0.###}, 무시하고 Rift 공식 적용)",
                    character.name, actual, DesignMax, actual / DesignMax));
            }
            // The current health fraction is kept across the reset. Example: actual max 3000,
            // health 1500, design 2000 gives ratio 0.5 and new health 1000. Max(1, actual) guards
            // against dividing by zero.
            float ratio = Mathf.Clamp01(character.GetHealth() / Mathf.Max(1f, actual));
            character.SetMaxHealth(DesignMax);
            character.SetHealth(DesignMax * ratio);
        }
    }

    internal static class ClearCoinGrant
    {
        /// <summary>
        /// The drop distance comes from Rewards.DropDistance, defaults to 1.5 and is never below
        /// 1.5. The height is the lower of player height + 0.5 and arena floor + 0.5.
        /// </summary>
        internal static void DropInFront(Player player, GameObject prefab, int amount) {
            float minDistance = 1.5f;
            double? configured = Plugin.Global?.Rewards?.DropDistance;
            float distance = Mathf.Max(minDistance, (float)configured.GetValueOrDefault(1.5));
            Vector3 pos = player.transform.position + player.transform.forward * distance;
            ArenaFloor.TryGetFloorY(pos, MountainSkillCommon.FindArena(pos), out float floorY);
            pos.y = Mathf.Min(player.transform.position.y + 0.5f, floorY + 0.5f);
            GameObject dropped = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            ItemDrop itemDrop = dropped.GetComponent<ItemDrop>();
            if (itemDrop == null) {
                UnityEngine.Object.Destroy(dropped);
                return;
            }
            // The stack size is set and then saved so the networked object carries the amount.
            itemDrop.m_itemData.m_stack = amount;
            itemDrop.Save();
            Plugin.Log.LogInfo(string.Format("[Rift] 인벤토리가 가득 차서 {0} {1}개를 캐릭터 앞에 떨어뜨림", prefab.name, amount));
        }

        /// <summary>
        /// Reads coins from the tier's "normal" difficulty rewards. It returns 0 when the tier,
        /// that difficulty or its rewards are missing, which makes Grant do nothing.
        /// </summary>
        internal static int AmountFor(string tierId) {
            TierConfig tier = Plugin.Tiers?.Find(t => t.TierId == tierId);
            if (tier == null || !tier.Difficulties.TryGetValue("normal", out DifficultyConfig difficulty)) return 0;
            return difficulty.Rewards != null ? difficulty.Rewards.Coins : 0;
        }

        internal static void Grant(Player player, string tierId) => Grant(player, tierId, AmountFor(tierId));

        /// <summary>
        /// A null player or an amount of zero or less grants nothing. The prefab name falls back to
        /// "Coins" when unset. Coins go into the inventory if they fit and are dropped in front
        /// otherwise, and the message appears in both cases.
        /// </summary>
        internal static void Grant(Player player, string tierId, int amount) {
            if (player == null || amount <= 0) return;
            string coinPrefab = Plugin.Global?.Rewards?.CoinPrefab;
            if (string.IsNullOrEmpty(coinPrefab)) coinPrefab = "Coins";
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(coinPrefab) : null;
            ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (itemDrop == null) {
                Plugin.Log.LogWarning("[Rift] 금화 보상 지급 실패 — 프리팹 없음: " + coinPrefab);
                return;
            }
            Inventory inventory = player.GetInventory();
            if (inventory.CanAddItem(prefab, amount)) {
                inventory.AddItem(coinPrefab, amount, 1, 0, 0L, "", false, false);
            }
            else {
                DropInFront(player, prefab, amount);
            }
            player.Message(MessageHud.MessageType.TopLeft, RiftLocalization.Get("rift_clear_coin_reward", new object[] { amount }), amount, itemDrop.m_itemData.GetIcon(), false);
            Plugin.Log.LogInfo(string.Format("[Rift] 금화 보상 지급: {0} {1}개", tierId, amount));
        }
    }

    // 클리어 알림 RPC: 금화·스킬포인트 코인·이벤트 보상 지급 후 진행도 신고
    internal static class ClearCoinRpc
    {
        private const string RpcName = "Rift.ClearCoin";
        /// <summary>
        /// The same clear received again within this many seconds of Time.time is ignored.
        /// </summary>
        private const float DuplicateWindowSeconds = 120f;

        /// <summary>
        /// Per-client map from dedupe key to the Time.time when a clear was last accepted.
        /// </summary>
        private static readonly Dictionary<string, float> RecentClears = new Dictionary<string, float>();

        internal static void Register() {
            ZRoutedRpc.instance?.Register<string>(RpcName, OnReceive);
        }

        /// <summary>
        /// Builds ten fields whose order must match the indexes in Process. Numbers use the
        /// invariant culture so they parse on any locale. Pipes in the snapshot are replaced with
        /// spaces so it stays one field. The payload is addressed to target 0 and returned to the
        /// caller.
        /// </summary>
        internal static string Broadcast(Vector3 dropAt, Vector3 arenaCenter, float radius, string tierId, long ownerId, long partnerPeerId, bool isEvent = false, float seconds = 0f, string eventId = "", string rewardSnapshot = "") {
            string payload = string.Join("|", new string[] {
                Vec(dropAt),
                Vec(arenaCenter),
                radius.ToString(CultureInfo.InvariantCulture),
                tierId,
                ownerId.ToString(CultureInfo.InvariantCulture),
                partnerPeerId.ToString(CultureInfo.InvariantCulture),
                isEvent ? "1" : "0",
                seconds.ToString(CultureInfo.InvariantCulture),
                eventId ?? "",
                (rewardSnapshot ?? "").Replace('|', ' ')
            });
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, RpcName, new object[] { payload });
            return payload;
        }

        /// <summary>
        /// Replays a stored event-clear payload for a revived local player once the arena is
        /// cleared. It calls Process directly, so OnReceive's spectator exclusion is not applied,
        /// but the 120-second dedupe still is.
        /// </summary>
        internal static void GrantLate(Player local, ArenaLifecycleComponent arena) {
            if (local == null || arena == null || !arena.IsCleared()) return;
            string payload = arena.EventClearPayload;
            if (string.IsNullOrEmpty(payload)) return;
            Plugin.Log.LogInfo(string.Format("[Rift] 이벤트 클리어 후 부활 — 늦은 보상 지급 시도 로컬ID={0}", local.GetPlayerID()));
            Process(local, payload);
        }

        private static string Vec(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", v.x, v.y, v.z);

        /// <summary>
        /// Expects the exact "x,y,z" form written by Vec. Malformed text throws, and Process
        /// catches it.
        /// </summary>
        private static Vector3 ParseVec(string text) {
            string[] parts = text.Split(',');
            return new Vector3(
                float.Parse(parts[0], CultureInfo.InvariantCulture),
                float.Parse(parts[1], CultureInfo.InvariantCulture),
                float.Parse(parts[2], CultureInfo.InvariantCulture));
        }

        private static void OnReceive(long sender, string payload) {
            Player local = Player.m_localPlayer;
            if (local == null) return;
            if (SpectateController.ExcludedFromClear(local)) {
                Plugin.Log.LogInfo(string.Format("[Rift][클리어신고생략] 사유=관전 중이라 코인/진행도 신고 제외 로컬ID={0}", local.GetPlayerID()));
                return;
            }
            Process(local, payload);
        }

        private static void Process(Player local, string payload) {
            try {
                // Fields 0–5 are required. Fields 6–9 are read only when present, defaulting to
                // not-event, 0 seconds, no event id and no snapshot. The eventKey is tierId +
                // "_ev" + eventId for named events, for example "t3" and "7" give "t3_ev7", and
                // plain tierId otherwise.
                string[] parts = payload.Split('|');
                Vector3 dropAt = ParseVec(parts[0]);
                Vector3 arenaCenter = ParseVec(parts[1]);
                float radius = float.Parse(parts[2], CultureInfo.InvariantCulture);
                string tierId = parts[3];
                long ownerId = long.Parse(parts[4], CultureInfo.InvariantCulture);
                long partnerPeerId = long.Parse(parts[5], CultureInfo.InvariantCulture);
                bool isEvent = parts.Length > 6 && parts[6] == "1";
                bool shared = partnerPeerId != 0L | isEvent;
                float seconds = parts.Length > 7 && float.TryParse(parts[7], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedSeconds) ? parsedSeconds : 0f;
                string eventId = parts.Length > 8 ? parts[8] : "";
                string eventKey = isEvent && eventId.Length > 0 ? tierId + "_ev" + eventId : tierId;
                bool isNamedEvent = isEvent && eventId.Length > 0;
                Rift.Event.RewardSnapshot snapshot = null;
                if (isEvent && parts.Length > 9) Rift.Event.RewardSnapshot.TryParse(parts[9], out snapshot);
                // Read before anything is granted. Null means the bridge could not tell, and only
                // false later counts as a first clear.
                bool? firstClaimed = SkillTreeBridge.TryHasClaimed(local, shared ? eventKey + "_duosp" : tierId);
                bool isOwner = local.GetPlayerID() == ownerId;
                bool isPartner = partnerPeerId != 0L && ZDOMan.GetSessionID() == partnerPeerId;
                // Event clears skip the owner and partner check. Other clears need the local
                // player ID to equal the owner or the local session to equal the partner session.
                if (!isEvent && !isOwner && !isPartner) {
                    Plugin.Log.LogWarning(string.Format("[Rift] 코인 알림 무시 - 이 캐릭터는 균열 소유자/파티원이 아님: 티어={0} 로컬ID={1} 소유자ID={2} 파티원세션={3} 내세션={4}",
                        tierId, local.GetPlayerID(), ownerId, partnerPeerId, ZDOMan.GetSessionID()));
                    return;
                }
                float distance = Vector3.Distance(local.transform.position, arenaCenter);
                if (distance > radius) {
                    Plugin.Log.LogWarning(string.Format("[Rift] 코인 알림 무시 - 아레나 거리 초과: 티어={0} 거리={1:F1}m 반경={2:F1}m", tierId, distance, radius));
                    return;
                }
                // The key combines tier, event id (or "n"), the arena centre rounded to whole
                // metres and 2 for shared or 1 for solo, for example "t3|n|120|-45|1". It is
                // recorded before any grant, so a failed grant is not retried inside the window.
                string dedupeKey = string.Format("{0}|{1}|{2}|{3}|{4}", tierId, isEvent ? eventId : "n", Mathf.RoundToInt(arenaCenter.x), Mathf.RoundToInt(arenaCenter.z), shared ? 2 : 1);
                if (RecentClears.TryGetValue(dedupeKey, out float lastTime) && Time.time - lastTime < DuplicateWindowSeconds) {
                    Plugin.Log.LogWarning("[Rift] 클리어 알림 중복 수신 — 무시: " + dedupeKey);
                    return;
                }
                RecentClears[dedupeKey] = Time.time;
                string rewardId = shared ? eventKey + "_duo" : tierId;
                ClearRewardConfig clearReward = Plugin.Tiers?.Find(t => t.TierId == tierId)?.ClearReward ?? new ClearRewardConfig();
                int coins = 0;
                // Event clears pay no gold here. Coins stays 0, and the event reward count is
                // reported instead.
                if (!isEvent) {
                    coins = shared ? clearReward.DuoCoins : ClearCoinGrant.AmountFor(tierId);
                    try {
                        ClearCoinGrant.Grant(local, tierId, coins);
                    }
                    catch (Exception ex) {
                        Plugin.Log.LogWarning("[Rift] 클리어 금화 지급 실패(진행도 신고는 계속): " + ex.Message);
                    }
                }
                bool? cardClaimed = shared ? SkillTreeBridge.TryHasClaimed(local, rewardId) : null;
                bool cardDropped = false;
                float cardHp = 0f;
                float cardStamina = 0f;
                float cardEitr = 0f;
                // Skill points come from the duo or solo config, and a snapshot overrides them.
                int skillPoints = shared ? clearReward.DuoSkillPoints : clearReward.SoloSkillPoints;
                if (snapshot != null) skillPoints = snapshot.SkillPoints;
                Plugin.Log.LogInfo(string.Format("[Rift] 코인 보상 ID: {0}, 스킬포인트 {1}", rewardId, skillPoints));
                TierConfig tier = Plugin.Tiers?.Find(t => t.TierId == tierId);
                int playerLevel = SkillTreeBridge.TryGetPlayerLevel(out int level) ? level : 0;
                int syncedCap = LevelCapSync.MaxOf(tierId);
                int maxLevel = syncedCap >= 0 ? syncedCap : tier != null ? tier.MaxPlayerLevel : 0;
                // The level cap applies only to non-event clears with sync enabled and a known
                // level that is not a breakthrough. Gold already paid above is not taken back, but
                // coin drops, event rewards and first-clear counts are withheld.
                bool capped = !isEvent && LevelCapSync.Enabled && playerLevel > 0 && !LevelCapRules.IsBreakthrough(shared, tier != null ? tier.MinPlayerLevel : 0, maxLevel, playerLevel);
                try {
                    if (capped) {
                        LevelCapNotice.RewardDenied(maxLevel, tierId);
                    }
                    else if (shared) {
                        // A shared clear drops two coins 1.5 m either side along world X. The
                        // skill-point coin is keyed eventKey + "_duosp", and the card or reward
                        // coin is keyed rewardId with at least 1 point.
                        Vector3 offset = Vector3.right * 1.5f;
                        SkillTreeBridge.TryDropFirstClearCoin(dropAt - offset, eventKey + "_duosp", local.GetPlayerID(), skillPoints);
                        if (snapshot == null) {
                            if (clearReward.HasDuoCardValues) {
                                SkillTreeBridge.TryDropCardCoin(dropAt + offset, rewardId, local.GetPlayerID(), Mathf.Max(1, skillPoints), (float)clearReward.DuoCardHp, (float)clearReward.DuoCardStamina, (float)clearReward.DuoCardEitr);
                            }
                            else {
                                SkillTreeBridge.TryDropFirstClearCoin(dropAt + offset, rewardId, local.GetPlayerID(), skillPoints);
                            }
                            cardDropped = clearReward.HasDuoCardValues || skillPoints > 0;
                            if (clearReward.HasDuoCardValues) {
                                cardHp = (float)clearReward.DuoCardHp;
                                cardStamina = (float)clearReward.DuoCardStamina;
                                cardEitr = (float)clearReward.DuoCardEitr;
                            }
                        }
                        else if (snapshot.CardCoin) {
                            SkillTreeBridge.TryDropCardCoin(dropAt + offset, rewardId, local.GetPlayerID(), Mathf.Max(1, skillPoints), snapshot.CardHp, snapshot.CardStamina, snapshot.CardEitr);
                            cardDropped = true;
                            cardHp = snapshot.CardHp;
                            cardStamina = snapshot.CardStamina;
                            cardEitr = snapshot.CardEitr;
                        }
                    }
                    else {
                        // A solo clear drops one coin at the drop point, keyed by tierId.
                        SkillTreeBridge.TryDropFirstClearCoin(dropAt, rewardId, local.GetPlayerID(), skillPoints);
                    }
                }
                catch (Exception ex) {
                    Plugin.Log.LogWarning("[Rift] 클리어 코인 드랍 실패(진행도 신고는 계속): " + ex.Message);
                }
                int eventGranted = 0;
                try {
                    eventGranted = snapshot != null && !capped ? Rift.Event.EventRewardGrant.Grant(local, tierId, eventId, snapshot) : 0;
                }
                catch (Exception ex) {
                    Plugin.Log.LogWarning("[Rift] 이벤트 보상 지급 실패(진행도 신고는 계속): " + ex.Message);
                }
                // A bound of zero or less is open. This check uses the tier's own MaxPlayerLevel,
                // not the synced cap.
                bool inLevelRange = tier != null && playerLevel > 0
                    && (tier.MinPlayerLevel <= 0 || playerLevel >= tier.MinPlayerLevel)
                    && (tier.MaxPlayerLevel <= 0 || playerLevel <= tier.MaxPlayerLevel);
                string mode = isEvent ? "event" : shared ? "duo" : "solo";
                if (!isEvent) RiftSessionPersistence.ResetFails(local.GetPlayerID(), tierId, shared);
                // -1 means no first-clear points. For example, an unclaimed solo tier with 2 skill
                // points and no cap reports 2, while a named event always reports -1.
                int firstClearPoints = !capped && !isNamedEvent && firstClaimed == false && skillPoints > 0 ? skillPoints : -1;
                int firstCard = !capped && cardDropped && cardClaimed == false ? 1 : 0;
                ProgressStore.ReportClear(tierId, mode, seconds, playerLevel, isEvent ? eventGranted : coins, skillPoints, inLevelRange, firstClearPoints, firstCard, cardHp, cardStamina, cardEitr);
            }
            catch (Exception ex) {
                Plugin.Log.LogWarning("[Rift][클리어신고생략] 사유=예외로 진행도 신고 전에 중단 payload=" + payload + " 예외=" + ex.GetType().Name + ": " + ex.Message);
                Plugin.Log.LogWarning("[Rift] 코인 알림 처리 실패(무시): " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNet_Awake_ClearCoinRpcPatch
    {
        /// <summary>
        /// Registers every RPC handler after ZNet.Awake. ClearCoinRpc.Register uses a
        /// null-conditional, so it does nothing if ZRoutedRpc.instance is null.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix() {
            ClearCoinRpc.Register();
            WaveClearHeal.Register();
            WaveCountdownRpc.Register();
            RiftStartRpc.Register();
            RecordStore.Register();
            BossKillStore.Register();
            ProgressStore.Register();
            AdminStatus.Register();
        }
    }

    internal static class FloorRingWaveMath
    {
        internal const float MinGapSeconds = 0.5f;

        /// <summary>
        /// Trimmed and case-insensitive, so " DOWN" gives Low. Null or unknown text gives None.
        /// </summary>
        internal static FloorRingKind ParseKind(string s) {
            switch ((s ?? "").Trim().ToLowerInvariant()) {
                case "low":
                case "down":
                    return FloorRingKind.Low;
                case "high":
                case "up":
                    return FloorRingKind.High;
                default:
                    return FloorRingKind.None;
            }
        }

        /// <summary>
        /// -1 means no floor should show a ring. That covers a run that is not started, waiting or
        /// finished, an index outside 0 to floorCount - 1, and a floor whose waves have all fired
        /// with none alive.
        /// </summary>
        internal static int DesiredFloor(bool runStarted, bool waiting, bool finished, int floorIndex, int floorCount, bool allWavesFired, int aliveCount) {
            if (!runStarted | waiting | finished) return -1;
            if (floorIndex < 0 || floorIndex >= floorCount) return -1;
            if (allWavesFired && aliveCount <= 0) return -1;
            return floorIndex;
        }

        /// <summary>
        /// At least 1 second, and long enough to fit the warning, the lead and a 0.5-second gap.
        /// Example: interval 3, warning 2, lead 1.5 gives max(3, 4.0) = 4.
        /// </summary>
        internal static float EffectiveInterval(float interval, float warning, float lead) => Math.Max(Math.Max(1f, interval), warning + lead + MinGapSeconds);

        /// <summary>
        /// An override above zero wins. Otherwise the ring is 2 m wider than the floor, so 20 gives
        /// 22.
        /// </summary>
        internal static float RingRadius(float floorRadius, float overrideRadius) => overrideRadius > 0f ? overrideRadius : floorRadius + 2f;
    }

    internal sealed class FloorRingWaveTimer
    {
        /// <summary>
        /// Seconds left until the next ring fires.
        /// </summary>
        private float _untilNext;

        /// <summary>
        /// A negative delay is clamped to 0, so the next unpaused Tick fires.
        /// </summary>
        internal void Reset(float firstDelay) => _untilNext = Math.Max(0f, firstDelay);

        /// <summary>
        /// Pausing freezes the countdown. On reaching zero it fires and restarts from the full
        /// interval, discarding any overshoot. Example: 0.05 left and dt 0.1 fires, and the next
        /// countdown starts at exactly the interval.
        /// </summary>
        internal bool Tick(float dt, bool paused, float interval) {
            if (paused) return false;
            _untilNext -= dt;
            if (_untilNext > 0f) return false;
            _untilNext = interval;
            return true;
        }
    }
}
