/*
 * Drives an ash brazier prefab from two inputs: a fill ratio and whether it is lit. Spawn
 * instantiates the prefab through AshBundle, finds its renderers and particle children by path,
 * and adds a point light; any missing child stays null and is skipped later. Apply is meant to be
 * called repeatedly. It recolours the renderers through a shared property block and starts or
 * stops each particle group only when its wanted state changes. It also scales the flames and sets
 * the light intensity. Ignite is separate and replays the one-shot burst.
 */
using UnityEngine;

namespace Rift.VFX;

// 흑화염 화로 - 채움 비율(0~1)과 점화 여부에 따라 바닥 각인·테두리·숯·룬의 색,
// 연기/충전/불꽃 입자와 라이트를 맞춘다. 점화 때는 별도의 버스트 입자를 한 번 재생한다.
internal sealed class AshBrazier
{
    private const string PrefabName = "Rift_AshBrazier";
    static readonly int ColorId = Shader.PropertyToID("_Color");
    static readonly int FillId = Shader.PropertyToID("_Fill");
    static readonly int LitId = Shader.PropertyToID("_Lit");
    /// <summary>
    /// One block is shared by every brazier; Set reads each renderer's current block into it before
    /// writing, so properties other than the colour and the chosen float are carried over rather
    /// than reset.
    /// </summary>
    static readonly MaterialPropertyBlock Block = new();
    static readonly Color Gold = new(1f, 0.8f, 0.42f);          // 금색: 점화 상태
    static readonly Color White = new(1f, 0.95f, 0.8f);         // 화로 흰빛: 채우는 중 표시용
    static readonly Color EmberDim = new(1f, 0.5f, 0.2f);
    static readonly string[] FlameNames = { "Flame", "Core", "Glow", "Embers" };

    Renderer? _sigil;   // 바닥 각인 - 채움 비율 표시
    Renderer? _rim;     // 바닥 테두리 링
    Renderer? _coals;
    Renderer? _runes;
    ParticleSystem? _smolder;   // 꺼진 동안의 연기
    ParticleSystem? _charge;    // 채우는 중의 충전 입자
    ParticleSystem[]? _ignite;  // 점화 버스트
    ParticleSystem[]? _flame;
    Transform[]? _flameT;
    Light? _light;
    /// <summary>
    /// These flags record the last state requested for each effect, so Toggle and the flame branch
    /// in Apply call Play or Stop only on a change; all start false, so the first Apply that wants
    /// smoke plays it.
    /// </summary>
    bool _smolderOn;
    bool _chargeOn;
    bool _flameOn;

    internal static AshBrazier? Spawn(Transform parent, float floorRadius)
    {
        // Returns null, and no brazier, when the bundle yields no prefab of this name.
        GameObject? root = AshBundle.Spawn(PrefabName, Vector3.one);
        if (root == null) return null;
        Transform t = root.transform;
        t.SetParent(parent, false);
        t.localPosition = Vector3.zero;
        // 바닥 각인 크기는 floorRadius에 맞추고, 0 이하면 숨긴다
        Transform? floor = t.Find("Floor");
        if (floor != null)
        {
            if (floorRadius > 0f) { floor.localScale = Vector3.one * floorRadius; floor.localPosition = new Vector3(0f, 0.15f, 0f); }
            else floor.gameObject.SetActive(false);
        }
        var b = new AshBrazier
        {
            _sigil = Rend(t, "Floor/Sigil"),
            _rim = Rend(t, "Floor/Rim"),
            _coals = Rend(t, "Coals"),
            _runes = Rend(t, "Runes"),
            _smolder = Ps(t, "Smolder"),
            _charge = Ps(t, "Floor/Charge"),
        };
        Transform? ig = t.Find("Ignite");
        // An absent Ignite child leaves an empty array, so Ignite later loops over nothing; Ignite
        // relies on Spawn having set this field.
        b._ignite = ig != null ? ig.GetComponentsInChildren<ParticleSystem>(true) : System.Array.Empty<ParticleSystem>();
        b._flame = new ParticleSystem[FlameNames.Length];
        b._flameT = new Transform[FlameNames.Length];
        for (int i = 0; i < FlameNames.Length; i++) { b._flame[i] = Ps(t, FlameNames[i]); b._flameT[i] = t.Find(FlameNames[i]); }

        var go = new GameObject("Light");
        go.transform.SetParent(t, false);
        go.transform.localPosition = new Vector3(0f, 2.1f, 0f);
        b._light = go.AddComponent<Light>();
        b._light.type = LightType.Point;
        b._light.color = new Color(1f, 0.78f, 0.45f);
        b._light.range = 7f;
        b._light.shadows = LightShadows.None;
        // Starts off; Apply enables it only once the computed intensity exceeds 0.01.
        b._light.enabled = false;
        return b;
    }

