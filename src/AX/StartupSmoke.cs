using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace AX;

/// <summary>자동 스모크 시험 (<c>--smoke 보고파일</c>).</summary>
/// <remarks>
/// 본 창이 뜬 뒤 5초를 버티면 창의 그림과 보고를 남기고 끝낸다. 본 창이 시한 안에 뜨지 않거나
/// 그 사이 예외가 나면 실패로 보고한다.
/// </remarks>
public static class StartupSmoke
{
    public static string? Report { get; } = Find();
    public static bool Active => Report is not null;

    static string? Find()
    {
        var args = Environment.GetCommandLineArgs();
        var i = Array.IndexOf(args, "--smoke");
        // A trailing --smoke with no file after it leaves Report null, so the smoke mode stays
        // off.
        return i >= 0 && i + 1 < args.Length ? Path.GetFullPath(args[i + 1]) : null;
    }

    /// <summary>
    /// Guarded by its own lock because the AppDomain handler can add from any thread.
    /// </summary>
    static readonly List<string> Errors = new();
    static DispatcherTimer? _timer;
    const double AliveSeconds = 5;

    /// <summary>본 창이 이만큼 안에 뜨지 않으면 끝낸다 — 정상이면 수 초.</summary>
    const double LimitSeconds = 45;

    /// <summary>이 시험이 도는 실행 파일 이름 — 보고에 남긴다.</summary>
    static string Tool => Process.GetCurrentProcess().ProcessName.ToLowerInvariant();

    public static void Install(Application app)
    {
        // Without --smoke, nothing is hooked and the app runs as usual.
        if (!Active) return;
        // 문제 보고는 설정 폴더 아래에 모은다.
        ProblemReports.Folder = Path.Combine(SettingsFolder.Default, "reports");
        HideThreadWindows();
        app.DispatcherUnhandledException += (_, e) => Note(e.Exception);
        // ExceptionObject need not be an Exception; the cast then gives null, which Note skips.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Note(e.ExceptionObject as Exception);

        // Timed from Install, so load time and the limit count from here, to within one tick.
        var clock = Stopwatch.StartNew();
        TimeSpan? loaded = null;
        // 1초에 다섯 번.
        _timer = new DispatcherTimer(DispatcherPriority.Background, app.Dispatcher) { Interval = TimeSpan.FromMilliseconds(200) };
        _timer.Tick += (_, _) =>
        {
            // Ticks run on the app's dispatcher, so MainWindow and IsLoaded can be read here.
            var window = app.MainWindow;
            // Load time is taken once, at the first tick that sees the window loaded.
            if (loaded is null && window is { IsLoaded: true }) loaded = clock.Elapsed;
            // Once the window has loaded, the limit no longer applies and only the alive time
            // counts.
            if (loaded is { } at && clock.Elapsed - at >= TimeSpan.FromSeconds(AliveSeconds))
                Finish(app, window, at, why: null);
            else if (loaded is null && clock.Elapsed > TimeSpan.FromSeconds(LimitSeconds))
                Finish(app, window, null, $"본 창이 {LimitSeconds}초 안에 뜨지 않았다");
        };
        _timer.Start();
    }

    /// <summary>시동부터 바스러졌을 때도 보고서를 남긴다.</summary>
    public static void Fail(Exception exception)
    {
        Note(exception);
        Write(ok: false, null, null, "시작 실패", null);
        Environment.Exit(1);
    }

    static void Note(Exception? exception)
    {
        if (exception is null) return;
        lock (Errors) Errors.Add($"{exception.GetType().Name}: {exception.Message}");
    }

    static void Finish(Application app, Window? window, TimeSpan? loadedAt, string? why)
    {
        // A tick can come in before shutdown takes effect; the report is written only once.
        if (_finished) return;
        _finished = true;
        _timer?.Stop();
        string? picture = null;
        // A snapshot failure becomes a recorded error and turns the result into a failure.
        try { if (window is { IsLoaded: true }) picture = Snapshot(window); }
        catch (Exception e) { Note(e); }
        bool ok;
        // Passes only with no reason given and no exception seen since Install.
        lock (Errors) ok = why is null && Errors.Count == 0;
        Write(ok, window, loadedAt, why, picture);
        int code = ok ? 0 : 1;
        // 종료가 10초 안에 끝나지 않으면 같은 종료 코드로 프로세스를 끝낸다.
        _ = Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(_ => Environment.Exit(code));
        app.Shutdown(code);
    }

    static void Write(bool ok, Window? window, TimeSpan? loadedAt, string? why, string? picture)
    {
        string[] errors;
        lock (Errors) errors = Errors.ToArray();
        try
        {
            File.WriteAllText(Report!, JsonSerializer.Serialize(
                new { ok, tool = Tool, window = window?.Title, loadedMs = loadedAt?.TotalMilliseconds, aliveSeconds = AliveSeconds,
                      why, errors, picture }));
        }
        catch (IOException) { }  // 보고는 있으면 좋을 뿐 — 본 창의 일을 막지 않는다
    }

    /// <summary>본 창을 그린 그대로 보고 파일 옆에 PNG 로 남긴다.</summary>
    static string Snapshot(Window window)
    {
        int w = (int)Math.Ceiling(window.ActualWidth), h = (int)Math.Ceiling(window.ActualHeight);
        // RenderTargetBitmap needs a positive size, so a collapsed window still gives a 1×1
        // picture. At 96 DPI one pixel is one device-independent unit.
        var bmp = new RenderTargetBitmap(Math.Max(1, w), Math.Max(1, h), 96, 96, PixelFormats.Pbgra32);
        bmp.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        var path = Report + ".png";
        using var stream = File.Create(path);
        encoder.Save(stream);
        return path;
    }

    /// <summary>
    /// 이 스레드에 CBT 훅을 걸어 창이 활성화되지 않게 한다 — 시험 중에 뜨는 창이 포커스를 빼앗지 않는다.
    /// </summary>
    const int WH_CBT = 5, HCBT_ACTIVATE = 5;
    delegate nint HookProc(int code, nint wParam, nint lParam);
    static nint _hook;
    /// <summary>
    /// Kept in a static field so the delegate stays alive while user32 holds the hook.
    /// </summary>
    static HookProc? _proc;
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();

    static void HideThreadWindows()
    {
        // Returning nonzero from a CBT hook for HCBT_ACTIVATE blocks the activation; every other
        // code goes on down the chain.
        _proc = (code, wParam, lParam) => code == HCBT_ACTIVATE ? 1 : CallNextHookEx(_hook, code, wParam, lParam);
        _hook = SetWindowsHookEx(WH_CBT, _proc, 0, GetCurrentThreadId());
    }

    static bool _finished;
}
