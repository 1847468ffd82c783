/*
 * Turns numbered mountain-boss events into ice-themed visuals and sounds. Each effect first asks
 * MountainPrefabVFX for an imported prefab and builds primitive meshes, line renderers or
 * expanding rings only when that returns null. Event dispatches on the type code. Discs and orbs
 * are kept in Live under their event id, so later move, charge and end events for that id can
 * retarget or destroy them. Tracked objects carry SmoothFollow, whose Target the move events set,
 * and discs also carry DiscView, which keeps a ground ring on the terrain and pulses the fill
 * while charging. Platform runs its own coroutine on the host that warns, raises a solid pillar,
 * holds it, sinks it and then destroys it.
 */
using System.Collections.Generic;
using Rift.Arena;
using Rift.Boss.Skills;
using Rift.Gimmick;
using Rift.Util;
using UnityEngine;

namespace Rift.VFX;

/// <summary>
/// 산악 보스 VFX. import된 prefab을 우선 사용하며, prefab이 없을 때만 절차적 기본 도형으로 폴백합니다.
/// </summary>
internal static class MountainVFX
{
    private static readonly Color IceColor = new(0.55f, 0.85f, 1f, 1f);
    /// <summary>
    /// IceFill is the resting colour of the procedural disc fill, and IceCharge is the colour
    /// DiscView pulls it toward during a charge.
    /// </summary>
    private static readonly Color IceFill = new(0.65f, 0.9f, 1f, 0.28f);
    private static readonly Color IceCharge = new(0.85f, 0.97f, 1f, 0.6f);
    /// <summary>
    /// Used only by the downward raycast in GroundPoint; the static_solid layer is also the
    /// pillar's layer, so raised pillars count as ground.
    /// </summary>
    private static readonly int GroundMask =
        LayerMask.GetMask("Default", "static_solid", "piece", "terrain");

    /// <summary>
    /// Maps an event id to its live disc or orb. A timed-out object stays here as a destroyed
    /// reference, which Unity's == null check reads as null.
    /// </summary>
    private static readonly Dictionary<int, GameObject> Live = new();
    /// <summary>
    /// Sets both the triangle count of the disc fan and the point count of every ring.
    /// </summary>
    private const int Segments = 40;

