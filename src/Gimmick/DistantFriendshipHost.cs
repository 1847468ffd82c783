/*
 * While the config for the current tier is enabled and the local player and exactly one living
 * party member are both inside a live arena, this component links the two with beams and distance
 * labels and punishes them for staying close. Tick runs every 0.25 s and checks whether that
 * pairing still holds. It ends the session when no partner is found or either player object
 * changes, begins a new session when none is active, keeps the spread effects playing, and then
 * runs the distance check. CheckDistance times how long the pair stays closer than MinDistance and
 * shows a countdown over both players. Once GraceSeconds pass, it calls Trigger, which stuns and
 * damages only the local player. LateUpdate re-places beams and labels every frame, while Begin
 * and End bracket each session so that spawned objects are destroyed and the shared stun is
 * cleared.
 */
using System.Collections.Generic;
using Rift.Arena;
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
/// 멀리한 우정 — 전투 중 두 파티원(본인 + 파티원 1명)을 연결선과 거리 표시로 잇는다.
/// 설정 거리보다 가까운 상태가 유예 시간 이상 이어지면 본인만 스턴 + 최대 체력 비율 피해.
/// </summary>
internal class DistantFriendshipHost : MonoBehaviour
{
    private const float TickInterval = 0.25f;
    /// <summary>
    /// FindPartner runs every tick, but it queries the party list from SkillTreeBridge at most once
    /// per this many seconds.
    /// </summary>
    private const float PartyRefreshInterval = 2f;
    /// <summary>
    /// The start message shows at most once per 120 s. Because _lastAnnounce starts at -120, the
    /// first Begin always announces.
    /// </summary>
    private const float AnnounceCooldown = 120f;
    /// <summary>
    /// Countdown values at or below this also play a beep.
    /// </summary>
    private const int CountdownBeepFrom = 5;

    private const float ArenaMargin = 5f;
    /// <summary>
    /// Beams and labels are anchored this far above each player's root position.
    /// </summary>
    private const float AnchorHeight = 1.5f;
    /// <summary>
    /// Base scale of the distance text, which LateUpdate multiplies by a camera-distance factor.
    /// </summary>
    private const float TextScale = 0.022f;

    // 스턴 신호용 번개 VFX 프리팹.
    private const string SpreadPrefab = "fx_chainlightning_spread";
    private const string HitPrefab = "fx_chainlightning_hit";
    /// <summary>
    /// Hit effects are destroyed this many seconds after they spawn.
    /// </summary>
    private const float HitVfxSeconds = 1.5f;

    /// <summary>
    /// LateUpdate scales the text by the camera distance, clamped to 2–60 m, divided by 8. At 16 m
    /// the scale becomes 0.022 × 16 / 8 = 0.044, which keeps the on-screen size roughly constant.
    /// </summary>
    private const float TextReferenceDistance = 8f;
    private const float TextMinCameraDistance = 2f;
    private const float TextMaxCameraDistance = 60f;

    // 두 참가자 각각에 정면·후면·좌·우로 붙는다.
    private static readonly Vector3[] SpreadOffsets = new Vector3[]
    {
        new Vector3(0f, 1f, 0.9f), new Vector3(0f, 1f, -0.9f),
        new Vector3(-0.9f, 1f, 0f), new Vector3(0.9f, 1f, 0f),
    };

    /// <summary>
    /// Time.time when the pair first came within MinDistance. A value of -1 means they are not
    /// currently close, and the next close tick restarts the grace period.
    /// </summary>
    private float _closeSince = -1f;
    /// <summary>
    /// Last countdown integer shown. A value of -1 forces the next value to display.
    /// </summary>
    private int _lastShownCount = -1;
    private float _lastAnnounce = -AnnounceCooldown;

    private bool _active;
    private Player _me;
    private Player _partner;
    /// <summary>
    /// Cached owner peer of the only other party member. A value of 0 means there is not exactly
    /// one, so no partner is returned.
    /// </summary>
    private long _partnerPeer;
    private float _nextPartyRefresh;
    private readonly List<GameObject> _spreads = new List<GameObject>();
    private readonly List<Beam> _beams = new List<Beam>();
    /// <summary>
    /// A single font is shared by all instances and loaded lazily on the first CreateBeam.
    /// </summary>
    private static Font _font;

