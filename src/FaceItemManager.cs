/*
 * Keeps a fixed table of hidden FaceItem prefabs, ItemsPerType for each of the three types, built
 * once by Init and registered with the character creator. Each slot's settings live in PlayerPrefs
 * under prefixed keys, and every getter falls back to a default when its key is absent. GetLook
 * packs the six look values in the index order FaceItem.ApplyProperties reads, and ResetSlot
 * deletes a slot's keys so the defaults return. Init must run before AddItemsToCharacterCreator,
 * which indexes the table directly.
 */
using System.Collections.Generic;
using PlayerCustomizationUtils;
using PlayerCustomizationUtils.Extensions;
using UnityEngine;

namespace URLFaceItemsPlus
{
    /// <summary>
    /// Builds one prefab per (type, slot) up front and keeps each slot's
    /// settings in PlayerPrefs.
    /// </summary>
    public static class FaceItemManager
    {
        /// <summary>
        /// Slots run 0 to 11. The slot number is written into each prefab's name, and FaceItem
        /// parses it back.
        /// </summary>
        public const int ItemsPerType = 12;

        /// <summary>
        /// Used by GetURL when a slot has no saved URL.
        /// </summary>
        public const string DefaultURL = "https://upload.wikimedia.org/wikipedia/commons/5/50/Smile_Image.png";

        public static readonly CharacterItemType[] Types =
            { CharacterItemType.Eyes, CharacterItemType.Mouth, CharacterItemType.Detail };

        /// <summary>
        /// One array per type, indexed by slot; filled only by Init.
        /// </summary>
        private static readonly Dictionary<CharacterItemType, FaceItem[]> prefabs =
            new Dictionary<CharacterItemType, FaceItem[]>();

        /// <summary>
        /// Makes repeated Init calls no-ops, so prefabs are built once.
        /// </summary>
        private static bool inited = false;

        public static void Init()
        {
            if (inited)
            {
                return;
            }
            inited = true;

            foreach (CharacterItemType t in Types)
            {
                prefabs[t] = new FaceItem[ItemsPerType];
                for (int i = 0; i < ItemsPerType; i++)
                {
                    // Eyes slot 0 is named "URL_EYES_0", which FaceItem's name pattern parses
                    // back. Having no parent makes FaceItem.Start treat it as a prefab and hide
                    // it.
                    GameObject prefab = new GameObject(ItemGameObjectName(i, t));
                    // Survives scene loads so the registered prefabs stay valid.
                    Object.DontDestroyOnLoad(prefab);
                    prefab.AddComponent<SpriteRenderer>();
                    prefabs[t][i] = prefab.AddComponent<FaceItem>();
                }
            }
        }

        /// <summary>
        /// Registers every slot's prefab with the character creator.
        /// </summary>
        public static void AddItemsToCharacterCreator()
        {
            // Registers by slot, then type: Eyes 0, Mouth 0, Detail 0, Eyes 1, and so on.
            for (int id = 0; id < ItemsPerType; id++)
            {
                foreach (CharacterItemType t in Types)
                {
                    PlayerCustomizationUtils.CustomCharacterItemManager.AddCustomCharacterItem(
                        prefabs[t][id].gameObject, t, 1f, 0f, 1f);
                }
            }
        }

        public static FaceItem GetPrefab(int id, CharacterItemType type)
        {
            // Returns null for an out-of-range slot, or for any type before Init.
            if (id < 0 || id >= ItemsPerType || !prefabs.TryGetValue(type, out FaceItem[] slots))
            {
                return null;
            }

            return slots[id];
        }

        public static string ItemGameObjectName(int id, CharacterItemType type)
        {
            // (3, Mouth) gives "URL_MOUTH_3".
            return $"URL_{type}_{id}".ToUpper();
        }

        public static string TypeLabel(CharacterItemType type)
        {
            // Any type other than Mouth or Eyes falls through to "Details".
            switch (type)
            {
                case CharacterItemType.Mouth:
                    return "Mouths";
                case CharacterItemType.Eyes:
                    return "Eyes";
            }
            return "Details";
        }

        private static string Key(string key)
        {
            // Shared prefix for every stored key, including the remote-items toggle.
            return "URLCharacterItems_URLItem_" + key;
        }

        private static string Key(int id, CharacterItemType type, string field)
        {
            // (2, Eyes, "Scale") gives the prefix plus "Eyes2Scale".
            return Key($"{type}{id}{field}");
        }

