/*
 * Pages a row of portrait buttons eight at a time. Attach adds the component to a row, builds the
 * arrow buttons and page label under the row's parent, and opens the page that holds the first
 * selected face. SetPage shows only the children whose index divided by eight equals the page,
 * then updates the arrows, the label and, for clicks, the UI selection. Each LateUpdate first
 * keeps an "Edit" hint beside the selected portrait, then places the arrows at the outer edges of
 * the shown portraits and the label below them. The arrows and label live outside the row, so
 * OnDisable has to hide them by hand.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace URLFaceItemsPlus {
    // Toggles which eight portraits of a 16-column row are visible, with a `<` and a `>` to its left and right.
    internal class OutfitPager : MonoBehaviour {
        public int Page { get; private set; }
        /// <summary>
        /// Rounds the child count up to whole pages of eight: 16 children give 2, 9 give 2, and 8
        /// give 1.
        /// </summary>
        public int PageCount => Mathf.CeilToInt(transform.childCount / 8f);

        /// <summary>
        /// The arrows and label are parented to the row's parent, not the row, so the row's child
        /// indices stay portrait indices for SetPage, InsideAnyButton and LateUpdate.
        /// </summary>
        private RectTransform left;
        private RectTransform right;
        private TextMeshProUGUI pageLabel;
        /// <summary>
        /// Shared hint state, filled on the first search: its original parent and local position to
        /// put it back, and its world offset from the nearest first-page portrait to carry it to
        /// another portrait.
        /// </summary>
        private GameObject sharedHint;
        private Transform sharedHintParent;
        private Vector3 sharedHintLocalPos;
        private Vector3 sharedHintOffset;
        /// <summary>
        /// Set even when nothing is found, so the panel search runs at most once per pager.
        /// </summary>
        private bool sharedHintSearched;
        private bool sharedHintMoved;

        /// <summary>
        /// Returns for a null row or one that already has a pager, so repeated calls add nothing.
        /// </summary>
        internal static void Attach(Transform row) {
            if (row == null || row.GetComponent<OutfitPager>() != null) {
                return;
            }
            var pager = row.gameObject.AddComponent<OutfitPager>();
            // Arrows are built before SetPage so their visibility and the label text are set for
            // the opening page; e.g. a first selected face of 11 opens page 1, and no handler or
            // selection opens page 0.
            pager.BuildArrows();
            pager.SetPage((CharacterCreatorHandler.instance?.selectedFaceID?.FirstOrDefault() ?? 0) / 8, fromUser: false);
        }

        public void SetPage(int page, bool fromUser = true) {
            // Out-of-range requests land on the nearest page; e.g. page 5 of a 16-child row
            // becomes 1.
            Page = Mathf.Clamp(page, 0, PageCount - 1);
            for (int i = 0; i < transform.childCount; i++) {
                transform.GetChild(i).gameObject.SetActive(i / 8 == Page);
            }

            // The left arrow shows only past page 0 and the right only before the last page, so a
            // single-page row shows neither.
            if (left != null) left.gameObject.SetActive(Page > 0);
            if (right != null) right.gameObject.SetActive(Page < PageCount - 1);
            if (pageLabel != null) pageLabel.text = $"{Page + 1}/{PageCount}";

            // Move the selection onto a portrait of the visible page, so it doesn't stay on one that is now hidden.
            if (fromUser && EventSystem.current != null) {
                var selected = CharacterCreatorHandler.instance?.selectedFaceID?.FirstOrDefault() ?? -1;
                // Keeps the selection when it is on this page, else moves to the page's first
                // slot; e.g. selected 3 on page 1 selects child 8. No selection gives -1, and -1 /
                // 8 is 0 in C#, so on page 0 the index stays -1 and the range check skips it.
                var index = selected / 8 == Page ? selected : Page * 8;
                if (index >= 0 && index < transform.childCount) {
                    EventSystem.current.SetSelectedGameObject(transform.GetChild(index).gameObject);
                }
            }
        }

        private void BuildArrows() {
            var holder = transform.parent;
            if (holder == null) {
                return;
            }
            // Copy the font the menu's own texts use.
            var font = transform.root.GetComponentsInChildren<TextMeshProUGUI>(true)
                .FirstOrDefault(t => t.font != null)?.font ?? TMP_Settings.defaultFontAsset;
            // Arrow size is 60% of the first child's height, but at least 40; e.g. a 100-high
            // portrait gives 60.
            var portraitSize = transform.GetChild(0).GetComponent<RectTransform>().rect.height;
            var size = Mathf.Max(40f, portraitSize * 0.6f);

            // These go through SetPage with fromUser left true, so a click also moves the UI
            // selection, and clamping keeps presses from passing either end.
            left = MakeArrow("<", holder, font, size, () => SetPage(Page - 1));
            right = MakeArrow(">", holder, font, size, () => SetPage(Page + 1));

            // ignoreLayout keeps any layout on the holder from moving the label; LateUpdate places
            // it instead, two arrows wide and 0.6 arrows tall.
            var labelObject = new GameObject("URLFIP_PageLabel", typeof(RectTransform));
            labelObject.transform.SetParent(holder, false);
            labelObject.AddComponent<LayoutElement>().ignoreLayout = true;
            ((RectTransform)labelObject.transform).sizeDelta = new Vector2(size * 2f, size * 0.6f);

            pageLabel = labelObject.AddComponent<TextMeshProUGUI>();
            pageLabel.font = font;
            // Smaller than the arrows so it never competes with the portraits it sits under.
            pageLabel.fontSize = size * 0.35f;
            pageLabel.alignment = TextAlignmentOptions.Center;
            // Half-transparent, and raycastTarget is off so the label never takes clicks.
            pageLabel.color = new Color(1f, 1f, 1f, 0.6f);
            pageLabel.raycastTarget = false;
        }

        private static RectTransform MakeArrow(string label, Transform holder, TMP_FontAsset font, float size, System.Action onClick) {
            // Named Left for "<" and Right for any other label.
            var arrowObject = new GameObject("URLFIP_Arrow" + (label == "<" ? "Left" : "Right"), typeof(RectTransform));
            arrowObject.transform.SetParent(holder, false);
            // We position these ourselves, next to the row.
            arrowObject.AddComponent<LayoutElement>().ignoreLayout = true;
            var arrow = (RectTransform)arrowObject.transform;
            arrow.sizeDelta = new Vector2(size, size);

            var invisible = new Color(1f, 1f, 1f, 0.001f);

            // An empty Image to receive the click, with the glyph on a child that ignores raycasts.
            var image = arrowObject.AddComponent<Image>();
            image.color = invisible;

            var glyphObject = new GameObject("Text", typeof(RectTransform));
            glyphObject.transform.SetParent(arrowObject.transform, false);
            var glyph = (RectTransform)glyphObject.transform;
            glyph.anchorMin = Vector2.zero;
            glyph.anchorMax = Vector2.one;
            // Stretching the glyph over the whole arrow keeps the centred text in the middle of
            // the click area.
            glyph.offsetMin = glyph.offsetMax = Vector2.zero;

            var text = glyphObject.AddComponent<TextMeshProUGUI>();
            text.text = label;
            text.font = font;
            text.fontSize = size * 0.9f;
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;

            var button = arrowObject.AddComponent<Button>();
            // The button tints the glyph, not the near-invisible image, so its color states are
            // what the player sees.
            button.targetGraphic = text;
            var colors = button.colors;
            colors.normalColor = new Color(1f, 1f, 1f, 0.75f);
            // Saturated, not pure white.
            colors.highlightedColor = new Color(1f, 0.6f, 0.2f, 1f);
            colors.pressedColor = new Color(1f, 0.45f, 0.1f, 1f);
            button.colors = colors;
            button.onClick.AddListener(() => onClick());
            return arrow;
        }

        // Finds the holder of a text that reads "Edit".
        private static GameObject FindHintIn(Transform t, System.Func<Transform, bool> skip = null) {
            // Inactive texts are included, so a hidden hint is still found; the first text whose
            // upper-cased content contains EDIT is returned.
            foreach (var text in t.GetComponentsInChildren<TextMeshProUGUI>(true)) {
                if (skip != null && skip(text.transform)) continue;
                if (string.IsNullOrEmpty(text.text) || !text.text.ToUpperInvariant().Contains("EDIT")) continue;

                var parent = text.transform.parent;
                // Never hand back the searched holder itself or a portrait.
                return parent != null && parent != t && parent.GetComponent<CharacterCreatorPortrait>() == null
                    ? parent.gameObject
                    : text.gameObject;
            }
            return null;
        }

        /// <summary>
        /// Skip filter for the panel search: true for anything under one of this row's children, so
        /// per-portrait hints are never taken for the shared one.
        /// </summary>
        private bool InsideAnyButton(Transform t) {
            for (int i = 0; i < transform.childCount; i++) {
                if (t.IsChildOf(transform.GetChild(i))) return true;
            }
            return false;
        }

        // Keeps the edit hint on the selected portrait. The shared hint is searched once, lazily.
        private void UpdateEditHint() {
            var handler = CharacterCreatorHandler.instance;
            // -1 when there is no handler or the selection array is null or empty.
            var selected = handler != null && handler.selectedFaceID != null && handler.selectedFaceID.Length > 0 ? handler.selectedFaceID[0] : -1;
            // True only when the selection exists in this row and lies on the shown page, e.g. 12
            // on page 1.
            bool onThisRow = selected >= 0 && selected < transform.childCount && selected / 8 == Page;

            // On later pages, show only the hint of the selected portrait.
            if (Page > 0) {
                bool found = false;
                // Scans only this page's children and shows each portrait's own hint just for the
                // selected one; if any portrait here has a hint, the shared hint is left
                // untouched.
                for (int i = Page * 8; i < transform.childCount && i < (Page + 1) * 8; i++) {
                    var holder = FindHintIn(transform.GetChild(i));
                    if (holder == null) continue;
                    found = true;
                    var mine = onThisRow && i == selected;
                    if (holder.activeSelf != mine) holder.SetActive(mine);
                }
                if (found) return;
            }

            if (!sharedHintSearched) {
                sharedHintSearched = true;
                // Searches from the row's grandparent when there is one, else its parent.
                var panel = transform.parent != null && transform.parent.parent != null ? transform.parent.parent : transform.parent;
                sharedHint = panel != null ? FindHintIn(panel, InsideAnyButton) : null;
                if (sharedHint != null) {
                    sharedHintParent = sharedHint.transform.parent;
                    sharedHintLocalPos = sharedHint.transform.localPosition;
                    Transform nearest = null;
                    float d = float.MaxValue;
                    // Measures from the closest of the first eight portraits in world space, so a
                    // moved hint keeps the same placement relative to whichever portrait it
                    // follows.
                    for (int i = 0; i < Mathf.Min(8, transform.childCount); i++) {
                        var cd = Vector3.Distance(transform.GetChild(i).position, sharedHint.transform.position);
                        if (cd < d) { d = cd; nearest = transform.GetChild(i); }
                    }
                    sharedHintOffset = nearest != null ? sharedHint.transform.position - nearest.position : Vector3.zero;
                }
            }
            if (sharedHint == null) return;

            // On page 0 the shared hint stays where the menu placed it. On later pages it follows
            // the selected portrait, and once moved it is reset to its saved parent and local
            // position when page 0 returns or the selection leaves the page.
            if (Page > 0 && onThisRow) {
                sharedHint.transform.position = transform.GetChild(selected).position + sharedHintOffset;
                if (!sharedHint.activeSelf) sharedHint.SetActive(true);
                sharedHintMoved = true;
            } else if (sharedHintMoved) {
                sharedHint.transform.SetParent(sharedHintParent, false);
                sharedHint.transform.localPosition = sharedHintLocalPos;
                sharedHintMoved = false;
            }
        }

        private void LateUpdate() {
            UpdateEditHint();
            // The hint update runs even when no arrows were built.
            if (left == null && right == null) {
                return;
            }

            var line = (RectTransform)transform;
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float sumY = 0f;
            float lowestY = float.MaxValue;
            int shown = 0;

            // Bounds are in the row's local space, from each active portrait's local position plus
            // its rect; hidden portraits are skipped so only the shown page counts.
            for (int i = 0; i < line.childCount; i++) {
                if (!(line.GetChild(i) is RectTransform portrait) || !portrait.gameObject.activeSelf) {
                    continue;
                }
                var pos = portrait.localPosition;
                var rect = portrait.rect;
                minX = Mathf.Min(minX, pos.x + rect.xMin);
                maxX = Mathf.Max(maxX, pos.x + rect.xMax);
                sumY += pos.y + rect.center.y;
                lowestY = Mathf.Min(lowestY, pos.y + rect.yMin);
                shown++;
            }

            // With no active portrait there is nothing to align to, and the average below would
            // divide by zero.
            if (shown == 0) return;
            sumY /= shown;
            // Arrow centres sit 0.75 arrow widths past the outer edges at the average portrait
            // centre height; e.g. a 60-wide arrow with minX -400 lands at x -445.
            var size = left != null ? left.sizeDelta.x * 0.75f : 40f;

            if (left != null) left.position = line.TransformPoint(new Vector3(minX - size, sumY, 0f));
            if (right != null) right.position = line.TransformPoint(new Vector3(maxX + size, sumY, 0f));
            if (pageLabel != null) {
                // Only shown while there's more than one page.
                pageLabel.gameObject.SetActive(PageCount > 1);
                // Centred under the shown portraits, 0.6 label heights below their lowest edge.
                pageLabel.rectTransform.position = line.TransformPoint(new Vector3((minX + maxX) * 0.5f, lowestY - pageLabel.rectTransform.sizeDelta.y * 0.6f, 0f));
            }
        }

        /// <summary>
        /// The arrows and label are not children of the row, so disabling it alone would leave them
        /// showing.
        /// </summary>
        private void OnDisable() {
            if (left != null) left.gameObject.SetActive(false);
            if (right != null) right.gameObject.SetActive(false);
            if (pageLabel != null) pageLabel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Left and right are built together, so checking left covers both; the label is reshown by
        /// LateUpdate.
        /// </summary>
        private void OnEnable() {
            if (left == null) {
                return;
            }
            left.gameObject.SetActive(Page > 0);
            right.gameObject.SetActive(Page < PageCount - 1);
        }
    }
}
