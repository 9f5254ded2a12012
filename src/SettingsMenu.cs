/*
 * Builds the mod's settings pages: a top page with one submenu per item type, each holding one
 * page per slot with link, upload, slider, name and reset controls. Typed links wait behind a
 * short debounce coroutine, and every way of choosing an image ends in Apply, which checks,
 * normalizes or stores the source and loads it, saving the URL only when the load succeeds. A
 * per-slot token makes answers from older loads ignored. Opening a slot shows a live preview
 * cloned from the character creator, and the slider callbacks update both the saved settings and
 * that preview. The slots and nameLabels dictionaries, keyed by type name plus slot number, tie
 * widgets back to their slot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnboundLib.Networking;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.UI;

namespace URLFaceItemsPlus
{
    internal static class SettingsMenu
    {
        /// <summary>
        /// Rich-text colors used for status lines: success, error and neutral messages.
        /// </summary>
        private const string Good = "#8CE68C";
        private const string Bad = "#FF7A7A";
        private const string Info = "#BBBBBB";

        /// <summary>
        /// The one FaceItem shown in the preview, shared by all slots; it is null while no preview
        /// is open, so the slider callbacks skip it.
        /// </summary>
        private static FaceItem preview;
        /// <summary>
        /// A single debounce coroutine shared by every slot, so typing in any link field cancels
        /// whatever apply is still waiting, even one from another slot.
        /// </summary>
        private static Coroutine pendingApply;

        public static void Build(GameObject menu)
        {
            MenuHandler.CreateText(Plugin.ModName.ToUpper(), menu, out TextMeshProUGUI _, 60);
            MenuHandler.CreateText("Put any image or GIF on your character", menu, out _, 30, false, new Color(0.75f, 0.75f, 0.75f));
            MenuHandler.CreateText(" ", menu, out _, 20);

            foreach (CharacterItemType type in FaceItemManager.Types)
            {
                // Each type page gets an empty open action and is filled by BuildTypeMenu right
                // away.
                BuildTypeMenu(MenuHandler.CreateMenu(FaceItemManager.TypeLabel(type), delegate { }, menu, 60, true, true, menu.transform.parent.gameObject), type);
            }

            MenuHandler.CreateText(" ", menu, out _, 20);

            MenuHandler.CreateToggle(FaceItemManager.RemoteItemsEnabled, "Show other players' custom items", menu,
                v => FaceItemManager.RemoteItemsEnabled = v, 40, true, null, null, null, TextAlignmentOptions.Center);

            // The button's closure reads cacheInfo at click time, and by then the CreateText below
            // has assigned it, so the button can appear above its message line.
            TextMeshProUGUI cacheInfo = null;
            MenuHandler.CreateButton("Clear downloaded image cache", menu, delegate
            {
                int n = ImageStore.ClearCache();
                if (cacheInfo != null)
                {
                    cacheInfo.text = $"<color={Info}>Removed {n} cached download(s). They'll re-download when needed.</color>";
                }
            }, 35);
            MenuHandler.CreateText("", menu, out cacheInfo, 25, false);
        }

        /// <summary>
        /// Fills a type page with one entry per slot up to MAX_ITEMS, each opening the preview and
        /// leading to its own slot page.
        /// </summary>
        private static void BuildTypeMenu(GameObject menu, CharacterItemType type)
        {
            MenuHandler.CreateText($"{FaceItemManager.TypeLabel(type).ToUpper()} SLOTS", menu, out _, 50);
            MenuHandler.CreateText($"After setting a slot, add it in the character customizer like any other {FaceItemManager.TypeLabel(type).ToLower()}.", menu, out _, 25, false, new Color(0.75f, 0.75f, 0.75f));

            for (int i = 0; i < CharacterCreatorHandler.MAX_ITEMS; i++)
            {
                // A copy is needed because the for variable is shared, so without it every
                // OpenSlot lambda would see the final value, MAX_ITEMS.
                int id = i;
                string itemName = FaceItemManager.GetName(id, type);

                GameObject slotMenu = MenuHandler.CreateMenu(itemName, () => OpenSlot(id, type), menu, 45);

                // The list entry sits under the scroll content when the menu scrolls, or directly
                // under Group otherwise. The last entry of that name is the one just made, as other
                // slots may share the name. If none is found, the label is not tracked and just won't
                // follow renames.
                Transform host = menu.transform.Find("Group/Grid/Scroll View/Viewport/Content") ?? menu.transform.Find("Group");
                // Cast walks only direct children of the host, and LastOrDefault picks the newest
                // match.
                TextMeshProUGUI nameLabel = host?.Cast<Transform>().LastOrDefault(t => t.name == itemName)?.GetComponentInChildren<TextMeshProUGUI>();
                if (nameLabel != null)
                {
                    Labels(id, type).Add(nameLabel);
                }

                BuildSlotMenu(slotMenu, type, id);
            }
        }

        /// <summary>
        /// Every text showing a slot's name, that is its list entry and its page header, so a
        /// rename can update all of them.
        /// </summary>
        private static readonly Dictionary<string, List<TextMeshProUGUI>> nameLabels = new();

        private static List<TextMeshProUGUI> Labels(int id, CharacterItemType type)
        {
            // For example type Hat and slot 0 give the key "Hat0"; the list is created on first
            // use.
            string key = $"{type}{id}";
            if (!nameLabels.TryGetValue(key, out var list))
            {
                nameLabels[key] = list = new List<TextMeshProUGUI>();
            }
            return list;
        }

        private static void BuildSlotMenu(GameObject menu, CharacterItemType type, int id)
        {
            // Declared before the sliders exist so the Reset button's closure can set them later.
            Slider scaleSlider = null, brightnessSlider = null, opacitySlider = null, rotationSlider = null, gifSpeedSlider = null;

            SlotUI slot = new()
            {
                id = id,
                type = type,
            };
            // OpenSlot looks the slot up by this same key to find its preview anchors.
            slots[$"{type}{id}"] = slot;

            Labels(id, type).Add(MenuHandler.CreateText(FaceItemManager.GetName(id, type), menu, out TextMeshProUGUI _, 42).GetComponentInChildren<TextMeshProUGUI>());

            GameObject previewTop = null, previewBottom = null;
            // Four blank lines reserve room for the preview; the first and last become the top and
            // bottom anchors handed to PreviewFollower.
            for (int i = 0; i < 4; i++)
            {
                GameObject line = MenuHandler.CreateText(" ", menu, out _, 44).gameObject;
                if (i == 0) previewTop = line;
                previewBottom = line;
            }
            slot.previewTop = previewTop.GetComponent<RectTransform>();
            slot.previewBottom = previewBottom.GetComponent<RectTransform>();

            MenuHandler.CreateText("", menu, out slot.status, 22, false);

            // The field shows Display of the stored URL, so an upload shows its placeholder. Edits
            // made by SetLinkText are skipped through suppress; typed edits restart the shared
            // debounce.
            slot.linkField = MenuHandler.CreateInputField(Display(FaceItemManager.GetURL(id, type)), 24, menu, delegate (string v)
            {
                if (slot.suppress) return;
                if (pendingApply != null)
                {
                    Plugin.instance.StopCoroutine(pendingApply);
                }
                pendingApply = Plugin.instance.StartCoroutine(ApplyAfterTyping(slot, v));
            }).GetComponentInChildren<TMP_InputField>();

            List<GameObject> buttons = new()
            {
                MenuHandler.CreateButton("Paste link", menu, delegate { slot.SetLinkText(FileDialog.ReadClipboard(), true); }, 26),
            };
            if (FileDialog.Supported)
            {
                buttons.Add(MenuHandler.CreateButton("Upload from PC", menu, delegate { Upload(slot); }, 26));
            }
            // Reload re-applies the stored URL with forceRefresh set.
            buttons.Add(MenuHandler.CreateButton("Reload", menu, delegate { Apply(slot, FaceItemManager.GetURL(id, type), true); }, 26));
            Row(buttons.ToArray());

            MenuHandler.CreateSlider("Size", menu, 24, 0, 10, FaceItemManager.GetScale(id, type), delegate (float v)
            {
                FaceItemManager.SetScale(id, type, v);
                if (preview != null)
                {
                    // The same uniform scale OpenSlot sets when it builds the preview.
                    preview.transform.localScale = Vector3.one * v;
                }
            }, out scaleSlider);
            MenuHandler.CreateSlider("Brightness", menu, 24, 0, 1, FaceItemManager.GetBrightness(id, type), delegate (float v)
            {
                FaceItemManager.SetBrightness(id, type, v);
                if (preview != null) preview.SetBrightness(v);
            }, out brightnessSlider);
            MenuHandler.CreateSlider("Opacity", menu, 24, 0, 1, FaceItemManager.GetOpacity(id, type), delegate (float v)
            {
                FaceItemManager.SetOpacity(id, type, v);
                if (preview != null) preview.SetOpacity(v);
            }, out opacitySlider);
            MenuHandler.CreateSlider("Rotation", menu, 24, -180, 180, FaceItemManager.GetRotation(id, type), delegate (float v)
            {
                FaceItemManager.SetRotation(id, type, v);
                if (preview != null) preview.SetRotation(v);
            }, out rotationSlider);
            MenuHandler.CreateSlider("GIF speed", menu, 24, 0.25f, 30, FaceItemManager.GetGifSpeed(id, type), delegate (float v)
            {
                FaceItemManager.SetGifSpeed(id, type, v);
                if (preview != null) preview.SetGifSpeed(v);
            }, out gifSpeedSlider);

            Slider healthSlider = null;
            // Only hats get a health bar offset, so healthSlider stays null for other types and
            // Reset checks it.
            if (type == CharacterItemType.Hat)
            {
                MenuHandler.CreateSlider("Raise health bar", menu, 24, 0, 2, FaceItemManager.GetHealthBarOffset(id, type), delegate (float v)
                {
                    FaceItemManager.SetHealthBarOffset(id, type, v);
                }, out healthSlider);
            }

            TMP_InputField nameField = MenuHandler.CreateInputField(FaceItemManager.GetName(id, type), 24, menu, delegate (string v)
            {
                // Blank names and names over 32 characters are dropped without a message; the
                // field keeps the text but nothing is stored.
                if (string.IsNullOrWhiteSpace(v) || v.Length > 32) return;
                FaceItemManager.SetName(id, type, v);
                foreach (TextMeshProUGUI label in Labels(id, type))
                {
                    if (label != null) label.text = v.ToUpper();
                }
            }).GetComponentInChildren<TMP_InputField>();

            MenuHandler.CreateButton("Reset slot", menu, delegate
            {
                FaceItemManager.ResetSlot(id, type);
                // Setting a slider's value fires its callback when the value changes, which saves
                // the default and updates the preview too.
                scaleSlider.value = 1;
                brightnessSlider.value = 1;
                opacitySlider.value = 1;
                rotationSlider.value = 0;
                gifSpeedSlider.value = 1;
                if (healthSlider != null) healthSlider.value = 0;
                nameField.text = FaceItemManager.DefaultName(id, type);
                // Reset also reloads the default URL right away.
                slot.SetLinkText(FaceItemManager.DefaultURL, true);
            }, 24, true, new Color(1, 0.55f, 0.55f));

            // Hide the preview when you head back to the list.
            menu.transform.Find("Group/Back")?.GetComponent<Button>()?.onClick.AddListener(ClosePreview);
        }

        // Moves the given items into a horizontal row placed where the first one was.
        private static void Row(params GameObject[] items)
        {
            // The row takes the first item's place, so there is nothing to do without one.
            if (items.Length == 0 || items[0] == null) return;

            Transform column = items[0].transform.parent;

            GameObject row = new("Row", typeof(RectTransform));
            row.transform.SetParent(column, false);
            // Taking the first item's sibling index keeps the row where that item stood in the
            // column.
            row.transform.SetSiblingIndex(items[0].transform.GetSiblingIndex());

            HorizontalLayoutGroup layout = row.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 20;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            float height = 0;
            foreach (GameObject item in items)
            {
                if (item == null) continue;

                // The height is read before reparenting, while the item still has its column
                // layout.
                height = Mathf.Max(height, LayoutUtility.GetPreferredHeight(item.GetComponent<RectTransform>()));

                item.transform.SetParent(row.transform, false);

                LayoutElement le = item.GetComponent<LayoutElement>() ?? item.AddComponent<LayoutElement>();
                le.flexibleWidth = 0;
                // Each item gets a fixed preferred width of 300 and no flexible width, so buttons
                // stay equal and centered.
                le.preferredWidth = 300;
                le.minWidth = 0;
            }

            LayoutElement rowElement = row.AddComponent<LayoutElement>();
            // The row is at least 40 tall and stretches across the column.
            rowElement.preferredHeight = Mathf.Max(height, 40);
            rowElement.flexibleWidth = 1;
        }

        private static string Display(string source)
        {
            // Local sources show a placeholder instead of their path.
            return ImageStore.IsLocal(source) ? "(uploaded from PC)" : source;
        }

        private static IEnumerator ApplyAfterTyping(SlotUI slot, string text)
        {
            // Realtime seconds, so the 0.6 s wait also runs when the game's time scale is zero.
            yield return new WaitForSecondsRealtime(0.6f);
            // Cleared before applying, so a later keystroke does not try to stop a coroutine that
            // has ended.
            pendingApply = null;
            Apply(slot, text, false);
        }

        // Typed links and uploads both funnel through here.
        private static void Apply(SlotUI slot, string raw, bool forceRefresh)
        {
            // Each apply bumps the slot's token; a load that answers with a stale token belongs to
            // an older choice and is ignored.
            int token = ++slot.loadToken;

            if (raw == "(uploaded from PC)")
            {
                // The display text of an upload - don't try to fetch the placeholder.
                raw = FaceItemManager.GetURL(slot.id, slot.type);
            }

            string source;

            if (ImageLoader.DecodeDataUri(raw) is byte[] uploaded)
            {
                // 3145728 bytes is 3 × 1048576, the 3 MB limit also used by Upload.
                if (uploaded.Length > 3145728)
                {
                    slot.Status(Bad, "That image is too large (max 3 MB).");
                    return;
                }

                // Store the upload on disk and use its stored link from here on.
                source = ImageStore.SaveUpload(uploaded);
                // Written with applyNow false so the field update does not start another apply.
                slot.SetLinkText(source, false);
            }
            else
            {
                // Normalize gives null for input it cannot use, and the message depends on whether
                // anything was entered.
                source = ImageLoader.Normalize(raw);
                if (source == null)
                {
                    slot.Status(Bad, string.IsNullOrWhiteSpace(raw) ? "Paste an image link or upload a file." : "That doesn't look like a link.");
                    return;
                }
                // The field is rewritten only when normalizing changed more than surrounding
                // whitespace.
                if (source != raw.Trim())
                {
                    // Show the normalized link in the field.
                    slot.SetLinkText(source, false);
                }
            }

            slot.Status(Info, "Loading...");

            ImageLoader.Load(source, delegate (LoadedImage img)
            {
                if (token != slot.loadToken) return;
                // The URL is saved only after a successful load, so a failing link leaves the
                // previous setting in place.
                FaceItemManager.SetURL(slot.id, slot.type, source);
                slot.Status(Good, "Loaded: " + img.Describe());

                // The preview changes only if it currently shows this same slot.
                if (preview != null && preview.ItemID == slot.id && preview.ItemType == slot.type)
                {
                    preview.SetImage(source);
                }
            }, delegate (string err)
            {
                if (token != slot.loadToken) return;
                // Keep the old one until this actually loads.
                slot.Status(Bad, err == "__missing_local__" ? "That uploaded file is missing. Upload it again." : err);
            }, forceRefresh);
        }

        private static void Upload(SlotUI slot)
        {
            string path = FileDialog.OpenImage();
            // An empty path means the dialog was cancelled.
            if (string.IsNullOrEmpty(path)) return;

            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                slot.Status(Bad, "Couldn't read that file: " + ex.Message);
                return;
            }

            if (bytes.Length > 3145728)
            {
                // For example 4194304 bytes shows as 4.0 MB.
                slot.Status(Bad, $"That file is {bytes.Length / 1048576f:0.0} MB. Max is 3 MB so other players can receive it.");
                return;
            }

            // The type comes from the file's bytes, and only PNG, JPEG and GIF pass; WEBP and AVIF
            // get their own message.
            string type = ImageLoader.Sniff(bytes);
            if (type != "PNG" && type != "JPEG" && type != "GIF")
            {
                slot.Status(Bad, type == "WEBP" || type == "AVIF"
                    ? $"{type} files can't be shown in ROUNDS. Re-save it as PNG first."
                    : "Use a PNG, JPG or GIF file.");
                return;
            }

            // The stored source goes through SetLinkText, which applies it at once through the
            // link branch of Apply.
            slot.SetLinkText(ImageStore.SaveUpload(bytes), true);
        }

        // A disabled copy of the character creator's preview, used to show the slot being edited.
        private static GameObject previewRoot;

        /// <summary>
        /// Built on first use from a child of the character creator. Every Behaviour in it,
        /// inactive ones included, is disabled so the copied scripts do not run; PreviewFollower is
        /// added afterwards, so it stays enabled. DontDestroyOnLoad keeps it across scene loads,
        /// and the null check rebuilds it if it is destroyed.
        /// </summary>
        private static GameObject PreviewRoot
        {
            get
            {
                if (previewRoot == null)
                {
                    GameObject prefab = CharacterCreatorHandler.instance.transform.GetChild(0).GetChild(1).GetChild(0).gameObject;
                    previewRoot = UnityEngine.Object.Instantiate(prefab);

                    foreach (Behaviour b in previewRoot.GetComponentsInChildren<Behaviour>(true))
                    {
                        b.enabled = false;
                    }

                    previewRoot.name = "URLFaceItemsPlus_Preview";
                    previewRoot.transform.position = new Vector3(0, 2.25f, 0);
                    previewRoot.AddComponent<PreviewFollower>();
                    UnityEngine.Object.DontDestroyOnLoad(previewRoot);
                }
                return previewRoot;
            }
        }

        /// <summary>
        /// Swaps the preview to this slot's prefab, points the follower at the slot page's anchors,
        /// and refreshes the status line without saving anything.
        /// </summary>
        private static void OpenSlot(int id, CharacterItemType type)
        {
            Transform parent = PreviewRoot.transform.Find("PutItemsUnderHere");
            PreviewRoot.SetActive(true);
            // The previous slot's preview is removed first, so only one item is ever shown.
            ClearChildren(parent);

            preview = UnityEngine.Object.Instantiate(FaceItemManager.GetPrefab(id, type).gameObject, parent).GetComponent<FaceItem>();
            preview.transform.localScale = Vector3.one * FaceItemManager.GetScale(id, type);
            preview.transform.localPosition = Vector3.zero;

            // If the slot page is missing from slots, the preview still shows but the follower
            // anchors and the status line are left as they are.
            if (slots.TryGetValue($"{type}{id}", out SlotUI slot))
            {
                PreviewFollower pf = PreviewRoot.GetComponent<PreviewFollower>();
                pf.top = slot.previewTop;
                pf.bottom = slot.previewBottom;

                string source = FaceItemManager.GetURL(id, type);
                slot.Status(Info, "Loading...");
                // Not bumped: a link still being applied keeps its load, and a later apply makes
                // this status stale.
                int token = slot.loadToken;
                ImageLoader.Load(source, delegate (LoadedImage img)
                {
                    if (token == slot.loadToken) slot.Status(Good, "Loaded: " + img.Describe());
                }, delegate (string err)
                {
                    if (token == slot.loadToken) slot.Status(Bad, err == "__missing_local__" ? "That uploaded file is missing. Upload it again." : err);
                });
            }
        }

        /// <summary>
        /// Used by each slot page's Back button. Clearing preview stops the sliders from touching
        /// the destroyed item; it does nothing if the preview was never built.
        /// </summary>
        internal static void ClosePreview()
        {
            if (previewRoot == null) return;
            ClearChildren(previewRoot.transform.Find("PutItemsUnderHere"));
            previewRoot.SetActive(false);
            preview = null;
        }

        private static void ClearChildren(Transform t)
        {
            while (t.childCount > 0)
            {
                // DestroyImmediate lowers childCount at once; a deferred Destroy would leave the
                // count unchanged and this loop would never end.
                UnityEngine.Object.DestroyImmediate(t.GetChild(0).gameObject);
            }
        }

        private static readonly Dictionary<string, SlotUI> slots = new();

        /// <summary>
        /// Widgets and state for one slot page, kept in slots.
        /// </summary>
        private class SlotUI
        {
            public int id;
            public CharacterItemType type;
            public TMP_InputField linkField;
            public TextMeshProUGUI status;
            public RectTransform previewTop, previewBottom;
            /// <summary>
            /// True only while SetLinkText writes the field, so the change callback ignores that
            /// write.
            /// </summary>
            public bool suppress;
            /// <summary>
            /// Incremented by each Apply; load callbacks compare it with the value they captured.
            /// </summary>
            public int loadToken;

            public void Status(string color, string msg)
            {
                if (status != null) status.text = $"<color={color}>{msg}</color>";
            }

            public void SetLinkText(string text, bool applyNow)
            {
                // Without suppress, this write would fire the field's callback and start a second,
                // delayed apply.
                suppress = true;
                if (linkField != null) linkField.text = Display(text);
                suppress = false;

                if (applyNow)
                {
                    // The raw text is applied, not its Display form, so an upload's real source is
                    // loaded rather than its placeholder.
                    Apply(this, text, false);
                }
            }
        }
    }
}
