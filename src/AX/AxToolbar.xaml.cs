using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace AX;

/// <summary>
/// 창 제목줄 안에 들어가 도구 사이를 오가는 탭.
/// 보내기는 도구가 실제로 받는 것만 보낸다.
/// </summary>
public partial class AxToolbar : UserControl
{
    private bool _settingCurrent;
    private bool _playerOnly;
    public const string PlayerOnlyNote =
        "이 창은 플레이어 전용입니다 · 캡처 · 편집 · 설정은 첫 번째로 띄운 AX 에서";
    private string? _lockedReason;

    /// <summary>현재 도구(플레이어/이미지/캡처/편집)에 해당하는 탭.</summary>
    public static readonly DependencyProperty CurrentProperty =
        DependencyProperty.Register(nameof(Current), typeof(string), typeof(AxToolbar),
            new PropertyMetadata("", OnCurrentChanged));

    /// <summary>마우스가 올라가면 탭이 커지는 모양을 쓸지.</summary>
    public static readonly DependencyProperty GrowOnHoverProperty =
        DependencyProperty.Register(nameof(GrowOnHover), typeof(bool), typeof(AxToolbar),
            new PropertyMetadata(false, (d, _) => ((AxToolbar)d).ApplyLook()));

    private readonly Dictionary<string, (RadioButton tab, Ellipse dot)> _tabs = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Path> _faces = new(System.StringComparer.OrdinalIgnoreCase);

