using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace AX;

// 창을 앞으로 — Windows 는 앞에 있지 않은 프로세스가 전경을 가져가지 못하게 하므로, 지금 전경 창의 입력 스레드에 잠시 붙어서 올린다
public static class WindowHelpers
{
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, IntPtr processId);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] static extern bool AttachThreadInput(uint attach, uint to, bool on);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool BringWindowToTop(IntPtr hwnd);

    public static void BringToFront(Window window)
    {
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        var handle = new WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero)
        {
            try
            {
                var foreground = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
                var mine = GetCurrentThreadId();
                var attached = foreground != 0 && foreground != mine && AttachThreadInput(mine, foreground, true);
                try
                {
                    BringWindowToTop(handle);
                    SetForegroundWindow(handle);
                }
                finally
                {
                    if (attached) AttachThreadInput(mine, foreground, false);
                }
            }
            catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { }
        }
        window.Activate();
        window.Focus();
    }
}
