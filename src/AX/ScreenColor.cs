/*
 * Reads the screen pixel under the cursor through Win32 GDI and runs an eyedropper session on a
 * WPF element. Pick hooks the element's click and key events, sets a cross cursor, captures the
 * mouse to the element's subtree and polls Under every 30 ms. Live fires only when the hex differs
 * from the previous reading. Finish runs once, undoes every hook, and passes the last color on
 * click, or null on Escape or capture loss.
 */
namespace AX;

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

/// 화면에서 한 픽셀의 색을 읽는다 - 스포이트로 색을 고를 때.
public static class ScreenColor
{
    /// <summary>
    /// GetDC with a zero window returns a device context for the whole screen, which must be
    /// released, so Under releases it in finally.
    /// </summary>
    [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("gdi32.dll")] static extern uint GetPixel(IntPtr dc, int x, int y);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out NativePoint point);

    [StructLayout(LayoutKind.Sequential)]
    struct NativePoint
    {
        public int X; 
        public int Y;
    }

    public static string? Under()
    {
        if (!GetCursorPos(out NativePoint p))
        {
            return null;
        }
        IntPtr dc = GetDC(IntPtr.Zero);
        if (dc == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            uint color = GetPixel(dc, p.X, p.Y);
            // GetPixel returns 0x00BBGGRR, or 0xFFFFFFFF on failure, so the bytes are reordered;
            // for example, 0x00336699 becomes "#996633".
            return color == 0xFFFFFFFF ? null : $"#{color & 0xFF:X2}{(color >> 8) & 0xFF:X2}{(color >> 16) & 0xFF:X2}";
        }
        finally
        {
            ReleaseDC(IntPtr.Zero, dc);
        }
    }

    /// root 위에서 스포이트를 켠다 - 움직이며 색이 변하고, 클릭하면 그 색으로 확정, Esc면 취소한다.
    public static void Pick(UIElement root, Action<string> live, Action<string> done)
    {
        bool finished = false;
        DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(30) };
        string? last = null;

        void Finish(string? value)
        {
            // Releasing capture raises LostMouseCapture before OnLost is removed, which re-enters
            // Finish; this flag stops a second done call.
            if (finished)
            {
                return;
            }
            finished = true;
            timer.Stop();
            root.ReleaseMouseCapture();
            root.PreviewMouseLeftButtonDown -= OnClick;
            root.PreviewKeyDown -= OnKey;
            root.LostMouseCapture -= OnLost;
            Mouse.OverrideCursor = null;
            done(value);
        }

        void OnClick(object sender, MouseButtonEventArgs e)
        {
            // Handled keeps the finishing click from also acting on controls under the pointer.
            e.Handled = true;
            // If no tick has read a color yet, last is null and done gets null just as on a
            // cancel.
            Finish(last);
        }

        void OnKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Finish(null);
            }
        }

        void OnLost(object? sender, MouseEventArgs e) => Finish(null);

        timer.Tick += (_, _) =>
        {
            string? color = Under();
            if (color == null || color == last)
            {
                return;
            }
            last = color;
            live(color);
        };

        root.PreviewMouseLeftButtonDown += OnClick;
        root.PreviewKeyDown += OnKey;
        Mouse.OverrideCursor = Cursors.Cross;
        Mouse.Capture(root, CaptureMode.SubTree);
        root.LostMouseCapture += OnLost;
        timer.Start();
    }
}
