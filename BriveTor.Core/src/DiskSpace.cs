/*
 * Checks that the drive holding a root path has at least the requested number of free bytes, and
 * throws NotEnoughSpaceException when it does not. A drive that reports not ready is let through
 * unchecked.
 */
namespace BriveTor;

/// <summary>The free space an update needs before it writes.</summary>
public static class DiskSpace
{
    public static void Ensure(string root, long bytes)
    {
        // The root is made absolute first, so a relative path still yields a drive root.
        var full = Path.GetFullPath(root);
        var drive = new DriveInfo(Path.GetPathRoot(full)!);
        if (!drive.IsReady)
            return;

        if (drive.AvailableFreeSpace < bytes)
            throw new NotEnoughSpaceException(bytes, drive.Name);
    }
}

public sealed partial class NotEnoughSpaceException : Exception
{
    public long Needed { get; }
    public string Drive { get; }
}
