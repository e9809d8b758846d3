/*
 * Builds a color editor card with a saturation/value pad, a hue bar, an eyedropper button, a
 * preview chip and three RGB text boxes. All of these controls share the captured locals h, s and
 * v, with h in degrees from 0 to 360 and s and v from 0 to 1. Each input path writes those locals
 * and then calls Apply: pad drag, bar drag, box typing and screen pick. Apply repaints the pad
 * hue, chip and markers, refills the boxes unless they were the source, and reports the hex
 * through live. Pad and HueBrush are public helpers that build the gradient layers.
 */
namespace AX;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
/// 스펙트럼 색 편집기.
/// 위에 스펙트럼(채도 x 명도), 아래 줄에 스포이트·색 칩·스펙트럼 바(색상), 그 아래 RGB 칸.
public static class ColorSpectrum
{
    /// <summary>
    /// These sizes both draw the pad and bar and scale pointer positions into s, v and h, so
    /// drawing and hit mapping stay in step when they change.
    /// </summary>
    const double PadWidth = 226;
    const double PadHeight = 120;
    const double BarWidth = 150;
    const double BarHeight = 12;

    /// live: 색이 바뀔 때마다 그 값을 알린다.
    public static UIElement Build(FrameworkElement anchor, string current, Action<string> live)
    {
        (double h, double s, double v) = Palette.ToHsv(Palette.ToColor(current));

        StackPanel root = new();
        Border card = new()
        {
            Style = anchor.TryFindResource("PickerCard") as Style,
            Child = root,
            Focusable = true,
        };

        // This brush is shared with the pad's base layer, and Apply changes its Color in place so
        // the pad recolors without being rebuilt.
        SolidColorBrush hueFill = new(Palette.FromHsv(h, 1, 1));
        Grid pad = Pad(PadWidth, PadHeight, hueFill, new CornerRadius(4));
        Ellipse dot = new()
        {
            Width = 13,
            Height = 13,
            Stroke = Brushes.White,
            StrokeThickness = 2,
            IsHitTestVisible = false,
        };

        // A canvas over the pad's gradients lets the dot be placed absolutely, and it is not
        // hit-testable so presses still reach the pad.
        Canvas layer = new() { IsHitTestVisible = false };
        layer.Children.Add(dot);
        pad.Children.Add(layer);

        Border bar = new()
        {
            Width = BarWidth,
            Height = BarHeight,
            CornerRadius = new CornerRadius(6),
            Cursor = Cursors.SizeWE,
            VerticalAlignment = VerticalAlignment.Center,
            Background = HueBrush(false)
        };

        Ellipse barDot = new()
        {
            Width = 14,
            Height = 14,
            Stroke = Brushes.White,
            StrokeThickness = 2,
            IsHitTestVisible = false,
            Fill = Brushes.Transparent,
        };
        // The host is 18 high, taller than the 12-high bar, so the 14-wide marker fits; Apply
        // centers it at (18 - 14) / 2 = 2.
        Canvas barHost = new() { Width = BarWidth, Height = 18, IsHitTestVisible = false };
        barHost.Children.Add(barDot);
        Grid barCell = new()
        {
            Width = BarWidth,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        barCell.Children.Add(bar);
        barCell.Children.Add(barHost);

        Border chip = new()
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(13),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x59, 0, 0, 0)),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center
        };
        Button drop = ColorPopup.Dropper(anchor, "화면에서 색 집기");
        drop.Margin = new Thickness(0, 0, 8, 0);

        // MaxLength 3 only limits digits, so a value like 300 still fails byte.TryParse and is
        // ignored.
        TextBox Number(string tip)
        {
            return new TextBox()
            {
                Width = 50,
                MaxLength = 3,
                TextAlignment = TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
                ToolTip = tip,
            };
        }
        TextBox red = Number("빨강 0~255"), green = Number("초록 0~255"), blue = Number("파랑 0~255");

        // Set while Apply writes the boxes; each Text assignment raises TextChanged, and without
        // this flag FromBoxes would reparse half-updated boxes (new red, old green) and overwrite
        // h, s, v with a mixed color.
        bool filling = false;

        void Apply(bool fromBoxes = false)
        {
            Color color = Palette.FromHsv(h, s, v);
            hueFill.Color = Palette.FromHsv(h, 1, 1);
            chip.Background = new SolidColorBrush(color);

            // Markers are offset by half their size so their centers sit on the value; for example
            // s = 0.5 gives 113 - 6.5 = 106.5, and v = 1 puts the dot at the top edge.
            Canvas.SetLeft(dot, s * PadWidth - dot.Width / 2);
            Canvas.SetTop(dot, (1 - v) * PadHeight - dot.Height / 2);
            // For example, h = 180 gives 75 - 7 = 68, centering the marker mid-bar.
            Canvas.SetLeft(barDot, h / 360 * BarWidth - barDot.Width / 2);
            Canvas.SetTop(barDot, (18 - barDot.Height) / 2);

            // Skipped when the boxes are the source, so text being typed (such as "07") is not
            // rewritten under the cursor.
            if (!fromBoxes)
            {
                filling = true;
                try
                {
                    red.Text = color.R.ToString();
                    green.Text = color.G.ToString();
                    blue.Text = color.B.ToString();
                }
                finally
                {
                    filling = false;
                }
            }

            live(Palette.Hex(color));
        }

        void FromBoxes()
        {
            if (filling)
            {
                return;
            }
            // An empty or out-of-range box, such as "" mid-edit or "256", leaves the current color
            // unchanged.
            if (!byte.TryParse(red.Text, out byte r) || !byte.TryParse(green.Text, out byte g) || !byte.TryParse(blue.Text, out byte b))
            {
                return;
            }
            (h, s, v) = Palette.ToHsv(Color.FromRgb(r, g, b));
            Apply(fromBoxes: true);
        }

        void PadAt(Point point)
        {
            // Y is inverted so the top is v = 1 and the bottom is v = 0; clamping keeps captured
            // drags outside the pad in range.
            s = Math.Clamp(point.X / PadWidth, 0, 1);
            v = Math.Clamp(1 - point.Y / PadHeight, 0, 1);
            Apply();
        }

        void BarAt(Point point)
        {
            // For example, x = 75 on the 150-wide bar gives h = 180.
            h = Math.Clamp(point.X / BarWidth, 0, 1) * 360;
            Apply();
        }

        // Capture keeps MouseMove arriving while the drag leaves the pad, and moves act only while
        // captured, so hovering without a press changes nothing.
        pad.MouseLeftButtonDown += (_, e) => { pad.CaptureMouse(); PadAt(e.GetPosition(pad)); };
        pad.MouseMove += (_, e) => { if (pad.IsMouseCaptured) PadAt(e.GetPosition(pad)); };
        pad.MouseLeftButtonUp += (_, _) => pad.ReleaseMouseCapture();
        bar.MouseLeftButtonDown += (_, e) => { bar.CaptureMouse(); BarAt(e.GetPosition(bar)); };
        bar.MouseMove += (_, e) => { if (bar.IsMouseCaptured) BarAt(e.GetPosition(bar)); };
        bar.MouseLeftButtonUp += (_, _) => bar.ReleaseMouseCapture();

        foreach (TextBox box in new[] { red, green, blue })
        {
            box.TextChanged += (_, _) => FromBoxes();
        }

        // The color is snapshotted before picking so a cancel can restore it; live updates apply
        // every color the dropper passes over.
        drop.Click += (_, _) =>
        {
            (double, double, double) before = (h, s, v);
            // The card is the capture root, so the picker's click and Escape handling run on this
            // card.
            ScreenColor.Pick(card, picked =>
            {
                (h, s, v) = Palette.ToHsv(Palette.ToColor(picked));
                Apply();
            }, picked =>
            {
                // A non-null result is the last color live already applied, so nothing more is
                // needed.
                if (picked != null) return;
                (h, s, v) = before;     // 취소 - 스포이트가 움직이기 전 색으로 돌아간다
                Apply();
            });
        };

        root.Children.Add(pad);

        StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        row.Children.Add(drop);
        row.Children.Add(chip);
        row.Children.Add(barCell);
        root.Children.Add(row);

        StackPanel boxes = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        StackPanel labels = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
        foreach ((TextBox box, string name) in new[] { (red, "R"), (green, "G"), (blue, "B") })
        {
            boxes.Children.Add(box);
            labels.Children.Add(new TextBlock
            {
                Text = name,
                Width = 50,
                Margin = new Thickness(0, 0, 6, 0),
                TextAlignment = TextAlignment.Center,
                Style = anchor.TryFindResource("FieldLabel") as Style
            });
        }
        root.Children.Add(boxes);
        root.Children.Add(labels);

        // The first Apply places the markers, fills the boxes from current and reports it once
        // through live.
        Apply();

        card.Loaded += (_, _) => card.Focus();  // 키 입력을 카드가 받게
        return card;
    }

    /// 바닥에 색 + 흰 그러데이션(가로) + 검은 그러데이션(세로)
    public static Grid Pad(double width, double height, SolidColorBrush hueFill, CornerRadius corner)
    {
        // The three layers share one grid cell, so later ones draw over earlier ones, which leaves
        // top-left white, top-right the pure hue and the bottom black, matching s = x / width and
        // v = 1 - y / height; ClipToBounds keeps the edge dot inside.
        Grid pad = new()
        {
            Width = width,
            Height = height,
            ClipToBounds = true,
            Cursor = Cursors.Cross,
        };
        pad.Children.Add(new Border { Background = hueFill, CornerRadius = corner });
        pad.Children.Add(new Border
        {
            CornerRadius = corner,
            Background = new LinearGradientBrush(Colors.White, Color.FromArgb(0, 255, 255, 255), new Point(0, 0.5), new Point(1, 0.5))
        });
        pad.Children.Add(new Border
        {
            CornerRadius = corner,
            Background = new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Colors.Black, new Point(0.5, 0), new Point(0.5, 1))
        });
        return pad;
    }

    /// <summary>
    /// Seven stops at 60-degree steps run from 0 to 360, so both ends show the same red; the
    /// horizontal brush runs left to right as BarAt maps x, and the vertical one reverses the
    /// order.
    /// </summary>
    public static LinearGradientBrush HueBrush(bool vertical)
    {
        GradientStopCollection stops = new();
        for (int i = 0; i <= 6; i++)
        {
            // For example, i = 2 gives hue 120 at offset 1/3 horizontally, or hue 240 there
            // vertically.
            stops.Add(new GradientStop(Palette.FromHsv(vertical ? 360 - i * 60 : i * 60, 1, 1), i / 6.0));
        }
        return vertical
            ? new LinearGradientBrush(stops, new Point(0, 0), new Point(0, 1))
            : new LinearGradientBrush(stops, 0);
    }
}
