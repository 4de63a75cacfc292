// Stand-in for the Jotunn library: its logger, piece and localization managers, the piece
// configuration and the asset helpers, with the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    /// <summary>Writes log lines to standard output.</summary>
    public static class Logger
    {
        public static void LogInfo(object data) => Console.WriteLine($"[Info   :   Jotunn] {data}");
        public static void LogWarning(object data) => Console.WriteLine($"[Warning:   Jotunn] {data}");
        public static void LogError(object data) => Console.WriteLine($"[Error  :   Jotunn] {data}");
    }
}

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "Hammer";
    }

    public static class PieceUsages
    {
        public const string Furniture = "Furniture";
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public string[] Usage;
        public Sprite Icon;
        public List<RequirementConfig> Requirements { get; } = new List<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement) => Requirements.Add(requirement);
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public PieceConfig Config { get; }

        /// <summary>
        /// The stub ignores fixReference, which in Jotunn asks for the prefab's mock references to
        /// be swapped for the game's real objects.
        /// </summary>
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = prefab;
            Config = config;
        }
    }

    /// <summary>Translations of one mod, handed on to the game's Localization.</summary>
    public class CustomLocalization
    {
        public void AddTranslation(ref string language, Dictionary<string, string> translations)
        {
            foreach (var pair in translations)
                Localization.instance.AddWord(language, pair.Key, pair.Value);
        }
    }
}

namespace Jotunn.Managers
{
    /// <summary>Keeps the pieces by name; the game's player builds them from here.</summary>
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        private readonly Dictionary<string, CustomPiece> pieces = new Dictionary<string, CustomPiece>();

        public bool AddPiece(CustomPiece customPiece)
        {
            pieces[customPiece.Config.Name] = customPiece;
            return true;
        }

        public CustomPiece GetPiece(string pieceName) => pieces.TryGetValue(pieceName, out var piece) ? piece : null;
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => localization;
    }
}

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        public static AssetBundle LoadAssetBundle(string bundlePath) => AssetBundle.LoadFromFile(bundlePath);

        /// <summary>
        /// Unlike Jotunn, which loads the image into a texture for the sprite, this stub only
        /// checks that the file exists and returns an empty Sprite named after it.
        /// </summary>
        public static Sprite LoadSpriteFromFile(string spritePath) => File.Exists(spritePath) ? new Sprite { name = Path.GetFileNameWithoutExtension(spritePath) } : null;
    }
}
