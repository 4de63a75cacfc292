/*
 * Plugin entry point: on load it applies Harmony patches, reads translations, creates persistent
 * objects for the audio manager, the loading UI and the group selector, and registers the radio as
 * a hammer build piece. AudioManager.Instance is read straight after AddComponent, so it must
 * already be set by then. Two prefix patches skip emotes and the inventory while any radio is
 * hovered, so the radio's hover input does not also trigger them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimRadioMod
{
    /// <summary>
    /// A Harmony prefix that returns false skips the original method, so StartEmote does not run
    /// while a radio is hovered.
    /// </summary>
    [HarmonyPatch(typeof(Player), "StartEmote")]
    static class BlockEmoteOnRadio
    {
        static bool Prefix() => !RadioBehaviour.IsAnyHovered;
    }

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    static class BlockInventoryOnRadioHover
    {
        /// <summary>
        /// InventoryGui.Show is skipped in the same way.
        /// </summary>
        static bool Prefix() => !RadioBehaviour.IsAnyHovered;
    }

    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    internal class ValheimRadioMod : BaseUnityPlugin
    {
        public const string PluginGUID = "com.lorrazo.ValheimRadioMod";
        public const string PluginName = "ValheimRadioMod";
        public const string PluginVersion = "0.2.1";

        private void Awake()
        {
            Jotunn.Logger.LogInfo("ValheimRadioMod has landed");

            var harmony = new Harmony(PluginGUID);
            // The scroll patch is applied explicitly before PatchAll picks up this assembly's
            // attribute-based patches.
            MouseScrollPatch.ApplyPatch(harmony);
            harmony.PatchAll(typeof(ValheimRadioMod).Assembly);

            LoadLocalization();

            GameObject audioManagerGo = new GameObject("RadioAudioManager");
            audioManagerGo.AddComponent<AudioManager>();
            // Kept across scene loads, so stations survive world changes.
            UnityEngine.Object.DontDestroyOnLoad(audioManagerGo);

            string pluginDir = Path.GetDirectoryName(Info.Location);
            // Stations are loaded from the plugin's own folder.
            AudioManager.Instance.LoadStations(pluginDir);

            AddRadioPiece();

            // Persistent loading UI for pack download status
            GameObject loadingUI = new GameObject("RadioLoadingUI");
            loadingUI.AddComponent<RadioLoadingUI>();
            UnityEngine.Object.DontDestroyOnLoad(loadingUI);

            // Persistent group-selection card for keyboard/controller players
            GameObject selectorUI = new GameObject("GroupSelectionUI");
            selectorUI.AddComponent<GroupSelectionUI>();
            UnityEngine.Object.DontDestroyOnLoad(selectorUI);
        }

        private void LoadLocalization()
        {
            string locPath = Path.Combine(Path.GetDirectoryName(Info.Location), "Localization.json");
            if (!File.Exists(locPath))
            {
                Jotunn.Logger.LogWarning("Localization.json not found");
                return;
            }
            try
            {
                string json = File.ReadAllText(locPath);
                // Expects a JSON object that maps language names to key-to-text maps; a read or
                // parse failure is logged and stops further languages, while those already added
                // stay.
                var dict = SimpleJson.SimpleJson.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(json);
                var localization = LocalizationManager.Instance.GetLocalization();
                foreach (var kvp in dict)
                {
                    var language = kvp.Key;
                    // The language is copied to a local because AddTranslation takes it by ref.
                    localization.AddTranslation(ref language, kvp.Value);
                    Jotunn.Logger.LogInfo($"Loaded localization for {kvp.Key}");
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"Failed to load Localization.json: {ex.Message}");
            }
        }

        private bool firstTracksStarted;

        private void AddRadioPiece()
        {
            string pluginDir = Path.GetDirectoryName(Info.Location);
            string bundlePath = Path.Combine(pluginDir, "radio");
            AssetBundle bundle = AssetUtils.LoadAssetBundle(bundlePath);
            GameObject radioPrefab = bundle.LoadAsset<GameObject>("radio");

            // A persistent ZNetView gives each placed radio a saved ZDO, which RadioBehaviour uses
            // to store and share its state.
            if (radioPrefab.GetComponent<ZNetView>() == null)
            {
                var znv = radioPrefab.AddComponent<ZNetView>();
                znv.m_persistent = true;
            }

            // Added to the prefab, so every placed copy gets its own RadioBehaviour.
            radioPrefab.AddComponent<RadioBehaviour>();

            Piece piece = radioPrefab.AddComponent<Piece>();
            piece.m_name = "Radio";
            piece.m_description = "A radio that plays music.";
            piece.m_canBeRemoved = true;
            piece.m_enabled = true;

            Sprite iconSprite = AssetUtils.LoadSpriteFromFile(Path.Combine(pluginDir, "icon_build.png"));

            PieceConfig pieceConfig = new PieceConfig
            {
                Name = "Radio",
                Description = "A radio that plays music.",
                PieceTable = PieceTables.Hammer,
                Category = "Misc",
                Usage = new[] { PieceUsages.Furniture },
                Icon = iconSprite
            };
            // Costs 5 Wood, returned on deconstruction through the recover flag.
            pieceConfig.AddRequirement(new RequirementConfig("Wood", 5, 0, true));

            PieceManager.Instance.AddPiece(new CustomPiece(radioPrefab, false, pieceConfig));
        }

        private void Update() {
            // Sets the flag once a world and a local player both exist.
            if (!firstTracksStarted && ZNet.instance != null && Player.m_localPlayer != null) {
                firstTracksStarted = true;
            }
        }
    }
}
