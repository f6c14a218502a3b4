using BepInEx;
using BepInEx.Unity.IL2CPP;
using BigWalkSprays;
using Mirror;
using Rewired;
using UnityEngine;
using Xunit;

// The engine's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Plays the game's part as the example host does: a camera at the origin looking +Z, a wall 2 m ahead, one player.</summary>
static class Game
{
    public static readonly string SprayDir = Path.Combine(AppContext.BaseDirectory, "sprays");
    public static readonly string SoundDir = Path.Combine(AppContext.BaseDirectory, "spraysounds");
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "sprays-tests");
    public static string Cfg => Path.Combine(Paths.ConfigPath, "com.examplemodder.bigwalk.sprays.cfg");
    public static Player Player;
    public static List<string> Log => Plugin.Instance.Log.Lines;
    public static List<GameObject> Sprays => Engine.Scene.Where(g => g.name == "Spray").ToList();
    public static string Hud => GUI.Drawn.FirstOrDefault(d => d.StartsWith("box: "))?[5..];

    /// <summary>A fresh start: empty folders, these .cfg lines, spray.wav beside sprays/ or not, the plugin loaded and one frame run.</summary>
    public static void Start(string cfg = "", bool host = false, bool defaultSound = false)
    {
        Engine.Reset();
        LoopbackTransport.Stop();
        Physics.Walls.Clear();
        ReInput.players.Players.Clear();
        AudioSource.Started.Clear();
        foreach (var dir in new[] { SprayDir, SoundDir, Root }) if (Directory.Exists(dir)) Directory.Delete(dir, true);
        var sound = Path.Combine(AppContext.BaseDirectory, "spray.wav");
        if (defaultSound) File.WriteAllBytes(sound, new byte[] { 1 }); else File.Delete(sound);
        Paths.GameRootPath = Root;
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Cfg, cfg);
        new GameObject("Main Camera").AddComponent<Camera>();
        Physics.Walls.Add((new Vector3(0, 0, 2), new Vector3(0, 0, -1)));
        ReInput.players.Players.Add(Player = new Player());
        if (host) Port = LoopbackTransport.StartHost(0);
        IL2CPPChainloader.LoadPlugins(typeof(Plugin).Assembly);
        Frame();
        if (GUI.Drawn.Any(d => d.StartsWith("box: Spray menu"))) Press(KeyCode.F3); // the menu's state outlives a load
    }

    public static int Port;

    public static void Frame()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        Engine.Frame();
    }

    public static void Press(KeyCode key) { Engine.Pressed.Add(key); Frame(); }
    public static void Click(string text) { Engine.Click = text; Frame(); }
    public static void Wait(float seconds) { for (float t = 0; t < seconds; t += 1f / 60) Frame(); }

    public static string AddFile(string name, byte[] bytes, string dir = null)
    {
        var path = Path.Combine(dir ?? SprayDir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Picks the image in the menu.</summary>
    public static void Pick(string name) { Press(KeyCode.F3); Click(name); }

    public static Color32[] Pixels(int w, int h, int seed = 1)
    {
        var rnd = new Random(seed);
        return Enumerable.Range(0, w * h).Select(_ => new Color32((byte)rnd.Next(256), (byte)rnd.Next(256), (byte)rnd.Next(256), 255)).ToArray();
    }
}
