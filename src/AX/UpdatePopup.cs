/*
 * Keeps at most one update popup in static fields. Open closes any current popup, then builds a
 * fresh view and a popup placed above the target. The popup's Closed handler records the close
 * time and clears the fields only if they still point to that popup. Toggle closes an open popup;
 * otherwise it opens one unless the last close was under 250 ms ago.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace AX;

/// <summary>
/// 업데이트 팝업의 단일 소유자. 버튼 위쪽(Top)에 연다.
/// </summary>
public static class UpdatePopup
{
    static Popup _popup;
    static UpdatePopupView _view;
    /// <summary>닫힌 시각 — 버튼 클릭으로 닫힌 직후 같은 클릭이 다시 여는 것을 막는다.</summary>
    static long _closedAt;

    public static bool IsOpen => _popup?.IsOpen ?? false;
    public static UpdatePopupView View => _view;

    public static void Toggle(FrameworkElement target, Rect? rect = null)
    {
        if (IsOpen) { Close(); return; }
        // Closed at tick 10000 and toggled at 10100 gives 100 < 250, so the click is ignored.
        if (Environment.TickCount64 - _closedAt < 250) return;
        Open(target, rect);
    }

    public static void Open(FrameworkElement target, Rect? rect = null)
    {
        Close();
        var window = Window.GetWindow(target);
        var view = new UpdatePopupView(window);
        var popup = new Popup
        {
            PlacementTarget = target, Placement = PlacementMode.Top,
            StaysOpen = false, AllowsTransparency = true, Focusable = true,
            PopupAnimation = PopupAnimation.None, Child = view,
        };
        if (rect is { } r) popup.PlacementRectangle = r;
        view.Host = popup;
        popup.Closed += (_, _) =>
        {
            _closedAt = Environment.TickCount64;
            view.OnClosed();
            // Only clears the fields if they still point to this popup, so a stale popup closing
            // late cannot clear a newer one.
            if (ReferenceEquals(_popup, popup)) { _popup = null; _view = null; }
        };
        _popup = popup;
        _view = view;
        popup.IsOpen = true;
        // Focus is queued at Input priority so it runs after the popup has been asked to open.
        view.Dispatcher.BeginInvoke(view.Focus, DispatcherPriority.Input);
    }

    public static void Close() { if (_popup is { } p) p.IsOpen = false; }

    /// <summary>녹음이 시작되면 대기 중이 아닌 팝업을 닫는다.</summary>
    public static void CloseUnlessWaiting()
    {
        // Returns when no view exists or the view is Waiting.
        if (_view is not { Waiting: false } view) return;
        // The flag is set before Close so it is already in place when the Closed handler calls
        // OnClosed.
        view.ClosedByRecording = true;
        Close();
    }
}
