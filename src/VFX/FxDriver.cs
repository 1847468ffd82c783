/*
 * Drives the client-side visuals for a boss fight's role mechanics. Server events arrive through
 * the On* methods, and each event creates, refreshes or removes one tracked effect. The tracked
 * effects are a target ring, an aim fan, a crown bar, a shield shadow, a damage window, lanterns
 * and domes. Update runs every frame: it moves these effects to their player or to the boss, fades
 * them, and drops any that have expired or been destroyed. One-off bursts go through Shot, which
 * caps how many copies of each effect name can be alive. When a prefab fails to spawn, the code
 * builds a simple fallback from lines, discs or rings.
 */
using System.Collections.Generic;
using Rift.Audio;
using Rift.Boss;
using Rift.Boss.Skills;
using Rift.Config;
using Rift.Util;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Rift.VFX
{

/// <summary>
/// Boss 战客户端特效驱动：跟随类特效每帧更新位置，短期特效按名额登记并定时销毁。
/// </summary>
internal sealed class FxDriver : MonoBehaviour
    {
        /// <summary>
        /// Each *Base constant is divided into a requested world radius to get the uniform scale of
        /// the matching prefab. For example, a target radius of 2.6 gives a scale of 2.6 / 1.3 = 2.
        /// </summary>
        private const float TargetBase = 1.3f;
        private const float AuraBase = 4f;
        private const float LaneBase = 1.2f;
        private const float DefaultAuraRadius = 4f;
        private const float DefaultTargetRadius = 2f;
        private const float HealTickMinInterval = 1f;
        private const float SparkMinInterval = 0.25f;

        /// <summary>
        /// Must be set by whoever adds this component. While it or its boss is null, or the boss is
        /// dead, Update destroys this driver.
        /// </summary>
        internal BossPhaseController Owner;

        /// <summary>
        /// Single-instance effects. A new event for a different player or round replaces the
        /// current one instead of stacking.
        /// </summary>
        private Target _target; private Crown _crown; private Shadow _shadow; private Window _window;
        private float _nextProtectedMsg; private AudioSource _crack;
        /// <summary>
        /// The unit fan mesh is shared by every driver and built once by Fan.
        /// </summary>
        private static Mesh _fan;
        private PincerFan _pincer;
        /// <summary>
        /// Per effect name, the instances spawned through Shot or Track. Budget counts these
        /// against each name's cap.
        /// </summary>
        private readonly Dictionary<string, List<GameObject>> _live = new Dictionary<string, List<GameObject>>();
        /// <summary>
        /// Last play time per key, used for throttling. Heal ticks use the hash itself; sparks use
        /// ~hash so they keep separate entries for the same player.
        /// </summary>
        private readonly Dictionary<int, float> _lastTick = new Dictionary<int, float>();
        private readonly Dictionary<int, Lantern> _lanterns = new Dictionary<int, Lantern>();
        private readonly Dictionary<int, Dome> _domes = new Dictionary<int, Dome>();
        /// <summary>
        /// Scratch list reused by both removal passes in Update. Keys are collected here so the
        /// dictionaries are not changed while they are being enumerated.
        /// </summary>
        private readonly List<int> _removeKeys = new List<int>();
        /// <summary>
        /// The target hash already announced for the current aim fan. int.MinValue means none yet.
        /// </summary>
        private int _pincerMsgHash = int.MinValue;
        /// <summary>
        /// Pincer meshes cached by half-angle × 10 and shared across drivers.
        /// </summary>
        private static readonly Dictionary<int, Mesh> PincerMeshes = new Dictionary<int, Mesh>();
        /// <summary>
        /// Dealer lane objects, counted by SpawnLane against its cap of 3.
        /// </summary>
        private readonly List<GameObject> _lanes = new List<GameObject>();

        /// <summary>
        /// Creates the name's list on first use, so a later Track for the same name has somewhere
        /// to add to. Returns whether the live count is below cap.
        /// </summary>
        private bool Budget(string name, int cap)
        {
            if (!_live.TryGetValue(name, out List<GameObject> list)) { list = new List<GameObject>(); _live[name] = list; }
            return MistRoleFxCommon.LiveCount(list) < cap;
        }

        /// <summary>
        /// Adds only when Budget has already created the name's list. Call Budget first for that
        /// name.
        /// </summary>
        private void Track(string name, GameObject go)
        {
            if (go != null && _live.TryGetValue(name, out List<GameObject> alive)) alive.Add(go);
        }

        /// <summary>
        /// Returns true when the event is handled: it was skipped as too far away (unless
        /// lodExempt), skipped as over budget, or the prefab was spawned, played and scheduled for
        /// destruction after life seconds. Returns false only when Spawn gives null, and callers
        /// use that to draw a fallback.
        /// </summary>
        private bool Shot(string name, int cap, Vector3 pos, Quaternion rot, float life, bool lodExempt,
            out GameObject go)
        {
            go = null;
            if (!lodExempt && MistRoleFxCommon.Far(pos)) return true;
            if (!Budget(name, cap)) return true;
            go = MistRoleFxCommon.Spawn(transform, name, pos, 1f, rot);
            if (go == null) return false;
            Track(name, go);
            MistRoleFxCommon.PlayAll(go);
            Object.Destroy(go, life);
            return true;
        }

        /// <summary>
        /// Yaw toward the boss on the horizontal plane. Within 0.1 m of the boss, or with no boss,
        /// it returns identity so LookRotation never gets a zero vector.
        /// </summary>
        private Quaternion FaceBoss(Vector3 from)
        {
            if (Owner == null || Owner.Boss == null) return Quaternion.identity;
            Vector3 d = Owner.Boss.transform.position - from; d.y = 0f;
            return d.sqrMagnitude > 0.01f ? Quaternion.LookRotation(d.normalized) : Quaternion.identity;
        }

        private Quaternion AwayFromBoss(Vector3 from)
        {
            // With no boss, the difference is from − from = zero, so the result falls through to
            // identity.
            Vector3 d = from - (Owner != null && Owner.Boss != null ? Owner.Boss.transform.position : from);
            d.y = 0f;
            return d.sqrMagnitude > 0.01f ? Quaternion.LookRotation(d.normalized) : Quaternion.identity;
        }

        /// <summary>
        /// Builds a flat unit fan from −50° to +50° around +Z. Vertex 0 stays at the origin as the
        /// apex, and 13 arc points are spaced 100/12 ≈ 8.3° apart, giving 12 triangles.
        /// </summary>
        private static Mesh Fan()
        {
            if (_fan != null) return _fan;
            var verts = new Vector3[14]; var tris = new int[36];
            for (int i = 0; i <= 12; i++)
            {
                float a = (-50f + 100f * i / 12f) * Mathf.Deg2Rad; verts[i + 1] = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
            }
            for (int i = 0; i < 12; i++) { tris[i * 3] = 0; tris[i * 3 + 1] = i + 1; tris[i * 3 + 2] = i + 2; }
            _fan = new Mesh { name = "Rift_RoleFan", vertices = verts, triangles = tris }; _fan.RecalculateBounds();
            return _fan;
        }

        /// <summary>
        /// Flat fallback disc of the given radius, raised 0.1 m so it sits above the ground
        /// surface.
        /// </summary>
        private GameObject FlatDisc(string name, Vector3 pos, float radius, Color color)
        {
            var go = MistVFX.NewDisc(transform, name, MistVFX.LineMat(), radius, 0.1f);
            go.transform.position = pos + Vector3.up * 0.1f;
            MistRoleFxCommon.SetColor(go, color);
            return go;
        }

        /// <summary>
        /// Target ring state. Pos is the last position sent and is used while P (the player
        /// resolved from Hash) is unknown. Expire must keep being pushed forward by events.
        /// </summary>
        private sealed class Target { internal int Hash; internal GameObject Go; internal Player P; internal float NextFind, Expire, Radius; internal bool Fallback; internal Vector3 Pos; }
        internal void OnTarget(int hash, Vector3 pos, float f)
        {
            // A negative f removes the ring, but only if it belongs to this hash. A stale removal
            // for an older target leaves the new one alone.
            if (f < 0f)
            {
                if (_target != null && _target.Hash == hash) RemoveTarget();
                return;
            }
            // f from 0 to 0.01 falls back to the default radius of 2, which maps to prefab scale 2
            // / 1.3 ≈ 1.54.
            float radius = f > 0.01f ? f : DefaultTargetRadius;
            // Same target again: refresh its position and extend its life by 6 s without
            // respawning. The ring disappears 6 s after the last event.
            if (_target != null && _target.Go != null && _target.Hash == hash)
            {
                _target.Pos = pos; _target.Expire = Time.time + 6f; ScaleTarget(_target, radius); return;
            }
            RemoveTarget();
            var t = new Target { Hash = hash, Pos = pos, Expire = Time.time + 6f };
            t.Go = MistRoleFxCommon.Spawn(transform, "Rift_FxTargetRing", pos, radius / TargetBase,
                Quaternion.identity);
            if (t.Go == null)
            {
                // Without the prefab, a plain red ring is built as the only child of an empty
                // root. ScaleTarget relies on that layout.
                t.Fallback = true; t.Go = new GameObject("Rift_FxTargetRingFallback"); t.Go.transform.SetParent(transform, false);
                t.Go.transform.position = pos; MistVFX.NewRing(t.Go.transform, "Ring", 0.18f, MistVFX.Red, radius, 0.1f);
            }
            else MistRoleFxCommon.PlayAll(t.Go);
            // The 900 s destroy is a backstop. The 6 s Expire in UpdateTarget normally removes the
            // ring first.
            t.Radius = radius; Object.Destroy(t.Go, 900f); _target = t;
        }

        private static void ScaleTarget(Target t, float radius)
        {
            // Changes under 0.01 m are ignored to avoid touching the transform every refresh. The
            // prefab is scaled uniformly by radius / 1.3, and the fallback ring child is scaled
            // only in x/z.
            if (Mathf.Abs(radius - t.Radius) < 0.01f) return;
            t.Radius = radius;
            if (!t.Fallback) t.Go.transform.localScale = Vector3.one * (radius / TargetBase);
            else t.Go.transform.GetChild(0).localScale = new Vector3(radius, 1f, radius);
        }

        private void RemoveTarget()
        {
            // Only the Destroy is guarded by the condition. _target is cleared in every case.
            if (_target != null && _target.Go != null) Object.Destroy(_target.Go); _target = null;
        }

        private void UpdateTarget()
        {
            if (_target == null) return;
            // A Go destroyed from outside, or an expired refresh window, both end the target.
            if (_target.Go == null || Time.time > _target.Expire) { RemoveTarget(); return; }
            // Resolve may update the cached player and its next lookup time through the refs. The
            // ring follows the player when one is found, otherwise it stays at the last sent Pos.
            MistRoleFxCommon.Resolve(ref _target.P, _target.Hash, ref _target.NextFind);
            _target.Go.transform.position = _target.P != null ? _target.P.transform.position : _target.Pos;
        }

        // 瞄准扇：同一锁号续期，随蓄力淡入。
        private sealed class PincerFan
        {
            /// <summary>
            /// The lock number decoded from the event id. A warning with the same number continues
            /// the current fan instead of rebuilding it.
            /// </summary>
            internal int Number;
            internal GameObject Go;
            /// <summary>
            /// Start and Total drive the fade-in. End is when the warning ends, and is extended by
            /// refreshes.
            /// </summary>
            internal float Start, End, Total;
        }

        internal void OnPincerWarn(int id, Vector3 pos, float f)
        {
            // f is the charge time in seconds. Zero or less clears the fan and resets the
            // announcement.
            if (f <= 0f) { RemovePincer(); return; }
            // The id packs both the lock number and the fan's yaw, which MistPincerMath unpacks.
            int n = MistPincerMath.DecodeNumber(id);
            Quaternion rot = Quaternion.Euler(0f, (float)MistPincerMath.DecodeYawDeg(id), 0f);
            // 抬 0.15m 压过地表；mesh 本身水平
            Vector3 p = pos + Vector3.up * 0.15f;
            // A continuing lock moves and rotates the fan and extends End. Start and Total are
            // kept, so the fade-in goes on rather than restarting.
            if (_pincer != null && _pincer.Go != null && _pincer.Number == n)
            {
                _pincer.Go.transform.SetPositionAndRotation(p, rot);
                _pincer.End = Time.time + f; // 同一锁号续期
            }
            else
            {
                RemovePincer();
                // Fan shape comes from phase parameters, defaulting to a 45° half-angle and a 10 m
                // range. With no Owner, varP is null and the defaults apply.
                var varP = Owner != null ? Owner.PhaseParams("mist_pincer", 0.4) : null;
                float half = (float)RiftJson.GetNum(varP, "pincerHalfAngle", 45d);
                float range = (float)RiftJson.GetNum(varP, "pincerRange", 10d);
                // mesh 按半角烤进去，缩放只放 range
                var go = new GameObject("Rift_PincerFan"); go.transform.SetParent(transform, false);
                go.transform.SetPositionAndRotation(p, rot);
                var sector = new GameObject("Fan"); sector.transform.SetParent(go.transform, false);
                // The mesh already spans the half-angle at unit radius, so scaling x/z by range
                // gives, for example, a 10 m fan.
                sector.transform.localScale = new Vector3(range, 1f, range);
                sector.AddComponent<MeshFilter>().sharedMesh = PincerMesh(half);
                sector.AddComponent<MeshRenderer>().sharedMaterial = MistVFX.LineMat();
                MistRoleFxCommon.SetColor(go, new Color(0.9f, 0.08f, 0.06f, 0.4f));
                Object.Destroy(go, 900f);
                // Total is at least 0.1 s, so UpdatePincer's division stays finite even when f is
                // tiny.
                _pincer = new PincerFan { Number = n, Go = go, Start = Time.time, End = Time.time + f,
                    Total = Mathf.Max(0.1f, f) };
            }
            AnnouncePincerTarget();
        }

        /// <summary>点名提示：被瞄准者本地收到“扇形对准你”，其余客户端收到带名字的提示。</summary>
        private void AnnouncePincerTarget()
        {
            // Needs _target from OnTarget, so the ring event must arrive first. Each target hash
            // is announced once per fan; RemovePincer resets this so the next fan announces again.
            if (_target == null || _pincerMsgHash == _target.Hash) return;
            _pincerMsgHash = _target.Hash;
            Player lp = Player.m_localPlayer;
            if (lp == null) return;
            // The aimed-at player gets a centre message of their own. Everyone else sees the
            // target's name put into the localized text.
            if (_target.Hash == MistRoleFxCommon.LocalHash())
                MistRoleFxCommon.Center("rift_pincer_you");
            else
            {
                Player t = MistRoleFxCommon.FindPlayer(_target.Hash);
                if (t != null) lp.Message(MessageHud.MessageType.Center,
                    string.Format(RiftMistTexts.Get("rift_pincer_other"), t.GetPlayerName()));
            }
        }

        private void RemovePincer()
        {
            if (_pincer != null && _pincer.Go != null) Object.Destroy(_pincer.Go);
            _pincer = null;
            _pincerMsgHash = int.MinValue;
        }

        private void UpdatePincer()
        {
            if (_pincer == null) return;
            // The fan stays 1.5 s past End before it is removed.
            if (_pincer.Go == null || Time.time > _pincer.End + 1.5f) { RemovePincer(); return; }
            // 淡入：0.5 → 1
            float frac = Mathf.Lerp(0.5f, 1f, Mathf.Clamp01((Time.time - _pincer.Start) / _pincer.Total));
            MistRoleFxCommon.SetFade(_pincer.Go, frac);
        }

        private static Mesh PincerMesh(float halfDeg)
        {
            // The cache key keeps one decimal of the angle: 45° → 450, and 45.04° shares that
            // entry.
            int key = Mathf.RoundToInt(halfDeg * 10f);
            if (PincerMeshes.TryGetValue(key, out Mesh m) && m != null) return m;
            // About one segment per 4°, but never fewer than 8. For 45°: ceil(11.25) = 12
            // segments, 14 vertices and 36 indices, with vertex 0 as the apex at the origin.
            int seg = Mathf.Max(8, Mathf.CeilToInt(halfDeg / 4f));
            float f = halfDeg * Mathf.Deg2Rad;
            var verts = new Vector3[seg + 2]; var tris = new int[seg * 3];
            for (int i = 0; i <= seg; i++)
            {
                float a = -f + 2f * f * i / seg; verts[i + 1] = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
            }
            for (int i = 0; i < seg; i++) { tris[i * 3] = 0; tris[i * 3 + 1] = i + 1; tris[i * 3 + 2] = i + 2; }
            m = new Mesh { name = "Rift_PincerFan", vertices = verts, triangles = tris };
            m.RecalculateBounds();
            PincerMeshes[key] = m;
            return m;
        }

        /// <summary>
        /// Offset is the crown's position relative to the boss, so Update can keep it attached as
        /// the boss moves.
        /// </summary>
        private sealed class Crown { internal GameObject Go; internal LineRenderer Fill; internal Vector3 Offset; internal float Expire; }

        internal void OnCrownStart(int round, Vector3 pos, float seconds)
        {
            // A new crown round always replaces the previous one, along with its crack sound.
            RemoveCrown();
            // Lifetime is the channel time plus 3 s, with the channel time at least 1 s and the
            // total at most 900 s. For example, 5 s gives 8 s, and 0 gives 4 s.
            var c = new Crown { Offset = BossOffset(pos), Expire = Time.time + Mathf.Min(900f, Mathf.Max(1f, seconds) + 3f) };
            c.Go = MistRoleFxCommon.Spawn(transform, "Rift_FxCrownCrack", pos, 1f, Quaternion.identity);
            if (c.Go != null) { MistRoleFxCommon.PlayAll(c.Go); MistRoleFxCommon.SetGlow(c.Go, 0.3f); }
            else
            {
                c.Go = new GameObject("Rift_FxCrownBarFallback"); c.Go.transform.SetParent(transform, false); c.Go.transform.position = pos;
                MakeBar(c.Go.transform, "Back", new Color(0.05f, 0.05f, 0.05f, 0.8f), 0);
                // The fallback is a dark back bar with a red fill bar on top (sorting order 1).
                // The fill starts empty and grows as OnCrownProgress reports.
                c.Fill = MakeBar(c.Go.transform, "Fill", new Color(1f, 0.25f, 0.2f, 0.95f), 1); SetBar(c, 0f);
            }
            _crown = c;
            // The crack sound is given 2 s more than the visual, and is stopped early by
            // RemoveCrown or OnDestroy.
            _crack = MistRoleAudio.StartCrack(pos, c.Go.transform, Mathf.Min(900f, Mathf.Max(1f, seconds) + 5f));
            if (MistVFX.LocalInArena(pos)) MistRoleFxCommon.Center("rift_interrupt_warn");
        }

        /// <summary>
        /// A 4 m horizontal line in local space from x = −2 to x = 2. SetBar moves only its end
        /// point.
        /// </summary>
        private static LineRenderer MakeBar(Transform parent, string name, Color color, int order)
        {
            var go = new GameObject(name); go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>(); lr.useWorldSpace = false; lr.positionCount = 2;
            lr.startWidth = lr.endWidth = 0.35f; lr.sharedMaterial = MistVFX.LineMat();
            lr.startColor = lr.endColor = color; lr.sortingOrder = order;
            lr.SetPosition(0, new Vector3(-2f, 0f, 0f)); lr.SetPosition(1, new Vector3(2f, 0f, 0f));
            return lr;
        }

        private static void SetBar(Crown c, float progress)
        {
            // The end x is −2 + 4·p with p clamped to [0,1]. For example, progress 0.5 puts the
            // end at 0, half the bar.
            if (c.Fill != null) c.Fill.SetPosition(1, new Vector3(-2f + 4f * Mathf.Clamp01(progress), 0f, 0f));
        }

        internal void OnCrownProgress(float progress)
        {
            if (_crown == null || _crown.Go == null) return;
            // The fallback shows progress as bar length. The prefab shows it as glow, from 0.3 to
            // 1.
            if (_crown.Fill != null) SetBar(_crown, progress);
            else MistRoleFxCommon.SetGlow(_crown.Go, Mathf.Lerp(0.3f, 1f, Mathf.Clamp01(progress)));
        }

        internal void OnCrownResult(Vector3 pos, float f)
        {
            // Uses the crown's live position, which has been following the boss, rather than the
            // event's position.
            if (_crown != null && _crown.Go != null) pos = _crown.Go.transform.position;
            RemoveCrown();
            if (f < -0.5f) return; // 负值 = 中止，不演
            // f above 0.5 means the crown was broken; otherwise the interrupt failed and the burst
            // plays. Only a failure warns players in the arena.
            bool broke = f > 0.5f;
            if (!broke && MistVFX.LocalInArena(pos)) MistRoleFxCommon.Center("rift_interrupt_fail");
            if (broke) MistRoleAudio.PlayCrownBreak(pos); else MistRoleAudio.PlayCrownBurst(pos);
            // At most one result effect at a time, always shown regardless of distance. When the
            // prefab is missing, an expanding ring stands in: gold and smaller for a break, red
            // and larger for a burst.
            if (Shot("Rift_FxCrownBreak", 1, pos, Quaternion.identity, 3f, true,
                out GameObject b)) return;
            Track("Rift_FxCrownBreak", MistFxExpand.Spawn(transform, pos,
                broke ? new Color(1f, 0.85f, 0.4f, 0.6f) : new Color(1f, 0.2f, 0.18f, 0.7f),
                0.5f, broke ? 6f : 9f,
                0.9f));
        }

        private void RemoveCrown()
        {
            if (_crown != null && _crown.Go != null) Object.Destroy(_crown.Go); _crown = null;
            MistRoleAudio.StopCrack(_crack); _crack = null;
        }

        /// <summary>
        /// Zero when there is no boss, in which case Update will destroy the driver anyway.
        /// </summary>
        private Vector3 BossOffset(Vector3 pos) => Owner != null && Owner.Boss != null ? pos - Owner.Boss.transform.position : Vector3.zero;

        // 守灯：灯随持灯者漂浮，脚下显示回血范围；丢下后临近过期时闪烁，熄灭时渐隐。
        private sealed class Lantern
        {
            /// <summary>
            /// Id also offsets the bob phase, so two lanterns don't bob in step.
            /// </summary>
            internal int Id;
            internal int HolderHash;
            internal GameObject Root;
            internal GameObject HealAura;
            /// <summary>
            /// The child that marks the heal area on the ground. Update sets its scale directly to
            /// AuraRadius.
            /// </summary>
            internal Transform Aura;
            internal MistFxTint Tint;
            internal Player Holder;
            internal Vector3 Pos;
            internal float NextFind;
            internal float AuraRadius = DefaultAuraRadius;
            internal float Born;
            /// <summary>
            /// The time at which a dropped lantern expires. The last 3 s before it make the lantern
            /// flash.
            /// </summary>
            internal float DropUntil;
            /// <summary>
            /// −1 means the lantern is alive. Otherwise it is when the 0.6 s fade-out started.
            /// </summary>
            internal float DieStart = -1f;
            /// <summary>
            /// Next time the floor height is sampled again, every 0.25 s.
            /// </summary>
            internal float NextFloor;
            internal float FloorY;
            internal bool Held;
        }

        internal void OnLanternCreate(int id, Vector3 pos, float radius)
        {
            // At most 2 lanterns are shown. Re-creating an existing id replaces it even when the
            // limit is reached; a third new id is ignored.
            if (_lanterns.TryGetValue(id, out Lantern old)) { DestroyLantern(old); _lanterns.Remove(id); }
            else if (_lanterns.Count >= 2) return;
            // A radius of 0.01 or less falls back to 4 m, which gives heal-aura scale 4 / 4 = 1.
            var l = new Lantern { Id = id, Pos = pos, AuraRadius = radius > 0.01f ? radius : DefaultAuraRadius, Born = Time.time };
            l.FloorY = MistRoleFxCommon.FloorY(pos);
            l.Root = MistRoleFxCommon.Spawn(transform, "Rift_Lantern", pos, 1f, Quaternion.identity);
            bool fallback = l.Root == null;
            if (!fallback)
            {
                l.Aura = MistRoleFxCommon.FindDeep(l.Root.transform, "Aura");
                MistRoleFxCommon.PlayAll(l.Root);
            }
            else
            {
                // 资源缺失兜底：光点粒子 + 范围圆盘
                l.Root = new GameObject("Rift_LanternFallback"); l.Root.transform.SetParent(transform, false); l.Root.transform.position = pos;
                // The fallback disc has unit radius so that setting its localScale to AuraRadius
                // in UpdateLantern gives the real size.
                l.Aura = MistVFX.NewDisc(l.Root.transform, "Aura", MistVFX.LineMat(), 1f, 0.1f).transform;
                MistVFX.NewParticles(l.Root.transform, "Flame", Vector3.zero, new Vector3(-90f, 0f, 0f),
                    new Color(0.4f, 1f, 0.5f, 0.9f), 0.12f, 0.25f,
                    1f, 14f, 0.4f, ParticleSystemShapeType.Cone, 0.05f, -0.05f, false, 20);
            }
            // 回血范围：按 healRadius 缩放
            l.HealAura = MistRoleFxCommon.Spawn(transform, "Rift_FxHealAura", pos, l.AuraRadius / AuraBase,
                Quaternion.identity);
            if (l.HealAura != null) MistRoleFxCommon.PlayAll(l.HealAura);
            l.Tint = MistFxTint.Of(l.Root);
            // The fallback's tint colours only the child named "Aura".
            if (fallback) l.Tint.SetColor(new Color(0.35f, 1f, 0.45f, 0.22f), "Aura");
            Object.Destroy(l.Root, 900f); if (l.HealAura != null) Object.Destroy(l.HealAura, 900f);
            _lanterns[id] = l;
        }

        /// <summary>
        /// The local-player check uses whatever HolderHash OnLanternHolder last stored. If the
        /// holder event comes later, this pickup is treated as someone else's.
        /// </summary>
        internal void OnLanternHeld(int id, Vector3 pos)
        {
            if (!_lanterns.TryGetValue(id, out var l)) return;
            l.Held = true; l.Pos = pos;
            MistRoleAudio.PlayLanternPick(pos, l.HolderHash == MistRoleFxCommon.LocalHash());
            Pickup(pos, l.HolderHash == MistRoleFxCommon.LocalHash());
        }

        internal void OnLanternHolder(int holderHash, Vector3 pos, int lanternId)
        {
            if (!_lanterns.TryGetValue(lanternId, out var l)) return;
            // Held becomes true even if the player is not found yet; UpdateLantern keeps resolving
            // Holder from HolderHash.
            l.Held = true; l.HolderHash = holderHash; l.Holder = MistRoleFxCommon.FindPlayer(holderHash); l.Pos = pos;
        }

        internal void OnLanternDrop(int id, Vector3 pos, float remainSeconds)
        {
            if (!_lanterns.TryGetValue(id, out var l)) return;
            // remainSeconds below zero counts as 0, so no expiry flash is shown.
            l.Held = false; l.HolderHash = 0; l.Holder = null; l.Pos = pos; l.DropUntil = Time.time + Mathf.Max(0f, remainSeconds);
            MistRoleAudio.PlayLanternPick(pos, false);
            Pickup(pos, false);
        }

        internal void OnLanternGone(int id, bool quiet)
        {
            if (!_lanterns.TryGetValue(id, out var l)) return;
            if (quiet) { DestroyLantern(l); _lanterns.Remove(id); return; }
            // Starts the fade only once. Repeated non-quiet events don't restart it, and
            // UpdateLantern reports when the lantern can be removed.
            if (l.DieStart < 0f) l.DieStart = Time.time; // 交给 UpdateLantern 渐隐
        }

        /// <summary>
        /// The pickup burst is capped at 2 live copies. exempt bypasses the distance cull for the
        /// local holder. A missing prefab falls back to a small green expanding ring.
        /// </summary>
        private void Pickup(Vector3 pos, bool exempt)
        {
            if (Shot("Rift_FxLanternPickup", 2, pos, Quaternion.identity, 2f, exempt,
                out GameObject go)) return;
            Track("Rift_FxLanternPickup", MistFxExpand.Spawn(transform, pos,
                new Color(0.4f, 1f, 0.5f, 0.5f), 0.2f, 1.5f,
                0.6f));
        }

        private static void DestroyLantern(Lantern l)
        {
            if (l.Root != null) Object.Destroy(l.Root);
            if (l.HealAura != null) Object.Destroy(l.HealAura);
        }

        // 每帧跟随：灯随持灯者，回血范围环贴地，过期前闪烁
        private bool UpdateLantern(Lantern l)
        {
            // Returns true when Update should remove the lantern: its root is gone, or the 0.6 s
            // fade has finished.
            if (l.Root == null) return true;
            float die = l.DieStart >= 0f ? Mathf.Clamp01((Time.time - l.DieStart) / 0.6f) : 0f;
            if (die >= 1f) return true;
            if (l.HolderHash != 0) MistRoleFxCommon.Resolve(ref l.Holder, l.HolderHash, ref l.NextFind);
            // Held but with no resolved player: the lantern hovers at the last sent Pos. Dropped:
            // it floats 0.9 m above the sampled floor.
            bool held = l.Held && l.Holder != null;
            Vector3 c = held ? l.Holder.transform.position : l.Pos;
            if (Time.time >= l.NextFloor) { l.NextFloor = Time.time + 0.25f; l.FloorY = MistRoleFxCommon.FloorY(c); }
            float bob = 0.08f * Mathf.Sin(Time.time * 2f + l.Id);
            // Held lanterns hover 1.7 m up and 0.5 m to the holder's right, with a ±0.08 m bob at
            // 2 rad/s.
            Vector3 want = held
                ? c + Vector3.up * (1.7f + bob) + l.Holder.transform.right * 0.5f
                : l.Held ? l.Pos + Vector3.up * bob : new Vector3(c.x, l.FloorY + 0.9f + bob, c.z);
            l.Root.transform.position = want;
            // The aura rings sit 3 cm above the floor under the lantern or its holder, not under
            // the floating light.
            Vector3 foot = new Vector3(c.x, l.FloorY + 0.03f, c.z);
            if (l.Aura != null) { l.Aura.position = foot; l.Aura.localScale = Vector3.one * l.AuraRadius; }
            if (l.HealAura != null) l.HealAura.transform.position = foot;
            // Alpha is 1 − die during the fade. Within 3 s of a dropped lantern's expiry it is
            // also multiplied by 0.65 ± 0.35, which flashes between 0.3 and 1.
            float a = 1f - die;
            if (!l.Held && l.DropUntil > Time.time && l.DropUntil - Time.time < 3f)
                a *= 0.65f + 0.35f * Mathf.Sin(Time.time * 12f);
            l.Tint.SetFade(a);
            if (l.HealAura != null) MistRoleFxCommon.SetFade(l.HealAura, a);
            return false;
        }

        internal void OnTankBlock(int hash, Vector3 pos)
        {
            MistRoleAudio.PlayBlock(pos, hash == MistRoleFxCommon.LocalHash());
            // Up to 3 block effects, facing the boss. The local player's own blocks are always
            // drawn. When the prefab is missing, floating "blocked" text appears instead.
            if (Shot("Rift_FxTankBlock", 3, pos, FaceBoss(pos), 1.5f,
                hash == MistRoleFxCommon.LocalHash(), out _)) return;
            MistRoleFxCommon.Say(pos + Vector3.up * 2.5f, "rift_fx_blocked",
                DamageText.TextType.Bonus);
        }

        // 突锋命中格挡的演出。
        internal void OnPincerImpact(Vector3 pos, float staggerSeconds)
        {
            MistRoleAudio.PlayPincer(pos);
            // The effect lives for the stagger time (at least 1 s) plus 1.5 s. For example, 2 s of
            // stagger gives 3.5 s. The fallback is a blue ring plus text.
            if (Shot("Rift_FxPincerImpact", 1, pos, FaceBoss(pos),
                Mathf.Max(1f, staggerSeconds) + 1.5f, true, out _)) return;
            Track("Rift_FxPincerImpact", MistFxExpand.Spawn(transform, pos,
                new Color(0.6f, 0.8f, 1f, 0.6f), 0.5f,
                3.5f, 0.8f));
            MistRoleFxCommon.Say(pos + Vector3.up * 2.5f, "rift_fx_blocked",
                DamageText.TextType.Bonus);
        }

        internal void OnTankAnchor(int hash, Vector3 pos)
        {
            // Fire and forget: nothing is drawn when the prefab is missing.
            Shot("Rift_FxTankAnchor", 2, pos, Quaternion.identity, 1.8f,
                hash == MistRoleFxCommon.LocalHash(), out _);
        }

        internal void OnHeal(int hash, Vector3 pos, bool first)
        {
            bool local = hash == MistRoleFxCommon.LocalHash();
            // The first heal plays a single burst, always drawn, or a "++" text fallback. Later
            // heals are ticks capped at 6 live copies, with a "+" fallback.
            if (first)
            {
                MistRoleAudio.PlayFirstHeal(pos, local);
                if (Shot("Rift_FxHealBurst", 1, pos, Quaternion.identity, 3.5f, true, out _)) return;
                MistRoleFxCommon.SayText(pos + Vector3.up * 2f, "++", DamageText.TextType.Heal);
            }
            else
            {
                if (_lastTick.TryGetValue(hash, out float t) && Time.time - t < HealTickMinInterval) return; // 每个 hash 限 1 秒一次
                // Keeps the throttle table small by clearing it once it has more than 32 entries.
                // This also forgets spark entries, so the next event of each kind plays without
                // waiting.
                if (_lastTick.Count > 32) _lastTick.Clear();
                _lastTick[hash] = Time.time;
                MistRoleAudio.PlayHealTick(pos, local);
                if (Shot("Rift_FxHealTick", 6, pos, Quaternion.identity, 2f, local, out _)) return;
                MistRoleFxCommon.SayText(pos + Vector3.up * 2f, "+", DamageText.TextType.Heal);
            }
        }

        internal void OnDealerSpark(int hash, Vector3 pos)
        {
            // Sparks are throttled to one per 0.25 s per player, and there can be up to 12 at a
            // time.
            if (_lastTick.TryGetValue(~hash, out float t) && Time.time - t < SparkMinInterval) return;
            _lastTick[~hash] = Time.time;
            Shot("Rift_FxDealerSpark", 12, pos, Quaternion.identity, 0.8f, hash == MistRoleFxCommon.LocalHash(), out _);
        }

        private sealed class Shadow
        {
            internal int Hash;
            internal GameObject Go;
            internal Player P;
            internal Vector3 Pos;
            internal float NextFind, Expire;
            internal bool Fallback;
        }

        internal void OnShadow(int hash, Vector3 pos, float f)
        {
            if (f <= 0f)
            {
                // Only the Destroy is guarded by the condition. Clearing and returning happen
                // whether or not a shadow existed.
                if (_shadow != null)
                    Object.Destroy(_shadow.Go); _shadow = null; return;
            }
            // A refresh from the same player extends the shadow by 90 s.
            if (_shadow != null && _shadow.Go != null && _shadow.Hash == hash)
            {
                _shadow.Pos = pos; _shadow.Expire = Time.time + 90f; return;
            }
            // A different player's shadow replaces the current one. The new one is spawned turned
            // away from the boss.
            if (_shadow != null) Object.Destroy(_shadow.Go);
            var sh = new Shadow { Hash = hash, Pos = pos, Expire = Time.time + 90f };
            sh.Go = MistRoleFxCommon.Spawn(transform, "Rift_FxShieldShadow", pos, 1f, AwayFromBoss(pos));
            if (sh.Go != null) MistRoleFxCommon.PlayAll(sh.Go);
            else
            {
                sh.Fallback = true; sh.Go = new GameObject("Rift_FxShieldShadowFallback"); sh.Go.transform.SetParent(transform, false);
                sh.Go.transform.position = pos;
                var fan = new GameObject("Fan"); fan.transform.SetParent(sh.Go.transform, false);
                // The fallback is the shared 100° fan scaled to a 4 m radius and lifted 0.25 m.
                fan.transform.localPosition = new Vector3(0f, 0.25f, 0f); fan.transform.localScale = Vector3.one * 4f;
                fan.AddComponent<MeshFilter>().sharedMesh = Fan();
                fan.AddComponent<MeshRenderer>().sharedMaterial = MistVFX.LineMat();
                MistRoleFxCommon.SetColor(sh.Go, new Color(0.25f, 0.55f, 1f, 0.22f));
            }
            Object.Destroy(sh.Go, 900f); _shadow = sh;
        }

        internal void OnShadowRipple(int hash, Vector3 pos)
        {
            if (_shadow == null || _shadow.Go == null) return;
            MistRoleAudio.PlayShadowRipple(pos, hash == MistRoleFxCommon.LocalHash());
            // 本机不是保护者、但站在盾区内：提示受保护
            Player lp = Player.m_localPlayer;
            // Someone else's shield absorbed a hit. A local player within 4 m horizontally, who is
            // neither the hit player nor the shield holder, gets a "protected" popup at most once
            // every 1.5 s.
            if (lp != null && hash != MistRoleFxCommon.LocalHash() && _shadow.Hash != MistRoleFxCommon.LocalHash() && Time.time >= _nextProtectedMsg
                && MistRoleFxCommon.Horizontal(lp.transform.position, _shadow.Go.transform.position) <= 4f)
            {
                _nextProtectedMsg = Time.time + 1.5f;
                MistRoleFxCommon.Say(lp.transform.position + Vector3.up * 2.2f, "rift_fx_protected", DamageText.TextType.Bonus);
            }
            // The ripple needs the prefab's "Burst" child, so it is skipped for the fallback and
            // for far-away hits.
            if (_shadow.Fallback || MistRoleFxCommon.Far(pos)) return;
            var burst = MistRoleFxCommon.FindDeep(_shadow.Go.transform, "Burst");
            if (burst == null) return;
            // Moves the burst under the hit point horizontally but keeps its original height.
            burst.position = new Vector3(pos.x, burst.position.y, pos.z);
            MistRoleFxCommon.PlayAll(burst.gameObject);
        }

        private void UpdateShadow()
        {
            if (_shadow == null) return;
            if (_shadow.Go == null || Time.time > _shadow.Expire) { if (_shadow.Go != null) Object.Destroy(_shadow.Go); _shadow = null; return; }
            MistRoleFxCommon.Resolve(ref _shadow.P, _shadow.Hash, ref _shadow.NextFind);
            Vector3 p = _shadow.P != null ? _shadow.P.transform.position : _shadow.Pos;
            // Turned away from the boss every frame, so the shield faces outward as the holder or
            // the boss moves.
            _shadow.Go.transform.SetPositionAndRotation(p, AwayFromBoss(p));
        }

        private sealed class Dome { internal GameObject Go; internal float Expire; }
        // 免疫穹顶：f 为半径，≤0 时移除
        internal void OnDome(int key, Vector3 pos, float f)
        {
            // f is the dome radius. Zero or less removes only the dome with this key.
            if (f <= 0f)
            {
                if (_domes.TryGetValue(key, out Dome d0)) { if (d0.Go != null) Object.Destroy(d0.Go); _domes.Remove(key); }
                return;
            }
            // A refresh moves the dome and extends it by 120 s. The radius set at creation stays.
            if (_domes.TryGetValue(key, out Dome d) && d.Go != null) { d.Go.transform.position = pos; d.Expire = Time.time + 120f; return; }
            // At most 2 domes; extra new keys are ignored.
            if (_domes.Count >= 2) return;
            GameObject go = MistRoleFxCommon.Spawn(transform, "Rift_FxImmuneDome", pos,
                f / AuraBase, Quaternion.identity);
            if (go != null) MistRoleFxCommon.PlayAll(go);
            else go = FlatDisc("Rift_FxImmuneDomeFallback", pos, f, new Color(0.35f, 1f, 0.45f, 0.2f));
            Object.Destroy(go, 900f);
            _domes[key] = new Dome { Go = go, Expire = Time.time + 120f };
        }

        private static void ShowWindowNotice(int cause, Vector3 pos, float seconds)
        {
            string key = RiftMistRaidTexts.WindowKey(cause);
            Player lp = Player.m_localPlayer;
            if (key == null || lp == null || !MistVFX.LocalInArena(pos)) return;
            lp.Message(MessageHud.MessageType.Center,
                string.Format(RiftMistTexts.Get(key), Mathf.Max(1, Mathf.CeilToInt(seconds))));
        }

        private sealed class Window { internal GameObject Go; internal Vector3 Offset; internal float End; }
        internal void OnWindow(int cause, Vector3 pos, float seconds)
        {
            // The text notice is shown even when the effect below fails to spawn.
            ShowWindowNotice(cause, pos, seconds);
            if (_window != null && _window.Go != null) Object.Destroy(_window.Go);
            _window = null;
            // At least 0.5 s. The effect outlives the window by another 0.5 s.
            float s = Mathf.Max(0.5f, seconds);
            MistRoleAudio.PlayWindow(pos);
            GameObject go = MistRoleFxCommon.Spawn(transform, "Rift_FxDealerWindow", pos, 1f,
                Quaternion.identity);
            // Without the prefab, only floating text is shown and no window is tracked.
            if (go == null) { MistRoleFxCommon.Say(pos + Vector3.up * 1f, "rift_fx_window",
                DamageText.TextType.Bonus); return; }
            MistRoleFxCommon.PlayAll(go);
            Object.Destroy(go, s + 0.5f);
            // Kept relative to the boss by Update until End.
            _window = new Window { Go = go, Offset = BossOffset(pos), End = Time.time + s + 0.5f };
        }

        internal GameObject SpawnLane(Vector3 pos, float radius)
        {
            // 已满 3 条时跳过，不销毁旧线圈
            if (MistRoleFxCommon.LiveCount(_lanes) >= 3) return null;
            // A radius of 1.2 maps to prefab scale 1. The fallback is an orange ring of the given
            // radius.
            GameObject go = MistRoleFxCommon.Spawn(transform, "Rift_FxDealerLane", pos, radius / LaneBase,
                Quaternion.identity);
            if (go != null) MistRoleFxCommon.PlayAll(go);
            else
            {
                go = new GameObject("Rift_FxDealerLaneFallback"); go.transform.SetParent(transform, false); go.transform.position = pos;
                MistVFX.NewRing(go.transform, "Ring", 0.15f, new Color(1f, 0.55f, 0.15f, 0.7f), radius, 0.1f);
            }
            Object.Destroy(go, 900f); _lanes.Add(go);
            return go;
        }

        /// <summary>
        /// Stops a crack sound still playing when the driver goes away.
        /// </summary>
        private void OnDestroy() => MistRoleAudio.StopCrack(_crack);

        private void Update()
        {
            // The boss being gone or dead ends every effect. The driver destroys its own
            // GameObject.
            if (Owner == null || Owner.Boss == null || Owner.Boss.IsDead())
            {
                Object.Destroy(gameObject); return;
            }
            UpdateTarget();
            UpdatePincer();
            UpdateShadow();
            if (_crown != null)
            {
                // The crown is removed when destroyed or expired; otherwise it rides along with
                // the boss at its saved offset.
                if (_crown.Go == null || Time.time > _crown.Expire) RemoveCrown();
                else _crown.Go.transform.position = Owner.Boss.transform.position + _crown.Offset;
            }
            if (_window != null)
            {
                // The window's object already has its own timed destroy, so only the reference is
                // dropped here.
                if (_window.Go == null || Time.time > _window.End) _window = null;
                else _window.Go.transform.position = Owner.Boss.transform.position + _window.Offset;
            }
            if (_lanterns.Count > 0)
            {
                _removeKeys.Clear();
                foreach (KeyValuePair<int, Lantern> kv in _lanterns)
                    if (UpdateLantern(kv.Value)) _removeKeys.Add(kv.Key);
                // Removal runs after enumeration, because changing the dictionary inside the
                // foreach would throw.
                foreach (int k in _removeKeys) { DestroyLantern(_lanterns[k]); _lanterns.Remove(k); }
            }
            if (_domes.Count > 0)
            {
                _removeKeys.Clear();
                foreach (KeyValuePair<int, Dome> kv in _domes)
                    if (kv.Value.Go == null || Time.time > kv.Value.Expire) _removeKeys.Add(kv.Key);
                foreach (int k in _removeKeys)
                {
                    if (_domes[k].Go != null) Object.Destroy(_domes[k].Go);
                    _domes.Remove(k);
                }
            }
        }
    }
}
