/*
 * Console front end for Rift events. The commands resolve a typed region through RiftEventTiers
 * and check the tier's config and the game's readiness. They then pass control to RiftEventRpc for
 * open or close, or to RiftDelRpc for the wipe. Registration runs from a Harmony postfix on the
 * start screen's Awake and succeeds once per process.
 */
using Terminal = global::Terminal;
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using Rift.Arena;
using Rift.Config;
using UnityEngine;

namespace Rift.Command
{
    // One chat-argument → tier map for riftopen/riftclose: the region aliases the commands accept,
    // the planned-region list for its not-yet message, and a tier's config-enabled check.
    internal static class RiftEventTiers
    {
        /// <summary>
        /// This order is used for the region list text and for autocomplete.
        /// </summary>
        private static readonly string[] Supported = { "meadows", "blackforest", "swamp", "mountain", "plains", "mistlands" };

        /// <summary>
        /// Lookup ignores case, so "BF" and "Bf" both resolve to blackforest. The numeric shortcuts
        /// 1 to 6 follow the Supported order.
        /// </summary>
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "meadows", "meadows" }, { "meadow", "meadows" }, { "medow", "meadows" }, { "1", "meadows" },
            { "blackforest", "blackforest" }, { "bf", "blackforest" }, { "forest", "blackforest" }, { "2", "blackforest" },
            { "swamp", "swamp" }, { "3", "swamp" },
            { "mountain", "mountain" }, { "mt", "mountain" }, { "4", "mountain" },
            { "plains", "plains" }, { "5", "plains" },
            { "mistlands", "mistlands" }, { "mist", "mistlands" }, { "6", "mistlands" },
        };

        /// <summary>
        /// Planned names get the unsupported message instead of the invalid message plus usage.
        /// </summary>
        private static readonly HashSet<string> Planned = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ashlands" }, { "7" }, { "deepnorth" }, { "8" },
        };

        /// <summary>
        /// For example, "meadows, blackforest, swamp, mountain, plains, mistlands".
        /// </summary>
        internal static string RegionList => string.Join(", ", Supported);

        // Supported region ids, offered as autocomplete on riftopen/riftclose/rift.
        internal static List<string> Options() => new List<string>(Supported);

        internal static bool TryResolve(string input, out string tierId)
        {
            tierId = null;
            // Input is trimmed before the lookup, so " swamp " resolves. Null or empty input
            // returns false with tierId null.
            return !string.IsNullOrEmpty(input) && Aliases.TryGetValue(input.Trim(), out tierId);
        }

        internal static bool IsPlanned(string input) =>
            !string.IsNullOrEmpty(input) && Planned.Contains(input.Trim());

        internal static bool IsEnabled(string tierId)
        {
            // A missing tier list or no matching tier counts as disabled.
            TierConfig tier = Plugin.Tiers?.Find(t => t.TierId == tierId);
            return tier != null && tier.Enabled;
        }
    }

    // riftopen / riftclose / rift: console commands that send event open/close and del requests
    // to the server.
    internal static class RiftEventCommands
    {
        internal static void Register()
        {
            new Terminal.ConsoleCommand("riftopen", "<region> - (admin) open an event Rift at the nearby altar of that region that anyone can enter",
                args => Run(args, true), optionsFetcher: RiftEventTiers.Options);
            new Terminal.ConsoleCommand("riftclose", "<region> - (admin) force-close that region's event Rift and send everyone inside back",
                args => Run(args, false), optionsFetcher: RiftEventTiers.Options);
            // The rift autocomplete is the region list with "del" appended.
            new Terminal.ConsoleCommand("rift", "<region> | del - (admin) <region> opens an event Rift like riftopen; del removes every Rift arena and Rift object in the world (altars and record boards stay)",
                args => RunRift(args), optionsFetcher: () => { List<string> list = RiftEventTiers.Options(); list.Add("del"); return list; });
        }

        // rift <region> opens an event Rift like riftopen; rift del wipes; anything else is usage.
        private static void RunRift(Terminal.ConsoleEventArgs args)
        {
            Terminal terminal = args.Context;
            // Planned names also take the open path, where they get the unsupported message.
            if (args.Length >= 2 && (RiftEventTiers.TryResolve(args[1], out _) || RiftEventTiers.IsPlanned(args[1])))
            {
                Run(args, true);
                return;
            }
            // "alldel" is accepted as a synonym, though autocomplete offers only "del".
            if (args.Length < 2 || (!string.Equals(args[1], "del", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(args[1], "alldel", StringComparison.OrdinalIgnoreCase)))
            {
                terminal.AddString(Rift.Util.RiftEventTexts.Get("rift_del_usage"));
                return;
            }
            // Unlike opening, the wipe does not require a local player.
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                terminal.AddString(Rift.Util.RiftEventTexts.Get("rift_event_notready"));
                return;
            }
            RiftDelRpc.SendRequest();
        }

        private static void PrintUsage(Terminal terminal, string command)
        {
            terminal.AddString(Rift.Util.RiftEventTexts.Get("rift_event_usage", command));
            terminal.AddString(Rift.Util.RiftEventTexts.Get("rift_event_regions", RiftEventTiers.RegionList));
        }

        private static void Run(Terminal.ConsoleEventArgs args, bool open)
        {
            string command = open ? "riftopen" : "riftclose";
            Terminal terminal = args.Context;
            // args[0] is the command name itself, so the region is args[1].
            if (args.Length < 2 || string.IsNullOrWhiteSpace(args[1]))
            {
                PrintUsage(terminal, command);
                return;
            }

            string input = args[1];
            if (!RiftEventTiers.TryResolve(input, out string tierId))
            {
                if (RiftEventTiers.IsPlanned(input))
                    terminal.AddString(Rift.Util.RiftEventTexts.Get("rift_event_unsupported", input));
                else
                {
                    terminal.AddString(Rift.Util.RiftEventTexts.Get("rift_event_invalid", input));
                    PrintUsage(terminal, command);
                }
                return;
            }
            // A tier disabled in the current config is refused.
            if (!RiftEventTiers.IsEnabled(tierId))
            {
                // A disabled tier reuses the unsupported message with the resolved tier id.
                terminal.AddString(Rift.Util.RiftEventTexts.Get("rift_event_unsupported", tierId));
                return;
            }
            // Closing needs no local player; opening does.
            if (ZRoutedRpc.instance == null || ZNet.instance == null ||
                (open && Player.m_localPlayer == null))
            {
                terminal.AddString(Rift.Util.RiftEventTexts.Get("rift_event_notready"));
                return;
            }

            RiftEventRpc.SendRequest(open, tierId);
        }
    }

    // Registers the console commands once, after the start scene wakes.
    [HarmonyLib.HarmonyPatch(typeof(FejdStartup), "Awake")]
    internal static class FejdStartup_Awake_RiftEventCommandsPatch
    {
        /// <summary>
        /// The flag stays false if registration throws, so the next Awake tries again.
        /// </summary>
        private static bool _registered;

        [HarmonyLib.HarmonyPostfix]
        private static void Postfix()
        {
            if (_registered)
                return;
            try
            {
                RiftEventCommands.Register();
                _registered = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[Rift] riftopen/riftclose 명령 등록 실패: {e.Message}");
            }
        }
    }
}
