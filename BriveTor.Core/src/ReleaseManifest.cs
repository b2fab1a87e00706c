using System.Text.Json;

namespace BriveTor;

/// <summary>
/// The release manifest published beside the files, in schema 1. <see cref="PatchNotes"/> is optional, newest first, and
/// kept as its JSON so a manifest round-trips untouched.
/// </summary>
public sealed record ReleaseManifest
{
    public const int CurrentSchema = 1;
    public const string WindowsProduct = "evvonex-windows-x64";
    public const string MacProduct = "evvonex-macos-universal";

    /// <summary>
    /// The defaults apply when a property is left out of the JSON. A manifest without schema or
    /// product reads as schema 1 for Windows.
    /// </summary>
    public int Schema { get; init; } = CurrentSchema;
    public string Product { get; init; } = WindowsProduct;
    public string Version { get; init; } = "";

    /// <summary>Free-form build identifier, e.g. the epoch or a commit id. Never parsed.</summary>
    public string? Build { get; init; }

    /// <summary>Network protocol version; null when not given.</summary>
    public int? Protocol { get; init; }

    public DateTimeOffset PublishedAt { get; init; }
    public string Executable { get; init; } = "Evvonex.exe";
    public IReadOnlyList<string> Arguments { get; init; } = [];
    public LocalizedText? Notes { get; init; }

    /// <summary>Release notes, newest first and at most three; null when a build ships without any. Read with <see cref="ReadPatchNotes"/>.</summary>
    public JsonElement? PatchNotes { get; init; }

    /// <summary>The replacement launcher, when the release carries one; it needs a valid <see cref="LauncherVersion"/>.</summary>
    public ManifestFile? Launcher { get; init; }
    public string? LauncherVersion { get; init; }

    public IReadOnlyList<ManifestFile> Files { get; init; } = [];

    /// <summary>
    /// The notes this manifest carries, newest first, with anything this launcher does not know skipped and the count
    /// capped; empty when the manifest has none or they do not read.
    /// </summary>
    public IReadOnlyList<PatchNote> ReadPatchNotes() => PatchNotesCodec.Read(PatchNotes);

    public static readonly IReadOnlyList<string> KnownProducts = [WindowsProduct, MacProduct];

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Null properties are left out when writing, so a manifest without patch notes, build or
    /// launcher writes no key for them.
    /// </summary>
    public byte[] ToJsonBytes() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

    /// <summary>Parses and validates a manifest as received from the server.</summary>
    public static ReleaseManifest Parse(ReadOnlySpan<byte> json, string expectedProduct = WindowsProduct)
    {
        ReleaseManifest? manifest;

        try
        {
            manifest = JsonSerializer.Deserialize<ReleaseManifest>(json, Json);
        }
        catch (JsonException exception)
        {
            throw new InvalidManifestException("The manifest is not valid JSON: " + exception.Message);
        }

        // This is the case when the JSON is the literal null.
        if (manifest is null) throw new InvalidManifestException("The manifest is empty.");

        manifest.Validate(expectedProduct);
        return manifest;
    }

    /// <summary>
    /// Structural validation. Network input: nothing here trusts the server — the executable must be
    /// one of the listed files, names must be safe paths, hashes well formed.
    /// </summary>
    public void Validate(string expectedProduct = WindowsProduct)
    {
        if (Schema != CurrentSchema)
            throw new InvalidManifestException($"Unsupported manifest schema {Schema}; this launcher reads schema {CurrentSchema}.");

        if (Product != expectedProduct)
            throw new InvalidManifestException($"The manifest is for '{Product}', not '{expectedProduct}'.");

        if (Versions.Parse(Version) is null)
            throw new InvalidManifestException("Version '" + Version + "' is not of the form 1.2.3.");

        if (Files is not { Count: > 0 }) throw new InvalidManifestException("The manifest lists no files.");

        // Duplicates are checked without regard to case, so "A.dll" and "a.dll" count as the same
        // file. The executable lookup below is also case-insensitive.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (ManifestFile? file in Files)
        {
            if (file is null) throw new InvalidManifestException("The manifest lists an empty file entry.");
            // Each file is validated before its path is added to the set, so only validated paths
            // can match the executable.
            file.Validate();
            if (!seen.Add(file.Path)) throw new InvalidManifestException("'" + file.Path + "' is listed twice.");
        }

        // The executable must pass the path check on its own and also be one of the listed file
        // paths.
        if (!SafePaths.IsSafeRelative(Executable) || !seen.Contains(Executable))
            throw new InvalidManifestException("The executable '" + Executable + "' is not one of the listed files.");

        if (Launcher is not null)
        {
            // LauncherVersion is only required when a launcher is listed; when there is no
            // launcher it is not checked.
            Launcher.Validate();

            if (Versions.Parse(LauncherVersion) is null)
                throw new InvalidManifestException("A launcher is listed without a valid launcherVersion.");
        }
    }
}
