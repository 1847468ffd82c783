/*
 * Builds and animates one client-side lava field from a LavaFieldLayout grid of Dim×Dim cells with
 * Valid and Lava flags, a cell size, a half extent and a seed. Init stages the field asset, picks
 * either its textured material or procedural vertex colours, creates the fill and edge renderers
 * and the prop holders, then hands off to Rebuild. Rebuild regenerates the fill and seam meshes,
 * the mask texture when the material takes one, and the seeded vents and rocks through Populate.
 * Update tints both renderers each frame through one shared MaterialPropertyBlock: a speeding
 * warning pulse until Activate, a steady pulse after it, then fading alpha and shrinking rocks
 * once BeginFade runs, ending in self-destruction. Rebuild and Update rely on the renderers and
 * holders that Init creates.
 */
using System.Collections.Generic;
using Rift.Boss.Skills;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>The client's own view of one lava field instance: a glowing fill the
    /// exact shape of the seeded layout, hot edge seams, vent flames on interior lava and
    /// scorched rocks along the bank. Built locally from the shared LavaFieldLayout,
    /// textured with the asset's lava material when it is present, and destroyed once
    /// its fade runs out.</summary>
    internal sealed class PlainsLavaView : MonoBehaviour
    {
        /// <summary>
        /// Height of the fill quads, which also serves as the minimum fade length in BeginFade and
        /// as the blue channel of the warning fill colour.
        /// </summary>
        private const float FillLift = 0.05f;
        private const float EdgeLift = 0.07f;
        /// <summary>
        /// Seam strip width as a fraction of a cell; it also sets the spread of the grey fill shade
        /// in Rebuild.
        /// </summary>
        private const float EdgeFraction = 0.18f;
        /// <summary>
        /// Compared squared, so rocks closer than 3 units (squared distance 9) are rejected.
        /// </summary>
        private const float RockMinSpacing = 3f;
        /// <summary>
        /// One vent per six interior lava cells, capped at 25: 100 lava cells give 100/6 = 16
        /// vents, and 200 cells give 33, which the cap cuts to 25.
        /// </summary>
        private const int VentCap = 25;
        private const int RockCap = 30;
        private const int VentEvery = 6;

        private float _born;
        private float _warn;
        /// <summary>
        /// A value of -1 means not yet active; Activate and BeginFade set it, and Update picks the
        /// warning or active look by its sign.
        /// </summary>
        private float _activeAt = -1f;
        /// <summary>
        /// A value of -1 means no fade is running; BeginFade sets both this and _fadeLen.
        /// </summary>
        private float _fadeStart = -1f;
        private float _fadeLen = 1f;
        internal Vector3 Center;
        private Mesh _fillMesh, _edgeMesh;
        private Texture2D _mask;
        private MeshRenderer _fill, _edge;
        /// <summary>
        /// _masked means the asset material has a _MaskTex slot, so the mask decides what burns and
        /// the seam mesh is hidden; _procColors means there is no asset material and vertex colours
        /// plus the Update tint carry the look.
        /// </summary>
        private bool _masked, _procColors;
        private GameObject _template;
        private GameObject _ventHolder, _rockHolder;
        /// <summary>
        /// These two lists are kept in step: entry i of _rockScales is the spawn scale of entry i
        /// of _rocks, which Update multiplies by the fade life.
        /// </summary>
        private readonly List<Transform> _rocks = new List<Transform>();
        private readonly List<Vector3> _rockScales = new List<Vector3>();
        /// <summary>
        /// One block serves both renderers, so the mask texture and rect set in BuildMask travel
        /// with every SetPropertyBlock call in Update.
        /// </summary>
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        internal void Init(LavaFieldLayout layout, float warn)
        {
            _born = Time.time;
            _warn = warn;
            Center = layout.Origin;
            Material textured = null; // the surface material from the Rift_LavaField asset
            GameObject field = PlainsBundle.Get("Rift_LavaField");
            if (field != null)
            {
                // A disabled staging parent keeps Awake from running on the intact template.
                GameObject holder = new GameObject("Rift_LavaTemplate");
                holder.SetActive(false);
                holder.transform.SetParent(transform, false);
                // Because the parent is inactive, this clone stays inactive in the hierarchy and
                // only acts as the source that Populate copies vents and rocks from.
                _template = Instantiate(field, holder.transform);
                Transform surface = _template.transform.Find("Surface");
                MeshRenderer mr = surface != null ? surface.GetComponent<MeshRenderer>() : null;
                if (mr != null) textured = mr.sharedMaterial;
            }
            _procColors = textured == null; // procedural colours only when nothing to tint by
            _masked = textured != null && textured.HasProperty("_MaskTex");
            // Without the asset, the fill falls back to the plain line material, and the vertex
            // colours and Update tint do the work.
            _fill = AddMesh("fill", textured != null ? textured : PlainsVFX.LineMat());
            _edge = AddMesh("edge", PlainsVFX.LineMat());
            _ventHolder = new GameObject("vents");
            // Activate turns the holder on later; BeginFade only stops particles when the holder
            // is already active.
            _ventHolder.SetActive(false); // children stay inert until the field is active
            _ventHolder.transform.SetParent(transform, false);
            _rockHolder = new GameObject("rocks");
            _rockHolder.transform.SetParent(transform, false);
            Rebuild(layout);
        }

        private MeshRenderer AddMesh(string name, Material mat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>();
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        internal void Rebuild(LavaFieldLayout l)
        {
            // Rebuild can run again on the same view, so the previous meshes are freed first.
            if (_fillMesh != null) Destroy(_fillMesh);
            if (_edgeMesh != null) Destroy(_edgeMesh);
            List<Vector3> fv = new List<Vector3>(); List<Color32> fc = new List<Color32>(); List<int> ff = new List<int>();
            List<Vector3> ev = new List<Vector3>(); List<Color32> ec = new List<Color32>(); List<int> ef = new List<int>();
            // A half-cell inset makes each quad span exactly its own cell, so neighbouring quads
            // meet edge to edge.
            float inset = l.Cell * 0.5f;
            float thick = l.Cell * EdgeFraction;
            Color32 seam = new Color32(255, 215, 90, 255);
            for (int iz = 0; iz < l.Dim; iz++)
                for (int ix = 0; ix < l.Dim; ix++)
                {
                    int i = iz * l.Dim + ix;
                    if (!l.Valid[i]) continue;
                    bool lava = l.Lava[i];
                    // Non-lava cells are normally skipped. In masked mode, any cell touching lava,
                    // diagonals included, also gets a fill quad, and the mask texture rather than
                    // the geometry marks which parts burn.
                    if (!lava && (!_masked || !TouchesLava(l, ix, iz, true))) continue;
                    // Cell centre in local space: with Dim 10, Cell 2 and Half 10, ix 0 gives -10
                    // + 0.5 × 2 = -9.
                    float cx = -l.Half + (ix + 0.5f) * l.Cell;
                    float cz = -l.Half + (iz + 0.5f) * l.Cell;
                    // Maps the 0..1 hash to 0.72..1, so neighbouring cells vary in shade by seed
                    // but never go dark.
                    float hash = 0.72f + 0.28f * Hash(ix, iz, l.Seed);
                    // The grey tint for textured fills runs from 255 × (0.82 + 0.18 × 0.72) ≈ 242
                    // up to 255.
                    byte grey = (byte)(255f * (0.82f + EdgeFraction * hash));
                    // For procedural colours, hash 0.72 gives (255, 183, 108) and hash 1 gives
                    // (255, 255, 150).
                    Color32 fill = _procColors ? new Color32(255, (byte)(255f * hash), (byte)(150f * hash), 255) : new Color32(grey, grey, grey, 255);
                    AddQuad(fv, fc, ff, cx - inset, cz - inset, cx + inset, cz + inset, FillLift, fill);
                    // Seams go only on lava cells in unmasked mode, one strip per side that faces
                    // a valid non-lava neighbour. Sides facing the grid border or invalid cells
                    // get no strip.
                    if (lava && !_masked)
                    {
                        // With Cell 2, thick is 0.36, so the east strip runs from cx + 0.64 to cx
                        // + 1 across the cell's full depth.
                        if (Safe(l, ix + 1, iz)) AddQuad(ev, ec, ef, cx + inset - thick, cz - inset, cx + inset, cz + inset, EdgeLift, seam);
                        if (Safe(l, ix - 1, iz)) AddQuad(ev, ec, ef, cx - inset, cz - inset, cx - inset + thick, cz + inset, EdgeLift, seam);
                        if (Safe(l, ix, iz + 1)) AddQuad(ev, ec, ef, cx - inset, cz + inset - thick, cx + inset, cz + inset, EdgeLift, seam);
                        if (Safe(l, ix, iz - 1)) AddQuad(ev, ec, ef, cx - inset, cz - inset, cx + inset, cz - inset + thick, EdgeLift, seam);
                    }
                }
            _fillMesh = Build("Rift_ShareLavaFill", fv, fc, ff);
            _edgeMesh = Build("Rift_ShareLavaEdge", ev, ec, ef);
            _fill.GetComponent<MeshFilter>().sharedMesh = _fillMesh;
            _edge.GetComponent<MeshFilter>().sharedMesh = _edgeMesh;
            // Update checks this flag before pushing the seam colour, so a hidden edge renderer is
            // never tinted.
            _edge.enabled = !_masked;
            if (_masked) BuildMask(l);
            Populate(l);
            // The audio side receives the layout again on every rebuild.
            Audio.YagluthAudio.SetLavaLayout(l);
        }

        /// The textured pass uses the asset's own material; a mask texture of the shared
        /// field layout is what marks the burning cells.
        private void BuildMask(LavaFieldLayout l)
        {
            // Frees the mask from any earlier Rebuild.
            if (_mask != null) Destroy(_mask);
            // One linear, unmipped pixel per cell. Pixel i uses the same iz × Dim + ix index as
            // the layout, so texture row iz is grid row iz.
            _mask = new Texture2D(l.Dim, l.Dim, TextureFormat.RGBA32, false, true) { name = "Rift_LavaMask" };
            _mask.wrapMode = TextureWrapMode.Clamp;
            _mask.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[l.Dim * l.Dim];
            for (int i = 0; i < px.Length; i++)
            {
                byte b = (l.Valid[i] && l.Lava[i]) ? (byte)255 : (byte)0;
                px[i] = new Color32(b, b, b, 255);
            }
            _mask.SetPixels32(px);
            _mask.Apply(false, false);
            _block.SetTexture("_MaskTex", _mask);
            // Packs world-space minimum x, minimum z and side length: Origin (100, 0, 50) with
            // Half 10, Dim 10 and Cell 2 gives (90, 40, 20, 1).
            _block.SetVector("_MaskRect", new Vector4(l.Origin.x - l.Half, l.Origin.z - l.Half, l.Dim * l.Cell, 1f));
        }

        private void ClearProps()
        {
            // Destroy takes effect at the end of the frame, so old props linger for that frame
            // beside the ones Populate is about to add.
            for (int i = _ventHolder.transform.childCount - 1; i >= 0; i--) Destroy(_ventHolder.transform.GetChild(i).gameObject);
            for (int i = _rockHolder.transform.childCount - 1; i >= 0; i--) Destroy(_rockHolder.transform.GetChild(i).gameObject);
            _rocks.Clear();
            _rockScales.Clear();
        }

        private void Populate(LavaFieldLayout l)
        {
            ClearProps();
            // Without the asset there are no vents or rocks, and the lists were already cleared
            // above.
            if (_template == null) return;
            Transform vent = _template.transform.Find("Vent");
            List<Transform> rocks = new List<Transform>();
            // Up to three rock variants, Rock_0 to Rock_2; any that are missing are skipped.
            for (int i = 0; i < 3; i++)
            {
                Transform r = _template.transform.Find("Rock_" + i);
                if (r != null) rocks.Add(r);
            }
            System.Random rng = new System.Random(l.Seed); // same seed, same props on every client
            List<int> interior = new List<int>();
            List<int> bank = new List<int>();
            // Lava cells become vent candidates, and valid non-lava cells that touch lava
            // orthogonally become bank candidates for rocks.
            for (int iz = 0; iz < l.Dim; iz++)
                for (int ix = 0; ix < l.Dim; ix++)
                {
                    int i = iz * l.Dim + ix;
                    if (!l.Valid[i]) continue;
                    if (l.Lava[i]) interior.Add(i);
                    else if (TouchesLava(l, ix, iz, false)) bank.Add(i);
                }
            // The vent shuffle draws from rng before the bank shuffle and the per-rock draws.
            // Changing the order or count of draws moves every prop, and all clients must make the
            // same draws.
            if (vent != null)
            {
                Shuffle(interior, rng);
                int n = Mathf.Min(VentCap, interior.Count / VentEvery);
                for (int k = 0; k < n; k++)
                {
                    int idx = interior[k];
                    GameObject v = Instantiate(vent.gameObject, _ventHolder.transform);
                    // idx % Dim recovers ix and idx / Dim recovers iz from the flat index.
                    v.transform.localPosition = CellLocal(l, idx % l.Dim, idx / l.Dim);
                    v.transform.localRotation = Quaternion.identity;
                }
            }
            if (rocks.Count == 0) return;
            Shuffle(bank, rng);
            List<Vector3> placed = new List<Vector3>();
            foreach (int idx in bank)
            {
                if (_rocks.Count >= RockCap) break;
                int ix = idx % l.Dim, iz = idx / l.Dim;
                Vector3 out0 = LavaDir(l, ix, iz);
                // Each rock sits 0.4 of a cell toward the lava with up to ±0.15 of a cell of
                // jitter per axis; with Cell 2 that is 0.8 toward the lava and ±0.3 jitter.
                Vector3 at = CellLocal(l, ix, iz) + out0 * (l.Cell * 0.4f)
                           + new Vector3(((float)rng.NextDouble() - 0.5f) * l.Cell * 0.3f, 0f, ((float)rng.NextDouble() - 0.5f) * l.Cell * 0.3f);
                bool tooClose = false;
                // A rejected candidate has still used two rng draws, which keeps every client's
                // sequence aligned.
                foreach (Vector3 p in placed) if ((p - at).sqrMagnitude < RockMinSpacing * RockMinSpacing) { tooClose = true; break; }
                if (tooClose) continue;
                placed.Add(at);
                Transform src = rocks[rng.Next(rocks.Count)];
                GameObject r = Instantiate(src.gameObject, _rockHolder.transform);
                // The source scale is varied by a factor between 0.85 and 1.15.
                Vector3 scale = src.localScale * (0.85f + 0.3f * (float)rng.NextDouble());
                r.transform.localPosition = at;
                // A random yaw is applied on top of the variant's own authored rotation.
                r.transform.localRotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f) * src.localRotation;
                r.transform.localScale = scale;
                _rocks.Add(r.transform);
                _rockScales.Add(scale);
            }
        }

        private static Vector3 CellLocal(LavaFieldLayout l, int ix, int iz) =>
            new Vector3(-l.Half + (ix + 0.5f) * l.Cell, 0f, -l.Half + (iz + 0.5f) * l.Cell);

        private static void Shuffle(List<int> list, System.Random rng)
        {
            // Fisher–Yates shuffle: each position swaps with a random index at or below it, driven
            // only by the seeded rng.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                int t = list[i]; list[i] = list[j]; list[j] = t;
            }
        }

        /// <summary>
        /// Bounds-checked, so off-grid neighbours count as not lava.
        /// </summary>
        private static bool IsLava(LavaFieldLayout l, int ix, int iz) =>
            ix >= 0 && ix < l.Dim && iz >= 0 && iz < l.Dim && l.Valid[iz * l.Dim + ix] && l.Lava[iz * l.Dim + ix];

        private static bool TouchesLava(LavaFieldLayout l, int ix, int iz, bool diagonal)
        {
            // Orthogonal neighbours are always checked; the four diagonals only when diagonal is
            // true.
            if (IsLava(l, ix + 1, iz) || IsLava(l, ix - 1, iz) || IsLava(l, ix, iz + 1) || IsLava(l, ix, iz - 1)) return true;
            return diagonal && (IsLava(l, ix + 1, iz + 1) || IsLava(l, ix - 1, iz + 1) || IsLava(l, ix + 1, iz - 1) || IsLava(l, ix - 1, iz - 1));
        }

        /// A scorched rock is pushed toward the neighbouring lava.
        private static Vector3 LavaDir(LavaFieldLayout l, int ix, int iz)
        {
            // Sums the directions toward orthogonal lava neighbours. Opposite neighbours cancel,
            // so lava both east and west yields zero and the rock stays at its cell centre plus
            // jitter.
            Vector3 d = Vector3.zero;
            if (IsLava(l, ix + 1, iz)) d += Vector3.right;
            if (IsLava(l, ix - 1, iz)) d += Vector3.left;
            if (IsLava(l, ix, iz + 1)) d += Vector3.forward;
            if (IsLava(l, ix, iz - 1)) d += Vector3.back;
            return d.sqrMagnitude > 0 ? d.normalized : d;
        }

        /// <summary>
        /// A neighbour that is in bounds, valid and not lava; Rebuild draws a seam on each lava
        /// side that faces one.
        /// </summary>
        private static bool Safe(LavaFieldLayout l, int ix, int iz) =>
            ix >= 0 && ix < l.Dim && iz >= 0 && iz < l.Dim && l.Valid[iz * l.Dim + ix] && !l.Lava[iz * l.Dim + ix];

        private static float Hash(int x, int z, int seed)
        {
            // Products wrap silently in C#'s default unchecked arithmetic, so the result depends
            // only on the integers.
            uint h = (uint)(x * 73856093 ^ z * 19349663 ^ seed * 83492791);
            h ^= h >> 13; h *= 0x5BD1E995u; h ^= h >> 15; // integer mix, identical on every client
            // The low ten bits divided by 1023 give a value from 0 to 1 in 1024 steps.
            return (h & 1023) / 1023f;
        }

        private static void AddQuad(List<Vector3> v, List<Color32> c, List<int> t, float x0, float z0, float x1, float z1, float y, Color32 color)
        {
            // b is the index of the first new vertex. Both triangles wind clockwise seen from
            // above, which Unity treats as front faces, so the quad faces up.
            int b = v.Count;
            v.Add(new Vector3(x0, y, z0));
            v.Add(new Vector3(x1, y, z0));
            v.Add(new Vector3(x1, y, z1));
            v.Add(new Vector3(x0, y, z1));
            c.Add(color); c.Add(color); c.Add(color); c.Add(color);
            t.Add(b); t.Add(b + 2); t.Add(b + 1);
            t.Add(b); t.Add(b + 3); t.Add(b + 2);
        }

        private static Mesh Build(string name, List<Vector3> v, List<Color32> c, List<int> t)
        {
            // 32-bit indices let fields beyond 65,535 vertices (16,384 quads) build.
            Mesh m = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            m.SetVertices(v);
            m.SetColors(c);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            return m;
        }

        /// The field goes to full heat: the lava loop starts and the vents light.
        internal void Activate()
        {
            // A repeat call does nothing, so the loop and vents start once.
            if (_activeAt >= 0f) return;
            _activeAt = Time.time;
            Audio.YagluthAudio.StartLavaLoop(transform);
            if (_ventHolder != null) _ventHolder.SetActive(true);
        }

        /// Fades the field out over the given time instead of destroying it the instant
        /// the end event lands; the view destroys itself once the fade runs out.
        internal void BeginFade(float seconds)
        {
            _fadeStart = Time.time;
            _fadeLen = Mathf.Max(FillLift, seconds);
            Audio.YagluthAudio.FadeLava(_fadeLen);
            // A field that fades before it activates is treated as active from now, so it fades
            // from the active look.
            if (_activeAt < 0f) _activeAt = Time.time;
            if (_ventHolder != null && _ventHolder.activeSelf)
                foreach (ParticleSystem p in _ventHolder.GetComponentsInChildren<ParticleSystem>(true))
                    p.Stop(true, ParticleSystemStopBehavior.StopEmitting); // hot vents cool, they do not cut out
        }

        private void Update()
        {
            float now = Time.time;
            // Stays at 1 until a fade begins, leaving alpha and rock scale untouched.
            float life = 1f;
            if (_fadeStart >= 0f)
            {
                // With a 2 s fade, 0.5 s in gives life 0.75.
                life = 1f - (now - _fadeStart) / _fadeLen;
                if (life <= 0f) { Destroy(gameObject); return; }
                // The props shrink with the fade instead of standing at full scale.
                for (int i = 0; i < _rocks.Count; i++)
                    if (_rocks[i] != null) _rocks[i].localScale = _rockScales[i] * life;
            }
            float age = now - _born;
            Color fill, seam;
            if (_activeAt < 0f)
            {
                // During the warning, t climbs from 0 to 1 over _warn (at least 0.1 s) and the
                // pulse speeds up from 4 to 10. At t 0 the fill alpha swings between 0.072 and
                // 0.12.
                float t = Mathf.Clamp01(age / Mathf.Max(0.1f, _warn)); // builds toward eruption
                float p = 0.5f + 0.5f * Mathf.Sin(age * (4f + 6f * t));
                fill = new Color(1f, 0.25f, FillLift, Mathf.Lerp(0.12f, 0.5f, t) * (0.6f + 0.4f * p));
                seam = new Color(1f, 0.5f, 0.1f, Mathf.Lerp(0.2f, 0.9f, t) * (0.5f + 0.5f * p));
            }
            else
            {
                float p = 0.5f + 0.5f * Mathf.Sin((now - _activeAt) * 2.5f);
                // Active colours fade in from zero alpha over 0.4 s.
                float ramp = Mathf.Clamp01((now - _activeAt) / 0.4f);
                fill = new Color(1f, Mathf.Lerp(0.38f, 0.5f, p), 0.1f, (0.8f + 0.12f * p) * ramp);
                seam = new Color(1f, 0.9f, 0.4f, (0.85f + 0.15f * p) * ramp);
                // White leaves the textured material's own colours, with only the ramp applied to
                // alpha.
                if (!_procColors) fill = new Color(1f, 1f, 1f, ramp); // the asset's own colours
            }
            fill.a *= life;
            seam.a *= life;
            _block.SetColor("_Color", fill);
            // SetPropertyBlock copies the block's values, so overwriting _Color for the seam
            // afterwards leaves the fill's colour intact.
            _fill.SetPropertyBlock(_block);
            if (_edge.enabled)
            {
                _block.SetColor("_Color", seam);
                _edge.SetPropertyBlock(_block);
            }
        }

        private void OnDestroy()
        {
            // Meshes and textures made at runtime are not freed when the GameObject is destroyed,
            // so they are released here.
            if (_fillMesh != null) Destroy(_fillMesh);
            if (_edgeMesh != null) Destroy(_edgeMesh);
            if (_mask != null) Destroy(_mask);
        }
    }
}
