/*
 * Grows a character-creator row from eight portrait buttons to OutfitSlots.Count by cloning its
 * first child, giving each clone the matching face preset when the handler has one. The outcome is
 * stored on an OutfitRow component, so later calls return it without recounting.
 */
using UnityEngine;

namespace URLFaceItemsPlus {
    // Grows a row of 8 portraits to 16 by cloning its first button for the extra outfits.
    internal class OutfitRow : MonoBehaviour {
        [SerializeField]
        private bool expanded;

        internal static bool Expand(Transform row) {
            if (row == null) {
                return false;
            }
            OutfitSlots.EnsureFaces(CharacterCreatorHandler.instance);

            var outfitRow = row.GetComponent<OutfitRow>();
            if (outfitRow != null) {
                return outfitRow.expanded;
            }
            outfitRow = row.gameObject.AddComponent<OutfitRow>();

            int portraits = 0;
            for (int i = 0; i < row.childCount; i++) {
                if (row.GetChild(i).GetComponent<CharacterCreatorPortrait>() != null) {
                    portraits++;
                }
            }

            // Already expanded earlier.
            if (portraits == OutfitSlots.Count && row.childCount == OutfitSlots.Count) {
                return outfitRow.expanded = true;
            }
            // Any other shape, e.g. seven portraits or an extra non-portrait child, is left alone
            // and reported as false.
            if (portraits != 8 || row.childCount != 8) {
                return outfitRow.expanded = false;
            }

            var template = row.GetChild(0).gameObject;
            for (int i = 8; i < OutfitSlots.Count; i++) {
                // Clones keep the template's name; when the handler has no face at index i, the
                // clone keeps the template's face.
                var clone = Instantiate(template, row, false);
                clone.name = template.name;
                var portrait = clone.GetComponent<CharacterCreatorPortrait>();
                var handler = CharacterCreatorHandler.instance;
                if (portrait != null && handler != null && handler.playerFaces != null && i < handler.playerFaces.Length) {
                    portrait.myFace = handler.GetFacePreset(i);
                }
            }
            return outfitRow.expanded = true;
        }
    }
}
