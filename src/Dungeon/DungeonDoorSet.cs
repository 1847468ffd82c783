using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Rift.Dungeon
{
    /// <summary>
    /// 던전 층의 문 묶음. 문은 <c>Doors</c>의 자식으로 실제로 지어진다.
    /// 열림은 아레나 ZDO의 상태에서 읽는다. 닫힌 문에는 온건 콜라이더를 켜고, 문짝은 0.6초에 걸쳐 아래로 내리거나 다시 올리며,
    /// 문이 닫힐 때 로컬 플레이어가 문짝 자리에 있으면 방 안쪽으로 옮긴다.
    ///
    /// 비용: 폴링은 0.5초마다 돈다 — 상태 ZDO를 읽는 것 말고는 하지 않는다. 문 전부가 공유 메시 하나와 공유 재질 하나.
    /// </summary>
    internal sealed class DungeonDoorSet : MonoBehaviour
    {
        /// <summary>
        /// The first poll runs at once from Create, and the repeating one starts after this
        /// interval, so doors never sit for 0.5 s without a state.
        /// </summary>
        private const float PollSeconds = 0.5f;
        private const float SlideSeconds = 0.6f;
        private const float ColliderThickness = 1.0f;   // 온건 콜라이더
        private const float ModelThickness = 0.5f;
        private const float SealedThickness = 0.2f;     // 봉인 문은 콜라이더 없이 얇은 문짝만
        private const float PushInside = 2.0f;          // 문이 닫힐 때 문짝 자리에 있던 사람 — 방 안쪽으로
        private const float PushMargin = 0.4f;          // 문틀 가장자리를 밟은 정도는 끼임으로 보지 않음
        private const float DoorBrightnessScale = 1.8f;

        private static Mesh _cube;

        private sealed class DoorView
        {
            internal DoorDef Def;
            internal Transform Root;        // 문 지점(통로 중심선)의 중심, x/z는 방 Origin 상대
            internal Transform Model;       // 미끄러질 문짝
            internal BoxCollider Col;       // 닫힌 동안만 켜지는 온건 콜라이더
            internal float Height;
            internal float ClosedY;
            internal float OpenY;
            internal bool Open;
            internal bool Known;
            internal Coroutine Slide;
        }

        private DungeonBuilder _builder;
        private int _floor;
        private long _tag;
        private readonly List<DoorView> _views = new List<DoorView>();

        internal static DungeonDoorSet Create(DungeonBuilder builder, int floor, DungeonLayout layout,
            Transform container, int layer, Material material)
        {
            GameObject go = new GameObject("Doors") { layer = layer };
            go.transform.SetParent(container, false);
            var set = go.AddComponent<DungeonDoorSet>();
            set._builder = builder;
            set._floor = floor;
            // The tag binds door state to this layout and floor. A state ZDO holding another tag
            // is treated as invalid, and its masks are never read.
            set._tag = DungeonSyncCodec.FloorTag(layout, floor);
            foreach (var d in layout.Doors)
                set.AddDoor(d, layout, layer, material);
            // This immediate poll marks every door Known without animating, so doors already
            // closed at build time snap into place and never trigger a push-out.
            set.Poll();
            set.InvokeRepeating(nameof(Poll), PollSeconds, PollSeconds);
            return set;
        }

        /// <summary>문 한 짝의 메시 — 한 변이 1인 정육면체(중심이 원점), 모든 문이 이걸 공유하고 크기는 스케일로 준다.</summary>
        private static Mesh Cube()
        {
            // There is one mesh for the process, shared by every door. Scaling happens per door,
            // so the mesh itself must never be edited or destroyed through one door.
            if (_cube != null) return _cube;
            var v = new List<Vector3>(24);
            var n = new List<Vector3>(24);
            var uv = new List<Vector2>(24);
            var tri = new List<int>(36);
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            for (int a = 0; a < 3; a++)
            {
                for (int s = -1; s <= 1; s += 2)
                {
                    // Each face sits at ±0.5 along one axis, with corners at ±0.5 along the other
                    // two. For example, the +x face spans y and z in [-0.5, 0.5] at x = 0.5.
                    Vector3 c = axes[a] * s;
                    Vector3 u = axes[(a + 1) % 3], w = axes[(a + 2) % 3];
                    int k = v.Count;
                    v.Add((c - u - w) * 0.5f);
                    v.Add((c + u - w) * 0.5f);
                    v.Add((c + u + w) * 0.5f);
                    v.Add((c - u + w) * 0.5f);
                    for (int i = 0; i < 4; i++) n.Add(c);
                    uv.Add(new Vector2(0, 0));
                    uv.Add(new Vector2(1, 0));
                    uv.Add(new Vector2(1, 1));
                    uv.Add(new Vector2(0, 1));
                    // Winding is reversed for the negative face so that each face's winding agrees
                    // with its outward normal c.
                    if (s > 0)
                    {
                        tri.Add(k); tri.Add(k + 1); tri.Add(k + 2);
                        tri.Add(k); tri.Add(k + 2); tri.Add(k + 3);
                    }
                    else
                    {
                        tri.Add(k); tri.Add(k + 2); tri.Add(k + 1);
                        tri.Add(k); tri.Add(k + 3); tri.Add(k + 2);
                    }
                }
            }
            _cube = new Mesh { name = "Rift_DN_DoorCube" };
            _cube.SetVertices(v);
            _cube.SetNormals(n);
            _cube.SetUVs(0, uv);
            _cube.SetTriangles(tri, 0);
            _cube.RecalculateBounds();
            return _cube;
        }

        private void AddDoor(DoorDef d, DungeonLayout layout, int layer, Material material)
        {
            // These kinds get no view, so VisualState returns -1 and ColliderOn returns false for
            // them.
            if (d.Kind == DoorKind.Open || d.Kind == DoorKind.BossPortal || d.Kind == DoorKind.NextPortal) return;
            bool sealed_ = d.Kind == DoorKind.Sealed;
            // The 1 m floor keeps a zero or negative size from producing a flat scale or collider.
            float h = Mathf.Max(1f, d.Height);          // 문짝 높이는 통로 높이
            float w = Mathf.Max(1f, d.Width);
            DungeonSyncCodec.OutwardVector(d.Dir, out float ox, out float oz);

            GameObject root = new GameObject("Door_" + d.Key) { layer = layer };
            root.transform.SetParent(transform, false);
            // X2 and Z2 are doubled edge coordinates, so halving gives the opening position. For
            // example, X2 = 21 gives 10.5, minus OriginX, relative to the container.
            root.transform.localPosition = new Vector3(d.X2 / 2f - layout.OriginX, 0f, d.Z2 / 2f - layout.OriginZ);
            // Forward is the outward vector, so -forward points into the room. PushOutLocalPlayer
            // relies on this.
            root.transform.localRotation = Quaternion.LookRotation(new Vector3(ox, 0f, oz), Vector3.up);

            var view = new DoorView { Def = d, Root = root.transform, Height = h };
            // Sealed doors get no collider. As a result, PushOutLocalPlayer is never called for
            // them (it needs Col), and ColliderOn reports false.
            if (!sealed_)
            {
                view.Col = root.AddComponent<BoxCollider>();
                view.Col.center = new Vector3(0, h / 2f, 0);
                view.Col.size = new Vector3(w, h, ColliderThickness);   // 닫힌 동안만 켠다(Poll)
            }

            float thickness = sealed_ ? SealedThickness : ModelThickness;
            GameObject model = new GameObject("Model") { layer = layer };
            model.transform.SetParent(root.transform, false);
            view.ClosedY = h / 2f;
            // This lowers the slab's top 0.05 below the floor. With h = 4, ClosedY is 2 and OpenY
            // is -2.05, so the top ends at -0.05.
            view.OpenY = h / 2f - h - 0.05f;
            // 봉인 문은 방 안쪽으로 물려, 그 밖의 문은 문 지점 바로 바깥쪽에 붙인다
            model.transform.localPosition = new Vector3(0,
                view.ClosedY, sealed_ ? -(0.5f + thickness / 2f) : thickness / 2f);
            model.transform.localScale = new Vector3(w, h, thickness);
            model.AddComponent<MeshFilter>().sharedMesh = Cube();
            var mr = model.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = ShadowCastingMode.Off;   // 문은 가볍게 — 그림자 없음
            view.Model = model.transform;
            _views.Add(view);
        }

        private void Poll()
        {
            ZDO zdo = _builder != null ? _builder.ArenaZdo : null;
            bool stateValid = false;
            long mask0 = 0, mask1 = 0;
            if (zdo != null)
            {
                // On a tag mismatch, both masks stay 0 and stateValid is false, so masks left over
                // from another floor are never applied.
                stateValid = zdo.GetLong("Rift_DnStateTag", 0L) == _tag;
                if (stateValid)
                {
                    mask0 = zdo.GetLong("Rift_DoorMask0", 0L);
                    mask1 = zdo.GetLong("Rift_DoorMask1", 0L);
                }
            }

            foreach (var v in _views)
            {
                bool open = DungeonSyncCodec.DoorOpenFromZdo(v.Def, stateValid, mask0, mask1);
                // Unknown doors always pass once, so each door's collider and height are set on
                // the first poll even when open is false.
                if (v.Known && v.Open == open) continue;
                bool animate = v.Known;
                v.Known = true;
                v.Open = open;

                if (v.Col != null) v.Col.enabled = !open;   // 열린 문 사이로는 그대로 지나감

                if (v.Model == null) continue;
                float target = open ? v.OpenY : v.ClosedY;
                // The running slide is stopped first so two coroutines never drive one door. The
                // new slide starts from the current height, so a reversal mid-slide continues from
                // where the door is.
                if (v.Slide != null) StopCoroutine(v.Slide);
                if (animate) v.Slide = StartCoroutine(Slide(v, target));
                else SetModelY(v, target);
                // Push-out happens only on a later transition to closed, and only for doors that
                // have a collider.
                if (animate && !open && v.Col != null) PushOutLocalPlayer(v);   // 입장 시 이미 닫힌 문은 텔레포트하지 않음
            }
        }

        private static void SetModelY(DoorView v, float y)
        {
            Vector3 p = v.Model.localPosition;
            v.Model.localPosition = new Vector3(p.x, y, p.z);
        }

        private IEnumerator Slide(DoorView v, float target)
        {
            // The slide always lasts the full 0.6 s, even when it starts from a partly moved
            // height.
            float from = v.Model != null ? v.Model.localPosition.y : target;
            for (float t = 0f; t < SlideSeconds; t += Time.deltaTime)
            {
                // If the door is destroyed while sliding, for example because the floor is torn
                // down, the coroutine ends without touching it.
                if (v.Model == null) yield break;
                SetModelY(v, Mathf.Lerp(from, target, t / SlideSeconds));
                yield return null;
            }
            // The loop stops with t just under 0.6, so this snaps the door to the exact target.
            if (v.Model != null) SetModelY(v, target);
            v.Slide = null;
        }

        /// <summary>
        /// 닫히는 문짝 자리에 있던 로컬 플레이어를 방 안쪽으로 옮긴다.
        /// 문틀 가장자리 바깥쪽은 건드리지 않는다.
        /// </summary>
        private void PushOutLocalPlayer(DoorView v)
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            // In door-local space, x runs along the width, z along the outward axis, and y up from
            // the door point.
            Vector3 local = v.Root.InverseTransformPoint(p.transform.position);
            // Nothing moves unless the player is inside this box. With Width = 3, that means |x| ≤
            // 1.9, |z| ≤ 0.9 and y in [-1, h + 0.5]. The check uses the raw Def.Width, not the
            // clamped width.
            if (Mathf.Abs(local.x) > v.Def.Width / 2f + PushMargin || Mathf.Abs(local.z) > 0.9f ||
                local.y < -ColliderThickness || local.y > v.Height + 0.5f) return;
            // 플레이어는 방 안쪽(외향 반대쪽)으로 옮긴다
            Vector3 destination = v.Root.position - v.Root.forward * PushInside;
            // The player's current height plus 0.1 is kept so the move does not place them into
            // the floor.
            destination.y = p.transform.position.y + 0.1f;
            Session.ArenaRespawnInvulnerability.PlaceAt(p, destination);
            Plugin.Log.LogInfo($"[Rift][던전] 끼임 이동: 문 {v.Def.Key}이 닫히는 자리에 있던 로컬 플레이어를 방 안쪽 {PushInside:0.#}m로 옮김");
        }

        /// <summary>검증 도우미: 문짝의 표시 상태(1=열림, 0=닫힘, -1=그런 문 없음).</summary>
        internal int VisualState(int doorId)
        {
            foreach (var v in _views)
                if (v.Def.Id == doorId) return v.Open ? 1 : 0;
            return -1;
        }

        /// <summary>검증 도우미: 콜라이더가 켜져 있는가.</summary>
        internal bool ColliderOn(int doorId)
        {
            foreach (var v in _views)
                if (v.Def.Id == doorId) return v.Col != null && v.Col.enabled;
            return false;
        }
    }
}
