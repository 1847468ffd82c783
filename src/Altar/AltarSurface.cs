using UnityEngine;

namespace Rift.Altar
{
    /// <summary>
    /// 제단 곁 게시판·안내석 자리 잡기. 지형보다 높은 단(던전 안 제단, 안개지역 제단 피스) 위에
    /// 선 제단은 옆 지형에 세우면 허공이나 벽 속에 묻히므로, 제단 앞 난간(같은 높이의 바닥)에서
    /// 자리를 찾고 발밑이 비면 받침 칸을 깔아 세운다.
    /// Offsets are in the altar's facing frame: x to the right, y up, z along the facing direction.
    /// </summary>
    internal static class AltarSurface
    {
        /// <summary>안개지역 제단 피스 곁 게시판 자리(제단 기준 오른쪽·앞).</summary>
        internal static readonly Vector3 MistlandsBoardOffset = new Vector3(6f, 0f, 2f);

        /// <summary>안개지역 제단 피스 곁 안내석 자리(게시판 반대쪽).</summary>
        internal static readonly Vector3 MistlandsStoneOffset = new Vector3(-6f, 0f, 2f);

        /// <summary>제단이 지형보다 이만큼 넘게 높으면 단(난간) 위에 선 것으로 본다.</summary>
        private const float LedgeHeight = 3f;
        /// <summary>난간 탐색: 제단 앞으로 이 거리들을 차례로 본다. 첫 값이 기본 자리.</summary>
        private static readonly float[] FrontDistances = { 4.5f, 3.5f, 5.5f, 2.5f, 6.5f };
        /// <summary>난간 바닥은 제단 높이에서 이 차이 안이어야 한다.</summary>
        private const float LedgeStep = 1.5f;
        /// <summary>고정 자리는 이 깊이까지 아래 바닥을 찾는다.</summary>
        private const float FixedDrop = 8f;
        private const float CellSize = 1.2f;
        private const float CellThickness = 0.2f;

        private static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

        internal static bool UseLedge(Vector3 altarPos, string tierId)
        {
            // The Mistlands piece is a copy of a raised altar, so it always uses its fixed spots.
            if (tierId == "mistlands") return true;
            if (ZoneSystem.instance == null) return false;
            return altarPos.y - ZoneSystem.instance.GetGroundHeight(altarPos) > LedgeHeight;
        }

        /// <summary>제단이 바라보는 수평 방향(정규화). 수직으로 선 제단은 월드 앞쪽.</summary>
        internal static Vector3 FacingDir(Transform altar)
        {
            Vector3 f = altar.forward;
            f.y = 0f;
            return f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.forward;
        }

        /// <summary>
        /// 제단 기준 고정 오프셋 자리. 아래(최대 8m)에 바닥이 있으면 그 위로 내려놓고 true,
        /// 없으면 오프셋 높이 그대로 두고 false.
        /// </summary>
        internal static bool FixedSpot(Vector3 altarPos, Vector3 facingDir, Vector3 offset, out Vector3 spot)
        {
            Vector3 right = Vector3.Cross(Vector3.up, facingDir);
            spot = altarPos + right * offset.x + Vector3.up * offset.y + facingDir * offset.z;
            if (!FloorBelow(spot + Vector3.up * 2f, 2f + FixedDrop, null, out float y)) return false;
            spot.y = y;
            return true;
        }

        /// <summary>
        /// 제단 앞 난간에서 옆으로 side(m) 떨어진 자리를 찾는다. 제단 높이 ±1.5m 바닥이 있고
        /// 머리 위가 트인 첫 자리면 true. 못 찾으면 제단 높이의 기본 자리(앞 4.5m)를 돌려주고 false.
        /// </summary>
        internal static bool FindSpot(Vector3 altarPos, Vector3 facingDir, float side, out Vector3 spot)
        {
            Vector3 right = Vector3.Cross(Vector3.up, facingDir);
            foreach (float d in FrontDistances)
            {
                Vector3 p = altarPos + facingDir * d + right * side;
                if (!FloorBelow(new Vector3(p.x, altarPos.y + LedgeStep + 0.5f, p.z), LedgeStep * 2f + 0.5f, null, out float y)) continue;
                p.y = y;
                if (Physics.CheckSphere(p + Vector3.up * 1.4f, 0.9f, SolidMask, QueryTriggerInteraction.Ignore)) continue;
                spot = p;
                return true;
            }
            spot = altarPos + facingDir * FrontDistances[0] + right * side;
            return false;
        }

        /// <summary>
        /// 자리(pos, rot) 아래 3×2 칸을 살펴 바닥이 없는 칸마다 받침 칸을 깔고(부모 아래), 깐 칸 수를 돌려준다.
        /// parent 아래의 콜라이더(세운 물체 자신)는 바닥으로 치지 않는다.
        /// </summary>
        internal static int EnsureStanding(Vector3 pos, Quaternion rot, Transform parent)
        {
            int added = 0;
            Material mat = null;
            for (int ix = -1; ix <= 1; ix++)
            {
                for (int iz = 0; iz < 2; iz++)
                {
                    Vector3 local = new Vector3(ix * CellSize, 0f, (iz - 0.5f) * CellSize);
                    Vector3 cell = pos + rot * local;
                    if (FloorBelow(cell + Vector3.up * 0.3f, 0.6f, parent, out _)) continue;
                    if (mat == null) mat = RecordBoard.MakeMaterial(new Color(0.32f, 0.31f, 0.3f));
                    GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    go.name = "Rift_StandCell";
                    go.transform.SetParent(parent, true);
                    go.transform.position = cell - Vector3.up * (CellThickness / 2f);
                    go.transform.rotation = rot;
                    go.transform.localScale = new Vector3(CellSize, CellThickness, CellSize);
                    go.GetComponent<Renderer>().sharedMaterial = mat;
                    added++;
                }
            }
            return added;
        }

        /// <summary>from에서 아래로 range 안의 가장 높은 고체 면. ignore 아래 콜라이더는 건너뛴다.</summary>
        private static bool FloorBelow(Vector3 from, float range, Transform ignore, out float y)
        {
            y = 0f;
            bool found = false;
            foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, range, SolidMask, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.collider.attachedRigidbody != null) continue;
                if (ignore != null && hit.collider.transform.IsChildOf(ignore)) continue;
                if (!found || hit.point.y > y) y = hit.point.y;
                found = true;
            }
            return found;
        }
    }
}
