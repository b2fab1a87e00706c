/*
 * Checks the rules applied to untrusted input and stored data: manifest validation, relative path
 * safety, version parsing, patch-note limits and reading, game settings decoding and change lists,
 * the news feed, install folder choice, game log arguments, and unpacking and swapping an app
 * bundle from a zip. Inputs are built inline and compared with exact expected values, so these
 * cases spell out precisely what passes and what is refused.
 */
using System.IO.Compression;
using System.Text.Json;

namespace BriveTor.Tests;

public class RulesTests
{
    private static readonly string Sha = new('a', 64);

    /// <summary>
    /// Builds one entry that passes validation on its own, with 64 lowercase hex digits as its
    /// hash. Its name hides System.IO.File, which is why the zip tests below write System.IO.File
    /// in full.
    /// </summary>
    private static ManifestFile File(string path) => new() { Path = path, Size = 1, BlobSize = 1, Sha256 = Sha, Blob = "1.0.0/files/aa/" + Sha };

    [Fact]
    public void ManifestValidationRefusesWhatCannotBeTrusted()
    {
        var good = new ReleaseManifest { Version = "1.0.0", Files = [File("Evvonex.exe"), File("Data/a.bin")] };
        // The baseline must pass, so each Refused case below tests exactly one change.
        good.Validate();

        // Each case is matched on a phrase of the message, so it only counts when it fails for the
        // stated reason.
        void Refused(ReleaseManifest manifest, string words) =>
            Assert.Contains(words, Assert.Throws<InvalidManifestException>(() => manifest.Validate()).Message);

        Refused(good with { Files = [File("Evvonex.exe"), File("../x.dll")] }, "not a safe relative path");
        Refused(good with { Files = [File("Evvonex.exe"), File(".Evvonex/state.json")] }, "launcher's own folder");
        // Paths are compared ignoring case, so two names differing only in case count as listed
        // twice.
        Refused(good with { Files = [File("Evvonex.exe"), File("evvonex.EXE")] }, "listed twice");
        Refused(good with { Executable = "Game.exe" }, "not one of the listed files");
        // The same hash in uppercase is refused, so hashes must be lowercase hex.
        Refused(good with { Files = [File("Evvonex.exe") with { Sha256 = Sha.ToUpperInvariant() }] }, "no valid SHA-256");
        Refused(good with { Files = [File("Evvonex.exe") with { Encoding = "br" }] }, "unknown encoding");
        Refused(good with { Version = "1.0" }, "not of the form 1.2.3");
        // A launcher entry without a launcherVersion beside it is refused.
        Refused(good with { Launcher = File("BriveTor.exe") }, "launcherVersion");
        // Broken JSON surfaces as InvalidManifestException, not as a JSON parser error.
        Assert.Throws<InvalidManifestException>(() => ReleaseManifest.Parse("{"u8));
    }

    [Fact]
    public void SafePathsKeepEveryPathUnderItsRoot()
    {
        Assert.True(SafePaths.IsSafeRelative("Data/Managed/a.dll"));
        // Refused: null and empty, rooted paths, empty, "." or ".." segments, backslashes, drive
        // prefixes, control characters and a trailing slash.
        foreach (var bad in new[] { null, "", "/etc/passwd", "a//b", "a/./b", "a/../b", "..", "a\\b", "C:x", "a\tb", "a/" })
            Assert.False(SafePaths.IsSafeRelative(bad), bad);

        var root = Path.GetTempPath();
        // Resolve gives the full path with platform separators. A path that climbs out of the root
        // throws.
        Assert.Equal(Path.Combine(Path.GetFullPath(root), "Data", "a.dll"), SafePaths.Resolve(root, "Data/a.dll"));
        Assert.Throws<InvalidManifestException>(() => SafePaths.Resolve(root, "../outside"));
    }

    [Fact]
    public void VersionsAreThreeWholeNumbers()
    {
        Assert.Equal(new Version(1, 20, 3), Versions.Parse("1.20.3"));
        // Exactly three parts of digits only; signs, spaces, suffixes, extra or missing parts and
        // empty parts all give null.
        foreach (var bad in new[] { null, "", "1.2", "1.2.3.4", "1.2.x", "-1.2.3", " 1.2.3", "1.2.3-beta", "1..3" })
            Assert.Null(Versions.Parse(bad));
    }

