using System.Collections;
using System.Collections.Generic;
using Rift.Audio;
using Rift.Boss;
using UnityEngine;

namespace Rift.VFX {
/// <summary>
/// Entry point for all raid effect events. Types 1 to 5 are handled here, and each block of ten
/// goes to one gimmick's handler.
/// </summary>
internal static class RaidGimmickVFX {
    // 카운트다운은 연출 쪽이 스스로 센다(서버는 시작·취소만 송신). 시작·취소 시마다 증가시켜 이전 루틴이 스스로 멈추게 한다.
    private static int _countGen;
    // 안내 문구가 떠 있는 동안에는 카운트 숫자로 덮어쓰지 않는다.
    private static float _guideUntil;
    private const float GuideHold = 2.5f;
    private const float GuideMergeWindow = 0.5f;
    private const int KeyMeteorSuccess = 5;
    private const int KeyMeteorFail = 6;
    private const int KeySuccess = 10;
    private const int KeyFail = 11;
    private const int TickFromSeconds = 10;

    internal static GameObject Event(BossPhaseController owner, int id, int type,
        Vector3 pos, float f) {
        if (owner == null) return null;

        // 연출 재료는 외침 시 미리 받아 전투 도중 첫 사용의 끊김을 없앤다.
        switch (type) {
            case 1:
                RaidBundle.Preload();
                PreloadPrefabs(id);
                // The shout reads id as a gimmick index from 0 to 3, and any other value shows no
                // text.
                ShoutName(owner, id);
                if (owner.Boss != null) RaidAudio.Play("raid_shout", owner.Boss.transform.position);
                return null;
            case 2:
                PlayResult(owner, id, pos);
                // Only the success and fail keys (5, 6, 10, 11) cancel a running countdown.
                if (IsResultKey(id)) StopCountdown();
                Guide(owner, id);
                return null;
            case 3:
                // The countdown is noted even when the local player is outside the arena, because
                // StartCountdown may then return early.
                RaidVfxUtil.NoteCountdown(owner, f);
                StartCountdown(owner, id, f);
                return null;
            case 4:
                RaidZones.Add(owner, id, pos, f);
                return null;
            case 5:
                RaidZones.Remove(owner, id);
                return null;
        }
        if (type >= 10 && type <= 19) return RaidMeteorVFX.Event(owner, id, type, pos, f);
        if (type >= 20 && type <= 29) return RaidBrandVFX.Event(owner, id, type, pos, f);
        if (type >= 30 && type <= 39) return RaidAltarVFX.Event(owner, id, type, pos, f);
        if (type >= 40 && type <= 49) return RaidCrystalVFX.Event(owner, id, type, pos, f);
        return null;
    }

    // 기믹 인덱스별 필요한 연출 재료(Type 표의 모든 VFX를 커버한다).
    private static readonly string[][] GimmickPrefabs = new string[][] {
        new string[] { RaidBundle.CurseSkyCircle, RaidBundle.ShieldSkyCircle,
                       RaidBundle.MeteorSummon, RaidBundle.MeteorCore, RaidBundle.MeteorTrail,
                       RaidBundle.MeteorImpact, RaidBundle.MeteorShockwave,
                       RaidBundle.ShieldImpact, RaidBundle.LightHeal },
        new string[] { RaidBundle.BrandMark, RaidBundle.BrandBlast },
        new string[] { RaidBundle.AltarFlame, RaidBundle.AltarBlast },
        new string[] { RaidBundle.Crystal, RaidBundle.CrystalShatter, RaidBundle.BossShieldBeam },
    };
    private static readonly HashSet<int> _preloaded = new HashSet<int>();

    // 기믹 인덱스의 프리팹을 미리 받아둔다(기믹당 1회).
    private static void PreloadPrefabs(int gimmickIndex) {
        if (gimmickIndex < 0 || gimmickIndex >= GimmickPrefabs.Length) return;
        // HashSet.Add returns false for an index already seen, so each gimmick is preloaded at
        // most once per session.
        if (!_preloaded.Add(gimmickIndex)) return;
        foreach (string name in GimmickPrefabs[gimmickIndex]) RaidBundle.Get(name);
    }

    // 보스 외침을 보스 머리 위 텍스트로 띄운다. 키 인덱스 = 기믹 인덱스(0~3).
    private static void ShoutName(BossPhaseController owner, int gimmickIndex) {
        Character boss = owner.Boss;
        if (boss == null || gimmickIndex < 0 || gimmickIndex > 3) return;
        DamageText.instance?.ShowText(DamageText.TextType.Bonus,
            boss.transform.position + Vector3.up * 5f,
            Rift.Util.RiftGimmickTexts.GetByIndex(gimmickIndex), false);
    }

    // ---- 성공/실패 사운드 ----

