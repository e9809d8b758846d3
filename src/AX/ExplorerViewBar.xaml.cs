/*
 * Sizes a toolbar's slider to the width the other parts leave free. MeasureOverride subtracts the
 * summed width of the right panel's other children from the offered width. When KeepLeft is on, it
 * also reserves the left label's width. It then clamps the slider between SizeNarrow and SizeWide
 * and hides it when less than SizeNarrow is left, before the base layout measures.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AX;

/// <summary>탐색기 도구줄 — 오른쪽 칸에 보기 방식·크기와 더보기(…), 왼쪽에 글(LeftText).
/// 크기 슬라이더는 남는 폭에 맞춰 줄어들고, 자리가 없으면 숨습니다.
/// </summary>
public partial class ExplorerViewBar : UserControl
{
    // 왼쪽 글의 값이 바뀌면 다시 잽니다.
    const FrameworkPropertyMetadataOptions Fits =
        FrameworkPropertyMetadataOptions.AffectsMeasure;
    // 슬라이더 폭의 상한과 하한
    const double SizeWide = 56;
    const double SizeNarrow = 24;
    // 왼쪽 글과 오른쪽 칸 사이
    const double LeftGap = 4;
    /// <summary>
    /// Null until the first measure. Nothing here clears it, so later width changes in those
    /// buttons are not picked up.
    /// </summary>
    double? _rightButtons;                  // 슬라이더를 뺀 오른쪽 칸 단추 폭의 합(한 번 재고 둡니다)

    public string LeftText        { get => (string)GetValue(LeftTextProperty); set => SetValue(LeftTextProperty, value); }
    public Brush LeftBrush        { get => (Brush)GetValue(LeftBrushProperty); set => SetValue(LeftBrushProperty, value); }
    public double LeftSize        { get => (double)GetValue(LeftSizeProperty); set => SetValue(LeftSizeProperty, value); }
    public FontWeight LeftWeight  { get => (FontWeight)GetValue(LeftWeightProperty); set => SetValue(LeftWeightProperty, value); }
    public bool KeepLeft          { get => (bool)GetValue(KeepLeftProperty); set => SetValue(KeepLeftProperty, value); }

    /// <summary>
    /// Fits (AffectsMeasure) makes changes to the text, size, weight and KeepLeft start a new
    /// measure pass, so the slider is resized. The brush changes no width, so it uses plain
    /// metadata.
    /// </summary>
    public static readonly DependencyProperty LeftTextProperty = DependencyProperty.Register(
        nameof(LeftText), typeof(string), typeof(ExplorerViewBar), new FrameworkPropertyMetadata("", Fits));
    public static readonly DependencyProperty LeftBrushProperty = DependencyProperty.Register(
        nameof(LeftBrush), typeof(Brush), typeof(ExplorerViewBar), new PropertyMetadata(Brushes.Silver));
    public static readonly DependencyProperty LeftSizeProperty = DependencyProperty.Register(
        nameof(LeftSize), typeof(double), typeof(ExplorerViewBar), new FrameworkPropertyMetadata(11d, Fits));
    public static readonly DependencyProperty LeftWeightProperty = DependencyProperty.Register(
        nameof(LeftWeight), typeof(FontWeight), typeof(ExplorerViewBar), new FrameworkPropertyMetadata(FontWeights.Normal, Fits));

    /// <summary>켜면 왼쪽 글의 폭을 먼저 남기고 슬라이더를 줄입니다.</summary>
    public static readonly DependencyProperty KeepLeftProperty = DependencyProperty.Register(
        nameof(KeepLeft), typeof(bool), typeof(ExplorerViewBar), new FrameworkPropertyMetadata(false, Fits));

    public ExplorerViewBar()
    {
        InitializeComponent();
        Size.ToolTip = $"썸네일 크기 · 타일은 카드 너비({ExplorerLook.TreeTileMin:0} ~ {ExplorerLook.TileMax:0}) · 목록은 썸네일 높이({ExplorerLook.ListThumbMin:0} ~ {ExplorerLook.ListThumbMax:0}) · 세 도구 공통 · Alt+휠";
    }

    protected override Size MeasureOverride(Size constraint)
    {
        var remaining = constraint.Width - RightButtons(); // 슬라이더에 남는 폭
        double left = 0;
        if (KeepLeft)
        {
            // An unbounded size gives the label's natural, unclipped width.
            LeftLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            left = LeftLabel.DesiredSize.Width + LeftGap;
        }
        // For example, with 200 offered and 150 of buttons, 50 remains and the slider gets 50.
        // With 20 remaining, the width clamps to 24, but the next line collapses it because 20 <
        // 24.
        Size.Width = Math.Clamp(remaining - left, SizeNarrow, SizeWide);
        Size.Visibility = remaining - left < SizeNarrow ? Visibility.Collapsed : Visibility.Visible;
        return base.MeasureOverride(constraint);
    }

    /// <summary>슬라이더를 뺀 오른쪽 칸 단추 폭의 합.</summary>
    double RightButtons()
    {
        if (_rightButtons is { } cached) return cached;
        double w = 0;
        foreach (System.Windows.UIElement c in RightPanel.Children)
            if (!ReferenceEquals(c, Size))
            {
                // Each child is measured unbounded to get its full width. The slider itself is
                // skipped because its width is the value being worked out.
                c.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                w += c.DesiredSize.Width;
            }
        _rightButtons = w;
        return w;
    }
}
