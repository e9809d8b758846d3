namespace AX;

using System;
using System.Globalization;

/// <summary>Colour as text: always "#RRGGBB" in capitals, read from #RGB, #RRGGBB or #AARRGGBB (the alpha dropped), with the fallback for anything else.</summary>
public static class ColorText
{
	/// <summary>
	/// Returns "#RRGGBB" in capitals, or the fallback when the text is not 3, 6 or 8 hex digits
	/// after trimming and dropping leading '#'.
	/// </summary>
	public static string Clean(string? value, string fallback)
	{
		string text = (value ?? "").Trim().TrimStart('#');
		if (text.Length == 3)
		{
			// Each digit is doubled, so "F0A" becomes "FF00AA".
			text = string.Concat(text[0], text[0], text[1], text[1], text[2], text[2]);
		}
		else if (text.Length == 8)
		{
			// The first two digits are alpha, so "80FF00AA" keeps "FF00AA".
			text = text[2..];
		}
		return text.Length == 6 && int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)
			? "#" + text.ToUpperInvariant()
			: fallback;
	}
}
