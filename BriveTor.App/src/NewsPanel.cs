using System.Drawing.Drawing2D;

namespace BriveTor.App;

/// <summary>
/// The website's announcements beside the patch notes: up to four rows of kind, title, one line of
/// body and the date, on the same deep-ink leaf. Its height follows its rows.
/// </summary>
internal sealed class NewsPanel : BackdropControl
{
    /// <summary>
    /// All sizes are logical pixels, multiplied by Px when painting.
    /// </summary>
    private const int HeaderHeight = 30;
    private const int RowHeight = 44;
    private const int MessageHeight = 28;

    /// <summary>Null until shown, and when the news could not be had.</summary>
    private IReadOnlyList<NewsItem>? _items;
    private bool _shown;

    /// <summary>Raised when the number of rows changes, so the window can lay itself out again.</summary>
    public event Action? RowsChanged;

    public NewsPanel()
    {
        AccessibleRole = AccessibleRole.List;
        Relabel();
    }

    /// <summary>The height the rows need, in logical pixels.</summary>
    public int PreferredLogicalHeight => HeaderHeight + 8 + (_items is { Count: > 0 } items ? items.Count * RowHeight : MessageHeight);

    public void Show(IReadOnlyList<NewsItem>? items)
    {
        // The height is taken before the swap so RowsChanged fires only when the row count
        // changes; two items replaced by two others do not raise it.
        var before = PreferredLogicalHeight;
        _items = items;
        _shown = true;
        Relabel();
        if (PreferredLogicalHeight != before)
            RowsChanged?.Invoke();
    }

    /// <summary>Re-reads the texts in the launcher's language.</summary>
    public void Relabel()
    {
        AccessibleName = Text = Strings.News;
        AccessibleDescription = _items is { Count: > 0 } items
            ? string.Join(" ", items.Select(i => $"{Strings.NewsKind(i.Kind)}: {i.Title}. {i.Body}"))
            : Message;
        Invalidate();
    }

    /// <summary>
    /// Before Show the panel reads as still checking. After Show, a null list means the fetch
    /// failed, and an empty one means there is no news.
    /// </summary>
    private string Message => !_shown ? Strings.ServersUnknown : _items is null ? Strings.NewsUnavailable : Strings.NewsNone;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        var s = Px;
        // The half-pixel inset puts the one-pixel edge on pixel centres so it is not blurred or
        // clipped.
        var outer = new RectangleF(0.5f * s, 0.5f * s, Width - 1.5f * s, Height - 1.5f * s);
        using (var path = Theme.Rounded(outer, 6f * s))
        {
            using (var paper = new LinearGradientBrush(outer, Color.FromArgb(214, 23, 19, 29), Color.FromArgb(196, 15, 13, 18), LinearGradientMode.Vertical))
                g.FillPath(paper, path);
            using var edge = new Pen(Color.FromArgb(190, Theme.GoldDim), s);
            g.DrawPath(edge, path);
        }

        var left = 18f * s;
        var right = Width - 18f * s;
        using var fit = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        using var kicker = Theme.StrongFont(11f * s);
        using var amber = new SolidBrush(Theme.Amber);
        using var rune = new SolidBrush(Theme.Rune);
        using var ink = new SolidBrush(Theme.Parchment);
        using var dim = new SolidBrush(Theme.Muted);
        g.DrawString(Strings.News.ToUpperInvariant(), kicker, amber, new RectangleF(left, 10f * s, right - left, 16f * s), fit);

        if (_items is not { Count: > 0 } items)
        {
            using var body = Theme.BodyFont(13.5f * s);
            g.DrawString(Message, body, dim, new RectangleF(left, HeaderHeight * s, right - left, MessageHeight * s), fit);
            return;
        }

        using var title = Theme.StrongFont(13.5f * s);
        using var text = Theme.BodyFont(12.5f * s);
        using var rule = new Pen(Color.FromArgb(90, Theme.GoldDim), s);
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // Rows start under the header. Every row after the first gets a rule 2 px above its
            // top.
            var y = (HeaderHeight + i * RowHeight) * s;
            if (i > 0)
                g.DrawLine(rule, left, y - 2f * s, right, y - 2f * s);
            // MinValue marks an item with no date. Its width is then 0, so the title takes that
            // room.
            var date = item.StartsAt == DateTimeOffset.MinValue ? "" : Strings.Day(item.StartsAt);
            var dateWidth = date.Length > 0 ? g.MeasureString(date, kicker).Width : 0f;
            g.DrawString(date, kicker, dim, right - dateWidth, y + 2f * s);
            var kind = Strings.NewsKind(item.Kind).ToUpperInvariant();
            var kindWidth = g.MeasureString(kind, kicker).Width;
            g.DrawString(kind, kicker, rune, left, y + 2f * s);
            // The title sits 6 px after the kind and stops 12 px before the date, so the three
            // never overlap.
            g.DrawString(item.Title, title, ink, new RectangleF(left + kindWidth + 6f * s, y, right - left - kindWidth - dateWidth - 18f * s, 19f * s), fit);
            g.DrawString(item.Body, text, dim, new RectangleF(left, y + 20f * s, right - left, 18f * s), fit);
        }
    }
}
