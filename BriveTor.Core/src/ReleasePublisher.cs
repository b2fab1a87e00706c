using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;

namespace BriveTor;

/// <summary>
/// Puts a game build on a staged rollout: every file goes into the staging
/// folder's content store by its SHA-256, gzip-packed when that makes it
/// smaller, and the signed manifest is written named for its version and
/// replacing the previous main one.
/// </summary>
public static class ReleasePublisher
{
    public const string LauncherFileName = "BriveTor.exe";
    public const string ManifestFileName = "manifest.json";
    public const string SignatureSuffix = ".sig";

    /// <summary>File inside the staging folder naming its newest version: one line, written last.</summary>
    public const string CurrentFileName = "current";

    /// <summary>
    /// Whether a path inside the build is built-only scaffolding that must
    /// not ship: folders ending in _DoNotShip and .evvonex folders.
    /// </summary>
    public static bool IsExcluded(string relativePath) =>
        relativePath.Split('/').Any(s => s.EndsWith("_DoNotShip", StringComparison.OrdinalIgnoreCase)
                                         || s.Equals(InstallState.FolderName, StringComparison.OrdinalIgnoreCase));

    public static async Task<ReleaseManifest> PublishAsync(
        PublishOptions options,
        Action<string>? log,
        CancellationToken ct)
    {
        if (Versions.Parse(options.Version) is null)
            throw new ArgumentException($"Version '{options.Version}' is not of the form 1.2.3.");
        if (options.PrivateKey.Length != 32)
            throw new ArgumentException("The release key must be a 32-byte Ed25519 seed.");

        var build = Path.GetFullPath(options.BuildFolder);
        if (!ReleaseManifest.KnownProducts.Contains(options.Product))
            throw new ArgumentException($"Unknown product '{options.Product}'.");

        // The game's files live under their own folder, so the executable's
        // recorded path names that folder and every file below it carries it.
        var prefix = options.PathPrefix is { Length: > 0 } given ? given.TrimEnd('/') + "/" : "";
        if (prefix.Length > 0 && !SafePaths.IsSafeRelative(prefix.TrimEnd('/')))
            throw new ArgumentException($"'{options.PathPrefix}' is not a safe folder name.");
        // The executable must sit under the prefix; the prefix is cut off to find it on disk
        // inside the build folder.
        if (!options.Executable.StartsWith(prefix, StringComparison.Ordinal)
            || !File.Exists(Path.Combine(build, options.Executable[prefix.Length..])))
            throw new FileNotFoundException($"{options.Executable} is not in {build}: is this the game build folder?");

        var universal = options.Product == ReleaseManifest.MacProduct;

        // The launcher and its version come together or not at all; one without the other is
        // refused.
        if ((options.LauncherExe is null) != (options.LauncherVersion is null))
            throw new ArgumentException("Give both the launcher executable and its version, or neither.");

        if (options.PatchNote is { } note)
        {
            if (note.Version != options.Version)
                throw new ArgumentException($"The patch notes are for {note.Version}, not {options.Version}.");
            if (PatchNotesCodec.Problems(note) is { Count: > 0 } bad)
                throw new ArgumentException($"The patch notes are not valid: {string.Join("; ", bad)}");
        }

        var stage = Path.GetFullPath(options.StageFolder);
        var version = Path.Combine(stage, options.Version);
        var existing = Path.Combine(version, ManifestFileName);
        ReleaseManifest? staged = null;
        if (File.Exists(existing))
        {
            // Republishing an existing version needs an explicit flag; the staged manifest is then
            // read to compare files and keep its patch notes.
            if (!options.Republish)
                throw new InvalidOperationException($"Version {options.Version} is already staged in {version}; publish a new version number.");
            staged = ReleaseManifest.Parse(await File.ReadAllBytesAsync(existing, ct), options.Product);
        }
        Directory.CreateDirectory(version);

        // Every file anywhere in the build is a file of the game: what the
        // player takes is the whole folder, not only what is registered.
        var sources = Directory.EnumerateFiles(build, "*", SearchOption.AllDirectories)
            .Select(f => (file: f, relative: prefix + Path.GetRelativePath(build, f).Replace('\\', '/')))
            .Where(f => !IsExcluded(f.relative))
            .OrderBy(f => f.relative, StringComparer.Ordinal)
            .ToList();
        // Checked after the prefix is added, so a bad prefix combined with a file name is also
        // caught.
        foreach (var f in sources)
            if (!SafePaths.IsSafeRelative(f.relative))
                throw new InvalidOperationException($"'{f.relative}' has a name the launcher refuses; rename it in the build.");

        log?.Invoke($"Hashing and packing {sources.Count} files from {build}");
        // Half the cores, and at least one, so a single-core machine still gets one worker.
        var parallel = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2), CancellationToken = ct };
        var hashes = new string[sources.Count];
        // Each task writes only its own index, so the plain array needs no lock and hashes stay in
        // the order of sources.
        await Parallel.ForEachAsync(Enumerable.Range(0, sources.Count), parallel, async (i, token) =>
            hashes[i] = await Hashes.FileSha256Async(sources[i].file, null, token));

        var blobs = new ConcurrentDictionary<string, Blob>(StringComparer.Ordinal);
        // Only the first file of each hash is stored, so identical files share one blob, and two
        // tasks never write the same blob path at once.
        await Parallel.ForEachAsync(Enumerable.Range(0, sources.Count).DistinctBy(i => hashes[i]), parallel, async (i, token) =>
            blobs[hashes[i]] = await StoreAsync(sources[i].file, hashes[i], stage, options.Version, token));

        var files = new ManifestFile[sources.Count];
        for (var i = 0; i < sources.Count; i++)
        {
            var entry = Entry(sources[i].relative, new FileInfo(sources[i].file).Length, hashes[i], options.Version, blobs[hashes[i]]);
            // The executable bit is recorded only for the universal macOS product.
            files[i] = universal && UnixModes.LooksExecutable(sources[i].file) ? entry with { Executable = true } : entry;
        }

        // The game files are one thing: republishing must produce the same ones.
        if (staged is not null && !SameGameFiles(staged.Files, files))
            throw new InvalidOperationException($"The build differs from the staged {options.Version}; publish it under a new version number.");

        // The launcher's own file pair is separate from the game's, because it
        // outlives every game version: staged files are immutable, so the
        // updater that will repair the game cannot live among them.  It sits
        // in the stage folder's root under its plain name.
        ManifestFile? launcher = null;
        if (options.LauncherExe is not null)
        {
            var sha = await Hashes.FileSha256Async(options.LauncherExe, null, ct);
            // The launcher may be identical to a game file; its blob from this run is then reused
            // instead of being stored again.
            if (!blobs.TryGetValue(sha, out var blob))
                blob = await StoreAsync(options.LauncherExe, sha, stage, options.Version, ct);
            if (!SafePaths.IsSafeRelative(options.LauncherFileName) || options.LauncherFileName.Contains('/'))
                throw new ArgumentException($"'{options.LauncherFileName}' is not a plain file name.");
            launcher = Entry(options.LauncherFileName, new FileInfo(options.LauncherExe).Length, sha, options.Version, blob);
            File.Copy(options.LauncherExe, Path.Combine(stage, options.LauncherFileName), overwrite: true);
        }

        // A republish without new patch notes keeps the staged chain; otherwise this version's
        // note is chained onto the previous main manifest's notes. If neither a note nor a staged
        // manifest is given, the null-forgiving PatchNote reaches Chain as null.
        var chained = options.PatchNote is null && staged is not null
            ? staged.ReadPatchNotes()
            : PatchNotesCodec.Chain(options.PatchNote!, await EarlierPatchNotesAsync(stage, options.Product, ct));
        var notes = options.Notes
                    ?? (options.PatchNote is { } patchNote ? new LocalizedText(patchNote.En?.Title, patchNote.Ro?.Title) : null);

        var manifest = new ReleaseManifest
        {
            Product = options.Product,
            Version = options.Version,
            Build = options.Build,
            Protocol = options.Protocol,
            PublishedAt = options.PublishedAt,
            Executable = options.Executable,
            Arguments = options.Arguments,
            Notes = notes,
            PatchNotes = chained.Count == 0 ? null : PatchNotesCodec.ToElement(chained),
            Launcher = launcher,
            LauncherVersion = options.LauncherVersion,
            Files = files,
        };
        manifest.Validate(options.Product);

        var bytes = manifest.ToJsonBytes();
        // The signature covers exactly the bytes written below; changing the manifest after this
        // line would break verification.
        var signature = Encoding.ASCII.GetBytes(Convert.ToBase64String(ReleaseSignature.Sign(bytes, options.PrivateKey)) + "\n");

        // The versioned copy is written before the main one, so the main manifest never names a
        // version whose own manifest is missing.
        WriteAtomically(Path.Combine(version, ManifestFileName), bytes);
        WriteAtomically(Path.Combine(version, ManifestFileName + SignatureSuffix), signature);
        WriteAtomically(Path.Combine(stage, ManifestFileName), bytes);
        WriteAtomically(Path.Combine(stage, ManifestFileName + SignatureSuffix), signature);
        // Written last, after both copies of the manifest and signature, so a reader that follows
        // this pointer finds the version's manifest already in place.
        WriteAtomically(Path.Combine(stage, CurrentFileName), Encoding.ASCII.GetBytes(options.Version + "\n"));

        // Download size counts each hash once, as a fresh install fetches each shared blob only
        // once.
        log?.Invoke($"Staged {options.Version}: {files.Length} files, {ByteSize.Format(files.Sum(f => f.Size))} installed, {ByteSize.Format(files.GroupBy(f => f.Sha256).Sum(g => g.First().BlobSize))} to download on a fresh install");
        return manifest;
    }

    /// <summary>
    /// The patch notes of the newest staged version before this one, so a
    /// player several builds behind reads every change in between.
    /// </summary>
    private static async Task<IReadOnlyList<PatchNote>> EarlierPatchNotesAsync(string stage, string product, CancellationToken ct)
    {
        var previous = Path.Combine(stage, ManifestFileName);
        if (!File.Exists(previous))
            return [];
        try
        {
            return ReleaseManifest.Parse(await File.ReadAllBytesAsync(previous, ct), product).ReadPatchNotes();
        }
        catch (InvalidManifestException)
        {
            // An unreadable previous manifest starts a fresh chain instead of failing the publish.
            return [];
        }
    }

    /// <summary>Where a blob is and how it is packed.</summary>
    private sealed record Blob(string Name, long Size, string Encoding);

    /// <summary>
    /// Puts one file into the version's store, reusing whatever an earlier
    /// version already packed under the same name: most of a patch is the
    /// files it did not touch.
    /// </summary>
    private static async Task<Blob> StoreAsync(string source, string sha, string stage, string version, CancellationToken ct)
    {
        var size = new FileInfo(source).Length;
        var folder = Path.Combine(stage, version, "files", sha[..2]);
        Directory.CreateDirectory(folder);

        // Whatever form already exists is reused, gzip tried before identity, so a file is never
        // packed a second time, and a version never holds both forms of one hash.
        foreach (var encoding in new[] { "gzip", "identity" })
        {
            var name = BlobName(sha, encoding);
            var here = Path.Combine(folder, name);
            // A blob from another version is copied into this version's folder rather than
            // referenced, so each version's folder holds every blob its manifest names.
            var there = File.Exists(here) ? here : FindInOtherVersions(stage, version, sha, name);
            if (there is null)
                continue;
            if (there != here)
            {
                File.Copy(there, here + ".tmp", overwrite: true);
                File.Move(here + ".tmp", here, overwrite: true);
            }
            return new Blob(name, new FileInfo(here).Length, encoding);
        }

        var packed = Path.Combine(folder, BlobName(sha, "gzip"));
        // Packing and the plain copy go to a temporary file, so an interrupted run never leaves a
        // partial blob under the final name that a later run would reuse.
        var temporary = packed + ".tmp";
        using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true))
        using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true))
        using (var gzip = new GZipStream(output, CompressionLevel.SmallestSize))
            await input.CopyToAsync(gzip, ct);

        var packedSize = new FileInfo(temporary).Length;
        // Packed must be at least 5% smaller to be kept: a 1,000,000-byte file is stored as gzip
        // only if the packed form is 950,000 bytes or less; otherwise the plain copy is stored.
        if (packedSize <= size * 0.95)
        {
            File.Move(temporary, packed, overwrite: true);
            return new Blob(Path.GetFileName(packed), packedSize, "gzip");
        }

        File.Delete(temporary);
        var plain = Path.Combine(folder, BlobName(sha, "identity"));
        File.Copy(source, temporary, overwrite: true);
        File.Move(temporary, plain, overwrite: true);
        return new Blob(Path.GetFileName(plain), size, "identity");
    }

    private static bool SameGameFiles(IReadOnlyList<ManifestFile> staged, IReadOnlyList<ManifestFile> built) =>
        staged.Count == built.Count
        && staged.OrderBy(f => f.Path, StringComparer.Ordinal)
                 .Zip(built.OrderBy(f => f.Path, StringComparer.Ordinal))
                 .All(pair => pair.First.Path == pair.Second.Path
                              && pair.First.Sha256 == pair.Second.Sha256
                              && pair.First.Size == pair.Second.Size);

    private static string BlobName(string sha, string encoding) =>
        encoding == "gzip" ? sha + ".gz" : sha;

    private static string? FindInOtherVersions(string stage, string version, string sha, string name) =>
        Directory.EnumerateDirectories(stage)
            .Where(d => !string.Equals(Path.GetFileName(d), version, StringComparison.OrdinalIgnoreCase))
            .Select(d => Path.Combine(d, "files", sha[..2], name))
            .FirstOrDefault(File.Exists);

    private static ManifestFile Entry(string relative, long size, string sha, string version, Blob blob) => new()
    {
        Path = relative, Size = size, Sha256 = sha,
        Blob = $"{version}/files/{sha[..2]}/{blob.Name}",
        BlobSize = blob.Size, Encoding = blob.Encoding,
    };

    /// <summary>
    /// Write then rename, so readers see the old file or the whole new one, never a partial one.
    /// </summary>
    private static void WriteAtomically(string path, byte[] bytes)
    {
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, path, overwrite: true);
    }
}
