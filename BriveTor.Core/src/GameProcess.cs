/*
 * Decides whether a game executable under a root is running by comparing full paths, not only
 * names. On macOS it runs ps and looks for a line equal to the path. Elsewhere it lists processes
 * with the executable's name and compares each main module path. Comparisons ignore case, and a
 * process or ps failure counts as not running.
 */
using System.Diagnostics;

namespace BriveTor;

/// <summary>Detects a running game by its resolved executable path.</summary>
public static class GameProcess
{
    public static bool IsRunning(string root, string executable)
    {
        // The resolved path is the value every comparison below checks against.
        var full = SafePaths.Resolve(root, executable);

        if (OperatingSystem.IsMacOS())
            return IsRunningOnMac(full);

        // The lookup uses the name without extension, such as Game for Game.exe. Same-named
        // processes from other folders are filtered out by the path check.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
        {
            // Every Process is disposed, including the one returned early.
            using (process)
            {
                try
                {
                    if (string.Equals(process.MainModule?.FileName, full, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // System/protected process — can't be our game
                }
            }
        }

        return false;
    }

    // Executable paths of all processes, as listed by ps.
    private static bool IsRunningOnMac(string full)
    {
        try
        {
            var psi = new ProcessStartInfo("/bin/ps")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };

            // comm= prints one command per line with no header, and -ww stops width truncation so
            // long paths stay whole.
            string[] parts = ["-axww", "-o", "comm="];
            foreach (var part in parts)
                psi.ArgumentList.Add(part);

            using var ps = Process.Start(psi);
            if (ps is null)
                return false;

            var output = ps.StandardOutput.ReadToEnd();
            // Output is read to the end before waiting, so a full pipe cannot stall ps. The wait
            // is capped at five seconds.
            ps.WaitForExit(5000);

            return IsListed(output, full);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lines are trimmed, so padding or a trailing carriage return does not prevent a match.
    /// </summary>
    internal static bool IsListed(string psOutput, string full) =>
        psOutput.Split('\n').Any(line => string.Equals(line.Trim(), full, StringComparison.OrdinalIgnoreCase));
}