    /// <summary>
    /// One directed connection. Line is an empty root whose z scale is stretched to the pair's
    /// distance, and Text is a separate unparented object placed in LateUpdate.
    /// </summary>
    private class Beam
    {
        public Player From;
        public Player To;
        public GameObject Line;
        public TextMesh Text;
    }

    /// <summary>
    /// The first Tick runs after 0.25 s and then repeats every 0.25 s.
    /// </summary>
    private void Start() => InvokeRepeating(nameof(Tick), TickInterval, TickInterval);
    /// <summary>
    /// Ending here means effects, beams and any stun in progress do not outlive the component.
    /// </summary>
    private void OnDestroy() => End();

    private void Tick()
    {
        Player me = Player.m_localPlayer;
        DistantFriendshipConfig cfg = CurrentConfig(me);
        // When the config is disabled or the player is outside a live arena, the partner search is
        // skipped. A null partner is the only condition that ends the session.
        Player partner = cfg.Enabled && IsInsideLiveArena(me) ? FindPartner(me) : null;
        if (partner == null)
        {
            if (_active) End();
            return;
        }
        // A different local player or partner object means a new pairing, so the old visuals are
        // torn down before Begin builds new ones.
        if (_active && (me != _me || partner != _partner)) End();
        if (!_active) Begin(me, partner, cfg);
        KeepSpreadsPlaying();
        CheckDistance(cfg);
    }

    /// <summary>현재 티어의 설정. 티어를 모르면 기본값.</summary>
    private static DistantFriendshipConfig CurrentConfig(Player me)
    {
        // If the tier id is unknown, tierId stays null and the settings lookup falls back to
        // defaults.
        string tierId = null;
        if (me != null)
            ArenaDeathState.TryGetTierId(me.GetPlayerID(), out tierId);
        return DistantFriendshipSettings.Get(tierId);
    }

    /// <summary>플레이어가 살아있는 아레나 안에 있는지.</summary>
    private static bool IsInsideLiveArena(Player me)
    {
        if (me == null) return false;
        long localId = me.GetPlayerID();
        // Both a slot index and a stored arena position are needed. Without either, the player
        // counts as outside.
        if (!ArenaDeathState.TryGetSlotIndex(localId, out int slot)
            || !ArenaDeathState.TryGetArenaPosition(localId, out Vector3 arenaPos))
            return false;

        // A registered lifecycle for the slot is what counts as live here, and the player must
        // also be within the arena bounds.
        return ArenaSpawnCoordinator.TryGetLifecycle(slot, out ArenaLifecycleComponent _)
            && IsWithinArena(me.transform.position, arenaPos);
    }

    private static bool IsWithinArena(Vector3 pos, Vector3 arenaPos)
    {
        // The bounds are a vertical cylinder: 55 m of horizontal radius and BoundaryHeight above
        // or below. For example, an offset of (30, 4, 40) is 50 m horizontally, so it is inside
        // when BoundaryHeight is at least 4.
        Vector3 d = pos - arenaPos;
        return new Vector2(d.x, d.z).magnitude <= 55f
            && Mathf.Abs(d.y) <= Plugin.Global.Arena.BoundaryHeight;
    }

