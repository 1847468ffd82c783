/*
 * Drives in-game role guidance for a boss fight. MistRoleVFX.Event routes event codes to one
 * shared RoleDriver component, creating or replacing it when the BossPhaseController changes.
 * RoleDriver keeps floor zones in a list keyed by slot and per-player marks in a dictionary keyed
 * by player hash. Its Update expires and animates zones, plays an occupy sound when the local
 * player steps onto a different zone, and keeps retrying to find the players its marks belong to.
 * It destroys itself once its owner or the owner's boss is gone or dead. MistRoleZoneVFX
 * separately places timed role floor zones and records them in its shared Zones dictionary.
 */
using System;
using System.Collections.Generic;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Rift.VFX;

// 인게임 역할 안내 (design-rift-mist-roles.md §7·§8·§10.2)
internal static class MistRoleVFX
{
    /// <summary>
    /// One driver is shared by all callers, so only one owner's role visuals exist at a time;
    /// RoleDriver is a Unity component, so a destroyed driver also compares equal to null here.
    /// </summary>
    private static RoleDriver _driver;

    internal static GameObject Event(BossPhaseController owner, int id, int type, Vector3 pos, float f)
    {
        if (owner == null) return null;
        if (type == 129)
        {
            Clear(owner);
            return null;
        }
        // This is computed before GetDriver because GetDriver replaces _driver. It is true when
        // there is no driver yet or it belongs to another owner, so only the call that builds a
        // new driver returns its GameObject.
        bool fresh = _driver == null || _driver.Owner != owner;
        RoleDriver driver = GetDriver(owner);
        switch (type)
        {
            case 102: driver.ShowZone(id, pos, f); break;
            case 103: driver.OnRole(id, pos, f); break;
            // The id is passed as the role filter, so 0 hides every zone; f above 0.5 destroys
            // zones at once instead of starting their dissolve.
            case 104: driver.HideZones(id, f > 0.5f); break;
            case 138: driver.OnCoach(id, pos, f); break;
        }
        return fresh ? driver.gameObject : null;
    }

    internal static void Clear(BossPhaseController owner)
    {
        // The driver is destroyed only if it belongs to this owner or has no owner, but the static
        // reference is cleared in every case.
        if (_driver != null && (_driver.Owner == owner || _driver.Owner == null))
            UnityEngine.Object.Destroy(_driver.gameObject);
        _driver = null;
    }

    private static RoleDriver GetDriver(BossPhaseController owner)
    {
        // The driver is reused only for the same owner; otherwise the old one is destroyed before
        // a new one is made, so two drivers never run from this path.
        if (_driver != null && _driver.Owner == owner) return _driver;
        if (_driver != null) UnityEngine.Object.Destroy(_driver.gameObject);
        _driver = new GameObject("Rift_MistRoles").AddComponent<RoleDriver>();
        _driver.Owner = owner;
        // The zone bundle is preloaded every time a fresh driver is created.
        MistZoneBundle.Preload();
        return _driver;
    }

    /// <summary>
    /// Every code other than Tank and Healer, including 0 and Solo, falls through to the dealer
    /// label key.
    /// </summary>
    internal static string LabelKey(int role) => role switch
    {
        MistRoleLogic.Tank => "rift_role_tank",
        MistRoleLogic.Healer => "rift_role_healer",
        _ => "rift_role_dps"
    };
}

internal sealed class RoleDriver : MonoBehaviour
{
    /// <summary>
    /// This is the horizontal radius of the occupancy test, the size of the fallback disc and the
    /// full scale of a prefab zone root.
    /// </summary>
    internal const float ZoneRadius = 2.5f;
    private const float EmblemWorld = 2.25f;
    private const float RiseSeconds = 1.5f;
    private const float DissolveSeconds = 1.2f;
    private const float LowGlow = 0.25f;
    /// <summary>
    /// Occupancy is a cylinder test: a point within ZoneRadius horizontally must also be within
    /// this many units of the zone's height.
    /// </summary>
    private const float ZoneHeightTolerance = 1.0f;
    private const float HeadHeight = 2.3f;
    private const float RingRadius = 0.9f;
    /// <summary>
    /// New marks beyond this cap are dropped, but replacing an existing player's mark is never
    /// blocked.
    /// </summary>
    private const int MaxMarks = 6;
    private const int MaxLocks = 6;

