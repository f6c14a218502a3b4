/*
 * Lets a player pick an image and a sound from local folders, stick the image as a flat quad onto
 * the surface they aim at, and share it with other clients. Arm prepares the chosen file once:
 * JPEG goes through an asynchronous Unity load finished in PollJpg, and other files go through
 * ImageDecoders.TryDecode. Finish then turns the pixels into a PNG of at most 48 KiB, keyed by a
 * truncated SHA-1 hash. TrySpray broadcasts the image once per hash, then a spray record;
 * PlaceSpray queues sprays whose image is unknown and requests it. Update drives the polls, keys
 * and expiry, and all placed sprays live in one list kept in placement order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;

namespace BigWalkSprays;

// Client logic: the spray menu (images + sounds), spraying and deletion via keybinds, networking, decaling and sound routing.
public class SprayManager : MonoBehaviour
{
    public SprayManager(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Created in Start and subscribed to HandlePacket there, so every incoming packet arrives
    /// through that one method.
    /// </summary>
    private ISprayNet net;

    /// <summary>
    /// The first byte of every packet; HandlePacket switches on it, and each Write* helper writes
    /// the matching value.
    /// </summary>
    private const byte MsgSpray = 1, MsgImage = 2, MsgRequest = 3, MsgDelete = 4;
    /// <summary>
    /// 48 * 1024 = 49152 bytes. This caps the PNG that Finish will send, and HandlePacket rejects
    /// any incoming image whose length is above it.
    /// </summary>
    private const int MaxImageBytes = 48 * 1024;
    /// <summary>
    /// Longest side, in pixels, of the first shrink attempt in Finish. A PNG above this is never
    /// sent unchanged.
    /// </summary>
    private const int MaxDim = 384;

    private static readonly string[] ImageExts = { ".png", ".jpg", ".jpeg", ".gif", ".bmp" };

    /// <summary>
    /// Read-only static view of the menu state; SetMenu is the only writer of the backing field.
    /// </summary>
    internal static bool MenuOpen => menuOpen;
    private static bool menuOpen;

    // This session's id (so other clients can tell whose spray is whose) and my own spray counter.
    private readonly int myId = Guid.NewGuid().GetHashCode();
    /// <summary>
    /// Starts at 0 and is pre-incremented in TrySpray, so your first spray gets Seq 1. Together
    /// with myId it identifies one spray across clients for deletion.
    /// </summary>
    private int mySeq;

    /// <summary>
    /// Time.time of the last spray that hit a surface; TrySpray compares it against
    /// Plugin.Cooldown.
    /// </summary>
    private float lastSpray;
    private Vector2 scroll;
    private int tab;                  // menu tab: 0 = sprays, 1 = sounds

    private string[] files = Array.Empty<string>();
    private string[] soundFiles = Array.Empty<string>();
    private string selectedSound = "";

    // 'Armed' = the spray currently selected in the menu; pressing the spray key fires it.
    private Prepared armed;
    /// <summary>
    /// Keyed by file path; each entry also stores the file's last-write time, so Arm can tell when
    /// a cached preparation is stale.
    /// </summary>
    private readonly Dictionary<string, Prepared> prepared = new();
    private readonly Dictionary<string, Texture2D> textures = new();     // by content hash
    private readonly Dictionary<string, Material> materials = new();     // by content hash, shared by its sprays
    private readonly Dictionary<string, byte[]> pngBytes = new();        // by content hash (for forwarding)
    private readonly Dictionary<string, List<PendingSpray>> pending = new(); // by hash, waiting on image
    private readonly HashSet<string> sentHashes = new();                 // images I've broadcast already

    /// <summary>
    /// Appended in placement order, so lower indices are older sprays. EnforceCap removes from the
    /// front because of this, and DeleteLast searches from the back.
    /// </summary>
    private readonly List<ActiveSpray> active = new();

    // Sounds, by name ("" = default): an invisible AudioSource holder per clip.
    private readonly Dictionary<string, AudioSource> holders = new();
    /// <summary>
    /// Sound loads still in flight, under the same keys as holders. LoadClip checks both
    /// dictionaries so a key is never loaded twice.
    /// </summary>
    private readonly Dictionary<string, UnityWebRequest> clipReqs = new();
    private GameObject soundHost;

    /// <summary>
    /// Built once by MakeMaterial from the first shader it finds; every spray material is a copy of
    /// it.
    /// </summary>
    private Material baseMat;
    /// <summary>
    /// When null, OnGUI shows the armed spray's status instead of a fixed message.
    /// </summary>
    private string hudMsg;
    private float hudUntil;

    // The JPEG load in flight (polled each frame in PollJpg) and the Prepared it belongs to.
    private UnityWebRequest jpgReq;
    private Prepared jpgTarget;

    /// <summary>
    /// Loads the default sound from the folder above the sprays folder, taking the first of
    /// spray.ogg, spray.wav and spray.mp3 that exists. It then starts loading every file in the
    /// sounds folder and restores the saved selection.
    /// </summary>
    private void Start()
    {
        net = new MirrorNet(); // only talks once a session is actually running

        net.OnReceive += HandlePacket;

        // Pick up spray.ogg / spray.wav / spray.mp3 from the plugin folder (next to the sprays folder).
        var pluginDir = Path.GetFullPath(Path.Combine(Plugin.SprayDir, ".."));
        foreach (var name in new[] { "spray.ogg", "spray.wav", "spray.mp3" })
        {
            var p = Path.Combine(pluginDir, name);
            if (!File.Exists(p)) continue;
            LoadClip("", p);
            break;
        }

        soundFiles = ScanSounds();
        foreach (var f in soundFiles) LoadClip(Path.GetFileName(f), f);
        // A null config value becomes "", which GetHolder treats as the default sound.
        selectedSound = Plugin.SelectedSound.Value ?? "";
    }

    private void Update()
    {
        // Async loads are finished first, so anything completed this frame is ready before key
        // handling.
        PollClips();
        PollJpg();
        net.Tick();
        // The bypass flag is raised only around these key reads and cleared right after.
        InputBlock.Bypass = true;
        bool toggled = Input.GetKeyDown(Plugin.MenuKey.Value);
        // While the menu is open only the menu key is honoured; the spray and delete keys read as
        // false.
        bool fire = !menuOpen && Input.GetKeyDown(Plugin.SprayKey.Value);
        bool delOne = !menuOpen && Input.GetKeyDown(Plugin.DeleteLastKey.Value);
        bool delAll = !menuOpen && Input.GetKeyDown(Plugin.DeleteAllKey.Value);
        InputBlock.Bypass = false;
        // At most one action runs per frame, and the menu toggle wins over the others.
        if (toggled) SetMenu(!menuOpen);
        else if (fire) TrySpray();
        else if (delOne) DeleteLast();
        else if (delAll) DeleteAll();

        // While the armed image is still loading, the HUD deadline keeps moving about a second
        // ahead. This keeps the "Loading..." line visible until the image is ready or has failed.
        if (armed != null && !armed.Ready && !armed.Failed && Time.time > hudUntil - 0.5f) hudUntil = Time.time + 1f;

        // Walks backwards so RemoveAt does not shift entries that haven't been checked yet.
        // Entries whose quad has already been destroyed are dropped here as well as expired ones.
        for (int i = active.Count - 1; i >= 0; i--)
        {
            if (active[i].Go == null || Time.time >= active[i].Expires)
            {
                if (active[i].Go != null) Destroy(active[i].Go);
                active.RemoveAt(i);
            }
        }
    }

    private void OnDestroy()
    {
        // Releases the lock that SetMenu may have set, in case this component goes away with the
        // menu open.
        RewiredLock.Set(false);
    }

    /// <summary>
    /// Opening rescans both folders, so files added while playing show up, and frees the cursor for
    /// clicking. Closing locks and hides the cursor again.
    /// </summary>
    private void SetMenu(bool open)
    {
        menuOpen = open;
        RewiredLock.Set(open);
        InputBlock.Bypass = true;
        if (open)
        {
            files = ScanFiles();
            soundFiles = ScanSounds();
            // LoadClip skips keys that are already loaded or loading, so only new sound files
            // start a request.
            foreach (var f in soundFiles) LoadClip(Path.GetFileName(f), f);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        else
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
        InputBlock.Bypass = false;
    }

    /// <summary>
    /// Recursive scan of the sprays folder, matching extensions case-insensitively against
    /// ImageExts. Any IO error, such as a missing folder, yields an empty list, which makes the
    /// menu show its hint.
    /// </summary>
    private string[] ScanFiles()
    {
        try
        {
            var list = new List<string>();
            foreach (var p in Directory.GetFiles(Plugin.SprayDir, "*", SearchOption.AllDirectories))
                if (Array.IndexOf(ImageExts, Path.GetExtension(p).ToLowerInvariant()) >= 0)
                    list.Add(p);
            list.Sort();
            return list.ToArray();
        }
        catch { return Array.Empty<string>(); }
    }

    private void OnGUI()
    {
        if (menuOpen)
        {
            DrawMenu();
            return;
        }

        // The HUD line disappears once hudUntil has passed. Hud sets the deadline 2 seconds ahead;
        // Arm sets it 6 seconds ahead.
        if (Time.time >= hudUntil) return;
        var msg = hudMsg;
        if (msg == null)
        {
            // With no fixed message, the text depends on the armed spray's state: failed, loading,
            // or ready with the key hints.
            if (armed == null) return;
            var nm = Path.GetFileName(armed.Path);
            if (armed.Failed) msg = "Couldn't load " + nm + " (see log)";
            else if (!armed.Ready) msg = "Loading " + nm + "...";
            else msg = $"{nm}  -  press {Plugin.SprayKey.Value} to spray  ({Plugin.MenuKey.Value} to change)";
        }
        GUI.Box(new Rect(Screen.width / 2f - 240, Screen.height - 80, 480, 28), msg);
    }

    private void DrawMenu()
    {
        // The panel is a fixed 400x500 box centred on the screen; tabs and the scroll area are
        // laid out inside it.
        var area = new Rect(Screen.width / 2 - 200, Screen.height / 2 - 250, 400, 500);
        GUI.Box(area, $"Spray menu  -  pick one, then press {Plugin.SprayKey.Value}");

        float tw = (area.width - 20) / 2f;
        // Switching tabs resets the scroll position, since the two lists differ in length.
        if (GUI.Button(new Rect(area.x + 10, area.y + 28, tw, 28), tab == 0 ? "[ Sprays ]" : "Sprays")) { tab = 0; scroll = Vector2.zero; }
        if (GUI.Button(new Rect(area.x + 10 + tw, area.y + 28, tw, 28), tab == 1 ? "[ Sounds ]" : "Sounds")) { tab = 1; scroll = Vector2.zero; }

        GUILayout.BeginArea(new Rect(area.x + 10, area.y + 62, area.width - 20, area.height - 72));
        scroll = GUILayout.BeginScrollView(scroll);

        if (tab == 0) DrawSprays(); else DrawSounds();

        GUILayout.EndScrollView();
        if (GUILayout.Button("Close")) SetMenu(false);
        GUILayout.EndArea();
    }

    private void DrawSprays()
    {
        var current = armed != null ? armed.Path : "";
        if (files.Length == 0)
        {
            GUILayout.Label("No images in:\n" + Plugin.SprayDir + "\n(png, jpg, gif, bmp)");
        }
        foreach (var path in files)
        {
            // "* " marks the spray that is currently armed.
            var label = (path == current ? "* " : "") + Path.GetFileName(path);
            if (GUILayout.Button(label, GUILayout.Height(32)))
            {
                Arm(path);
                SetMenu(false); // getting out of the way so you can aim and press the spray key
            }
        }
    }

    private void DrawSounds()
    {
        // "" is the built-in default sound.
        var current = selectedSound;
        // The default entry selects key "", which is the sound Start loads from the plugin folder.
        if (GUILayout.Button((current == "" ? "* " : "") + "Default (spray sound)", GUILayout.Height(32))) SelectSound("");
        foreach (var p in soundFiles)
        {
            var name = Path.GetFileName(p);
            if (GUILayout.Button((name == current ? "* " : "") + name, GUILayout.Height(32))) SelectSound(name);
        }
        if (soundFiles.Length == 0) GUILayout.Label("Put .ogg / .wav / .mp3 files in:\n" + Plugin.SoundDir);
    }

    /// <summary>
    /// Saves the choice to config and plays the flat 2D holder as a preview. If the sound is still
    /// loading, only a warning is logged; later sprays still carry the name.
    /// </summary>
    private void SelectSound(string name)
    {
        selectedSound = name;
        Plugin.SelectedSound.Value = name;
        var a = GetHolder(name);
        if (a != null && a.clip != null) a.Play();
        else Plugin.Instance.Log.LogWarning($"Sound '{name}' isn't loaded (yet).");
    }

    private void Hud(string msg)
    {
        hudMsg = msg;
        hudUntil = Time.time + 2f;
    }

    /// <summary>
    /// Reuses a prepared image only when its path, last-write time and ready state all match.
    /// Otherwise a fresh Prepared is armed at once and shows "Loading...", then filled in either
    /// now or later by PollJpg. A file whose timestamp can't be read leaves the current selection
    /// unchanged.
    /// </summary>
    private void Arm(string path)
    {
        DateTime stamp;
        try { stamp = File.GetLastWriteTimeUtc(path); } catch { return; }
        if (prepared.TryGetValue(path, out var cached) && cached.Stamp == stamp && cached.Ready)
        {
            armed = cached;
            hudMsg = null;                  // back to the normal "armed" message (lingers 6s)
            hudUntil = Time.time + 6f;
        }
        else
        {
            var tent = new Prepared { Path = path, Stamp = stamp };
            // Replaces any older entry for this path, including one that is still loading or has
            // failed.
            prepared[path] = tent;
            armed = tent;
            hudMsg = null;
            hudUntil = Time.time + 6f;

            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception e) { Plugin.Instance.Log.LogWarning($"Can't read {path}: {e.Message}"); tent.Failed = true; return; }

            if (ImageDecoders.IsJpeg(bytes))
            {
                // Decoded via Unity's texture loader instead, asynchronously.
                StartJpg(tent);
                return;
            }

            // 4096 is the size bound for decoded images; PollJpg applies the same limit to JPEGs.
            if (!ImageDecoders.TryDecode(bytes, 4096, out int ow, out int oh, out var opx, out string err))
            {
                Plugin.Instance.Log.LogWarning($"Can't decode {Path.GetFileName(path)}: {err}");
                tent.Failed = true;
                return;
            }

            // Only a real PNG keeps its raw bytes, so Finish can send it unchanged; every other
            // format is re-encoded.
            Finish(tent, ow, oh, opx, ImageDecoders.IsPng(bytes) ? bytes : null);
        }
    }

    // JPEG -> texture through 'UnityWebRequestTexture.GetTexture' on the local file, asynchronously; finished in PollJpg.
    private void StartJpg(Prepared p)
    {
        try
        {
            // Shouldn't happen (only the armed spray's in flight at a time, and it gets polled before you can arm another) - but safer to abort a stale one than leak an undisposed request.
            if (jpgReq != null) { try { jpgReq.Abort(); jpgReq.Dispose(); } catch { } jpgReq = null; }
            // The local path is turned into an absolute file URI so Unity's web request can load
            // it from disk.
            jpgReq = UnityWebRequestTexture.GetTexture(new Uri(Path.GetFullPath(p.Path)).AbsoluteUri);
            jpgReq.SendWebRequest();
            jpgTarget = p;
        }
        catch (Exception e)
        {
            Plugin.Instance.Log.LogWarning($"JPEG load failed to start: {e.Message}");
            p.Failed = true;
        }
    }

    private void PollJpg()
    {
        // Does nothing until the request completes. The fields are then cleared before processing,
        // so each request is handled exactly once whatever the outcome.
        if (jpgReq == null || !jpgReq.isDone) return;
        var req = jpgReq;
        var target = jpgTarget;
        jpgReq = null;
        jpgTarget = null;
        try
        {
            if (req.result != UnityWebRequest.Result.Success)
            {
                Plugin.Instance.Log.LogWarning($"JPEG load failed: {req.error}");
                target.Failed = true;
                return;
            }
            var t = DownloadHandlerTexture.GetContent(req);
            int w = t.width, h = t.height;
            if (w < 1 || h < 1 || w > 4096 || h > 4096)
            {
                // Same size bound as the other image formats, checked after Unity's decode.
                UnityEngine.Object.Destroy(t);
                target.Failed = true;
                Plugin.Instance.Log.LogWarning($"JPEG too large: {w}x{h}");
                return;
            }
            // Only the pixels are kept; the Unity texture is destroyed, and Finish builds its own
            // texture at the size it sends.
            Color32[] opx = t.GetPixels32();
            UnityEngine.Object.Destroy(t);
            Finish(target, w, h, opx, rawPng: null);
        }
        catch (Exception e)
        {
            Plugin.Instance.Log.LogWarning($"JPEG decode failed: {e.Message}");
            target.Failed = true;
        }
        finally
        {
            req.Dispose();
        }
    }

    /// <summary>
    /// Produces the PNG to send, its hash, and a texture drawn from the same pixels. An original
    /// PNG with both sides at most 384 px and at most 49152 bytes is used as is. Otherwise up to 8
    /// resize-and-encode attempts run, and the first one under 49152 bytes wins.
    /// </summary>
    private void Finish(Prepared p, int ow, int oh, Color32[] opx, byte[] rawPng)
    {
        byte[] pngSend = null;
        int w = ow, h = oh;

        var shrunk = opx; // default: pixels of the small image to use, may stay the original

        void UseResult(byte[] png, int iw, int ih, Color32[] pix) { pngSend = png; w = iw; h = ih; shrunk = pix; }

        if (rawPng != null && Math.Max(ow, oh) <= MaxDim && rawPng.Length <= MaxImageBytes)
        {
            pngSend = rawPng; // already small & light - send the original file untouched
        }
        else
        {
            // Shrink and retry until it fits the packet budget.
            int maxDim = MaxDim;
            // maxDim goes 384, 288, 216, 162, 121, 90, 67, 50, truncated at each step. The "maxDim
            // >= 16" check never stops the loop before the eighth attempt.
            for (int attempt = 0; attempt < 8 && maxDim >= 16; attempt++, maxDim = (int)(maxDim * 0.75f))
            {
                // Example: a 1000x500 image at maxDim 384 gives s = 0.384, so it is resized to
                // 384x192. A 200x100 image gives s = 1, so the first attempt re-encodes it at full
                // size.
                float s = Mathf.Min(1f, (float)maxDim / Math.Max(ow, oh));
                int nw = Math.Max(1, (int)(ow * s)), nh = Math.Max(1, (int)(oh * s));
                var resized = PngCodec.Resize(opx, ow, oh, nw, nh);
                var png = PngCodec.Encode(nw, nh, resized);
                if (png.Length <= MaxImageBytes) { UseResult(png, nw, nh, resized); break; }
            }
        }

        // Every attempt stayed over budget, so the spray is marked Failed and cannot be fired.
        if (pngSend == null)
        {
            Plugin.Instance.Log.LogWarning($"Couldn't shrink {Path.GetFileName(p.Path)} small enough to send.");
            p.Failed = true;
            return;
        }

        p.Png = pngSend;
        // Textures are keyed by content hash, so two files with identical output share one texture
        // and one material.
        p.Hash = Hash(pngSend);
        if (!textures.ContainsKey(p.Hash)) textures[p.Hash] = MakeTexture(w, h, shrunk);
        // Kept so that an MsgRequest for this hash can be answered.
        pngBytes[p.Hash] = pngSend;
        p.Ready = true;
    }

    private void TrySpray()
    {
        // The checks run in order: nothing armed, load failed, still loading, then the cooldown.
        // Only the first three show a HUD message; the cooldown returns silently.
        if (armed == null) { Hud($"Press {Plugin.MenuKey.Value} and pick a spray first"); return; }
        if (armed.Failed) { Hud("That image couldn't be loaded (see log)"); return; }
        if (!armed.Ready) { Hud("Still loading..."); return; }
        if (Time.time - lastSpray < Plugin.Cooldown.Value) return;

        var cam = Camera.main;
        if (cam == null) return;
        // The ray uses all layers (~0), ignores triggers, and is limited to Plugin.MaxRange.
        if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out var hit, Plugin.MaxRange.Value, ~0, QueryTriggerInteraction.Ignore))
        {
            Hud("No surface in range");
            return;
        }

        lastSpray = Time.time;
        // On floors and ceilings (|normal.y| > 0.95) world up is nearly parallel to the normal and
        // can't orient the quad. The camera's up is used instead, so the image lines up with the
        // view.
        var up = Mathf.Abs(hit.normal.y) > 0.95f ? cam.transform.up : Vector3.up;
        var spray = new PendingSpray
        {
            Pos = hit.point,
            Normal = hit.normal,
            Up = up,
            Size = Plugin.SprayWorldSize.Value,
            Owner = myId,
            Seq = ++mySeq,
            Sound = selectedSound
        };

        // Send the image first (once per session, per hash), then the spray referencing it.
        if (sentHashes.Add(armed.Hash))
            net.Broadcast(WriteImage(armed.Hash, armed.Png));
        net.Broadcast(WriteSpray(armed.Hash, spray));
        // The local copy is placed here only when net is not a NullNet.
        if (net is not NullNet)
            PlaceSpray(armed.Hash, spray);
    }

    /// <summary>
    /// When the texture is known, this plays the sound and builds the quad. Otherwise the spray is
    /// queued under its hash, and only the first queued spray sends a request. HandlePacket replays
    /// the queue when the image arrives.
    /// </summary>
    private void PlaceSpray(string hash, PendingSpray s)
    {
        if (!textures.TryGetValue(hash, out var tex))
        {
            // Don't have the image yet: ask once, queue the spray.
            if (!pending.TryGetValue(hash, out var list)) pending[hash] = list = new List<PendingSpray>();
            if (list.Count == 0) net.Broadcast(WriteRequest(hash));
            list.Add(s);
            return;
        }

        PlayAt(s.Sound, s.Pos);

        var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // Removing the quad's collider keeps sprays out of physics and out of later spray
        // raycasts.
        Destroy(go.GetComponent<Collider>());
        go.name = "Spray";
        // Keeps the image's proportions. Example: a 384x192 texture with Size 1 gives a quad 2
        // wide and 1 high.
        float aspect = (float)tex.width / tex.height;
        // Lifted 0.01 along the normal so the quad doesn't z-fight with the surface it sits on.
        go.transform.position = s.Pos + s.Normal * 0.01f;
        // The forward axis points into the surface, so the quad's visible face looks out of it,
        // with its top toward s.Up.
        go.transform.rotation = Quaternion.LookRotation(-s.Normal, s.Up);
        go.transform.localScale = new Vector3(s.Size * aspect, s.Size, 1f);
        var r = go.GetComponent<MeshRenderer>();
        if (!materials.TryGetValue(hash, out var mat)) materials[hash] = mat = MakeMaterial(tex);
        r.material = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;

        float life = Plugin.Lifetime.Value;
        active.Add(new ActiveSpray
        {
            Go = go,
            Owner = s.Owner,
            Seq = s.Seq,
            Expires = life > 0 ? Time.time + life : float.PositiveInfinity
        });

        // Runs after the add, so the new spray counts toward the cap and the owner's oldest ones
        // are trimmed.
        EnforceCap(s.Owner);
    }

    /// <summary>
    /// Builds the shared base material on first use and returns a copy with the texture assigned.
    /// </summary>
    private Material MakeMaterial(Texture2D tex)
    {
        if (baseMat == null)
        {
            // Transparent + unlit: the first of these shaders that exists in the build.
            var candidates = new[] { "Universal Render Pipeline/Unlit", "Sprites/Default", "Unlit/Transparent" };
            Shader sh = null;
            foreach (var n in candidates) { sh = Shader.Find(n); if (sh != null) break; }
            if (sh == null)
            {
                Plugin.Instance.Log.LogError("No usable shader found (stripped from build?)");
                sh = Shader.Find("Hidden/InternalErrorShader");
            }
            baseMat = new Material(sh);
            // Only for URP Unlit: sets the surface to transparent with alpha blending, no depth
            // writes and no culling, so the quad shows from both sides.
            if (sh.name.StartsWith("Universal"))
            {
                // Make it transparent, like Sprites/Default by default.
                baseMat.SetFloat("_Surface", 1f); // Transparent
                baseMat.SetFloat("_Blend", 0f);
                baseMat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                baseMat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                baseMat.SetFloat("_ZWrite", 0f);
                baseMat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
                baseMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                baseMat.SetOverrideTag("RenderType", "Transparent");
            }
            // 3000 is Unity's Transparent render queue.
            baseMat.renderQueue = 3000;
        }
        var m = new Material(baseMat);
        m.mainTexture = tex;
        // URP shaders read the texture from _BaseMap rather than only from mainTexture, so it is
        // set when present.
        if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
        return m;
    }

    // --- networking ---
    private void HandlePacket(byte[] data)
    {
        try
        {
            using var br = new BinaryReader(new MemoryStream(data));
            byte type = br.ReadByte();
            string hash = br.ReadString();
            switch (type)
            {
                case MsgImage:
                {
                    int n = br.ReadInt32();
                    // Images with a bad length, or for a hash that already has a texture, are
                    // dropped before any bytes are read.
                    if (n <= 0 || n > MaxImageBytes || textures.ContainsKey(hash)) return;
                    var bytes = br.ReadBytes(n);
                    // The content must hash to the hash it claims, so a mismatched image can't be
                    // stored under another key.
                    if (Hash(bytes) != hash) return;
                    var t = Decode(bytes);
                    if (t == null) return;
                    textures[hash] = t;
                    pngBytes[hash] = bytes;
                    // Flushes the sprays that were waiting for this image; each one now finds the
                    // texture in PlaceSpray.
                    if (pending.TryGetValue(hash, out var queued))
                    {
                        foreach (var s in queued) PlaceSpray(hash, s);
                        pending.Remove(hash);
                    }
                    break;
                }
                case MsgSpray:
                {
                    var s = new PendingSpray
                    {
                        Pos = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()),
                        Normal = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()),
                        Up = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()),
                        Size = Mathf.Clamp(br.ReadSingle(), 0.1f, 3f),
                        Owner = br.ReadInt32(),
                        Seq = br.ReadInt32(),
                        Sound = SafeSoundName(br.ReadString())
                    };
                    PlaceSpray(hash, s);
                    break;
                }
                case MsgDelete:
                {
                    int owner = br.ReadInt32();
                    int seq = br.ReadInt32();
                    RemoveSpray(owner, seq);
                    break;
                }
                case MsgRequest:
                {
                    // Any client that holds the bytes answers a request, not only the original
                    // sender.
                    if (pngBytes.TryGetValue(hash, out var b))
                        net.Broadcast(WriteImage(hash, b));
                    break;
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Instance.Log.LogWarning($"Bad spray packet: {e.Message}");
        }
    }

    /// <summary>
    /// Layout: type, hash, Int32 length, then raw bytes. This matches what the MsgImage case reads.
    /// </summary>
    private static byte[] WriteImage(string hash, byte[] png)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write(MsgImage); bw.Write(hash); bw.Write(png.Length); bw.Write(png);
        return ms.ToArray();
    }

    private static byte[] WriteRequest(string hash)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write(MsgRequest); bw.Write(hash);
        return ms.ToArray();
    }

    private static byte[] WriteDelete(int owner, int seq)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        // An empty hash fills the slot every packet starts with, so HandlePacket can read the
        // header the same way for deletes.
        bw.Write(MsgDelete); bw.Write(""); bw.Write(owner); bw.Write(seq);
        return ms.ToArray();
    }

    /// <summary>
    /// The field order must match the MsgSpray reader: three Vector3s as x,y,z floats, then size,
    /// owner, seq and sound name.
    /// </summary>
    private static byte[] WriteSpray(string hash, PendingSpray s)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write(MsgSpray);
        bw.Write(hash);
        foreach (var v in new[] { s.Pos, s.Normal, s.Up })
        {
            bw.Write(v.x); bw.Write(v.y); bw.Write(v.z);
        }
        bw.Write(s.Size);
        bw.Write(s.Owner);
        bw.Write(s.Seq);
        bw.Write(s.Sound ?? "");
        return ms.ToArray();
    }

    /// <summary>
    /// Finds your newest own spray by scanning from the end, removes it locally, and broadcasts its
    /// owner and seq so other clients remove it too.
    /// </summary>
    private void DeleteLast()
    {
        for (int i = active.Count - 1; i >= 0; i--)
        {
            if (active[i].Owner != myId) continue;
            var seq = active[i].Seq;
            if (active[i].Go != null) Destroy(active[i].Go);
            active.RemoveAt(i);
            net.Broadcast(WriteDelete(myId, seq));
            Hud("Removed your latest spray");
            return;
        }
        Hud("You have no sprays to remove");
    }

    /// <summary>
    /// Local only: nothing is broadcast. It also drops queued sprays, so images that arrive later
    /// place nothing.
    /// </summary>
    private void DeleteAll()
    {
        int n = active.Count;
        foreach (var s in active) if (s.Go != null) Destroy(s.Go);
        active.Clear();
        pending.Clear();
        Hud(n == 0 ? "No sprays to clear" : $"Cleared {n} spray(s) from your screen");
    }

    /// <summary>
    /// Removes the first entry matching both owner and seq. An unknown pair, such as one already
    /// expired, changes nothing.
    /// </summary>
    private void RemoveSpray(int owner, int seq)
    {
        for (int i = 0; i < active.Count; i++)
        {
            if (active[i].Owner == owner && active[i].Seq == seq)
            {
                if (active[i].Go != null) Destroy(active[i].Go);
                active.RemoveAt(i);
                return;
            }
        }
    }

    /// <summary>
    /// A cap of 0 or less disables the limit. Example: cap 3 with 5 sprays from this owner removes
    /// the owner's two oldest from the front of the list; other owners' entries are skipped.
    /// </summary>
    private void EnforceCap(int owner)
    {
        int cap = Plugin.MaxPerPlayer.Value;
        if (cap <= 0) return;
        int count = 0;
        foreach (var s in active) if (s.Owner == owner) count++;
        for (int i = 0; i < active.Count && count > cap; )
        {
            if (active[i].Owner == owner)
            {
                if (active[i].Go != null) Destroy(active[i].Go);
                active.RemoveAt(i);
                count--;
            }
            else i++;
        }
    }

    // --- sounds ---
    private static string[] ScanSounds()
    {
        try
        {
            var list = new List<string>();
            foreach (var p in Directory.GetFiles(Plugin.SoundDir, "*", SearchOption.AllDirectories))
            {
                var e = Path.GetExtension(p).ToLowerInvariant();
                if (e == ".ogg" || e == ".wav" || e == ".mp3") list.Add(p);
            }
            list.Sort();
            return list.ToArray();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Any extension other than .wav or .mp3 is loaded as Ogg Vorbis.
    /// </summary>
    private static AudioType TypeFor(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".wav" => AudioType.WAV,
            ".mp3" => AudioType.MPEG,
            _ => AudioType.OGGVORBIS
        };
    }

    // Async like the JPEG path: the finished request is turned into a holder by PollClips.
    private void LoadClip(string key, string path)
    {
        if (holders.ContainsKey(key) || clipReqs.ContainsKey(key)) return;
        try
        {
            var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(Path.GetFullPath(path)).AbsoluteUri, TypeFor(path));
            req.SendWebRequest();
            clipReqs[key] = req;
        }
        catch (Exception e) { Plugin.Instance.Log.LogWarning($"Could not start loading sound {path}: {e.Message}"); }
    }

    // Finalises in-flight clip loads into holders.
    private void PollClips()
    {
        if (clipReqs.Count == 0) return;
        // Finished keys are collected first, because removing from a dictionary while enumerating
        // it would throw.
        List<string> done = null;
        foreach (var kv in clipReqs)
            if (kv.Value.isDone) (done ??= new List<string>()).Add(kv.Key);
        if (done == null) return;
        foreach (var key in done)
        {
            var req = clipReqs[key];
            clipReqs.Remove(key);
            try
            {
                if (req.result == UnityWebRequest.Result.Success)
                {
                    var clip = DownloadHandlerAudioClip.GetContent(req);
                    if (clip != null)
                    {
                        clip.name = key == "" ? "default" : Path.GetFileNameWithoutExtension(key);
                        holders[key] = MakeHolder(clip);
                        Plugin.Instance.Log.LogInfo($"Loaded sound '{(key == "" ? "(default)" : key)}'");
                    }
                    else Plugin.Instance.Log.LogWarning($"Sound '{key}' decoded to a null clip.");
                }
                else Plugin.Instance.Log.LogWarning($"Sound '{key}' failed: {req.error}");
            }
            catch (Exception e) { Plugin.Instance.Log.LogWarning($"Sound '{key}' exception: {e.Message}"); }
            finally { req.Dispose(); }
        }
    }

    /// <summary>
    /// Holders are non-spatial sources under one hidden parent that survives scene loads. They
    /// store each clip and play menu previews.
    /// </summary>
    private AudioSource MakeHolder(AudioClip clip)
    {
        if (soundHost == null)
        {
            soundHost = new GameObject("SpraySoundHost");
            soundHost.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(soundHost);
        }
        var go = new GameObject("SprayClip_" + clip.name);
        go.transform.SetParent(soundHost.transform, false);
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.playOnAwake = false;
        src.spatialBlend = 0f; // flat (2D)
        return src;
    }

    // The holder for a sound name; falls back to the default holder if that specific one's missing.
    private AudioSource GetHolder(string name)
    {
        // Falls back to the default sound when the name is empty, unknown or unloaded. Returns
        // null only when the default isn't loaded either.
        if (!string.IsNullOrEmpty(name) && holders.TryGetValue(name, out var a) && a != null && a.clip != null) return a;
        return holders.TryGetValue("", out var d) && d != null && d.clip != null ? d : null;
    }

    /// <summary>
    /// Each spray gets its own temporary 3D source at the spray position, fading linearly from 1 to
    /// 30 units. It is destroyed half a second after the clip ends.
    /// </summary>
    private void PlayAt(string soundName, Vector3 pos)
    {
        try
        {
            var holder = GetHolder(soundName);
            if (holder == null)
            {
                Plugin.Instance.Log.LogInfo("No spray sound loaded (put spray.ogg next to the sprays folder, or pick one in the Sounds tab).");
                return;
            }
            var go = new GameObject("SprayPlay");
            go.transform.position = pos;
            var src = go.AddComponent<AudioSource>();
            src.clip = holder.clip;
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1f;
            src.maxDistance = 30f;
            src.volume = Mathf.Clamp01(Plugin.Volume.Value);
            src.Play();
            Destroy(go, holder.clip.length + 0.5f);
        }
        catch (Exception e) { Plugin.Instance.Log.LogWarning($"Spray sound failed: {e.Message}"); }
    }

    // Anyone can send anything as a name, so only accept sane-looking sound names
    private static string SafeSoundName(string n) => (!string.IsNullOrEmpty(n) && n.Length <= 100) ? n : "";

    /// <summary>
    /// SHA-1 as 40 uppercase hex characters with the dashes removed, cut to the first 16 (8 bytes).
    /// Senders and receivers must use this same form to match hashes.
    /// </summary>
    private static string Hash(byte[] b)
    {
        using var sha = SHA1.Create();
        return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").Substring(0, 16);
    }

    private static Texture2D Decode(byte[] png)
    {
        // Received images are limited to 1024 per side, tighter than the 4096 bound applied to
        // local files.
        if (!PngCodec.TryDecode(png, 1024, out int w, out int h, out var px, out string err))
        {
            Plugin.Instance.Log.LogWarning($"PNG decode failed: {err}");
            return null;
        }
        return MakeTexture(w, h, px);
    }

    private static Texture2D MakeTexture(int w, int h, Color32[] px)
    {
        // Mipmaps are generated and the texture stays readable. Clamp stops edge pixels from
        // sampling the opposite edge.
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: true);
        tex.SetPixels32(px);
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: false);
        tex.wrapMode = TextureWrapMode.Clamp;
        return tex;
    }
}
