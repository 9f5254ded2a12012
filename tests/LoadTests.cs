/*
 * Checks what loading the plugin leaves in place: the exact set of game methods patched under the
 * mod's Harmony id, the credits entry, twelve item prefabs per face type in the loader's lists,
 * and the settings page with its per-type menus, the remote-items toggle and the cache button.
 */
using System.Linq;
using HarmonyLib;
using TMPro;
using UnboundLib;
using UnityEngine;
using UnityEngine.UI;
using URLFaceItemsPlus;
using Xunit;

namespace Tests;

public class LoadTests : GameTest
{
    [Fact]
    public void LoadingAppliesEveryPatchAndRegistersCreditsAndThirtySixItems()
    {
        Assert.Same(World.Plugin, Plugin.instance);
        // Methods are named as Type.Method and the list is sorted before comparing, so the order
        // in which patches were applied doesn't matter. A missing or extra patch fails the test.
        string[] patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.ModId))
            .Select(m => m.DeclaringType.Name + "." + m.Name).ToArray();
        Assert.Equal(new[] { "CharacterCreator.Close", "CharacterCreator.Finish", "CharacterCreator.SpawnFace", "CharacterCreatorHandler.EditCharacterLocalMultiplayer",
            "CharacterCreatorHandler.EditCharacterPortrait", "CharacterCreatorPortrait.Start", "ClientSteamLobby.OnLobbyJoinRequest",
            "NetworkConnectionHandler.ForceRegionJoin" }, patched.Order());
        Assert.Equal("https://ko-fi.com/norrotra", Unbound.Credits[Plugin.ModName][2][1]);

        foreach (CharacterItemType type in FaceItemManager.Types)
        {
            // The loader's items for each type must be the manager's prefabs 0 to 11, in that
            // order.
            Assert.Equal(Enumerable.Range(0, 12).Select(i => FaceItemManager.GetPrefab(i, type).gameObject),
                CharacterCreatorItemLoader.Items(type).Select(item => item.gameObject));
        }
        // Prefab names use the bare index, so 3 gives URL_MOUTH_3. Index 12 has no prefab.
        Assert.Equal("URL_MOUTH_3", FaceItemManager.GetPrefab(3, CharacterItemType.Mouth).name);
        Assert.Null(FaceItemManager.GetPrefab(12, CharacterItemType.Eyes));
    }

    [Fact]
    public void SettingsPageListsTwelveSlotsPerTypeWithTheToggleAndTheCacheButton()
    {
        World.Click(Unbound.ModOptionsMenu.transform, Plugin.ModName);
        Transform group = World.Settings.Find("Group");
        Assert.Equal("URL FACE ITEMS PLUS", group.GetChild(1).GetComponentInChildren<TextMeshProUGUI>().text);
        foreach ((string menu, CharacterItemType type) in new[] { ("Eyes", CharacterItemType.Eyes), ("Mouths", CharacterItemType.Mouth), ("Details", CharacterItemType.Detail) })
        {
            Assert.NotNull(group.Find(menu).GetComponent<Button>());
            // The first three children of each page come before the slots; the rest must be the
            // twelve slot names in index order.
            Assert.Equal(Enumerable.Range(0, 12).Select(i => FaceItemManager.GetName(i, type)),
                World.Page(menu).Find("Group").Cast<Transform>().Skip(3).Select(t => t.name));
        }

        Toggle toggle = group.Find("Show other players' custom items").GetComponent<Toggle>();
        // The stub's toggle fires only on a change, so each set must differ from the state before
        // it for the listener to run.
        toggle.isOn = false;
        Assert.False(FaceItemManager.RemoteItemsEnabled);
        toggle.isOn = true;
        Assert.True(FaceItemManager.RemoteItemsEnabled);
        Assert.NotNull(group.Find("Clear downloaded image cache").GetComponent<Button>());
    }
}