    /// <summary>
    /// The items count lets a case go past the per-section limit.
    /// </summary>
    private static PatchNote Note(string version, int items = 1) => new()
    {
        Version = version,
        Date = "2026-01-02",
        En = new PatchNoteText { Title = "Title", Sections = [new PatchNoteSection { Heading = "Game", Items = Enumerable.Repeat("An item", items).ToList() }] },
    };

    [Fact]
    public void PatchNotesSourceIsCheckedAgainstItsLimits()
    {
        using var dir = new TempFolder();
        var path = dir.Write("notes.json", """{"date":"2026-01-02","en":{"title":"T","sections":[{"heading":"H","items":["I"]}]}}""");
        // A source without a version takes the one being published. One naming another version, or
        // broken JSON, throws ArgumentException.
        Assert.Equal("1.2.3", PatchNotesCodec.LoadSource(path, "1.2.3").Version);
        Assert.Throws<ArgumentException>(() => PatchNotesCodec.LoadSource(dir.Write("other.json", """{"version":"1.0.0","en":{"title":"T","sections":[{"heading":"H","items":["I"]}]}}"""), "1.2.3"));
        Assert.Throws<ArgumentException>(() => PatchNotesCodec.LoadSource(dir.Write("bad.json", "{"), null));

        Assert.Empty(PatchNotesCodec.Problems(Note("1.0.0")));
        // Problems come back in order, each prefixed with its language where it has one: the bad
        // date, 15 items against a cap of 14, markup in a title, and no sections.
        var problems = PatchNotesCodec.Problems(Note("1.0.0", items: 15) with { Date = "2 Jan", Ro = new PatchNoteText { Title = "<b>", Sections = [] } });
        Assert.Equal(
            ["date '2 Jan' is not yyyy-MM-dd", "en: section 1 has more than 14 items", "ro: the title has line breaks, control characters or markup (< >)", "ro: no sections"],
            problems);
        Assert.Contains("English notes (en) are required", PatchNotesCodec.Problems(new PatchNote { Version = "1.0.0" }));
    }

    [Fact]
    public void PatchNotesChainAndReadAreCapped()
    {
        // Yields 1.0.3, 1.0.2, 1.0.1: the given note is not listed twice, and the oldest falls
        // off.
        var chain = PatchNotesCodec.Chain(Note("1.0.3"), [Note("1.0.3"), Note("1.0.2"), Note("1.0.1"), Note("1.0.0")]);
        Assert.Equal(["1.0.3", "1.0.2", "1.0.1"], chain.Select(n => n.Version));

        var json = JsonDocument.Parse("""
            [ 42,
              {"version":"bad","en":{"title":"skipped"}},
              {"version":"1.0.4","date":"someday","en":{"title":"  Four\n\nlines  <b>"}},
              {"version":"1.0.3","ro":{"title":"Trei"}},
              {"version":"1.0.2","en":{"title":"Two"}},
              {"version":"1.0.1","en":{"title":"One"}} ]
            """).RootElement;
        // The number and the entry with a bad version are skipped, and three valid ones are kept.
        // The title's whitespace is trimmed and collapsed and its angle brackets dropped. A date
        // that does not parse becomes null.
        var read = PatchNotesCodec.Read(json);
        Assert.Equal(["1.0.4", "1.0.3", "1.0.2"], read.Select(n => n.Version));
        Assert.Equal("Four lines b", read[0].En!.Title);
        Assert.Null(read[0].Date);
        // With no English text, For("en") falls back to the Romanian one.
        Assert.Equal("Trei", read[1].For("en")!.Title);
        // A root that is not an array gives an empty list rather than an exception.
        Assert.Empty(PatchNotesCodec.Read(JsonDocument.Parse("{}").RootElement));

        var longItem = new string('x', 500);
        var capped = PatchNotesCodec.Read(JsonDocument.Parse("""[{"version":"1.0.0","en":{"title":"T","sections":[{"heading":"H","items":["LONG"]}]}}]""".Replace("LONG", longItem)).RootElement);
        // A 500-character item is cut to MaxItemLength, and the cut ends in an ellipsis.
        Assert.Equal(PatchNotesCodec.MaxItemLength, capped[0].En!.Sections[0].Items[0].Length);
        Assert.EndsWith("…", capped[0].En!.Sections[0].Items[0]);
    }

