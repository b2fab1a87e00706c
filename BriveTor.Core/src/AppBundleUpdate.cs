using System.IO.Compression;

namespace BriveTor;

/// <summary>
/// Replacing the launcher itself.
///
/// The launcher can replace anything installed except itself: the file lives
/// inside the image it is for. So an update is downloaded and unpacked beside
/// it, switched in by one rename, and the old image disposed of afterwards.
/// </summary>
public static class AppBundleUpdate
{
    private const string NewSuffix = ".new";
    private const string OldSuffix = ".old";
    private const string ZipSuffix = ".update.zip";
    private const string PartSuffix = ".update.part";

    /// <summary>
    /// Downloads, verifies, and unpacks a replacement launcher. Leaves the new
    /// image at <c>&lt;bundlePath&gt;.new</c>, where <see cref="Swap"/> puts it in
    /// place. A failure leaves the running image untouched.
    /// </summary>
    public static async Task DownloadAsync(
        BlobDownloader downloader,
        Uri blobUri,
        ManifestFile launcher,
        string bundlePath,
        Action<long>? onBytes,
        CancellationToken ct)
    {
        // A trailing separator would put the suffixes inside the bundle ("X.app/.new") rather than
        // beside it.
        bundlePath = Trim(bundlePath);

        var part = bundlePath + PartSuffix;
        var zip = bundlePath + ZipSuffix;

        await downloader.DownloadAsync(blobUri, part, launcher.BlobSize, onBytes, ct);
        await BlobDownloader.ExtractAsync(part, launcher, zip, ct);
        // Reached only once the zip matched the manifest; on an integrity failure ExtractAsync has
        // already deleted both files.
        File.Delete(part);

        try
        {
            Unpack(zip, bundlePath + NewSuffix);
        }
        finally
        {
            // The zip goes whether or not unpacking worked: a failed unpack has already removed
            // the half-built image.
            File.Delete(zip);
        }
    }

    public static void Unpack(string zipPath, string target)
    {
        target = Trim(target);

        // A leftover image from an earlier attempt is removed so old and new files are never
        // mixed.
        if (Directory.Exists(target))
        {
            Directory.Delete(target, true);
        }

        using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);

        // The package holds one .app. Anything else is not what was promised.
        var roots = archive.Entries.Select(e => e.FullName.Split('/')[0]).Distinct(StringComparer.Ordinal).ToList();

        // An empty archive gives no roots and is refused here too.
        if (roots.Count != 1 || !roots[0].EndsWith(".app", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The launcher update is not one .app folder.");
        }

        var root = roots[0];

        try
        {
            Directory.CreateDirectory(target);

            foreach (var entry in archive.Entries)
            {
                // Strips "<root>/": "X.app/Contents/MacOS/" becomes "Contents/MacOS", and the
                // root's own entry becomes empty and is skipped.
                var relative = entry.FullName[(root.Length + 1)..].TrimEnd('/');
                if (relative.Length == 0)
                {
                    continue;
                }

                // A link inside the image could point anywhere; refuse rather
                // than inherit whatever we cannot check.
                var mode = (entry.ExternalAttributes >> 16) & 0xFFFF;
                // The upper 16 bits hold the Unix mode; 0xF000 masks the file type and 0xA000 is a
                // symbolic link.
                if ((mode & 0xF000) == 0xA000)
                {
                    throw new InvalidDataException($"The launcher update holds a link ({relative}).");
                }

                var destination = SafePaths.Resolve(target, relative);

                if (entry.FullName.EndsWith('/'))
                {
                    Directory.CreateDirectory(destination);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                entry.ExtractToFile(destination, overwrite: true);
                // 0x40 is the owner-execute bit of the archived mode; archives with no Unix mode
                // pass false.
                UnixModes.Apply(destination, (mode & 0x40) != 0);
            }
        }
        catch
        {
            // Swap checks only that the folder exists, so a partial image must not survive.
            Directory.Delete(target, true);
            throw;
        }
    }

    /// <summary>
    /// Switches the unpacked image in. After this the launcher must restart:
    /// the process is inside the old image, and a process is not migrated.
    /// </summary>
    public static void Swap(string bundlePath)
    {
        bundlePath = Trim(bundlePath);

        var incoming = bundlePath + NewSuffix;
        var displaced = bundlePath + OldSuffix;

        if (!Directory.Exists(incoming))
        {
            throw new DirectoryNotFoundException("The new launcher was not unpacked.");
        }

        // Directory.Move will not replace an existing directory, so a previous displaced image has
        // to go first.
        if (Directory.Exists(displaced))
        {
            Directory.Delete(displaced, true);
        }

        // The running image moves aside before the new one takes its name; until the next move,
        // nothing is at bundlePath.
        Directory.Move(bundlePath, displaced);

        try
        {
            Directory.Move(incoming, bundlePath);
        }
        catch
        {
            // Better to be back on the old version than to have none at all.
            Directory.Move(displaced, bundlePath);
            throw;
        }
    }

    /// <summary>
    /// Removes what a previous update left behind. Safe to call on every start:
    /// the current image can never be the one removed.
    /// </summary>
    public static void CleanUp(string bundlePath)
    {
        bundlePath = Trim(bundlePath);

        // An unpacked image that was never swapped is discarded too, so download and Swap must
        // happen in the same run.
        foreach (var suffix in new[] { OldSuffix, NewSuffix })
        {
            try
            {
                if (Directory.Exists(bundlePath + suffix))
                {
                    Directory.Delete(bundlePath + suffix, true);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Still in use; the next start will have another go.
            }
        }

        foreach (var suffix in new[] { ZipSuffix, PartSuffix })
        {
            try
            {
                // File.Delete does nothing for a missing file, so no existence check is needed.
                File.Delete(bundlePath + suffix);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Still in use; the next start will have another go.
            }
        }
    }

    /// <summary>
    /// The bundle holding <paramref name="executablePath"/>, or null when this is
    /// not running from a macOS image (a development build, or Windows/Linux).
    /// </summary>
    public static string? BundleOf(string executablePath)
    {
        // "/Applications/X.app/Contents/MacOS/launcher" gives the image "/Applications/X.app".
        var macOs = Path.GetDirectoryName(executablePath);

        var contents = macOs is null ? null : Path.GetDirectoryName(macOs);
        var image = contents is null ? null : Path.GetDirectoryName(contents);

        // Path.GetFileName(null) is null, so a path too short to have these levels fails the
        // comparisons.
        if (Path.GetFileName(macOs) != "MacOS" || Path.GetFileName(contents) != "Contents" ||
            image is null || !image.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return image;
    }

    private static string Trim(string path) =>
        path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
