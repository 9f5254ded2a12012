/*
 * Checks that failures inside the character editor's finish, close and face-loading steps are
 * logged and still leave the player able to leave the editor. It also checks that joining a lobby
 * or a forced region while editing ends the editor session exactly once. Both tests go through the
 * shared `CharacterCreatorHandler` instance and read `World.Logs` to see which failure was
 * reported.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Tests;

public class PatchTests : GameTest
{
    private static CharacterCreatorHandler Handler => CharacterCreatorHandler.instance;
    /// <summary>
    /// Editor `i` is the handler's `i`-th child; the tests use child 0 for portrait editing and
    /// child 1 for local-multiplayer editing.
    /// </summary>
    private static CharacterCreator Editor(int i) => Handler.transform.GetChild(i).GetComponent<CharacterCreator>();

    [Fact]
    public void FailuresInFinishCloseAndSpawnFaceLeaveThePlayerAWayOut()
    {
        // The log count is taken first so that `Logs[logs]` is the first message written by the
        // failing `Finish`.
        int logs = World.Logs.Count;
        Handler.EditCharacterPortrait(2, new PlayerFace());
        // Clearing the current face makes `Finish` fail partway, so the test can see whether the
        // failure still hides the editor and shows the main menu.
        Editor(0).currentPlayerFace = null;
        Editor(0).Finish();
        Assert.Contains("Saving in the character editor failed", World.Logs[logs]);
        Assert.Equal((false, true), (Editor(0).gameObject.activeSelf, MainMenuHandler.instance.gameObject.activeSelf));

        // A face with this eye ID is expected to be logged as unshowable while the editing session
        // stays open.
        Handler.EditCharacterPortrait(3, new PlayerFace { eyeID = 99 });
        Assert.Contains("The character editor couldn't show this face", World.Logs.Last());
        Assert.True(Handler.SomeoneIsEditing());
        Editor(0).Close();

        Handler.EditCharacterLocalMultiplayer(1, 4, null, new PlayerFace());
        Transform items = Editor(1).transform.Find("Visuals/FacePreview/PutItemsUnderHere");
        // Detaching the item container makes `Close` fail; the main menu is closed first so the
        // test can see that `Close` brings it back anyway.
        items.SetParent(null);
        MainMenuHandler.instance.Close();
        Editor(1).Close();
        Assert.Contains("Closing the character editor failed", World.Logs.Last());
        Assert.Equal((false, true), (Editor(1).gameObject.activeSelf, MainMenuHandler.instance.gameObject.activeSelf));
        // The container is put back because the editor object is shared by later tests.
        items.SetParent(Editor(1).transform.Find("Visuals/FacePreview"));
    }

    [Fact]
    public void InviteWhileOfflineCleansUpOnceAndJoins()
    {
        PhotonNetwork.OfflineMode = true;
        PhotonNetwork.JoinRoom("offline");
        // Opening a slot page also builds the face preview, which the join must tear down.
        Slot slot = World.Open("Eyes", "EYES 12");
        Handler.EditCharacterPortrait(5, new PlayerFace { mouthID = 1 });
        GameScene.Lobby.IsActive = false;

        // A join request while offline and editing should end the editing session and the preview,
        // then leave offline mode and join the named room.
        GameScene.Lobby.OnLobbyJoinRequest("friends");
        Assert.False(Handler.SomeoneIsEditing());
        Assert.Equal(1, Handler.LoadFace(5).mouthID);
        Assert.False(Object.FindObjectsOfType<URLFaceItemsPlus.PreviewFollower>().Any());
        Assert.Equal((false, true, "friends"), (PhotonNetwork.OfflineMode, GameScene.Lobby.IsActive, PhotonNetwork.CurrentRoom.Name));

        int logs = World.Logs.Count;
        // A second request for the same room must add no logs and no second player, which shows
        // the cleanup ran only once.
        GameScene.Lobby.OnLobbyJoinRequest("friends");
        Assert.Equal((logs, "friends", 1), (World.Logs.Count, PhotonNetwork.CurrentRoom.Name, PhotonNetwork.CurrentRoom.Players.Count));
        PhotonNetwork.LeaveRoom();

        Handler.EditCharacterPortrait(6, new PlayerFace());
        // A forced region join must also end the editing session before it enters the room.
        NetworkConnectionHandler.instance.ForceRegionJoin("eu", "ranked");
        Assert.False(Handler.SomeoneIsEditing());
        Assert.Equal("ranked", PhotonNetwork.CurrentRoom.Name);
        PhotonNetwork.LeaveRoom();
        // This closes the slot page opened at the start, so later tests begin on the slot list.
        World.Click(slot.Page, "Back");
    }
}
