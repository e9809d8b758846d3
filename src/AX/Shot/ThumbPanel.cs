using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace AX.Shot;

/// <summary>
/// The explorer's tile panel: equal cells in rows as wide as the view allows,
/// scrolled by the panel itself. Every cell's rect is known from its index,
/// so a cell that has no container yet still has its place.
/// </summary>
public sealed class ThumbPanel : Panel, IScrollInfo
{
	/// <summary>
	/// AffectsMeasure means a new cell size recomputes columns, rows and extent, not only the
	/// arrangement.
	/// </summary>
	public static readonly DependencyProperty CellWidthProperty = DependencyProperty.Register(
		nameof(CellWidth), typeof(double), typeof(ThumbPanel), new FrameworkPropertyMetadata(ExplorerLook.TileDefault, FrameworkPropertyMetadataOptions.AffectsMeasure));

	public static readonly DependencyProperty CellHeightProperty = DependencyProperty.Register(
		nameof(CellHeight), typeof(double), typeof(ThumbPanel), new FrameworkPropertyMetadata(ExplorerLook.TileDefault, FrameworkPropertyMetadataOptions.AffectsMeasure));

	const double LineStep = 48;

	Size _extent, _viewport;
	Vector _offset;

	public double CellWidth
	{
		get => (double)GetValue(CellWidthProperty);
		set => SetValue(CellWidthProperty, value);
	}

	public double CellHeight
	{
		get => (double)GetValue(CellHeightProperty);
		set => SetValue(CellHeightProperty, value);
	}

	/// <summary>How many cells a row holds at the present width.</summary>
	int Columns => System.Math.Max(1, (int)(_viewport.Width / System.Math.Max(1, CellWidth)));

	/// <summary>The cell of any index in the panel's unscrolled plane.</summary>
	public Rect CellRect(int index) =>
		index < 0 ? Rect.Empty : new Rect(index % Columns * CellWidth, index / Columns * CellHeight, CellWidth, CellHeight);

	protected override Size MeasureOverride(Size available)
	{
		// With unbounded width, every child goes in one row, so Columns equals the child count, or
		// 1 when there are no children.
		var width = double.IsInfinity(available.Width) ? CellWidth * System.Math.Max(1, InternalChildren.Count) : available.Width;
		// With unbounded height, the viewport starts at 0 and is set to the full extent below, so
		// nothing scrolls.
		_viewport = new Size(width, double.IsInfinity(available.Height) ? 0 : available.Height);
		foreach (UIElement child in InternalChildren) child.Measure(new Size(CellWidth, CellHeight));
		// Rows are rounded up: 7 children in 3 columns make 3 rows.
		var rows = (InternalChildren.Count + Columns - 1) / Columns;
		_extent = new Size(Columns * CellWidth, rows * CellHeight);
		if (double.IsInfinity(available.Height)) _viewport.Height = _extent.Height;
		// The extent or viewport may have shrunk, so this pulls the offset back into range.
		SetVerticalOffset(_offset.Y);
		ScrollOwner?.InvalidateScrollInfo();
		return new Size(width, _viewport.Height);
	}

	protected override Size ArrangeOverride(Size final)
	{
		for (var i = 0; i < InternalChildren.Count; i++)
		{
			// Each child sits in the cell of its index, moved up by the scroll offset.
			InternalChildren[i].Arrange(Rect.Offset(CellRect(i), -_offset.X, -_offset.Y));
		}
		return final;
	}

	public bool CanVerticallyScroll { get; set; }
	public bool CanHorizontallyScroll { get; set; }
	public double ExtentWidth => _extent.Width;
	public double ExtentHeight => _extent.Height;
	public double ViewportWidth => _viewport.Width;
	public double ViewportHeight => _viewport.Height;
	public double HorizontalOffset => _offset.X;
	public double VerticalOffset => _offset.Y;
	public ScrollViewer? ScrollOwner { get; set; }

	public void LineUp() => SetVerticalOffset(VerticalOffset - LineStep);
	public void LineDown() => SetVerticalOffset(VerticalOffset + LineStep);
	public void PageUp() => SetVerticalOffset(VerticalOffset - ViewportHeight);
	public void PageDown() => SetVerticalOffset(VerticalOffset + ViewportHeight);
	/// <summary>
	/// With WheelScrollLines at 3, one notch scrolls one LineStep of 48.
	/// </summary>
	public void MouseWheelUp() => SetVerticalOffset(VerticalOffset - LineStep * SystemParameters.WheelScrollLines / 3);
	public void MouseWheelDown() => SetVerticalOffset(VerticalOffset + LineStep * SystemParameters.WheelScrollLines / 3);
	/// <summary>
	/// Only vertical scrolling is kept, so the horizontal offset stays 0.
	/// </summary>
	public void LineLeft() { }
	public void LineRight() { }
	public void PageLeft() { }
	public void PageRight() { }
	public void MouseWheelLeft() { }
	public void MouseWheelRight() { }
	public void SetHorizontalOffset(double offset) { }

	public void SetVerticalOffset(double offset)
	{
		// Non-finite input becomes 0. The offset never passes extent minus viewport, and it is 0
		// when the content fits.
		var y = System.Math.Clamp(double.IsFinite(offset) ? offset : 0, 0, System.Math.Max(0, _extent.Height - _viewport.Height));
		// An unchanged offset skips both invalidations.
		if (y == _offset.Y) return;
		_offset.Y = y;
		ScrollOwner?.InvalidateScrollInfo();
		InvalidateArrange();
	}

	/// <summary>Scrolls just enough to show the child.</summary>
	public Rect MakeVisible(Visual visual, Rect rectangle)
	{
		var index = InternalChildren.IndexOf(visual as UIElement);
		// The visual is not one of this panel's children, so there is nothing to scroll.
		if (index < 0) return rectangle;
		var cell = CellRect(index);
		// A cell above the view is aligned to the top, and one below the view is aligned to the
		// bottom.
		if (cell.Top < _offset.Y) SetVerticalOffset(cell.Top);
		else if (cell.Bottom > _offset.Y + _viewport.Height) SetVerticalOffset(cell.Bottom - _viewport.Height);
		// The cell is returned in view coordinates, after the scroll.
		return Rect.Offset(cell, -_offset.X, -_offset.Y);
	}
}
