/*
 * Runs on a trap object and, each frame, picks up to three pendulums within 18 m of the local
 * player, nearest first. Each is kept in a fixed slot with its own AudioSource. Wind and metal
 * one-shots fire when a pendulum's cycle time crosses points computed by DungeonTrapRules. A
 * separate looping chain source glides toward the nearest pendulum's rest position. The clips load
 * once per process, and nothing plays unless all three loaded.
 */
using Rift.Dungeon.Traps;
using System.Collections.Generic;
using UnityEngine;

namespace Rift.Audio
{
    /// <summary>진자 방 사운드 - 트랩 오브젝트에 부착된다.
    /// 가까운 진자 최대 3개에 슬롯을 배정해 풍절음(WindLeadMs 선행)과 금속음을 울리고, 가장 가까운 진자의
    /// 안전 지점(RestHeadPosition)을 부드럽게 따라가는 체인 루프를 재생한다.</summary>
    internal sealed class PendulumAudio : MonoBehaviour
    {
        /// <summary>
        /// The component is added only for a non-empty list, and the list is stored by reference.
        /// </summary>
        internal static void Attach(GameObject traps, List<DungeonPendulum> pends)
        {
            if (pends.Count > 0) traps.AddComponent<PendulumAudio>()._pends = pends;
        }

        private const int Slots = 3; // 동시 발성 상한 - 가까운 3개만 운다
        private const int WindLeadMs = 400;
        private const int MaxGapMs = 250; // 프레임 간 진행이 이보다 크면(끊김) 이번 판정을 건너뛴다

        private static AudioClip _wind, _chain, _metal;
        /// <summary>
        /// Set before loading, so missing clips are not requested again each frame; Clips just
        /// keeps returning false.
        /// </summary>
        private static bool _loaded;
        private const float MaxDistance = 18f;
        private const float LoopFollow = 6f;
        private const float WindVol = 0.5f;
        private const float ChainVol = 0.5f;
        private const float MetalVol = 0.35f;

        private readonly DungeonPendulum[] _best = new DungeonPendulum[Slots]; // 가까운 순
        private readonly float[] _bestD = new float[Slots];
        private readonly AudioSource[] _src = new AudioSource[Slots];
        private readonly DungeonPendulum[] _slot = new DungeonPendulum[Slots]; // 각 슬롯이 맡은 진자
        private readonly long[] _lastE = new long[Slots];
        private AudioSource _loop;
        private List<DungeonPendulum> _pends;

        private static bool Clips()
        {
            if (!_loaded) { _loaded = true; _wind = SealAudio.Clip("pendulum_wind"); _chain = SealAudio.Clip("pendulum_chain"); _metal = SealAudio.Clip("pendulum_metal"); }
            return _wind != null && _chain != null && _metal != null;
        }

        /// <summary>
        /// Time into the swing: ms since Epoch plus the phase wrapped into [0, PeriodMs). The
        /// double modulo fixes C#'s signed %: period 2000 and phase -500 give 1500.
        /// </summary>
        private static long E(DungeonPendulum p, long now)
        {
            long per = p.PeriodMs;
            return now - p.Epoch + (p.PhaseMs % per + per) % per;
        }

