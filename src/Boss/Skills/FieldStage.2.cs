using UnityEngine;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// 보스에 붙는 전장 표식. 아레나가 없을 때 보스 기준 반경으로
    /// 오브젝트 움직임을 제한한다.
    /// </summary>
    internal class FieldStage : MonoBehaviour
    {
        internal float Radius = 30f;
        internal static bool Has(Character boss) =>
            boss != null && boss.GetComponent<FieldStage>() != null;
        /// <summary>보스 기준 전장 반경 — 아레나가 없을 때 오브젝트 움직임 제한.</summary>
        internal static float Limit(Character boss, bool hasArena, float defaultLimit, float objRadius)
        {
            // An arena's own bounds take precedence over the marker.
            if (hasArena || boss == null) return defaultLimit;
            FieldStage fs = boss.GetComponent<FieldStage>();
            // Subtracts the object's radius so its edge stays within range; clamped at 0 for
            // objects larger than the field.
            return fs == null ? defaultLimit : Mathf.Max(0f, fs.Radius - objRadius);
        }
    }
}