    public AxToolbar()
    {
        InitializeComponent();
        BuildTabs();
        // 마우스가 탭에 올 때 보낼 것을 다시 세어 안내를 맞춘다
        ToolTabs.MouseEnter += (_, _) => RefreshSend();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public string Current
    {
        get => (string)GetValue(CurrentProperty);
        set => SetValue(CurrentProperty, value);
    }

    public bool GrowOnHover
    {
        get => (bool)GetValue(GrowOnHoverProperty);
        set => SetValue(GrowOnHoverProperty, value);
    }

    private Style TabStyle => (Style)FindResource(GrowOnHover ? "ToolTabGrow" : "ToolTab");

    private void ApplyLook()
    {
        foreach (var pair in _tabs.Values)
            pair.tab.Style = TabStyle;
        MoreTab.Style = (Style)FindResource(GrowOnHover ? "BarIconButtonGrow" : "BarIconButton");
        ToolSwitch.Style = MoreTab.Style;
    }

    /// <summary>도구 그림 이름에 맞는 아이콘 리소스 키.</summary>
    public static string IconKey(string icon) => icon switch
    {
        "download" => "Icon.Import",
        "shot" => "Icon.Shot",
        "capture" => "Icon.Capture",
        "edit" => "Icon.Edit",
        "player" => "Icon.Player",
        _ => "Icon.Screen"
    };

    private void BuildTabs()
    {
        ToolTabs.Children.Clear();
        _tabs.Clear();
        var shown = ToolTable.All.Where(t => Shown(t.Id)).ToList();
        foreach (var tool in shown.Where(t => t.Group != "side").Concat(shown.Where(t => t.Group == "side")))
            ToolTabs.Children.Add(MakeTab(tool));
        ShowSwitchFace();
    }

    private RadioButton MakeTab(ToolInfo tool)
    {
        var face = new Path { Style = (Style)FindResource("TabIcon") };
        face.SetResourceReference(Path.DataProperty, IconKey(tool.Icon));
        var dot = new Ellipse
        {
            Width = 4,
            Height = 4,
            Fill = System.Windows.Media.Brushes.Gray,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Visibility = Visibility.Hidden,
            IsHitTestVisible = false
        };
        face.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
        face.RenderTransform = new ScaleTransform(1, 1);
        var content = new Grid { Height = 26 };
        content.Children.Add(face);
        content.Children.Add(dot);
        var tab = new RadioButton
        {
            Style = TabStyle,
            Content = content,
            GroupName = "AxTools" + GetHashCode().ToString(CultureInfo.InvariantCulture),
            Tag = tool.Id,
            ToolTip = TipFor(tool),
            AllowDrop = true
        };
        AutomationProperties.SetName(tab, tool.Label + " · " + tool.Name);
        tab.Checked += OnTabChecked;
        tab.DragEnter += OnTabDragOver;
        tab.DragOver += OnTabDragOver;
        tab.DragLeave += OnTabDragLeave;
        tab.Drop += OnTabDrop;
        _tabs[tool.Id] = (tab, dot);
        _faces[tool.Id] = face;
        return tab;
    }

    public event System.EventHandler<ToolRequestEventArgs>? ToolRequested;
    public event System.EventHandler? SettingsRequested;
    public event System.EventHandler<string>? LaunchFailed;
    public event System.Action<ContextMenu>? MenuOpening;
    /// <summary>지금 창에서 고른 파일 · 다른 도구로 넘기는 데 쓴다.</summary>
    public System.Func<IReadOnlyList<string>?>? SendSource { get; set; }
    public event System.EventHandler<string>? Notice;

    /// <summary>받을 도구의 탭 안내에 무슨 파일을 몇 개 받는지 붙인다.</summary>
    public void RefreshSend()
    {
        var paths = _playerOnly ? null : SendSource?.Invoke();
        foreach (var (id, pair) in _tabs)
        {
            var tool = ToolTable.Find(id);
            if (tool is null) continue;
            var split = paths is { Count: > 0 } && !IsCurrent(id) && tool.Send is not null
                ? ToolSend.Split(id, paths) : null;
            // 잠금 · 플레이어 창의 안내는 건드리지 않는다
            if (_lockedReason is null && !_playerOnly)
                pair.tab.ToolTip = split is { Accepted: { Count: > 0 } }
                    ? TipFor(tool) + System.Environment.NewLine + SendTip(tool, split)
                    : TipFor(tool);
        }
    }

    /// <summary>
    /// 받을 수 있는 것만 보낼 때 도구 탭 말풍선에 실제 보낼 파일 · 거르는 파일 · 단축키를 한 줄로 붙인다.
    /// </summary>
    private string SendTip(ToolInfo tool, SendSplit split)
    {
        var shortcut = SendKeys.FirstOrDefault(k => k.tool == tool.Id).key;
        var keys = shortcut is null ? null : LookUpShortcut?.Invoke(shortcut) ?? Shortcuts.Find(shortcut)?.Default;
        var dropped = split.Left.Count > 0
            ? " · " + string.Join(" · ", split.Left.Select(l => $"{l.Kind} {l.Count}개")) + "는 빼고" : "";
        return ToolSend.Action(tool, split) + (string.IsNullOrEmpty(keys) ? "" : " · " + keys) + dropped;
    }

    private bool IsCurrent(string id) => string.Equals(id, Current, System.StringComparison.OrdinalIgnoreCase);
    private bool Shown(string id) => IsCurrent(id) || ToolTable.Available(id);

    /// <summary>
    /// 고른 파일을 받는 도구로 보낸다. 현재 도구면 아무 일도 하지 않는다. 받을 수 있는 파일이 하나라도 있으면 그것만 전해 연다
    /// (나머지는 넘어가고 안내에 몇 개를 그렇게 보냈는지 적는다). 하나도 없으면 묻지 않고 넘어가기만 한다.
    /// </summary>
    public void SendTo(string id, IReadOnlyList<string>? paths) => Request(id, paths, false);

    /// <summary>보내기 메뉴: 지금 도구가 아닌, 보내기를 받는 도구를 보이고 받을 것이 없는 도구는 꺼 둔다.</summary>
    public MenuItem SendMenu(IReadOnlyList<string> paths) =>
        SendMenuFor(paths, Current, id => SendTo(id, paths), locked: _playerOnly);

    public static MenuItem SendMenuFor(IReadOnlyList<string> paths, string? current,
        System.Action<string> send, bool locked = false)
    {
        var menu = new MenuItem
        {
            Header = ExplorerLook.MenuSend,
            Icon = new Path
            {
                Style = (Style)System.Windows.Application.Current.FindResource("Icon"),
                Data = (Geometry)System.Windows.Application.Current.FindResource("Icon.Send"),
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform
            }
        };
        foreach (var tool in ToolTable.All.Where(t => t.Group != "side")
                     .Concat(ToolTable.All.Where(t => t.Group == "side")))
        {
            if (tool.Send is null || string.Equals(tool.Id, current, System.StringComparison.OrdinalIgnoreCase)
                || !ToolTable.Available(tool.Id)) continue;
            var id = tool.Id;
            var split = ToolSend.Split(id, paths);
            var item = MenuLine(ExplorerLook.SendLine(tool.Label, split.Accepted.Count > 0 ? ToolSend.Action(tool, split) : null),
                IconKey(tool.Icon), () => send(id));
            item.IsEnabled = split.Accepted.Count > 0 && !locked;
            if (!item.IsEnabled)
            {
                item.ToolTip = "고른 것 가운데 " + tool.Label + " 가 받는 것이 없습니다";
                ToolTipService.SetShowOnDisabled(item, true);
            }
            menu.Items.Add(item);
        }
        menu.IsEnabled = menu.Items.OfType<MenuItem>().Any(i => i.IsEnabled);
        return menu;
    }

    private static IReadOnlyList<string>? DroppedFiles(DragEventArgs e) =>
        e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files
            ? files : null;

    private void OnTabDragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        if (sender is not RadioButton { Tag: string id } || IsCurrent(id) || _playerOnly ||
            DroppedFiles(e) is not { } paths) return;
        if (ToolSend.Split(id, paths).Accepted.Count == 0) return;
        e.Effects = e.AllowedEffects.HasFlag(DragDropEffects.Copy) ? DragDropEffects.Copy : e.AllowedEffects & DragDropEffects.Link;
    }

