/*
 * Checks the outfit pager that widens the character creator's row of eight portraits to sixteen:
 * its page label and arrows, which portraits are active, which one is selected and where the edit
 * hint sits. It also checks that a row of another width gets no pager, that faces 9 to 16 are
 * reloaded by OutfitSlots.EnsureFaces, and which face the editors get when opened without one. The
 * tests share CharacterCreatorHandler.instance and put back what they change.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using URLFaceItemsPlus;
using Xunit;

namespace Tests;

public class OutfitTests : GameTest
{
    private static CharacterCreatorHandler Handler => CharacterCreatorHandler.instance;
    /// <summary>
    /// Single throws unless the scene holds exactly one OutfitPager.
    /// </summary>
    private static Transform Row => Object.FindObjectsOfType<OutfitPager>().Single().transform;

    [Fact]
    public void RowOfEightGrowsToSixteenAndThePagerSwitchesPagesAndMovesTheHint()
    {
        Transform row = Row, holder = row.parent, hint = holder.parent.Find("EditHint");
        Assert.Equal(16, row.childCount);
        // Portraits 9 to 16 show the handler's faces 8 to 15.
        Assert.Equal(Handler.playerFaces.Skip(8), row.Cast<Transform>().Skip(8).Select(p => p.GetComponent<CharacterCreatorPortrait>().myFace));
        Button left = holder.Find("URLFIP_ArrowLeft").GetComponent<Button>(), right = holder.Find("URLFIP_ArrowRight").GetComponent<Button>();
        TextMeshProUGUI label = holder.Find("URLFIP_PageLabel").GetComponent<TextMeshProUGUI>();
        // On page 1 of 2 only the right arrow is shown.
        Assert.Equal(("1/2", false, true), (label.text, left.gameObject.activeSelf, right.gameObject.activeSelf));

        right.onClick.Invoke();
        Assert.Equal(("2/2", true, false), (label.text, left.gameObject.activeSelf, right.gameObject.activeSelf));
        // On page 2 only children 8 to 15 are active, and selection moves to the page's first
        // portrait.
        Assert.Equal(Enumerable.Range(0, 16).Select(i => i >= 8), row.Cast<Transform>().Select(p => p.gameObject.activeSelf));
        Assert.Same(row.GetChild(8).gameObject, EventSystem.current.currentSelectedGameObject);

        Vector3 home = hint.localPosition;
        // The hint's offset from the first portrait, kept to check that the hint follows a clicked
        // portrait.
        Vector3 offset = hint.position - row.GetChild(0).position;
        // The game's row layout puts portrait 12 fourth on page 2, away from portrait 1 and the hint's home.
        row.GetChild(11).localPosition = row.GetChild(8).localPosition + new Vector3(3 * 110f, 0f, 0f);
        // After a frame, the hint must sit at the clicked portrait's position plus that same
        // offset.
        row.GetChild(11).GetComponent<CharacterCreatorPortrait>().ClickButton();
        Engine.RunFrame();
        Assert.Equal(row.GetChild(11).position + offset, hint.position);

        left.onClick.Invoke();
        Engine.RunFrame();
        // Back on page 1 the hint returns to the local position it started at, not to an offset
        // from the clicked portrait.
        Assert.Equal(("1/2", home), (label.text, hint.localPosition));
        Assert.Same(row.GetChild(0).gameObject, EventSystem.current.currentSelectedGameObject);
        row.GetChild(0).GetComponent<CharacterCreatorPortrait>().ClickButton();
    }

    [Fact]
    public void RowThatIsNotEightWideIsLeftAlone()
    {
        // A row of five portraits has a width the pager must ignore.
        var row = new GameObject("Row", typeof(RectTransform));
        row.transform.SetParent(new GameObject("Holder", typeof(RectTransform)).transform);
        for (int i = 0; i < 5; i++)
        {
            new GameObject("Portrait", typeof(RectTransform), typeof(CharacterCreatorPortrait)).transform.SetParent(row.transform);
        }
        Engine.RunFrame();
        Assert.Equal(5, row.transform.childCount);
        Assert.Null(row.GetComponent<OutfitPager>());
        Object.DestroyImmediate(row.transform.parent.gameObject);
    }

    [Fact]
    public void OutfitsNineToSixteenLoadTheirSavedFacesAfterARestart()
    {
        // Face 12 is kept to be put back at the end, because the edit below replaces it.
        PlayerFace before = Handler.playerFaces[12];
        Handler.EditCharacterPortrait(12, new PlayerFace { eyeID = 2, mouthID = 3 });
        // Finish on the portrait editor (child 0) saves the edited face.
        Handler.transform.GetChild(0).GetComponent<CharacterCreator>().Finish();

        CharacterCreatorHandler handler = Handler;
        var restarted = new GameObject("Restarted").AddComponent<CharacterCreatorHandler>();
        // Keeps Handler on the original handler, whatever adding the new component did to
        // instance.
        CharacterCreatorHandler.instance = handler;
        // The new handler's own eight faces, used to check that they stay as the first eight.
        PlayerFace[] game = restarted.playerFaces;
        OutfitSlots.EnsureFaces(restarted);
        Assert.Equal(game, restarted.playerFaces.Take(8));
        // Face 12 comes back with eye 2 and mouth 3 as saved, and -1 for the detail that was never
        // set; slot 13, never saved, gets -1 as well.
        Assert.Equal((2, 3, -1), (restarted.playerFaces[12].eyeID, restarted.playerFaces[12].mouthID, restarted.playerFaces[12].detailID));
        Assert.Equal(-1, restarted.playerFaces[13].eyeID);
        PlayerFace[] sixteen = restarted.playerFaces;
        // A second call on a handler that already has sixteen faces, and a call with null, must
        // both leave the same array instance in place.
        OutfitSlots.EnsureFaces(restarted);
        OutfitSlots.EnsureFaces(null);
        Assert.Same(sixteen, restarted.playerFaces);
        Object.DestroyImmediate(restarted.gameObject);
        handler.playerFaces[12] = before;
    }

    [Fact]
    public void EditorOpenedWithoutAFaceGetsTheOutfitsSavedOneOrABlankOne()
    {
        CharacterCreator portraitEditor = Handler.transform.GetChild(0).GetComponent<CharacterCreator>();
        CharacterCreator localEditor = Handler.transform.GetChild(1).GetComponent<CharacterCreator>();
        // A null face for outfit 11 makes both editors use the handler's stored face object
        // itself, not a copy.
        Handler.EditCharacterPortrait(11, null);
        Handler.EditCharacterLocalMultiplayer(1, 11, null, null);
        Assert.Same(Handler.playerFaces[11], portraitEditor.currentPlayerFace);
        Assert.Same(Handler.playerFaces[11], localEditor.currentPlayerFace);

        // Index 40 is past the sixteen outfits and -1 names none, so both editors get a new blank
        // face with eyeID -1 that isn't in the array.
        Handler.EditCharacterPortrait(40, null);
        Handler.EditCharacterLocalMultiplayer(1, -1, null, null);
        Assert.DoesNotContain(portraitEditor.currentPlayerFace, Handler.playerFaces);
        Assert.Equal((-1, -1), (portraitEditor.currentPlayerFace.eyeID, localEditor.currentPlayerFace.eyeID));
        portraitEditor.Close();
        localEditor.Close();
    }
}
