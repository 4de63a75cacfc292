using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace ValheimRadioMod {
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    class ValheimRadioMod : BaseUnityPlugin {
        public const string PluginGUID = "com.lorrazo.ValheimRadioMod";
        public const string PluginName = "ValheimRadioMod";
        public const string PluginVersion = "0.1.0";

        private bool firstTracksStarted = false;

        private void Awake() {
            Jotunn.Logger.LogInfo("ValheimRadioMod has landed");
            var harmony = new Harmony(PluginGUID);
            // The mouse-scroll patch is applied by hand before PatchAll, which picks up the
            // attribute-marked patches such as BlockEmoteOnRadio.
            MouseScrollPatch.ApplyPatch(harmony);
            harmony.PatchAll();
            LoadLocalization();
            GameObject tempObj = new GameObject("RadioAudioManager");
            tempObj.AddComponent<AudioManager>();
            // DontDestroyOnLoad keeps the manager and its stations alive across scene changes.
            UnityEngine.Object.DontDestroyOnLoad(tempObj);

            string pluginFolder = Path.GetDirectoryName(Info.Location);
            // AudioManager.Instance is read right after AddComponent, so it has to be set in that
            // component's Awake, which Unity runs during AddComponent.
            AudioManager.Instance.LoadStations(pluginFolder);
            
            AddRadioPiece();

            GameObject uiObj = new GameObject("RadioLoadingUI");
            uiObj.AddComponent<RadioLoadingUI>();
            UnityEngine.Object.DontDestroyOnLoad(uiObj);
        }

        private void LoadLocalization() {
            string pluginFolder = Path.GetDirectoryName(Info.Location);
            string locFile = Path.Combine(pluginFolder, "Localization.json");
            if (File.Exists(locFile)) {
                try {
                    var json = File.ReadAllText(locFile);
                    // The expected shape is language to (key to text), for example {"English":
                    // {"piece_radio": "Radio"}}.
                    var dict = SimpleJson.SimpleJson.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(json);
                    var loc = Jotunn.Managers.LocalizationManager.Instance.GetLocalization();
                    foreach (var kv in dict) {
                        string language = kv.Key;
                        // The language name is copied to a local because AddTranslation takes it
                        // by ref and a foreach key cannot be passed by ref.
                        loc.AddTranslation(ref language, kv.Value);
                        Jotunn.Logger.LogInfo("Loaded localization for " + kv.Key);
                    }
                }
                catch (Exception ex) {
                    Jotunn.Logger.LogError("Failed to load Localization.json: " + ex.Message);
                }
            }
            else {
                Jotunn.Logger.LogWarning("Localization.json not found");
            }
        }

        private void AddRadioPiece() {
            string pluginFolder = Path.GetDirectoryName(Info.Location);
            AssetBundle radioBundle = AssetUtils.LoadAssetBundle(Path.Combine(pluginFolder, "radio"));
            GameObject radioPrefab = radioBundle.LoadAsset<GameObject>("radio");

            // The radio is only saved and synced with a ZNetView. An existing one is kept so its
            // settings are not doubled or overwritten.
            if (radioPrefab.GetComponent<ZNetView>() == null) {
                var netView = radioPrefab.AddComponent<ZNetView>();
                netView.m_persistent = true;
            }

            radioPrefab.AddComponent<RadioBehaviour>();
            var piece = radioPrefab.AddComponent<Piece>();
            piece.m_name = "Radio";
            piece.m_description = "A radio that plays music.";
            piece.m_canBeRemoved = true;
            piece.m_enabled = true;

            var icon = AssetUtils.LoadSpriteFromFile(Path.Combine(pluginFolder, "icon_build.png"));

            var config = new PieceConfig {
                Name = "Radio",
                Description = "A radio that plays music.",
                PieceTable = PieceTables.Hammer,
                Category = "Misc",
                Usage = new string[] { PieceUsages.Furniture },
                Icon = icon
            };
            
            // The arguments are 5 Wood, 0 more per upgrade level, and the last one makes the cost
            // recoverable. Recover is then also set explicitly.
            var req = new RequirementConfig("Wood", 5, 0, true);
            req.Recover = true;
            config.AddRequirement(req);

            var piecePrefab = new CustomPiece(radioPrefab, false, config);
            PieceManager.Instance.AddPiece(piecePrefab);
        }
        
        void Update() {
            if (!firstTracksStarted && ZNet.instance != null && Player.m_localPlayer != null) {
                firstTracksStarted = true;
            }
        }

        [HarmonyPatch(typeof(Player), "StartEmote")]
        static class BlockEmoteOnRadio {
            /// <summary>
            /// Returning false from a Harmony prefix skips Player.StartEmote, so no emote starts
            /// while any radio is hovered.
            /// </summary>
            static bool Prefix() => !RadioBehaviour.IsAnyHovered;
        }
    }
}
