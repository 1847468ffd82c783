/*
 * Drives one piece of a rising platform course parented under an AscentDriver. Create places and
 * orients the piece, and Routine builds its visual, keeps it buried, waits out its delay, adds a
 * kinematic collider and eases it up; stones then keep bobbing every physics step. Kind picks the
 * shape: cylinders below 4, box bridges, fan mazes, roof slabs that drop in from above, ring
 * sectors otherwise, while ash pieces are handed to AshLiftView. Sink, LowerTo and Fall replace
 * the running routine with an exit animation that ends by destroying the object. SetOffset moves
 * the visual and collider together.
 */
using System.Collections;
using UnityEngine;
using Rift.Boss.Skills;
namespace Rift.VFX
{
    internal sealed class MistAscentPieceView : MonoBehaviour
    {
        /// <summary>
        /// Every piece is destroyed after 900 seconds at the latest, whatever routine is running.
        /// </summary>
        private const float SafeLifetime = 900f;
        /// <summary>
        /// This shared instance means the bob loop allocates nothing per physics step.
        /// </summary>
        private static readonly WaitForFixedUpdate FixedStep = new WaitForFixedUpdate();
        private static Material _topMat;
        internal int Kind;
        internal const float BridgeThickness = 0.6f;
        private static Material _bridgeMat;

        /// <summary>
        /// These are local-space shape parameters; Width is read only for bridges.
        /// </summary>
        internal float Radius, Top, Inner, ArcDegrees, Thickness, Yaw, Width;
        private int _variant;
        private AscentDriver _driver;
        /// <summary>
        /// This is the current vertical displacement of the visual and collider from the base,
        /// negative while buried.
        /// </summary>
        private float _offset;
        private Transform _collider, _visual;
        /// <summary>
        /// This is true for kinds below 4, which use Unity's 2-unit-tall cylinder primitive scaled
        /// by Top/2, so the body is Top high and centred at Top/2.
        /// </summary>
        private bool _cylinder;
        /// <summary>
        /// Sink and Fall set this flag, and the rise, roof and bob loops check it so they stop.
        /// </summary>
        private bool _sinking;
        private bool _colliderOn;
        private float _born;

        internal static MistAscentPieceView Create(AscentDriver driver, int kind,
            Vector3 basePos, float radius, float top, float yaw, int variant,
            float inner, float arcDegrees, float thickness,
            float delay, float riseSeconds, float elapsed, float width = 0f)
        {
            var go = new GameObject("Rift_MistPiece" + kind);
            go.transform.position = basePos;
            // Spin, kind 5, kind 9 and Hollow are rotated by the negated yaw, bridges by 90 minus
            // yaw, and every other kind by yaw itself.
            go.transform.rotation = kind == AscentPiece.Spin || kind == 5 || kind == 9 || kind == AscentPiece.Hollow
                ? Quaternion.Euler(0f, -yaw, 0f)
                : (kind == AscentPiece.Bridge ? Quaternion.Euler(0f, 90f - yaw, 0f)
                    : Quaternion.Euler(0f, yaw, 0f));
            // worldPositionStays keeps basePos and the chosen rotation as world values under the
            // driver.
            go.transform.SetParent(driver.transform, true);
            var view = go.AddComponent<MistAscentPieceView>();
            view._driver = driver;
            view.Kind = kind;
            view.Radius = radius;
            view.Top = top;
            view._variant = variant;
            view.Inner = inner;
            view.ArcDegrees = arcDegrees;
            view.Thickness = thickness;
            view.Yaw = yaw;
            view.Width = width;
            view._cylinder = kind < 4;
            view._born = Time.time;
            if (kind >= AscentPiece.Maze || kind == AscentPiece.Spin)
                Plugin.Log.LogInfo(string.Format("[Rift] 미로 뷰: 조각 생성 kind={0} 기준={1} 지연={2:0.##}s 드라이버={3}",
                    kind, basePos, delay - elapsed, driver.GetInstanceID()));
            // Ash pieces never run Routine here; AshLiftView drives them, receiving the delay
            // already reduced by elapsed.
            if (kind == AscentPiece.Ash)
            {
                AshLiftView.Attach(view, driver, radius, top, delay - elapsed, riseSeconds);
                Object.Destroy(go, SafeLifetime);
                return view;
            }
            // elapsed lets a piece created late join its animation partway, because the waits
            // below subtract it from delay.
            view.StartCoroutine(view.Routine(delay, riseSeconds, elapsed));
            Object.Destroy(go, SafeLifetime);
            return view;
        }

