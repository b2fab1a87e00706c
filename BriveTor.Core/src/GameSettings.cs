/*
 * Models the game's display, graphics, audio and locale settings, read from prefs through a key
 * lookup and turned back into prefs writes. Read checks every value against fixed lists and falls
 * back to defaults. As a result, a loaded GameSettings holds only known qualities, frame rates and
 * locales. Changes compares an edited instance with the loaded one and emits writes only for the
 * groups that differ. DisplaySize parses, formats and lists the resolutions offered.
 */
using System.Globalization;

namespace BriveTor;

/// <summary>
/// As a record struct, two sizes with equal width and height compare equal. Distinct and the size
/// check in Changes rely on this.
/// </summary>
public readonly record struct DisplaySize(int Width, int Height)
{
    public const int MinWidth = 1024;
    public const int MinHeight = 576;

    /// <summary>
    /// Formats with invariant digits, for example 1920x1080, the same form Parse reads back.
    /// </summary>
    public string Key => string.Create(CultureInfo.InvariantCulture, $"{Width}x{Height}");

    public static DisplaySize? Parse(string? text)
    {
        // Null becomes an empty string, whose single part fails the two-part check, so Parse
        // returns null.
        var parts = (text ?? "").Split('x');

        // NumberStyles.None rejects signs, spaces and separators, so 1920x1080 parses but 1920 x
        // 1080 or -1x5 do not. Each side must be from 1 to 16384.
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int w) ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int h) ||
            w <= 0 || h <= 0 || w > 16384 || h > 16384)
        {
            return null;
        }

        return new DisplaySize(w, h);
    }

    /// Supported modes plus the desktop, no smaller than the 1024x576 minimum
    /// and no larger than the desktop, largest first.
    public static IReadOnlyList<DisplaySize> Offered(IEnumerable<DisplaySize> supported, DisplaySize desktop)
    {
        // The desktop is appended so it is offered whenever it meets the minimum, and Distinct
        // drops a mode equal to it. For example, a 1920x1080 desktop with 800x600, 1280x720 and
        // 2560x1440 yields 1920x1080, then 1280x720.
        return supported
            .Append(desktop)
            .Where(s => s.Width >= MinWidth && s.Height >= MinHeight &&
                        s.Width <= desktop.Width && s.Height <= desktop.Height)
            .Distinct()
            .OrderByDescending(s => s.Width)
            .ThenByDescending(s => s.Height)
            .ToList();
    }
}

/// How the game's window is shown.
public enum GameWindowMode { Windowed, Borderless, Exclusive }

/// One prefs entry to write, as text or as a number.
public sealed record PrefWrite(string Key, string? Text = null, int? Number = null);

/// <summary>The game's settings the launcher offers, and the exact prefs writes a change produces.</summary>
public sealed record GameSettings
{
    public const string ModeKey = "er.display.mode";
    public const string SizeKey = "er.display.size";
    public const string LegacyFullscreenKey = "er.fullscreen";
    public const string QualityKey = "er.graphics";
    public const string FrameRateKey = "er.fps";
    public const string VolumesKey = "er.audio";
    public const string LocaleKey = "er.locale";

    /// <summary>
    /// One default per volume slot, in stored order. Its length also caps how many stored volumes
    /// are read.
    /// </summary>
    public static readonly IReadOnlyList<float> DefaultVolumes =
        [0.8f, 0.6f, 0.7f, 0.9f, 0.7f];

    public static readonly IReadOnlyList<string> Qualities =
        ["graphics.low", "graphics.medium", "graphics.high", "graphics.ultra"];

    public static readonly IReadOnlyList<string> FrameRates =
        ["preset", "30", "60", "display"];

    public static readonly IReadOnlyList<string> Locales =
        ["en", "ro"];

    public GameWindowMode Mode { get; init; }
    public DisplaySize? Size { get; init; }
    public string? Quality { get; init; }
    /// <summary>
    /// These defaults match the fallbacks Read uses for a missing frame rate or volumes.
    /// </summary>
    public string FrameRate { get; init; } = "preset";
    public IReadOnlyList<float> Volumes { get; init; } = DefaultVolumes;
    public string? Locale { get; init; }

