/*
 * Builds and drives a round lift platform for an ascent piece: a rendered body and top plate with
 * a rune ring, a kinematic slab collider the player can stand on, and a ring of fence colliders
 * that is active only while the lift is rising. Attach creates it and fills the fields that Build,
 * Update and FixedUpdate read. Everything stays hidden until the appear time. After that, the top
 * height comes from the driver, minus a drop that eases out over the appear duration, plus the
 * host's offset. Update places the visuals, while FixedUpdate moves the colliders and holds the
 * local player on the top face during the rise.
 */
using Rift.Boss.Skills;
using Rift.Session;
using UnityEngine;

namespace Rift.VFX;

/// <summary>
/// The lift's visual slab, its top-face collider and the fence that rises with it.
/// </summary>
internal sealed class AshLiftView : MonoBehaviour
{
    /// <summary>
    /// Full height of the slab collider. The collider's Y scale is half of this value because
    /// Unity's cylinder primitive mesh is two units tall.
    /// </summary>
    private const float SlabThickness = 1f;
    private const float PlateThickness = 0.25f;
    /// <summary>
    /// BodyBottom is the local Y where the body starts, and the body stretches from here up to the
    /// top face. The settle band accepts feet from 0.6 below to 0.8 above the top face.
    /// </summary>
    private const float BodyBottom = -1f;   private const float SettleBelow = 0.6f;
    private const float SettleAbove = 0.8f;
    private const float SettleMargin = 0.3f;
    private const float SettleLift = 0.02f;
    private const float FenceGap = 0.2f;
    /// <summary>
    /// The fence reaches from 0.5 below to 1.8 above the top face, 2.3 units tall in all.
    /// </summary>
    private const float FenceBelow = 0.5f;   private const float FenceAbove = 1.8f;
    private const float FenceDepth = 0.3f;
    private const int FenceBoxes = 24;
    private static Material _bodyMat;
    private static Material _plateMat;

    /// <summary>
    /// A negative delay counts as zero, and the appear duration is kept at 0.1 s or more, so
    /// AppearDrop never divides by zero.
    /// </summary>
    internal static AshLiftView Attach(MistAscentPieceView host, AscentDriver driver,
                                       float radius, float restTop, float delay,
                                       float appearSeconds)
    {
        AshLiftView v = host.gameObject.AddComponent<AshLiftView>();
        v._host = host;
        v._driver = driver;
        v._radius = radius;
        v._rest = restTop;
        v._appearAt = Time.time + Mathf.Max(0f, delay);
        v._appearSeconds = Mathf.Max(0.1f, appearSeconds);
        v.Build();
        return v;
    }

    private MistAscentPieceView _host;
    private AscentDriver _driver;
    private float _radius;
    private float _rest;
    private float _appearAt;
    private float _appearSeconds;
    private Transform _root;
    private Transform _body;
    private Transform _plate;
    private Transform _colliderTf;
    private Transform _fenceTf;
    private LineRenderer _rune;
    private Rigidbody _slab;
    private Rigidbody _fence;
    private bool _shown;
    private bool _featherDone;
    private bool _fenceOn;

    private float CurrentTop() => _driver.LiftTop(_rest);

    /// <summary>
    /// This is how far the top sinks below its driven height while appearing. It is rest + 0.05 at
    /// the appear time and eases to zero after _appearSeconds, because SmoothStep clamps its input.
    /// Example: rest 3 and appear 2 s, one second in: SmoothStep gives 0.5, so the drop is 0.5 ×
    /// 3.05 = 1.525.
    /// </summary>
    private float AppearDrop() =>
        (1f - Mathf.SmoothStep(0f, 1f, (Time.time - _appearAt) / _appearSeconds)) * (_rest + 0.05f);

