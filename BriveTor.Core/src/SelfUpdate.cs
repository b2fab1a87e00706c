namespace BriveTor;

/// <summary>
/// Replacing the Windows launcher, which is one .exe: the same three steps as
/// <see cref="AppBundleUpdate"/>. The new file is fetched and verified beside the running one,
/// switched in by two renames, and the old one removed on the next start.
/// </summary>
public static class SelfUpdate
{
    private const string NewSuffix = ".new";
    private const string OldSuffix = ".old";
    private const string PartSuffix = ".update.part";

    /// <summary>
    /// Downloads the launcher blob beside <paramref name="exePath"/> and extracts it, verified
    /// against the manifest, to <c>&lt;exe&gt;.new</c>. A failure leaves the running exe untouched.
    /// </summary>
    public static async Task DownloadAsync(
        BlobDownloader downloader,
        Uri blobUri,
        ManifestFile launcher,
        string exePath,
        Action<long>? onBytes,
        CancellationToken ct)
    {
        var part = exePath + PartSuffix;
        await downloader.DownloadAsync(blobUri, part, launcher.BlobSize, onBytes, ct);
        // On an integrity failure ExtractAsync has already deleted both files.
        await BlobDownloader.ExtractAsync(part, launcher, exePath + NewSuffix, ct);
        File.Delete(part);
    }

    /// <summary>
    /// Moves the running exe aside to <c>&lt;exe&gt;.old</c> and the new one into its place,
    /// moving the old one back if that fails. The launcher must restart afterwards.
    /// </summary>
    public static void Swap(string exePath)
    {
        var incoming = exePath + NewSuffix;
        var displaced = exePath + OldSuffix;
        if (!File.Exists(incoming))
            throw new FileNotFoundException("The new launcher was not downloaded.", incoming);

        // A running exe can be renamed but not overwritten.
        File.Delete(displaced);
        File.Move(exePath, displaced);
        try
        {
            File.Move(incoming, exePath);
        }
        catch
        {
            // Better to be back on the old version than to have none at all.
            File.Move(displaced, exePath);
            throw;
        }
    }

    /// <summary>Removes what an earlier update left; safe to call on every start.</summary>
    public static void CleanUp(string exePath)
    {
        foreach (var suffix in new[] { OldSuffix, NewSuffix, PartSuffix })
        {
            try
            {
                File.Delete(exePath + suffix);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Still in use; the next start will have another go.
            }
        }
    }
}
