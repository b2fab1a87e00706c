/*
 * Runs the launcher window. It paints a cached backdrop bitmap beneath a small repainted status
 * band, and it drives the check, update and launch flow. After the fade-in, OnShown calls
 * StartAsync, which starts the news load and CheckAsync. CheckAsync fetches the manifest, may
 * replace the launcher, may stop in Install mode to wait for the player, and otherwise plans and
 * applies the update on pool threads. Those threads report into _sink, which _ticker reads every
 * 120 ms. The flow ends in Ready or Fail. _mode sets the main button's label and what a click
 * does, _busy allows one check at a time, and _closing cancels pending work when the window
 * closes.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace BriveTor.App;

/// <summary>
/// A 1000x600 custom-drawn launcher window: a pre-rendered backdrop bitmap,
/// the launcher's controls and the update flow behind them.
/// </summary>
internal sealed partial class LauncherForm : Form, IBackdropHost
{
    /// <summary>
    /// The design size in logical pixels; every bound and drawing coordinate below is written in
    /// these units and scaled through S.
    /// </summary>
    private const int LogicalWidth = 1000;
    private const int LogicalHeight = 600;
    /// <summary>
    /// Height of the title band: WndProc makes it draggable, the glyph buttons fill it, and
    /// RenderBackdrop draws its scrim and its lower rule.
    /// </summary>
    private const int TitleHeight = 44;

    /// <summary>
    /// Busy and Running disable the main button; Install, Play and Retry enable it and choose what
    /// OnMainClicked does. Running also turns off the Repair and Retry links while WatchGame polls.
    /// </summary>
    private enum Mode { Busy, Install, Play, Retry, Running }

    /// <summary>Device pixels for one logical pixel; 1.0 at 96 DPI.</summary>
    private float Px => Theme.Dpi / 96f;
    /// <summary>
    /// Rounds to the nearest device pixel with Math.Round's to-even rule: at 144 DPI Px is 1.5, so
    /// S(44) is 66 and S(9) = 13.5 rounds to 14.
    /// </summary>
    private int S(float logical) => (int)Math.Round(logical * Px);

    /// <summary>The pre-rendered background; drawn in OnPaintBackground.</summary>
    public Bitmap? Backdrop { get; private set; }

    /// <summary>
    /// Loaded once and drawn only by RenderBackdrop; disposed in Dispose.
    /// </summary>
    private readonly Image _art = Resources.Image("background.jpg");
    private readonly Image _wordmark = Resources.Image("wordmark.png");
    private readonly Image _emblem = Resources.Image("emblem.png");

    private readonly MainButton _main = new() { TabIndex = 0 };
    /// <summary>
    /// Hidden until a check fails; ShowRetryLink toggles it, and ApplyScale skips it while hidden
    /// so the other links close up without a gap.
    /// </summary>
    private readonly TextLink _retry = new() { Text = Strings.CheckAgain, TabIndex = 1, Visible = false };
    private readonly TextLink _repair = new() { Text = Strings.Repair, TabIndex = 2 };
    private readonly TextLink _openFolder = new() { Text = Strings.OpenFolder, TabIndex = 3 };
    private readonly TextLink _settingsLink = new() { Text = Strings.Settings, TabIndex = 4 };
    private readonly GlyphButton _website = new() { Glyph = Glyph.Website, TabIndex = 5 };
    private readonly GlyphButton _gear = new() { Glyph = Glyph.Settings, TabIndex = 6 };
    private readonly GlyphButton _minimize = new() { TabIndex = 7 };
    private readonly GlyphButton _close = new() { Glyph = Glyph.Close, TabIndex = 8 };
    private readonly ProgressStrip _progress = new();
    private readonly NewsPanel _news = new();
    private readonly PatchNotesPanel _notes = new() { TabIndex = 9 };
    private readonly ToolTip _tips = new();
    /// <summary>
    /// Text for the painted band; _detail may carry a second line after a '\n', which OnPaint draws
    /// beneath the first.
    /// </summary>
    private string _phase = Strings.Checking, _detail = "";
    private string _status = Strings.ServersUnknown;
    private Color _phaseColor = Theme.Parchment;
    private Color _statusDot = Theme.Muted;

    /// <summary>
    /// Assigned in InitializeFlow, which the constructor calls, so the field cannot be readonly.
    /// </summary>
    private HttpClient _http;
    private readonly LauncherConfig _config;
    private readonly LauncherSettings _settings = LauncherSettings.Load();
    private readonly SettingsPanel _settingsPanel;
    /// <summary>
    /// Install folder; it changes only in InitializeFlow and when the settings move it.
    /// </summary>
    private string _root = "";
    private Mode _mode = Mode.Busy;
    /// <summary>
    /// _busy is the single-check guard; _installConfirmed is set by the Install click and cleared
    /// when the root moves; _firstInstall and _selfUpdating pick the wording of the download phase.
    /// </summary>
    private bool _busy, _installConfirmed, _firstInstall, _selfUpdating;
    /// <summary>
    /// Last manifest fetched; null until a fetch succeeds, and then the first source for the
    /// executable name, the arguments and the patch notes.
    /// </summary>
    private ReleaseManifest? _manifest;
    /// <summary>
    /// A message Ready shows when the manifest has no notes for the language; set when a self
    /// update fails, cleared at the start of each check.
    /// </summary>
    private string? _note;
    private string _servers = Strings.ServersUnknown;
    private Color _serversDot = Theme.Muted;
    /// <summary>
    /// _startVersion is the installed version at the first successful fetch. _startVersionKnown
    /// makes sure it is captured only once, even when that version is null because nothing was
    /// installed.
    /// </summary>
    private string? _gameVersion, _startVersion;
    private bool _startVersionKnown, _retryShown;

    /// <summary>
    /// Cancelled in OnFormClosing; each catch that filters on this token treats the resulting
    /// cancellation as quiet.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Worker threads write progress here and the UI tick reads it; only the newest report is kept.
    /// </summary>
    private readonly LatestProgress _sink = new();
    private readonly System.Windows.Forms.Timer _ticker = new() { Interval = 120 };
    private readonly System.Windows.Forms.Timer _gameWatch = new() { Interval = 2000 };
    /// <summary>
    /// Constructed with one minute; after Checked is called, IsFresh decides whether Play may
    /// launch without checking again and whether the idle timer skips its check.
    /// </summary>
    private readonly CheckClock _checked = new(TimeSpan.FromMinutes(1));
    /// <summary>
    /// 600 000 ms is ten minutes between idle rechecks.
    /// </summary>
    private readonly System.Windows.Forms.Timer _idleRecheck = new() { Interval = 600_000 };
    /// <summary>
    /// Fed elapsed seconds and bytes done on each download tick, and asked for the speed and the
    /// time left.
    /// </summary>
    private readonly TransferRate _rate = new(5);
    /// <summary>
    /// Started when the form is built; it gives _rate a monotonic time base.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    public LauncherForm(LauncherConfig config)
    {
        _config = config;
        // No caption is drawn, so this text serves only the taskbar and the window switcher.
        Text = "Evvonex";
        // The window takes the icon embedded in the launcher's own executable.
        Icon = Icon.ExtractAssociatedIcon(config.ExePath);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        // All scaling is done by hand through S, so WinForms auto-scaling stays off to avoid
        // scaling twice.
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Theme.Night;
        // Double buffering keeps the band from flickering when the tick repaints it several times
        // a second.
        DoubleBuffered = true;
        KeyPreview = true;
        // Enter activates the main button, whatever its current mode.
        AcceptButton = _main;
        // Fade in over 0.24 s; with animations off the window opens at full opacity.
        if (ProgressStrip.Animations) { Opacity = 0; }

        // Built here, not at its field, because it takes the form itself.
        _settingsPanel = new SettingsPanel(this);
        Controls.AddRange(new Control[] { _main, _retry, _repair, _openFolder, _settingsLink,
            _website, _gear, _minimize, _close, _progress, _notes, _news, _settingsPanel });
        _minimize.Click += (_, _) => WindowState = FormWindowState.Minimized;
        _close.Click += (_, _) => Close();
        _website.Click += (_, _) => OpenWebsite();
        _gear.Click += (_, _) => OpenSettings();
        _settingsLink.Click += (_, _) => OpenSettings();
        _main.Click += (_, _) => OnMainClicked();
        // The discarded tasks are fine for expected failures, since CheckAsync catches those
        // itself. Repair passes repair: true through to the planning step.
        _retry.Click += (_, _) => _ = CheckAsync(repair: false);
        _repair.Click += (_, _) => _ = CheckAsync(repair: true);
        // Reads _root at click time, so a root moved in the settings is honoured.
        _openFolder.Click += (_, _) => OpenFolderAt(_root);
        _settingsPanel.Saved += ApplySettings;
        // The news height decides both the news position and the notes height, so a change in row
        // count needs a full relayout.
        _news.RowsChanged += ApplyScale;
        _settingsPanel.Closed += () => _gear.Focus();
        // InitializeFlow runs first because it sets Strings.Language, which ApplyLanguage reads.
        // ApplyLanguage in turn calls ApplyScale, which gives the first layout and backdrop.
        InitializeFlow();
        ApplyLanguage();
    }

    /// <summary>Everything that paints or reads a string the player can see.</summary>
    private void ApplyLanguage()
    {
        // Link widths depend on the translated text, so the texts are set before ApplyScale
        // measures them below.
        _retry.Text = Strings.CheckAgain; _repair.Text = Strings.Repair;
        _openFolder.Text = Strings.OpenFolder; _settingsLink.Text = Strings.Settings;
        _website.Text = Strings.Website; _gear.Text = Strings.Settings;
        _minimize.Text = Strings.Minimize; _close.Text = Strings.Close;
        _tips.SetToolTip(_website, Strings.Website);
        _tips.SetToolTip(_gear, Strings.Settings);
        _tips.SetToolTip(_minimize, Strings.Minimize);
        _tips.SetToolTip(_close, Strings.Close);
        _notes.Relayout();
        _news.Relabel();
        // Re-measures the links for the new wording and redraws everything.
        ApplyScale();
        // Rebuilds the status line from the translated server and version strings.
        RefreshStatus();
    }

    // --- Borderless window -------------------------------------------------

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // A minimize box so the taskbar can minimize the borderless window,
            // and a drop shadow around it.
            cp.Style |= 0x00020000;   // WS_MINIMIZEBOX
            cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
            return cp;
        }
    }

    /// <summary>
    /// Treats the title band as a caption, so the borderless window can be
    /// dragged by it.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        // The base handler runs first so its hit-test answer is known.
        base.WndProc(ref m);
        // Only points the default handler reports as client area (1, HTCLIENT) are changed. Child
        // controls in the band get their own hit tests, so the glyph buttons stay clickable.
        if (m.Msg != 0x0084 /*WM_NCHITTEST*/ || m.Result != (IntPtr)1) { return; }
        // LParam packs the screen point as two signed 16-bit values; the short casts keep negative
        // coordinates on monitors left of or above the primary, so 0xFFF6 becomes -10.
        long lp = (long)m.LParam;
        var p = PointToClient(new Point((short)lp, (short)(lp >> 16)));
        // Answering HTCAPTION lets Windows move the window when it is dragged from the band.
        if (p.Y < S(TitleHeight)) { m.Result = (IntPtr)2; } // HTCAPTION
    }

    // --- Layout ------------------------------------------------------------

    private void ApplyScale()
    {
        // The client size is the logical size times the DPI factor, such as 1500 x 900 at 144 DPI.
        ClientSize = new Size(S(LogicalWidth), S(LogicalHeight));
        int cw = ClientSize.Width, ch = ClientSize.Height;
        // Four 46-wide buttons sit right-aligned, at 184, 138, 92 and 46 logical pixels from the
        // right edge. Each is one pixel shorter than the band, so the rule drawn at TitleHeight
        // stays visible.
        _website.Bounds = new(cw - S(184), 0, S(46), S(TitleHeight) - 1);
        _gear.Bounds = new(cw - S(138), 0, S(46), S(TitleHeight) - 1);
        _minimize.Bounds = new(cw - S(92), 0, S(46), S(TitleHeight) - 1);
        _close.Bounds = new(cw - S(46), 0, S(46), S(TitleHeight) - 1);
        // News ends at logical y 444 and the notes fill from y 62 to 10 above the news. With newsH
        // 120, the news spans 324 to 444 and the notes are 444 - 120 - 10 - 62 = 252 high.
        int newsH = _news.PreferredLogicalHeight;
        int gapTop = 444;
        _news.Bounds = new(S(32), S(gapTop - newsH), S(500), S(newsH));
        _notes.Bounds = new(S(32), S(62), S(500), S(gapTop - newsH - 10 - 62));
        _main.Bounds = new(cw - S(242), ch - S(124), S(210), S(60));
        // The strip runs from x 32 to 266 short of the right edge, which leaves a 24-pixel gap
        // before the main button at 242 from the right.
        _progress.Bounds = new(S(32), ch - S(58), cw - S(298), S(14));
        // Links are laid right to left from 26 pixels inside the right edge, each as wide as its
        // text with 6 between them. The array order puts Settings rightmost and Retry leftmost.
        int x = cw - S(26), y = ch - S(38), hh = S(30);
        foreach (var link in new[] { _settingsLink, _openFolder, _repair, _retry })
        {
            if (link == _retry && !_retryShown) { continue; }
            int w = link.PreferredTextWidth();
            x -= w;
            link.Bounds = new(x, y, w, hh);
            x -= S(6);
        }
        // The backdrop is sized to the client area, so it is rebuilt whenever the layout is.
        RenderBackdrop();
        // Passing true also repaints the child controls.
        Invalidate(true);
    }

    /// <summary>
    /// Everything that does not change between repaints: the cover art, the
    /// scrims behind the copy, rules and wordmark. The top scrim spans the
    /// width so the columns and the title stay legible on any art.
    /// </summary>
    private void RenderBackdrop()
    {
        int w = ClientSize.Width, h = ClientSize.Height;
        // A zero-sized client, such as while minimized, draws nothing and keeps the previous
        // bitmap.
        if (w <= 0 || h <= 0) { return; }
        // The new bitmap is drawn completely before the swap at the end, so OnPaintBackground
        // never sees a half-built image.
        var fresh = new Bitmap(w, h);
        using (var g = Graphics.FromImage(fresh))
        {
            Theme.Smooth(g);
            // The art is stretched to the client rectangle; its aspect ratio is not kept.
            g.DrawImage(_art, new Rectangle(0, 0, w, h));
            // A horizontal scrim over the left 58% fades from alpha 235 to clear, behind the notes
            // and news columns.
            using (var left = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, 0, (int)(w * 0.58f), h),
                Color.FromArgb(235, Theme.Night), Color.FromArgb(0, Theme.Night), 0f))
            {
                g.FillRectangle(left, 0, 0, (int)(w * 0.58f), h);
            }
            // The bottom band starts 176 logical pixels above the bottom: a 64-pixel fade to alpha
            // 242, then solid fill. The fill starts at 63, one pixel inside the fade, so the two
            // overlap rather than leave a seam row.
            int bandTop = h - S(176);
            using (var fade = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, bandTop, w, S(64)),
                Color.FromArgb(0, Theme.Night), Color.FromArgb(242, Theme.Night),
                System.Drawing.Drawing2D.LinearGradientMode.Vertical))
            {
                g.FillRectangle(fade, 0, bandTop, w, S(64));
            }
            using (var solid = new SolidBrush(Color.FromArgb(242, Theme.Night)))
            {
                g.FillRectangle(solid, 0, bandTop + S(63), w, h - bandTop - S(63));
            }
            using (var top = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, 0, w, S(TitleHeight)),
                Color.FromArgb(230, Theme.Night), Color.FromArgb(150, Theme.Night),
                System.Drawing.Drawing2D.LinearGradientMode.Vertical))
            {
                g.FillRectangle(top, 0, 0, w, S(TitleHeight));
            }
            // Rules one device pixel wide: one under the title band, and one 140 above the bottom,
            // where the repainted band begins.
            using (var rule = new Pen(Color.FromArgb(120, Theme.GoldDim), Px))
            {
                g.DrawLine(rule, 0, S(TitleHeight), w, S(TitleHeight));
                g.DrawLine(rule, S(32), h - S(140), w - S(32), h - S(140));
            }
            g.DrawImage(_emblem, new Rectangle(S(12), S(6), S(32), S(32)));
            // The wordmark is 26 logical pixels high, with its width keeping the image's ratio (a
            // 200x50 image gives 104). It is centred in the band, (44 - 26) / 2 = 9 from the top
            // at 96 DPI.
            float wm = S(26);
            g.DrawImage(_wordmark,
                new RectangleF(S(50), (S(TitleHeight) - wm) / 2, wm * _wordmark.Width / _wordmark.Height, wm));
            // The border uses w - 1 and h - 1 because DrawRectangle includes its right and bottom
            // edges.
            using var border = new Pen(Theme.GoldDim, Px);
            g.DrawRectangle(border, 0, 0, w - 1, h - 1);
        }
        // The swap comes before the dispose, so Backdrop never refers to a disposed bitmap.
        var old = Backdrop; Backdrop = fresh; old?.Dispose();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Source and target are the same clip rectangle because the bitmap matches the client
        // size. The base method is not called, so nothing fills the background before the first
        // backdrop exists.
        if (Backdrop is not null) { e.Graphics.DrawImage(Backdrop, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel); }
    }

    /// <summary>
    /// The live band over the scrim: phase, detail lines, the percentage while
    /// busy, and the status line.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        int h = ClientSize.Height;
        // The text runs from x 32 to the right end of the progress strip, which keeps it clear of
        // the main button.
        int textW = _progress.Right - S(32);
        using var phaseFont = Theme.DisplayFont(19 * Px, FontStyle.Bold);
        using var phaseBrush = new SolidBrush(_phaseColor);
        using var clip = new StringFormat { Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap };
        g.DrawString(_phase, phaseFont, phaseBrush,
            new RectangleF(S(30), h - S(126), textW, S(28)), clip);

        using var small = Theme.BodyFont(14 * Px);
        using var dim = new SolidBrush(Theme.Muted);
        using var ellipsis = new StringFormat { Trimming = StringTrimming.EllipsisPath,
            FormatFlags = StringFormatFlags.NoWrap };
        // Split at the first newline only, so anything after it stays in the second line. That
        // line trims with path ellipsis, which keeps both ends of a long path visible.
        var lines = _detail.Split('\n', 2);
        g.DrawString(lines[0], small, dim, new RectangleF(S(32), h - S(96), textW, S(19)), clip);
        if (lines.Length > 1)
        {
            g.DrawString(lines[1], small, dim, new RectangleF(S(32), h - S(78), textW, S(19)),
                ellipsis);
        }

        // The percentage shows only while busy with a known value below 1; a null Shown means the
        // strip is indeterminate. A value of 0.456 prints as "46 %".
        if (_mode == Mode.Busy && _progress.Shown is double f and < 1)
        {
            using var pct = Theme.StrongFont(14 * Px);
            using var gold = new SolidBrush(Theme.Gold);
            using var right = new StringFormat { Alignment = StringAlignment.Far };
            g.DrawString($"{f * 100:0} %", pct, gold,
                new RectangleF(_progress.Right - S(120), h - S(80), S(120), S(20)), right);
        }

        using var status = Theme.BodyFont(12.5f * Px);
        using var dot = new SolidBrush(_statusDot);
        g.FillEllipse(dot, S(33), h - S(28), S(9), S(9));
        g.DrawString(_status, status, dim, new RectangleF(S(48), h - S(33), S(560), S(20)), clip);
    }

    private void SetPhase(string phase, string detail = "", Color? color = null)
    {
        _phase = phase;
        _detail = detail;
        // A null colour resets to Parchment; error paths pass Theme.Error.
        _phaseColor = color ?? Theme.Parchment;
        // The band is painted rather than held in controls, so the phase and detail are also given
        // to accessibility tools here.
        AccessibleDescription = phase + ". " + detail;
        InvalidateBand();
    }

    /// <summary>Sub-line text apart from a phase change: the progress tick calls
    /// this several times a second, and a half-repainted line reads as noise.</summary>
    private void SetDetail(string detail)
    {
        // Skipping equal text saves a repaint on ticks where nothing changed.
        if (detail == _detail) { return; }
        _detail = detail;
        InvalidateBand();
    }

    /// <summary>
    /// Covers the bottom 140 logical pixels, up to just past the progress strip: phase, detail,
    /// percentage and status, but not the main button.
    /// </summary>
    private void InvalidateBand() => Invalidate(new Rectangle(
        0, ClientSize.Height - S(140), _progress.Right + S(4), S(140)));

    private void SetStatus(string text, Color dot)
    {
        _status = text;
        _statusDot = dot;
        InvalidateBand();
    }

    // --- Flow --------------------------------------------------------------

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _main.Focus();
        // Opacity is below 1 only when the constructor set it to 0 for the fade: 8 steps of 30 ms,
        // rising by 0.125 each.
        if (Opacity < 1)
        {
            for (int step = 1; step <= 8; step++)
            {
                await Task.Delay(30);
                Opacity = step / 8d;
            }
        }
        // The first check starts only after the window is fully visible.
        await StartAsync();
    }

    /// <summary>Resolves the install root and language, builds the HTTP client
    /// and starts the timers.</summary>
    private void InitializeFlow()
    {
        // The install root comes from the config first, then the saved settings, then the default.
        _root = _config.InstallRoot ?? _settings.InstallRoot ?? LauncherConfig.DefaultInstallRoot;
        // Before first paint: no string is on screen yet to re-lay out around.
        Strings.Language = _config.Language ?? _settings.Language ?? GamePrefs.Load().Locale ?? Strings.Language;
        // Responses may be gzip or deflate compressed. The client sets no timeout, so requests end
        // through the cancellation token or through the code that makes them.
        _http = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        // The user agent carries the launcher version in three parts, for example 1.4.2.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "BriveTor/" + _config.Version.ToString(3));
        _ticker.Tick += (_, _) => ShowProgress();
        _gameWatch.Tick += (_, _) => WatchGame();
        _idleRecheck.Tick += (_, _) => RecheckIfStale();
        _idleRecheck.Start();
        SelfUpdate.CleanUp(_config.ExePath);
        RefreshStatus();
        // The window stays Busy until StartAsync runs the first check.
        SetMode(Mode.Busy, Strings.Working);
    }

    private async Task StartAsync()
    {
        // A notes preview shows the local file and makes no requests.
        if (_config.NotesPreview is not null) { ShowPreview(); return; }
        _notes.ShowLoading();
        // The check gives the local row its version; news is a bonus beside it.
        _ = LoadNewsAsync();
        await CheckAsync(false);
    }

    /// <summary>
    /// Loads the news rows and the server status; both requests run at once.
    /// </summary>
    private async Task LoadNewsAsync()
    {
        // Also reached after a language change, which reloads the news in the new language.
        if (_config.NotesPreview is not null) { ShowPreview(); return; }
        var news = new NewsFeed(_http, _config.ApiUri);
        var ct = _closing.Token;
        try
        {
            // The status request starts before the news is awaited, so both are in flight
            // together.
            var online = news.ServersOnlineAsync(ct);
            _news.Show(await news.LoadAsync(Strings.Language, ct));
            bool up = await online;
            // The server line and dot change only after both requests succeed.
            _servers = up ? Strings.ServersOnline : Strings.ServersOffline;
            _serversDot = up ? Theme.Rune : Theme.Error;
            RefreshStatus();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    private void RefreshStatus()
    {
        // Parts are joined with a middle dot; the game version is left out until a check or the
        // preview supplies one.
        var parts = new List<string> { _servers };
        if (_gameVersion is not null) { parts.Add(Strings.GameVersion(_gameVersion)); }
        parts.Add(Strings.LauncherVersion(_config.Version));
        SetStatus(string.Join(" · ", parts), _serversDot);
    }

    public void RecheckIfStale()
    {
        // Counts as idle only with no check running, the settings closed, and the mode Play or
        // Retry.
        bool idle = !_busy && !_settingsPanel.Visible
            && _mode is Mode.Play or Mode.Retry;
        // A check younger than the CheckClock window is left alone.
        if (!idle || _checked.IsFresh(DateTimeOffset.UtcNow)) { return; }
        _ = CheckAsync(false);
    }

    /// <summary>Connectivity failures, not bugs; a cancellation the form did not
    /// ask for counts as a timeout.</summary>
    private static bool IsNetwork(Exception e, CancellationToken ct) =>
        e is HttpRequestException
            || e is OperationCanceledException && !ct.IsCancellationRequested;

    /// <summary>
    /// The update flow: fetches the signed manifest, replaces the launcher when the release carries
    /// a newer one, asks before a first install, then verifies, downloads and installs what the
    /// disk lacks, and ends Ready (launching when asked) or in Retry with the reason.
    /// </summary>
    private async Task CheckAsync(bool repair, bool launch = false)
    {
        // Every entry point goes through here, so the preview can never reach the network.
        if (_config.NotesPreview is not null) { ShowPreview(); return; }
        // One check or update at a time.
        if (_busy) { return; }
        // Set before the first await, on the UI thread, so a second click or a timer tick returns
        // at once.
        _busy = true;
        var ct = _closing.Token;
        // Resets the previous outcome: its note, the retry link, an indeterminate strip and any
        // stale progress report.
        _note = null;
        ShowRetryLink(false);
        SetMode(Mode.Busy, Strings.Working);
        SetPhase(Strings.Checking);
        _progress.SetValue(null);
        _sink.Clear();
        // From here the tick shows whatever the worker threads report.
        _ticker.Start();
        try
        {
            // A new updater per check picks up the current _root after a move.
            var updater = new GameUpdater(_http, new UpdaterOptions(_config.ManifestUri, _config.PublicKey, _root));
            var manifest = (await updater.FetchManifestAsync(ct)).Manifest;
            _manifest = manifest;
            // Notes are shown plain here; Ready may show them again highlighted.
            _notes.Show(manifest.ReadPatchNotes(), highlight: false);
            var state = InstallState.Load(_root);
            // Captured once per launcher run, on the first successful fetch.
            if (!_startVersionKnown)
            {
                _startVersion = state.IsInstalled ? state.Version : null;
                _startVersionKnown = true;
            }

            // True means the new launcher was started and this window is closing; false continues
            // with the game update, and _note explains the failure in Ready.
            if (manifest.Launcher is not null && Versions.Parse(manifest.LauncherVersion) > _config.Version
                && await TrySelfUpdateAsync(updater, manifest, ct)) { return; }

            // An interrupted install left its downloads behind: the player already said yes.
            _firstInstall = !state.IsInstalled;
            // Stops in Install mode showing the folder and size. The Install click sets
            // _installConfirmed, and the next check goes past this point.
            if (_firstInstall && !_installConfirmed && !GameUpdater.HasUnfinishedWork(_root))
            {
                // Everything is missing on a first install, and each shared blob is fetched once.
                long size = new UpdatePlan { Missing = manifest.Files, Obsolete = [] }.DownloadBytes;
                SetPhase(Strings.ReadyToInstall, Strings.InstallTo(_root, ByteSize.Format(size)));
                _progress.SetValue(0);
                SetMode(Mode.Install, Strings.Install);
                return;
            }

            // A manifest older than the installed release is a stale copy: what is installed stays.
            if (state.IsInstalled && GameUpdater.IsStale(manifest, state))
            {
                // A stale manifest still counts as a successful check.
                _checked.Checked(DateTimeOffset.UtcNow);
                Ready(state.Version, null);
                return;
            }

            // Planning runs on a pool thread so the window stays responsive, and it reports into
            // _sink; repair is passed through here.
            var plan = await Task.Run(() => updater.PlanAsync(manifest, state, repair, _sink, ct), ct);
            if (!plan.UpToDate)
            {
                await Task.Run(() => updater.ApplyAsync(manifest, plan, state, _sink, ct), ct);
            }
            else
            {
                // Nothing to fetch: the hashes the plan recorded and the version are still kept.
                state.Complete(manifest);
                state.Save(_root);
            }
            // Marked only after success, so a failed check never makes Play skip the next one.
            _checked.Checked(DateTimeOffset.UtcNow);
            Ready(manifest.Version, manifest.Notes);
            // Launch follows only when Play started a stale check and the update finished.
            if (launch) { Launch(); }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (GameRunningException) { ShowRunning(Strings.GameRunning); }
        catch (Exception ex) when (IsNetwork(ex, ct)) { Fail(Strings.Offline, Strings.OfflineDetail); }
        catch (UntrustedManifestException ex) { Fail(Strings.Untrusted, ex.Message); }
        catch (InvalidManifestException ex) { Fail(Strings.InvalidManifest, ex.Message); }
        catch (IntegrityException ex) { Fail(Strings.Damaged, ex.Message); }
        catch (NotEnoughSpaceException ex) { Fail(Strings.DiskFull, ex.Message); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Fail(Strings.Error, ex.Message); }
        finally
        {
            // Runs on every exit, including after a self update returned true.
            _ticker.Stop();
            _busy = false;
            UpdateLinks();
        }
    }

    /// <summary>Leaves the window usable after a failed check, saying why.</summary>
    private void Fail(string phase, string detail)
    {
        // The last notes stay visible if any manifest was ever loaded; otherwise the panel says
        // they are unavailable.
        if (_manifest is null) { _notes.ShowUnavailable(); }
        SetPhase(phase, detail, Theme.Error);
        _progress.SetValue(0);
        SetMode(Mode.Retry, Strings.Retry);
        // Makes the Check Again link visible; ShowRetryLink then relays out the link row.
        ShowRetryLink(true);
    }

    private async Task<bool> TrySelfUpdateAsync(
        GameUpdater updater, ReleaseManifest manifest, CancellationToken ct)
    {
        // The caller has already checked Launcher for null.
        var blob = manifest.Launcher!;
        _selfUpdating = true;
        SetPhase(Strings.UpdatingLauncher, Strings.UpdateSize(ByteSize.Format(blob.BlobSize)));
        try
        {
            // done sums the chunk sizes the downloader reports, and each sum goes out as a
            // Downloading report of one file.
            long done = 0;
            await Task.Run(() => SelfUpdate.DownloadAsync(
                new BlobDownloader(_http), updater.BlobUri(blob), blob, _config.ExePath,
                n => { done += n; _sink.Report(new UpdateProgress(UpdatePhase.Downloading, done, blob.BlobSize, 0, 1)); }, ct), ct);
            SelfUpdate.Swap(_config.ExePath);
            var psi = new ProcessStartInfo(_config.ExePath) { UseShellExecute = false };
            // The new launcher gets the same arguments with exactly one "--updated", however many
            // updates came before.
            foreach (var arg in Environment.GetCommandLineArgs().Skip(1).Where(value => value != "--updated"))
            {
                psi.ArgumentList.Add(arg);
            }
            psi.ArgumentList.Add("--updated");
            // Only the process handle is disposed; the new launcher keeps running.
            Process.Start(psi)?.Dispose();
            Close();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or HttpRequestException)
        {
            _note = Strings.LauncherSelfUpdateFailed;
            return false;
        }
        finally { _selfUpdating = false; }
    }

    private void Ready(string? version, LocalizedText? notes)
    {
        // Set before RefreshStatus so the status line includes the version.
        _gameVersion = version;
        HighlightNewNotes(version);
        RefreshStatus();
        // The detail shows the notes for the current language, else the self-update note, else
        // nothing.
        SetPhase(Strings.Ready, notes?.For(Strings.Language) ?? _note ?? "");
        _progress.SetValue(1);
        SetMode(Mode.Play, Strings.Play);
        _main.Focus();
    }

    // Notes are highlighted when the game changed version while the launcher was
    // open, or since the notes were last seen; a first run with nothing seen yet
    // highlights nothing.
    private void HighlightNewNotes(string? version)
    {
        // Acts only when the newest note is for the version now installed.
        if (version is null || _manifest is null || _notes.NewestVersion != version) { return; }
        // For example, a start at 1.2 and now 1.3 highlights; a first run with no start version
        // and nothing seen highlights nothing.
        bool changedWhileOpen = _startVersion is not null && _startVersion != version;
        string? seen = _settings.NotesSeen;
        bool changedSinceSeen = seen is not null && seen != version;
        if (changedWhileOpen | changedSinceSeen) { _notes.Show(_manifest.ReadPatchNotes(), highlight: true); }
        // NotesSeen is saved only when it changes.
        if (_settings.NotesSeen != version)
        {
            _settings.NotesSeen = version;
            _settings.Save();
        }
    }

    // --- Preview path ------------------------------------------------------
    // Shows patch notes and news from a local file without asking the server.
    // The file holds a "patchNotes" array and optionally a "news" array; a file
    // without "patchNotes" is read as a single note. The preview never launches.

    private void ShowPreview()
    {
        // A file without "news" gives an empty list; a file that cannot be read or parsed gives
        // null news.
        IReadOnlyList<PatchNote> notes = [];
        IReadOnlyList<NewsItem>? news = [];
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllBytes(_config.NotesPreview));
            var root = doc.RootElement;
            notes = root.TryGetProperty("patchNotes", out var pn) ? PatchNotesCodec.Read(pn)
                : PatchNotesCodec.Read(JsonDocument.Parse("[" + root.GetRawText() + "]").RootElement);
            if (root.TryGetProperty("news", out var nw)) { news = NewsFeed.Parse(nw.GetRawText(), Strings.Language); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            news = null;
        }
        _notes.Show(notes, _config.NotesPreviewNew);
        _news.Show(news);
        // The status line shows the first note's version, and the server dot is shown online
        // without a request.
        _gameVersion = notes.Count > 0 ? notes[0].Version : null;
        _servers = Strings.ServersOnline;
        _serversDot = Theme.Rune;
        RefreshStatus();
        SetPhase(Strings.Ready, "");
        _progress.SetValue(1);
        SetMode(Mode.Play, Strings.Play);
        _main.Focus();
    }

    private void ShowRunning(string phase)
    {
        SetPhase(phase, "");
        // Fills the strip and disables the main button, then starts the two-second poll for the
        // game's exit.
        _progress.SetValue(1);
        SetMode(Mode.Running, Strings.Running);
        _gameWatch.Start();
    }

    /// <summary>Polled while the game runs; once its process is gone the
    /// launcher comes back and checks again.</summary>
    private void WatchGame()
    {
        // The executable name comes from the manifest, else the saved install state, else a fixed
        // default.
        string executable = _manifest?.Executable
            ?? InstallState.Load(_root).Executable ?? "Evvonex.exe";
        if (GameProcess.IsRunning(_root, executable)) { return; }
        _gameWatch.Stop();
        // A minimized launcher is restored and brought forward once the game exits.
        if (WindowState == FormWindowState.Minimized) { WindowState = FormWindowState.Normal; Activate(); }
        // Every game exit is followed by a fresh check.
        _ = CheckAsync(repair: false);
    }

    // --- Progress tick (every 120 ms; one repaint per tick) -----------------

    private void ShowProgress()
    {
        // Nothing happens until a report arrives after Clear. Take does not empty the slot, so
        // later ticks may show the same report again; the setters skip unchanged text.
        if (_sink.Take() is not { } p) { return; }
        // 300 of 1200 bytes gives 0.25; an unknown total gives null, an indeterminate strip.
        double? f = p.Total > 0 ? (double)p.Done / p.Total : null;
        switch (p.Phase)
        {
            case UpdatePhase.Verifying:
                SetPhaseText(Strings.Verifying);
                _progress.SetValue(f);
                SetDetail(Strings.Files(p.FilesDone, p.FilesTotal) + " · " + ByteSize.Format(p.Done) + " / " + ByteSize.Format(p.Total));
                break;
            case UpdatePhase.Downloading:
                // Self-update wording comes first, then first-install wording, then plain
                // downloading.
                SetPhaseText(_selfUpdating ? Strings.UpdatingLauncher : _firstInstall ? Strings.DownloadingGame
                    : Strings.Downloading);
                // Samples are timed against the form's stopwatch.
                _rate.Add(_clock.Elapsed.TotalSeconds, p.Done);
                double bps = _rate.BytesPerSecond;
                TimeSpan? left = _rate.Remaining(p.Total - p.Done);
                _progress.SetValue(f);
                // Speed and time left are passed as null while unknown.
                SetDetail(Strings.Transfer(
                    ByteSize.Format(p.Done), ByteSize.Format(p.Total),
                    bps > 0 ? ByteSize.Format((long)bps) : null,
                    left is { } rem ? Strings.Duration(rem) : null));
                break;
            case UpdatePhase.Installing:
                SetPhaseText(Strings.Installing);
                // Installing progress counts files, not bytes.
                _progress.SetValue(p.FilesTotal > 0 ? (double)p.FilesDone / p.FilesTotal : null);
                SetDetail(Strings.Files(p.FilesDone, p.FilesTotal));
                break;
        }
    }

    /// <summary>Changes only the phase line and keeps the detail; the colour
    /// returns to the default.</summary>
    private void SetPhaseText(string phase)
    {
        if (phase != _phase) { SetPhase(phase, _detail); }
    }

    // --- Mode transitions (including the button's running-phase transitions) ----

    private void SetMode(Mode mode, string label)
    {
        _mode = mode;
        _main.Text = label;
        // Only Install, Play and Retry enable the main button.
        _main.Enabled = mode is Mode.Install or Mode.Play or Mode.Retry;
        UpdateLinks();
    }

    private void ShowRetryLink(bool visible)
    {
        if (_retryShown == visible) { return; }
        _retryShown = visible;
        _retry.Visible = visible;
        // The link row is laid out again because the links' positions depend on whether Retry is
        // shown.
        ApplyScale();
    }

    /// <summary>Repair stays off first run (nothing installed to repair).</summary>
    private void UpdateLinks()
    {
        // A running check or game disables Repair and Retry; Repair is also off in Install mode.
        // Open Folder and Settings are never disabled here.
        bool idle = !_busy && _mode != Mode.Running;
        _repair.Enabled = idle && _mode != Mode.Install;
        _retry.Enabled = idle;
    }

    private void OnMainClicked()
    {
        switch (_mode)
        {
            case Mode.Install:
                _installConfirmed = true;
                _ = CheckAsync(repair: false);
                break;
            // In the preview, Play does nothing.
            case Mode.Play when _config.NotesPreview is null:
                // A check within the freshness window launches at once; otherwise the check runs
                // first, with launch: true.
                if (_checked.IsFresh(DateTimeOffset.UtcNow)) { Launch(); }
                else { _ = CheckAsync(repair: false, launch: true); }
                break;
            case Mode.Retry:
                _ = CheckAsync(repair: false);
                break;
        }
    }

    /// <summary>
    /// Starts the game with its log file; a start failure is shown in the
    /// status band.
    /// </summary>
    private void Launch()
    {
        // The install state is read fresh, so a saved executable or argument list from an earlier
        // install can serve when no manifest is loaded.
        InstallState installState = InstallState.Load(_root);
        string executableName = _manifest?.Executable ?? installState.Executable ?? "Evvonex.exe";
        var arguments = _manifest?.Arguments ?? installState.Arguments;
        try
        {
            string executable = SafePaths.Resolve(_root, executableName);
            var psi = new ProcessStartInfo(executable) { WorkingDirectory = _root,
                UseShellExecute = false };
            // The log path is built from the user profile and rotated before the game starts;
            // WithLogFile adds it to the game's arguments.
            string log = GameLog.PlayerLogPath(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            GameLog.Rotate(log);
            foreach (var arg in GameLog.WithLogFile(arguments, log)) { psi.ArgumentList.Add(arg); }
            Process.Start(psi)?.Dispose();
            // With minimise set, the launcher stays open in Running mode; otherwise it closes.
            if (_settings.MinimiseOnPlay) { ShowRunning(Strings.GameRunning); WindowState = FormWindowState.Minimized; }
            else { Close(); }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or InvalidManifestException)
        {
            // The mode stays Play, so the player can try again.
            SetPhase(Strings.StartFailed, ex.Message, Theme.Error);
        }
    }

    /// <summary>Opens a folder in the Windows file manager; a failure (explorer
    /// refused, directory vanished) stays visible in the status band rather than
    /// dying at the top of a long-lived click handler.</summary>
    public void OpenFolderAt(string folder)
    {
        try
        {
            // Created first, so the folder opens even before anything is installed.
            Directory.CreateDirectory(folder);
            // ArgumentList passes the folder as one argument, so spaces need no quoting.
            var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
            psi.ArgumentList.Add(folder);
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
        {
            SetPhase(Strings.Error, ex.Message, Theme.Error);
        }
    }

    private void OpenWebsite()
    {
        try
        {
            // Shell execution opens the default browser with the current language in the path; a
            // failure is ignored.
            Process.Start(new ProcessStartInfo("https://evvonex.example/" + Strings.Language)
                { UseShellExecute = true })?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>Asks for an install folder; the picked folder is mapped to the
    /// install root. Null means the player cancelled.</summary>
    public string? PickInstallFolder(string current)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = Strings.ChooseFolder,
            ShowNewFolderButton = true,
            SelectedPath = Path.GetDirectoryName(current) ?? current,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(dialog.SelectedPath)) { return null; }
        return InstallFolders.ForPicked(dialog.SelectedPath);
    }

    private void OpenSettings()
    {
        // A second open while the panel is showing is ignored.
        if (_settingsPanel.Visible) { return; }
        var (sizes, _) = Monitors.Primary();
        _settingsPanel.Open(new SettingsContext(
            GamePrefs.Load(),
            sizes,
            Strings.Language,
            _settings.MinimiseOnPlay,
            _root,
            GameProcess.IsRunning(_root,
                _manifest?.Executable ?? InstallState.Load(_root).Executable ?? "Evvonex.exe"),
            _busy || _mode == Mode.Running,
            Strings.Versions(_gameVersion, _config.Version)));
    }

    private void ApplySettings(SettingsChoice choice)
    {
        // Game preferences are written first; if that fails the error is shown and the launcher's
        // own settings are still saved.
        try { GamePrefs.Write(choice.Game.Changes(GamePrefs.Load())); }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException
            or IOException)
        {
            SetPhase(Strings.SettingsSaveFailed, ex.Message, Theme.Error);
        }
        // Compared before Strings.Language changes below, or no language change would ever be
        // seen.
        bool languageChanged = choice.Language != Strings.Language;
        // Compared without case, as Windows paths are.
        bool movedRoot = !string.Equals(
            choice.InstallRoot, _root,
            StringComparison.OrdinalIgnoreCase);
        _settings.Language = choice.Language;
        _settings.MinimiseOnPlay = choice.MinimiseOnPlay;
        if (movedRoot)
        {
            _root = choice.InstallRoot;
            _settings.InstallRoot = _root;
            // A new folder needs the Install confirmation again before a first install there.
            _installConfirmed = false;
        }
        _settings.Save();
        if (languageChanged)
        {
            Strings.Language = choice.Language;
            ApplyLanguage();
            _ = LoadNewsAsync();
        }
        // A new root needs a fresh manifest check; a new language needs notes in
        // that language.
        if (languageChanged || movedRoot) { _ = CheckAsync(repair: false); }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancelled before base handling, so pending awaits end quietly while the window closes.
        _closing.Cancel();
        base.OnFormClosing(e);
        // _closing is disposed in DisposeFlow.
    }

    /// <summary>Disposes the timers, the HTTP client and the closing token.</summary>
    private void DisposeFlow()
    {
        // The timers go first so no tick runs against a disposed client or token.
        _ticker.Dispose(); _gameWatch.Dispose(); _idleRecheck.Dispose();
        // Cancelled in OnFormClosing.
        _http.Dispose(); _closing.Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The form owns its images and backdrop and disposes them here.
            _art.Dispose(); _wordmark.Dispose(); _emblem.Dispose(); Backdrop?.Dispose();
            _tips.Dispose(); DisposeFlow();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// A single-slot mailbox: worker threads overwrite it and the UI tick reads it, with the lock
    /// keeping both sides consistent.
    /// </summary>
    private sealed class LatestProgress : IProgress<UpdateProgress>
    {
        private readonly object _gate = new();
        private UpdateProgress? _latest;

        public void Report(UpdateProgress value)
        {
            lock (_gate) { _latest = value; }
        }

        public UpdateProgress? Take()
        {
            lock (_gate) { return _latest; }
        }

        public void Clear()
        {
            lock (_gate) { _latest = null; }
        }
    }
}