    internal BossPhaseController Owner;
    private Camera _cam;
    private readonly List<Zone> _zones = new();
    private readonly Dictionary<int, Mark> _marks = new();
    private readonly List<int> _removeKeys = new();
    private readonly List<GameObject> _locks = new();
    /// <summary>
    /// This time gate limits the roles-full notice to once every 2 seconds.
    /// </summary>
    private float _nextFullMsg;
    private float _nextCoachSound;
    /// <summary>
    /// OnCoach uses this together with _nextCoachSound, so the same skill stays silent for
    /// CoachMinInterval seconds while a different skill plays at once.
    /// </summary>
    private int _lastCoachSkill;
    private const float CoachMinInterval = 3f;

    /// <summary>
    /// The role and emblem come from the slot entry in the "mist_roles" config when the slot index
    /// is in range; otherwise they come from the SlotRole and SlotEmblem defaults. A role of 0,
    /// such as slot 6 with no config, draws nothing.
    /// </summary>
    internal void ShowZone(int slot, Vector3 pos, float limitSeconds)
    {
        RoleCfg cfg = Owner != null ? new RoleCfg(Owner.PhaseParams("mist_roles")) : null;
        bool hasSlot = cfg != null && slot >= 0 && slot < cfg.Slots.Count;
        int role = hasSlot ? cfg.Slots[slot].Role : MistRoleLogic.SlotRole(slot);
        if (role == 0) return;
        string emblem = hasSlot ? MistRoleLogic.EmblemPrefab(cfg.Slots[slot].Emblem) : MistRoleLogic.SlotEmblem(slot);
        // The loop runs backwards so RemoveAt does not skip entries, and it removes any zone
        // already in this slot before rebuilding.
        for (int i = _zones.Count - 1; i >= 0; i--)
            if (_zones[i].Slot == slot) { DestroyZone(_zones[i]); _zones.RemoveAt(i); }
        // The cap is checked after the same-slot removal, so re-showing a slot that is already
        // drawn is never refused.
        if (_zones.Count >= MistRoleLogic.SlotCount) return;
        Zone z = BuildZone(slot, role, pos, emblem);
        // The lifetime is the limit plus 30 seconds, floored at 30 and capped at 900. For example,
        // a limit of 60 gives 90 seconds, -5 gives 30 and 1000 gives 900.
        z.Expire = Time.time + Mathf.Min(900f, Mathf.Max(0f, limitSeconds) + 30f);
        _zones.Add(z);
        // The rise sound is tied to slot 0, so showing a full set of six slots plays it once.
        if (slot == 0) Audio.MistRoleAudio.PlayRoleRise(pos);
    }