    /// <summary>
    /// 같은 아레나 안에 있는 살아있는 유일한 파티원. 파티 목록은 주기적으로만 갱신한다.
    /// </summary>
    private Player FindPartner(Player me)
    {
        if (me == null || me.IsDead()) return null;
        long localId = me.GetPlayerID();
        // Only a local player who is flagged as in the arena and in a party of two can have a
        // partner.
        if (!ArenaDeathState.IsInArena(localId) || !ArenaDeathState.IsParty2(localId)) return null;
        if (!ArenaDeathState.TryGetArenaPosition(localId, out Vector3 arenaPos)) return null;

        if (Time.time >= _nextPartyRefresh)
        {
            _nextPartyRefresh = Time.time + PartyRefreshInterval;
            List<long> peers = SkillTreeBridge.GetOtherPartyPeerIds();
            // Exactly one other peer is required. Zero or several peers set 0, which makes
            // FindPartner return null until the next refresh.
            _partnerPeer = peers.Count == 1 ? peers[0] : 0L;
        }
        if (_partnerPeer == 0L) return null;

        foreach (Player p in Player.GetAllPlayers())
        {
            // The partner is matched by owner peer id rather than player id. Dead players and the
            // local player are skipped.
            if (p == null || p == me || p.IsDead() || p.GetOwner() != _partnerPeer) continue;
            // The first matching player inside the same arena cylinder is returned.
            if (IsWithinArena(p.transform.position, arenaPos)) return p;
        }
        return null;
    }

    private void Begin(Player me, Player partner, DistantFriendshipConfig cfg)
    {
        _active = true;
        _me = me;
        _partner = partner;
        // Countdown state is reset so that a new session always starts with a full grace period.
        _closeSince = -1f;
        _lastShownCount = -1;

        // 스프레드 VFX를 본인·파티원의 몸 주위에 붙인다.
        GameObject spread = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(SpreadPrefab) : null;
        foreach (Player member in new[] { me, partner })
        {
            foreach (Vector3 offset in SpreadOffsets)
            {
                // Each player gets four spread effects, eight in total when all spawn. They are
                // parented to the player so they follow movement, and the offset is applied
                // afterwards as a local position.
                GameObject vfx = CleanVfx.Spawn(SpreadPrefab, spread, member.transform, Vector3.zero);
                if (vfx == null) continue;
                vfx.transform.localPosition = offset;
                _spreads.Add(vfx);
            }
        }

        // 연결선 + 거리 표시: 각자의 몸에서 시작해 상대를 향한다.
        GameObject lineSource = ResolveConnectionPrefab();
        // There are two beams, one from each player toward the other, so each body has its own
        // line and distance label.
        _beams.Add(CreateBeam(me, partner, lineSource));
        _beams.Add(CreateBeam(partner, me, lineSource));

        Plugin.Log.LogInfo($"[Rift] 멀리한 우정 시작: 거리 {cfg.MinDistance}m, 유예 {cfg.GraceSeconds}s, 스턴 {cfg.StunSeconds}s, 피해 {cfg.DamagePercent}% (VFX {_spreads.Count}개)");

        // This is the shared 120 s cooldown that keeps re-pairings after short interruptions
        // quiet.
        if (Time.time - _lastAnnounce >= AnnounceCooldown)
        {
            _lastAnnounce = Time.time;
            me.Message(MessageHud.MessageType.Center,
                RiftLocalization.Get("rift_friendship_start", cfg.MinDistance, cfg.GraceSeconds));
        }
    }

    private void End()
    {
        // The method returns early only when there is nothing left to destroy, so repeated calls
        // do nothing. Leftover objects are still removed even if _active is already false.
        if (!_active && _spreads.Count == 0 && _beams.Count == 0) return;
        _active = false;
        _me = _partner = null;
        _closeSince = -1f;
        // PlayerStun is static, so this reset also releases a stun that is still in progress when
        // the session ends.
        PlayerStun.Clear();
        foreach (GameObject v in _spreads) if (v != null) Destroy(v);
        _spreads.Clear();
        foreach (Beam b in _beams)
        {
            if (b.Line != null) Destroy(b.Line);
            // The distance text is not parented to the line, so it must be destroyed separately.
            if (b.Text != null) Destroy(b.Text.gameObject);
        }
        _beams.Clear();
    }

