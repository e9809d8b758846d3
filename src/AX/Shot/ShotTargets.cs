namespace AX.Shot;

/// <summary>찍기 창이 포인터 아래에서 무엇을 찍을지 정하는 규칙 — 좌표는 모두 가상 화면 픽셀.</summary>
public static class ShotTargets
{
    /// <summary>이만큼(픽셀) 안에서 움직이고 놓으면 끌기가 아니라 클릭이다.</summary>
    public const int ClickSlop = 4;

    /// <summary>점이 든 모니터. 어느 모니터에도 들지 않으면 가장 가까운 모니터, 모니터를 모르면 가상 화면 전체.</summary>
    public static ShotTarget MonitorAt(IReadOnlyList<ShotTarget> monitors, int x, int y, PixelRect area)
    {
        // With no monitors known, the whole virtual screen is the target. Callers always get a
        // target, and MinBy below never sees an empty list.
        if (monitors.Count == 0) return new ShotTarget("화면", area);
        // Where monitors overlap, the first in list order wins. A tie in distance also goes to the
        // first.
        return monitors.FirstOrDefault(m => Contains(m.Bounds, x, y))
            ?? monitors.MinBy(m => Distance(m.Bounds, x, y))!;
    }

    /// <summary>포인터 아래의 대상 — Z 순서에서 먼저 오는 창, Ctrl 이면 모니터. 창은 가상 화면 안으로 자른다.
    /// 어느 창에도 닿지 않으면 모니터.</summary>
    public static ShotTarget Under(IReadOnlyList<ShotTarget> windows, IReadOnlyList<ShotTarget> monitors, int x, int y, PixelRect area, bool monitorOnly)
    {
        if (!monitorOnly)
        {
            // List order is taken as Z order, so the first window that contains the point wins.
            foreach (var window in windows)
            {
                if (!Contains(window.Bounds, x, y)) continue;
                var clipped = Clip(window.Bounds, area);
                // A window lying wholly outside the virtual screen clips to empty, so the loop
                // tries the next window rather than returning it.
                if (!clipped.IsEmpty) return window with { Bounds = clipped };
            }
        }
        return MonitorAt(monitors, x, y, area);
    }

    /// <summary>누른 자리와 지금 자리가 클릭으로 볼 만큼 가까운가.</summary>
    public static bool IsClick(int startX, int startY, int nowX, int nowY) =>
        Math.Abs(nowX - startX) <= ClickSlop && Math.Abs(nowY - startY) <= ClickSlop;

    /// <summary>대상의 자리를 찍은 화면 그림 안의 자리로 — 화면 밖은 잘라 낸다.</summary>
    public static PixelRect ToImage(PixelRect bounds, PixelRect area)
    {
        var clipped = Clip(bounds, area);
        return clipped.IsEmpty ? default : clipped with { X = clipped.X - area.X, Y = clipped.Y - area.Y };
    }

    /// <summary>
    /// Half-open: the right and bottom edges belong to the next rectangle, so a shared edge pixel
    /// falls in only one monitor.
    /// </summary>
    private static bool Contains(PixelRect r, int x, int y) => x >= r.X && y >= r.Y && x < r.X + r.Width && y < r.Y + r.Height;

    private static PixelRect Clip(PixelRect r, PixelRect area)
    {
        var left = Math.Max(r.X, area.X);
        var top = Math.Max(r.Y, area.Y);
        var right = Math.Min(r.X + r.Width, area.X + area.Width);
        var bottom = Math.Min(r.Y + r.Height, area.Y + area.Height);
        return right > left && bottom > top ? new PixelRect(left, top, right - left, bottom - top) : default;
    }

    private static long Distance(PixelRect r, int x, int y)
    {
        // This is the gap to the nearest pixel inside, whose last column is X+Width-1. With X=0,
        // Width=1920 and x=2000, dx is 81. It is squared in long so large gaps don't overflow int.
        long dx = x < r.X ? r.X - x : x >= r.X + r.Width ? x - (r.X + r.Width - 1) : 0;
        long dy = y < r.Y ? r.Y - y : y >= r.Y + r.Height ? y - (r.Y + r.Height - 1) : 0;
        return dx * dx + dy * dy;
    }
}
