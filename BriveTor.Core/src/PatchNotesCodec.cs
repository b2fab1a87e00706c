using System.Text;
using System.Text.Json;

namespace BriveTor;

/// <summary>
/// Reads, checks and writes patch notes in a small JSON dialect: version and date at the top, two languages side by side,
/// and sections of short items beneath, all as plain text within fixed limits.
/// </summary>
public static class PatchNotesCodec {
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public const string DateFormat = "yyyy-MM-dd";
    public const int MaxReleases = 3;
    public const int MaxVersionLength = 40;
    public const int MaxTitleLength = 80;
    public const int MaxSections = 8;
    public const int MaxHeadingLength = 60;
    public const int MaxItemsPerSection = 14;
    public const int MaxItemLength = 220;

    /// <summary>The most text for one language, summed over all of its headings and items.</summary>
    public const int MaxCharactersPerLanguage = 6000;

    /// <summary>The most manifest space the notes may take, in UTF-8 bytes of their JSON.</summary>
    public const int MaxBytes = 65536;

    /// <summary>Reads a patch notes file; <paramref name="expectedVersion"/> fills in a <c>version</c> left out of the file.</summary>
    public static PatchNote LoadSource(string path, string? expectedVersion) {
        PatchNote? note;

        try {
            note = JsonSerializer.Deserialize<PatchNote>(File.ReadAllBytes(path), Json);
        } catch (JsonException exception) {
            throw new ArgumentException(path + " is not a valid patch notes file: " + exception.Message);
        }

        if (note is null) throw new ArgumentException(path + " is empty.");
        if (expectedVersion is not null) {
            // A file without a version takes the expected one, so a version given in the file must
            // match it exactly, case included.
            if (note.Version.Length == 0) note = note with { Version = expectedVersion };
            else if (note.Version != expectedVersion) throw new ArgumentException($"{path} is for version {note.Version}, not {expectedVersion}.");
        }

        IReadOnlyList<string> found = Problems(note);

        // All problems are reported in one message, joined with "; ", so one edit can fix them
        // all.
        if (found.Count > 0) throw new ArgumentException(path + ": " + string.Join("; ", found));
        return note;
    }

    /// <summary>Every limit the notes break; empty when they keep them all.</summary>
    public static IReadOnlyList<string> Problems(PatchNote note) {
        List<string> problems = [];

        // The length is checked first, so an overlong version fails here whatever Versions.Parse
        // makes of it.
        if (note.Version.Length > MaxVersionLength || Versions.Parse(note.Version) is null) problems.Add("version '" + note.Version + "' is not of the form 1.2.3");
        // A date that is present but does not parse is refused; a missing date is allowed.
        if (note.Date is not null && note.Day is null) problems.Add("date '" + note.Date + "' is not yyyy-MM-dd");
        if (note.En is null) problems.Add("English notes (en) are required");

        // Romanian is optional and is skipped when absent; English absent is already reported
        // above.
        foreach ((string language, PatchNoteText? text) in new[] { ("en", note.En), ("ro", note.Ro) }) {
            if (text is null) continue;

            int total = 0;

            Field(text.Title, MaxTitleLength, "the title", problems, language, ref total);
            if (text.Sections.Count == 0) problems.Add(language + ": no sections");
            if (text.Sections.Count > MaxSections) problems.Add($"{language}: more than {MaxSections} sections");

            // Indexes in messages count from 1, so "item 2.3" is the third item of the second
            // section.
            foreach ((PatchNoteSection section, int index) in text.Sections.Select(static (section, index) => (section, index + 1))) {
                Field(section.Heading, MaxHeadingLength, $"heading {index}", problems, language, ref total);
                if (section.Items.Count == 0) problems.Add($"{language}: section {index} has no items");
                if (section.Items.Count > MaxItemsPerSection) problems.Add($"{language}: section {index} has more than {MaxItemsPerSection} items");

                foreach ((string item, int itemIndex) in section.Items.Select(static (item, index) => (item, index + 1)))
                    Field(item, MaxItemLength, $"item {index}.{itemIndex}", problems, language, ref total);
            }

            // The total counts only fields that are not blank, so an empty field adds its own
            // problem but no characters.
            if (total > MaxCharactersPerLanguage) problems.Add($"{language}: {total} characters in all, more than {MaxCharactersPerLanguage}");
        }

        return problems;
    }

    private static void Field(string value, int max, string what, List<string> problems, string language, ref int total) {
        if (string.IsNullOrWhiteSpace(value)) {
            problems.Add(language + ": " + what + " is empty");
            return;
        }

        // Length counts UTF-16 chars, so a character outside the BMP counts as two toward both
        // limits.
        total += value.Length;
        if (value.Length > max) problems.Add($"{language}: {what} is longer than {max} characters");
        if (!IsPlainText(value)) problems.Add(language + ": " + what + " has line breaks, control characters or markup (< >)");
    }

    /// <summary>Whether text has no control characters and no angle brackets, which read as line breaks and markup.</summary>
    public static bool IsPlainText(string value) => !value.Any(static c => char.IsControl(c) || c is '<' or '>');

    /// <summary>The manifest's patch notes element; throws when it would take more than <see cref="MaxBytes"/>.</summary>
    public static JsonElement ToElement(IReadOnlyList<PatchNote> notes) {
        JsonElement element = JsonSerializer.SerializeToElement(notes, Json);
        // The limit applies to the indented JSON this writes, not to how the manifest may later be
        // reformatted.
        int bytes = Encoding.UTF8.GetByteCount(element.GetRawText());

        if (bytes > MaxBytes) throw new ArgumentException($"The patch notes take {bytes} bytes; at most {MaxBytes} fit in the manifest.");
        return element;
    }