        private void Update()
        {
            // 가청 거리 안에서 가까운 순으로 최대 Slots개 고른다.
            for (int i = 0; i < Slots; i++) { _best[i] = null; _bestD[i] = float.MaxValue; }
            Player me = Player.m_localPlayer;
            long now = DungeonTrapBase.NowMs();
            if (me != null && Clips())
            {
                Vector3 mp = me.transform.position;
                foreach (var p in _pends)
                {
                    // Skips pendulums that are destroyed, disabled or not yet started, and any
                    // with a zero period, which would break the modulo in E.
                    if (p == null || !p.isActiveAndEnabled || p.Epoch <= 0 || now < p.Epoch || p.PeriodMs <= 0) continue;
                    // 거리 판정은 흔들리지 않는 RestHeadPosition 기준이다.
                    float d2 = (p.RestHeadPosition - mp).sqrMagnitude;
                    if (d2 > MaxDistance * MaxDistance) continue;
                    // Insertion into the three-entry list pushes farther entries down and drops
                    // the last: distances 4, 9, 25 plus a new 6 become 4, 6, 9.
                    for (int i = 0; i < Slots; i++)
                    {
                        if (d2 >= _bestD[i]) continue;
                        for (int j = Slots - 1; j > i; j--) { _best[j] = _best[j - 1]; _bestD[j] = _bestD[j - 1]; }
                        _best[i] = p; _bestD[i] = d2; break;
                    }
                }
            }
            // 후보에서 밀려난 진자의 슬롯은 정지한다.
            for (int i = 0; i < Slots; i++)
                if (_slot[i] != null && IndexOf(_best, _slot[i]) < 0) Release(i);
            // 새 후보는 빈 슬롯에 끼워넣는다.
            for (int i = 0; i < Slots; i++)
            {
                if (_best[i] == null || IndexOf(_slot, _best[i]) >= 0) continue;
                // Every slot still occupied holds one of at most three candidates, so a free slot
                // remains for each new one.
                int s = IndexOf(_slot, null);
                _slot[s] = _best[i];
                // Seeding with the current time means the first frame sees no progress, so sounds
                // already past are not fired when a pendulum comes into range.
                _lastE[s] = E(_best[i], now);
            }
            // 슬롯마다 지난 프레임 이후 풍절음/금속음 시점을 지났는지 판정한다. 체인 루프는 가장 가까운 1개만.
            for (int i = 0; i < Slots; i++)
            {
                DungeonPendulum p = _slot[i];
                if (p == null) continue;
                long e = E(p, now), le = _lastE[i]; _lastE[i] = e;
                AudioSource src = Source(i);
                src.transform.position = p.HeadPosition;
                // Only forward progress of up to 250 ms is checked; after a 600 ms hitch this
                // frame's sounds are skipped rather than played late.
                if (e - le > 0 && e - le <= MaxGapMs)
                {
                    if (DungeonTrapRules.PendulumSoundAt(le, e, p.PeriodMs, WindLeadMs, out long t)) src.PlayOneShot(_wind, RiftVolume.Scale(WindVol));
                    // The metal check reuses t from the wind check and runs only when t is
                    // non-negative.
                    if (t >= 0 && DungeonTrapRules.IsMetalTurn(t)) src.PlayOneShot(_metal, RiftVolume.Scale(MetalVol));
                }
            }
            // _best[0] is the nearest candidate, or null, which stops the loop.
            UpdateLoop(_best[0]);
        }

        private void UpdateLoop(DungeonPendulum p)
        {
            // The loop is stopped, not destroyed, so its source is reused when a pendulum comes
            // back into range.
            if (p == null) { if (_loop != null) _loop.Stop(); return; }
            if (_loop == null)
            {
                _loop = NewSource("PendChainLoop");
                _loop.clip = _chain; _loop.loop = true;
            }
            _loop.volume = RiftVolume.Scale(ChainVol);
            Transform tr = _loop.transform;
            // A freshly started loop jumps to the rest point; while playing it glides at 6 m/s,
            // about 0.1 m per frame at 60 fps.
            if (!_loop.isPlaying) { tr.position = p.RestHeadPosition; _loop.Play(); }
            else tr.position = Vector3.MoveTowards(tr.position, p.RestHeadPosition, LoopFollow * Time.deltaTime);
        }

        /// <summary>
        /// When the component is enabled again, Update rebuilds the slots from scratch.
        /// </summary>
        private void OnDisable()
        {
            for (int i = 0; i < Slots; i++) Release(i);
            if (_loop != null) _loop.Stop();
        }

        // 슬롯을 비우고 소스를 즉시 멈춰 다음 재사용 때 이전 소리가 이어지지 않게 한다.
        private void Release(int s)
        {
            _slot[s] = null;
            if (_src[s] != null) _src[s].Stop();
        }

        /// <summary>
        /// Compares references; passing null finds the first free slot.
        /// </summary>
        private static int IndexOf(DungeonPendulum[] a, DungeonPendulum p)
        {
            for (int i = 0; i < a.Length; i++) if (a[i] == p) return i;
            return -1;
        }

        /// <summary>
        /// Slot sources are made on first use as children of the trap object.
        /// </summary>
        private AudioSource Source(int s)
        {
            if (_src[s] == null) _src[s] = NewSource("PendSfx" + s);
            return _src[s];
        }

        private AudioSource NewSource(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            AudioSource a = go.AddComponent<AudioSource>();
            a.playOnAwake = false; a.spatialBlend = 1f; a.rolloffMode = AudioRolloffMode.Linear;
            // Linear rolloff reaches silence at the same 18 m used to pick candidates, and Doppler
            // is off.
            a.minDistance = 2f; a.maxDistance = MaxDistance; a.dopplerLevel = 0f;
            if (AudioMan.instance != null) a.outputAudioMixerGroup = AudioMan.instance.m_guiMixer;
            return a;
        }
    }
}
