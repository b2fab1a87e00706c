using System.Globalization;

namespace BriveTor;

/// <summary>Release versions of the form 1.2.3.</summary>
public static class Versions
{
    /// <summary>Three dot-separated whole numbers and nothing else; null for anything else.</summary>
    public static Version? Parse(string? text)
    {
        var parts = (text ?? "").Split('.');
        if (parts.Length != 3)
            return null;

        var numbers = new int[3];
        for (var i = 0; i < 3; i++)
        {
            // NumberStyles.None refuses signs, spaces and separators, so only digits pass.
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return null;
        }
        return new Version(numbers[0], numbers[1], numbers[2]);
    }

    /// <summary>The version as a short label for a release in the notes, for example "v1.2.3".</summary>
    public static string HistoryLabel(string version) => "v" + version;
}