    /// <summary>이벤트 진입점. 모든 분기에서 즉시 반환하므로 호출자의 코루틴 수명에 결합되지 않습니다.</summary>
    internal static GameObject Event(MonoBehaviour host, int id, int type, Vector3 pos, float f)
    {
        // Without a host nothing is created or tracked, and Live is left untouched.
        if (host == null)
            return null;
        // current is null for an unknown id and for an object already destroyed by its timeout.
        Live.TryGetValue(id, out GameObject current);
        switch (type)
        {
            // New disc of radius f; Track replaces any earlier object under the same id.
            case 0:
                return Track(id, CreateDisc(pos, f));
            case 1:
                if (current != null)
                    current.GetComponent<SmoothFollow>().Target = pos;
                return null;
            // Retargets the disc and starts a charge of f seconds. The sound plays only when the
            // local player is within 15 horizontal units, and it plays at the ground below pos.
            case 2:
                if (current != null)
                {
                    current.GetComponent<SmoothFollow>().Target = pos;
                    current.GetComponent<DiscView>().BeginCharge(f);
                }
                if (NearLocal(pos, 15f))
                    Audio.ProceduralAudio.PlayGroundChargeSfx(GroundPoint(pos), f);
                return null;
            case 3:
                // 디스크를 제거하고, 낙하 효과를 prefab 또는 자체 코루틴으로 이어갑니다.
                Live.Remove(id);
                // The radius is read before the disc is destroyed so the falling shards cover the
                // same area; 3.5 is used when the disc is already gone.
                float radius = current != null ? current.GetComponent<DiscView>().Radius : 3.5f;
                if (current != null)
                    Object.Destroy(current);
                if (NearLocal(pos, 15f))
                    Audio.ProceduralAudio.PlayGroundBurstSfx(GroundPoint(pos));
                GameObject fall = MountainPrefabVFX.Fall(host, pos, GroundPoint(pos).y, radius);
                if (fall != null)
                    return fall;
                // The ShardFall coroutine owns this root and destroys it once the shards have
                // landed.
                GameObject root = new("Rift_FrostShards");
                host.StartCoroutine(ShardFall(root, pos, GroundPoint(pos).y, radius));
                return root;
            case 10:
                return Track(id, CreateOrb(pos, f));
            case 11:
                if (current != null)
                    current.GetComponent<SmoothFollow>().Target = pos;
                return null;
            // Ends the orb: the ring grows from 0.2 to 2.2 when f is above 0.5, otherwise to 1.2.
            case 12:
                Live.Remove(id);
                if (current != null)
                    Object.Destroy(current);
                GameObject pop = MountainPrefabVFX.Pop(pos);
                if (pop == null)
                    pop = ProceduralVFX.CreateExpandingRing(
                        host, pos, 0.2f, f > 0.5f ? 2.2f : 1.2f,
                        IceColor, 0.35f, 0f, 0f);
                return pop;
            case 20: // 예고. id/1000f = 지속 초, f = 총 길이.
                Audio.ProceduralAudio.PlayLayeredWarningSfx(pos);
                // The id carries the duration in milliseconds, so id 1500 lasts 1.5 s, while id
                // 100 gives 0.1 and is raised to 0.2.
                return MountainPrefabVFX.QuakeRing(host, pos, f, Mathf.Max(0.2f, id / 1000f))
                    ?? ProceduralVFX.CreateExpandingRing(
                        host, pos, 0f, f, IceColor, Mathf.Max(0.2f, id / 1000f), 0.1f);
            case 32: // 원거리 예고.
                // The centre-screen text is shown only to a local player within 120 horizontal
                // units; the sound plays regardless.
                if (Player.m_localPlayer != null
                    && NearLocal(pos, 120f))
                    Player.m_localPlayer.Message(
                        MessageHud.MessageType.Center, RiftLocalization.Get("rift_quake_warn"));
                Audio.ProceduralAudio.PlayGroundChargeSfx(pos, f);
                ArenaLifecycleComponent boss = MountainSkillCommon.FindArena(pos);
                // The quake is centred on the arena found near pos with its floor radius, or on
                // pos with radius 50 when no arena is found.
                Vector3 quakeCenter = boss != null ? boss.transform.position : pos;
                float qr = boss != null ? boss.FloorRadius : 50f;
                // The fifth argument comes from the id, so id 50 gives 50 / 10 * 0.6 = 3.
                return MountainPrefabVFX.QuakeWarning(
                        host, pos, quakeCenter, qr, id / 10f * 0.6f, f)
                    ?? ProceduralVFX.CreateGroundBurst(
                        host, quakeCenter, qr, IceColor, Color.white,
                        f);
            case 30: // 서리 바닥 예고.
                if (Player.m_localPlayer != null
                    && NearLocal(pos, 120f))
                    Player.m_localPlayer.Message(
                        MessageHud.MessageType.Center, RiftLocalization.Get("rift_frost_floor_warn"));
                ArenaLifecycleComponent floorBoss = MountainSkillCommon.FindArena(pos);
                float fr = floorBoss != null ? floorBoss.FloorRadius : 50f;
                // Unlike case 32, the warning is centred on pos itself, and 0 is passed where case
                // 32 passes its id-derived value.
                return MountainPrefabVFX.QuakeWarning(host, pos, pos, fr, 0f, f)
                    ?? ProceduralVFX.CreateGroundBurst(
                        host, pos, fr, IceColor, Color.white,
                        f);
            case 31: // 서리 바닥: 절대 중심거리와 현재 Y를 함께 판정합니다.
                // The id carries the safe height in hundredths, so id 250 means standing 2.5 units
                // above pos avoids the freeze.
                return FreezeLocal(host, pos, f, id / 100f);
            case 21:
                Audio.ProceduralAudio.PlayGroundBurstSfx(pos);
                // Shakes the camera at the impact, then plays the prefab slam or falls back to a
                // white ring growing from 0.5 to 7.
                GameCamera.instance?.AddShake(pos, 40f, 1.6f, false);
                return MountainPrefabVFX.Slam(host, pos)
                    ?? ProceduralVFX.CreateExpandingRing(host, pos, 0.5f, 7f, Color.white, 0.45f);
        }
        // An unrecognised type code does nothing and returns null.
        return null;
    }

