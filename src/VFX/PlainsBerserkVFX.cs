using UnityEngine;

namespace Rift.VFX
{
    /// <summary>평원 광폭화 연출 공용 색.</summary>
    internal static class PlainsBerserkVFX
    {
        // 불씨 파편 색 — 분노 패턴(PlainsRageVFX)의 불씨와 같은 주황.
        internal static readonly Color Ember = new Color(1f, 0.5f, 0.12f, 1f);
    }
}
