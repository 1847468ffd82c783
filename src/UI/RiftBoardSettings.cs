using BepInEx.Configuration;
using UnityEngine;

namespace Rift.UI
{
    /// <summary>
    /// 현황판 창 단축키 설정(클라이언트별, 서버 동기화 안 함). 안내석·기록 게시판 문구가 키 이름을 보여 준다.
    /// </summary>
    internal static class RiftBoardSettings
    {
        private const KeyCode DefaultKey = KeyCode.F7;

        internal static ConfigEntry<KeyCode> OpenKey { get; private set; }

        /// <summary>
        /// Before Bind, or with the key set to None, the default key's name is shown.
        /// </summary>
        internal static string OpenKeyName =>
            (OpenKey != null && OpenKey.Value != KeyCode.None ? OpenKey.Value : DefaultKey).ToString();

        internal static void Bind(ConfigFile config, string section)
        {
            OpenKey = config.Bind(section, "riftBoardKey", DefaultKey,
                new ConfigDescription(
                    "EN: Key that opens the Rift Board window (ranking, region records, your progress, rewards) together with the inventory. None turns the key off. Per-client setting, not synced from the server. / " +
                    "KO: 균열 현황판 창(랭킹, 지역별 기록, 내 진행도, 보상)을 인벤토리와 함께 여는 키. None이면 끈다. 각 클라이언트 설정이며 서버에서 동기화하지 않습니다."));
        }
    }
}
