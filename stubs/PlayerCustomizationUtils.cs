// Stand-in for PlayerCustomizationUtils: adds a custom face item to the game's character creator and
// sets the look fields of a CharacterItem.
using UnityEngine;

namespace PlayerCustomizationUtils
{
    public static class CustomCharacterItemManager
    {
        public static void AddCustomCharacterItem(GameObject item, CharacterItemType type, float scale, float moveHealthBarUp, float sizeMultiplier)
        {
            CharacterItem characterItem = item.GetComponent<CharacterItem>() ?? item.AddComponent<CharacterItem>();
            characterItem.itemType = type;
            characterItem.scale = scale * sizeMultiplier;
            characterItem.moveHealthBarUp = moveHealthBarUp;
            CharacterCreatorItemLoader.Items(type).Add(characterItem);
        }
    }
}

namespace PlayerCustomizationUtils.Extensions
{
    public static class CharacterItemExtension
    {
        public static void SetScale(this CharacterItem item, float scale) => item.scale = scale;

        public static void SetMoveHealthBarUp(this CharacterItem item, float moveHealthBarUp) => item.moveHealthBarUp = moveHealthBarUp;
    }
}