    public static GameSettings Read(Func<string, string?> get)
    {
        // The newer mode key wins. Only when it is missing or unknown does the legacy flag decide,
        // with "1" meaning borderless and anything else windowed.
        var mode =
            ParseMode(get(ModeKey)) ??
            (get(LegacyFullscreenKey) == "1" ? GameWindowMode.Borderless : GameWindowMode.Windowed);

        var quality = get(QualityKey);
        var frame = get(FrameRateKey);
        var locale = get(LocaleKey);

        // A quality or locale outside its list becomes null, and an unknown frame rate becomes
        // preset.
        return new GameSettings
        {
            Mode = mode,
            Size = DisplaySize.Parse(get(SizeKey)),
            Quality = quality is not null && Qualities.Contains(quality) ? quality : null,
            FrameRate = frame is not null && FrameRates.Contains(frame) ? frame : "preset",
            Volumes = ParseVolumes(get(VolumesKey)),
            Locale = locale is not null && Locales.Contains(locale) ? locale : null,
        };
    }

    /// Compares against what was loaded and lists the writes for what changed.
    public IReadOnlyList<PrefWrite> Changes(GameSettings before)
    {
        var writes = new List<PrefWrite>();

        // Mode and size are written as one group, so changing either rewrites every display key.
        // This keeps the new key, the legacy flag and the screen-manager values in step.
        if (Mode != before.Mode || Size != before.Size)
        {
            writes.Add(new PrefWrite(ModeKey, ModeId(Mode)));
            // Both borderless and exclusive write 1, matching how Read maps the flag back to
            // borderless when the mode key is missing.
            writes.Add(new PrefWrite(LegacyFullscreenKey, Mode == GameWindowMode.Windowed ? "0" : "1"));
            // A null size writes an empty string, which Parse reads back as null.
            writes.Add(new PrefWrite(SizeKey, Size?.Key ?? ""));
            // Written as a number: borderless gives 1, exclusive 0, and windowed 3.
            writes.Add(new PrefWrite("Screenmanager Fullscreen mode",
                                Number: Mode switch
                                {
                                    GameWindowMode.Borderless => 1,
                                    GameWindowMode.Exclusive => 0,
                                    _ => 3,
                                }));

            if (Size is { } size)
            {
                writes.Add(new PrefWrite("Screenmanager Resolution Width", Number: size.Width));
                writes.Add(new PrefWrite("Screenmanager Resolution Height", Number: size.Height));
                // Window width and height are written only in windowed mode. Other modes leave any
                // stored window size untouched.
                if (Mode == GameWindowMode.Windowed)
                {
                    writes.Add(new PrefWrite("Screenmanager Resolution Window Width", Number: size.Width));
                    writes.Add(new PrefWrite("Screenmanager Resolution Window Height", Number: size.Height));
                }
            }
        }

        // A cleared quality writes an empty string, which Read turns back into null.
        if (Quality != before.Quality)
            writes.Add(new PrefWrite(QualityKey, Quality ?? ""));

        if (FrameRate != before.FrameRate)
            writes.Add(new PrefWrite(FrameRateKey, FrameRate));

        // Volumes are compared element by element, so an equal list in a new instance triggers no
        // write.
        if (!Volumes.SequenceEqual(before.Volumes))
        {
            // Each value is clamped to 0..1 and written with two invariant decimals, so 0.8, 1.2
            // and 0.05 become 0.80;1.00;0.05.
            writes.Add(new PrefWrite(
                VolumesKey,
                string.Join(";", Volumes.Select(v => Math.Clamp(v, 0f, 1f).ToString("0.00", CultureInfo.InvariantCulture)))));
        }

        // Clearing the locale writes nothing, so the stored locale stays until another one is
        // chosen.
        if (Locale != before.Locale && Locale is not null)
            writes.Add(new PrefWrite(LocaleKey, Locale));

        return writes;
    }

    /// <summary>
    /// Gives the same ids ParseMode accepts, so a written mode reads back unchanged.
    /// </summary>
    public static string ModeId(GameWindowMode mode) =>
        mode switch
        {
            GameWindowMode.Borderless => "borderless",
            GameWindowMode.Exclusive => "exclusive",
            _ => "windowed",
        };

    private static GameWindowMode? ParseMode(string? id) =>
        id switch
        {
            "windowed" => GameWindowMode.Windowed,
            "borderless" => GameWindowMode.Borderless,
            "exclusive" => GameWindowMode.Exclusive,
            _ => null,
        };

    private static IReadOnlyList<float> ParseVolumes(string? raw)
    {
        // Starting from a copy of the defaults keeps a default for every missing or unreadable
        // part. For example, "0.5;x" gives 0.5, 0.6, 0.7, 0.9, 0.7, and parts past the fifth are
        // ignored.
        var values = DefaultVolumes.ToArray();

        var parts = (raw ?? "").Split(';');
        for (int i = 0; i < parts.Length && i < values.Length; i++)
        {
            // Each parsed value is clamped into 0..1, so 1.5 is kept as 1.
            if (float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                values[i] = Math.Clamp(v, 0f, 1f);
        }

        return values;
    }
}
