namespace BriveTor;

/// <summary>
/// Manifest paths: relative, '/'-separated, and never able to leave the folder they are resolved in.
/// </summary>
public static class SafePaths
{
    /// <summary>
    /// True for a relative path of plain '/'-separated names: no empty, "." or ".." segment, no
    /// backslash, colon or control character, and nothing rooted.
    /// </summary>
    public static bool IsSafeRelative(string? path) =>
        path is { Length: > 0 }
        && !path.Any(c => c is '\\' or ':' || char.IsControl(c))
        && !Path.IsPathRooted(path)
        && path.Split('/').All(s => s.Length > 0 && s is not ("." or ".."));

    /// <summary>
    /// The full path of <paramref name="relative"/> under <paramref name="root"/>; throws
    /// <see cref="InvalidManifestException"/> for a path that is not safe or would leave the root.
    /// </summary>
    public static string Resolve(string root, string relative)
    {
        if (!IsSafeRelative(relative))
            throw new InvalidManifestException($"'{relative}' is not a safe relative path.");

        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidManifestException($"'{relative}' leaves the install folder.");
        return full;
    }
}
