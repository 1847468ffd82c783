/*
 * Registers fourteen craftable key items: a solo and a duo variant for each of the seven entries
 * in Biomes. Register adds their names and descriptions in every listed language right away, and
 * defers item creation until Jotunn reports that vanilla prefabs are available. Each key is a
 * clone of the vanilla source prefab, turned into a stackable material with its own icon. It also
 * gets a RiftKeyDrop carrying its tier and model name, and a workbench recipe costing that biome's
 * boss trophy. Texts and recipes use the same trophy counts, so descriptions match the cost.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Rift.Items
{
    /// <summary>
    /// Rift keys cloned from a vanilla trophy prefab: a solo (1P) and a duo (2P) key per biome,
    /// crafted at the workbench from that biome's boss trophy.
    /// Lookup: PrefabManager.CreateClonedPrefab(name, sourcePrefabName) from TrophyEikthyr.
    /// </summary>
    internal static partial class RiftKeyItems
    {
        /// <summary>Biomes that have a key.</summary>
        // Primary tints the key model and the beam; Secondary (falls back to Primary) tints
        // the beam's ground ring and motes. The meadows beam stays untinted.
        internal static readonly KeyBiome[] Biomes =
        {
            new KeyBiome { TierId = "meadows", Biome = "Meadows", Trophy = "TrophyEikthyr", Tier = 1, Primary = new Color(1, 1, 1) },
            new KeyBiome { TierId = "blackforest", Biome = "Blackforest", Trophy = "TrophyTheElder", Tier = 2, Primary = new Color(0.25f, 0.5f, 1f) },
            new KeyBiome { TierId = "swamp", Biome = "Swamp", Trophy = "TrophyBonemass", Tier = 3, Primary = new Color(0.45f, 0.9f, 0.2f) },
            new KeyBiome { TierId = "mountain", Biome = "Mountain", Trophy = "TrophyDragonQueen", Tier = 4, Primary = new Color(0.35f, 0.75f, 1f), Secondary = new Color(0.95f, 0.98f, 1f) },
            new KeyBiome { TierId = "plains", Biome = "Plains", Trophy = "TrophyGoblinKing", Tier = 5, Primary = new Color(1f, 0.8f, 0.2f) },
            new KeyBiome { TierId = "mistlands", Biome = "Mistlands", Trophy = "TrophySeekerQueen", Tier = 6, Primary = new Color(1f, 0.8f, 0.25f), Secondary = new Color(0.65f, 0.35f, 1f) },
            new KeyBiome { TierId = "ashlands", Biome = "Ashlands", Trophy = "TrophyFader", Tier = 7, Primary = new Color(1f, 0.45f, 0.15f), Secondary = new Color(0.35f, 0.12f, 0.08f) },
        };

        /// <summary>
        /// One row of Biomes. TierId is the key FindBiome searches by, and Biome forms the prefab
        /// name.
        /// </summary>
        internal sealed class KeyBiome
        {
            internal string TierId, Biome, Trophy;
            internal int Tier;
            internal Color Primary;
            internal Color? Secondary;

            /// <summary>
            /// For Swamp this gives Rift_Key_Swamp_1P or Rift_Key_Swamp_2P.
            /// </summary>
            internal string Prefab(bool duo) => "Rift_Key_" + Biome + (duo ? "_2P" : "_1P");
        }

        private const string BasePrefabName = "TrophyEikthyr"; // known-real vanilla source for CreateClonedPrefab
        /// <summary>
        /// Trophies needed per crafted key, 2 for solo and 3 for duo. The same counts are passed
        /// into the key descriptions.
        /// </summary>
        private const int SoloTrophies = 2;
        private const int DuoTrophies = 3;

        internal static RiftKeyItems.KeyBiome FindBiome(string tierId)
        {
            // Linear search. An unknown tier id gives null, which TintBeam and InstantiateModel
            // treat as no tint.
            foreach (var b in Biomes) if (b.TierId == tierId) return b;
            return null;
        }

        internal static void Register()
        {
            // Texts are added at once, but the prefabs can only be cloned after vanilla prefabs
            // exist.
            AddLocalization();
            PrefabManager.OnVanillaPrefabsAvailable += CreateAndRegister;
        }

        private static void CreateAndRegister()
        {
            // Unsubscribing first keeps the keys from being registered twice if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateAndRegister;
            foreach (var biome in Biomes)
            {
                CreateKey(biome, false, SoloTrophies, "RiftKeyModel_1P");
                CreateKey(biome, true, DuoTrophies, "RiftKeyModel_2P");
            }
            // Preload errors are only logged, so a missing effect asset leaves the keys already
            // added in place.
            try
            {
                RiftKeyBeamBundle.Preload();
                Audio.RiftKeyAudio.Preload();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[Rift] 열쇠 연출 사전 로드 실패: " + e.Message);
            }
        }

        /// <summary>
        /// Gives a token such as rift_key_swamp_2p; the description token appends _desc.
        /// </summary>
        private static string NameKey(KeyBiome b, bool duo) => "rift_key_" + b.TierId + (duo ? "_2p" : "_1p");
        private static string DescKey(KeyBiome b, bool duo) => NameKey(b, duo) + "_desc";

        private static void CreateKey(KeyBiome biome, bool duo, int trophyCount, string modelName)
        {
            string id = biome.Prefab(duo);                 // Rift_Key_<Biome>_1P/_2P
            string nameKey = NameKey(biome, duo);
            string descKey = DescKey(biome, duo);
            // Gives an icon name such as key_swamp_2p, loaded from the embedded resource
            // Rift.asset.key_swamp_2p.png.
            string iconName = "key_" + biome.TierId + (duo ? "_2p" : "_1p");

            var prefab = PrefabManager.Instance.CreateClonedPrefab(id, BasePrefabName);
            // A failed clone, or a clone with no ItemDrop, skips only this key, and the loop goes
            // on with the rest.
            if (prefab == null)
            {
                Plugin.Log.LogError($"[Rift] TrophyEikthyr 클론 실패 — {id} 등록 중단");
                return;
            }
            var itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                Plugin.Log.LogError($"[Rift] {id}: ItemDrop 없음 — 등록 중단");
                return;
            }

            var shared = itemDrop.m_itemData.m_shared;
            // The $ prefix makes the game look the text up under the tokens AddLocalization
            // registered.
            shared.m_name = "$" + nameKey;            // localization token (display via $ + localization map)
            shared.m_description = "$" + descKey;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 20;
            shared.m_weight = 0.5f;
            shared.m_teleportable = true;
            var icon = LoadIcon(iconName);
            // If the icon can't be loaded, the clone keeps the icons it was cloned with.
            if (icon != null) shared.m_icons = new[] { icon };
            // Added to the prefab itself, so every dropped instance carries these tier and model
            // values.
            var drop = prefab.AddComponent<RiftKeyDrop>();
            drop.TierId = biome.TierId;
            drop.ModelName = modelName;

            ItemManager.Instance.AddItem(new CustomItem(prefab, false));

            // Crafts one key at a time at a level 1 workbench, with an amount per level of 0.
            var recipe = new RecipeConfig
            {
                Name = "Recipe_" + id,
                Item = id,
                Amount = 1,
                CraftingStation = "piece_workbench",
                MinStationLevel = 1,
                Requirements = new[] { new RequirementConfig(biome.Trophy, trophyCount, 0, recover: true) }
            };
            ItemManager.Instance.AddRecipe(new CustomRecipe(recipe));
        }

        private static Sprite LoadIcon(string iconName)
        {
            string resource = "Rift.asset." + iconName + ".png";
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null) { Plugin.Log.LogWarning("[Rift] 아이콘 리소스 없음: " + resource); return null; }
                var bytes = new byte[stream.Length];
                int off = 0;
                // Read can return fewer bytes than asked for, so this loops until the buffer is
                // full or the stream ends.
                while (off < bytes.Length) { int r = stream.Read(bytes, off, bytes.Length - off); if (r <= 0) break; off += r; }
                // The 2x2 size is only a starting size, because LoadImage resizes the texture to
                // the decoded image.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, bytes)) { Plugin.Log.LogWarning("[Rift] 아이콘 디코드 실패: " + resource); return null; }
                // The sprite covers the whole texture and has a centered pivot.
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
        }

        /// <summary>
        /// Each pair holds the code used to look up texts and the language name passed to Jotunn.
        /// </summary>
        private static readonly string[][] Languages =
        {
            new[] { "ko", "Korean" }, new[] { "en", "English" }, new[] { "ru", "Russian" },
            new[] { "de", "German" }, new[] { "pt_BR", "Portuguese_Brazilian" }, new[] { "zh-cn", "Chinese" },
            new[] { "ja", "Japanese" }, new[] { "vi", "Vietnamese" }, new[] { "cz", "Czech" },
        };

        // Key names and descriptions in every language, handed to Jotunn per language name.
        // Meadows has no entry in RiftKeyTexts; its texts come from the RiftLocalization table.
        private static void AddLocalization()
        {
            var localization = LocalizationManager.Instance.GetLocalization();
            foreach (var lang in Languages)
            {
                // One dictionary per language, holding both tokens of both variants for every
                // biome, 28 entries in all.
                var words = new System.Collections.Generic.Dictionary<string, string>();
                foreach (var biome in Biomes)
                {
                    foreach (bool duo in new[] { false, true })
                    {
                        string nameKey = NameKey(biome, duo);
                        string descKey = DescKey(biome, duo);
                        if (Util.RiftKeyTexts.Has(biome.TierId))
                        {
                            words[nameKey] = Util.RiftKeyTexts.Name(biome.TierId, duo, lang[0]);
                            // Passes the variant's trophy count, so the description states the
                            // same cost as the recipe.
                            words[descKey] = Util.RiftKeyTexts.Desc(biome.TierId, duo, duo ? DuoTrophies : SoloTrophies, lang[0]);
                        }
                        else
                        {
                            words[nameKey] = Util.RiftLocalization.GetFor(nameKey, lang[0]);
                            words[descKey] = Util.RiftLocalization.GetFor(descKey, lang[0]);
                        }
                    }
                }
                localization.AddTranslation(lang[1], words);
            }
        }
    }

}