    private void Build()
    {
        _root = new GameObject("LiftVisual").transform;
        _root.SetParent(transform, false);

        // When the bundle material is found, both cylinders use it; otherwise each gets its own
        // cached fallback colour.
        Material mat = AshMazeView.BundleMaterial("Rift_AshLift");
        _body = NewCylinder("Body", mat ?? BodyMat());
        _plate = NewCylinder("Plate", mat ?? PlateMat());
        _rune = AshFx.Ring(_root, "Rune", _radius * 0.8f, 0.12f, AshFx.Flame, 0f);

        // Slab collider: a kinematic rigidbody.
        GameObject slabGo = new GameObject("LiftCollider");
        slabGo.transform.SetParent(transform, false);
        slabGo.layer = LayerMask.NameToLayer("static_solid");
        // The diameter is 2 × radius, and a Y scale of 0.5 on the two-unit mesh gives the one-unit
        // SlabThickness.
        slabGo.transform.localScale = new Vector3(_radius * 2f, SlabThickness * 0.5f, _radius * 2f);
        slabGo.AddComponent<MeshCollider>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Cylinder);
        _slab = slabGo.AddComponent<Rigidbody>();
        _slab.isKinematic = true;
        // The slab is kinematic so it is moved only through MovePosition in FixedUpdate, and
        // interpolation smooths its rendered pose between physics steps.
        _slab.interpolation = RigidbodyInterpolation.Interpolate;
        _colliderTf = slabGo.transform;

