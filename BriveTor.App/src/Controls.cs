using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BriveTor.App;

/// <summary>A control that paints the window's backdrop (a <see cref="Bitmap"/> the host maintains) behind itself.</summary>
internal abstract class BackdropControl : Control
{
    protected BackdropControl()
    {
        // Double-buffered user painting avoids flicker over the backdrop. ResizeRedraw is set
        // because every painted shape is computed from the current size.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        // A plain backdrop control takes no focus; ClickableControl turns this back on.
        SetStyle(ControlStyles.Selectable, false);
    }

    /// <summary>Logical-to-device pixel ratio at the screen's DPI (1 at 96, 1.5 at 144).</summary>
    protected float Px => Theme.Dpi / 96f;

    // Draws this control's rectangle of the backdrop host's image, so the glass stays continuous behind translucent controls.
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Sum the Locations of every ancestor below the backdrop host, so the source rectangle is
        // in the host's client coordinates rather than the parent's.
        var offset = Location;
        Control? ancestor = Parent;
        while (ancestor is not null && ancestor is not IBackdropHost)
        {
            offset.Offset(ancestor.Location);
            ancestor = ancestor.Parent;
        }

        // Without a host or with a null Backdrop, the control clears to Theme.Night instead of
        // drawing glass.
        if (ancestor is IBackdropHost { Backdrop: { } backdrop })
            e.Graphics.DrawImage(backdrop, ClientRectangle, new Rectangle(offset, Size), GraphicsUnit.Pixel);
        else
            e.Graphics.Clear(Theme.Night);
    }

    protected bool Hovered { get; private set; }
    protected bool Pressed { get; private set; }

    protected override void OnMouseEnter(EventArgs e)
    {
        Hovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        Hovered = false;
        // Clear Pressed when the pointer leaves, so dragging off while held does not leave the
        // pressed look behind.
        Pressed = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Only the left button shows a press, and never while disabled.
        if (e.Button == MouseButtons.Left && Enabled)
        {
            Pressed = true;
            Invalidate();
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        Pressed = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        Invalidate();
        base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        Invalidate();
        base.OnLostFocus(e);
    }
}

