using BigWalkSprays;
using StbImageWriteSharp;
using UnityEngine;
using Xunit;
using static Game;

public class SprayTests
{
    [Fact]
    public void LoadBindsSettingsMakesFoldersAndStartsTheManager()
    {
        Start("[Sprays]\nMaxRange = 9\n", defaultSound: true);
        Assert.Equal(9f, Plugin.MaxRange.Value);
        Assert.Equal(1f, Plugin.SprayWorldSize.Value);
        Assert.Equal(KeyCode.F3, Plugin.MenuKey.Value);
        Assert.Contains("WorldSize = 1", File.ReadAllText(Cfg));
        Assert.True(Directory.Exists(SprayDir) && Directory.Exists(SoundDir));
        Assert.Contains("Sprays loaded. Images: " + SprayDir + " | Sounds: " + SoundDir, Log[0]);
        Assert.Single(Engine.Scene, g => g.GetComponent<SprayManager>() != null);
        Assert.Contains(Log, l => l.EndsWith("Loaded sound '(default)'")); // Start found spray.wav
    }

    [Fact]
    public void MenuListsImagesAndAPickedPngIsSprayedOnTheWall()
    {
        Start("[Sprays]\nCooldownSeconds = 0\n");
        Press(KeyCode.F3);
        Assert.Contains(GUI.Drawn, d => d.StartsWith("label: No images in:"));
        var px = Pixels(64, 32);
        AddFile("sub/b.png", PngCodec.Encode(64, 32, px));
        AddFile("a.gif", new byte[0]);
        AddFile("notes.txt", new byte[1]);
        Click("Close");
        Press(KeyCode.F3);
        Assert.Equal(new[] { "button: a.gif", "button: b.png" }, GUI.Drawn.Where(d => d.Contains(".")));
        Click("b.png");
        Assert.Equal("b.png  -  press F to spray  (F3 to change)", Hud);
        Press(KeyCode.F);
        var spray = Assert.Single(Sprays);
        Assert.Equal("(0.00, 0.00, 1.99)", spray.transform.position.ToString());
        Assert.Equal("(2.00, 1.00, 1.00)", spray.transform.localScale.ToString());
        Assert.Equal(1f, spray.transform.rotation.forward.z); // facing out of the wall
        Assert.Null(spray.GetComponent<Collider>());
        var tex = spray.GetComponent<MeshRenderer>().material.mainTexture;
        Assert.Equal(px, tex.GetPixels32());
    }

    [Fact]
    public void APickedJpegIsSprayedThroughTheTextureLoader()
    {
        Start("[Sprays]\nCooldownSeconds = 0\n");
        var rgba = Enumerable.Repeat(new byte[] { 200, 30, 30, 255 }, 40 * 20).SelectMany(b => b).ToArray();
        var jpg = new MemoryStream();
        new ImageWriter().WriteJpg(rgba, 40, 20, ColorComponents.RedGreenBlueAlpha, jpg, 90);
        AddFile("red.jpg", jpg.ToArray());
        Pick("red.jpg");
        Frame();
        Press(KeyCode.F);
        var tex = Assert.Single(Sprays).GetComponent<MeshRenderer>().material.mainTexture;
        Assert.Equal((40, 20), (tex.width, tex.height));
        Assert.InRange(tex.GetPixels32()[0].r, 190, 210);
    }

    [Fact]
    public void DeleteLastRemovesTheNewestAndDeleteAllClearsTheRest()
    {
        Start("[Sprays]\nCooldownSeconds = 0\n");
        AddFile("a.png", PngCodec.Encode(4, 4, Pixels(4, 4)));
        Pick("a.png");
        Press(KeyCode.C);
        Assert.Equal("You have no sprays to remove", Hud);
        for (int i = 0; i < 3; i++) Press(KeyCode.F);
        var made = Sprays;
        Assert.Single(made.Select(g => g.GetComponent<MeshRenderer>().material).Distinct()); // one material per image, not per spray
        Press(KeyCode.C);
        Assert.Equal(made.Take(2), Sprays);
        Assert.Equal("Removed your latest spray", Hud);
        Press(KeyCode.V);
        Assert.Empty(Sprays);
        Assert.Equal("Cleared 2 spray(s) from your screen", Hud);
    }

    [Fact]
    public void SpraysExpireAfterTheirLifetimeAndTheCapRemovesTheOldest()
    {
        Start("[Sprays]\nCooldownSeconds = 0\nSprayLifetimeSeconds = 1\nMaxSpraysPerPlayer = 2\n");
        AddFile("a.png", PngCodec.Encode(4, 4, Pixels(4, 4)));
        Pick("a.png");
        for (int i = 0; i < 3; i++) Press(KeyCode.F);
        Assert.Equal(2, Sprays.Count);
        Wait(0.9f);
        Assert.Equal(2, Sprays.Count);
        Wait(0.2f);
        Assert.Empty(Sprays);
    }

    [Fact]
    public void SprayErrorsAreShownOnTheHud()
    {
        Start("[Sprays]\nMaxRange = 1\n");
        Press(KeyCode.F);
        Assert.Equal("Press F3 and pick a spray first", Hud);
        AddFile("broken.png", new byte[] { 1, 2, 3 });
        AddFile("big.png", PngCodec.Encode(600, 300, Pixels(600, 300)));
        Pick("broken.png");
        Assert.Equal("Couldn't load broken.png (see log)", Hud);
        Press(KeyCode.F);
        Assert.Equal("That image couldn't be loaded (see log)", Hud);
        Pick("big.png");
        Wait(3);
        Press(KeyCode.F);
        Assert.Equal("No surface in range", Hud);

        Start(); // the default 3 s cooldown, and a 4 m range
        AddFile("big.png", PngCodec.Encode(600, 300, Pixels(600, 300)));
        Pick("big.png");
        Press(KeyCode.F);
        Assert.Empty(Sprays);
        Wait(3);
        Press(KeyCode.F);
        Press(KeyCode.F);
        var tex = Assert.Single(Sprays).GetComponent<MeshRenderer>().material.mainTexture;
        Assert.True(tex.width <= 384 && tex.width == 2 * tex.height, $"{tex.width}x{tex.height}"); // shrunk to fit 48 KiB
    }
}
