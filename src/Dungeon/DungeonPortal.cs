/*
 * Shows a floor portal whose state comes from the arena ZDO: Create builds the base, a 16-cube
 * ring, a disc and a trigger box, then polls every PollSeconds. Poll acts only on state changes,
 * toggling the visuals and trigger and choosing the ring and disc material. OnTriggerEnter uses
 * the last polled state to send either a boss request or a next-floor request.
 */
using Rift.Arena;
using Rift.Util;
using UnityEngine;

namespace Rift.Dungeon
{
    // Локальный портал этажа. Состояние читается из ZDO арены; нет в ZDO → скрыт
    // (state −1 = «ещё ничего не известно»). Бой → запрос боссу, передышка → запрос
    // перехода на следующий этаж.
    internal sealed class DungeonPortal : MonoBehaviour, Hoverable
    {
        private const float PollSeconds = 0.5f;
        private const float UseCooldown = 3f;
        private const int RingSegments = 16;
        private const float RingRadius = 1.2f;
        private const float CenterHeight = 1.5f;

        private DungeonBuilder _builder;
        private int _floor;
        private long _tag;
        /// <summary>
        /// Last applied state; it starts at -1, so the first Poll applies any state other than -1.
        /// </summary>
        private int _state = -1;
        /// <summary>
        /// Starting 10 seconds back keeps the first touch outside the 3-second cooldown.
        /// </summary>
        private float _lastUse = -10f;
        private GameObject _visual;
        private BoxCollider _trigger;
        private Material _bossMat;
        private Material _nextMat;
        private Transform _ring, _disc;

        internal static DungeonPortal Create(DungeonBuilder builder, int floor, DungeonLayout layout,
            Transform parent, Vector3 localPos, int layer, Material boss, Material next, Material stone)
        {
            GameObject go = new GameObject("Portal") { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;

            DungeonPortal p = go.AddComponent<DungeonPortal>();
            p._builder = builder;
            p._floor = floor;
            // Tag for this floor; ReadState ignores any ZDO state written under another tag.
            p._tag = DungeonSyncCodec.FloorTag(layout, floor);
            p._bossMat = boss;
            p._nextMat = next;

            p._visual = new GameObject("Visual") { layer = layer };
            p._visual.transform.SetParent(go.transform, false);
            DungeonPropKit.Part(p._visual.transform, "Base", PrimitiveType.Cylinder,
                new Vector3(0f, 0.08f, 0f), new Vector3(3f, 0.08f, 3f), Quaternion.identity, stone, layer);

            // Кольцо из сегментов и центральный диск.
            p._ring = new GameObject("Ring") { layer = layer }.transform;
            p._ring.SetParent(p._visual.transform, false);
            for (int i = 0; i < RingSegments; i++)
            {
                // Segments lie evenly on a circle in the local x/y plane, centred CenterHeight up,
                // with each cube turned by its angle.
                float a = i * Mathf.PI * 2f / RingSegments;
                Vector3 pos = new Vector3(Mathf.Cos(a) * RingRadius, CenterHeight + Mathf.Sin(a) * RingRadius, 0f);
                DungeonPropKit.Part(p._ring, "Seg" + i, PrimitiveType.Cube, pos,
                    new Vector3(0.32f, 0.32f, 0.32f), Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg),
                    boss, layer);
            }
            p._disc = DungeonPropKit.Part(p._visual.transform, "Disc", PrimitiveType.Cylinder,
                new Vector3(0f, CenterHeight, 0f), new Vector3(2.16f, 0.02f, 2.16f),
                Quaternion.Euler(90f, 0f, 0f), boss, layer);

            p._trigger = go.AddComponent<BoxCollider>();
            p._trigger.isTrigger = true;
            // The trigger spans y 0 to 3 around the ring; it is enabled only while the portal is
            // shown.
            p._trigger.center = new Vector3(0f, CenterHeight, 0f);
            p._trigger.size = new Vector3(2.4f, 3f, 1.6f);

            // Polling once right away sets visibility before the first repeat half a second later.
            p.Poll();
            p.InvokeRepeating(nameof(Poll), PollSeconds, PollSeconds);
            return p;
        }

        private int ReadState()
        {
            // Hidden unless the arena ZDO exists and its state tag matches this floor, so a portal
            // never shows state meant for another floor.
            ZDO z = _builder != null ? _builder.ArenaZdo : null;
            return z == null || z.GetLong("Rift_DnStateTag", 0L) != _tag
                ? (int)PortalState.Hidden : z.GetInt("Rift_DnPortal", (int)PortalState.Hidden);
        }

        private void Poll()
        {
            int state = ReadState();
            if (state == _state) return;
            _state = state;
            // Only BossSpawned and NextFloorReady show the portal; NextFloorReady uses the next
            // material and BossSpawned the boss one.
            bool shown = state == (int)PortalState.BossSpawned || state == (int)PortalState.NextFloorReady;
            _visual.SetActive(shown);
            _trigger.enabled = shown;
            if (!shown) return;
            Material mat = state == (int)PortalState.NextFloorReady ? _nextMat : _bossMat;
            DungeonPropKit.SetMaterial(_ring, mat);
            DungeonPropKit.SetMaterial(_disc, mat);
        }

        private void OnTriggerEnter(Collider other)
        {
            if (_state != (int)PortalState.BossSpawned && _state != (int)PortalState.NextFloorReady) return;
            Player first = Player.m_localPlayer;
            // Only the local player's own collider can trigger the portal, and not while that
            // player is dead.
            if (first == null || first.IsDead() || other.GetComponentInParent<Player>() != first) return;
            // The cooldown is measured in game time from the last accepted use.
            if (Time.time - _lastUse < UseCooldown) return;
            ArenaLifecycleComponent lc = _builder != null ? _builder.GetComponent<ArenaLifecycleComponent>() : null;
            if (lc == null || lc.IsDestroyed || !lc.IsMember(first)) return; // жив И член ЭТОГО инстанса
            _lastUse = Time.time;
            if (_state == (int)PortalState.BossSpawned)
            {
                DungeonReqRpc.SendPortal(lc.SlotIndex, first.GetPlayerID(), _floor);
                // The request is sent either way; BossZoneReady only decides whether the local
                // player also sees a blocked message.
                if (!DungeonLeverRules.BossZoneReady)
                    first.Message(MessageHud.MessageType.Center,
                        RiftDungeonTexts.Get("rift_dn_portal_boss_blocked"));
            }
            else
            {
                // The next-floor request names the floor after this one, with Portal as the
                // reason.
                DungeonFloorRpc.Request(lc.SlotIndex, _floor + 1, FloorReason.Portal);
            }
        }

        /// <summary>
        /// Hover text follows the last polled state: next-floor text for NextFloorReady, boss text
        /// for every other state.
        /// </summary>
        public string GetHoverText() => _state == (int)PortalState.NextFloorReady
            ? RiftDungeonTexts.Get("rift_dn_portal_next")
            : RiftDungeonTexts.Get("rift_dn_portal_boss");
        public string GetHoverName() => GetHoverText();
        public float GetHoverOffset() => 0f;
    }
}
