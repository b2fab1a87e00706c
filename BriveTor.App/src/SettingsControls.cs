/*
 * Owner-drawn, keyboard-accessible controls for a settings panel: a tab header, a stepper that
 * cycles through a list of strings, and a 0–100 volume slider. The stepper and slider derive from
 * a focusable base. Each keeps its value clamped, refreshes its text and accessible name through
 * Describe, repaints, and raises ValueChanged only on a real change, while SetItems and SetValue
 * adopt a value silently. Sizes scale by the inherited Px factor.
 */
namespace BriveTor.App;

using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Base for controls that must take keyboard focus; Selectable plus TabStop puts them in the tab
/// order.
/// </summary>
internal abstract class FocusableControl : BackdropControl
{
	protected FocusableControl()
	{
		SetStyle(ControlStyles.Selectable, true);
		TabStop = true;
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		if(Enabled)
			Focus();
		base.OnMouseDown(e);
	}
}

/// <summary>
/// Tab header that reports Up and Down presses through Step as -1 or +1 so its owner can move the
/// selection; it never changes Selected itself.
/// </summary>
internal sealed class TabButton : ClickableControl
{
	private bool _selected;

	public TabButton()
		=> AccessibleRole = AccessibleRole.PageTab;
	public event Action<int>? Step;

	public bool Selected
	{
		get => _selected;
		// The description tells screen readers which tab is current; the empty string clears it
		// when the tab is deselected.
		set { _selected = value; AccessibleDescription = value ? Strings.SelectedTab : ""; Invalidate(); }
	}

	protected override void OnTextChanged(EventArgs e)
	{
		AccessibleName = Text;
		Invalidate();
		base.OnTextChanged(e);
	}

	/// <summary>
	/// Arrow keys would otherwise be consumed for focus navigation before reaching OnKeyDown.
	/// </summary>
	protected override bool IsInputKey(Keys keyData) => keyData == Keys.Up || keyData == Keys.Down || base.IsInputKey(keyData);

