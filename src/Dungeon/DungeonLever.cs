/*
 * Builds a lever prop for one dungeon floor out of primitives plus a box collider, then polls the
 * builder's arena ZDO every half second to mirror the lever state. A lever reads as pulled only
 * while the ZDO's state tag equals this floor's tag, so state stored under any other tag reads as
 * not pulled. The first poll snaps the handle into place, and later changes swing it with a
 * coroutine. Interacting never sets the state locally: it sends a request with slot, player id and
 * floor, and the handle moves only once the ZDO changes.
 */
using System.Collections;
using UnityEngine;

namespace Rift.Dungeon
{
    // Pullable lever: shows the floor's lever state from the arena ZDO and asks the host to pull it.
    internal sealed class DungeonLever : MonoBehaviour, Interactable, Hoverable
    {
        private DungeonBuilder _builder;
        private int _floor;
        /// <summary>
        /// Tag for this floor from DungeonSyncCodec, compared against Rift_DnStateTag on each read.
        /// </summary>
        private long _tag;
        private Transform _handle;
        private bool _pulled;
        /// <summary>
        /// Stays false until the first Poll, so that first reading is always applied, even when it
        /// matches the default _pulled.
        /// </summary>
        private bool _known;

        private const float PollSeconds = 0.5f;
        private const float SendCooldown = 1f;
        /// <summary>
        /// Handle pitch in degrees: HandleDown for not pulled, HandleUp for pulled.
        /// </summary>
        private const float HandleDown = 50f;
        private const float HandleUp = -50f;
        private const float PullSeconds = 0.5f;

        /// <summary>
        /// Starts well in the past so the first press is never blocked by SendCooldown.
        /// </summary>
        private float _lastSend = -10f;

        internal static DungeonLever Create(DungeonBuilder builder, int floor, DungeonLayout layout, Transform parent, Vector3 localPos, int layer, Material stone, Material accent)
        {
            var go = new GameObject("Lever") { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            var lever = go.AddComponent<DungeonLever>();
            lever._builder = builder;
            lever._floor = floor;
            lever._tag = DungeonSyncCodec.FloorTag(layout, floor);

            DungeonPropKit.Part(go.transform, "Base", PrimitiveType.Cylinder, new Vector3(0f, 0.45f, 0f), new Vector3(0.8f, 0.45f, 0.8f), Quaternion.identity, stone, layer);
            DungeonPropKit.Part(go.transform, "Cap", PrimitiveType.Cube, new Vector3(0f, 0.95f, 0f), new Vector3(0.9f, 0.12f, 0.5f), Quaternion.identity, stone, layer);

            var handle = new GameObject("Handle") { layer = layer };
            handle.transform.SetParent(go.transform, false);
            handle.transform.localPosition = new Vector3(0f, 1f, 0f);
            lever._handle = handle.transform;
            DungeonPropKit.Part(handle.transform, "Rod", PrimitiveType.Cylinder, new Vector3(0f, 0.4f, 0f), new Vector3(0.1f, 0.4f, 0.1f), Quaternion.identity, stone, layer);
            DungeonPropKit.Part(handle.transform, "Knob", PrimitiveType.Cube, new Vector3(0f, 0.85f, 0f), new Vector3(0.28f, 0.28f, 0.28f), Quaternion.identity, accent, layer);

            var col = go.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 0.9f, 0f);
            col.size = new Vector3(0.9f, 1.8f, 0.9f);

            // Polling once right away sets the handle pose before the first repeat half a second
            // later.
            lever.Poll();
            lever.InvokeRepeating(nameof(Poll), PollSeconds, PollSeconds);
            return lever;
        }

        private bool ReadPulled()
        {
            ZDO zdo = _builder != null ? _builder.ArenaZdo : null;
            return zdo != null && zdo.GetLong("Rift_DnStateTag", 0L) == _tag && zdo.GetInt("Rift_DnLever", 0) != 0;
        }

        private void Poll()
        {
            bool pulled = ReadPulled();
            if (_known && pulled == _pulled) return;
            bool known = _known;
            _known = true;
            _pulled = pulled;

            float target = pulled ? HandleUp : HandleDown;
            // An unknown previous state means there was nothing to swing from, so the pose is set
            // at once.
            if (known) StartCoroutine(Swing(target));
            else _handle.localRotation = Quaternion.Euler(target, 0f, 0f);
        }

        private IEnumerator Swing(float target)
        {
            Quaternion from = _handle.localRotation;
            Quaternion to = Quaternion.Euler(target, 0f, 0f);
            // t/PullSeconds runs from 0 up to just under 1, so the line after the loop sets the
            // exact final rotation.
            for (float t = 0f; t < PullSeconds; t += Time.deltaTime)
            {
                // The lever can be destroyed during the swing, and this ends the coroutine without
                // touching a dead transform.
                if (_handle == null) yield break;
                _handle.localRotation = Quaternion.Slerp(from, to, t / PullSeconds);
                yield return null;
            }
            if (_handle != null) _handle.localRotation = to;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            Player local = Player.m_localPlayer;
            // Only the local player's own use sends a request.
            if (user == null || user != (Humanoid)local) return false;
            if (_pulled) { local.Message(MessageHud.MessageType.Center, Rift.Util.RiftDungeonTexts.Get("rift_dn_lever_pulled")); return true; }
            // Presses within a second of the last send count as handled but send nothing.
            if (Time.time - _lastSend < SendCooldown) return true;
            var lifecycle = _builder != null ? _builder.GetComponent<Rift.Arena.ArenaLifecycleComponent>() : null;
            // The request is sent only while the arena is live and the local player is one of its
            // members.
            if (lifecycle == null || lifecycle.IsDestroyed || !lifecycle.IsMember(local)) return false;
            _lastSend = Time.time;
            DungeonReqRpc.SendLever(lifecycle.SlotIndex, local.GetPlayerID(), _floor);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetHoverText()
        {
            // $KEY_Use is left in the text as written, and the prompt shows only while the lever
            // is not pulled.
            return _pulled ? Rift.Util.RiftDungeonTexts.Get("rift_dn_lever_pulled") : "[<color=yellow><b>$KEY_Use</b></color>] " + Rift.Util.RiftDungeonTexts.Get("rift_dn_lever_pull");
        }

        public string GetHoverName() => Rift.Util.RiftDungeonTexts.Get("rift_dn_lever_name");

        public float GetHoverOffset() => 0f;
    }
}
