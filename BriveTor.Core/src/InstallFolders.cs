namespace BriveTor;

/// <summary>
/// Where the game lives for one picked folder.
/// </summary>
public static class InstallFolders
{
    /// <summary>The folder every launcher install occupies, whatever the game is called.</summary>
    public const string GameFolderName = "Evvonex";

    /// <summary>
    /// The install root for a picked folder: picking a game installs in place, picking
    /// anything else installs under its own name.
    /// </summary>
    public static string ForPicked(string picked)
    {
        // Resolving first makes a relative pick like "." name its real folder, so the name check
        // below sees a name.
        var fullPath = Path.GetFullPath(picked);
        var trimmed = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(trimmed);

        // A folder already holding a state file is an existing install, so a reinstall lands in
        // place instead of nesting a second game folder.
        var isInstall = File.Exists(Path.Combine(InstallState.FolderOf(fullPath), "state.json"));
        var isNamed = string.Equals(name, GameFolderName, StringComparison.OrdinalIgnoreCase);

        // Trimming a root like "C:\" leaves "C:", so the untrimmed path is kept when nothing else
        // remains.
        return isInstall || isNamed ? (trimmed.Length > 0 ? trimmed : fullPath)
                                   : Path.Combine(fullPath, GameFolderName);
    }
}