        internal bool ColliderOn => _colliderOn;
        internal bool Sinking => _sinking;
        internal float Offset => _offset;

        /// <summary>
        /// The visual is built first so SetOffset can bury it before the first frame.
        /// </summary>
        private System.Collections.IEnumerator Routine(float delay, float riseSeconds, float elapsed)
        {
            BuildVisual();
            // Roof pieces follow their own timeline and skip the rise entirely.
            if (Kind == AscentPiece.Hollow) { yield return RoofRoutine(delay, elapsed); yield break; }
            // The piece starts with its top 0.05 below the base, fully hidden until it rises.
            SetOffset(-Top - 0.05f);
            float wait = delay - elapsed;
            if (wait > 0f) yield return new WaitForSeconds(wait);
            // If sinking has begun, the routine ends without ever building a collider.
            if (_sinking) yield break;
            BuildCollider();
            Diag("충돌체 직후");
            // When elapsed exceeds delay, the rise resumes partway; with delay 2, elapsed 3 and
            // riseSeconds 4, already=1, so the loop starts at t=1 and the end offset is sampled 3
            // seconds ahead.
            float already = Mathf.Max(0f, -wait);
            // The end offset is sampled on the same clock BobRoutine later reads with no lead,
            // taken at the moment the rise will finish.
            float endOff = Bob(Mathf.Max(0f, riseSeconds - already));
            // The sound plays only within 40 units of the local view and only if some rise
            // remains.
            if (already < riseSeconds && MistAscentVFX.NearLocal(transform.position, 40f))
                Rift.Audio.SwampPhase3Audio.Play("swamp_p3_step_rise", transform.position, 0.2f, 0.5f);
            for (float t = already; t < riseSeconds; t += Time.deltaTime)
            {
                if (_sinking) yield break;
                SetOffset(Mathf.Lerp(-Top - 0.05f, endOff,
                    Mathf.SmoothStep(0f, 1f, t / riseSeconds)));
                yield return null;
            }
            if (!_sinking) SetOffset(endOff);
            if (!_sinking) Diag("솟음 완료");
            // Only pieces that MistAscentState counts as stones keep moving after the rise; the
            // rest stay at endOff.
            if (!_sinking && Rift.Boss.Skills.MistAscentState.IsStone(_driver.Stones,
                _driver.Cfg.LedgeTop, Kind, Top)) yield return BobRoutine();
        }

        private float Bob(float aheadSeconds)
            => Rift.Boss.Skills.MistAscentState.StoneBob(_driver.Stones, _driver.Cfg.LedgeTop,
                _driver.Center, Kind, transform.position.x, transform.position.z, Top,
                Rift.Boss.Skills.PlainsSkillCommon.NowMs() + (long)(aheadSeconds * 1000f));

        private System.Collections.IEnumerator BobRoutine()
        {
            // Routine has already built the collider by the time this runs, so its Rigidbody
            // exists.
            Rigidbody body = _collider.GetComponent<Rigidbody>();
            while (!_sinking)
            {
                _offset = Bob(0f);
                if (_visual != null)
                    _visual.localPosition = new Vector3(_visual.localPosition.x, _offset, _visual.localPosition.z);
                // The kinematic body moves through MovePosition each fixed step. The target is
                // Top/2 above the base plus the offset, the same layout SetOffset uses for
                // cylinders.
                body.MovePosition(transform.position + Vector3.up * (Top / 2f + _offset));
                yield return FixedStep;
            }
        }

        private System.Collections.IEnumerator RoofRoutine(float delay, float elapsed)
        {
            // The visual stays hidden until the slab collider exists.
            if (_visual != null) _visual.gameObject.SetActive(false);
            float wait = delay - elapsed;
            if (wait > 0f) yield return new WaitForSeconds(wait);
            if (_sinking) yield break;
            BuildCollider();   // real slab first so landing players rest on it
            if (_visual != null) _visual.gameObject.SetActive(true);
            Diag("충돌체 직후");
            const float rest = 1f;
            // The visual drops from 3 units above to rest over one second, starting partway if
            // elapsed is past delay.
            for (float t = Mathf.Max(0f, -wait); t < rest; t += Time.deltaTime)
            {
                if (_sinking) yield break;
                if (_visual != null)
                    _visual.localPosition = new Vector3(0f, Mathf.Lerp(3f, 0f,
                        Mathf.SmoothStep(0f, 1f, t / rest)), 0f);
                yield return null;
            }
            if (!_sinking && _visual != null) _visual.localPosition = Vector3.zero;
            if (!_sinking) Diag("솟음 완료");
        }

