namespace AX;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>The most recently used colours, newest first, topped up from the seed colours so there are always enough to fill the quick buttons.</summary>
public sealed class ColorHistory
{
	/// <summary>
	/// Starts as the seed, so Colors holds QuickCount entries before any Load.
	/// </summary>
	readonly List<string> _colors = Palette.Seed.ToList();

	public IReadOnlyList<string> Colors => _colors;

	public event EventHandler? Changed;

	/// <summary>Replaces the list with saved colours, dropping repeats and filling any gap from the seed.</summary>
	public void Load(IEnumerable<string>? saved)
	{
		// Distinct runs after Clean, so repeats are compared in cleaned form, and Take comes after
		// Distinct so up to five different colours survive.
		var colors = (saved ?? Array.Empty<string>())
			.Select(Palette.Clean)
			.Distinct()
			.Take(Palette.QuickCount)
			.ToList();
		foreach (string seed in Palette.Seed)
		{
			if (colors.Count == Palette.QuickCount)
			{
				break;
			}
			if (!colors.Contains(seed))
			{
				colors.Add(seed);
			}
		}
		_colors.Clear();
		_colors.AddRange(colors);
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Moves a colour to the front, dropping the oldest once the list is full. Using the colour already in front changes nothing.</summary>
	public void Use(string value)
	{
		string clean = Palette.Clean(value);
		// Returns before raising Changed, so re-using the front colour causes no repaint.
		if (_colors.Count > 0 && _colors[0] == clean)
		{
			return;
		}
		// Removing first keeps each colour in the list once, wherever it was.
		_colors.Remove(clean);
		_colors.Insert(0, clean);
		while (_colors.Count > Palette.QuickCount)
		{
			_colors.RemoveAt(_colors.Count - 1);
		}
		Changed?.Invoke(this, EventArgs.Empty);
	}
}
