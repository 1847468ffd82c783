/*
 * Shows a jar above the player with the given id and runs it through empty, filling, full and bomb
 * stages against an absolute Time.time deadline. Create reads the fill time and contagion
 * threshold from the owner's "poison_jar" phase parameters, builds the jar, and clears it with
 * Reset. Outside calls to SetFilling, SetFull, Pour and Restart push the jar's state. Update
 * animates filling between reports, enters the bomb stage once the clock crosses the threshold,
 * and refreshes the countdown. While the local player is the holder, their filling state is
 * mirrored into the static MireJarView.LocalFilling, which is cleared on reset, on full and on
 * destroy.
 */
using System.Collections;
using System.Collections.Generic;
using Rift.Audio;
using Rift.Boss;
using Rift.Config;
using UnityEngine;

namespace Rift.VFX
{
    // Jar hovering above the holder's head: it fills, turns full, and once
    // its clock reaches the contagion point it pulses red under a bomb mark
    // with a countdown.
    internal sealed class HeadJarView : MonoBehaviour
    {
        private BossPhaseController _owner;
        /// <summary>
        /// This default and _contagionFrom are both overwritten in Create from the phase
        /// parameters.
        /// </summary>
        private float _fillSeconds = 2f;
        // the bomb stage starts at this many seconds left on the jar's
        // clock; 0 or less starts it right away
        private float _contagionFrom = 10f;
        private Player _player;
        private SwampJarPrefabVFX.HeadParts _parts;
        private SwampJarPrefabVFX.MarkParts _mark;
        private TextMesh _text;
        private AudioSource _loop;
        private long _id;
        private float _deadline;
        private float _progress;
        private float _t;
        private int _lastSec = -1;
        private bool _filling;
        private bool _full;
        private bool _bomb;
        private bool _warned;
        private bool _removing;
        /// <summary>
        /// Set only in Create. Reset leaves it alone, so a jar without a bomb stage keeps that
        /// through Restart and Pour.
        /// </summary>
        private bool _noBomb;

        private static readonly Color EmptyColor = SwampJarPrefabVFX.Glass;
        private static readonly Color FullColor = new Color(0.62f, 0.3f, 0.95f, 0.75f);
        private static readonly Color BombColor = new Color(0.85f, 0.15f, 0.35f, 0.8f);

        // the player carrying the jar, once found
        internal Player Holder { get { return _player; } }
        // the jar has entered its bomb stage
        internal bool InBombPhase { get { return _bomb; } }

        // secondsLeft < 0 marks a jar without a bomb stage; its magnitude
        // is the window
        internal static HeadJarView Create(BossPhaseController owner, long id, float secondsLeft)
        {
            GameObject go = new GameObject("Rift_JarHead_" + id);
            var v = go.AddComponent<HeadJarView>();
            v._owner = owner;
            v._id = id;
            // For example, -6 becomes a jar with no bomb stage and a 6-second window.
            v._noBomb = secondsLeft < 0f;
            secondsLeft = Mathf.Abs(secondsLeft);
            var carry = owner.PhaseParams("poison_jar");
            // The 0.1 floor keeps Update's fill step, deltaTime / _fillSeconds, from dividing by
            // zero or running away.
            v._fillSeconds = Mathf.Max(0.1f, (float)RiftJson.GetNum(carry, "fillSeconds", 2d));
            v._contagionFrom = (float)RiftJson.GetNum(carry, "contagionFromSeconds", 10d);
            v._parts = SwampJarPrefabVFX.HeadJar(go);
            v._text = SwampJarPrefabVFX.Text(go.transform, "count", 0.07f, new Vector3(0f, 0.95f, 0f));
            v.Reset(secondsLeft);
            SwampJarPrefabVFX.Burst(go.transform, new Vector3(0f, 0.3f, 0f), SwampJarPrefabVFX.Yellow,
                12, 1.5f, 0.6f, 0.15f);
            v.Follow();
            return v;
        }

