/*
 * Sets up a BepInEx IL2CPP plugin: it binds the spray, sound and input settings and makes image
 * and sound folders next to the plugin assembly. It then applies the Harmony patches in InputBlock
 * and attaches a SprayManager component to the plugin. The other types are data holders for
 * sprays, plus an ISprayNet that passes each broadcast straight back to its own listeners.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using System;
using System.IO;
using UnityEngine;

namespace BigWalkSprays
{
    [BepInPlugin("com.examplemodder.bigwalk.sprays", "Big Walk Sprays", "0.2.0")]
    public class Plugin : BasePlugin
    {
        internal static Plugin Instance;
        internal static ConfigEntry<float> Lifetime;
        internal static ConfigEntry<float> SprayWorldSize;
        internal static ConfigEntry<float> MaxRange;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<KeyCode> MenuKey;
        internal static ConfigEntry<KeyCode> SprayKey;
        internal static ConfigEntry<KeyCode> DeleteLastKey;
        internal static ConfigEntry<KeyCode> DeleteAllKey;
        internal static ConfigEntry<int> MaxPerPlayer;
        internal static ConfigEntry<string> SelectedSound;
        internal static string SprayDir, SoundDir;

        public override void Load()
        {
            // Stored statically so other classes can reach the plugin instance after Load has run.
            Instance = this;
            Lifetime = Config.Bind("Sprays", "SprayLifetimeSeconds", 0f, "How long sprays stay up on YOUR screen, in seconds. 0 = never expire.");
            MaxPerPlayer = Config.Bind("Sprays", "MaxSpraysPerPlayer", 10, "Max sprays shown per player (oldest is removed first). 0 = unlimited.");
            SprayWorldSize = Config.Bind("Sprays", "WorldSize", 1f, "Spray width/height in metres.");
            MaxRange = Config.Bind("Sprays", "MaxRange", 4f, "Max distance to a wall you can spray.");
            Cooldown = Config.Bind("Sprays", "CooldownSeconds", 3f, "Min time between your sprays.");
            Volume = Config.Bind("Sounds", "Volume", 1f, "Spray sound volume (0-1).");
            MenuKey = Config.Bind("Input", "MenuKey", KeyCode.F3, "Opens the spray/sound picker.");
            SprayKey = Config.Bind("Input", "SprayKey", KeyCode.F, "Sprays the selected image.");
            DeleteLastKey = Config.Bind("Input", "DeleteLastKey", KeyCode.C, "Removes your most recent spray (for everyone); repeat to go further back.");
            DeleteAllKey = Config.Bind("Input", "DeleteAllKey", KeyCode.V, "Clears every spray from your own screen (local only).");

            string dir = null;
            // Reading Assembly.Location may throw or return an empty path, so any failure is
            // swallowed and handled by the fallback below.
            try { dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location); } catch { }
            // If no folder came from the assembly, a BigWalkSprays subfolder under the BepInEx
            // plugin path is used.
            if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Paths.PluginPath, "BigWalkSprays");
            SprayDir = Path.Combine(dir, "sprays");
            SoundDir = Path.Combine(dir, "spraysounds");
            // CreateDirectory does nothing when the folder already exists, so this runs safely on
            // every start.
            Directory.CreateDirectory(SprayDir);
            Directory.CreateDirectory(SoundDir);
            SelectedSound = Config.Bind("Sounds", "SelectedSound", "", "File name in spraysounds (blank = default spray.ogg).");

            // PatchAll is given a single type here, so only the patches declared in InputBlock are
            // applied.
            new Harmony("com.you.bigwalk.sprays").PatchAll(typeof(InputBlock));
            // The managed type must be registered with IL2CPP before AddComponent can attach it.
            ClassInjector.RegisterTypeInIl2Cpp<SprayManager>();
            AddComponent<SprayManager>();
            Log.LogInfo("Sprays loaded. Images: " + SprayDir + " | Sounds: " + SoundDir);
        }
    }

    public class NullNet : ISprayNet
    {
        /// <summary>
        /// Raised synchronously from Broadcast; if no handler is subscribed, the payload is
        /// dropped.
        /// </summary>
        public event Action<byte[]> OnReceive;
        /// <summary>
        /// Has no periodic work to do.
        /// </summary>
        public void Tick() { }
        public void Broadcast(byte[] payload) { OnReceive?.Invoke(payload); } // offline: loopback once
    }

    internal class ActiveSpray
    {
        public GameObject Go;
        public float Expires;
        public int Owner;
        public int Seq;
    }

    internal class PendingSpray
    {
        public Vector3 Pos, Normal, Up;
        public float Size;
        public int Owner, Seq;
        /// <summary>
        /// Starts as an empty string rather than null, so code reading it needs no null check.
        /// </summary>
        public string Sound = "";
    }

    /// <summary>
    /// Ready and Failed are separate flags, so a false Ready alone does not tell whether work is
    /// still pending or has failed.
    /// </summary>
    internal class Prepared
    {
        public string Path;
        public DateTime Stamp;
        public string Hash;
        public byte[] Png;
        public bool Ready;
        public bool Failed;
    }
}
