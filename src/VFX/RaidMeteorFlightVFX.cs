using System.Collections;
using Rift.Audio;
using Rift.Boss;
using UnityEngine;

namespace Rift.VFX
{
    // 메테오 두 개의 낙하·충돌·쇼크웨이브 이팩트. 개체는 중력과 무관하게 계산된 궤도대로 낙하하고, 바위 조각은
    // 낙하 중에 회전하며, 꼬리 잔상은 충돌 직후 분리되어 짧게 이어진다.
    internal static class RaidMeteorFlightVFX
    {
        private const float MeteorDiameter = 5f; // 보스용 메테오 지름
        private const float StartHeight = 34f; // 낙하 시작 높낮이 — 메테오가 눈에 보이도록 보스보다 높게
        private const float SummonPull = 0.6f; // 소환 구름 쪽으로 끌리는 정도
        private const float RollSpeed = 70f; // 낙하 중 구체가 굴러가는 각속도(도/초)
        private const float TrailLinger = 2.5f;
        private const float ImpactScale = 1.2f;
        private const float ImpactLife = 5f; // 충돌 이팩트 파티클이 남아 있는 시간
        private const float ShieldImpactLife = 3f;
        private const float RippleSeconds = 2.5f;
        private const float ShockFadeFrom = 0.7f;

        internal static GameObject Fall(BossPhaseController owner, RaidMeteorVFX.State st, int id, Vector3 ground, float fallSec)
        {
            // Only indices 0 (curse meteor) and 1 (shield meteor) are valid; they index the
            // two-slot Meteors and Trails arrays, so any other id returns null before touching
            // state.
            if (id < 0 || id > 1) return null;

            // 이 메테오의 원(하늘〔저주〕/구〔보호막〕)은 낙하가 끝나면 사라진다.
            float fall = Mathf.Max(0.3f, fallSec);
            // Each meteor drives its own circle's fill timer; ending it at landing time makes the
            // disc finish filling exactly when the meteor arrives.
            RaidVfxUtil.FillTimer timer = id == 0 ? st.CurseFill : st.ShieldFill;
            if (timer != null) timer.EndAt(Time.time + fall);

            // 예전 메테오·꼬리가 남아 있으면 치운다.
            RaidVfxUtil.Kill(st.Meteors[id]);
            DetachTrail(st.Trails[id]);
            st.Meteors[id] = st.Trails[id] = null;

            // 이 메테오의 충돌 지점 — 저주는 지면 바로 위, 보호막은 자기 원 바로 위.
            const float ContactHeight = 2.5f; // 지면 위로 이만큼 떠 있는 지점에 충돌
            // The shield meteor stops at the sky circle height plus the contact offset, e.g. 14 +
            // 2.5 = 16.5 above ground, instead of reaching the floor.
            Vector3 contact = id == 0 ? ground + Vector3.up * ContactHeight : ground + Vector3.up * (RaidMeteorVFX.ShieldSkyHeight + ContactHeight);

            // 시작점은 소환 구름 쪽으로 끌려 있고, 거기서 비스듬히 접근한다.
            Vector3 start = ground + Vector3.up * StartHeight;
            // Only the horizontal offset toward the summon cloud is used, so the start stays at
            // StartHeight; with a cloud 10 m to the side the start shifts 6 m that way.
            if (st.HasSummon)
            {
                Vector3 outward = st.SummonCenter - ground;
                outward.y = 0f;
                start += outward * SummonPull;
            }
            Vector3 dir = (contact - start).normalized;

            GameObject prefab = RaidBundle.Get("Yagluth_Meteor_Core");
            // The falling state is cleared before this check, so a missing prefab leaves both
            // slots empty instead of keeping the old meteor.
            if (prefab == null) return null;

            // 진행 반대 방향을 윗방향으로 — 꼬리가 뒤로 뻗는다.
            GameObject root = new GameObject("Rift_RaidMeteor");
            root.transform.position = start;
            // Pointing the prefab's up axis against the direction of travel makes the trail
            // stretch behind the meteor.
            root.transform.rotation = Quaternion.FromToRotation(Vector3.up, -dir);
            // This is a safety lifetime in case Impact or Clear never removes the meteor.
            GameObject.Destroy(root, 60f);

            GameObject obj = GameObject.Instantiate(prefab, root.transform);
            obj.transform.localPosition = Vector3.zero;
            obj.transform.localRotation = Quaternion.identity;
            obj.transform.localScale = Vector3.one * MeteorDiameter;
            Transform rock = obj.transform.Find("Rock");

            GameObject trailPrefab = RaidBundle.Get("Yagluth_Meteor_Trail");
            if (trailPrefab != null)
            {
                GameObject trail = GameObject.Instantiate(trailPrefab, root.transform);
                trail.transform.localPosition = Vector3.zero;
                trail.transform.localRotation = Quaternion.identity;
                trail.transform.localScale = Vector3.one * MeteorDiameter;
                st.Trails[id] = trail;
            }
            st.Meteors[id] = root;
            // The coroutine runs on the owner, so it stops when the owner is destroyed; the loop
            // also ends once root is destroyed.
            owner.StartCoroutine(FallRoutine(root, rock, start, contact, fall));
            return root;
        }

