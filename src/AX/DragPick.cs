using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AX.Shot;

namespace AX;

/// <summary>
/// A rubber band you drag across empty space in a list, and what the
/// modifier keys held at the press do to the selection:
///
///   none   the box becomes the whole selection,
///   Shift  every shot it crosses is added,
///   Ctrl   every shot it crosses is toggled.
///
/// Crossings are computed from a map of cell rects in the panel's plane
/// (<see cref="DragPickMap"/>), not from containers, so rows a virtualising
/// panel has thrown away still count. The band scrolls the page when the
/// cursor nears the top or bottom edge, follows the wheel, and Escape puts
/// back the selection the press started from.
/// </summary>
public sealed class DragPick
{
	/// <summary>Fill and outline of the band.</summary>
	static readonly Brush Fill = Frozen(new SolidColorBrush(
		WithAlpha(ExplorerLook.PickLine, ExplorerLook.PickFillAlpha)));
	static readonly Pen Line = Frozen(new Pen(
		Frozen(new SolidColorBrush(WithAlpha(ExplorerLook.PickLine, 255))), 1));

	/// <summary>
	/// Past this many changed crossings in one update the whole selection is
	/// set at once instead of item by item.
	/// </summary>
	const int BatchOver = 16;

	/// <summary>
	/// What the press's modifiers do, isolated so the rule can be pinned
	/// without a window: Ctrl toggles, Shift adds, neither replaces.
	/// </summary>
	public static DragPickMode ModeOf(ModifierKeys keys)
	{
		if ((keys & ModifierKeys.Control) != 0) return DragPickMode.Toggle;
		if ((keys & ModifierKeys.Shift) != 0) return DragPickMode.Add;
		return DragPickMode.Replace;
	}

	/// <summary>
	/// Whether a shot ends up selected, given whether it was selected when the
	/// press began and whether the band crosses it: Add unions, Toggle XORs,
	/// Replace takes the crossing alone.
	/// </summary>
	public static bool Picked(DragPickMode mode, bool was, bool hit)
	{
		return mode switch
		{
			DragPickMode.Add => was || hit,
			DragPickMode.Toggle => was != hit,
			_ => hit
		};
	}

	/// <summary>
	/// How far one timer tick scrolls the page: <c>0</c> unless the cursor
	/// sits within the edge strip at the top or bottom of the view, negative
	/// up, positive down, and faster the deeper past the strip's inner edge.
	/// </summary>
	public static double ScrollStep(double pos, double length)
	{
		if (!double.IsFinite(pos) || length <= 0) return 0;
		var edge = System.Math.Min(ExplorerLook.PickEdge, length / 2);
		var d = pos < edge ? pos - edge : pos > length - edge ? pos - (length - edge) : 0;
		if (d == 0) return 0;
		return System.Math.Sign(d) * System.Math.Min(ExplorerLook.PickSpeedMax,
			System.Math.Max(ExplorerLook.PickSpeedMin, System.Math.Ceiling(System.Math.Abs(d) / 2)));
	}

	/// <summary>
	/// Does the band reach the cell? Both rects are in the panel's plane.
	/// </summary>
	public static bool Touches(Rect a, Rect b)
	{
		return !a.IsEmpty && !b.IsEmpty && a.IntersectsWith(b);
	}

	public static HashSet<int> Hits(int count, Func<int, Rect> cell, Rect box,
		Func<int, bool>? can = null)
	{
		var hits = new HashSet<int>();
		for (var i = 0; i < count; i++)
		{
			if (!Touches(cell(i), box)) continue;
			if (can is null || can(i)) hits.Add(i);
		}
		return hits;
	}

	readonly ListBox _list;
	readonly DragPickOptions _options;
	readonly DispatcherTimer _timer;

	/// <summary>The panel we place the adorner in, taken at the press.</summary>
	Panel? _panel;
	BoxAdorner? _adorner;
	AdornerLayer? _layer;