    private void OnTabDragLeave(object sender, DragEventArgs e) => RefreshSend();

    private void OnTabDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (sender is not RadioButton { Tag: string id } || IsCurrent(id) || _playerOnly ||
            DroppedFiles(e) is not { } files) { RefreshSend(); return; }
        var paths = files.ToList();
        // 끌어놓기가 풀리기 전에는 도구전환 · 창쌓기 차례가 남아 있다 - 부르는 차례를 끌어놓기 뒤로 미룬다
        Dispatcher.BeginInvoke(() => SendTo(id, paths));
    }

    /// <summary>방금 보낸 도구의 그림에 숨 한 번 튄다 - 말과 몸짓이 어긋나지 않게.</summary>
    private void Pulse(string id)
    {
        if (!_faces.TryGetValue(id, out var face) || face.RenderTransform is not ScaleTransform scale) return;
        var hop = new DoubleAnimationUsingKeyFrames { Duration = System.TimeSpan.FromMilliseconds(320) };
        hop.KeyFrames.Add(new EasingDoubleKeyFrame(1.3, KeyTime.FromPercent(0.4)) { EasingFunction = new QuadraticEase() });
        hop.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromPercent(1.0)) { EasingFunction = new QuadraticEase() });
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, hop);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, hop);
    }

    private string TipFor(ToolInfo tool)
    {
        var shortcut = Keys.FirstOrDefault(k => k.tool == tool.Id).key;
        var keys = shortcut is null ? null : LookUpShortcut?.Invoke(shortcut) ?? Shortcuts.Find(shortcut)?.Default;
        return tool.Label + " · " + tool.Name + (string.IsNullOrEmpty(keys) ? "" : " · " + keys);
    }

    /// <summary>보내기 줄과 도구서랍 줄의 모양. check가 있으면 토글 줄(체크)이다.</summary>
    public static MenuItem MenuLine(string header, string icon, System.Action act,
        bool? check = null, string? gesture = null)
    {
        var item = new MenuItem
        {
            Header = header,
            InputGestureText = gesture ?? "",
            Icon = new Path
            {
                Style = (Style)System.Windows.Application.Current.FindResource("Icon"),
                Data = (Geometry)System.Windows.Application.Current.FindResource(icon),
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform
            }
        };
        if (check is { } c) { item.IsCheckable = true; item.IsChecked = c; }
        item.Click += (_, _) => act();
        return item;
    }

    /// <summary>도구 탭을 보일지 · 보이지 않으면 도구 탭 대신 도구 메뉴 단추가 나온다.</summary>
    public bool TabsVisible
    {
        get => ToolTabs.Visibility == Visibility.Visible;
        set
        {
            ToolTabs.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            ToolSwitch.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>도구 탭과 제목 사이의 간격 너비를 넓힌다.</summary>
    public bool WideGap
    {
        get => CaptionGap.Width >= TitleBarSize.ToolGap;
        set => CaptionGap.Width = value ? TitleBarSize.ToolGap : TitleBarSize.ToolGapNarrow;
    }

    /// <summary>좁은 제목줄에서 도구 탭 대신 나오는 자리 · 들어 있는 그림 · 말은 지금 도구의 것(누르면 도구전환 메뉴).</summary>
    private void ShowSwitchFace()
    {
        var tool = ToolTable.Find(Current);
        ToolSwitchIcon.SetResourceReference(Path.DataProperty, IconKey(tool?.Icon ?? ""));
        var name = tool is null ? Current.ToUpperInvariant() : tool.Label + " " + tool.Name;
        ToolSwitch.ToolTip = "지금 도구 · " + name + System.Environment.NewLine + "누르면 아래로 도구가 펼쳐집니다 · 골라서 그 도구로";
    }

    private void OnToolSwitchClick(object sender, RoutedEventArgs e)
    {
        RefreshStates();
        var menu = new ContextMenu { PlacementTarget = ToolSwitch, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        var recording = ToolState.IsRecording;
        foreach (var tool in ToolTable.All.Where(t => Shown(t.Id)))
        {
            var id = tool.Id;
            var current = string.Equals(id, Current, System.StringComparison.OrdinalIgnoreCase);
            var note = id == "axc" && recording ? "녹화 중" : !current && ToolState.IsRunning(id) ? "떠 있음" : null;
            var item = MenuLine(tool.Label + "  " + tool.Name, IconKey(tool.Icon), () => Request(id), check: current, gesture: note);
            item.IsEnabled = !_playerOnly || id == "axp";
            AutomationProperties.SetName(item, tool.Label + " · " + tool.Name);
            if (current) item.FontWeight = FontWeights.SemiBold;
            menu.Items.Add(item);
        }
        menu.Closed += (_, _) => IsMenuOpen = false;
        IsMenuOpen = true;
        menu.IsOpen = true;
    }

    private void OnMoreClick(object sender, RoutedEventArgs e)
    {
        RefreshStates();
        var menu = new ContextMenu { PlacementTarget = MoreTab, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        MenuOpening?.Invoke(menu);
        if (menu.Items.Count > 0) menu.Items.Add(new Separator());
        menu.Items.Add(MenuLine("개발자에게 보내기", "Icon.Send", () => ProblemReporter.ShowManual(Window.GetWindow(this))));
        var settings = MenuLine("설정", "Icon.Gear", () => SettingsRequested?.Invoke(this, System.EventArgs.Empty));
        settings.IsEnabled = !_playerOnly;
        menu.Items.Add(settings);
        menu.Closed += (_, _) => IsMenuOpen = false;
        IsMenuOpen = true;
        menu.IsOpen = true;
    }

    /// <summary>플레이어 전용 창 · 도구를 바꿀 수 없고 도구를 연 자리(전환 · 템플릿)도 닿지 않는다 -
    /// 닿으면 템플릿이 도구 칸을 열고 플레이어를 닫아 '전용' 창이 스스로 깨진다.</summary>
    public bool PlayerOnly
    {
        get => _playerOnly;
        set
        {
            _playerOnly = value;
            foreach (var (id, pair) in _tabs)
            {
                if (id == "axp") continue;      // 플레이어 탭이 곧 현재 창 - 붙잡으면 '닿을 수 없는' 안내가 늘 붙는다
                pair.tab.IsEnabled = !value;
                pair.tab.Opacity = value ? 0.175 : 1;   // 꺼진 탭도 안내를 볼 만큼은 보이게
                ToolTipService.SetShowOnDisabled(pair.tab, true);
                if (value) pair.tab.ToolTip = PlayerOnlyNote;
            }
        }
    }

    /// <summary>창 설정이 도구 전환을 막을 때 - 도구 탭은 흐리게 하고 안내에 이유를 둔다.</summary>
    public string? LockedReason
    {
        get => _lockedReason;
        set
        {
            if (_lockedReason == value || _playerOnly) return;      // 플레이어 창의 탭은 금지 이유가 비친 안내에 붙잡혀 있지 않게
            _lockedReason = value;
            foreach (var (id, pair) in _tabs)
            {
                if (pair.tab.IsChecked == true) continue;       // 현재 도구의 안내는 도구 이름이다
                var tool = ToolTable.Find(id);
                var tip = tool is not null ? TipFor(tool) : id;
                pair.tab.Opacity = value is null ? 1 : 0.45;
                pair.tab.ToolTip = value is null ? tip : tip + System.Environment.NewLine + value;
            }
        }
    }

    /// <summary>도구 메뉴가 열린 동안 참.</summary>
    public bool IsMenuOpen { get; private set; }

    private static void OnCurrentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((AxToolbar)d).ApplyCurrent();

    private void ApplyCurrent()
    {
        _settingCurrent = true;
        foreach (var (id, pair) in _tabs)
            pair.tab.IsChecked = string.Equals(id, Current, System.StringComparison.OrdinalIgnoreCase);
        _settingCurrent = false;
        ShowSwitchFace();
        RefreshStates();
    }

    /// <summary>창이 돌아갈 때 · 녹화 중 표시를 맞춘다.</summary>
    public void RefreshStates()
    {
        // 녹화는 빨강, '떠 있음'은 회색
        var rec = ToolState.IsRecording;
        foreach (var (id, pair) in _tabs)
        {
            var current = string.Equals(id, Current, System.StringComparison.OrdinalIgnoreCase);
            if (id == "axc" && rec)
            {
                pair.dot.Fill = TryFindResource("RecBrush") as System.Windows.Media.Brush
                               ?? System.Windows.Media.Brushes.Red;
                pair.dot.Visibility = Visibility.Visible;
            }
            else
            {
                pair.dot.Fill = System.Windows.Media.Brushes.Gray;
                pair.dot.Visibility = !current && ToolState.IsRunning(id) ? Visibility.Visible : Visibility.Hidden;
            }
        }
        ToolSwitchDot.Fill = TryFindResource("RecBrush") as System.Windows.Media.Brush
                             ?? System.Windows.Media.Brushes.Red;
        ToolSwitchDot.Visibility = rec ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>도구 단축키 · 도구 탭 안내가 붙는 키 조회.</summary>
    public System.Func<string, string?>? LookUpShortcut
    {
        get => _lookUp;
        set
        {
            _lookUp = value;
            foreach (var (id, pair) in _tabs)
            {
                var tool = ToolTable.Find(id);
                if (tool is not null && _lockedReason is null && !_playerOnly) pair.tab.ToolTip = TipFor(tool);
            }
        }
    }

    /// <summary>단축키가 이 키 입력과 같은가.</summary>
    private bool Matches(string id, KeyEventArgs e)
    {
        var keysText = LookUpShortcut?.Invoke(id) ?? Shortcuts.Find(id)?.Default;
        return ShortcutKey.TryParse(keysText, out var key) && key.Matches(e);
    }

    private System.Func<string, string?>? _lookUp;

    private void OnTabChecked(object sender, RoutedEventArgs e)
    {
        if (_settingCurrent || sender is not RadioButton { Tag: string id }) return;
        ApplyCurrent();
        Request(id);
    }

    /// <summary>다른 도구를 연다 · 지금 고른 것 가운데 받는 것이 있으면 함께 보낸다(탭 · 도구 메뉴).</summary>
    public void Request(string id) => Request(id, SendSource?.Invoke(), quietIfNone: true);

    /// <summary>다른 도구를 연다 · 보내기 없이 옮긴다.</summary>
    public void Switch(string id) => Request(id, null, quietIfNone: true);

    /// <summary>도구 창을 연다. chosen에서 받을 수 있는 것이 있으면 그것만 전하고 몇 개를 그렇게 보냈다고 안내한다
    /// (나머지는 넘어간다).</summary>
    private void Request(string id, IReadOnlyList<string>? chosen, bool quietIfNone)
    {
        if (IsCurrent(id)) return;
        var tool = ToolTable.Find(id);
        SendSplit? chosenSplit = null;
        if (chosen is { Count: > 0 } && tool is not null && !_playerOnly)
        {
            var split = ToolSend.Split(id, chosen);
            if (split.Accepted.Count > 0) chosenSplit = split;
            // 넘어갈 때는 묻지 않고 이유를 안내에 남긴다
            else if (tool.Send is not null || !quietIfNone)
                Notice?.Invoke(this, "고른 것 가운데 " + tool.Label + " 가 받는 것이 없어 넘어가기만 했습니다");
        }
        var args = new ToolRequestEventArgs(id)
        {
            Send = chosenSplit,
            Message = chosenSplit is null ? null : ToolMessage.Send(chosenSplit.Accepted)
        };
        ToolRequested?.Invoke(this, args);
        if (args.Handled) return;
        var message = (args.Message ?? ToolMessage.Activate) with { Frame = args.Message?.Frame ?? HostFrame() };
        _ = OpenAsync(id, message, chosenSplit);
    }

    private async Task OpenAsync(string id, ToolMessage message, SendSplit? split = null)
    {
        bool ok;
        try { ok = await ToolLauncher.OpenAsync(id, message, null); }
        catch (System.Exception ex) { CrashGuard.Log("toolbar-open", ex); ok = false; }
        if (!ok) LaunchFailed?.Invoke(this, id);
        else if (split is not null)
        {
            var tool = ToolTable.Find(id);
            if (tool is not null)
            {
                Pulse(id);      // 도구가 받았다는 것에 몸으로 답한다
                Notice?.Invoke(this, ToolSend.SentNote(tool, split));
            }
        }
        RefreshStates();
    }

    /// <summary>이 창이 있는 자리. 창이 없으면 null.</summary>
    private string? HostFrame()
    {
        var window = Window.GetWindow(this);
        if (window is null) return null;
        var rect = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
            : window.RestoreBounds;
        return rect.IsEmpty || rect.Width <= 0 ? null
            : SettingsBook<CommonSettings.State>.FormatFrame(rect.X, rect.Y, rect.Width, rect.Height);
    }

    /// <summary>도구 단축키를 받는 창 · 도구 창에 끼울 때는 그 창을 준다.</summary>
    public Window? KeySource { get; set; }

    private Window? _host;
    private HwndSource? _source;
    private Window? _activator;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplyCurrent();
        _host = KeySource ?? Window.GetWindow(this);
        if (_host is not null) _host.PreviewKeyDown += OnHostKeyDown;
        // 창이 앞에 올 때마다 표시를 맞춘다
        _activator = Window.GetWindow(this);
        if (_activator is not null) _activator.Activated += OnHostActivated;
        // 다른 도구가 창을 열거나 닫아도 이 창은 다시 그려지지 않는다 - 도구 창이 보낸 신호로 녹화 중 표시를 맞춘다
        var window = Window.GetWindow(this);
        if (window is not null)
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle != System.IntPtr.Zero)
            {
                _source = HwndSource.FromHwnd(handle);
                _source?.AddHook(OnWindowMessage);
            }
        }
    }

    /// <summary>
    /// 도구 단축키와 그 도구. 보내기가 붙은 단축키가 먼저 비교된다.
    /// </summary>
    private static readonly (string key, string tool)[] Keys =
    {
        ("session.shot", "axi"), ("session.capture", "axc"),
        ("session.edit", "axe"), ("session.player", "axp")
    };
    private static readonly (string key, string tool)[] SendKeys =
    {
        ("session.send.shot", "axi"), ("session.send.edit", "axe"), ("session.send.player", "axp")
    };

    /// <summary>도구 창이 알린 녹화 시작 · 끝에 맞춰 표시를 고친다.</summary>
    private nint OnWindowMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == ToolSignal.Message && wParam.ToInt32() is (int)ToolSignalKind.RecordingStarted
            or (int)ToolSignalKind.RecordingStopped)
            Dispatcher.BeginInvoke(new System.Action(RefreshStates));
        return System.IntPtr.Zero;
    }

    /// <summary>창이 앞에 올 때마다 표시를 맞춘다.</summary>
    private void OnHostActivated(object? sender, System.EventArgs e) => RefreshStates();

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_activator is not null) _activator.Activated -= OnHostActivated;
        _activator = null;
        if (_host is not null) _host.PreviewKeyDown -= OnHostKeyDown;
        _host = null;
        _source?.RemoveHook(OnWindowMessage);
        _source = null;
    }

    /// <summary>다른 곳에서 받은 키를 도구 단축키로 처리한다.</summary>
    public void HandleKey(KeyEventArgs e) => OnHostKeyDown(this, e);

    private void OnHostKeyDown(object sender, KeyEventArgs e)
    {
        if (_playerOnly) return;        // 플레이어 전용 창은 도구 단축키로도 다른 도구를 열지 않는다
        // 보내기 붙은 단축키가 먼저다
        foreach (var (key, toolId) in SendKeys)
            if (Shown(toolId) && Matches(key, e))
            {
                if (IsCurrent(toolId)) return;      // 현재 도구로 누르면 건드리지 않는다 - 마저 닿게
                e.Handled = true;
                Request(toolId);
                return;
            }
        string? target = null;
        foreach (var (key, toolId) in Keys)
            if (Shown(toolId) && Matches(key, e)) { target = toolId; break; }
        // 다음 세션 단축키 - 현재 세션 다음 도구로 돈다(마지막이면 처음으로)
        if (target is null && Matches("session.next", e))
        {
            var order = ToolTable.All.Where(t => t.Group != "side" && Shown(t.Id)).Select(t => t.Id).ToList();
            if (order.Count > 0)
                target = order[(order.FindIndex(id => string.Equals(id, Current, System.StringComparison.OrdinalIgnoreCase)) + 1) % order.Count];
        }
        if (target is null || string.Equals(target, Current, System.StringComparison.OrdinalIgnoreCase)) return;
        // 도구 단축키는 보내기 없이 그 도구로
        e.Handled = true;
        Request(target, null, quietIfNone: true);
    }
}