    /// <summary>
    /// This uses the role prefab when it spawns and builds a primitive fallback when it does not.
    /// Either way, the zone starts with its tint at fade 0 so that UpdateZone fades it in from
    /// invisible.
    /// </summary>
    private Zone BuildZone(int slot, int role, Vector3 pos, string emblem)
    {
        var z = new Zone { Slot = slot, Role = role, Pos = pos, Born = Time.time };
        z.Root = MistRoleFxCommon.Spawn(transform, MistRoleLogic.ZonePrefab(role), pos, 2f, Quaternion.identity);
        string label = RiftMistTexts.Get(MistRoleVFX.LabelKey(role));
        Color color = MistRoleFxCommon.RoleColor(role);

        if (z.Root != null)
        {
            // The anchors are looked up by name anywhere under the prefab. A missing anchor is
            // created as an empty child at local height 0.6 for the emblem or 0.18 for the label
            // plate.
            Transform emb = MistRoleFxCommon.FindDeep(z.Root.transform, "EmblemAnchor")
                            ?? Anchor(z.Root.transform, "EmblemAnchor", 0.6f);
            Transform plateAnchor = MistRoleFxCommon.FindDeep(z.Root.transform, "LabelPlate")
                                    ?? Anchor(z.Root.transform, "LabelPlate", 0.18f);
            z.EmblemAnchor = emb;
            // The emblem can be null when the configured emblem name has no matching prefab; the
            // zone is still built without it.
            z.Emblem = MistZonePrefabVFX.Spawn(emblem, emb.position, Vector3.one, Quaternion.identity);
            if (z.Emblem != null)
            {
                z.Emblem.transform.SetParent(emb, true);
                z.Emblem.transform.localPosition = Vector3.zero;
                z.Emblem.transform.localScale = Vector3.one * 0.9f;
            }

            z.Plate = MistZonePrefabVFX.Spawn("Rift_RoleLabelPlate", plateAnchor.position, Vector3.one, Quaternion.identity);
            if (z.Plate != null)
            {
                z.Plate.transform.SetParent(plateAnchor, true);
                z.Plate.transform.localPosition = Vector3.zero;
                Transform textAnchor = MistRoleFxCommon.FindDeep(z.Plate.transform, "TextAnchor") ?? z.Plate.transform;
                z.Label = MistRoleFxCommon.MakeText(textAnchor, "Label", new Vector3(0f, 0f, -0.01f),
                    label, Color.white, 44, 240f, 70f, false);
                // The plate becomes the billboard, so UpdateZone turns it toward the camera and
                // rescales it by camera distance.
                z.Billboard = z.Plate.transform;
                MistRoleFxCommon.SetColor(z.Plate, color, "Rim");
            }
        }
        else
        {
            z.Fallback = true;
            // The fallback builds its own root and fills in Label and Billboard on the zone.
            z.Root = BuildFallbackZone(role, pos, color, label, z);
        }

        MistRoleFxCommon.PlayAll(z.Root);
        z.Tint = MistFxTint.Of(z.Root);
        z.Tint.SetFade(0f);
        return z;
    }