/// <summary>A backdrop-backed control that clicks from the mouse, <see cref="Keys.Enter"/>, and <see cref="Keys.Space"/>, and exposes itself to accessibility clients as pressable.</summary>
internal abstract class ClickableControl : BackdropControl
{
    protected ClickableControl()
    {
        SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
        TabStop = true;
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Claim Enter and Space as input keys so they reach OnKeyDown instead of being taken by the
    /// form's own key handling.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Enter or Keys.Space && Enabled)
        {
            e.Handled = true;
            OnClick(EventArgs.Empty);
        }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Keyboard, accessibility and PerformClick all come through here, so this is the single gate
    /// that keeps a disabled control from raising Click.
    /// </summary>
    protected override void OnClick(EventArgs e)
    {
        if (Enabled)
            base.OnClick(e);
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new PressableAccessibleObject(this);

    /// <summary>Advertises a "press" default action that runs the same <see cref="Control.Click"/> path as the mouse and keyboard.</summary>
    private sealed class PressableAccessibleObject(ClickableControl owner) : ControlAccessibleObject(owner)
    {
        public override string DefaultAction => Strings.Press;

        public override void DoDefaultAction()
        {
            if (owner.Enabled)
                owner.OnClick(EventArgs.Empty);
        }
    }
}

/// <summary>The window's primary commit button: amber gradient, or <see cref="Secondary"/> for a quiet confirm.</summary>
internal sealed class MainButton : ClickableControl, IButtonControl
{
    /// <summary>Label size in logical pixels.</summary>
    public float FontPixels { get; init; } = 20f;

    public MainButton() => AccessibleRole = AccessibleRole.PushButton;

    /// <summary>Quiet stone fill with a muted gold rim, for a second confirm where amber would compete.</summary>
    public bool Secondary { get; init; }

    public DialogResult DialogResult { get; set; }

    /// <summary>
    /// This only repaints; the value is not stored, and OnPaint does not read it.
    /// </summary>
    public void NotifyDefault(bool value) => Invalidate();

    public void PerformClick() => OnClick(EventArgs.Empty);

    protected override void OnTextChanged(EventArgs e)
    {
        AccessibleName = Text;
        Invalidate();
        base.OnTextChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        var s = Px;
        // Inset 2 logical px on each side so the 1.2 px rim is not clipped by the control edge. At
        // 144 DPI this is 3 device px.
        var bounds = new RectangleF(2 * s, 2 * s, Width - 4 * s, Height - 4 * s);

        using var path = Theme.Rounded(bounds, 6 * s);
        if (Enabled && Secondary)
        {
            var stone = Pressed ? Color.FromArgb(28, 24, 34) : Hovered ? Color.FromArgb(58, 51, 66) : Theme.Stone;
            using var quiet = new LinearGradientBrush(bounds, stone, ControlPaint.Dark(stone, 0.25f), LinearGradientMode.Vertical);
            g.FillPath(quiet, path);
        }
        else if (Enabled)
        {
            var top = Pressed ? Theme.AmberPressed : Hovered ? Theme.AmberHover : Theme.Amber;
            // When pressed, top and bottom are the same colour, so the gradient flattens.
            // Otherwise the bottom is 12% darker than the top.
            var bottom = Pressed ? Theme.AmberPressed : ControlPaint.Dark(top, 0.12f);
            using var gradient = new LinearGradientBrush(bounds, top, bottom, LinearGradientMode.Vertical);
            g.FillPath(gradient, path);
        }
        else
        {
            // At alpha 220, a little of the backdrop still shows through a disabled button.
            using var faded = new SolidBrush(Color.FromArgb(220, Theme.Stone));
            g.FillPath(faded, path);
        }

        // The focus ring is drawn in the label colour, so the two always match.
        var ink = !Enabled ? Theme.Muted : Secondary ? Theme.Parchment : Theme.ButtonText;
        using (var edge = new Pen(Enabled ? (Secondary ? Theme.Gold : Color.FromArgb(246, 214, 142)) : Theme.GoldDim, 1.2f * s))
            g.DrawPath(edge, path);
        if (Focused)
        {
            using var ring = Theme.Rounded(RectangleF.Inflate(bounds, -4 * s, -4 * s), 4 * s);
            using var dash = new Pen(ink, 1.2f * s) { DashStyle = DashStyle.Dot };
            g.DrawPath(dash, ring);
        }
        // FontPixels is logical, so scale it to device pixels. The default 20 becomes 30 at 144
        // DPI.
        using var font = Theme.DisplayFont(FontPixels * s, FontStyle.Bold);
        using var brush = new SolidBrush(ink);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(Text, font, brush, bounds, format);
    }
}

/// <summary>A text-only control with the same press model as the commit button — used for the secondary reply to a decision so it remains reachable through Tab, Enter, and Space and is named to assistive technology as a link.</summary>
internal sealed class TextLink : ClickableControl
{
    public TextLink() => AccessibleRole = AccessibleRole.Link;

    protected override void OnTextChanged(EventArgs e)
    {
        AccessibleName = Text;
        Invalidate();
        base.OnTextChanged(e);
    }

    /// <summary>The width the control needs for its label plus a little breathing room, in device pixels.</summary>
    public int PreferredTextWidth()
    {
        using var font = Theme.BodyFont(13 * Px);
        var size = TextRenderer.MeasureText(Text, font);
        // Pad by 8 logical px. A 60 px label at 96 DPI needs 68.
        return (int)Math.Ceiling(size.Width + 8 * Px);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);

        // Hover: amber text with a short rule beneath it.
        var engaged = Enabled && (Hovered || Focused);
        using var font = Theme.BodyFont(13 * Px);
        using var brush = new SolidBrush(!Enabled ? Theme.GoldDim : engaged ? Theme.AmberHover : Theme.Muted);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(Text, font, brush, ClientRectangle, format);

        if (engaged)
        {
            var label = g.MeasureString(Text, font);
            // The rule sits 2 px above the bottom of the measured, vertically centred label box.
            var y = Height / 2f + label.Height / 2f - 2 * Px;
            using var rule = new Pen(Theme.AmberHover, Px);
            // The rule follows the centred label's width, shortened by 3 px at each end. It
            // assumes the text fits on one line.
            g.DrawLine(rule, (Width - label.Width) / 2 + 3 * Px, y, (Width + label.Width) / 2 - 3 * Px, y);
        }
    }
}

/// <summary>A title-bar glyph (gear, globe, minimise, close), named to accessibility clients by its text.</summary>
internal sealed class GlyphButton : ClickableControl
{
    public Glyph Glyph { get; init; }
    private bool IsClose => Glyph is Glyph.Close;

