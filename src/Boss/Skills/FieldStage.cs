using UnityEngine;

namespace Rift.Boss.Skills;

// 무장소 전장 반경 추적: boss 컴포넌트. 보스별 전장 반경을 들고 다닌다.
internal class FieldStage : MonoBehaviour
{
    internal float Radius = 30f;

    internal static bool Has(Character boss) => boss != null && boss.GetComponent<FieldStage>() != null;

    // 무장소면 전장 반경, 있으면 원래 limit.
    internal static float Limit(Character boss, bool hasArena, float defaultLimit, float objRadius)
    {
        // With an arena, the caller's limit applies. Otherwise the field radius minus the object
        // radius is used, floored at 0, e.g. 30 − 2 = 28.
        if (hasArena || boss == null) return defaultLimit;
        var fs = boss.GetComponent<FieldStage>();
        return fs == null ? defaultLimit : Mathf.Max(0f, fs.Radius - objRadius);
    }
}
