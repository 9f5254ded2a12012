using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using StbImageSharp;
using UnityEngine;
using UnityEngine.Networking;

namespace URLFaceItemsPlus
{
    /// <summary>
    /// Turns a slot's source (a link or an upload) into a LoadedImage.
    /// </summary>
    internal static class ImageLoader
    {
        /// <summary>
        /// The trimmed link, with https:// added where no scheme was given; an upload's source as it
        /// is; null for blank text or text that is not an http(s) link.
        /// </summary>
        public static string Normalize(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            string link = raw.Trim();
            if (ImageStore.IsLocal(link))
            {
                return link;
            }
            if (!link.Contains("://"))
            {
                link = "https://" + link;
            }

            return Uri.TryCreate(link, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && (uri.Host.Contains(".") || uri.IsLoopback)
                ? link
                : null;
        }

        /// <summary>
        /// The bytes of a base64 "data:image/..." link, else null.
        /// </summary>
        public static byte[] DecodeDataUri(string raw)
        {
            string text = raw?.Trim();
            int comma = text?.IndexOf(',') ?? -1;
            if (comma < 0 || !text.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) ||
                !text.Substring(0, comma).EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                return Convert.FromBase64String(text.Substring(comma + 1));
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// The file's format by its magic bytes: PNG, JPEG, GIF, WEBP, AVIF, or UNKNOWN.
        /// </summary>
        public static string Sniff(byte[] bytes)
        {
            string Ascii(int start, int length) =>
                bytes != null && bytes.Length >= start + length ? Encoding.ASCII.GetString(bytes, start, length) : "";

            if (bytes != null && bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return "JPEG";
            if (Ascii(1, 3) == "PNG" && bytes[0] == 0x89) return "PNG";
            if (Ascii(0, 4) == "GIF8") return "GIF";
            if (Ascii(0, 4) == "RIFF" && Ascii(8, 4) == "WEBP") return "WEBP";
            if (Ascii(4, 4) == "ftyp" && (Ascii(8, 4) == "avif" || Ascii(8, 4) == "avis")) return "AVIF";
            return "UNKNOWN";
        }

        /// <summary>
        /// Answers later, through exactly one of the callbacks. An upload missing on this machine
        /// gives "__missing_local__"; a link is read from the download cache unless forceRefresh.
        /// </summary>
        public static void Load(string source, Action<LoadedImage> onLoaded, Action<string> onError, bool forceRefresh = false)
        {
            Plugin.instance.StartCoroutine(LoadRoutine(source, onLoaded, onError, forceRefresh));
        }

        private static IEnumerator LoadRoutine(string source, Action<LoadedImage> onLoaded, Action<string> onError, bool forceRefresh)
        {
            yield return null;

            byte[] bytes;
            bool downloaded = false;
            string cachePath = ImageStore.IsLocal(source) ? null : ImageStore.CachePath(source);
            if (cachePath == null)
            {
                bytes = ImageStore.ReadUpload(ImageStore.HashFromSource(source));
                if (bytes == null)
                {
                    onError("__missing_local__");
                    yield break;
                }
            }
            else if (!forceRefresh && File.Exists(cachePath))
            {
                bytes = File.ReadAllBytes(cachePath);
            }
            else
            {
                using UnityWebRequest request = UnityWebRequest.Get(source);
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    onError("Download failed: " + request.error);
                    yield break;
                }
                bytes = request.downloadHandler.data;
                downloaded = true;
            }

            LoadedImage image = Decode(bytes, out string error);
            if (image == null)
            {
                onError(error);
                yield break;
            }

            // Only a download that decodes is kept, so a broken link is fetched again next time.
            if (downloaded)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                File.WriteAllBytes(cachePath, bytes);
            }
            onLoaded(image);
        }

        private static LoadedImage Decode(byte[] bytes, out string error)
        {
            error = null;
            string format = Sniff(bytes);
            if (format == "WEBP" || format == "AVIF")
            {
                error = $"{format} images can't be shown in ROUNDS. Use a PNG, JPG or GIF.";
                return null;
            }
            if (format != "PNG" && format != "JPEG" && format != "GIF")
            {
                error = "That isn't an image (PNG, JPG or GIF).";
                return null;
            }

            try
            {
                var image = new LoadedImage { Format = format };
                if (format == "GIF")
                {
                    var frames = new List<Sprite>();
                    var delays = new List<float>();
                    foreach (AnimatedFrameResult frame in ImageResult.AnimatedGifFramesFromStream(new MemoryStream(bytes), ColorComponents.RedGreenBlueAlpha))
                    {
                        frames.Add(ToSprite(frame.Data, frame.Width, frame.Height));
                        // A delay of 0 is shown as 0.1 s, as browsers do.
                        delays.Add(frame.DelayInMs > 0 ? frame.DelayInMs / 1000f : 0.1f);
                        image.Width = frame.Width;
                        image.Height = frame.Height;
                    }
                    // A GIF cut off before its first frame decodes to none, and is no image to show.
                    if (frames.Count == 0)
                    {
                        throw new InvalidDataException("it has no frames");
                    }
                    image.Frames = frames.ToArray();
                    image.Delays = delays.ToArray();
                }
                else
                {
                    ImageResult result = ImageResult.FromMemory(bytes, ColorComponents.RedGreenBlueAlpha);
                    image.Frames = new[] { ToSprite(result.Data, result.Width, result.Height) };
                    image.Delays = new[] { 0f };
                    image.Width = result.Width;
                    image.Height = result.Height;
                }
                return image;
            }
            catch (Exception e)
            {
                error = $"Couldn't read that {format}: {e.Message}";
                return null;
            }
        }

        private static Sprite ToSprite(byte[] rgba, int width, int height)
        {
            // The decoder gives rows top to bottom; a texture takes them bottom to top.
            byte[] rows = new byte[rgba.Length];
            int stride = width * 4;
            for (int y = 0; y < height; y++)
            {
                Buffer.BlockCopy(rgba, y * stride, rows, (height - 1 - y) * stride, stride);
            }

            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.LoadRawTextureData(rows);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), Mathf.Max(width, height));
        }
    }
}
