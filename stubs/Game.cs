// Stand-in for the game itself: the types that the plug-in uses or patches, with plain bodies that do
// the game's work (the character creator and its editors, outfit portraits, players, card choice,
// the main menu, the Steam lobby and the connection handler), and GameScene, which builds the scene
// objects that the plug-in looks up.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public enum CharacterItemType { Eyes, Mouth, Detail, Hat }

public class CharacterItem : MonoBehaviour
{
    public CharacterItemType itemType;
    public float scale = 1, moveHealthBarUp;
}

/// <summary>The character creator's items of each type, by item ID.</summary>
public static class CharacterCreatorItemLoader
{
    private static readonly Dictionary<CharacterItemType, List<CharacterItem>> items = new();

    public static List<CharacterItem> Items(CharacterItemType type)
    {
        if (!items.TryGetValue(type, out List<CharacterItem> list)) items[type] = list = new List<CharacterItem>();
        return list;
    }

    /// <summary>Puts a copy of each item of the face under the given parent.</summary>
    public static void Spawn(PlayerFace face, Transform parent)
    {
        foreach ((CharacterItemType type, int id) in new[] { (CharacterItemType.Eyes, face.eyeID), (CharacterItemType.Mouth, face.mouthID), (CharacterItemType.Detail, face.detailID) })
        {
            if (id >= 0) UnityEngine.Object.Instantiate(Items(type)[id].gameObject, parent);
        }
    }
}

public class PlayerFace
{
    public int eyeID = -1, mouthID = -1, detailID = -1;
}

public class CharacterCreatorHandler : MonoBehaviour
{
    public const int MAX_ITEMS = 12;
    public static CharacterCreatorHandler instance;

    public PlayerFace[] playerFaces;
    public int[] selectedFaceID = new int[4];

    private void Awake()
    {
        instance = this;
        playerFaces = Enumerable.Range(0, 8).Select(i => LoadFace(i) ?? new PlayerFace()).ToArray();
    }

    public PlayerFace GetFacePreset(int faceID) => playerFaces[faceID];

    /// <summary>The face saved for an outfit, or null where none was saved.</summary>
    public PlayerFace LoadFace(int faceID)
    {
        string saved = PlayerPrefs.GetString("PlayerFace" + faceID, null);
        int[] ids = saved?.Split(',').Select(int.Parse).ToArray();
        return ids == null ? null : new PlayerFace { eyeID = ids[0], mouthID = ids[1], detailID = ids[2] };
    }

    public void SaveFace(int faceID, PlayerFace face)
    {
        PlayerPrefs.SetString("PlayerFace" + faceID, $"{face.eyeID},{face.mouthID},{face.detailID}");
        playerFaces[faceID] = face;
    }

    public void SelectFace(int faceID, int playerID) => selectedFaceID[playerID] = faceID;

