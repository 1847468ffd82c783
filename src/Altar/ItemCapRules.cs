/*
 * Decides whether an item may be equipped or crafted, by comparing the item's tier with the gate
 * tier that LevelCapSync supplies. TierOf turns a prefab name into a tier id. It reads the tier
 * table, or it derives the tier from recipe ingredients up to three levels deep, and stores the
 * answer in a static cache keyed by prefab name. Active and Check then allow any item whose rank
 * is no more than Ahead places past the gate. The cache and the recipe index are shared static
 * state, so ClearCache must run whenever Plugin.ItemTiers is replaced.
 */
namespace Rift.Altar;

using System;
using System.Collections.Generic;
using Rift.Config;

/// <summary>
/// 카테고리별 장비/제작 제한의 판정 규칙.
/// </summary>
internal static class ItemCapRules
{
    /// <summary>
    /// Depth limit for derivation. Ingredients at depth 3 are still looked up by name in the
    /// tables, but their own recipes are not expanded.
    /// </summary>
    private const int MaxDepth = 3;

    /// <summary>
    /// Keyed by prefab name only. Entries are written after the item-type and drop-prefab checks
    /// have passed, so later calls for the same name reuse the result whatever itemData they pass.
    /// </summary>
    private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>();
    /// <summary>
    /// Index from item prefab name to its first enabled recipe, built lazily from ObjectDB.
    /// </summary>
    private static Dictionary<string, Recipe> _recipeByItem;
    /// <summary>
    /// ObjectDB instance the index was built from; a different instance triggers a rebuild in
    /// FindRecipe.
    /// </summary>
    private static ObjectDB _recipeDb;

    /// <summary>
    /// Drops every cached tier and the recipe index, so the next TierOf reads the current
    /// Plugin.ItemTiers and ObjectDB again.
    /// </summary>
    internal static void ClearCache()
    {
        Cache.Clear();
        _recipeByItem = null;
        _recipeDb = null;
    }

    /// <summary>표에서 해당 티어의 순위. 없으면 -1.</summary>
    internal static int TierRank(string tierId) => Plugin.ItemTiers?.IndexOf(tierId) ?? -1;

    /// <summary>
    /// 프리팹의 최종 티어 ID. 판정 대상이 아니거나 모르면 null.
    /// checkDropPrefab = false는 제작 결과용(결과 프리팹은 m_dropPrefab이 비어 있다).
    /// </summary>
    internal static string TierOf(string prefabName, ItemDrop.ItemData itemData, bool checkDropPrefab = true)
    {
        var cfg = Plugin.ItemTiers;
        if (cfg == null || string.IsNullOrEmpty(prefabName) || itemData?.m_shared == null)
        {
            return null;
        }

        if (checkDropPrefab && itemData.m_dropPrefab == null)
        {
            return null;
        }

        // Item types are matched by their enum name against the configured TargetTypes strings;
        // any type not listed has no tier.
        if (!cfg.TargetTypes.Contains(itemData.m_shared.m_itemType.ToString()))
        {
            return null;
        }

        if (Cache.TryGetValue(prefabName, out var cachedTier))
        {
            return cachedTier.Length == 0 ? null : cachedTier; // 캐시에는 못 찾은 것도 ""로 담는다
        }

        int rank;
        // A listed item takes its table tier directly; a rank below zero later becomes the empty
        // result.
        if (cfg.Items.TryGetValue(prefabName, out var tierId))
        {
            rank = cfg.IndexOf(tierId);
        }
        else if (cfg.DeriveUnlisted)
        {
            // Each uncached derivation starts with an empty path set for cycle detection.
            rank = DeriveRank(prefabName, 0, new HashSet<string>());
        }
        else
        {
            rank = -1;
        }

        // The rank indexes Order: with Order [A, B, C], rank 2 gives "C", and -1 gives "" (no
        // tier).
        var result = rank >= 0 ? cfg.Order[rank] : string.Empty;
        // Without ObjectDB, FindRecipe finds no recipe and derivation yields -1, so caching that
        // "" would hide a tier that can be derived once ObjectDB exists.
        if (cfg.Items.ContainsKey(prefabName) || ObjectDB.instance != null)
        {
            Cache[prefabName] = result; // 표 항목은 항상, 유도는 ObjectDB가 있을 때만 캐시
        }

        return result.Length == 0 ? null : result;
    }

    /// <summary>
    /// 유도: 최종 = 재료 중 가장 비싼 티어. 재료의 티어도 유도하며 3단계까지만 본다.
    /// </summary>
    private static int DeriveRank(string prefabName, int depth, HashSet<string> visiting)
    {
        var cfg = Plugin.ItemTiers;
        // At depth 0 the item itself was already looked up in Items by TierOf. Ingredients check
        // Materials first, then Items, before any recipe is opened.
        if (depth > 0)
        {
            // 재료가 표에 이름으로 올라가 있으면 그것을 우선한다
            if (cfg.Materials.TryGetValue(prefabName, out var matTier))
            {
                return cfg.IndexOf(matTier);
            }

            if (cfg.Items.TryGetValue(prefabName, out var directTier))
            {
                return cfg.IndexOf(directTier);
            }
        }

        // visiting holds the prefabs on the current recipe path. If A needs B and B needs A, the
        // inner call for A returns -1 instead of recursing forever.
        if (depth >= MaxDepth || !visiting.Add(prefabName))
        {
            return -1;
        }

        // The result is the highest ingredient rank: ingredients at ranks 1 and 3 give 3. With no
        // recipe or no usable ingredients it stays -1.
        var best = -1;
        var recipe = FindRecipe(prefabName);
        if (recipe?.m_resources != null)
        {
            foreach (var req in recipe.m_resources)
            {
                if (req?.m_resItem == null)
                {
                    continue;
                }

                var r = DeriveRank(req.m_resItem.name, depth + 1, visiting);
                if (r > best)
                {
                    best = r;
                }
            }
        }

        // Removing the prefab from the path lets the same ingredient be evaluated again under a
        // sibling branch, which is not a cycle.
        visiting.Remove(prefabName);
        return best;
    }

