/*
 * Registers every Rift setting as a BepInEx config entry and keeps the in-memory settings objects
 * in step with it. Bind is the single entry point: it calls one binder per settings group, and
 * each binder creates its entries through BindLive. BindLive writes the saved value into the
 * target object at once, writes it again on every later change, and registers the entry with
 * RiftConfigSync.Track. Global groups write into parts of the RiftGlobalConfig passed in, while
 * the tier binders walk Plugin.Tiers and write into each tier's loaded objects and phase Params
 * dictionaries, so the tiers must be loaded before Bind runs. Entry defaults are taken from the
 * current values of those objects, and the last step hooks the whole file's SettingChanged event
 * to RiftConfigSync.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using Rift.Session;

namespace Rift.Config
{
    // Exposes all rift settings as BepInEx config entries with live callbacks (F1 application).
    internal static class ConfigManagerBridge
    {
        /// <summary>
        /// Each binder uses the current field values of the objects it writes as entry defaults,
        /// then overwrites those fields with whatever the file holds. Bind therefore has to run
        /// after the global config and Plugin.Tiers are filled from their data, or the defaults
        /// written to a fresh file would be empty values. Calling Bind twice on one ConfigFile
        /// would attach a second change handler to every entry.
        /// </summary>
        internal static void Bind(ConfigFile config, RiftGlobalConfig global)
        {
            // The whole global object is passed along with its General part because several keys
            // shown in the General section write into other parts of it: Enabled, Admin and Event.
            BindGeneral(config, global.General, global);
            TestGodMode.Bind(config);
            // The sub-objects are captured by reference inside the callbacks. If global.Spawn,
            // global.Lives or global.Hell were later replaced by new instances, the entries would
            // keep writing into the old ones.
            BindSpawn(config, global.Spawn);
            BindLives(config, global.Lives);
            BindHell(config, global.Hell);
            // None of the tier binders take a config object. Each reads Plugin.Tiers directly, so
            // its set of keys depends on which tiers, difficulties and phases are loaded at this
            // moment.
            BindTierBossHealth(config);
            BindTierWaveLevels(config);
            BindTierGroundSkill(config);
            BindTierSwampSkills(config);
            BindDistantFriendship(config);
            BindRoleSwap(config);
            BindTwinSeals(config);
            BindEmberRelay(config);
            BindChainedBond(config);
            BindClearReward(config);

            // ConfigFile.SettingChanged fires for any entry in this file, including
            // masterVolumePercent and the HUD and board keys, which are not created through
            // BindLive. It is subscribed last, after every entry exists and has already pushed its
            // value into the objects.
            config.SettingChanged += RiftConfigSync.OnAnySettingChanged;
        }

        /// <summary>
        /// In practice c and global.General are the same object, because Bind passes global.General
        /// as c. Writes through either name land in the same fields.
        /// </summary>
        private static void BindGeneral(ConfigFile config, GeneralConfig c, RiftGlobalConfig global)
        {
            // Order 100 is passed as a ConfigurationManagerAttributes Order. A higher order lists
            // the key higher in its category, so Rift sits above Admin (90), and both sit above
            // the keys bound without an order. The callback sets global.Enabled immediately,
            // whatever the description says about a restart.
            BindLive(config, "General", "Rift", global.Enabled,
                "EN: Master switch for the entire Rift mod (applies after a game restart). / KO: 리프트 모드 전체 켜기/끄기(재시작 후 적용).",
                v => global.Enabled = v, 100);
            // Bound in the General section but stored on global.Admin, so the BypassEnabled flag
            // is edited alongside the other general options.
            BindLive(config, "General", "Admin", global.Admin.BypassEnabled,
                "EN: When true, server admins (and the host) can open any Rift with no requirements — boss kill, daily limit, and trophy cost are all skipped. Non-admins are unaffected. Default: false. / KO: true면 서버 어드민(과 호스트)은 보스 처치·일일 제한·트로피 소모 등 모든 조건 없이 균열을 열 수 있습니다. 어드민이 아니면 영향 없습니다. 기본값: false.",
                v => global.Admin.BypassEnabled = v, 90);
            // Written through global.General rather than c. As noted above, both name the same
            // object. The value is stored unchecked, so a negative value reaches CooldownDays as
            // typed.
            BindLive(config, "General", "Rift_CooldownDays", global.General.CooldownDays,
                "EN: In-game days a player must wait before using the same biome's Rift again (0 disables the limit). / KO: 같은 바이옴 균열을 다시 쓸 수 있기까지 인게임 대기 일수(0이면 제한 비활성화).",
                v => global.General.CooldownDays = v);
            // The three party2 percents are stored exactly as typed, with no clamp or range. Any
            // limiting has to happen where they are read.
            BindLive(config, "General", "party2MobHealthPercent", c.Party2MobHealthPercent,
                "EN: Rifts opened by a 2-person party: monster (incl. boss) max HP increase in percent (default 50). / KO: 2인 파티로 연 균열에서 몬스터(보스 포함) 체력 증가율(%) (기본 50).",
                v => c.Party2MobHealthPercent = v);
            BindLive(config, "General", "party2DamageTakenReducePercent", c.Party2DamageTakenReducePercent,
                "EN: Rifts opened by a 2-person party: damage taken by monsters is reduced by this percent (default 10). / KO: 2인 파티로 연 균열에서 몬스터가 받는 피해 감소율(%) (기본 10).",
                v => c.Party2DamageTakenReducePercent = v);
            BindLive(config, "General", "party2AttackPowerPercent", c.Party2AttackPowerPercent,
                "EN: Rifts opened by a 2-person party: monster attack power increase in percent (default 20). / KO: 2인 파티로 연 균열에서 몬스터 공격력 증가율(%) (기본 20).",
                v => c.Party2AttackPowerPercent = v);
            // The three event percents are stored on global.Event. They are per-player rates, so
            // their effect grows with the number of players beyond the first in the arena. How the
            // rate is combined is not decided here.
            BindLive(config, "General", "eventHealthPercentPerExtraPlayer", global.Event.HealthPercentPerExtraPlayer,
                "EN: Event Rifts (riftopen): monster max HP increase in percent for each player in the arena beyond the first (default 50). / KO: 이벤트 균열(riftopen): 아레나 안 인원이 1명 늘 때마다 몬스터 체력 증가율(%) (기본 50).",
                v => global.Event.HealthPercentPerExtraPlayer = v);
            BindLive(config, "General", "eventAttackPercentPerExtraPlayer", global.Event.AttackPercentPerExtraPlayer,
                "EN: Event Rifts (riftopen): monster attack power increase in percent for each player in the arena beyond the first (default 20). / KO: 이벤트 균열(riftopen): 아레나 안 인원이 1명 늘 때마다 몬스터 공격력 증가율(%) (기본 20).",
                v => global.Event.AttackPercentPerExtraPlayer = v);
            BindLive(config, "General", "eventMobCountPercentPerExtraPlayer", global.Event.MobCountPercentPerExtraPlayer,
                "EN: Event Rifts (riftopen): wave monster count increase in percent for each player in the arena beyond the first, bosses excluded (default 60). / KO: 이벤트 균열(riftopen): 아레나 안 인원이 1명 늘 때마다 웨이브 몬스터 수 증가율(%), 보스 제외 (기본 60).",
                v => global.Event.MobCountPercentPerExtraPlayer = v);
            // A single boolean gate. The three clearHeal percents below are still bound and
            // applied whether or not it is on.
            BindLive(config, "General", "healOnWaveClear", c.HealOnWaveClear,
                "EN: Fully restore health, stamina and eitr of all players in the arena when a wave ends (all biomes). With CaptainSkillTree installed the Paladin heal VFX/SFX also plays. Default: true. / KO: 웨이브가 끝날 때마다 아레나 안 모든 플레이어 체력·스태미나·에이트르를 100% 회복(모든 바이옴). 캡틴스킬트리 설치 시 성기사 힐 VFX/사운드도 재생. 기본값: true.",
                v => c.HealOnWaveClear = v);
            // Both the startup value and every later change pass through
            // GeneralConfig.ClampPercent, because BindLive calls this same callback in both cases.
            // The value saved in the file is not rewritten, so an out-of-range number stays
            // visible in the config while the object holds the clamped one.
            BindLive(config, "General", "clearHealHealthPercent", c.ClearHealHealthPercent,
                "EN: Wave clear heal (needs healOnWaveClear): health restored as a percentage of max health (0-100, default 100). / KO: 웨이브 클리어 회복(healOnWaveClear 필요): 체력 회복량(최대 체력 대비 %, 0~100, 기본 100).",
                v => c.ClearHealHealthPercent = GeneralConfig.ClampPercent(v));
            BindLive(config, "General", "clearHealStaminaPercent", c.ClearHealStaminaPercent,
                "EN: Wave clear heal (needs healOnWaveClear): stamina restored as a percentage of max stamina (0-100, default 100). / KO: 웨이브 클리어 회복(healOnWaveClear 필요): 스태미나 회복량(최대 스태미나 대비 %, 0~100, 기본 100).",
                v => c.ClearHealStaminaPercent = GeneralConfig.ClampPercent(v));
            BindLive(config, "General", "clearHealEitrPercent", c.ClearHealEitrPercent,
                "EN: Wave clear heal (needs healOnWaveClear): eitr restored as a percentage of max eitr (0-100, default 100). / KO: 웨이브 클리어 회복(healOnWaveClear 필요): 에이트르 회복량(최대 에이트르 대비 %, 0~100, 기본 100).",
                v => c.ClearHealEitrPercent = GeneralConfig.ClampPercent(v));
            // The respawn heal percents follow the same clamp pattern as the clear-heal ones. They
            // are separate fields, so wave-clear healing and respawn healing can be tuned
            // independently.
            BindLive(config, "General", "respawnHealHealthPercent", c.RespawnHealHealthPercent,
                "EN: Respawn inside the arena: health restored as a percentage of max health (0-100, default 100). / KO: 아레나 안 부활: 체력 회복량(최대 체력 대비 %, 0~100, 기본 100).",
                v => c.RespawnHealHealthPercent = GeneralConfig.ClampPercent(v));
            BindLive(config, "General", "respawnHealStaminaPercent", c.RespawnHealStaminaPercent,
                "EN: Respawn inside the arena: stamina restored as a percentage of max stamina (0-100, default 100). / KO: 아레나 안 부활: 스태미나 회복량(최대 스태미나 대비 %, 0~100, 기본 100).",
                v => c.RespawnHealStaminaPercent = GeneralConfig.ClampPercent(v));
            BindLive(config, "General", "respawnHealEitrPercent", c.RespawnHealEitrPercent,
                "EN: Respawn inside the arena: eitr restored as a percentage of max eitr (0-100, default 100). / KO: 아레나 안 부활: 에이트르 회복량(최대 에이트르 대비 %, 0~100, 기본 100).",
                v => c.RespawnHealEitrPercent = GeneralConfig.ClampPercent(v));
            // The waveDropPercent value goes in unclamped. With the description's default of 15
            // and an entry of 100, the stored value is 15 or 100 exactly as typed; any scaling of
            // the loot happens elsewhere.
            BindLive(config, "General", "waveDropPercent", c.WaveDropPercent,
                "EN: Drop chance AND amount of the wave/floor monsters inside every Rift (not the boss), as one percentage of the normal loot: 100 = vanilla, 15 = on average 15% of the normal loot. Default: 15. / KO: 모든 균열의 웨이브/층 몬스터(보스 제외) 드랍 확률 및 수량을 합친 비율(%): 100 = 바닐라 그대로, 15 = 평소 드랍의 평균 15%. 기본값: 15.",
                v => c.WaveDropPercent = v);
            // The waveExpPercent value is stored as typed with no range check. A value of 25 stays
            // 25 here; the quarter-experience effect described depends on the consumer.
            BindLive(config, "General", "waveExpPercent", c.WaveExpPercent,
                "EN: EpicMMO experience for monsters killed inside a Rift arena (wave/floor monsters AND the boss), as a percentage of the normal experience: 100 = unchanged, 25 = a quarter. Needs EpicMMOSystem. Default: 25. / KO: 균열 아레나 안에서 잡은 몬스터(웨이브/층 몬스터와 보스)의 EpicMMO 경험치 비율(%): 100 = 그대로, 25 = 4분의 1. EpicMMOSystem 필요. 기본값: 25.",
                v => c.WaveExpPercent = v);
            // 보스 거리별 피해 감소(근/중/원 구간). 멀수록 감소폭이 줄어듭니다.
            BindLive(config, "General", "distReduceNearRange", c.DistReduceNearRange,
                "EN: Boss skill damage reduction tier 1: boss-to-player distance in meters below which distReduceNearPercent applies (default 8). / KO: 보스 스킬 거리별 감소 1구간: 이 거리(m) 미만이면 distReduceNearPercent 적용(기본 8).",
                v => c.DistReduceNearRange = v);
            // The three distance tiers are meant as near < mid < far (defaults 8, 13, 20 m with
            // 50, 35, 20 percent). Nothing here checks that the ranges stay in rising order or
            // that the percents fall, so each of the six keys is stored independently.
            BindLive(config, "General", "distReduceNearPercent", c.DistReduceNearPercent,
                "EN: Boss skill damage reduction (%) under distReduceNearRange (default 50). / KO: distReduceNearRange 미만일 때 보스 스킬 피해 감소율(%) (기본 50).",
                v => c.DistReduceNearPercent = v);
            BindLive(config, "General", "distReduceMidRange", c.DistReduceMidRange,
                "EN: Boss skill damage reduction tier 2: distance in meters below which distReduceMidPercent applies (default 13). / KO: 보스 스킬 거리별 감소 2구간: 이 거리(m) 미만이면 distReduceMidPercent 적용(기본 13).",
                v => c.DistReduceMidRange = v);
            BindLive(config, "General", "distReduceMidPercent", c.DistReduceMidPercent,
                "EN: Boss skill damage reduction (%) under distReduceMidRange (default 35). / KO: distReduceMidRange 미만일 때 보스 스킬 피해 감소율(%) (기본 35).",
                v => c.DistReduceMidPercent = v);
            // The far range is the outer edge of the reduction, as the description states. Raising
            // only this key widens the last band without touching the near and mid ones.
            BindLive(config, "General", "distReduceFarRange", c.DistReduceFarRange,
                "EN: Boss skill damage reduction tier 3: distance in meters below which distReduceFarPercent applies; beyond it there is no reduction (default 20). / KO: 보스 스킬 거리별 감소 3구간: 이 거리(m) 미만이면 distReduceFarPercent 적용, 그 이상은 감소 없음(기본 20).",
                v => c.DistReduceFarRange = v);
            BindLive(config, "General", "distReduceFarPercent", c.DistReduceFarPercent,
                "EN: Boss skill damage reduction (%) under distReduceFarRange (default 20). / KO: distReduceFarRange 미만일 때 보스 스킬 피해 감소율(%) (기본 20).",
                v => c.DistReduceFarPercent = v);
            // 마스터 볼륨: 모든 리프트 사운드의 최대 음량(%). 즉시 적용.
            var volume = config.Bind("General", "masterVolumePercent", c.MasterVolumePercent,
                new ConfigDescription("EN: Master volume (%) for every sound made by the Rift mod (0-100, default 65). Applies from the next sound played. Per-client setting, not synced from the server. / KO: Rift 모드가 내는 모든 소리의 마스터 음량(%) (0~100, 기본 65). 다음 재생부터 바로 적용됩니다. 각 클라이언트 설정이며 서버에서 동기화하지 않습니다.",
                    new AcceptableValueRange<double>(0.0, 100.0)));
            // This entry is bound directly rather than through BindLive, so it is never passed to
            // RiftConfigSync.Track, which fits its client-only role. AcceptableValueRange bounds
            // the value in the configuration manager, and Math.Min/Math.Max clamp it again here.
            // For example, 150 becomes 100 and -5 becomes 0.
            c.MasterVolumePercent = Math.Max(0.0, Math.Min(100.0, volume.Value));
            // The same clamp is repeated on every change, so the field can never leave 0 to 100
            // even if the entry was edited directly in the file.
            volume.SettingChanged += (_, __) => c.MasterVolumePercent = Math.Max(0.0, Math.Min(100.0, volume.Value));
            // The HUD and board settings bind their own entries into the same General section.
            // They are called after the volume so their keys are created last.
            UI.LivesHudSettings.Bind(config, "General");
            UI.RiftBoardSettings.Bind(config, "General");
        }

        // Section key ("meadows" -> "Meadows") for per-boss gimmick settings.
        // 기믹별 설정을 묶는 섹션 이름(meadows -> Meadows).
        private static string TierSection(string id)
            => char.ToUpperInvariant(id[0]) + id.Substring(1);

        // Boss HP, damage, damage reduction, level and ring wave damage per tier. Keys "<TierId>.bossHealthPercent"
        // (e.g. Meadows.bossHealthPercent) appear under each boss's own category; changes apply from the next arena load.
        private static void BindTierBossHealth(ConfigFile config)
        {
            // Every loaded tier is walked, including disabled ones, because this binder does not
            // check tier.Enabled.
            foreach (var tier in Plugin.Tiers)
            {
                // A tier with no positive boss health percent gets none of the keys in this loop:
                // no damage, reduction, level or ring-wave entries either. The continue skips the
                // whole body.
                if (tier.BossHealthPercent <= 0) continue;
                // The loop variable is copied into t, and the callbacks below write into this
                // tier's object through it. Each entry therefore updates exactly one tier.
                var t = tier;
                // TierSection upper-cases the first character of the id, so a TierId of "meadows"
                // yields the section "Meadows". It indexes id[0], so every tier needs a non-empty
                // TierId.
                BindLive(config, TierSection(t.TierId), "bossHealthPercent", t.BossHealthPercent,
                    "EN: Boss max HP as % of the vanilla base HP x boss level ( 2-person parties add the General % on top). / KO: 보스 최대 체력(바닐라 기본 체력 대비 %, 레벨 미적용, 2인 파티는 General 증가율이 추가로 곱해짐).",
                    v => t.BossHealthPercent = v);
                BindLive(config, TierSection(t.TierId), "bossDamagePercent", t.BossDamagePercent,
                    "EN: Boss attack power as % of vanilla (100 = unchanged). / KO: 보스 공격력(바닐라 대비 %, 100 = 변경 없음).",
                    v => t.BossDamagePercent = v);
                BindLive(config, TierSection(t.TierId), "bossDamageReducePercent", t.BossDamageReducePercent,
                    "EN: Damage reduction (%) the boss takes from all damage types. / KO: 보스가 받는 모든 피해 종류에 대한 피해 감소율(%).",
                    v => t.BossDamageReducePercent = v);
                // Stored as an absolute level. Zero is kept as zero and is left for the boss spawn
                // code to interpret as "use the base level".
                BindLive(config, TierSection(t.TierId), "bossLevel", t.BossLevel,
                    "EN: Final boss level in this Rift. This is an absolute level, NOT a bonus added to the base level: 0 = use the base level from the tier JSON (Meadows 15, Black Forest 3), above 0 = the boss spawns at exactly this level. CLLC boss level and affixes are not applied. / KO: 이 균열 보스의 최종 레벨. 기본 레벨에 더해지는 추가분이 아니라 절대값입니다: 0이면 티어 JSON의 기본 레벨(목초지 15, 검은숲 3)을 그대로 쓰고, 0보다 크면 보스가 정확히 이 레벨로 소환됩니다. CLLC 보스 레벨/접미사는 적용되지 않음.",
                    v => t.BossLevel = v);
                // 보스 웨이브 피해율 (거리 구간 6개). 키는 "<TierId>.RingWaveDamage1~6"
                // (예: Meadows.RingWaveDamage1). 값은 플레이어 최대 체력 대비 비율로 입력/표시(0.15 = 15%).
                string[] distLabels = { "<=8m", "<=13m", "<=20m", "<=30m", "<=35m", "beyond" };
                // The labels fix the count at six distance bands. A tier whose array has any other
                // length gets no RingWaveDamage keys but keeps the boss keys bound above.
                if (t.WaveDamagePercents.Length != distLabels.Length) continue;
                // Replace OLD fallback values with the new built-in ones (5/7/10/15/20/25% -> 15/17/20/25/30/35%).
                if (SameValues(t.WaveDamagePercents, LegacyWaveDamage)) Array.Copy(DefaultWaveDamage, t.WaveDamagePercents, distLabels.Length);
                // The entries are collected so that, after all six are bound, their saved values
                // can be compared as a set with LegacyWaveDamage. If the file still holds exactly
                // the old six, each entry's Value is set to the new default. Assigning Value
                // raises SettingChanged, so the apply callbacks then rewrite t.WaveDamagePercents
                // too. A file where only some bands match the old numbers is not upgraded.
                var waveEntries = new ConfigEntry<double>[distLabels.Length];
                for (int i = 0; i < distLabels.Length; i++)
                {
                    // The index is copied into a per-iteration local because a for-loop variable
                    // is shared by every lambda created in the loop. Without the copy, each
                    // callback would see i after the loop ended (6) and write past the end of the
                    // array.
                    int index = i;
                    // Keys are numbered from 1, so band 0 (<=8m) becomes RingWaveDamage1 and
                    // "beyond" becomes RingWaveDamage6. Values are fractions of the player's max
                    // health, not percents.
                    waveEntries[i] = BindLive(config, TierSection(t.TierId), "RingWaveDamage" + (i + 1), t.WaveDamagePercents[i],
                        "EN: Boss wave damage as a fraction of the player's max HP for distance " + distLabels[i]
                        + " from the boss (0.15 = 15%). / KO: 보스와의 거리 " + distLabels[i] + " 구간 웨이브 피해율(플레이어 최대 체력 비율, 0.15 = 15%).",
                        v => t.WaveDamagePercents[index] = v);
                }
                // Saved entries that still hold the old values are upgraded to the new defaults.
                if (SameValues(Array.ConvertAll(waveEntries, e => e.Value), LegacyWaveDamage))
                    for (int i = 0; i < waveEntries.Length; i++) waveEntries[i].Value = DefaultWaveDamage[i];
            }
        }

        /// <summary>
        /// Compares two arrays element by element with a 1e-9 tolerance, so numbers that went
        /// through text parsing still match their literals. For example, a saved 0.1 equals the
        /// constant 0.1, while 0.1000001 does not.
        /// </summary>
        private static bool SameValues(double[] a, double[] b)
        {
            // Arrays of different lengths never match. This also keeps the loop below from reading
            // past the shorter one.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (Math.Abs(a[i] - b[i]) > 1e-9) return false;
            return true;
        }

        // Wave monster level / LevelMax per tier and floor/wave/monster (normal difficulty only).
        // Mapped directly onto the loaded tier objects, so changes apply from the next arena load.
        private static void BindTierWaveLevels(ConfigFile config)
        {
            // Only each tier's "normal" difficulty is exposed. Spawns in any other difficulty keep
            // their loaded levels.
            foreach (var tier in Plugin.Tiers)
            {
                if (!tier.Difficulties.TryGetValue("normal", out var diff)) continue;
                foreach (var floor in diff.Floors)
                {
                    // Plain index loops are used here because the wave and spawn positions become
                    // part of the key. wi + 1 gives a 1-based wave number.
                    for (int wi = 0; wi < floor.Waves.Count; wi++)
                    {
                        for (int i = 0; i < floor.Waves[wi].Spawns.Count; i++)
                        {
                            // sp is declared inside the loop, so each pair of callbacks keeps its
                            // own spawn object and writes Level or LevelMax on that object only.
                            var sp = floor.Waves[wi].Spawns[i];
                            if (sp.IsBoss) continue; // boss level is bound as bossLevel, not as a wave spawn
                            // Key example: floor 2, first wave, spawn position 0 with prefab
                            // "Boar" gives "Floor2_Wave1_Boar"; the same prefab at position 2
                            // gives "Floor2_Wave1_Boar_3". The suffix is the position in the wave,
                            // not a per-prefab counter, so keys stay distinct within a wave even
                            // when a prefab repeats.
                            string key = $"Floor{floor.Floor}_Wave{wi + 1}_{sp.Prefab}" + (i > 0 ? $"_{i + 1}" : "");
                            string section = TierSection(tier.TierId);
                            // Level is always bound. When a LevelMax exists it acts as the minimum
                            // of a range, so the two keys together give a level span such as 2 to
                            // 4.
                            BindLive(config, section, key + "_Level", sp.Level,
                                $"EN: Level of {sp.Prefab} in floor {floor.Floor} wave {wi + 1} (minimum level if a LevelMax is set)."
                                + $" / KO: {floor.Floor}층 {wi + 1}웨이브 {sp.Prefab}의 레벨(LevelMax가 있으면 최소 레벨).",
                                v => sp.Level = v);
                            // LevelMax gets a key only if the loaded value is positive at bind
                            // time. A spawn loaded with 0 has no LevelMax key, and its maximum
                            // cannot be set from the config.
                            if (sp.LevelMax > 0)
                                BindLive(config, section, key + "_LevelMax", sp.LevelMax,
                                    $"EN: Maximum level of {sp.Prefab} in floor {floor.Floor} wave {wi + 1}."
                                    + $" / KO: {floor.Floor}층 {wi + 1}웨이브 {sp.Prefab}의 최대 레벨.",
                                    v => sp.LevelMax = v);
                        }
                    }
                }
            }
        }
        // Targeted ground eruption: circle radii and damage percent per
        // phase config that uses ground_eruption. Mapped onto the loaded tier objects; applies from the next arena load.
        private static void BindTierGroundSkill(ConfigFile config)
        {
            // Walks the same "normal" difficulty data as the wave levels, but reads each floor's
            // boss phases instead of its spawns.
            foreach (var tier in Plugin.Tiers)
            {
                if (!tier.Difficulties.TryGetValue("normal", out var diff)) continue;
                foreach (var floor in diff.Floors)
                {
                    // gn counts ground_eruption phases within one floor and restarts at every
                    // floor, while the section is per tier. Each floor's first eruption phase
                    // therefore maps to the same "GroundEruption_Phase1_" keys. ConfigFile.Bind
                    // returns the already-bound entry for a repeated key, so one value then drives
                    // that phase on all floors.
                    int gn = 0;
                    foreach (var phase in floor.Phases)
                    {
                        // Phases without Params are skipped, because both ParamNum and the
                        // write-back callbacks index into p.Params.
                        if (phase.SkillId != "ground_eruption" || phase.Params == null) continue;
                        gn++;
                        var p = phase;
                        string section = TierSection(tier.TierId);
                        string pre = "GroundEruption_Phase" + gn + "_";
                        BindLive(config, section, pre + "BossRadius", ParamNum(p, "radius", 8.0),
                            "EN: Ground Eruption circle radius (m) under the boss. / KO: 땅 폭발 보스 발밑 원 반경(m).",
                            v => p.Params["radius"] = v);
                        BindLive(config, section, pre + "PlayerRadius", ParamNum(p, "playerRadius", 5.0),
                            "EN: Ground Eruption circle radius (m) under each player. / KO: 땅 폭발 유저 발밑 원 반경(m).",
                            v => p.Params["playerRadius"] = v);
                        // This value is a fraction of max health, not a percent. For example, 0.2
                        // means a hit of 20% of the player's max health.
                        BindLive(config, section, pre + "DamagePercentOfMaxHealth", ParamNum(p, "damagePercentOfMaxHealth", 0.2),
                            "EN: Ground Eruption damage as a fraction of the player's max HP (0.2 = 20%). / KO: 땅 폭발 피해(플레이어 최대 체력 비율, 0.2 = 20%).",
                            v => p.Params["damagePercentOfMaxHealth"] = v);
                    }
                }
            }
        }

        // Swamp boss gimmick settings: one key set per skill id (PoisonMire_*, BoneCycle_*, PoisonBreath_*, MireFlood_*,
        // BoneRope_*, PoisonBeam_*, PoisonJar_*, BoneSpike_*, Thunderstorm_*, ThornVine_*, SporeOrb_*). Only the
        // skills used by the tier's phases are exposed; changes apply from the next arena load.
        private static void BindTierSwampSkills(ConfigFile config)
        {
            // A local helper that forwards to BindLive with the captured config. It never passes
            // an order, so all swamp keys keep the default list position.
            void B(string section, string key, double defVal, string desc, Action<double> apply)
                => BindLive(config, section, key, defVal, desc, apply);

            foreach (var tier in Plugin.Tiers)
            {
                if (!tier.Difficulties.TryGetValue("normal", out var diff)) continue;
                foreach (var floor in diff.Floors)
                {
                    foreach (var phase in floor.Phases)
                    {
                        // Skips phases without a Params dictionary. Skill ids that match no case
                        // below fall through the switch and get no keys.
                        if (phase.Params == null) continue;
                        var p = phase;
                        string section = TierSection(tier.TierId);
                        // The keys carry neither a floor nor a phase index. When a tier has
                        // several phases with the same skill id, every one of them maps to one
                        // key; later Binds return the existing entry, and its value is written
                        // into each such phase's Params.
                        switch (phase.SkillId)
                        {
                            case "poison_mire":
                                // The fallback numbers here (2.5 m, 8 pools, 8 s, 0.03) only apply
                                // when the phase data lacks the key. Otherwise the data's own
                                // value becomes the config default.
                                B(section, "PoisonMire_Radius", ParamNum(p, "radius", 2.5),
                                    "EN: Poison Mire puddle radius (m); also used by the puddles added to Bone Spike and Spore Orbs. / KO: 독 늪 웅덩이 반경(m). 뼈 가시/포자 구체와 함께 나오는 웅덩이에도 같은 값이 적용됩니다.",
                                    v => p.Params["radius"] = v);
                                // Counts are stored as doubles like every other param. The whole
                                // number 8 goes into Params as 8.0.
                                B(section, "PoisonMire_PoolCount", ParamNum(p, "poolCount", 8),
                                    "EN: Number of Poison Mire puddles per cast in phase 1 (placed apart around players and the boss). / KO: 1페이즈 독 늪 웅덩이 개수(플레이어/보스 주변에 겹치지 않게).",
                                    v => p.Params["poolCount"] = v);
                                B(section, "PoisonMire_ActiveDuration", ParamNum(p, "activeDuration", 8),
                                    "EN: Seconds a Poison Mire puddle stays active. / KO: 독 늪 웅덩이 유지 시간(초).",
                                    v => p.Params["activeDuration"] = v);
                                B(section, "PoisonMire_TickPercentOfMaxHealth", ParamNum(p, "tickPercentOfMaxHealth", 0.03),
                                    "EN: Poison Mire damage per second as a fraction of the player's max HP (0.03 = 3%). / KO: 독 늪 초당 피해(플레이어 최대 체력 비율, 0.03 = 3%).",
                                    v => p.Params["tickPercentOfMaxHealth"] = v);
                                // This is a share from 0 to 1 of the puddles, not a percent. For
                                // example, 0.3 of 8 puddles is 2.4 before any rounding the skill
                                // applies.
                                B(section, "PoisonMire_PurpleRatio", ParamNum(p, "purpleRatio", 0.3),
                                    "EN: Share of the puddles that are harmless purple jar-filling puddles during the Poison Jar Ritual (0.3 = 30%, at least 1 per player). / KO: 독 항아리 의식 중 항아리를 채우는 보라 웅덩이(피해 없음)의 비율(0.3 = 30%, 인원당 최소 1개).",
                                    v => p.Params["purpleRatio"] = v);
                                B(section, "PoisonMire_LightPoolCount", ParamNum(p, "lightPoolCount", 3),
                                    "EN: Number of Poison Mire puddles per cast in phase 3 (kept light). / KO: 3페이즈 독 늪 웅덩이 개수(가볍게 유지).",
                                    v => p.Params["lightPoolCount"] = v);
                                break;
                            case "bone_cycle":
                                // Bone-cycle timings are in seconds. All three keys are written
                                // into the same bone_cycle phase dictionary.
                                B(section, "BoneCycle_RestSeconds", ParamNum(p, "restSeconds", 15),
                                    "EN: Bonemass phase 3: seconds Bonemass stops ALL attacks after each round of 3 gimmicks (attack now!). / KO: 본매스 3페이즈: 기믹 3종 한 라운드가 끝난 뒤 본매스가 모든 공격을 멈추는 시간(초, 이때 공격하세요).",
                                    v => p.Params["restSeconds"] = v);
                                B(section, "BoneCycle_GimmickGapSeconds", ParamNum(p, "gimmickGapSeconds", 4),
                                    "EN: Bonemass phase 3: breather seconds between two gimmicks (the boss may attack lightly). / KO: 본매스 3페이즈: 기믹과 기믹 사이 숨 고르기 시간(초, 이때 가벼운 공격이 나옵니다).",
                                    v => p.Params["gimmickGapSeconds"] = v);
                                // The threshold is a boss health fraction. A value of 0.25
                                // triggers at a quarter of health, and 0 is the "never" value
                                // given in the description.
                                B(section, "BoneCycle_EnrageBelowHp", ParamNum(p, "enrageBelowHp", 0.25),
                                    "EN: Bonemass phase 3: below this boss HP fraction the patterns get harder and rests shorter (0.25 = 25%, 0 = never). / KO: 본매스 3페이즈: 보스 체력이 이 비율 이하면 패턴이 강해지고 휴식이 짧아집니다(0.25 = 25%, 0이면 끔).",
                                    v => p.Params["enrageBelowHp"] = v);
                                break;
                            case "poison_breath":
                                // Both the damage fraction and the charge time go into the
                                // poison_breath phase Params. Fallbacks are 0.45 and 5 s.
                                B(section, "PoisonBreath_DamagePercent", ParamNum(p, "damagePercent", 0.45),
                                    "EN: Poison Breath damage per blast to a player not hidden behind a rock, as a fraction of max HP before armor (0.45 = 45%, 3 blasts). / KO: 독 숨결 1회 피해(바위 뒤에 숨지 못한 플레이어, 방어 전 최대 체력 비율, 0.45 = 45%, 3회 분출).",
                                    v => p.Params["damagePercent"] = v);
                                B(section, "PoisonBreath_ChargeSeconds", ParamNum(p, "chargeSeconds", 5),
                                    "EN: Poison Breath: seconds from the start until the first blast (time to hide behind a rock). / KO: 독 숨결: 시작부터 첫 분출까지 시간(초, 바위 뒤로 숨을 시간).",
                                    v => p.Params["chargeSeconds"] = v);
                                break;
                            case "mire_flood":
                                // This is a per-tick fraction of max health; the description gives
                                // the tick as 0.5 s. For example, 0.035 per tick is 0.07 of max
                                // health per second.
                                B(section, "MireFlood_TickPercent", ParamNum(p, "tickPercent", 0.035),
                                    "EN: Poison Flood damage per 0.5 s tick while standing on the ground, as a fraction of max HP before armor (0.035 = 3.5%). / KO: 독 늪 범람 틱(0.5초) 피해(바닥에 서 있을 때, 방어 전 최대 체력 비율, 0.035 = 3.5%).",
                                    v => p.Params["tickPercent"] = v);
                                B(section, "MireFlood_SafeHeight", ParamNum(p, "safeHeight", 1.0),
                                    "EN: Poison Flood: a bone stair step must be at least this high (m) above the floor to be safe. / KO: 독 늪 범람: 안전하려면 뼈 계단 칸 윗면이 바닥에서 이 높이(m) 이상이어야 합니다.",
                                    v => p.Params["safeHeight"] = v);
                                break;
                            case "bone_rope":
                                // The config key says DamagePercent, but the Params key written is
                                // ropeDamagePercent. The two names differ, so the dictionary key
                                // must stay as written.
                                B(section, "BoneRope_DamagePercent", ParamNum(p, "ropeDamagePercent", 0.30),
                                    "EN: Bone Rope damage per hit as a fraction of max HP before armor (0.30 = 30%); each client judges its own character. / KO: 뼈 줄넘기 피격 1회 피해(방어 전 최대 체력 비율, 0.30 = 30%, 각 클라이언트가 자기 캐릭터를 판정).",
                                    v => p.Params["ropeDamagePercent"] = v);
                                B(section, "BoneRope_SpeedScale", ParamNum(p, "speedScale", 1.0),
                                    "EN: Bone Rope: multiplier on the bar rotation speeds (1 = default). / KO: 뼈 줄넘기: 막대 회전 속도 배율(1 = 기본).",
                                    v => p.Params["speedScale"] = v);
                                break;
                            case "poison_beam_sweep":
                                // The Params keys beamTickPercent and sectorCount differ from the
                                // config key names, the same way as in bone_rope.
                                B(section, "PoisonBeam_TickPercent", ParamNum(p, "beamTickPercent", 0.10),
                                    "EN: (Currently excluded from the cycle: bone_cycle.enableBeam is false.) Sweeping Poison Beam damage per 0.5 s tick on a red sector, as a fraction of max HP before armor (0.10 = 10%). / KO: (현재 순회 제외: bone_cycle.enableBeam이 false.) 회전 독 광선 틱(0.5초) 피해(빨강 구역, 방어 전 최대 체력 비율, 0.10 = 10%).",
                                    v => p.Params["beamTickPercent"] = v);
                                B(section, "PoisonBeam_SectorCount", ParamNum(p, "sectorCount", 8),
                                    "EN: (Currently excluded from the cycle: bone_cycle.enableBeam is false.) Sweeping Poison Beam: number of sectors (even; half red, half blue safe). / KO: (현재 순회 제외: bone_cycle.enableBeam이 false.) 회전 독 광선 부채꼴 개수(짝수, 절반이 빨강/절반이 파랑 안전 구역).",
                                    v => p.Params["sectorCount"] = v);
                                break;
                            case "poison_jar":
                                // This value is a reduction fraction. For example, 0.8 leaves the
                                // boss taking 0.2 of normal damage, as the description states.
                                B(section, "PoisonJar_DamageReduction", ParamNum(p, "damageReduction", 0.8),
                                    "EN: Damage reduction of Bonemass' poison shield during the Poison Jar Ritual (0.8 = takes 20% damage). / KO: 독 항아리 의식 중 본매스 보호막의 피해 감소율(0.8 = 받는 피해 20%).",
                                    v => p.Params["damageReduction"] = v);
                                B(section, "PoisonJar_InstallInterval", ParamNum(p, "installInterval", 15),
                                    "EN: Seconds between empty jars being placed above a player's head (one player each time). / KO: 머리 위 빈 항아리가 설치되는 간격(초, 한 번에 1명).",
                                    v => p.Params["installInterval"] = v);
                                B(section, "PoisonJar_JarSeconds", ParamNum(p, "jarSeconds", 30),
                                    "EN: Time limit (s) of a jar above a head, restarted after each pour; at the end it bursts in the first ritual only (repeat rituals re-place it without penalty). / KO: 머리 위 항아리 제한시간(초). 붓을 때마다 다시 시작하고 끝나면 첫 의식에서만 폭발합니다(반복 의식은 페널티 없이 재설치).",
                                    v => p.Params["jarSeconds"] = v);
                                // Only perPlayerBase is exposed here. Any other numbers the
                                // formula uses, such as perPlayerStep and requiredSolo, keep
                                // whatever the phase data holds.
                                B(section, "PoisonJar_PerPlayerBase", ParamNum(p, "perPlayerBase", 5),
                                    "EN: Base pours per player in the formula for the giant jar (grows by perPlayerStep per extra player; total = n x per-player, e.g. 2 players 12, 3 players 21). Solo (1 player) uses requiredSolo (default 4) instead. / KO: 거대 항아리 필요 횟수 공식의 1인당 기본 횟수(인원이 늘면 1인당 perPlayerStep만큼 늘고, 총합 = 인원 x 1인당, 예: 2인 12, 3인 21). 1인일 때는 이 공식 대신 requiredSolo(기본 4)가 적용됩니다.",
                                    v => p.Params["perPlayerBase"] = v);
                                B(section, "PoisonJar_StunSeconds", ParamNum(p, "stunSeconds", 30),
                                    "EN: Seconds Bonemass is stunned (attacks stop, normal damage) after the jar hits. / KO: 항아리 명중 후 본매스 기절 시간(초, 모든 공격 정지, 정상 피해).",
                                    v => p.Params["stunSeconds"] = v);
                                break;
                            case "bone_spike":
                                // A mireCount of 0 is written as 0.0 like any other value. The
                                // description defines it as no puddles.
                                B(section, "BoneSpike_MireCount", ParamNum(p, "mireCount", 4),
                                    "EN: Poison Mire puddles added with each Bone Spike (one of them under a player). 0 = none. / KO: 뼈 가시와 동시에 만들 독 늪 개수(1개는 플레이어 발밑). 0이면 없음.",
                                    v => p.Params["mireCount"] = v);
                                B(section, "BoneSpike_LaneWidth", ParamNum(p, "laneWidth", 2.5),
                                    "EN: Bone Spike lane width (m). / KO: 뼈 가시 레인 폭(m).",
                                    v => p.Params["laneWidth"] = v);
                                B(section, "BoneSpike_WarningDuration", ParamNum(p, "warningDuration", 2.5),
                                    "EN: Bone Spike warning seconds. / KO: 뼈 가시 경고 시간(초).",
                                    v => p.Params["warningDuration"] = v);
                                B(section, "BoneSpike_DamagePercentOfMaxHealth", ParamNum(p, "damagePercentOfMaxHealth", 0.18),
                                    "EN: Bone Spike damage as a fraction of the player's max HP (0.18 = 18%). / KO: 뼈 가시 피해(플레이어 최대 체력 비율, 0.18 = 18%).",
                                    v => p.Params["damagePercentOfMaxHealth"] = v);
                                break;
                            case "thunderstorm":
                                // Thunderstorm settings cover rounds, extra strikes, radius,
                                // first-round warning and damage fraction, all read from and
                                // written back to the thunderstorm phase Params.
                                B(section, "Thunderstorm_Rounds", ParamNum(p, "rounds", 6),
                                    "EN: Number of lightning rounds per Thunderstorm cast. / KO: 천둥 폭풍 1회당 낙뢰 라운드 수.",
                                    v => p.Params["rounds"] = v);
                                B(section, "Thunderstorm_ExtraStrikes", ParamNum(p, "extraStrikes", 2),
                                    "EN: Extra random lightning spots per round (besides one under each player). / KO: 라운드마다 플레이어 발밑 외에 추가되는 무작위 낙뢰 지점 수.",
                                    v => p.Params["extraStrikes"] = v);
                                B(section, "Thunderstorm_StrikeRadius", ParamNum(p, "strikeRadius", 3.5),
                                    "EN: Lightning circle radius (m). / KO: 낙뢰 원 반경(m).",
                                    v => p.Params["strikeRadius"] = v);
                                B(section, "Thunderstorm_WarningSeconds", ParamNum(p, "warningSeconds", 1.4),
                                    "EN: Warning (charge) seconds of the first round; later rounds get shorter. / KO: 첫 라운드 경고(충전) 시간(초). 이후 라운드는 점점 짧아집니다.",
                                    v => p.Params["warningSeconds"] = v);
                                B(section, "Thunderstorm_DamagePercentOfMaxHealth", ParamNum(p, "damagePercentOfMaxHealth", 0.16),
                                    "EN: Lightning damage as a fraction of the player's max HP (0.16 = 16%). / KO: 낙뢰 피해(플레이어 최대 체력 비율, 0.16 = 16%).",
                                    v => p.Params["damagePercentOfMaxHealth"] = v);
                                break;
                            case "thorn_vine":
                                // The vine count is per player. Keys such as ThornVine_Radius use
                                // Params "radius", which is also the key name poison_mire uses,
                                // but in another phase's dictionary.
                                B(section, "ThornVine_VinesPerPlayer", ParamNum(p, "vinesPerPlayer", 2),
                                    "EN: Thorn Vines that chase each player per cast. / KO: 가시 덩굴 1회당 플레이어마다 추격하는 덩굴 수.",
                                    v => p.Params["vinesPerPlayer"] = v);
                                B(section, "ThornVine_ChaseSeconds", ParamNum(p, "chaseSeconds", 2.4),
                                    "EN: Seconds a Thorn Vine chases the player before it burrows. / KO: 가시 덩굴이 땅속으로 사라지기 전 추격하는 시간(초).",
                                    v => p.Params["chaseSeconds"] = v);
                                B(section, "ThornVine_Speed", ParamNum(p, "vineSpeed", 6.0),
                                    "EN: Thorn Vine crawl speed (m/s). / KO: 가시 덩굴 이동 속도(m/s).",
                                    v => p.Params["vineSpeed"] = v);
                                B(section, "ThornVine_SurfaceWarning", ParamNum(p, "surfaceWarning", 0.9),
                                    "EN: Warning seconds of the circle where the vine surfaces. / KO: 덩굴이 솟는 원의 경고 시간(초).",
                                    v => p.Params["surfaceWarning"] = v);
                                B(section, "ThornVine_Radius", ParamNum(p, "radius", 2.8),
                                    "EN: Radius (m) of the thorn circle where the vine surfaces. / KO: 덩굴이 솟는 가시 원 반경(m).",
                                    v => p.Params["radius"] = v);
                                B(section, "ThornVine_DamagePercentOfMaxHealth", ParamNum(p, "damagePercentOfMaxHealth", 0.18),
                                    "EN: Thorn Vine damage as a fraction of the player's max HP (0.18 = 18%). / KO: 가시 덩굴 피해(플레이어 최대 체력 비율, 0.18 = 18%).",
                                    v => p.Params["damagePercentOfMaxHealth"] = v);
                                break;
                            case "spore_orb":
                                // The spore orb keys go into the spore_orb phase's own Params. The
                                // bone spike combo count here is separate from
                                // BoneSpike_MireCount.
                                B(section, "SporeOrb_ComboMireCount", ParamNum(p, "comboMireCount", 2),
                                    "EN: Poison Mire puddles added to the occasional Bone Spike during phase 3. / KO: 3페이즈 중간중간 뼈 가시와 함께 만들 독 늪 개수.",
                                    v => p.Params["comboMireCount"] = v);
                                B(section, "SporeOrb_MarkerRadius", ParamNum(p, "markerRadius", 4.0),
                                    "EN: Spore Orb landing marker radius (m). / KO: 포자 구체 착탄 표시 반경(m).",
                                    v => p.Params["markerRadius"] = v);
                                B(section, "SporeOrb_FlightTime", ParamNum(p, "flightTime", 1.8),
                                    "EN: Spore Orb flight seconds (warning time). / KO: 포자 구체 비행 시간(초, 경고 시간).",
                                    v => p.Params["flightTime"] = v);
                                B(section, "SporeOrb_DamagePercentOfMaxHealth", ParamNum(p, "damagePercentOfMaxHealth", 0.15),
                                    "EN: Spore Orb damage as a fraction of the player's max HP (0.15 = 15%). / KO: 포자 구체 피해(플레이어 최대 체력 비율, 0.15 = 15%).",
                                    v => p.Params["damagePercentOfMaxHealth"] = v);
                                break;
                        }
                    }
                }
            }
        }

        // Config bindings for the central Red/Blue role swap boss gimmick.
        // Key format: <TierId>.RoleSwap_Enabled/MinSeconds/MaxSeconds/PenaltyPercent/HealPercent, e.g. Meadows.RoleSwap_Enabled.
        // Changes apply from the next arena load, matching other boss gimmick bindings.
        private static void BindRoleSwap(ConfigFile config)
        {
            // Unlike the boss, wave and skill binders above, this one and the later gimmick
            // binders skip disabled tiers. A tier that is off, or that has no RoleSwap object,
            // gets no RoleSwap keys at all.
            foreach (var tier in Plugin.Tiers)
            {
                if (!tier.Enabled || tier.RoleSwap == null) continue;
                var c = tier.RoleSwap;
                string section = TierSection(tier.TierId);
                // The RoleSwap_Enabled entry, like the rest below, writes into the tier's RoleSwap
                // object captured as c.
                BindLive(config, section, "RoleSwap_Enabled", c.Enabled,
                    "EN: 'Red/Blue role swap' gimmick for 2-person party boss fights of this biome: one player glows red (can attack, but blocking hurts both), the other blue (blocking heals both, but hitting anything hurts both); the roles swap at random intervals."
                    + " / KO: 이 바이옴 2인 파티 보스전의 '빨강/파랑 역할 전환' 기믹 사용 여부(빨강=공격만 가능, 막으면 둘 다 피해 / 파랑=막으면 둘 다 회복, 공격이 적중하면 둘 다 피해, 무작위 주기로 역할 교대).",
                    v => c.Enabled = v);
                // MinSeconds and MaxSeconds are stored independently. Nothing here keeps the
                // minimum below the maximum.
                BindLive(config, section, "RoleSwap_MinSeconds", c.MinSeconds,
                    "EN: Role swap: shortest seconds between swaps. / KO: 역할 전환 최소 간격(초).", v => c.MinSeconds = v);
                BindLive(config, section, "RoleSwap_MaxSeconds", c.MaxSeconds,
                    "EN: Role swap: longest seconds between swaps. / KO: 역할 전환 최대 간격(초).", v => c.MaxSeconds = v);
                // This percent is of each player's own max health. Setting 0 stores 0, and no
                // separate off switch is involved.
                BindLive(config, section, "RoleSwap_PenaltyPercent", c.PenaltyPercent,
                    "EN: Role swap: damage to BOTH players as % of each one's max HP when the rule is broken (the boss-distance damage reduction applies). / KO: 역할 전환 규칙 위반 시 두 플레이어가 각자 최대 체력의 몇 %를 입는지(보스 거리 감소 적용).",
                    v => c.PenaltyPercent = v);
                BindLive(config, section, "RoleSwap_HealPercent", c.HealPercent,
                    "EN: Role swap: heal to BOTH players as % of each one's max HP when the blue player blocks. / KO: 파랑이 막았을 때 두 플레이어가 각자 최대 체력의 몇 %를 회복하는지.", v => c.HealPercent = v);
            }
        }

        // Config bindings for the Twin Seals gimmick.
        // Key format: <TierId>.TwinSeals_<Field>; e.g. Meadows.TwinSeals_FirstDelay.
        // Changes apply from the next arena load, matching other boss gimmick bindings.
        private static void BindTwinSeals(ConfigFile config)
        {
            foreach (var tier in Plugin.Tiers)
            {
                // Needs an enabled tier and a TwinSeals object. The object's own Enabled flag is
                // not checked here, so a tier with the gimmick turned off in data still shows its
                // keys and can be switched on from the config.
                if (!tier.Enabled || tier.TwinSeals == null) continue;
                var c = tier.TwinSeals;
                string section = TierSection(tier.TierId);
                BindLive(config, section, "TwinSeals_Enabled", c.Enabled,
                    "EN: 'Twin Seals' co-op gimmick for 2-person party boss fights of this biome: the boss gets an invulnerable shield and two seals appear; both players must stand on different seals together to break it."
                    + " / KO: 이 바이옴 2인 파티 보스전 협동 기믹 '쌍둥이 봉인' 사용 여부(보스가 무적 보호막을 두르고 봉인 2개가 생기며, 두 사람이 서로 다른 봉인에 함께 서야 보호막이 깨집니다).",
                    v => c.Enabled = v);
                // The delay, interval, channel, timeout, stagger and vulnerability durations are
                // all in seconds and stored without checks.
                BindLive(config, section, "TwinSeals_FirstDelay", c.FirstDelay,
                    "EN: Twin Seals: seconds after the boss appears before the first seals. / KO: 쌍둥이 봉인: 보스 등장 후 첫 봉인까지 시간(초).", v => c.FirstDelay = v);
                BindLive(config, section, "TwinSeals_Interval", c.Interval,
                    "EN: Twin Seals: seconds between one gimmick ending and the next starting. / KO: 쌍둥이 봉인: 한 번 끝난 뒤 다음 봉인까지 시간(초).", v => c.Interval = v);
                BindLive(config, section, "TwinSeals_ChannelSeconds", c.ChannelSeconds,
                    "EN: Twin Seals: seconds both players must stand on the seals together (pauses if one steps off). / KO: 쌍둥이 봉인: 두 사람이 봉인 위에 함께 서 있어야 하는 시간(초, 한 명이 벗어나면 일시정지).", v => c.ChannelSeconds = v);
                BindLive(config, section, "TwinSeals_TimeoutSeconds", c.TimeoutSeconds,
                    "EN: Twin Seals: seconds before the seals explode if not cleared. / KO: 쌍둥이 봉인: 풀지 못하면 봉인이 폭발하기까지 시간(초).", v => c.TimeoutSeconds = v);
                BindLive(config, section, "TwinSeals_StaggerSeconds", c.StaggerSeconds,
                    "EN: Twin Seals success: boss stagger seconds. / KO: 쌍둥이 봉인 성공: 보스 경직 시간(초).", v => c.StaggerSeconds = v);
                BindLive(config, section, "TwinSeals_VulnSeconds", c.VulnSeconds,
                    "EN: Twin Seals success: seconds the boss takes extra damage. / KO: 쌍둥이 봉인 성공: 보스가 추가 피해를 받는 시간(초).", v => c.VulnSeconds = v);
                // VulnPercent is the extra damage the boss takes during the VulnSeconds window.
                // The two keys only make sense together.
                BindLive(config, section, "TwinSeals_VulnPercent", c.VulnPercent,
                    "EN: Twin Seals success: extra damage the boss takes (%). / KO: 쌍둥이 봉인 성공: 보스가 추가로 받는 피해(%).", v => c.VulnPercent = v);
                BindLive(config, section, "TwinSeals_HealPercent", c.HealPercent,
                    "EN: Twin Seals success: heal to BOTH players as % of each one's max HP. / KO: 쌍둥이 봉인 성공: 두 플레이어가 각자 최대 체력의 몇 %를 회복하는지.", v => c.HealPercent = v);
                BindLive(config, section, "TwinSeals_FailDamagePercent", c.FailDamagePercent,
                    "EN: Twin Seals failure: damage to BOTH players as % of each one's max HP (boss-distance reduction applies). / KO: 쌍둥이 봉인 실패: 두 플레이어가 각자 최대 체력의 몇 %를 입는지(보스 거리 감소 적용).", v => c.FailDamagePercent = v);
            }
        }

        // Config bindings for the Ember Relay gimmick.
        // Key format: <TierId>.EmberRelay_<Field>; e.g. Meadows.EmberRelay_FirstDelay.
        // Changes apply from the next arena load, matching other boss gimmick bindings.
        private static void BindEmberRelay(ConfigFile config)
        {
            foreach (var tier in Plugin.Tiers)
            {
                // EmberRelay also requires the Present flag. A tier can carry the object without
                // exposing any of its keys.
                var c = tier.EmberRelay;
                if (!tier.Enabled || c == null || !c.Present) continue;
                string section = TierSection(tier.TierId);
                BindLive(config, section, "EmberRelay_Enabled", c.Enabled,
                    "EN: 'Ember Relay' co-op gimmick for 2-person party boss fights of this biome: two totems appear; the player carrying the ember must light the PARTNER's totem in time, then the ember passes to the partner."
                    + " / KO: 이 바이옴 2인 파티 보스전 협동 기믹 '불씨 릴레이' 사용 여부(토템 2개가 생기고, 불씨를 든 사람이 제한 시간 안에 파트너 쪽 토템에 불을 붙이면 불씨가 파트너에게 넘어갑니다).",
                    v => c.Enabled = v);
                BindLive(config, section, "EmberRelay_FirstDelay", c.FirstDelay,
                    "EN: Ember Relay: seconds after the boss appears before the first relay. / KO: 불씨 릴레이: 보스 등장 후 첫 발동까지 시간(초).", v => c.FirstDelay = v);
                // The interval and gap both gate when the relay may start. The gap is measured
                // from any duo gimmick ending, and the interval from this gimmick's own last run.
                BindLive(config, section, "EmberRelay_Interval", c.Interval,
                    "EN: Ember Relay: seconds from one run ending until the next is allowed (it alternates with Chained Bond)."
                    + " / KO: 불씨 릴레이: 한 번 끝난 뒤 다음 발동까지 시간(초, 묶인 사슬과 번갈아 나옵니다).", v => c.Interval = v);
                BindLive(config, section, "EmberRelay_GapSeconds", c.GapSeconds,
                    "EN: Ember Relay: minimum seconds after ANY duo gimmick ended before this one may start. / KO: 불씨 릴레이: 어느 2인 기믹이든 끝난 뒤 이 기믹이 시작되기까지 최소 간격(초).", v => c.GapSeconds = v);
                BindLive(config, section, "EmberRelay_StepSeconds", c.StepSeconds,
                    "EN: Ember Relay: seconds the ember carrier has to light the partner's totem in each step. / KO: 불씨 릴레이: 단계마다 불씨를 든 사람이 파트너 토템에 불을 붙여야 하는 제한 시간(초).", v => c.StepSeconds = v);
                // The ignite time is separate from the step time. An ignite time longer than the
                // step time stores fine, because neither key checks the other.
                BindLive(config, section, "EmberRelay_IgniteSeconds", c.IgniteSeconds,
                    "EN: Ember Relay: seconds the carrier must stand at the totem to light it (progress decays when stepping away). / KO: 불씨 릴레이: 토템에 불을 붙이기 위해 서 있어야 하는 시간(초, 벗어나면 진행이 줄어듭니다).", v => c.IgniteSeconds = v);
                BindLive(config, section, "EmberRelay_FailDamagePercent", c.FailDamagePercent,
                    "EN: Ember Relay failure: damage to BOTH players as % of each one's max HP (boss-distance damage reduction applies, so standing close to the boss takes less). Default: 35. / KO: 불씨 릴레이 실패: 두 플레이어가 각자 최대 체력의 몇 %를 입는지(보스 거리 감소 적용, 보스와 가까우면 더 적게 들어갑니다). 기본값: 35.", v => c.FailDamagePercent = v);
                BindLive(config, section, "EmberRelay_SuccessHealPercent", c.SuccessHealPercent,
                    "EN: Ember Relay success: heal to BOTH players as % of each one's max HP. / KO: 불씨 릴레이 성공: 두 플레이어가 각자 최대 체력의 몇 %를 회복하는지.", v => c.SuccessHealPercent = v);
            }
        }

        // Config bindings for the Chained Bond gimmick.
        // Key format: <TierId>.ChainedBond_<Field>; e.g. Meadows.ChainedBond_DurationSeconds.
        // Changes apply from the next arena load, matching other boss gimmick bindings.
        private static void BindChainedBond(ConfigFile config)
        {
            foreach (var tier in Plugin.Tiers)
            {
                var c = tier.ChainedBond;
                // The same Present gate as Ember Relay. The two share no object, so each can be
                // present or absent on its own.
                if (!tier.Enabled || c == null || !c.Present) continue;
                string section = TierSection(tier.TierId);
                BindLive(config, section, "ChainedBond_Enabled", c.Enabled,
                    "EN: 'Chained Bond' co-op gimmick for 2-person party boss fights of this biome: a flame chain ties the two players together; stand on opposite sides of the boss within the chain length to burn him."
                    + " / KO: 이 바이옴 2인 파티 보스전 협동 기믹 '묶인 사슬' 사용 여부(불꽃 사슬이 두 사람을 묶고, 사슬 길이 안에서 보스를 사이에 두고 서면 보스를 태웁니다).",
                    v => c.Enabled = v);
                BindLive(config, section, "ChainedBond_FirstDelay", c.FirstDelay,
                    "EN: Chained Bond: seconds after the boss appears before the first chain. / KO: 묶인 사슬: 보스 등장 후 첫 발동까지 시간(초).", v => c.FirstDelay = v);
                BindLive(config, section, "ChainedBond_Interval", c.Interval,
                    "EN: Chained Bond: seconds from one run ending until the next is allowed (it alternates with Ember Relay)."
                    + " / KO: 묶인 사슬: 한 번 끝난 뒤 다음 발동까지 시간(초, 불씨 릴레이와 번갈아 나옵니다).", v => c.Interval = v);
                BindLive(config, section, "ChainedBond_GapSeconds", c.GapSeconds,
                    "EN: Chained Bond: minimum seconds after ANY duo gimmick ended before this one may start. / KO: 묶인 사슬: 어느 2인 기믹이든 끝난 뒤 이 기믹이 시작되기까지 최소 간격(초).", v => c.GapSeconds = v);
                // DurationSeconds is the total time before the explosion, and ChargeSeconds is the
                // time the chain must cross the boss. Both are stored unchecked against each
                // other.
                BindLive(config, section, "ChainedBond_DurationSeconds", c.DurationSeconds,
                    "EN: Chained Bond: seconds to fully charge the chain before it explodes. / KO: 묶인 사슬: 사슬이 폭발하기 전에 충전을 마쳐야 하는 시간(초).", v => c.DurationSeconds = v);
                BindLive(config, section, "ChainedBond_MaxLength", c.MaxLength,
                    "EN: Chained Bond: maximum distance (m) between the two players before the chain starts to snap. / KO: 묶인 사슬: 사슬이 끊어지기 시작하는 두 사람 사이 최대 거리(m).", v => c.MaxLength = v);
                BindLive(config, section, "ChainedBond_ChargeSeconds", c.ChargeSeconds,
                    "EN: Chained Bond: seconds the chain must cross the boss to succeed. / KO: 묶인 사슬: 성공하려면 사슬이 보스를 지나는 상태를 유지해야 하는 시간(초).", v => c.ChargeSeconds = v);
                BindLive(config, section, "ChainedBond_SnapDamagePercent", c.SnapDamagePercent,
                    "EN: Chained Bond snap: damage to BOTH players as % of each one's max HP (boss-distance reduction applies). / KO: 묶인 사슬 끊김: 두 플레이어가 각자 최대 체력의 몇 %를 입는지(보스 거리 감소 적용).", v => c.SnapDamagePercent = v);
                BindLive(config, section, "ChainedBond_FailDamagePercent", c.FailDamagePercent,
                    "EN: Chained Bond explosion (time ran out): damage to BOTH players as % of each one's max HP (boss-distance reduction applies). / KO: 묶인 사슬 폭발(시간 초과): 두 플레이어가 각자 최대 체력의 몇 %를 입는지(보스 거리 감소 적용).", v => c.FailDamagePercent = v);
                BindLive(config, section, "ChainedBond_VulnPercent", c.VulnPercent,
                    "EN: Chained Bond success: extra damage the boss takes (%) for the vulnerability time. / KO: 묶인 사슬 성공: 보스가 추가로 받는 피해(%).", v => c.VulnPercent = v);
            }
        }

        // Config bindings for the distance-based duo gimmick.
        // Key format: <TierId>.DistantFriendship_<Field>; e.g. Meadows.DistantFriendship_MinDistance.
        // Changes apply from the next arena load, matching other boss gimmick bindings.
        private static void BindDistantFriendship(ConfigFile config)
        {
            foreach (var tier in Plugin.Tiers)
            {
                // Keys appear only when the tier data has the gimmick enabled at bind time. This
                // check reads the data before BindLive applies saved values. Once the key exists,
                // its Enabled entry can still turn the gimmick off, but a tier loaded with it
                // disabled exposes nothing.
                if (!tier.Enabled || tier.DistantFriendship == null || !tier.DistantFriendship.Enabled) continue;
                var c = tier.DistantFriendship;
                string section = TierSection(tier.TierId);
                BindLive(config, section, "DistantFriendship_Enabled", c.Enabled,
                    "EN: 'Distant friendship' gimmick for 2-person party Rifts of this biome: the two players must stay apart. Default: true."
                    + " / KO: 이 바이옴 2인 파티 균열 기믹 '멀리한 우정': 두 사람이 서로 떨어져 있어야 합니다. 기본값: true.",
                    v => c.Enabled = v);
                // The minimum distance is in meters and has no range. A value of 0 is stored as
                // is.
                BindLive(config, section, "DistantFriendship_MinDistance", c.MinDistance,
                    "EN: Distant friendship: the two players must be at least this far apart (m). Default: 10."
                    + " / KO: 멀리한 우정: 두 사람이 최소한 이 거리(m) 이상 떨어져 있어야 합니다. 기본값: 10.",
                    v => c.MinDistance = v);
                BindLive(config, section, "DistantFriendship_GraceSeconds", c.GraceSeconds,
                    "EN: Distant friendship: seconds the players may stay closer than the minimum distance before the stun hits. Default: 10."
                    + " / KO: 멀리한 우정: 최소 거리 미만으로 붙어 있어도 스턴이 걸리기 전까지 허용되는 시간(초). 기본값: 10.", v => c.GraceSeconds = v);
                BindLive(config, section, "DistantFriendship_StunSeconds", c.StunSeconds,
                    "EN: Distant friendship: stun duration in seconds. Default: 2. / KO: 멀리한 우정: 스턴 지속 시간(초). 기본값: 2.", v => c.StunSeconds = v);
                // This percent is of the player's own max health, and the General distReduce keys
                // reduce it further.
                BindLive(config, section, "DistantFriendship_DamagePercent", c.DamagePercent,
                    "EN: Distant friendship: damage on stun as % of the player's own max HP; the boss-distance damage reduction (General distReduce*) applies. Default: 15."
                    + " / KO: 멀리한 우정: 스턴 시 입는 피해(자신의 최대 체력 %), 보스 거리별 피해 감소(General distReduce*)가 적용됩니다. 기본값: 15.", v => c.DamagePercent = v);
            }
        }

        // Per-biome clear rewards: solo coin amount (from the normal difficulty reward table) and
        // CaptainSkillTree skill points for solo and 2-person clears.
        private static void BindClearReward(ConfigFile config)
        {
            foreach (var tier in Plugin.Tiers)
            {
                // Needs an enabled tier with a ClearReward object. The coin key additionally needs
                // a "normal" difficulty with a Rewards table, so a tier can have the skill point
                // keys without the coin key.
                if (!tier.Enabled || tier.ClearReward == null) continue;
                var c = tier.ClearReward;
                string section = TierSection(tier.TierId);
                // Coins come from the normal difficulty's reward table rather than from
                // ClearReward, so the callback writes into rewards. The order value 100 lifts this
                // key in its category list.
                if (tier.Difficulties.TryGetValue("normal", out var diff) && diff.Rewards != null)
                {
                    var rewards = diff.Rewards;
                    BindLive(config, section, "ClearReward_Coins", rewards.Coins,
                        "EN: Valheim coins given to the player for clearing this biome's Rift SOLO (in addition to the Skill Point coin; 2-person clears get the reward card choice instead and no coins). Goes straight into the inventory (dropped in front of your character if full). 0 = no coins. / KO: 이 바이옴 균열을 혼자 클리어했을 때 지급되는 금화 수량(스킬포인트 코인과 별개이며, 2인 클리어는 금화 없이 보상 카드 선택만 있습니다). 인벤토리에 바로 들어가며 가득 차면 캐릭터 앞에 떨어집니다. 0이면 지급 안 함.",
                        v => rewards.Coins = v, 100);
                }
                // The skill point keys always go into the tier's ClearReward object. The value 0
                // is stored as is and is the "no reward" value in the description.
                BindLive(config, section, "ClearReward_SoloSkillPoints", c.SoloSkillPoints,
                    "EN: Skill Points granted for clearing this biome's Rift solo (once per character). Only applies when CaptainSkillTree is installed; 0 = no reward. The default differs per biome. / KO: 이 바이옴 균열을 혼자 클리어했을 때 지급되는 스킬포인트(캐릭터당 1회). 캡틴스킬트리가 설치된 경우에만 적용되며 0이면 지급 안 함. 기본값은 바이옴마다 다릅니다.",
                    v => c.SoloSkillPoints = v);
                BindLive(config, section, "ClearReward_DuoSkillPoints", c.DuoSkillPoints,
                    "EN: Skill Points granted to EACH party member for clearing this biome's Rift as a 2-person party (once per character), as a separate Skill Point coin next to the reward card coin. Only applies when CaptainSkillTree is installed; 0 = no 2-person reward at all (no coins). The default differs per biome. / KO: 이 바이옴 균열을 2인 파티로 클리어했을 때 파티원 각자에게 지급되는 스킬포인트(캐릭터당 1회, 보상 카드 코인과 별개의 스킬포인트 코인으로 떨어집니다). 캡틴스킬트리가 설치된 경우에만 적용되며 0이면 2인 보상(코인 2개) 자체가 없습니다. 기본값은 바이옴마다 다릅니다.",
                    v => c.DuoSkillPoints = v);
            }
        }

        // params are numeric but may live in config as double/long/int.
        private static double ParamNum(PhaseConfig p, string key, double fallback)
            => p.Params.TryGetValue(key, out var v) && v != null ? Convert.ToDouble(v) : fallback;

        /// <summary>
        /// The Spawn section values are written straight into the SpawnConfig passed in, with no
        /// range checks.
        /// </summary>
        private static void BindSpawn(ConfigFile config, SpawnConfig c)
        {
            BindLive(config, "Spawn", "useVanillaLevelScaling", c.UseVanillaLevelScaling,
                "EN: Use vanilla level scaling for spawns. / KO: 스폰 몬스터에 바닐라 레벨 스케일링 적용 여부.",
                v => c.UseVanillaLevelScaling = v);
            BindLive(config, "Spawn", "globalMaxAlive", c.GlobalMaxAlive,
                "EN: Max concurrently alive monsters in the arena. / KO: 아레나 내 동시 생존 몬스터 최대치.",
                v => c.GlobalMaxAlive = v);
            BindLive(config, "Spawn", "spawnInvulnSeconds", c.SpawnInvulnSeconds,
                "EN: Invulnerability seconds after spawning. / KO: 스폰 직후 무적 시간(초).",
                v => c.SpawnInvulnSeconds = v);
            BindLive(config, "Spawn", "waveClearDelaySeconds", c.WaveClearDelaySeconds,
                "EN: Delay after a wave is cleared before the next. / KO: 웨이브 클리어 후 다음 웨이브까지 지연(초).",
                v => c.WaveClearDelaySeconds = v);
            // This value is stored as given. Per the description 0 means no cap; for example, 2.5
            // limits level growth to 2.5 times size.
            BindLive(config, "Spawn", "maxSizeMultiplier", c.MaxSizeMultiplier,
                "EN: Max monster size multiplier inside a Rift (level-based growth is capped here, 0 = no cap). / KO: 균열 안 몬스터 크기 배율 상한(레벨 비례 크기 증가를 여기서 제한, 0이면 제한 없음).",
                v => c.MaxSizeMultiplier = v);
            BindLive(config, "Spawn", "clusterRadius", c.ClusterRadius,
                "EN: Radius (m) wave monsters are clustered within when spawning (0 = scatter across the arena). / KO: 웨이브 몬스터가 모여 소환되는 군집 반경(m), 0이면 아레나 전체에 흩뿌림.",
                v => c.ClusterRadius = v);
        }

        /// <summary>
        /// Each death-handling option in the Lives section is one field on LivesConfig. maxDeaths
        /// and maxDeathsParty2 are separate limits for solo and 2-person Rifts.
        /// </summary>
        private static void BindLives(ConfigFile config, LivesConfig c)
        {
            BindLive(config, "Lives", "maxDeaths", c.MaxDeaths,
                "EN: Deaths allowed before ejection from the arena (default 3). / KO: 아레나 퇴장 전 허용 사망 횟수(기본 3).",
                v => c.MaxDeaths = v);
            BindLive(config, "Lives", "maxDeathsParty2", c.MaxDeathsParty2,
                "EN: Deaths allowed before ejection in a 2-person party Rift (default 5). / KO: 2인 파티 균열에서 퇴장 전 허용 사망 횟수(기본 5).",
                v => c.MaxDeathsParty2 = v);
            BindLive(config, "Lives", "perPlayer", c.PerPlayer,
                "EN: Track death count per player. / KO: 사망 횟수를 플레이어별로 추적.",
                v => c.PerPlayer = v);
            BindLive(config, "Lives", "keepItemsOnDeath", c.KeepItemsOnDeath,
                "EN: Keep inventory on death inside the arena. / KO: 아레나 내 사망 시 인벤토리 유지 여부.",
                v => c.KeepItemsOnDeath = v);
            BindLive(config, "Lives", "createTombstone", c.CreateTombstone,
                "EN: Create a tombstone on death inside the arena. / KO: 아레나 내 사망 시 무덤 생성 여부.",
                v => c.CreateTombstone = v);
            BindLive(config, "Lives", "blockSkillLoss", c.BlockSkillLoss,
                "EN: Block skill loss on death inside the arena. / KO: 아레나 내 사망 시 스킬 손실 차단 여부.",
                v => c.BlockSkillLoss = v);
            BindLive(config, "Lives", "keepBuffsOnDeath", c.KeepBuffsOnDeath,
                "EN: Keep food and buffs/potions (incl. resistance potions) when dying inside the arena. / KO: 아레나 내 사망 시 음식과 버프/물약(저항 물약 포함) 유지 여부.",
                v => c.KeepBuffsOnDeath = v);
            BindLive(config, "Lives", "pauseWaveOnAllDead", c.PauseWaveOnAllDead,
                "EN: Pause the wave when all players are dead. / KO: 전원 사망 시 웨이브 일시정지 여부.",
                v => c.PauseWaveOnAllDead = v);
            BindLive(config, "Lives", "respawnDelaySeconds", c.RespawnDelaySeconds,
                "EN: Delay before respawning inside the arena. / KO: 아레나 내 부활 지연(초).",
                v => c.RespawnDelaySeconds = v);
            BindLive(config, "Lives", "respawnInvulnSeconds", c.RespawnInvulnSeconds,
                "EN: Invulnerability seconds after respawning. / KO: 부활 후 무적 시간(초).",
                v => c.RespawnInvulnSeconds = v);
            BindLive(config, "Lives", "respawnPushRadius", c.RespawnPushRadius,
                "EN: Radius monsters are pushed back on respawn. / KO: 부활 시 몬스터 밀어내기 반경.",
                v => c.RespawnPushRadius = v);
        }

        /// <summary>
        /// keyTrophy is a string, so BindLive infers ConfigEntry&lt;string&gt;. An empty value is
        /// stored as typed.
        /// </summary>
        private static void BindHell(ConfigFile config, HellConfig c)
        {
            BindLive(config, "Hell_Difficulty", "keyTrophy", c.KeyTrophy,
                "EN: Trophy prefab required to unlock Hell difficulty. / KO: 지옥 난이도 개방에 필요한 트로피 프리팹명.",
                v => c.KeyTrophy = v);
            BindLive(config, "Hell_Difficulty", "keyTrophyAmount", c.KeyTrophyAmount,
                "EN: Amount of the key trophy required. / KO: 필요한 열쇠 트로피 개수.",
                v => c.KeyTrophyAmount = v);
            BindLive(config, "Hell_Difficulty", "keyTrophyConsumed", c.KeyTrophyConsumed,
                "EN: Whether the key trophy is consumed (false = must only hold it). / KO: 열쇠 트로피 소모 여부(false면 소지만 하면 됨).",
                v => c.KeyTrophyConsumed = v);
        }

        /// <summary>
        /// T is inferred from defaultValue, so the C# type of the object field sets the entry type.
        /// For example, an int field gives ConfigEntry&lt;int&gt;. The entry is returned so callers
        /// such as the ring-wave upgrade can read or set its Value after binding.
        /// </summary>
        private static ConfigEntry<T> BindLive<T>(ConfigFile config, string section, string key, T defaultValue,
            string description, Action<T> apply, int? order = null)
        {
            // An order is attached through ConfigurationManagerAttributes only when one is passed.
            // Otherwise a plain description is used, with no value range.
            var desc = order.HasValue
                ? new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = order })
                : new ConfigDescription(description);
            // Bind returns the value saved in the file when the key already exists, or writes
            // defaultValue for a new key. A key already bound in this file returns the existing
            // entry.
            var entry = config.Bind(section, key, defaultValue, desc);
            // Pushes the saved value into the target object right away. Without this, objects
            // would keep their loaded defaults until someone changed the setting.
            apply(entry.Value);
            // The handler reads entry.Value at change time, so it always applies the newest value.
            // The apply callback and entry stay captured for the lifetime of the entry.
            entry.SettingChanged += (_, __) => apply(entry.Value);
            // Every entry created here is passed to RiftConfigSync.Track. Entries bound directly
            // with config.Bind, such as masterVolumePercent, are not.
            RiftConfigSync.Track(entry);
            return entry;
        }

        /// <summary>
        /// The six old ring-wave fractions, in distLabels order from &lt;=8m to beyond. A tier's
        /// array or saved entries equal to these are replaced by DefaultWaveDamage.
        /// </summary>
        private static readonly double[] LegacyWaveDamage = { 0.05, 0.07, 0.1, 0.15, 0.2, 0.25 };
        /// <summary>
        /// The six current ring-wave fractions in the same band order. Each is ten percentage
        /// points above its legacy counterpart; for example, 0.05 becomes 0.15.
        /// </summary>
        private static readonly double[] DefaultWaveDamage = { 0.15, 0.17, 0.2, 0.25, 0.3, 0.35 };
    }
}
