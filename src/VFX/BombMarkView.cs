/*
 * Shows a bomb mark and a whole-second countdown above a player found by id. Create builds both
 * parts, sets an absolute deadline and places the view at once. Update then follows the player,
 * pulses the mark harder as the deadline nears, rewrites the number only when it changes, and
 * removes the view three seconds after the deadline.
 */
using System.Collections;
using Rift.Audio;
using UnityEngine;

namespace Rift.VFX
{
    /// <summary>
    /// 플레이어 머리 위를 따라다니는 폭탄 표식과 남은 초 표시. 시간이 지나고 3초 뒤 스스로 사라진다.
    /// </summary>
    internal sealed class BombMarkView : MonoBehaviour
    {
        private Player _player;
        private long _id;
        private SwampJarPrefabVFX.MarkParts _mark;
        private TextMesh _text;
        private float _deadline;
        private float _t;
        private bool _removing;
        /// <summary>
        /// Starts at -1 so the first Update always writes the text, since a real count is never
        /// negative.
        /// </summary>
        private int _lastSec = -1;

        internal int GroupId;

        internal Player Holder { get { return _player; } }

        internal static BombMarkView Create(long playerId, int groupId, float secondsLeft)
        {
            var go = new GameObject("Rift_JarBomb_" + playerId + "_" + groupId);
            var v = go.AddComponent<BombMarkView>();
            v._id = playerId;
            v.GroupId = groupId;
            v._deadline = Time.time + secondsLeft;
            v._mark = SwampJarPrefabVFX.BombMark(go, go.transform, Vector3.zero);
            v._text = SwampJarPrefabVFX.Text(go.transform, "count", 0.07f, new Vector3(0f, 0.45f, 0f));
            v.Follow();
            return v;
        }

        internal void SetDeadline(float secondsLeft) { _deadline = Time.time + secondsLeft; }

        /// <summary>
        /// Only the first call has an effect. A coroutine cannot run on an inactive object, so an
        /// inactive view is destroyed at once instead of shrinking.
        /// </summary>
        internal void Remove(bool purify)
        {
            if (_removing) return;
            _removing = true;
            if (purify && gameObject.activeInHierarchy) StartCoroutine(Shrink());
            else UnityEngine.Object.Destroy(gameObject);
        }

        private IEnumerator Shrink()
        {
            for (float t = 0f; t < 0.4f; t += Time.deltaTime)
            {
                transform.localScale = Vector3.one * (1f - t / 0.4f);
                yield return null;
            }
            UnityEngine.Object.Destroy(gameObject);
        }

        private void Follow()
        {
            // The player is looked up by id until found. While the player is missing or dead, the
            // mark root is hidden and the position is left where it was.
            if (_player == null) _player = SwampJarVFX.FindPlayer(_id);
            bool alive = _player != null && !_player.IsDead();
            if (_mark.Root != null && _mark.Root.activeSelf != alive) _mark.Root.SetActive(alive);
            if (alive) transform.position = _player.transform.position + Vector3.up * 2.3f;
        }

        private void Update()
        {
            if (_removing) return;
            _t += Time.deltaTime;
            Follow();

            float left = _deadline - Time.time;
            // Level goes from 0 at 10 s or more left to 1 at the deadline; 4 s left gives 0.6.
            SwampJarPrefabVFX.PulseMark(_mark, _t, Mathf.Clamp01(1f - left / 10f));

            // Rounds up and stops at 0, so 2.4 s left shows 3.
            int sec = Mathf.CeilToInt(Mathf.Max(0f, left));
            if (sec != _lastSec)
            {
                _lastSec = sec;
                _text.text = sec.ToString();
                _text.color = new Color(1f, 0.3f, 0.25f);
                if (sec > 0 && sec <= 10 && _player != null) SwampJarAudio.PlayTick(transform.position);
            }
            SwampJarPrefabVFX.Billboard(_text.transform);

            // The view keeps showing 0 for three seconds past the deadline, then is destroyed
            // without shrinking.
            if (left < -3f) Remove(false);
        }
    }
}
