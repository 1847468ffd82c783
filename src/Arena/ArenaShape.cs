/*
 * Describes an arena boundary as offsets from the arena's position, with Vector2.y standing for
 * world z. A circle has radius _a around the origin. A rectangle has half-extents _a and _b around
 * (_cx, _cz). Every query branches on _isRect, and circles always keep a zero center.
 */
using UnityEngine;

namespace Rift.Arena
{
    /// <summary>아레나 경계 도형 — 원·사각.</summary>
    internal readonly struct ArenaShape
    {
        private readonly bool _isRect;
        private readonly float _a;
        private readonly float _b;
        private readonly float _cx;
        private readonly float _cz;

        private ArenaShape(bool isRect, float a, float b, float cx, float cz)
        { _isRect = isRect; _a = a; _b = b; _cx = cx; _cz = cz; }

        internal static ArenaShape Circle(float radius) =>
            new ArenaShape(false, radius, radius, 0f, 0f);

        internal static ArenaShape Rect(float halfX, float halfZ) =>
            new ArenaShape(true, halfX, halfZ, 0f, 0f);

        internal static ArenaShape Rect(float halfX, float halfZ, Vector2 center) =>
            new ArenaShape(true, halfX, halfZ, center.x, center.y);

        /// <summary>사각은 중심에서 가장 먼 모서리 거리.</summary>
        internal float BoundingRadius
        {
            get
            {
                // For a rectangle the bound reaches the far corner, counting the center offset.
                // Half-extents 10 and 20 with center (5, 0) give sqrt(15² + 20²) = 25.
                if (!_isRect) return _a;
                float dx = Mathf.Abs(_cx) + _a;
                float dz = Mathf.Abs(_cz) + _b;
                return Mathf.Sqrt(dx * dx + dz * dz);
            }
        }

        internal bool Contains(Vector2 localOffset, float margin)
        {
            if (!_isRect) return localOffset.magnitude <= _a + margin;
            return Mathf.Abs(localOffset.x - _cx) <= _a + margin
                && Mathf.Abs(localOffset.y - _cz) <= _b + margin;
        }

        internal bool Contains(Vector2 localOffset) => Contains(localOffset, 0f);

        /// <summary>
        /// Pulls the offset to inset units inside the edge. A circle scales it back along its
        /// direction to radius _a − inset. A rectangle clamps each axis on its own, so a point past
        /// a corner lands on the inset corner.
        /// </summary>
        internal Vector2 Clamp(Vector2 localOffset, float inset)
        {
            if (!_isRect)
            {
                float radius = _a - inset;
                if (localOffset.magnitude > radius)
                    localOffset = localOffset.normalized * radius;
                return localOffset;
            }
            return new Vector2(
                Mathf.Clamp(localOffset.x, _cx - (_a - inset), _cx + (_a - inset)),
                Mathf.Clamp(localOffset.y, _cz - (_b - inset), _cz + (_b - inset)));
        }

        internal Vector2 RandomPoint(float scale = 1f)
        {
            // Circle points fall inside the disk of radius _a*scale. Rectangle points spread scale
            // times each half-extent around the rectangle's center.
            if (!_isRect) return UnityEngine.Random.insideUnitCircle * (_a * scale);
            float x = _cx + UnityEngine.Random.Range(-_a, _a) * scale;
            float z = _cz + UnityEngine.Random.Range(-_b, _b) * scale;
            return new Vector2(x, z);
        }
    }
}
