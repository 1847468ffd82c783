// Stand-in for the game's screens: console (Terminal), chat, messages, damage text, HUDs, text viewer and localization; what a player would see goes to standard output.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>The console: a table of commands and a runner for typed lines.</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate bool ConsoleEventFailable(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static Terminal s_default;
    public List<string> m_chatBuffer = new List<string>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool RemoteCommand;
        public bool OnlyAdmin;
        private readonly ConsoleEvent action;
        private readonly ConsoleEventFailable actionFailable;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false,
            bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false,
            bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLower();
            Description = description;
            this.action = action;
            IsCheat = isCheat; IsNetwork = isNetwork; OnlyServer = onlyServer; IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild; RemoteCommand = remoteCommand; OnlyAdmin = onlyAdmin;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false,
            bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false,
            bool remoteCommand = false, bool onlyAdmin = false)
            : this(command, description, (ConsoleEvent)null, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, optionsFetcher, alwaysRefreshTabOptions, remoteCommand, onlyAdmin)
        {
            actionFailable = action;
        }

        public bool RunAction(ConsoleEventArgs args)
        {
            if (action != null) { action(args); return true; }
            return actionFailable == null || actionFailable(args);
        }
    }

    private static bool m_terminalInitialized;

    /// <summary>The console's own commands, registered once when the first console wakes.</summary>
    protected static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        // Only the help command is registered here, unlike the game's console, which registers its
        // full command set when it starts.
        new ConsoleCommand("help", "Shows a list of console commands", args =>
        {
            var names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names)
                if (!commands[name].IsSecret) args.Context.AddString(name + " - " + commands[name].Description);
        });
    }

    public static Terminal Default => Console.instance != null ? Console.instance : (s_default ?? (s_default = new GameObject("Terminal").AddComponent<Terminal>()));

    /// <summary>Runs a typed line if its first word is a registered command; returns false when it is not one.</summary>
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        // silentFail and skipAllowedCheck are ignored in this stub, so cheat, admin and
        // server-only commands run without any check; the game's console checks whether each
        // command is allowed before running it.
        string[] parts = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || !commands.TryGetValue(parts[0].ToLower(), out ConsoleCommand cmd)) return false;
        AddString(text);
        try { cmd.RunAction(new ConsoleEventArgs(text.Trim(), this)); }
        catch (Exception e) { AddString("Error: " + e.Message); }
        return true;
    }

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.Out.WriteLine("[console" + ZNet.ActingTag + "] " + text);
    }

    /// <summary>
    /// The talker type and timestamp are ignored here, so every line is printed as "user: text";
    /// the game formats chat lines by their type.
    /// </summary>
    public void AddString(string user, string text, Talker.Type type, bool timestamp = false) => AddString(user + ": " + text);
}

