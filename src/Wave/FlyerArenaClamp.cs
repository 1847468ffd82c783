/*
 * Keeps a character inside an arena's footprint and below its ceiling. After Init, every half
 * second on the owning client, its offset from the arena origin is tested against the arena shape
 * and a ceiling of boundary height minus 4. When either is broken, the character is moved back and
 * its rigidbody velocity is zeroed. The component destroys itself once the arena is gone or
 * destroyed or the character is dead.
 */
using Rift.Arena;
using UnityEngine;

namespace Rift.Wave
{
    internal class FlyerArenaClamp : MonoBehaviour
    {
        private const float CheckInterval = 0.5f;
        private const float RadiusMargin = 3f;
        private const float CeilingMargin = 4f;
        private ArenaLifecycleComponent _arena;
        private ZNetView _nview;
        private Character _character;

        internal void Init(ArenaLifecycleComponent arena)
        {
            _arena = arena;
            _nview = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            // With no arena there is nothing to measure against, and the repeating check is never
            // started.
            if (_arena == null) { Destroy(this); return; }
            InvokeRepeating(nameof(Check), CheckInterval, CheckInterval);
        }

        private void Check()
        {
            if (_arena == null || _arena.IsDestroyed || _character == null || _character.IsDead())
            {
                Destroy(this);
                return;
            }
            // Only the owner of the network object writes the position; other clients return here.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

            Vector3 origin = _arena.transform.position;
            Vector3 local = transform.position;
            // The horizontal offset uses x and z, so the Vector2's y holds the z distance.
            Vector2 offset = new Vector2(local.x - origin.x, local.z - origin.z);
            float ceiling = origin.y + _arena.BoundaryHeight - CeilingMargin;
            bool outside = !_arena.Shape.Contains(offset, -RadiusMargin);
            bool overTop = local.y > ceiling;
            if (!outside && !overTop) return;
            if (outside) offset = _arena.Shape.Clamp(offset, RadiusMargin);
            // Height is only lowered: with origin y 10 and BoundaryHeight 30 the ceiling is 36, so
            // y 40 becomes 36 and y 20 stays 20.
            Vector3 target = new Vector3(origin.x + offset.x, Mathf.Min(local.y, ceiling), origin.z + offset.y);
            transform.position = target;
            Rigidbody rigidbody = _character.GetComponent<Rigidbody>();
            if (rigidbody != null) rigidbody.velocity = Vector3.zero;
        }
    }
}