        // empty again for a new countdown
        private void Reset(float secondsLeft)
        {
            _deadline = Time.time + secondsLeft;
            _progress = 0f;
            // Clearing _bomb and _warned lets the next Update re-enter the bomb stage, and warn
            // again, if the new clock is already under the threshold.
            _warned = _bomb = _full = _filling = false;
            _lastSec = -1;
            StopFillLoop();
            // The mark was built under this object by EnterBomb. Dropping it here means a new
            // countdown starts with no red mark.
            if (_mark != null) { Object.Destroy(_mark.Root); _mark = null; }
            SwampJarPrefabVFX.SetHeadFill(_parts, 0f);
            // Bundle jars are tinted through intensity rather than colour, so only the fallback
            // body gets its colour reset.
            if (!_parts.Bundle) SwampJarPrefabVFX.SetCol(_parts.Body, EmptyColor);
            SwampJarPrefabVFX.SetFloat(_parts.Body, SwampJarPrefabVFX.Intensity_, 1f);
            if (_parts.FullGlow != null) _parts.FullGlow.SetActive(false);
            if (_parts.FillSplash != null) _parts.FillSplash.SetActive(false);
            SetLocalFilling(false);
        }

        private bool IsLocalHolder =>
            Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == _id;

        private void SetLocalFilling(bool on)
        {
            // Only the view over the local holder writes the shared flag, so a jar over another
            // player never changes it.
            if (IsLocalHolder) MireJarView.LocalFilling = on;
        }

        // carry on a new holder, ball empty again
        internal void Restart(float secondsLeft)
        {
            Reset(secondsLeft);
        }

        // fill stage, reported while the holder fills
        internal void SetFilling(bool filling, float progress)
        {
            // Once the jar is full, filling reports are ignored until Reset clears _full.
            if (_full) return;
            _filling = filling;
            _progress = Mathf.Clamp01(progress);
            SwampJarPrefabVFX.SetHeadFill(_parts, _progress);
            if (_parts.FillSplash != null) _parts.FillSplash.SetActive(filling);
            SetLocalFilling(filling);
            if (filling)
            {
                // The loop is started only once, and later reports with filling true keep using
                // it.
                if (_loop == null) _loop = SwampJarAudio.StartLoop("swamp_jar_fill_loop", transform);
            }
            else StopFillLoop();
        }

        // full: a positive secondsLeft re-syncs the clock
        internal void SetFull(float secondsLeft)
        {
            _full = true;
            _filling = false;
            _progress = 1f;
            // A zero or negative value keeps the current clock running unchanged.
            if (secondsLeft > 0f) _deadline = Time.time + secondsLeft;
            StopFillLoop();
            SwampJarPrefabVFX.SetHeadFill(_parts, 1f);
            if (!_parts.Bundle) SwampJarPrefabVFX.SetCol(_parts.Body, FullColor);
            if (_parts.FullGlow != null) _parts.FullGlow.SetActive(true);
            if (_parts.FillSplash != null) _parts.FillSplash.SetActive(false);
            SetLocalFilling(false);
            SwampJarAudio.Play("swamp_jar_full", transform.position, 0f);
        }

        // pour arc then a fresh empty ball for the next carry
        internal void Pour(float secondsLeft, Vector3 mouth)
        {
            SwampJarAudio.Play("swamp_jar_pour", mouth, 0f);
            StartCoroutine(PourArc(mouth));
            // StartCoroutine runs PourArc up to its first yield, so the arc's start point is taken
            // before Reset empties the jar. After that the arc flies on by itself.
            Reset(secondsLeft);
        }

        private IEnumerator PourArc(Vector3 mouth)
        {
            Vector3 from = transform.position + Vector3.up * 0.3f;
            var go = new GameObject("Rift_JarPourArc");
            Material m;
            SwampJarPrefabVFX.Prim(go, go.transform, PrimitiveType.Sphere, "drop",
                new Color(SwampJarPrefabVFX.Purple.r, SwampJarPrefabVFX.Purple.g, SwampJarPrefabVFX.Purple.b, 0.9f),
                Vector3.zero, Vector3.one * 0.35f, out m);
            for (float t = 0f; t < 0.6f && go != null; t += Time.deltaTime)
            {
                float k = t / 0.6f;
                Vector3 p = Vector3.Lerp(from, mouth, k);
                // The sine peaks at k = 0.5, lifting the drop 1.2 units above the straight line
                // halfway along and bringing it back to the mouth at the end.
                p.y += Mathf.Sin(k * Mathf.PI) * 1.2f; // arcs over the gap
                go.transform.position = p;
                yield return null;
            }
            if (go != null) Object.Destroy(go);
        }

