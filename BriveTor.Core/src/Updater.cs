using System.Security.Cryptography;

namespace BriveTor;

/// <summary>Where the release comes from, where the bits go, and how hard to work for them.</summary>
public sealed record UpdaterOptions(Uri ManifestUri, byte[] PublicKey, string InstallRoot)
{
    /// <summary>Which <c>"files"[product]</c> section to read from the manifest.</summary>
    public string Product { get; init; } = ReleaseManifest.WindowsProduct;

    public int Parallelism { get; init; } = 4;

    public TimeSpan ManifestTimeout { get; init; } = TimeSpan.FromSeconds(20);

    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(2);
}

/// <summary>What an update is doing now.</summary>
public enum UpdatePhase { Verifying, Downloading, Installing }

public readonly record struct UpdateProgress(
    UpdatePhase Phase, long Done, long Total, int FilesDone, int FilesTotal);

/// <summary>
/// The signature and the signed bytes, together.
/// These two have to come off the network together: a signature over a file nobody downloaded
/// is the one thing that would pass verification and protect nothing.
/// </summary>
public sealed record VerifiedManifest(ReleaseManifest Manifest, byte[] Bytes);

/// <summary>What it takes to make the disk look like the manifest, without doing it yet.</summary>
public sealed class UpdatePlan
{
    /// <summary>Files that are absent or whose bytes don't match the manifest.</summary>
    public required IReadOnlyList<ManifestFile> Missing { get; init; }

    /// <summary>Paths that state records but the manifest no longer lists.</summary>
    public required IReadOnlyList<string> Obsolete { get; init; }

    /// <summary>
    /// True only when there is nothing to fetch and nothing to remove.
    /// </summary>
    public bool UpToDate => Missing.Count == 0 && Obsolete.Count == 0;

    /// <summary>One download per distinct blob.</summary>
    public IReadOnlyList<ManifestFile> Blobs => Missing
        .GroupBy(f => f.Sha256)
        .Select(g => g.First())
        .ToList();

    /// <summary>
    /// Each shared blob is counted once. Two paths sharing a 10 MB blob add 10 MB, not 20.
    /// </summary>
    public long DownloadBytes => Blobs.Sum(f => f.BlobSize);
}

/// <summary>
/// Talks to a release server, works out what the disk is missing and brings it up to date.
/// </summary>
public sealed class GameUpdater
{
    private HttpClient http;
    private UpdaterOptions options;
    private readonly BlobDownloader _downloader;

    public GameUpdater(HttpClient http, UpdaterOptions options)
    {
        this.http = http;
        this.options = options;
        _downloader = new BlobDownloader(http);
    }

    public string Root => options.InstallRoot;

    string WorkFolder => InstallState.FolderOf(options.InstallRoot);
    string DownloadFolder => Path.Combine(WorkFolder, "download");
    string StagingFolder => Path.Combine(WorkFolder, "staged");

    public Uri BlobUri(ManifestFile file) => new(options.ManifestUri, file.Blob);

    /// <summary>
    /// Downloads the manifest and its signature, and says whether they belong together.
    /// A manifest that fails its signature twice is rejected; failing once is how you catch a
    /// half-finished release day.
    /// </summary>
    public async Task<VerifiedManifest> FetchManifestAsync(CancellationToken ct)
    {
        // Plain string concatenation appends to the whole URI, so ".../manifest.json" becomes
        // ".../manifest.json.sig".
        var signatureUri = new Uri(options.ManifestUri + ".sig");

        // Attempt 0 failing falls through to the delay and attempt 1 failing throws, so there are
        // at most two fetches of each file.
        for (var attempt = 0; ; attempt++)
        {
            // A fresh linked source each attempt gives both downloads of that attempt one shared
            // timeout, while the caller's token can still cancel.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(options.ManifestTimeout);

            var bytes = await GetBytesAsync(options.ManifestUri, timeout.Token);
            var signed = ReleaseSignature.DecodeText(System.Text.Encoding.ASCII.GetString(
                await GetBytesAsync(signatureUri, timeout.Token)));

            // A signature that fails to decode comes back as null and is retried like one that
            // fails to verify.
            if (signed != null && ReleaseSignature.Verify(bytes, signed, options.PublicKey))
                return new VerifiedManifest(ReleaseManifest.Parse(bytes, options.Product), bytes);

            // One retry. A CDN with a stale manifest and a fresh signature, or the other way
            // round, is normal for a few seconds after a release goes out.
            if (attempt >= 1)
                throw new UntrustedManifestException(
                    "The release manifest is not signed with the Evvonex release key.");

            // This waits on the caller's token only; the per-attempt timeout is already disposed
            // here.
            await Task.Delay(options.RetryDelay, ct);
        }
    }

