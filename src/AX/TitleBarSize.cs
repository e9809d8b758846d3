using System.Windows;

namespace AX;

/// Size of the title bar: height and glyph size.
public static class TitleBarSize
{
    /// <summary>
    /// Row is built from Height, so the grid row and the drag band stay the same height.
    /// </summary>
    public const double Height = 40;
    public const double ButtonWidth = 46;
    public const double GlyphSize = 10;
    public const double LeftInset = 14;
    public const double CaptionEdge = 2;
    public const double Edge = 8;
    public const double GlyphLine = 25;

    /// Row of the grids that host the drag band.
    public static readonly GridLength Row = new(Height);

    /// Content inset inside the drag band.
    public static readonly Thickness Inset = new(LeftInset, 0, CaptionEdge, 0);

    /// Wide gap between title-bar toolbar groups.
    public const double ToolGap = 37;

    /// Narrow gap between title-bar toolbar groups.
    public const double ToolGapNarrow = 12;

    /// Space between buttons and toolbars.
    public const double ToolSpacing = 5;
    /// <summary>
    /// Spacing sits on the right edge only, and Need counts it through the margin.
    /// </summary>
    public static readonly Thickness ToolStep = new(0, 0, ToolSpacing, 0);
}
