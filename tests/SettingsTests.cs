/*
 * Checks the settings page for one face-item slot: sliders that store a look and restyle the open
 * preview, renaming with length rules, resetting a slot, and when the shared preview is shown or
 * hidden. Slot pages are opened by their list label, while `FaceItemManager` is read by zero-based
 * index, so "MOUTH 6" is index 5. Each test returns to the list with "Back", and most reset what
 * they changed, because the pages, the preview and the stored slots are shared between tests.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using URLFaceItemsPlus;
using Xunit;

namespace Tests;

public class SettingsTests : GameTest
{
    private const CharacterItemType Mouth = CharacterItemType.Mouth;

    // The preview is built once, on the first opened slot, and kept; read it while it is shown.
    private static Transform previewItems;
    /// <summary>
    /// `Single` throws if no preview follower exists or more than one does, so this must first be
    /// read while a slot page is open.
    /// </summary>
    private static Transform PreviewItems => previewItems ??= Object.FindObjectsOfType<PreviewFollower>().Single().transform.Find("PutItemsUnderHere");

    [Fact]
    public void SlidersStoreTheirValueAndChangeTheOpenPreview()
    {
        Slot slot = World.Open("Mouths", "MOUTH 6");
        // One frame lets the preview spawn the slot's item before its `FaceItem` is read.
        Engine.RunFrame();
        FaceItem preview = PreviewItems.GetComponentInChildren<FaceItem>();
        slot.Slider("Size").value = 2;
        slot.Slider("Brightness").value = 0.5f;
        slot.Slider("Opacity").value = 0.25f;
        slot.Slider("Rotation").value = -45;
        slot.Slider("GIF speed").value = 3;

        // The stored look lists size, a second value that stays 0, brightness, opacity, rotation
        // and GIF speed, in that order.
        Assert.Equal(new[] { 2, 0, 0.5f, 0.25f, -45, 3 }, FaceItemManager.GetLook(5, Mouth));
        Assert.Equal(Vector3.one * 2, preview.transform.localScale);
        Color color = preview.GetComponent<SpriteRenderer>().color;
        // Brightness is checked as the HSV value of the sprite colour, and opacity as its alpha.
        Color.RGBToHSV(color, out _, out _, out float value);
        Assert.Equal((0.5f, 0.25f), (value, color.a));
        Assert.Equal(-45, preview.transform.localEulerAngles.z);
        // The reset clears the stored look so later tests see slot 5 at its defaults.
        World.Click(slot.Page, "Reset slot");
        World.Click(slot.Page, "Back");
    }

    [Fact]
    public void RenameUpdatesListButtonAndHeaderAndIgnoresBlankOrLongNames()
    {
        Slot slot = World.Open("Mouths", "MOUTH 7");
        TextMeshProUGUI listLabel = World.Page("Mouths").Find("Group/MOUTH 7").GetComponentInChildren<TextMeshProUGUI>(true);
        slot.Name.text = "Grin";
        Assert.Equal("Grin", FaceItemManager.GetName(6, Mouth));
        // The name is stored as typed, but both the list button and the page header show it
        // upper-cased.
        Assert.Equal(("GRIN", "GRIN"), (listLabel.text, slot.Header));

        slot.Name.text = " ";
        // A blank name and a 33-character name are both ignored; 32 characters is the longest
        // accepted, as the next assignment shows.
        slot.Name.text = new string('x', 33);
        Assert.Equal("Grin", FaceItemManager.GetName(6, Mouth));
        Assert.Equal("GRIN", slot.Header);
        slot.Name.text = new string('x', 32);
        Assert.Equal(new string('x', 32), FaceItemManager.GetName(6, Mouth));
        World.Click(slot.Page, "Reset slot");
        World.Click(slot.Page, "Back");

        // Of two slots saved under one name, each list button follows its own slot.
        Transform list = World.Page("Mouths").Find("Group");
        // The fifteenth list button opens a slot saved under the name "Twin"; its page is the last
        // sibling of that name.
        list.GetChild(14).GetComponent<Button>().onClick.Invoke();
        Slot twin = new(World.Settings.parent.Cast<Transform>().Last(t => t.name == "Twin"));
        twin.Name.text = "Wink";
        // Buttons 13 and 14 are the two slots named "Twin"; after renaming one, only that one's
        // label changes.
        Assert.Equal(new[] { "TWIN", "WINK" }, list.Cast<Transform>().Skip(13).Select(t => t.GetComponentInChildren<TextMeshProUGUI>(true).text));
        // The name is restored so the twin setup stays in place for other runs.
        twin.Name.text = "Twin";
        World.Click(twin.Page, "Back");
    }

    [Fact]
    public void ResetSlotRestoresEveryFieldAndLoadsTheDefaultLink()
    {
        Slot slot = World.Open("Mouths", "MOUTH 8");
        slot.Type(World.Serve("reset.png", World.Png(4, 4)));
        slot.Slider("Size").value = 3;
        slot.Slider("Rotation").value = 30;
        slot.Name.text = "Old";
        // A link still loading when the slot is reset is not stored once it arrives.
        string late = World.Serve("late.png", World.Png(4, 4));
        slot.Link.text = late;
        // These frames let the late link start loading before the reset.
        Engine.RunFrames(31);

        slot.Click("Reset slot");
        // Reset puts back size 1, the second value 0, brightness 1, opacity 1, rotation 0 and GIF
        // speed 1.
        Assert.Equal(new[] { 1, 0, 1, 1, 0, 1f }, FaceItemManager.GetLook(7, Mouth));
        Assert.Equal((1f, 0f), (slot.Slider("Size").value, slot.Slider("Rotation").value));
        Assert.Equal(("MOUTH 8", "MOUTH 8"), (FaceItemManager.GetName(7, Mouth), slot.Header));
        Assert.Equal(FaceItemManager.DefaultURL, slot.Link.text);
        World.Until(() => !slot.Status.Contains("Loading"));
        // The test waits until the late image is cached, which shows it did arrive, and then
        // checks that the stored link stayed the default.
        World.Until(() => System.IO.File.Exists(ImageStore.CachePath(late)));
        // The status describes the default image loaded by the reset, not the late one.
        Assert.Equal("<color=#8CE68C>Loaded: PNG, 5x5</color>", slot.Status);
        Assert.Equal(FaceItemManager.DefaultURL, FaceItemManager.GetURL(7, Mouth));
        World.Click(slot.Page, "Back");
    }

    [Fact]
    public void PreviewShowsTheOpenSlotAndClosesOnBackEditingOrSixteenHiddenFrames()
    {
        Slot slot = World.Open("Details", "DETAIL 9");
        // The preview item for "DETAIL 9" is the clone for index 8, one less than the label.
        Assert.Equal("URL_DETAIL_8(Clone)", PreviewItems.Cast<Transform>().Single().name);
        World.Click(slot.Page, "Back");
        Assert.False(PreviewItems.parent.gameObject.activeSelf);

        World.Click(World.Page("Details"), "DETAIL 10");
        Assert.Equal("URL_DETAIL_9(Clone)", PreviewItems.Cast<Transform>().Single().name);
        Transform page = World.Page("DETAIL 10");
        Engine.RunFrame();
        Transform top = page.Find("Group").GetChild(2), bottom = page.Find("Group").GetChild(5);
        // The preview is centred vertically between the page group's third and sixth children, to
        // three decimal places.
        Assert.Equal((top.position.y + bottom.position.y) / 2, PreviewItems.parent.position.y, 3);

        page.gameObject.SetActive(false);
        // While the page is hidden, the preview stays visible for 15 frames and closes on the
        // sixteenth.
        Engine.RunFrames(15);
        Assert.True(PreviewItems.parent.gameObject.activeSelf);
        Engine.RunFrame();
        Assert.False(PreviewItems.parent.gameObject.activeSelf);

        page.gameObject.SetActive(true);
        World.Click(page, "Back");
        World.Click(World.Page("Details"), "DETAIL 11");
        Transform editor = CharacterCreatorHandler.instance.transform.GetChild(1);
        // Activating the local-multiplayer editor closes the preview on the next frame, even with
        // a slot page open.
        editor.gameObject.SetActive(true);
        Engine.RunFrame();
        Assert.False(PreviewItems.parent.gameObject.activeSelf);
        editor.gameObject.SetActive(false);
    }
}
