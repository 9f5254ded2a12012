using HarmonyLib;

namespace URLFaceItemsPlus
{
    /// <summary>
    /// Starts the outfit rows where the game sets up a portrait: the row grows to 16 and gets its
    /// pager. Both guard against repeats, so every portrait of a row may call them.
    /// </summary>
    [HarmonyPatch(typeof(CharacterCreatorPortrait), "Start")]
    internal static class Patch_CharacterCreatorPortrait_Start
    {
        private static void Postfix(CharacterCreatorPortrait __instance)
        {
            if (OutfitRow.Expand(__instance.transform.parent))
            {
                OutfitPager.Attach(__instance.transform.parent);
            }
        }
    }
}