        GameObject fenceGo = new GameObject("LiftFence");
        fenceGo.transform.SetParent(transform, false);
        fenceGo.layer = LayerMask.NameToLayer("static_solid");
        float fenceR = _radius + FenceGap;
        // Each box covers its 1/24 share of the fence circumference plus 0.1, so neighbours
        // overlap and leave no gaps. Example: radius 4 gives fenceR 4.2 and a width of 2π × 4.2 /
        // 24 + 0.1 ≈ 1.20.
        float boxWidth = Mathf.PI * 2f * fenceR / FenceBoxes + 0.1f;
        float height = FenceAbove + FenceBelow;
        for (int i = 0; i < FenceBoxes; i++)
        {
            float angle = Mathf.PI * 2f * i / FenceBoxes;
            GameObject box = new GameObject("F" + i);
            box.layer = fenceGo.layer;
            box.transform.SetParent(fenceGo.transform, false);
            // Centring at (1.8 − 0.5) / 2 = 0.65 makes each box cover −0.5 to 1.8 relative to the
            // fence origin.
            box.transform.localPosition = new Vector3(
                fenceR * Mathf.Cos(angle),
                (FenceAbove - FenceBelow) * 0.5f,
                fenceR * Mathf.Sin(angle));
            // Rotating by −angle turns the box's local X, the 0.3 depth, outward along the radius,
            // and its local Z, the width, along the tangent.
            box.transform.localRotation = Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f);
            box.AddComponent<BoxCollider>().size = new Vector3(FenceDepth, height, boxWidth);
        }
        _fence = fenceGo.AddComponent<Rigidbody>();
        _fence.isKinematic = true;
        _fenceTf = fenceGo.transform;
        // All three start inactive. Update reveals the visuals and slab at the appear time, and
        // FixedUpdate switches the fence on and off.
        fenceGo.SetActive(false);
        _root.gameObject.SetActive(false);
        _colliderTf.gameObject.SetActive(false);
    }

    private Transform NewCylinder(string name, Material mat)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(_root, false);
        go.AddComponent<MeshFilter>().sharedMesh = PlainsVFX.PrimMesh(PrimitiveType.Cylinder);
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return go.transform;
    }

    private static Material BodyMat()
    {
        // Creates one fallback material on first use and shares it across every lift view. Unity's
        // object-to-bool test also recreates it if it has been destroyed.
        return _bodyMat ? _bodyMat
            : _bodyMat = MistVFX.NewMat(new Color(0.2f, 0.17f, 0.16f, 1f), null);
    }

    private static Material PlateMat()
    {
        return _plateMat ? _plateMat
            : _plateMat = MistVFX.NewMat(new Color(0.32f, 0.25f, 0.2f, 1f), null);
    }

    private void Update()
    {
        // Before the appear time, neither Update nor FixedUpdate moves anything.
        if (!_shown)
        {
            if (Time.time < _appearAt) return;
            _shown = true;
            _root.gameObject.SetActive(true);
            _colliderTf.gameObject.SetActive(true);
        }
        // Top-face height in local space, using the same formula as FixedUpdate.
        float rest = CurrentTop() - AppearDrop() + _host.Offset;
        float height = rest - BodyBottom;
        // The body is centred between BodyBottom and the top, with a Y scale of half its height to
        // suit the two-unit mesh. Example: rest 3 gives height 4, centre 1 and scale 2. Its 1.94 ×
        // radius diameter keeps it just inside the 2 × radius plate.
        _body.localPosition = new Vector3(0f, BodyBottom + height * 0.5f, 0f);
        _body.localScale = new Vector3(_radius * 1.94f, height * 0.5f, _radius * 1.94f);
        _plate.localPosition = new Vector3(0f, rest - PlateThickness * 0.5f, 0f);
        _plate.localScale = new Vector3(_radius * 2f, PlateThickness * 0.5f, _radius * 2f);
        _rune.transform.localPosition = new Vector3(0f, rest + 0.03f, 0f);
    }

    private void FixedUpdate()
    {
        if (!_shown) return;
        float rest = CurrentTop() - AppearDrop() + _host.Offset;
        Vector3 p = transform.position;
        // The slab centre sits half a thickness below the top, so its upper face lines up with the
        // plate.
        _slab.MovePosition(new Vector3(p.x, p.y + rest - SlabThickness * 0.5f, p.z));

        long now = PlainsSkillCommon.NowMs();
        // The fence is on only while the driver reports the lift on and the rise window from its
        // start time and duration is still open. The sound plays only when the fence changes from
        // off to on.
        bool fenceOn = _driver.LiftOn && AshLiftMath.Rising(true, _driver.LiftStartMs, _driver.LiftSeconds, now);
        if (fenceOn != _fenceOn)
        {
            _fenceOn = fenceOn;
            _fenceTf.gameObject.SetActive(fenceOn);
            if (fenceOn) PlayStartSound(p);
        }
        if (_fenceOn) _fence.MovePosition(new Vector3(p.x, p.y + rest, p.z));

        // The catch outlives the rise by a guard margin.
        if (_driver.LiftOn && now <= _driver.LiftStartMs + (long)((_driver.LiftSeconds + 0.5f) * 1000f))
            Settle(p, p.y + rest);
    }

    private void PlayStartSound(Vector3 pos)
    {
        if (MistAscentVFX.NearLocal(pos, 60f))
            Rift.Audio.SwampPhase3Audio.Play("swamp_p3_step_rise", pos, 0.2f, 0.5f);
    }

    private void Settle(Vector3 basePos, float topWorld)
    {
        // Acts only on the local player, and only while that player is alive. The player counts as
        // over the face when LiftHit accepts the horizontal offset with a 0.3 margin and the feet
        // lie between 0.6 below and 0.8 above the top.
        Player p = Player.m_localPlayer;
        if (p == null || p.IsDead()) return;
        Vector3 f = p.transform.position;
        float ex = f.x - basePos.x;
        float ez = f.z - basePos.z;
        bool overFace = AshLiftMath.LiftHit(ex, ez, _radius, SettleMargin)
            && f.y >= topWorld - SettleBelow && f.y <= topWorld + SettleAbove;
        if (!overFace) return;
        // Feather fall is granted once per view, for the rise duration plus one second.
        if (!_featherDone)
        {
            _featherDone = true;
            ArenaFallProtection.FeatherFor(p, _driver.LiftSeconds + 1f);
        }
        // Feet already 0.02 or more above the top are left alone. Lower feet are lifted to that
        // height, and any downward velocity is cleared so the player stops sinking. Example: with
        // the top at 10, feet at 9.7 are inside the band and move to 10.02.
        if (f.y >= topWorld + SettleLift) return;
        Vector3 seat = new Vector3(f.x, topWorld + SettleLift, f.z);
        p.transform.position = seat;
        Rigidbody rb = p.GetComponent<Rigidbody>();
        if (rb == null) return;
        rb.position = seat;
        Vector3 vel = rb.linearVelocity;
        if (vel.y < 0f) { vel.y = 0f; rb.linearVelocity = vel; }
    }
}