    private static Recipe FindRecipe(string prefabName)
    {
        var db = ObjectDB.instance;
        if (db == null || db.m_recipes == null)
        {
            return null;
        }

        if (_recipeByItem == null || _recipeDb != db)
        {
            _recipeDb = db;
            _recipeByItem = new Dictionary<string, Recipe>();
            foreach (var recipe in db.m_recipes) // 같은 프리팹이면 먼저 발견된 레시피를 대표로
            {
                if (recipe != null && recipe.m_enabled && recipe.m_item != null && !_recipeByItem.ContainsKey(recipe.m_item.name))
                {
                    _recipeByItem[recipe.m_item.name] = recipe;
                }
            }
        }

        return _recipeByItem.TryGetValue(prefabName, out var found) ? found : null;
    }

    /// <summary>
    /// gateTierId is filled even when this returns false. The check is off under admin bypass, when
    /// the matching craft or equip flag is off, before the first level-cap sync, when there is no
    /// gate, or when there is no table.
    /// </summary>
    private static bool Active(bool craft, out string gateTierId)
    {
        gateTierId = LevelCapSync.GateTierId;
        if (LevelCapSync.AdminBypass)
        {
            return false;
        }

        if (Plugin.Global == null || !(craft ? Plugin.Global.General.CraftCapEnabled : Plugin.Global.General.EquipCapEnabled))
        {
            return false;
        }

        if (!LevelCapSync.Synced || string.IsNullOrEmpty(gateTierId))
        {
            return false; // 레벨 제한이 비활성이거나 관문이 없으면 적용하지 않는다
        }

        return Plugin.ItemTiers != null;
    }

    /// <summary>
    /// 지금 허용되는 가장 높은 티어의 표 위치(0~). 제한이 비활성이면 -1.
    /// </summary>
    internal static int AllowedTopRank()
    {
        // Unlike Active, this reads only the equip flag, and an empty gate means every tier is
        // allowed.
        if (LevelCapSync.AdminBypass || Plugin.Global == null || !Plugin.Global.General.EquipCapEnabled || !LevelCapSync.Synced || Plugin.ItemTiers == null)
        {
            return -1;
        }

        var top = Plugin.ItemTiers.Order.Count - 1;
        if (string.IsNullOrEmpty(LevelCapSync.GateTierId))
        {
            return top;
        }

        var gateRank = TierRank(LevelCapSync.GateTierId);
        // Example: gate rank 1, Ahead 1, five tiers gives min(2, 4) = 2. A gate missing from Order
        // gives -1.
        return gateRank < 0 ? -1 : Math.Min(gateRank + Plugin.ItemTiers.Ahead, top);
    }

    /// <summary>
    /// 허용 여부. 막히면 needTierId에 해금에 필요한 티어를 담는다.
    /// </summary>
    private static bool Check(string itemTierId, bool craft, out string needTierId, out string gateTierId)
    {
        needTierId = string.Empty;
        if (!Active(craft, out gateTierId) || itemTierId == null)
        {
            return true; // 판정 대상이 아니면 차단하지 않는다
        }

        var itemRank = TierRank(itemTierId);
        var gateRank = TierRank(gateTierId);
        // Tier ids that are not in Order are let through instead of being blocked.
        if (itemRank < 0 || gateRank < 0)
        {
            return true;
        }

        var ahead = Plugin.ItemTiers.Ahead;
        // Example: gate rank 2 with Ahead 1 allows item ranks 0 to 3.
        if (itemRank <= gateRank + ahead)
        {
            return true;
        }

        // Example: item rank 4 with Ahead 1 reports Order[2]. The index is clamped at 0 for large
        // Ahead values.
        needTierId = Plugin.ItemTiers.Order[Math.Max(0, itemRank - ahead - 1)];
        return false;
    }

    // ---------------- 실경로 진입점 ----------------

    internal static bool IsEquipAllowed(ItemDrop.ItemData item, out string needTierId, out string gateTierId)
    {
        needTierId = string.Empty;
        gateTierId = string.Empty;
        // Active is checked once here to skip the tier lookup, and again inside Check, which also
        // fills gateTierId.
        if (item?.m_dropPrefab == null || !Active(false, out _))
        {
            return true;
        }

        // Equipped items go through the drop-prefab check, so items without m_dropPrefab are never
        // limited.
        return Check(TierOf(item.m_dropPrefab.name, item), false, out needTierId, out gateTierId);
    }

    internal static bool IsCraftAllowed(Recipe recipe, out string needTierId, out string gateTierId)
    {
        needTierId = string.Empty;
        gateTierId = string.Empty;
        if (recipe?.m_item == null || !Active(true, out _))
        {
            return true;
        }

        // Crafted results are looked up by the result's game object name, skipping the drop-prefab
        // check.
        var tierId = TierOf(recipe.m_item.gameObject.name, recipe.m_item.m_itemData, false);
        return Check(tierId, true, out needTierId, out gateTierId);
    }

    /// <summary>프리팹 판정. 판정 대상이 아니어도 차단하지 않는다.</summary>
    internal static bool IsPrefabAllowed(string prefabName, ItemDrop.ItemData itemData, out string tierId, out string needTierId, out string gateTierId)
    {
        // Always judged with the equip setting, and the tier is returned even when Check allows
        // the prefab.
        tierId = TierOf(prefabName, itemData, false);
        return Check(tierId, false, out needTierId, out gateTierId);
    }
}
