/*
 * Drives one customizable face sprite. On Start it reads its slot type and number from its object
 * name, then finds the Player it belongs to: through its root object, through the card-choice
 * picker, or through a nearby nickname label. It then either applies this client's saved slot
 * settings or asks the owning client over a targeted RPC. The owner answers with a reply that
 * finds this exact instance by its instance ID and calls ApplyProperties, which sets the look
 * values and starts an image load. Load callbacks are tagged with a token so only the newest
 * request can show its result, and Update steps animated frames by their delays divided by the GIF
 * speed.
 */
using System.Linq;
using System.Text.RegularExpressions;
using PlayerCustomizationUtils.Extensions;
using Photon.Pun;
using TMPro;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace URLFaceItemsPlus
{
    // Each instance must share a root with a Player, and be named in the
    // form URL_<TYPE>_<N> depending on its type.
    public class FaceItem : MonoBehaviour
    {
        /// <summary>
        /// Stays -1 until ReadIdentification succeeds. It is the zero-based slot parsed from the
        /// name, so log messages show it as ItemID + 1.
        /// </summary>
        public int ItemID { get; private set; } = -1;
        public CharacterItemType ItemType { get; private set; }

        /// <summary>The URL (or local path) that is currently displayed.</summary>
        public string Source { get; private set; }

        /// <summary>
        /// True when no Player is at the root but a CardChoiceVisuals sits three parents up. The
        /// flag rides along with the request RPC so the reply searches under
        /// CardChoiceVisuals.instance instead of a player object.
        /// </summary>
        public bool IsCardChoiceFace { get; private set; } = false;

        private Player player;
        /// <summary>
        /// Looked up on every access and may be null, which ApplyProperties checks before using it.
        /// </summary>
        private CharacterItem Item => GetComponent<CharacterItem>();
        private SpriteRenderer spriteRenderer;
        private LoadedImage image;
        /// <summary>
        /// Index into image.Frames of the sprite now shown.
        /// </summary>
        private int frame;
        /// <summary>
        /// Absolute Time.time at which Update next advances the frame.
        /// </summary>
        private float nextFrameTime;

        /// <summary>
        /// Unanchored and case-insensitive: "url_mouth_3" gives group 1 "mouth" and group 2 "3",
        /// and text around the match is ignored.
        /// </summary>
        private static readonly Regex NameRegex =
            new Regex(@"URL_(EYES|MOUTH|DETAIL)_(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// On a name that doesn't match, logs and returns false; Start then stops, leaving ItemID
        /// at -1 and nothing loaded.
        /// </summary>
        private bool ReadIdentification()
        {
            Match m = NameRegex.Match(gameObject.name);
            if (!m.Success)
            {
                Plugin.LogError($"Unable to parse item name '{gameObject.name}'.");
                return false;
            }

            // Lower-cased because the pattern ignores case. The pattern allows only three words,
            // so anything that is not eyes or mouth is DETAIL.
            string type = m.Groups[1].Value.ToLower();
            ItemType = type == "eyes" ? CharacterItemType.Eyes
                     : type == "mouth" ? CharacterItemType.Mouth
                     : CharacterItemType.Detail;
            ItemID = int.Parse(m.Groups[2].Value);
            return true;
        }

        private void Start()
        {
            // Cached before identification; ShowImage fetches it again if it is still null.
            spriteRenderer = GetComponent<SpriteRenderer>();
            if (!ReadIdentification())
            {
                return;
            }

            // The prefab itself: keep it out of frame.
            if (transform.root == transform)
            {
                // Zero scale plus a position far above the scene hides the parentless object.
                // Returning here means it never loads an image or sends an RPC.
                transform.localScale = Vector3.zero;
                transform.position = 1000000 * Vector3.up;
                return;
            }

            player = transform.root.GetComponent<Player>();
            if (player == null)
            {
                // Card-choice faces have no Player root, so the owner is taken to be whoever
                // CardChoice.instance.pickrID names. player stays null if no player has that ID.
                CardChoiceVisuals parent = transform.parent?.parent?.parent?.GetComponent<CardChoiceVisuals>();
                if (parent != null && CardChoice.instance != null)
                {
                    IsCardChoiceFace = true;
                    player = PlayerManager.instance.players.FirstOrDefault(p => p.playerID == CardChoice.instance.pickrID);
                }
            }

            // Offline, outside a room, or when this client owns the player's PhotonView, the saved
            // local settings apply with no network round trip.
            if (PhotonNetwork.OfflineMode || PhotonNetwork.CurrentRoom == null ||
                (player != null && player.data.view.IsMine))
            {
                ApplyLocalSettings();
                return;
            }

            if (player != null)
            {
                if (FaceItemManager.RemoteItemsEnabled)
                {
                    // Sent only to the owner's actor. The arguments carry everything the reply
                    // needs to find this component again, and their order must match
                    // RPCS_RequestProperties's parameters.
                    NetworkingManager.RPC(typeof(FaceItem), nameof(RPCS_RequestProperties),
                        new Photon.Realtime.RaiseEventOptions { TargetActors = new[] { player.data.view.OwnerActorNr } },
                        PhotonNetwork.LocalPlayer.ActorNumber, ItemID, player.playerID, GetInstanceID(), (byte)ItemType, IsCardChoiceFace);
                }
                else
                {
                    // With remote items switched off, another player's item is destroyed rather
                    // than left blank.
                    Hide();
                }
                return;
            }

            // No player found: work out who it belongs to from the nearby
            // nickname label.
            TextMeshProUGUI nameLabel = transform.parent?.parent?.parent?.parent?.parent?.parent?.Find("PlayerName")?.GetComponent<TextMeshProUGUI>();
            // A label that is missing, empty or matches no room player leaves owner null, and the
            // item is destroyed.
            Photon.Realtime.Player owner = nameLabel != null ? FindPlayerByNickname(nameLabel.text) : null;
            if (owner == null)
            {
                Hide();
                return;
            }

            if (owner.IsLocal)
            {
                ApplyLocalSettings();
            }
            else if (FaceItemManager.RemoteItemsEnabled)
            {
                // Argument order differs from the other request (owner actor first, then
                // requester), matching RPCS_RequestPropertiesByInstance.
                NetworkingManager.RPC(typeof(FaceItem), nameof(RPCS_RequestPropertiesByInstance),
                    new Photon.Realtime.RaiseEventOptions { TargetActors = new[] { owner.ActorNumber } },
                    owner.ActorNumber, PhotonNetwork.LocalPlayer.ActorNumber, GetInstanceID(), ItemID, (byte)ItemType);
            }
            else
            {
                Hide();
            }
        }

        /// <summary>
        /// Destroys the whole GameObject, so the item cannot be shown again later.
        /// </summary>
        private void Hide()
        {
            Destroy(gameObject);
        }

        /// <summary>
        /// Divides every frame delay; a speed of 2 halves each delay.
        /// </summary>
        private float gifSpeed = 1f;
        /// <summary>
        /// Remembered so SetBrightness can keep alpha at this value when it rewrites colours.
        /// </summary>
        private float opacity = 1f;

        private void ApplyLocalSettings()
        {
            // ownerActor -1 means there is no remote owner to fetch a missing file from.
            ApplyProperties(FaceItemManager.GetURL(ItemID, ItemType), FaceItemManager.GetLook(ItemID, ItemType), -1);
        }

        private void ApplyProperties(string source, float[] look, int ownerActor)
        {
            // look index order is 0 scale, 1 health bar offset, 2 brightness, 3 opacity, 4
            // rotation, 5 GIF speed, the same as FaceItemManager.GetLook. A null or short array
            // falls back per index: a 3-element array uses its own scale, offset and brightness,
            // then opacity 1, rotation 0 and speed 1.
            float L(int i, float def) => look != null && look.Length > i ? look[i] : def;

            if (Item != null)
            {
                Item.SetScale(L(0, 1f));
                Item.SetMoveHealthBarUp(L(1, 0f));
            }

            // SetBrightness writes alpha from the opacity field, which still holds the old value
            // here; SetOpacity on the next line then sets the new alpha on every renderer.
            SetBrightness(L(2, 1f));
            SetOpacity(L(3, 1f));
            SetRotation(L(4, 0f));
            SetGifSpeed(L(5, 1f));
            SetImage(source, ownerActor);
        }

        internal void SetOpacity(float value)
        {
            // Clamped to 0..1, so 1.5 becomes 1 and -0.2 becomes 0.
            opacity = Mathf.Clamp01(value);
            // Fade every sprite under this item, not just this object.
            foreach (SpriteRenderer sr in GetComponentsInChildren<SpriteRenderer>(true))
            {
                Color c = sr.color;
                c.a = opacity;
                sr.color = c;
            }
        }

        internal void SetRotation(float degrees)
        {
            // Sets the whole local rotation, so any X or Y tilt is replaced by zero.
            transform.localEulerAngles = new Vector3(0f, 0f, degrees);
        }

        internal void SetGifSpeed(float speed)
        {
            // Keeps the divisor in frame timing away from zero: 0 becomes 0.1 (ten times slower)
            // and 50 becomes 30.
            gifSpeed = Mathf.Clamp(speed, 0.1f, 30f);
        }

        internal void SetImage(string source, int ownerActor = -1, bool forceRefresh = false)
        {
            // Updated right away, before the image arrives.
            Source = source;

            // Each call bumps loadToken, and both callbacks compare their captured copy. If call A
            // got 1 and call B got 2, A's late result sees 1 != 2 and is dropped. The this != null
            // test uses Unity's destroyed-object check.
            int token = ++loadToken;
            ImageLoader.Load(source,
                img => { if (this != null && token == loadToken) ShowImage(img); },
                (err) =>
                {
                    if (this == null || token != loadToken)
                    {
                        return;
                    }

                    // A downloaded file that simply isn't here yet: ask whoever
                    // has it instead of pointing at a path on another computer.
                    if (err == "__missing_local__" &&
                        ownerActor >= 0 && ownerActor != PhotonNetwork.LocalPlayer.ActorNumber)
                    {
                        // Once the owner has sent the file, the load is retried without
                        // ownerActor, so a second miss does not request it again and is not
                        // logged.
                        ImageSync.Request(ownerActor, ImageStore.HashFromSource(source), () =>
                        {
                            if (this != null && token == loadToken)
                            {
                                SetImage(source);
                            }
                        });
                        return;
                    }

                    // Missing-local errors stay silent when there is no other owner to ask,
                    // including when the owner is this client.
                    if (err != "__missing_local__")
                    {
                        Plugin.Log($"{ItemType} {ItemID + 1}: {err} ({source})");
                    }
                }, forceRefresh);
        }

        /// <summary>
        /// Incremented only by SetImage; only the callbacks of the latest call may act.
        /// </summary>
        private int loadToken = 0;

        private void ShowImage(LoadedImage img)
        {
            // Restarts from frame 0 and schedules the first advance. This needs at least one frame
            // and one delay.
            image = img;
            frame = 0;
            nextFrameTime = Time.time + img.Delays[0] / gifSpeed;
            // Covers a load arriving before Start has cached the renderer.
            if (spriteRenderer == null)
            {
                spriteRenderer = GetComponent<SpriteRenderer>();
            }
            if (spriteRenderer != null)
            {
                spriteRenderer.sprite = img.Frames[0];
            }
        }

        // Keep each renderer's own hue and saturation; only V is set, and
        // alpha stays at the current opacity.
        internal void SetBrightness(float brightness)
        {
            // Passing true includes inactive children.
            foreach (SpriteRenderer sr in GetComponentsInChildren<SpriteRenderer>(true))
            {
                // V is discarded and replaced. Pure red (1,0,0) at brightness 0.5 becomes
                // (0.5,0,0) with alpha set to opacity.
                Color.RGBToHSV(sr.color, out float h, out float s, out _);
                Color c = Color.HSVToRGB(h, s, Mathf.Clamp01(brightness));
                c.a = opacity;
                sr.color = c;
            }
        }

        private void Update()
        {
            // Static images, frames not yet due, or no renderer: nothing to do.
            if (image == null || !image.Animated || Time.time < nextFrameTime || spriteRenderer == null)
            {
                return;
            }

            // Advances as many frames as time has passed, at most one full loop per call. With
            // 0.1s delays at speed 2 each frame lasts 0.05s, so 0.12s late advances three frames.
            for (int i = 0; Time.time >= nextFrameTime && i < image.Frames.Length; i++)
            {
                frame = (frame + 1) % image.Frames.Length;
                nextFrameTime += image.Delays[frame] / gifSpeed;
            }

            // If the app was paused (alt-tab) for long enough to pass several
            // frames, resume from now rather than catching up the whole way.
            if (nextFrameTime < Time.time)
            {
                // Also runs after a loop capped by the frame count.
                nextFrameTime = Time.time + image.Delays[frame] / gifSpeed;
            }

            spriteRenderer.sprite = image.Frames[frame];
        }

        /// <summary>
        /// Each receiving client checks that it owns the named player before replying with its
        /// saved slot settings. It adds its own actor number so the requester can ask it for files
        /// it lacks.
        /// </summary>
        [UnboundRPC]
        private static void RPCS_RequestProperties(int requestingActor, int itemID, int playerID, int instanceID, byte type, bool isCardChoiceFace)
        {
            Player player = PlayerManager.instance.players.FirstOrDefault(x => x.playerID == playerID);
            if (player == null || !player.data.view.IsMine)
            {
                return;
            }

            CharacterItemType t = (CharacterItemType)type;
            NetworkingManager.RPC(typeof(FaceItem), nameof(RPCA_SetProperties),
                new Photon.Realtime.RaiseEventOptions { TargetActors = new[] { requestingActor } },
                FaceItemManager.GetURL(itemID, t), playerID, instanceID, FaceItemManager.GetLook(itemID, t), isCardChoiceFace,
                PhotonNetwork.LocalPlayer.ActorNumber);
        }

        /// <summary>
        /// Ignored by any client that is not the owner named in the request.
        /// </summary>
        [UnboundRPC]
        private static void RPCS_RequestPropertiesByInstance(int ownerID, int requestingActor, int instanceID, int itemID, byte type)
        {
            if (PhotonNetwork.LocalPlayer.ActorNumber != ownerID)
            {
                return;
            }

            CharacterItemType t = (CharacterItemType)type;
            NetworkingManager.RPC(typeof(FaceItem), nameof(RPCA_SetPropertiesByInstance),
                new Photon.Realtime.RaiseEventOptions { TargetActors = new[] { requestingActor } },
                FaceItemManager.GetURL(itemID, t), instanceID, FaceItemManager.GetLook(itemID, t), ownerID);
        }

        [UnboundRPC]
        private static void RPCA_SetProperties(string url, int playerID, int instanceID, float[] look, bool isCardChoiceFace, int ownerActor)
        {
            // instanceID comes from the requester's own process and is checked on that same
            // client, so it still identifies the requesting component. The reply is dropped if the
            // object is gone.
            GameObject owner = isCardChoiceFace
                ? CardChoiceVisuals.instance?.gameObject
                : PlayerManager.instance.players.FirstOrDefault(p => p.playerID == playerID)?.gameObject;
            FaceItem item = owner?.GetComponentsInChildren<FaceItem>(true).FirstOrDefault(i => i.GetInstanceID() == instanceID);
            if (item == null)
            {
                return;
            }

            item.ApplyProperties(url, look, ownerActor);
        }

        [UnboundRPC]
        private static void RPCA_SetPropertiesByInstance(string url, int instanceID, float[] look, int ownerActor)
        {
            // Searches the whole scene; FindObjectsOfType skips inactive objects.
            FaceItem item = Object.FindObjectsOfType<FaceItem>().FirstOrDefault(i => i.GetInstanceID() == instanceID);
            item?.ApplyProperties(url, look, ownerActor);
        }

        /// <summary>
        /// Tries the full label, then ever-shorter prefixes, and returns the first exact nickname
        /// match. A label "Alex123" matches room player "Alex" on the fourth try.
        /// </summary>
        private static Photon.Realtime.Player FindPlayerByNickname(string nickname)
        {
            if (string.IsNullOrEmpty(nickname) || PhotonNetwork.CurrentRoom == null)
            {
                return null;
            }

            var players = PhotonNetwork.CurrentRoom.Players.Values;
            for (int len = nickname.Length; len > 0; len--)
            {
                string candidate = nickname.Substring(0, len);
                Photon.Realtime.Player found = players.FirstOrDefault(p => p.NickName == candidate);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