    /// <summary>
    /// Freezes only the local player, and only when they are alive, inside the floor radius plus 2
    /// horizontally, within 15 units vertically and below safeHeight. Example: radius 50 and
    /// safeHeight 2.5, with the player 51 units out and 3 units up, returns null. The same player 1
    /// unit up is stunned for seconds.
    /// </summary>
    private static GameObject FreezeLocal(
        MonoBehaviour host, Vector3 arenaCenter, float seconds, float safeHeight)
    {
        Player p = Player.m_localPlayer;
        if (p == null || p.IsDead())
            return null;
        ArenaLifecycleComponent arena = MountainSkillCommon.FindArena(arenaCenter);
        float floorRadius = arena != null ? arena.FloorRadius : 50f;
        Vector3 d = p.transform.position - arenaCenter;
        if (new Vector2(d.x, d.z).magnitude > floorRadius + 2f
            || Mathf.Abs(d.y) > 15f)
            return null;
        if (d.y >= safeHeight)
            return null;
        PlayerStun.Apply(p, seconds);
        p.Message(MessageHud.MessageType.Center, RiftLocalization.Get("rift_frozen"));
        Audio.ProceduralAudio.PlayGroundBurstSfx(p.transform.position);
        return MountainPrefabVFX.Frozen(host, p.transform.position, seconds)
            ?? ProceduralVFX.CreateExpandingRing(host, p.transform.position, 1.2f, 1.2f, IceColor, seconds, 0.1f);
    }

    /// <summary>충격파 팝과 솟구치는 낙하 효과를 함께 재생합니다.</summary>
    internal static void BackShakeBurst(MonoBehaviour host, Vector3 pos)
    {
        if (host == null) return;
        if (MountainPrefabVFX.Pop(pos) == null)
            ProceduralVFX.CreateExpandingRing(host, pos, 0.3f, 3f, IceColor, 0.4f, 0f, 0f);
        MountainPrefabVFX.Fall(host, pos + Vector3.up * 0.2f, pos.y, 1.2f);
    }

    /// <summary>동일 식별자의 새 이벤트가 오면 기존 관측 객체를 파괴해 누수를 막고 갱신합니다.</summary>
    private static GameObject Track(int id, GameObject go)
    {
        // The old object is destroyed before the slot is overwritten, so each id holds at most one
        // live object.
        if (Live.TryGetValue(id, out GameObject old) && old != null)
            Object.Destroy(old);
        Live[id] = go;
        return go;
    }

    /// <summary>
    /// Compares horizontal distance only, so height is ignored. Returns false when there is no
    /// local player.
    /// </summary>
    private static bool NearLocal(Vector3 pos, float range)
    {
        Player p = Player.m_localPlayer;
        if (p == null)
            return false;
        Vector3 d = p.transform.position - pos;
        return new Vector2(d.x, d.z).magnitude <= range;
    }

    /// <summary>
    /// Casts down at most 40 units. On a miss it uses the arena floor height at the same X and Z.
    /// </summary>
    private static Vector3 GroundPoint(Vector3 sky)
    {
        if (Physics.Raycast(sky, Vector3.down, out RaycastHit hit, 40f, GroundMask))
            return hit.point;
        ArenaFloor.TryGetFloorY(sky,
            MountainSkillCommon.FindArena(sky), out float y);
        return new Vector3(sky.x, y, sky.z);
    }

    /// <summary>
    /// Shared materials and the disc mesh are created on first use and then reused by every effect.
    /// </summary>
    private static Material _rockMaterial;
    private static Material _lineMat;
    private static Material _orbMat;
    private static Material _capMat;
    private static Mesh _discMesh;
    /// <summary>
    /// Platform phases: 1 s warning, 1.2 s rise and 1.5 s sink.
    /// </summary>
    private const float PlatformWarnSeconds = 1f;
    private const float PlatformRiseSeconds = 1.2f;
    private const float PlatformSinkSeconds = 1.5f;

    // ---- 재료 / 기본 형태 ----

    private static Material NewMat(Color c)
    {
        // Each call returns a new material. Callers that share one cache it, and the per-disc fill
        // material is destroyed by DiscView.
        Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
        Material material = new(shader) { color = c };
        return material;
    }

    private static Material LineMat()
    {
        // One white material serves all rings, trails and shards; their colours come from the
        // renderers' start and end colours.
        return _lineMat ??= NewMat(Color.white);
    }

