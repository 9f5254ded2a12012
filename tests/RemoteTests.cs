/*
 * Checks how face items spawned for another player in the room take that player's settings instead
 * of this client's own. The client is switched between the two Photon players with `Join`, so the
 * owner's settings are published before this client enters. Items are spawned under a player's
 * face, under the card-choice visuals, or under a lobby card found by its nickname, and then
 * checked for link and scale. A second test covers uploads that only the owner holds: they are
 * fetched and saved, or refused when the stored bytes no longer match.
 */
using System.IO;
using Photon.Pun;
using TMPro;
using UnityEngine;
using URLFaceItemsPlus;
using Xunit;
using PhotonPlayer = Photon.Realtime.Player;

namespace Tests;

/// <summary>Two clients in one room: the owner (actor 1) and this client (actor 2).</summary>
public class RemoteTests : GameTest
{
    private const CharacterItemType Eyes = CharacterItemType.Eyes;
    /// <summary>
    /// `owner` is whichever local player exists when the test is built; `me` is a separate player
    /// with actor number 2.
    /// </summary>
    private readonly PhotonPlayer owner = PhotonNetwork.LocalPlayer, me = new(2, "Rival");

    /// <summary>
    /// The loader adds the new item as the parent's last child, so the last child is the item just
    /// spawned.
    /// </summary>
    private static FaceItem Spawn(int id, Transform parent)
    {
        CharacterCreatorItemLoader.Spawn(new PlayerFace { eyeID = id }, parent);
        return parent.GetChild(parent.childCount - 1).GetComponent<FaceItem>();
    }

    /// <summary>
    /// Builds a lobby-style card whose `PlayerName` text holds the nickname and returns the deepest
    /// of five nested `Level` objects, so spawned items sit five levels below the card.
    /// </summary>
    private static Transform LobbyCard(string nickname)
    {
        var card = new GameObject("Card", typeof(RectTransform));
        new GameObject("PlayerName", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(card.transform);
        card.transform.Find("PlayerName").GetComponent<TextMeshProUGUI>().text = nickname;
        Transform parent = card.transform;
        for (int i = 0; i < 5; i++)
        {
            var level = new GameObject("Level", typeof(RectTransform));
            level.transform.SetParent(parent);
            parent = level.transform;
        }
        return parent;
    }

    private void Join(PhotonPlayer client)
    {
        // Setting the local player before joining makes the room treat that client as the one
        // joining; the default link is cached only after the join.
        PhotonNetwork.LocalPlayer = client;
        PhotonNetwork.JoinRoom("match");
        World.CacheDefaultLink();
    }

    private void LeaveAll(Player player)
    {
        // Leaves as the current client, then switches back to the owner and leaves again, so both
        // clients are out of the room. Then the added player is removed and destroyed.
        PhotonNetwork.LeaveRoom();
        PhotonNetwork.LocalPlayer = owner;
        PhotonNetwork.LeaveRoom();
        PlayerManager.instance.players.Remove(player);
        Object.DestroyImmediate(player.gameObject);
    }

    [Fact]
    public void RemoteItemsTakeTheOwnersLinkAndLookByPlayerCardChoiceOrNickname()
    {
        Join(owner);
        string link = World.Serve("owner.png", World.Png(6, 6));
        // These settings are made while the owner is the local player, so they are the owner's own
        // settings for eye slot 7.
        FaceItemManager.SetURL(7, Eyes, link);
        FaceItemManager.SetScale(7, Eyes, 1.25f);
        Join(me);
        Player player = GameScene.AddPlayer(10, owner.ActorNumber);
        // Pointing the card-choice picker at player 10 makes the card-choice visuals belong to the
        // owner's player.
        CardChoice.instance.pickrID = 10;
        Transform card = LobbyCard("Player 1 (host)");

        foreach (Transform parent in new[] { player.transform.Find("Art/Face"), CardChoiceVisuals.instance.transform.Find("Art/Face"), card })
        {
            FaceItem item = Spawn(7, parent);
            // Each item's image loads asynchronously, so the test waits for a sprite before
            // checking the source.
            World.Until(() => item.GetComponent<SpriteRenderer>().sprite != null);
            Assert.Equal((link, 1.25f), (item.Source, item.GetComponent<CharacterItem>().scale));
            Object.DestroyImmediate(item.gameObject);
        }
        // This client's own slot 7 still holds the default link, so showing the owner's items did
        // not copy their settings here.
        Assert.Equal(FaceItemManager.DefaultURL, FaceItemManager.GetURL(7, Eyes));

        // A card whose nickname matches no player, and any remote item while remote items are
        // disabled, must be destroyed within a frame; Unity's `==` reports a destroyed object as
        // null.
        FaceItem nobodys = Spawn(7, LobbyCard("Stranger"));
        FaceItemManager.RemoteItemsEnabled = false;
        FaceItem hidden = Spawn(7, player.transform.Find("Art/Face"));
        Engine.RunFrame();
        Assert.True(nobodys == null && hidden == null);
        FaceItemManager.RemoteItemsEnabled = true;
        CardChoice.instance.pickrID = -1;
        Object.DestroyImmediate(card.root.gameObject);
        LeaveAll(player);
    }

    [Fact]
    public void UploadOnlyTheOwnerHasIsAskedForSavedAndShownUnlessItsBytesDoNotMatch()
    {
        Join(owner);
        string source = ImageStore.SaveUpload(World.Png(7, 7));
        FaceItemManager.SetURL(8, Eyes, source);
        string tampered = ImageStore.SaveUpload(World.Png(9, 9));
        // The stored file is overwritten with a different image, so its bytes no longer match the
        // hash carried in the source.
        File.WriteAllBytes(ImageStore.UploadPath(ImageStore.HashFromSource(tampered)), World.Png(1, 1));
        FaceItemManager.SetURL(9, Eyes, tampered);
        Join(me);
        Player player = GameScene.AddPlayer(11, owner.ActorNumber);

        FaceItem item = Spawn(8, player.transform.Find("Art/Face"));
        World.Until(() => item.GetComponent<SpriteRenderer>().sprite != null);
        // After the owner's upload is shown, this client holds its own saved copy under the same
        // hash.
        Assert.NotNull(ImageStore.ReadUpload(ImageStore.HashFromSource(source)));

        int logs = World.Logs.Count;
        FaceItem refused = Spawn(9, player.transform.Find("Art/Face"));
        // The refusal arrives asynchronously, so the test waits for the next log line.
        World.Until(() => World.Logs.Count > logs);
        Assert.Contains("could not be received from its owner", World.Logs[logs]);
        Assert.Null(ImageStore.ReadUpload(ImageStore.HashFromSource(tampered)));
        Assert.Null(refused.GetComponent<SpriteRenderer>().sprite);
        LeaveAll(player);
    }
}