    /// <summary>
    /// This creates an empty named child at the given local height under root.
    /// </summary>
    private static Transform Anchor(Transform root, string name, float localY)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root, false);
        go.transform.localPosition = new Vector3(0f, localY, 0f);
        return go.transform;
    }

    private GameObject BuildFallbackZone(int role, Vector3 pos, Color color, string label, Zone z)
    {
        var root = new GameObject("Rift_RoleZoneFallback");
        root.transform.SetParent(transform, false);
        root.transform.position = pos;
        // The fallback materials are cached in a static array indexed by role code, so roles 1, 2
        // and 4 reuse one material each across all drivers.
        if (FallbackMats[role] == null)
            FallbackMats[role] = MistVFX.NewMat(new Color(color.r, color.g, color.b, 0.28f), null);
        MistVFX.NewDisc(root.transform, "Disc", FallbackMats[role], ZoneRadius, 0.1f);
        MistVFX.NewRing(root.transform, "Rim", 0.18f, color, ZoneRadius, 0.12f);
        z.Label = MistRoleFxCommon.MakeText(root.transform, "Label", new Vector3(0f, 2.0f, 0f),
            label, color, 44, 240f, 70f, true);
        // For a fallback zone, the label's canvas is the billboard rather than a plate.
        z.Billboard = z.Label.canvas.transform;
        return root;
    }

    /// <summary>
    /// A roleFilter of 0 matches every zone. When quiet is false, the dissolve start is set only
    /// once, so repeated hide calls do not restart the fade.
    /// </summary>
    internal void HideZones(int roleFilter, bool quiet)
    {
        for (int i = _zones.Count - 1; i >= 0; i--)
        {
            Zone z = _zones[i];
            if (roleFilter != 0 && z.Role != roleFilter) continue;
            if (quiet) { DestroyZone(z); _zones.RemoveAt(i); }
            else if (z.LeaveStart < 0f) z.LeaveStart = Time.time;
        }
    }

    private static void DestroyZone(Zone z)
    {
        if (z.Root != null) UnityEngine.Object.Destroy(z.Root);
    }

    /// <summary>
    /// The fade-in is linear over RiseSeconds and growth eases out quadratically. At 0.75 s, fadeIn
    /// is 0.5 and grow is 0.75, so scale is 2.5 × 0.95 = 2.375. A dissolve lowers the fade to 0 and
    /// the scale by a further 15%, while fallback zones are never scaled.
    /// </summary>
    private void UpdateZone(Zone z, Player local)
    {
        float age = Time.time - z.Born;
        float fadeIn = Mathf.Clamp01(age / RiseSeconds);
        float grow = 1f - (1f - fadeIn) * (1f - fadeIn);
        float fadeOut = z.LeaveStart >= 0f ? Mathf.Clamp01((Time.time - z.LeaveStart) / DissolveSeconds) : 0f;
        fadeIn *= 1f - fadeOut;
        float scale = z.Fallback ? 1f : ZoneRadius * Mathf.Lerp(0.8f, 1f, grow) * Mathf.Lerp(1f, 0.85f, fadeOut);
        if (!z.Fallback) z.Root.transform.localScale = Vector3.one * scale;

        bool inside = false;
        // The zone brightens when any living player stands inside it, not only the local player.
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p == null || p.IsDead()) continue;
            Vector3 fp = p.transform.position;
            if (MistRoleFxCommon.Horizontal(fp, z.Pos) > ZoneRadius) continue;
            if (Mathf.Abs(fp.y - z.Pos.y) > ZoneHeightTolerance) continue;
            inside = true;
            break;
        }
        // The glow moves at 4 units per second, so the full swing from 0.25 to 1 takes about 0.19
        // s.
        z.Glow = Mathf.MoveTowards(z.Glow, inside ? 1f : LowGlow, Time.deltaTime * (1f / 0.25f));
        z.Tint.SetFade(fadeIn);
        z.Tint.SetGlow(z.Glow);
        if (z.Label != null) { var lc = z.Label.color; lc.a = fadeIn; z.Label.color = lc; }
        if (z.EmblemAnchor != null)
        {
            // The bob swings between 0.6 and 1.0, with the slot number offsetting the phase. The
            // 1.125 lift shrinks with the zone scale, so it sits 1.125 above the bob at full size.
            float bob = 0.8f + 0.2f * Mathf.Sin(Time.time * 1.5f + z.Slot);
            z.EmblemAnchor.position = new Vector3(z.Pos.x, z.Pos.y + bob + 1.125f * (scale / ZoneRadius), z.Pos.z);
            MistRoleFxCommon.BillboardYaw(z.EmblemAnchor, _cam);
        }
        if (z.Billboard != null)
        {
            MistRoleFxCommon.Billboard(z.Billboard, _cam);
            if (!z.Fallback)
            {
                float dist = _cam != null ? Vector3.Distance(_cam.transform.position, z.Pos) : 10f;
                // The plate is a child of the scaled root, so the value is divided by the root
                // scale. For example, at distance 30 the value clamps to 2, and 2 / 2.5 gives a
                // local scale of 0.8. The 0.05 floor keeps the division away from zero.
                z.Billboard.localScale = Vector3.one * (Mathf.Clamp(dist / 15f, 1f, 2f) / Mathf.Max(0.05f, scale));
            }
            else
            {
                float dist = _cam != null ? Vector3.Distance(_cam.transform.position, z.Pos) : 10f;
                // A fallback label is unscaled by its root. At distance 24 it gets 0.01 × 2 =
                // 0.02, and it is capped at 0.025.
                z.Billboard.localScale = Vector3.one * (0.01f * Mathf.Clamp(dist / 12f, 1f, ZoneRadius));
            }
        }
    }

    /// <summary>
    /// f selects the action. Below -0.5 shows the throttled roles-full notice to the local player.
    /// From -0.5 up to 0.5 removes the mark for this hash, or every mark when hash is 0. Otherwise
    /// f is rounded to a role code.
    /// </summary>
    internal void OnRole(int hash, Vector3 pos, float f)
    {
        if (f < -0.5f)
        {
            if (hash == MistRoleFxCommon.LocalHash() && Time.time >= _nextFullMsg)
            {
                _nextFullMsg = Time.time + 2f;
                MistRoleFxCommon.Center("rift_roles_full");
            }
            return;
        }
        if (f < 0.5f)
        {
            if (hash == 0)
            {
                foreach (Mark m in _marks.Values) DestroyMark(m);
                _marks.Clear();
                return;
            }
            if (_marks.TryGetValue(hash, out Mark old)) { DestroyMark(old); _marks.Remove(hash); }
            return;
        }
        // For example, f = 4.0 gives Healer, while 3 or 7 is not a mark role and is ignored after
        // this point.
        int role = Mathf.RoundToInt(f);
        if (hash == MistRoleFxCommon.LocalHash() && MistRoleLogic.IsMarkRole(role))
            MistRoleFxCommon.Center(role == MistRoleLogic.Tank ? "rift_role_you_tank"
                : role == MistRoleLogic.Healer ? "rift_role_you_healer" : "rift_role_you_dps");
        if (!MistRoleLogic.IsMarkRole(role)) return;
        // The lock sound plays before the cap check, so it sounds even when a new mark is then
        // dropped.
        Audio.MistRoleAudio.PlayRoleLock(pos, hash == MistRoleFxCommon.LocalHash());
        if (_marks.TryGetValue(hash, out Mark prev)) DestroyMark(prev);
        else if (_marks.Count >= MaxMarks) return;
        // LockPending asks BuildMark to spawn the lock burst if the mark is built within 3 seconds
        // of this call.
        _marks[hash] = new Mark { Hash = hash, Role = role, Born = Time.time, RpcTime = Time.time,
            GiveUp = Time.time + 30f, LockPending = true };
    }

    // mist_roles_coach (mist_roles) — 주문 시전/예고 중인 본인에게 "탱커/딜러/힐러 : ○○○○" 지식 표시.
    internal void OnCoach(int skillCode, Vector3 pos, float f)
    {
        // Nothing happens unless there is a local player, the position is in the arena and the
        // skill code resolves to a name key.
        Player local = Player.m_localPlayer;
        if (local == null || !MistVFX.LocalInArena(pos)) return;
        int role = Mathf.RoundToInt(f);
        if (!MistRoleLogic.IsMarkRole(role) || !MistRoleCoach.Lookup(skillCode, out _, out string nameKey)) return;

        string hex = ColorUtility.ToHtmlStringRGB(MistRoleFxCommon.RoleColor(role));
        local.Message(MessageHud.MessageType.Center,
            "<color=#" + hex + ">" + RiftMistTexts.Get(MistRoleVFX.LabelKey(role)) + "</color> : " + RiftMistTexts.Get(nameKey));

        int hash = MistRoleFxCommon.LocalHash();
        if (_marks.TryGetValue(hash, out Mark prev)) DestroyMark(prev);
        else if (_marks.Count >= MaxMarks) return;
        // The coach mark is for the local player and has no LockPending, so it never spawns a lock
        // burst.
        _marks[hash] = new Mark { Hash = hash, Role = role, Born = Time.time, RpcTime = Time.time, GiveUp = Time.time + 30f };

        // 보스가 매 시전·링마다 OnCoach 를 쏘면 소리가 겹치므로,
        // 시각 표시는 매번 갱신하되 소리는 스킬별로 CoachMinInterval 간격을 둔다.
        if (skillCode == _lastCoachSkill && Time.time < _nextCoachSound) return;
        _lastCoachSkill = skillCode;
        _nextCoachSound = Time.time + CoachMinInterval;
        Audio.MistRoleAudio.PlayRoleLock(pos, true);
    }

    /// <summary>
    /// This clears Built so UpdateMark rebuilds the visuals later. It does not remove the mark from
    /// the dictionary, which is left to the caller.
    /// </summary>
    private void DestroyMark(Mark m)
    {
        if (m.Ring != null) UnityEngine.Object.Destroy(m.Ring);
        if (m.LabelRoot != null) UnityEngine.Object.Destroy(m.LabelRoot.gameObject);
        m.Ring = null; m.LabelRoot = null; m.Label = null; m.Built = false;
    }

    /// <summary>
    /// Returns true when the mark should be removed, which happens after 900 seconds or when its
    /// player is not found before GiveUp.
    /// </summary>
    private bool UpdateMark(Mark m, Player local)
    {
        if (Time.time - m.Born > 900f) return true;
        // Player is a Unity component, so a player that was destroyed also reads as null. Its
        // visuals are then torn down once, and the 30-second search window restarts.
        if (m.P == null)
        {
            if (m.Built) { DestroyMark(m); m.GiveUp = Time.time + 30f; }
            // The player search runs at most once per second.
            if (Time.time < m.NextFind) return false;
            m.NextFind = Time.time + 1f;
            m.P = MistRoleFxCommon.FindPlayer(m.Hash);
            if (m.P == null) return Time.time > m.GiveUp;
        }
        if (!m.Built) BuildMark(m, local);
        Vector3 pos = m.P.transform.position;
        // Marks on other players are hidden when MistRoleFxCommon.Far reports them, while the
        // local player's own ring is never hidden this way.
        bool far = m.P != local && MistRoleFxCommon.Far(pos);
        if (m.Ring != null) { m.Ring.SetActive(!far); m.Ring.transform.position = pos; }
        if (m.LabelRoot != null)
        {
            m.LabelRoot.gameObject.SetActive(!far);
            m.LabelRoot.position = pos + Vector3.up * HeadHeight;
            MistRoleFxCommon.Billboard(m.LabelRoot, _cam);
            float dist = _cam != null ? Vector3.Distance(_cam.transform.position, pos) : 8f;
            // The label grows with distance: 0.01 at up to 10 units away, up to 0.03 at 30 units
            // or more.
            m.LabelRoot.localScale = Vector3.one * (0.01f * Mathf.Clamp(dist / 10f, 1f, 3f));
        }
        return false;
    }

    private void BuildMark(Mark m, Player local)
    {
        Vector3 pos = m.P.transform.position;
        Color color = MistRoleFxCommon.RoleColor(m.Role);
        m.Ring = MistRoleFxCommon.Spawn(transform, "Rift_RoleRing", pos, RingRadius, Quaternion.identity);
        if (m.Ring != null) MistRoleFxCommon.SetColor(m.Ring, color, "Ring");
        else
        {
            m.Ring = new GameObject("Rift_RoleRingFallback");
            m.Ring.transform.SetParent(transform, false);
            m.Ring.transform.position = pos;
            MistVFX.NewRing(m.Ring.transform, "Ring", 0.08f, new Color(color.r, color.g, color.b, 0.6f), RingRadius, 0.12f);
        }
        // Only other players get a floating label; the local player gets just the ring.
        if (m.P != local)
        {
            m.Label = MistRoleFxCommon.MakeText(transform, "RoleLabel", pos + Vector3.up * HeadHeight,
                RiftMistTexts.Get(MistRoleVFX.LabelKey(m.Role)), color, 30, 200f, 60f, true);
            m.LabelRoot = m.Label.canvas.transform;
            // The driver object is created at the origin and never moved here, so local and world
            // positions coincide.
            m.LabelRoot.localPosition = pos + Vector3.up * HeadHeight;
        }
        m.Built = true;
        // LockPending is cleared whether or not the burst plays, so a mark rebuilt after its
        // player was lost never replays it. A mark first built more than 3 s after the RPC also
        // skips it.
        if (m.LockPending && Time.time - m.RpcTime < 3f) SpawnLock(pos, color);
        m.LockPending = false;
    }

    private void SpawnLock(Vector3 feet, Color color)
    {
        // The cap counts live lock effects, and prefab effects destroy themselves after 2.5
        // seconds.
        if (MistRoleFxCommon.LiveCount(_locks) >= MaxLocks) return;
        GameObject fx = MistRoleFxCommon.Spawn(transform, "Rift_FxRoleLock", feet, 1f, Quaternion.identity);
        if (fx != null) { MistRoleFxCommon.SetColor(fx, color, null); MistRoleFxCommon.PlayAll(fx); UnityEngine.Object.Destroy(fx, 2.5f); }
        else fx = MistFxExpand.Spawn(transform, feet, new Color(color.r, color.g, color.b, 0.6f), 0.3f, ZoneRadius, RingRadius);
        _locks.Add(fx);
    }

    // 내 역할 안내 발판 기준 폴링(design-rift-mist-roles.md §7.4). 영역 밖은 무시한다.
    private void UpdateLocalOccupy(Player local)
    {
        // The first zone that contains the local player and is not dissolving wins. The sound
        // plays only on moving to a different slot, and leaving resets to -1, so stepping back
        // onto the same slot plays it again.
        int slot = -1;
        Vector3 pos = Vector3.zero;
        if (local != null && !local.IsDead())
        {
            Vector3 lp = local.transform.position;
            foreach (Zone z in _zones)
            {
                if (z.LeaveStart >= 0f) continue;
                if (MistRoleFxCommon.Horizontal(lp, z.Pos) > ZoneRadius) continue;
                if (Mathf.Abs(lp.y - z.Pos.y) > ZoneHeightTolerance) continue;
                slot = z.Slot;
                pos = z.Pos;
                break;
            }
        }
        if (slot >= 0 && slot != _localSlot) Audio.MistRoleAudio.PlayOccupy(pos);
        _localSlot = slot;
    }

    private int _localSlot = -1;

    private void Update()
    {
        // The driver removes itself when its owner or the boss is missing or the boss is dead.
        // After that, MistRoleVFX sees a null driver and builds a fresh one on the next event.
        if (Owner == null || Owner.Boss == null || Owner.Boss.IsDead())
        {
            UnityEngine.Object.Destroy(gameObject);
            return;
        }
        // The main camera is re-read every frame for the billboard and distance scaling.
        _cam = Camera.main;
        Player local = Player.m_localPlayer;
        for (int i = _zones.Count - 1; i >= 0; i--)
        {
            Zone z = _zones[i];
            // A zone is dropped when its root was destroyed elsewhere, its lifetime has passed or
            // its dissolve has finished.
            if (z.Root == null || Time.time > z.Expire || (z.LeaveStart >= 0f && Time.time - z.LeaveStart > DissolveSeconds))
            { DestroyZone(z); _zones.RemoveAt(i); continue; }
            UpdateZone(z, local);
        }
        UpdateLocalOccupy(local);
        if (_marks.Count == 0) return;
        _removeKeys.Clear();
        // Keys are collected first and removed after the loop, because the dictionary cannot
        // change while it is being enumerated.
        foreach (var kv in _marks) if (UpdateMark(kv.Value, local)) _removeKeys.Add(kv.Key);
        foreach (int hash in _removeKeys) { DestroyMark(_marks[hash]); _marks.Remove(hash); }
    }

    /// <summary>
    /// This static array is indexed by role code; with SlotCount + 2 = 8 entries it has room for
    /// index 4.
    /// </summary>
    private static readonly Material[] FallbackMats = new Material[MistRoleLogic.SlotCount + 2];

    private sealed class Zone
    {
        internal int Slot, Role;
        internal Vector3 Pos;
        internal GameObject Root, Emblem, Plate;
        internal Transform EmblemAnchor, Billboard;
        internal Text Label;
        internal MistFxTint Tint;
        /// <summary>
        /// LeaveStart of -1 means the zone is not dissolving, and Glow starts at the idle level.
        /// </summary>
        internal float Born, Expire, LeaveStart = -1f, Glow = LowGlow;
        internal bool Fallback;
    }

    private sealed class Mark
    {
        internal int Hash, Role;
        internal Player P;
        internal GameObject Ring;
        internal Text Label;
        internal Transform LabelRoot;
        /// <summary>
        /// These are absolute Time.time values: Born limits the mark's age, NextFind throttles the
        /// player search, GiveUp ends the search, and RpcTime gates the lock burst.
        /// </summary>
        internal float Born, NextFind, GiveUp, RpcTime;
        internal bool LockPending, Built;
    }
}

