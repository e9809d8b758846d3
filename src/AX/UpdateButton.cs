/*
 * A corner button that shows the app's update state from AppUpdate.Status. On Loaded it subscribes
 * to the window's UpdateIndicator. Each indicator change, visibility change or hover change reruns
 * Paint, which sets the tooltip, dimming, count badge, icon fill and outline color. The outline is
 * the shared brush _line used as the frame's BorderBrush: breathing animates its Color, and Paint
 * sets the Color directly only while no animation runs. A click opens or closes UpdatePopup unless
 * the stage is Idle, and Unloaded unsubscribes and stops the animation.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace AX;

/// <summary>
/// 우하단 업데이트 버튼(19.2). 축소 리본(RailOnly)에서는 준비 전까지 접힌다(Collapsed).
/// </summary>
public sealed class UpdateButton : Button
{
    /// <summary>
    /// Resting outline color, used when the button is neither hovered nor in the Ready stage.
    /// </summary>
    static readonly Color Line = Parse(ExplorerLook.CornerLine);
    static readonly Color BreathFrom = Parse(ExplorerLook.UpdateBreathFrom);// 숨 저점 색
    static readonly Color Accent = Parse(ExplorerLook.UpdateAccent);
    readonly Border _frame;
    readonly Path _icon;                                // 다이아몬드. 준비되면 채운다
    readonly Border _count;                             // 쌓인 판본 수. 없으면 숨김
    readonly TextBlock _countText;
    readonly SolidColorBrush _line;                     // 들숨 보간 대상 — Background가 아니다
    /// <summary>
    /// Set only while the button sits in a window; while it is null, Paint treats breathing as off.
    /// </summary>
    UpdateIndicator _indicator;
    bool _breathing;

    public Border Face => _frame;
    /// <summary>
    /// Returns null when the badge is collapsed, even though _countText then still holds an empty
    /// string.
    /// </summary>
    public string CountShown => _count.Visibility == Visibility.Visible ? _countText.Text : null;   // 표시 중인 배지 글자
    public bool RailOnly { get; set; }  // true면 준비 전 숨김

    public UpdateButton()
    {
        _line = new SolidColorBrush(Line);
        Width = Height = ExplorerLook.CornerButton;
        Cursor = Cursors.Hand;
        Focusable = true;
        // A bare ContentPresenter template drops the default Button chrome, so the grid below is
        // the whole visual.
        Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };

        _icon = new Path
        {
            Width = ExplorerLook.CornerIcon, Height = ExplorerLook.CornerIcon, Stretch = Stretch.Uniform,
            StrokeThickness = 1.6, StrokeLineJoin = PenLineJoin.Round,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            // 리소스에 없으면 내장 경로로.
            Data = TryFindIcon("Icon.Diamond") ?? Geometry.Parse("M12,3L21,12L12,21L3,12Z"),
        };
        _frame = new Border
        {
            Background = new SolidColorBrush(Parse(ExplorerLook.CornerFill)),
            BorderBrush = _line,
            BorderThickness = new Thickness(ExplorerLook.UpdateLine),
            CornerRadius = new CornerRadius(9.6),
            Child = _icon,
        };

        // 쌓인 판본 수 — 면 우상단에 뱃지로.
        _countText = new TextBlock
        {
            FontSize = ExplorerLook.UpdateCountFont, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };
        _count = new Border
        {
            MinWidth = ExplorerLook.UpdateCountSize, Height = ExplorerLook.UpdateCountSize, CornerRadius = new CornerRadius(6),
            Padding = new Thickness(2, 0, 2, 0),
            Background = new SolidColorBrush(Accent), Child = _countText,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -6, -6, 0),   // 면 바깥 우상단에 걸치게
            Visibility = Visibility.Collapsed, IsHitTestVisible = false,
        };
        // ClipToBounds is off so the badge's negative margin can hang past the frame; the badge is
        // added second so it draws on top.
        var grid = new Grid { ClipToBounds = false };
        grid.Children.Add(_frame);
        grid.Children.Add(_count);

        Content = grid;
        AutomationProperties.SetName(this, ExplorerLook.UpdateTitle);
        // Attach waits for Loaded because Window.GetWindow finds nothing before the button is in a
        // window tree.
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        IsVisibleChanged += (_, _) => Paint();
        MouseEnter += (_, _) => Paint();
        MouseLeave += (_, _) => Paint();
        Click += (_, _) =>
        {
            // Idle clicks do nothing; Paint dims the button to 0.45 opacity in that stage.
            if (AppUpdate.Status.Stage == UpdateStage.Idle) return;
            UpdatePopup.Toggle(this);
        };
    }

    /// <summary>리소스의 다이아몬드 Geometry — 없으면 null.</summary>
    Geometry TryFindIcon(string key) => Application.Current?.TryFindResource(key) as Geometry;

    void Attach()
    {
        // Returns early if already attached, so a repeated Loaded does not subscribe twice; with
        // no window, _indicator stays null.
        if (_indicator != null || Window.GetWindow(this) is not { } window) return;
        _indicator = UpdateIndicator.For(window);
        _indicator.Changed += Paint;
        _indicator.RecordingStarted += UpdatePopup.CloseUnlessWaiting;
        if (_icon.Data == null) _icon.Data = TryFindIcon("Icon.Diamond");
        Paint();
    }

    void Detach()
    {
        if (_indicator == null) return;
        _indicator.Changed -= Paint;
        _indicator.RecordingStarted -= UpdatePopup.CloseUnlessWaiting;
        _indicator = null;
        // Removes the Color animation so the brush does not keep animating after unload.
        Breath(false);
    }

    /// <summary>표시 판정과 외형.</summary>
    void Paint()
    {
        var status = AppUpdate.Status;
        bool show = status.Stage == UpdateStage.Ready;
        string tip = UpdateIndicator.Tip(status);
        ToolTip = tip;
        AutomationProperties.SetHelpText(this, tip);

        Opacity = status.Stage == UpdateStage.Idle ? 0.45 : 1.0;
        // Visibility is changed only for RailOnly; otherwise Paint leaves it alone.
        if (RailOnly) Visibility = show ? Visibility.Visible : Visibility.Collapsed;

        // Behind is 0 while Idle or Checking, and CountText turns values below UpdateCountFrom
        // into null, which collapses the badge; a count above UpdateCountMax shows as that maximum
        // followed by "+".
        string badge = UpdateNotes.CountText(UpdateNotes.Behind(status));
        _countText.Text = badge ?? "";
        _count.Visibility = badge == null ? Visibility.Collapsed : Visibility.Visible;

        _icon.Fill = show ? new SolidColorBrush(Accent) : Brushes.Transparent;
        _icon.Stroke = new SolidColorBrush(Parse(show ? ExplorerLook.UpdateAccentLine : ExplorerLook.CornerIconColor));

        // IsVisibleChanged also calls Paint, so hiding the button stops the breathing.
        bool breathe = (_indicator?.Breathe ?? false) && IsVisible;
        Breath(breathe);
        if (!breathe)
        {
            // Order of precedence: hover outside Idle, then the Ready accent, then the resting
            // line color.
            _line.Color = IsMouseOver && status.Stage != UpdateStage.Idle ? Parse(ExplorerLook.CornerHoverLine) : show ? Accent : Line;
        }
    }

    /// <summary>들숨: Color만 보간하는 애니메이션 1개.</summary>
    void Breath(bool on)
    {
        // Skipping a repeated state keeps each Paint call from restarting the animation and
        // resetting its phase.
        if (on == _breathing) return;
        _breathing = on;
        if (!on)
        {
            _line.BeginAnimation(SolidColorBrush.ColorProperty, null);  // 값 잠금 해제 — 이후 Color 대입이 먹는다
            return;
        }
        // AutoReverse makes one full breath two durations long, so each leg gets half of
        // UpdateBreathMs; a setting of 2400 gives 1200 ms each way.
        var period = TimeSpan.FromMilliseconds(ExplorerLook.UpdateBreathMs / 2);
        _line.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(BreathFrom, Parse(ExplorerLook.UpdateBreathTo), new Duration(period))
        {
            AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut },
        });
    }

    public bool IsBreathing => _breathing;

    /// <summary>
    /// Accepts any string ColorConverter understands, such as "#RRGGBB" or "#AARRGGBB"; a string it
    /// cannot parse throws.
    /// </summary>
    internal static Color Parse(string hex) => (Color)ColorConverter.ConvertFromString(hex);
}
