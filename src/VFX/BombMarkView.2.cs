/*
 * Hangs a pulsing mark and a whole-second countdown over the player with the given id, and keeps
 * looking that player up each frame until found. The mark is hidden whenever that player is
 * missing or dead. Create builds the mark and text and places them at once, SetDeadline restarts
 * the clock, and Remove ends the view either with a 0.4 s shrink or right away. Update moves the
 * mark, drives the pulse, text and tick sounds, and removes the view three seconds after the
 * deadline if no one else has.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Audio;
using Rift.Boss;
using UnityEngine;

namespace Rift.VFX
{
    // bomb mark: red mark + countdown above an affected player's head
    internal sealed class BombMarkView : MonoBehaviour
    {
        private Player _player;
        private long _id;
        private SwampJarPrefabVFX.MarkParts _mark;
        private TextMesh _text;
        private float _deadline;
        private float _t;
        private int _lastSec = -1;
        /// <summary>
        /// Set once by Remove. After that Update returns early, so the Shrink coroutine is the only
        /// thing changing the transform.
        /// </summary>
        private bool _removing;

        // marks key on (player, bomb group), so a purge can clear the
        // right mark when one player holds several
        internal int GroupId;

        // the player under the mark, once found
        internal Player Holder { get { return _player; } }

        internal static BombMarkView Create(long playerId, int groupId, float secondsLeft)
        {
            GameObject go = new GameObject("Rift_JarBomb_" + playerId + "_" + groupId);
            var v = go.AddComponent<BombMarkView>();
            v._id = playerId;
            v.GroupId = groupId;
            // The deadline is an absolute Time.time value. For example, at Time.time 100 with
            // secondsLeft 8 it becomes 108, and Update counts down to it.
            v._deadline = Time.time + secondsLeft;
            v._mark = SwampJarPrefabVFX.BombMark(go, go.transform, Vector3.zero);
            v._text = SwampJarPrefabVFX.Text(go.transform, "count", 0.07f, new Vector3(0f, 0.45f, 0f));
            // Placing the view now means it is already above the player on the first frame, if
            // that player can be found yet.
            v.Follow();
            return v;
        }

        // restart the countdown
        internal void SetDeadline(float secondsLeft)
        {
            _deadline = Time.time + secondsLeft;
        }

        internal void Remove(bool purify)
        {
            if (_removing) return;
            _removing = true;
            // A coroutine cannot start on an inactive object, so an inactive view is destroyed at
            // once even when purify is set.
            if (purify && gameObject.activeInHierarchy) StartCoroutine(Shrink());
            else Object.Destroy(gameObject);
        }

        private IEnumerator Shrink()
        {
            for (float t = 0f; t < 0.4f; t += Time.deltaTime)
            {
                transform.localScale = Vector3.one * (1f - t / 0.4f);
                yield return null;
            }
            Object.Destroy(gameObject);
        }

        private void Follow()
        {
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
            // Urgency ramps up over the last ten seconds: left 10 gives 0, left 4 gives 0.6, and
            // anything past the deadline is clamped to 1.
            SwampJarPrefabVFX.PulseMark(_mark, _t, Mathf.Clamp01(1f - left / 10f));
            // Rounding up means 2.3 s left shows 3. Once the deadline passes, the display stays at
            // 0.
            int sec = Mathf.CeilToInt(Mathf.Max(0f, left));
            // Text and tick only change when the shown second changes. Because _lastSec starts at
            // -1, the first frame always writes the text.
            if (sec != _lastSec)
            {
                _lastSec = sec;
                _text.text = sec.ToString();
                _text.color = new Color(1f, 0.3f, 0.25f);
                // ticks only while the marked player is present
                if (sec > 0 && sec <= 10 && _player != null) SwampJarAudio.PlayTick(transform.position);
            }
            SwampJarPrefabVFX.Billboard(_text.transform);

            // fallback removal shortly after the deadline has passed
            if (left < -3f) Remove(false);
        }
    }
}
