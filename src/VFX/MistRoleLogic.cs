namespace Rift.VFX;

// Rift Mist Combat Roles 코드 V1 순수 로직 (docs/rift/design-rift-mist-roles.md §10.1)
// 로그·RPC 직렬화용 상수는 designCode 와 일치 — UI 한국어 문구는 RiftMistTexts 경유
internal static class MistRoleLogic
{
    internal const int Tank = 1;
    internal const int Dps = 2;
    internal const int Healer = 4;
    internal const int Solo = 7; // Tank | Dps | Healer

    /// <summary>
    /// This matches the six slots 0 to 5 handled by SlotRole and SlotEmblem.
    /// </summary>
    internal const int SlotCount = 6;

    // Player.GetPlayerID() → int64, 채널/코어 공통 정수 표현 = 하위 31비트
    internal static int PlayerHash(long playerId) => (int)(playerId & 0x7FFFFFFFL);

    /// <summary>
    /// Only the three single-role codes qualify. 0, Solo and any other combination get no ring or
    /// role message.
    /// </summary>
    internal static bool IsMarkRole(int code) => code == Tank || code == Dps || code == Healer;

    internal static void RoleRgb(int code, out float r, out float g, out float b)
    {
        switch (code)
        {
            case Tank: r = 0.25f; g = 0.55f; b = 1.00f; break;
            case Dps: r = 1.00f; g = 0.55f; b = 0.15f; break;
            case Healer: r = 0.35f; g = 1.00f; b = 0.45f; break;
            // Unknown codes, including 0 and Solo, draw white.
            default: r = 1f; g = 1f; b = 1f; break;
        }
    }

    /// 슬롯 → 역할 코드. 0=방패 → 탱커 이름표, 1~3=검/활/지팡이 → 딜러, 4~5=십자가 → 힐러
    internal static int SlotRole(int slot)
    {
        if (slot == 0) return Tank;
        if (slot >= 1 && slot <= 3) return Dps;
        if (slot == 4 || slot == 5) return Healer;
        // Slots outside 0 to 5 give 0, which callers treat as no role and skip.
        return 0;
    }

    internal static string ZonePrefab(int role) => role switch
    {
        Tank => "Rift_RoleZoneTank",
        Dps => "Rift_RoleZoneDealer",
        Healer => "Rift_RoleZoneHealer",
        _ => null
    };

    internal static string EmblemPrefab(string emblem) => emblem switch
    {
        "shield" => "Rift_RoleEmblemShield",
        "sword" => "Rift_RoleEmblemSword",
        "bow" => "Rift_RoleEmblemBow",
        "staff" => "Rift_RoleEmblemStaff",
        "cross" => "Rift_RoleEmblemCross",
        _ => null
    };

    /// 슬롯별 기본 엠블럼 (config 에 emblem 생략 시 폴백)
    internal static string SlotEmblem(int slot) => slot switch
    {
        0 => "Rift_RoleEmblemShield",
        1 => "Rift_RoleEmblemSword",
        2 => "Rift_RoleEmblemBow",
        3 => "Rift_RoleEmblemStaff",
        4 => "Rift_RoleEmblemCross",
        5 => "Rift_RoleEmblemCross",
        _ => null
    };
}
