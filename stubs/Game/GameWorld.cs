// Stand-in for the game's scene start: creates the game's singletons in the game's order, its own prefab table, and the players.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GameWorld
{
    /// <summary>
    /// The game's own prefabs that the plug-in clones or looks up by name, one per line:
    /// name | kind | values. Kinds: item (type, stack), weapon (attack animation[, durability: it wears]), creature (health, faction[, boss key, trophy[, default items]]),
    /// piece, station, portal, altar (boss, offered item), runestone, destructible, tool (piece table), location and fx (no ZNetView).
    /// </summary>
    private static readonly string[] s_prefabTable =
    {
        "Coins|item|Material|999",
        "CapeFeather|item|Shoulder|1",
        "ArrowWood|item|Ammo|100",
        "ShieldWood|item|Shield|1",
        "TrophyEikthyr|item|Trophy|20",
        "TrophyTheElder|item|Trophy|20",
        "TrophyBonemass|item|Trophy|20",
        "TrophyDragonQueen|item|Trophy|20",
        "TrophyGoblinKing|item|Trophy|20",
        "TrophySeekerQueen|item|Trophy|20",
        "TrophyFader|item|Trophy|20",
        "SwordIron|weapon|swing_longsword|200",
        "Eikthyr_Stomp|weapon|attack_stomp",
        "GoblinKing_Beam|weapon|beam",
        "GoblinKing_Meteor|weapon|cast_meteor",
        "GoblinKing_Nova|weapon|nova",
        "Fader_Fissure|weapon|attack_Fissure",
        "Fader_Meteor|weapon|attack_meteor",
        "Eikthyr|creature|500|Boss|defeated_eikthyr|TrophyEikthyr|Eikthyr_Stomp",
        "gd_king|creature|2500|Boss|defeated_gdking|TrophyTheElder",
        "Bonemass|creature|5000|Boss|defeated_bonemass|TrophyBonemass",
        "Dragon|creature|7500|Boss|defeated_dragon|TrophyDragonQueen",
        "GoblinKing|creature|10000|Boss|defeated_goblinking|TrophyGoblinKing|GoblinKing_Beam,GoblinKing_Meteor,GoblinKing_Nova",
        "SeekerQueen|creature|12500|Boss|defeated_queen|TrophySeekerQueen",
        "Fader|creature|15000|Boss|defeated_fader|TrophyFader|Fader_Fissure,Fader_Meteor",
        "Greyling|creature|20|ForestMonsters",
        "Greydwarf|creature|40|ForestMonsters",
        "Greydwarf_Elite|creature|300|ForestMonsters",
        "Greydwarf_Shaman|creature|60|ForestMonsters",
        "Troll|creature|600|ForestMonsters",
        "Skeleton|creature|40|Undead",
        "Skeleton_Poison|creature|100|Undead",
        "Ghost|creature|60|Undead",
        "Draugr|creature|100|Undead",
        "Draugr_Elite|creature|200|Undead",
        "Blob|creature|50|Undead",
        "Wraith|creature|100|Undead",
        "Leech|creature|60|SeaMonsters",
        "Neck|creature|5|AnimalsVeg",
        "Boar|creature|10|AnimalsVeg",
        "Wolf|creature|80|MountainMonsters",
        "Drake|creature|80|MountainMonsters",
        "Fenring|creature|150|MountainMonsters",
        "Ulv|creature|150|MountainMonsters",
        "Goblin|creature|70|PlainsMonsters",
        "GoblinBrute|creature|800|PlainsMonsters",
        "GoblinShaman|creature|100|PlainsMonsters",
        "Deathsquito|creature|10|PlainsMonsters",
        "Lox|creature|1000|PlainsMonsters",
        "Seeker|creature|180|MistlandsMonsters",
        "SeekerBrute|creature|2000|MistlandsMonsters",
        "SeekerEgg|creature|5|MistlandsMonsters",
        "Tick|creature|50|MistlandsMonsters",
        "Gjall|creature|1500|MistlandsMonsters",
        "Hatchling|creature|100|MountainMonsters",
        "Morgen|creature|4000|Demon",
        "Charred_Melee|creature|500|Demon",
        "Charred_Archer|creature|300|Demon",
        "FallenValkyrie|creature|2500|Demon",
        "wood_floor|piece",
        "wood_wall_log|piece",
        "stone_floor_2x2|piece",
        "stone_wall_4x2|piece",
        "piece_workbench|station",
        "vfx_ExtensionConnection|fx",
        "piece_workbench_ext1|extension|vfx_ExtensionConnection",
        "portal_wood|portal",
        "goblin_totempole|destructible",
        "Runestone_Meadows|runestone",
        "offeraltar_eikthyr|altar|Eikthyr|TrophyEikthyr",
        "offeraltar_gdking|altar|gd_king|TrophyTheElder",
        "offeraltar_bonemass|altar|Bonemass|TrophyBonemass",
        "offeraltar_dragon|altar|Dragon|TrophyDragonQueen",
        "offeraltar_goblinking|altar|GoblinKing|TrophyGoblinKing",
        "offeraltar_queen|altar|SeekerQueen|TrophySeekerQueen",
        "offeraltar_fader|altar|Fader|TrophyFader",
        "Mistlands_DvergrBossEntrance1|location",
        "Hammer|tool|_HammerPieceTable",
        "vfx_HealthUpgrade|fx",
        "vfx_magicmissile_light|fx",
        "vfx_sapspirit_blast|fx",
        "fx_crit|fx",
        "fx_chainlightning_hit|fx",
        "fx_chainlightning_spread|fx",
        "sfx_Potion_health_large|fx",
        "sfx_Potion_health_medium|fx",
    };

    /// <summary>Locations (name | altar prefab inside): the game's location table that plug-ins copy parts from.</summary>
    private static readonly string[] s_locationTable = { "GDKing|offeraltar_gdking" };

    /// <summary>The game's own words (token | English text) for what of its prefabs and messages the plug-in shows: boss names on the
    /// boss bar, trophies, coins and the player's items, the death message, the use key and the altar's and rune stone's texts.</summary>
    private static readonly string[] s_words =
    {
        "enemy_eikthyr|Eikthyr", "enemy_gd_king|The Elder", "enemy_bonemass|Bonemass", "enemy_dragon|Dragon Queen", "enemy_goblinking|Goblin King",
        "enemy_seekerqueen|Seeker Queen", "enemy_fader|Fader", "item_trophyeikthyr|Eikthyr trophy", "item_trophytheelder|The Elder trophy",
        "item_trophybonemass|Bonemass trophy", "item_trophydragonqueen|Dragon Queen trophy", "item_trophygoblinking|Goblin King trophy",
        "item_trophyseekerqueen|Seeker Queen trophy", "item_trophyfader|Fader trophy", "item_coins|Coins", "item_arrowwood|Wood arrow",
        "item_capefeather|Feather cape", "item_swordiron|Iron sword", "item_hammer|Hammer", "item_shieldwood|Wood shield", "msg_youdied|You died", "KEY_Use|E",
        "piece_rune_read|Read", "piece_offerbowl|Offering bowl", "msg_offerdone|The offering is accepted", "msg_offerwrong|That is the wrong offering",
        "msg_incompleteoffering|Not enough to offer",
    };

    private static readonly string[] s_statusEffects = { "Poison", "Burning", "Frost", "Wet", "Rested", "Smoked", "Lightning", "Spirit" };

    private static GameObject s_holder;
    private static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();

    public static GameObject PlayerPrefab { get; private set; }
    public static Vector3 SpawnPoint = new Vector3(0f, 0f, 0f);

    /// <summary>Starts the world in the game's order: start screen, scene table, object DB, server, environment, session, then the local player.</summary>
    public static void Boot() => Boot("Player");

    public static Player Boot(string playerName)
    {
        EngineLoop.CurrentClient = () => ZNet.s_actingPeer != null ? ZNet.s_actingPeer.m_uid : 0L;
        // A trigger about a player's character runs on that player's own client.
        EngineLoop.TriggerScope = (a, b, deliver) =>
        {
            Player p = b.GetComponentInParent<Player>() ?? a.GetComponentInParent<Player>();
            if (p != null && p.GetOwner() != 0L) ZNet.RunAs(p.GetOwner(), deliver);
            else deliver();
        };
        foreach (string w in s_words) Localization.instance.AddWord(w.Split('|')[0], w.Split('|')[1]);
        s_holder = new GameObject("_GamePrefabs");
        s_holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(s_holder);
        BuildPrefabs();

        Create<FejdStartup>("FejdStartup");
        Create<ZNetScene>("_ZNetScene", s =>
        {
            foreach (GameObject go in s_prefabs.Values)
                (go.GetComponent<ZNetView>() != null ? s.m_prefabs : s.m_nonNetViewPrefabs).Add(go);
            s.m_prefabs.Add(PlayerPrefab);
        });
        Create<ObjectDB>("_ObjectDB", db =>
        {
            foreach (GameObject go in s_prefabs.Values) if (go.GetComponent<ItemDrop>() != null) db.m_items.Add(go);
            foreach (string n in s_statusEffects)
            {
                var se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = n; se.m_name = "$se_" + n.ToLower() + "_name"; se.m_ttl = 10f;
                db.m_StatusEffects.Add(se);
            }
        });
        Create<ZNet>("_ZNet");
        WorldGenerator.Initialize();
        Create<ZoneSystem>("_ZoneSystem", z =>
        {
            foreach (string line in s_locationTable)
            {
                string[] f = line.Split('|');
                GameObject loc = new GameObject(f[0]);
                loc.transform.SetParent(s_holder.transform, false);
                loc.AddComponent<Location>();
                GameObject altar = UnityEngine.Object.Instantiate(s_prefabs[f[1]], loc.transform);
                altar.name = f[1];
                z.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefab = new SoftPrefabReference(loc), m_biome = Heightmap.Biome.BlackForest });
            }
        });
        Create<EnvMan>("_EnvMan");
        Create<Game>("_Game", g => g.m_playerPrefab = PlayerPrefab);
        Create<Hud>("Hud");
        Create<MessageHud>("MessageHud");
        Create<EnemyHud>("EnemyHud");
        Create<DamageText>("DamageText");
        Create<Chat>("Chat");
        Create<Console>("Console");
        Create<InventoryGui>("InventoryGui");
        Create<TextViewer>("TextViewer");
        Create<Menu>("Menu");
        Create<TextInput>("TextInput");
        Create<Minimap>("Minimap");
        Create<AudioMan>("AudioMan");
        Create<GameCamera>("GameCamera", c => { c.gameObject.tag = "MainCamera"; c.gameObject.AddComponent<Camera>(); });   // the main camera

        Game.SetProfile(playerName);
        return Game.instance.SpawnPlayer(SpawnPoint);
    }

    /// <summary>A second player on its own peer: an object in this world, a peer the server knows, RPCs delivered to it; its client spawns its player.</summary>
    public static Player AddPlayer(string name)
    {
        Vector3 pos = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position + new Vector3(2f, 0f, 0f) : SpawnPoint;
        ZNetPeer peer = ZNet.instance.AddPeer(name, "peer_" + name);
        Player player = null;
        ZNet.RunAs(peer.m_uid, () => player = Game.instance.SpawnPlayer(pos));
        return player;
    }

    /// <summary>Looks up one of the game's own prefabs by name.</summary>
    public static GameObject GetPrefab(string name) => s_prefabs.TryGetValue(name, out GameObject go) ? go : null;

    private static T Create<T>(string name, Action<T> setup = null) where T : Component
    {
        var go = new GameObject(name);
        UnityEngine.Object.DontDestroyOnLoad(go);
        if (setup == null) return go.AddComponent<T>();
        go.SetActive(false);
        T c = go.AddComponent<T>();
        setup(c);
        go.SetActive(true);
        return c;
    }

    private static GameObject NewPrefab(string name, bool netView = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_holder.transform, false);
        if (netView) go.AddComponent<ZNetView>();
        s_prefabs[name] = go;
        return go;
    }

    private static GameObject AddChild(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static void BuildPrefabs()
    {
        foreach (string line in s_prefabTable)
        {
            string[] f = line.Split('|');
            GameObject go = NewPrefab(f[0], f[1] != "fx" && f[1] != "location");
            switch (f[1])
            {
                case "item":
                    ItemDrop drop = go.AddComponent<ItemDrop>();
                    drop.m_itemData.m_shared.m_name = "$item_" + f[0].ToLower();
                    drop.m_itemData.m_shared.m_itemType = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), f[2]);
                    drop.m_itemData.m_shared.m_maxStackSize = int.Parse(f[3]);
                    drop.m_itemData.m_dropPrefab = go;
                    go.AddComponent<BoxCollider>();
                    break;
                case "weapon":
                    ItemDrop weapon = go.AddComponent<ItemDrop>();
                    weapon.m_itemData.m_shared.m_name = "$item_" + f[0].ToLower();
                    weapon.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                    // Every weapon here deals 20 blunt damage at range 3, whatever its name,
                    // unlike the game's items, which each carry their own damage and range.
                    weapon.m_itemData.m_shared.m_damages.m_blunt = 20f;
                    weapon.m_itemData.m_shared.m_attack.m_attackAnimation = f[2];
                    weapon.m_itemData.m_shared.m_attack.m_attackRange = 3f;
                    weapon.m_itemData.m_shared.m_useDurability = f.Length > 3;
                    if (f.Length > 3) weapon.m_itemData.m_durability = weapon.m_itemData.m_shared.m_maxDurability = float.Parse(f[3], System.Globalization.CultureInfo.InvariantCulture);
                    weapon.m_itemData.m_dropPrefab = go;
                    break;
                case "tool":
                    ItemDrop tool = go.AddComponent<ItemDrop>();
                    tool.m_itemData.m_shared.m_name = "$item_" + f[0].ToLower();
                    tool.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
                    tool.m_itemData.m_dropPrefab = go;
                    GameObject table = new GameObject(f[2]);
                    table.transform.SetParent(go.transform, false);
                    tool.m_itemData.m_shared.m_buildPieces = table.AddComponent<PieceTable>();
                    foreach (GameObject piece in s_prefabs.Values) if (piece.GetComponent<Piece>() != null) tool.m_itemData.m_shared.m_buildPieces.m_pieces.Add(piece);
                    break;
                case "creature":
                    go.AddComponent<Rigidbody>();
                    go.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);   // pivot at the feet, as the characters' points assume
                    go.AddComponent<ZSyncTransform>();
                    go.AddComponent<ZSyncAnimation>();
                    Humanoid h = go.AddComponent<Humanoid>();
                    h.m_name = "$enemy_" + f[0].ToLower();
                    h.m_health = float.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture);
                    h.m_faction = (Character.Faction)Enum.Parse(typeof(Character.Faction), f[3]);
                    h.m_unarmedWeapon = new ItemDrop.ItemData();
                    h.m_unarmedWeapon.m_shared.m_name = "$item_" + f[0].ToLower() + "_attack";
                    h.m_unarmedWeapon.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                    // Each creature here hits with one made-up unarmed attack whose blunt damage
                    // is its health divided by 50, but at least 5 (Troll 600 gives 12, Greyling 20
                    // gives 5); in the game, creatures attack with items of their own.
                    h.m_unarmedWeapon.m_shared.m_damages.m_blunt = Mathf.Max(5f, h.m_health / 50f);
                    h.m_unarmedWeapon.m_shared.m_attack.m_attackAnimation = "attack";
                    h.m_unarmedWeapon.m_shared.m_attack.m_attackRange = 2.5f;
                    MonsterAI ai = go.AddComponent<MonsterAI>();
                    CharacterDrop cd = go.AddComponent<CharacterDrop>();
                    if (f.Length > 4)
                    {
                        h.m_boss = true;
                        h.m_defeatSetGlobalKey = f[4];
                        // A boss drops only its trophy here, unlike the game, where bosses also
                        // drop other items.
                        cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = s_prefabs[f[5]], m_levelMultiplier = false });
                    }
                    if (f.Length > 6) h.m_defaultItems = Array.ConvertAll(f[6].Split(','), n => s_prefabs[n]);
                    break;
                case "piece":
                    BoxCollider box = go.AddComponent<BoxCollider>();
                    if (f[0].Contains("floor")) { box.size = new Vector3(2f, 1f, 2f); box.center = new Vector3(0f, -0.5f, 0f); }   // a 2 x 2 m floor, walked on at its pivot
                    go.AddComponent<Piece>().m_name = "$piece_" + f[0].ToLower();
                    go.AddComponent<WearNTear>();
                    break;
                case "location":
                    go.AddComponent<Location>();
                    break;
                case "station":
                    go.AddComponent<BoxCollider>();
                    go.AddComponent<Piece>().m_name = "$piece_" + f[0].Substring(6);
                    go.AddComponent<WearNTear>();
                    go.AddComponent<CraftingStation>().m_name = "$piece_" + f[0].Substring(6);
                    break;
                case "extension":
                    go.AddComponent<BoxCollider>();
                    go.AddComponent<Piece>().m_name = "$piece_" + f[0].Substring(6);
                    go.AddComponent<WearNTear>();
                    go.AddComponent<StationExtension>().m_connectionPrefab = s_prefabs[f[2]];
                    break;
                case "portal":
                    go.AddComponent<BoxCollider>();
                    BoxCollider rootTrigger = go.AddComponent<BoxCollider>();
                    rootTrigger.isTrigger = true;
                    rootTrigger.size = new Vector3(2f, 3f, 1f);
                    go.AddComponent<Piece>().m_name = "$piece_portal";
                    go.AddComponent<WearNTear>();
                    go.AddComponent<DropOnDestroyed>();
                    TeleportWorld tw = go.AddComponent<TeleportWorld>();
                    tw.m_model = AddChild(go, "model").AddComponent<MeshRenderer>();
                    GameObject tp = AddChild(go, "TELEPORT");
                    tp.AddComponent<TeleportWorldTrigger>();
                    BoxCollider trigger = tp.AddComponent<BoxCollider>();
                    trigger.isTrigger = true;
                    trigger.size = new Vector3(2f, 3f, 1f);
                    AddChild(go, "_target_found").AddComponent<EffectFade>();
                    break;
                case "destructible":
                    go.AddComponent<BoxCollider>();
                    go.AddComponent<Destructible>().m_health = 50f;
                    go.AddComponent<DropOnDestroyed>();
                    break;
                case "runestone":
                    go.AddComponent<BoxCollider>();
                    go.AddComponent<StaticPhysics>();
                    RuneStone rs = go.AddComponent<RuneStone>();
                    rs.m_name = "$location_runestone"; rs.m_topic = "$rune_topic"; rs.m_text = "$rune_text";
                    break;
                case "altar":
                    go.AddComponent<BoxCollider>();
                    OfferingBowl bowl = go.AddComponent<OfferingBowl>();
                    bowl.m_name = "$piece_offerbowl";
                    bowl.m_bossPrefab = s_prefabs[f[2]];
                    bowl.m_bossItem = s_prefabs[f[3]].GetComponent<ItemDrop>();
                    // Each altar here takes a single copy of its own boss's trophy; the game's
                    // altars take other items, and most of them ask for more than one.
                    bowl.m_bossItems = 1;
                    break;
            }
        }

        s_prefabs["Dragon"].GetComponent<MonsterAI>().m_randomFly = true;   // the mountain boss flies, and lands now and then
        // The feather cape's equip status: slow fall.
        var slowFall = ScriptableObject.CreateInstance<SE_Stats>();
        slowFall.name = "SlowFall"; slowFall.m_name = "$se_slowfall_name"; slowFall.m_maxMaxFallSpeed = 5f;
        s_prefabs["CapeFeather"].GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect = slowFall;

        PlayerPrefab = NewPrefab("Player");
        s_prefabs.Remove("Player");
        PlayerPrefab.AddComponent<Rigidbody>();
        PlayerPrefab.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
        PlayerPrefab.AddComponent<ZSyncTransform>();
        PlayerPrefab.AddComponent<ZSyncAnimation>();
        PlayerPrefab.AddComponent<Skills>();
        Player p = PlayerPrefab.AddComponent<Player>();
        p.m_name = "Human";
        p.m_faction = Character.Faction.Players;
        p.m_unarmedWeapon = new ItemDrop.ItemData();
        p.m_unarmedWeapon.m_shared.m_name = "$item_unarmed";
        p.m_unarmedWeapon.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        p.m_unarmedWeapon.m_shared.m_skillType = Skills.SkillType.Unarmed;
        p.m_unarmedWeapon.m_shared.m_damages.m_blunt = 5f;
        p.m_unarmedWeapon.m_shared.m_attack.m_attackAnimation = "punch";
    }
}
