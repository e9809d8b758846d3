using System.Windows;

namespace AX;

/// <summary>
/// Where every cell of the list lies in the panel's plane, and how far the
/// page is scrolled: the band crosses cells by these rects, containers or not.
/// </summary>
public sealed record DragPickMap(int Count, Func<int, Rect> Cell, Vector Offset);
