using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using StbImageWriteSharp;
using TMPro;
using UnboundLib;
using UnityEngine;
using UnityEngine.UI;
using URLFaceItemsPlus;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// One game for the whole run, started as the example starts it, with an image server on 127.0.0.1.
/// </summary>
internal static class World
{
    public static readonly Plugin Plugin;
    public static readonly List<string> Logs = new();
    public static readonly Dictionary<string, byte[]> Files = new();
    public static readonly Dictionary<string, int> Hits = new();
    public static readonly string Server;

    static World()
    {
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        Server = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(Server);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath.TrimStart('/');
                lock (Files)
                {
                    Hits[path] = Hits.GetValueOrDefault(path) + 1;
                    if (Files.TryGetValue(path, out byte[] body)) context.Response.OutputStream.Write(body);
                    else context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();

        Application.logMessageReceived += (message, _, _) => Logs.Add(message);
        GameScene.Build();
        // Two slots saved under one name before the game starts.
        FaceItemManager.SetName(10, CharacterItemType.Mouth, "Twin");
        FaceItemManager.SetName(11, CharacterItemType.Mouth, "Twin");
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Engine.RunFrames(3);
        CacheDefaultLink();
    }

    public static void Start() { }

    /// <summary>
    /// Sets up the running client's store, as its plug-in does, with an image in the download cache
    /// for the default link, so that no test reaches the default link's host.
    /// </summary>
    public static void CacheDefaultLink()
    {
        ImageStore.Init();
        File.WriteAllBytes(ImageStore.CachePath(FaceItemManager.DefaultURL), Png(5, 5));
    }

    /// <summary>Serves the bytes at a path of the test server and returns its link.</summary>
    public static string Serve(string path, byte[] body)
    {
        lock (Files) Files[path] = body;
        return Server + path;
    }

    public static int HitsOn(string path)
    {
        lock (Files) return Hits.GetValueOrDefault(path);
    }

    /// <summary>Runs frames until the condition holds, or fails after 10 seconds.</summary>
    public static void Until(Func<bool> condition)
    {
        for (DateTime end = DateTime.Now.AddSeconds(10); !condition(); Thread.Sleep(1))
        {
            Assert.True(DateTime.Now < end, "timed out");
            Engine.RunFrame();
        }
    }

    public static byte[] Png(int width, int height)
    {
        var stream = new MemoryStream();
        new ImageWriter().WritePng(new byte[width * height * 4], width, height, ColorComponents.RedGreenBlueAlpha, stream);
        return stream.ToArray();
    }

    /// <summary>A GIF of one frame a delay (in hundredths of a second), each frame one colour.</summary>
    public static byte[] Gif(int width, int height, params int[] delays)
    {
        var gif = new List<byte>();
        void Short(int v) => gif.AddRange(new[] { (byte)v, (byte)(v >> 8) });
        gif.AddRange("GIF89a"u8.ToArray());
        Short(width);
        Short(height);
        gif.AddRange(new byte[] { 0xF1, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255 });
        for (int f = 0; f < delays.Length; f++)
        {
            gif.AddRange(new byte[] { 0x21, 0xF9, 4, 0 });
            Short(delays[f]);
            gif.AddRange(new byte[] { 0, 0, 0x2C, 0, 0, 0, 0 });
            Short(width);
            Short(height);
            gif.AddRange(new byte[] { 0, 2 });
            // 3-bit codes: a clear code before every pixel keeps the code width fixed, then the end code.
            var codes = Enumerable.Repeat(new[] { 4, f % 4 }, width * height).SelectMany(c => c).Append(5).ToArray();
            var data = new byte[(codes.Length * 3 + 7) / 8];
            for (int i = 0; i < codes.Length * 3; i++) data[i / 8] |= (byte)((codes[i / 3] >> (i % 3) & 1) << (i % 8));
            gif.Add((byte)data.Length);
            gif.AddRange(data);
            gif.Add(0);
        }
        gif.Add(0x3B);
        return gif.ToArray();
    }

    public static Transform Settings => Unbound.ModOptionsMenu.transform.parent.Find(Plugin.ModName);

    public static Transform Page(string name) => Settings.parent.Find(name);

    public static void Click(Transform page, string button) => page.Find("Group/" + button).GetComponent<Button>().onClick.Invoke();

    /// <summary>Opens a slot's page from the mod options, as a player does.</summary>
    public static Slot Open(string typeMenu, string slotName)
    {
        Click(Unbound.ModOptionsMenu.transform, Plugin.ModName);
        Click(Settings, typeMenu);
        Click(Page(typeMenu), slotName);
        return new Slot(Page(slotName));
    }
}

/// <summary>Every test class runs in the one game.</summary>
public abstract class GameTest
{
    protected GameTest() => World.Start();
}

/// <summary>A slot's page, read the way it is laid out.</summary>
internal sealed class Slot(Transform page)
{
    public Transform Page => page;
    private Transform Group => page.Find("Group");
    public string Header => Group.GetChild(1).GetComponentInChildren<TextMeshProUGUI>().text;
    public string Status => Group.GetChild(6).GetComponentInChildren<TextMeshProUGUI>().text;
    public TMP_InputField Link => Group.GetComponentsInChildren<TMP_InputField>()[0];
    public TMP_InputField Name => Group.GetComponentsInChildren<TMP_InputField>()[1];
    public Slider Slider(string name) => Group.Find(name).GetComponent<Slider>();
    public void Click(string button) => (Group.Find(button) ?? Group.Find("Row/" + button)).GetComponent<Button>().onClick.Invoke();

    /// <summary>Types a link, waits out the 0.6 s typing delay, then the load.</summary>
    public void Type(string text)
    {
        Link.text = text;
        Engine.RunFrames(31);
        World.Until(() => !Status.Contains("Loading"));
    }
}