        public static bool RemoteItemsEnabled
        {
            // Defaults to on (1) when never set; any stored value other than 1 reads as off.
            get => PlayerPrefs.GetInt(Key("RemoteURLObjectsEnabled"), 1) == 1;
            set => PlayerPrefs.SetInt(Key("RemoteURLObjectsEnabled"), value ? 1 : 0);
        }

        public static string GetURL(int id, CharacterItemType type)
        {
            return PlayerPrefs.GetString(Key(id, type, "URL"), DefaultURL);
        }

        public static void SetURL(int id, CharacterItemType type, string url)
        {
            PlayerPrefs.SetString(Key(id, type, "URL"), url);
        }

        public static float GetScale(int id, CharacterItemType type)
        {
            return PlayerPrefs.GetFloat(Key(id, type, "Scale"), 1f);
        }

        public static void SetScale(int id, CharacterItemType type, float v)
        {
            PlayerPrefs.SetFloat(Key(id, type, "Scale"), v);
        }

        public static float GetBrightness(int id, CharacterItemType type)
        {
            return PlayerPrefs.GetFloat(Key(id, type, "Brightness"), 1f);
        }

        public static void SetBrightness(int id, CharacterItemType type, float v)
        {
            PlayerPrefs.SetFloat(Key(id, type, "Brightness"), v);
        }

        public static float GetHealthBarOffset(int id, CharacterItemType type)
        {
            return PlayerPrefs.GetFloat(Key(id, type, "HealthBarOffset"), 0f);
        }

        public static void SetHealthBarOffset(int id, CharacterItemType type, float v)
        {
            PlayerPrefs.SetFloat(Key(id, type, "HealthBarOffset"), v);
        }

        public static float GetOpacity(int id, CharacterItemType type)
        {
            return PlayerPrefs.GetFloat(Key(id, type, "Opacity"), 1f);
        }

        public static void SetOpacity(int id, CharacterItemType type, float v)
        {
            PlayerPrefs.SetFloat(Key(id, type, "Opacity"), v);
        }

        public static float GetRotation(int id, CharacterItemType type)
        {
            return PlayerPrefs.GetFloat(Key(id, type, "Rotation"), 0f);
        }

        public static void SetRotation(int id, CharacterItemType type, float v)
        {
            PlayerPrefs.SetFloat(Key(id, type, "Rotation"), v);
        }

        public static float GetGifSpeed(int id, CharacterItemType type)
        {
            return PlayerPrefs.GetFloat(Key(id, type, "GifSpeed"), 1f);
        }

        public static void SetGifSpeed(int id, CharacterItemType type, float v)
        {
            PlayerPrefs.SetFloat(Key(id, type, "GifSpeed"), v);
        }

        public static float[] GetLook(int id, CharacterItemType type)
        {
            // Order must match the indices in FaceItem.ApplyProperties: scale, offset, brightness,
            // opacity, rotation, speed.
            return new[]
            {
                GetScale(id, type), GetHealthBarOffset(id, type), GetBrightness(id, type),
                GetOpacity(id, type), GetRotation(id, type), GetGifSpeed(id, type)
            };
        }

        public static string DefaultName(int id, CharacterItemType type)
        {
            // One-based for display: (0, Detail) gives "DETAIL 1".
            return $"{type} {id + 1}".ToUpper();
        }

        public static string GetName(int id, CharacterItemType type)
        {
            string name = PlayerPrefs.GetString(Key(id, type, "Name"), "");
            // A blank name, or one over 32 characters, falls back to the default, so a
            // 40-character name shows as "EYES 1".
            if (!string.IsNullOrWhiteSpace(name) && name.Length <= 32)
            {
                return name;
            }
            return DefaultName(id, type);
        }

        public static void SetName(int id, CharacterItemType type, string name)
        {
            // Stored as given; length and blank checks happen only when reading.
            PlayerPrefs.SetString(Key(id, type, "Name"), name);
        }

        public static void ResetSlot(int id, CharacterItemType type)
        {
            // Covers all eight per-slot fields the setters write. The remote-items toggle is not
            // per slot and is left alone.
            foreach (string field in new[] { "URL", "Scale", "Brightness", "HealthBarOffset", "Name", "Opacity", "Rotation", "GifSpeed" })
            {
                PlayerPrefs.DeleteKey(Key(id, type, field));
            }
        }
    }
}
