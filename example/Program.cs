// The host's part, and no more: the game builds its scene, BepInEx adds the plug-in to a GameObject,
// Unity runs frames, and the player opens the plug-in's page in the mod options.
using System;
using System.Linq;
using HarmonyLib;
using UnboundLib;
using UnityEngine;
using UnityEngine.UI;
using URLFaceItemsPlus;

GameScene.Build();
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Engine.RunFrames(3);

Console.WriteLine($"Patched game methods: {string.Join(", ", Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name))}");
foreach (CharacterItemType type in FaceItemManager.Types)
{
    Console.WriteLine($"{type} items in the character creator: {string.Join(", ", CharacterCreatorItemLoader.Items(type).Select(i => i.name))}");
}

Unbound.ModOptionsMenu.transform.Find("Group/" + Plugin.ModName).GetComponent<Button>().onClick.Invoke();
Transform page = Unbound.ModOptionsMenu.transform.parent.Find(Plugin.ModName);
Console.WriteLine($"Settings page open: {page.gameObject.activeSelf}");
foreach (Transform item in page.Find("Group"))
{
    TMPro.TextMeshProUGUI label = item.GetComponentInChildren<TMPro.TextMeshProUGUI>();
    Transform menu = page.parent.Find(item.name);
    string slots = menu == null || item.name == "Back" ? "" : ": " + string.Join(", ", menu.Find("Group").Cast<Transform>().Skip(3).Select(s => s.name));
    Console.WriteLine($"  {label?.text}{slots}");
}
