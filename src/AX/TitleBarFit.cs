using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace AX;

/// Fits the title bar grid to its parent: when the title column and the toolbar column
/// don't both fit, it steps through compact levels.
/// 0 = full, 1 = narrow gap and secondary titles hidden, 2 = tabs hidden, 3 = title hidden.
public static class TitleBarFit
{
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled", typeof(bool), typeof(TitleBarFit), new PropertyMetadata(false, OnEnabledChanged));

    public static readonly DependencyProperty LevelProperty = DependencyProperty.RegisterAttached(
        "Level", typeof(int), typeof(TitleBarFit), new PropertyMetadata(0));

    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);

    public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);

    public static int GetLevel(DependencyObject d) => (int)d.GetValue(LevelProperty);

    static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Grid grid) return;
        // Remove before adding, so setting Enabled true twice never attaches OnLoaded twice, and
        // setting it false detaches it.
        grid.Loaded -= OnLoaded;
        if (e.NewValue is bool on && on) grid.Loaded += OnLoaded;
    }

    static void OnLoaded(object sender, RoutedEventArgs e)
    {
        Grid grid = (Grid)sender;
        if (grid.Parent is FrameworkElement host)
        {
            // Loaded can fire more than once, so drop the old subscription first to keep one
            // handler per host.
            host.SizeChanged -= OnParentSizeChanged;
            host.SizeChanged += OnParentSizeChanged;
        }
        Fit(grid);
    }

    static void OnParentSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A height change cannot change which level fits.
        if (!e.WidthChanged) return;
        // One handler serves every host, so find the grids under the sender and refit only those
        // still enabled.
        Grid[] grids = sender switch
        {
            Decorator { Child: Grid child } => [child],
            Panel panel => panel.Children.OfType<Grid>().ToArray(),
            _ => Array.Empty<Grid>(),
        };
        foreach (var grid in grids)
            if (GetEnabled(grid)) Fit(grid);
    }

    /// Space the title bar has to itself: the width its host gives it, or the part of that
    /// width this grid is allowed to fill. Inside a window, WPF stretches the top grid to
    /// the whole client width, so ActualWidth no longer measures the space on screen.
    public static double Room(Grid grid)
    {
        double room = double.PositiveInfinity;
        if (grid.Parent is FrameworkElement host && host.ActualWidth > 0)
        {
            double padding = host switch
            {
                Border border => border.Padding.Left + border.Padding.Right
                                 + border.BorderThickness.Left + border.BorderThickness.Right,
                Control control => control.Padding.Left + control.Padding.Right
                                   + control.BorderThickness.Left + control.BorderThickness.Right,
                _ => 0,
            };
            room = host.ActualWidth - padding;
        }
        double slot = LayoutInformation.GetLayoutSlot(grid).Width;
        if (slot > 0) room = Math.Min(room, slot);
        // With no host width and no layout slot, the grid's own width is used as is. Example: host
        // 800 with padding 10 + 10, slot 900, margin 4 + 4 gives 780 - 8 = 772.
        return double.IsInfinity(room) ? grid.ActualWidth : room - grid.Margin.Left - grid.Margin.Right;
    }

    public static void Fit(Grid grid)
    {
        // With one column, last is 0 and right stays null, so Fit does nothing. A later child in
        // the last column replaces an earlier one.
        int last = Math.Max(0, grid.ColumnDefinitions.Count - 1);
        UIElement? left = null, right = null;
        foreach (UIElement child in grid.Children)
        {
            int column = Grid.GetColumn(child);
            if (column == 0 && left is null) left = child;
            else if (column == last && last > 0) right = child;
        }
        if (right is null) return;

        var texts = left is null ? [] : Descendants<TextBlock>(left).ToList();
        var toolbar = Descendants<AxToolbar>(right).FirstOrDefault();

        double room = Room(grid);
        // Before the first layout there is no room yet; return and keep the current level.
        if (room <= 0) return;

        int level = 0;
        // If no level fits, the loop ends at 4 with level 3 still applied, so the stored level is
        // clamped to 3.
        for (; level <= 3; level++)
        {
            // Apply first: Need measures the content with its current visibility.
            Apply(level, texts, toolbar);
            if (Need(left) + Need(right) <= room) break;
        }
        grid.SetValue(LevelProperty, Math.Min(level, 3));
    }

    static void Apply(int level, List<TextBlock> texts, AxToolbar? toolbar)
    {
        for (int i = 0; i < texts.Count; i++)
            texts[i].Visibility = (i == 0 ? level >= 3 : level >= 1) ? Visibility.Collapsed : Visibility.Visible;
        if (toolbar is null) return;
        toolbar.WideGap = level < 1;
        toolbar.TabsVisible = level < 2;
    }

    /// Width the element wants, including its margin (group spacing is a margin on each child).
    static double Need(UIElement? element)
    {
        if (element is null) return 0;
        // An unbounded measure gives the natural width, not the width the current arrangement
        // allows.
        element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double margin = element is FrameworkElement fe ? fe.Margin.Left + fe.Margin.Right : 0;
        return element.DesiredSize.Width + margin;
    }

    /// Breadth-first over the logical and visual children.
    static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        var seen = new HashSet<DependencyObject>();
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            // A node can be reached through both the logical and the visual tree; yield it once.
            if (!seen.Add(node)) continue;
            if (node is T match && !ReferenceEquals(node, root)) yield return match;
            // A toolbar is a unit: its own parts stay in place, so never measure them one by one.
            if (node is AxToolbar) continue;
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
                queue.Enqueue(child);
            // VisualTreeHelper throws on nodes that are neither Visual nor Visual3D.
            if (node is Visual or Visual3D)
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                    queue.Enqueue(VisualTreeHelper.GetChild(node, i));
        }
    }
}
