// Stand-in for the mod library's entity and config classes: custom prefabs, items, recipes and pieces.
using UnityEngine;
using Jotunn.Configs;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; FixReference = fixReference; }
        public GameObject Prefab { get; }
        public bool FixReference { get; set; }
    }

    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference) { ItemPrefab = itemPrefab; ItemDrop = itemPrefab.GetComponent<ItemDrop>(); FixReference = fixReference; }
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public bool FixReference { get; set; }
    }

    public class CustomRecipe
    {
        /// <summary>
        /// The library's constructor builds the Recipe from the config at once, but here Recipe
        /// stays null until ItemManager's RegisterInto fills it in.
        /// </summary>
        public CustomRecipe(RecipeConfig recipeConfig) { Config = recipeConfig; }
        public RecipeConfig Config { get; }
        public Recipe Recipe { get; internal set; }
    }

    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        { PiecePrefab = piecePrefab; Piece = piecePrefab.GetComponent<Piece>(); FixReference = fixReference; Config = pieceConfig; }
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }
        public bool FixReference { get; set; }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }

    public class RecipeConfig
    {
        public string Name { get; set; }
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class PieceConfig
    {
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public static class PieceTables { public const string Hammer = "_HammerPieceTable"; }
    public static class PieceCategories { public const string Misc = "Misc"; }
}
