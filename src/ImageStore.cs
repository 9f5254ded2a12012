using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace URLFaceItemsPlus
{
    /// <summary>
    /// Keeps uploaded images and downloaded copies of linked ones under the client's
    /// persistentDataPath. An upload is stored under the hash of its bytes, so the same upload has
    /// the same source on every machine and other players can ask for it by hash.
    /// </summary>
    internal static class ImageStore
    {
        private const string LocalPrefix = "local:";

        // Looked up at each call, since persistentDataPath belongs to the running client.
        private static string Root => Path.Combine(Application.persistentDataPath, "URLFaceItemsPlus");
        private static string Uploads => Path.Combine(Root, "uploads");
        private static string Cache => Path.Combine(Root, "cache");

        public static void Init()
        {
            Directory.CreateDirectory(Uploads);
            Directory.CreateDirectory(Cache);
        }

        public static bool IsLocal(string source)
        {
            return source != null && source.StartsWith(LocalPrefix, StringComparison.Ordinal);
        }

        public static string HashFromSource(string source)
        {
            return IsLocal(source) ? source.Substring(LocalPrefix.Length) : null;
        }

        internal static string Hash(byte[] bytes)
        {
            using SHA256 sha = SHA256.Create();
            return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
        }

        public static string SaveUpload(byte[] bytes)
        {
            string hash = Hash(bytes);
            Directory.CreateDirectory(Uploads);
            File.WriteAllBytes(UploadPath(hash), bytes);
            return LocalPrefix + hash;
        }

        /// <summary>
        /// The upload's bytes, or null when this machine lacks it. Only a hash names a file, so a
        /// source from another player can't point outside the uploads folder.
        /// </summary>
        internal static byte[] ReadUpload(string hash)
        {
            string path = UploadPath(hash);
            return path != null && File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        internal static string UploadPath(string hash)
        {
            return hash != null && hash.Length == 64 && hash.All(Uri.IsHexDigit) ? Path.Combine(Uploads, hash) : null;
        }

        internal static string CachePath(string url)
        {
            return Path.Combine(Cache, Hash(Encoding.UTF8.GetBytes(url)));
        }

        /// <summary>
        /// Deletes every cached download and returns how many there were; uploads stay.
        /// </summary>
        public static int ClearCache()
        {
            if (!Directory.Exists(Cache))
            {
                return 0;
            }

            string[] files = Directory.GetFiles(Cache);
            foreach (string file in files)
            {
                File.Delete(file);
            }
            return files.Length;
        }
    }
}