    [Fact]
    public void GameSettingsReadDefaultsAndWriteOnlyChanges()
    {
        // Stored values: the old fullscreen flag and no mode key, a volume list with one
        // unreadable and one too-large entry and two slots missing, an unknown quality, and a size
        // string.
        var stored = new Dictionary<string, string> { [GameSettings.LegacyFullscreenKey] = "1", [GameSettings.VolumesKey] = "0.5;x;2", [GameSettings.QualityKey] = "graphics.silly", [GameSettings.SizeKey] = "1920x1080" };
        var read = GameSettings.Read(k => stored.TryGetValue(k, out var v) ? v : null);
        // With only the legacy flag set to 1, the mode reads as borderless.
        Assert.Equal(GameWindowMode.Borderless, read.Mode);
        Assert.Equal(new DisplaySize(1920, 1080), read.Size);
        Assert.Null(read.Quality);
        // 0.5 is kept, x gives 0.6, 2 gives 1, and the two absent slots get 0.9 and 0.7.
        Assert.Equal([0.5f, 0.6f, 1f, 0.9f, 0.7f], read.Volumes);

        // Comparing a value with itself yields no writes.
        Assert.Empty(read.Changes(read));
        var changed = read with { Mode = GameWindowMode.Windowed, FrameRate = "60", Locale = null };
        // Going windowed writes the mode, the legacy flag, the size and the screen keys, and the
        // frame rate is written too. Setting Locale to null adds no write.
        Assert.Equal(
            [GameSettings.ModeKey, GameSettings.LegacyFullscreenKey, GameSettings.SizeKey, "Screenmanager Fullscreen mode",
             "Screenmanager Resolution Width", "Screenmanager Resolution Height", "Screenmanager Resolution Window Width",
             "Screenmanager Resolution Window Height", GameSettings.FrameRateKey],
            changed.Changes(read).Select(w => w.Key));
        // Each write carries its value as either a Number or a Text.
        Assert.Equal(3, changed.Changes(read).Single(w => w.Key == "Screenmanager Fullscreen mode").Number);
        Assert.Equal("0", changed.Changes(read).Single(w => w.Key == GameSettings.LegacyFullscreenKey).Text);
        // Only the volumes changed, so there is one write. 1.5 is clamped to 1.00, and every
        // volume is written with two decimals, joined by ';'.
        Assert.Equal(
            [new PrefWrite(GameSettings.VolumesKey, "1.00;0.60;0.70;0.90;0.70")],
            (read with { Volumes = [1.5f, 0.6f, 0.7f, 0.9f, 0.7f] }).Changes(read));
    }

    [Fact]
    public void NewsFeedKeepsTheNewestFourWithTitles()
    {
        var json = """
            [ {"title":{"en":"Old"},"startsAt":"2026-01-01T00:00:00Z"},
              {"kind":"event","title":{"en":"Newest","ro":"Cea mai nouă"},"body":{"en":" Come "},"startsAt":"2026-06-01T00:00:00Z"},
              {"title":{"en":" "},"startsAt":"2026-07-01T00:00:00Z"},
              {"title":{"en":"B"},"startsAt":"2026-03-01T00:00:00Z"},
              {"title":{"en":"C"},"startsAt":"2026-04-01T00:00:00Z"},
              {"title":{"en":"D"},"startsAt":"2026-02-01T00:00:00Z"} ]
            """;
        // Read for ro: the blank title is dropped, items are sorted newest first and only four are
        // kept, so Old falls off. The ro title is used where given, otherwise the en one.
        var items = NewsFeed.Parse(json, "ro");
        Assert.Equal(["Cea mai nouă", "C", "B", "D"], items.Select(i => i.Title));
        // The body is trimmed, and the kind is taken from the item.
        Assert.Equal(new NewsItem("event", "Cea mai nouă", "Come", new DateTimeOffset(2026, 6, 1, 0, 0, 0, TimeSpan.Zero)), items[0]);
        // An item with no kind gets "news".
        Assert.Equal("news", items[1].Kind);
        // A root that is not an array throws.
        Assert.Throws<JsonException>(() => NewsFeed.Parse("{}", "en"));
    }

