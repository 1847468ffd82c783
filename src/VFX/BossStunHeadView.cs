/*
 * Shows a stun marker above a boss's head. About every 0.25 s, Poll reads the networked
 * "Rift_StunUntil" value and checks it against the current time. While the stun holds and the boss
 * lives, the bundle prefab is spawned and placed each LateUpdate. When the stun ends, emission
 * stops and the marker is destroyed after a 1.5 s fade. Attach adds at most one view per object.
 */
using UnityEngine;
using Rift.Boss;
using Rift.Boss.Skills;

namespace Rift.VFX
{
    internal sealed class BossStunHeadView : MonoBehaviour
    {
        private const float PollSeconds = 0.25f;
        private const float FadeSeconds = 1.5f;

        private Character _boss;
        private ZNetView _nview;
        private float _next;
        private float _destroyAt;
        private GameObject _root;

        internal static void Attach(Component owner)
        {
            if (owner != null && owner.GetComponent<BossStunHeadView>() == null)
                owner.gameObject.AddComponent<BossStunHeadView>();
        }

        private void Awake()
        {
            _boss = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
        }

        private void Update()
        {
            // A pending fade-out removal is checked every frame, not only on polls.
            if (_destroyAt > 0f && Time.time >= _destroyAt)
                DestroyRoot();
            if (Time.time < _next) return;
            _next = Time.time + PollSeconds;
            Poll();
        }

        private void Poll()
        {
            ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (zdo == null || ZNet.instance == null) return;
            bool active = _boss != null && !_boss.IsDead() &&
                          BossStunMath.IsActive(zdo.GetLong("Rift_StunUntil", 0L), PlainsSkillCommon.NowMs());
            if (active)
            {
                // A shown marker that is not fading is left alone. If a fading marker is hit by a
                // new stun, it is replaced so the start burst plays again.
                if (_root != null && _destroyAt <= 0f) return;
                DestroyRoot();
                Spawn();
            }
            else if (_root != null && _destroyAt <= 0f)
            {
                foreach (ParticleSystem ps in _root.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                _destroyAt = Time.time + FadeSeconds;
            }
        }

        private void Spawn()
        {
            GameObject prefab = BossStunHeadBundle.GetPrefab();
            if (prefab == null) return;
            _root = Instantiate(prefab);
            _root.name = BossStunHeadBundle.PrefabName;
            Place();
            Transform start = _root.transform.Find("Start");
            ParticleSystem burst = start != null ? start.GetComponent<ParticleSystem>() : null;
            if (burst != null) burst.Play(true);
        }

        private void LateUpdate()
        {
            if (_root != null && _boss != null) Place();
        }

        private void Place()
        {
            Vector3 top = _boss.GetTopPoint();
            // The marker scales with the boss's height above its own pivot and is lifted by an
            // amount derived from that scale.
            float scale = BossStunMath.Scale(top.y - transform.position.y);
            _root.transform.localScale = Vector3.one * scale;
            _root.transform.position = top + Vector3.up * BossStunMath.Lift(scale);
        }

        private void DestroyRoot()
        {
            if (_root != null) Destroy(_root);
            _root = null;
            // A zero _destroyAt means no fade-out is pending.
            _destroyAt = 0f;
        }

        private void OnDestroy() => DestroyRoot();
    }
}