// 역할 안내에서 해당 위치에 역할 바닥 프리팹(design §8)을 깐다.
internal static class MistRoleZoneVFX
{
    /// <summary>
    /// The zone driver is created once with the first owner and is not replaced for later owners
    /// while it is still alive.
    /// </summary>
    private static ZoneDriver _driver;
    internal static readonly Dictionary<int, ZoneInfo> Zones = new();

    internal static GameObject Event(BossPhaseController owner, int id, Vector3 pos, float f)
    {
        // f packs the role code times 1000 plus the duration. For example, 2045.5 rounds to 2046,
        // 2046 / 1000 gives role 2 (Dps) and 2045.5 - 2000 gives 45.5 seconds.
        int role = Mathf.RoundToInt(f) / 1000;
        float dur = f - role * 1000;
        // Any earlier zone with this id is removed first, so a repeat event with zero duration
        // acts as a plain removal.
        if (Zones.TryGetValue(id, out ZoneInfo old))
        {
            Zones.Remove(id);
            if (old.Root != null) UnityEngine.Object.Destroy(old.Root);
        }
        if (dur <= 0.01f || owner == null || !MistRoleLogic.IsMarkRole(role)) return null;
        string rkey = role == MistRoleLogic.Tank ? "roleTankZoneRadius" : role == MistRoleLogic.Dps ? "roleDealerZoneRadius" : "roleHealZoneRadius";
        // The radius is read from the "mist_cycle_4" parameters by role, with a default of 6 and a
        // minimum of 1.
        float radius = Mathf.Max(1f, (float)RiftJson.GetNum(owner.PhaseParams("mist_cycle_4"), rkey, 6d));
        var root = new GameObject("Rift_MistRoleZone");
        root.transform.position = pos;
        BuildVisual(root, role, pos, radius);
        // The root outlives its duration by 2 seconds. The Zones entry only records its end time
        // in Until.
        UnityEngine.Object.Destroy(root, dur + 2f);
        Zones[id] = new ZoneInfo { Pos = pos, Radius = radius, Until = Time.time + dur, Role = role, Root = root };
        if (_driver == null) { _driver = new GameObject("Rift_MistRoleZoneDriver").AddComponent<ZoneDriver>(); _driver.Owner = owner; }
        return root;
    }

