using UnityEngine;
using UnityEngine.Networking;

namespace URLFaceItemsPlus
{
    /// <summary>
    /// An image decoded into sprite frames.
    /// </summary>
    public sealed class LoadedImage
    {
        public Sprite[] Frames;
        /// <summary>
        /// Must be the same length as Frames; FaceItem indexes both with the same frame number.
        /// </summary>
        public float[] Delays;   // seconds, one per frame
        public int Width;
        public int Height;
        public string Format;

        /// <summary>
        /// A single frame counts as a still image, and FaceItem skips animation for it.
        /// </summary>
        public bool Animated => Frames.Length > 1;

        public string Describe()
        {
            return Animated
                ? $"animated GIF, {Frames.Length} frames, {Width}x{Height}"
                : $"{Format}, {Width}x{Height}";
        }
    }
}
