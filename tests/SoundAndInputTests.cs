using BigWalkSprays;
using UnityEngine;
using Xunit;
using static Game;

public class SoundAndInputTests
{
    [Fact]
    public void APickedSoundIsSavedPreviewedAndPlayedWhereTheSprayLands()
    {
        Start("[Sprays]\nCooldownSeconds = 0\n", defaultSound: true);
        AddFile("boom.ogg", new byte[] { 1 }, SoundDir);
        AddFile("hiss.wav", new byte[] { 1 }, SoundDir);
        AddFile("bad.mp3", new byte[0], SoundDir);
        AddFile("a.png", PngCodec.Encode(4, 4, Pixels(4, 4)));
        Press(KeyCode.F3);
        Click("Sounds");
        Assert.Equal(new[] { "button: * Default (spray sound)", "button: bad.mp3", "button: boom.ogg", "button: hiss.wav" }, GUI.Drawn.Skip(3).Take(4));
        Assert.Contains(Log, l => l.Contains("Sound 'bad.mp3' failed: empty audio file"));
        Click("hiss");
        Assert.Contains("SelectedSound = hiss.wav", File.ReadAllText(Cfg));
        var preview = Assert.Single(AudioSource.Started);
        Assert.Equal(("hiss", 0f), (preview.clip.name, preview.spatialBlend));
        Click("Sprays");
        Click("a.png");
        Press(KeyCode.F);
        var played = AudioSource.Started[^1];
        Assert.Equal(("hiss", 1f, true), (played.clip.name, played.spatialBlend, played.isPlaying));
        Assert.Equal("(0.00, 0.00, 2.00)", played.transform.position.ToString()); // the hit point on the wall

        Start("[Sprays]\nCooldownSeconds = 0\n[Sounds]\nSelectedSound = gone.ogg\nVolume = 0.5\n", defaultSound: true);
        AddFile("a.png", PngCodec.Encode(4, 4, Pixels(4, 4)));
        Pick("a.png");
        Press(KeyCode.F);
        Assert.Equal(("default", 0.5f), (AudioSource.Started[^1].clip.name, AudioSource.Started[^1].volume));
    }

    [Fact]
    public void TheMenuKeepsTheCursorFreeAndTheControlsOffUntilClosed()
    {
        Start();
        Press(KeyCode.F3);
        Frame(); // the game writes Locked and hidden every frame
        Assert.Equal((CursorLockMode.None, true, false), (Cursor.lockState, Cursor.visible, Player.controllers.maps.Enabled));
        Click("Close");
        Assert.Equal((CursorLockMode.Locked, false, true), (Cursor.lockState, Cursor.visible, Player.controllers.maps.Enabled));
        Frame();
        Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
    }
}
