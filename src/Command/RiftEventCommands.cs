using HarmonyLib;
using System;
using Rift.Util;
using Rift.Config;

namespace Rift.Command
{
    /// <summary>
    /// 이벤트 균열 수동 개방/강제 종료 명령. 권한 판단은 서버가 한다 —
    /// 명령은 의도만 보내고, 받은 서버는 peer의 관리자 여부를 검증한 뒤에만 실행한다.
    /// Event rift manual open / force-close commands. Authority lives on the server —
    /// the command only sends intent, the server verifies the peer's admin status
    /// before doing anything.
    /// </summary>
    internal static class RiftEventCommands
    {
        /// <summary>
        /// The commands are not stored anywhere. Constructing a Terminal.ConsoleCommand is what
        /// registers it.
        /// </summary>
        internal static void Register()
        {
            new Terminal.ConsoleCommand(
                "riftopen",
                "<region> - (admin) open an event Rift at the nearby altar of that region " +
                "that anyone can enter",
                args => Run(args, open: true),
                optionsFetcher: () => RiftEventTiers.Options());

            new Terminal.ConsoleCommand(
                "riftclose",
                "<region> - (admin) force-close that region's event Rift and send everyone inside back",
                args => Run(args, open: false),
                optionsFetcher: () => RiftEventTiers.Options());

            new Terminal.ConsoleCommand(
                "rift",
                "<region> | del | pass - (admin) <region> opens an event Rift like riftopen; " +
                "del removes every Rift arena and Rift object in the world (altars and record " +
                "boards stay); pass removes 1/3 of the Rift boss's current HP phase (test)",
                args => RunRift(args),
                optionsFetcher: () =>
                {
                    // Tab completion offers every region plus the two keywords. alldel is accepted
                    // below but is not offered here.
                    var options = RiftEventTiers.Options();
                    options.Add("del");
                    options.Add("pass");
                    return options;
                });

            new Terminal.ConsoleCommand(
                "riftreward",
                "<character name> <region> 2p - (admin) drop that character's 2-player " +
                "clear reward coins from the sky (card coin, plus skill-point " +
                "coin if the config gives skill points)",
                args => RunReward(args));
        }

        /// <summary>
        /// 2p 클리어 보상 코인 요청. 클라이언트는 의도만 보내고, 대상 플레이어는
        /// 서버가 이름으로 찾아 판단한다.
        /// Requests the 2-player clear reward coin drop — the client only sends
        /// intent; the server locates the target player by name.
        /// </summary>
        private static void RunReward(Terminal.ConsoleEventArgs args)
        {
            var terminal = args.Context;
            // The shortest valid form is command, one name word, region and "2p". For "riftreward
            // Red Fox plains 2p", Length is 5, the region is args[3] and the name is "Red Fox".
            if (args.Length < 4 || !string.Equals(args[args.Length - 1], "2p", StringComparison.OrdinalIgnoreCase))
            {
                terminal.AddString("Usage: riftreward <character name> <region> 2p");
                terminal.AddString(RiftEventTexts.Get("rift_event_regions", RiftEventTiers.RegionList));
                return;
            }
            // The region is always second to last, however many words the character name has.
            string region = args[args.Length - 2];
            string tierId;
            if (!RiftEventTiers.TryResolve(region, out tierId))
            {
                terminal.AddString(RiftEventTexts.Get("rift_event_invalid", region));
                terminal.AddString(RiftEventTexts.Get("rift_event_regions", RiftEventTiers.RegionList));
                return;
            }
            // 캐릭터 이름에 공백이 낄 수 있어 인자 사이 공백은 다시 이어 붙인다.
            string targetName = string.Join(" ", args.Args, 1, args.Length - 3);
            // The name is sent as typed. Only the server decides whether such a player exists.
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                terminal.AddString(RiftEventTexts.Get("rift_event_notready"));
                return;
            }
            RiftRewardRpc.SendRequest(targetName, tierId);
        }

