using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace AX;

/// <summary>
/// axi 의 본 창 — 제목줄(제목 · 메뉴 · 도구 탭), 본문, 상태 줄과 우하단 구석. 자리는 axi.json 에 남고,
/// 전역 단축키는 HotkeyRelay 가, 다른 도구의 기별은 axi 의 파이프가 받는다.
/// </summary>
public partial class MainWindow : Window
{
    readonly ShotSettings _shot = new();
    readonly AxiSettingsHost _host;
    readonly ToolMenuBar _menus;
    readonly PipeListener _pipe;
    SettingsWindow? _settings;

    public MainWindow(IReadOnlyList<string> paths)
    {
        InitializeComponent();
        Common = ReadCommon();
        _host = new AxiSettingsHost(this);
        TitleBarTheme.Apply(this);
        if (_shot.ShotBounds is { } frame && SessionFrame.IsUsable(frame)) SessionFrame.Apply(this, frame);
        else (Width, Height) = (SessionFrame.DefaultWidth, SessionFrame.DefaultHeight);
        if (_shot.ShotMaximized) WindowState = WindowState.Maximized;
        LastToolWatch.Attach(this, "axi");

        Toolbar.KeySource = this;
        Toolbar.LookUpShortcut = id => Common.ShortcutFor(id);
        Toolbar.SettingsRequested += (_, _) => OpenSettings();
        Toolbar.LaunchFailed += (_, id) => Say($"{ToolTable.Find(id)?.Label ?? id} 를 열지 못했습니다");
        Toolbar.Notice += (_, text) => Say(text);
        Corner.SettingsRequested += (_, _) => OpenSettings();

        _menus = new ToolMenuBar(this, MenuBar, Burger) { ShortcutText = id => Common.ShortcutFor(id) };
        _menus.Build(BuildMenus);
        MenuSlot.SizeChanged += (_, _) => _menus.Fit(MenuSlot.ActualWidth);
        InitExplorer();
        InitPanels();

        Relay = new HotkeyRelay("axi", () => Common.Shortcuts, OnHotkey, () => Common.ForceHotkeys);
        _pipe = new PipeListener(ToolClient.PipeOf("axi"), message => Dispatcher.BeginInvoke(() => OnToolMessage(message)));
        SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(OnWindowMessage);
        Loaded += (_, _) =>
        {
            Relay.Start();
            if (paths.Count > 0) Open(paths);
        };
        Closing += (_, _) =>
        {
            IsClosing = true;
            _shot.SetShotFrame(SessionFrame.Current(this), WindowState == WindowState.Maximized);
        };
        Closed += (_, _) =>
        {
            Relay.Dispose();
            _pipe.Dispose();
        };
    }

    /// <summary>공용 설정 — 다른 도구가 바꿨다고 알리면 다시 읽는다.</summary>
    public CommonSettings Common { get; private set; }

    /// <summary>공용 설정을 읽는다 — 쓸 수 없는 출력 폴더는 이번 실행만 기본 폴더로(저장된 값은 그대로).</summary>
    static CommonSettings ReadCommon()
    {
        var common = new CommonSettings();
        try { common.EnsureOutputDirectory(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { CrashGuard.Log("output-folder", ex); }
        return common;
    }

    /// <summary>전역 단축키를 맡는 중계.</summary>
    internal HotkeyRelay Relay { get; }

    /// <summary>창이 닫히는 중.</summary>
    public bool IsClosing { get; private set; }

    /// <summary>상태 줄에 한 줄을 띄운다.</summary>
    public void Say(string text) => StatusLine.Text = text;

    IEnumerable<MenuItem> BuildMenus(bool accessKeys)
    {
        yield return CaptureMenu(accessKeys);
        yield return LayoutMenu(accessKeys);
        var tools = ToolMenuBar.Top("도구", accessKeys);
        _menus.Add(tools, "설정", () => OpenSettings());
        _menus.Add(tools, "개발자에게 보내기", () => ProblemReporter.ShowManual(this));
        _menus.Add(tools, "AXI 정보", () => OpenSettings(SettingsPage.About));
        yield return tools;
    }

    /// <summary>설정 창은 하나만 — 열려 있으면 앞으로 가져온다.</summary>
    void OpenSettings(SettingsPage? page = null)
    {
        if (_settings is null)
        {
            _settings = new SettingsWindow(_host) { Owner = this };
            _settings.Closed += (_, _) => _settings = null;
            _settings.Show();
        }
        if (page is { } shown) _settings.ShowPage(shown);
        WindowHelpers.BringToFront(_settings);
    }

    /// <summary>전역 단축키가 눌렸다 — 화면 찍기.</summary>
    void OnHotkey(string id)
    {
        if (id == "shot.capture") Capture(Shot.Pick);
    }

    /// <summary>다른 도구의 기별 — activate 는 창을 앞으로(보낸 창의 자리에), open 은 그 파일까지 건넨다.</summary>
    void OnToolMessage(ToolMessage message)
    {
        if (message.Cmd is not ("activate" or "open")) return;
        if (ShotSettings.ToRect(ShotSettings.ParseFrame(message.Frame)) is { } frame && SessionFrame.IsUsable(frame)) SessionFrame.Apply(this, frame);
        WindowHelpers.BringToFront(this);
        if (message.Cmd == "open" && message.Path is { } paths) Open(paths.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>받은 파일 가운데 첫 그림을 가운데에 보인다.</summary>
    void Open(IReadOnlyList<string> paths) => Show(paths.FirstOrDefault(path => ToolSend.KindOf(path) == ToolSend.Image) ?? paths[0]);

    /// <summary>모든 도구에 오는 기별 — 공용 설정이 바뀌면 다시 읽고 단축키를 다시 걸고(캡처 폴더가 바뀌었으면 나무도), 녹화가 시작 · 끝나면 설정 창에 알린다.</summary>
    nint OnWindowMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != ToolSignal.Message) return 0;
        switch ((ToolSignalKind)wParam.ToInt32())
        {
            case ToolSignalKind.SettingsChanged:
                Dispatcher.BeginInvoke(() =>
                {
                    var shots = Common.ShotDirectory;
                    Common = ReadCommon();
                    Relay.Reload();
                    SettingsWindow.NotifyState();
                    if (!string.Equals(shots, Common.ShotDirectory, StringComparison.OrdinalIgnoreCase)) LoadFolders();
                });
                break;
            case ToolSignalKind.RecordingStarted or ToolSignalKind.RecordingStopped:
                Dispatcher.BeginInvoke(_host.OnRecordingChanged);
                break;
        }
        return 0;
    }
}
