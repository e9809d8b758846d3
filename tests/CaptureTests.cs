/*
 * Tests the screen-pick geometry of ShotTargets and DragPick on a two-monitor virtual screen whose
 * left monitor sits at negative x. It covers which window or monitor lies under a point, how a
 * target is clipped to the screen, when a press counts as a click, and how screen rects map to
 * image pixels. It also covers how modifier keys, edge scrolling and box hits decide a drag
 * selection.
 */
using System.Windows;
using System.Windows.Input;
using AX.Shot;

public class CaptureTests
{
    /// <summary>
    /// The virtual screen starts at x = -1920 and is 3840 wide, so an image x is the screen x plus
    /// 1920.
    /// </summary>
    static readonly PixelRect Screen = new(-1920, 0, 3840, 1080);
    static readonly ShotTarget Left = new("모니터 2", new PixelRect(-1920, 0, 1920, 1080));
    static readonly ShotTarget Right = new("모니터 1 · 주 모니터", new PixelRect(0, 0, 1920, 1080));
    static readonly ShotTarget[] Monitors = [Right, Left];

    [Fact]
    public void TheTopWindowUnderThePointWinsAndCtrlTakesTheMonitor()
    {
        // The point (150,150) lies in both of the first two windows and the first one wins, so the
        // list is read with the topmost window first.
        ShotTarget[] windows =
        [
            new("메모장", new PixelRect(100, 100, 400, 300)),
            new("탐색기", new PixelRect(0, 0, 1200, 800)),
            new("넘치는 창", new PixelRect(-2000, 900, 500, 400)),
        ];

        Assert.Equal("메모장", ShotTargets.Under(windows, Monitors, 150, 150, Screen, monitorOnly: false).Name);
        Assert.Equal("탐색기", ShotTargets.Under(windows, Monitors, 700, 150, Screen, monitorOnly: false).Name);
        Assert.Equal(Right, ShotTargets.Under(windows, Monitors, 150, 150, Screen, monitorOnly: true));
        // (1500,1000) lies in no window, so the monitor under the point is returned instead.
        Assert.Equal(Right, ShotTargets.Under(windows, Monitors, 1500, 1000, Screen, monitorOnly: false));
        Assert.Equal(Left, ShotTargets.Under(windows, Monitors, -100, 10, Screen, monitorOnly: false));

        // This window spans x -2000..-1500 and y 900..1300. Clipped to the screen it becomes x
        // -1920..-1500 (420 wide) and y 900..1080 (180 high).
        var clipped = ShotTargets.Under(windows, Monitors, -1900, 1000, Screen, monitorOnly: false);
        Assert.Equal(new ShotTarget("넘치는 창", new PixelRect(-1920, 900, 420, 180)), clipped);
    }

    [Fact]
    public void MonitorFallsToTheNearestOrTheWholeScreen()
    {
        Assert.Equal(Left, ShotTargets.MonitorAt(Monitors, -5, 500, Screen));
        Assert.Equal(Right, ShotTargets.MonitorAt(Monitors, 2500, 500, Screen));
        Assert.Equal(new ShotTarget("화면", Screen), ShotTargets.MonitorAt([], 10, 10, Screen));
    }

    [Fact]
    public void SmallMovementIsAClickAndImageRectsAreClipped()
    {
        // A move of 4 on both axes is still a click, while a move of 5 in x or 7 in y is not.
        Assert.True(ShotTargets.IsClick(10, 10, 14, 6));
        Assert.False(ShotTargets.IsClick(10, 10, 15, 10));
        Assert.False(ShotTargets.IsClick(10, 10, 10, 3));

        // ToImage shifts a rect by the screen origin and clips it: x 0 becomes 1920, and the 50
        // rows above the screen are cut, leaving a height of 50.
        Assert.Equal(new PixelRect(1920, 0, 100, 50), ShotTargets.ToImage(new PixelRect(0, -50, 100, 100), Screen));
        // The rect starts 20 pixels left of the screen, so it is cut to image x 0 and a width of
        // 20; a rect wholly outside the screen comes back empty.
        Assert.Equal(new PixelRect(0, 10, 20, 20), ShotTargets.ToImage(new PixelRect(-1940, 10, 40, 20), Screen));
        Assert.True(ShotTargets.ToImage(new PixelRect(5000, 0, 10, 10), Screen).IsEmpty);
    }

    [Fact]
    public void ModifiersPickTheModeAndTheModeDecidesTheSelection()
    {
        Assert.Equal(DragPickMode.Replace, DragPick.ModeOf(ModifierKeys.None));
        Assert.Equal(DragPickMode.Add, DragPick.ModeOf(ModifierKeys.Shift));
        Assert.Equal(DragPickMode.Toggle, DragPick.ModeOf(ModifierKeys.Control | ModifierKeys.Shift));

        Assert.True(DragPick.Picked(DragPickMode.Add, was: true, hit: false));
        Assert.False(DragPick.Picked(DragPickMode.Replace, was: true, hit: false));
        Assert.False(DragPick.Picked(DragPickMode.Toggle, was: true, hit: true));
        Assert.True(DragPick.Picked(DragPickMode.Toggle, was: false, hit: true));
    }

    [Fact]
    public void ScrollStepsOnlyNearTheEdgesAndHitsFollowTheBox()
    {
        // In a 400-high view, ScrollStep is zero in the middle, negative near the top edge and
        // positive near the bottom. Far past the edge it reaches 40, and NaN gives zero.
        Assert.Equal(0, DragPick.ScrollStep(200, 400));
        Assert.True(DragPick.ScrollStep(2, 400) < 0);
        Assert.True(DragPick.ScrollStep(398, 400) > 0);
        Assert.Equal(40, DragPick.ScrollStep(1000, 400));
        Assert.Equal(0, DragPick.ScrollStep(double.NaN, 400));

        // Cells form a grid three wide, 90-pixel squares on a 100 pitch. The box from 50 to 150
        // touches cells 0, 1, 3 and 4; the filter keeps only the odd ones, and a box inside the
        // 10-pixel gap hits nothing.
        Rect Cell(int i) => new(i % 3 * 100, i / 3 * 100, 90, 90);
        Assert.Equal([0, 1, 3, 4], DragPick.Hits(9, Cell, new Rect(50, 50, 100, 100)).Order());
        Assert.Equal([1, 3], DragPick.Hits(9, Cell, new Rect(50, 50, 100, 100), i => i % 2 == 1).Order());
        Assert.Empty(DragPick.Hits(9, Cell, new Rect(92, 92, 6, 6)));
    }
}