    private static void PlayResult(BossPhaseController owner, int keyIndex, Vector3 pos) {
        Vector3 p = owner.Boss != null ? owner.Boss.transform.position : pos;
        // Keys 5 and 10 play the success sound, and 6 and 11 play the fail sound. Other keys are
        // silent.
        if (keyIndex == KeyMeteorSuccess || keyIndex == KeySuccess)             RaidAudio.PlayOnce("raid_success", p, 2f);
        else if (keyIndex == KeyMeteorFail || keyIndex == KeyFail)        RaidAudio.PlayOnce("raid_fail", p, 2f);
    }

    // 성공/실패 결과 키인지 판별한다.
    private static bool IsResultKey(int keyIndex) {
        return keyIndex == KeyMeteorSuccess
            || keyIndex == KeyMeteorFail
            || keyIndex == KeySuccess
            || keyIndex == KeyFail;
    }

    internal static void StopCountdown() => _countGen++;
    // ---- 기믹 안내 메시지 ----

    // 직전 문구와 그 시각(다음 문구와 합본하기 위해 저장해 둔다).
    private static string _lastGuide = "";
    private static float _lastGuideTime = -10f;

    // 아레나 안의 로컬 플레이어에게 안내 문구를 화면 중앙에 띄운다.
    private static void Guide(BossPhaseController owner, int keyIndex) {
        if (!LocalInArena(owner)) return;

        string text = Rift.Util.RiftGimmickTexts.GetByIndex(keyIndex);
        // An empty text shows nothing and leaves the merge state and the countdown hold unchanged.
        if (text.Length == 0) return;

        // 문구 교체: 결과(성공/실패) 문구는 이전 문구를 대체해 하나만 보이게 한다.
        // 그 밖의 문구는 0.5초 창 안에서 줄바꿈으로 합본한다(직전 문구 + 그 다음 문구).
        float now = Time.time;
        bool result = IsResultKey(keyIndex);
        // Every shown text holds off countdown numbers for 2.5 s from now.
        _guideUntil = now + GuideHold;
        if (result) {
            _lastGuide = "";
        } else if (_lastGuide.Length > 0 && now - _lastGuideTime <= GuideMergeWindow) {
            text = _lastGuide + "\n" + text;
            _lastGuide = "";
        } else {
            _lastGuide = text;
            _lastGuideTime = now;
        }
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, text, 0, null, false);
    }

    // 아레나 밖의 플레이어에게는 들리거나 보이지 않게 한다.
    private static bool LocalInArena(BossPhaseController owner) {
        Player local = Player.m_localPlayer;
        if (local == null || local.IsDead()) return false;
        Rift.Arena.ArenaLifecycleComponent arena =
            Rift.Boss.Skills.MountainSkillCommon.FindArena(owner.transform.position);
        return arena != null
            && Rift.Boss.Skills.SwampSkillCommon.Horizontal(
                local.transform.position, arena.transform.position) <= arena.FloorRadius + 2f;
    }

    // 카운트는 1초 간격으로 한 숫자씩 센다. 틱 사운드는 10초 이하에서만 울린다.
    private static void StartCountdown(BossPhaseController owner, int captionKeyIndex, float seconds) {
        if (seconds <= 0f || !LocalInArena(owner)) return;
        // Starting a new countdown also makes any older countdown routine stop.
        int gen = ++_countGen;
        owner.StartCoroutine(CountdownRoutine(owner, Time.time + seconds, captionKeyIndex, gen));
    }

    // 각 클라가 자기 종료 시각으로 남은 초를 계산한다. 보스 사망·로컬 플레이어 사망·
    // 시작/취소 세대 교체·종료 시각 경과 중 하나면 멈춘다.
    private static IEnumerator CountdownRoutine(BossPhaseController owner, float endTime,
                                                int captionKeyIndex, int gen) {
        int last = 0;
        bool pending = false;    // 표시 대기 중인 숫자가 있음
        bool captionDone = false;
        while (gen == _countGen && owner != null && Time.time < endTime) {
            Player local = Player.m_localPlayer;
            if (local == null || local.IsDead()) yield break;
            Character boss = owner.Boss;
            if (boss == null || boss.IsDead()) yield break;
            // A ceiling count shows 3 for 2.1 s left and never shows 0. The loop ends when the
            // time runs out.
            int n = Mathf.CeilToInt(endTime - Time.time);
            if (n >= 1 && n != last) {
                last = n;
                pending = true;
                // Ticks play only at 10 s and below. For example, a 15 s countdown ticks silently
                // for the first 5 numbers.
                if (n <= TickFromSeconds) RaidAudio.Play("raid_count_tick", local.transform.position);
            }
            // 안내 문구가 끝났으면 대기 중인 표시를 띄운다. 첫 표시는 캡션 문구가 있으면 그것을 쓴다.
            if (pending && Time.time >= _guideUntil) {
                string caption = (!captionDone && captionKeyIndex >= 0)
                    ? Rift.Util.RiftGimmickTexts.GetByIndex(captionKeyIndex) : "";
                captionDone = true;
                pending = false;
                local.Message(MessageHud.MessageType.Center,
                    caption.Length > 0 ? caption : last.ToString(), 0, null, false);
            } else if (pending && !captionDone) {
                captionDone = true;
            }
            yield return null;
        }
    }
}
}
