// Stand-in for the Unity engine's value types and services (Vector2/3, Color, Rect, Mathf, Debug,
// Application, PlayerPrefs) and its plain holders (Texture2D, Sprite, SpriteRenderer, Camera,
// Canvas). PlayerPrefs and Application.persistentDataPath belong to the client that
// Photon.Pun.PhotonNetwork.LocalPlayer names, so one process can hold several clients.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Photon.Pun;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public static bool operator ==(Vector3 a, Vector3 b) => Distance(a, b) < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);

        public static void RGBToHSV(Color c, out float h, out float s, out float v)
        {
            float max = Math.Max(c.r, Math.Max(c.g, c.b)), min = Math.Min(c.r, Math.Min(c.g, c.b)), d = max - min;
            v = max;
            s = max <= 0 ? 0 : d / max;
            h = d <= 0 ? 0 : max == c.r ? (c.g - c.b) / d : max == c.g ? 2 + (c.b - c.r) / d : 4 + (c.r - c.g) / d;
            h = (h / 6 + 1) % 1;
        }

        public static Color HSVToRGB(float h, float s, float v)
        {
            float f = h * 6 % 6, p = v * (1 - s), q = v * (1 - s * (f % 1)), t = v * (1 - s * (1 - f % 1));
            return (int)f switch
            {
                0 => new Color(v, t, p),
                1 => new Color(q, v, p),
                2 => new Color(p, v, t),
                3 => new Color(p, q, v),
                4 => new Color(t, p, v),
                _ => new Color(v, p, q),
            };
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float xMax => x + width;
        public float yMin => y;
        public Vector2 center => new(x + width / 2, y + height / 2);
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception e) => Write(LogType.Exception, e);

        private static void Write(LogType type, object message)
        {
            Console.WriteLine(message);
            // The stack trace handed to listeners is always empty here, while Unity passes one for
            // errors and exceptions.
            Application.logMessageReceived?.Invoke(message?.ToString(), "", type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static LogCallback logMessageReceived;

        /// <summary>Where every client's folder lies; a temporary folder of this process unless set.</summary>
        public static string dataRoot = Path.Combine(Path.GetTempPath(), "unity-standin-" + Guid.NewGuid().ToString("N"));

        public static string persistentDataPath => Path.Combine(dataRoot, "client" + PhotonNetwork.LocalPlayer.ActorNumber);
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Held only in memory for this process, whereas Unity keeps PlayerPrefs on disk across
        /// restarts.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<string, object>> clients = new();

        private static Dictionary<string, object> Prefs
        {
            get
            {
                int actor = PhotonNetwork.LocalPlayer.ActorNumber;
                if (!clients.TryGetValue(actor, out var prefs)) clients[actor] = prefs = new Dictionary<string, object>();
                return prefs;
            }
        }

        private static T Get<T>(string key, T fallback) => Prefs.TryGetValue(key, out object v) && v is T t ? t : fallback;
        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static float GetFloat(string key, float defaultValue = 0) => Get(key, defaultValue);
        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static void SetInt(string key, int value) => Prefs[key] = value;
        public static void SetFloat(string key, float value) => Prefs[key] = value;
        public static void SetString(string key, string value) => Prefs[key] = value;
        public static bool HasKey(string key) => Prefs.ContainsKey(key);
        public static void DeleteKey(string key) => Prefs.Remove(key);
    }

    public class Material : Object { }

    public enum TextureFormat { RGBA32 }

    public class Texture2D : Object
    {
        public int width, height;
        public byte[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        /// <summary>
        /// Keeps the array as given with no length check, whereas Unity reports too little data as
        /// an error.
        /// </summary>
        public void LoadRawTextureData(byte[] data) => pixels = data;
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Ignores rect, pivot and pixelsPerUnit, which Unity's Sprite uses for its area, pivot and
        /// size.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture };
    }

    public class SpriteRenderer : Behaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Takes the first enabled camera regardless of tag, while Unity's Camera.main looks for
        /// one tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);

        /// <summary>
        /// Only offsets the point by the camera's position, whereas Unity projects it through the
        /// camera.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 p) => new(p.x + transform.position.x, p.y + transform.position.y, p.z + transform.position.z);
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Ignores the camera and drops z, whereas Unity projects through the camera when one is
        /// given.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 world) => new(world.x, world.y);
    }

    public enum TextAnchor { MiddleCenter }
}