	bool _pressed;
	Point _pressAt;
	Point _last;
	Point _anchor;
	ModifierKeys _keys;
	DragPickMode _mode;
	int _count;

	/// <summary>What the selection was when the press began.</summary>
	HashSet<object> _base = new(ReferenceEqualityComparer.Instance);
	List<object> _baseOrder = new();

	/// <summary>Indices the band crossed on the last update.</summary>
	HashSet<int> _hit = new();

	public Rect Box { get; private set; } = Rect.Empty;

	DragPick(ListBox list, DragPickOptions options)
	{
		_list = list;
		_options = options;
		_timer = new DispatcherTimer(DispatcherPriority.Input)
		{
			Interval = TimeSpan.FromMilliseconds(ExplorerLook.PickTickMs)
		};
		_timer.Tick += (_, _) => Tick();

		list.PreviewMouseLeftButtonDown += OnDown;
		list.PreviewMouseMove += OnMove;
		list.PreviewMouseLeftButtonUp += OnUp;
		list.LostMouseCapture += (_, _) =>
		{
			// Somebody else took the mouse; do not freeze mid-band.
			if (_pressed) Finish(restore: false);
		};
		list.PreviewMouseWheel += OnWheel;
		// The wheel's scroll reaches the host through the ScrollViewer inside
		// the template, not through the list.
		list.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) =>
		{
			if (IsActive) Update();
		}));
		// The band works with indices, so any change to the item list ends
		// the press.
		((INotifyCollectionChanged)list.Items).CollectionChanged += (_, _) =>
		{
			if (_pressed) Finish(restore: false);
		};
	}

	public static DragPick Attach(ListBox list, DragPickOptions? options = null)
	{
		return new DragPick(list, options ?? new DragPickOptions());
	}

	/// <summary>
	/// True once the press has moved past the drag threshold and the band is out.
	/// </summary>
	public bool IsActive { get; private set; }

	public event Action? Started;
	public event Action<bool>? Ended;

	void OnDown(object sender, MouseButtonEventArgs e)
	{
		if (e.ClickCount == 1 && Mouse.Captured is null && Host() is { } panel
			&& IsEmptySpot(e.OriginalSource))
		{
			if (!Press(e.GetPosition(panel), Keyboard.Modifiers)) return;
			e.Handled = true;
			_list.CaptureMouse();
		}
	}

	void OnMove(object sender, MouseEventArgs e)
	{
		if (!_pressed || _panel is not { } panel) return;
		e.Handled = true;
		if (e.LeftButton != MouseButtonState.Pressed) { Release(); return; }
		Move(e.GetPosition(panel));
	}

	void OnUp(object sender, MouseButtonEventArgs e)
	{
		if (!_pressed) return;
		e.Handled = true;
		Release();
	}

	void OnWheel(object sender, MouseWheelEventArgs e)
	{
		if (!IsActive) return;
		e.Handled = true;
		// The wheel belongs to the band while it is out; with Alt held it is
		// swallowed without scrolling.
		if ((Keyboard.Modifiers & ModifierKeys.Alt) == 0) Wheel(e.Delta);
	}

	/// <summary>
	/// True when the press landed on the list's blank surface: not inside an
	/// item container, and not on a scroll bar, text box, button or thumb on
	/// the way up to the list.
	/// </summary>
	bool IsEmptySpot(object source)
	{
		if (source is not DependencyObject node) return false;
		if (ItemsControl.ContainerFromElement(_list, node) is not null) return false;	// a cell
		for (var d = node; d is not null && d != _list; d = Parent(d))
		{
			if (d is ScrollBar or TextBoxBase or ButtonBase or Thumb) return false;
		}
		return true;
	}

	static DependencyObject? Parent(DependencyObject node)
	{
		return (node is Visual or System.Windows.Media.Media3D.Visual3D
			? VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node)
			: LogicalTreeHelper.GetParent(node));
	}

	public bool Press(Point at, ModifierKeys keys)
	{
		if (_pressed) Finish(restore: false);

		var host = Host();
		if (host is null || CurrentMap() is not { Count: > 0 } map) return false;

		_panel = host;
		_pressed = true;
		_pressAt = _last = at;
		/// The coordinate the crossing test is in: the panel plus how far the
		/// page was already scrolled when the drag began. A drag follows the
		/// content, like a scroll bar's thumb, so the band keeps ITS place in
		/// the page rather than its place under the cursor.
		_anchor = at + map.Offset;
		_keys = keys;
		_mode = ModeOf(keys);
		_count = map.Count;
		 _baseOrder = _list.SelectedItems.Cast<object>().ToList();
		 _base = new HashSet<object>(_baseOrder, ReferenceEqualityComparer.Instance);
		 _hit = new HashSet<int>();
		return true;
	}

	public void Move(Point at)
	{
		if (!_pressed) return;
		_last = at;
		if (!IsActive)
		{
			if (System.Math.Abs(at.X - _pressAt.X) < SystemParameters.MinimumHorizontalDragDistance
				&& System.Math.Abs(at.Y - _pressAt.Y) < SystemParameters.MinimumVerticalDragDistance)
			{
				return;
			}
			Begin();
		}
		Update();
	}

	public void Release()
	{
		if (!_pressed) return;
		var empty = !IsActive;
		var keys = _keys;
		Finish(restore: false);
		if (empty) _options.EmptyClick?.Invoke(keys);
	}

	public void Cancel()
	{
		if (_pressed) Finish(restore: IsActive);
	}

	public void Tick()
	{
		if (!IsActive || _panel is not { } panel) return;
		var view = Viewport(panel);
		var step = ScrollStep(_last.Y - view.Top, view.Height);
		if (step == 0) return;

		if (panel is IScrollInfo { ScrollOwner: not null } info)
		{
			info.SetVerticalOffset(info.VerticalOffset + step);
		}
		else if (VisualFind.Child<ScrollViewer>(_list) is { } scroll)
		{
			scroll.ScrollToVerticalOffset(scroll.VerticalOffset + step);
		}
		else return;
		_list.UpdateLayout();
		Update();
	}

	/// <summary>
	/// The wheel while the band is out: scrolls the page and keeps the band
	/// going. Straight through the panel when it scrolls itself.
	/// </summary>
	public void Wheel(int delta)
	{
		if (!IsActive || delta == 0 || _panel is not { } panel) return;
		if (panel is IScrollInfo { ScrollOwner: not null } info)
		{
			if (delta > 0) info.MouseWheelUp(); else info.MouseWheelDown();
		}
		else if (VisualFind.Child<ScrollViewer>(_list) is { } scroll)
		{
			scroll.ScrollToVerticalOffset(scroll.VerticalOffset - delta / 120.0 * MouseWheelStep);
		}
		else return;
		_list.UpdateLayout();
		Update();
	}

	void Begin()
	{
		IsActive = true;
		// The list takes the keyboard focus, also away from a text box.
		if (!_list.IsKeyboardFocusWithin || Keyboard.FocusedElement is TextBoxBase)
		{
			_list.Focus();
		}
		if (_panel is { } panel && AdornerLayer.GetAdornerLayer(panel) is { } layer)
		{
			_adorner = new BoxAdorner(panel);
			_layer = layer;
			layer.Add(_adorner);
		}
		// Only from here: a press before the drag threshold is still an
		// ordinary click. Escape cancels the band before anything else sees
		// the key.
		InputManager.Current.PreProcessInput += OnPreProcessInput;
		_timer.Start();
		Started?.Invoke();

		// A plain drag starts from nothing: the crossed shots become the
		// whole selection.
		if (_mode == DragPickMode.Replace && _base.Count > 0)
		{
			AltPick.Select(_list, new List<object>());
		}
	}

	void Update()
	{
		if (!IsActive || _panel is not { } panel || CurrentMap() is not { } map) return;
		// The item list changed under the band: its indices no longer hold.
		if (map.Count != _count) { Finish(restore: false); return; }

		var view = Viewport(panel);
		// The moving corner is held inside the visible area; the page scrolls
		// to reach further.
		var point = new Point(System.Math.Clamp(_last.X, view.Left, view.Right),
			System.Math.Clamp(_last.Y, view.Top, view.Bottom)) + map.Offset;
		Box = new Rect(_anchor, point);

		if (_adorner is { } adorner)
		{
			adorner.Show(Rect.Offset(Box, -map.Offset), view);
		}

		var items = _list.Items;
		var can = _options.Can;
		var now = Hits(map.Count, map.Cell, Box,
			can is null ? null : new Func<int, bool>(i => can(items[i])));
		if (now.SetEquals(_hit)) return;

		// Only the shots whose crossing changed since the last update are touched.
		var changed = new List<int>();
		foreach (var i in now)
		{
			if (!_hit.Contains(i)) changed.Add(i);
		}
		foreach (var i in _hit)
		{
			if (!now.Contains(i)) changed.Add(i);
		}
		_hit = now;

		if (changed.Count > BatchOver)
		{
			AltPick.Select(_list, Wanted(items));
			return;
		}

		var selected = _list.SelectedItems;
		foreach (var i in changed)
		{
			var item = items[i];
			if (Picked(_mode, _base.Contains(item), now.Contains(i)))
			{
				if (!selected.Contains(item)) selected.Add(item);
			}
			else
			{
				selected.Remove(item);
			}
		}
	}

	List<object> Wanted(ItemCollection items)
	{
		var wanted = new List<object>();
		var gone = new HashSet<object>(ReferenceEqualityComparer.Instance);
		foreach (var i in _hit) gone.Add(items[i]);
		foreach (var item in _baseOrder)
		{
			if (Picked(_mode, was: true, hit: gone.Contains(item))) wanted.Add(item);
		}
		for (var i = 0; i < items.Count; i++)
		{
			if (!_hit.Contains(i) || _base.Contains(items[i])) continue;
			wanted.Add(items[i]);
		}
		return wanted;
	}

	void Finish(bool restore)
	{
		var active = IsActive;
		_pressed = false;
		IsActive = false;
		Box = Rect.Empty;
		_timer.Stop();
		if (active) InputManager.Current.PreProcessInput -= OnPreProcessInput;

		if (_adorner is { } adorner)
		{
			_layer?.Remove(adorner);
			_adorner = null;
			_layer = null;
		}
		if (_list.IsMouseCaptured) _list.ReleaseMouseCapture();
		if (restore) AltPick.Select(_list, _baseOrder);
		_hit = new HashSet<int>();
		_panel = null;
		if (active) Ended?.Invoke(restore);
	}

	void OnPreProcessInput(object sender, PreProcessInputEventArgs e)
	{
		if (e.StagingItem.Input is KeyEventArgs { Key: Key.Escape, RoutedEvent: { } rs }
			&& rs == Keyboard.PreviewKeyDownEvent)
		{
			e.Cancel();
			Cancel();
		}
	}

	Panel? Host() => FindHost(_list);

	static Panel? FindHost(DependencyObject root)
	{
		for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
		{
			if (VisualTreeHelper.GetChild(root, i) is { } child)
			{
				if (child is Panel { IsItemsHost: true } panel) return panel;
				/// A cell's own panel is an item host too, just not THE one — the
				/// container is never entered.
				if (child is not ListBoxItem && FindHost(child) is { } inner) return inner;
			}
		}
		return null;
	}

	DragPickMap? CurrentMap() => _options.Map is { } map ? map() : PanelMap(_panel ?? Host());

	/// For a standard list the map is read straight off the panel. Every cell
	/// is shrunk by the first child's margin, so the band crosses what is
	/// drawn rather than the gaps between cells.
	DragPickMap? PanelMap(Panel? panel)
	{
		if (panel is null) return null;
		var count = _list.Items.Count;
		var margin = panel.Children.Count > 0 && panel.Children[0] is FrameworkElement fe
			? fe.Margin : new Thickness();

		/// The thumbnail panel knows every cell's rect itself, including the
		/// ones that have no container, and carries its own scroll.
		if (panel is ThumbPanel thumbs)
		{
			return new DragPickMap(count,
				i => Inside(thumbs.CellRect(i), margin),
				new Vector(0, thumbs.VerticalOffset));
		}

		/// Otherwise rows are uniform: the first measured container gives the
		/// row height and where the page stands. One without a height has not
		/// been measured yet and is skipped.
		var generator = _list.ItemContainerGenerator;
		foreach (UIElement child in panel.Children)
		{
			var at = generator.IndexFromContainer(child);
			var height = child.DesiredSize.Height;
			if (at < 0 || height <= 0) continue;
			var y = child.TranslatePoint(new Point(0, 0), panel).Y
				- (child is FrameworkElement fwe ? fwe.Margin.Top : 0);
			var width = panel.ActualWidth;
			return new DragPickMap(count,
				i => Inside(new Rect(0, i * height, width, height), margin),
				new Vector(0, at * height - y));
		}
		return null;
	}

	static Rect Inside(Rect cell, Thickness margin)
	{
		if (cell.IsEmpty) return cell;
		var w = System.Math.Max(0, cell.Width - margin.Left - margin.Right);
		var h = System.Math.Max(0, cell.Height - margin.Top - margin.Bottom);
		return new Rect(cell.X + margin.Left, cell.Y + margin.Top, w, h);
	}

	/// <summary>
	/// The part of the panel the page can actually see, in the panel's own
	/// coordinates: the enclosing <see cref="ScrollContentPresenter"/>'s
	/// bounds, or the whole panel when there is none.
	/// </summary>
	static Rect Viewport(FrameworkElement panel)
	{
		for (var p = VisualTreeHelper.GetParent(panel); p is not null; p = VisualTreeHelper.GetParent(p))
		{
			if (p is ScrollContentPresenter presenter)
			{
				var at = presenter.TranslatePoint(new Point(0, 0), panel);
				return new Rect(at.X, at.Y, presenter.ActualWidth, presenter.ActualHeight);
			}
		}
		return new Rect(0, 0, panel.ActualWidth, panel.ActualHeight);
	}

	static Color WithAlpha(string hex, int alpha)
	{
		var c = (Color)ColorConverter.ConvertFromString(hex);
		return Color.FromArgb((byte)System.Math.Clamp(alpha, 0, 255), c.R, c.G, c.B);
	}

	static T Frozen<T>(T value) where T : Freezable
	{
		value.Freeze();
		return value;
	}

	/// <summary>
	/// How far one wheel notch scrolls when the band has to move the
	/// ScrollViewer itself.
	/// </summary>
	const double MouseWheelStep = 48;

	/// <summary>The rubber-band box, in the panel's own coordinates.</summary>
	sealed class BoxAdorner : Adorner
	{
		Rect _box = Rect.Empty, _clip = Rect.Empty;

		public BoxAdorner(UIElement adorned) : base(adorned)
		{
			IsHitTestVisible = false;
		}

		public void Show(Rect box, Rect clip)
		{
			if (box == _box && clip == _clip) return;
			_box = box;
			_clip = clip;
			InvalidateVisual();
		}

		protected override void OnRender(DrawingContext dc)
		{
			if (_box.IsEmpty) return;
			// Only the visible part of the band is drawn.
			dc.PushClip(new RectangleGeometry(_clip));
			/// Snapped to half pixels so the one-pixel outline stays crisp.
			var edged = new Rect(System.Math.Round(_box.X) + 0.5,
				System.Math.Round(_box.Y) + 0.5,
				System.Math.Max(0, System.Math.Round(_box.Width) - 1),
				System.Math.Max(0, System.Math.Round(_box.Height) - 1));
			dc.DrawRectangle(Fill, Line, edged);
			dc.Pop();
		}
	}
}
