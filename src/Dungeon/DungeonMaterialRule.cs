using System;

namespace Rift.Dungeon
{
    /// <summary>
    /// 조각 재질 뽑기 규칙(Unity 객체 의존 없는 순수 함수): 돌 조각은 Custom/Piece 류를 선호하고,
    /// 스노우 재질은 제외한다.
    /// </summary>
    internal static class DungeonMaterialRule
    {
        internal const string PieceShader = "Custom/Piece";
        internal const string FloorPreferred = "stonefloor_2x2";
        internal const string WallPreferred = "stone_mat_4x2";

        internal static bool IsSnow(string shaderName, string materialName)
        {
            // Case-insensitive: the shader name matches "Snow" anywhere, but the material name
            // matches only as a prefix.
            return (shaderName != null && shaderName.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0)
                || (materialName != null && materialName.StartsWith("snow", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 점수: 스노우 배제(0) < 그 외(1) < Custom/Piece(2) < Custom/Piece 중 preferred로 시작하는 이름(3).
        /// </summary>
        internal static int Rank(string shaderName, string materialName, string preferred)
        {
            if (IsSnow(shaderName, materialName)) return 0;
            // The shader name must match exactly, including case; a null shader name ranks 1.
            if (shaderName != PieceShader) return 1;
            return materialName != null && materialName.StartsWith(preferred, StringComparison.OrdinalIgnoreCase) ? 3 : 2;
        }
    }
}