        private static IEnumerator FallRoutine(GameObject root, Transform rock, Vector3 start, Vector3 end, float fall)
        {
            // 굴러가는 축 — 낙하 방향에 수직
            Vector3 axis = Vector3.Cross(Vector3.up, end - start);
            // When the fall is almost vertical the cross product is near zero and can't be
            // normalized, so a fixed axis is used instead.
            if (axis.sqrMagnitude < 0.001f) axis = Vector3.right;
            axis.Normalize();
            float t = 0f;
            while (root != null)
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / fall); // 가속 낙하처럼(점점 빨라짐)
                // The eased parameter k(0.5+0.5k) goes 0, 0.375, 1 at k = 0, 0.5, 1, so speed
                // rises through the fall and the meteor lands exactly at end. After that it stays
                // at end until it is removed.
                root.transform.position = Vector3.LerpUnclamped(start, end, k * (0.5f + 0.5f * k));
                if (rock != null) rock.Rotate(axis, RollSpeed * Time.deltaTime, Space.World);
                yield return null;
            }
        }

        // — 꼬리 잔상: 충돌 직후 분리, 새 입자 생성 중단(이미 뿌려진 것은 제 수명으로 사라진다), 잠시 뒤 정리
        internal static void DetachTrail(GameObject trail)
        {
            if (trail == null) return;
            // Unparenting first keeps the trail alive when the meteor root is destroyed right
            // after this.
            trail.transform.SetParent(null);
            RaidVfxUtil.StopParticles(trail);
            // 줄기는 분리하면서 바로 끈다.
            Transform streak = trail.transform.Find("Streak");
            if (streak != null) streak.gameObject.SetActive(false);
            GameObject.Destroy(trail, TrailLinger);
        }

        // — 충돌: 보스 메테오는 낙하체를 치우고 이팩트, 보호막 메테오는 구에 막혀 멈추고 구가 방패 이펙트로 반응
        internal static GameObject Impact(BossPhaseController owner, RaidMeteorVFX.State st, int id, Vector3 ground)
        {
            if (id < 0 || id > 1) return null;

            // The trail has to be detached before the meteor is killed; otherwise it is destroyed
            // with its parent and the after-image disappears at once.
            DetachTrail(st.Trails[id]);
            RaidVfxUtil.Kill(st.Meteors[id]);
            st.Meteors[id] = st.Trails[id] = null;

            // 이 충돌로 원이 끝난 셈 — 표시기를 맞춘다.
            RaidVfxUtil.FillTimer timer = id == 0 ? st.CurseFill : st.ShieldFill;
            // The timer is ended at the current time in case the impact arrives earlier than the
            // planned fall time.
            if (timer != null) timer.EndAt(Time.time);
            // 소환 구름도 충돌과 함께 사라진다.
            if (st.Summon != null)
            {
                RaidVfxUtil.FadeAndDestroy(owner, st.Summon, 1.5f);
                st.Summon = null;
            }

            if (id == 0)
            {
                GameObject impact = RaidVfxUtil.Spawn("Yagluth_Meteor_Impact", ground, Quaternion.identity, ImpactLife);
                if (impact != null) impact.transform.localScale = Vector3.one * ImpactScale;
                RaidVfxUtil.Shake(ground, 1.6f, 60f); // 지면에 닿으니 흔들림은 좀 크게
                return impact;
            }

            // The shield centre is used only while the shield exists; otherwise the impact is
            // placed above the given ground point at the same sky height.
            Vector3 skyCenter = st.Shield != null ? st.ShieldCenter + Vector3.up * RaidMeteorVFX.ShieldSkyHeight : ground + Vector3.up * RaidMeteorVFX.ShieldSkyHeight;
            GameObject hit = RaidVfxUtil.Spawn("Raid_ShieldImpact", skyCenter, Quaternion.identity, ShieldImpactLife);
            Block(owner, st, skyCenter);
            RaidVfxUtil.Shake(skyCenter, ImpactScale, 50f);
            return hit;
        }

        // 보호막이 메테오를 저지 — 아직 막지 않았으면 막는 반응을 보이고, 약하게 흔든다.
        internal static void ShieldBlock(BossPhaseController owner, RaidMeteorVFX.State st, Vector3 ground)
        {
            Vector3 skyCenter = (st.Shield != null ? st.ShieldCenter : ground) + Vector3.up * RaidMeteorVFX.ShieldSkyHeight;
            // Block also checks ShieldBlocked, so a block event together with a shield impact
            // plays the reaction only once and only the shake repeats.
            if (!st.ShieldBlocked) Block(owner, st, skyCenter);
            RaidVfxUtil.Shake(skyCenter, SummonPull, 50f);
        }

        // 보호막 구가 메테오를 막는 반응 — 방패 이펙트 한 방 + 메테오가 닿은 자리에서 퍼지는 물결
        private static void Block(BossPhaseController owner, RaidMeteorVFX.State st, Vector3 contact)
        {
            // The flag is set before any early return, so a shield without barrier renderers still
            // counts as blocked and is not retried.
            if (st.ShieldBlocked || st.Shield == null) return;
            st.ShieldBlocked = true;
            RaidVfxUtil.PlayChild(st.Shield, "Block");

            Renderer[] barrier = st.Barrier;
            if (barrier == null || barrier.Length == 0) return;
            Transform barrierT = st.Shield.transform.Find("Barrier");
            Vector3 local = barrierT != null ? barrierT.InverseTransformPoint(contact) : Vector3.zero;
            // The ripple centre is the contact point in the barrier's local XZ plane, packed into
            // the first two components.
            RaidVfxUtil.SetVector(barrier, "_RippleCenter", new Vector4(local.x, local.z, 0f, 0f));
            owner.StartCoroutine(RippleRoutine(st.Shield, barrier));
        }

        private static IEnumerator RippleRoutine(GameObject shield, Renderer[] barrier)
        {
            for (float t = 0f; t < RippleSeconds && shield != null; t += Time.deltaTime)
            {
                RaidVfxUtil.SetFloat(barrier, "_RippleTime", t);
                yield return null;
            }
            // Setting -1 returns the barrier to hidden, the same value ShowShield starts from.
            if (shield != null) RaidVfxUtil.SetFloat(barrier, "_RippleTime", -1f);
        }

        // — 화염 쇼크웨이브: 충돌 지점에서 지름 1m로 나타나 바깥으로 번지며 경기장을 덮을 만큼 커진 뒤 사라진다.
        //   speed가 0 이하이면 기본값으로 연출한다.
        internal static GameObject Shockwave(BossPhaseController owner, RaidMeteorVFX.State st, Vector3 ground, float speed)
        {
            RaidVfxUtil.Kill(st.Shockwave);
            // A lifetime of -1 leaves removal to ShockRoutine or to the fallback fade below.
            GameObject go = RaidVfxUtil.Spawn("Yagluth_Meteor_Shockwave", ground, Quaternion.identity, -1f);
            st.Shockwave = go;
            if (go == null) return null;

            Transform ring = go.transform.Find("Ring");
            if (ring == null)
            {
                RaidVfxUtil.FadeAndDestroy(owner, go, 1.5f);
                return go;
            }
            Transform wall = ring.Find("Wall");
            Renderer ringR = ring.GetComponent<Renderer>();
            Renderer wallR = wall != null ? wall.GetComponent<Renderer>() : null;
            Renderer[] fade = ringR != null && wallR != null ? new[] { ringR, wallR }
                : ringR != null ? new[] { ringR }
                : wallR != null ? new[] { wallR } : new Renderer[0];

            // Arena radius plus the distance from its anchor covers the far edge from an
            // off-centre impact, e.g. radius 30 with an impact 10 m off centre gives 40.
            float maxR = RaidVfxUtil.ArenaRadius(ground, 35f, out Vector3 anchor) + new Vector2(ground.x - anchor.x, ground.z - anchor.z).magnitude;
            // Both speed and radius are floored at 5, so the duration (maxR - 1) / speed stays
            // positive and finite.
            owner.StartCoroutine(ShockRoutine(go, ring, fade, Mathf.Max(5f, speed > 0f ? speed : 40f), Mathf.Max(5f, maxR)));
            return go;
        }

        // 벽에 닿을 때까지만이 아니라 원이 경기장을 완전히 덮을 만큼 커진 뒤 사라진다
        private static IEnumerator ShockRoutine(GameObject go, Transform ring, Renderer[] fade, float speed, float maxR)
        {
            const float startR = 1f;
            float duration = (maxR - startR) / speed;
            for (float t = 0f; t < duration && go != null; t += Time.deltaTime)
            {
                float k = t / duration;
                float r = Mathf.Lerp(startR, maxR, k);
                if (ring != null) ring.localScale = new Vector3(r, 1f, r);
                // ShockFadeFrom 지점부터 끝까지 옅어진다.
                float alpha = k < ShockFadeFrom ? 1f : 1f - (k - ShockFadeFrom) / (1f - ShockFadeFrom);
                RaidVfxUtil.SetAlpha(fade, alpha);
                yield return null;
            }
            if (go == null) yield break;
            RaidVfxUtil.SetAlpha(fade, 0f);
            // Destruction is delayed one second so the particles already emitted can finish.
            RaidVfxUtil.StopParticles(go);
            GameObject.Destroy(go, 1f);
        }
    }
}
