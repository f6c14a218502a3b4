// Stand-in for the Unity engine (UnityEngine, UnityEngine.Networking, UnityEngine.Rendering):
// the engine is not rebuilt. Plain objects with the members the plugin calls, no renderer and no
// audio output; Engine plays the player loop for the host, and the texture loader decodes files
// through StbImageSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using StbImageSharp;

namespace UnityEngine
{
    public enum KeyCode { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Space, Escape, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
    public enum CursorLockMode { None, Locked, Confined }
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum PrimitiveType { Quad }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum AudioType { OGGVORBIS, WAV, MPEG }
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>The host's side of the stand-in: the scene, this frame's input, and the player loop.</summary>
    public static class Engine
    {
        public static readonly List<GameObject> Scene = new();
        public static readonly HashSet<KeyCode> Pressed = new();
        /// <summary>Text of the button to click this frame; the first button whose label contains it is clicked.</summary>
        public static string Click;
        public static event Action BeforeUpdate;
        private static readonly List<(Object obj, float at)> delayed = new();
        private static readonly HashSet<MonoBehaviour> started = new();

        /// <summary>One frame: Start once, Update, OnGUI (twice with a click, as the click's pass and the repaint), due delayed destroys; then time advances and input clears.</summary>
        public static void Frame(float dt = 1f / 60)
        {
            BeforeUpdate?.Invoke();
            foreach (var mb in Behaviours()) if (started.Add(mb)) Call(mb, "Start");
            foreach (var mb in Behaviours()) Call(mb, "Update");
            if (Click != null) foreach (var mb in Behaviours()) Call(mb, "OnGUI"); // the click's own pass
            Click = null;
            GUI.Drawn.Clear();
            foreach (var mb in Behaviours()) Call(mb, "OnGUI"); // the repaint
            foreach (var d in delayed.Where(d => d.at <= Time.time).ToList()) { delayed.Remove(d); Object.Destroy(d.obj); }
            Time.time += dt;
            Pressed.Clear();
        }

        /// <summary>Destroys every object and sets time back to 0, as a fresh start of the game.</summary>
        public static void Reset()
        {
            foreach (var go in Scene.ToList()) Object.Destroy(go);
            delayed.Clear();
            started.Clear();
            BeforeUpdate = null;
            Time.time = 0;
        }

        internal static void DestroyLater(Object o, float t) => delayed.Add((o, Time.time + t));

        private static List<MonoBehaviour> Behaviours() =>
            Scene.ToList().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();

        // The engine finds its messages by name, private or public.
        internal static void Call(MonoBehaviour mb, string message) =>
            mb.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(mb, null);
    }

    public class Object
    {
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
        internal bool destroyed;

