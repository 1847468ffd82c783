/*
 * Implements the single "riftdn" console command used to test dungeon arenas. Run reads the second
 * argument as a subcommand and does one of two things. It either changes local selection statics
 * (layout, floors, build mode, tint, environment) or passes control to helpers for budget, seed,
 * generator, room, door, trap and lever/portal work. Selection changes only apply to the next
 * dungeon arena on this client, so most replies add the shared Warning. Commands that act on a
 * live arena first find the local room controller, then check admin status and slot membership,
 * then send a request RPC that the host applies. A Harmony postfix on FejdStartup.Awake registers
 * the command, and a static flag stops repeat registration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Rift.Altar;
using Rift.Arena;
using Rift.Dungeon.Traps;
using Rift.Session;
using UnityEngine;

namespace Rift.Dungeon
{
    // 던전 시험용 콘솔 명령.
    // "riftdn" 하나만 등록하고 하위 명령으로 나눈다.
    internal static class DungeonCommands
    {
        /// <summary>
        /// Added to most replies that change or report selection and measurement, so the user sees
        /// each time that these settings stay on this client.
        /// </summary>
        private const string Warning =
            "WARNING: local-only, single-client measurement. Other clients do not receive this "
            + "selection, so the dungeon layout/mode can mismatch between clients (layout hash "
            + "check arrives in M3b). Do not change it during multiplayer.";
        // gen 하위 명령이 받는 최대 층.
        private const int MaxGenFloor = 4;
        // trap 하위 명령 안내문(Run과 각 진입 검사가 같은 문구를 보이도록 한 곳에 둔다).
        private const string TrapUsage = "Usage: riftdn trap status | list [roomId] | goto <cut>"
            + " | hit <cut> | sink <platform> | pgoto <pendulum> | phit <pendulum> | epoch"
            + " | alist [roomId] | agoto <arrow> [trigger] | afire <arrow> [trigger]"
            + " | ahit <arrow> | log <on|off>";

        /// <summary>
        /// Creates one Terminal.ConsoleCommand. The long string is its help text, every invocation
        /// is forwarded to Run, and optionsFetcher returns the first-level subcommand names offered
        /// as options. The option list includes probe, which the help text does not mention.
        /// </summary>
        internal static void Register()
        {
            new Terminal.ConsoleCommand(
                "riftdn",
                "layout <test|full|seed> | floors <key,key,...> | floor <n> | mode <tiles|combined|mesh> | tint <floor 0-1> <wall 0-1> | env <name|list|off|auto> | budget | seed | gen <seed> [floor] - dungeon geometry budget test (LOCAL ONLY, single-client measurement; layouts can mismatch between clients) / seed shows the current dungeon seed (admin) / gen runs the generator only / zone <status|clear|gather <sec>|hold <sec>> tests the room controller (clear is admin only) / door <status|open|close|auto <key|id>> tests door sync (open/close/auto are admin only) / lever toggles the lever, bosskill sets the next-floor portal (admin only) / trap <status|list|goto|hit|sink|epoch|log> tests spike pits and platforms (goto/hit/sink/epoch are admin only) / portal status prints lever and portal state / zone log <on|off> toggles room report log / floors seed,test = floor 1 generated + floor 2 fixed (for the floor move test)",
                args => Run(args),
                optionsFetcher: () => new List<string>
                {
                    "layout", "floors", "floor", "mode", "tint", "env", "budget", "probe", "seed", "gen", "zone", "door", "lever", "bosskill", "portal", "trap",
                });
        }

        /// <summary>
        /// args[0] is the command name itself, so args[1] is the subcommand and args[2] onward are
        /// its parameters. A missing subcommand becomes the empty string and falls through to the
        /// default usage text. Invalid input in the layout, floors and mode branches returns early
        /// without printing the current state. Most other branches break and print their state
        /// line.
        /// </summary>
        private static void Run(Terminal.ConsoleEventArgs args)
        {
            var t = args.Context;
            // Lower-casing here makes every subcommand case-insensitive.
            var sub = args.Length >= 2 ? args[1].ToLowerInvariant() : "";
            switch (sub)
            {
                case "layout":
                    // With no key given, this branch skips all changes and only refreshes
                    // boundaries and prints the current selection.
                    if (args.Length >= 3)
                    {
                        var key = args[2].ToLowerInvariant();
                        // "seed" turns off the fixed override and any per-floor key list so the
                        // seeded generator is used again. LayoutKey is left as it was, and the
                        // status line reports it as the fixed fallback.
                        if (key == "seed")
                        {
                            DungeonSelection.ForceFixed = false;
                            DungeonSelection.FloorKeysOverride = null;
                        }
                        else
                        {
                            // A key must be both known and loadable. Get returning null means
                            // loading or validation failed, and returning before any assignment
                            // leaves the previous selection untouched.
                            if (!DungeonLayoutResource.IsKnownKey(key)) { t.AddString("Unknown layout. Use: layout <test|full|seed>"); return; }
                            if (DungeonLayoutResource.Get(key) == null)
                            {
                                t.AddString("Layout '" + key + "' failed to load/validate (see BepInEx log). Selection unchanged.");
                                return;
                            }
                            // Setting a single fixed layout clears the per-floor list so the two
                            // settings cannot disagree about which layout to use.
                            DungeonSelection.LayoutKey = key;
                            DungeonSelection.FloorKeysOverride = null;
                            DungeonSelection.ForceFixed = true;
                        }
                    }
                    // Runs even when nothing was changed, so boundaries are refreshed from the
                    // current selection on every layout call.
                    DungeonBuilder.RefreshBoundaryAll();
                    t.AddString("layout = " + (DungeonSelection.UseSeeded
                        ? "seed (generated; fixed fallback " + DungeonSelection.LayoutKey + ")"
                        : DungeonSelection.LayoutKey) + ". Applies to the next dungeon arena (riftopen 8). " + Warning);
                    break;

                case "floors":
                    // 층별 지도 지정(floor move 시험용): 쉼표로 층을 나열한다. 한 개면 layout처럼 고정한다.
                    // seed는 첫 항목으로만 허용한다(던전당 시드는 하나).
                    if (args.Length >= 3)
                    {
                        // RemoveEmptyEntries turns input like "test,,full," into two keys. Input
                        // made only of commas yields zero keys and hits the usage line below.
                        var keys = args[2].ToLowerInvariant().Split(new[] { ',' },
                            StringSplitOptions.RemoveEmptyEntries);
                        if (keys.Length == 0) { t.AddString("Usage: riftdn floors <key,key,...> (keys: test|full)"); return; }
                        for (int i = 0; i < keys.Length; i++)
                        {
                            var key = keys[i];
                            // A leading "seed" in a list of several keys is skipped during
                            // validation because a seeded floor has nothing to preload. "seed"
                            // alone, or in a later position, is checked by IsKnownKey like any
                            // other key.
                            if (i == 0 && key == "seed" && keys.Length > 1) continue;   // seed는 미리 로드할 수 없다
                            if (!DungeonLayoutResource.IsKnownKey(key))
                            { t.AddString("Unknown layout '" + key + "'. Use: floors <test|full>,<test|full>,..."); return; }
                            if (DungeonLayoutResource.Get(key) == null)
                            { t.AddString("Layout '" + key + "' failed to load/validate (see BepInEx log). Selection unchanged."); return; }
                        }
                        // Example: "floors full" sets LayoutKey to full and clears the list,
                        // acting like "layout full". "floors seed,test" stores both keys as the
                        // per-floor override.
                        if (keys.Length == 1) { DungeonSelection.LayoutKey = keys[0]; DungeonSelection.FloorKeysOverride = null; }
                        else DungeonSelection.FloorKeysOverride = keys;
                        // Only the first key decides the mode. For "seed,test" ForceFixed becomes
                        // false, and for "test,full" it becomes true.
                        DungeonSelection.ForceFixed = keys[0] != "seed";
                    }
                    DungeonBuilder.RefreshBoundaryAll();
                    // Reports FloorKeys, not the raw input, so this line shows the effective list
                    // after the override or single key has been applied.
                    t.AddString($"floors = {string.Join(",", DungeonSelection.FloorKeys)} ({DungeonSelection.FloorKeys.Length} floor(s)). "
                        + "Applies to the next dungeon arena (riftopen 8). " + Warning);
                    break;

                case "floor":
                    // 지정한 층으로 파티를 직접 이동한다(관리자). n은 1부터(층 번호는 1 기반, 서버가 0 기반 변환).
                    {
                        var hostPlayer = Player.m_localPlayer;
                        // The admin check comes before the location check, so a non-admin gets
                        // "Admin only." even outside a dungeon.
                        if (!AdminStatus.IsLocalAdmin) { t.AddString("Admin only."); break; }
                        // The request is addressed by slot index, so the player must be inside a
                        // dungeon arena and hold a slot there.
                        if (hostPlayer == null || !ArenaEntryHeight.IsDungeonLocal()
                            || !ArenaDeathState.TryGetSlotIndex(hostPlayer.GetPlayerID(), out var floorSlot))
                        { t.AddString("You must be inside a dungeon rift (riftopen 8)."); break; }
                        int floorCount = DungeonLayoutResource.FloorCount;
                        // The user gives a 1-based floor, and the call converts it to 0-based.
                        // Example: with three floors, "floor 3" sends index 2, while 0, 4 or a
                        // non-number prints usage.
                        if (args.Length < 3 || !int.TryParse(args[2], out var floorNo) || floorNo < 1 || floorNo > floorCount)
                        { t.AddString($"Usage: riftdn floor <1..{floorCount}> (floors: {string.Join(",", DungeonSelection.FloorKeys)})"); break; }
                        // The request goes to the server with reason Admin. This client only sends
                        // it, so the reply below does not confirm that the move happened.
                        DungeonFloorRpc.Request(floorSlot, floorNo - 1, FloorReason.Admin);
                        t.AddString($"requested moving the party to floor {floorNo}/{floorCount} (the server verifies admin and then moves everyone; see the BepInEx log for [Rift][던전]).");
                        break;
                    }

                case "mode":
                    // With no argument, this branch reports the current mode and changes nothing.
                    if (args.Length < 3)
                    {
                        t.AddString($"mode = {DungeonSelection.Mode}. Applies to the next dungeon arena (riftopen 8); "
                            + "Combined falls back to Tiles if the vanilla meshes are not readable. " + Warning);
                        break;
                    }
                    switch (args[2].ToLowerInvariant())
                    {
                        case "tiles": DungeonSelection.Mode = DungeonBuildMode.Tiles; break;
                        case "combined": DungeonSelection.Mode = DungeonBuildMode.Combined; break;
                        case "mesh": DungeonSelection.Mode = DungeonBuildMode.Mesh; break;
                        // An unknown name returns without touching Mode and without printing the
                        // state line.
                        default: t.AddString("Unknown mode. Use: mode <tiles|combined|mesh>"); return;
                    }
                    t.AddString($"mode = {DungeonSelection.Mode}. Applies to the next dungeon arena (riftopen 8); "
                        + "Combined falls back to Tiles if the vanilla meshes are not readable. " + Warning);
                    break;

                case "tint":
                    // Both values are required to change anything. With fewer arguments only the
                    // current values are printed.
                    if (args.Length >= 4)
                    {
                        // InvariantCulture fixes "." as the decimal separator whatever the system
                        // locale is. Either value failing to parse or falling outside 0..1 prints
                        // usage and leaves both brightness values unchanged.
                        if (!float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture,
                                out var floorB) ||
                            !float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture,
                                out var wallB) ||
                            floorB < 0f || floorB > 1f || wallB < 0f || wallB > 1f)
                        {
                            t.AddString("Usage: riftdn tint <floorBrightness 0..1> <wallBrightness 0..1>");
                            break;
                        }
                        // Both values are stored before RetintAll so the repaint uses the new
                        // pair. The count it returns is the number of materials it updated in the
                        // dungeon already built.
                        DungeonBuilder.FloorBrightness = floorB;
                        DungeonBuilder.WallBrightness = wallB;
                        var n = DungeonBuilder.RetintAll();
                        t.AddString($"retinted {n} material(s) in the current dungeon now.");
                    }
                    // 천장 밝기는 벽 밝기의 0.85배로 따라간다.
                    t.AddString($"tint: floor={DungeonBuilder.FloorBrightness:0.###} wall={DungeonBuilder.WallBrightness:0.###} " +
                        $"ceiling={(DungeonBuilder.WallBrightness * DungeonBuilder.CeilingDarken):0.###} (defaults " +
                        $"{DungeonBuilder.DefaultFloorBrightness}/{DungeonBuilder.DefaultWallBrightness}). " +
                        "Mesh mode only; changing values also repaints an already built dungeon "
                        + "immediately. " + Warning);
                    break;

                case "env":
                {
                    // 테스트용 분위기 강제(DungeonEnvironment). 이름 목록은 DungeonEnvironment.Names(EnvMan)에서 온다.
                    var em = EnvMan.instance;
                    // arg keeps its original case for Exists and Override. Only the keywords
                    // "list", "off" and "auto" are matched case-insensitively.
                    var arg = args.Length >= 3 ? args[2] : "";
                    if (arg.ToLowerInvariant() == "list")
                    {
                        t.AddString("environments: " + (em != null
                            ? string.Join(", ", DungeonEnvironment.Names(em))
                            : "(EnvMan not ready)"));
                        break;
                    }
                    if (arg != "")
                    {
                        var key = arg.ToLowerInvariant();
                        // "off" is stored as a literal override string, whereas "auto" clears the
                        // override to null. The status line prints null as auto.
                        if (key == "off") DungeonEnvironment.Override = "off";
                        else if (key == "auto") DungeonEnvironment.Override = null;
                        else
                        {
                            // When EnvMan is not yet available, the name cannot be checked and is
                            // accepted as typed.
                            if (em != null && !DungeonEnvironment.Exists(em, arg))
                            {
                                t.AddString("Unknown environment '" + arg + "'. See: riftdn env list");
                                break;
                            }
                            DungeonEnvironment.Override = arg;
                        }
                    }
                    t.AddString("dungeon env override = " + (DungeonEnvironment.Override ?? "auto")
                        + " (auto candidates: " + string.Join("/", DungeonEnvironment.Candidates) + "). "
                        + "Local only; applies while inside the dungeon arena. " + Warning);
                    break;
                }

                case "probe":
                    // Prints each line returned by DungeonProbe.Report in order. This subcommand
                    // has no arguments and no admin check.
                    foreach (var line in DungeonProbe.Report()) t.AddString(line);
                    break;

                case "budget":
                    PrintBudget(t);
                    break;

                case "seed":
                    PrintSeed(t);
                    break;

                case "gen":
                    RunGen(t, args);
                    break;

                case "zone":
                    RunZone(t, args);
                    break;

                case "door":
                    RunDoor(t, args);
                    break;

                case "trap":
                    RunTrap(t, args);
                    break;

                case "lever":
                case "bosskill":
                case "portal":
                    // All three share one helper, which receives sub to tell them apart.
                    RunLeverPortal(t, sub, args);
                    break;

                default:
                    // Reached by an empty or unknown subcommand. It prints the usage line followed
                    // by the warning.
                    t.AddString("Usage: riftdn layout <test|full|seed> | riftdn floors <seed,key,...|key,key,...> | riftdn lever | riftdn bosskill | riftdn portal status | riftdn floor <n> | riftdn mode <tiles|combined|mesh> | riftdn tint <floor> <wall> | riftdn env <name|list|off|auto> | riftdn budget | riftdn probe | riftdn seed | riftdn gen <seed> [floor] | riftdn zone <status|clear|gather <sec>|hold <sec>> | riftdn door <status|open|close|auto <key|id>> | riftdn trap <status|list|goto|hit|sink|epoch|log>");
                    t.AddString(Warning);
                    break;
            }
        }

        /// <summary>
        /// Prints two different kinds of numbers. The first is a static tile and collider estimate
        /// computed from floor 0's layout. The second is the last measurement DungeonBudget
        /// recorded when an arena was actually built. A null floor layout skips the estimate, and a
        /// null Last prints a hint instead of the measurement.
        /// </summary>
        private static void PrintBudget(Terminal t)
        {
            t.AddString($"selected: layout={DungeonSelection.LayoutKey} floors={string.Join(",", DungeonSelection.FloorKeys)} mode={DungeonSelection.Mode}");

            // 첫 층 레이아웃의 정적 추정.
            var layout = DungeonLayoutResource.FloorLayout(0);
            if (layout != null)
            {
                var g = DungeonGeometry.Build(layout);
                // The four size arguments correspond to the tile dimensions quoted in the estimate
                // text that follows.
                var est = g.Estimate(2f, 2f, 4f, 2f);
                t.AddString($"static estimate (2x2 floor/ceiling, 4x2 wall): rooms={est.Rooms} corridors={est.Corridors} floor={est.FloorTiles} ceiling={est.CeilingTiles} wall={est.WallTiles} total tiles={est.TotalTiles} colliders={est.Colliders}");
                // The outline fields are half-extents, so they are doubled to print full width and
                // depth. For example, OutlineHalfX of 30 prints 60.
                t.AddString($"outline: {layout.OutlineHalfX * 2f:0.#} x {layout.OutlineHalfZ * 2f:0.#} m, bounding radius from arena root {layout.Shape.BoundingRadius:0.#} m");
            }

            var budget = DungeonBudget.Last;
            t.AddString(budget != null ? DungeonBudget.Format(budget) : "no measurement yet (open a dungeon arena with riftopen 8)");
            t.AddString(Warning);
        }

        // 문 상태 확인과 수동 제어 요청(open/close/auto는 관리자). 요청은 호스트가 적용하므로
        // 결과는 약 1초 뒤 riftdn door status로 본다.
        private static void RunDoor(Terminal t, Terminal.ConsoleEventArgs args)
        {
            // With no argument, the door subcommand defaults to status.
            var sub = args.Length >= 3 ? args[2].ToLowerInvariant() : "status";
            // Every door subcommand, including status, needs the local room controller. Null means
            // no dungeon arena exists on this client.
            var ctl = DungeonRoomController.ForLocal();
            if (ctl == null) { t.AddString("No dungeon arena on this client (riftopen 8 first)."); return; }
            if (sub == "status")
            {
                foreach (var line in ctl.DoorStatusLines()) t.AddString(line);
                return;
            }
            // Maps the subcommand to the value sent in the request: open is 1, close is 0 and auto
            // is 2. Anything else becomes -1 and prints usage.
            int open = sub == "open" ? 1 : sub == "close" ? 0 : sub == "auto" ? 2 : -1;
            if (open < 0) { t.AddString("Usage: riftdn door status | riftdn door open <key|id> | riftdn door close <key|id> | riftdn door auto <key|id>"); return; }
            var hostPlayer = Player.m_localPlayer;
            if (!AdminStatus.IsLocalAdmin) { t.AddString("Admin only."); return; }
            // A negative SlotIndex means the local player does not hold a slot in this arena, so
            // there is nothing to address the request to.
            if (hostPlayer == null || ctl.SlotIndex < 0) { t.AddString("You must be inside the dungeon rift."); return; }
            if (args.Length < 4) { t.AddString($"Usage: riftdn door {sub} <key|id> (see riftdn door status for keys)"); return; }
            // The argument is resolved by TryFindDoor, which accepts either a door key or an id as
            // listed by door status.
            if (!ctl.TryFindDoor(args[3], out var sel)) { t.AddString($"No such door '{args[3]}'. See riftdn door status."); return; }
            // A door with a negative state bit has no switchable state, so no request is sent for
            // it.
            if (sel.Bit < 0) { t.AddString($"Door {sel.Key} ({sel.Kind}) has no state bit (always open / sealed)."); return; }
            // The door's Id is sent, not its key, together with slot, player id and the
            // controller's current floor. The host applies it, so the reply only confirms that the
            // request was sent.
            DungeonReqRpc.SendDoorSet(ctl.SlotIndex, hostPlayer.GetPlayerID(), ctl.Floor, sel.Id, open);
            t.AddString($"door {sel.Key} ({sel.Kind}) -> {sub} requested (host applies it; check riftdn door status after ~1s).");
        }

        // 레버·포탈 제어. lever는 레버 전환, bosskill은 다음 층 포탈 세우기를 호스트에 요청한다(관리자).
        // portal status는 레버·포탈 상태 줄을 보여 준다.
        private static void RunLeverPortal(Terminal t, string sub, Terminal.ConsoleEventArgs args)
        {
            var ctl = DungeonRoomController.ForLocal();
            if (ctl == null) { t.AddString("No dungeon arena on this client (riftopen 8 first)."); return; }
            // portal only reads state and needs no admin rights. Any argument other than status is
            // rejected with usage.
            if (sub == "portal")
            {
                var op = args.Length >= 3 ? args[2].ToLowerInvariant() : "status";
                if (op != "status") { t.AddString("Usage: riftdn portal status"); return; }
                foreach (var line in ctl.PortalStatusLines()) t.AddString(line);
                return;
            }
            var hostPlayer = Player.m_localPlayer;
            if (!AdminStatus.IsLocalAdmin) { t.AddString("Admin only."); return; }
            if (hostPlayer == null || ctl.SlotIndex < 0) { t.AddString("You must be inside the dungeon rift."); return; }
            // Any sub other than lever at this point is bosskill, because Run only passes lever,
            // bosskill or portal and portal returned above.
            if (sub == "lever")
            {
                DungeonReqRpc.SendLeverSet(ctl.SlotIndex, hostPlayer.GetPlayerID(), ctl.Floor);
                t.AddString("lever toggle requested (the host flips it; check riftdn portal status).");
            }
            else
            {
                DungeonReqRpc.SendBossKill(ctl.SlotIndex, hostPlayer.GetPlayerID(), ctl.Floor);
                t.AddString("bosskill requested (the host sets the next-floor portal if the boss portal is out; check riftdn portal status).");
            }
        }

        // 현재 이 클라이언트에 로드된 던전 아레나의 시드(관리자). 같은 구조를 다시 보려면
        // 그 시드로 다시 연다. 하위 명령 gen이 생성기만 돌려 보는 것과 별개로, 이 명령은
        // 실제 아레나에 기록된 시드만 읽어 보여준다.
        private static void PrintSeed(Terminal t)
        {
            // The admin check runs before the arena lookup.
            if (!AdminStatus.IsLocalAdmin) { t.AddString("Admin only."); return; }
            var arena = FindDungeonArena();
            // The arena's ZDO holds its recorded seed. A missing arena, ZNetView or ZDO is treated
            // the same way, as no loaded arena.
            var zdo = arena != null ? arena.GetComponent<ZNetView>()?.GetZDO() : null;
            if (zdo == null)
            {
                t.AddString("No dungeon arena is loaded on this client (open one with riftopen 8).");
                return;
            }
            // 0, which is also the value used when the key is absent, is read as no seed. This
            // branch reports the fixed layout key instead.
            int seed = zdo.GetInt("Rift_DungeonSeed", 0);
            if (seed == 0)
            {
                t.AddString("dungeon arena has no seed (fixed layout '" + DungeonSelection.LayoutKey + "' was used).");
                return;
            }
            int floorVer = zdo.GetInt("Rift_DungeonGenVer", 0);
            string tplHash = zdo.GetString("Rift_DungeonTplHash", "");
            // attempt defaults to -2 when nothing was recorded. -1 is printed with a note that the
            // fixed layout was used as a fallback.
            int attempt = zdo.GetInt("Rift_DungeonGenAttempt", -2);
            // The arena's recorded version and template hash are printed next to this client's own
            // values so a mismatch between them is easy to see.
            t.AddString($"seed={seed} genVer={floorVer} (mine {4}) " +
                $"tplHash={tplHash} (mine {DungeonGenResource.TplHashText}) attempt={attempt}" +
                (attempt == -1 ? " (fallback: fixed layout)" : "") +
                ". Reopen the same structure with: riftopen 8 " + seed);
            t.AddString(Warning);
        }

        // 로컬 플레이어가 들어가 있는 던전 아레나(없으면 처음 찾은 것). GameObject 이름으로
        // 던전 아레나를 거른다(ArenaReach.IsDungeon).
        private static Rift.Arena.ArenaLifecycleComponent FindDungeonArena()
        {
            var local = Player.m_localPlayer;
            Rift.Arena.ArenaLifecycleComponent nearest = null;
            // Prefers the dungeon arena whose radius contains the local player, comparing squared
            // distances to avoid a square root. Example: a player 30 m from an arena with Radius
            // 40 gives 900 <= 1600, so that arena is returned at once. Otherwise the first dungeon
            // arena found is returned, or null if there is none.
            foreach (var life in Rift.Arena.ArenaLifecycleComponent.Active)
            {
                if (life == null || !Rift.Arena.ArenaReach.IsDungeon(life.gameObject.name)) continue;
                // The first dungeon arena is remembered as the fallback before the containment
                // test, so it is kept even when the player is elsewhere.
                if (nearest == null) nearest = life;
                if (local != null
                    && (local.transform.position - life.transform.position).sqrMagnitude <= life.Radius * life.Radius)
                    return life;
            }
            return nearest;
        }

        // 지정한 시드와 층으로 생성기만 돌려 결과와 소요 시간을 보고한다(던전은 짓지 않는다).
        private static void RunGen(Terminal t, Terminal.ConsoleEventArgs args)
        {
            // floor stays 1 unless a fourth argument is given. int.TryParse inside the condition
            // below writes over it.
            int floor = 1;
            // The condition short-circuits. The seed is parsed by DungeonSeedRules, and the floor
            // is range-checked against 1..MaxGenFloor only when it is present. Example: "gen 123
            // 5" prints usage because 5 exceeds the maximum of 4.
            if (args.Length < 3
                || !Gen.DungeonSeedRules.TryParseSeed(args[2], out var seed)
                || (args.Length >= 4 && (!int.TryParse(args[3], out floor) || floor < 1 || floor > MaxGenFloor)))
            {
                t.AddString($"Usage: riftdn gen <seed 1..{int.MaxValue}> [floor 1..{MaxGenFloor}] - run the generator only (no dungeon is built)");
                return;
            }
            // The floor is passed 0-based, and genMs receives the measured generation time. Only
            // the generator runs here, and no arena or geometry is built.
            var gen = DungeonGenResource.GenerateMeasured(seed, floor - 1,
                out var genMs);
            // Null means the generator data could not be loaded. This is a different case from
            // Fallback, where generation ran but produced no layout.
            if (gen == null) { t.AddString("Generator data failed to load (see BepInEx log)."); return; }
            var prefix = $"seed={seed} floor={floor} genVer={4} tplHash={DungeonGenResource.TplHashText}";
            // A fallback result carries its reason in FailReason. The meta lines below are skipped
            // in that case because no generated layout exists.
            if (gen.Fallback)
            {
                t.AddString($"{prefix}: FALLBACK (all {17} attempts failed, the fixed layout would be used) in {genMs:0.0} ms. {gen.FailReason}");
                return;
            }
            var m = gen.Meta;
            t.AddString($"{prefix} attempt={m.Attempt} placementTries={m.PlacementTries} time={genMs:0.0} ms");
            // 반경 상한 260m를 함께 적는다.
            t.AddString($"rooms={gen.Rooms.Count} corridors={gen.Corridors.Count} mainPath={m.MainPathLength} m deadEnds={m.DeadEndCount} loops={m.CycleCount} radius={gen.Layout.Shape.BoundingRadius:0.#} m (limit {260f:0}) layoutHash={m.LayoutHash:x16}");
            // Hashes are printed as 16 hex digits so two runs of the same seed can be compared
            // exactly.
            t.AddString($"lever branch: length={m.BranchLength} m rooms={m.BranchRooms} trapAnchors={m.BranchTrapAnchors} swapRooms={m.BranchSwapRooms} leverPortal={m.LeverPortalDist} m anchorHash={m.AnchorHash:x16}");
            if (floor > 1) t.AddString("floor 2+ is generated without the lower floor's boss forbidden circle (not wired yet).");
        }

        // 함정 콘솔(현재 들어가 있는 던전 아레나에서만).
        //   status / list [roomId] / alist [roomId] : 가시 구멍·판·진자·화살 함정 목록과 상태(읽기 전용).
        //   goto <cut> / hit <cut>      : (관리자) 구멍으로 텔레포트 / 호스트에 pithit 요청.
        //   pgoto / phit <pendulum>     : (관리자) 진자로 이동 / 호스트에 pendhit 요청.
        //   agoto / afire / ahit <arrow>: (관리자) 화살 함정으로 이동 / arrowtrip·arrowhit 요청.
        //   sink <platform>             : (관리자) 판을 강제로 가라앉히도록 호스트에 요청.
        //   epoch                       : (관리자) 함정 epoch 재기록을 호스트에 요청.
        //   log <on|off>                : 이 클라이언트의 함정 로그.
        private static void RunTrap(Terminal t, Terminal.ConsoleEventArgs args)
        {
            // With no argument, the trap subcommand defaults to status.
            var sub = args.Length >= 3 ? args[2].ToLowerInvariant() : "status";
            if (sub == "log")
            {
                // log needs no arena because it only flips a static flag. Any value other than
                // "on" turns it off, and with no value it just prints the current setting.
                if (args.Length >= 4) DungeonTrapSet.Log = args[3].ToLowerInvariant() == "on";
                t.AddString("trap log = " + (DungeonTrapSet.Log ? "on" : "off") + " (this client only)");
                return;
            }
            // Every remaining trap subcommand needs the local room controller, including the
            // read-only status and list.
            var ctl = DungeonRoomController.ForLocal();
            if (ctl == null) { t.AddString("No dungeon arena on this client (riftopen 8 first)."); return; }
            if (sub == "status")
            {
                foreach (var line in ctl.TrapStatusLines()) t.AddString(line);
                return;
            }
            if (sub == "list")
            {
                // When no room is given, an empty string is passed, and the same filter goes to
                // all three list methods.
                var roomArg = args.Length >= 4 ? args[3] : "";
                foreach (var line in ctl.TrapListLines(roomArg))
                    t.AddString(line);
                // 판 목록과 진자 목록도 같은 인자로 거른다.
                foreach (var line in ctl.PlatformListLines(roomArg))
                    t.AddString(line);
                foreach (var line in ctl.PendulumListLines(roomArg))
                    t.AddString(line);
                return;
            }
            if (sub == "alist")
            {
                var roomArg = args.Length >= 4 ? args[3] : "";
                foreach (var line in ctl.ArrowListLines(roomArg))
                    t.AddString(line);
                return;
            }
            // This whitelist check runs before the admin check, so a mistyped subcommand prints
            // usage rather than "Admin only."
            bool arrowKind = sub == "agoto" || sub == "afire" || sub == "ahit";
            if (!arrowKind && sub != "goto" && sub != "hit" && sub != "sink" && sub != "epoch"
                && sub != "pgoto" && sub != "phit")
            { t.AddString(TrapUsage); return; }
            var hostPlayer = Player.m_localPlayer;
            if (!AdminStatus.IsLocalAdmin) { t.AddString("Admin only."); return; }
            if (hostPlayer == null || ctl.SlotIndex < 0) { t.AddString("You must be inside the dungeon rift."); return; }
            // epoch targets no single trap, so it sends 0 as the index, with TrapSetEpoch as the
            // mode.
            if (sub == "epoch")
            {
                // 모드 2=epoch 재기록.
                DungeonReqRpc.SendTrapSet(ctl.SlotIndex, hostPlayer.GetPlayerID(), ctl.Floor, 0,
                    DungeonTrapRules.TrapSetEpoch);
                t.AddString("trap epoch rewrite requested (the host rewrites it: every moving platform jumps back to phase 0 on all clients).");
                return;
            }
            if (arrowKind)
            {
                int trigger = 0;   // 생략하면 트리거 0
                // The arrow index must lie in 0..ArrowCount-1. A trigger is parsed only when a
                // fifth argument exists and otherwise stays 0. Example with three arrow traps:
                // "afire 2 1" fires arrow 2 on trigger 1, and "afire 3" prints usage.
                if (args.Length < 4 || !int.TryParse(args[3], out var arrow)
                    || arrow < 0 || arrow >= ctl.ArrowCount
                    || (args.Length >= 5 && !int.TryParse(args[4], out trigger)))
                { t.AddString($"Usage: riftdn trap {sub} <arrow 0..{ctl.ArrowCount - 1}>{(sub == "ahit" ? "" : " [trigger]")} (see riftdn trap alist)"); return; }
                // agoto is handled on this client and returns its own reply text. No request is
                // sent to the host.
                if (sub == "agoto") { t.AddString(ctl.ArrowGoto(arrow, trigger)); return; }
                // afire sends an arrowtrip request with the chosen trigger, while ahit sends an
                // arrowhit request stamped with DungeonTrapBase.NowMs.
                if (sub == "afire")
                    DungeonReqRpc.SendArrowTrip(ctl.SlotIndex, hostPlayer.GetPlayerID(), ctl.Floor, arrow, trigger, true);
                else
                    DungeonReqRpc.SendArrowHit(ctl.SlotIndex, hostPlayer.GetPlayerID(), ctl.Floor, arrow,
                        0, DungeonTrapBase.NowMs(), true);
                t.AddString($"{(sub == "afire" ? "arrowtrip" : "arrowhit")} for arrow trap #{arrow} requested (test: the host skips room/reload/rehit checks; enable riftdn trap log on to see rejections).");
                return;
            }
            if (sub == "pgoto" || sub == "phit")
            {
                // The pendulum index is bounded by PendulumCount the same way arrow indexes are
                // bounded above.
                if (args.Length < 4 || !int.TryParse(args[3], out var pd)
                    || pd < 0 || pd >= ctl.PendulumCount)
                { t.AddString($"Usage: riftdn trap {sub} <pendulum 0..{ctl.PendulumCount - 1}> (see riftdn trap list)"); return; }
                // pgoto moves the player on this client and returns the controller's reply. Only
                // phit sends a request.
                if (sub == "pgoto") { t.AddString(ctl.PendulumGoto(pd)); return; }
                DungeonReqRpc.SendPendHit(ctl.SlotIndex, hostPlayer.GetPlayerID(), ctl.Floor, pd, true);
                t.AddString($"pendhit for pendulum #{pd} requested (no hit report attached: the host checks floor/room/rehit and, if it sees you, position; enable riftdn trap log on to see verdicts, damage applies if it passes; knockback/return are skipped because no hit was detected locally).");
                return;
            }
            if (sub == "sink")
            {
                // The platform index must be within PlatformCount. Whether the platform can
                // actually sink is decided by the host.
                if (args.Length < 4 || !int.TryParse(args[3], out var platform)
                    || platform < 0 || platform >= ctl.PlatformCount)
                { t.AddString($"Usage: riftdn trap sink <platform 0..{ctl.PlatformCount - 1}> (see riftdn trap list, sinking platforms only)"); return; }
                // 모드 1=강제 침하.
                DungeonReqRpc.SendTrapSet(ctl.SlotIndex, hostPlayer.GetPlayerID(), ctl.Floor, platform,
                    DungeonTrapRules.TrapSetSink);
                t.AddString($"forced sink of platform #{platform} requested (the host ignores non-sinking or already sinking platforms; see riftdn trap status).");
                return;
            }
            // Only goto and hit reach this point, and both take a cut index bounded by CutCount.
            if (args.Length < 4 || !int.TryParse(args[3], out var cut)
                || cut < 0 || cut >= ctl.CutCount)
            { t.AddString($"Usage: riftdn trap {sub} <cut 0..{ctl.CutCount - 1}> (see riftdn trap list)"); return; }
            // goto는 이 클라이언트에서 텔레포트하고, hit은 호스트에 pithit을 요청한다.
            if (sub == "goto")
            {
                t.AddString(ctl.TrapGoto(cut));
                return;
            }
            // hit sends a pithit request for the chosen cut. As with the other requests, the
            // outcome is decided by the host.
            DungeonReqRpc.SendPitHit(ctl.SlotIndex, hostPlayer.GetPlayerID(), ctl.Floor, cut, true);
            t.AddString($"pithit for pit #{cut} requested (the host checks floor/room/rehit; enable riftdn trap log on to see verdicts, damage applies if it passes).");
        }

        // 전투 방 상태 콘솔.
        //   status            : 현재 방 상태 줄(던전 아레나 안에서만).
        //   clear             : (관리자) 현재 방 클리어를 호스트에 요청한다. 호스트는 방이
        //                       Active일 때만 적용한다.
        //   gather <sec>      : 이 클라이언트의 GatherSeconds 변경(0..300).
        //                       호스트 클라이언트 값이 판정을 지배한다.
        //   hold <sec>        : 이 클라이언트의 EntryHoldSeconds 변경(같은 규칙).
        //   log <on|off>      : 이 클라이언트의 방 보고 로그 변경.
        private static void RunZone(Terminal t, Terminal.ConsoleEventArgs args)
        {
            // With no argument, sub is empty and falls through to the usage line at the end unless
            // the controller is missing.
            var sub = args.Length >= 3 ? args[2].ToLowerInvariant() : "";
            // gather and hold only edit static durations on this client, so they need no arena and
            // no admin rights. Both print the value after any change.
            if (sub == "gather" || sub == "hold")
            {
                bool gather = sub == "gather";
                if (args.Length >= 4)
                {
                    // Accepts 0..300 inclusive, parsed with invariant culture. For example, "12.5"
                    // is accepted, while "301" or "-1" prints usage and keeps the old value.
                    if (!double.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                        || v < 0.0 || v > 300.0)
                    { t.AddString("Usage: riftdn zone " + sub + " <seconds 0..300>"); return; }
                    if (gather) DungeonRoomController.GatherSeconds = v;
                    else DungeonRoomController.EntryHoldSeconds = v;
                }
                t.AddString($"zone {sub} = {(gather ? DungeonRoomController.GatherSeconds : DungeonRoomController.EntryHoldSeconds):0.##}s (this client only; the host client's value is what counts)");
                return;
            }
            // log flips the static ReportLog flag. Any value other than "on" turns it off, and no
            // value only prints the current setting.
            if (sub == "log")
            {
                if (args.Length >= 4)
                    DungeonRoomController.ReportLog = args[3].ToLowerInvariant() == "on";
                t.AddString("zone report log = " + (DungeonRoomController.ReportLog ? "on" : "off")
                    + " (room report lines in the BepInEx log; state transitions are always logged; this client only)");
                return;
            }
            // status and clear need the controller for this client's arena. The checks above did
            // not.
            var ctl = DungeonRoomController.ForLocal();
            if (ctl == null) { t.AddString("No dungeon arena on this client (riftopen 8 first)."); return; }
            if (sub == "status")
            {
                // StatusLines receives the current Unity time as a double.
                foreach (var line in ctl.StatusLines(Time.timeAsDouble))
                    t.AddString(line);
                return;
            }
            // clear follows the same admin-then-slot checks as the other host requests. The host
            // decides whether the room is in a state that can be cleared.
            if (sub == "clear")
            {
                var hostPlayer = Player.m_localPlayer;
                if (!AdminStatus.IsLocalAdmin) { t.AddString("Admin only."); return; }
                if (hostPlayer == null || ctl.SlotIndex < 0) { t.AddString("You must be inside the dungeon rift."); return; }
                DungeonReqRpc.SendZoneClear(ctl.SlotIndex, hostPlayer.GetPlayerID(), ctl.Floor);
                t.AddString("zone clear requested (the host clears your current room if it is Active; see the BepInEx log for [Rift][던전]).");
                return;
            }
            t.AddString("Usage: riftdn zone status | riftdn zone clear | riftdn zone gather <sec> | riftdn zone hold <sec> | riftdn zone log <on|off>");
        }
    }

    // riftdn 명령을 FejdStartup.Awake에서 한 번만 등록한다.
    [HarmonyPatch(typeof(FejdStartup), "Awake")]
    internal static class FejdStartup_Awake_DungeonCommandsPatch
    {
        /// <summary>
        /// Stays false if Register throws, so a later Awake postfix tries registration again.
        /// </summary>
        private static bool _registered;

        [HarmonyPostfix]
        private static void Postfix()
        {
            // After one successful registration, any further Awake postfix calls return here
            // without creating a second command.
            if (_registered) return;
            try
            {
                DungeonCommands.Register();
                _registered = true;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged and the exception is swallowed, so a
                // registration failure does not stop Awake's postfix chain.
                Plugin.Log.LogError("[Rift] riftdn 명령 등록 실패: " + ex.Message);
            }
        }
    }
}
