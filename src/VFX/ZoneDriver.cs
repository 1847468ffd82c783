/*
 * Polls about five times a second whether the local player stands in any dealer zone and writes an
 * attack multiplier to the player's ZDO only when that state changes. It shares
 * MistRoleZoneVFX.Zones with the zone code and removes stale entries from it.
 */
using System.Collections.Generic;
using UnityEngine;
using Rift.Audio;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;

namespace Rift.VFX
{
    /// <summary>
    /// Raises the local player's attack multiplier while standing inside a dealer zone and resets it
    /// on leaving, when the boss dies or when this driver goes away.
    /// </summary>
    internal sealed class ZoneDriver : MonoBehaviour
    {
        internal BossPhaseController Owner;
        const float CheckInterval = 0.2f;
        const float HeightTolerance = 3f;

        float _next;
        bool _buffed;

        void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + CheckInterval;
            // If the owner or boss is gone or the boss has died, any buff is undone and the driver
            // removes itself.
            if (Owner == null || Owner.Boss == null || Owner.Boss.IsDead())
            {
                Restore();
                Destroy(gameObject);
                return;
            }

            // expired / destroyed zones are pruned here and never count
            List<int> stale = null;
            bool hot = false;
            Player p = Player.m_localPlayer;
            foreach (KeyValuePair<int, MistRoleZoneVFX.ZoneInfo> kv in MistRoleZoneVFX.Zones)
            {
                MistRoleZoneVFX.ZoneInfo z = kv.Value;
                // A zone counts as stale when its root is destroyed or more than one second has
                // passed after Until. Stale keys are gathered first and removed after the loop,
                // because the dictionary cannot change while it is being enumerated.
                if (z.Root == null || Time.time > z.Until + 1f) { (stale ?? (stale = new List<int>())).Add(kv.Key); continue; }
                if (z.Role != MistRole.Dealer || p == null || p.IsDead()) continue;
                Vector3 d = p.transform.position;
                float dx = d.x - z.Pos.x, dz = d.z - z.Pos.z;
                // The squared horizontal distance is compared with the squared radius, so no
                // square root is needed, and the height must be within 3 units.
                if (dx * dx + dz * dz <= z.Radius * z.Radius && Mathf.Abs(d.y - z.Pos.y) <= HeightTolerance) hot = true;
            }
            if (stale != null) foreach (int k in stale) MistRoleZoneVFX.Zones.Remove(k);

            if (hot && !_buffed) SetAtk((float)RiftJson.GetNum(Owner.PhaseParams("mist_cycle_4"), "dealerZoneAtkMult", 1.5), true);
            else if (!hot && _buffed) Restore();
        }

        void OnDestroy() { Restore(); }

        void Restore() { if (_buffed) SetAtk(1f, false); }

        void SetAtk(float mult, bool buffed)
        {
            Player p = Player.m_localPlayer;
            ZNetView zn = p != null ? p.GetComponent<ZNetView>() : null;
            ZDO z = zn != null && zn.IsValid() ? zn.GetZDO() : null;
            // Without a valid ZDO, _buffed stays unchanged, so the next check tries the same
            // change again.
            if (z == null) return;
            z.Set("Rift_AtkMult", mult);
            _buffed = buffed;
        }
    }
}
