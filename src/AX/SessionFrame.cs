/*
 * Checks, applies and reads a window's saved position and size. IsUsable rejects frames that are
 * too small or that show too little of themselves on the virtual desktop. Apply writes a frame
 * onto a window, and Current reads one back in normal-state coordinates.
 */
using System;
using System.Windows;

namespace AX;

// Pure window geometry for AX, kept separate from any control so the rules can be checked
// without spinning up a window. The inputs and outputs are plain WPF Rect/Window objects.
public static class SessionFrame
{
    public const double DefaultWidth = 1280;
    public const double DefaultHeight = 720;

    public static bool IsUsable(Rect frame)
    {
        const double MinWidth = 300;
        const double MinHeight = 140;
        const double Margin = 80;
        // Example: a 1280×720 frame at X = -1250 with VirtualScreenLeft 0 has Right = 30, which is
        // below 80, so it is rejected.
        if (frame.Width < MinWidth || frame.Height < MinHeight)
        {
            return false;
        }

        var left = SystemParameters.VirtualScreenLeft;
        var top = SystemParameters.VirtualScreenTop;
        var right = left + SystemParameters.VirtualScreenWidth;
        var bottom = top + SystemParameters.VirtualScreenHeight;
        return frame.Right >= left + Margin && frame.Bottom >= top + Margin &&
               frame.X <= right - Margin && frame.Y <= bottom - Margin;
    }

    public static void Apply(Window window, Rect frame)
    {
        // Manual placement is set first so Left and Top are honoured instead of a computed startup
        // position.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = frame.X;
        window.Top = frame.Y;
        // A saved size below the window's minimum is raised to that minimum.
        window.Width = Math.Max(frame.Width, window.MinWidth);
        window.Height = Math.Max(frame.Height, window.MinHeight);
    }

    public static Rect Current(Window window)
    {
        // When maximized or minimized, RestoreBounds holds the normal-state frame.
        if (window.WindowState != WindowState.Normal)
        {
            return window.RestoreBounds;
        }

        var frame = new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight);
        // Actual sizes stay 0 until layout has run, so an unrendered window falls back to
        // RestoreBounds.
        return frame.Width > 0 && frame.Height > 0 ? frame : window.RestoreBounds;
    }
}