    private static Mesh DiscMesh()
    {
        if (_discMesh != null)
            return _discMesh;
        // 1유닛 반경의 XZ 평면 팬.
        Vector3[] v = new Vector3[Segments + 1];
        // With 40 segments this builds 41 vertices (the centre plus the rim) and 120 indices.
        int[] t = new int[Segments * 3];
        v[0] = Vector3.zero;
        for (int i = 0; i < Segments; i++)
        {
            float th = i / (float)Segments * Mathf.PI * 2f;
            v[i + 1] = new Vector3(Mathf.Cos(th), 0, Mathf.Sin(th));
            t[i * 3] = 0;
            // Each triangle is centre, next rim vertex, current rim vertex. For i = 39, (40 % 40)
            // + 1 = 1 wraps back to the first rim vertex.
            t[i * 3 + 1] = (i + 1) % Segments + 1;
            t[i * 3 + 2] = i + 1;
        }
        _discMesh = new Mesh { name = "Rift_FrostDisc", vertices = v, triangles = t };
        _discMesh.RecalculateBounds();
        return _discMesh;
    }

    private static LineRenderer NewRing(Transform parent, string name, float width, Color c)
    {
        GameObject go = new(name);
        go.transform.SetParent(parent, false);
        LineRenderer lr = go.AddComponent<LineRenderer>();
        lr.loop = true;
        // The points form a local unit circle, so scaling the ring's transform sets its radius.
        lr.useWorldSpace = false;
        lr.positionCount = Segments;
        lr.startWidth = lr.endWidth = width;
        lr.sharedMaterial = LineMat();
        lr.startColor = lr.endColor = c;
        for (int i = 0; i < Segments; i++)
        {
            float th = i / (float)Segments * Mathf.PI * 2f;
            lr.SetPosition(i, new Vector3(Mathf.Cos(th), 0, Mathf.Sin(th)));
        }
        return lr;
    }

    /// <summary>지면에 깔리는 얼음 디스크. 반경만큼 크기를 키운 원형 도형으로 냅니다.</summary>
    private static GameObject CreateDisc(Vector3 pos, float radius)
    {
        GameObject imported = MountainPrefabVFX.Disc(pos, radius);
        if (imported != null)
        {
            // Prefab discs get Prefab = true, which makes DiscView scale the ground along prefab
            // axes and leave the prefab's materials alone.
            DiscView prefabView = imported.AddComponent<DiscView>();
            prefabView.Radius = radius;
            prefabView.FillMat = MountainPrefabVFX.Mat(imported, "Fill");
            prefabView.RuneMat = MountainPrefabVFX.Mat(imported, "Rune");
            prefabView.Ground = imported.transform.Find("Ground");
            prefabView.Prefab = true;
            imported.AddComponent<SmoothFollow>().Target = pos;
            // After 20 s the disc is destroyed even if no end event arrives.
            Object.Destroy(imported, 20f);
            return imported;
        }
        GameObject root = new("Rift_FrostDisc");
        root.transform.position = pos;

        GameObject fill = new("Fill");
        fill.transform.SetParent(root.transform, false);
        fill.transform.localScale = new Vector3(radius, 1, radius);
        fill.AddComponent<MeshFilter>().sharedMesh = DiscMesh();
        // Each disc gets its own fill material so one disc's charge colour does not change the
        // others.
        Material fillMat = NewMat(IceFill);
        fill.AddComponent<MeshRenderer>().material = fillMat;

        LineRenderer rim = NewRing(root.transform, "Rim", 0.25f, IceColor);
        rim.transform.localScale = new Vector3(radius, 1, radius);
        // The ground ring keeps unit scale here, and DiscView sizes and lowers it every frame.
        LineRenderer ground = NewRing(root.transform, "Ground", 0.18f, new Color(IceColor.r, IceColor.g, IceColor.b, 0.55f));
        ground.useWorldSpace = false;

        DiscView view = root.AddComponent<DiscView>();
        view.Radius = radius;
        view.FillMat = fillMat;
        view.Ground = ground.transform;
        root.AddComponent<SmoothFollow>().Target = pos;

        Object.Destroy(root, 20f); // 후속 이벤트가 없을 때의 방어 수명.
        return root;
    }

