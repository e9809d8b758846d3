namespace AX;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>The colour picker's open card: recent colours, the palette, shades, a hex entry, and a dropper. One panel at a time - the picker is summoned from a swatch and goes when it is used or dismissed, so there is no drawer to keep between uses.</summary>
public static class ColorPopup
{
	/// <summary>Opens the picker against <paramref name="anchor"/>. <paramref name="current"/> is where it starts; <paramref name="commit"/> fires when the artist settles on a colour; <paramref name="live"/> fires on every move while they are still choosing, so the surface can repaint without polling.</summary>
	public static void Open(FrameworkElement anchor, string current, ColorHistory? history, Action<string> commit, Action<string> live)
	{
		// StaysOpen false closes the card on a click outside it.
		var popup = new Popup
		{
			PlacementTarget = anchor,
			Placement = PlacementMode.Bottom,
			HorizontalOffset = -150,
			VerticalOffset = 6,
			StaysOpen = false,
			AllowsTransparency = true,
			Focusable = true,
		};

		var panel = new StackPanel();
		var card = new Border
		{
			Style = anchor.TryFindResource("PickerCard") as Style,
			Child = panel,
			Focusable = true,
		};
		popup.Child = card;

		string colour = Palette.Clean(current);
		var recent = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = 5 };
		var grid = new System.Windows.Controls.Primitives.UniformGrid { Rows = 3, Columns = 5 };
		var shades = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = 5 };
		var shadeNote = new TextBlock
		{
			Text = "사용할 수 있는 색조가 없음",
			Style = anchor.TryFindResource("FieldLabel") as Style,
			Margin = new System.Windows.Thickness(2, 2, 0, 2),
		};
		var hex = new TextBox { Width = 116, MaxLength = 7, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
		var round = new Button { Style = anchor.TryFindResource("SwatchRound") as Style, ToolTip = "R · G · B 로 직접 맞추기" };
		// The round button summons a sibling card beside this one rather than growing this one.
		string? spectrumFrom = null;
		Popup spectrum = new Popup
		{
			PlacementTarget = round,
			Placement = PlacementMode.Right,
			HorizontalOffset = 10,
			StaysOpen = false,
			AllowsTransparency = true,
			Focusable = true,
		};

		// Which colour each shortcut key picks - the key is the label its tile shows.
		var keyed = new Dictionary<string, Func<string?>>();

		// True only while Commit writes the hex box, so that write does not come back through
		// TextChanged as a second commit.
		bool filling = false;

		void Fill(System.Windows.Controls.Primitives.UniformGrid host, IReadOnlyList<(string Key, string Hex)> colors)
		{
			host.Children.Clear();
			foreach (var (key, value) in colors)
			{
				var tile = new Button
				{
					Style = anchor.TryFindResource("SwatchBig") as Style,
					Background = Palette.Fill(value),
					Foreground = Palette.Ink(value),
					Content = key,
					ToolTip = key.Length > 0 ? value + "  ·  " + key : value,
					Margin = new System.Windows.Thickness(0, 0, 4, 4),
				};
				string chosen = value;
				tile.Click += (_, _) => Apply(chosen);
				if (key.Length > 0)
				{
					keyed[key] = () => chosen;
				}
				host.Children.Add(new Border
				{
					Padding = new System.Windows.Thickness(2),
					CornerRadius = new System.Windows.CornerRadius(9),
					BorderThickness = new System.Windows.Thickness(1.5),
					BorderBrush = string.Equals(value, colour, StringComparison.OrdinalIgnoreCase)
						? anchor.TryFindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue
						: Brushes.Transparent,
					Child = tile,
				});
			}
		}

		void Commit(string value, bool fromHex = false)
		{
			colour = Palette.Clean(value);
			// Labels run "1" to "5" by position, which is what the number keys look up.
			Fill(recent, (history?.Colors ?? Palette.Seed).Select((c, i) => ((i + 1).ToString(), c)).ToList());
			Fill(grid, Palette.Grid);
			var shaded = Palette.Shades(colour);
			Fill(shades, shaded.Select(c => ("", c)).ToList());
			// A neutral has no hue to step around, so the row empties rather than showing the same bar five times - and the note keeps the panel from collapsing to nothing where the ramp usually is.
			shades.Visibility = shaded.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
			shadeNote.Visibility = shaded.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
			round.Background = Palette.Fill(colour);

			// Never written back over what the artist is typing - doing so on every keystroke would move the caret to the end while they are still editing.
			if (!fromHex)
			{
				filling = true;
				try
				{
					// The "#" is a separate label beside the box, so only the six digits go in.
					hex.Text = colour[1..];
				}
				finally
				{
					filling = false;
				}
			}
		}

		void Apply(string value)
		{
			Commit(value);
			// The card refreshes itself first; the caller then takes the settled value.
			commit(value);
		}

		var recentTitle = Label(anchor, "가장 많이 사용된 색상들", first: true);
		var basicTitle = Label(anchor, "색상");
		var shadeTitle = Label(anchor, "색조");
		var hexTitle = Label(anchor, "Hex 코드");

		panel.Children.Add(recentTitle);
		panel.Children.Add(recent);
		panel.Children.Add(basicTitle);
		panel.Children.Add(grid);
		panel.Children.Add(shadeTitle);
		panel.Children.Add(shades);
		panel.Children.Add(shadeNote);
		panel.Children.Add(hexTitle);
		var hexRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
		hexRow.Children.Add(new TextBlock
		{
			Text = "#",
			Style = anchor.TryFindResource("FieldLabel") as Style,
			Margin = new System.Windows.Thickness(0, 0, 6, 0),
		});
		hexRow.Children.Add(hex);
		var dropper = Dropper(anchor, "화면에서 색 집기");
		panel.Children.Add(hexRow);
		panel.Children.Add(new Border
		{
			Height = 1,
			Margin = new System.Windows.Thickness(0, 12, 0, 10),
			Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x14, 0x14, 0x14)),
		});
		hexRow.Children.Add(dropper);
		panel.Children.Add(round);
		panel.Children.Add(spectrum);

		hex.TextChanged += (_, _) =>
		{
			if (filling)
			{
				return;
			}
			// Accepts the value with or without a leading "#". Anything short of six hex digits is
			// ignored until it is complete.
			string text = hex.Text.Trim().TrimStart('#');
			if (text.Length != 6 || !text.All(Uri.IsHexDigit))
			{
				return;
			}
			Commit("#" + text, fromHex: true);
			commit("#" + text);
		};

		dropper.Click += (_, _) =>
		{
			// Kept so a cancelled pick can put back the colour that preceded the dropper's live
			// moves.
			string before = colour;
			ScreenColor.Pick(card,
				value =>
				{
					// Hovering updates the card and the surface live without settling, so the
					// history is untouched until a pick.
					Commit(value);
					live(value);
				},
				pick =>
				{
					if (pick is null)
					{
						// Nothing was picked: settle back on the colour from before the dropper moved it.
						Commit(before);
						live(before);
						return;
					}
					Apply(pick);
				});
		};

		round.Click += (_, _) =>
		{
			// A second click on the round button closes the spectrum instead of rebuilding it.
			if (spectrum.IsOpen)
			{
				spectrum.IsOpen = false;
				return;
			}
			// Recorded at opening so the close handler can tell whether the spectrum changed
			// anything.
			spectrumFrom = colour;
			spectrum.Child = ColorSpectrum.Build(anchor, colour,
				value =>
				{
					Commit(value);
					live(value);
				}
			);
			spectrum.IsOpen = true;
		};
		spectrum.Closed += (_, _) =>
		{
			// Closing the spectrum is not the end of the conversation - the card is still open and the artist may want to type or grab a shade from it. Commit only when the spectrum is what moved the colour, so opening and closing it empty does not reorder the recent row.
			if (!string.Equals(colour, spectrumFrom, StringComparison.OrdinalIgnoreCase))
			{
				commit(colour);
			}
		};

		// Escape closes the card.
		card.PreviewKeyDown += (_, e) =>
		{
			if (e.Key == Key.Escape)
			{
				popup.IsOpen = false;
				e.Handled = true;
				return;
			}
			// Ignored while typing into the hex box - "1" into a six-character entry has to be a "1", not a command.
			if (Keyboard.FocusedElement is TextBox)
			{
				return;
			}
			// D1 to D5 become "1" to "5"; any other key becomes its lowercased name, for example
			// Key.Q gives "q", matching the palette labels. Number-pad keys produce other names
			// and pick nothing.
			string? pressed =
				e.Key >= Key.D1 && e.Key <= Key.D5 ? ((int)e.Key - (int)Key.D0).ToString()
				: e.Key.ToString().ToLowerInvariant();
			if (pressed is null || !keyed.TryGetValue(pressed, out var resolve) || resolve() is not { } picked)
			{
				return;
			}
			Apply(picked);
			e.Handled = true;
		};

		// The card takes focus so its PreviewKeyDown receives the shortcut keys.
		popup.Opened += (_, _) => card.Focus();
		// The spectrum card never outlives the card it came from.
		popup.Closed += (_, _) => spectrum.IsOpen = false;

		// Fills every row and the hex box before showing, through the inner Commit only, so merely
		// opening the card settles nothing.
		Commit(colour);
		popup.IsOpen = true;
	}

	static TextBlock Label(FrameworkElement anchor, string text, bool first = false)
	{
		var label = new TextBlock
		{
			Text = text,
			Style = anchor.TryFindResource("PickerLabel") as Style,
		};
		if (first)
		{
			label.Margin = new System.Windows.Thickness(0, 0, 0, 5);
		}
		return label;
	}

	/// <summary>The dropper button: a small tool button that carries the dropper icon when the theme provides one.</summary>
	internal static Button Dropper(FrameworkElement anchor, string tip)
	{
		var dropper = new Button
		{
			Style = anchor.TryFindResource("ToolIconButton") as Style,
			Width = 26, Height = 26, MinHeight = 0,
			Padding = new System.Windows.Thickness(0),
			Margin = new System.Windows.Thickness(6, 0, 0, 0),
			ToolTip = tip,
		};
		if (anchor.TryFindResource("Icon.Dropper") is Geometry glyph)
		{
			dropper.Content = new System.Windows.Shapes.Path
			{
				Data = glyph,
				Style = anchor.TryFindResource("Icon") as Style,
				Width = 15,
				Height = 15,
				Stretch = Stretch.Uniform,
			};
		}
		return dropper;
	}
}
