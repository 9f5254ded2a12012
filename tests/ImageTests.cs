/*
 * Drives the face-item image slots end to end: text typed or pasted into a slot's link field, the
 * status line each outcome leaves, and the link FaceItemManager keeps for the slot. It also checks
 * ImageLoader's link and byte helpers directly, along with the download cache and a spawned item's
 * look and GIF timing. A slot opened by its menu name is read back by an index one lower than the
 * name's number, so EYES 2 is index 1. Each test works on its own slot or item index.
 */
using System;
using System.IO;
using System.Linq;
using UnboundLib;
using UnityEngine;
using URLFaceItemsPlus;
using Xunit;

namespace Tests;

public class ImageTests : GameTest
{
    private const CharacterItemType Eyes = CharacterItemType.Eyes;

    [Fact]
    public void TypedLinkLoadsAfterTheTypingDelayAndOnlyThenIsStored()
    {
        Slot slot = World.Open("Eyes", "EYES 2");
        string link = World.Serve("typed.png", World.Png(64, 32));
        // The padding checks trimming, since the link stored at the end equals the bare link.
        slot.Link.text = "  " + link + "  ";
        // Twenty-five frames are still inside the typing delay, so nothing is stored yet; six more
        // (31 in all) are enough for the load to start.
        Engine.RunFrames(25);
        Assert.Equal(FaceItemManager.DefaultURL, FaceItemManager.GetURL(1, Eyes));
        Engine.RunFrames(6);
        World.Until(() => !slot.Status.Contains("Loading"));
        Assert.Equal("<color=#8CE68C>Loaded: PNG, 64x32</color>", slot.Status);
        Assert.Equal(link, FaceItemManager.GetURL(1, Eyes));

        // A link that fails keeps the slot on the one that loaded.
        foreach ((string text, string status) in new[]
        {
            (World.Server + "missing.png", "Download failed: HTTP/1.1 404 Not Found"),
            (World.Serve("page.html", "<html></html>"u8.ToArray()), "That isn't an image (PNG, JPG or GIF)."),
            (World.Serve("cut.gif", World.Gif(2, 2)), "Couldn't read that GIF: it has no frames"),
            (World.Serve("photo.webp", "RIFF\0\0\0\0WEBPVP8 "u8.ToArray()), "WEBP images can't be shown in ROUNDS. Use a PNG, JPG or GIF."),
            ("   ", "Paste an image link or upload a file."),
            ("not a link", "That doesn't look like a link."),
        })
        {
            // Covers an HTTP error, a page that isn't an image, a GIF with no frames, a WEBP file,
            // blank text and plain words. The status only has to contain each message, so markup
            // around it is allowed.
            slot.Type(text);
            Assert.Contains(status, slot.Status);
            Assert.Equal(link, FaceItemManager.GetURL(1, Eyes));
        }
    }

    [Fact]
    public void NormalizeCompletesLinksAndRefusesText()
    {
        Assert.Equal("https://example.com/a.png", ImageLoader.Normalize("  example.com/a.png "));
        Assert.Equal("http://127.0.0.1:8080/a.gif", ImageLoader.Normalize("http://127.0.0.1:8080/a.gif"));
        string upload = "local:" + new string('a', 64);
        Assert.Equal(upload, ImageLoader.Normalize(upload));
        Assert.Null(ImageLoader.Normalize("hello"));
        Assert.Null(ImageLoader.Normalize("ftp://example.com/a.png"));
        // DecodeDataUri gives null both for a data link whose type isn't an image and for one
        // whose base64 can't be decoded.
        Assert.Null(ImageLoader.DecodeDataUri("data:text/plain;base64,aGk="));
        Assert.Null(ImageLoader.DecodeDataUri("data:image/png;base64,***"));
    }

