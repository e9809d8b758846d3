/*
 * Keeps one instance per window that computes Breathe, which says whether the update indicator
 * should pulse. Breathe depends on update status, window focus and minimised state, recording and
 * saving, and it raises Changed after every recompute. Recompute runs on AppUpdate status changes,
 * on window activation and state changes, every 2 seconds while an update is ready, and on tool
 * signals that arrive as window messages. The message hook is attached at once if the window
 * handle exists, otherwise on SourceInitialized. Closing the window unsubscribes from AppUpdate
 * and stops the timer.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace AX;

// 새 판이 준비됐음을 알리는 숨쉬는 표시등을 한 곳에서 계산한다
public sealed class UpdateIndicator
{
    private readonly Window _window;
    /// <summary>
    /// While an update is ready, this timer polls for changes in recording, saving and deferral
    /// state, which raise no event this class listens to.
    /// </summary>
    private readonly DispatcherTimer _busy;

    public event Action? Changed;
    // 기록이 시작됨
    public event Action? RecordingStarted;

    public bool Breathe { get; private set; }

    // 창마다 하나만 만든다
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, UpdateIndicator> ByWindow = [];

    public static UpdateIndicator For(Window window) => ByWindow.GetValue(window, w => new(w));

    private UpdateIndicator(Window window)
    {
        _window = window;
        _busy = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, (_, _) => Recompute(), window.Dispatcher);
        AppUpdate.StatusChanged += Recompute;
        window.Activated += OnWindowChanged;
        window.Deactivated += OnWindowChanged;
        window.StateChanged += OnWindowChanged;
        window.Closed += (_, _) => { AppUpdate.StatusChanged -= Recompute; _busy.Stop(); };
        if (new WindowInteropHelper(window).Handle != 0) Hook();
        else window.SourceInitialized += (_, _) => Hook();
        // Asks AppUpdate to refresh, then computes an initial value so Breathe is valid right
        // after For returns.
        AppUpdate.Refresh();
        Recompute();
    }

    // 창 상태가 바뀌면 숨쉬기를 다시 셈한다
    private void OnWindowChanged(object? sender, EventArgs e) => Recompute();

    private void Hook()
    {
        var source = HwndSource.FromHwnd(new WindowInteropHelper(_window).Handle);
        source?.AddHook(Listen);
    }

    // 숨쉬기를 정한다 — 준비된 동안만 타이머를 돌린다
    public void Recompute()
    {
        var status = AppUpdate.Status;
        var ready = status.Stage == UpdateStage.Ready;
        if (ready && !_busy.IsEnabled) _busy.Start();
        else if (!ready && _busy.IsEnabled) _busy.Stop();
        Breathe = ShouldBreathe(ready,
            AppUpdate.LaterHolds(status.Target),
            _window.IsActive, _window.WindowState == WindowState.Minimized,
            ToolState.IsRecording, AppBusy.Is("Saving"));
        Changed?.Invoke();
    }

    /// <summary>
    /// The indicator pulses only when every condition allows it. For example, a ready update shown
    /// in an active, restored window breathes, but the same window minimised does not.
    /// </summary>
    public static bool ShouldBreathe(bool ready, bool later, bool active, bool minimized, bool recording, bool saving)
        => ready && !later && active && !minimized && !recording && !saving;

    public static string Tip(UpdateStatus status) => status.Stage switch
    {
        UpdateStage.Ready => $"{AxPackage.Current.Title} 새 판 {status.Target}{BehindText(status)} — 눌러서 보기",
        UpdateStage.Downloading => $"새 판 받는 중 {status.Percent}%{BehindText(status)}",
        UpdateStage.Failed => "새 판을 받지 못했습니다" + BehindText(status) + " — 눌러서 까닭 보기",
        UpdateStage.Latest => "최신 판 " + status.Current,
        _ => BuildInfo.IsDev ? "개발자판 · 업데이트 없음" : "업데이트 없음(설치판이 아닙니다)",
    };

    /// <summary>
    /// Returns an empty string when CountText gives null for the behind count.
    /// </summary>
    private static string BehindText(UpdateStatus status)
        => UpdateNotes.CountText(UpdateNotes.Behind(status)) is not null ? $" · 밀린 업데이트 {UpdateNotes.Behind(status)}판" : "";

    private nint Listen(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != ToolSignal.Message) return 0;
        var code = wParam.ToInt32();
        // AppUpdate gets the first chance at each signal. Only a RecordingStarted signal it does
        // not consume goes on, and it is handled on the dispatcher so the event fires only if
        // recording is still on.
        if (AppUpdate.OnToolSignal(code, lParam.ToInt32())) return 0;
        if (code == (int)ToolSignalKind.RecordingStarted) _window.Dispatcher.BeginInvoke(() => { if (ToolState.IsRecording) RecordingStarted?.Invoke(); Recompute(); });
        // Returns 0 without setting handled, so other hooks still receive the message.
        return 0;
    }
}
