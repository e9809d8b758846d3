namespace AX;

using System.Linq;
using System.Windows.Controls;

/// <summary>The whole colour surface on one row: five quick buttons for the colours the artist reaches for most, then a single box that shows the colour now and opens the rest.</summary>
public sealed class ColorField : StackPanel
{
	readonly Button[] _quick = new Button[Palette.QuickCount];
	readonly Button _current = new();

	public ColorField()
	{
		Orientation = Orientation.Horizontal;
		VerticalAlignment = System.Windows.VerticalAlignment.Center;
		HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

		for (int i = 0; i < _quick.Length; i++)
		{
			// Copied per iteration because the loop variable is shared: without the copy every
			// click would read the final i, one past the last seed.
			int slot = i;
			var quick = new Button { Margin = new System.Windows.Thickness(i == 0 ? 0 : 4, 0, 0, 0), Focusable = true };
			// Falls back to the seed colour when the history holds fewer entries than this slot.
			quick.Click += (_, _) => Commit(_history?.Colors.ElementAtOrDefault(slot) ?? Palette.Seed[slot]);
			_quick[i] = quick;
			Children.Add(quick);
		}

		Children.Add(new System.Windows.Controls.Border
		{
			Width = 1,
			Height = 16,
			Margin = new System.Windows.Thickness(7, 0, 7, 0),
			Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3A, 0x3A, 0x3A)),
		});

		_current.ToolTip = "색 고르기";
		_current.Click += (_, _) => Open();
		Children.Add(_current);

		Loaded += (_, _) => Refresh();
	}

	ColorHistory? _history;

	/// <summary>The recently-used list that fills the quick buttons. Optional: without one they show the seed ink and nothing writes - the control stands alone.</summary>
	public ColorHistory? History
	{
		get => _history;
		set
		{
			// Reassigning the same list would otherwise unsubscribe and resubscribe for nothing.
			if (_history == value)
			{
				return;
			}
			if (_history != null)
			{
				// The old list must stop repainting this control once it is replaced.
				_history.Changed -= OnHistoryChanged;
			}
			_history = value;
			if (_history != null)
			{
				_history.Changed += OnHistoryChanged;
			}
			Refresh();
		}
	}

	string _color = "#FFFFFF";

	/// <summary>The colour shown and committed, as #RRGGBB.</summary>
	public string Color
	{
		get => _color;
		set
		{
			_color = Palette.Clean(value);
			Refresh();
		}
	}

	/// <summary>Raised when a value settles - a quick pick or a choice in the popup - and on every live move while the popup is choosing.</summary>
	public event System.EventHandler<string>? ColorChanged;

	void OnHistoryChanged(object? sender, System.EventArgs e) => Refresh();

	void Commit(string value)
	{
		string next = Palette.Clean(value);
		// Set before Use: Use raises Changed, and that Refresh paints the current box from _color.
		_color = next;
		// A quick pick settles immediately the same as a popup choice - the swatch moves when the value moves.
		_history?.Use(next);
		Refresh();
		ColorChanged?.Invoke(this, next);
	}

	/// <summary>
	/// Live moves repaint and raise ColorChanged but never call Use, so the history only changes on
	/// a commit.
	/// </summary>
	void Open() => ColorPopup.Open(_current, _color, _history, commit: Commit, live: live => { _color = Palette.Clean(live); Refresh(); ColorChanged?.Invoke(this, _color); });

	void Refresh()
	{
		// The style only exists once the control lives beneath the Window that carries it; before loading, with nothing to find, there is nothing to apply yet.
		if (!IsLoaded && TryFindResource("Swatch") == null)
		{
			return;
		}
		System.Windows.Style? swatch = TryFindResource("Swatch") as System.Windows.Style;
		for (int i = 0; i < _quick.Length; i++)
		{
			string ink = _history?.Colors.ElementAtOrDefault(i) ?? Palette.Seed[i];
			_quick[i].Style = swatch;
			_quick[i].Background = Palette.Fill(ink);
			_quick[i].ToolTip = ink;
		}
		_current.Style = swatch;
		_current.Background = Palette.Fill(_color);
	}
}