    async Task<byte[]> GetBytesAsync(Uri uri, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);

        // A CDN holding an old manifest is the commonest way to get "signature verification
        // failed". Ask it not to.
        request.Headers.CacheControl = new() { NoCache = true };

        using var response = await http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// True when a previous run left a download or staging folder behind.
    /// <see cref="IsStale"/> decides what to do about an old plan first.
    /// </summary>
    public static bool HasUnfinishedWork(string root)
    {
        var folder = InstallState.FolderOf(root);
        return Directory.Exists(Path.Combine(folder, "download"))
            || Directory.Exists(Path.Combine(folder, "staged"));
    }

    /// <summary>
    /// True when the manifest on offer was published before the one the recorded state was
    /// planned against.
    /// </summary>
    public static bool IsStale(ReleaseManifest manifest, InstallState state)
        => state.PublishedAt is { } planned && manifest.PublishedAt < planned;

    /// <summary>
    /// Works out what has to change. <paramref name="repair"/> hashes everything, which is the
    /// answer when the disk has quietly diverged from what state believes.
    /// </summary>
    public async Task<UpdatePlan> PlanAsync(
        ReleaseManifest manifest,
        InstallState state,
        bool repair,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct)
    {
        var missing = new List<ManifestFile>();
        var toHash = new List<ManifestFile>();

        // Size is a cheap first check; a file of the right size that state can't vouch for
        // is hashed.
        foreach (var file in manifest.Files)
        {
            // Every manifest path goes through SafePaths.Resolve before touching the disk, here
            // and wherever files are written or deleted.
            var info = new FileInfo(SafePaths.Resolve(Root, file.Path));

            // A missing file or a wrong size goes straight to the download list without being
            // hashed.
            if (!info.Exists || info.Length != file.Size)
                missing.Add(file);
            else if (repair || !state.Matches(Root, file))
                toHash.Add(file);
        }

        // The hashing progress total covers only files that will actually be read.
        var total = toHash.Sum(f => f.Size);
        var done = 0L;
        var filesDone = 0;

        if (toHash.Count > 0)
            progress?.Report(new UpdateProgress(UpdatePhase.Verifying, 0, total, 0, toHash.Count));

        // Sequential: the bottleneck is the disk, and several threads fighting over one
        // spindle is slower than one thread.
        foreach (var file in toHash)
        {
            var sha = await Hashes.FileSha256Async(
                SafePaths.Resolve(Root, file.Path),
                n => { done += n; progress?.Report(new UpdateProgress(UpdatePhase.Verifying, done, total, filesDone, toHash.Count)); },
                ct);

            filesDone++;

            // A file that hashes correctly is recorded, so a later run can skip hashing it.
            if (sha == file.Sha256)
                state.Record(Root, file);
            else
                missing.Add(file);
        }

        // Paths compare case-insensitively. A recorded path that differs from a listed one only in
        // case is not treated as obsolete.
        var listed = manifest.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var obsolete = state.Files.Keys
            .Where(p => !listed.Contains(p))
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToList();

        return new UpdatePlan { Missing = missing, Obsolete = obsolete };
    }