    /// <summary>
    /// 하늘 높이에서 지면까지 떨어지는 얼음 조각. 지면에 닿으면 멈추고, 끝나면 페이드 없이 사라집니다.
    /// </summary>
    private static System.Collections.IEnumerator ShardFall(GameObject go, Vector3 sky, float groundY, float radius)
    {
        // Shard count is three per unit of radius, kept between 6 and 20. Radius 3.5 gives
        // RoundToInt(10.5) = 10 (rounding to even), and radius 1.2 gives 4, which is raised to 6.
        int count = Mathf.Clamp(Mathf.RoundToInt(radius * 3f), 6, 20);
        List<LineRenderer> shards = new();
        List<Vector3> starts = new();
        for (int i = 0; i < count; i++)
        {
            GameObject shard = new("Shard");
            shard.transform.SetParent(go.transform, false);
            LineRenderer line = shard.AddComponent<LineRenderer>();
            line.positionCount = 2;
            line.useWorldSpace = true;
            line.startWidth = 0.22f;
            line.endWidth = 0.02f; // 끝단(아래)은 가늘게, 수직 방향이라 길게 늘어지는 조각 모양이 됩니다.
            line.sharedMaterial = LineMat();
            line.startColor = new Color(0.9f, 0.98f, 1f, 1f);
            line.endColor = IceColor;
            Vector2 r = Random.insideUnitCircle * radius;
            shards.Add(line);
            // 시작 높이를 조금씩 흩어 착탄 순간이 어긋나게 합니다.
            starts.Add(new Vector3(sky.x + r.x, sky.y + Random.Range(0f, 1.5f), sky.z + r.y));
        }

        // Shards drop at 28 units per second. For a 14-unit drop the loop runs 14 / 28 + 0.2 = 0.7
        // s, which is long enough for a shard that starts up to 1.5 higher to land.
        float fall = Mathf.Max(0.1f, sky.y - groundY);
        for (float t = 0; go != null && t < fall / 28f + 0.2f; t += Time.deltaTime)
        {
            for (int i = 0; i < shards.Count; i++)
            {
                // Clamping to groundY leaves landed shards standing on the ground until the loop
                // ends.
                float y = Mathf.Max(groundY, starts[i].y - 28f * t);
                shards[i].SetPosition(0, new Vector3(starts[i].x, y + 1.1f, starts[i].z)); // 머리
                shards[i].SetPosition(1, new Vector3(starts[i].x, y, starts[i].z));        // 바닥 끝
            }
            yield return null;
        }
        if (go != null)
            Object.Destroy(go);
    }

    // ---- 서리 오브 ----

    /// <summary>실시간 위치를 따르는 얼음 오브. 신규 import 오브 prefab을 우선하고, 없으면 기본 형태로 폴백합니다.</summary>
    private static GameObject CreateOrb(Vector3 pos, float life)
    {
        GameObject imported = MountainPrefabVFX.Orb(pos);
        if (imported != null)
        {
            imported.AddComponent<SmoothFollow>().Target = pos;
            Object.Destroy(imported, life + 3f);
            return imported;
        }
        GameObject shard = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // Removing the sphere's collider keeps the orb purely visual.
        Object.Destroy(shard.GetComponent<Collider>());
        shard.name = "Rift_FrostSeeker";
        shard.transform.position = pos;
        shard.transform.localScale = Vector3.one * 0.7f;
        MeshRenderer mr = shard.GetComponent<MeshRenderer>();
        mr.sharedMaterial = _orbMat ??= NewMat(new Color(0.75f, 0.95f, 1f, 0.9f));
        TrailRenderer trail = shard.AddComponent<TrailRenderer>();
        trail.time = 0.6f;
        trail.startWidth = 0.5f;
        trail.endWidth = 0f;
        trail.sharedMaterial = LineMat();
        trail.startColor = IceColor;
        trail.endColor = new Color(IceColor.r, IceColor.g, IceColor.b, 0f);
        shard.AddComponent<SmoothFollow>().Target = pos;
        // The orb outlives its stated life by 3 s as a backstop for a missing end event.
        Object.Destroy(shard, life + 3f);
        return shard;
    }

    // ---- 서리 기둥 ----

    /// <summary>기둥이 지면에서 솟아오르는 효과와 충돌체를 담습니다.</summary>
    internal static GameObject Platform(MonoBehaviour host, Vector3 floorPos, float radius, float height, float lifetime)
    {
        if (host == null)
            return null;
        GameObject root = new("Rift_IcePlatform");
        root.transform.position = floorPos;
        host.StartCoroutine(PlatformRoutine(host, root, floorPos, radius, height, lifetime));
        // Backstop three seconds past the full routine, in case the host stops the coroutine early.
        Object.Destroy(root, PlatformWarnSeconds + Mathf.Max(lifetime, PlatformRiseSeconds + PlatformSinkSeconds) + 3f);
        return root;
    }

