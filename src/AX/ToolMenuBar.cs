/*
 * Builds and drives a menu that appears either as a full top-level bar or as a single "≡" burger
 * item, and switches between the two by available width. Build fills both menus from one callback:
 * true gives bar items with access keys, false gives the burger's contents. Items made by Add, Sub
 * and Group store callbacks that Refresh runs each time their parent submenu opens. The first
 * submenu to open records the earlier focus and raises Parked(true). After the last one closes, a
 * deferred step raises Parked(false) and moves focus out of the menu. Fit does nothing until Build
 * has run, and Build only runs once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace AX;

public sealed class ToolMenuBar
{
    private readonly FrameworkElement _host;
    /// <summary>
    /// Holds the deferred enabled, checked, shortcut and header callbacks for each item that Add or
    /// Group made. Items from Plain are not in it, so Refresh leaves them as they were built.
    /// </summary>
    private readonly Dictionary<MenuItem, Line> _lines = [];
    /// <summary>
    /// Holds the submenus whose children are thrown away and rebuilt every time their parent opens.
    /// </summary>
    private readonly Dictionary<MenuItem, Action<MenuItem>> _fillers = [];
    /// <summary>
    /// True from the first submenu opening until the deferred close handler runs. Park compares
    /// against it so that Parked fires only when the state actually changes.
    /// </summary>
    private bool _parked;
    private IInputElement? _focusBefore;
    /// <summary>
    /// Holds the last nonzero width measured for the bar. It is kept because a collapsed bar
    /// reports an ActualWidth of 0.
    /// </summary>
    private double _barWidth;

    public ToolMenuBar(FrameworkElement host, Menu bar, Menu burger)
    {
        _host = host;
        Bar = bar;
        Burger = burger;
    }

    public Menu Bar { get; }
    public Menu Burger { get; }
    public bool IsReady { get; private set; }
    public Func<string, string>? ShortcutText { get; set; }
    public event Action<bool>? Parked;

    /// <summary>
    /// The callback is called twice and must return new MenuItem instances each time, because a WPF
    /// element can belong to only one parent. Calling Build a second time returns at once.
    /// </summary>
    public void Build(Func<bool, IEnumerable<MenuItem>> build)
    {
        if (IsReady) return;
        IsReady = true;
        foreach (var item in build(true)) Bar.Items.Add(item);
        var burger = Top("≡", false);
        burger.FontSize = 18;
        burger.ToolTip = "Menu";
        foreach (var item in build(false)) burger.Items.Add(item);
        Burger.Items.Add(burger);
        // submenu open/close가 바블하므로 둘을 각각 서브트리 경유로 받는다
        foreach (var menu in (Menu[])[Bar, Burger])
        {
            // SubmenuOpened and SubmenuClosed bubble up, so one handler on each Menu catches these
            // events from items nested at any depth.
            menu.AddHandler(MenuItem.SubmenuOpenedEvent, new RoutedEventHandler(OnOpened));
            menu.AddHandler(MenuItem.SubmenuClosedEvent, new RoutedEventHandler(OnClosed));
        }
        // Passing true for handledEventsToo means OnAccessKey also sees access-key presses that
        // have already been handled.
        Bar.AddHandler(AccessKeyManager.AccessKeyPressedEvent, new AccessKeyPressedEventHandler(OnAccessKey), true);
    }

    /// <summary>
    /// For example, ("File", true) gives "_File", which makes F the access key.
    /// </summary>
    public static string Name(string text, bool accessKeys) => accessKeys ? "_" + text : text;

    public static MenuItem Top(string text, bool accessKeys) => new() { Header = Name(text, accessKeys) };

    /// <summary>
    /// Nothing is evaluated here. The item keeps its initial text and state until its parent opens
    /// and Refresh applies the stored callbacks.
    /// </summary>
    public MenuItem Add(MenuItem parent, string text, Action run,
        Func<bool>? enabled = null, string? shortcutId = null, Func<bool>? check = null,
        Func<string>? header = null, string? gesture = null)
    {
        var item = new MenuItem
        {
            Header = new TextBlock { Text = text },
            Icon = Glyph(),
            IsCheckable = check is not null
        };
        item.Click += (_, _) => run();
        _lines[item] = new(enabled, check, shortcutId, gesture, header);
        parent.Items.Add(item);
        return item;
    }

    public MenuItem Sub(MenuItem parent, string text, Action<MenuItem> fill)
    {
        var item = new MenuItem { Header = new TextBlock { Text = text }, Icon = Glyph() };
        // The blank child gives the item children, so it behaves as a submenu header that can open
        // before fill has ever run.
        item.Items.Add(new MenuItem());   // 열릴 때까지 비워 둔다 — 열 때마다 만든다
        _fillers[item] = fill;
        parent.Items.Add(item);
        return item;
    }

    public MenuItem Plain(string text, Action run, bool enabled = true, string? tip = null)
    {
        var item = new MenuItem { Header = new TextBlock { Text = text }, Icon = Glyph(), IsEnabled = enabled, ToolTip = tip };
        item.Click += (_, _) => run();
        return item;
    }

    // 눌렀을 때 아무 것도 안 하는 묶음 표제
    public MenuItem Group(MenuItem parent, string text, Func<bool>? enabled = null)
    {
        var item = new MenuItem { Header = new TextBlock { Text = text }, Icon = Glyph() };
        _lines[item] = new(enabled, null, null, null, null);   // 사용 가능 여부만 둔다 — 표제는 안 갱신한다
        parent.Items.Add(item);
        return item;
    }

    // 조용한 묶음 표제 — 회색 작은 글씨 + 가는 줄
    public static Separator Heading(string text)
    {
        // The Grid holds a DockPanel with the label docked left and a 1-pixel rule filling the
        // remaining width. The result is wrapped as a Separator template so it sits among menu
        // items without being selectable.
        var root = new FrameworkElementFactory(typeof(Grid));
        root.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 6, 8, 2));
        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetValue(TextBlock.TextProperty, text.ToUpperInvariant());
        label.SetValue(TextBlock.FontSizeProperty, 9.5);
        label.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        label.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(122, 122, 122)));
        label.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var rule = new FrameworkElementFactory(typeof(Border));
        rule.SetValue(FrameworkElement.HeightProperty, 1.0);
        rule.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(58, 58, 58)));
        rule.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var box = new FrameworkElementFactory(typeof(DockPanel));
        label.SetValue(DockPanel.DockProperty, Dock.Left);
        rule.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 1, 0, 0));
        box.AppendChild(label);
        box.AppendChild(rule);
        root.AppendChild(box);
        return new Separator
        {
            Template = new ControlTemplate(typeof(Separator)) { VisualTree = root },
            Tag = "heading",
            Focusable = false,
            IsHitTestVisible = false   // 눌러지지 않는다
        };
    }

    // 보이지 않는 그림 — 폭을 붙잡아 컬럼이 흔들리지 않게 한다
    public Path Glyph() => new()
    {
        Style = _host.TryFindResource("Icon") as Style,
        Data = _host.TryFindResource("Icon.Check") as Geometry,
        Width = 12,
        Height = 12,
        Stretch = Stretch.Uniform,
        Visibility = Visibility.Hidden
    };

    private static void OnAccessKey(object sender, AccessKeyPressedEventArgs e)
    {
        // If Alt is held, the access key passes through. Otherwise the target is cleared and the
        // event is marked handled, so a bare letter never opens a bar item.
        if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0) return;
        e.Target = null;
        e.Handled = true;
    }

    // 처음 열 때 이전 포커스를 기억한다 — 닫힐 때 되돌린다
    private void OnOpened(object sender, RoutedEventArgs e)
    {
        // The original source is the MenuItem whose submenu opened, not the Menu that raised the
        // handler.
        if (e.OriginalSource is not MenuItem focused) return;
        if (!_parked)
        {
            // 처음 연 순간의 포커스
            _focusBefore = Keyboard.FocusedElement is DependencyObject current && !Contains(current)
                ? Keyboard.FocusedElement : null;
            Park(true);
        }
        // Runs for nested submenus as well, so every level is refreshed at the moment it opens.
        Refresh(focused);   // 열린 메뉴만 — 제스처 표기를 그 순간에 바꾼다
    }

    private void OnClosed(object sender, RoutedEventArgs e)
    {
        // 마지막 뚜껑이 닫히고 나서 한 박자 뒤에 낸다
        if (AnyOpen) return;
        // The callback runs at Render priority. If another submenu opens before then, the check
        // inside keeps the menu parked.
        _host.Dispatcher.BeginInvoke(() =>
        {
            if (AnyOpen) return;   // 끝이 다시 열렸으면 손대지 않는다
            Park(false);
            // Focus is moved only if it is still inside the menu. If it has already gone
            // elsewhere, it is left there.
            if (Keyboard.FocusedElement is DependencyObject focused && Contains(focused))
            {
                if (_focusBefore is UIElement before && before.IsVisible && before.IsEnabled && before.Focusable)
                    Keyboard.Focus(before);
                else
                    _host.Focus();   // 이전 포커스가 안 닿으면 쉘이라도 받는다
            }
            _focusBefore = null;
        }, System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// Looks only at the top-level items of the two menus.
    /// </summary>
    public bool AnyOpen =>
        Bar.Items.OfType<MenuItem>().Concat(Burger.Items.OfType<MenuItem>()).Any(item => item.IsSubmenuOpen);

    public void CloseAll()
    {
        foreach (var item in Bar.Items.OfType<MenuItem>().Concat(Burger.Items.OfType<MenuItem>()))
            item.IsSubmenuOpen = false;
    }

    // 메뉴가 열려 있는지를 알린다
    private void Park(bool park)
    {
        // Repeated calls with the same value raise nothing.
        if (park == _parked) return;
        _parked = park;
        Parked?.Invoke(park);
    }

    /// <summary>
    /// Only the direct children of the opened item are updated; deeper levels are updated when they
    /// open. A filler child is cleared and refilled. If the fill adds no MenuItem, the child is
    /// disabled and gets the blank placeholder back so it stays a submenu header.
    /// </summary>
    public void Refresh(MenuItem opened)
    {
        foreach (var child in opened.Items.OfType<MenuItem>())
        {
            if (_fillers.TryGetValue(child, out var fill))
            {
                child.Items.Clear();
                fill(child);
                var empty = !child.Items.OfType<MenuItem>().Any();
                child.IsEnabled = !empty;
                if (empty) child.Items.Add(new MenuItem());
                continue;
            }

            if (!_lines.TryGetValue(child, out var line)) continue;
            // If there is no enabled callback, the item is enabled.
            child.IsEnabled = line.Enabled?.Invoke() ?? true;
            var check = line.Checked?.Invoke() ?? false;
            // IsChecked is set only for items that have a check callback. The hidden glyph is
            // shown as the check mark when check is true.
            if (line.Checked is not null) child.IsChecked = check;
            if (child.Icon is UIElement glyph) glyph.Visibility = check ? Visibility.Visible : Visibility.Hidden;
            // A shortcut id takes precedence over a fixed gesture. If ShortcutText is unset or
            // returns null, the gesture text is empty.
            child.InputGestureText = line.ShortcutId is not null ? ShortcutText?.Invoke(line.ShortcutId) ?? ""
                : line.Gesture ?? "";
            if (line.Header is not null && child.Header is TextBlock header) header.Text = line.Header();
        }
    }

    // 믿을 만한 값이 나올 때까지 재지 않는다. 레이아웃 전엔 ActualWidth가 0이다
    public void Fit(double room)
    {
        // Worked example: the bar measures 400 and is visible. Room 399 gives wide false, so the
        // menu switches to the burger. While the burger is showing, the bar needs room of 408 to
        // come back, so room 404 keeps the burger.
        if (!IsReady) return;
        var roomy = Bar.Visibility == Visibility.Visible;
        if (roomy && Bar.ActualWidth > 0) _barWidth = Bar.ActualWidth;
        if (_barWidth <= 0) return;
        var wide = roomy ? room >= _barWidth : room >= _barWidth + 8;   // 늘 접히는 떨림을 막는다
        if (wide == roomy) return;
        // Open menus are closed first, so no popup is left belonging to a menu that is about to be
        // hidden.
        CloseAll();
        Bar.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
        Burger.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
    }

    // 자기 메뉴에 든 항목인지 가른다 — 항목의 실제 위치(아이템 컨테이너 → 보이는 트리)를 타고 오른다
    public bool Contains(DependencyObject node)
    {
        // A MenuItem climbs to its owning ItemsControl, which is its parent item or Menu. This
        // lets items inside separate popup trees still reach Bar or Burger. Other visuals climb
        // the visual tree, with the logical tree as a fallback. Reaching a root with no parent
        // returns false.
        for (DependencyObject? here = node; here is not null; ) {
            if (here == Bar || here == Burger) return true;
            here = here is MenuItem item ? ItemsControl.ItemsControlFromItemContainer(item) ?? VisualTreeHelper.GetParent(item)
                : here is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(here) ?? LogicalTreeHelper.GetParent(here)
                : LogicalTreeHelper.GetParent(here);
        }
        return false;
    }

    private sealed record Line(Func<bool>? Enabled, Func<bool>? Checked, string? ShortcutId, string? Gesture, Func<string>? Header);
}