    public GlyphButton()
    {
        AccessibleRole = AccessibleRole.PushButton;
        TabStop = true;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        AccessibleName = Text;
        // The text is never drawn, so only the accessible name changes and no repaint is needed.
        base.OnTextChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        var s = Px;

        if (Hovered || Focused)
        {
            using var fill = new SolidBrush(IsClose ? Color.FromArgb(200, 176, 42, 42) : Color.FromArgb(90, Theme.Stone));
            g.FillRectangle(fill, ClientRectangle);
        }
        using var pen = new Pen(Hovered || Focused ? Theme.Parchment : Theme.Muted, 1.4f * s);
        var cx = Width / 2f;
        var cy = Height / 2f;
        var extent = 5.5f * s;
        switch (Glyph)
        {
            case Glyph.Close:
                g.DrawLine(pen, cx - extent, cy - extent, cx + extent, cy + extent);
                g.DrawLine(pen, cx - extent, cy + extent, cx + extent, cy - extent);
                break;
            case Glyph.Settings:
                var outer = 7.5f * s;
                var inner = 5.2f * s;
                // Eight spokes at 45° steps, from the inner ring at 5.2 to 7.5 logical px.
                for (var i = 0; i < 8; i++)
                {
                    var a = i * Math.PI / 4;
                    g.DrawLine(pen, cx + (float)Math.Cos(a) * inner, cy + (float)Math.Sin(a) * inner, cx + (float)Math.Cos(a) * outer, cy + (float)Math.Sin(a) * outer);
                }
                g.DrawEllipse(pen, cx - inner, cy - inner, inner * 2, inner * 2);
                g.DrawEllipse(pen, cx - 2 * s, cy - 2 * s, 4 * s, 4 * s);
                break;
            case Glyph.Website:
                var radius = 7 * s;
                g.DrawEllipse(pen, cx - radius, cy - radius, radius * 2, radius * 2);
                g.DrawEllipse(pen, cx - radius * 0.45f, cy - radius, radius * 0.9f, radius * 2);
                g.DrawLine(pen, cx - radius, cy, cx + radius, cy);
                break;
            // Any other glyph, such as minimise, draws a single horizontal bar.
            default:
                g.DrawLine(pen, cx - extent, cy, cx + extent, cy);
                break;
        }
    }
}

/// <summary>The verification progress bar: ember→amber fill on stone, and a lit sweep when indeterminate (verification has no total). The level eases toward the reported value; when <see cref="Animations"/> is off it snaps instead.</summary>
internal sealed class ProgressStrip : BackdropControl
{
    private double _target;
    private double _shown;
    private bool _indeterminate;
    /// <summary>
    /// A WinForms timer ticks on the UI thread at about 30 fps, so Animate can touch the fields and
    /// Invalidate directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 33 };
    /// <summary>
    /// The sweep phase comes from elapsed time rather than tick count, so late ticks do not slow
    /// it.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

    public ProgressStrip()
    {
        AccessibleRole = AccessibleRole.ProgressBar;
        _timer.Tick += (_, _) => Animate();
    }