    private static System.Collections.IEnumerator PlatformRoutine(
        MonoBehaviour host, GameObject root, Vector3 floorPos, float radius, float height, float lifetime)
    {
        GameObject warn = MountainPrefabVFX.PillarWarn(floorPos, radius)
            ?? ProceduralVFX.CreateExpandingRing(host, floorPos, radius, radius, IceColor, PlatformWarnSeconds, 0.12f);
        // If root is destroyed during the wait, the coroutine stops at the next check.
        warn.transform.SetParent(root.transform, true); // 경고를 root에 붙여 root와 함께 정리되게 합니다.
        yield return new WaitForSeconds(PlatformWarnSeconds);
        if (root == null)
            yield break;
        Object.Destroy(warn);

        GameObject pillar = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        Mesh cylinder = pillar.GetComponent<MeshFilter>().sharedMesh;
        Object.Destroy(pillar.GetComponent<Collider>());
        pillar.name = "Pillar";
        pillar.transform.SetParent(root.transform, false);
        // Unity's cylinder is 2 units tall with radius 0.5, so this scale gives radius `radius`
        // and height `height`.
        pillar.transform.localScale = new Vector3(radius * 2f, height / 2f, radius * 2f);
        pillar.GetComponent<MeshRenderer>().sharedMaterial = RockMaterial();
        // The primitive's own collider is swapped for a MeshCollider on the same mesh, with a
        // kinematic body so the pillar can be moved by its transform.
        MeshCollider solid = pillar.AddComponent<MeshCollider>();
        solid.sharedMesh = cylinder;
        pillar.AddComponent<Rigidbody>().isKinematic = true;
        pillar.layer = LayerMask.NameToLayer("static_solid");

        GameObject visual = MountainPrefabVFX.Pillar(radius, height);
        // With an imported visual, the cylinder is hidden but stays solid. Otherwise a snow cap
        // disc rides on the pillar's top.
        bool capAtTop = visual == null;
        if (visual != null)
        {
            pillar.GetComponent<MeshRenderer>().enabled = false;
            visual.transform.SetParent(root.transform, false);
        }
        else
        {
            visual = new GameObject("SnowCap");
            visual.transform.SetParent(root.transform, false);
            visual.AddComponent<MeshFilter>().sharedMesh = DiscMesh();
            MeshRenderer capRenderer = visual.AddComponent<MeshRenderer>();
            capRenderer.sharedMaterial = _capMat ??= NewMat(new Color(0.95f, 0.98f, 1f, 0.85f));
            visual.transform.localScale = new Vector3(radius * 0.98f, 1f, radius * 0.98f);
        }
        Audio.ProceduralAudio.PlayGroundBurstSfx(floorPos);

        // Rises from fully buried (offset -height) to flush with the floor.
        yield return Move(root, pillar, visual, capAtTop,
            -height, 0f, height, PlatformRiseSeconds);
        if (root == null)
            yield break;
        // Holds for whatever remains of lifetime after rise and sink; lifetime 5 gives 5 - 1.2 -
        // 1.5 = 2.3 s, and a shorter lifetime gives no hold at all.
        yield return new WaitForSeconds(Mathf.Max(0f, lifetime - PlatformRiseSeconds - PlatformSinkSeconds));
        if (root == null)
            yield break;
        yield return Move(root, pillar, visual, capAtTop,
            0f, -height, height, PlatformSinkSeconds);
        if (root != null)
            Object.Destroy(root);
    }

    private static System.Collections.IEnumerator Move(
        GameObject root, GameObject pillar, GameObject visual, bool capAtTop,
        float fromOffset, float toOffset, float height, float seconds)
    {
        for (float t = 0; root != null && t <= seconds; t += Time.deltaTime)
        {
            float k = Mathf.SmoothStep(0, 1, t / seconds);
            float off = Mathf.Lerp(fromOffset, toOffset, k);
            // Placing the centre at height / 2 + off puts the pillar's base on the floor when off
            // is 0.
            pillar.transform.localPosition = new Vector3(0, height / 2f + off, 0);
            // The procedural cap sits 0.03 above the top face, while an imported visual follows
            // the pillar base offset.
            visual.transform.localPosition = new Vector3(0, capAtTop ? height + off + 0.03f : off, 0);
            yield return null;
        }
    }