    private static void BuildVisual(GameObject root, int role, Vector3 pos, float radius)
    {
        // The prefab is spawned at 0.8 of the radius, and its emblem is fixed by role: shield,
        // sword or cross.
        GameObject zone = MistRoleFxCommon.Spawn(root.transform, MistRoleLogic.ZonePrefab(role), pos, radius * 0.8f, Quaternion.identity);
        if (zone != null)
        {
            Transform emb = MistRoleFxCommon.FindDeep(zone.transform, "EmblemAnchor");
            string emblem = role == MistRoleLogic.Tank ? "shield" : role == MistRoleLogic.Dps ? "sword" : "cross";
            if (emb != null)
            {
                GameObject ef = MistZonePrefabVFX.Spawn(MistRoleLogic.EmblemPrefab(emblem), emb.position, Vector3.one, Quaternion.identity);
                if (ef != null)
                { ef.transform.SetParent(emb, true); ef.transform.localPosition = Vector3.zero; ef.transform.localScale = Vector3.one * 0.9f; }
            }
            return;
        }
        Color color = MistRoleFxCommon.RoleColor(role);
        // Unlike RoleDriver's fallback, this path creates a new material on every call. The disc
        // is raised 0.12 and drawn with lower alpha than the ring.
        GameObject disc = MistVFX.NewDisc(root.transform, "Disc", MistVFX.NewMat(new Color(color.r, color.g, color.b, 0.22f), null), radius, 0.02f);
        disc.transform.localPosition = new Vector3(0f, 0.12f, 0f);
        MistVFX.NewRing(root.transform, "Ring", 0.16f, new Color(color.r, color.g, color.b, 0.5f), radius, 0.13f);
    }

    internal sealed class ZoneInfo
    {
        internal Vector3 Pos;
        internal float Radius, Until;
        internal int Role;
        internal GameObject Root;
    }
}
