/*
 * Runs a red/blue role game for a party of two fighting a boss. Every 0.25 s, Tick finds the
 * partner and the nearest boss and reads, or as ZDO owner creates, a seed and start time on the
 * boss's ZDO. UpdateRoles then takes the current interval index from Compute. Both clients replay
 * the same seeded interval lengths from the same epoch, and comparing player ids gives them
 * opposite roles without exchanging messages. Block and hit hooks call Trigger, which applies an
 * effect locally and sends it by routed RPC to the partner, whose OnReceive applies it there. The
 * static Instance connects the Harmony patches and the RPC handler to the live component.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Rift.Audio;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Integration;
using Rift.Session;
using Rift.Util;
using Rift.VFX;
using UnityEngine;

namespace Rift.Gimmick;

/// <summary>
/// 역할 교대 — 보스전 중 두 파티원이 빨강/파랑 역할을 나눠 맡는다. 보스 ZDO에 저장된
/// 시드와 시작 시각으로 무작위 간격을 결정론적으로 계산하므로 두 파티원의 역할은 항상 반대다.
/// 빨강이 막으면 피해, 파랑이 막으면 회복, 파랑이 적중시키면 피해 — 효과는 파티원에게도 전달된다.
/// </summary>
internal class RoleSwapHost : MonoBehaviour
{
    /// <summary>
    /// Set in Awake. OnDestroy clears it only if it still points at this component.
    /// </summary>
    internal static RoleSwapHost Instance { get; private set; }

    private const string SeedKey = "Rift_RoleSeed";
    private const string EpochKey = "Rift_RoleEpoch";
    /// <summary>
    /// The same name is used to register the handler and to send, so both clients must agree on it.
    /// </summary>
    private const string RpcName = "Rift.RoleSwapEffect";

    private const float TickInterval = 0.25f;
    private const float PartyRefreshInterval = 2f;
    private const float ArenaMargin = 5f;
    /// <summary>
    /// When untilSwap drops to this value or below, the warning effect plays once for the interval.
    /// </summary>
    private const float WarnSeconds = 1f;            // 전환 1초 전 경고
    /// <summary>
    /// Blocks and hits share this cooldown, so at most one effect fires per second.
    /// </summary>
    private const float EffectCooldown = 1f;         // 발동 쿨다운(쿨다운 중 무시)
    /// <summary>
    /// Compute replays at most this many intervals. After that the index stays at 400 and no
    /// further swaps occur.
    /// </summary>
    private const int MaxIntervals = 400;
    private const int RoleRed = 0;
    private const int RoleBlue = 1;
    /// <summary>
    /// Effect codes are sent as ints over the RPC and compared in ApplyLocal.
    /// </summary>
    private const int EffectPenalty = 0;             // 피해
    private const int EffectHeal = 1;                // 회복

    private bool _active;
    private Player _me;
    private Player _partner;
    private Character _boss;
    private long _partnerPeer;
    private float _nextPartyRefresh;

    // ZDO 스케줄
    private int _seed;
    private long _epochMs;
    /// <summary>
    /// A value of -1 marks that no interval has been processed yet, so the first UpdateRoles treats
    /// the role as newly assigned.
    /// </summary>
    private int _lastFlip = -1;

    // 나의 역할 (-1: 미정)
    private int _myRole = -1;
    /// <summary>
    /// Reset on each flip, so the warning plays once per interval.
    /// </summary>
    private bool _warned;

    // 효과
    private RoleSwapConfig _cfg;
    private float _effectReadyAt;

    private void Awake() => Instance = this;
    private void Start() => InvokeRepeating(nameof(Tick), TickInterval, TickInterval);
    private void OnDestroy()
    {
        End();
        if (Instance == this) Instance = null;
    }

    private void Tick()
    {
        Player me = Player.m_localPlayer;
        RoleSwapConfig cfg = CurrentConfig(me);
        // The boss is searched only when a partner exists, and both are required to keep a
        // session.
        Player partner = cfg.Enabled ? FindPartner(me) : null;
        Character boss = partner != null ? FindBoss(me) : null;
        if (partner == null || boss == null)
        {
            if (_active) End();
            return;
        }
        // Without a readable seed the tick returns without ending or beginning, so the current
        // state is kept until the seed replicates.
        if (!ReadSchedule(boss)) return;
        if (_active && (me != _me || partner != _partner || boss != _boss)) End();
        if (!_active) Begin(me, partner, boss, cfg);
        // _cfg is refreshed every tick before UpdateRoles, because Compute and the effect handlers
        // read it.
        _cfg = cfg;
        UpdateRoles();
    }

    private static RoleSwapConfig CurrentConfig(Player me)
    {
        string tierId = null;
        if (me != null)
            ArenaDeathState.TryGetTierId(me.GetPlayerID(), out tierId);
        return RoleSwapSettings.Get(tierId);
    }

    /// <summary>아레나 안에 있는 살아있는 유일한 파티원</summary>
    private Player FindPartner(Player me)
    {
        if (me == null || me.IsDead()) return null;
        long localId = me.GetPlayerID();
        if (!ArenaDeathState.IsInArena(localId) || !ArenaDeathState.IsParty2(localId)) return null;
        if (!ArenaDeathState.TryGetArenaPosition(localId, out Vector3 arenaPos)) return null;

        if (Time.time >= _nextPartyRefresh)
        {
            _nextPartyRefresh = Time.time + PartyRefreshInterval;
            List<long> peers = SkillTreeBridge.GetOtherPartyPeerIds();
            _partnerPeer = peers.Count == 1 ? peers[0] : 0L;
        }
        if (_partnerPeer == 0L) return null;

        // Only horizontal distance from the arena position is checked, with no height limit.
        float maxR = 55f;
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p == null || p == me || p.IsDead() || p.GetOwner() != _partnerPeer) continue;
            Vector3 d = p.transform.position - arenaPos;
            d.y = 0f;
            if (d.magnitude <= maxR) return p;
        }
        return null;
    }

    private static Character FindBoss(Player me)
    {
        Character best = null;
        float bestDist = float.MaxValue;
        float maxR = 55f;
        foreach (BossPhaseController c in BossPhaseController.Active)
        {
            Character boss = c != null ? c.Boss : null;
            if (boss == null || boss.IsDead()) continue;
            float d = Vector3.Distance(boss.transform.position, me.transform.position);
            // Bosses farther than 110 m are ignored, and the nearest living one is chosen.
            if (d > maxR * 2f) continue;
            if (d < bestDist) { bestDist = d; best = boss; }
        }
        return best;
    }

    /// <summary>보스 ZDO 앵커 확인(+시드 생성) — true면 스케줄 유효</summary>
    private bool ReadSchedule(Character boss)
    {
        ZNetView nv = boss.GetComponent<ZNetView>();
        ZDO z = nv != null ? nv.GetZDO() : null;
        if (z == null || ZNet.instance == null) return false;
        // Only the ZDO owner creates the schedule, and only while the seed is still 0. The epoch
        // is network time in milliseconds. Random.Range(1, int.MaxValue) never returns 0, so 0
        // keeps meaning unset.
        if (z.GetInt(SeedKey, 0) == 0 && nv.IsOwner())
        {
            z.Set(EpochKey, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
            z.Set(SeedKey, UnityEngine.Random.Range(1, int.MaxValue));
        }
        int seed = z.GetInt(SeedKey, 0);
        // Non-owners see 0 until the owner's values replicate, and they report the schedule as not
        // ready.
        if (seed == 0) return false;
        _seed = seed;
        _epochMs = z.GetLong(EpochKey, 0L);
        return true;
    }

    private void Begin(Player me, Player partner, Character boss, RoleSwapConfig cfg)
    {
        _active = true;
        _me = me;
        _partner = partner;
        _boss = boss;
        // Role state resets so that the first UpdateRoles shows the initial role without a swap
        // sound.
        _lastFlip = -1;
        _myRole = -1;
        _warned = false;
        _effectReadyAt = 0f;
        // Preloads the role effects before the first SetRole call.
        DuoPrefabVFX.Preload();
        Plugin.Log.LogInfo($"[Rift] 역할 전환 시작: 간격 {cfg.MinSeconds}~{cfg.MaxSeconds}s, 위반 피해 {cfg.PenaltyPercent}%, 회복 {cfg.HealPercent}%");
        me.Message(MessageHud.MessageType.Center,
            RiftLocalization.Get("rift_role_swap_start", cfg.MinSeconds, cfg.MaxSeconds));
    }

    private void End()
    {
        // Unlike the distance gimmick, this cleanup runs only when a session is active.
        if (!_active) return;
        _active = false;
        _myRole = -1;
        // Role visuals are removed while the player references are still set, before they are
        // nulled.
        DuoPrefabVFX.Remove(_me);
        DuoPrefabVFX.Remove(_partner);
        _me = _partner = null;
        _boss = null;
    }

    /// <summary>현재 전환 인덱스와 다음 전환까지 남은 초. 시드로 만든 무작위 간격을
    /// 시작 시각부터 차례로 더해 계산하므로 두 파티원이 같은 결과를 얻는다.</summary>
    private bool Compute(out int flip, out float untilSwap)
    {
        flip = 0;
        untilSwap = 0f;
        if (ZNet.instance == null) return false;
        // Seconds since the epoch, clamped at 0 so that a clock slightly behind the epoch still
        // lands in interval 0.
        double elapsed = ZNet.instance.GetTimeSeconds() - _epochMs / 1000.0;
        if (elapsed < 0.0) elapsed = 0.0;

        // The minimum is at least 1 s and the maximum at least the minimum. When they are equal,
        // every interval has exactly that length.
        double min = Math.Max(1.0, _cfg.MinSeconds);
        double max = Math.Max(min, _cfg.MaxSeconds);
        // A new Random from the same seed on every call yields the same sequence on both clients.
        // For example, with min 5 and max 15, draws of 0.5 and 0.2 give lengths 10 and 7, so at 12
        // s elapsed the result is flip 1 with 17 − 12 = 5 s until the swap.
        System.Random rng = new System.Random(_seed);
        double start = 0.0;
        for (int i = 0; i < MaxIntervals; i++)
        {
            double length = min + (max - min) * rng.NextDouble();
            if (elapsed < start + length)
            {
                flip = i;
                untilSwap = (float)(start + length - elapsed);
                return true;
            }
            start += length;
        }
        // The schedule is exhausted, so the index stays on the last value and the warning never
        // fires again.
        flip = MaxIntervals;
        untilSwap = 999f;
        return true;
    }

    private void UpdateRoles()
    {
        if (!Compute(out int flip, out float untilSwap)) return;
        bool lowerId = _me.GetPlayerID() < _partner.GetPlayerID();
        // For example, with player ids 5 and 9, the client of player 5 is red on even flips and
        // blue on odd ones. Player 9's client computes lowerId as false and gets the opposite each
        // time.
        int role = (flip % 2 == 0) == lowerId ? RoleRed : RoleBlue;

        // Role, visuals and message update only when the interval index changes, not on every
        // tick.
        if (flip != _lastFlip)
        {
            // The first assignment in a session shows only the role, with no swapped prefix and no
            // swap sound.
            bool first = _lastFlip < 0;
            _lastFlip = flip;
            _myRole = role;
            _warned = false;
            ApplyVisuals(role);

            string roleMessage = RiftLocalization.Get(role == RoleRed ? "rift_role_red" : "rift_role_blue");
            _me.Message(MessageHud.MessageType.Center,
                first ? roleMessage : RiftLocalization.Get("rift_role_swapped") + "\n" + roleMessage);
            if (!first) DuoAudio.PlaySwap();
        }

        // Warns both players once per interval, within a second of the next swap.
        if (!_warned && untilSwap <= WarnSeconds)
        {
            _warned = true;
            DuoPrefabVFX.Warn(_me);
            DuoPrefabVFX.Warn(_partner);
        }
    }

    private void ApplyVisuals(int myRole)
    {
        // The partner's role is always the opposite of this client's role.
        int partnerRole = myRole != RoleRed ? RoleRed : RoleBlue;
        bool meShown = DuoPrefabVFX.SetRole(_me, myRole == RoleRed);
        bool partnerShown = DuoPrefabVFX.SetRole(_partner, partnerRole == RoleRed);
        // If the role effect could not be shown on a player, a floating text label is shown
        // instead. This requires DamageText to exist.
        if (DamageText.instance == null) return;
        if (!meShown) ShowLabel(_me, myRole);
        if (!partnerShown) ShowLabel(_partner, partnerRole);
    }

    private static void ShowLabel(Player p, int role)
    {
        string key = role == RoleRed ? "rift_role_label_red" : "rift_role_label_blue";
        DamageText.instance.ShowText(
            DamageText.TextType.Normal, p.transform.position + Vector3.up * 2.4f, RiftLocalization.Get(key), false);
    }

    /// <summary>로컬 플레이어의 방어 성공 — 빨강이면 피해, 파랑이면 회복.</summary>
    internal void OnBlockSucceeded()
    {
        // Blocks share one cooldown with OnHitLanded, so after either effect both are ignored for
        // 1 s.
        if (!_active || _myRole < 0 || Time.time < _effectReadyAt) return;
        _effectReadyAt = Time.time + EffectCooldown;
        // A red block costs PenaltyPercent of max health, and a blue block heals HealPercent.
        if (_myRole == RoleRed) Trigger(EffectPenalty, (float)_cfg.PenaltyPercent);
        else Trigger(EffectHeal, (float)_cfg.HealPercent);
    }

    /// <summary>로컬 플레이어의 적중 — 파랑이면 피해.</summary>
    internal void OnHitLanded()
    {
        // Landing a hit matters only for blue. Red hits have no effect.
        if (!_active || _myRole != RoleBlue || Time.time < _effectReadyAt) return;
        _effectReadyAt = Time.time + EffectCooldown;
        Trigger(EffectPenalty, (float)_cfg.PenaltyPercent);
    }

    private void Trigger(int effect, float percent)
    {
        // The effect is applied here first. The same effect code and percent then go to the
        // partner, so both players take the damage or healing.
        ApplyLocal(effect, percent);
        // Sent only when a partner peer is cached and the RPC system exists.
        if (ZRoutedRpc.instance != null && _partnerPeer != 0L)
            ZRoutedRpc.instance.InvokeRoutedRPC(_partnerPeer, RpcName, effect, percent);
    }

    private void ApplyLocal(int effect, float percent)
    {
        Player local = Player.m_localPlayer;
        if (local == null || local.IsDead()) return;
        if (effect == EffectHeal)
        {
            // Healing is HealPercent of the receiving player's own max health.
            local.Heal(local.GetMaxHealth() * percent / 100f, true);
            DuoAudio.PlayHeal();
            return;
        }

        float damage = local.GetMaxHealth() * percent / 100f;
        // Damage is reduced by distance to the session boss only while that boss is alive.
        if (_boss != null && !_boss.IsDead())
            damage = DistanceDamageReduction.Apply(damage, _boss.transform.position, local.transform.position);
        // The penalty sound plays even when the reduction leaves no damage to apply.
        DuoAudio.PlayPenalty();
        if (damage <= 0f) return;
        local.Damage(new HitData(damage) { m_dodgeable = false, m_blockable = false, m_point = local.transform.position });
    }

    internal static void Register()
    {
        // Called from the ZNet Awake patch. Does nothing if ZRoutedRpc has no instance at that
        // point.
        ZRoutedRpc.instance?.Register<int, float>(RpcName, OnReceive);
    }

    private static void OnReceive(long sender, int effect, float percent)
    {
        RoleSwapHost host = Instance;
        // Ignored unless this client has an active session and the sender is its cached partner.
        // The received percent is clamped to 0–100 before it is applied.
        if (host == null || !host._active || sender != host._partnerPeer) return;
        host.ApplyLocal(effect, Mathf.Clamp(percent, 0f, 100f));
    }
}

/// <summary>
/// Registers the role-swap RPC once the game's ZNet has woken.
/// </summary>
[HarmonyPatch(typeof(ZNet), "Awake")]
internal static class ZNet_Awake_RoleSwapRpcPatch
{
    [HarmonyPostfix]
    private static void Postfix() => RoleSwapHost.Register();
}

[HarmonyPatch(typeof(Humanoid), "BlockAttack")]
internal static class Humanoid_BlockAttack_RoleSwapPatch
{
    [HarmonyPostfix]
    private static void Postfix(Humanoid __instance, bool __result)
    {
        // Only successful blocks by the local player count.
        if (!__result || __instance != Player.m_localPlayer) return;
        RoleSwapHost.Instance?.OnBlockSucceeded();
    }
}
