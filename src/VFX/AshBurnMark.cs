/*
 * Shows a burn effect that follows one player, keyed by pack id, with at most one live mark per
 * id. Show creates the mark on first use, or reuses the existing one. It pushes the end time out,
 * recolours the visual and restarts particles and sound. LateUpdate keeps the mark on the player
 * and rechecks the player every half second. When time runs out, LateUpdate hides the visual and
 * destroys the object once no sound is playing. OnDestroy removes the registry entry.
 */
using System.Collections.Generic;
using Rift.Audio;
using Rift.Boss.Skills;
using UnityEngine;

namespace Rift.VFX;

// 플레이어 화상 표시 - 대상 플레이어를 따라다니는 시각 효과와 소리.
// 지속 시간이 끝나면 숨기고, 소리가 끝나면 정리한다.
internal sealed class AshBurnMark : MonoBehaviour
{
    internal static readonly Color Blue = new(0.25f, 0.55f, 1.6f, 1f);
    internal static readonly Color Orange = new(1.0f, 0.35f, 0.05f, 1f);
    /// <summary>
    /// One mark per pack id; OnDestroy removes an entry only if it still refers to that same mark.
    /// </summary>
    static readonly Dictionary<int, AshBurnMark> Marks = new();
    private const float Volume = 0.45f;

    private int _packId;
    private Player? _target;
    private float _end;
    private float _nextCheck;
    private GameObject? _visual;
    private AudioSource? _sound;

    internal static void Show(int packId, float seconds, Color color)
    {
        Player? player = AshP2Props.FindPlayer(packId);
        if (player == null || seconds <= 0f) return;
        if (!MistVFX.LocalInArena(player.transform.position)) return;

        AshBurnMark? mark;
        // The null test also catches a destroyed mark left in the dictionary, which is then
        // rebuilt.
        if (!Marks.TryGetValue(packId, out mark) || mark == null)
        {
            mark = new GameObject("Rift_AshBurnMark").AddComponent<AshBurnMark>();
            mark._packId = packId;
            mark._target = player;
            mark.Build();
            mark._nextCheck = Time.time + 0.5f;
            Marks[packId] = mark;
        }
        mark._end = Mathf.Max(mark._end, Time.time + seconds);   // 남은 시간보다 짧게 줄이지 않는다
        mark._visual!.SetActive(true);
        foreach (ParticleSystem ps in mark._visual.GetComponentsInChildren<ParticleSystem>(true))
            if (!ps.isPlaying) ps.Play(true);
        foreach (Renderer r in mark._visual.GetComponentsInChildren<Renderer>(true))
        {
            // Line renderers take the colour at alpha 0.8; the child named body is kept faint at
            // 0.18 and every other renderer is tinted fully opaque.
            if (r is LineRenderer line) line.startColor = line.endColor = AshFx.WithAlpha(color, 0.8f);
            else AshFx.Tint(r, AshFx.WithAlpha(color, r.gameObject.name == "body" ? 0.18f : 1f));
        }
        mark.Follow();
        if (mark._sound != null && !mark._sound.isPlaying) mark._sound.Play();
    }

    /// <summary>
    /// Marks is emptied right away, so the OnDestroy calls that follow find no entry to remove.
    /// </summary>
    internal static void ClearAll() { foreach (AshBurnMark m in new List<AshBurnMark>(Marks.Values)) if (m != null) Destroy(m.gameObject); Marks.Clear(); }

    private void Build()
    {
        _visual = AshBundle.Spawn("Rift_FxPlayerBurn", Vector3.one);
        if (_visual == null)
        {
            // 폴백: 발밑 링 + 몸통 구
            _visual = new GameObject("fallback");
            AshFx.Ring(_visual.transform, "ring", 0.7f, 0.08f, Color.white, 0.25f);
            AshFx.Shape(_visual.transform, "body", PlainsVFX.PrimMesh(PrimitiveType.Sphere), new Vector3(0f, 1f, 0f), new Vector3(0.9f, 1.8f, 0.9f));
        }
        _visual.transform.SetParent(transform, false);
        var clip = SealAudio.Clip("ash_player_burn");
        // Without the clip there is no AudioSource, so once the time runs out LateUpdate destroys
        // the mark immediately.
        if (clip == null) return;
        _sound = gameObject.AddComponent<AudioSource>();
        _sound.playOnAwake = false;
        _sound.clip = clip;
        _sound.volume = RiftVolume.Scale(Volume);
        _sound.spatialBlend = 1f;
        _sound.rolloffMode = AudioRolloffMode.Logarithmic;
        _sound.minDistance = 4f;
        _sound.maxDistance = 40f;
    }

    private void Follow() { if (_target != null) transform.position = _target.transform.position; }

    private void LateUpdate()
    {
        if (_target == null || _target.IsDead()) { Destroy(gameObject); return; }
        Follow();
        // Every 0.5 seconds the player is looked up again by pack id; a missing player, or one
        // outside the arena, ends the mark at once.
        if (Time.time >= _nextCheck)
        {
            _nextCheck = Time.time + 0.5f;
            _target = AshP2Props.FindPlayer(_packId);
            if (_target == null || !MistVFX.LocalInArena(_target.transform.position))
            {
                Destroy(gameObject);
                return;
            }
        }
        if (Time.time < _end) return;
        // After the end time the visual is hidden, but the object lives on until any playing sound
        // has finished.
        _visual!.SetActive(false);
        if (_sound == null || !_sound.isPlaying) Destroy(gameObject);
    }

    private void OnDestroy() { AshBurnMark? m; if (Marks.TryGetValue(_packId, out m) && m == this) Marks.Remove(_packId); }
}
