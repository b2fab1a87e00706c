namespace BriveTor;

/// <summary>One file of a manifest.</summary>
public sealed record ManifestFile
{
    /// <summary>Relative path inside the product's install directory.</summary>
    public string Path { get; init; } = "";

    /// <summary>File size before compression.</summary>
    public long Size { get; init; }

    /// <summary>Hex SHA-256 of the file content.</summary>
    public string Sha256 { get; init; } = "";

    /// <summary>Blob path inside this product's object store.</summary>
    public string Blob { get; init; } = "";

    /// <summary>Blob size on disk (equals <see cref="Size"/> for <c>identity</c>).</summary>
    public long BlobSize { get; init; }

    /// <summary>How the blob is stored: <c>gzip</c> or <c>identity</c>.</summary>
    public string Encoding { get; init; } = "identity";

    /// <summary>Whether the file is marked executable; optional.</summary>
    public bool? Executable { get; init; }

    /// <summary>
    /// Runs the checks in order and stops at the first one that fails. The path-safety test comes
    /// first, so later messages can quote a path that has already passed it.
    /// </summary>
    internal void Validate()
    {
        if (!SafePaths.IsSafeRelative(Path))
            throw new InvalidManifestException($"'{Path}' is not a safe relative path.");
        // Paths under ".evvonex/" are refused so that no manifest entry can write into the
        // launcher's own folder. The check ignores case, so ".Evvonex/" is rejected as well.
        if (Path.StartsWith(InstallState.FolderName + "/", StringComparison.OrdinalIgnoreCase))
            throw new InvalidManifestException($"'{Path}' is inside the launcher's own folder.");
        // A negative size is always an error. Zero is allowed for both, so empty files pass.
        if (Size < 0 || BlobSize < 0)
            throw new InvalidManifestException($"'{Path}' has a negative size.");
        if (!Hashes.IsSha256Hex(Sha256))
            throw new InvalidManifestException($"'{Path}' has no valid SHA-256.");
        // The blob path goes through the same relative-path check as the install path, because it
        // is resolved inside the object store.
        if (!SafePaths.IsSafeRelative(Blob))
            throw new InvalidManifestException($"'{Path}' points to an unsafe blob '{Blob}'.");
        // Only these two exact lowercase values pass. "GZIP" or an empty string throws here rather
        // than reaching the decoder.
        if (Encoding is not ("gzip" or "identity"))
            throw new InvalidManifestException($"'{Path}' uses unknown encoding '{Encoding}'.");
        // An identity blob is the file stored as is, so its size must match exactly. A gzip blob
        // can be any size, because compression can make it smaller or larger.
        if (Encoding == "identity" && BlobSize != Size)
            throw new InvalidManifestException($"'{Path}' is stored as is but its blob size differs.");
    }
}

/// <summary>
/// A string in English and Romanian; English is used when the Romanian text is missing
/// or another language is asked for.
/// </summary>
public sealed record LocalizedText(string En, string Ro)
{
    /// <summary>Romanian text when asked for and present, English otherwise.</summary>
    public string For(string language)
        => language == "ro" && !string.IsNullOrWhiteSpace(Ro) ? Ro : En;
}

/// <summary>Raised when a manifest or a blob fails validation.</summary>
public sealed class InvalidManifestException(string message) : Exception(message);

/// <summary>One patch to publish.</summary>
/// <remarks>The private key is passed as bytes, not as a path to a key file.</remarks>
public sealed record PublishOptions(
    string BuildFolder, string StageFolder, string Version, byte[] PrivateKey)
{
    /// <summary>Operator-visible build number.</summary>
    public string? Build { get; init; }

    /// <summary>The network protocol version of the launched executable.</summary>
    public int? Protocol { get; init; }

    /// <summary>The executable's path relative to the install root.</summary>
    public string Executable { get; init; } = "Evvonex.exe";

    /// <summary>Client arguments after the launcher's positional metadata.</summary>
    public IReadOnlyList<string> Arguments { get; init; } = [];

    /// <summary>Notes for this version.</summary>
    public LocalizedText? Notes { get; init; }

    /// <summary>Patch note attached to this version.</summary>
    public PatchNote? PatchNote { get; init; }

    /// <summary>Optional self-update payload built for this version.</summary>
    public string? LauncherExe { get; init; }

    /// <summary>Expected version of <see cref="LauncherExe"/>.</summary>
    public string? LauncherVersion { get; init; }

    /// <summary>Publication timestamp.</summary>
    public DateTimeOffset PublishedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Permit reissuing an existing version.</summary>
    public bool Republish { get; init; } = false;

    /// <summary>Product identifier to publish; defaults to "evvonex-windows-x64".</summary>
    public string Product { get; init; } = ReleaseManifest.WindowsProduct;

    /// <summary>Manifest path prefix added by the publisher.</summary>
    public string? PathPrefix { get; init; }

    /// <summary>File name of the product's launcher.</summary>
    public string LauncherFileName { get; init; } = ReleasePublisher.LauncherFileName;
}
