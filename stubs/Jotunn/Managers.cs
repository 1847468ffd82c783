// Stand-in for the mod library's managers: clone game prefabs and add prefabs, items, recipes and pieces to the game.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _container;

        /// <summary>Inactive holder, so that held prefabs never wake.</summary>
        internal Transform Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("_JotunnPrefabContainer");
                    _container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_container);
                }
                return _container.transform;
            }
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null) { System.Console.Out.WriteLine("[Warning:Jotunn] no prefab " + baseName + " to clone " + name + " from"); return null; }
            return CreateClonedPrefab(name, source);
        }

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, Container);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab) => AddPrefab(new CustomPrefab(prefab, false));

        /// <summary>A prefab handed over at the root moves into the inactive holder, so it never wakes.</summary>
        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab.Prefab.transform.parent == null) customPrefab.Prefab.transform.SetParent(Container, false);
            // A second prefab with the same name replaces the first here, while the library warns
            // and keeps the first.
            _prefabs[customPrefab.Prefab.name] = customPrefab.Prefab;
            if (ZNetScene.instance != null) Register(ZNetScene.instance, customPrefab.Prefab);
        }

        public GameObject GetPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out GameObject own) && own != null) return own;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        internal void OnSceneAwake(ZNetScene scene)
        {
            OnVanillaPrefabsAvailable?.Invoke();
            foreach (GameObject prefab in _prefabs.Values.ToList()) Register(scene, prefab);
        }

        internal static void Register(ZNetScene scene, GameObject prefab)
        {
            if (prefab == null) return;
            int hash = prefab.name.GetStableHashCode();
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[hash] = prefab;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomRecipe> _recipes = new List<CustomRecipe>();

        public bool AddItem(CustomItem customItem)
        {
            // Always true in this stub, even for a duplicate, while the library warns and returns
            // false when the item is invalid or was already added.
            _items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            if (ObjectDB.instance != null) RegisterInto(ObjectDB.instance);
            return true;
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            _recipes.Add(customRecipe);
            if (ObjectDB.instance != null) RegisterInto(ObjectDB.instance);
            return true;
        }

        internal void RegisterInto(ObjectDB db)
        {
            foreach (CustomItem item in _items)
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            db.UpdateRegisters();
            foreach (CustomRecipe custom in _recipes)
            {
                if (custom.Recipe != null && db.m_recipes.Contains(custom.Recipe)) continue;
                RecipeConfig c = custom.Config;
                var recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = c.Name ?? "Recipe_" + c.Item;
                recipe.m_item = db.GetItemPrefab(c.Item)?.GetComponent<ItemDrop>();
                recipe.m_amount = c.Amount;
                recipe.m_minStationLevel = c.MinStationLevel;
                recipe.m_craftingStation = string.IsNullOrEmpty(c.CraftingStation) ? null
                    : PrefabManager.Instance.GetPrefab(c.CraftingStation)?.GetComponent<CraftingStation>();
                recipe.m_resources = Requirements(c.Requirements);
                custom.Recipe = recipe;
                db.m_recipes.Add(recipe);
            }
        }

        internal static Piece.Requirement[] Requirements(RequirementConfig[] configs) =>
            (configs ?? new RequirementConfig[0]).Select(r => new Piece.Requirement
            {
                m_resItem = PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
                m_amountPerLevel = r.AmountPerLevel,
                m_recover = r.Recover
            }).ToArray();
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        public bool AddPiece(CustomPiece customPiece)
        {
            _pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            if (ObjectDB.instance != null) RegisterInto(ObjectDB.instance);
            return true;
        }

        /// <summary>Sets each piece's cost and puts it on its tool's piece table.</summary>
        internal void RegisterInto(ObjectDB db)
        {
            foreach (CustomPiece custom in _pieces)
            {
                if (custom.Piece != null) custom.Piece.m_resources = ItemManager.Requirements(custom.Config?.Requirements);
                PieceTable table = db.m_items.Select(i => i.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces)
                    .FirstOrDefault(t => t != null && t.name == custom.Config?.PieceTable);
                if (table != null && !table.m_pieces.Contains(custom.PiecePrefab)) table.m_pieces.Add(custom.PiecePrefab);
            }
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly Jotunn.Entities.CustomLocalization _localization = new Jotunn.Entities.CustomLocalization();

        public Jotunn.Entities.CustomLocalization GetLocalization() => _localization;
    }
}

namespace Jotunn.Entities
{
    /// <summary>Words per language; those of the game's selected language go into the game's table.</summary>
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _words = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> words)
        {
            if (!_words.TryGetValue(language, out var table)) _words[language] = table = new Dictionary<string, string>();
            foreach (var pair in words) table[pair.Key] = pair.Value;
            if (Localization.instance.GetSelectedLanguage() == language)
                foreach (var pair in words) Localization.instance.AddWord(pair.Key, pair.Value);
        }
    }
}
