// Stand-in for the modding library (Jotunn), which isn't served: only the members that the plug-in, the
// game's stand-in, the example and the tests call. It logs, loads the bundle, keeps the translations,
// clones items and pieces from the game's prefabs and registers them, for real.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "jotunn.standin";

        // Starts the library afresh, as a new run of the game would (the tests load the plug-in many times).
        public static void Reset()
        {
            LocalizationManager.Instance = new LocalizationManager();
            PrefabManager.Instance = new PrefabManager();
            ItemManager.Instance = new ItemManager();
            PieceManager.Instance = new PieceManager();
        }
    }

    public static class Logger
    {
        /// <summary>
        /// Writes straight to the console with a level tag, where Jotunn's Logger sends the text
        /// through a BepInEx log source.
        /// </summary>
        public static void LogInfo(object data) => Write("Info", data);
        public static void LogWarning(object data) => Write("Warning", data);
        public static void LogError(object data) => Write("Error", data);
        private static void Write(string level, object data) => Console.WriteLine($"[{level}] {data}");
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }
    }

    public static class AssetUtils
    {
        // Null when there is no such file.
        public static AssetBundle LoadAssetBundle(string bundlePath) => AssetBundle.LoadFromFile(bundlePath);
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig() { }

        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public Sprite[] Icons { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
        public int Amount { get; set; } = 1;
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public string ExtendStation { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    // A clone of a game prefab, under a new name, that becomes a craftable item.
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemConfig = itemConfig;
            ItemPrefab = CloneOf(basePrefabName, name);
            ItemDrop = ItemPrefab?.GetComponent<ItemDrop>();
        }

        public bool IsValid() => ItemPrefab != null && ItemDrop != null;

        internal static GameObject CloneOf(string basePrefabName, string name)
        {
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(basePrefabName);
            if (basePrefab == null) return null;
            GameObject clone = UnityEngine.Object.Instantiate(basePrefab, null);
            clone.name = name;
            return clone;
        }
    }

    // A clone of a game prefab, under a new name, that becomes a buildable piece.
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public PieceConfig PieceConfig { get; }

        public CustomPiece(string name, string basePrefabName, PieceConfig pieceConfig)
        {
            PieceConfig = pieceConfig;
            PiecePrefab = CustomItem.CloneOf(basePrefabName, name);
        }

        public bool IsValid() => PiecePrefab != null;
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> texts = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, Dictionary<string, string> translations)
        {
            if (!texts.TryGetValue(language, out var table)) texts[language] = table = new Dictionary<string, string>();
            foreach (var kv in translations) table[kv.Key] = kv.Value;
        }

        // What the game shows for a "$token" in that language: its text there, else the English one, else the token.
        public string Translate(string token, string language)
        {
            string key = token.TrimStart('$');
            foreach (string lang in new[] { language, "English" })
                if (texts.TryGetValue(lang, out var table) && table.TryGetValue(key, out var text)) return text;
            return token;
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; internal set; } = new LocalizationManager();
        private readonly CustomLocalization localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => localization;
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; internal set; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        public GameObject GetPrefab(string name) => prefabs.TryGetValue(name, out var prefab) ? prefab : null;

        // Called by the game once its prefabs are loaded.
        internal void VanillaPrefabsLoaded(IEnumerable<GameObject> vanilla)
        {
            foreach (var prefab in vanilla) prefabs[prefab.name] = prefab;
            OnVanillaPrefabsAvailable?.Invoke();
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; internal set; } = new ItemManager();
        public readonly List<CustomItem> Items = new List<CustomItem>();

        // Registered here and in the game's item list.
        public void AddItem(CustomItem customItem)
        {
            // Adds at once and without checks in this stub, where Jotunn's AddItem returns a bool
            // and turns away an item that is invalid or already added.
            Items.Add(customItem);
            VanillaGame.Items.Add(customItem.ItemPrefab);
        }

        public CustomItem GetItem(string name) => Items.Find(i => i.ItemPrefab.name == name);
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; internal set; } = new PieceManager();
        public readonly List<CustomPiece> Pieces = new List<CustomPiece>();
        /// <summary>
        /// Returns nothing and adds without checks in this stub, where Jotunn's AddPiece returns a
        /// bool and turns away a piece that is invalid or already added.
        /// </summary>
        public void AddPiece(CustomPiece customPiece) => Pieces.Add(customPiece);
        public CustomPiece GetPiece(string name) => Pieces.Find(p => p.PiecePrefab.name == name);
    }
}