        /// <summary>
        /// Destruction takes effect at once here, so the object compares equal to null straight
        /// after the call, while Unity destroys it at the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                Engine.Scene.Remove(go);
                foreach (var c in go.components.ToList()) Destroy(c);
                foreach (var child in Engine.Scene.Where(g => g.transform.parent == go.transform).ToList()) Destroy(child);
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour mb) Engine.Call(mb, "OnDestroy");
            }
        }

        public static void Destroy(Object obj, float t) => Engine.DestroyLater(obj, t);
        public static void DontDestroyOnLoad(Object target) { } // no scene is ever unloaded here

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) =>
            (a is null || a.destroyed) && (b is null || b.destroyed) || ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            // The transform is not put in the components list, so GetComponent<Transform>() gives
            // null here, unlike Unity, which returns the object's Transform.
            transform = new Transform { gameObject = this };
            Engine.Scene.Add(this);
        }

        /// <summary>
        /// No Awake or OnEnable runs here, unlike Unity, which calls both inside AddComponent;
        /// Start comes on the next Engine.Frame.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var ctor = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            var c = ctor != null ? (T)ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance<T>();
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            go.AddComponent<Collider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr ptr) { } // IL2CPP-injected types are made through this constructor
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);
        public Transform parent { get; private set; }
        public Vector3 forward => rotation.forward;
        public Vector3 up => rotation.up;
        /// <summary>
        /// Only the link is kept: worldPositionStays is ignored and the child's position does not
        /// follow the parent later, unlike Unity.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays) => parent = p;
    }

    public class Collider : Component { }

    public class Renderer : Component
    {
        /// <summary>
        /// A plain property that is null until set, unlike Unity, where reading material hands back
        /// this renderer's own copy of its material.
        /// </summary>
        public Material material { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    /// <summary>
    /// The first camera of any tag is taken here, while Unity's Camera.main takes an enabled camera
    /// tagged MainCamera.
    /// </summary>
    public class Camera : Behaviour
    {
        /// <summary>The first camera in the scene.</summary>
        public static Camera main => Engine.Scene.Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    /// <summary>Plain stand-in: a rotation kept as the directions it turns forward and up to.</summary>
    public struct Quaternion
    {
        public Vector3 forward, up;
        public static Quaternion identity => new() { forward = Vector3.forward, up = Vector3.up };
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) => new() { forward = forward, up = upwards };
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed size here, whatever the window, where Unity reports the actual screen or window
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.Pressed.Contains(key);
    }

    public static class Cursor
    {
        private static CursorLockMode mode;
        private static bool shown = true;
        // Not inlined, so that Harmony's prefixes on the setters take effect.
        public static CursorLockMode lockState { get => mode; [MethodImpl(MethodImplOptions.NoInlining)] set => mode = value; }
        public static bool visible { get => shown; [MethodImpl(MethodImplOptions.NoInlining)] set => shown = value; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
    }

    public static class Physics
    {
        /// <summary>The walls of the host's scene, as planes through a point facing along a normal.</summary>
        public static readonly List<(Vector3 point, Vector3 normal)> Walls = new();

        /// <summary>
        /// layerMask and queryTriggerInteraction are ignored, each wall is an endless plane, and
        /// distances are counted in lengths of the direction as given, while Unity normalises the
        /// direction first.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            float best = maxDistance;
            bool hit = false;
            foreach (var (point, normal) in Walls)
            {
                float facing = Vector3.Dot(direction, normal);
                if (facing >= 0) continue; // parallel, or seen from behind
                float t = Vector3.Dot(point - origin, normal) / facing;
                if (t < 0 || t > best) continue;
                best = t;
                hit = true;
                hitInfo = new RaycastHit { point = origin + direction * t, normal = normal };
            }
            return hit;
        }
    }

    public class Texture2D : Object
    {
        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }
        private Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        /// <summary>
        /// Any array is taken as the pixels here, whatever its length, while Unity throws when the
        /// array is too small for the texture.
        /// </summary>
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Shader : Object
    {
        // Every shader is found, as in a build that ships them all.
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        public Shader shader { get; }
        public Texture2D mainTexture { get; set; }
        public int renderQueue { get; set; }
        private readonly Dictionary<string, object> properties = new();
        private readonly HashSet<string> keywords = new();
        private readonly Dictionary<string, string> tags = new();

        public Material(Shader shader) => this.shader = shader;
        public Material(Material source)
        {
            shader = source.shader;
            mainTexture = source.mainTexture;
            renderQueue = source.renderQueue;
            properties = new(source.properties);
            keywords = new(source.keywords);
            tags = new(source.tags);
        }

        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetTexture(string name, Texture2D value) => properties[name] = value;
        /// <summary>
        /// True only for names set on this material, unlike Unity, where it tells whether the
        /// shader declares the property.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
        internal byte[] data;
    }

    public class AudioSource : Behaviour
    {
        /// <summary>Every source whose Play was called, in order, for the host to read.</summary>
        public static readonly List<AudioSource> Started = new();
        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public float volume { get; set; } = 1;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Nothing is heard, playOnAwake is never acted on and isPlaying never turns false again,
        /// while Unity clears it once the clip ends.
        /// </summary>
        public void Play() { isPlaying = true; Started.Add(this); }
    }

    public static class GUI
    {
        /// <summary>What the last OnGUI pass drew, one line each ("box: …", "button: …", "label: …").</summary>
        public static readonly List<string> Drawn = new();

        public static void Box(Rect position, string text) => Drawn.Add("box: " + text);
        public static bool Button(Rect position, string text) => Clicked(text);

        internal static bool Clicked(string label)
        {
            Drawn.Add("button: " + label);
            if (Engine.Click == null || !label.Contains(Engine.Click)) return false;
            Engine.Click = null;
            return true;
        }
    }

    public class GUILayoutOption { }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition) => scrollPosition;
        public static void EndScrollView() { }
        public static void Label(string text) => GUI.Drawn.Add("label: " + text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Clicked(text);
        public static GUILayoutOption Height(float height) => new();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off }
}

namespace UnityEngine.Networking
{
    /// <summary>Loads a local file (file:// URI) in SendWebRequest and is done at once.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string uri;
        private readonly Func<byte[], string, object> load;
        internal object content;

        internal UnityWebRequest(string uri, Func<byte[], string, object> load) { this.uri = uri; this.load = load; }

        public bool isDone { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        /// <summary>
        /// Reads the file at once and returns nothing, unlike Unity, where this returns an
        /// asynchronous operation that finishes on a later frame.
        /// </summary>
        public void SendWebRequest()
        {
            string path = new Uri(uri).LocalPath;
            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception e) { Finish(Result.ConnectionError, "Cannot read " + path + ": " + e.Message); return; }
            try { content = load(bytes, Path.GetFileNameWithoutExtension(path)); Finish(Result.Success, null); }
            catch (Exception e) { Finish(Result.DataProcessingError, e.Message); }
        }

        private void Finish(Result r, string err) { result = r; error = err; isDone = true; }
        public void Abort() { }
        public void Dispose() { }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new(uri, (bytes, _) =>
        {
            var img = ImageResult.FromMemory(bytes, ColorComponents.RedGreenBlueAlpha);
            var px = new Color32[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int i = (y * img.Width + x) * 4; // rows are flipped: the engine keeps the bottom row first
                    px[(img.Height - 1 - y) * img.Width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
            var tex = new Texture2D(img.Width, img.Height, TextureFormat.RGBA32, false);
            tex.SetPixels32(px);
            return tex;
        });
    }

    public static class DownloadHandlerTexture
    {
        public static Texture2D GetContent(UnityWebRequest www) => (Texture2D)www.content;
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>Reads the file into a clip; the sound itself is not decoded (no audio engine here).</summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri, (bytes, name) =>
            bytes.Length == 0 ? throw new InvalidDataException("empty audio file") : new AudioClip { name = name, data = bytes });
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => (AudioClip)www.content;
    }
}