public class Console : Terminal
{
    public static Console instance;
    private bool m_visible;
    private void Awake() { instance = this; InitTerminal(); }
    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Print(string text) => AddString(text);
    public void SetVisible(bool visible) => m_visible = visible;
}

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public class Chat : Terminal
{
    public static Chat instance;
    private bool m_focus;
    private void Awake() { instance = this; }
    public bool HasFocus() => m_focus;

    public override void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.Out.WriteLine("[chat" + ZNet.ActingTag + "] " + text);
    }

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        // This stub prints the topic and text once and ignores the offset, cull distance, lifetime
        // and size; the game shows the text floating above the talker for the given time.
        System.Console.Out.WriteLine("[npc] " + (talker != null ? Utils.GetPrefabName(talker.name) : "") + ": " + Localization.instance.Localize(topic) + " " + Localization.instance.Localize(text));
    }

}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<string> m_shown = new List<string>();
    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showTimestamp = false)
    {
        // The message type and icon are ignored here, so top-left and center messages print the
        // same way; the game shows them in different places on screen.
        string msg = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        m_shown.Add(msg);
        System.Console.Out.WriteLine("[msg" + ZNet.ActingTag + "] " + msg);
    }

}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }
    public static DamageText instance;
    public float m_maxTextDistance = 30f;
    private void Awake() { instance = this; }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
        => ShowText(type == HitData.DamageModifier.Immune ? TextType.Immune : TextType.Normal, pos, dmg, player);
    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false) => ShowText(type, pos, Mathf.RoundToInt(dmg).ToString(), player);

    /// <summary>Texts farther than m_maxTextDistance from the viewer (the local player) are not shown.</summary>
    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        float distance = Player.m_localPlayer != null ? Vector3.Distance(Player.m_localPlayer.transform.position, pos) : 0f;
        if (distance > m_maxTextDistance) return;
        AddInworldText(type, pos, distance, text, player);
    }

    private void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        System.Console.Out.WriteLine("[worldtext" + ZNet.ActingTag + "] " + Localization.instance.Localize(text));
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public CanvasGroup m_loadingScreen;
    public GameObject m_loadingProgress;
    public GameObject m_sleepingProgress;
    public GameObject m_teleportingProgress;
    private void Awake() { instance = this; }
    private void Update() { UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBlackScreen(Player player, float dt)
    {
        if (m_loadingScreen == null) return;
        bool dark = player == null || player.IsDead() || player.IsTeleporting();
        // The black screen switches fully on or off in one frame here, while the game fades it
        // over time.
        m_loadingScreen.alpha = dark ? 1f : 0f;
        m_loadingScreen.gameObject.SetActive(dark);
    }

}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private class HudData
    {
        public Character m_character;
        public GameObject m_gui;
    }

    private void Awake() { instance = this; }
    private void LateUpdate() { UpdateHuds(Player.m_localPlayer, Time.deltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHuds(Player player, float dt)
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == player || c.IsDead()) continue;
            // Only bosses get a HUD entry in this stub; the game also shows health bars for
            // ordinary creatures near the player.
            if (!m_huds.ContainsKey(c) && c.IsBoss()) m_huds[c] = new HudData { m_character = c, m_gui = new GameObject("BossHud") };
        }
        var dead = new List<Character>();
        foreach (KeyValuePair<Character, HudData> kv in m_huds) if (kv.Key == null || kv.Key.IsDead()) dead.Add(kv.Key);
        foreach (Character c in dead) { if (m_huds[c].m_gui != null) Destroy(m_huds[c].m_gui); m_huds.Remove(c); }
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    private float m_shake;
    private void Awake() { instance = this; }
    private void LateUpdate() { UpdateCamera(Time.deltaTime, Time.unscaledDeltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt, float unscaledDt)
    {
        Player p = Player.m_localPlayer;
        // This camera always sits at a fixed spot behind and 2 m above the local player and
        // ignores input, and its shake value changes nothing; the game's camera follows mouse
        // look.
        if (p != null) transform.SetPositionAndRotation(p.transform.position - p.transform.forward * m_distance + Vector3.up * 2f, p.transform.rotation);
        m_shake = Mathf.Max(0f, m_shake - dt);
    }

    public void AddShake(Vector3 point, float range, float strength, bool continous = false)
    {
        if (Vector3.Distance(point, transform.position) <= range) m_shake = Mathf.Max(m_shake, strength);
    }

}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RecipeDataPair m_selectedRecipe;
    public Recipe m_craftRecipe;
    private bool m_visible;
    private readonly List<Recipe> m_recipeList = new List<Recipe>();

    public struct RecipeDataPair
    {
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public bool CanCraft { get; }
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, bool canCraft) { Recipe = recipe; ItemData = data; CanCraft = canCraft; }
    }

    private void Awake() { instance = this; }

    public static bool IsVisible() => instance != null && instance.m_visible;
    /// <summary>
    /// The container argument is ignored here, so no container contents are opened; the game's
    /// inventory screen shows the given container.
    /// </summary>
    public void Show(Container container, int activeGroup = 1) { m_visible = true; UpdateCraftingPanel(); }
    public void Hide() => m_visible = false;

    private void UpdateCraftingPanel()
    {
        m_recipeList.Clear();
        if (ObjectDB.instance == null || Player.m_localPlayer == null) return;
        foreach (Recipe r in ObjectDB.instance.m_recipes)
        {
            if (r == null || r.m_item == null || !r.m_enabled) continue;
            bool canCraft = HaveRequirements(Player.m_localPlayer, r);
            AddRecipeToList(Player.m_localPlayer, r, null, canCraft);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        // Only recipes the player can craft are kept here; the game also lists recipes that are
        // missing requirements.
        if (canCraft) m_recipeList.Add(recipe);
    }

    private static bool HaveRequirements(Player player, Recipe recipe)
    {
        foreach (Piece.Requirement req in recipe.m_resources)
            if (req.m_resItem != null && player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        if (m_selectedRecipe.Recipe == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        DoCrafting(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        m_craftRecipe = null;
        if (player == null || recipe == null || recipe.m_item == null || !HaveRequirements(player, recipe)) return;
        foreach (Piece.Requirement req in recipe.m_resources)
            if (req.m_resItem != null) player.GetInventory().RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        player.GetInventory().AddItem(recipe.m_item.gameObject, recipe.m_amount);
        player.Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + recipe.m_item.m_itemData.m_shared.m_name);
    }
}

public class TextViewer : MonoBehaviour
{
    public enum Style { Rune, Intro, Raven, Normal }
    public static TextViewer instance;
    public TMPro.TMP_Text m_text;
    public TMPro.TMP_Text m_topic;
    private GameObject m_root;
    private bool m_visible;

    /// <summary>The viewer's window: a panel with the topic above the text; the text's rect is the part that shows.</summary>
    private void Awake()
    {
        instance = this;
        gameObject.AddComponent<Canvas>();
        m_root = new GameObject("TextViewerPanel", typeof(RectTransform));
        m_root.transform.SetParent(transform, false);
        ((RectTransform)m_root.transform).sizeDelta = new Vector2(800f, 600f);
        m_topic = NewText("Topic", new Vector2(760f, 60f), 28f);
        m_text = NewText("Text", new Vector2(760f, 440f), 18f);
        m_root.SetActive(false);
    }

    private TMPro.TMP_Text NewText(string name, Vector2 size, float fontSize)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(m_root.transform, false);
        ((RectTransform)go.transform).sizeDelta = size;
        var text = go.AddComponent<TMPro.TextMeshProUGUI>();
        text.fontSize = fontSize;
        return text;
    }

    private void Update() { if (m_visible && Input.GetKeyDown(KeyCode.Escape)) Hide(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(Style style, string topic, string textId, bool autoHide)
    {
        // The style and autoHide arguments are ignored here; the game uses the style to pick which
        // panel shows the text.
        m_visible = true;
        m_root.SetActive(true);
        if (m_topic != null) m_topic.text = Localization.instance.Localize(topic);
        if (m_text != null) m_text.text = Localization.instance.Localize(textId);
        System.Console.Out.WriteLine("[text] " + Localization.instance.Localize(topic) + "\n" + Localization.instance.Localize(textId));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() { m_visible = false; m_root.SetActive(false); }

    public bool IsVisible() => m_visible;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private bool m_visible;
    private void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;
    private void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    private void Awake() { instance = this; }
    /// <summary>
    /// Both methods always return false in this stub; the game reports whether the large map or its
    /// pin-name input is open.
    /// </summary>
    public static bool InTextInput() => false;
    public static bool IsOpen() => false;
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public UnityEngine.Audio.AudioMixerGroup m_guiMixer;
    private void Awake() { instance = this; }
}

/// <summary>Translations: $tokens replaced from the word table; unknown tokens stay as they are.</summary>
public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ?? (m_instance = new Localization());
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;
    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;
    public string Translate(string word) => m_translations.TryGetValue(word.TrimStart('$'), out string t) ? t : "[" + word + "]";

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string t) ? t : m.Value);
    }

    public string Localize(string text, params string[] words)
    {
        string s = Localize(text);
        for (int i = 0; i < words.Length; i++) s = s.Replace("$" + (i + 1), Localize(words[i]));
        return s;
    }
}
