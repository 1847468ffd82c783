/*
 * Client-side effects for an owner of type Rift.Boss.BossPhaseController: queued centre-screen
 * announcements, shared helpers (prefab spawning, particle control, tinting, billboarding,
 * world-space text, player lookup by hash), per-object tinting through property blocks, and an
 * expanding fading ring. Announcer keeps a short queue of texts and shows each one at a fixed
 * schedule of offsets from a single coroutine. MistRoleFxVFX is the entry point: Event maps
 * numeric type codes to FxDriver handlers, keeps one static driver, and replaces it when a
 * different owner calls in. Type 129 tears the driver down instead of dispatching.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Rift.VFX
{
    /// <summary>
    /// Shows each queued text as a centre message several times, at the offsets in AnnounceTimes
    /// measured from when that text starts, then waits before starting the next text.
    /// </summary>
    internal sealed class Announcer : MonoBehaviour
    {
        /// <summary>
        /// Caps the texts waiting behind the one on screen; the one being shown has already been
        /// dequeued.
        /// </summary>
        const int MaxQueue = 3;
        readonly System.Collections.Generic.Queue<string> _queue = new System.Collections.Generic.Queue<string>();
        Coroutine _running;

        /// <summary>
        /// A priority text drops every waiting text and cuts off the current one, so it shows at
        /// once. Otherwise, with 3 texts already waiting, the oldest is dropped: waiting A, B, C
        /// plus a new D leaves B, C, D.
        /// </summary>
        internal void Enqueue(string text, bool priority)
        {
            if (priority)
            {
                _queue.Clear();
                // Stopping the coroutine and nulling _running makes the check below start a fresh
                // Run for the priority text.
                if (_running != null) { StopCoroutine(_running); _running = null; }
            }
            else if (_queue.Count >= MaxQueue) _queue.Dequeue();
            _queue.Enqueue(text);
            if (_running == null) _running = StartCoroutine(Run());
        }

        System.Collections.IEnumerator Run()
        {
            while (_queue.Count > 0)
            {
                string text = _queue.Dequeue();
                float start = Time.time;
                foreach (float t in Util.RiftMistRoleBattleTexts.AnnounceTimes)
                {
                    while (Time.time - start < t) yield return null;
                    // With no local player the message is skipped, but the schedule still runs on.
                    if (Player.m_localPlayer != null)
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
                }
                // Hold until the last repeat has been shown (plus a breath).
                float end = start + Util.RiftMistRoleBattleTexts.AnnounceTimes[
                    Util.RiftMistRoleBattleTexts.AnnounceTimes.Length - 1] + 4f;
                while (Time.time < end) yield return null;
            }
            // Cleared only after the queue is empty, so a later Enqueue sees null and starts a new
            // Run.
            _running = null;
        }
    }

    /// <summary>
    /// Stateless helpers shared by the role effects, apart from a cached font.
    /// </summary>
    internal static class MistRoleFxCommon
    {
        /// <summary>
        /// Horizontal distance beyond which Far reports a position as distant from the local
        /// player.
        /// </summary>
        internal const float LodDistance = 40f;
        internal const float SafeLifetime = 900f;
        static Font _font;

        internal static Color RoleColor(int code)
        {
            MistRoleLogic.RoleRgb(code, out float r, out float g, out float b);
            return new Color(r, g, b, 1f);
        }

        // A prefab as a child at the location.
        internal static GameObject Spawn(Transform parent, string prefabName,
            Vector3 pos, float scale, Quaternion rot)
        {
            // Parenting with worldPositionStays true keeps the world position, rotation and scale
            // set by the spawn.
            GameObject go = MistZonePrefabVFX.Spawn(prefabName, pos, Vector3.one * scale, rot);
            if (go != null && parent != null) go.transform.SetParent(parent, true);
            return go;
        }

        internal static void PlayAll(GameObject go)
        {
            if (go == null) return;
            // Includes inactive children and switches them on, so systems disabled in the prefab
            // also play.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!ps.gameObject.activeSelf) ps.gameObject.SetActive(true);
                ps.Play(true);
            }
        }

        internal static void StopAll(GameObject go, bool clear)
        {
            if (go == null) return;
            ParticleSystemStopBehavior behavior = clear
                ? ParticleSystemStopBehavior.StopEmittingAndClear
                : ParticleSystemStopBehavior.StopEmitting;
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, behavior);
        }

        /// <summary>
        /// Depth-first search that checks each child before descending into it and returns the
        /// first name match in that order. The root itself is never matched.
        /// </summary>
        internal static Transform FindDeep(Transform root, string name)
        {
            if (root == null) return null;
            foreach (Transform child in root)
            {
                if (child.name == name) return child;
                Transform hit = FindDeep(child, name);
                if (hit != null) return hit;
            }
            return null;
        }

        // Drops destroyed entries and returns how many remain.
        internal static int LiveCount(System.Collections.Generic.List<GameObject> list)
        {
            // Unity's overloaded equality makes destroyed objects compare equal to null, so this
            // also prunes entries destroyed elsewhere.
            list.RemoveAll(g => g == null);
            return list.Count;
        }

        internal static void SetFade(GameObject go, float alpha)
        {
            // Adds and caches a MistFxTint on first use.
            if (go != null) MistFxTint.Of(go).SetFade(alpha);
        }

        internal static void SetGlow(GameObject go, float glow)
        {
            if (go != null) MistFxTint.Of(go).SetGlow(glow);
        }

        internal static void SetColor(GameObject go, Color color, string childName = null)
        {
            if (go != null) MistFxTint.Of(go).SetColor(color, childName);
        }

        internal static void Billboard(Transform t, Camera cam)
        {
            // Copies the full camera rotation, so the object faces the view, tilt included.
            if (cam != null) t.rotation = cam.transform.rotation;
        }

        internal static void BillboardYaw(Transform t, Camera cam)
        {
            // Yaw only, so the object turns to the camera but stays upright.
            if (cam != null) t.rotation = Quaternion.Euler(0f, cam.transform.eulerAngles.y, 0f);
        }

        internal static float FloorY(Vector3 pos) => FloorFx.Surface(pos).y;

        /// <summary>
        /// Distance on the XZ plane, ignoring height: (0,5,0) and (3,0,4) give 5.
        /// </summary>
        internal static float Horizontal(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        internal static bool Far(Vector3 pos)
        {
            Player p = Player.m_localPlayer;
            // With no local player this is false, so everything is treated as near.
            return p != null && Horizontal(p.transform.position, pos) > LodDistance;
        }

        /// <summary>
        /// Returns int.MinValue when there is no local player.
        /// </summary>
        internal static int LocalHash() => Player.m_localPlayer != null
            ? MistRoleLogic.PlayerHash(Player.m_localPlayer.GetPlayerID())
            : int.MinValue;

        /// <summary>
        /// Linear scan over all players; the first whose id hashes to the value wins.
        /// </summary>
        internal static Player FindPlayer(int hash)
        {
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && MistRoleLogic.PlayerHash(p.GetPlayerID()) == hash) return p;
            return null;
        }

        // Re-resolve a hash once a second until the player arrives.
        internal static void Resolve(ref Player player, int hash, ref float nextTry)
        {
            // Throttles lookups to once per second while the player is missing. Once found, the
            // reference is kept and never rechecked here.
            if (player != null || Time.time < nextTry) return;
            nextTry = Time.time + 1f;
            player = FindPlayer(hash);
        }

        internal static void Center(string key)
        {
            // The key is looked up in the text table before display; nothing is shown without a
            // local player.
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    Util.RiftMistTexts.Get(key));
        }

        // World-space floating text with the native hit-number pipeline.
        internal static void Say(Vector3 pos, string key, DamageText.TextType type)
            => SayText(pos, Util.RiftMistTexts.Get(key), type);

        internal static void SayText(Vector3 pos, string text, DamageText.TextType type)
        {
            // Does nothing when no DamageText instance exists.
            DamageText dt = DamageText.instance;
            if (dt != null) dt.ShowText(type, pos, text, false);
        }

        // A world-space text in its own canvas, parented, positioned and
        // scaled under the given transform.
        internal static Text MakeText(Transform parent, string name, Vector3 localPos,
            string content, Color color, int fontSize, float width, float height,
            bool outline)
        {
            var root = new GameObject(name, typeof(RectTransform));
            root.transform.SetParent(parent, false);
            root.transform.localPosition = localPos;
            // The 0.01 scale turns canvas units into world units: a width of 200 spans 2 world
            // units.
            root.transform.localScale = Vector3.one * 0.01f;
            RectTransform rt = root.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(width, height);
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;

            var go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(root.transform, false);
            RectTransform rtt = go.GetComponent<RectTransform>();
            // Zero offsets and full anchors stretch the text to fill the root rect.
            rtt.anchorMin = Vector2.zero;
            rtt.anchorMax = Vector2.one;
            rtt.offsetMin = Vector2.zero;
            rtt.offsetMax = Vector2.zero;
            var t = go.AddComponent<Text>();
            t.font = GetFont();
            t.text = content;
            t.fontSize = fontSize;
            t.fontStyle = FontStyle.Bold;
            t.alignment = TextAnchor.MiddleCenter;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // Best fit shrinks the text between half the requested size (at least 10) and the full
            // size: fontSize 30 gives 15 to 30, fontSize 16 gives 10 to 16.
            t.resizeTextForBestFit = true;
            t.resizeTextMinSize = Mathf.Max(10, fontSize / 2);
            t.resizeTextMaxSize = fontSize;
            t.supportRichText = false;
            t.raycastTarget = false;
            t.color = color;
            if (outline)
            {
                var shadow = go.AddComponent<Outline>();
                shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
                shadow.effectDistance = new Vector2(2f, -2f);
            }
            return t;
        }

        /// <summary>
        /// Tries the OS Arial first, then the built-in resource. A failure is swallowed and null is
        /// returned; because _font stays null, the next call tries again.
        /// </summary>
        static Font GetFont()
        {
            if (_font != null) return _font;
            _font = Font.CreateDynamicFontFromOSFont("Arial", 40);
            if (_font == null)
            {
                try { _font = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
                catch (Exception) { }
            }
            return _font;
        }
    }
    // Per-instance tinting for asset objects through a shared property block.
    internal sealed class MistFxTint : MonoBehaviour
    {
        /// <summary>
        /// Every instance shares one property block. Apply loads each renderer's current block into
        /// it before writing, so other properties already on the block are kept.
        /// </summary>
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int GlowId = Shader.PropertyToID("_Glow");
        static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();

        /// <summary>
        /// The renderers are captured once, when the component is added, so renderers added to the
        /// object later are not tinted. The parallel arrays below are indexed the same way.
        /// </summary>
        Renderer[] _renderers;
        Color[] _base;
        bool[] _hasColor;
        bool[] _hasGlow;
        bool[] _tinted;
        Color _tint = Color.white;
        float _fade = 1f;
        /// <summary>
        /// The sentinel only lasts until the first SetGlow; the value is then clamped to 0..1 and
        /// written on every Apply from then on.
        /// </summary>
        float _glow = -1f; // < 0 = leave the material's own glow alone

        internal static MistFxTint Of(GameObject go)
        {
            MistFxTint tint = go.GetComponent<MistFxTint>();
            if (tint == null)
            {
                tint = go.AddComponent<MistFxTint>();
                // Cache must run before any setter, since Apply indexes the arrays it fills.
                tint.Cache();
            }
            return tint;
        }

        void Cache()
        {
            _renderers = GetComponentsInChildren<Renderer>(true);
            int n = _renderers.Length;
            _base = new Color[n];
            _hasColor = new bool[n];
            _hasGlow = new bool[n];
            _tinted = new bool[n];
            for (int i = 0; i < n; i++)
            {
                Material m = _renderers[i] != null ? _renderers[i].sharedMaterial : null;
                _hasColor[i] = m != null && m.HasProperty(ColorId);
                _hasGlow[i] = m != null && m.HasProperty(GlowId);
                // The material's own colour is kept as the base, so untinted renderers go back to
                // it and the base alpha scales the tint.
                _base[i] = _hasColor[i] ? m.GetColor(ColorId) : Color.white;
            }
        }

        internal void SetFade(float alpha)
        {
            alpha = Mathf.Clamp01(alpha);
            // Changes under 0.002 skip the per-renderer work.
            if (Mathf.Abs(alpha - _fade) < 0.002f) return;
            _fade = alpha;
            Apply();
        }

        internal void SetGlow(float glow)
        {
            glow = Mathf.Clamp01(glow);
            if (Mathf.Abs(glow - _glow) < 0.002f) return;
            _glow = glow;
            Apply();
        }

        // Tint every renderer, or only those under a named child.
        internal void SetColor(Color color, string childName)
        {
            // An unknown child name leaves colour and tint flags unchanged.
            Transform scope = null;
            if (childName != null)
            {
                scope = MistRoleFxCommon.FindDeep(transform, childName);
                if (scope == null) return;
            }
            _tint = color;
            // Flags are recomputed for every renderer, so ones outside a new scope go back to
            // their base colour. IsChildOf also counts the scope object itself.
            for (int i = 0; i < _renderers.Length; i++)
                _tinted[i] = _renderers[i] != null &&
                             (scope == null || _renderers[i].transform.IsChildOf(scope));
            Apply();
        }

        void Apply()
        {
            for (int i = 0; i < _renderers.Length; i++)
            {
                Renderer r = _renderers[i];
                // Skips renderers that have no colour property and no glow to write.
                if (r == null || (!_hasColor[i] && !(_hasGlow[i] && _glow >= 0f))) continue;
                r.GetPropertyBlock(Block);
                if (_hasColor[i])
                {
                    // The tint's RGB replaces the base, while alpha multiplies. Base alpha 0.8,
                    // tint alpha 0.5 and fade 0.5 give 0.2.
                    Color c = _tinted[i]
                        ? new Color(_tint.r, _tint.g, _tint.b, _base[i].a * _tint.a)
                        : _base[i];
                    c.a *= _fade;
                    Block.SetColor(ColorId, c);
                }
                if (_hasGlow[i] && _glow >= 0f) Block.SetFloat(GlowId, _glow);
                r.SetPropertyBlock(Block);
            }
        }
    }

    // A procedural ring that expands on XZ while fading to full
    // transparency.
    internal sealed class MistFxExpand : MonoBehaviour
    {
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();

        Renderer _renderer;
        Color _color;
        float _from, _to, _seconds, _born;

        internal static GameObject Spawn(Transform parent, Vector3 pos, Color color,
            float radiusFrom, float radiusTo, float seconds)
        {
            // A procedural disc with the line material, created at the starting radius.
            GameObject go = MistVFX.NewDisc(parent, "Rift_FxFallbackDisc", MistVFX.LineMat(),
                radiusFrom, 0.1f);
            // Raised 0.1 above pos.
            go.transform.position = pos + Vector3.up * 0.1f;
            var ex = go.AddComponent<MistFxExpand>();
            ex._renderer = go.GetComponent<Renderer>();
            ex._color = color;
            ex._from = radiusFrom;
            ex._to = radiusTo;
            // Clamping the duration keeps the division in Update away from zero.
            ex._seconds = Mathf.Max(0.1f, seconds);
            ex._born = Time.time;
            // Applies the starting scale and colour before the first frame renders.
            ex.Step(0f);
            return go;
        }

        void Update()
        {
            float u = (Time.time - _born) / _seconds;
            if (u >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            Step(u);
        }

        void Step(float u)
        {
            // Quadratic ease-out: at u 0.5 the ease is 0.75, so going from 1 to 5 the radius is
            // already 4. Alpha falls linearly to zero as u reaches 1.
            float ease = 1f - (1f - u) * (1f - u); // ease-out expansion
            float radius = Mathf.Lerp(_from, _to, ease);
            transform.localScale = new Vector3(radius, 1f, radius);
            _renderer.GetPropertyBlock(Block);
            Block.SetColor(ColorId, new Color(_color.r, _color.g, _color.b, _color.a * (1f - u)));
            _renderer.SetPropertyBlock(Block);
        }
    }

    internal static class MistRoleFxVFX
    {
        /// <summary>
        /// At most one driver exists, tied to the owner that last created it.
        /// </summary>
        static FxDriver _driver;

        // Returns the driver root when the event creates it; otherwise null.
        internal static GameObject Event(Rift.Boss.BossPhaseController owner, int id,
            int type, Vector3 pos, float f)
        {
            if (owner == null) return null;
            if (type == 129)
            {
                Clear(owner);
                return null;
            }
            // Worked out before Driver() is called, because Driver replaces a driver that belongs
            // to another owner.
            bool created = _driver == null || _driver.Owner != owner;
            // Unknown type codes still create the driver; they just dispatch nothing.
            FxDriver d = Driver(owner);
            switch (type)
            {
                case 105: d.OnTarget(id, pos, f); break;
                case 106: d.OnPincerWarn(id, pos, f); break;
                case 107: d.OnCrownStart(id, pos, f); break;
                case 108: d.OnCrownProgress(f); break;
                case 109: d.OnCrownResult(pos, f); break;
                case 110: d.OnLanternCreate(id, pos, f); break;
                case 111: d.OnLanternHeld(id, pos); break;
                case 124: d.OnLanternHolder(id, pos, Mathf.RoundToInt(f)); break;
                case 112: d.OnLanternDrop(id, pos, f); break;
                case 113: d.OnLanternGone(id, f > 0.5f); break;
                case 114: d.OnTankBlock(id, pos); break;
                case 130: d.OnShadow(id, pos, f); break;
                case 131: d.OnShadowRipple(id, pos); break;
                case 132: d.OnPincerImpact(pos, f); break;
                case 133: d.OnTankAnchor(id, pos); break;
                case 134: d.OnHeal(id, pos, f > 0.5f); break;
                case 135: d.OnDome(id, pos, f); break;
                case 136: d.OnWindow(id, pos, f); break;
                case 137: d.OnDealerSpark(id, pos); break;
            }
            // Only the call that creates the driver gets its root, so the caller receives it once.
            return created ? d.gameObject : null;
        }

        internal static void Clear(Rift.Boss.BossPhaseController owner)
        {
            // The driver is destroyed only if it belongs to this owner or its owner is gone. The
            // static reference is dropped in either case.
            if (_driver != null && (_driver.Owner == owner || _driver.Owner == null))
                Object.Destroy(_driver.gameObject);
            _driver = null;
        }

        internal static GameObject DealerLane(Rift.Boss.BossPhaseController owner,
            Vector3 pos, float radius) => Driver(owner).SpawnLane(pos, radius);

        static FxDriver Driver(Rift.Boss.BossPhaseController owner)
        {
            if (_driver != null && _driver.Owner == owner) return _driver;
            // A driver left by another owner is destroyed before a new one is made.
            if (_driver != null) Object.Destroy(_driver.gameObject);
            var go = new GameObject("Rift_MistRoleFx");
            _driver = go.AddComponent<FxDriver>();
            _driver.Owner = owner;
            // Preload runs each time a new driver is created.
            MistZoneBundle.Preload();
            return _driver;
        }
    }
}