    private static Renderer? Rend(Transform t, string path) { Transform? x = t.Find(path); return x != null ? x.GetComponent<Renderer>() : null; }
    private static ParticleSystem? Ps(Transform t, string path) { Transform? x = t.Find(path); return x != null ? x.GetComponent<ParticleSystem>() : null; }

    internal void Ignite()
    {
        // Stopping with clear before Play restarts the burst from its beginning even while an
        // earlier burst is still running.
        foreach (ParticleSystem ps in _ignite!)
        {
            if (ps == null) continue;
            ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            ps.Play(false);
        }
    }

    // ratio < 0이면 채우는 중이 아닌 꺼진 상태로 본다
    internal void Apply(float ratio, bool lit, float flameScale, float time)
    {
        // Three states: lit, charging (not lit and ratio at least 0), and idle (not lit, negative
        // ratio). Example: charging at ratio 0.5 gives fill 0.5, coal _Lit 0.15 + 0.35 × 0.5 =
        // 0.325, rune glow 0.35 + 0.65 × 0.5 = 0.675 and light 0.5 × 0.5 = 0.25; ratios above 1
        // clamp to a full fill.
        bool charging = !lit && ratio >= 0f;
        float fill = Mathf.Clamp01(ratio);
        Set(_sigil, lit ? WithA(Gold, 0.4f) : WithA(White, 1f), FillId, lit ? 1f : charging ? fill : 0f);
        Set(_rim, lit ? WithA(Gold, 0.45f) : charging ? WithA(White, 0.95f) : WithA(EmberDim, 0.7f), -1, 0f);
        Set(_coals, Color.white, LitId, lit ? 1f : charging ? 0.15f + 0.35f * fill : 0.05f);
        float glow = lit ? 1f : charging ? 0.35f + 0.65f * fill : 0.12f;
        Set(_runes, new Color(Gold.r * glow, Gold.g * glow, Gold.b * glow, 1f), -1, 0f);
        // Smoke depends only on not being lit, so it keeps running while charging as well.
        Toggle(_smolder, !lit, ref _smolderOn);
        Toggle(_charge, charging, ref _chargeOn);
        if (lit != _flameOn)
        {
            _flameOn = lit;
            foreach (ParticleSystem ps in _flame!)
                if (ps != null)
                {
                    if (lit) ps.Play(true); else ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
        }
        // Flame scale is applied on every call, whether or not the flames are playing.
        foreach (Transform ft in _flameT!) if (ft != null) ft.localScale = Vector3.one * flameScale;
        if (_light == null) return;
        // Two sines give a factor between 0.87 and 1.13; it only changes the lit intensity.
        float flicker = 1f + 0.08f * Mathf.Sin(time * 13f) + 0.05f * Mathf.Sin(time * 29f);
        float intensity = lit ? 1.3f * flameScale * flicker : charging ? 0.5f * fill : 0f;
        _light.enabled = intensity > 0.01f;
        _light.intensity = intensity;
    }

    private static Color WithA(Color c, float a)
    {
        c.a = a;
        return c;
    }

    private static void Toggle(ParticleSystem? ps, bool on, ref bool state)
    {
        if (ps == null || on == state) return;
        state = on;
        if (on) ps.Play(true); else ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    // floatId가 -1이면 색만 바꾼다
    private static void Set(Renderer? r, Color color, int floatId, float value)
    {
        if (r == null) return;
        r.GetPropertyBlock(Block);
        Block.SetColor(ColorId, color);
        if (floatId != -1) Block.SetFloat(floatId, value);
        r.SetPropertyBlock(Block);
    }
}

// 애쉬랜드 에셋 번들 - 프리팹 조회와 생성
internal static class AshBundle
{
    static readonly RiftVfxBundle Loader = new("riftashlands", "애쉬랜드", "절차적 VFX로 폴백");
    internal static void Preload() => Loader.Preload();

    internal static GameObject? Get(string prefabName) => Loader.Get(prefabName);

    internal static GameObject? Spawn(string prefabName, Vector3 scale)
    {
        GameObject? proto = Loader.Get(prefabName);
        if (proto == null) return null;
        // Each call makes a fresh instance named after the prefab; colliders are removed from all
        // children, inactive ones included.
        GameObject go = Object.Instantiate(proto);
        go.name = prefabName;
        go.transform.localScale = scale;
        // 시각 효과용이므로 콜라이더는 제거
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
        return go;
    }
}
