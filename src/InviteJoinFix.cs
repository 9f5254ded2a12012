/*
 * Harmony prefixes run before a Steam lobby join request and before a forced region join, and
 * clear local state that could block the join. PrepareForJoin closes the settings preview and
 * finishes any active character creator. If offline mode is on, it also leaves the local room and
 * switches offline mode off. The lobby prefix additionally switches the lobby's IsActive flag back
 * on. Each step has its own try/catch, so a failure is only logged and the later steps and the
 * patched method still run.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Diagnostics;
using TMPro;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Player = Photon.Realtime.Player;

namespace URLFaceItemsPlus
{
    internal static class InviteJoinFix
    {
        internal static void PrepareForJoin()
        {
            try
            {
                SettingsMenu.ClosePreview();
            }
            catch (Exception e)
            {
                Plugin.LogError("Invite fix (preview): " + e.Message);
            }

            try
            {
                CharacterCreatorHandler handler = CharacterCreatorHandler.instance;
                if (handler != null)
                {
                    // Walks the handler's direct children by index and calls Finish only on active
                    // ones that carry a CharacterCreator; inactive children are skipped.
                    for (int i = 0; i < handler.transform.childCount; i++)
                    {
                        Transform child = handler.transform.GetChild(i);
                        if (child.gameObject.activeSelf)
                        {
                            CharacterCreator creator = child.GetComponent<CharacterCreator>();
                            if (creator != null)
                            {
                                creator.Finish();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.LogError("Invite fix (editor): " + e.Message);
            }

            try
            {
                if (PhotonNetwork.OfflineMode)
                {
                    // The room is left only when one is open, but offline mode is switched off in
                    // either case so the following join goes online.
                    if (PhotonNetwork.InRoom)
                    {
                        PhotonNetwork.LeaveRoom(false);
                    }
                    PhotonNetwork.OfflineMode = false;
                    Plugin.Log("Invite accepted while offline: left the local room so the join can go through.");
                }
            }
            catch (Exception e)
            {
                Plugin.LogError("Invite fix (offline mode): " + e.Message);
            }
        }

        internal static void EnableInvites(Landfall.Network.ClientSteamLobby lobby)
        {
            try
            {
                // A null lobby, or one that is already active, is left alone, so no message is
                // logged.
                if (lobby != null && !lobby.IsActive)
                {
                    lobby.IsActive = true;
                    Plugin.Log("Invite accepted after hosting: switched invite handling back on.");
                }
            }
            catch (Exception e)
            {
                Plugin.LogError("Invite fix (lobby): " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Landfall.Network.ClientSteamLobby), "OnLobbyJoinRequest")]
    internal static class Patch_ClientSteamLobby_OnLobbyJoinRequest
    {
        /// <summary>
        /// 800 is Harmony's Priority.First, so this prefix runs before prefixes of lower priority.
        /// </summary>
        [HarmonyPriority(800)]
        private static void Prefix(Landfall.Network.ClientSteamLobby __instance)
        {
            InviteJoinFix.PrepareForJoin();
            // Preparation runs before the flag is set; neither call throws out of here, and the
            // void prefix lets the original method run.
            InviteJoinFix.EnableInvites(__instance);
        }
    }

    [HarmonyPatch(typeof(NetworkConnectionHandler), "ForceRegionJoin")]
    internal static class Patch_NetworkConnectionHandler_ForceRegionJoin
    {
        [HarmonyPriority(800)]
        private static void Prefix()
        {
            // No lobby instance is available on this path, so only the preparation runs.
            InviteJoinFix.PrepareForJoin();
        }
    }
}
