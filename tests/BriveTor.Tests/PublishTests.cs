/*
 * Publishes small builds into a temporary stage and reads them back. The manifest must verify
 * under the publishing key and under no other. Identical files must share one blob. Compressible
 * files are gzipped, while random ones stay as they are. Publishing a version again is refused
 * unless Republish is set and the build is unchanged. The second test chains patch notes onto the
 * previous release.
 */
namespace BriveTor.Tests;

public class PublishTests
{
    /// <summary>
    /// The fixed seed 7 gives the same bytes on every run. The data is random so that compression
    /// does not pay off for it.
    /// </summary>
    private static byte[] Random(int length)
    {
        var bytes = new byte[length];
        new Random(7).NextBytes(bytes);
        return bytes;
    }

    [Fact]
    public async Task PublishedBuildReadsBackSignedAndDeduplicated()
    {
        using var dir = new TempFolder();
        dir.Write("build/Evvonex.exe", "game");
        dir.Write("build/Data/copy.bin", "game");
        dir.Write("build/Data/text.txt", string.Concat(Enumerable.Repeat("the same line again\n", 2000)));
        dir.Write("build/Data/noise.bin", Random(4000));
        dir.Write("build/Skip_DoNotShip/tool.txt", "not shipped");
        var seed = TempFolder.NewSeed();
        var options = new PublishOptions(dir["build"], dir["stage"], "1.0.0", seed);

        await ReleasePublisher.PublishAsync(options, null, default);

        var bytes = File.ReadAllBytes(dir["stage/manifest.json"]);
        var manifest = ReleaseManifest.Parse(bytes);
        var signature = ReleaseSignature.DecodeText(File.ReadAllText(dir["stage/manifest.json.sig"]))!;
        Assert.True(ReleaseSignature.Verify(bytes, signature, TempFolder.PublicKeyOf(seed)));
        Assert.False(ReleaseSignature.Verify(bytes, signature, TempFolder.PublicKeyOf(TempFolder.NewSeed())));
        // The current file names the published version, followed by a newline.
        Assert.Equal("1.0.0\n", File.ReadAllText(dir["stage/current"]));

        // Paths are listed sorted and with forward slashes. The Skip_DoNotShip file does not
        // appear in the manifest.
        Assert.Equal(["Data/copy.bin", "Data/noise.bin", "Data/text.txt", "Evvonex.exe"], manifest.Files.Select(f => f.Path));
        var byPath = manifest.Files.ToDictionary(f => f.Path);
        Assert.Equal(byPath["Evvonex.exe"].Blob, byPath["Data/copy.bin"].Blob);
        Assert.Equal("gzip", byPath["Data/text.txt"].Encoding);
        // 40,000 characters of one repeated line must shrink below a tenth of their size.
        Assert.True(byPath["Data/text.txt"].BlobSize < byPath["Data/text.txt"].Size / 10);
        Assert.Equal("identity", byPath["Data/noise.bin"].Encoding);
        // Four files but three blobs: the exe and copy.bin have the same content and share one.
        Assert.Equal(3, Directory.GetFiles(dir["stage/1.0.0/files"], "*", SearchOption.AllDirectories).Length);

        // Publishing the same version again fails. With Republish it passes while the build is
        // unchanged, and it fails again once a file differs.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ReleasePublisher.PublishAsync(options, null, default));
        await ReleasePublisher.PublishAsync(options with { Republish = true }, null, default);
        dir.Write("build/Evvonex.exe", "changed");
        await Assert.ThrowsAsync<InvalidOperationException>(() => ReleasePublisher.PublishAsync(options with { Republish = true }, null, default));
    }

    [Fact]
    public async Task PatchNotesChainOntoTheEarlierRelease()
    {
        using var dir = new TempFolder();
        dir.Write("build/Evvonex.exe", "game");
        var seed = TempFolder.NewSeed();
        PatchNote Note(string version) => new()
        {
            Version = version,
            En = new PatchNoteText { Title = "Build " + version, Sections = [new PatchNoteSection { Heading = "Game", Items = ["Changed"] }] },
        };

        await ReleasePublisher.PublishAsync(new PublishOptions(dir["build"], dir["stage"], "1.0.0", seed) { PatchNote = Note("1.0.0") }, null, default);
        dir.Write("build/Evvonex.exe", "game 2");
        var second = await ReleasePublisher.PublishAsync(new PublishOptions(dir["build"], dir["stage"], "1.0.1", seed) { PatchNote = Note("1.0.1") }, null, default);

        // The second release's notes hold its own note and the earlier one, newest first.
        Assert.Equal(["1.0.1", "1.0.0"], second.ReadPatchNotes().Select(n => n.Version));
        Assert.Equal("Build 1.0.1", second.Notes!.En);
        // A note whose version differs from the version being published is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => ReleasePublisher.PublishAsync(
            new PublishOptions(dir["build"], dir["stage"], "1.0.2", seed) { PatchNote = Note("1.0.3") }, null, default));
    }
}
