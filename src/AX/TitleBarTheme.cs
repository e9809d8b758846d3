/*
 * Paints a window's caption, caption text and border through the Desktop Window Manager, turning
 * dark mode on first. Apply paints at once when the window already has a native handle, and
 * otherwise waits for SourceInitialized. A missing DLL or entry point is caught on each attribute
 * and leaves the default look.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace AX;

/// Window title bar and border colors, drawn by Windows itself. Dark background with light
/// title text and a dark border.
public static class TitleBarTheme
{
    const int UseImmersiveDarkMode = 20;
    const int CaptionColor = 35;
    const int TextColor = 36;
    const int BorderColor = 34;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// DwmSetWindowAttribute takes COLORREF: 0x00BBGGRR.
    static int Rgb(byte r, byte g, byte b) => r | (g << 8) | (b << 16);

    public static void Apply(Window window)
    {
        if (window.IsInitialized)
        {
            // A window can be initialized before its native handle exists, so a zero handle falls
            // through to the event.
            IntPtr live = new WindowInteropHelper(window).Handle;
            if (live != IntPtr.Zero) { Paint(live); return; }
        }
        window.SourceInitialized += (_, _) => Paint(new WindowInteropHelper(window).Handle);
    }

    static void Paint(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return;
        Set(hwnd, UseImmersiveDarkMode, 1);
        Set(hwnd, CaptionColor, Rgb(0x25, 0x25, 0x25));
        Set(hwnd, TextColor, Rgb(0xC9, 0xC9, 0xC9));
        Set(hwnd, BorderColor, Rgb(0x14, 0x14, 0x14));
    }

    static void Set(IntPtr hwnd, int attribute, int value)
    {
        // The size argument is the byte size of the int passed by reference.
        try { DwmSetWindowAttribute(hwnd, attribute, ref value, 4); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
