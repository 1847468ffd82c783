/*
 * Turns the mod's in-memory settings into BepInEx config entries shown in the Configuration
 * Manager, and keeps those objects in step with the file. Bind is the single entry point. It binds
 * the global sections first, then per-tier sections built from Plugin.Tiers, and only at the end
 * attaches RiftConfigSync to the file-wide change event. Almost every entry goes through BindLive,
 * which uses the current field value as the default, writes the stored value back into the field
 * at once, re-applies it on every change and registers the entry with RiftConfigSync.Track.
 * Per-tier rows exist only for data present in each tier when Bind runs, so Plugin.Tiers must
 * already be populated. Two migrations run while binding: an old bossHealthPercent line seeds the
 * boss HP multiplier, and wave damage lists still holding the old numbers are moved to the new
 * ones.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using Rift.Audio;
using Rift.UI;
using UnityEngine;

namespace Rift.Config
{
    /// <summary>
    /// Exposes the Rift settings to the Configuration Manager (F5) menu.
    ///
    /// Every exposed setting writes back into the matching <b>class field</b> on change, so within
    /// one session all code reads the new value immediately.
    /// </summary>
    internal static class ConfigManagerBridge
    {
        /// <summary>
        /// Six ring damage fractions, one per distance band in BindTierBossHealth's names array.
        /// SameValues compares a tier's list against these to spot an untouched old default. The
        /// length must stay equal to that names array, or the comparison never matches.
        /// </summary>
        private static readonly double[] LegacyWaveDamage = { 0.05, 0.07, 0.10, 0.15, 0.20, 0.25 };
        /// <summary>
        /// Replacement values for lists that still match LegacyWaveDamage, indexed in parallel with
        /// the six names. Array.Copy copies names.Length elements, so this array must hold at least
        /// six values or the copy throws.
        /// </summary>
        private static readonly double[] DefaultWaveDamage = { 0.15, 0.17, 0.20, 0.25, 0.30, 0.35 };

        /// <summary>
        /// Binds every Rift setting into config and applies the stored values to global and
        /// Plugin.Tiers immediately, so callers can read the fields as soon as this returns. It
        /// should run once; a second call would attach every SettingChanged handler again.
        /// </summary>
        internal static void Bind(ConfigFile config, RiftGlobalConfig global)
        {
            // BindGeneral takes the whole global object as well as its General part, because a few
            // General-section keys write to global.Enabled, global.Admin and global.Event.
            BindGeneral(config, global.General, global);
            BindSpawn(config, global.Spawn);
            BindLives(config, global.Lives);
            BindHell(config, global.Hell);
            // The tier helpers from here on each loop over Plugin.Tiers and derive their section
            // name from the tier id. Tiers can therefore share a file and still keep their keys
            // apart.
            BindTierBossHealth(config, global);
            // The wave-level, ground and swamp helpers read only the "normal" difficulty. Other
            // difficulties get no rows.
            BindTierWaveLevels(config);
            BindTierGroundSkill(config);
            BindTierSwampSkills(config);
            BindDistantFriendship(config);
            BindRoleSwap(config);
            BindTwinSeals(config);
            BindEmberRelay(config);
            BindChainedBond(config);
            BindClearReward(config);
            // This is attached last, so change events raised while binding, such as the wave
            // damage migration in BindTierBossHealth, never reach OnAnySettingChanged. Only later
            // edits do.
            config.SettingChanged += RiftConfigSync.OnAnySettingChanged;
        }

        /// <summary>
        /// Binds the shared "General" section. Entries given an order argument carry a
        /// Configuration Manager Order value that places them relative to the rest of the section.
        /// Entries without one use a plain description. After the BindLive rows, the section also
        /// receives entries from several UI and sound components that bind themselves against the
        /// same file.
        /// </summary>
        private static void BindGeneral(ConfigFile config, GeneralConfig c, RiftGlobalConfig global)
        {
            // The apply lambda sets global.Enabled right away, even though the description
            // promises the effect only after a restart. Code that reads the flag decides when it
            // takes effect.
            BindLive(config, "General", "Rift", global.Enabled,
                "EN: Master switch for the entire Rift mod (applies after a game restart). / KO: 리프트 모드 전체 켜기/끄기(재시작 후 적용).",
                v => global.Enabled = v, 100);
            // This row writes into global.Admin rather than into c, so it sits outside the
            // GeneralConfig object passed as c.
            BindLive(config, "General", "Admin", global.Admin.BypassEnabled,
                "EN: When true, server admins (and the host) can open any Rift with no requirements — boss kill, daily limit, and trophy cost are all skipped. Non-admins are unaffected. Default: false. / KO: true면 서버 어드민(과 호스트)은 보스 처치·일일 제한·트로피 소모 등 모든 조건 없이 균열을 열 수 있습니다. 어드민이 아니면 영향 없습니다. 기본값: false.",
                v => global.Admin.BypassEnabled = v, 90);
            // global.General is the same object as c (see Bind), so this row writes the same
            // object as the rows that use c directly.
            BindLive(config, "General", "Rift_CooldownDays", global.General.CooldownDays,
                "EN: In-game days a player must wait before using the same biome's Rift again, counted separately for solo and 2-player (0 disables the limit). / KO: 같은 바이옴 균열을 다시 쓸 수 있기까지 인게임 대기 일수, 1인/2인 따로 계산(0이면 제한 비활성화).",
                v => global.General.CooldownDays = v, 76);
            // The three party2 percentages are stored exactly as entered, with no clamp or range.
            // Any number the file holds, including negatives, reaches the field.
            BindLive(config, "General", "party2MobHealthPercent", c.Party2MobHealthPercent,
                "EN: Rifts opened by a 2-person party: monster (incl. boss) max HP increase in percent (default 50). / KO: 2인 파티로 연 균열에서 몬스터(보스 포함) 체력 증가율(%) (기본 50).",
                v => c.Party2MobHealthPercent = v);
            BindLive(config, "General", "party2DamageTakenReducePercent", c.Party2DamageTakenReducePercent,
                "EN: Rifts opened by a 2-person party: damage taken by monsters is reduced by this percent (default 10). / KO: 2인 파티로 연 균열에서 몬스터가 받는 피해 감소율(%) (기본 10).",
                v => c.Party2DamageTakenReducePercent = v);
            BindLive(config, "General", "party2AttackPowerPercent", c.Party2AttackPowerPercent,
                "EN: Rifts opened by a 2-person party: monster attack power increase in percent (default 20). / KO: 2인 파티로 연 균열에서 몬스터 공격력 증가율(%) (기본 20).",
                v => c.Party2AttackPowerPercent = v);
            // The event per-player percentages write into global.Event, a separate object from c,
            // and are also stored unclamped.
            BindLive(config, "General", "eventHealthPercentPerExtraPlayer", global.Event.HealthPercentPerExtraPlayer,
                "EN: Event Rifts (riftopen): monster max HP increase in percent for each player in the arena beyond the first (default 50). / KO: 이벤트 균열(riftopen): 아레나 안 인원이 1명 늘 때마다 몬스터 체력 증가율(%) (기본 50).",
                v => global.Event.HealthPercentPerExtraPlayer = v);
            BindLive(config, "General", "eventAttackPercentPerExtraPlayer", global.Event.AttackPercentPerExtraPlayer,
                "EN: Event Rifts (riftopen): monster attack power increase in percent for each player in the arena beyond the first (default 20). / KO: 이벤트 균열(riftopen): 아레나 안 인원이 1명 늘 때마다 몬스터 공격력 증가율(%) (기본 20).",
                v => global.Event.AttackPercentPerExtraPlayer = v);
            BindLive(config, "General", "eventMobCountPercentPerExtraPlayer", global.Event.MobCountPercentPerExtraPlayer,
                "EN: Event Rifts (riftopen): wave monster count increase in percent for each player in the arena beyond the first, bosses excluded (default 60). / KO: 이벤트 균열(riftopen): 아레나 안 인원이 1명 늘 때마다 웨이브 몬스터 수 증가율(%), 보스 제외 (기본 60).",
                v => global.Event.MobCountPercentPerExtraPlayer = v);
            // Only the on/off flag lives here. The amounts restored come from the three clearHeal
            // percentages below.
            BindLive(config, "General", "healOnWaveClear", c.HealOnWaveClear,
                "EN: Fully restore health, stamina and eitr of all players in the arena when a wave ends (all biomes). With CaptainSkillTree installed the Paladin heal VFX/SFX also plays. Default: true. / KO: 웨이브가 끝날 때마다 아레나 안 모든 플레이어 체력·스태미나·에이트르를 100% 회복(모든 바이옴). 캡틴스킬트리 설치 시 성기사 힐 VFX/사운드도 재생. 기본값: true.",
                v => c.HealOnWaveClear = v);
            // The six heal rows below clamp inside their apply lambdas through
            // GeneralConfig.ClampPercent. The field stays in range, but the entry itself keeps
            // whatever the file holds; a stored 150 stays 150 in the file while the field gets the
            // clamped value.
            BindLive(config, "General", "clearHealHealthPercent", c.ClearHealHealthPercent,
                "EN: Wave clear heal (needs healOnWaveClear): health restored as a percentage of max health (0-100, default 100). / KO: 웨이브 클리어 회복(healOnWaveClear 필요): 체력 회복량(최대 체력 대비 %, 0~100, 기본 100).",
                v => c.ClearHealHealthPercent = GeneralConfig.ClampPercent(v));
            BindLive(config, "General", "clearHealStaminaPercent", c.ClearHealStaminaPercent,
                "EN: Wave clear heal (needs healOnWaveClear): stamina restored as a percentage of max stamina (0-100, default 100). / KO: 웨이브 클리어 회복(healOnWaveClear 필요): 스태미나 회복량(최대 스태미나 대비 %, 0~100, 기본 100).",
                v => c.ClearHealStaminaPercent = GeneralConfig.ClampPercent(v));
            BindLive(config, "General", "clearHealEitrPercent", c.ClearHealEitrPercent,
                "EN: Wave clear heal (needs healOnWaveClear): eitr restored as a percentage of max eitr (0-100, default 100). / KO: 웨이브 클리어 회복(healOnWaveClear 필요): 에이트르 회복량(최대 에이트르 대비 %, 0~100, 기본 100).",
                v => c.ClearHealEitrPercent = GeneralConfig.ClampPercent(v));
            BindLive(config, "General", "respawnHealHealthPercent", c.RespawnHealHealthPercent,
                "EN: Respawn inside the arena: health restored as a percentage of max health (0-100, default 100). / KO: 아레나 안 부활: 체력 회복량(최대 체력 대비 %, 0~100, 기본 100).",
                v => c.RespawnHealHealthPercent = GeneralConfig.ClampPercent(v));
            BindLive(config, "General", "respawnHealStaminaPercent", c.RespawnHealStaminaPercent,
                "EN: Respawn inside the arena: stamina restored as a percentage of max stamina (0-100, default 100). / KO: 아레나 안 부활: 스태미나 회복량(최대 스태미나 대비 %, 0~100, 기본 100).",
                v => c.RespawnHealStaminaPercent = GeneralConfig.ClampPercent(v));
            BindLive(config, "General", "respawnHealEitrPercent", c.RespawnHealEitrPercent,
                "EN: Respawn inside the arena: eitr restored as a percentage of max eitr (0-100, default 100). / KO: 아레나 안 부활: 에이트르 회복량(최대 에이트르 대비 %, 0~100, 기본 100).",
                v => c.RespawnHealEitrPercent = GeneralConfig.ClampPercent(v));
            // Stored without clamping. Values above 100 reach the field as written.
            BindLive(config, "General", "waveDropPercent", c.WaveDropPercent,
                "EN: Drop chance AND amount of the wave/floor monsters inside every Rift (not the boss), as one percentage of the normal loot: 100 = vanilla, 15 = on average 15% of the normal loot. Default: 15. / KO: 모든 균열의 웨이브/층 몬스터(보스 제외) 드랍 확률 및 수량을 합친 비율(%): 100 = 바닐라 그대로, 15 = 평소 드랍의 평균 15%. 기본값: 15.",
                v => c.WaveDropPercent = v);
            BindLive(config, "General", "waveExpPercent", c.WaveExpPercent,
                "EN: EpicMMO experience for monsters killed inside a Rift arena (wave/floor monsters AND the boss), as a percentage of the normal experience: 100 = unchanged, 25 = a quarter. Needs EpicMMOSystem. Default: 25. / KO: 균열 아레나 안에서 잡은 몬스터(웨이브/층 몬스터와 보스)의 EpicMMO 경험치 비율(%): 100 = 그대로, 25 = 4분의 1. EpicMMOSystem 필요. 기본값: 25.",
                v => c.WaveExpPercent = v);
            // The three cap flags carry orders 80, 79 and 78, with the record board at 77, so they
            // stay together in the section in a fixed order.
            BindLive(config, "General", "levelCapEnabled", c.LevelCapEnabled,
                "EN: Level cap: experience is limited to the maxPlayerLevel of the lowest biome whose Rift has not been broken through yet (clear that biome's Rift solo at its minimum level or higher, or as a duo at that level or higher, to move on; biomes whose max level you already exceed count as broken through automatically). Default: false. / KO: 레벨 제한: 아직 돌파하지 못한 가장 낮은 지역의 maxPlayerLevel까지만 경험치를 얻습니다(그 지역 균열을 1인은 지역 최소 레벨 이상, 2인은 그 레벨 이상에서 클리어하면 다음으로 진행하며, 이미 최대 레벨을 넘은 지역은 자동으로 돌파로 봅니다). 기본값: false.",
                v => c.LevelCapEnabled = v, 80);
            BindLive(config, "General", "equipCapEnabled", c.EquipCapEnabled,
                "EN: Equip cap: gear from biomes more than one step beyond your lowest unbroken Rift gate cannot be equipped (e.g. Meadows not broken -> Black Forest gear max). Independent of levelCapEnabled and craftCapEnabled. Default: false. / KO: 장비 착용 제한: 아직 돌파하지 못한 가장 낮은 지역의 다음 한 단계 지역 장비까지만 착용할 수 있습니다(예: 목초지 미돌파 -> 검은숲 장비까지). levelCapEnabled, craftCapEnabled와 별개로 켜고 끕니다. 기본값: false.",
                v => c.EquipCapEnabled = v, 79);
            BindLive(config, "General", "craftCapEnabled", c.CraftCapEnabled,
                "EN: Craft cap: gear from biomes more than one step beyond your lowest unbroken Rift gate can be neither crafted nor upgraded (repairing is still allowed). Independent of levelCapEnabled and equipCapEnabled. Default: false. / KO: 장비 제작 제한: 아직 돌파하지 못한 가장 낮은 지역의 다음 한 단계 지역 장비까지만 제작·업그레이드할 수 있습니다(수리는 가능). levelCapEnabled, equipCapEnabled와 별개로 켜고 끕니다. 기본값: false.",
                v => c.CraftCapEnabled = v, 78);
            BindLive(config, "General", "recordBoardEnabled", c.RecordBoardEnabled,
                "EN: Show the record board next to the Rift altars. false = the board is not visible at all (records are still saved). Applies immediately. Default: true. / KO: 균열 제단 앞 기록 게시판 표시. false면 게시판이 아예 보이지 않습니다(기록은 계속 저장됨). 바로 적용됩니다. 기본값: true.",
                v => c.RecordBoardEnabled = v, 77);
            // The three distance bands below are written independently. Nothing here forces near <
            // mid < far, so keeping the defaults 8, 13 and 20 in ascending order is up to whoever
            // edits them.
            BindLive(config, "General", "distReduceNearRange", c.DistReduceNearRange,
                "EN: Boss skill damage reduction tier 1: boss-to-player distance in meters below which distReduceNearPercent applies (default 8). / KO: 보스 스킬 거리별 감소 1구간: 이 거리(m) 미만이면 distReduceNearPercent 적용(기본 8).",
                v => c.DistReduceNearRange = v);
            BindLive(config, "General", "distReduceNearPercent", c.DistReduceNearPercent,
                "EN: Boss skill damage reduction (%) under distReduceNearRange (default 30). / KO: distReduceNearRange 미만일 때 보스 스킬 피해 감소율(%) (기본 30).",
                v => c.DistReduceNearPercent = v);
            BindLive(config, "General", "distReduceMidRange", c.DistReduceMidRange,
                "EN: Boss skill damage reduction tier 2: distance in meters below which distReduceMidPercent applies (default 13). / KO: 보스 스킬 거리별 감소 2구간: 이 거리(m) 미만이면 distReduceMidPercent 적용(기본 13).",
                v => c.DistReduceMidRange = v);
            BindLive(config, "General", "distReduceMidPercent", c.DistReduceMidPercent,
                "EN: Boss skill damage reduction (%) under distReduceMidRange (default 35). / KO: distReduceMidRange 미만일 때 보스 스킬 피해 감소율(%) (기본 35).",
                v => c.DistReduceMidPercent = v);
            BindLive(config, "General", "distReduceFarRange", c.DistReduceFarRange,
                "EN: Boss skill damage reduction tier 3: distance in meters below which distReduceFarPercent applies; beyond it there is no reduction (default 20). / KO: 보스 스킬 거리별 감소 3구간: 이 거리(m) 미만이면 distReduceFarPercent 적용, 그 이상은 감소 없음(기본 20).",
                v => c.DistReduceFarRange = v);
            BindLive(config, "General", "distReduceFarPercent", c.DistReduceFarPercent,
                "EN: Boss skill damage reduction (%) under distReduceFarRange (default 20). / KO: distReduceFarRange 미만일 때 보스 스킬 피해 감소율(%) (기본 20).",
                v => c.DistReduceFarPercent = v);
            // Bound with ConfigFile.Bind directly instead of BindLive, so this entry is never
            // passed to RiftConfigSync.Track. The AcceptableValueRange limits what the
            // Configuration Manager offers to 0 to 100.
            var volume = config.Bind("General", "masterVolumePercent", c.MasterVolumePercent,
                new ConfigDescription(
                    "EN: Master volume (%) for every sound made by the Rift mod (0-100, default 40). Applies from the next sound played. Per-client setting, not synced from the server. / KO: Rift 모드가 내는 모든 소리의 마스터 음량(%) (0~100, 기본 40). 다음 재생부터 바로 적용됩니다. 각 클라이언트 설정이며 서버에서 동기화하지 않습니다.",
                    new AcceptableValueRange<double>(0, 100)));
            // The value is clamped again in code because the file can hold out-of-range text the
            // range attribute does not rewrite. For example, a stored 150 becomes 100 and -5
            // becomes 0.
            c.MasterVolumePercent = Math.Max(0, Math.Min(100, volume.Value));
            // Repeats the same clamp on every change so the field never leaves 0 to 100.
            volume.SettingChanged += (_, __) => c.MasterVolumePercent = Math.Max(0, Math.Min(100, volume.Value));
            // These components receive the same ConfigFile and section name, so their entries
            // appear under General next to the rows above.
            LivesHudSettings.Bind(config, "General");
            RiftBoardSettings.Bind(config, "General");
            AshShieldSfx.Bind(config, "General");
            AshChargeSfx.Bind(config, "General");
            AshRoarSfx.Bind(config, "General");
            AshFlurrySfx.Bind(config, "General");
            AshEclipseSfx.Bind(config, "General");
            AshHolySfx.Bind(config, "General");
        }

        /// <summary>
        /// Builds the section name for a tier by upper-casing only the first character with the
        /// invariant culture. For example, "meadows" becomes "Meadows". An empty id throws, because
        /// id[0] does not exist.
        /// </summary>
        private static string TierSection(string id)
        {
            return char.ToUpperInvariant(id[0]) + id.Substring(1);
        }

        /// <summary>
        /// Binds each tier's boss rows: a read-only HP preview, the HP multiplier, damage, damage
        /// reduction and level, followed by six RingWaveDamage rows. The legacy HP percentage and
        /// the wave damage migration are handled here.
        /// </summary>
        private static void BindTierBossHealth(ConfigFile config, RiftGlobalConfig global)
        {
            foreach (TierConfig t in Plugin.Tiers)
            {
                // A tier whose BossHealthPercent is zero or below gets no boss rows at all, and no
                // RingWaveDamage rows either, because the whole iteration is skipped.
                if (t.BossHealthPercent <= 0)
                    continue;

                string section = TierSection(t.TierId);
                // a legacy bossHealthPercent found in the file becomes the multiplier's default
                double mult = t.BossHealthPercent / 100.0;
                // Reads the tier's old bossHealthPercent straight from the file text. The result
                // is 0 when the line is missing or unreadable.
                double legacy = ReadOldBossHealthPercent(config.ConfigFilePath, section);
                // A positive legacy value replaces the default. For example, bossHealthPercent =
                // 300 yields a default multiplier of 3. This only changes the default: once
                // bossHealthMultiplier is already stored in the file, BepInEx returns the stored
                // value instead.
                if (legacy > 0) mult = legacy / 100.0;

                // The apply lambda converts back to percent, so choosing 5 stores 500 in
                // BossHealthPercent. Order 101 keeps the row just below the preview row at 102.
                var mEntry = BindLive(config, section, "bossHealthMultiplier", mult,
                    "EN: Boss max HP multiplier on the vanilla base HP x boss level (5 = 5x; 2-person parties add the General % on top). / KO: 보스 최대 체력 배수(바닐라 기본 체력 x 보스 레벨에 곱함, 5 = 5배, 2인 파티는 General 증가율이 추가로 곱해짐).", v => t.BossHealthPercent = v * 100, 101);
                // Returns null when the tier has no vanilla HP to preview. The multiplier's own
                // change hook is attached inside this call.
                Action refreshHealth = BindBossHealthDisplay(config, t, global, mEntry);
                BindLive(config, section, "bossDamagePercent", t.BossDamagePercent,
                    "EN: Boss attack power as % of vanilla (100 = unchanged). / KO: 보스 공격력(바닐라 대비 %, 100 = 변경 없음).", v => t.BossDamagePercent = v, 99);
                BindLive(config, section, "bossDamageReducePercent", t.BossDamageReducePercent,
                    "EN: Damage reduction (%) the boss takes from all damage types. / KO: 보스가 받는 모든 피해 종류에 대한 피해 감소율(%).", v => t.BossDamageReducePercent = v, 98);
                // Kept in levelEntry so that a level change can refresh the HP preview, because
                // the preview depends on the boss level as well as the multiplier.
                var levelEntry = BindLive(config, section, "bossLevel", t.BossLevel,
                    "EN: Final boss level in this Rift. This is an absolute level, NOT a bonus added to the base level: 0 = use the base level from the tier JSON (Meadows 15, Black Forest 3), above 0 = the boss spawns at exactly this level. CLLC boss level and affixes are not applied. / KO: 이 균열 보스의 최종 레벨. 기본 레벨에 더해지는 추가분이 아니라 절대값입니다: 0이면 티어 JSON의 기본 레벨(목초지 15, 검은숲 3)을 그대로 쓰고, 0보다 크면 보스가 정확히 이 레벨로 소환됩니다. CLLC 보스 레벨/접미사는 적용되지 않음.", v => t.BossLevel = v, 97);
                // Runs only when a preview row was created. Otherwise there is nothing to refresh.
                if (refreshHealth != null)
                {
                    // Keeps the preview correct when the level changes, complementing the
                    // multiplier hook added in BindBossHealthDisplay.
                    levelEntry.SettingChanged += (_, __) => refreshHealth();
                    // The preview was first computed before bossLevel was bound. Now that BindLive
                    // has applied the stored level to t.BossLevel, it is recomputed so it does not
                    // show the level from the tier data.
                    refreshHealth();
                }

                // wave damage lists still holding the legacy defaults move to the current defaults
                string[] names = { "<=8m", "<=13m", "<=20m", "<=30m", "<=35m", "beyond" };
                // The migration and the six rows only work on a six-element list. Any other length
                // skips them, and since this is the last step of the iteration, that tier simply
                // ends here.
                if (t.WaveDamagePercents.Length != names.Length)
                    continue;
                // When the in-memory list still holds the old numbers, the new ones are copied
                // into the same array before binding. They then become the defaults written for
                // keys the file does not yet have.
                if (SameValues(t.WaveDamagePercents, LegacyWaveDamage)) Array.Copy(DefaultWaveDamage, t.WaveDamagePercents, names.Length);
                var damage = new ConfigEntry<double>[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    // Each lambda needs its own copy of the index. The for-loop variable is shared
                    // by all iterations, so capturing i directly would make every lambda write to
                    // index 6 after the loop ends.
                    int index = i;
                    // Keys are numbered 1 to 6, while the distance band text appears only in the
                    // description. Renaming a band therefore leaves stored values intact.
                    damage[i] = BindLive(config, section, "RingWaveDamage" + (i + 1),
                        t.WaveDamagePercents[i],
                        "EN: Boss wave damage as a fraction of the player's max HP for distance " + names[i] + " from the boss (0.15 = 15%). / KO: 보스와의 거리 " + names[i] + " 구간 웨이브 피해율(플레이어 최대 체력 비율, 0.15 = 15%).", v => t.WaveDamagePercents[index] = v);
                }
                // Handles a file that already stored the old numbers. Binding returned those, so
                // when all six entry values match LegacyWaveDamage, each is set to the new
                // default. Setting Value raises the entry's SettingChanged, which runs the apply
                // lambda and updates t.WaveDamagePercents as well. For example, stored 0.05 to
                // 0.25 becomes 0.15 to 0.35.
                if (SameValues(Array.ConvertAll(damage, e => e.Value), LegacyWaveDamage))
                {
                    for (int i = 0; i < damage.Length; i++) damage[i].Value = DefaultWaveDamage[i];
                }
            }
        }

        /// <summary>Legacy per-tier bossHealthPercent from the file's current section, 0 if absent.</summary>
        private static double ReadOldBossHealthPercent(string path, string section)
        {
            // Any failure while reading the file, such as a missing path or an I/O error, is
            // swallowed and leads to the 0 return below. A missing legacy value and an unreadable
            // file are treated the same.
            try
            {
                bool inSection = false;
                foreach (string raw in System.IO.File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    // Any line opening with a bracket starts a new section. inSection turns true
                    // only for an exact "[Name]" match, so lines from other tiers' sections are
                    // ignored.
                    if (line.StartsWith("["))
                    {
                        inSection = line == "[" + section + "]";
                        continue;
                    }
                    if (!inSection || !line.StartsWith("bossHealthPercent"))
                        continue;
                    // eq must be past the first character, so a line without '=' (IndexOf returns
                    // -1) is skipped.
                    int eq = line.IndexOf('=');
                    double v;
                    // Parsed with the invariant culture so "300.5" reads the same under any system
                    // locale. An unparsable value does not stop the scan; a later matching line in
                    // the section can still supply a number.
                    if (eq > 0 && double.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        return v;
                }
            }
            catch (Exception)
            {
            }
            // Zero tells BindTierBossHealth to keep the multiplier derived from BossHealthPercent.
            return 0;
        }

        /// <summary>
        /// Read-only row above bossHealthMultiplier with the boss's real max HP for each party size,
        /// recomputed whenever the multiplier changes.
        /// </summary>
        private static Action BindBossHealthDisplay(ConfigFile config, TierConfig t, RiftGlobalConfig global, ConfigEntry<double> healthMultiplier)
        {
            // Without a positive vanilla HP the preview cannot be computed. No row is created, and
            // the null result tells the caller to skip level-change wiring.
            if (BossHealthPreview.VanillaHealth(t) <= 0) return null;

            // A string entry whose text is replaced on every refresh, so anything stored in the
            // file for it is overwritten at once. Order 102 places it above the multiplier at 101.
            // It is bound directly, not through BindLive, so it is not registered with
            // RiftConfigSync.Track.
            var display = config.Bind(TierSection(t.TierId), "bossHealth", "",
                new ConfigDescription(
                    "EN: Read-only. Boss max HP calculated from the multiplier below (solo / 2-person). / KO: 수정 불가. 아래 배수로 계산한 보스 최대 체력(1인 / 2인 파티).",
                    null,
                    new ConfigurationManagerAttributes { Order = 102, ReadOnly = true, CustomDrawer = DrawWhite }));
            // Reads t and global when it runs, not when it is created. Because the BindLive apply
            // lambdas update t's fields before SettingChanged handlers run later, the preview
            // shows the current multiplier and level.
            void refresh() { display.Value = BossHealthPreview.Format(t, global); }

            // Fills the row once so it is not blank before any change.
            refresh();
            // Covers multiplier edits. Level edits are hooked by the caller using the returned
            // action.
            healthMultiplier.SettingChanged += (_, __) => refresh();
            // The caller uses this to recompute after bossLevel is bound and whenever it changes.
            return refresh;
        }

        /// <summary>Label style used by DrawWhite: white text.</summary>
        private static GUIStyle _whiteStyle;

        /// <summary>Same numbers within float noise; tells a legacy default list apart from user edits.</summary>
        private static bool SameValues(double[] a, double[] b)
        {
            // Lists of different length never count as equal, so a tier with more or fewer bands
            // is never migrated.
            if (a.Length != b.Length) return false;
            // Allows a difference of up to 1e-9 per element, so a value that round-trips through
            // the file as 0.1000000000000001 still matches 0.1. Anything further apart counts as a
            // user edit.
            for (int i = 0; i < a.Length; i++) if (Math.Abs(a[i] - b[i]) > 1e-9) return false;
            return true;
        }

        /// <summary>
        /// Custom drawer for the read-only bossHealth row. It shows the entry's text as a plain
        /// white label instead of an edit field.
        /// </summary>
        private static void DrawWhite(ConfigEntryBase entry)
        {
            // The style is built on the first draw, where GUI.skin can be read during OnGUI, and
            // then reused for every later frame and every tier.
            if (_whiteStyle == null)
            {
                _whiteStyle = new GUIStyle(GUI.skin.label) { wordWrap = false };
                _whiteStyle.normal.textColor = Color.white;
            }
            // BoxedValue is cast to string with an empty-string fallback, so a non-string or null
            // value draws an empty label instead of throwing.
            GUILayout.Label(entry.BoxedValue as string ?? "", _whiteStyle, GUILayout.ExpandWidth(true));
        }

        /// <summary>
        /// Binds a level row, and an optional max-level row, for every non-boss spawn in every wave
        /// of each tier's normal difficulty.
        /// </summary>
        private static void BindTierWaveLevels(ConfigFile config)
        {
            foreach (TierConfig t in Plugin.Tiers)
            {
                // Tiers without a "normal" difficulty get no wave level rows.
                if (!t.Difficulties.TryGetValue("normal", out DifficultyConfig d))
                    continue;

                foreach (FloorConfig f in d.Floors)
                {
                    for (int wi = 0; wi < f.Waves.Count; wi++)
                    {
                        for (int si = 0; si < f.Waves[wi].Spawns.Count; si++)
                        {
                            SpawnEntryConfig sp = f.Waves[wi].Spawns[si];
                            // Boss spawns are skipped; the boss level is controlled by the
                            // bossLevel row in BindTierBossHealth.
                            if (sp.IsBoss)
                                continue;

                            // Floor uses the floor's own number, the wave is its 1-based position,
                            // and the suffix is the 1-based spawn position, added only after the
                            // first. For example, floor 2, third wave, second spawn of prefab X
                            // gives "Floor2_Wave3_X_2". Reordering spawns or waves in the tier
                            // data therefore moves stored values to other spawns.
                            string key = string.Format("Floor{0}_Wave{1}_{2}{3}",
                                f.Floor, wi + 1, sp.Prefab, si > 0 ? "_" + (si + 1) : "");
                            string section = TierSection(t.TierId);
                            // sp is declared inside the loop, so each lambda writes the level of
                            // its own spawn object.
                            BindLive(config, section, key + "_Level", sp.Level,
                                string.Format("EN: Level of {0} in floor {1} wave {2} (minimum level if a LevelMax is set). / KO: {3}층 {4}웨이브 {5}의 레벨(LevelMax가 있으면 최소 레벨).",
                                    sp.Prefab, f.Floor, wi + 1, f.Floor, wi + 1, sp.Prefab), v => sp.Level = v);
                            // The max-level row exists only when LevelMax was above zero when Bind
                            // ran. A spawn with no range gets just the single level row.
                            if (sp.LevelMax > 0)
                                BindLive(config, section, key + "_LevelMax", sp.LevelMax,
                                    string.Format("EN: Maximum level of {0} in floor {1} wave {2}. / KO: {3}층 {4}웨이브 {5}의 최대 레벨.",
                                        sp.Prefab, f.Floor, wi + 1, f.Floor, wi + 1, sp.Prefab), v => sp.LevelMax = v);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Binds radius and damage rows for each ground_eruption phase in each floor of the normal
        /// difficulty. Phases are numbered in the order they appear in a floor.
        /// </summary>
        private static void BindTierGroundSkill(ConfigFile config)
        {
            foreach (TierConfig t in Plugin.Tiers)
            {
                if (!t.Difficulties.TryGetValue("normal", out DifficultyConfig d))
                    continue;

                foreach (FloorConfig f in d.Floors)
                {
                    // The counter restarts for every floor, so phase numbering in the keys is per
                    // floor.
                    int eruptionNo = 0;
                    foreach (PhaseConfig p in f.Phases)
                    {
                        // Only ground_eruption phases that have a Params dictionary are bound.
                        // Others are skipped without advancing the counter.
                        if (p.SkillId != "ground_eruption" || p.Params == null)
                            continue;
                        eruptionNo++;
                        PhaseConfig phase = p;
                        string section = TierSection(t.TierId);
                        string prefix = "GroundEruption_Phase" + eruptionNo + "_";
                        // ParamNum supplies the value in Params, or the given fallback when the
                        // key is missing. Because the apply lambda runs once immediately, each of
                        // these three keys is always present in Params as a double after binding,
                        // even if the tier data lacked it.
                        BindLive(config, section, prefix + "BossRadius", ParamNum(phase, "radius", 8),
                            "EN: Ground Eruption circle radius (m) under the boss. / KO: 땅 폭발 보스 발밑 원 반경(m).", v => phase.Params["radius"] = v);
                        BindLive(config, section, prefix + "PlayerRadius", ParamNum(phase, "playerRadius", 5),
                            "EN: Ground Eruption circle radius (m) under each player. / KO: 땅 폭발 유저 발밑 원 반경(m).", v => phase.Params["playerRadius"] = v);
                        BindLive(config, section, prefix + "DamagePercentOfMaxHealth", ParamNum(phase, "damagePercentOfMaxHealth", 0.2),
                            "EN: Ground Eruption damage as a fraction of the player's max HP (0.2 = 20%). / KO: 땅 폭발 피해(플레이어 최대 체력 비율, 0.2 = 20%).", v => phase.Params["damagePercentOfMaxHealth"] = v);
                    }
                }
            }
        }

        /// <summary>
        /// Binds the tuning rows for the swamp boss skills, chosen by each phase's SkillId. Unlike
        /// the ground eruption rows, these keys carry no floor or phase number, so each skill gets
        /// a single set of keys per tier section.
        /// </summary>
        private static void BindTierSwampSkills(ConfigFile config)
        {
            foreach (TierConfig t in Plugin.Tiers)
            {
                if (!t.Difficulties.TryGetValue("normal", out DifficultyConfig d))
                    continue;

                foreach (FloorConfig f in d.Floors)
                {
                    foreach (PhaseConfig p in f.Phases)
                    {
                        // Phases without Params are skipped whatever their skill, because every
                        // lambda below writes into that dictionary.
                        if (p.Params == null)
                            continue;
                        PhaseConfig phase = p;
                        string section = TierSection(t.TierId);
                        // SkillIds not listed here bind nothing.
                        switch (p.SkillId)
                        {
                            case "poison_mire":
                                // As with the ground eruption rows, the immediate apply writes
                                // each value into Params as a double, replacing what the tier data
                                // held under that key.
                                BindLive(config, section, "PoisonMire_Radius", ParamNum(phase, "radius", 2.5),
                                    "EN: Poison Mire puddle radius (m); also used by the puddles added to Bone Spike and Spore Orbs. / KO: 독 늪 웅덩이 반경(m). 뼈 가시/포자 구체와 함께 나오는 웅덩이에도 같은 값이 적용됩니다.", v => phase.Params["radius"] = v);
                                BindLive(config, section, "PoisonMire_PoolCount", ParamNum(phase, "poolCount", 8),
                                    "EN: Number of Poison Mire puddles per cast in phase 1 (placed apart around players and the boss). / KO: 1페이즈 독 늪 웅덩이 개수(플레이어/보스 주변에 겹치지 않게).", v => phase.Params["poolCount"] = v);
                                BindLive(config, section, "PoisonMire_ActiveDuration", ParamNum(phase, "activeDuration", 8),
                                    "EN: Seconds a Poison Mire puddle stays active. / KO: 독 늪 웅덩이 유지 시간(초).", v => phase.Params["activeDuration"] = v);
                                BindLive(config, section, "PoisonMire_TickPercentOfMaxHealth", ParamNum(phase, "tickPercentOfMaxHealth", 0.03),
                                    "EN: Poison Mire damage per second as a fraction of the player's max HP (0.03 = 3%). / KO: 독 늪 초당 피해(플레이어 최대 체력 비율, 0.03 = 3%).", v => phase.Params["tickPercentOfMaxHealth"] = v);
                                BindLive(config, section, "PoisonMire_PurpleRatio", ParamNum(phase, "purpleRatio", 0.3),
                                    "EN: Share of the puddles that are harmless purple jar-filling puddles during the Poison Jar Ritual (0.3 = 30%, at least 1 per player). / KO: 독 항아리 의식 중 항아리를 채우는 보라 웅덩이(피해 없음)의 비율(0.3 = 30%, 인원당 최소 1개).", v => phase.Params["purpleRatio"] = v);
                                BindLive(config, section, "PoisonMire_LightPoolCount", ParamNum(phase, "lightPoolCount", 3),
                                    "EN: Number of Poison Mire puddles per cast in phase 3 (kept light). / KO: 3페이즈 독 늪 웅덩이 개수(가볍게 유지).", v => phase.Params["lightPoolCount"] = v);
                                break;
                            case "bone_cycle":
                                BindLive(config, section, "BoneCycle_RestSeconds", ParamNum(phase, "restSeconds", 15),
                                    "EN: Bonemass phase 3: seconds Bonemass stops ALL attacks after each round of 3 gimmicks (attack now!). / KO: 본매스 3페이즈: 기믹 3종 한 라운드가 끝난 뒤 본매스가 모든 공격을 멈추는 시간(초, 이때 공격하세요).", v => phase.Params["restSeconds"] = v);
                                BindLive(config, section, "BoneCycle_GimmickGapSeconds", ParamNum(phase, "gimmickGapSeconds", 4),
                                    "EN: Bonemass phase 3: breather seconds between two gimmicks (the boss may attack lightly). / KO: 본매스 3페이즈: 기믹과 기믹 사이 숨 고르기 시간(초, 이때 가벼운 공격이 나옵니다).", v => phase.Params["gimmickGapSeconds"] = v);
                                BindLive(config, section, "BoneCycle_EnrageBelowHp", ParamNum(phase, "enrageBelowHp", 0.25),
                                    "EN: Bonemass phase 3: below this boss HP fraction the patterns get harder and rests shorter (0.25 = 25%, 0 = never). / KO: 본매스 3페이즈: 보스 체력이 이 비율 이하면 패턴이 강해지고 휴식이 짧아집니다(0.25 = 25%, 0이면 끔).", v => phase.Params["enrageBelowHp"] = v);
                                break;
                            case "poison_breath":
                                BindLive(config, section, "PoisonBreath_DamagePercent", ParamNum(phase, "damagePercent", 0.45),
                                    "EN: Poison Breath damage per blast to a player not hidden behind a rock, as a fraction of max HP before armor (0.45 = 45%, 3 blasts). / KO: 독 숨결 1회 피해(바위 뒤에 숨지 못한 플레이어, 방어 전 최대 체력 비율, 0.45 = 45%, 3회 분출).", v => phase.Params["damagePercent"] = v);
                                BindLive(config, section, "PoisonBreath_ChargeSeconds", ParamNum(phase, "chargeSeconds", 5),
                                    "EN: Poison Breath: seconds from the start until the first blast (time to hide behind a rock). / KO: 독 숨결: 시작부터 첫 분출까지 시간(초, 바위 뒤로 숨을 시간).", v => phase.Params["chargeSeconds"] = v);
                                break;
                            case "mire_flood":
                                BindLive(config, section, "MireFlood_TickPercent", ParamNum(phase, "tickPercent", 0.035),
                                    "EN: Poison Flood damage per 0.5 s tick while standing on the ground, as a fraction of max HP before armor (0.035 = 3.5%). / KO: 독 늪 범람 틱(0.5초) 피해(바닥에 서 있을 때, 방어 전 최대 체력 비율, 0.035 = 3.5%).", v => phase.Params["tickPercent"] = v);
                                BindLive(config, section, "MireFlood_SafeHeight", ParamNum(phase, "safeHeight", 1.0),
                                    "EN: Poison Flood: a bone stair step must be at least this high (m) above the floor to be safe. / KO: 독 늪 범람: 안전하려면 뼈 계단 칸 윗면이 바닥에서 이 높이(m) 이상이어야 합니다.", v => phase.Params["safeHeight"] = v);
                                break;
                            case "bone_rope":
                                // The config key and the Params key differ here:
                                // BoneRope_DamagePercent writes "ropeDamagePercent".
                                // PoisonBeam_TickPercent below likewise writes "beamTickPercent".
                                BindLive(config, section, "BoneRope_DamagePercent", ParamNum(phase, "ropeDamagePercent", 0.30),
                                    "EN: Bone Rope damage per hit as a fraction of max HP before armor (0.30 = 30%); each client judges its own character. / KO: 뼈 줄넘기 피격 1회 피해(방어 전 최대 체력 비율, 0.30 = 30%, 각 클라이언트가 자기 캐릭터를 판정).", v => phase.Params["ropeDamagePercent"] = v);
                                BindLive(config, section, "BoneRope_SpeedScale", ParamNum(phase, "speedScale", 1.0),
                                    "EN: Bone Rope: multiplier on the bar rotation speeds (1 = default). / KO: 뼈 줄넘기: 막대 회전 속도 배율(1 = 기본).", v => phase.Params["speedScale"] = v);
                                break;
                            case "poison_beam_sweep":
                                BindLive(config, section, "PoisonBeam_TickPercent", ParamNum(phase, "beamTickPercent", 0.10),
                                    "EN: (Currently excluded from the cycle: bone_cycle.enableBeam is false.) Sweeping Poison Beam damage per 0.5 s tick on a red sector, as a fraction of max HP before armor (0.10 = 10%). / KO: (현재 순회 제외: bone_cycle.enableBeam이 false.) 회전 독 광선 틱(0.5초) 피해(빨강 구역, 방어 전 최대 체력 비율, 0.10 = 10%).", v => phase.Params["beamTickPercent"] = v);
                                BindLive(config, section, "PoisonBeam_SectorCount", ParamNum(phase, "sectorCount", 8),
                                    "EN: (Currently excluded from the cycle: bone_cycle.enableBeam is false.) Sweeping Poison Beam: number of sectors (even; half red, half blue safe). / KO: (현재 순회 제외: bone_cycle.enableBeam이 false.) 회전 독 광선 부채꼴 개수(짝수, 절반이 빨강/절반이 파랑 안전 구역).", v => phase.Params["sectorCount"] = v);
                                break;
                            case "poison_jar":
                                // The value is written as given. The description reads it as a
                                // reduction fraction, so 0.8 leaves 20% of the damage; nothing
                                // here keeps it between 0 and 1.
                                BindLive(config, section, "PoisonJar_DamageReduction", ParamNum(phase, "damageReduction", 0.8),
                                    "EN: Damage reduction of Bonemass' poison shield during the Poison Jar Ritual (0.8 = takes 20% damage). / KO: 독 항아리 의식 중 본매스 보호막의 피해 감소율(0.8 = 받는 피해 20%).", v => phase.Params["damageReduction"] = v);
                                BindLive(config, section, "PoisonJar_InstallInterval", ParamNum(phase, "installInterval", 15),
                                    "EN: Seconds between empty jars being placed above a player's head (one player each time). / KO: 머리 위 빈 항아리가 설치되는 간격(초, 한 번에 1명).", v => phase.Params["installInterval"] = v);
                                BindLive(config, section, "PoisonJar_JarSeconds", ParamNum(phase, "jarSeconds", 30),
                                    "EN: Time limit (s) of a jar above a head, restarted after each pour; at the end it bursts in the first ritual only (repeat rituals re-place it without penalty). / KO: 머리 위 항아리 제한시간(초). 붓을 때마다 다시 시작하고 끝나면 첫 의식에서만 폭발합니다(반복 의식은 페널티 없이 재설치).", v => phase.Params["jarSeconds"] = v);
                                // Only the base per-player count is exposed here. The step and
                                // solo values the description mentions stay as they are in Params.
                                BindLive(config, section, "PoisonJar_PerPlayerBase", ParamNum(phase, "perPlayerBase", 5),
                                    "EN: Base pours per player in the formula for the giant jar (grows by perPlayerStep per extra player; total = n x per-player, e.g. 2 players 12, 3 players 21). Solo (1 player) uses requiredSolo (default 4) instead. / KO: 거대 항아리 필요 횟수 공식의 1인당 기본 횟수(인원이 늘면 1인당 perPlayerStep만큼 늘고, 총합 = 인원 x 1인당, 예: 2인 12, 3인 21). 1인일 때는 이 공식 대신 requiredSolo(기본 4)가 적용됩니다.", v => phase.Params["perPlayerBase"] = v);
                                BindLive(config, section, "PoisonJar_StunSeconds", ParamNum(phase, "stunSeconds", 30),
                                    "EN: Seconds Bonemass is stunned (attacks stop, normal damage) after the jar hits. / KO: 항아리 명중 후 본매스 기절 시간(초, 모든 공격 정지, 정상 피해).", v => phase.Params["stunSeconds"] = v);
                                break;
                            case "bone_spike":
                                BindLive(config, section, "BoneSpike_MireCount", ParamNum(phase, "mireCount", 4),
                                    "EN: Poison Mire puddles added with each Bone Spike (one of them under a player). 0 = none. / KO: 뼈 가시와 동시에 만들 독 늪 개수(1개는 플레이어 발밑). 0이면 없음.", v => phase.Params["mireCount"] = v);
                                BindLive(config, section, "BoneSpike_LaneWidth", ParamNum(phase, "laneWidth", 2.5),
                                    "EN: Bone Spike lane width (m). / KO: 뼈 가시 레인 폭(m).", v => phase.Params["laneWidth"] = v);
                                BindLive(config, section, "BoneSpike_WarningDuration", ParamNum(phase, "warningDuration", 2.5),
                                    "EN: Bone Spike warning seconds. / KO: 뼈 가시 경고 시간(초).", v => phase.Params["warningDuration"] = v);
                                BindLive(config, section, "BoneSpike_DamagePercentOfMaxHealth", ParamNum(phase, "damagePercentOfMaxHealth", 0.18),
                                    "EN: Bone Spike damage as a fraction of the player's max HP (0.18 = 18%). / KO: 뼈 가시 피해(플레이어 최대 체력 비율, 0.18 = 18%).", v => phase.Params["damagePercentOfMaxHealth"] = v);
                                break;
                            case "thunderstorm":
                                BindLive(config, section, "Thunderstorm_Rounds", ParamNum(phase, "rounds", 6),
                                    "EN: Number of lightning rounds per Thunderstorm cast. / KO: 천둥 폭풍 1회당 낙뢰 라운드 수.", v => phase.Params["rounds"] = v);
                                BindLive(config, section, "Thunderstorm_ExtraStrikes", ParamNum(phase, "extraStrikes", 2),
                                    "EN: Extra random lightning spots per round (besides one under each player). / KO: 라운드마다 플레이어 발밑 외에 추가되는 무작위 낙뢰 지점 수.", v => phase.Params["extraStrikes"] = v);
                                BindLive(config, section, "Thunderstorm_StrikeRadius", ParamNum(phase, "strikeRadius", 3.5),
                                    "EN: Lightning circle radius (m). / KO: 낙뢰 원 반경(m).", v => phase.Params["strikeRadius"] = v);
                                BindLive(config, section, "Thunderstorm_WarningSeconds", ParamNum(phase, "warningSeconds", 1.4),
                                    "EN: Warning (charge) seconds of the first round; later rounds get shorter. / KO: 첫 라운드 경고(충전) 시간(초). 이후 라운드는 점점 짧아집니다.", v => phase.Params["warningSeconds"] = v);
                                BindLive(config, section, "Thunderstorm_DamagePercentOfMaxHealth", ParamNum(phase, "damagePercentOfMaxHealth", 0.16),
                                    "EN: Lightning damage as a fraction of the player's max HP (0.16 = 16%). / KO: 낙뢰 피해(플레이어 최대 체력 비율, 0.16 = 16%).", v => phase.Params["damagePercentOfMaxHealth"] = v);
                                break;
                            case "thorn_vine":
                                BindLive(config, section, "ThornVine_VinesPerPlayer", ParamNum(phase, "vinesPerPlayer", 2),
                                    "EN: Thorn Vines that chase each player per cast. / KO: 가시 덩굴 1회당 플레이어마다 추격하는 덩굴 수.", v => phase.Params["vinesPerPlayer"] = v);
                                BindLive(config, section, "ThornVine_ChaseSeconds", ParamNum(phase, "chaseSeconds", 2.4),
                                    "EN: Seconds a Thorn Vine chases the player before it burrows. / KO: 가시 덩굴이 땅속으로 사라지기 전 추격하는 시간(초).", v => phase.Params["chaseSeconds"] = v);
                                BindLive(config, section, "ThornVine_Speed", ParamNum(phase, "vineSpeed", 6.0),
                                    "EN: Thorn Vine crawl speed (m/s). / KO: 가시 덩굴 이동 속도(m/s).", v => phase.Params["vineSpeed"] = v);
                                BindLive(config, section, "ThornVine_SurfaceWarning", ParamNum(phase, "surfaceWarning", 0.9),
                                    "EN: Warning seconds of the circle where the vine surfaces. / KO: 덩굴이 솟는 원의 경고 시간(초).", v => phase.Params["surfaceWarning"] = v);
                                BindLive(config, section, "ThornVine_Radius", ParamNum(phase, "radius", 2.8),
                                    "EN: Radius (m) of the thorn circle where the vine surfaces. / KO: 덩굴이 솟는 가시 원 반경(m).", v => phase.Params["radius"] = v);
                                BindLive(config, section, "ThornVine_DamagePercentOfMaxHealth", ParamNum(phase, "damagePercentOfMaxHealth", 0.18),
                                    "EN: Thorn Vine damage as a fraction of the player's max HP (0.18 = 18%). / KO: 가시 덩굴 피해(플레이어 최대 체력 비율, 0.18 = 18%).", v => phase.Params["damagePercentOfMaxHealth"] = v);
                                break;
                            case "spore_orb":
                                BindLive(config, section, "SporeOrb_ComboMireCount", ParamNum(phase, "comboMireCount", 2),
                                    "EN: Poison Mire puddles added to the occasional Bone Spike during phase 3. / KO: 3페이즈 중간중간 뼈 가시와 함께 만들 독 늪 개수.", v => phase.Params["comboMireCount"] = v);
                                BindLive(config, section, "SporeOrb_MarkerRadius", ParamNum(phase, "markerRadius", 4.0),
                                    "EN: Spore Orb landing marker radius (m). / KO: 포자 구체 착탄 표시 반경(m).", v => phase.Params["markerRadius"] = v);
                                BindLive(config, section, "SporeOrb_FlightTime", ParamNum(phase, "flightTime", 1.8),
                                    "EN: Spore Orb flight seconds (warning time). / KO: 포자 구체 비행 시간(초, 경고 시간).", v => phase.Params["flightTime"] = v);
                                BindLive(config, section, "SporeOrb_DamagePercentOfMaxHealth", ParamNum(phase, "damagePercentOfMaxHealth", 0.15),
                                    "EN: Spore Orb damage as a fraction of the player's max HP (0.15 = 15%). / KO: 포자 구체 피해(플레이어 최대 체력 비율, 0.15 = 15%).", v => phase.Params["damagePercentOfMaxHealth"] = v);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Binds the red/blue role swap rows for each enabled tier that defines a RoleSwap block.
        /// Disabled tiers and tiers without the block get no rows.
        /// </summary>
        private static void BindRoleSwap(ConfigFile config)
        {
            foreach (TierConfig t in Plugin.Tiers)
            {
                // t.Enabled is read as it stands in the tier data, because per-tier enable flags
                // are not bound in this class.
                if (!t.Enabled || t.RoleSwap == null) continue;
                RoleSwapConfig rs = t.RoleSwap;
                string section = TierSection(t.TierId);
                BindLive(config, section, "RoleSwap_Enabled", rs.Enabled,
                    "EN: 'Red/Blue role swap' gimmick for 2-person party boss fights of this biome: one player glows red (can attack, but blocking hurts both), the other blue (blocking heals both, but hitting anything hurts both); the roles swap at random intervals. / KO: 이 바이옴 2인 파티 보스전의 '빨강/파랑 역할 전환' 기믹 사용 여부(빨강=공격만 가능, 막으면 둘 다 피해 / 파랑=막으면 둘 다 회복, 공격이 적중하면 둘 다 피해, 무작위 주기로 역할 교대).",
                    v => rs.Enabled = v);
                // Min and max seconds are stored independently. Nothing here keeps MinSeconds at
                // or below MaxSeconds.
                BindLive(config, section, "RoleSwap_MinSeconds", rs.MinSeconds,
                    "EN: Role swap: shortest seconds between swaps. / KO: 역할 전환 최소 간격(초).", v => rs.MinSeconds = v);
                BindLive(config, section, "RoleSwap_MaxSeconds", rs.MaxSeconds,
                    "EN: Role swap: longest seconds between swaps. / KO: 역할 전환 최대 간격(초).", v => rs.MaxSeconds = v);
                BindLive(config, section, "RoleSwap_PenaltyPercent", rs.PenaltyPercent,
                    "EN: Role swap: damage to BOTH players as % of each one's max HP when the rule is broken (the boss-distance damage reduction applies). / KO: 역할 전환 규칙 위반 시 두 플레이어가 각자 최대 체력의 몇 %를 입는지(보스 거리 감소 적용).",
                    v => rs.PenaltyPercent = v);
                BindLive(config, section, "RoleSwap_HealPercent", rs.HealPercent,
                    "EN: Role swap: heal to BOTH players as % of each one's max HP when the blue player blocks. / KO: 파랑이 막았을 때 두 플레이어가 각자 최대 체력의 몇 %를 회복하는지.",
                    v => rs.HealPercent = v);
            }
        }

        /// <summary>
        /// Binds the Twin Seals rows for each enabled tier that defines a TwinSeals block, writing
        /// straight into that block's fields.
        /// </summary>
        private static void BindTwinSeals(ConfigFile config)
        {
            foreach (TierConfig t in Plugin.Tiers)
            {
                if (!t.Enabled || t.TwinSeals == null) continue;
                TwinSealsConfig ts = t.TwinSeals;
                string section = TierSection(t.TierId);
                BindLive(config, section, "TwinSeals_Enabled", ts.Enabled,
                    "EN: 'Twin Seals' co-op gimmick for 2-person party boss fights of this biome: the boss gets an invulnerable shield and two seals appear; both players must stand on different seals together to break it. / KO: 이 바이옴 2인 파티 보스전 협동 기믹 '쌍둥이 봉인' 사용 여부(보스가 무적 보호막을 두르고 봉인 2개가 생기며, 두 사람이 서로 다른 봉인에 함께 서야 보호막이 깨집니다).",
                    v => ts.Enabled = v);
                BindLive(config, section, "TwinSeals_FirstDelay", ts.FirstDelay,
                    "EN: Twin Seals: seconds after the boss appears before the first seals. / KO: 쌍둥이 봉인: 보스 등장 후 첫 봉인까지 시간(초).", v => ts.FirstDelay = v);
                BindLive(config, section, "TwinSeals_Interval", ts.Interval,
                    "EN: Twin Seals: seconds between one gimmick ending and the next starting. / KO: 쌍둥이 봉인: 한 번 끝난 뒤 다음 봉인까지 시간(초).", v => ts.Interval = v);
                BindLive(config, section, "TwinSeals_ChannelSeconds", ts.ChannelSeconds,
                    "EN: Twin Seals: seconds both players must stand on the seals together (pauses if one steps off). / KO: 쌍둥이 봉인: 두 사람이 봉인 위에 함께 서 있어야 하는 시간(초, 한 명이 벗어나면 일시정지).", v => ts.ChannelSeconds = v);
                BindLive(config, section, "TwinSeals_TimeoutSeconds", ts.TimeoutSeconds,
                    "EN: Twin Seals: seconds before the seals explode if not cleared. / KO: 쌍둥이 봉인: 풀지 못하면 봉인이 폭발하기까지 시간(초).", v => ts.TimeoutSeconds = v);
                BindLive(config, section, "TwinSeals_StaggerSeconds", ts.StaggerSeconds,
                    "EN: Twin Seals success: boss stagger seconds. / KO: 쌍둥이 봉인 성공: 보스 경직 시간(초).", v => ts.StaggerSeconds = v);
                BindLive(config, section, "TwinSeals_VulnSeconds", ts.VulnSeconds,
                    "EN: Twin Seals success: seconds the boss takes extra damage. / KO: 쌍둥이 봉인 성공: 보스가 추가 피해를 받는 시간(초).", v => ts.VulnSeconds = v);
                // Extra damage is stored as a plain percentage with no clamp, like the other
                // percentages in this group.
                BindLive(config, section, "TwinSeals_VulnPercent", ts.VulnPercent,
                    "EN: Twin Seals success: extra damage the boss takes (%). / KO: 쌍둥이 봉인 성공: 보스가 추가로 받는 피해(%).", v => ts.VulnPercent = v);
                BindLive(config, section, "TwinSeals_HealPercent", ts.HealPercent,
                    "EN: Twin Seals success: heal to BOTH players as % of each one's max HP. / KO: 쌍둥이 봉인 성공: 두 플레이어가 각자 최대 체력의 몇 %를 회복하는지.", v => ts.HealPercent = v);
                BindLive(config, section, "TwinSeals_FailDamagePercent", ts.FailDamagePercent,
                    "EN: Twin Seals failure: damage to BOTH players as % of each one's max HP (boss-distance reduction applies). / KO: 쌍둥이 봉인 실패: 두 플레이어가 각자 최대 체력의 몇 %를 입는지(보스 거리 감소 적용).", v => ts.FailDamagePercent = v);
            }
        }

        /// <summary>
        /// Binds the Ember Relay rows for each enabled tier that has the block and whose Present
        /// flag is set. Present decides whether rows exist at all, while Enabled is the user-facing
        /// switch bound below.
        /// </summary>
        private static void BindEmberRelay(ConfigFile config)
        {
            foreach (TierConfig t in Plugin.Tiers)
            {
                EmberRelayConfig er = t.EmberRelay;
                // er is read before the null check; the Enabled and null tests come first in the
                // condition, so !er.Present is only evaluated on a non-null block.
                if (!t.Enabled || er == null || !er.Present) continue;
                string section = TierSection(t.TierId);
                BindLive(config, section, "EmberRelay_Enabled", er.Enabled,
                    "EN: 'Ember Relay' co-op gimmick for 2-person party boss fights of this biome: two totems appear; the player carrying the ember must light the PARTNER's totem in time, then the ember passes to the partner. / KO: 이 바이옴 2인 파티 보스전 협동 기믹 '불씨 릴레이' 사용 여부(토템 2개가 생기고, 불씨를 든 사람이 제한 시간 안에 파트너 쪽 토템에 불을 붙이면 불씨가 파트너에게 넘어갑니다).", v => er.Enabled = v);
                BindLive(config, section, "EmberRelay_FirstDelay", er.FirstDelay,
                    "EN: Ember Relay: seconds after the boss appears before the first relay. / KO: 불씨 릴레이: 보스 등장 후 첫 발동까지 시간(초).", v => er.FirstDelay = v);
                BindLive(config, section, "EmberRelay_Interval", er.Interval,
                    "EN: Ember Relay: seconds from one run ending until the next is allowed (it alternates with Chained Bond). / KO: 불씨 릴레이: 한 번 끝난 뒤 다음 발동까지 시간(초, 묶인 사슬과 번갈아 나옵니다).", v => er.Interval = v);
                BindLive(config, section, "EmberRelay_GapSeconds", er.GapSeconds,
                    "EN: Ember Relay: minimum seconds after ANY duo gimmick ended before this one may start. / KO: 불씨 릴레이: 어느 2인 기믹이든 끝난 뒤 이 기믹이 시작되기까지 최소 간격(초).", v => er.GapSeconds = v);
                BindLive(config, section, "EmberRelay_StepSeconds", er.StepSeconds,
                    "EN: Ember Relay: seconds the ember carrier has to light the partner's totem in each step. / KO: 불씨 릴레이: 단계마다 불씨를 든 사람이 파트너 토템에 불을 붙여야 하는 제한 시간(초).", v => er.StepSeconds = v);
                BindLive(config, section, "EmberRelay_IgniteSeconds", er.IgniteSeconds,
                    "EN: Ember Relay: seconds the carrier must stand at the totem to light it (progress decays when stepping away). / KO: 불씨 릴레이: 토템에 불을 붙이기 위해 서 있어야 하는 시간(초, 벗어나면 진행이 줄어듭니다).", v => er.IgniteSeconds = v);
                BindLive(config, section, "EmberRelay_FailDamagePercent", er.FailDamagePercent,
                    "EN: Ember Relay failure: damage to BOTH players as % of each one's max HP (boss-distance damage reduction applies, so standing close to the boss takes less). Default: 35. / KO: 불씨 릴레이 실패: 두 플레이어가 각자 최대 체력의 몇 %를 입는지(보스 거리 감소 적용, 보스와 가까우면 더 적게 들어갑니다). 기본값: 35.", v => er.FailDamagePercent = v);
                BindLive(config, section, "EmberRelay_SuccessHealPercent", er.SuccessHealPercent,
                    "EN: Ember Relay success: heal to BOTH players as % of each one's max HP. / KO: 불씨 릴레이 성공: 두 플레이어가 각자 최대 체력의 몇 %를 회복하는지.", v => er.SuccessHealPercent = v);
            }
        }

        /// <summary>
        /// Binds the Chained Bond rows under the same Present gate as Ember Relay. The two interval
        /// rows describe how the gimmicks alternate, but that alternation is handled elsewhere.
        /// </summary>
        private static void BindChainedBond(ConfigFile config)
        {
            foreach (TierConfig t in Plugin.Tiers)
            {
                // cb.Present is tested only after the null check, so a tier without the block
                // skips cleanly.
                ChainedBondConfig cb = t.ChainedBond;
                if (!t.Enabled || cb == null || !cb.Present) continue;
                string section = TierSection(t.TierId);
                BindLive(config, section, "ChainedBond_Enabled", cb.Enabled,
                    "EN: 'Chained Bond' co-op gimmick for 2-person party boss fights of this biome: a flame chain ties the two players together; stand on opposite sides of the boss within the chain length to burn him. / KO: 이 바이옴 2인 파티 보스전 협동 기믹 '묶인 사슬' 사용 여부(불꽃 사슬이 두 사람을 묶고, 사슬 길이 안에서 보스를 사이에 두고 서면 보스를 태웁니다).", v => cb.Enabled = v);
                BindLive(config, section, "ChainedBond_FirstDelay", cb.FirstDelay,
                    "EN: Chained Bond: seconds after the boss appears before the first chain. / KO: 묶인 사슬: 보스 등장 후 첫 발동까지 시간(초).", v => cb.FirstDelay = v);
                BindLive(config, section, "ChainedBond_Interval", cb.Interval,
                    "EN: Chained Bond: seconds from one run ending until the next is allowed (it alternates with Ember Relay). / KO: 묶인 사슬: 한 번 끝난 뒤 다음 발동까지 시간(초, 불씨 릴레이와 번갈아 나옵니다).", v => cb.Interval = v);
                BindLive(config, section, "ChainedBond_GapSeconds", cb.GapSeconds,
                    "EN: Chained Bond: minimum seconds after ANY duo gimmick ended before this one may start. / KO: 묶인 사슬: 어느 2인 기믹이든 끝난 뒤 이 기믹이 시작되기까지 최소 간격(초).", v => cb.GapSeconds = v);
                BindLive(config, section, "ChainedBond_DurationSeconds", cb.DurationSeconds,
                    "EN: Chained Bond: seconds to fully charge the chain before it explodes. / KO: 묶인 사슬: 사슬이 폭발하기 전에 충전을 마쳐야 하는 시간(초).", v => cb.DurationSeconds = v);
                BindLive(config, section, "ChainedBond_MaxLength", cb.MaxLength,
                    "EN: Chained Bond: maximum distance (m) between the two players before the chain starts to snap. / KO: 묶인 사슬: 사슬이 끊어지기 시작하는 두 사람 사이 최대 거리(m).", v => cb.MaxLength = v);
                BindLive(config, section, "ChainedBond_ChargeSeconds", cb.ChargeSeconds,
                    "EN: Chained Bond: seconds the chain must cross the boss to succeed. / KO: 묶인 사슬: 성공하려면 사슬이 보스를 지나는 상태를 유지해야 하는 시간(초).", v => cb.ChargeSeconds = v);
                BindLive(config, section, "ChainedBond_SnapDamagePercent", cb.SnapDamagePercent,
                    "EN: Chained Bond snap: damage to BOTH players as % of each one's max HP (boss-distance reduction applies). / KO: 묶인 사슬 끊김: 두 플레이어가 각자 최대 체력의 몇 %를 입는지(보스 거리 감소 적용).", v => cb.SnapDamagePercent = v);
                BindLive(config, section, "ChainedBond_FailDamagePercent", cb.FailDamagePercent,
                    "EN: Chained Bond explosion (time ran out): damage to BOTH players as % of each one's max HP (boss-distance reduction applies). / KO: 묶인 사슬 폭발(시간 초과): 두 플레이어가 각자 최대 체력의 몇 %를 입는지(보스 거리 감소 적용).", v => cb.FailDamagePercent = v);
                BindLive(config, section, "ChainedBond_VulnPercent", cb.VulnPercent,
                    "EN: Chained Bond success: extra damage the boss takes (%) for the vulnerability time. / KO: 묶인 사슬 성공: 보스가 추가로 받는 피해(%).", v => cb.VulnPercent = v);
            }
        }

        /// <summary>
        /// Binds the distant friendship rows for enabled tiers whose block exists and is enabled.
        /// </summary>
        private static void BindDistantFriendship(ConfigFile config)
        {
            foreach (TierConfig t in Plugin.Tiers)
            {
                // This gate reads df.Enabled from the tier data before BindLive has applied any
                // stored value, so whether the rows appear at all depends on the data, not on the
                // file's DistantFriendship_Enabled.
                if (!t.Enabled || t.DistantFriendship == null || !t.DistantFriendship.Enabled) continue;
                var df = t.DistantFriendship;
                string section = TierSection(t.TierId);
                BindLive(config, section, "DistantFriendship_Enabled", df.Enabled,
                    "EN: 'Distant friendship' gimmick for 2-person party Rifts of this biome: the two players must stay apart. Default: true. / KO: 이 바이옴 2인 파티 균열 기믹 '멀리한 우정': 두 사람이 서로 떨어져 있어야 합니다. 기본값: true.",
                    v => df.Enabled = v);
                BindLive(config, section, "DistantFriendship_MinDistance", df.MinDistance,
                    "EN: Distant friendship: the two players must be at least this far apart (m). Default: 10. / KO: 멀리한 우정: 두 사람이 최소한 이 거리(m) 이상 떨어져 있어야 합니다. 기본값: 10.",
                    v => df.MinDistance = v);
                BindLive(config, section, "DistantFriendship_GraceSeconds", df.GraceSeconds,
                    "EN: Distant friendship: seconds the players may stay closer than the minimum distance before the stun hits. Default: 10. / KO: 멀리한 우정: 최소 거리 미만으로 붙어 있어도 스턴이 걸리기 전까지 허용되는 시간(초). 기본값: 10.",
                    v => df.GraceSeconds = v);
                BindLive(config, section, "DistantFriendship_StunSeconds", df.StunSeconds,
                    "EN: Distant friendship: stun duration in seconds. Default: 2. / KO: 멀리한 우정: 스턴 지속 시간(초). 기본값: 2.",
                    v => df.StunSeconds = v);
                BindLive(config, section, "DistantFriendship_DamagePercent", df.DamagePercent,
                    "EN: Distant friendship: damage on stun as % of the player's own max HP; the boss-distance damage reduction (General distReduce*) applies. Default: 15. / KO: 멀리한 우정: 스턴 시 입는 피해(자신의 최대 체력 %), 보스 거리별 피해 감소(General distReduce*)가 적용됩니다. 기본값: 15.",
                    v => df.DamagePercent = v);
            }
        }

        /// <summary>
        /// Binds the clear reward rows: solo coins from the normal difficulty's reward table, plus
        /// skill points and duo coins from the tier's ClearReward block. Orders 96 down to 93 keep
        /// them in a fixed order.
        /// </summary>
        private static void BindClearReward(ConfigFile config)
        {
            foreach (TierConfig t in Plugin.Tiers)
            {
                // A tier without a ClearReward block gets none of these rows, including the solo
                // coin row, even if it has a reward table.
                if (!t.Enabled || t.ClearReward == null) continue;
                ClearRewardConfig cr = t.ClearReward;
                string section = TierSection(t.TierId);
                // the solo coin amount lives in the normal difficulty's reward table
                if (t.Difficulties.TryGetValue("normal", out DifficultyConfig normal) && normal.Rewards != null)
                {
                    // When the normal difficulty or its Rewards table is missing,
                    // ClearReward_Coins is not bound and Coins keeps its data value.
                    RewardTableConfig rew = normal.Rewards;
                    BindLive(config, section, "ClearReward_Coins", rew.Coins,
                        "EN: Valheim coins given to the player for clearing this biome's Rift SOLO (in addition to the Skill Point coin; 2-person clears use ClearReward_DuoCoins). Goes straight into the inventory (dropped in front of your character if full). 0 = no coins. / KO: 이 바이옴 균열을 혼자 클리어했을 때 지급되는 금화 수량(스킬포인트 코인과 별개이며, 2인 클리어 금화는 ClearReward_DuoCoins). 인벤토리에 바로 들어가며 가득 차면 캐릭터 앞에 떨어집니다. 0이면 지급 안 함.", v => rew.Coins = v, 96);
                }
                // Zero is a valid value and is stored as is; the description treats it as no
                // reward.
                BindLive(config, section, "ClearReward_SoloSkillPoints", cr.SoloSkillPoints,
                    "EN: Skill Points granted for clearing this biome's Rift solo (once per character). Only applies when CaptainSkillTree is installed; 0 = no reward. The default differs per biome. / KO: 이 바이옴 균열을 혼자 클리어했을 때 지급되는 스킬포인트(캐릭터당 1회). 캡틴스킬트리가 설치된 경우에만 적용되며 0이면 지급 안 함. 기본값은 바이옴마다 다릅니다.", v => cr.SoloSkillPoints = v, 95);
                BindLive(config, section, "ClearReward_DuoCoins", cr.DuoCoins,
                    "EN: Valheim coins given to EACH party member for clearing this biome's Rift as a 2-person party (once per clear, separate from the Skill Point coin and the reward card). Goes straight into the inventory (dropped in front of your character if full). 0 = no coins. The default differs per biome. / KO: 이 바이옴 균열을 2인 파티로 클리어했을 때 파티원 각자에게 지급되는 금화 수량(클리어마다 지급, 스킬포인트 코인·보상 카드와 별개). 인벤토리에 바로 들어가며 가득 차면 캐릭터 앞에 떨어집니다. 0이면 지급 안 함. 기본값은 바이옴마다 다릅니다.", v => cr.DuoCoins = v, 94);
                BindLive(config, section, "ClearReward_DuoSkillPoints", cr.DuoSkillPoints,
                    "EN: Skill Points granted to EACH party member for clearing this biome's Rift as a 2-person party (once per character), as a separate Skill Point coin next to the reward card coin. Only applies when CaptainSkillTree is installed; 0 = no 2-person reward at all (no coins). The default differs per biome. / KO: 이 바이옴 균열을 2인 파티로 클리어했을 때 파티원 각자에게 지급되는 스킬포인트(캐릭터당 1회, 보상 카드 코인과 별개의 스킬포인트 코인으로 떨어집니다). 캡틴스킬트리가 설치된 경우에만 적용되며 0이면 2인 보상(코인 2개) 자체가 없습니다. 기본값은 바이옴마다 다릅니다.", v => cr.DuoSkillPoints = v, 93);
            }
        }

        private static double ParamNum(PhaseConfig p, string key, double fallback)
        {
            return p.Params.TryGetValue(key, out object value) && value != null ? Convert.ToDouble(value) : fallback;
        }

        /// <summary>
        /// Binds the "Spawn" section. Each row writes one field of the shared SpawnConfig directly,
        /// without clamping.
        /// </summary>
        private static void BindSpawn(ConfigFile config, SpawnConfig c)
        {
            BindLive(config, "Spawn", "useVanillaLevelScaling", c.UseVanillaLevelScaling,
                "EN: Use vanilla level scaling for spawns. / KO: 스폰 몬스터에 바닐라 레벨 스케일링 적용 여부.", v => c.UseVanillaLevelScaling = v);
            BindLive(config, "Spawn", "globalMaxAlive", c.GlobalMaxAlive,
                "EN: Max concurrently alive monsters in the arena. / KO: 아레나 내 동시 생존 몬스터 최대치.", v => c.GlobalMaxAlive = v);
            BindLive(config, "Spawn", "spawnInvulnSeconds", c.SpawnInvulnSeconds,
                "EN: Invulnerability seconds after spawning. / KO: 스폰 직후 무적 시간(초).", v => c.SpawnInvulnSeconds = v);
            BindLive(config, "Spawn", "waveClearDelaySeconds", c.WaveClearDelaySeconds,
                "EN: Delay after a wave is cleared before the next. / KO: 웨이브 클리어 후 다음 웨이브까지 지연(초).", v => c.WaveClearDelaySeconds = v);
            // Zero is a valid stored value, and the description treats it as no cap, so code
            // reading MaxSizeMultiplier must handle 0.
            BindLive(config, "Spawn", "maxSizeMultiplier", c.MaxSizeMultiplier,
                "EN: Max monster size multiplier inside a Rift (level-based growth is capped here, 0 = no cap). / KO: 균열 안 몬스터 크기 배율 상한(레벨 비례 크기 증가를 여기서 제한, 0이면 제한 없음).", v => c.MaxSizeMultiplier = v);
            BindLive(config, "Spawn", "clusterRadius", c.ClusterRadius,
                "EN: Radius (m) wave monsters are clustered within when spawning (0 = scatter across the arena). / KO: 웨이브 몬스터가 모여 소환되는 군집 반경(m), 0이면 아레나 전체에 흩뿌림.", v => c.ClusterRadius = v);
        }

        /// <summary>
        /// Binds the "Lives" section. The death limits and flags are written directly into the
        /// shared LivesConfig; the +1-per-failure growth the descriptions mention is not applied
        /// here.
        /// </summary>
        private static void BindLives(ConfigFile config, LivesConfig c)
        {
            BindLive(config, "Lives", "maxDeaths", c.MaxDeaths,
                "EN: Deaths allowed before ejection from the arena (default 5; solo Rifts add +1 per failure, max 10). / KO: 아레나 퇴장 전 허용 사망 횟수(기본 5, 1인 균열은 실패마다 +1, 최대 10).", v => c.MaxDeaths = v);
            BindLive(config, "Lives", "maxDeathsParty2", c.MaxDeathsParty2,
                "EN: Deaths allowed before ejection in a 2-person party Rift (default 5; +1 per failure, max 10). / KO: 2인 파티 균열에서 퇴장 전 허용 사망 횟수(기본 5, 실패마다 +1, 최대 10).", v => c.MaxDeathsParty2 = v);
            BindLive(config, "Lives", "perPlayer", c.PerPlayer,
                "EN: Track death count per player. / KO: 사망 횟수를 플레이어별로 추적.", v => c.PerPlayer = v);
            BindLive(config, "Lives", "keepItemsOnDeath", c.KeepItemsOnDeath,
                "EN: Keep inventory on death inside the arena. / KO: 아레나 내 사망 시 인벤토리 유지 여부.", v => c.KeepItemsOnDeath = v);
            BindLive(config, "Lives", "createTombstone", c.CreateTombstone,
                "EN: Create a tombstone on death inside the arena. / KO: 아레나 내 사망 시 무덤 생성 여부.", v => c.CreateTombstone = v);
            BindLive(config, "Lives", "blockSkillLoss", c.BlockSkillLoss,
                "EN: Block skill loss on death inside the arena. / KO: 아레나 내 사망 시 스킬 손실 차단 여부.", v => c.BlockSkillLoss = v);
            BindLive(config, "Lives", "keepBuffsOnDeath", c.KeepBuffsOnDeath,
                "EN: Keep food and buffs/potions (incl. resistance potions) when dying inside the arena. / KO: 아레나 내 사망 시 음식과 버프/물약(저항 물약 포함) 유지 여부.", v => c.KeepBuffsOnDeath = v);
            BindLive(config, "Lives", "pauseWaveOnAllDead", c.PauseWaveOnAllDead,
                "EN: Pause the wave when all players are dead. / KO: 전원 사망 시 웨이브 일시정지 여부.", v => c.PauseWaveOnAllDead = v);
            // Zero is stored as is and, per the description, turns the hold off.
            BindLive(config, "Lives", "clearRejoinGraceSeconds", c.ClearRejoinGraceSeconds,
                "EN: Seconds the final-clear reward/return is held for a 2-player party member who disconnected right before the clear (0 = off, events excluded). / KO: 최종 클리어 직전 접속이 끊긴 2인 파티원이 포탈로 돌아올 때까지 보상/귀환 확정을 미루는 최대 시간(초, 0이면 끄기, 이벤트 균열 제외).", v => c.ClearRejoinGraceSeconds = v);
            BindLive(config, "Lives", "respawnDelaySeconds", c.RespawnDelaySeconds,
                "EN: Delay before respawning inside the arena. / KO: 아레나 내 부활 지연(초).", v => c.RespawnDelaySeconds = v);
            BindLive(config, "Lives", "respawnInvulnSeconds", c.RespawnInvulnSeconds,
                "EN: Invulnerability seconds after respawning. / KO: 부활 후 무적 시간(초).", v => c.RespawnInvulnSeconds = v);
            BindLive(config, "Lives", "respawnPushRadius", c.RespawnPushRadius,
                "EN: Radius monsters are pushed back on respawn. / KO: 부활 시 몬스터 밀어내기 반경.", v => c.RespawnPushRadius = v);
        }

        /// <summary>
        /// Binds the "Hell_Difficulty" section. keyTrophy is a string entry, so BindLive's generic
        /// parameter is string here, and any text is accepted without checking that a prefab
        /// exists.
        /// </summary>
        private static void BindHell(ConfigFile config, HellConfig c)
        {
            BindLive(config, "Hell_Difficulty", "keyTrophy", c.KeyTrophy,
                "EN: Trophy prefab required to unlock Hell difficulty. / KO: 지옥 난이도 개방에 필요한 트로피 프리팹명.", v => c.KeyTrophy = v);
            BindLive(config, "Hell_Difficulty", "keyTrophyAmount", c.KeyTrophyAmount,
                "EN: Amount of the key trophy required. / KO: 필요한 열쇠 트로피 개수.", v => c.KeyTrophyAmount = v);
            BindLive(config, "Hell_Difficulty", "keyTrophyConsumed", c.KeyTrophyConsumed,
                "EN: Whether the key trophy is consumed (false = must only hold it). / KO: 열쇠 트로피 소모 여부(false면 소지만 하면 됨).", v => c.KeyTrophyConsumed = v);
        }

        /// <summary>
        /// Binds one entry with the current field value as its default and returns it. T must be a
        /// type BepInEx can store in a config file. When order is null, the description carries no
        /// Configuration Manager attributes and the row uses the default ordering.
        /// </summary>
        private static ConfigEntry<T> BindLive<T>(ConfigFile config, string section, string key, T defaultValue, string description, Action<T> apply, int? order = null)
        {
            var entry = config.Bind(section, key, defaultValue, order.HasValue
                ? new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = order })
                : new ConfigDescription(description));
            // Pushes the stored value into the field right away. A fresh file gets the field's own
            // value back, while an existing file overwrites the field with what it holds.
            apply(entry.Value);
            // The lambda captures entry, so every change re-runs apply with the latest value. The
            // same lambda is what the wave damage migration triggers when it sets Value.
            entry.SettingChanged += (_, __) => apply(entry.Value);
            // Registers the entry with RiftConfigSync. Only BindLive entries are registered; the
            // volume and bossHealth rows bypass this.
            RiftConfigSync.Track(entry);
            // Returned so callers can hook more handlers or set Value later, as BindTierBossHealth
            // does with the multiplier, level and wave damage entries.
            return entry;
        }
    }
}