        /// <summary>rift 입력 처리 — 지역이면 이벤트 개방, pass면 보스 단계 소모, del/alldel이면 세계 정리.</summary>
        private static void RunRift(Terminal.ConsoleEventArgs args)
        {
            var terminal = args.Context;

            // 'rift <region>'은 riftopen과 같이 처리한다 — planned tier도 그쪽 안내로 넘긴다.
            if (args.Length >= 2 && (RiftEventTiers.TryResolve(args[1], out string riftTierId)
                || RiftEventTiers.IsPlanned(args[1])))
            {
                // RunRift forwards its args unchanged. That works because args[1] is the region in
                // both "rift <region>" and "riftopen <region>".
                Run(args, open: true);
                return;
            }

            // This runs after the region check, so any word that resolves as a region opens a rift
            // rather than being read as pass or del.
            if (args.Length >= 2 && string.Equals(args[1], "pass", StringComparison.OrdinalIgnoreCase))
            {
                // pass takes no arguments. Extra words print the usage text instead of being
                // ignored.
                if (args.Length > 2)
                {
                    terminal.AddString(RiftEventTexts.Get("rift_pass_usage"));
                }
                else if (ZRoutedRpc.instance == null || ZNet.instance == null)
                {
                    terminal.AddString(RiftEventTexts.Get("rift_event_notready"));
                }
                else
                {
                    RiftPhasePassRpc.SendRequest();
                }
                return;
            }

            // A bare "rift", or anything unrecognised, ends at the del usage text. alldel is
            // treated the same as del.
            if (args.Length < 2
                || (!string.Equals(args[1], "del", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(args[1], "alldel", StringComparison.OrdinalIgnoreCase)))
            {
                terminal.AddString(RiftEventTexts.Get("rift_del_usage"));
                return;
            }
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                terminal.AddString(RiftEventTexts.Get("rift_event_notready"));
                return;
            }
            RiftDelRpc.SendRequest();
        }

        /// <summary>인자 오류 시 공통 사용법 안내.</summary>
        private static void PrintUsage(Terminal terminal, string command)
        {
            terminal.AddString(RiftEventTexts.Get("rift_event_usage", command));
            terminal.AddString(RiftEventTexts.Get("rift_event_regions", RiftEventTiers.RegionList));
        }

        /// <summary>open=true면 riftopen, false면 riftclose.</summary>
        private static void Run(Terminal.ConsoleEventArgs args, bool open)
        {
            string command = open ? "riftopen" : "riftclose";
            var terminal = args.Context;

            // A missing or blank region prints usage before any lookup is tried.
            if (args.Length < 2 || string.IsNullOrWhiteSpace(args[1]))
            {
                PrintUsage(terminal, command);
                return;
            }

            string raw = args[1];
            if (!RiftEventTiers.TryResolve(raw, out string tierId))
            {
                if (RiftEventTiers.IsPlanned(raw))
                {
                    terminal.AddString(RiftEventTexts.Get("rift_event_unsupported", raw));
                }
                else
                {
                    terminal.AddString(RiftEventTexts.Get("rift_event_invalid", raw));
                    PrintUsage(terminal, command);
                }
                return;
            }

            // 비활성 tier는 로컬에서 먼저 막는다.
            if (!RiftEventTiers.IsEnabled(tierId))
            {
                terminal.AddString(RiftEventTexts.Get("rift_event_unsupported", tierId));
                return;
            }

            // 개방은 로컬 Player가 있어야 보낸다 — 입구는 발신 peer의 Player 근처에 선다.
            // 강제 종료는 플레이어와 무관해 네트워크 준비만 확인한다.
            if (ZRoutedRpc.instance == null || ZNet.instance == null
                || (open && Player.m_localPlayer == null))
            {
                terminal.AddString(RiftEventTexts.Get("rift_event_notready"));
                return;
            }

            // deepnorth 개방은 세 번째 인자로 던전 시드를 받을 수 있다.
            int dungeonSeed = 0;
            // A third argument is parsed only when opening deepnorth. Other tiers and riftclose
            // ignore it. The seed stays 0 when omitted, and the server reads 0 as "pick a random
            // seed".
            if (open && tierId == "deepnorth" && args.Length >= 3
                && !Rift.Dungeon.Gen.DungeonSeedRules.TryParseSeed(args[2], out dungeonSeed))
            {
                terminal.AddString("Usage: riftopen 8 [seed] - seed must be an integer from 1 to " + int.MaxValue.ToString());
                return;
            }

            RiftEventRpc.SendRequest(open, tierId, dungeonSeed);
        }
    }

    /// <summary>
    /// FejdStartup.Awake 뒤 1회 한정으로 riftopen/riftclose/rift/riftreward 명령을 등록한다.
    /// Registers the riftopen/riftclose/rift/riftreward commands once, after FejdStartup.Awake.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), "Awake")]
    internal static class FejdStartup_Awake_RiftEventCommandsPatch
    {
        private static bool _registered;

        [HarmonyPostfix]
        private static void Postfix()
        {
            // FejdStartup.Awake can run again later. The flag is set only after Register succeeds,
            // so a failed attempt is retried on the next Awake, and a successful one never adds
            // the commands twice.
            if (_registered) return;
            try
            {
                RiftEventCommands.Register();
                _registered = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Rift] riftopen/riftclose 명령 등록 실패: " + e.Message);
            }
        }
    }
}