    /// <summary>
    /// Downloads, stages and installs everything <paramref name="plan"/> names.
    /// Nothing is written under the install root until every blob it needs has been fetched,
    /// which is what makes the staging directory worth having.
    /// </summary>
    public async Task ApplyAsync(
        ReleaseManifest manifest,
        UpdatePlan plan,
        InstallState state,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct)
    {
        // An empty plan skips the running-game check: finding out that everything was
        // already there is not a reason to fail.
        if (!plan.UpToDate && GameProcess.IsRunning(Root, manifest.Executable))
            throw new GameRunningException();

        // This creates the install root on a first install, before any target paths are resolved
        // under it.
        Directory.CreateDirectory(Root);

        // Several files share bytes. Download each blob once, and carry on from a partial
        // download on the next run.
        var blobs = plan.Blobs;
        await DownloadAllAsync(blobs, progress, ct);

        Install(manifest, plan, state, progress);

        // Staging holds a second copy of every file that still had to change; left behind it
        // is nothing the launcher will ever need.
        TryDelete(StagingFolder);
        // This runs only after Install returns. If an exception is thrown, both folders stay
        // behind, and HasUnfinishedWork reports them on the next run.
        TryDelete(DownloadFolder);
    }

    async Task DownloadAllAsync(
        IReadOnlyList<ManifestFile> blobs,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct)
    {
        var already = blobs.Sum(PartLength);
        // For example, with 100 MB of blobs and 30 MB already in .part files, 70 MB is still to
        // fetch.
        var needed = blobs.Sum(f => f.BlobSize) - already;
        // Staged copies are uncompressed, so this uses Size, not BlobSize.
        var staging = blobs.Sum(f => f.Size);

        // Room for what is still to download, the staged copies, and 64 MB of headroom.
        DiskSpace.Ensure(Root, needed + staging + 64 * 1024 * 1024);

        var total = blobs.Sum(f => f.BlobSize);
        // Seeded with what's already on disk from last time, so the bar doesn't jump backwards
        // after a resumed download.
        long done = already;
        var filesDone = 0;

        void Report() => progress?.Report(new UpdateProgress(
            UpdatePhase.Downloading, Interlocked.Read(ref done), total, filesDone, blobs.Count));

        Report();

        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, this.options.Parallelism),
            CancellationToken = ct,
        };

        await Parallel.ForEachAsync(blobs, options, async (file, token) =>
        {
            var counted = 0L;

            try
            {
                var staged = Path.Combine(StagingFolder, file.Sha256);
                // A blob staged whole by an earlier run is not fetched again.
                if (await IsStagedAsync(staged, file, token))
                {
                    Interlocked.Add(ref done, file.BlobSize - PartLength(file));
                    Interlocked.Increment(ref filesDone);
                    Report();
                    return;
                }
                var part = PartPath(file);
                await _downloader.DownloadAsync(
                    BlobUri(file), part, file.BlobSize,
                    n =>
                    {
                        counted += n;
                        // The bodies run concurrently, so the shared counter is only touched
                        // through Interlocked, and Report reads it the same way.
                        Interlocked.Add(ref done, n);
                        Report();
                    },
                    token);
                await BlobDownloader.ExtractAsync(part, file, staged, token);
                Interlocked.Increment(ref filesDone);
                Report();
            }
            finally
            {
                // The finally block runs whether the blob finished, failed or was cancelled.
                Interlocked.Exchange(ref counted, 0);
            }
        });
    }

    /// <summary>Where a blob is downloaded to, and resumed from.</summary>
    string PartPath(ManifestFile file) => Path.Combine(DownloadFolder, file.Sha256 + "." + file.Encoding + ".part");

    /// <summary>How much of this blob is already on disk, for the progress baseline.</summary>
    long PartLength(ManifestFile file)
    {
        var part = new FileInfo(PartPath(file));
        // The clamp keeps an oversized part from pushing the baseline past the total.
        return part.Exists ? Math.Min(part.Length, file.BlobSize) : 0;
    }

    /// <summary>
    /// A staged file is done once it has the right size and hashes to the right thing.
    /// The size check comes first so a wrong-sized file is never read.
    /// </summary>
    static async Task<bool> IsStagedAsync(string target, ManifestFile file, CancellationToken ct)
    {
        var info = new FileInfo(target);

        if (!info.Exists)
            return false;

        // The && short-circuits, so the hash is computed only when the length already matches.
        var valid = info.Length == file.Size
            && await Hashes.FileSha256Async(target, null, ct) == file.Sha256;

        if (valid)
            return true;

        // Wrong bytes: remove them so the file gets staged again.
        File.Delete(target);
        return false;
    }

    /// <summary>
    /// Moves staged bytes into the install root and records each one, saving as it goes so
    /// a kill mid-install only has to redo the files that weren't recorded.
    /// Removal runs last: an obsolete copy isn't in the way of anything until it's replaced.
    /// </summary>
    void Install(
        ReleaseManifest manifest,
        UpdatePlan plan,
        InstallState state,
        IProgress<UpdateProgress>? progress)
    {
        var total = plan.Missing.Count + plan.Obsolete.Count;
        var done = 0;

        progress?.Report(new UpdateProgress(UpdatePhase.Installing, 0, total, 0, total));

        // Clear the version first, so an install killed halfway is not taken for a finished one.
        state.Version = null;
        state.Save(Root);

        // One staged file can belong to several paths. Copy it to all but the last of them and
        // move it to the last, so a crash between two of them still leaves the bytes staged
        // for the next run.
        foreach (var group in plan.Missing.GroupBy(f => f.Sha256))
        {
            var staged = Path.Combine(StagingFolder, group.Key);
            var files = group.ToList();

            for (var i = 0; i < files.Count; i++)
            {
                var target = SafePaths.Resolve(Root, files[i].Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                Replace(manifest, () => {
                    // Replace runs the lambda at once, so i is still the current index. The
                    // copy-or-move choice depends on that.
                    if (i < files.Count - 1)
                        File.Copy(staged, target, overwrite: true);
                    else
                        File.Move(staged, target, overwrite: true);
                });

                // Restore the executable bit the manifest records for this file.
                UnixModes.Apply(target, files[i].Executable ?? false);

                state.Record(Root, files[i]);
                done++;
                progress?.Report(new UpdateProgress(UpdatePhase.Installing, done, total, done, total));

                // Saving every 50 files caps how much recorded progress a crash can lose.
                if (done % 50 == 0)
                    state.Save(Root);
            }
        }

        foreach (var path in plan.Obsolete)
        {
            var full = SafePaths.Resolve(Root, path);

            if (File.Exists(full))
            {
                // A file that can't be deleted because something holds it means the game
                // is still running.
                Replace(manifest, () => File.Delete(full));
            }

            // The entry is dropped even when the file was already gone, so it is not listed as
            // obsolete again.
            state.Files.Remove(path);
            done++;
            progress?.Report(new UpdateProgress(UpdatePhase.Installing, done, total, done, total));
        }

        // The version is only set again here, after every replacement and removal has gone
        // through.
        state.Complete(manifest);
        state.Save(Root);
    }

    /// <summary>Applies the modes the manifest records to everything already on disk.</summary>
    public void RestoreModes(ReleaseManifest manifest)
    {
        // Windows has no executable bit to restore.
        if (OperatingSystem.IsWindows())
            return;

        foreach (var file in manifest.Files)
        {
            var full = SafePaths.Resolve(Root, file.Path);

            if (File.Exists(full))
                UnixModes.Apply(full, file.Executable ?? false);
        }
    }

    /// <summary>
    /// Runs a file replacement and turns a locked file into an answer rather than a stack trace.
    /// The caller can only have checked for the game <em>before</em> this run began; a lock
    /// found here may come from a game started since.
    /// </summary>
    void Replace(ReleaseManifest manifest, Action change)
    {
        try
        {
            change();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            && (IsSharingViolation(e) || GameProcess.IsRunning(Root, manifest.Executable)))
        {
            throw new GameRunningException();
        }
    }

    /// <summary>
    /// A sharing or lock violation: another process has the file open.
    /// </summary>
    static bool IsSharingViolation(Exception e)
    {
        // The low 16 bits of HResult carry the Win32 error code. For example, 0x80070020 & 0xFFFF
        // gives 0x20, which is 32.
        var code = e.HResult & 0xFFFF;
        return code is 32 or 33;
    }

    static void TryDelete(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A file the game or an editor still has open is not a reason to fail an update
            // that otherwise succeeded.
        }
    }
}
