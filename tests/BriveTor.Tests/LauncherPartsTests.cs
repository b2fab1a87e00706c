/*
 * Checks the launcher's smaller pieces: command-line parsing, game preferences written and read
 * back, the launcher's own settings file, and the rolling transfer rate behind the speed and
 * time-left figures. The preference and settings tests change shared state and restore it in
 * finally blocks.
 */
using BriveTor.App;

namespace BriveTor.Tests;

public class LauncherPartsTests
{
    [Fact]
    public void ConfigReadsEachOption()
    {
        var config = LauncherConfig.FromCommandLine(
            ["--lang", "ro", "--root", "games/here", "--updated", "--notes-preview", "n.json", "--notes-preview-new",
             "--manifest", "http://127.0.0.1:9/manifest.json", "--api", "http://127.0.0.1:9/api/"]);
        Assert.Equal("ro", config.Language);
        Assert.Equal(Path.GetFullPath("games/here"), config.InstallRoot);
        Assert.True(config.JustUpdated);
        Assert.Equal("n.json", config.NotesPreview);
        Assert.True(config.NotesPreviewNew);
        Assert.Equal(new Uri("http://127.0.0.1:9/manifest.json"), config.ManifestUri);
        Assert.Equal(new Uri("http://127.0.0.1:9/api/"), config.ApiUri);
        // No key option is passed, so this 32-byte key comes from the config's defaults.
        Assert.Equal(32, config.PublicKey.Length);

        // Language is null here even though "de" was passed, and the unset options give null or
        // false. The default manifest host is compared only past its first label.
        var plain = LauncherConfig.FromCommandLine(["--lang", "de"]);
        Assert.Null(plain.Language);
        Assert.Null(plain.InstallRoot);
        Assert.False(plain.JustUpdated);
        Assert.Equal("evvonex.example", string.Join(".", plain.ManifestUri.Host.Split('.').Skip(1)));
    }

    [Fact]
    public void GamePrefsWrittenAreReadBackThroughTheRegistry()
    {
        var before = GamePrefs.Load();
        // Flips the window mode whatever it was, so the write is always a real change.
        var changed = before with
        {
            Mode = before.Mode == GameWindowMode.Exclusive ? GameWindowMode.Windowed : GameWindowMode.Exclusive,
            Size = new DisplaySize(1600, 900),
            Quality = "graphics.ultra",
            Volumes = [0.25f, 0.5f, 0.75f, 1f, 0f],
        };
        try
        {
            // Only the difference from the stored prefs is written. The volumes are then compared
            // on their own, by content.
            GamePrefs.Write(changed.Changes(before));
            Assert.Equal(changed with { Volumes = [] }, GamePrefs.Load() with { Volumes = [] });
            Assert.Equal(changed.Volumes, GamePrefs.Load().Volumes);
        }
        finally
        {
            // Writes whatever takes the current prefs back to the original ones, so the machine
            // ends as it began.
            GamePrefs.Write(before.Changes(GamePrefs.Load()));
        }
    }

    [Fact]
    public void SettingsAreKeptAndADamagedFileGivesDefaults()
    {
        using var dir = new TempFolder();
        var saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir.Path);
        try
        {
            new LauncherSettings { Language = "ro", MinimiseOnPlay = true, InstallRoot = "/games", NotesSeen = "1.0.1" }.Save();
            var loaded = LauncherSettings.Load();
            Assert.Equal(("ro", true, "/games", "1.0.1"), (loaded.Language, loaded.MinimiseOnPlay, loaded.InstallRoot, loaded.NotesSeen));

            var file = Directory.GetFiles(dir.Path, "*.json", SearchOption.AllDirectories).Single();
            // A damaged file is not an error: Load gives defaults for every field.
            File.WriteAllText(file, "{ not json");
            var defaults = LauncherSettings.Load();
            Assert.Equal((null, false, null, null), (defaults.Language, defaults.MinimiseOnPlay, defaults.InstallRoot, defaults.NotesSeen));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
        }
    }

    [Fact]
    public void TransferRateGivesSpeedAndTimeLeftOnceKnown()
    {
        // Samples are (time in seconds, total bytes so far), and the window is five seconds wide.
        // A single sample gives no rate and no time left.
        var rate = new TransferRate(5);
        rate.Add(10, 0);
        Assert.Equal(0, rate.BytesPerSecond);
        Assert.Null(rate.Remaining(1000));

        rate.Add(11, 1000);
        rate.Add(12, 2000);
        // From (10 s, 0) to (12 s, 2000) is 2000 bytes in 2 s, so 1000 B/s. At that rate 3000
        // bytes left takes 3 s.
        Assert.Equal(1000, rate.BytesPerSecond);
        Assert.Equal(TimeSpan.FromSeconds(3), rate.Remaining(3000));

        // Only the last five seconds count: an early burst falls out of the window.
        rate.Add(20, 10_000);
        rate.Add(25, 12_500);
        // At 25 s only the samples from 20 s onward count: (12500 − 10000) / 5 s = 500 B/s.
        Assert.Equal(500, rate.BytesPerSecond);

        // A count that starts again forgets the old samples.
        rate.Add(26, 100);
        // The total fell from 12,500 to 100. With only the new sample left, no estimate can be
        // made.
        Assert.Null(rate.Remaining(1000));
    }
}
