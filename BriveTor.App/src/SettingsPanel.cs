/*
 * A hidden overlay control that edits game and launcher settings. Open loads a SettingsContext
 * into steppers and sliders, sizes the panel over its parent, lays out the children and renders a
 * cached backdrop bitmap. One card holds three tabs: SelectTab shows only the current tab's
 * controls, while OnPaint draws that tab's labels and note. SaveAndClose maps control positions
 * back to settings values, raises Saved with a SettingsChoice, then Close hides the panel and
 * raises Closed. Open must run after the panel has a parent, because it reads Parent's client
 * size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace BriveTor.App;

/// <summary>
/// The launcher's inline settings surface, with display, sound and general panels drawn on a card over a tinted
/// backdrop.
/// </summary>
internal sealed class SettingsPanel : Control, IBackdropHost
{
    /// <summary>
    /// Layout sizes are logical pixels at 96 DPI; every use goes through S to scale them to the
    /// current DPI.
    /// </summary>
    private const int CardWidth = 840;
    private const int CardHeight = 508;
    private const int TabWidth = 172;
    private const int LabelWidth = 196;
    private const int ControlWidth = 352;
    private const int RowPitch = 54;

    /// <summary>The ordering the display stepper is offered in.</summary>
    private static readonly GameWindowMode[] Modes =
        [GameWindowMode.Windowed, GameWindowMode.Borderless, GameWindowMode.Exclusive];

    private readonly LauncherForm _form;
    private SettingsContext? _context;
    private int _tab;
    /// <summary>
    /// TabIndex values are grouped per area (tabs 0–2, display 10–13, volumes 20–24, general 30–33,
    /// footer 90–92), which sets the order the Tab key follows in ProcessDialogKey.
    /// </summary>
    private readonly TabButton[] _tabs = [new() { TabIndex = 0 }, new() { TabIndex = 1 }, new() { TabIndex = 2 }];
    private readonly Stepper _mode = new() { TabIndex = 10 };
    private readonly Stepper _size = new() { TabIndex = 11 };
    private readonly Stepper _quality = new() { TabIndex = 12 };
    private readonly Stepper _frameRate = new() { TabIndex = 13 };
    /// <summary>
    /// Resolution stepper position i maps to _sizes[i - 1]; position 0 is the Automatic entry.
    /// </summary>
    private IReadOnlyList<DisplaySize> _sizes = Array.Empty<DisplaySize>();
    private readonly VolumeSlider[] _volumes =
        [new() { TabIndex = 20 }, new() { TabIndex = 21 }, new() { TabIndex = 22 }, new() { TabIndex = 23 }, new() { TabIndex = 24 }];
    private readonly Stepper _language = new() { TabIndex = 30 };
    private readonly Stepper _onPlay = new() { TabIndex = 31 };
    private readonly MainButton _changeFolder = new() { Secondary = true, FontPixels = 13, TabIndex = 32 };
    private readonly MainButton _openFolder = new() { Secondary = true, FontPixels = 13, TabIndex = 33 };
    private readonly MainButton _cancel = new() { Secondary = true, FontPixels = 16, TabIndex = 90 };
    private readonly MainButton _save = new() { FontPixels = 16, TabIndex = 91 };
    private readonly GlyphButton _closeButton = new() { Glyph = Glyph.Close, TabIndex = 92 };
    /// <summary>
    /// The install folder being edited; PickFolder replaces it, and SaveAndClose passes it on in
    /// the SettingsChoice.
    /// </summary>
    private string _root = "";

    /// <summary>The frosted backdrop bitmap drawn by OnPaintBackground.</summary>
    public Bitmap? Backdrop { get; private set; }

    public event Action<SettingsChoice>? Saved;
    public event Action? Closed;

    public SettingsPanel(LauncherForm form)
    {
        _form = form;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
            | ControlStyles.UserPaint, true);
        AccessibleRole = AccessibleRole.Dialog;
        Visible = false;

        // Every child is added once here; switching tabs only toggles visibility and never adds or
        // removes controls.
        Controls.AddRange([.. _tabs, _mode, _size, _quality, _frameRate, .. _volumes,
            _language, _onPlay, _changeFolder, _openFolder, _cancel, _save, _closeButton]);
        for (var i = 0; i < _tabs.Length; i++)
        {
            // The loop variable is copied because each Click handler must keep its own tab number.
            var index = i;
            _tabs[i].Click += (_, _) => SelectTab(index);
            // Step wraps around, e.g. _tab 0 with step -1 gives (0 - 1 + 3) % 3 = 2, the last tab.
            _tabs[i].Step += step => SelectTab((_tab + step + _tabs.Length) % _tabs.Length, focus: true);
        }
        _save.Click += (_, _) => SaveAndClose();
        _cancel.Click += (_, _) => Close();
        _closeButton.Click += (_, _) => Close();
        _changeFolder.Click += (_, _) => PickFolder();
        _openFolder.Click += (_, _) => _form.OpenFolderAt(_root);
        _language.ValueChanged += (_, _) => Invalidate();
    }

    public MainButton SaveButton => _save;
    public MainButton CancelButton => _cancel;
    private float Px => Theme.Dpi / 96f;
    /// <summary>
    /// Px is the DPI ratio, and S rounds the scaled value; at 144 DPI Px is 1.5, so S(TabWidth) =
    /// 258.
    /// </summary>
    private int S(float logical) => (int)Math.Round(logical * Px);

    /// <summary>
    /// The card is centred in the panel; if the panel is smaller than the card, X or Y goes
    /// negative.
    /// </summary>
    private Rectangle Card => new((Width - S(CardWidth)) / 2, (Height - S(CardHeight)) / 2, S(CardWidth), S(CardHeight));
    private int ContentX => Card.X + S(TabWidth + 48);
    private int ControlX => ContentX + S(LabelWidth);

    /// <summary>
    /// Rows start 88 logical pixels below the card top; at 96 DPI, RowY(2) = Card.Y + 88 + 108.
    /// </summary>
    private int RowY(int row) => Card.Y + S(88) + S(RowPitch) * row;

    /// <summary>Shows the panel laid out for the given context.</summary>
    public void Open(SettingsContext context)
    {
        _context = context;
        _sizes = context.Sizes;
        _root = context.InstallRoot;
        var game = context.Game;

        // Stepper positions follow the Modes array order, so the labels here must stay in that
        // same order.
        _mode.SetItems([Strings.Windowed, Strings.Borderless, Strings.Fullscreen], Array.IndexOf(Modes, game.Mode));
        var sizeItems = new List<string> { Strings.Automatic };
        sizeItems.AddRange(_sizes.Select(s => $"{s.Width} × {s.Height}"));
        // A saved size missing from the list gives IndexOf -1, plus 1 is 0, so the stepper shows
        // Automatic; e.g. with sizes [1280×720, 1920×1080], a saved 1920×1080 selects position 2.
        _size.SetItems(sizeItems, Math.Max(0, game.Size is { } s ? _sizes.ToList().IndexOf(s) + 1 : 0));
        var qualityItems = new List<string> { Strings.Automatic };
        qualityItems.AddRange(GameSettings.Qualities.Select(Strings.Quality));
        // Quality uses the same offset: null, or a value not in Qualities, lands on position 0
        // (Automatic).
        _quality.SetItems(qualityItems, game.Quality is null ? 0 : GameSettings.Qualities.ToList().IndexOf(game.Quality) + 1);
        _frameRate.SetItems(GameSettings.FrameRates.Select(Strings.FrameRateChoice).ToList(),
            GameSettings.FrameRates.ToList().IndexOf(game.FrameRate));
        // Volumes are fractions scaled to whole percent, e.g. 0.755 becomes 75.5, which Math.Round
        // takes to 76; this reads the first five entries of game.Volumes.
        for (var i = 0; i < _volumes.Length; i++) _volumes[i].SetValue((int)Math.Round(game.Volumes[i] * 100));
        _language.SetItems(GameSettings.Locales.Select(Strings.LanguageName).ToList(),
            GameSettings.Locales.ToList().IndexOf(context.Language));
        _onPlay.SetItems([Strings.CloseLauncher, Strings.KeepMinimised], context.MinimiseOnPlay ? 1 : 0);

        // Game-side rows are locked while the game is running.
        Control[] gameRows = [_mode, _size, _quality, _frameRate, .. _volumes];
        foreach (var row in gameRows)
            row.Enabled = !context.GameRunning;
        // Only changing the folder depends on Busy; opening it stays available.
        _changeFolder.Enabled = !context.Busy;

        ApplyTexts();
        // The panel covers the parent's client area except a strip 44 logical pixels tall at the
        // top.
        Bounds = new Rectangle(0, S(44), Parent!.ClientSize.Width,
            Parent.ClientSize.Height - S(44));
        // Bounds must be final before this call, because ArrangeChildren positions against Card
        // and then renders the backdrop from the panel's own location and size.
        ArrangeChildren();
        Visible = true;
        BringToFront();
        // Each Open starts on the first tab with focus on its tab button.
        SelectTab(0, focus: true);
    }

    /// <summary>
    /// Applies the localised captions to tabs, rows and footer buttons.
    /// </summary>
    private void ApplyTexts()
    {
        _tabs[0].Text = Strings.TabDisplay;
        _tabs[1].Text = Strings.TabSound;
        _tabs[2].Text = Strings.TabGeneral;
        _mode.Label = Strings.WindowMode;
        _size.Label = Strings.Resolution;
        _quality.Label = Strings.GraphicsQuality;
        _frameRate.Label = Strings.FrameRate;
        for (var i = 0; i < _volumes.Length; i++) _volumes[i].Label = Strings.Volume(i);
        _language.Label = Strings.LanguageLabel;
        _onPlay.Label = Strings.OnPlay;
        _changeFolder.Text = Strings.ChangeShort;
        _openFolder.Text = Strings.OpenShort;
        _save.Text = Strings.Save;
        _cancel.Text = Strings.Cancel;
        _closeButton.Text = Strings.Close;
        Text = AccessibleName = Strings.Settings;
        // Re-display the current selections' names in the (possibly new) language.
        foreach (var s in new Stepper[] { _mode, _size, _quality, _frameRate, _language, _onPlay })
            s.SetItems(s.Items, s.Index);
        // Re-setting each slider's value refreshes its displayed text with the current strings.
        foreach (var v in _volumes) v.SetValue(v.Value);
    }

    /// <summary>
    /// The three tabs share the same row positions; only one set is visible at a time, so the
    /// overlap is harmless.
    /// </summary>
    private void ArrangeChildren()
    {
        var card = Card;
        for (var i = 0; i < _tabs.Length; i++)
            _tabs[i].Bounds = new Rectangle(card.X + S(20), card.Y + S(88) + i * S(50), S(TabWidth), S(44));
        var displayRows = new Stepper[] { _mode, _size, _quality, _frameRate };
        for (var row = 0; row < displayRows.Length; row++)
            displayRows[row].Bounds = new Rectangle(ControlX, RowY(row) + S(4), S(ControlWidth), S(38));
        for (var row = 0; row < _volumes.Length; row++)
            _volumes[row].Bounds = new Rectangle(ControlX, RowY(row) + S(4), S(ControlWidth), S(38));
        _language.Bounds = new Rectangle(ControlX, RowY(0) + S(4), S(ControlWidth), S(38));
        _onPlay.Bounds = new Rectangle(ControlX, RowY(1) + S(4), S(ControlWidth), S(38));
        // The folder buttons sit 34 logical pixels into row 2, below the path text that OnPaint
        // draws at the top of that row.
        _changeFolder.Bounds = new Rectangle(ControlX, RowY(2) + S(34), S(130), S(38));
        _openFolder.Bounds = new Rectangle(ControlX + S(140), RowY(2) + S(34), S(130), S(38));

        // Footer buttons are right-aligned: Save ends 28 pixels from the card edge, and Cancel
        // ends 12 pixels before Save (360 - 160 - 188).
        _save.Bounds = new Rectangle(card.Right - S(188), card.Bottom - S(72), S(160), S(48));
        _cancel.Bounds = new Rectangle(card.Right - S(360), card.Bottom - S(72), S(160), S(48));
        _closeButton.Bounds = new Rectangle(card.Right - S(50), card.Y + S(12), S(36), S(36));
        // The backdrop bakes in the card geometry, so it has to be redrawn whenever the layout
        // changes.
        RenderBackdrop();
    }

    private void SelectTab(int index, bool focus = false)
    {
        _tab = index;
        for (var i = 0; i < _tabs.Length; i++) _tabs[i].Selected = i == index;
        foreach (var row in new Control[] { _mode, _size, _quality, _frameRate })
            row.Visible = index == 0;
        foreach (var v in _volumes) v.Visible = index == 1;
        foreach (var g in new Control[] { _language, _onPlay, _changeFolder, _openFolder })
            g.Visible = index == 2;
        if (focus) _tabs[index].Focus();
        Invalidate();
    }

    /// <summary>
    /// A null result from the folder picker leaves _root unchanged.
    /// </summary>
    private void PickFolder()
    {
        if (_form.PickInstallFolder(_root) is { } folder)
        {
            _root = folder;
            Invalidate();
        }
    }

    private void SaveAndClose()
    {
        if (_context is null) return;
        var game = _context.Game;
        // The locale is read from the language stepper even when the game is running, so a
        // language change is still reported.
        var locale = GameSettings.Locales[_language.Index];
        // While the game runs, the game settings pass through untouched. Otherwise they are
        // rebuilt from the controls, and the game's locale is replaced only if the user picked a
        // language other than the context's.
        var updated = !_context.GameRunning
            ? game with
            {
                Mode = Modes[_mode.Index],
                Size = _size.Index == 0 ? null : _sizes[_size.Index - 1],
                Quality = _quality.Index == 0 ? null : GameSettings.Qualities[_quality.Index - 1],
                FrameRate = GameSettings.FrameRates[_frameRate.Index],
                Volumes = _volumes.Select(v => v.Value / 100f).ToArray(),
                Locale = locale != _context.Language ? locale : game.Locale,
            }
            : game;
        // Untouched sliders keep their exact value rather than round-tripping through a percentage.
        if (_volumes.Select(v => v.Value).SequenceEqual(game.Volumes.Select(v => (int)Math.Round(v * 100))))
            updated = updated with { Volumes = game.Volumes };
        // On-play position 1 means keep the launcher minimised; position 0 means close it.
        Saved?.Invoke(new SettingsChoice(updated, locale, _onPlay.Index == 1, _root));
        Close();
    }

    /// <summary>
    /// Only while visible: Enter with no modifiers saves, Tab without Ctrl or Alt moves focus
    /// (backwards with Shift), and Escape closes whatever modifiers are held.
    /// </summary>
    protected override bool ProcessDialogKey(Keys keyData)
    {
        if (Visible)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Enter when (keyData & Keys.Modifiers) == 0:
                    SaveAndClose();
                    return true;
                case Keys.Tab when (keyData & (Keys.Control | Keys.Alt)) == 0:
                    // This is the direct child that holds focus, or null; SelectNextControl then
                    // wraps within this panel's children.
                    var active = Controls.Cast<Control>().FirstOrDefault(c => c.ContainsFocus);
                    SelectNextControl(active, (keyData & Keys.Shift) == 0, true, true, true);
                    return true;
                case Keys.Escape:
                    Close();
                    return true;
            }
        }
        return base.ProcessDialogKey(keyData);
    }

    /// <summary>
    /// Returning early when already hidden means Closed is raised only once per opening.
    /// </summary>
    public void Close()
    {
        if (!Visible) return;
        Visible = false;
        Closed?.Invoke();
    }

    /// <summary>
    /// Copies the part of the form's backdrop under the panel, darkens it, and draws the card,
    /// frame, corner diamonds and dividers into a bitmap the size of the panel. If the size is zero
    /// or the form has no backdrop, the previous bitmap is kept.
    /// </summary>
    private void RenderBackdrop()
    {
        if (Width <= 0 || Height <= 0 || _form.Backdrop is null) return;
        var bitmap = new Bitmap(Width, Height);
        using var g = Graphics.FromImage(bitmap);
        Theme.Smooth(g);
        g.DrawImage(_form.Backdrop, new Rectangle(0, 0, Width, Height),
            new Rectangle(Left, Top, Width, Height), GraphicsUnit.Pixel);
        // Alpha 185 of 255 lets roughly a quarter of the underlying image show through.
        using (var tint = new SolidBrush(Color.FromArgb(185, 9, 8, 13))) g.FillRectangle(tint, 0, 0, Width, Height);

        var card = Card;
        var px = Px;
        using (var path = Theme.Rounded(card, 6 * px))
        {
            using (var brush = new LinearGradientBrush(card, Color.FromArgb(250, 26, 21, 32), Color.FromArgb(250, 13, 10, 17),
                LinearGradientMode.Vertical))
                g.FillPath(brush, path);
            using var pen = new Pen(Theme.Gold, 1.4f * px);
            g.DrawPath(pen, path);
        }
        // The inner frame is inset 7 logical pixels from the rounded card border.
        var frame = Rectangle.Inflate(card, -S(7), -S(7));
        using (var pen = new Pen(Color.FromArgb(110, Theme.GoldDim), px))
            g.DrawRectangle(pen, frame);
        // Each corner of the frame gets a gold diamond reaching 5 scaled pixels from its centre.
        using (var brush = new SolidBrush(Theme.Gold))
            foreach (var p in new PointF[] { new(frame.Left, frame.Top), new(frame.Right, frame.Top),
                         new(frame.Left, frame.Bottom), new(frame.Right, frame.Bottom) })
                g.FillPolygon(brush, [new PointF(p.X, p.Y - 5 * px), new PointF(p.X + 5 * px, p.Y),
                    new PointF(p.X, p.Y + 5 * px), new PointF(p.X - 5 * px, p.Y)]);
        using (var pen = new Pen(Color.FromArgb(140, Theme.GoldDim), px))
        {
            // One rule runs under the title; the vertical line divides the tab column from the
            // content column.
            g.DrawLine(pen, card.X + S(20), card.Y + S(70), card.Right - S(20), card.Y + S(70));
            g.DrawLine(pen, card.X + S(TabWidth + 34), card.Y + S(88), card.X + S(TabWidth + 34), card.Bottom - S(24));
        }
        // The new bitmap is published before the old one is disposed, so painting never uses a
        // disposed image.
        var old = Backdrop;
        Backdrop = bitmap;
        old?.Dispose();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // The bitmap matches the panel's size, so the clip rectangle serves as both source and
        // destination.
        if (Backdrop is not null)
            e.Graphics.DrawImage(Backdrop, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel);
    }

    /// <summary>
    /// Draws the title, the row labels for the current tab and a footnote; the controls themselves
    /// paint the values.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        var card = Card;
        var px = Px;
        using (var font = Theme.DisplayFont(22 * px, FontStyle.Bold))
        using (var amber = new SolidBrush(Theme.Amber))
        {
            g.DrawString(Strings.Settings.ToUpperInvariant(), font, amber, card.X + S(28), card.Y + S(20));
            using var label = Theme.BodyFont(15 * px);
            using var parchment = new SolidBrush(Theme.Parchment);
            using var muted = new SolidBrush(Theme.Muted);
            using var format = new StringFormat { LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            // Labels fill the label column minus 12 pixels, so long text is trimmed with an
            // ellipsis before it reaches the controls.
            void Label(int row, string text) => g.DrawString(text, label, parchment,
                new RectangleF(ContentX, RowY(row) + S(4), S(LabelWidth - 12), S(38)), format);

            string? note = null;
            switch (_tab)
            {
                case 0:
                    Label(0, Strings.WindowMode);
                    Label(1, Strings.Resolution);
                    Label(2, Strings.GraphicsQuality);
                    Label(3, Strings.FrameRate);
                    // On the display tab, a running game replaces the usual next-start and
                    // shared-settings notes with a single warning.
                    note = _context?.GameRunning == true ? Strings.GameRunningNote : Strings.NextStartNote + " " + Strings.SharedNote;
                    break;
                case 1:
                    for (var i = 0; i < _volumes.Length; i++) Label(i, Strings.Volume(i));
                    note = _context?.GameRunning == true ? Strings.GameRunningNote : Strings.SharedNote;
                    break;
                default:
                    Label(0, Strings.LanguageLabel);
                    Label(1, Strings.OnPlay);
                    Label(2, Strings.InstallFolder);
                    // The install path is trimmed in the middle, keeping both ends of a long
                    // folder path readable.
                    using (var pathFont = Theme.BodyFont(13.5f * px))
                    using (var elided = new StringFormat { LineAlignment = StringAlignment.Center,
                        Trimming = StringTrimming.EllipsisPath, FormatFlags = StringFormatFlags.NoWrap })
                        g.DrawString(_root, pathFont, muted, new RectangleF(ControlX, RowY(2) + S(4), S(ControlWidth), S(26)), elided);
                    // The general tab's note is the context's version text; when that is null, no
                    // note is drawn.
                    note = _context?.Versions;
                    break;
            }

            if (note is { })
            {
                using var noteFont = Theme.BodyFont(13.5f * px);
                using var noteFormat = new StringFormat { Trimming = StringTrimming.EllipsisWord };
                // The note is drawn in amber when the game is running on the display or sound tab,
                // and muted otherwise.
                g.DrawString(note, noteFont, _context?.GameRunning == true && _tab < 2 ? amber : muted,
                    new RectangleF(ContentX, card.Bottom - S(124), card.Right - S(28) - ContentX, S(44)), noteFormat);
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The cached backdrop bitmap belongs to this panel and is disposed with it.
        if (disposing) Backdrop?.Dispose();
        base.Dispose(disposing);
    }
}
