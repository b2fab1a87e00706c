/*
 * Shows release notes as a scrollable page under a fixed header. The public show methods call Set,
 * which stores the state and notes and then calls Relayout. Relayout forces EnsureLayout to
 * rebuild a flat list of positioned blocks. That list is cached against width, DPI and language,
 * and the accessible description is rebuilt beside it from the same notes. OnPaint calls
 * EnsureLayout again, draws the frame and the header (taken from the first note), and then draws
 * only the blocks that fall within the scrolled viewport. Wheel, keys, thumb drag and track clicks
 * all move the page through ScrollTo, which clamps to MaxScroll.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace BriveTor.App;

/// <summary>
/// The launcher's "what's new" panel: the patch notes rendered as one continuous leaf —
/// deep ink under a letterhead, thin amber rules, diamond bullets. The newest release opens the
/// page and earlier releases follow it, each set apart by a rule and a version line. Wheel,
/// arrow and paging keys and the scrollbar scroll the content.
/// </summary>
internal sealed class PatchNotesPanel : BackdropControl
{
    /// <summary>
    /// Loading is the starting state, so its message appears before any data arrives; the Notes
    /// state is used only for a non-empty list.
    /// </summary>
    private enum State { Loading, Empty, Unavailable, Notes }

    /// <summary>
    /// The three Release kinds are produced only for notes after the first, because the first
    /// note's version, date and title are drawn in the header instead.
    /// </summary>
    private enum BlockKind { Heading, Bullet, ReleaseRule, ReleaseLabel, ReleaseTitle }

    /// <summary>One rendered unit of the notes, laid out once per width, language and DPI.</summary>
    private sealed record Block(BlockKind Kind, string Text, RectangleF Bounds);

    /// <summary>
    /// These sizes are logical units and are scaled by S or Px before use; HeaderHeight is where
    /// the viewport's top edge starts.
    /// </summary>
    private const float HeaderHeight = 74f;
    private const float Pad = 18f;
    private const float ScrollWidth = 10f;

    /// <summary>
    /// Only the Notes state builds blocks; the other states paint the text from Message.
    /// </summary>
    private State _state = State.Loading;
    private IReadOnlyList<PatchNote> _notes = Array.Empty<PatchNote>();
    private bool _highlight;

    private readonly List<Block> _blocks = new();
    private float _contentHeight;
    private float _scroll;
    /// <summary>
    /// The -1 values fail the cache check in EnsureLayout, so the first call always lays out;
    /// Relayout sets the width back to -1 for the same reason.
    /// </summary>
    private int _layoutWidth = -1, _layoutDpi = -1;
    private string _layoutLanguage = "";
    /// <summary>
    /// Holds the mouse Y where a thumb drag began, or null when no drag is in progress; _dragScroll
    /// holds the scroll at that moment, so drag movement is applied relative to both.
    /// </summary>
    private float? _dragFrom;        // drag anchor on the scrollbar
    private float _dragScroll;

    public PatchNotesPanel()
    {
        // Making the panel selectable and a tab stop lets it take focus, so OnKeyDown receives
        // scrolling keys; focus also turns the border gold and adds the dashed ring.
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.Document;
        UpdateAccessibleText();
    }

    public void ShowLoading() => Set(State.Loading, Array.Empty<PatchNote>(), highlight: false);
    /// <summary>
    /// An unavailable report replaces only the loading state, so it cannot wipe notes or an empty
    /// result that has already been shown.
    /// </summary>
    public void ShowUnavailable() { if (_state == State.Loading) Set(State.Unavailable, Array.Empty<PatchNote>(), highlight: false); }

    /// <param name="highlight">the newest entry was added since the player last saw the notes</param>
    public void Show(IReadOnlyList<PatchNote> notes, bool highlight)
    {
        // The notes count as unchanged only when the same number of notes is shown again and each
        // pair compares equal with ==; the scroll position is then kept instead of jumping to the
        // top.
        var unchanged = _state == State.Notes && notes.Count == _notes.Count
            && notes.Zip(_notes).All(p => p.First == p.Second);
        // An empty list becomes the Empty state, and the highlight is forced off there because the
        // pill needs a newest note.
        Set(notes.Count == 0 ? State.Empty : State.Notes, notes,
            highlight: highlight && notes.Count > 0, keepScroll: unchanged);
    }

    /// <summary>
    /// The first note is the one treated as newest; this is null in every state that holds no
    /// notes.
    /// </summary>
    public string? NewestVersion => _notes.Count > 0 ? _notes[0].Version : null;

    private void Set(State state, IReadOnlyList<PatchNote> notes, bool highlight, bool keepScroll = false)
    {
        _state = state;
        _notes = notes;
        _highlight = highlight;
        // A kept scroll may be past the end of the new content; EnsureLayout clamps it once the
        // new height is known.
        if (!keepScroll) _scroll = 0;
        Relayout();
    }

    /// <summary>Re-styles and re-wraps the notes for the current window width.</summary>
    public void Relayout()
    {
        // Clearing the cached width forces a rebuild even when the size, DPI and language are the
        // same, which a change of notes or state needs.
        _layoutWidth = -1;
        EnsureLayout();
        UpdateAccessibleText();
        Invalidate();
    }

    /// <summary>
    /// Converts logical units to device pixels; for example, Pad 18 at a Px of 1.5 gives 27.
    /// </summary>
    private float S(float logical) => logical * Px;

    /// <summary>
    /// The viewport sits below the header, with 22 logical units kept on the right for the
    /// scrollbar and 12 at the bottom. For example, at Px 1 and a width of 400 it starts at x 18
    /// and is 360 wide. The minimum of 1 keeps a tiny control from giving zero or negative sizes.
    /// </summary>
    private RectangleF Viewport => new(S(Pad), S(HeaderHeight),
        Math.Max(1f, Width - S(Pad) - S(22f)), Math.Max(1f, Height - S(HeaderHeight) - S(12f)));

    /// <summary>
    /// This is zero when the content fits, and ScrollBar then returns null.
    /// </summary>
    private float MaxScroll => Math.Max(0f, _contentHeight - Viewport.Height);

    private void EnsureLayout()
    {
        // The layout is cached by width, DPI and language; a change to any of them rebuilds it.
        if (_layoutWidth == Width && _layoutDpi == Theme.Dpi && _layoutLanguage == Strings.Language) return;
        _layoutWidth = Width; _layoutDpi = Theme.Dpi; _layoutLanguage = Strings.Language;
        _blocks.Clear();
        _contentHeight = 0f;
        // Any state other than Notes leaves no blocks and a height of zero, so MaxScroll is 0 and
        // no scrollbar or fades are drawn.
        if (_state != State.Notes || Width <= 0) return;

        // A 1×1 bitmap supplies a Graphics for measuring outside of painting, with the same
        // smoothing as OnPaint, so the wrapped heights match the drawn text.
        using var scratch = new Bitmap(1, 1);
        using var g = Graphics.FromImage(scratch);
        Theme.Smooth(g);

        // Wrapped height of a block at the given width.
        float Measure(string text, Font font, float width)
            => g.MeasureString(text, font, new SizeF(width, 10000f)).Height;

        using var heading = HeadingFont();
        using var bullet = BulletFont();
        using var releaseTitle = ReleaseTitleFont();
        // Block bounds are content coordinates relative to the viewport's top-left; OnPaint shifts
        // them by the viewport origin and the scroll.
        var width = Viewport.Width;
        float y = 0f;
        float indent = S(Pad);
        for (var noteIndex = 0; noteIndex < _notes.Count; noteIndex++)
        {
            // Each release is shown in the language the launcher is set to.
            var text = _notes[noteIndex].For(Strings.Language);
            // A note with no text in the current language adds nothing, neither blocks nor height.
            if (text is null) continue;

            // Whether a separator is added depends on the index, not on whether an earlier note
            // produced blocks.
            if (noteIndex > 0)
            {
                // Releases join as chapters of one continuous roll, set apart by a thin
                // rule, a small version line and a gap, unlike sections inside
                // a release, which stay tight under their headings.
                y += S(14f);
                _blocks.Add(new Block(BlockKind.ReleaseRule, "", new RectangleF(0f, y, width, S(1f))));
                y += S(12f);
                // Only the second note's label carries the earlier-updates prefix, which marks
                // where the history starts.
                var label = (noteIndex == 1 ? Strings.EarlierUpdates + " · " : "") + VersionAndDate(_notes[noteIndex]);
                _blocks.Add(new Block(BlockKind.ReleaseLabel, label, new RectangleF(0f, y, width, S(16f))));
                // The step of Pad (18 logical) covers the label's 16-unit box plus a 2-unit gap.
                y += S(Pad);
                if (text.Title.Length > 0)
                {
                    var titleHeight = Measure(text.Title, releaseTitle, width);
                    _blocks.Add(new Block(BlockKind.ReleaseTitle, text.Title, new RectangleF(0f, y, width, titleHeight)));
                    y += titleHeight + S(2f);
                }
            }

            foreach (var section in text.Sections)
            {
                // The very first block on the page gets a 2-unit gap, while each later section
                // gets 10; the count is zero only before the first shown release's first section.
                y += S(_blocks.Count == 0 ? 2f : 10f);
                if (section.Heading.Length > 0)
                {
                    // Headings are set 16 units in and narrowed by the same amount, which leaves
                    // room for the amber diamond drawn at x 5.
                    var h = Measure(section.Heading, heading, width - S(16f));
                    _blocks.Add(new Block(BlockKind.Heading, section.Heading, new RectangleF(S(16f), y, width - S(16f), h)));
                    y += h + S(4f);
                }
                foreach (var item in section.Items)
                {
                    var h = Measure(item, bullet, width - indent);
                    _blocks.Add(new Block(BlockKind.Bullet, item, new RectangleF(indent, y, width - indent, h)));
                    y += h + S(3f);
                }
            }
        }
        // Adds an 8-unit bottom margin so the last bullet is not flush with the viewport edge.
        _contentHeight = y + S(8f);
        // Clamping after the height is known keeps a preserved or resized scroll within range.
        _scroll = Math.Clamp(_scroll, 0f, MaxScroll);
    }

    /// <summary>
    /// Each call creates a new font that the caller disposes; EnsureLayout and OnPaint must use the
    /// same sizes so measured heights match the drawn text.
    /// </summary>
    private Font HeadingFont() => Theme.DisplayFont(14.5f * Px, FontStyle.Bold);
    private Font BulletFont() => Theme.BodyFont(13.5f * Px);
    private Font LabelFont() => Theme.StrongFont(11f * Px);
    /// <summary>A release's title set as a chapter opening, in display type.</summary>
    private Font ReleaseTitleFont() => Theme.DisplayFont(15.5f * Px, FontStyle.Bold);

    /// <summary>
    /// When the note has no day, the label is just the version's history label.
    /// </summary>
    private static string VersionAndDate(PatchNote note) => note.Day is { } day
        ? Versions.HistoryLabel(note.Version) + " · " + FormatDay(day)
        : Versions.HistoryLabel(note.Version);

    /// <summary>
    /// A language of "ro" formats in Romanian and any other language in British English, as day
    /// number, full month name and four-digit year.
    /// </summary>
    private static string FormatDay(DateOnly day) =>
        day.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo(Strings.Language == "ro" ? "ro-RO" : "en-GB"));

    /// <summary>
    /// Builds the screen-reader text from the same language filter as the painted page. When the
    /// highlight is on, the first note is read with the "new in" wording instead of its version and
    /// date.
    /// </summary>
    private void UpdateAccessibleText()
    {
        AccessibleName = Strings.PatchNotes;
        var lines = new List<string>();
        // The status message is added only in the states that paint it instead of the notes.
        if (_state != State.Notes) lines.Add(Message);
        for (var i = 0; i < _notes.Count; i++)
        {
            // Mirrors the painted page: each release in the launcher's language.
            var text = _notes[i].For(Strings.Language);
            if (text is null) continue;
            lines.Add((i == 0 && _highlight ? Strings.NewIn(_notes[i].Version) : VersionAndDate(_notes[i])) + ". " + text.Title + ".");
            foreach (var section in text.Sections) lines.Add(section.Heading + ": " + string.Join(" ", section.Items));
        }
        AccessibleDescription = string.Join(" ", lines);
        Text = AccessibleName;
    }

    /// <summary>
    /// The default arm covers Empty, and also Notes, where OnPaint never draws the message.
    /// </summary>
    private string Message => _state switch
    {
        State.Loading => Strings.NotesLoading,
        State.Unavailable => Strings.NotesUnavailable,
        _ => Strings.NotesNone,
    };

    /// <summary>
    /// A resize or DPI change re-wraps the text, since line breaks depend on the viewport width and
    /// the scaled fonts.
    /// </summary>
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Relayout(); }
    protected override void OnDpiChangedAfterParent(EventArgs e) { base.OnDpiChangedAfterParent(e); Relayout(); }

    private void ScrollTo(float value)
    {
        var clamped = Math.Clamp(value, 0f, MaxScroll);
        // Moves of less than half a pixel are ignored, so repeated scrolling at either end does
        // not trigger repaints.
        if (Math.Abs(clamped - _scroll) < 0.5f) return;
        _scroll = clamped;
        Invalidate();
    }

    /// <summary>
    /// One wheel notch (Delta 120) moves the page 54 logical units, and wheeling up reduces the
    /// scroll; for example, Delta -240 at Px 1 adds 108.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { ScrollTo(_scroll - e.Delta / 120f * S(54f)); base.OnMouseWheel(e); }

    /// <summary>
    /// Claiming these keys as input keys keeps them from being used for focus navigation, so they
    /// reach OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown
        or Keys.Home or Keys.End || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // A page step is 85% of the viewport height, so a little of the previous view stays
        // visible.
        var page = Viewport.Height * 0.85f;
        var target = e.KeyCode switch
        {
            Keys.Up => _scroll - S(36f),
            Keys.Down => _scroll + S(36f),
            Keys.PageUp => _scroll - page,
            Keys.PageDown => _scroll + page,
            Keys.Home => 0f,
            Keys.End => MaxScroll,
            _ => (float?)null,
        };
        // Only the scrolling keys are marked handled; other keys are left to the base class.
        if (target is not null) { ScrollTo(target.Value); e.Handled = true; }
        base.OnKeyDown(e);
    }

    private (RectangleF track, RectangleF thumb)? ScrollBar()
    {
        if (MaxScroll <= 0) return null;
        var viewport = Viewport;
        // The 4-unit track sits 15 units from the right edge and is inset 2 units from the
        // viewport's top and bottom.
        var track = new RectangleF(Width - S(16f) + S(1f), viewport.Y + S(2f), S(4f), viewport.Height - S(4f));
        // The thumb length is proportional to the visible fraction, with a minimum of 28 units;
        // for example, a track of 300, a viewport of 304 and content of 912 give about 100.
        var thumbHeight = Math.Max(S(28f), track.Height * viewport.Height / _contentHeight);
        var thumbY = track.Y + (track.Height - thumbHeight) * (_scroll / MaxScroll);
        // The thumb is 6 units wide and starts 1 unit left of the 4-unit track, which centres it
        // over the track.
        return (track, new RectangleF(track.X - S(1f), thumbY, S(6f), thumbHeight));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Clicking focuses the panel so that the keyboard scrolls it afterwards.
        if (CanFocus) Focus();
        if (e.Button != MouseButtons.Left || ScrollBar() is not var (track, thumb)) return;
        // The hit areas are widened sideways, 6 units for the thumb and 8 for the track, because
        // both are only a few pixels wide.
        if (RectangleF.Inflate(thumb, S(6f), 0f).Contains(e.Location))
        {
            _dragFrom = e.Y;
            _dragScroll = _scroll;
            // Capturing the mouse keeps move and up events arriving while the pointer is dragged
            // outside the panel.
            Capture = true;
        }
        else if (RectangleF.Inflate(track, S(8f), 0f).Contains(e.Location))
        {
            // A click on the track pages by the same 85% step, towards the side of the thumb that
            // was clicked.
            ScrollTo(_scroll + (e.Y < thumb.Y ? -1 : 1) * Viewport.Height * 0.85f);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragFrom is not { } from || ScrollBar() is not var (track, thumb)) return;
        // This guards the division below when the thumb fills the whole track.
        if (track.Height <= thumb.Height) return;
        // Thumb travel maps onto the scroll range; for example, 200 px of free track, a MaxScroll
        // of 600 and a 50 px drag add 150.
        ScrollTo(_dragScroll + (e.Y - from) * MaxScroll / (track.Height - thumb.Height));
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Releasing any button ends a drag and releases the capture.
        _dragFrom = null;
        Capture = false;
    }

    /// <summary>Fills a small diamond centred on <paramref name="c"/> with half-diagonal <paramref name="r"/>.</summary>
    private static void Diamond(Graphics g, Brush brush, PointF c, float r) => g.FillPolygon(brush,
        [new PointF(c.X, c.Y - r), new PointF(c.X + r, c.Y), new PointF(c.X, c.Y + r), new PointF(c.X - r, c.Y)]);

    protected override void OnPaint(PaintEventArgs e)
    {
        // The layout is checked again here so that a change of width, DPI or language is picked up
        // before drawing.
        EnsureLayout();
        var g = e.Graphics;
        Theme.Smooth(g);
        var s = Px;
        // The half-pixel inset centres the one-pixel border on whole pixels.
        var outer = new RectangleF(0.5f * s, 0.5f * s, Width - 1.5f * s, Height - 1.5f * s);

        using (var path = Theme.Rounded(outer, 6f * s))
        {
            // The deep-ink leaf, with a wash of mauve at the header.
            using (var paper = new LinearGradientBrush(outer, Color.FromArgb(214, 23, 19, 29), Color.FromArgb(196, 15, 13, 18), LinearGradientMode.Vertical))
                g.FillPath(paper, path);
            var band = new RectangleF(outer.X, outer.Y, outer.Width, 84f * s);
            using (var tint = new LinearGradientBrush(band, Color.FromArgb(70, 123, 79, 201), Color.FromArgb(0, 123, 79, 201), LinearGradientMode.Vertical))
            {
                // The current clip is saved so the header tint can be limited to the rounded shape
                // and then restored.
                using var saved = g.Clip;
                g.SetClip(path, CombineMode.Intersect);
                g.FillRectangle(tint, band);
                g.Clip = saved;
            }
            using var edge = new Pen(Focused ? Theme.Gold : Color.FromArgb(190, Theme.GoldDim), s);
            g.DrawPath(edge, path);
        }

        using (var jewel = new SolidBrush(Theme.Gold))
            foreach (var c in new[] { new PointF(outer.Left + 7f * s, outer.Top + 7f * s), new PointF(outer.Right - 7f * s, outer.Top + 7f * s) })
                Diamond(g, jewel, c, 3.2f * s);

        DrawHeader(g, s);

        var viewport = Viewport;
        // In the non-notes states only the message is drawn, with no clip, scrolling, fades or
        // scrollbar.
        if (_state != State.Notes)
        {
            using var font = Theme.BodyFont(13.5f * s);
            using var ink = new SolidBrush(Theme.Muted);
            g.DrawString(Message, font, ink, new RectangleF(viewport.X, viewport.Y + 4f * s, viewport.Width, viewport.Height));
            return;
        }

        // The saved graphics state is restored after the blocks are drawn, which removes the
        // viewport clip and the scroll translation.
        var state = g.Save();
        g.SetClip(viewport);
        // Translating by the viewport origin minus the scroll maps the content coordinates onto
        // the screen.
        g.TranslateTransform(viewport.X, viewport.Y - _scroll);
        using (var heading = HeadingFont())
        using (var bullet = BulletFont())
        using (var label = LabelFont())
        using (var releaseTitle = ReleaseTitleFont())
        using (var amber = new SolidBrush(Theme.Amber))
        using (var gilt = new SolidBrush(Theme.Gold))
        using (var ink = new SolidBrush(Color.FromArgb(236, Theme.Parchment)))
        using (var dim = new SolidBrush(Theme.Muted))
        using (var rule = new Pen(Color.FromArgb(150, Theme.GoldDim), s))
        {
            foreach (var block in _blocks)
            {
                // Blocks entirely outside the visible range, with a 4-unit margin, are skipped.
                if (block.Bounds.Bottom < _scroll - 4f * s || block.Bounds.Top > _scroll + viewport.Height + 4f * s) continue;
                switch (block.Kind)
                {
                    case BlockKind.Heading:
                        Diamond(g, amber, new PointF(5f * s, block.Bounds.Y + block.Bounds.Height / 2f), 4.2f * s);  // the amber heading diamond
                        g.DrawString(block.Text, heading, amber, block.Bounds);
                        break;
                    case BlockKind.Bullet:
                        // The bullet sits on the first text line's middle, and any wrapped line
                        // hangs under the text's left margin — the glyph's width is left out of
                        // the wrap, so the block's own left edge is the column that holds.
                        var lineHeight = bullet.GetHeight(g);
                        Diamond(g, gilt, new PointF(block.Bounds.X - 8f * s, block.Bounds.Y + lineHeight / 2f + 0.5f * s), 2.6f * s);
                        g.DrawString(block.Text, bullet, ink, block.Bounds);
                        break;
                    case BlockKind.ReleaseRule:
                        g.DrawLine(rule, block.Bounds.X, block.Bounds.Y, block.Bounds.Right, block.Bounds.Y);
                        break;
                    case BlockKind.ReleaseLabel:
                        // Labels are stored in their original case and upper-cased only when
                        // drawn.
                        g.DrawString(block.Text.ToUpperInvariant(), label, dim, block.Bounds);
                        break;
                    case BlockKind.ReleaseTitle:
                        g.DrawString(block.Text, releaseTitle, ink, block.Bounds);
                        break;
                }
            }
        }
        g.Restore(state);

        // Fade scrolled content behind the top/bottom lips of the viewport.
        var fade = Color.FromArgb(17, 14, 20);
        // Each fade appears only when there is content beyond that edge, using the same half-pixel
        // margin as ScrollTo.
        if (_scroll > 0.5f)
        {
            var top = new RectangleF(viewport.X - 4f * s, viewport.Y - 1f, viewport.Width + 8f * s, 24f * s);
            using var f = new LinearGradientBrush(top, Color.FromArgb(245, fade), Color.FromArgb(0, fade), LinearGradientMode.Vertical);
            g.FillRectangle(f, top);
        }
        if (_scroll < MaxScroll - 0.5f)
        {
            var bot = new RectangleF(viewport.X - 4f * s, viewport.Bottom - 26f * s, viewport.Width + 8f * s, 26f * s + 1f);
            using var f = new LinearGradientBrush(bot, Color.FromArgb(0, fade), Color.FromArgb(235, fade), LinearGradientMode.Vertical);
            g.FillRectangle(f, bot);
        }

        // The scrollbar is painted after the fades so that it stays fully visible.
        if (ScrollBar() is var (track, thumb))
        {
            using var trackBrush = new SolidBrush(Color.FromArgb(70, Theme.GoldDim));
            using (var trackPath = Theme.Rounded(track, track.Width / 2f)) g.FillPath(trackBrush, trackPath);
            using var thumbBrush = new LinearGradientBrush(thumb, Theme.AmberHover, Theme.Gold, LinearGradientMode.Vertical);
            using var thumbPath = Theme.Rounded(thumb, thumb.Width / 2f);
            g.FillPath(thumbBrush, thumbPath);
        }
    }

    private void DrawHeader(Graphics g, float s)
    {
        var left = Pad * s;
        var right = Width - Pad * s;
        // The header always takes the first note, even when that note has no text in the current
        // language; in that case the title falls back to the panel's name.
        var note = _notes.Count > 0 ? _notes[0] : null;
        var text = note?.For(Strings.Language);

        using var kicker = LabelFont();
        // Every drawn label is clipped with an ellipsis rather than running into its neighbours.
        using var fit = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        var y = 15f * s;

        // The date is right-aligned, and its measured width is kept clear of the pill or the
        // kicker label.
        var date = note?.Day is { } day ? FormatDay(day) : "";
        var dateWidth = 0f;
        if (date.Length > 0)
        {
            using var dim = new SolidBrush(Theme.Muted);
            dateWidth = g.MeasureString(date, kicker).Width;
            g.DrawString(date, kicker, dim, right - dateWidth, y);
        }
        // The "new in" pill: a measured teal oval with a soft halo, sized to its text.
        if (_highlight && note is not null)
        {
            var pill = Strings.NewInPill(note.Version);
            var textSize = g.MeasureString(pill, kicker);
            // The pill's width is its text plus 16 units, capped so that it stops 12 units before
            // the date.
            var width = Math.Min(textSize.Width + 16f * s, right - left - dateWidth - 12f * s);
            var rect = new RectangleF(left - 2f * s, y - 3.5f * s, width, textSize.Height + 7f * s);
            using (var halo = Theme.Rounded(RectangleF.Inflate(rect, 3f * s, 3f * s), rect.Height / 2f + 3f * s))
            using (var haloBrush = new SolidBrush(Color.FromArgb(46, Theme.Rune))) g.FillPath(haloBrush, halo);
            using (var path = Theme.Rounded(rect, rect.Height / 2f))
            using (var brush = new LinearGradientBrush(rect, Color.FromArgb(92, 227, 219), Color.FromArgb(44, 168, 162), LinearGradientMode.Vertical))
            {
                g.FillPath(brush, path);
            }
            using var ink = new SolidBrush(Color.FromArgb(6, 34, 34));
            g.DrawString(pill, kicker, ink, new RectangleF(rect.X + 8f * s, y, rect.Width - 12f * s, textSize.Height), fit);
        }
        else if (note is not null)
        {
            using var amber = new SolidBrush(Theme.Amber);
            g.DrawString(Strings.PatchNotes.ToUpperInvariant() + "  ·  " + note.Version, kicker, amber,
                new RectangleF(left, y, right - left - dateWidth - 12f * s, 16f * s), fit);
        }

        using var heading = Theme.DisplayFont(22f * s, FontStyle.Bold);
        using var titleInk = new SolidBrush(Theme.Parchment);
        // When there is no title in the current language, the header shows the panel's name
        // instead.
        var title = text?.Title is { Length: > 0 } t ? t : Strings.PatchNotes;
        g.DrawString(title, heading, titleInk, new RectangleF(left - 1f * s, 34f * s, right - left, 30f * s), fit);

        var mark = new RectangleF(left, 66f * s, right - left, 1.2f * s);
        // The gradient rectangle is slightly wider than the bar, so the gradient's ends fall
        // outside the filled area.
        using var ruleBrush = new LinearGradientBrush(new RectangleF(mark.X - 1f, mark.Y, mark.Width + 2f, mark.Height), Theme.Gold, Color.FromArgb(0, Theme.Gold), LinearGradientMode.Horizontal);
        g.FillRectangle(ruleBrush, mark);

        // The dashed inner ring is a second focus cue, along with the gold border.
        if (Focused)
        {
            using var ring = new Pen(Color.FromArgb(160, Theme.Parchment), s) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            g.DrawRectangle(ring, 4f * s, 4f * s, Width - 9f * s, Height - 9f * s);
        }
    }
}