    private void CheckDistance(DistantFriendshipConfig cfg)
    {
        // 늪 연출이 우정 판정을 억제하는 동안에는 카운트다운을 초기화한다.
        if (SwampJarVFX.SuppressFriendship
            || SwampPhase3VFX.SuppressFriendship)
        {
            _closeSince = -1f;
            _lastShownCount = -1;
            return;
        }

        float dist = Vector3.Distance(_me.transform.position, _partner.transform.position);
        // At or beyond MinDistance the timer resets fully, so closeness must last continuously for
        // GraceSeconds.
        if (dist >= cfg.MinDistance)
        {
            _closeSince = -1f;
            _lastShownCount = -1;
            return;
        }

        // The first close tick records the start time, and later close ticks measure from it.
        if (_closeSince < 0f) _closeSince = Time.time;
        float closeFor = Time.time - _closeSince;
        // Trigger resets the timer itself, so a further stun needs another full grace period of
        // closeness.
        if (closeFor >= cfg.GraceSeconds)
        {
            Trigger(cfg);
            return;
        }

        // 매초 감소하는 카운트다운. 5초 표시부터 초 틱 비프를 함께 울린다.
        int count = Mathf.CeilToInt((float)(cfg.GraceSeconds - closeFor));
        // Each integer displays once. While DamageText is missing, _lastShownCount is left
        // unchanged, so the value still shows once DamageText exists.
        if (count == _lastShownCount || DamageText.instance == null) return;
        _lastShownCount = count;
        if (count <= CountdownBeepFrom) ProceduralAudio.PlayCountdownBeep();
        string text = RiftLocalization.Get("rift_friendship_count", count);
        // The same countdown text floats 2.2 m above both players.
        foreach (Player p in new[] { _me, _partner })
            DamageText.instance.ShowText(
                DamageText.TextType.Normal, p.transform.position + Vector3.up * 2.2f, text, false);
    }

    private void Trigger(DistantFriendshipConfig cfg)
    {
        // The countdown state is cleared so that the next trigger needs a fresh full grace period.
        _closeSince = -1f;
        _lastShownCount = -1;

        // 히트 VFX — 번개 방전 1회(1.5초 후 정리).
        GameObject hit = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(HitPrefab) : null;
        foreach (Player p in new[] { _me, _partner })
        {
            // Hit effects are unparented, placed 1 m above each player, and removed after 1.5 s.
            GameObject vfx = CleanVfx.Spawn(HitPrefab, hit, null, p.transform.position + Vector3.up);
            if (vfx != null) Destroy(vfx, HitVfxSeconds);
        }

        // 스턴은 본인에게만
        PlayerStun.Apply(_me, (float)cfg.StunSeconds);
        _me.Message(MessageHud.MessageType.Center, RiftLocalization.Get("rift_friendship_stun"));

        // For example, max health 200 with DamagePercent 15 gives 30 damage before any
        // boss-distance reduction.
        float damage = _me.GetMaxHealth() * (float)cfg.DamagePercent / 100f;
        float final = damage;
        // The reduction is applied only when a living boss is found within 110 m. Otherwise the
        // full percentage damage is dealt.
        if (TryGetBossPosition(_me, out Vector3 bossPos))
            final = DistanceDamageReduction.Apply(damage, bossPos, _me.transform.position);
        Plugin.Log.LogInfo($"[Rift] 멀리한 우정 스턴: 피해 {damage:F1} → 보스거리 감소 적용 {final:F1}");
        // Nothing is applied when the reduction brings the damage to zero or below.
        if (final <= 0f) return;
        // The hit cannot be dodged or blocked, and it lands at the player's own position.
        _me.Damage(new HitData(final) { m_dodgeable = false, m_blockable = false, m_point = _me.transform.position });
    }

    /// <summary>로컬 플레이어와 가장 가까운 살아있는 보스 위치</summary>
    private static bool TryGetBossPosition(Player me, out Vector3 pos)
    {
        pos = Vector3.zero;
        float best = float.MaxValue;
        // Only living bosses within twice this radius, 110 m, count, and the nearest one wins.
        float maxR = 55f;
        foreach (BossPhaseController c in BossPhaseController.Active)
        {
            Character boss = c != null ? c.Boss : null;
            if (boss == null || boss.IsDead()) continue;
            float d = Vector3.Distance(boss.transform.position, me.transform.position);
            if (d > maxR * 2f) continue;
            if (d < best) { best = d; pos = boss.transform.position; }
        }
        // Returns false when no boss qualified, in which case pos stays at zero.
        return best < float.MaxValue;
    }

