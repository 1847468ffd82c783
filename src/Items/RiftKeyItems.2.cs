/*
 * Defines craftable rift keys: for each of six biomes there is a solo key and a duo key, made at a
 * workbench from that biome's boss trophy. Register adds localization at once and waits for
 * Jotunn's vanilla-prefabs event, because each key is a clone of TrophyEikthyr. CreateAndRegister
 * then builds twelve items, each with a renamed and restyled ItemDrop, an embedded PNG icon, a
 * RiftKeyDrop carrying the biome's TierId and model name, and a recipe. FindBiome looks a biome's
 * data up again by TierId.
 */
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Rift.Items
{
    /// <summary>
    /// 보스 트로피를 재료로 워크벤치에서 만드는 균열 열쇠.
    /// 기본 프리팹은 TrophyEikthyr를 복제해 쓴다.
    /// </summary>
    internal static partial class RiftKeyItems
    {
        private const string BasePrefabName = "TrophyEikthyr";

        /// <summary>
        /// Boss trophies needed per key: 2 for the solo (_1P) key and 3 for the duo (_2P) key.
        /// </summary>
        private const int SoloTrophies = 2;
        private const int DuoTrophies = 3;

        /// <summary>
        /// TierId builds the localization, icon and lookup keys, Biome builds the prefab name, and
        /// Trophy is the recipe ingredient; only Mountain and Mistlands set a Secondary color.
        /// </summary>
        internal static readonly KeyBiome[] Biomes = new[]
        {
            new KeyBiome { TierId = "meadows",     Biome = "Meadows",     Trophy = "TrophyEikthyr",   Tier = 1, Primary = Color.white },
            new KeyBiome { TierId = "blackforest", Biome = "Blackforest", Trophy = "TrophyTheElder",  Tier = 2, Primary = new Color(0.25f, 0.50f, 1.00f) },
            new KeyBiome { TierId = "swamp",       Biome = "Swamp",       Trophy = "TrophyBonemass",  Tier = 3, Primary = new Color(0.45f, 0.90f, 0.20f) },
            new KeyBiome { TierId = "mountain",    Biome = "Mountain",    Trophy = "TrophyDragonQueen", Tier = 4, Primary = new Color(0.35f, 0.75f, 1.00f), Secondary = new Color(0.95f, 0.98f, 1.00f) },
            new KeyBiome { TierId = "plains",      Biome = "Plains",      Trophy = "TrophyGoblinKing",  Tier = 5, Primary = new Color(1.00f, 0.80f, 0.20f) },
            new KeyBiome { TierId = "mistlands",   Biome = "Mistlands",   Trophy = "TrophySeekerQueen", Tier = 6, Primary = new Color(1.00f, 0.80f, 0.25f), Secondary = new Color(0.65f, 0.35f, 1.00f) }
        };

        /// <summary>
        /// Pairs of a short language code and the matching language name.
        /// </summary>
        private static readonly string[][] Languages =
        {
            new[] { "ko", "Korean" },
            new[] { "en", "English" },
            new[] { "ru", "Russian" },
            new[] { "de", "German" },
            new[] { "pt_BR", "Portuguese_Brazilian" },
            new[] { "zh-cn", "Chinese" },
            new[] { "ja", "Japanese" },
            new[] { "vi", "Vietnamese" },
            new[] { "cz", "Czech" }
        };

        internal sealed class KeyBiome
        {
            internal string TierId;
            internal string Biome;
            internal string Trophy;
            internal int Tier;
            internal Color Primary;
            internal Color? Secondary;

            /// <summary>
            /// For example, Swamp with duo true gives Rift_Key_Swamp_2P, which is also the recipe's
            /// item and part of the recipe's name.
            /// </summary>
            internal string Prefab(bool duo) => "Rift_Key_" + Biome + (duo ? "_2P" : "_1P");
        }

        internal static KeyBiome FindBiome(string tierId)
        {
            // Returns the first entry whose TierId matches exactly, case included, or null for an
            // unknown id.
            foreach (var b in Biomes) if (b.TierId == tierId) return b;
            return null;
        }

        // 바닐라 아이템들이 전부 준비된 뒤에 만들어야 클론 재료를 구할 수 있다.
        internal static void Register()
        {
            // Localization is added right away; the items wait for the event because cloning needs
            // the vanilla TrophyEikthyr prefab.
            AddLocalization();
            PrefabManager.OnVanillaPrefabsAvailable += CreateAndRegister;
        }

        private static void CreateAndRegister()
        {
            // Unsubscribes first, so the keys are created only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateAndRegister;
            foreach (var biome in Biomes)
            {
                CreateKey(biome, false, SoloTrophies, "RiftKeyModel_1P");
                CreateKey(biome, true,  DuoTrophies,  "RiftKeyModel_2P");
            }
            // Preload failures are only logged; the keys created above stay registered.
            try { RiftKeyBeamBundle.Preload(); Audio.RiftKeyAudio.Preload(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Rift] 열쇠 연출 사전 로드 실패: " + e.Message); }
        }

        /// <summary>
        /// For the Mountain duo key these give rift_key_mountain_2p and rift_key_mountain_2p_desc;
        /// CreateKey adds the $ prefix that marks them as localization tokens.
        /// </summary>
        private static string NameKey(KeyBiome b, bool duo) => "rift_key_" + b.TierId + (duo ? "_2p" : "_1p");
        private static string DescKey(KeyBiome b, bool duo) => NameKey(b, duo) + "_desc";

        private static void CreateKey(KeyBiome biome, bool duo, int trophyCount, string modelName)
        {
            var prefab = biome.Prefab(duo);
            var nameKey = NameKey(biome, duo);
            var descKey = DescKey(biome, duo);
            var icon = "key_" + biome.TierId + (duo ? "_2p" : "_1p");

            // A failure here or below skips only this key; the loop in CreateAndRegister goes on
            // with the rest.
            var go = PrefabManager.Instance.CreateClonedPrefab(prefab, BasePrefabName);
            if (go == null) { Plugin.Log.LogError("[Rift] TrophyEikthyr 클론 실패 — " + prefab + " 등록 중단"); return; }

            var drop = go.GetComponent<ItemDrop>();
            if (drop == null) { Plugin.Log.LogError("[Rift] " + prefab + ": ItemDrop 없음 — 등록 중단"); return; }

            var shared = drop.m_itemData.m_shared;
            shared.m_name = "$" + nameKey;
            shared.m_description = "$" + descKey;
            // Turns the trophy clone into a stackable material: up to 20 per stack, at 0.5 weight
            // each.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 20;
            shared.m_weight = 0.5f;
            shared.m_teleportable = true;// 포탈을 통해 보낼 수 있다

            var sprite = LoadIcon(icon);
            // When the icon cannot be loaded, m_icons is left as the clone had it.
            if (sprite != null) shared.m_icons = new[] { sprite };

            // RiftKeyDrop records the tier and which model, RiftKeyModel_1P or RiftKeyModel_2P,
            // this key uses.
            var k = go.AddComponent<RiftKeyDrop>();
            k.TierId = biome.TierId;
            k.ModelName = modelName;

            ItemManager.Instance.AddItem(new CustomItem(go, false));
            // Needs a level-1 workbench and trophyCount of the biome's trophy, with 0 extra per
            // level and recover set to true.
            ItemManager.Instance.AddRecipe(new CustomRecipe(new RecipeConfig
            {
                Name = "Recipe_" + prefab,
                Item = prefab,
                Amount = 1,
                CraftingStation = "piece_workbench",
                MinStationLevel = 1,
                Requirements = new[] { new RequirementConfig(biome.Trophy, trophyCount, 0, true) }
    }));
        }

        // 어셈블리에 포함된 PNG 리소스를 읽어 아이콘 스프라이트로 만든다.
        private static Sprite LoadIcon(string iconName)
        {
            // Embedded resource name: key_meadows_1p becomes Rift.asset.key_meadows_1p.png; a
            // missing resource logs a warning and returns null.
            var resource = "Rift.asset." + iconName + ".png";
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null) { Plugin.Log.LogWarning("[Rift] 아이콘 리소스 없음: " + resource); return null; }
                var bytes = new byte[stream.Length];
                // Stream.Read may return fewer bytes than requested, so the loop repeats until the
                // buffer is full; a zero return ends it early on a short stream.
                for (var got = 0; got < bytes.Length;)
                {
                    var read = stream.Read(bytes, got, bytes.Length - got);
                    if (read <= 0) break;
                    got += read;
                }
                // The 2x2 size is only a starting size; LoadImage replaces it with the PNG's own
                // size, and the sprite then spans the whole texture with a centred pivot.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, bytes)) { Plugin.Log.LogWarning("[Rift] 아이콘 디코드 실패: " + resource); return null; }
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
        }
    }
}
