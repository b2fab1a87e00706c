namespace BriveTor;

/// <summary>
/// One piece of news the website has published for the game.
/// </summary>
public sealed record NewsItem(string Kind, string Title, string Body, DateTimeOffset StartsAt);

/// <summary>
/// Reads the news the website has published for the game and asks whether the game's
/// servers are up.
/// </summary>
/// <remarks>
/// Both questions are about whether the main menu looks alive, and neither may block
/// it: a page with no news and a dot that says nothing are the outcomes of being
/// offline, not errors.
/// </remarks>
public sealed class NewsFeed(HttpClient http, Uri apiBase)
{
    /// <summary>More than this and the panel stops being a glance at the menu.</summary>
    public const int MaxItems = 4;

    private readonly Uri _api = apiBase.AbsoluteUri.EndsWith('/')
        ? apiBase : new Uri(apiBase.AbsoluteUri + "/");

    /// <summary>How long the game waits for the site before saying nothing.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(8);

    /// <summary>
    /// The announcements for the game, newest first, or <c>null</c> when the website
    /// could not be reached or did not make sense to ask.
    /// </summary>
    public async Task<IReadOnlyList<NewsItem>?> LoadAsync(string language, CancellationToken ct)
    {
        try
        {
            // Linked so either the caller's cancel or the timeout stops the request.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Timeout);
            var json = await http.GetStringAsync(new Uri(_api, "v1/announcements?audience=game"), timeout.Token);
            return Parse(json, language);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or OperationCanceledException
                                   && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>False when the launcher cannot reach the game's servers, or is sure they are down.</summary>
    public async Task<bool> ServersOnlineAsync(CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Timeout);
            // Only the status is read; any failing status counts as offline, like no answer at
            // all.
            using var response = await http.GetAsync(new Uri(_api, "health/ready"), timeout.Token);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>Reads the site's announcement list, keeping only entries with a title.</summary>
    public static IReadOnlyList<NewsItem> Parse(string json, string language)
    {
        // Malformed text throws JsonException here, which LoadAsync turns into null.
        using var document = System.Text.Json.JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
            throw new System.Text.Json.JsonException("Expected a list of announcements.");

        var items = new List<NewsItem>();
        foreach (var element in document.RootElement.EnumerateArray())
        {
            var title = Text(element, "title", language);
            if (string.IsNullOrWhiteSpace(title))
                continue;

            // Entries without a usable kind are shown as plain news.
            var kind = element.TryGetProperty("kind", out var k) && k.ValueKind == System.Text.Json.JsonValueKind.String
                ? k.GetString()! : "news";
            var body = Text(element, "body", language) ?? "";
            var startsAt = element.TryGetProperty("startsAt", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.String
                && s.TryGetDateTimeOffset(out var when) ? when : DateTimeOffset.MinValue;

            items.Add(new NewsItem(kind, title.Trim(), body.Trim(), startsAt));
        }

        // Sorted before cutting, so the four kept are the newest four, not the first four listed.
        return items.OrderByDescending(i => i.StartsAt).Take(MaxItems).ToList();
    }

    private static string? Text(System.Text.Json.JsonElement element, string name, string language)
    {
        if (!element.TryGetProperty(name, out var text) || text.ValueKind != System.Text.Json.JsonValueKind.Object)
            return null;

        // Only "en" and "ro" are read; other languages in the object are ignored.
        var localized = new LocalizedText(
            One(text, "en"),
            One(text, "ro"));
        return localized.For(language);
    }

    private static string? One(System.Text.Json.JsonElement localized, string key) =>
        localized.TryGetProperty(key, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() : null;
}
