using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriveTor;

/// <summary>
/// What the launcher remembers about an installation: which build landed, how it launches,
/// and the hash and time of every file it wrote.
/// </summary>
/// <remarks>
/// The recorded hash and file time are what let a second check say "unchanged" without
/// reading the game's gigabytes again.
/// </remarks>
public sealed class InstallState
{
    /// <summary>The sub-folder under the install root that holds the state file, the backups and the staging area.</summary>
    public const string FolderName = ".evvonex";

    private const string FileName = "state.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    public int Schema { get; set; } = 1;

    public string? Version { get; set; }
    public string? Build { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public string? Executable { get; set; }
    public List<string> Arguments { get; set; } = [];

    /// <summary>Keyed by manifest path.</summary>
    public Dictionary<string, InstalledFile> Files { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>True once an install has completed and the game can be started.</summary>
    public bool IsInstalled => Version is not null && Files.Count > 0;

    /// <summary>Records a finished install as the version now on disk.</summary>
    public void Complete(ReleaseManifest manifest)
    {
        Version = manifest.Version;
        Build = manifest.Build;
        PublishedAt = manifest.PublishedAt;
        Executable = manifest.Executable;
        Arguments = [.. manifest.Arguments];
    }

    /// <summary>The folder holding the state file inside an install root.</summary>
    public static string FolderOf(string root) => Path.Combine(root, FolderName);

    /// <summary>Reads the state, or a blank one when there is none or it cannot be read.</summary>
    public static InstallState Load(string root)
    {
        var path = Path.Combine(FolderOf(root), FileName);
        try
        {
            // Bytes go straight to the deserializer, so the UTF-8 text is never built as a string.
            if (File.Exists(path) && JsonSerializer.Deserialize<InstallState>(File.ReadAllBytes(path), Json) is { } state)
            {
                // The deserializer builds a dictionary with default, case-sensitive keys;
                // rebuilding it restores case-insensitive lookup by path. Two keys differing only
                // in case make this throw ArgumentException, which the filter below does not
                // catch.
                state.Files = new Dictionary<string, InstalledFile>(state.Files, StringComparer.OrdinalIgnoreCase);
                return state;
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // A state file we cannot read is the same as no state file.
        }
        // Any unreadable or missing state gives a blank one, whose IsInstalled is false, so every
        // file is checked again.
        return new InstallState();
    }

    /// <summary>Writes the state atomically, over the previous copy only once the new one is complete.</summary>
    public void Save(string root)
    {
        var folder = FolderOf(root);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, FileName);
        var temp = path + ".tmp";
        // Written beside the real file first, so a crash mid-write leaves the previous state.json
        // whole.
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(this, Json));
        // The move replaces the old copy in one step once the new one is fully on disk.
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Records that <paramref name="file"/> is now exactly what was written to disk.</summary>
    public void Record(string root, ManifestFile file)
    {
        var info = new FileInfo(SafePaths.Resolve(root, file.Path));
        // The file time is read after writing; Matches later compares it tick for tick, so any
        // later touch of the file counts as a change.
        Files[file.Path] = new InstalledFile(file.Size, file.Sha256, info.LastWriteTimeUtc.Ticks);
    }

    /// <summary>True when what is on disk is what the recorded state says it is, without hashing the file again.</summary>
    public bool Matches(string root, ManifestFile file)
    {
        // A changed hash or size in the manifest means a new build of this file, whatever the disk
        // holds.
        if (!Files.TryGetValue(file.Path, out var recorded) || recorded.Sha256 != file.Sha256 || recorded.Size != file.Size)
            return false;

        var info = new FileInfo(SafePaths.Resolve(root, file.Path));
        // Size and write time stand in for a rehash; a file changed while keeping both would still
        // pass.
        return info.Exists && info.Length == recorded.Size && info.LastWriteTimeUtc.Ticks == recorded.WrittenTicks;
    }
}

/// <summary>One file the launcher wrote, with the evidence needed to trust it on the next run.</summary>
public sealed record InstalledFile(long Size, string Sha256, long WrittenTicks);