	protected override void OnKeyDown(KeyEventArgs e)
	{
		if(e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
		{
			e.Handled = true;
			Step?.Invoke(e.KeyCode == Keys.Up ? -1 : 1);
		}
		else
			base.OnKeyDown(e);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		Graphics g = e.Graphics;
		Theme.Smooth(g);
		float px = Px;
		// Selected tabs get a stronger wash (alpha 40) than merely hovered ones (alpha 20).
		if(_selected || Hovered)
			using(SolidBrush wash = new SolidBrush(Color.FromArgb(_selected ? 40 : 20, Theme.Amber)))
				g.FillRectangle(wash, ClientRectangle);
		if(_selected)
			using(SolidBrush bar = new SolidBrush(Theme.Amber))
				g.FillRectangle(bar, 0f, 4f * px, 3f * px, Height - 8f * px);
		if(Focused)
			using(Pen focus = new Pen(Theme.Gold, px) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
				g.DrawRectangle(focus, 2f * px, 2f * px, Width - 4f * px - 1, Height - 4f * px - 1);
		using Font display = Theme.DisplayFont(15f * Px, FontStyle.Bold);
		using SolidBrush ink = new SolidBrush(_selected ? Theme.Amber : Hovered || Focused ? Theme.Parchment : Theme.Muted);
		using StringFormat format = new StringFormat { LineAlignment = StringAlignment.Center };
		g.DrawString(Text.ToUpperInvariant(), display, ink, new RectangleF(16f * px, 0, Width - 20f * px, Height), format);
	}
}

/// <summary>
/// Single-line picker that shows one item between two chevrons; clicks in the 40px end zones or
/// Left, Right, Home and End move the index.
/// </summary>
internal sealed class Stepper : FocusableControl
{
	private int _index;

	private IReadOnlyList<string> _items = [];

	public string Label { get; set; } = "";

	public Stepper()
		=> AccessibleRole = AccessibleRole.ComboBox;
	public event EventHandler? ValueChanged;

	public IReadOnlyList<string> Items => _items;

	public int Index
	{
		get => _index;
		set
		{
			// Clamping turns out-of-range steps into no-ops: at index 0, Index-- asks for -1,
			// clamps back to 0, matches the current value and returns without raising
			// ValueChanged. An empty list pins the index at 0.
			int n = _items.Count == 0 ? 0 : Math.Clamp(value, 0, _items.Count - 1);
			if(n == _index)
				return;
			_index = n;
			Describe();
			Invalidate();
			ValueChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public void SetItems(IReadOnlyList<string> items, int index)
	{
		_items = items;
		// Unlike the Index setter, this always refreshes and never raises ValueChanged, so loading
		// items does not look like a user edit.
		_index = items.Count == 0 ? 0 : Math.Clamp(index, 0, items.Count - 1);
		Describe();
		Invalidate();
	}

	private void Describe()
	{
		// Text doubles as the accessible name and joins label and current item, so label "Size"
		// with item "Large" gives "Size: Large".
		Text = AccessibleName = Label + ": " + (_items.Count > 0 ? _items[_index] : "");
		AccessibleDescription = Strings.StepperHelp;
	}

	private float Arrow => 40f * Px;

	protected override void OnMouseDown(MouseEventArgs e)
	{
		base.OnMouseDown(e);
		if(!Enabled || e.Button != MouseButtons.Left)
			return;
		// The middle strip between the zones does nothing; with a 200px-wide control at Px 1, x
		// below 40 steps back and x above 160 steps forward.
		if(e.X < Arrow)
			Index--;
		else if(e.X > Width - Arrow)
			Index++;
	}

	protected override bool IsInputKey(Keys keyData)
		=> keyData == Keys.Left || keyData == Keys.Right || keyData == Keys.Home || keyData == Keys.End || base.IsInputKey(keyData);

	protected override void OnKeyDown(KeyEventArgs e)
	{
		switch(e.KeyCode)
		{
			case Keys.Left: Index--; e.Handled = true; break;
			case Keys.Right: Index++; e.Handled = true; break;
			case Keys.Home: Index = 0; e.Handled = true; break;
			// On an empty list End asks for -1, which the setter clamps to 0.
			case Keys.End: Index = _items.Count - 1; e.Handled = true; break;
		}
		base.OnKeyDown(e);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		Graphics g = e.Graphics;
		Theme.Smooth(g);
		float px = Px;
		using(System.Drawing.Drawing2D.GraphicsPath frame = Theme.Rounded(new RectangleF(0.5f * px, 0.5f * px, Width - px - 1, Height - px - 1), 4f * px))
		using(SolidBrush wash = new SolidBrush(Color.FromArgb(Enabled ? 220 : 120, 20, 17, 24)))
		{
			g.FillPath(wash, frame);
			using Pen rule = new Pen(Enabled ? (Focused ? Theme.Amber : Hovered ? Theme.Gold : Theme.GoldDim) : Color.FromArgb(90, Theme.GoldDim), (Focused ? 1.6f : 1f) * px);
			g.DrawPath(rule, frame);
		}
		// Each chevron is dimmed when there is nothing further in its direction or the control is
		// disabled.
		bool before = Enabled && _index > 0, after = Enabled && _index < _items.Count - 1;
		DrawChevron(g, Arrow / 2, Height / 2f, -1, before);
		DrawChevron(g, Width - Arrow / 2, Height / 2f, 1, after);
		using Font ui = Theme.BodyFont(14.5f * px);
		using SolidBrush ink = new SolidBrush(Enabled ? Theme.Parchment : Theme.Muted);
		using StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
		g.DrawString(_items.Count > 0 ? _items[_index] : "", ui, ink, new RectangleF(Arrow, 0, Width - 2 * Arrow, Height), format);
	}

	private void DrawChevron(Graphics g, float cx, float cy, int direction, bool active)
	{
		float px = Px;
		float halfWidth = 5f * px, halfHeight = 8f * px;
		using Pen ink = new Pen(active ? Theme.Amber : Color.FromArgb(70, Theme.Muted), 2f * px) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
		// direction flips the horizontal offsets: -1 draws a left-pointing chevron and +1 a
		// right-pointing one, each 10px wide and 16px tall.
		g.DrawLines(ink, [new PointF(cx - halfWidth * direction, cy - halfHeight), new PointF(cx + halfWidth * direction, cy), new PointF(cx - halfWidth * direction, cy + halfHeight)]);
	}
}

/// <summary>
/// Level control from 0 to 100, driven by click, left-button drag or keys.
/// </summary>
internal sealed class VolumeSlider : FocusableControl
{
	private int _value;

	public string Label { get; set; } = "";

	public VolumeSlider()
	{
		AccessibleRole = AccessibleRole.Slider;
		Cursor = Cursors.Hand;
	}
	public event EventHandler? ValueChanged;

	public int Value
	{
		get => _value;
		set
		{
			int n = Math.Clamp(value, 0, 100);
			if(n == _value)
				return;
			_value = n;
			Describe();
			Invalidate();
			ValueChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>Adopt a level without the change event, for the first read-back.</summary>
	public void SetValue(int value)
	{
		_value = Math.Clamp(value, 0, 100);
		Describe();
		Invalidate();
	}

	private void Describe()
	{
		Text = AccessibleName = Label + ": " + _value + " %";
		AccessibleDescription = Strings.SliderHelp;
	}

	/// <summary>
	/// The track ends 66px before the right edge, which leaves room for the percentage readout
	/// drawn in the last 60px.
	/// </summary>
	private RectangleF Track => new RectangleF(10f * Px, Height / 2f - 3f * Px, Width - 76f * Px, 6f * Px);

	private void SetFromMouse(int x)
	{
		RectangleF track = Track;
		// Maps x linearly onto the track and lets the setter clamp: with Width 200 and Px 1 the
		// track spans 10 to 134, so x = 72 gives round(62/124*100) = 50.
		Value = (int)Math.Round((x - track.X) / track.Width * 100f);
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		base.OnMouseDown(e);
		if(Enabled && e.Button == MouseButtons.Left)
			SetFromMouse(e.X);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		if(Enabled && e.Button == MouseButtons.Left)
			SetFromMouse(e.X);
	}

	protected override bool IsInputKey(Keys keyData)
		=> keyData == Keys.Left || keyData == Keys.Right || keyData == Keys.Up || keyData == Keys.Down || keyData == Keys.PageUp || keyData == Keys.PageDown || keyData == Keys.Home || keyData == Keys.End || base.IsInputKey(keyData);

	protected override void OnKeyDown(KeyEventArgs e)
	{
		// Arrows step by 5 and Page keys by 25; the setter clamps any overshoot, so PageUp at 90
		// lands on 100.
		int? next = e.KeyCode switch
		{
			Keys.Left or Keys.Down => _value - 5,
			Keys.Up or Keys.Right => _value + 5,
			Keys.PageDown => _value - 25,
			Keys.PageUp => _value + 25,
			Keys.Home => 0,
			Keys.End => 100,
			_ => null,
		};
		if(next is int n) { Value = n; e.Handled = true; }
		base.OnKeyDown(e);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		Graphics g = e.Graphics;
		Theme.Smooth(g);
		float px = Px;
		RectangleF track = Track;
		using(SolidBrush bed = new SolidBrush(Color.FromArgb(Enabled ? 230 : 120, 20, 17, 24)))
			g.FillRectangle(bed, track);
		using(Pen rule = new Pen(Enabled ? Theme.GoldDim : Color.FromArgb(90, Theme.GoldDim), px))
			g.DrawRectangle(rule, track.X, track.Y, track.Width, track.Height);
		// The thumb centre sits at the value's fraction of the track width; the gradient fill is
		// skipped at 0, where there is nothing to fill.
		float thumb = track.X + track.Width * _value / 100f;
		if(_value > 0)
			using(System.Drawing.Drawing2D.LinearGradientBrush fill = new System.Drawing.Drawing2D.LinearGradientBrush(track, Theme.Gold, Theme.Amber, System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
				g.FillRectangle(fill, track.X, track.Y, thumb - track.X, track.Height);
		float radius = 8f * px;
		using(SolidBrush knob = new SolidBrush(Enabled ? Theme.Amber : Theme.Muted))
			g.FillEllipse(knob, thumb - radius, Height / 2f - radius, radius * 2f, radius * 2f);
		using(Pen ring = new Pen(Focused ? Theme.Parchment : Theme.Gold, (Focused ? 2f : 1.2f) * px))
			g.DrawEllipse(ring, thumb - radius, Height / 2f - radius, radius * 2f, radius * 2f);
		using Font ui = Theme.BodyFont(14f * px);
		using SolidBrush ink = new SolidBrush(Enabled ? Theme.Parchment : Theme.Muted);
		using StringFormat right = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
		g.DrawString(_value + " %", ui, ink, new RectangleF(Width - 60f * px, 0, 58f * px, Height), right);
	}
}
