/*
 * A right-aligned horizontal row that holds the UpdateButton and a gear button. A gear click
 * raises SettingsRequested for the owner to handle. Setting AlignUnder replaces the row's right
 * margin so that the gear, the rightmost button, is centered inside a strip of that width measured
 * from the right edge.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AX;

/// <summary>
/// 우하단 구석의 기능 버튼 묶음: 업데이트 버튼과 그 오른쪽의 톱니(설정).
/// AlignUnder로 오른쪽 여백을 맞춘다.
/// </summary>
public sealed class UpdateCorner : StackPanel
{
    const double Step = ExplorerLook.CornerButton;   // 버튼 지름 19.2
    const double TopGap = ExplorerLook.CornerRowGap;

    double _alignUnder;
    public event EventHandler SettingsRequested;

    public UpdateButton Update { get; } = new();
    public Button Gear { get; }
    /// <summary>정중앙을 이 가로 거리에 둔다.</summary>
    public double AlignUnder
    {
        get => _alignUnder;
        // Right margin is (value − Step) / 2, so the gear's center lands at value / 2 from the
        // edge; with Step 20 and AlignUnder 48 the margin is 14 and the center is at 24. Values
        // below Step clamp the margin to 0.
        set { _alignUnder = value; Margin = new Thickness(0, TopGap, Math.Max(0, (value - Step) / 2), 0); }
    }

    public UpdateCorner()
    {
        Orientation = Orientation.Horizontal;
        HorizontalAlignment = HorizontalAlignment.Right;
        // Keeps only the top gap until AlignUnder is first set.
        Margin = new Thickness(0, TopGap, 0, 0);

        Gear = CornerButton("Icon.Gear", ExplorerLook.SettingsTitle, "설정 · 단축키 · 저장 위치 · 정보");
        // A left margin on the gear alone puts CornerGap between the two buttons.
        Gear.Margin = new Thickness(ExplorerLook.CornerGap, 0, 0, 0);
        Gear.Click += (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty);

        Children.Add(Update);
        Children.Add(Gear);
    }

    static Button CornerButton(string icon, string name, string tip)
    {
        // Each button gets its own stroke brush, which the hover handlers below recolor in place.
        var stroke = new SolidColorBrush(UpdateButton.Parse(ExplorerLook.CornerIconColor));
        var path = new Path
        {
            Width = ExplorerLook.GearIcon, Height = ExplorerLook.GearIcon, Stretch = Stretch.Uniform,
            StrokeThickness = 1.6, StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Fill = Brushes.Transparent,
            Stroke = stroke,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        // A resource reference resolves the icon once the button is in the tree and follows later
        // changes to that resource.
        path.SetResourceReference(Path.DataProperty, icon);
        var button = new Button
        {
            Width = Step, Height = Step, Cursor = Cursors.Hand, ToolTip = tip,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) },
            // HitTest 영역 보장을 위한 투명 배경 래퍼
            Content = new Border { Background = Brushes.Transparent, Child = path },
        };
        AutomationProperties.SetName(button, name);
        button.MouseEnter += (_, _) => stroke.Color = UpdateButton.Parse(ExplorerLook.GearHoverIcon);
        button.MouseLeave += (_, _) => stroke.Color = UpdateButton.Parse(ExplorerLook.CornerIconColor);
        return button;
    }
}