    public bool SomeoneIsEditing() => GetComponentsInChildren<CharacterCreator>(true).Any(c => c.gameObject.activeSelf);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EditCharacterPortrait(int faceID, PlayerFace currentFace)
    {
        MainMenuHandler.instance.Close();
        transform.GetChild(0).GetComponent<CharacterCreator>().EditFace(faceID, currentFace, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EditCharacterLocalMultiplayer(int playerID, int faceID, GameObject objectToEnable, PlayerFace currentFace)
    {
        transform.GetChild(playerID).GetComponent<CharacterCreator>().EditFace(faceID, currentFace, objectToEnable);
    }
}

public class CharacterCreator : MonoBehaviour
{
    public int faceID;
    public PlayerFace currentPlayerFace;
    public GameObject objectToEnable;

    private Transform ItemsParent => transform.Find("Visuals/FacePreview/PutItemsUnderHere");

    public void EditFace(int faceID, PlayerFace face, GameObject objectToEnable)
    {
        this.faceID = faceID;
        currentPlayerFace = face;
        this.objectToEnable = objectToEnable;
        gameObject.SetActive(true);
        SpawnFace(face);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnFace(PlayerFace face)
    {
        foreach (Transform item in ItemsParent) Destroy(item.gameObject);
        CharacterCreatorItemLoader.Spawn(face, ItemsParent);
    }

    /// <summary>Saves the edited face to its outfit and closes the editor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Finish()
    {
        CharacterCreatorHandler.instance.SaveFace(faceID, currentPlayerFace);
        Close();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close()
    {
        foreach (Transform item in ItemsParent) Destroy(item.gameObject);
        gameObject.SetActive(false);
        if (objectToEnable != null) objectToEnable.SetActive(true);
        else MainMenuHandler.instance.Open();
    }
}

/// <summary>One outfit's button in a row of portraits.</summary>
public class CharacterCreatorPortrait : MonoBehaviour
{
    public PlayerFace myFace;
    public int playerId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => myFace = CharacterCreatorHandler.instance.GetFacePreset(transform.GetSiblingIndex());

    public void ClickButton() => CharacterCreatorHandler.instance.SelectFace(transform.GetSiblingIndex(), playerId);

    public void EditCharacter() => CharacterCreatorHandler.instance.EditCharacterPortrait(transform.GetSiblingIndex(), myFace);
}

public class MainMenuHandler : MonoBehaviour
{
    public static MainMenuHandler instance;

    private void Awake() => instance = this;

    public void Open() => gameObject.SetActive(true);

    public void Close() => gameObject.SetActive(false);
}

public class CharacterData : MonoBehaviour
{
    public PhotonView view;
}

public class Player : MonoBehaviour
{
    public int playerID;
    public CharacterData data;
}

public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new();

    private void Awake() => instance = this;
}

public class CardChoice : MonoBehaviour
{
    public static CardChoice instance;
    public int pickrID = -1;

    private void Awake() => instance = this;
}

public class CardChoiceVisuals : MonoBehaviour
{
    public static CardChoiceVisuals instance;

    private void Awake() => instance = this;
}

public class NetworkConnectionHandler : MonoBehaviour
{
    public static NetworkConnectionHandler instance;
    public string region;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceRegionJoin(string region, string roomName)
    {
        this.region = region;
        PhotonNetwork.JoinRoom(roomName);
    }
}

namespace Landfall.Network
{
    public class ClientSteamLobby
    {
        /// <summary>Whether invites are handled; hosting a game switches it off.</summary>
        public bool IsActive { get; set; } = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLobbyJoinRequest(string roomName)
        {
            if (!IsActive) return;
            PhotonNetwork.JoinRoom(roomName);
        }
    }
}

/// <summary>Builds the game's scene objects that the plug-in looks up.</summary>
public static class GameScene
{
    public static Landfall.Network.ClientSteamLobby Lobby { get; } = new();

    public static void Build()
    {
        new GameObject("Main Camera", typeof(Camera)).transform.position = new Vector3(0, 0, -10);
        new GameObject("EventSystem", typeof(EventSystem));
        var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
        Child(canvas, "MainMenu", typeof(MainMenuHandler));

        var handler = new GameObject("CharacterCreatorHandler", typeof(CharacterCreatorHandler));
        for (int i = 0; i < 2; i++)
        {
            GameObject editor = Child(handler, "CharacterCreator", typeof(CharacterCreator));
            Child(editor, "UI");
            GameObject face = Child(Child(editor, "Visuals"), "FacePreview", typeof(SpriteRenderer));
            Child(face, "PutItemsUnderHere");
            editor.SetActive(false);
        }

        // A row of eight outfit portraits, with the "EDIT" hint under the selected one.
        GameObject select = Child(canvas, "CharacterSelect");
        GameObject row = Child(Child(select, "Portraits"), "Row");
        for (int i = 0; i < 8; i++)
        {
            Child(row, "Portrait", typeof(CharacterCreatorPortrait)).transform.localPosition = new Vector3(i * 110 - 385, 0, 0);
        }
        GameObject hint = Child(select, "EditHint");
        hint.transform.localPosition = new Vector3(-385, -70, 0);
        Child(hint, "Text", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().text = "EDIT";

        new GameObject("PlayerManager", typeof(PlayerManager));
        new GameObject("CardChoice", typeof(CardChoice));
        Child(Child(new GameObject("CardChoiceVisuals", typeof(CardChoiceVisuals)), "Art"), "Face");
        new GameObject("NetworkConnectionHandler", typeof(NetworkConnectionHandler));
    }

    /// <summary>Adds a player owned by the given actor, with a "Face" object for its face items.</summary>
    public static Player AddPlayer(int playerID, int ownerActor)
    {
        var root = new GameObject("Player", typeof(Player), typeof(CharacterData), typeof(PhotonView));
        var player = root.GetComponent<Player>();
        player.playerID = playerID;
        player.data = root.GetComponent<CharacterData>();
        player.data.view = root.GetComponent<PhotonView>();
        player.data.view.OwnerActorNr = ownerActor;
        Child(Child(root, "Art"), "Face");
        PlayerManager.instance.players.Add(player);
        return player;
    }

    private static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        var go = new GameObject(name, components.Append(typeof(RectTransform)).ToArray());
        go.transform.SetParent(parent.transform, false);
        return go;
    }
}
