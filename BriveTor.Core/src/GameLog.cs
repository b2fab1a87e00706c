/*
 * Builds the per-user player log path, rotates a log by moving it to a -prev sibling, and adds
 * -logFile with a path to game arguments unless logging is already set or turned off.
 */
namespace BriveTor;

public static class GameLog
{
    public const string Company = "Evvonex";
    public const string Product = "Evvonex";

    public static string PlayerLogPath(string userProfile)
    {
        var path = new[]
        {
            userProfile,
            "AppData",
            "LocalLow",
            Company,
            Product,
            "Player.log",
        };

        // Path.Combine with an array joins every segment with the platform separator, under
        // AppData\LocalLow and the company and product folders.
        return Path.Combine(path);
    }

    // Rotate the launcher-managed -logFile instead of appending forever.
    public static void Rotate(string logPath)
    {
        // IO and permission failures are swallowed, so rotation never throws to the caller.
        try
        {
            var dir = Path.GetDirectoryName(logPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            if (!File.Exists(logPath))
                return;

            // For C:\logs\game.log the old copy becomes C:\logs\game-prev.log, overwriting any
            // earlier one, so only one previous log is kept.
            var previous = Path.Combine(dir ?? "", Path.GetFileNameWithoutExtension(logPath) + "-prev" + Path.GetExtension(logPath));
            File.Move(logPath, previous, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public static IReadOnlyList<string> WithLogFile(IEnumerable<string>? arguments, string logPath)
    {
        // Null becomes an empty list; otherwise ToList makes a copy, so the caller's sequence is
        // left unchanged.
        var list = arguments is null ? [] : arguments.ToList();

        // The match ignores case, and an existing -logFile or -nolog returns the arguments as
        // given, so the caller's choice wins.
        if (list.Exists(a => a.Equals("-logFile", StringComparison.OrdinalIgnoreCase)
                          || a.Equals("-nolog", StringComparison.OrdinalIgnoreCase)))
        {
            return list;
        }

        list.Add("-logFile");
        list.Add(logPath);
        return list;
    }
}
