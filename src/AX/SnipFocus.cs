using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace AX;

/// <summary>
/// 스냅 창에 키보드 포커스를 넘긴다 — TAB으로 도구 선택. 우리는 다른 프로세스의 창이 포그라운드일 때 띄우므로
/// 일반적인 SetForegroundWindow는 조용히 실패한다.
/// AttachThreadInput으로 포그라운드 스레드에 붙여 포그라운드 시도와 포커스 이동을 같은 스레드에 넣는다.
/// </summary>
internal static class SnipFocus
{
    /// <summary>
    /// 창이 열리기 전에 이미 열려 있는 팝업 — LogViewer가 띄운 컨텍스트 메뉴 따위가 있으면 스냅이 포커스를
    /// 받는 순간 팝업이 해제되고 팝업의 캡처가 창의 캡처까지 끊는다.
    /// </summary>
    private static void CloseOwnPopups()
    {
        // 이 프로세스의 모든 창을 찾아 열린 팝업을 닫는다. 잡아 둔 ContextMenu만 쓰면 LogViewer가 그 사이
        // 새 메서드 참조로 갈아 끼웠을 때 새 메뉴가 변수를 덮어써 옛 메뉴만 닫고 새 메뉴는 남는다(v0.1.20).
        foreach (var source in PresentationSource.CurrentSources.OfType<HwndSource>().ToList())
        {
            var root = source.RootVisual;
            // Skip sources that have no root or whose composition target is already gone.
            if (root is null || source.CompositionTarget is null) continue;

            var popup = FirstPopupChild(root);
            if (popup is null) continue;

            // A context menu closes through its own IsOpen. Other popup content closes through its
            // parent Popup.
            if (popup is ContextMenu menu && menu.IsOpen) menu.IsOpen = false;
            else if (popup.Parent is Popup p && p.IsOpen && !p.StaysOpen) p.IsOpen = false;  // 열린 채로 두는 팝업은 건드리지 않는다
        }

        // 예외 없이 끝난 경우의 잔류 — 팝업 바깥에서 누른 클릭은 팝업만 닫고 캡처는 그대로 남기도 한다(v0.1.32).
        if (Mouse.Captured is not null) Mouse.Capture(null);
        // Clearing WPF capture does not necessarily clear Win32 capture, so release that too.
        var owner = GetCapture();
        if (owner != nint.Zero) ReleaseCapture();
    }

    /// <summary>컨텍스트 메뉴나 팝업에 바로 붙은 자식을 얕은 깊이까지만 찾는다.</summary>
    private static FrameworkElement? FirstPopupChild(Visual root)
    {
        // The search is breadth-first, so the shallowest match wins.
        var queue = new Queue<(DependencyObject element, int depth)>();
        queue.Enqueue((root, 0));
        while (queue.Count > 0)
        {
            var (element, depth) = queue.Dequeue();
            if (element is ContextMenu menu) return menu;
            if (element is FrameworkElement fe && fe.Parent is Popup) return fe;
            // Elements at depth 4 are still checked but their children are not queued. This bounds
            // the search to five levels.
            if (depth >= 4) continue;
            var count = VisualTreeHelper.GetChildrenCount(element);
            for (var i = 0; i < count; i++) queue.Enqueue((VisualTreeHelper.GetChild(element, i), depth + 1));
        }
        return null;
    }

    public static void Take(nint window)
    {
        try
        {
            CloseOwnPopups();

            var current = GetCurrentThreadId();
            var foreground = GetForegroundWindow();
            var foregroundThread = foreground == nint.Zero ? 0 : GetWindowThreadProcessId(foreground, out _);
            // If there is no foreground window, or it belongs to this thread, there is nothing to
            // attach to. Focus is left as it is.
            if (foregroundThread == 0 || foregroundThread == current) return;
            // Without the attachment the foreground call would silently fail, so stop here.
            if (!AttachThreadInput(current, foregroundThread, true)) return;
            try
            {
                // 이미 잡혀 있는 캡처(버튼이 누른 채, 트레이 메뉴)를 놓아야 스냅 뷰가 TAB을 받는다
                ReleaseCapture();
                // Raise the window, make it foreground, then give it keyboard focus, in that
                // order.
                BringWindowToTop(window);
                SetForegroundWindow(window);
                SetFocus(window);
            }
            finally
            {
                // Always detach, so the two threads do not keep sharing input state.
                AttachThreadInput(current, foregroundThread, false);
            }
        }
        catch (Exception e) when (e is not (OutOfMemoryException or StackOverflowException))
        {
            // Taking focus is best effort. Failures are logged, not thrown, so the snip window
            // still opens.
            CrashGuard.Log("snip-focus", e);
        }
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint process);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint from, uint to, bool attach);

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern nint GetCapture();

    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(nint window);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll")]
    private static extern nint SetFocus(nint window);
}
