using UnityEngine;

namespace URLFaceItemsPlus;

internal class PreviewFollower : MonoBehaviour
{
    public RectTransform top;
    public RectTransform bottom;
    private int hiddenFrames;

    private void OnEnable()
    {
        // Re-enabling starts a fresh grace count instead of carrying an old one.
        hiddenFrames = 0;
    }

    // Run after every UI script has finished this frame so the popup is placed
    // against this frame's layout, not the previous one.
    private void LateUpdate()
    {
        var creator = CharacterCreatorHandler.instance;
        // Editing closes the preview every frame, before the visibility check.
        if (creator != null && creator.SomeoneIsEditing())
        {
            SettingsMenu.ClosePreview();
            return;
        }

        // Hidden frames count only while the slider is missing or inactive; the preview closes on
        // the sixteenth such frame in a row.
        if (top == null || !top.gameObject.activeInHierarchy)
        {
            // A few frames of grace so a brief hiding of the slider does not
            // close the preview at once.
            if (++hiddenFrames > 15)
            {
                SettingsMenu.ClosePreview();
            }

            return;
        }

        // Any visible frame restarts the grace count, so separate short hidings never add up.
        hiddenFrames = 0;

        var cam = Camera.main;
        if (top == null || bottom == null || cam == null)
        {
            return;
        }

        // Follow the slider's centre: take the screen midpoint of its two ends
        // and move the popup there, keeping the popup's own depth. Overlay
        // canvases need no camera for the screen conversion; the popup itself
        // is placed through the main camera.
        var canvas = top.GetComponentInParent<Canvas>();
        var uiCam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        var screenTop = RectTransformUtility.WorldToScreenPoint(uiCam, top.position);
        var screenBottom = RectTransformUtility.WorldToScreenPoint(uiCam, bottom.position);
        var screen = (screenTop + screenBottom) * 0.5f;

        // Depth is measured along world z, which equals the distance ScreenToWorldPoint needs only
        // while the main camera looks straight down z; the popup keeps its own z afterwards.
        var depth = transform.position.z - cam.transform.position.z;
        var world = cam.ScreenToWorldPoint(new Vector3(screen.x, screen.y, depth));
        transform.position = new Vector3(world.x, world.y, transform.position.z);
    }
}