    /// <summary>
    /// 첫 파티클 시스템이 멈춘 스프레드 VFX를 다시 재생한다.
    /// </summary>
    private void KeepSpreadsPlaying()
    {
        foreach (GameObject vfx in _spreads)
        {
            if (vfx == null) continue;
            ParticleSystem[] systems = vfx.GetComponentsInChildren<ParticleSystem>();
            // Only the first particle system's liveness decides. When it has finished, every
            // system in the effect restarts with its children, so the spreads keep showing for the
            // whole session.
            if (systems.Length == 0 || systems[0].IsAlive(true)) continue;
            foreach (ParticleSystem ps in systems) ps.Play(true);
        }
    }

    private static GameObject ResolveConnectionPrefab()
    {
        // The connection line prefab is borrowed from the StationExtension on the workbench
        // extension piece. The result is null if the scene, prefab or component is missing.
        GameObject workbench = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench_ext1") : null;
        return workbench != null ? workbench.GetComponent<StationExtension>()?.m_connectionPrefab : null;
    }

    private Beam CreateBeam(Player from, Player to, GameObject lineSource)
    {
        Beam beam = new Beam { From = from, To = to };
        beam.Line = new GameObject("Rift_FriendshipBeam");
        // The visual sits at the root's origin, so stretching the root's z axis in LateUpdate
        // extends it toward the other player.
        GameObject lineVisual = CleanVfx.Spawn("rift_connection", lineSource, beam.Line.transform, Vector3.zero);
        if (lineVisual != null) lineVisual.transform.localPosition = Vector3.zero;

        if (_font == null) _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        GameObject go = new GameObject("Distance");
        // This initial scale is overwritten every LateUpdate by the camera-distance scaling.
        go.transform.localScale = Vector3.one * TextScale;
        beam.Text = go.AddComponent<TextMesh>();
        beam.Text.font = _font;
        beam.Text.fontSize = 100;
        beam.Text.anchor = TextAnchor.LowerCenter;
        beam.Text.alignment = TextAlignment.Center;
        // The renderer must use the font's material for the built-in font's glyphs to render.
        go.GetComponent<MeshRenderer>().sharedMaterial = _font.material;
        return beam;
    }

    private void LateUpdate()
    {
        if (!_active) return;
        // The config is read each frame because the label color uses the current MinDistance.
        DistantFriendshipConfig cfg = CurrentConfig(_me);
        Camera cam = Camera.main;
        foreach (Beam b in _beams)
        {
            if (b.Line == null || b.From == null || b.To == null) continue;
            Vector3 fromPos = b.From.transform.position + Vector3.up * AnchorHeight;
            Vector3 toPos = b.To.transform.position + Vector3.up * AnchorHeight;
            Vector3 delta = toPos - fromPos;
            float len = delta.magnitude;
            // Under 0.1 m the direction cannot be normalized for LookRotation, so the beam and
            // text keep their last placement.
            if (len < 0.1f) continue;

            b.Line.transform.position = fromPos;
            b.Line.transform.rotation = Quaternion.LookRotation(delta / len);
            // The line root starts at the from-player and is stretched along its forward axis to
            // the full distance.
            b.Line.transform.localScale = new Vector3(1f, 1f, len);

            Transform t = b.Text.transform;
            t.position = fromPos + Vector3.up * 0.5f;
            // The text copies the camera's rotation so that it always faces the viewer.
            t.rotation = cam != null ? cam.transform.rotation : Quaternion.identity;
            float cameraDistance = cam != null
                ? Mathf.Clamp(Vector3.Distance(cam.transform.position, t.position),
                    TextMinCameraDistance, TextMaxCameraDistance)
                : TextReferenceDistance;
            t.localScale = Vector3.one * (TextScale * cameraDistance / TextReferenceDistance);
            b.Text.text = $"{len:F1}m";
            // Green means the pair is at or beyond the safe distance and red means too close,
            // using the same threshold as CheckDistance.
            b.Text.color = len >= cfg.MinDistance ? new Color(0.5f, 1f, 0.5f) : new Color(1f, 0.4f, 0.4f);
        }
    }
}
