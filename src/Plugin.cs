/*
 * Entry point of a BepInEx plugin for Rounds. Awake stores the instance, initialises ImageStore
 * and applies every Harmony patch in the assembly. Start registers credits and a settings menu
 * with Unbound, then initialises FaceItemManager and adds its items to the character creator.
 */
using BepInEx;
using HarmonyLib;
using Photon.Realtime;
using UnboundLib;
using UnityEngine;

namespace URLFaceItemsPlus {
    [BepInDependency("com.willis.rounds.unbound")]
    [BepInDependency("norrotra.rounds.plugins.playercustomizationutils")]
    [BepInDependency("io.olavim.rounds.rwf")]
    [BepInIncompatibility("norrotra.rounds.plugins.urlcharacteritems")]
    [BepInPlugin(ModId, ModName, Version)]
    [BepInProcess("Rounds.exe")]
    public class Plugin : BaseUnityPlugin {
        public const string ModId = "modauthor.rounds.plugins.urlfaceitemsplus";
        public const string ModName = "URL Face Items Plus";
        public const string Version = "1.1.2";

        public static Plugin instance;

        /// <summary>
        /// Prefixes messages with the mod name so its lines stand out in the shared Unity log.
        /// </summary>
        internal static void Log(string msg) {
            Debug.Log("[" + ModName + "] " + msg);
        }

        internal static void LogError(string msg) {
            Debug.LogError("[" + ModName + "] " + msg);
        }

        void Awake() {
            instance = this;

            ImageStore.Init();

            // The Harmony ID is ModId, the same string as the plugin GUID.
            var harmony = new Harmony(ModId);
            harmony.PatchAll();
        }

        void Start() {
            Unbound.RegisterCredits(ModName, new string[] { "ModAuthor", "Norrotra (original URL Face Items)" }, new string[] { "Original mod", "Support Norrotra" }, new string[] { "https://thunderstore.io/c/rounds/p/Norrotra/URL_Face_Items/", "https://ko-fi.com/norrotra" });
            Unbound.RegisterMenu(ModName, () => { }, SettingsMenu.Build, null, false);

            // Init must run before AddItemsToCharacterCreator.
            FaceItemManager.Init();
            FaceItemManager.AddItemsToCharacterCreator();
        }
    }
}
