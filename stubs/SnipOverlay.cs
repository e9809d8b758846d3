// STAND-IN, compiled into the program: the GPU overlay that draws the capture pick through DirectComposition is
// renderer work that would outgrow its caller. This stand-in draws nothing and always answers null ("the composition
// layer cannot be used"), so ShotSnipper shows its own WPF window for the pick; Prewarm has nothing to warm.
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Imaging;
using AX.Shot;

namespace AX;

internal static class SnipOverlay
{
    public static (bool Done, Int32Rect Area)? Run(BitmapSource screen, Int32Rect bounds, IReadOnlyList<ShotTarget> windows,
        IReadOnlyList<ShotTarget> monitors, Stopwatch watch) => null;

    public static void Prewarm() { }
}
