/*
 * Runs the updater end to end against a ReleaseServer.Server listening on a loopback port.
 * ServedStage publishes a build folder into the stage folder the server serves, signing with its
 * own seed, and the server's request log lets tests count fetches. UpdateAsync follows the call
 * order the updater takes: fetch and verify the manifest, load the install state, plan, then apply
 * with that same state object. The tests cover first install, incremental update, rejecting a
 * wrong signing key, resuming a partial download, repair and the news feed losing its server.
 */
using System.Net;
using System.Net.Sockets;

namespace BriveTor.Tests;

/// <summary>A stage published with the library and served by the release server stand-in.</summary>
public sealed class ServedStage : IDisposable
{
    public TempFolder Dir { get; } = new();
    public byte[] Seed { get; } = TempFolder.NewSeed();
    /// <summary>
    /// The port comes from FreePort before the constructor runs, so Start binds a port that was
    /// free a moment earlier.
    /// </summary>
    public int Port { get; } = FreePort();
    public ReleaseServer.Server Server { get; }
    public HttpClient Http { get; } = new(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate });

    public ServedStage()
    {
        Server = new ReleaseServer.Server(Dir["stage"], ApiFolder());
        Server.Start(Port);
    }

    public Uri ManifestUri => new($"http://127.0.0.1:{Port}/manifest.json");

    /// <summary>
    /// Binding to port 0 makes the OS choose a free port; the listener is stopped at once so the
    /// server can bind that port.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>The repository's stubs/api folder, found above the test's own folder.</summary>
    public static string ApiFolder()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        // Walks upward from the test's base directory until a folder holding stubs/api is found;
        // TrimEnd drops a trailing separator so GetDirectoryName yields the parent instead of the
        // same folder.
        while (!Directory.Exists(Path.Combine(dir, "stubs", "api")))
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar))!;
        return Path.Combine(dir, "stubs", "api");
    }

    public Task<ReleaseManifest> PublishAsync(string version, byte[]? seed = null) =>
        ReleasePublisher.PublishAsync(new PublishOptions(Dir["build"], Dir["stage"], version, seed ?? Seed), null, default);

    public GameUpdater Updater(string root = "game") =>
        new(Http, new UpdaterOptions(ManifestUri, TempFolder.PublicKeyOf(Seed), Dir[root]) { RetryDelay = TimeSpan.FromMilliseconds(10) });

    /// <summary>
    /// Matches by prefix, so any logged GET whose path starts with the given name counts, including
    /// longer names that begin with it.
    /// </summary>
    public int Fetches(string blob) => Server.Requests.Count(r => r.StartsWith("GET /" + blob, StringComparison.Ordinal));

    public void Dispose()
    {
        // Stops the server before disposing the client and deleting the folder it serves from.
        Server.Dispose();
        Http.Dispose();
        Dir.Dispose();
    }
}

public class UpdaterTests
{
    /// <summary>
    /// Returns the plan so tests can check what was missing or obsolete; the state is loaded fresh
    /// from disk on each call.
    /// </summary>
    private static async Task<(VerifiedManifest, UpdatePlan, InstallState)> UpdateAsync(GameUpdater updater, bool repair = false)
    {
        var verified = await updater.FetchManifestAsync(default);
        var state = InstallState.Load(updater.Root);
        var plan = await updater.PlanAsync(verified.Manifest, state, repair, null, default);
        await updater.ApplyAsync(verified.Manifest, plan, state, null, default);
        return (verified, plan, state);
    }

    private static void Build(ServedStage stage)
    {
        stage.Dir.Write("build/Evvonex.exe", "game 1");
        // shared-a.bin and shared-b.bin hold the same 3000 zero bytes, so their content is
        // identical.
        stage.Dir.Write("build/Data/shared-a.bin", new byte[3000]);
        stage.Dir.Write("build/Data/shared-b.bin", new byte[3000]);
        stage.Dir.Write("build/Data/old.txt", "dropped in 1.0.1");
    }

    [Fact]
    public async Task FirstInstallLandsEveryFile()
    {
        using var stage = new ServedStage();
        Build(stage);
        var manifest = await stage.PublishAsync("1.0.0");

        await UpdateAsync(stage.Updater());

        foreach (var file in manifest.Files)
            Assert.Equal(File.ReadAllBytes(stage.Dir["build/" + file.Path]), File.ReadAllBytes(stage.Dir["game/" + file.Path]));
        var state = InstallState.Load(stage.Dir["game"]);
        Assert.True(state.IsInstalled);
        Assert.Equal("1.0.0", state.Version);
        Assert.False(GameUpdater.HasUnfinishedWork(stage.Dir["game"]));
        // One GET for shared-a's blob shows that identical content in two files is downloaded
        // once.
        Assert.Equal(1, stage.Fetches(manifest.Files.Single(f => f.Path == "Data/shared-a.bin").Blob));
    }