    private static Material RockMaterial()
    {
        if (_rockMaterial != null)
            return _rockMaterial;
        // Copies the material of the stone_floor_2x2 prefab and tints it toward blue. Without that
        // prefab, a plain coloured material is used instead.
        GameObject stone = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("stone_floor_2x2") : null;
        Renderer stoneRenderer = stone != null ? stone.GetComponentInChildren<MeshRenderer>(true) : null;
        if (stoneRenderer != null && stoneRenderer.sharedMaterial != null)
        {
            _rockMaterial = new Material(stoneRenderer.sharedMaterial);
            if (_rockMaterial.HasProperty("_Color"))
                _rockMaterial.color *= new Color(0.75f, 0.88f, 1f, 1f);
        }
        else
            _rockMaterial = NewMat(new Color(0.7f, 0.82f, 0.92f, 1f));
        return _rockMaterial;
    }

    // ---- 추종 지오메트리 ----

    /// <summary>반경을 맞춘 디스크를 푸른 채움 메시와 지면에 닿는 회전 룬 원으로 보여줍니다.</summary>
    private class DiscView : MonoBehaviour
    {
        /// <summary>
        /// These fields are filled in by CreateDisc; Ground, FillMat and RuneMat may be null.
        /// </summary>
        internal float Radius;
        internal Material FillMat;
        internal Material RuneMat;
        internal Transform Ground;
        internal bool Prefab;

        /// <summary>
        /// A negative start means no charge is running, so the fill stays unchanged.
        /// </summary>
        private float _chargeStart = -1f;
        private float _chargeLen = 1f;

        internal void BeginCharge(float seconds)
        {
            _chargeStart = Time.time;
            // The length is kept at 0.1 s or more, so the progress division stays bounded.
            _chargeLen = Mathf.Max(0.1f, seconds);
        }

        private void LateUpdate() // Update가 아니라 LateUpdate — 보스가 움직인 프레임에 한 박자 늦어지면 타이밍이 어긋나 보인다.
        {
            // Spins 40 degrees per second around Y only, so the ground ring's vertical offset is
            // unaffected.
            transform.Rotate(0, 40 * Time.deltaTime, 0);
            if (Ground != null)
            {
                // h is the disc's height above ground minus 0.1, so the ring ends up 0.1 above the
                // ground.
                float h = transform.position.y - GroundPoint(transform.position).y - 0.1f;
                Ground.localPosition = new Vector3(0, -h, 0);
                // The prefab ground is scaled on X and Y by the diameter, while the procedural
                // ring is scaled on X and Z by the radius.
                Ground.localScale = Prefab
                    ? new Vector3(Radius * 2f, Radius * 2f, 1f)
                    : new Vector3(Radius, 1f, Radius);
            }
            if (_chargeStart < 0f || FillMat == null)
                return;
            float t = Mathf.Clamp01((Time.time - _chargeStart) / _chargeLen);
            // 충전이 진행될수록 박동이 빨라집니다.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * Mathf.Lerp(8f, 30f, t));
            if (Prefab)
            {
                MountainPrefabVFX.SetAlpha(FillMat, Mathf.Lerp(0.55f, 0.95f, t * pulse), -1f);
                MountainPrefabVFX.SetAlpha(RuneMat, 1f,
                    Mathf.Lerp(1.5f, 3.2f, t * pulse));
            }
            else
                FillMat.color = Color.Lerp(IceFill, IceCharge, t * pulse);
        }

        private void OnDestroy()
        {
            // Only the procedural fill material was created by this code; prefab materials are
            // left in place.
            if (!Prefab && FillMat != null)
                Object.Destroy(FillMat);
        }
    }

    /// <summary>보스를 따라다니는 표식을 부드럽게 미끄러지듯 이동시킵니다. 즉시 옮기면 서버 틱 사이사이 계단식으로 보인다.</summary>
    private class SmoothFollow : MonoBehaviour
    {
        internal Vector3 Target;

        /// <summary>
        /// Each frame closes 1 - e^(-12·dt) of the gap to Target, about 18% at 60 fps, so the speed
        /// does not depend on frame rate.
        /// </summary>
        private void LateUpdate()
            => transform.position = Vector3.Lerp(
                transform.position, Target, 1f - Mathf.Exp(-12f * Time.deltaTime));
    }
}
