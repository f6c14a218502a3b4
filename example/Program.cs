// The example host: plays the game's part for the sprays plugin. A camera at the origin looking +Z,
// a wall 2 m ahead facing it, one Rewired player. Reads one line of standard input per frame: a
// KeyCode name presses that key, "click TEXT" clicks the first button whose label contains TEXT,
// "wait SECONDS" runs frames for that long. After each line it prints what OnGUI drew, the sprays in
// the scene, the sounds started, the cursor and the player's input. --host PORT or --join PORT plays
// together with another copy on this machine.
using System.Globalization;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Mirror;
using Rewired;
using UnityEngine;

const float dt = 1f / 60;
Paths.GameRootPath = AppContext.BaseDirectory;
new GameObject("Main Camera").AddComponent<Camera>();
Physics.Walls.Add((new Vector3(0, 0, 2), new Vector3(0, 0, -1)));
var player = new Player();
ReInput.players.Players.Add(player);
if (args.Length == 2 && args[0] == "--host") LoopbackTransport.StartHost(int.Parse(args[1]));
if (args.Length == 2 && args[0] == "--join") LoopbackTransport.Join(int.Parse(args[1]));
IL2CPPChainloader.LoadPlugins(typeof(BigWalkSprays.Plugin).Assembly);

void Frame()
{
    Cursor.lockState = CursorLockMode.Locked; // the game's first-person camera takes the cursor every frame
    Cursor.visible = false;
    Engine.Frame(dt);
    Thread.Sleep((int)(dt * 1000)); // real time, so that another copy's packets can arrive
}

string line;
while ((line = Console.ReadLine()?.Trim()) != null)
{
    Console.WriteLine("> " + line);
    if (line.StartsWith("wait ") && float.TryParse(line[5..], CultureInfo.InvariantCulture, out var seconds))
        for (float t = 0; t < seconds; t += dt) Frame();
    else
    {
        if (line.StartsWith("click ")) Engine.Click = line[6..];
        else if (Enum.TryParse<KeyCode>(line, out var key)) Engine.Pressed.Add(key);
        Frame();
    }
    foreach (var drawn in GUI.Drawn) Console.WriteLine("  gui " + drawn.Replace("\n", " "));
    foreach (var go in Engine.Scene.Where(g => g.name == "Spray"))
    {
        var tex = go.GetComponent<MeshRenderer>().material.mainTexture;
        Console.WriteLine($"  spray at {go.transform.position} scale {go.transform.localScale} texture {tex.width}x{tex.height}");
    }
    foreach (var s in AudioSource.Started)
        Console.WriteLine($"  sound '{s.clip.name}' " + (s.spatialBlend > 0 ? "at " + s.transform.position : "2D") + $" volume {s.volume}");
    AudioSource.Started.Clear();
    Console.WriteLine($"  cursor {Cursor.lockState}, {(Cursor.visible ? "visible" : "hidden")}; input {(player.controllers.maps.Enabled ? "on" : "off")}");
}