    [Fact]
    public void SniffTellsFormatsByTheirBytes()
    {
        // Each sample is told apart by its leading bytes alone; a single byte that matches no
        // signature gives UNKNOWN.
        Assert.Equal("PNG", ImageLoader.Sniff(World.Png(1, 1)));
        Assert.Equal("GIF", ImageLoader.Sniff(World.Gif(1, 1, 10)));
        Assert.Equal("JPEG", ImageLoader.Sniff(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }));
        Assert.Equal("AVIF", ImageLoader.Sniff("\0\0\0\u001cftypavif"u8.ToArray()));
        Assert.Equal("WEBP", ImageLoader.Sniff("RIFF\0\0\0\0WEBP"u8.ToArray()));
        Assert.Equal("UNKNOWN", ImageLoader.Sniff(new byte[] { 0x89 }));
    }

    [Fact]
    public void PastedDataLinkIsSavedAsAnUploadAndLoads()
    {
        Slot slot = World.Open("Mouths", "MOUTH 2");
        byte[] png = World.Png(8, 8);
        // Pasting a data link stores the bytes as an upload instead of a link. The field then
        // shows the upload label, and the stored source leads through HashFromSource back to the
        // very same bytes.
        slot.Type("data:image/png;base64," + Convert.ToBase64String(png));
        Assert.Equal("(uploaded from PC)", slot.Link.text);
        Assert.Equal("<color=#8CE68C>Loaded: PNG, 8x8</color>", slot.Status);
        string source = FaceItemManager.GetURL(1, CharacterItemType.Mouth);
        Assert.Equal(png, ImageStore.ReadUpload(ImageStore.HashFromSource(source)));

        // 3145729 bytes is 3 × 1024 × 1024 + 1, one byte over the 3 MB cap, so the paste is
        // refused and the earlier upload stays stored.
        slot.Type("data:image/png;base64," + Convert.ToBase64String(new byte[3145729]));
        Assert.Contains("That image is too large (max 3 MB).", slot.Status);
        Assert.Equal(source, FaceItemManager.GetURL(1, CharacterItemType.Mouth));
    }

    [Fact]
    public void PasteLinkWithNoClipboardAsksForALinkAndUploadIsOnlyOnWindows()
    {
        Slot slot = World.Open("Eyes", "EYES 3");
        // With nothing to paste, the slot falls back to asking for a link.
        slot.Click("Paste link");
        // The load that opening the slot started ends later and leaves this status alone.
        Engine.RunFrames(2);
        Assert.Contains("Paste an image link or upload a file.", slot.Status);
        // No Upload from PC button is built in this run; the test's name ties that button to
        // Windows.
        Assert.Null(slot.Page.Find("Group/Row/Upload from PC"));
    }

    [Fact]
    public void ReloadDownloadsAgainWhileOpeningUsesTheCache()
    {
        string link = World.Serve("reload.png", World.Png(2, 2));
        Slot slot = World.Open("Eyes", "EYES 4");
        slot.Type(link);
        // One download so far.
        Assert.Equal(1, World.HitsOn("reload.png"));

        World.Click(slot.Page, "Back");
        World.Click(World.Page("Eyes"), "EYES 4");
        World.Until(() => slot.Status.Contains("Loaded"));
        // Reopening the slot loads from the cache, so the server is not asked again.
        Assert.Equal(1, World.HitsOn("reload.png"));

        // The same name now serves a two-frame GIF, so the status after Reload proves that the new
        // bytes were fetched rather than the cached PNG.
        World.Serve("reload.png", World.Gif(3, 3, 10, 10));
        slot.Click("Reload");
        World.Until(() => !slot.Status.Contains("Loading"));
        Assert.Equal(2, World.HitsOn("reload.png"));
        Assert.Contains("Loaded: animated GIF, 2 frames, 3x3", slot.Status);
    }

    [Fact]
    public void ClearCacheRemovesDownloadsAndCountsThemButKeepsUploads()
    {
        string upload = ImageStore.SaveUpload(World.Png(3, 1));
        Slot slot = World.Open("Details", "DETAIL 2");
        slot.Type(World.Serve("cached.png", World.Png(1, 3)));
        // CachePath is called with an arbitrary name only to find the cache folder. Its file count
        // includes the download just made and is the number the clear must report.
        int cached = Directory.GetFiles(Path.GetDirectoryName(ImageStore.CachePath("x"))).Length;

        World.Click(slot.Page, "Back");
        World.Click(World.Page("Details"), "Back");
        World.Click(World.Settings, "Clear downloaded image cache");
        Assert.Equal($"<color=#BBBBBB>Removed {cached} cached download(s). They'll re-download when needed.</color>",
            World.Settings.Find("Group").Cast<Transform>().Last().GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(ImageStore.CachePath("x"))));
        // The upload saved at the start can still be read after the clear.
        Assert.NotNull(ImageStore.ReadUpload(ImageStore.HashFromSource(upload)));
        World.CacheDefaultLink();
    }

    [Fact]
    public void LocalPlayersItemShowsTheStoredLookAndStepsThroughGifFrames()
    {
        // Settings are stored for item index 5 before the player exists, so the spawned item has
        // to pick them up from storage.
        FaceItemManager.SetURL(5, Eyes, World.Serve("blink.gif", World.Gif(2, 2, 10, 30)));
        FaceItemManager.SetScale(5, Eyes, 1.5f);
        FaceItemManager.SetHealthBarOffset(5, Eyes, 0.25f);
        FaceItemManager.SetOpacity(5, Eyes, 0.5f);
        FaceItemManager.SetRotation(5, Eyes, 90);
        FaceItemManager.SetGifSpeed(5, Eyes, 2);
        Player player = GameScene.AddPlayer(0, 1);
        CharacterCreatorItemLoader.Spawn(new PlayerFace { eyeID = 5 }, player.transform.Find("Art/Face"));
        var item = player.GetComponentInChildren<FaceItem>();
        var renderer = item.GetComponent<SpriteRenderer>();

        // The sprite appears only once the GIF has downloaded, which may take several frames.
        World.Until(() => renderer.sprite != null);
        Assert.Equal((5, Eyes), (item.ItemID, item.ItemType));
        Assert.Equal((1.5f, 0.25f), (item.GetComponent<CharacterItem>().scale, item.GetComponent<CharacterItem>().moveHealthBarUp));
        Assert.Equal((0.5f, 90f), (renderer.color.a, item.transform.localEulerAngles.z));

        // 0.1 s and 0.3 s frames at twice the speed: 0.05 s, then 0.15 s.
        Sprite first = renderer.sprite;
        // The first frame stays up through two engine frames and gives way on the third. The
        // second frame then lasts through six more, and the first returns within two after that.
        Engine.RunFrames(2);
        Assert.Same(first, renderer.sprite);
        Engine.RunFrames(1);
        Sprite second = renderer.sprite;
        Assert.NotSame(first, second);
        Engine.RunFrames(6);
        Assert.Same(second, renderer.sprite);
        Engine.RunFrames(2);
        Assert.Same(first, renderer.sprite);
        // Takes the player out of the manager's list before destroying it, so no spawned player is
        // left behind.
        PlayerManager.instance.players.Remove(player);
        UnityEngine.Object.DestroyImmediate(player.gameObject);
    }
}
