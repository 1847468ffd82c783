using UnityEngine;

namespace Rift.Session
{
    /// <summary>
    /// 아레나 진입 직후 추락 방지: 무적(god mode) + 마법 깔개(CapeFeather) 상태이상.
    /// 슬롯 근처에 도착해 착지하거나 최대 40초가 지나면 자동 해제.
    /// </summary>
    internal class ArenaEntryProtection : MonoBehaviour
    {
        private const float MaxSeconds = 40f;
        // 착지 감지는 도착 후에만 유효하다:
        // 슬롯 중심 수평 25m 이내 도달 + 도착 이후 0.5초 지면 유지.
        private const float ArrivalHorizontal = 25f;
        // 도착으로 보려면 슬롯보다 이만큼 위에 있어야 한다(던전은 완화).
        private const float ArrivalMinHeight = 3f;
        private Player _player;
        private Vector3 _slotPos;
        // 던전이면 도착 높이 조건을 완화한다.
        private bool _dungeon;
        private float _minSeconds;
        /// <summary>
        /// Shared by all instances. At -1000, IsRecentlyEntered is false from startup, since
        /// Time.time begins at 0.
        /// </summary>
        private static float _lastBegin = -1000f;
        // 보호 중이거나 최근 15초 안에 진입 보호를 시작했으면 최근 진입으로 본다.
        private const float RecentEntrySeconds = 15f;
        internal static bool IsRecentlyEntered(Player player)
        {
            // Only the local player is ever reported as recently entered.
            if (player == null || player != Player.m_localPlayer) return false;
            return player.GetComponent<ArenaEntryProtection>() != null || Time.time - _lastBegin < RecentEntrySeconds;
        }

        internal static void Begin(Player player, Vector3 slotPos, float minSeconds = 0f)
        {
            // Stamped before the component exists, so the recent-entry window holds even if Start
            // later removes it.
            _lastBegin = Time.time;
            // 기존 보호가 있으면 끊고 다시 시작 — Begin은 리스폰 때도 불린다(이미 보호 중일 수 있음).
            ArenaEntryProtection existing = player.GetComponent<ArenaEntryProtection>();
            if (existing != null) Destroy(existing);
            ArenaEntryProtection protection = player.gameObject.AddComponent<ArenaEntryProtection>();
            protection._slotPos = slotPos;
            protection._minSeconds = minSeconds;
        }

        private void Start()
        {
            _player = GetComponent<Player>();
            if (_player == null)
            {
                Destroy(this);
                return;
            }

            // Timing starts in Start, not in Begin.
            _start = Time.time;
            _dungeon = ArenaEntryHeight.IsDungeonLocal();
            // Recorded so that OnDestroy removes the feather only when this component added it.
            _addedFeather = ArenaFallProtection.Begin(_player);
        }

        private float _arrivedAt = -1f;

        private void Update()
        {
            if (_player == null)
            {
                Destroy(this);
                return;
            }

            // Arrival is latched once; moving away from the slot afterwards does not reset it.
            if (_arrivedAt < 0f)
            {
                // A normal arena needs the player more than 3 m above the slot. A dungeon accepts
                // anything above 1 m below it.
                Vector3 d = _player.transform.position - _slotPos;
                // 던전: 방바닥이 슬롯보다 낮을 수 있으니 높이 조건은 완화(MaxSeconds가 안전망)
                if (new Vector2(d.x, d.z).magnitude < ArrivalHorizontal &&
                    d.y > (_dungeon ? -1f : ArrivalMinHeight))
                    _arrivedAt = Time.time;
            }

            // 도착 후 0.5초가 지나 지면에 있고 최소 시간을 채웠으면 보호를 끝낸다.
            if (_arrivedAt >= 0f && Time.time - _arrivedAt > 0.5f &&
                _player.IsOnGround() && Time.time - _start >= _minSeconds)
            {
                Destroy(this);
                return;
            }

            // This hard cap ends protection even without arrival or landing, and it also overrides
            // a minSeconds above 40.
            if (Time.time - _start >= MaxSeconds)
                Destroy(this);
        }

        private float _start;
        private bool _addedFeather;

        /// <summary>
        /// Runs on every exit path, so god mode is always switched off when the component goes.
        /// </summary>
        private void OnDestroy()
        {
            ArenaFallProtection.End(_player, _addedFeather);
        }
    }
}