    /// <summary>Whether level changes animate, following the system's UI effects setting.</summary>
    public static bool Animations => SystemInformation.UIEffectsEnabled;

    /// <summary>The reported level, or <see langword="null"/> while indeterminate.</summary>
    public double? Shown => _indeterminate ? null : _target;

    /// <summary>Reports a new level, or <see langword="null"/> for indeterminate progress (a total the engine has not given).</summary>
    public void SetValue(double? value)
    {
        _indeterminate = value is null;
        // Null becomes 0, and out-of-range values are pinned: 1.3 shows as 1 and -0.2 as 0.
        _target = Math.Clamp(value ?? 0, 0, 1);
        // Only rises are eased; a drop lands at once.
        if (!Animations || _target < _shown)
            _shown = _target; // no tweening between runs — a new level starts from its floor
        // For example, 0.426 reads "43 %". It is empty while indeterminate.
        Text = AccessibleDescription = value is null ? "" : $"{_target * 100:0} %";
        // The timer keeps running while indeterminate, because the sweep needs a repaint every
        // tick. With animations off it never starts.
        _timer.Enabled = Animations && (_indeterminate || Math.Abs(_shown - _target) > 0.0005);
        Invalidate();
    }

    private void Animate()
    {
        // While indeterminate the level is left alone; the tick only repaints the sweep.
        if (!_indeterminate)
        {
            // Each tick closes 25% of the gap. From 0 to 1, the gap is 0.75^n, which falls below
            // 0.0005 after 27 ticks, about 0.9 s.
            _shown += (_target - _shown) * 0.25;
            if (Math.Abs(_shown - _target) < 0.0005)
            {
                // Snap the tail so the timer stops.
                _shown = _target;
                _timer.Stop();
            }
        }
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        var s = Px;
        // A half-pixel inset puts the 1 px border on pixel centres inside the control.
        var bounds = new RectangleF(0.5f * s, 0.5f * s, Width - s, Height - s);
        {
            using var track = new SolidBrush(Color.FromArgb(200, 20, 17, 24));
            g.FillRectangle(track, bounds);
        }
        var inner = RectangleF.Inflate(bounds, -2 * s, -2 * s);
        if (_indeterminate)
        {
            // A lit window sweeping the bar.
            var window = inner.Width * 0.22f;
            // The sweep repeats every 1.6 s. With animations off, it freezes at 40% of its travel.
            var phase = Animations ? (float)(_clock.Elapsed.TotalSeconds % 1.6 / 1.6) : 0.4f;
            // The window travels from fully off the left edge (phase 0) to fully off the right
            // (phase 1).
            var left = inner.X - window + (inner.Width + window) * phase;
            // Clip the window to the bar; at either end the overlap can be empty.
            var lit = RectangleF.Intersect(inner, new RectangleF(left, inner.Y, window, inner.Height));
            if (lit.Width > 0)
            {
                // The brush is 1 px wider than the window on each side, so the filled area stays
                // inside the gradient. It fades from transparent ember at the trailing edge to
                // amber at the leading edge.
                using var glow = new LinearGradientBrush(new RectangleF(left - 1, inner.Y, window + 2, inner.Height), Color.FromArgb(0, Theme.Ember), Color.FromArgb(230, Theme.Amber), LinearGradientMode.Horizontal);
                g.FillRectangle(glow, lit);
            }
        }
        else if (_shown > 0)
        {
            var fill = new RectangleF(inner.X, inner.Y, (float)(inner.Width * _shown), inner.Height);
            // The gradient spans the whole bar rather than the fill. At 50% the fill ends at the
            // mid colour, not full amber.
            using var gradient = new LinearGradientBrush(inner, Theme.Ember, Theme.Amber, LinearGradientMode.Horizontal);
            g.FillRectangle(gradient, fill);
        }
        using var edge = new Pen(Theme.Gold, s);
        g.DrawRectangle(edge, bounds.X, bounds.Y, bounds.Width, bounds.Height);
    }
}
