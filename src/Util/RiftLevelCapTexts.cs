/*
 * Produces and shows the messages for the level growth cap. RiftLevelCapTexts formats localized
 * templates. LevelCapNotice shows them to the local player and keeps static, shared display state.
 * Blocked throttles its message: the first one for a given cap value is centered, and later ones
 * go to the top-left corner after a cooldown. RewardDenied shows immediately. Subscribe must run
 * before cap changes can be announced. It hooks LevelCapSync.CapChanged, whose handler announces a
 * raised or fully lifted cap and resets Blocked's state so the next block message is centered
 * again.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Rift.Altar;
using UnityEngine;

namespace Rift.Util
{
    // 레벨 진행 캡(승급팩). 관문 지급 경험치 차단 안내·돌파 알림
    internal static class RiftLevelCapTexts
    {
        /// <summary>
        /// Blocked and RewardDenied take the cap level as {0} and the region name as {1}. Released
        /// takes the region name as {0} and the new cap as {1}. ReleasedAll takes only the region
        /// name. Callers must pass the arguments in these orders.
        /// </summary>
        internal const string Blocked = "rift_cap_blocked";
        internal const string RewardDenied = "rift_cap_reward_denied";
        internal const string Released = "rift_cap_released";
        internal const string ReleasedAll = "rift_cap_released_all";

        // 인자는 캡 레벨과 관문 이름(키마다 순서가 다름)
        private static readonly Dictionary<string, Dictionary<string, string>> Table = new Dictionary<string, Dictionary<string, string>>
        {
            [Blocked] = new Dictionary<string, string>
            {
                ["ko"] = "성장 제한 Lv.{0}: {1} 균열을 1인(해당 지역 최소 레벨 이상) 또는 2인(Lv.{0} 이상)으로 클리어하면 더 성장할 수 있습니다.",
                ["en"] = "Growth limit Lv.{0}: Clear the {1} Rift solo (at the region's minimum level or higher) or as a duo (Lv.{0} or higher) to keep growing.",
                ["ru"] = "Ограничение роста Ур.{0}: пройдите разлом {1} в одиночку (с минимальным уровнем региона или выше) или вдвоём (Ур.{0} или выше), чтобы расти дальше.",
                ["de"] = "Wachstumslimit Lv.{0}: Schließe den {1}-Riss solo (ab dem Mindestlevel der Region) oder zu zweit (Lv.{0} oder höher) ab, um weiter aufzusteigen.",
                ["pt_BR"] = "Limite de crescimento Nv.{0}: conclua a Fenda {1} sozinho (no nível mínimo da região ou superior) ou em dupla (Nv.{0} ou superior) para continuar crescendo.",
                ["zh-cn"] = "成长限制 Lv.{0}:单人(达到该地区最低等级或更高)或双人(Lv.{0} 或更高)通关{1}裂隙后,才能继续成长。",
                ["ja"] = "成長制限 Lv.{0}:{1}の裂け目を、ソロ(その地域の最低レベル以上)または2人(Lv.{0}以上)でクリアすると、さらに成長できます。",
                ["vi"] = "Giới hạn phát triển Lv.{0}: Hãy vượt ải Khe nứt {1} một mình (từ cấp độ tối thiểu của khu vực trở lên) hoặc theo cặp (Lv.{0} trở lên) để tiếp tục phát triển.",
                ["cz"] = "Limit růstu Lv.{0}: Dokonči trhlinu {1} sólo (na minimální úrovni oblasti či vyšší) nebo ve dvou (Lv.{0} či vyšší), abys mohl růst dál.",
            },
            [RewardDenied] = new Dictionary<string, string>
            {
                ["ko"] = "레벨 조건(1인: 지역 최소 레벨 이상, 2인: Lv.{0} 이상)을 충족하지 못해 이번 {1} 균열 클리어는 돌파와 보상이 인정되지 않습니다. (금화만 지급)",
                ["en"] = "Level requirement not met (solo: the region's minimum level or higher, duo: Lv.{0} or higher), so this {1} Rift clear does not count as a breakthrough and gives no rewards. (Gold coins only)",
                ["ru"] = "Условие по уровню не выполнено (один: минимальный уровень региона или выше, вдвоём: Ур.{0} или выше), поэтому прохождение разлома {1} не засчитывается как прорыв и награды не выдаются. (Только золотые монеты)",
                ["de"] = "Levelvoraussetzung nicht erfüllt (solo: Mindestlevel der Region oder höher, zu zweit: Lv.{0} oder höher): Dieser Abschluss des {1}-Risses zählt nicht als Durchbruch und bringt keine Belohnung. (Nur Goldmünzen)",
                ["pt_BR"] = "Requisito de nível não cumprido (sozinho: nível mínimo da região ou superior; em dupla: Nv.{0} ou superior): esta conclusão da Fenda {1} não conta como avanço nem dá recompensas. (Apenas moedas de ouro)",
                ["zh-cn"] = "未满足等级条件(单人:达到该地区最低等级或更高;双人:Lv.{0} 或更高),本次{1}裂隙通关不计入突破,也没有奖励。(仅发放金币)",
                ["ja"] = "レベル条件(ソロ:その地域の最低レベル以上、2人:Lv.{0}以上)を満たしていないため、今回の{1}の裂け目クリアは突破と報酬の対象外です。(金貨のみ支給)",
                ["vi"] = "Chưa đạt điều kiện cấp độ (một mình: từ cấp độ tối thiểu của khu vực trở lên; theo cặp: Lv.{0} trở lên), nên lần vượt Khe nứt {1} này không được tính là đột phá và không có phần thưởng. (Chỉ nhận vàng)",
                ["cz"] = "Požadavek na úroveň nesplněn (sólo: minimální úroveň oblasti či vyšší, ve dvou: Lv.{0} či vyšší), proto toto dokončení trhliny {1} neplatí jako průlom a nedává odměny. (Pouze zlaťáky)",
            },
            [Released] = new Dictionary<string, string>
            {
                ["ko"] = "{0} 균열 돌파! 이제 Lv.{1}까지 성장할 수 있습니다.",
                ["en"] = "{0} Rift broken through! You can now grow up to Lv.{1}.",
                ["ru"] = "Разлом {0} пройден! Теперь можно расти до Ур.{1}.",
                ["de"] = "{0}-Riss durchbrochen! Du kannst jetzt bis Lv.{1} aufsteigen.",
                ["pt_BR"] = "Fenda {0} superada! Agora você pode crescer até o Nv.{1}.",
                ["zh-cn"] = "{0}裂隙突破!现在可以成长到 Lv.{1}。",
                ["ja"] = "{0}の裂け目を突破!Lv.{1}まで成長できるようになりました。",
                ["vi"] = "Đã đột phá Khe nứt {0}! Bây giờ bạn có thể phát triển đến Lv.{1}.",
                ["cz"] = "Trhlina {0} prolomena! Nyní můžeš růst až do Lv.{1}.",
            },
            [ReleasedAll] = new Dictionary<string, string>
            {
                ["ko"] = "{0} 균열 돌파! 성장 제한이 모두 풀렸습니다.",
                ["en"] = "{0} Rift broken through! All growth limits are lifted.",
                ["ru"] = "Разлом {0} пройден! Все ограничения роста сняты.",
                ["de"] = "{0}-Riss durchbrochen! Alle Wachstumslimits sind aufgehoben.",
                ["pt_BR"] = "Fenda {0} superada! Todos os limites de crescimento foram removidos.",
                ["zh-cn"] = "{0}裂隙突破!所有成长限制已解除。",
                ["ja"] = "{0}の裂け目を突破!成長制限がすべて解除されました。",
                ["vi"] = "Đã đột phá Khe nứt {0}! Mọi giới hạn phát triển đã được gỡ bỏ.",
                ["cz"] = "Trhlina {0} prolomena! Všechna omezení růstu byla zrušena.",
            },
        };

        /// <summary>
        /// An unknown key returns the key string itself. A known key uses the current language's
        /// template, falling back to en, which every row has. With no args the template is returned
        /// unformatted. With args, string.Format throws FormatException if a template references
        /// more arguments than were passed.
        /// </summary>
        internal static string Get(string key, params object[] args)
        {
            if (!Table.TryGetValue(key, out Dictionary<string, string> langs)) return key;
            string format = langs.TryGetValue(GameLanguage.CurrentCode, out string f) ? f : langs["en"];
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }
    }

    // 경험치 차단·보상 불인정·캡 돌파 안내 메시지. 캡이 바뀌면 표시 상태 리셋
    internal static class LevelCapNotice
    {
        /// <summary>
        /// Guards against adding the handler twice, which would announce every cap change twice.
        /// </summary>
        private static bool _subscribed;
        /// <summary>
        /// -1 stands for "no cap seen yet", so the first Blocked call for a real cap resets
        /// _shownOnce.
        /// </summary>
        private static int _lastCap = -1;
        /// <summary>
        /// Once the first centered message for a cap has been shown, later messages for that cap go
        /// to the top-left corner under the cooldown.
        /// </summary>
        private static bool _shownOnce; // 캡별 최초는 Center, 이후 TopLeft 쿨다운
        /// <summary>
        /// In unscaled time. Only consulted once _shownOnce is true, so the first message for a cap
        /// ignores it.
        /// </summary>
        private static float _nextAt;

        /// <summary>
        /// Repeat calls are no-ops. Nothing shown here removes the handler again.
        /// </summary>
        internal static void Subscribe()
        {
            if (_subscribed) return;
            _subscribed = true;
            LevelCapSync.CapChanged += OnCapChanged;
        }

        // 캡 도달~돌파까지 반복 호출될 수 있어 쿨다운으로 스팸 방지
        internal static void Blocked(int cap, string gateTierId, int level = 0)
        {
            // Returns before touching any state, so a call made while there is no local player
            // does not use up the centered first message.
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // A different cap value restarts the sequence, so its first message is centered even
            // if the previous cap's cooldown is still running.
            if (cap != _lastCap) { _lastCap = cap; _shownOnce = false; }
            // 쿨다운 중이면 생략
            if (_shownOnce && Time.unscaledTime < _nextAt) return;
            // Logged only for messages that pass the cooldown, not for suppressed calls. level is
            // used only here.
            Plugin.Log.LogInfo($"[Rift][캡계산] 경험치 차단 레벨={level} 캡={cap} 관문={gateTierId} " +
                $"서버돌파목록={string.Join(",", LevelCapSync.Broken)} " +
                $"관문표={string.Join(",", LevelCapSync.Gates.ConvertAll(g => g.Item1 + ":" + g.Item2))}");
            // Defaults to 30 s when any part of the config chain is null. A negative value is
            // clamped to 0 below. Example with 30 s: a call at t=100 shows centered and sets
            // _nextAt to 130. A call at t=110 is skipped. A call at t=130 shows top-left and sets
            // _nextAt to 160.
            float holdSeconds = (float)(Plugin.Global?.General?.LevelCapMessageSeconds ?? 30d);
            string text = RiftLevelCapTexts.Get(RiftLevelCapTexts.Blocked, cap, RiftEventTexts.TierName(gateTierId));
            player.Message(_shownOnce ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center, text, 0, null);
            _shownOnce = true;
            _nextAt = Time.unscaledTime + Mathf.Max(0f, holdSeconds);
        }

        // 관문 클리어로 받을 경험치가 레벨 조건 미달로 차단됐을 때
        internal static void RewardDenied(int tierMax, string tierId)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            player.Message(MessageHud.MessageType.Center,
                RiftLevelCapTexts.Get(RiftLevelCapTexts.RewardDenied, tierMax, RiftEventTexts.TierName(tierId)),
                0, null);
        }

        /// <summary>
        /// Handler for LevelCapSync.CapChanged. prevGateTierId names the gate just broken through,
        /// and its display name fills the announcement.
        /// </summary>
        private static void OnCapChanged(int newCap, string prevGateTierId)
        {
            // The reset happens before the player check, so Blocked's state is cleared even when
            // the announcement cannot be shown.
            _lastCap = -1; // 상태가 바뀌면 다음 캡 표시를 다시 정식으로
            _shownOnce = false;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            string tierName = RiftEventTexts.TierName(prevGateTierId);
            // A positive newCap announces the new limit. Zero or a negative value announces that
            // all limits are gone. Example: newCap=45 in en gives "... You can now grow up to
            // Lv.45.", while newCap=0 gives "... All growth limits are lifted."
            string text = newCap > 0
                ? RiftLevelCapTexts.Get(RiftLevelCapTexts.Released, tierName, newCap)
                : RiftLevelCapTexts.Get(RiftLevelCapTexts.ReleasedAll, tierName);
            player.Message(MessageHud.MessageType.Center, text, 0, null);
        }
    }
}
