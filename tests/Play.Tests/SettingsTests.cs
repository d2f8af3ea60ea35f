/*
 * Checks how SettingsService loads and saves the game's Config.cfg and ini files, and how saving
 * swaps texture, cursor and shadow files for chosen styles and later restores the originals. Also
 * checks how LauncherSettings clamps and normalises the values it is given. Each test places files
 * under the game root with GameRoot.Write and reads them back through Game.
 */
using SoldaLio.Launcher.Models;
using SoldaLio.Launcher.Services;

namespace Play.Tests;

public sealed class SettingsTests : GameRoot
{
    [Fact]
    public void LoadReadsConfigCfgAndTheIniScreenModeKeys()
    {
        // The stored settings are an empty JSON object, so the loaded values come from the game
        // files.
        File.WriteAllText(Paths.SettingsPath, "{}");
        Write("Config.cfg", "[Start]\nFps=120\nFullScreen=0\nScreenWidth=1280\nScreenHeight=720\n");
        Write("ini/GameSetUp.ini", "[ScreenMode]\nScrWidth=1600\nScrHeight=900\nFullScrType=1\n");

        var settings = new SettingsService(Paths).Load();

        // Config.cfg gives the frame rate. The ini ScreenMode keys win over Config.cfg for size
        // and mode, so the result is 1600x900 and FullScrType=1 makes it fullscreen despite
        // FullScreen=0.
        Assert.Equal((120, true, 1600, 900), (settings.Fps, settings.Fullscreen, settings.ScreenWidth, settings.ScreenHeight));
    }

    [Fact]
    public void SaveWritesTheConfigAndBothIniFiles()
    {
        // Saving splits the resolution "1024x768" into the width 1024 and height 768 written
        // below.
        var settings = new LauncherSettings { Fps = 90, Fullscreen = false, Resolution = "1024x768" };

        new SettingsService(Paths).Save(settings);

        Assert.Equal(["[Start]", "Fps=90", "FullScreen=0", "ScreenWidth=1024", "ScreenHeight=768", "WindowWidth=1024", "WindowHeight=768"],
            File.ReadAllLines(Game("Config.cfg")));
        foreach (var ini in new[] { "ini/DefaultGameSetup.ini", "ini/GameSetUp.ini" })
        {
            // Both ini files get identical lines.
            Assert.Equal(["[ScreenMode]", "ScreenModeRecord=2", "FullScrType=0", "ScrWidth=1024", "ScrHeight=768"], File.ReadAllLines(Game(ini)));
        }
        // The launcher's own settings file is saved too, as indented JSON.
        Assert.Contains("\"Fps\": 90", File.ReadAllText(Paths.SettingsPath));
    }

    [Fact]
    public void StylesReplaceTheTexturesAndOriginalRestoresTheFirstBackup()
    {
        // Textures 0 through 9 are written both in the base folder and in the Count-3 style
        // folder.
        for (var i = 0; i <= 9; i++)
        {
            Write($"c3/effect/CountB/countb{i}.dds", $"original {i}");
            Write($"c3/effect/CountB/Count-3/countb{i}.dds", $"count3 {i}");
        }
        foreach (var name in new[] { "Normal.ani", "Normal-Cursor.ani", "pk.ani", "pk-Cursor.ani" }) Write("data/Cursor/" + name, "original " + name);
        Write("data/Cursor/Normal4.ani", "main 4");
        Write("data/Cursor/PK2.ani", "pk 2");
        Write("data/pic/Shadow/simpleShadow.dds", "original shadow");
        Write("data/pic/Shadow/Shadow-5.dds", "shadow 5");
        var service = new SettingsService(Paths);
        var settings = new LauncherSettings { CountEffectStyle = "Count-3", MainCursorStyle = "Cursor-4", PkCursorStyle = "Cursor-2", ShadowPreset = "Shadow-5" };

        service.Save(settings);

        Assert.Equal("count3 7", File.ReadAllText(Game("c3/effect/CountB/countb7.dds")));
        // After saving, the copy under the Count folder also holds the chosen style's bytes.
        Assert.Equal("count3 7", File.ReadAllText(Game("c3/effect/CountB/Count/countb7.dds")));
        // Cursor-4 puts Normal4.ani into both main cursor files, and Cursor-2 puts PK2.ani into
        // both PK cursor files.
        Assert.Equal(["main 4", "main 4", "pk 2", "pk 2"], new[] { "Normal.ani", "Normal-Cursor.ani", "pk.ani", "pk-Cursor.ani" }.Select(name => File.ReadAllText(Game("data/Cursor/" + name))));
        Assert.Equal("shadow 5", File.ReadAllText(Game("data/pic/Shadow/simpleShadow.dds")));

        // Original for each style and Shadow-0 for the shadow put the first game files back, as
        // the asserts below check.
        settings.CountEffectStyle = settings.MainCursorStyle = settings.PkCursorStyle = "Original";
        settings.ShadowPreset = "Shadow-0";
        service.Save(settings);

        Assert.Equal("original 7", File.ReadAllText(Game("c3/effect/CountB/countb7.dds")));
        Assert.Equal("original Normal.ani", File.ReadAllText(Game("data/Cursor/Normal.ani")));
        Assert.Equal("original pk-Cursor.ani", File.ReadAllText(Game("data/Cursor/pk-Cursor.ani")));
        Assert.Equal("original shadow", File.ReadAllText(Game("data/pic/Shadow/simpleShadow.dds")));
    }

    [Fact]
    public void LauncherSettingsClampAndNormaliseWhatTheyAreGiven()
    {
        var settings = new LauncherSettings { Fps = 500, MusicVolume = -5, Resolution = "800X100" };

        // Fps 500 is clamped to 200 and volume -5 to 0. "800X100" comes out as "800x480".
        Assert.Equal((200, 0, "800x480"), (settings.Fps, settings.MusicVolume, settings.Resolution));
        // A value with three parts is not taken, so the previous resolution stays.
        settings.Resolution = "1280x720x1";
        Assert.Equal("800x480", settings.Resolution);
        settings.MainCursorStyle = "cursor-7";
        settings.PkCursorStyle = "Cursor-11";
        settings.ShadowPreset = "shadow-37";
        settings.CursorStyle = "raven";
        // Casing is normalised. Cursor-11 is not accepted for the PK cursor and becomes Original,
        // while Shadow-37 is kept.
        Assert.Equal(("Cursor-7", "Original", "Shadow-37", "Raven"), (settings.MainCursorStyle, settings.PkCursorStyle, settings.ShadowPreset, settings.CursorStyle));
    }
}
