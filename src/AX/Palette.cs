namespace AX;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

/// <summary>The colours the picker offers and the small colour arithmetic behind them. Every colour travels as #RRGGBB text, with white standing in for anything that cannot be read.</summary>
public static class Palette
{
	public const int QuickCount = 5;

	const string Fallback = "#FFFFFF";

	public static string Clean(string value) => ColorText.Clean(value, Fallback);

	public static Color ToColor(string value) => HexColor.ToColor(value, Fallback);

	public static Brush Fill(string value) => HexColor.Brush(value, Fallback);

	/// <summary>
	/// Alpha is dropped; colours always travel as six digits.
	/// </summary>
	public static string Hex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

	/// <summary>Five steps of the colour's hue and saturation from full brightness down. A colour with almost no saturation has no hue to step through, so it gets none.</summary>
	public static IReadOnlyList<string> Shades(string value)
	{
		var (hue, saturation, _) = ToHsv(ToColor(value));
		// Below this saturation the popup shows its note instead of a shade row.
		if (saturation < 0.12)
		{
			return Array.Empty<string>();
		}
		// Hue and saturation stay fixed and only brightness steps. For #FF0000 this gives #FF0000,
		// #D60000, #A80000, #7A0000, #520000.
		return new[] { 1d, 0.84, 0.66, 0.48, 0.32 }
			.Select(v => Hex(FromHsv(hue, saturation, v)))
			.ToList();
	}

	/// <summary>Black on light colours, white on dark ones, so a label stays readable on its swatch.</summary>
	public static Brush Ink(string value)
	{
		Color color = ToColor(value);
		// Weighted luma on a 0 to 1 scale. #FFFF00 gives 0.886, above 0.6, so it gets black text.
		double luminance = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255d;
		return luminance > 0.6 ? Brushes.Black : Brushes.White;
	}

	public static (double, double, double) ToHsv(Color color)
	{
		double r = color.R / 255d;
		double g = color.G / 255d;
		double b = color.B / 255d;
		double max = Math.Max(r, Math.Max(g, b));
		double min = Math.Min(r, Math.Min(g, b));
		double delta = max - min;

		// Greys get hue 0. Adding 6 before the modulo keeps the red sector non-negative when blue
		// exceeds green.
		double hue = delta < 1e-9 ? 0d
			: max == r ? 60d * (((g - b) / delta + 6d) % 6d)
			: max == g ? 60d * ((b - r) / delta + 2d)
			: 60d * ((r - g) / delta + 4d);
		double saturation = max < 1e-9 ? 0d : delta / max;
		return (hue, saturation, max);
	}

	public static Color FromHsv(double hue, double saturation, double value)
	{
		// Clamping guards rounding past the byte range after adding m.
		static byte ToByte(double v) => (byte)Math.Clamp(Math.Round(v * 255d), 0d, 255d);

		// Wraps negative hues and 360 into the range 0 to under 360, so the switch below always
		// finds a sector.
		hue = (hue % 360d + 360d) % 360d;
		saturation = Math.Clamp(saturation, 0d, 1d);
		value = Math.Clamp(value, 0d, 1d);

		double chroma = value * saturation;
		double x = chroma * (1d - Math.Abs(hue / 60d % 2d - 1d));
		double m = value - chroma;

		var (r, g, b) = hue switch
		{
			< 60d => (chroma, x, 0d),
			< 120d => (x, chroma, 0d),
			< 180d => (0d, chroma, x),
			< 240d => (0d, x, chroma),
			< 300d => (x, 0d, chroma),
			_ => (chroma, 0d, x),
		};
		return Color.FromRgb(ToByte(r + m), ToByte(g + m), ToByte(b + m));
	}

	/// <summary>The quick colours before the artist has used any of their own.</summary>
	public static readonly IReadOnlyList<string> Seed = ["#FF4524", "#9DFE16", "#FDAE26", "#FF6600", "#FFFFFF"];

	/// <summary>The picker's palette, each colour with the key that picks it.</summary>
	public static readonly IReadOnlyList<(string, string)> Grid =
	[
		("q", "#FFFFFF"), ("w", "#BFC5CB"), ("e", "#A8AFB6"), ("r", "#D53636"), ("t", "#E15988"),
		("a", "#BB63D1"), ("s", "#5D3BC2"), ("d", "#3851C9"), ("f", "#54A0E7"), ("g", "#7AE1F4"),
		("z", "#80F7D3"), ("x", "#75D488"), ("c", "#BAF26B"), ("v", "#FF9019"), ("b", "#F05F26"),
	];
}
