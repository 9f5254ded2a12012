namespace URLFaceItemsPlus {
    // Gives the character creator 16 outfits where the game has 8.
    internal static class OutfitSlots {
        internal const int Count = 16;

        /// <summary>
        /// The game's outfits stay as they are; outfits 9 to 16 get the face the game saved for that
        /// slot, or a blank one. A null handler, or one already holding 16, is left alone.
        /// </summary>
        internal static void EnsureFaces(CharacterCreatorHandler handler) {
            if (handler == null || handler.playerFaces?.Length >= Count) {
                return;
            }
            var faces = new PlayerFace[Count];
            handler.playerFaces?.CopyTo(faces, 0);
            for (int i = handler.playerFaces?.Length ?? 0; i < Count; i++) {
                faces[i] = handler.LoadFace(i) ?? new PlayerFace();
            }
            handler.playerFaces = faces;
        }
    }
}
