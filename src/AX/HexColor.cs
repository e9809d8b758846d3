namespace AX;

using System;
using System.Globalization;
using System.Windows.Media;

/// <summary>"#RRGGBB" text turned into a WPF colour or a frozen brush.</summary>
public static class HexColor
{
	public static Color ToColor(string value, string fallback)
	{
		int rgb = int.Parse(ColorText.Clean(value, ColorText.Clean(fallback, "#FFFFFF"))[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
		return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
	}

	public static Brush Brush(string value, string fallback) => Paint.Solid(ToColor(value, fallback));
}
