/*
 * Boots one shared session that loads the listed plug-in assemblies, starts the game world, and
 * then turns each typed line into either a host verb or a game console command. Boot must run
 * first, because it sets the config folder and the language before plug-ins load; later calls
 * return the same session. Run splits a line into words and lets the game's registered commands
 * win over the verbs in Verb. The verbs act through the local player, and most of them step the
 * engine loop by a frame after acting so the effect is in place before Say prints a "[host]" line
 * to standard output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RiftHost
{
    /// <summary>
    /// One world per process: the stand-in game with the plug-in loaded. Typed lines go to the game's console;
    /// a few verbs stand for the player's own hands and the world's content.
    /// </summary>
    public sealed class HostSession
    {
        /// <summary>
        /// The one session for the process, set by the first successful Boot and returned by every
        /// later call.
        /// </summary>
        private static HostSession s_session;

        /// <summary>
        /// configPath is created if missing, and loadMods adds the "Mods" assembly to the load
        /// list.
        /// </summary>
        public static HostSession Boot(string configPath, bool loadMods, string language = null)
        {
            // A second call returns the existing session and ignores its new arguments, so config
            // path, mods and language are fixed by the first call.
            if (s_session != null) return s_session;
            // The language is set before any plug-in loads, so plug-ins that read localized text
            // at load time already see it.
            if (!string.IsNullOrEmpty(language)) Localization.instance.SetLanguage(language);
            Directory.CreateDirectory(configPath);
            // Paths.ConfigPath must point at the folder before LoadPlugins, so plug-ins that read
            // their config at load time find it there.
            Paths.ConfigPath = configPath;
            // The list is built in this order: the Jotunn assembly, then the optional Mods
            // assembly, then the Rift plug-in.
            var assemblies = new List<Assembly> { typeof(Jotunn.Main).Assembly };
            if (loadMods) assemblies.Add(Assembly.Load("Mods"));
            assemblies.Add(typeof(Rift.Plugin).Assembly);
            Chainloader.LoadPlugins(assemblies);
            // The world starts only after plug-ins are loaded, then the loop runs for 1 (the same
            // span a bare `wait` uses) so start-up work settles before the session is handed out.
            GameWorld.Boot();
            EngineLoop.RunFor(1f);
            return s_session = new HostSession();
        }

        /// <summary>
        /// Null until GameWorld.Boot has spawned a local player.
        /// </summary>
        public static Player LocalPlayer => Player.m_localPlayer;

        /// <summary>
        /// Blank or whitespace-only lines do nothing; words are split on spaces with empty entries
        /// dropped, so "wait   2" gives ["wait", "2"].
        /// </summary>
        public void Run(string line)
        {
            string[] a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return;
            // A first word that names a registered terminal command skips the verbs entirely, so a
            // game command always wins over a host verb of the same name; otherwise Verb gets the
            // first try.
            if (!Terminal.commands.ContainsKey(a[0].ToLowerInvariant()) && Verb(a)) return;
            // Lines that are neither a verb nor a command the console accepts get an "Unknown
            // command" line in the game's console.
            if (!global::Console.instance.TryRunCommand(line))
                global::Console.instance.AddString("Unknown command: " + a[0]);
        }

        /// <summary>
        /// Returns true when the first word is a host verb it handled, and false so Run passes the
        /// line to the game console.
        /// </summary>
        private bool Verb(string[] a)
        {
            Player me = LocalPlayer;
            switch (a[0].ToLowerInvariant())
            {
                // `wait 2.5` runs the loop for 2.5; with no argument it runs for 1.
                case "wait":
                    EngineLoop.RunFor(a.Length > 1 ? F(a[1]) : 1f);
                    return true;
                case "goto":
                    // Moves the local player's transform directly to x y z, then runs one frame
                    // through Frame.
                    me.transform.position = new Vector3(F(a[1]), F(a[2]), F(a[3]));
                    Frame();
                    return true;
                case "key":
                {
                    // Keys are joined with '+' and parsed case-insensitively, so "leftshift+w"
                    // yields LeftShift and W.
                    KeyCode[] keys = a[1].Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
                    // Without a duration each key gets a one-frame press; with one, as in `key W
                    // 2`, the keys are held for 2, released, and one more frame runs so the
                    // release is seen.
                    if (a.Length < 3)
                    {
                        foreach (KeyCode k in keys) Input.Press(k);
                        EngineLoop.Step(EngineLoop.FrameTime);
                        return true;
                    }
                    foreach (KeyCode k in keys) Input.SetKey(k, true);
                    EngineLoop.RunFor(F(a[2]));
                    foreach (KeyCode k in keys) Input.SetKey(k, false);
                    EngineLoop.Step(EngineLoop.FrameTime);
                    return true;
                }
                case "interact":
                {
                    // The target is the nearest Interactable within 5 of the player, as Nearest
                    // picks it.
                    var target = Nearest<Interactable>(me.transform.position);
                    Say(target == null ? "nothing to interact with"
                        : "interact " + Name(target) + ": " + target.Interact(me, false, a.Length > 1 && a[1] == "alt"));
                    Frame();
                    return true;
                }
                case "use":
                {
                    // The item is the first inventory entry whose drop prefab name equals the word
                    // exactly; the target is the nearest Interactable, as for `interact`.
                    var item = me.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == a[1]);
                    var target = Nearest<Interactable>(me.transform.position);
                    if (item == null) Say("no " + a[1] + " in the inventory");
                    else if (target == null) Say("nothing to use it on");
                    else Say("use " + a[1] + " on " + Name(target) + ": " + target.UseItem(me, item));
                    Frame();
                    return true;
                }
                case "give":
                {
                    // Count defaults to 1; the printed bool is whether AddItem returned an item.
                    int n = a.Length > 2 ? int.Parse(a[2], CultureInfo.InvariantCulture) : 1;
                    Say("give " + a[1] + " x" + n + ": " + (me.GetInventory().AddItem(a[1], n, 1, 0, 0L, "", false) != null));
                    return true;
                }
                case "spawn":
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(a[1]);
                    if (prefab == null) { Say("no prefab " + a[1]); return true; }
                    // Coordinates are used only when all three are given; otherwise the spawn
                    // point is 3 ahead of the player, e.g. standing at (0,0,0) facing +z gives
                    // (0,0,3).
                    Vector3 pos = a.Length > 4 ? new Vector3(F(a[2]), F(a[3]), F(a[4])) : me.transform.position + me.transform.forward * 3f;
                    GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
                    Say("spawned " + go.name + " at " + pos);
                    EngineLoop.Step(EngineLoop.FrameTime);
                    return true;
                }
                case "hit":
                {
                    // Picks the nearest character other than the player whose name contains the
                    // word, ignoring case, so "boar" matches "Boar(Clone)".
                    Character target = Character.GetAllCharacters().Where(c => c != me && c.name.IndexOf(a[1], StringComparison.OrdinalIgnoreCase) >= 0)
                        .OrderBy(c => Vector3.Distance(c.transform.position, me.transform.position)).FirstOrDefault();
                    if (target == null) { Say("no " + a[1] + " near"); return true; }
                    // The name is read before the damage frame, when the object may still exist.
                    string name = target.name;
                    var hit = new HitData { m_point = target.transform.position };
                    hit.m_damage.m_damage = F(a[2]);
                    // The attacker is the local player; `hurt` below sets no attacker.
                    hit.SetAttacker(me);
                    target.Damage(hit);
                    EngineLoop.Step(EngineLoop.FrameTime);
                    // A killed target is gone with its health record; its health ended at 0.
                    bool dead = target.IsDead();
                    Say("hit " + name + ": health " + (dead ? 0f : target.GetHealth()).ToString("0.#", CultureInfo.InvariantCulture) + (dead ? " (dead)" : ""));
                    return true;
                }
                case "hurt":
                {
                    var hit = new HitData { m_point = me.transform.position };
                    hit.m_damage.m_damage = F(a[1]);
                    me.Damage(hit);
                    EngineLoop.Step(EngineLoop.FrameTime);
                    Say("hurt " + me.GetPlayerName() + ": health " + me.GetHealth().ToString("0.#", CultureInfo.InvariantCulture) + (me.IsDead() ? " (dead)" : ""));
                    return true;
                }
                case "place":
                {
                    // An unknown prefab or one without a Piece gives false without trying to
                    // place.
                    Piece piece = ZNetScene.instance.GetPrefab(a[1])?.GetComponent<Piece>();
                    bool ok = piece != null && me.PlacePieceAt(piece, new Vector3(F(a[2]), F(a[3]), F(a[4])), Quaternion.identity);
                    EngineLoop.Step(EngineLoop.FrameTime);
                    Say("place " + a[1] + ": " + ok);
                    return true;
                }
                case "relog":
                {
                    // The profile is saved before the player object is destroyed, then one frame
                    // runs so the old player is gone before the new one spawns.
                    Game.instance.SavePlayerProfile(true);
                    ZNetScene.instance.Destroy(me.gameObject);
                    EngineLoop.Step(EngineLoop.FrameTime);
                    PlayerProfile profile = Game.instance.GetPlayerProfile();
                    // Spawns at the saved logout point when the profile has one, else at the home
                    // point.
                    Vector3 pos = profile.HaveLogoutPoint() ? profile.GetLogoutPoint() : profile.GetHomePoint();
                    Game.instance.SpawnPlayer(pos);
                    EngineLoop.Step(EngineLoop.FrameTime);
                    Say("relog at " + pos);
                    return true;
                }
                case "join":
                    // Adds a joined player by name through GameWorld and prints the name the new
                    // player reports.
                    Say("joined " + GameWorld.AddPlayer(a[1]).GetPlayerName());
                    EngineLoop.Step(EngineLoop.FrameTime);
                    return true;
                case "party":
                {
                    ZNetPeer peer = ZNet.instance.GetPeerByPlayerName(a[1]);
                    // The plug-in check comes first, so the skill-tree types in the Mods assembly
                    // are only touched when that plug-in is loaded.
                    if (!Chainloader.PluginInfos.ContainsKey("standin.captainskilltree")) Say("the skill-tree plug-in is not loaded (start with --mods)");
                    else if (peer == null) Say("no joined player " + a[1]);
                    else
                    {
                        // The party is given as a map from network uid to player name: the local
                        // player's uid and name, then the peer's.
                        CaptainSkillTree.Party.PartyManager.Form(new Dictionary<long, string> { { ZNet.instance.GetUID(), me.GetPlayerName() }, { peer.m_uid, peer.m_playerName } });
                        Say("party: " + me.GetPlayerName() + ", " + peer.m_playerName);
                    }
                    return true;
                }
                case "as":
                {
                    // Needs a player name and a command, e.g. `as Hero interact`; the rest of the
                    // line is run again through Run under that peer's uid.
                    ZNetPeer peer = a.Length > 2 ? ZNet.instance.GetPeerByPlayerName(a[1]) : null;
                    if (peer == null) { Say("no joined player " + a[1]); return true; }
                    ZNet.RunAs(peer.m_uid, () => Run(string.Join(" ", a.Skip(2))));
                    return true;
                }
                case "leave":
                {
                    // Looks the player up by name among joined peers, disconnects that peer and
                    // runs one frame.
                    ZNetPeer peer = ZNet.instance.GetPeerByPlayerName(a[1]);
                    if (peer == null) { Say("no joined player " + a[1]); return true; }
                    ZNet.instance.Disconnect(peer);
                    EngineLoop.Step(EngineLoop.FrameTime);
                    Say(a[1] + " left");
                    return true;
                }
                case "click":
                {
                    // Only an active, enabled and interactable control whose object name matches
                    // exactly is found.
                    Selectable control = Control(a[1]);
                    // A button fires its click listeners and a toggle flips its state; any other
                    // control is treated as missing.
                    if (control is Button button) button.onClick.Invoke();
                    else if (control is Toggle toggle) toggle.isOn = !toggle.isOn;
                    else { Say("no control " + a[1] + " on screen"); return true; }
                    EngineLoop.Step(EngineLoop.FrameTime);
                    Say("click " + a[1]);
                    return true;
                }
                case "type":
                {
                    // The field is selected, filled with the rest of the line, deselected and then
                    // given onEndEdit, in the same order as a player's typing and leaving the
                    // field.
                    if (!(Control(a[1]) is InputField field)) { Say("no field " + a[1] + " on screen"); return true; }
                    EventSystem.current?.SetSelectedGameObject(field.gameObject);
                    field.text = string.Join(" ", a.Skip(2));
                    EventSystem.current?.SetSelectedGameObject(null);
                    field.onEndEdit.Invoke(field.text);
                    EngineLoop.Step(EngineLoop.FrameTime);
                    Say("type " + a[1] + ": " + field.text);
                    return true;
                }
                case "screen":
                    Screen(me);
                    return true;
                case "look":
                    // Lists up to 40 objects nearest to the player: active roots that are
                    // networked or drawn or solid, plus any active object carrying an
                    // Interactable, ordered by where they are seen.
                    foreach (GameObject go in EngineLoop.AllGameObjects()
                                 .Where(g => g.activeInHierarchy && (g.transform.parent == null && (g.GetComponent<ZNetView>() != null || Seen(g))
                                             || g.GetComponents<MonoBehaviour>().OfType<Interactable>().Any()))
                                 .OrderBy(g => Vector3.Distance(SeenAt(g), me.transform.position)).Take(40))
                    {
                        Character c = go.GetComponent<Character>();
                        Say(go.name + " at " + SeenAt(go) + (c != null ? " health " + c.GetHealth().ToString("0.#", CultureInfo.InvariantCulture) : ""));
                    }
                    return true;
            }
            // Any other word falls through to the game console in Run.
            return false;
        }

        /// <summary>A local object that shows or stands in the world: something drawn or solid in its hierarchy.</summary>
        private static bool Seen(GameObject g) => g.GetComponentInChildren<Renderer>() != null || g.GetComponentInChildren<Collider>() != null;

        /// <summary>
        /// Where an object is seen: a networked object (characters too) where it stands; a local one at the middle of its
        /// drawn parts (many effects keep their root at the origin and draw children in the world), else at its root.
        /// </summary>
        private static Vector3 SeenAt(GameObject g)
        {
            // Networked objects are placed at their own transform.
            if (g.GetComponent<ZNetView>() != null) return g.transform.position;
            // Only enabled renderers count, so hidden parts do not pull the center.
            Renderer[] drawn = g.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToArray();
            if (drawn.Length == 0) return g.transform.position;
            Bounds b = drawn[0].bounds;
            // Bounds start from the first renderer and grow to take in the rest, so renderers
            // spanning x from -1 to 11 give a center at x = 5.
            foreach (Renderer r in drawn) b.Encapsulate(r.bounds);
            return b.center;
        }

        /// <summary>An enabled control of that name on an open window.</summary>
        private static Selectable Control(string name) =>
            EngineLoop.AllGameObjects().Where(g => g.activeInHierarchy && g.name == name)
                .Select(g => g.GetComponent<Selectable>()).FirstOrDefault(s => s != null && s.enabled && s.interactable);

        /// <summary>What the player sees: every open window's texts and filled bars, and the texts of boards and guide stones near by.</summary>
        private static void Screen(Player me)
        {
            // Canvases are listed in ascending sorting order, so windows drawn on top come last.
            foreach (Canvas canvas in Object.FindObjectsOfType<Canvas>().OrderBy(c => c.sortingOrder))
            {
                var lines = new List<string>();
                // Only graphics owned directly by this canvas are read, so a nested canvas reports
                // its own lines under its own name.
                foreach (Graphic g in canvas.GetComponentsInChildren<Graphic>().Where(g => g.canvas == canvas))
                {
                    string text = g is Text t ? t.text : g is TMPro.TMP_Text tmp ? tmp.text : null;
                    // A graphic under a child object is named "parent/name", and one directly
                    // under the canvas by its own name.
                    string name = g.transform.parent != canvas.transform ? g.transform.parent.name + "/" + g.name : g.name;
                    // Text lines are flattened with " | " so each stays on one output line; an
                    // image without text is listed only when it is a filled type or partly filled.
                    if (!string.IsNullOrEmpty(text)) lines.Add("  " + name + ": " + text.Replace("\n", " | "));
                    else if (g is Image img && (img.type == Image.Type.Filled || img.fillAmount < 1f))
                        lines.Add("  " + name + ": fill " + img.fillAmount.ToString("0.00", CultureInfo.InvariantCulture));
                }
                // Canvases with nothing to show print no header.
                if (lines.Count == 0) continue;
                Say(canvas.name);
                foreach (string line in lines) Say(line);
            }
            // World texts within 15 of the player are listed, and guide stones below only within
            // 5.
            foreach (TextMesh tm in Object.FindObjectsOfType<TextMesh>().Where(t => !string.IsNullOrEmpty(t.text) && Vector3.Distance(t.transform.position, me.transform.position) < 15f))
                Say(tm.transform.root.name + "/" + tm.name + ": " + tm.text.Replace("\n", " | "));
            foreach (RuneStone stone in Object.FindObjectsOfType<RuneStone>().Where(s => Vector3.Distance(s.transform.position, me.transform.position) < 5f))
                Say(stone.transform.root.name + ": " + stone.GetHoverText().Replace("\n", " | "));
        }

        /// <summary>
        /// The frame after a player's move, interaction or use. Under `as` the act itself is the joined player's
        /// client's, but the frame runs as the server's, as every other frame does (a trigger still hands a contact
        /// to its player's client), so what the frame starts is not that client's own.
        /// </summary>
        private static void Frame()
        {
            // Without a server peer the frame runs directly; otherwise it runs under the server's
            // uid.
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null) EngineLoop.Step(EngineLoop.FrameTime);
            else ZNet.RunAs(server.m_uid, () => EngineLoop.Step(EngineLoop.FrameTime));
        }

        /// <summary>The nearest within 5 m that the game's hover can find: it hovers a collider and takes what sits on its object or a parent.</summary>
        private static T Nearest<T>(Vector3 from) where T : class =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled).Select(c => c.GetComponentInParent<T>()).Where(t => t != null).Distinct()
                .OrderBy(t => Vector3.Distance(((Component)(object)t).transform.position, from))
                .FirstOrDefault(t => Vector3.Distance(((Component)(object)t).transform.position, from) < 5f);

        /// <summary>
        /// The argument must be a Component, since Nearest only yields components here.
        /// </summary>
        private static string Name(object component) => ((Component)component).gameObject.name;
        /// <summary>
        /// Invariant culture, so "1.5" parses the same under any system locale; malformed text
        /// throws.
        /// </summary>
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        /// <summary>
        /// Every host reply goes to standard output prefixed "[host]", apart from the game
        /// console's own text.
        /// </summary>
        private static void Say(string text) => System.Console.Out.WriteLine("[host] " + text);
    }
}