        // shrink out when purified, otherwise vanish at once
        internal void Remove(bool purify)
        {
            if (_removing) return;
            _removing = true;
            StopFillLoop();
            // As in the bomb mark, an inactive object cannot run the shrink coroutine and is
            // destroyed at once.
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

        private void StopFillLoop()
        {
            if (_loop != null) SwampJarAudio.StopLoop(_loop);
            _loop = null;
        }

        private void OnDestroy()
        {
            StopFillLoop();
            // Clears the shared flag in case the jar is destroyed while the local holder is still
            // filling.
            SetLocalFilling(false);
        }

        private void Follow()
        {
            if (_player == null) _player = SwampJarVFX.FindPlayer(_id);
            bool alive = _player != null && !_player.IsDead();
            if (_parts.Root != null && _parts.Root.activeSelf != alive) _parts.Root.SetActive(alive);
            if (alive) transform.position = _player.transform.position + Vector3.up * 2.3f;
        }

        private void Update()
        {
            if (_removing) return;
            _t += Time.deltaTime;
            Follow();
            // The deadline is absolute, so time spent here still comes off the clock once the
            // holder appears.
            if (_player == null) return; // no holder found yet: frozen, not counting

            if (_filling && !_full)
            {
                // The local fill stops at 0.999, so only SetFull marks the jar as truly full. With
                // fillSeconds 2 at 60 fps, progress rises by about 0.0083 per frame.
                _progress = Mathf.Min(0.999f, _progress + Time.deltaTime / _fillSeconds);
                SwampJarPrefabVFX.SetHeadFill(_parts, _progress);
                if (_parts.Bundle)
                    SwampJarPrefabVFX.SetFloat(_parts.Body, SwampJarPrefabVFX.Intensity_, Mathf.Lerp(1f, 1.3f, _progress));
                else
                    SwampJarPrefabVFX.SetCol(_parts.Body, new Color(SwampJarPrefabVFX.Glass.r, SwampJarPrefabVFX.Glass.g,
                        SwampJarPrefabVFX.Glass.b, Mathf.Lerp(SwampJarPrefabVFX.Glass.a, 0.5f, _progress)));
            }

            float left = _deadline - Time.time;
            // the bomb stage starts once the clock reaches _contagionFrom;
            // jars without a bomb stage never enter it
            if (!_noBomb && (_contagionFrom <= 0f || left <= _contagionFrom) && !_bomb) EnterBomb();

            // the pulse speeds up as the ball's clock runs out
            if (_bomb)
            {
                // With _contagionFrom 10 and 5 s left, urgency is 0.5. A threshold of zero or less
                // measures urgency over 30 s instead, and the floor of 1 avoids tiny divisors. The
                // pulse speeds up from 4 to 14 rad/s as urgency rises.
                float urgency = Mathf.Clamp01(1f - left / Mathf.Max(1f, _contagionFrom > 0f ? _contagionFrom : 30f));
                float pulse = 0.5f + 0.5f * Mathf.Sin(_t * Mathf.Lerp(4f, 14f, urgency));
                if (!_parts.Bundle)
                    SwampJarPrefabVFX.SetCol(_parts.Body,
                        Color.Lerp(_full ? FullColor : EmptyColor, BombColor, 0.4f + 0.6f * pulse));
                else
                    SwampJarPrefabVFX.SetFloat(_parts.Body, SwampJarPrefabVFX.Intensity_, 1f + pulse);
                if (_mark != null) SwampJarPrefabVFX.PulseMark(_mark, _t, urgency);
            }
            else if (_full && _parts.Bundle)
                SwampJarPrefabVFX.SetFloat(_parts.Body, SwampJarPrefabVFX.Intensity_, 1.6f + 0.3f * Mathf.Sin(_t * 4f));

            int sec = Mathf.CeilToInt(Mathf.Max(0f, left));
            if (sec != _lastSec)
            {
                _lastSec = sec;
                _text.text = sec.ToString();
                _text.color = _bomb ? new Color(1f, 0.3f, 0.25f) : new Color(1f, 0.85f, 0.4f);
                // Ticks sound only in the bomb stage, during its last ten seconds.
                if (_bomb && sec > 0 && sec <= 10) SwampJarAudio.PlayTick(transform.position);
            }
            SwampJarPrefabVFX.Billboard(_text.transform);
        }

        // bomb stage: red mark above the jar; the local holder is warned once
        private void EnterBomb()
        {
            _bomb = true;
            // The mark sits 0.85 up, under this object, so it follows the jar and goes away with
            // it.
            if (_mark == null) _mark = SwampJarPrefabVFX.BombMark(gameObject, transform, new Vector3(0f, 0.85f, 0f));
            Player local = Player.m_localPlayer;
            // _warned makes the local holder's warning happen once per countdown. Reset clears it
            // again.
            if (!_warned && local != null && _player == local)
            {
                _warned = true;
                SwampJarVFX.Guide(_owner, "rift_jar_warn10");
            }
        }
    }
}
