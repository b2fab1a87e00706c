namespace BriveTor;

/// <summary>
/// One entry in the patch notes: the build that shipped and what is worth telling a
/// player about it.
/// </summary>
public sealed record PatchNote
{
    /// <summary>The version of the build, for example <c>0.1.47</c>.</summary>
    public string Version { get; init; } = "";

    /// <summary>The day the build shipped, <c>yyyy-MM-dd</c>, so an entry can say when it happened.</summary>
    public string? Date { get; init; }

    public PatchNoteText? En { get; init; }
    public PatchNoteText? Ro { get; init; }

    /// <summary>The notes in the player's language, falling back to the other language when there are none in it.</summary>
    public PatchNoteText? For(string language) => language == "ro" && Ro is not null ? Ro : En ?? Ro;

    /// <summary>The ship date as a day, or <c>null</c> when none was recorded.</summary>
    public DateOnly? Day =>
        DateOnly.TryParseExact(Date, PatchNotesCodec.DateFormat, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var day) ? day : null;
}

/// <summary>One language's notes for a build.</summary>
public sealed record PatchNoteText
{
    /// <summary>A short headline for the build, for example “New login screen”.</summary>
    public string Title { get; init; } = "";

    /// <summary>What changed, grouped by what part of the game it touched.</summary>
    public IReadOnlyList<PatchNoteSection> Sections { get; init; } = [];
}

/// <summary>A heading and the changes filed under it.</summary>
public sealed record PatchNoteSection
{
    public string Heading { get; init; } = "";
    public IReadOnlyList<string> Items { get; init; } = [];
}
