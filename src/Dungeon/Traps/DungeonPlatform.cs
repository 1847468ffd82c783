using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Dungeon.Traps
{
    /// <summary>
    /// Dungeon platform: one BoxCollider, a kinematic Rigidbody for every
    /// non-fixed kind, and state-driven motion in FixedUpdate.
    ///
    /// Sinking platforms follow DungeonTrapRules.SinkAt from the synced start
    /// (shake, sink, stay down, rise); the collider is switched off while the
    /// platform is down and rising.
    ///
    /// Moving platforms follow DungeonTrapRules.MovingOffset, a pure function
    /// of (epoch, now), so every peer computes the same position.
    /// </summary>
    internal sealed class DungeonPlatform : MonoBehaviour
    {
        public DungeonPlatform() { }

        internal static bool UseGroundCarry = false;

        static readonly Vector3[] Dirs = { Vector3.forward, Vector3.left, Vector3.back, Vector3.right };

        internal int Index { get; private set; }
        internal PlatformKind Kind => _def.Kind;
        internal BoxCollider Collider { get; private set; }
        internal Vector3 RestLocal => _rest;

        internal const float MovingActiveRange = 80f;

        const float SlabThickness = 0.5f;
        const float ShakeAmplitude = 0.03f;
        const float ShakeHz = 14f;
        const float SinkExtra = 0.6f;
        const float StepRetrySeconds = 3f;

        PlatformDef _def;
        TrapTuning _tuning;
        int _depth;
        Rigidbody _body;
        Vector3 _rest;
        static Mesh _cube;

        // sink state
        long _sinkStart = -1, _doneStart = -1;
        // moving state
        long _epoch;
        bool _movingActive;
        // step debounce
        bool _stepLocked;
        float _stepSentAt;
        // ground carry
        bool _haveLast;
        Vector3 _lastWorld;

        /// <summary>
        /// Builds the platform disabled. FixedUpdate runs only after SetSink or SetMovingActive
        /// turns it on, and those only accept their own kind. So a Fixed platform, which has no
        /// Rigidbody, never reaches MovePosition.
        /// </summary>
        internal static DungeonPlatform Create(
            Transform parent, int index, PlatformDef def,
            DungeonLayout layout, int cutDepth,
            Material material, int layer)
        {
            var go = new GameObject("Plat_" + def.Id) { layer = layer };
            go.transform.SetParent(parent, false);
            var plat = go.AddComponent<DungeonPlatform>();
            plat.Index = index;
            plat._def = def;
            plat._tuning = layout.TrapTuning;
            plat._depth = cutDepth;

            bool isFixed = def.Kind == PlatformKind.Fixed;
            // A fixed slab is as thick as the cut and fills it. Other kinds are thin slabs that
            // move inside the cut.
            float slabThickness = isFixed ? cutDepth : SlabThickness;
            float w = def.X1 - def.X0, d = def.Z1 - def.Z0;
            // The padding is given in centimetres. For example, a pad of 10 cm widens each
            // horizontal side by 0.1 m, so a 2 m slab gets a 2.2 m collider.
            float pad = layout.TrapTuning.ColliderPadCm / 100f;

            // resting local position (center); the top sits flush with the
            // cut edge
            plat._rest = new Vector3(
                (def.X0 + def.X1) / 2f - layout.OriginX,
                -slabThickness / 2f,
                (def.Z0 + def.Z1) / 2f - layout.OriginZ);
            go.transform.localPosition = plat._rest;

            // the one collider, padded on both horizontal axes
            plat.Collider = go.AddComponent<BoxCollider>();
            plat.Collider.size = new Vector3(w + 2f * pad, slabThickness, d + 2f * pad);

            if (!isFixed)
            {
                // The body is kinematic and interpolated, so the platform moves only through
                // MovePosition in FixedUpdate and renders smoothly between physics steps.
                plat._body = go.AddComponent<Rigidbody>();
                plat._body.isKinematic = true;
                plat._body.useGravity = false;
                plat._body.interpolation = RigidbodyInterpolation.Interpolate;
            }

            if (material != null)
            {
                var model = new GameObject("Model") { layer = layer };
                model.transform.SetParent(go.transform, false);
                model.transform.localScale = new Vector3(w, slabThickness, d);
                model.AddComponent<MeshFilter>().sharedMesh = Cube();
                var r = model.AddComponent<MeshRenderer>();
                r.sharedMaterial = material;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // Stays off until a sink start or moving activation arrives.
            plat.enabled = false;
            return plat;
        }

        /// <summary>Procedural unit cube, built once and shared by every
        /// platform.</summary>
        internal static Mesh Cube()
        {
            if (_cube != null) return _cube;
            var verts = new List<Vector3>();
            // Bits 0, 1 and 2 of i pick the x, y and z sign of each corner.
            for (var i = 0; i < 8; i++)
                verts.Add(new Vector3((i & 1) == 0 ? -0.5f : 0.5f,
                                      (i & 2) == 0 ? -0.5f : 0.5f,
                                      (i & 4) == 0 ? -0.5f : 0.5f));
            _cube = new Mesh { name = "Rift_DN_PlatformCube" };
            _cube.SetVertices(verts);
            _cube.SetTriangles(new List<int>
            {
                0, 2, 3, 0, 3, 1,   // back
                4, 5, 7, 4, 7, 6,   // front
                0, 1, 5, 0, 5, 4,   // bottom
                2, 6, 7, 2, 7, 3,   // top
                0, 4, 6, 0, 6, 2,   // left
                1, 3, 7, 1, 7, 5,   // right
            }, 0);
            _cube.RecalculateNormals();
            _cube.RecalculateBounds();
            return _cube;
        }

        /// <summary>Sets the epoch the moving timeline is measured from.</summary>
        internal void SetEpoch(long epoch) { _epoch = epoch; }

        /// <summary>start >= 0 plays the sink sequence; start < 0 is a reset
        /// that releases the step lock. Receiving the same start twice is a
        /// no-op, never a replay.</summary>
        internal void SetSink(long start)
        {
            if (_def.Kind != PlatformKind.Sinking) return;
            if (start < 0)
            {
                _stepLocked = false;
                return;
            }
            // A start already playing or already finished is ignored, so a resent state does not
            // replay the sequence.
            if (start == _sinkStart || start == _doneStart) return;  // idempotent
            _sinkStart = start;
            enabled = true;
        }

        internal void SetMovingActive(bool on)
        {
            if (_def.Kind != PlatformKind.Moving || on == _movingActive) return;
            _movingActive = on;
            // Clearing this makes the first carry after activation apply zero delta, so the jump
            // from rest to the synced position is not pushed onto the player.
            _haveLast = false;
            enabled = on;
        }

        /// <summary>Step debounce policy: only an idle sinking platform may be
        /// stepped, and a new request is sent only when none is in flight or
        /// the last one is older than the retry time. Returns true when a step
        /// request may be sent.</summary>
        internal bool CanStep(float now)
        {
            // An in-flight request blocks new ones until SetSink(-1) clears the lock, or until 3 s
            // pass without an answer.
            return _def.Kind == PlatformKind.Sinking && _sinkStart < 0
                && (!_stepLocked || now - _stepSentAt > StepRetrySeconds);
        }

        internal void MarkStep(float now)
        {
            _stepLocked = true;
            _stepSentAt = now;
        }

        void FixedUpdate()
        {
            // Server time in milliseconds, so every peer evaluates the same timeline.
            long now = (long)(DungeonRoomController.ServerSeconds() * 1000d);

            var local = _rest;
            bool colliderOn = true;
            bool finish = false;
            if (_def.Kind == PlatformKind.Moving)
            {
                // Until an epoch above zero is set, a moving platform stays at rest.
                float travel = _epoch > 0
                    ? DungeonTrapRules.MovingOffset(_epoch, now, _def.Travel,
                                                    _def.SpeedCmps, _def.PauseMs, _def.PhaseMs)
                    : 0f;
                // The & 3 maps any PathDir, including negative values, onto the four directions.
                // For example, -1 gives Vector3.right.
                local += Dirs[_def.PathDir & 3] * travel;
            }
            else if (_sinkStart >= 0)
            {
                // Clamping now to the start makes a start slightly ahead of the local clock read
                // as the first shake frame. Without it, SinkAt would return Idle and the platform
                // would finish at once.
                var phase = DungeonTrapRules.SinkAt(_sinkStart, Math.Max(now, _sinkStart), _tuning);
                colliderOn = phase.ColliderOn;
                // The full drop is the cut depth plus 0.6 m. For example, a depth of 2 sinks 2.6 m
                // at the bottom.
                local.y -= phase.Drop01 * (_depth + SinkExtra);
                if (phase.Stage == SinkStage.Shake)
                    local.y += Mathf.Sin(phase.ElapsedMs * 0.001f * ShakeHz * 2f * Mathf.PI) * ShakeAmplitude;
                finish = phase.Stage == SinkStage.Idle;
            }

            if (Collider.enabled != colliderOn) Collider.enabled = colliderOn;

            Vector3 world = transform.parent.TransformPoint(local);
            _body.MovePosition(world);

            if (UseGroundCarry && _def.Kind == PlatformKind.Moving) Carry(world);

            if (!finish) return;
            // The finished start is kept so that SetSink ignores a later copy of it.
            _doneStart = _sinkStart;
            _sinkStart = -1;
            enabled = false;
        }

        /// <summary>Translation carry for the local player standing on this
        /// platform: this frame's world delta is applied to the player's own
        /// Rigidbody.</summary>
        void Carry(Vector3 world)
        {
            Vector3 delta = _haveLast ? world - _lastWorld : Vector3.zero;
            _lastWorld = world;
            _haveLast = true;

            var player = Player.m_localPlayer;
            if (player == null || delta == Vector3.zero || !player.IsOnGround()) return;
            // Only the player whose last ground contact is this exact collider is carried.
            if (player.GetLastGroundCollider() != Collider) return;

            var body = player.GetComponent<Rigidbody>();
            if (body != null) body.position += delta;
        }
    }
}
