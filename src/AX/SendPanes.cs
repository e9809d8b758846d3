/*
 * Supplies the toolbar's send button with the selection of the registered pane the user last
 * touched. The constructor hands Current to the toolbar as its send source. Watch adds window-wide
 * mouse-down and keyboard-focus handlers that walk up from the event source to a registered pane.
 * Add registers a pane with its selection callback and hooks its selection, mouse-up and key-up
 * events. Every change funnels through Changed, which merges bursts into one background
 * RefreshSend.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Media = System.Windows.Media;

namespace AX;

// The send target is the pane the user last touched, not whichever tab is shown. Panes register
// their own selection events because keyboard and automation can move a selection without a mouse
// click.
public sealed class SendPanes
{
    private readonly AxToolbar _bar;
    /// <summary>
    /// Each entry pairs a pane with a callback that returns its selected strings. Current calls
    /// only the first entry matching the active pane, so a later duplicate is never used.
    /// </summary>
    private readonly List<(DependencyObject Pane, Func<IReadOnlyList<string>> Selected)> _panes = new();
    private DependencyObject _active;
    /// <summary>
    /// True while a refresh is queued on the toolbar's dispatcher. It is cleared inside the queued
    /// callback.
    /// </summary>
    private bool _pending;

    public SendPanes(AxToolbar bar)
    {
        _bar = bar;
        // Passing the method group lets the toolbar read the active pane's selection on demand
        // instead of holding a copied list.
        bar.SendSource = Current;
    }

    public DependencyObject Active => _active;

    public SendPanes Watch(UIElement window)
    {
        // Passing true as handledEventsToo keeps these firing even when a child control marks the
        // event handled. The preview events arrive before the pane's own handlers run.
        window.AddHandler(UIElement.PreviewMouseDownEvent,
            new MouseButtonEventHandler((_, e) => Touch(e.OriginalSource as DependencyObject)), true);
        window.AddHandler(Keyboard.PreviewGotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler((_, e) => Touch(e.NewFocus as DependencyObject)),
            true);
        return this;
    }

    public SendPanes Add(DependencyObject pane, Func<IReadOnlyList<string>> selected)
    {
        _panes.Add((pane, selected));
        if (pane is UIElement element)
        {
            // These also use handledEventsToo, because list and tree controls often mark selection
            // and input events handled.
            element.AddHandler(Selector.SelectionChangedEvent,
                new SelectionChangedEventHandler((_, _) => Changed()), true);
            element.AddHandler(TreeView.SelectedItemChangedEvent,
                new RoutedPropertyChangedEventHandler<object>((_, _) => Changed()), true);
            // Shift-range, box selection and focus navigation end as mouse or key ups.
            element.AddHandler(UIElement.MouseUpEvent,
                new MouseButtonEventHandler((_, _) => Changed()), true);
            element.AddHandler(UIElement.KeyUpEvent,
                new KeyEventHandler((_, _) => Changed()), true);
        }

        return this;
    }

    /// <summary>
    /// Sets the active pane in code. Unlike Touch it does not check that the pane is registered; an
    /// unregistered pane makes Current return null.
    /// </summary>
    public void Use(DependencyObject pane)
    {
        if (pane == _active)
        {
            Changed();
            return;
        }

        _active = pane;
        Changed();
    }

    public IReadOnlyList<string> Current()
    {
        if (_active == null)
        {
            return null;
        }

        foreach (var (pane, selected) in _panes)
        {
            if (pane != _active)
            {
                continue;
            }

            // A throwing selection callback is logged and treated as no selection, so one faulty
            // pane cannot break the toolbar refresh.
            try
            {
                return selected();
            }
            catch (Exception e)
            {
                CrashGuard.Log("send-panes", e);
                return null;
            }
        }

        return null;
    }

    // Selection events can arrive in bursts; one dispatch folds a burst into a single refresh.
    public void Changed()
    {
        // While a dispatch is queued, more calls return at once. The flag resets before
        // RefreshSend runs, so a change during the refresh queues a new one.
        if (_pending)
        {
            return;
        }

        _pending = true;
        _bar.Dispatcher.BeginInvoke(() =>
        {
            _pending = false;
            _bar.RefreshSend();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void Touch(DependencyObject source)
    {
        // Clicks on the toolbar itself, such as pressing send, and touches inside popups leave the
        // active pane as it was.
        if (source == null || Inside(source, _bar) || InPopup(source))
        {
            return;
        }

        var pane = PaneOf(source);
        // A touch outside every registered pane keeps the previous active pane rather than
        // clearing it.
        if (pane == null || pane == _active)
        {
            return;
        }

        _active = pane;
        Changed();
    }

    private DependencyObject PaneOf(DependencyObject source)
    {
        // The walk starts at the source and moves outward, so the innermost registered pane wins
        // when panes are nested.
        for (var node = source; node != null; node = Parent(node))
        {
            foreach (var (pane, _) in _panes)
            {
                if (pane == node)
                {
                    return pane;
                }
            }
        }

        return null;
    }

    private static bool Inside(DependencyObject source, DependencyObject ancestor)
    {
        for (var node = source; node != null; node = Parent(node))
        {
            if (node == ancestor)
            {
                return true;
            }
        }

        return false;
    }

    // Menus, tooltips and popups live in their own trees; touching them never changes the active pane.
    private static bool InPopup(DependencyObject source)
    {
        var previous = source;
        for (var node = source; node != null; node = Parent(node))
        {
            if (node is ContextMenu or ToolTip or Popup)
            {
                return true;
            }

            previous = node;
        }

        return previous is not Window && previous is FrameworkElement { Parent: Popup };
    }

    /// <summary>
    /// VisualTreeHelper.GetParent accepts only Visual and Visual3D nodes. Other nodes, such as
    /// content elements, use their logical parent. Visual nodes fall back to the logical parent
    /// when their visual parent is null.
    /// </summary>
    private static DependencyObject Parent(DependencyObject node)
        => node is System.Windows.Media.Visual or Media.Media3D.Visual3D
            ? Media.VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node)
            : LogicalTreeHelper.GetParent(node);
}