    [Fact]
    public void InstallFoldersAndLogArguments()
    {
        using var dir = new TempFolder();
        // A plain picked folder gets the game folder appended.
        Assert.Equal(Path.Combine(dir.Path, "Games", InstallFolders.GameFolderName), InstallFolders.ForPicked(dir["Games"]));
        // A path named evvonex that ends in a separator comes back without the separator.
        Assert.Equal(dir["evvonex"], InstallFolders.ForPicked(dir["evvonex"] + Path.DirectorySeparatorChar));
        dir.Write("Mine/.evvonex/state.json", "{}");
        // A folder that already holds .evvonex/state.json is used as it is.
        Assert.Equal(dir["Mine"], InstallFolders.ForPicked(dir["Mine"]));

        // -logFile is appended unless -NOLOG is already present; null arguments give just the log
        // flags.
        Assert.Equal(["-screen", "-logFile", "p.log"], GameLog.WithLogFile(["-screen"], "p.log"));
        Assert.Equal(["-logFile", "p.log"], GameLog.WithLogFile(null, "p.log"));
        Assert.Equal(["-NOLOG"], GameLog.WithLogFile(["-NOLOG"], "p.log"));
    }

    /// <summary>
    /// The Unix mode goes in the upper 16 bits of each entry's external attributes. Names ending in
    /// '/' become folder entries with no content.
    /// </summary>
    private static void Zip(string path, params (string Name, int Mode)[] entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, mode) in entries)
        {
            var entry = zip.CreateEntry(name);
            entry.ExternalAttributes = mode << 16;
            if (!name.EndsWith("/"))
                using (var writer = new StreamWriter(entry.Open())) writer.Write("content of " + name);
        }
    }

    [Fact]
    public void AppBundleUnpacksOneAppAndSwapsIt()
    {
        using var dir = new TempFolder();
        Zip(dir["good.zip"], ("X.app/", 0x41ED), ("X.app/Contents/MacOS/launcher", 0x81ED), ("X.app/Contents/Info.plist", 0x81A4));
        // Unpack puts the contents of the archive's one top-level .app under the target. On
        // platforms that keep execute bits, the stored modes decide which files get them.
        AppBundleUpdate.Unpack(dir["good.zip"], dir["X.app.new"]);
        var launcher = dir["X.app.new/Contents/MacOS/launcher"];
        Assert.Equal("content of X.app/Contents/MacOS/launcher", System.IO.File.ReadAllText(launcher));
        if (!OperatingSystem.IsWindows())
        {
            Assert.True((System.IO.File.GetUnixFileMode(launcher) & UnixFileMode.UserExecute) != 0);
            Assert.True((System.IO.File.GetUnixFileMode(dir["X.app.new/Contents/Info.plist"]) & UnixFileMode.UserExecute) == 0);
        }

        Zip(dir["link.zip"], ("X.app/Contents/link", 0xA1FF));
        // This entry's mode makes Unpack refuse the archive, and no target folder is left behind.
        Assert.Throws<InvalidDataException>(() => AppBundleUpdate.Unpack(dir["link.zip"], dir["L.app"]));
        Assert.False(Directory.Exists(dir["L.app"]));
        Zip(dir["two.zip"], ("X.app/a", 0x81A4), ("Y.app/b", 0x81A4));
        // An archive with two top-level bundles is refused.
        Assert.Throws<InvalidDataException>(() => AppBundleUpdate.Unpack(dir["two.zip"], dir["T.app"]));

        dir.Write("X.app/Contents/old", "old");
        // Swap moves the current bundle to .old and the unpacked .new into its place. CleanUp
        // removes .old, and with no .new left a second Swap throws.
        AppBundleUpdate.Swap(dir["X.app"]);
        Assert.True(System.IO.File.Exists(dir["X.app/Contents/MacOS/launcher"]));
        Assert.True(System.IO.File.Exists(dir["X.app.old/Contents/old"]));
        AppBundleUpdate.CleanUp(dir["X.app"]);
        Assert.False(Directory.Exists(dir["X.app.old"]));
        Assert.True(Directory.Exists(dir["X.app"]));
        Assert.Throws<DirectoryNotFoundException>(() => AppBundleUpdate.Swap(dir["X.app"]));
    }
}
