/*
 * Draws a disc and ring under a carrier at a fixed deck height. Follow moves it and tests whether
 * the carrier stands inside any registered spring circle. Update then repaints each frame with a
 * pulsing alpha, pale blue when inside a spring and red or flame coloured when outside.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rift.VFX;

// 운반 중 열기 표시 - 운반자 발밑을 따라가는 원판과 링.
// 샘 범위 안에 있으면 식은 색(푸른빛)으로, 밖이면 붉은 불꽃 색으로 맥동한다.
internal sealed class AshCarryHeatMark : MonoBehaviour
{
    const float Radius = 1.6f;
    const float DeckLift = 0.25f;

    MeshRenderer? _disc;
    LineRenderer? _ring;
    /// <summary>
    /// Follow moves only x and z and keeps this height, so the marker stays on the deck whatever
    /// the holder's height.
    /// </summary>
    float _deckY;
    bool _cooled;

    internal static AshCarryHeatMark Create(Transform parent, Vector3 deckPos)
    {
        var go = new GameObject("Rift_AshCarryHeat");
        go.transform.SetParent(parent, false);
        go.transform.position = deckPos;
        AshCarryHeatMark m = go.AddComponent<AshCarryHeatMark>();
        m._deckY = deckPos.y;
        m._disc = AshFx.Disc(go.transform, "disc", Radius, DeckLift);
        m._ring = AshFx.Ring(go.transform, "ring", Radius, 0.14f, AshFx.WithAlpha(AshFx.Flame, 0.9f), 0.27f);
        m.Paint(false);
        return m;
    }

    /// <summary>
    /// Entries are x, z and radius, so Follow reads the z coordinate from the y component; the test
    /// is on the flat plane.
    /// </summary>
    internal static readonly List<Vector3> Springs = new();   // x, z, 반경

    internal void Follow(Vector3 holderPos)
    {
        transform.position = new Vector3(holderPos.x, _deckY, holderPos.z);
        bool inside = false;
        for (int i = 0; i < Springs.Count; i++)
        {
            Vector3 s = Springs[i];
            float dx = holderPos.x - s.x, dz = holderPos.z - s.y;
            if (dx * dx + dz * dz <= s.z * s.z) { inside = true; break; }
        }
        _cooled = inside;
    }

    /// <summary>
    /// Follow only records the state; repainting every frame keeps the pulse animating.
    /// </summary>
    private void Update() => Paint(_cooled);

    private void Paint(bool cooled)
    {
        // The pulse swings between 0.5 and 1.0 and scales both alphas.
        float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 6f);
        Color deck = cooled ? new Color(0.35f, 0.8f, 1f, 1f) : AshFx.Red;
        Color rim = cooled ? new Color(0.55f, 0.9f, 1f, 1f) : AshFx.Flame;
        AshFx.Tint(_disc!, AshFx.WithAlpha(deck, (cooled ? 0.16f : 0.3f) * pulse));
        _ring!.startColor = _ring.endColor = AshFx.WithAlpha(rim, (cooled ? 0.6f : 0.9f) * pulse);
    }
}