        internal void Sink(float seconds)
        {
            // The call is ignored once sinking or falling has begun.
            if (_sinking) return;
            _sinking = true;
            StopAllCoroutines();
            // The sink lasts at least 0.2 seconds and ends 0.1 below fully buried.
            StartCoroutine(SinkRoutine(Mathf.Max(0.2f, seconds), -Top - 0.1f));
        }

        internal void LowerTo(float newTop, float seconds, float destroyAfter)
        {
            StopAllCoroutines();
            // The new absolute top becomes a change of offset; lowering Top 4 to 1 moves the
            // offset by -3. Unlike Sink, this leaves _sinking unset, so a later Sink or Fall still
            // runs.
            StartCoroutine(LowerRoutine(newTop - Top, Mathf.Max(0.2f, seconds), destroyAfter));
        }

        internal void DisableCollider()
        {
            // The collider object is only deactivated, not removed.
            if (_collider != null) _collider.gameObject.SetActive(false);
            _colliderOn = false;
        }

        internal void Fall(float delay, float seconds)
        {
            // Fall does not check the flag, so it overrides a Sink already in progress.
            _sinking = true;
            StopAllCoroutines();
            StartCoroutine(FallRoutine(delay, Mathf.Max(0.3f, seconds)));
        }

        internal void Shake(float amp)
        {
            if (_visual == null || _sinking) return;
            // Jitters the visual horizontally within amp at the current height; later SetOffset
            // and bob calls keep this X and Z.
            Vector2 j = Random.insideUnitCircle * amp;
            _visual.localPosition = new Vector3(j.x, _offset, j.y);
        }

        private System.Collections.IEnumerator SinkRoutine(float seconds, float to)
        {
            float from = _offset;
            if (MistAscentVFX.NearLocal(transform.position, 40f))
                Rift.Audio.SwampPhase3Audio.Play("swamp_p3_rock_sink", transform.position, 0.2f, 0.5f);
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                SetOffset(Mathf.Lerp(from, to, Mathf.SmoothStep(0f, 1f, t / seconds)));
                yield return null;
            }
            Object.Destroy(gameObject);
        }

