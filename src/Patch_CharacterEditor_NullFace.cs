using System;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace URLFaceItemsPlus
{
    /// <summary>
    /// If the character editor is opened without a face, fall back to the
    /// outfit's saved face, or to an empty one if there is none.
    /// </summary>
    [HarmonyPatch(typeof(CharacterCreatorHandler), nameof(CharacterCreatorHandler.EditCharacterPortrait))]
    internal static class Patch_EditCharacterPortrait_NullFace
    {
        /// <summary>
        /// Harmony binds __0 to the slot index and __1 to the face by position, so this must match
        /// the patched method's parameter order.
        /// </summary>
        private static void Prefix(CharacterCreatorHandler __instance, int __0, ref PlayerFace __1)
        {
            if (__1 != null)
            {
                return;
            }

            // Fill the outfit faces first so the lookup below can find a saved face for this slot.
            OutfitSlots.EnsureFaces(__instance);
            // An index outside the saved faces, or an empty saved slot, gets a blank face instead
            // of null.
            __1 = __instance.playerFaces != null && __0 >= 0 && __0 < __instance.playerFaces.Length
                ? __instance.playerFaces[__0] ?? new PlayerFace()
                : new PlayerFace();
            Plugin.Log($"Editor opened outfit {__0 + 1} without a face; using its saved one.");
        }
    }

    /// <summary>
    /// Same fallback for the local multiplayer entry into the editor.
    /// </summary>
    [HarmonyPatch(typeof(CharacterCreatorHandler), nameof(CharacterCreatorHandler.EditCharacterLocalMultiplayer))]
    internal static class Patch_EditCharacterLocalMultiplayer_NullFace
    {
        /// <summary>
        /// Here the slot index is the second argument and the face the fourth, so the positions
        /// differ from the portrait patch.
        /// </summary>
        private static void Prefix(CharacterCreatorHandler __instance, int __1, ref PlayerFace __3)
        {
            if (__3 != null)
            {
                return;
            }

            OutfitSlots.EnsureFaces(__instance);
            __3 = __instance.playerFaces != null && __1 >= 0 && __1 < __instance.playerFaces.Length
                ? __instance.playerFaces[__1] ?? new PlayerFace()
                : new PlayerFace();
        }
    }

    /// <summary>
    /// If saving in the editor throws, log it and close the editor anyway;
    /// if closing fails too, hide it so the player isn't stuck.
    /// </summary>
    [HarmonyPatch(typeof(CharacterCreator), "Finish")]
    internal static class Patch_CharacterCreator_Finish_Safe
    {
        /// <summary>
        /// Returning null swallows the exception, so the game's caller carries on as if saving had
        /// worked.
        /// </summary>
        private static Exception Finalizer(CharacterCreator __instance, Exception __exception)
        {
            if (__exception == null)
            {
                return null;
            }

            Plugin.LogError($"Saving in the character editor failed ({__exception.Message}). Closing the editor so you aren't stuck.\n{__exception}");
            try
            {
                __instance.Close();
            }
            catch (Exception e)
            {
                Plugin.LogError($"Closing the editor also failed: {e.Message}");
                // Hiding is the last resort; any error from it is dropped so the finalizer itself
                // never throws.
                try { __instance.gameObject.SetActive(false); } catch { }
            }

            return null;
        }
    }

    /// <summary>
    /// Safety net: if Close itself dies, the editor would stay open with no
    /// way out. Hide it and bring the main menu back.
    /// </summary>
    [HarmonyPatch(typeof(CharacterCreator), "Close")]
    internal static class Patch_CharacterCreator_Close_Safe
    {
        private static Exception Finalizer(CharacterCreator __instance, Exception __exception)
        {
            if (__exception == null)
            {
                return null;
            }

            Plugin.LogError($"Closing the character editor failed ({__exception.Message}). Hiding it so you aren't stuck.\n{__exception}");
            try { __instance.gameObject.SetActive(false); } catch { }
            // Each step has its own try so a failure hiding the editor still lets the main menu
            // reopen.
            try { MainMenuHandler.instance?.Open(); } catch { }

            return null;
        }
    }

    /// <summary>
    /// If any part of the preview fails to build, keep the rest of the editor
    /// usable.
    /// </summary>
    [HarmonyPatch(typeof(CharacterCreator), "SpawnFace")]
    internal static class Patch_CharacterCreator_SpawnFace_Safe
    {
        /// <summary>
        /// Always returns null, so a broken preview never reaches the caller and the editor keeps
        /// running.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception != null)
            {
                Plugin.LogError($"The character editor couldn't show this face ({__exception.Message}). You can still save or leave.\n{__exception}");
            }
            return null;
        }
    }
}