    /// <summary>The notes of this release followed by up to two earlier ones, each at most once and in the order given.</summary>
    public static IReadOnlyList<PatchNote> Chain(PatchNote? current, IReadOnlyList<PatchNote> earlier) {
        List<PatchNote> chain = [];

        if (current is not null) chain.Add(current);
        // Versions compare without regard to case, and the first one seen wins. With a current
        // release and earlier ones 1.0.2, 1.0.1, 1.0.0, only the first two earlier ones fit.
        foreach (PatchNote note in earlier)
            if (chain.Count < MaxReleases && !chain.Any(n => string.Equals(n.Version, note.Version, StringComparison.OrdinalIgnoreCase))) chain.Add(note);

        return chain;
    }

    /// <summary>
    /// The patch notes an update carries, newest first and capped so the launcher never shows more. A manifest without the
    /// element, or with one that does not read, simply has none.
    /// </summary>
    public static IReadOnlyList<PatchNote> Read(JsonElement? element) {
        List<PatchNote> notes = [];

        try {
            // Any value other than an array, null included, gives an empty list and no error.
            if (element is not { ValueKind: JsonValueKind.Array } json) return notes;

            foreach (JsonElement entry in json.EnumerateArray()) {
                // Only entries that are kept count toward the cap, so skipped entries never use up
                // one of the slots.
                if (notes.Count >= MaxReleases) break;
                if (entry.ValueKind != JsonValueKind.Object) continue;

                // The version is cleaned before parsing, so a version padded with control
                // characters may still be accepted after trimming.
                string? version = Clean(String(entry, "version"), MaxVersionLength);

                if (version is null || Versions.Parse(version) is null) continue;

                PatchNoteText? english = ReadText(entry, "en");
                PatchNoteText? romanian = ReadText(entry, "ro");

                // An entry is kept when either language reads. Unlike Problems, English is not
                // required here.
                if (english is null && romanian is null) continue;

                string? date = String(entry, "date");
                PatchNote note = new() { Version = version, Date = date, En = english, Ro = romanian };

                // A date that does not parse is dropped rather than dropping the whole entry.
                notes.Add(note.Day is not null ? note : note with { Date = null });
            }
        } catch (Exception exception) when (exception is InvalidOperationException or JsonException) {
            // A manifest with notes this launcher cannot read still updates; it just shows no notes.
        }

        return notes;
    }

    private static PatchNoteText? ReadText(JsonElement entry, string language) {
        if (!entry.TryGetProperty(language, out JsonElement element) || element.ValueKind != JsonValueKind.Object) return null;

        // Each language has its own budget, so English and Romanian are capped separately.
        int budget = MaxCharactersPerLanguage;
        string? title = Take(String(element, "title"), MaxTitleLength, ref budget);
        List<PatchNoteSection> sections = [];

        if (element.TryGetProperty("sections", out JsonElement list) && list.ValueKind == JsonValueKind.Array) {
            foreach (JsonElement section in list.EnumerateArray()) {
                if (sections.Count >= MaxSections) break;
                // Once the budget is spent, later sections are left out, not cut to fit.
                if (budget <= 0) break;
                if (section.ValueKind != JsonValueKind.Object) continue;

                string? heading = Take(String(section, "heading"), MaxHeadingLength, ref budget);
                List<string> items = [];

                if (section.TryGetProperty("items", out JsonElement values) && values.ValueKind == JsonValueKind.Array) {
                    foreach (JsonElement value in values.EnumerateArray()) {
                        if (items.Count >= MaxItemsPerSection) break;
                        if (budget <= 0) break;

                        string? item = Take(value.ValueKind == JsonValueKind.String ? value.GetString() : null, MaxItemLength, ref budget);

                        if (item is not null) items.Add(item);
                    }
                }

                // A heading alone, or items with an empty heading, still make a section; a section
                // with neither is dropped.
                if (heading is not null || items.Count > 0) sections.Add(new PatchNoteSection { Heading = heading ?? "", Items = items });
            }
        }

        // Text with no title and no sections counts as missing, so ReadText returns null for it.
        if (title is null && sections.Count == 0) return null;
        return new PatchNoteText { Title = title ?? "", Sections = sections };
    }

    private static string? String(JsonElement element, string name) {
        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>Control characters and angle brackets become spaces, runs of spaces collapse to one, and text longer than <paramref name="max"/> is cut with an ellipsis.</summary>
    private static string? Clean(string? value, int max) {
        if (value is null || max <= 0) return null;

        StringBuilder builder = new(Math.Min(value.Length, max + 1));

        foreach (char character in value) {
            char safe = char.IsControl(character) || character is '<' or '>' ? ' ' : character;

            // This skips leading spaces and repeats, so "a\n\n b" becomes "a b".
            if (safe == ' ' && (builder.Length == 0 || builder[^1] == ' ')) continue;
            builder.Append(safe);
        }

        string text = builder.ToString().TrimEnd();

        if (text.Length == 0) return null;
        // With max 5, "abcdefgh" becomes "abcd…", five characters. The Math.Max keeps at least one
        // character before the ellipsis when max is 1.
        if (text.Length > max) return text[..Math.Max(1, max - 1)].TrimEnd() + "…";
        return text;
    }

    /// <summary>One text, cut down to what is left of the language's budget and paid for.</summary>
    private static string? Take(string? value, int max, ref int budget) {
        // The budget can lower the cap below the field's own limit, so the last text to fit gets
        // cut with an ellipsis.
        string? clean = Clean(value, Math.Min(max, budget));

        // Budget is charged for the cleaned length, including the ellipsis.
        if (clean is not null) budget -= clean.Length;
        return clean;
    }
}