    [Fact]
    public async Task UpdateReplacesOneFileAndRemovesAnother()
    {
        using var stage = new ServedStage();
        Build(stage);
        await stage.PublishAsync("1.0.0");
        await UpdateAsync(stage.Updater());
        stage.Dir.Write("build/Evvonex.exe", "game 2");
        File.Delete(stage.Dir["build/Data/old.txt"]);
        var second = await stage.PublishAsync("1.0.1");

        var (_, plan, state) = await UpdateAsync(stage.Updater());

        // Only the changed exe is planned for download, and old.txt, deleted from the build before
        // 1.0.1, is the one obsolete path.
        Assert.Equal(["Evvonex.exe"], plan.Missing.Select(f => f.Path));
        Assert.Equal(["Data/old.txt"], plan.Obsolete);
        Assert.Equal("game 2", File.ReadAllText(stage.Dir["game/Evvonex.exe"]));
        Assert.False(File.Exists(stage.Dir["game/Data/old.txt"]));
        Assert.Equal("1.0.1", InstallState.Load(stage.Dir["game"]).Version);
        // Content unchanged since 1.0.0 is not requested again.
        Assert.Equal(0, stage.Fetches(second.Files.Single(f => f.Path == "Data/shared-a.bin").Blob));
    }

    [Fact]
    public async Task ManifestSignedWithAnotherKeyIsRefusedAfterOneRetry()
    {
        using var stage = new ServedStage();
        Build(stage);
        await stage.PublishAsync("1.0.0", TempFolder.NewSeed());

        await Assert.ThrowsAsync<UntrustedManifestException>(() => stage.Updater().FetchManifestAsync(default));
        // Two signature requests: the first attempt plus one retry before the exception.
        Assert.Equal(2, stage.Fetches("manifest.json.sig"));
    }

    [Fact]
    public async Task CutOffDownloadResumesAndStagedBlobIsNotFetched()
    {
        using var stage = new ServedStage();
        stage.Dir.Write("build/Evvonex.exe", "game 1");
        var noise = new byte[50_000];
        new Random(3).NextBytes(noise);
        stage.Dir.Write("build/Data/noise.bin", noise);
        var manifest = await stage.PublishAsync("1.0.0");
        var big = manifest.Files.Single(f => f.Path == "Data/noise.bin");
        var exe = manifest.Files.Single(f => f.Path == "Evvonex.exe");
        // Seeds a 20000-byte partial download, named by hash and encoding, and a staged copy of
        // the exe, named by hash, before any update runs.
        stage.Dir.Write($"game/.evvonex/download/{big.Sha256}.{big.Encoding}.part", noise.Take(20_000).ToArray());
        stage.Dir.Write($"game/.evvonex/staged/{exe.Sha256}", "game 1");

        await UpdateAsync(stage.Updater());

        Assert.Equal(noise, File.ReadAllBytes(stage.Dir["game/Data/noise.bin"]));
        // The only file request is a range GET starting at byte 20000; the exe comes from the
        // staged copy and is never requested.
        Assert.Equal(["GET /" + big.Blob + " bytes=20000-"], stage.Server.Requests.Where(r => r.Contains("/files/")));
        Assert.Equal("game 1", File.ReadAllText(stage.Dir["game/Evvonex.exe"]));
    }

    [Fact]
    public async Task RepairFetchesAFileChangedBehindTheStatesBack()
    {
        using var stage = new ServedStage();
        Build(stage);
        await stage.PublishAsync("1.0.0");
        var (verified, _, state) = await UpdateAsync(stage.Updater());
        var exe = stage.Dir["game/Evvonex.exe"];
        File.WriteAllText(exe, "game X");
        // The state records the changed file's time as if nothing had happened.
        state.Record(stage.Dir["game"], verified.Manifest.Files.Single(f => f.Path == "Evvonex.exe"));
        state.Save(stage.Dir["game"]);

        var (_, unchanged, _) = await UpdateAsync(stage.Updater());
        Assert.True(unchanged.UpToDate);
        var (_, repaired, _) = await UpdateAsync(stage.Updater(), repair: true);

        Assert.Equal(["Evvonex.exe"], repaired.Missing.Select(f => f.Path));
        Assert.Equal("game 1", File.ReadAllText(exe));
    }

    [Fact]
    public async Task NewsFeedReadsTheStandInAndSeesItGoDown()
    {
        using var stage = new ServedStage();
        var feed = new NewsFeed(stage.Http, new Uri($"http://127.0.0.1:{stage.Port}/api"));

        var news = await feed.LoadAsync("ro", default);
        // The Romanian feed is expected to return these three titles in this order.
        Assert.Equal(["Festivalul de iarnă", "Servere oprite o oră", "Bine ai venit în Evvonex"], news!.Select(n => n.Title));
        Assert.True(await feed.ServersOnlineAsync(default));

        // With the server gone, ServersOnlineAsync returns false and LoadAsync returns null rather
        // than throwing.
        stage.Server.Dispose();
        Assert.False(await feed.ServersOnlineAsync(default));
        Assert.Null(await feed.LoadAsync("en", default));
    }
}
