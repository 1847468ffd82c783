/*
 * Draws the phase objects on the client: pillars that flash when hit and melt away, a core that
 * rests on the deck, follows its carrier and flies to a statue, a statue that lights up as cores
 * arrive, a breath fan that warns and then flashes, and a speed slow for the local carrier. The
 * pillar, core and statue views first try a bundle prefab and fall back to primitive shapes, and
 * each schedules its own destruction after a fixed safety lifetime. After creation, outside calls
 * such as Hit, Carry, Drop, Deliver, AddCore and Fire only set time-stamped fields, and each
 * Update derives colour, scale and position from those fields. AshP2Props provides the shared
 * property-block writer and the lookup of a player by packed id.
 */
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace Rift.VFX
{
    internal static class AshP2Props
    {
        /// <summary>
        /// Null arrays and null renderers are skipped. The one static block is reused for every
        /// renderer, and it is first filled from the renderer's current block so values written
        /// earlier, such as _Melt before _Lit, are kept.
        /// </summary>
        internal static void SetFloat(Renderer[] renderers, int propertyId, float value)
        {
            if (renderers == null) return;
            foreach (var r in renderers)
            {
                if (r == null) { continue; }
                r.GetPropertyBlock(Block);
                Block.SetFloat(propertyId, value);
                r.SetPropertyBlock(Block);
            }
        }
        private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();

        /// <summary>
        /// Scans every player and compares the packed form of each player id; it returns null if
        /// nothing matches.
        /// </summary>
        internal static Player FindPlayer(int packedId)
        {
            foreach (var pl in Player.GetAllPlayers())
                if (pl != null && Rift.Boss.Skills.AshDeck.PackId(pl.GetPlayerID()) == packedId) return pl;
            return null;
        }
    }

    /// <summary>
    /// A flash level decays over time. Hit refills it, and a hit that reports nothing left starts a
    /// one-time melt that shrinks the pillar and then destroys it.
    /// </summary>
    internal sealed class AshPillarView : MonoBehaviour
    {
        private const float Height   = 4f;
        private const float MeltSeconds  = 1.2f;
        private const float SafeLife     = 180f;

        private MeshRenderer _body;
        private UnityEngine.Renderer[] _bundle;
        private Collider _collider;

        /// <summary>
        /// The bundle is scaled by radius and Height. In the fallback, a y scale of Height/2 with a
        /// centre at Height/2 makes a two-unit-tall mesh run from the ground up to Height.
        /// </summary>
        internal static AshPillarView Create(Vector3 deckPos, float radius)
        {
            var go = new GameObject("Rift_AshPillar");
            go.transform.position = deckPos;
            var view = go.AddComponent<AshPillarView>();
            var bundle = AshBundle.Spawn("Rift_AshPillar", new Vector3(radius, Height, radius));
            if (bundle != null)
            {
                bundle.transform.SetParent(go.transform, false);
                var bodyT = bundle.transform.Find("Body");
                // Only renderers under a child named Body get the melt and lit values when that
                // child exists; otherwise every renderer in the bundle gets them.
                view._bundle = bodyT != null ? bodyT.GetComponentsInChildren<Renderer>(true)
                    : bundle.GetComponentsInChildren<Renderer>(true);
            }
            else
            {
                view._body = AshFx.Shape(go.transform, "body", PlainsVFX.PrimMesh(PrimitiveType.Cylinder),
                    new Vector3(0f, Height / 2f, 0f), new Vector3(radius * 2f, Height / 2f, radius * 2f));
            }
            // The capsule matches the pillar's radius and height with its base on the ground, and
            // the layer is set only when a layer with that name exists.
            var col = go.AddComponent<CapsuleCollider>();
            col.radius = radius; col.height = Height; col.center = new Vector3(0f, Height / 2f, 0f);
            int layer = LayerMask.NameToLayer("static_solid");
            if (layer >= 0) go.layer = layer;
            view._collider = col;
            // The pillar is destroyed after SafeLife even if it never melts.
            Destroy(go, SafeLife);
            // Painting at melt 0 here gives the pillar its unmelted look before the first Update.
            view.Paint(0f);
            return view;
        }

        /// <summary>
        /// Every hit refreshes the flash. The melt starts only when left is 0 or less and no melt
        /// is already under way, and the collider is turned off straight away so the pillar no
        /// longer blocks during the melt.
        /// </summary>
        internal void Hit(int left)
        {
            _lit = 1f;
            if (left > 0 || _meltStart >= 0f) return;
            _meltStart = Time.time;
            if (_collider != null) _collider.enabled = false;
        }

        private void Update()
        {
            // The flash fades at 0.8 per second, so a full flash is gone after 1.25 s.
            _lit = Mathf.Max(0f, _lit - Time.deltaTime * 0.8f);
            float melt = 0f;
            if (_meltStart >= 0f)
            {
                // The melt rises from 0 to 1 over 1.2 s and the height scale drops to 0.1. At 0.6
                // s the melt is 0.5 and the y scale is 0.55; at 1 the object is destroyed.
                melt = Mathf.Clamp01((Time.time - _meltStart) / MeltSeconds);
                if (melt >= 1f) { Destroy(gameObject); return; }
                transform.localScale = new Vector3(1f, 1f - melt * 0.9f, 1f);
            }
            Paint(melt);
        }

        private void Paint(float melt)
        {
            // The glow never falls below the melt amount, so a melting pillar glows brighter as it
            // goes.
            float lit = Mathf.Max(_lit, melt);
            if (_bundle != null)
            {
                AshP2Props.SetFloat(_bundle, MeltId, melt);
                AshP2Props.SetFloat(_bundle, LitId, lit);
            }
            else AshFx.Tint(_body, Color.Lerp(Obsidian, AshFx.Ember, lit));
        }

        private static readonly int MeltId = Shader.PropertyToID("_Melt");
        private static readonly int LitId = Shader.PropertyToID("_Lit");
        private static readonly Color Obsidian = new Color(0.13f, 0.11f, 0.13f, 1f);
        private float _lit;
        private float _meltStart = -1f;
    }

    /// <summary>
    /// The core has three states. It is grounded when there is no holder and no flight, carried
    /// when _holder is nonzero, and flying when _flyStart is 0 or more. A flight ends by destroying
    /// the object, and a grounded core can time out through _vanishAt.
    /// </summary>
    internal sealed class AshCoreView : MonoBehaviour
    {
        private const float SafeLife       = 150f;
        private const float CarryHeight  = 2.5f;

        private Transform _orb;
        private MeshRenderer _orbRenderer;
        private MeshRenderer _fill;
        private LineRenderer _ring;
        private GameObject _rune;
        private Renderer[] _runeBands;
        private float _reach;
        private Vector3 _flyFrom;
        private Vector3 _flyTo;
        private int _holder;
        private Player _holderPlayer;
        private float _nextFind;

        internal static AshCoreView Create(Vector3 deckPos, float pickupRadius)
        {
            var go = new GameObject("Rift_AshCore");
            go.transform.position = deckPos;
            var view = go.AddComponent<AshCoreView>();
            // The pickup reach is never smaller than 0.5, and the ground ring is drawn at that
            // radius.
            view._reach = Mathf.Max(0.5f, pickupRadius);
            var orbBundle = AshBundle.Spawn("Rift_AshCore", Vector3.one);
            if (orbBundle != null)
            {
                orbBundle.transform.SetParent(go.transform, false);
                view._orb = orbBundle.transform;
                foreach (var ps in orbBundle.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            }
            else
            {
                view._orbRenderer = AshFx.Shape(go.transform, "orb", PlainsVFX.PrimMesh(PrimitiveType.Sphere),
                    Vector3.zero, Vector3.one * 0.8f);
                view._orb = view._orbRenderer.transform;
            }
            // The height of 1.1 matches the base height the grounded bob in Update swings around.
            view._orb.localPosition = new Vector3(0f, 1.1f, 0f);
            float thick = 0.25f;
            // A rune ring is used when one can be spawned; otherwise a filled disc and a line ring
            // are drawn at the same reach.
            view._rune = AshRuneRing.Spawn(go.transform, view._reach, thick + 0.02f, out view._runeBands);
            if (view._rune != null)
                AshRuneRing.Set(view._runeBands, AshFx.WithAlpha(AshFx.Flame, 0.9f), 1f);
            else
            {
                view._fill = AshFx.Disc(go.transform, "fill", view._reach, thick);
                view._ring = AshFx.Ring(go.transform, "ring", view._reach, 0.16f,
                    AshFx.WithAlpha(AshFx.Flame, 0.9f), thick + 0.02f);
            }
            Destroy(go, SafeLife);
            return view;
        }

        /// <summary>
        /// The cached player is cleared so Update looks the holder up again. Clearing the vanish
        /// timer stops the core from timing out while carried, and the heat mark is created only
        /// once per carry.
        /// </summary>
        internal void Carry(int holderId)
        {
            _holder = holderId;
            _holderPlayer = null;
            _vanishAt = -1f;
            SetGround(false);
            if (_heat == null)
                _heat = AshCarryHeatMark.Create(transform, transform.position);
        }

        /// <summary>
        /// The vanish time is at least 1 s ahead, so a life of 0.3 still gives 1 s. The ground
        /// marker comes back and the heat mark is removed.
        /// </summary>
        internal void Drop(Vector3 deckPos, float life)
        {
            _holder = 0;
            _holderPlayer = null;
            transform.position = deckPos;
            _vanishAt = Time.time + Mathf.Max(1f, life);
            SetGround(true);
            ClearHeat();
        }

        /// <summary>
        /// The flight starts from the orb's current world position and ends 1.6 above the statue.
        /// _holder is zeroed and _flyStart set before SetGround, so the ground marker stays hidden.
        /// </summary>
        internal void Deliver(Vector3 statuePos)
        {
            _holder = 0;
            _holderPlayer = null;
            _flyFrom = _orb != null ? _orb.position : transform.position;
            _flyTo = statuePos + Vector3.up * 1.6f;
            _flyStart = Time.time;
            SetGround(false);
            ClearHeat();
        }

        private AshCarryHeatMark _heat;

        private void ClearHeat()
        {
            if (_heat != null) Destroy(_heat.gameObject);
            _heat = null;
        }

        private void Update()
        {
            float now = Time.time;
            if (_flyStart >= 0f)
            {
                // The flight takes 0.7 s along a straight line plus an arc that peaks 1.2 higher
                // at the halfway point; at the end the object is destroyed and the rest of Update
                // is skipped.
                float t = Mathf.Clamp01((now - _flyStart) / 0.7f);
                if (_orb != null) _orb.position = Vector3.Lerp(_flyFrom, _flyTo, t)
                                                   + Vector3.up * Mathf.Sin(t * Mathf.PI) * 1.2f;
                if (t >= 1f) { Destroy(gameObject); return; }
                return;
            }

            if (_holder != 0)
            {
                // While the holder has not been found, the lookup runs at most every 0.5 s.
                if (_holderPlayer == null && now >= _nextFind)
                {
                    _holderPlayer = AshP2Props.FindPlayer(_holder);
                    _nextFind = now + 0.5f;
                }
                // A carried orb rides CarryHeight above the player with a 0.15 bob.
                if (_holderPlayer != null && _orb != null)
                    _orb.position = _holderPlayer.transform.position
                                    + Vector3.up * (CarryHeight + 0.15f * Mathf.Sin(now * 5f));
                if (_holderPlayer != null && _heat != null)
                    _heat.Follow(_holderPlayer.transform.position);
            }
            else if (_orb != null)
                _orb.position = transform.position + Vector3.up * (1.1f + 0.15f * Mathf.Sin(now * 3f));

            // pulse swings between 0.7 and 1.0. In the last 4 s before vanishing, blink switches
            // between 1 and 0.25 with the sign of sin(14t), which is about 2.2 cycles per second.
            float pulse = 0.85f + 0.15f * Mathf.Sin(now * 6f);
            float blink = (_vanishAt > 0f && _vanishAt - now < 4f)
                ? (Mathf.Sin(now * 14f) > 0f ? 1f : 0.25f) : 1f;
            if (_orbRenderer != null)
            {
                _orbRenderer.transform.localScale = Vector3.one * (0.8f * pulse);
                AshFx.Tint(_orbRenderer, AshFx.WithAlpha(Color.Lerp(AshFx.Ember, AshFx.Flame, pulse), 0.95f * blink));
            }

            if (_fill != null && _fill.enabled) AshFx.Tint(_fill, AshFx.WithAlpha(AshFx.Ember, 0.22f * blink));
            if (_ring != null && _ring.enabled)
                _ring.startColor = _ring.endColor = AshFx.WithAlpha(AshFx.Flame, 0.9f * blink);
            if (_rune != null && _rune.activeSelf)
                AshRuneRing.Set(_runeBands, AshFx.WithAlpha(AshFx.Flame, 0.9f * blink), 1f);

            if (_vanishAt > 0f && now >= _vanishAt) Destroy(gameObject);
        }

        /// <summary>
        /// The marker shows when asked to, or when the core has no holder and no flight, so callers
        /// must set _holder and _flyStart before calling.
        /// </summary>
        private void SetGround(bool on)
        {
            bool visible = on || (_holder == 0 && _flyStart < 0f);
            if (_fill != null) _fill.enabled = visible;
            if (_ring != null) _ring.enabled = visible;
            if (_rune != null) _rune.SetActive(visible);
        }
        /// <summary>
        /// A value of -1 means no vanish timer is set and no flight is running.
        /// </summary>
        private float _vanishAt = -1f;
        private float _flyStart = -1f;
    }

    /// <summary>
    /// Counts the cores delivered. When a brazier spawns it drives the brazier; otherwise it uses a
    /// pillar and flame, plus a rune ring or a line ring that shows progress toward _coreMax.
    /// </summary>
    internal sealed class AshStatueView : MonoBehaviour
    {
        private const float SafeLife = 150f;

        private MeshRenderer _pillar;
        private MeshRenderer _flame;
        private LineRenderer _ring;
        private GameObject _rune;
        private Renderer[] _runeBands;
        private int _cores;
        private int _coreMax = 2;
        private float _flash;
        private AshBrazier _brazier;

        internal static AshStatueView Create(Vector3 islandPos, float radius, int coreMax)
        {
            var go = new GameObject("Rift_AshStatue");
            go.transform.position = islandPos;
            var view = go.AddComponent<AshStatueView>();
            view._brazier = AshBrazier.Spawn(go.transform, 0f);
            if (view._brazier == null)
            {
                view._pillar = AshFx.Shape(go.transform, "pillar", PlainsVFX.PrimMesh(PrimitiveType.Cylinder),
                    new Vector3(0f, 1.1f, 0f), new Vector3(0.9f, 1.1f, 0.9f));
                view._flame = AshFx.Shape(go.transform, "flame", PlainsVFX.PrimMesh(PrimitiveType.Sphere),
                    new Vector3(0f, 2.6f, 0f), new Vector3(0.9f, 1.2f, 0.9f));
                view._flame.enabled = false;
            }
            // coreMax is raised to at least 1, so the core fraction in Update never divides by
            // zero.
            view._coreMax = Mathf.Max(1, coreMax);
            view._rune = AshRuneRing.Spawn(go.transform, Mathf.Max(0.5f, radius), 0.25f, out view._runeBands);
            if (view._rune == null)
                view._ring = AshFx.Ring(go.transform, "ring", Mathf.Max(0.5f, radius), 0.18f,
                    AshFx.WithAlpha(AshFx.Green, 0.9f), 0.25f);
            Destroy(go, SafeLife);
            return view;
        }

        internal void AddCore()
        {
            _cores++;
            _flash = 1f;
            _brazier?.Ignite();
        }

        private void Update()
        {
            // The flash set by AddCore fades at 1.5 per second.
            _flash = Mathf.Max(0f, _flash - Time.deltaTime * 1.5f);

            // The brazier intensity is 0.7 plus 0.3 times the core fraction, so 1 core of 2 gives
            // 0.85.
            if (_brazier != null) _brazier.Apply(-1f, _cores > 0, 0.7f + 0.3f * Mathf.Clamp01((float)_cores / _coreMax), Time.time);
            else
            {
                // Each core adds 0.5 and the flash adds up to 0.5, so two cores saturate the
                // pillar colour.
                AshFx.Tint(_pillar, Color.Lerp(AshFx.Cold, AshFx.Ember, Mathf.Clamp01(_cores * 0.5f + _flash * 0.5f)));
                _flame.enabled = _cores > 0;
                if (_cores > 0)
                {
                    // The flame wobbles by ±15% around a size of 0.8 + 0.25 per core, so one core
                    // gives 1.05.
                    float s = (1f + 0.15f * Mathf.Sin(Time.time * 9f)) * (0.8f + 0.25f * _cores);
                    _flame.transform.localScale = new Vector3(0.9f * s, 1.2f * s, 0.9f * s);
                    AshFx.Tint(_flame, AshFx.WithAlpha(AshFx.Flame, 0.85f));
                }
            }
            float pulse = 0.6f + 0.3f * Mathf.Sin(Time.time * 3f);
            if (_rune != null)
            {
                // The ring fill follows the core fraction, and the colour moves from ocher toward
                // pale gold as cores and flash add up.
                float p = Mathf.Clamp01((float)_cores / _coreMax);
                var ocher = new Color(1.0f, 0.78f, 0.35f);
                Color progress = Color.Lerp(ocher, new Color(1.0f, 0.93f, 0.7f),
                    Mathf.Clamp01(_cores * 0.5f + _flash * 0.5f));
                AshRuneRing.Set(_runeBands, AshFx.WithAlpha(progress, pulse), p);
            }
            else _ring.startColor = _ring.endColor = AshFx.WithAlpha(AshFx.Green, pulse);
        }
    }

    /// <summary>
    /// Shows a warning fan that brightens until the warning ends, then flashes when Fire is called.
    /// </summary>
    internal sealed class AshBreathView : MonoBehaviour
    {
        private MeshRenderer _fan;
        private float _warnStart;
        private float _warnEnd;
        private float _flashAt = -10f;

        internal static AshBreathView Create(Vector3 markerPos, float angle, float halfAngleDeg,
            float length, float warnSeconds, float totalLife)
        {
            var go = new GameObject("Rift_AshBreath");
            go.transform.position = markerPos;
            var view = go.AddComponent<AshBreathView>();
            float half = halfAngleDeg * Mathf.Deg2Rad;
            // The fan spans angle ± the half angle in radians, built from 24 segments, and
            // AshView.Attach receives the same mesh along with totalLife.
            var mesh = AshFx.FanMesh(length, angle - half, angle + half, 24);
            view._fan = AshFx.Shape(go.transform, "fan", mesh, Vector3.zero, Vector3.one);
            view._warnStart = Time.time;
            // A warning of at least 0.1 s keeps the ramp division in Update away from zero.
            view._warnEnd = Time.time + Mathf.Max(0.1f, warnSeconds);
            AshView.Attach(go, totalLife, null, mesh);
            return view;
        }

        internal void Fire()
        {
            _flashAt = Time.time;
        }

        private void Update()
        {
            float t = Time.time;
            float span = _warnEnd - _warnStart;
            // During the warning, alpha ramps from 0.1 to 0.3 with a ±0.04 shimmer, so halfway
            // through it is about 0.2. After the warning it stays at 0.12.
            float baseA = t < _warnEnd ? 0.1f + 0.2f * Mathf.Clamp01((t - _warnStart) / span) + 0.04f * Mathf.Sin(t * 8f) : 0.12f;
            // The burst is 1 at Fire and fades to 0 over 0.45 s. The starting _flashAt of -10
            // keeps it at 0 until the first Fire.
            float burst = Mathf.Clamp01(1f - (t - _flashAt) / 0.45f);
            var color = Color.Lerp(AshFx.Ember, AshFx.Flame, burst);
            AshFx.Tint(_fan, AshFx.WithAlpha(color, Mathf.Clamp01(baseA + 0.5f * burst)));
        }
    }

    /// <summary>
    /// All instances share one static SE_Stats. Each holder object keeps reapplying it to the local
    /// player and removes it when destroyed.
    /// </summary>
    internal sealed class AshCarrySlow : MonoBehaviour
    {
        private const float SlowSeconds = 1f;
        private static SE_Stats _slow;
        private static float _ratio;
        private float _next;

        internal static AshCarrySlow Begin(float slowFraction)
        {
            // The slow fraction is clamped to 0–0.9 and negated into a speed modifier, so 0.3
            // gives -0.3.
            float ratio = -Mathf.Clamp(slowFraction, 0f, 0.9f);
            // The shared effect is reused unless the ratio changed; in that case the old one is
            // destroyed and a new one is built.
            if (_slow == null || !Mathf.Approximately(_ratio, ratio))
            {
                if (_slow != null) Destroy(_slow);
                _slow = ScriptableObject.CreateInstance<SE_Stats>();
                _slow.name = "Rift_AshCarrySlow";
                _slow.m_name = "Rift_AshCarrySlow";
                _slow.m_speedModifier = ratio;
                _slow.m_ttl = SlowSeconds;
                _ratio = ratio;
            }
            // Each Begin creates a new holder that lasts at most 70 s.
            var holder = new GameObject("Rift_AshCarrySlow");
            Destroy(holder, 70f);
            return holder.AddComponent<AshCarrySlow>();
        }

        private void Update()
        {
            if (Time.time < _next) return;
            // The effect lasts 1 s but is reapplied every 0.4 s, so the slow does not lapse while
            // the holder lives.
            _next = Time.time + SlowSeconds * 0.4f;
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || _slow == null) return;
            p.GetSEMan()?.AddStatusEffect(_slow, true);
        }

        private void OnDestroy()
        {
            var p = Player.m_localPlayer;
            // Removal is by the effect's name hash and only happens when both the local player and
            // the shared effect exist.
            if (p != null && _slow != null) p.GetSEMan()?.RemoveStatusEffect(_slow.NameHash(), true);
        }
    }
}