        private System.Collections.IEnumerator LowerRoutine(float delta, float seconds, float destroyAfter)
        {
            float from = _offset;
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                SetOffset(Mathf.Lerp(from, from + delta,
                    Mathf.SmoothStep(0f, 1f, t / seconds)));
                yield return null;
            }
            SetOffset(from + delta);
            // The piece stays at the lowered height for destroyAfter seconds before it is removed.
            yield return new WaitForSeconds(destroyAfter);
            Object.Destroy(gameObject);
        }

        private System.Collections.IEnumerator FallRoutine(float delay, float seconds)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            float from = _offset;
            // Each fall picks one random tilt of up to 25 degrees on X and on Z.
            Quaternion tilt = Quaternion.Euler(
                Random.Range(-25f, 25f), 0f, Random.Range(-25f, 25f));
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                float k = t / seconds;
                // Squaring k makes the drop accelerate; it ends 6 units below fully buried.
                SetOffset(Mathf.Lerp(from, -Top - 6f, k * k));
                if (_visual != null)
                    _visual.localRotation = Quaternion.Slerp(Quaternion.identity, tilt, k);
                yield return null;
            }
            Object.Destroy(gameObject);
        }

        private void BuildCollider()
        {
            // The collider is built at most once per piece.
            if (_collider != null) return;
            var col = new GameObject("Collider");
            col.transform.SetParent(transform, false);
            if (Kind == AscentPiece.Bridge)
            {
                var box = col.AddComponent<BoxCollider>();
                // The long Z axis spans 2*Radius; with its centre 0.3 below Top and thickness 0.6,
                // the slab's upper face sits at Top.
                box.size = new Vector3(Width, BridgeThickness, Radius * 2f);
                box.center = new Vector3(0f, Top - 0.3f, 0f);
            }
            else if (Kind == AscentPiece.Maze)
            {
                AshMazeView.AddColliders(col.transform, MazeMeshes());
            }
            else if (_cylinder)
            {
                col.transform.localScale = new Vector3(Radius * 2f, Top / 2f, Radius * 2f);
                col.AddComponent<MeshCollider>().sharedMesh =
                    PlainsVFX.PrimMesh(PrimitiveType.Cylinder);
            }
            else
            {
                col.AddComponent<MeshCollider>().sharedMesh =
                    MistAscentMesh.Sector(Inner, Radius, ArcDegrees, Top, Thickness);
            }
            // The body is kinematic so only script motion moves it.
            col.AddComponent<Rigidbody>().isKinematic = true;
            col.layer = LayerMask.NameToLayer("static_solid");
            _collider = col.transform;
            _colliderOn = true;
            // The current offset is reapplied so the new collider starts at the same height as the
            // visual.
            SetOffset(_offset);
        }

        private void BuildVisual()
        {
            // Visual sources are tried in this order: bridge, maze, ring bundle prefab for Step
            // and Normal, zone prefab, then a procedural mesh.
            if (Kind == AscentPiece.Bridge)
            {
                BuildBridgeVisual();
                return;
            }
            if (Kind == AscentPiece.Maze)
            {
                _visual = AshFanMazeMesh.BuildVisual(transform, _driver.Fan, MazeMeshes());
                return;
            }
            if (_driver != null && _driver.Cfg != null && _driver.Cfg.IsRing
                && (Kind == AscentPiece.Step || Kind == AscentPiece.Normal))
            {
                GameObject ringVisual = AshBundle.Spawn(
                    Kind == AscentPiece.Step ? "Rift_AshIsland"
                    : "Rift_AshStepStone" + Mathf.Clamp(_variant, 0, 2),
                    new Vector3(Radius, Top, Radius));
                if (ringVisual != null)
                {
                    ringVisual.transform.SetParent(transform, false);
                    _visual = ringVisual.transform;
                    return;
                }
            }
            GameObject v = MistZonePrefabVFX.PieceVisual(Kind, _variant, Radius, Top);
            if (v != null)
            {
                v.transform.SetParent(transform, false);
                _visual = v.transform;
                return;
            }
            var vis = new GameObject("Visual");
            vis.transform.SetParent(transform, false);
            _visual = vis.transform;
            if (_cylinder)
            {
                var body = new GameObject("Body");
                body.transform.SetParent(vis.transform, false);
                body.transform.localPosition = new Vector3(0f, Top / 2f, 0f);
                body.transform.localScale = new Vector3(Radius * 2f, Top / 2f, Radius * 2f);
                body.AddComponent<MeshFilter>().sharedMesh =
                    PlainsVFX.PrimMesh(PrimitiveType.Cylinder);
                body.AddComponent<MeshRenderer>().sharedMaterial = SideMaterial();
                MistVFX.NewDisc(vis.transform, "Top", TopMaterial(), Radius * 0.98f, Top + 0.02f);
            }
            else
            {
                vis.AddComponent<MeshFilter>().sharedMesh = MistAscentMesh.Sector(
                    Inner, Radius, ArcDegrees, Top, Thickness);
                // Materials fall back from the maze or hollow deck material, to the chunk
                // material, to the plain vertex-colour material.
                vis.AddComponent<MeshRenderer>().sharedMaterial = MazeSlabMaterial()
                                                                 ?? MistZonePrefabVFX.ChunkMaterial()
                                                                 ?? MistAscentMesh.VertexMaterial();
            }
        }

        /// <summary>
        /// Kind 9 and Hollow look up bundle materials by name; every other kind passes null to
        /// UsableOrVertex.
        /// </summary>
        private Material MazeSlabMaterial() => AshMazeView.UsableOrVertex(
            Kind == 9 ? AshMazeView.BundleMaterial("Rift_AshMazeFloor")
            : Kind == AscentPiece.Hollow ? AshMazeView.BundleMaterial("Rift_AshHollowDeck")
            : null, "조각" + Kind);

        private void BuildBridgeVisual()
        {
            var vis = new GameObject("Visual");
            vis.transform.SetParent(transform, false);
            _visual = vis.transform;
            // The prefab is scaled to the bridge width, unit height and 2*Radius length; the cube
            // slab below is used when it does not spawn.
            GameObject src = AshBundle.Spawn("Rift_AshBridge",
                new Vector3(Width, 1f, Radius * 2f));
            if (src != null)
            {
                src.transform.SetParent(vis.transform, false);
                src.transform.localPosition = new Vector3(0f, Top, 0f);
                return;
            }
            var slab = new GameObject("Slab");
            slab.transform.SetParent(vis.transform, false);
            slab.transform.localPosition = new Vector3(0f, Top - 0.3f, 0f);
            slab.transform.localScale = new Vector3(Width, BridgeThickness, Radius * 2f);
            slab.AddComponent<MeshFilter>().sharedMesh =
                PlainsVFX.PrimMesh(PrimitiveType.Cube);
            // The bridge material is created once on first use and shared by all bridges.
            slab.AddComponent<MeshRenderer>().sharedMaterial = _bridgeMat != null
                ? _bridgeMat : (_bridgeMat = MistVFX.NewMat(
                    new Color(0.20f, 0.18f, 0.17f, 1f), null));
        }

        private static Material _sideMat;

        private static Material SideMaterial()
            => _sideMat != null ? _sideMat
                : (_sideMat = MistVFX.NewMat(MistAscentMesh.SideColor, null));

        private static Material TopMaterial()
            => _topMat != null ? _topMat
                : (_topMat = MistVFX.NewMat(MistAscentMesh.TopColor, null));

        /// <summary>
        /// The visual takes off directly. A cylinder collider adds Top/2 because its centre sits at
        /// half height, and other colliders take off alone.
        /// </summary>
        private void SetOffset(float off)
        {
            _offset = off;
            if (_visual != null)
                _visual.localPosition = new Vector3(_visual.localPosition.x, off, _visual.localPosition.z);
            if (_collider != null)
                _collider.localPosition = new Vector3(
                    0f, _cylinder ? Top / 2f + off : off, 0f);
        }

        private Mesh[] _mazeMeshes;

        /// <summary>
        /// The meshes are built lazily once and shared by BuildVisual and BuildCollider.
        /// </summary>
        private Mesh[] MazeMeshes()
            => _mazeMeshes ?? (_mazeMeshes = AshFanMazeMesh.BuildMeshes(_driver.Fan, _driver.MazeWall));

        // Trace for invisible pieces: renderer count, the first renderer's material and bounds,
        // and the collider state.
        private void Diag(string stage)
        {
            // Only kinds from Maze upward are traced.
            if (Kind < AscentPiece.Maze) return;
            if (_visual == null) { Plugin.Log.LogInfo(string.Format("[Rift] 미로 뷰: {0} kind={1} visual=null", stage, Kind)); return; }
            var rends = _visual.GetComponentsInChildren<Renderer>(true);
            Renderer first = rends.Length > 0 ? rends[0] : null;
            Material mat = first != null ? first.sharedMaterial : null;
            int colOn = 0, colMesh = 0;
            if (_collider != null)
            {
                foreach (var col in _collider.GetComponentsInChildren<Collider>(true))
                    if (col.enabled && col.gameObject.activeInHierarchy) colOn++;
                colMesh = _collider.GetComponentsInChildren<MeshCollider>(true).Length;
            }
            Plugin.Log.LogInfo(string.Format(
                "[Rift] 미로 뷰: {0} kind={1} 시각활성={2} 렌더러={3} 재질={4} 충돌체켜짐={5}(MeshCollider={6}) 월드y={7:0.##} bounds={8}",
                stage, Kind, _visual.gameObject.activeInHierarchy, rends.Length,
                AshMazeView.MatInfo(mat), colOn, colMesh,
                _visual.position.y, first != null ? first.bounds.ToString("F1") : "-"));
        }

        private void OnDestroy()
        {
            if (Kind >= AscentPiece.Maze || Kind == AscentPiece.Spin)
                Plugin.Log.LogInfo(string.Format(
                    "[Rift] 미로 뷰: 조각 파괴 kind={0} 수명={1:0.#}s 호출={2}",
                    Kind, Time.time - _born, AshMazeView.Caller()));
            // Runtime meshes are not freed with their GameObject, so the maze meshes this piece
            // generated are destroyed here after the driver is told through Forget.
            _driver?.Forget(this);
            if (_mazeMeshes != null)
                foreach (var m in _mazeMeshes) if (m != null) Destroy(m);
        }
    }
}
