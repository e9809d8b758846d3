/*
 * Captures the whole virtual screen with GDI, optionally with the mouse cursor drawn in, and lets
 * the user pick a region, a window or a monitor from that frozen image. Pick first asks
 * SnipOverlay.Run for a choice; only when it gives no reply does it show this WPF window as a
 * full-screen dialog. The dialog keeps its pointer, press and hover state in fields. Refresh turns
 * that state into the shade, frame, label, lens and crosshair, and Finish stores the chosen pixel
 * rectangle for Pick to crop. While the dialog is open, RaiseExcluded and Restore bracket it by
 * lifting the process's capture-excluded windows above it and then putting them back. Area, All
 * and CountdownAsync reuse the same grab and capture-exclusion helpers without the picker.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using AX.Shot;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Geometry = System.Windows.Media.Geometry;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace AX;

public sealed partial class ShotSnipper : Window
{
    /// <summary>
    /// The lens shows a 15×15 block of source pixels, each drawn 8 px wide, so the zoomed square is
    /// 120 px. The odd count leaves one centre pixel, seven cells in from each edge.
    /// </summary>
    const int LensCells = 15;
    const int LensZoom = 8;

    /// <summary>
    /// The captured frame, and its origin and size in physical pixels. The origin can be negative
    /// when a monitor sits left of or above the primary one.
    /// </summary>
    private readonly BitmapSource _screen;
    private readonly Int32Rect _bounds;
    /// <summary>
    /// The same rectangle as _bounds, kept as a PixelRect for the ShotTargets calls.
    /// </summary>
    private readonly PixelRect _area;
    private readonly IReadOnlyList<ShotTarget> _windows;
    private readonly IReadOnlyList<ShotTarget> _monitors;
    private readonly Canvas _layer = new();
    private readonly Path _shade;
    private readonly Rectangle _frame;
    private readonly Border _label;
    private readonly TextBlock _labelText;
    private readonly Line[] _cross;
    private readonly Border _lens;
    private readonly ImageBrush _lensBrush;
    private readonly TextBlock _lensText;
    private readonly Border _lensSwatch;
    /// <summary>
    /// A reused 4-byte buffer for the single pixel under the pointer that MoveLens reads each time.
    /// </summary>
    private readonly byte[] _pixel;

    /// <summary>
    /// Window-coordinate point of the left press, or null when no press is in progress. _now always
    /// holds the latest pointer position in window coordinates.
    /// </summary>
    private Point? _start;
    private Point _now;
    /// <summary>
    /// Turns true only after the pointer leaves ShotTargets.IsClick's tolerance from _start. It
    /// then stays true until release or right-click.
    /// </summary>
    private bool _dragging;
    private bool _monitorOnly;
    /// <summary>
    /// The last target found under the pointer by Refresh; a click (a press without a drag) takes
    /// this target's bounds.
    /// </summary>
    private ShotTarget _hover;
    /// <summary>
    /// Results read by Pick after ShowDialog returns. _picked is in image pixels relative to
    /// _bounds, and _done stays false on Esc, on right-click close, or when the window is closed
    /// any other way.
    /// </summary>
    private Int32Rect _picked;
    private bool _done;
    /// <summary>
    /// Handles and saved extended styles of the windows lifted by RaiseExcluded. While this list is
    /// non-empty, WndProc also freezes this window's Z order.
    /// </summary>
    private List<(IntPtr Handle, IntPtr Style)> _raised = new();

    // 캡처 오버레이 창에 붙이는 창 속성 이름
    public const string OverlayMark = "AX.CaptureOverlay";

    const int SrcCopy = 0x00CC0020;
    const int CaptureBlt = 0x40000000;
    const int CursorShowing = 0x00000001;
    const int DiNormal = 0x0003;
    /// <summary>
    /// GWL_EXSTYLE, the extended-style slot that RaiseExcluded changes and Restore writes back.
    /// </summary>
    const int ExStyleIndex = -20;

    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
    [DllImport("user32.dll", EntryPoint = "GetPropW", CharSet = CharSet.Unicode)] static extern IntPtr GetProp(IntPtr hwnd, string name);
    [DllImport("user32.dll", EntryPoint = "SetPropW", CharSet = CharSet.Unicode)] static extern bool SetProp(IntPtr hwnd, string name, IntPtr value);
    [DllImport("user32.dll")] static extern bool GetCursorInfo(ref CursorInfo info);
    [DllImport("user32.dll")] static extern IntPtr CopyIcon(IntPtr icon);
    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr icon);
    [DllImport("user32.dll")] static extern bool GetIconInfo(IntPtr icon, out IconInfo info);
    [DllImport("user32.dll")] static extern bool DrawIconEx(IntPtr dc, int x, int y, IntPtr icon, int width, int height, int step, IntPtr brush, int flags);
    [DllImport("gdi32.dll", EntryPoint = "GetObjectW")] static extern int GetObject(IntPtr handle, int size, out BitmapHeader bitmap);
    [DllImport("gdi32.dll")] static extern IntPtr CreateDIBSection(IntPtr dc, ref DibHeader header, uint usage, out IntPtr bits, IntPtr section, uint offset);
    [DllImport("gdi32.dll")] static extern bool GdiFlush();
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out CursorPoint point);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out WindowFrame frame);
    [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int width, int height, uint flags);

    private delegate bool EnumWindowsProc(IntPtr handle, IntPtr parameter);

    [DllImport("user32.dll")] static extern bool GetWindowDisplayAffinity(IntPtr hwnd, out uint affinity);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);
    [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
    [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr handle);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr handle);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")]
    static extern bool BitBlt(IntPtr destination, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, int operation);

    // 화면을 찍고 영역을 고르게 한다 — 기본은 마우스 포인터까지 찍는다
    public static BitmapSource? Pick()
    {
        return Pick(pointer: true);
    }

    /// <summary>
    /// The grab happens before any picker is shown, so the choice is made on a still image.
    /// Cancelling returns null. A finished pick records LastPicked and returns the cropped bitmap.
    /// </summary>
    public static BitmapSource? Pick(bool pointer)
    {
        // Started before the grab, so the elapsed time passed to SnipOverlay.Run includes the
        // capture itself.
        var watch = Stopwatch.StartNew();
        var screen = Grab(out var bounds, pointer);
        var windows = new List<ShotTarget>();
        var monitors = new List<ShotTarget>();
        // If the window or monitor lookups hit a missing user32 entry point, both lists stay empty
        // and picking goes on without them.
        try
        {
            windows = ShotDesktop.Windows(OverlayHandles());
            monitors = ShotDesktop.Monitors();
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { }

        // A non-null reply from SnipOverlay.Run already carries the result; null sends control to
        // the WPF dialog below.
        var picked = SnipOverlay.Run(screen, bounds, windows, monitors, watch);
        bool done;
        Int32Rect area;
        if (picked is { } reply) (done, area) = reply;
        else
        {
            var snipper = new ShotSnipper(screen, bounds, windows, monitors);
            // Lifting waits for the first render and passes the dialog's own handle so it is
            // skipped. The finally block restores those windows even if ShowDialog throws.
            snipper.ContentRendered += (_, _) =>
                snipper._raised = RaiseExcluded([new WindowInteropHelper(snipper).Handle]);
            try { snipper.ShowDialog(); }
            finally { Restore(snipper._raised); }
            done = snipper._done;
            area = snipper._picked;
            CrashGuard.Note("shot-pick", $"WPF(합성 레이어를 못 씀) · {bounds.Width}×{bounds.Height} · {(done ? "골랐음" : "그만둠")}");
        }

        if (!done) return null;

        // Stored in virtual-screen coordinates so Area can shoot the same spot again. For example,
        // bounds.X of -1920 with area.X of 100 gives -1820.
        LastPicked = new PixelRect(bounds.X + area.X, bounds.Y + area.Y, area.Width, area.Height);
        return Cut(screen, area);
    }

    public static void Prewarm() => SnipOverlay.Prewarm();

    // 캡처 제외로 올린 창을 원상 복구한다
    internal static void Restore(List<(IntPtr Handle, IntPtr Style)> raised)
    {
        // Restores each saved style, then drops HWND_TOPMOST only for windows whose saved style
        // lacked WS_EX_TOPMOST; windows that were already topmost stay topmost.
        foreach (var entry in raised)
        {
            SetWindowLongPtr(entry.Handle, ExStyleIndex, entry.Style);
            if ((entry.Style.ToInt64() & TopmostStyle) == 0)
                SetWindowPos(entry.Handle, HwndNotTopmost, 0, 0, 0, 0, NoSizeMoveActivate);
        }
    }

    public static PixelRect? LastPicked { get; private set; }

    // 같은 영역을 다시 찍는다 — 가상 화면 밖으로 나간 부분은 잘라 낸다
    public static BitmapSource? Area(PixelRect area)
    {
        return Area(area, pointer: true);
    }

    /// <summary>
    /// Clips the requested rectangle to the current virtual screen. For example, X 3800 and width
    /// 100 against a 3840-wide screen starting at 0 gives left 3800, right 3840 and a 40-pixel-wide
    /// crop. No overlap at all returns null.
    /// </summary>
    public static BitmapSource? Area(PixelRect area, bool pointer)
    {
        var screen = Grab(out var bounds, pointer);
        var left = Math.Max(area.X, bounds.X);
        var top = Math.Max(area.Y, bounds.Y);
        var right = Math.Min(area.X + area.Width, bounds.X + bounds.Width);
        var bottom = Math.Min(area.Y + area.Height, bounds.Y + bounds.Height);
        if (right - left < 1 || bottom - top < 1) return null;

        return Cut(screen, new Int32Rect(left - bounds.X, top - bounds.Y, right - left, bottom - top));
    }

    /// <summary>
    /// Only visible windows that pass IsAxWindow and report WDA_EXCLUDEFROMCAPTURE are changed.
    /// Each is saved before it is touched, so Restore can undo exactly what was done here.
    /// </summary>
    internal static List<(IntPtr Handle, IntPtr Style)> RaiseExcluded(IReadOnlyCollection<IntPtr> snipper)
    {
        var raised = new List<(IntPtr Handle, IntPtr Style)>();
        foreach (var handle in TopWindows())
        {
            if (snipper.Contains(handle) || !IsWindowVisible(handle) || !IsAxWindow(handle)) continue;
            if (!GetWindowDisplayAffinity(handle, out var affinity) || affinity != ExcludeFromCaptureAffinity) continue;
            // 캡처에서 빠진 창은 클릭이 통과하게(WS_EX_TRANSPARENT) 하고 찍기 창 위로 올린다
            var style = GetWindowLongPtr(handle, ExStyleIndex);
            raised.Add((handle, style));
            // ORs in WS_EX_TRANSPARENT and keeps every other style bit, so clicks fall through to
            // the picker below.
            SetWindowLongPtr(handle, ExStyleIndex, new(style.ToInt64() | TransparentStyle));
            SetWindowPos(handle, HwndTopmost, 0, 0, 0, 0, NoSizeMoveActivate);
        }
        return raised;
    }

    // 캡처 오버레이 표식이 붙은 창 — 고를 창 목록에서 뺀다
    static HashSet<IntPtr> OverlayHandles()
    {
        // Any non-zero value of the OverlayMark property counts as the mark; those handles are
        // passed to ShotDesktop.Windows so it can leave them out.
        var overlays = new HashSet<IntPtr>();
        foreach (var handle in TopWindows())
        {
            if (GetProp(handle, OverlayMark) != IntPtr.Zero) overlays.Add(handle);
        }
        return overlays;
    }

    // 캡처 오버레이가 지금 보이는가
    public static bool CaptureOverlayOpen()
    {
        // Returns at the first top-level window that is both visible and marked.
        foreach (var handle in TopWindows())
        {
            if (IsWindowVisible(handle) && GetProp(handle, OverlayMark) != IntPtr.Zero)
                return true;
        }
        return false;
    }

    // 캡처 오버레이 창에 표식을 단다
    public static void MarkCaptureOverlay(IntPtr handle)
    {
        // Stores 1 so the property is non-zero, which is what OverlayHandles and
        // CaptureOverlayOpen test for. A zero handle is ignored.
        if (handle != IntPtr.Zero) SetProp(handle, OverlayMark, new IntPtr(1));
    }

    static List<IntPtr> TopWindows()
    {
        var found = new List<IntPtr>();
        // The callback returns true on every window so EnumWindows walks every top-level window.
        EnumWindows((handle, _) => { found.Add(handle); return true; }, IntPtr.Zero);
        return found;
    }

    // 가상 화면 전체를 그대로 찍는다
    public static BitmapSource? All()
    {
        return All(pointer: true);
    }

    public static BitmapSource? All(bool pointer)
    {
        return Grab(out _, pointer);
    }

    /// <summary>
    /// Turns a failed capture into an IOException, so callers get null only for their own reasons,
    /// such as cancelling or having no overlap.
    /// </summary>
    private static BitmapSource Grab(out Int32Rect bounds, bool pointer)
    {
        return GrabVirtualScreen(out bounds, pointer)
            ?? throw new IOException("화면을 잡지 못했습니다(그래픽 메모리가 모자라거나 화면이 잠겼습니다)");
    }

    /// <summary>
    /// Sizes the window to the virtual screen in DIPs first; OnSourceInitialized then sets it in
    /// physical pixels so that it matches _bounds exactly.
    /// </summary>
    private ShotSnipper(BitmapSource screen, Int32Rect bounds, IReadOnlyList<ShotTarget> windows, IReadOnlyList<ShotTarget> monitors)
    {
        _screen = screen;
        _bounds = bounds;
        _area = new PixelRect(bounds.X, bounds.Y, bounds.Width, bounds.Height);
        _windows = windows;
        _monitors = monitors;

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Background = Brushes.Black;
        Cursor = System.Windows.Input.Cursors.Cross;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;

        // Fill stretches the whole capture over the window, so window coordinates map linearly
        // onto image pixels, which ToScreen, ToWindow and ToPixels rely on.
        var background = new Image
        {
            Source = screen,
            Stretch = Stretch.Fill,
        };
        // 찍은 화면을 보간 없이 픽셀 그대로 보인다
        RenderOptions.SetBitmapScalingMode(background, BitmapScalingMode.NearestNeighbor);
        // A translucent black layer whose geometry Shade rebuilds with a hole around the current
        // target.
        _shade = new Path
        {
            Fill = new SolidColorBrush(Color.FromArgb(0x8C, 0x00, 0x00, 0x00)),
            IsHitTestVisible = false,
        };
        _frame = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromRgb(0x2A, 0x7F, 0xC9)),
            StrokeThickness = 2,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        _label = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x1B, 0x1B, 0x1B)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 3, 7, 3),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        _labelText = new TextBlock { Foreground = Brushes.White, FontSize = 12 };
        _label.Child = _labelText;

        // Indices 0 and 1 are the horizontal pair and 2 and 3 the vertical pair; even indices are
        // white and odd indices are black.
        _cross = Enumerable.Range(0, 4).Select(i => new Line
        {
            // 흰 선 + 검은 선을 겹쳐 밝은/어두운 배경 모두에서 보이게
            Stroke = i % 2 == 0 ? new SolidColorBrush(Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)) : new SolidColorBrush(Color.FromArgb(0x99, 0x00, 0x00, 0x00)),
            StrokeThickness = 1,
            IsHitTestVisible = false,
            SnapsToDevicePixels = true,
        }).ToArray();

        // Absolute viewbox units let MoveLens address the capture directly by its DIP size.
        _lensBrush = new ImageBrush(screen) { ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
        _lens = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xF0, 0x1B, 0x1B, 0x1B)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(4),
            IsHitTestVisible = false,
            Width = LensCells * LensZoom + 8,
        };
        _lensText = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(0xC9, 0xC9, 0xC9)),
            FontSize = 11,
            FontFamily = new FontFamily("Consolas"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _lensSwatch = new Border
        {
            Width = 12,
            Height = 12,
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _pixel = new byte[4];

        // Canvas children draw in the order added, so the lens ends up above the frame and label,
        // which sit above the crosshair.
        foreach (var line in _cross) _layer.Children.Add(line);
        _layer.Children.Add(_frame);
        _layer.Children.Add(_label);
        _layer.Children.Add(BuildLens());
        var hint = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x1B, 0x1B, 0x1B)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 8, 14, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = "끌어서 영역 · 클릭하면 창 · Ctrl+클릭 모니터 · Enter 화면 전체 · Esc 그만두기",
                Foreground = new SolidColorBrush(Color.FromRgb(0xC9, 0xC9, 0xC9)),
                FontSize = 12,
            },
        };

        // Grid layers, from bottom to top: the capture, the shade, the overlay canvas, then the
        // hint banner.
        var root = new Grid();
        root.Children.Add(background);
        root.Children.Add(_shade);
        root.Children.Add(_layer);
        root.Children.Add(hint);
        Content = root;

        // 배너의 실제 폭이 정해지면 가운데로 다시 놓는다
        hint.SizeChanged += (_, _) => PlaceHint(hint);

        Loaded += (_, _) =>
        {
            WindowHelpers.BringToFront(this);
            SnipFocus.Take(new WindowInteropHelper(this).Handle);
            Focus();
            // Converts the physical cursor position into window coordinates so the first frame
            // already tracks the pointer. For example, with bounds.X -1920, a width of 3840 and
            // ActualWidth 1920, cursor X 0 gives (0 + 1920) × 1920 / 3840 = 960.
            if (GetCursorPos(out var point) && ActualWidth > 0)
                _now = new Point((point.X - _bounds.X) * ActualWidth / _bounds.Width, (point.Y - _bounds.Y) * ActualHeight / _bounds.Height);
            Refresh();
        };
        // 레이아웃이 바뀌면 십자선·돋보기·배너를 다시 놓는다
        SizeChanged += (_, _) =>
        {
            Refresh();
            PlaceHint(hint);
        };

        MouseLeftButtonDown += OnPress;
        MouseMove += OnDrag;
        MouseLeftButtonUp += OnRelease;
        // During a press, right-click abandons the selection and keeps the picker open. With no
        // press, it closes with _done still false.
        MouseRightButtonUp += (_, _) =>
        {
            if (_start is not null) { _start = null; _dragging = false; ReleaseMouseCapture(); Refresh(); }
            else Close();
        };
        KeyDown += OnKey;
        KeyUp += OnKeyUp;
    }

    // 돋보기 — 15×15 픽셀을 8배로 확대 + 가운데 픽셀 표시. 마우스를 따라다닌다
    private Border BuildLens()
    {
        // The centre cell starts at 7 × 8 = 56 px. The 10 px outline at 55 therefore wraps that 8
        // px cell with its 1 px stroke just outside it.
        const int size = LensCells * LensZoom;
        var image = new Rectangle { Width = size, Height = size, Fill = _lensBrush };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        RenderOptions.SetBitmapScalingMode(_lensBrush, BitmapScalingMode.NearestNeighbor);
        var cell = new Rectangle { Width = 10, Height = 10, Stroke = Brushes.White, StrokeThickness = 1, Margin = new Thickness(55, 55, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        var zoomed = new Grid { Width = size, Height = size, ClipToBounds = true, Background = Brushes.Black };
        zoomed.Children.Add(image);
        zoomed.Children.Add(cell);

        // The row under the zoom: colour swatch, then coordinates and hex colour.
        var info = new DockPanel { Margin = new Thickness(2, 5, 2, 1) };
        info.Children.Add(_lensSwatch);
        info.Children.Add(_lensText);

        var stack = new StackPanel();
        stack.Children.Add(zoomed);
        stack.Children.Add(info);
        _lens.Child = stack;
        return _lens;
    }

    // 안내 배너를 마우스가 있는 모니터의 중앙 상단에 놓는다
    private void PlaceHint(FrameworkElement hint)
    {
        // The left margin is clamped at 0 and the banner sits 24 DIPs below the top of the monitor
        // under the cursor. Nothing moves until the window has a size.
        if (ActualWidth <= 0 || !GetCursorPos(out var point)) return;
        var monitor = ShotTargets.MonitorAt(_monitors, point.X, point.Y, _area).Bounds;
        var bounds = ToWindow(monitor);
        hint.Margin = new Thickness(Math.Max(0, bounds.X + (bounds.Width - hint.ActualWidth) / 2), bounds.Y + 24, 0, 0);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var handle = new WindowInteropHelper(this).Handle;
        // 가상 화면 전체를 덮고, 화면 캡처에는 잡히지 않게 한다
        HwndSource.FromHwnd(handle)?.AddHook(WndProc);
        // Puts the window at the virtual-screen origin and size in physical pixels, topmost,
        // without activating it.
        SetWindowPos(handle, HwndTopmost, _bounds.X, _bounds.Y, _bounds.Width, _bounds.Height, NoActivate);
        ExcludeFromCapture(handle);
    }

    // DPI가 바뀌어도 창을 그대로 두고, 캡처 제외 창을 올려 둔 동안에는 Z 순서를 바꾸지 않는다
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Marking the message handled keeps Windows' default DPI handling from resizing the
        // overlay when it crosses monitors.
        if (msg == WmDpiChanged)
        {
            handled = true;
        }
        else if (msg == WmWindowPosChanging && _raised.Count > 0)
        {
            // The flags field of WINDOWPOS follows two handles and four ints, so on 64-bit the
            // offset is 2 × 8 + 16 = 32. ORing in SWP_NOZORDER stops the overlay from rising above
            // the lifted windows.
            var flagsOffset = 2 * IntPtr.Size + 16;
            Marshal.WriteInt32(lParam, flagsOffset, Marshal.ReadInt32(lParam, flagsOffset) | SwpNoZOrder);
        }
        return IntPtr.Zero;
    }

    // 화면 캡처가 잡는 이미지에서 이 창을 뺀다(Win10 2004+ WDA_EXCLUDEFROMCAPTURE).
    // 지원하지 않는 Windows에서는 가만둔다.
    private static void ExcludeFromCapture(IntPtr handle)
    {
        // Build 19041 is the first that accepts WDA_EXCLUDEFROMCAPTURE; on earlier builds the
        // affinity is not set.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041)) SetWindowDisplayAffinity(handle, ExcludeFromCaptureAffinity);
    }

    private void OnPress(object sender, MouseButtonEventArgs e)
    {
        _start = _now = e.GetPosition(this);
        _dragging = false; // 작은 손 떨림은 클릭으로 보게 움직임 임계를 먼저 넘겨야 드래그가 된다
        // Capturing the mouse keeps move and release events coming even when the pointer leaves
        // the window.
        CaptureMouse();
    }

    private void OnDrag(object sender, MouseEventArgs e)
    {
        _now = e.GetPosition(this);
        // The click test is made only until the drag starts; after that, every move just updates
        // _now.
        if (_start is { } start && !_dragging)
        {
            ToScreen(start, out var startX, out var startY);
            ToScreen(_now, out var nowX, out var nowY);
            _dragging = !ShotTargets.IsClick(startX, startY, nowX, nowY);
        }
        Refresh();
    }

    private void OnRelease(object sender, MouseButtonEventArgs e)
    {
        if (_start is null) return;
        _now = e.GetPosition(this);
        ReleaseMouseCapture();

        // Selection depends on _start and _dragging, so it must be read before both are reset
        // below.
        var selection = Selection();
        var dragging = _dragging;
        _start = null;
        _dragging = false;

        if (!dragging)
        {
            // 놓은 자리 기준으로 _hover를 갱신한 뒤 그 대상을 찍는다
            Refresh();
            if (_hover is { } hover)
            {
                var overlap = ShotTargets.ToImage(hover.Bounds, _area);
                if (!overlap.IsEmpty) Finish(new Int32Rect(overlap.X, overlap.Y, overlap.Width, overlap.Height));
            }
            return;
        }

        // This runs only while dragging, so _start was non-null and Selection returned a value.
        var picked = ToPixels(selection!.Value);
        // Drags under 4 physical pixels on either side are ignored and the picker stays open.
        if (picked.Width < 4 || picked.Height < 4) { Refresh(); return; }
        Finish(picked);
    }

    private void Finish(Int32Rect picked)
    {
        _picked = picked;
        _done = true;
        Close();
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Escape) { e.Handled = true; Close(); return; }
        // Enter selects the whole capture, which Cut returns unchanged.
        if (e.Key is Key.Enter) { e.Handled = true; Finish(new Int32Rect(0, 0, _bounds.Width, _bounds.Height)); return; }

        // Auto-repeat and an already-active monitor mode are skipped, so Refresh runs once per
        // Ctrl press.
        if (e.Key is Key.LeftCtrl or Key.RightCtrl && !e.IsRepeat && !_monitorOnly)
        {
            _monitorOnly = true;
            Refresh();
        }
    }

    // Ctrl을 떼면 모니터만 고르기를 푼다
    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.LeftCtrl or Key.RightCtrl) || !_monitorOnly) return;
        _monitorOnly = false;
        Refresh();
    }

    /// <summary>
    /// Rect built from two points normalises the corners, so a drag in any direction yields a
    /// positive rectangle.
    /// </summary>
    private Rect? Selection() => _start is { } start && _dragging ? new Rect(start, _now) : null;

    private void ToScreen(Point point, out int x, out int y)
    {
        // The 1.0 floor on the divisor avoids dividing by zero before layout. The result is
        // clamped inside the capture. For example, with a 3840-pixel width in a 1920-DIP window,
        // window X 959.7 gives floor(1919.4) = 1919.
        var sx = _bounds.Width / Math.Max(1.0, ActualWidth);
        var sy = _bounds.Height / Math.Max(1.0, ActualHeight);
        x = _bounds.X + Math.Clamp((int)Math.Floor(point.X * sx), 0, _bounds.Width - 1);
        y = _bounds.Y + Math.Clamp((int)Math.Floor(point.Y * sy), 0, _bounds.Height - 1);
    }

    private Rect ToWindow(PixelRect area)
    {
        // The inverse of ToScreen: maps a virtual-screen pixel rectangle into window coordinates
        // for drawing.
        var sx = Math.Max(1.0, ActualWidth) / _bounds.Width;
        var sy = Math.Max(1.0, ActualHeight) / _bounds.Height;
        return new Rect((area.X - _bounds.X) * sx, (area.Y - _bounds.Y) * sy, area.Width * sx, area.Height * sy);
    }

    private Int32Rect ToPixels(Rect area)
    {
        var sx = _bounds.Width / Math.Max(1.0, ActualWidth);
        var sy = _bounds.Height / Math.Max(1.0, ActualHeight);

        // Both edges are floored and clamped, and one is added to the far edge so the pixel under
        // the right or bottom edge is included. At scale 2, X 100.4 to 300.2 gives 200 to 601, a
        // width of 401.
        var x = Math.Clamp((int)Math.Floor(area.X * sx), 0, _bounds.Width - 1);
        var y = Math.Clamp((int)Math.Floor(area.Y * sy), 0, _bounds.Height - 1);
        var right = Math.Clamp((int)Math.Floor(area.Right * sx), 0, _bounds.Width - 1) + 1;
        var bottom = Math.Clamp((int)Math.Floor(area.Bottom * sy), 0, _bounds.Height - 1) + 1;
        return new Int32Rect(x, y, right - x, bottom - y);
    }

    private void Refresh()
    {
        // Also guards the divisions by ActualWidth in MoveCross.
        if (ActualWidth <= 0) return; // 첫 Loaded 시점엔 아직 크기가 없다

        if (Selection() is { } selection)
        {
            // Snapping the selection to whole pixels and back makes the frame and the size label
            // show exactly what will be cropped.
            var crop = ToPixels(selection);
            var holeWindow = ToWindow(new PixelRect(_bounds.X + crop.X, _bounds.Y + crop.Y, crop.Width, crop.Height));
            Shade(holeWindow, $"{crop.Width} × {crop.Height}");
        }
        else
        {
            ToScreen(_now, out var x, out var y);
            // The hover target is re-resolved on every move and Ctrl change; _monitorOnly asks
            // ShotTargets.Under for monitors only.
            _hover = ShotTargets.Under(_windows, _monitors, x, y, _area, _monitorOnly);
            var holeWindow = ToWindow(_hover.Bounds);
            // 찍을 대상의 이름과 크기
            Shade(holeWindow, $"{_hover.Name} · {_hover.Bounds.Width} × {_hover.Bounds.Height}");
        }
        MoveLens();
        MoveCross();
    }

    // 포인터 좌표선 — 어두운 배경에서 흰 선, 밝은 배경에서 검은 선이 보이게 두 색을 겹친다
    private void MoveCross()
    {
        // Lines span only the monitor under the pointer, not the whole virtual screen.
        ToScreen(_now, out var cx, out var cy);
        var monitor = ShotTargets.MonitorAt(_monitors, cx, cy, _area).Bounds;
        var bounds = ToWindow(monitor);
        var sx = ActualWidth / _bounds.Width;
        var sy = ActualHeight / _bounds.Height;
        // Adding 0.5 places the line on the centre of the physical pixel.
        var physX = (cx - _bounds.X + 0.5) * sx;
        var physY = (cy - _bounds.Y + 0.5) * sy;
        for (var i = 0; i < 2; i++)
        {
            var h = _cross[i];
            // The second line of each pair sits one physical pixel further along, so the white and
            // black lines lie side by side.
            h.X1 = bounds.Left; h.X2 = bounds.Right; h.Y1 = h.Y2 = physY + i * sy;
            var v = _cross[i + 2];
            v.Y1 = bounds.Top; v.Y2 = bounds.Bottom; v.X1 = v.X2 = physX + i * sx;
        }
    }

    private void Shade(Rect hole, string label)
    {
        // EvenOdd fill makes the inner rectangle a hole, so only the area outside the target is
        // darkened.
        var geometry = new GeometryGroup { FillRule = FillRule.EvenOdd };
        geometry.Children.Add(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
        geometry.Children.Add(new RectangleGeometry(hole));
        _shade.Data = geometry;

        _frame.Visibility = _label.Visibility = Visibility.Visible;
        Canvas.SetLeft(_frame, hole.X);
        Canvas.SetTop(_frame, hole.Y);
        _frame.Width = hole.Width;
        _frame.Height = hole.Height;

        _labelText.Text = label;
        Canvas.SetLeft(_label, hole.X);
        // 구멍 위에 자리가 있으면 위에, 없으면 구멍 안쪽 위에 붙인다
        Canvas.SetTop(_label, hole.Y >= 26 ? hole.Y - 26 : hole.Y + 4);
    }

    private void MoveLens()
    {
        // ToScreen clamps the pointer inside the capture, so the pixel read below stays in range.
        ToScreen(_now, out var screenX, out var screenY);
        var x = screenX - _bounds.X;
        var y = screenY - _bounds.Y;
        const int half = LensCells / 2;

        // Viewbox는 이미지의 논리(DIP) 좌표다 — 픽셀로 넘기면 화면이 커질수록 돋보기가 흐려진다
        var toLogicalX = _screen.Width / _screen.PixelWidth;
        var toLogicalY = _screen.Height / _screen.PixelHeight;
        // Centres a 15-pixel window on the pointer, in DIPs. For example, a factor of 1 and
        // pointer x 100 gives a viewbox from 93 to 108.
        _lensBrush.Viewbox = new Rect((x - half) * toLogicalX, (y - half) * toLogicalY,
            LensCells * toLogicalX, LensCells * toLogicalY);

        var swatch = "";
        // The bytes are read as blue, green, red, so the hex string and swatch use index 2 as red.
        // Other pixel formats show no colour.
        if (_screen.Format.BitsPerPixel == 32)
        {
            _screen.CopyPixels(new Int32Rect(x, y, 1, 1), _pixel, 4, 0);
            swatch = $"#{_pixel[2]:X2}{_pixel[1]:X2}{_pixel[0]:X2}";
            _lensSwatch.Background = new SolidColorBrush(Color.FromRgb(_pixel[2], _pixel[1], _pixel[0]));
        }
        // Invariant culture keeps the coordinates free of locale digit grouping.
        _lensText.Text = $"{screenX.ToString(CultureInfo.InvariantCulture)}, {screenY.ToString(CultureInfo.InvariantCulture)}  {swatch}";

        var monitor = ToWindow(ShotTargets.MonitorAt(_monitors, screenX, screenY, _area).Bounds);
        var lensWidth = _lens.Width;
        // 150 stands in for the lens height until it has been measured.
        var lensHeight = _lens.ActualHeight > 0 ? _lens.ActualHeight : 150;
        var leftPos = _now.X + 20;
        var topPos = _now.Y + 20;
        // The lens sits 20 DIPs right of and below the pointer, and flips to the other side when
        // it would pass the monitor's right or bottom edge.
        if (leftPos + lensWidth > monitor.Right) leftPos = _now.X - 20 - lensWidth;
        if (topPos + lensHeight > monitor.Bottom) topPos = _now.Y - 20 - lensHeight;
        // The final clamp keeps the lens from starting left of or above the monitor.
        Canvas.SetLeft(_lens, Math.Max(monitor.Left, leftPos));
        Canvas.SetTop(_lens, Math.Max(monitor.Top, topPos));
    }

    // 고른 영역을 잘라 낸다 — 영역이 화면 전체면 잘라 낼 이유가 없어 그대로 돌려준다
    static BitmapSource Cut(BitmapSource screen, Int32Rect area)
    {
        // Comparing against the full pixel size lets Enter and whole-screen picks skip the copy.
        if (area.X == 0 && area.Y == 0 && area.Width == screen.PixelWidth && area.Height == screen.PixelHeight) return screen;

        // The CroppedBitmap is copied into a WriteableBitmap and frozen, so the result can be used
        // on other threads.
        var cut = new WriteableBitmap(new CroppedBitmap(screen, area));
        cut.Freeze();
        return cut;
    }

    // 찍기 전 카운트다운 — 창은 화면 캡처에서 빠지고(WDA_EXCLUDEFROMCAPTURE) 마우스가 있는
    // 모니터 위쪽 가운데에 뜬다. 누르면 그만두고 false를 돌려준다
    public static async Task<bool> CountdownAsync(int seconds)
    {
        var number = new TextBlock
        {
            FontSize = 34,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var note = new TextBlock
        {
            Text = "초 뒤에 찍습니다 · 눌러서 그만두기",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0xC9, 0xC9, 0xC9)),
        };
        var stack = new StackPanel();
        stack.Children.Add(number);
        stack.Children.Add(note);
        var window = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Topmost = true,
            ShowActivated = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Background = new SolidColorBrush(Color.FromRgb(0x1B, 0x1B, 0x1B)),
            Cursor = System.Windows.Input.Cursors.Hand,
            // 위치는 Loaded에서 지금 모니터 가운데로 잡는다
            Left = -32000,
            Top = -32000,
        };
        var canceled = false;
        // 창 어디를 눌러도 그만둔다
        window.MouseLeftButtonUp += (_, _) =>
        {
            // Only the flag is set here; the loop sees it after its current one-second wait and
            // returns false.
            canceled = true;
            window.Close();
        };
        window.Content = new Border { Padding = new Thickness(24, 10, 24, 14), Child = stack };
        window.Loaded += (_, _) =>
        {
            var handle = new WindowInteropHelper(window).Handle;
            ExcludeFromCapture(handle);
            // Uses physical pixels throughout: the window's own width from GetWindowRect centres
            // it horizontally, and it sits 48 px below the top of the monitor under the cursor.
            if (GetCursorPos(out var point) && GetWindowRect(handle, out var rect))
            {
                var virtualScreen = new PixelRect(GetSystemMetrics(SM_XVIRTUALSCREEN), GetSystemMetrics(SM_YVIRTUALSCREEN), GetSystemMetrics(SM_CXVIRTUALSCREEN), GetSystemMetrics(SM_CYVIRTUALSCREEN));
                var monitor = ShotTargets.MonitorAt(ShotDesktop.Monitors(), point.X, point.Y, virtualScreen).Bounds;
                SetWindowPos(handle, HwndTopmost,
                    monitor.X + (monitor.Width - (rect.Right - rect.Left)) / 2,
                    monitor.Y + CountdownTopOffset, 0, 0,
                    NoSizeActivate);
            }
        };
        number.Text = seconds.ToString(CultureInfo.InvariantCulture);
        window.Show();
        // Shows N down to 1, one second each. With seconds at zero or below, the loop is skipped
        // and the capture goes ahead at once.
        for (var left = seconds; left > 0; left--)
        {
            number.Text = left.ToString(CultureInfo.InvariantCulture);
            await Task.Delay(1000);
            if (canceled) return false;
        }
        window.Close();
        // Gives the desktop time to repaint where the countdown window was before the caller grabs
        // the screen.
        await Task.Delay(250); // 창이 닫혀 화면이 다시 칠해질 시간
        return true;
    }

    // 가상 화면 전체를 GDI BitBlt로 잡는다
    static BitmapSource? GrabVirtualScreen(out Int32Rect bounds, bool pointer)
    {
        // The virtual-screen metrics cover every monitor, and the origin can be negative. A zero
        // size returns null, which Grab turns into an exception.
        bounds = new Int32Rect(GetSystemMetrics(SM_XVIRTUALSCREEN), GetSystemMetrics(SM_YVIRTUALSCREEN),
            GetSystemMetrics(SM_CXVIRTUALSCREEN), GetSystemMetrics(SM_CYVIRTUALSCREEN));
        if (bounds.Width <= 0 || bounds.Height <= 0) return null;

        // CAPTUREBLT가 있어야 레이어드 창까지 함께 찍힌다
        var screenDc = GetDC(IntPtr.Zero);
        if (screenDc == IntPtr.Zero) return null;
        var memoryDc = IntPtr.Zero;
        var bitmap = IntPtr.Zero;
        var oldObject = IntPtr.Zero;
        try
        {
            memoryDc = CreateCompatibleDC(screenDc);
            bitmap = CreateCompatibleBitmap(screenDc, bounds.Width, bounds.Height);
            // Either GDI object failing means no capture; the finally block still releases
            // whatever was created.
            if (memoryDc == IntPtr.Zero || bitmap == IntPtr.Zero) return null;

            oldObject = SelectObject(memoryDc, bitmap);
            if (!BitBlt(memoryDc, 0, 0, bounds.Width, bounds.Height, screenDc, bounds.X, bounds.Y, SrcCopy | CaptureBlt))
                return null;

            // The cursor is drawn into the memory bitmap while it is still selected into the DC.
            if (pointer) DrawCursor(memoryDc, bounds);

            // The bitmap is deselected before conversion, and oldObject is cleared so the finally
            // block does not select it again.
            SelectObject(memoryDc, oldObject);
            oldObject = IntPtr.Zero;

            var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        catch (Exception error) when (error is COMException or ArgumentException or OutOfMemoryException) { return null; }
        finally
        {
            // The original object goes back into the DC before the bitmap is deleted, then the DCs
            // are freed; the screen DC is always released.
            if (oldObject != IntPtr.Zero) SelectObject(memoryDc, oldObject);
            if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
            if (memoryDc != IntPtr.Zero) DeleteDC(memoryDc);
            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    // BitBlt는 마우스 커서를 찍지 않으므로 따로 그려 넣는다 — 커서 자리를 32비트 DIB로 떠서
    // 그 위에 커서를 그리고, 알파를 채운 뒤 제자리에 되돌려 놓는다
    static void DrawCursor(IntPtr dc, Int32Rect bounds)
    {
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        // Nothing is drawn when the cursor is hidden or no cursor handle is reported.
        if (!GetCursorInfo(ref info) || (info.Flags & CursorShowing) == 0 || info.Cursor == IntPtr.Zero) return;

        var icon = CopyIcon(info.Cursor);
        if (icon == IntPtr.Zero) return;

        var compatibleDc = IntPtr.Zero;
        var bitmap = IntPtr.Zero;
        var oldObject = IntPtr.Zero;
        try
        {
            // 32×32 and a hotspot of 0 are used when GetIconInfo fails.
            int hotspotX = 0, hotspotY = 0, width = 32, height = 32;
            if (GetIconInfo(icon, out var iconInfo))
            {
                hotspotX = iconInfo.HotspotX;
                hotspotY = iconInfo.HotspotY;

                if (iconInfo.Mask != IntPtr.Zero && GetObject(iconInfo.Mask, Marshal.SizeOf<BitmapHeader>(), out var mask) != 0 && mask.Width > 0)
                {
                    width = mask.Width;
                    // A monochrome cursor has no colour bitmap, and its mask stacks the AND and
                    // XOR halves, so a 32×64 mask gives a height of 32.
                    height = iconInfo.Color == IntPtr.Zero ? mask.Height / 2 : mask.Height;
                }
                // GetIconInfo가 만든 hbmMask/hbmColor는 받는 쪽이 지운다
                if (iconInfo.Mask != IntPtr.Zero) DeleteObject(iconInfo.Mask);
                if (iconInfo.Color != IntPtr.Zero) DeleteObject(iconInfo.Color);
            }

            // Converts the cursor position into the capture's coordinates and shifts it by the
            // hotspot so the cursor tip lands on the pointer position.
            var x = info.X - bounds.X - hotspotX;
            var y = info.Y - bounds.Y - hotspotY;

            // A negative height makes a top-down DIB, so byte offset i × 4 is pixel i in reading
            // order.
            var header = new DibHeader { Size = Marshal.SizeOf<DibHeader>(), Width = width, Height = -height, Planes = 1, BitCount = 32 };
            bitmap = CreateDIBSection(dc, ref header, 0, out var bits, IntPtr.Zero, 0);
            compatibleDc = CreateCompatibleDC(dc);
            if (bitmap == IntPtr.Zero || compatibleDc == IntPtr.Zero || bits == IntPtr.Zero) return;

            oldObject = SelectObject(compatibleDc, bitmap);
            // Copies the screen patch, draws the cursor over it, then blits the result back onto
            // the capture at the same spot.
            BitBlt(compatibleDc, 0, 0, width, height, dc, x, y, SrcCopy);
            DrawIconEx(compatibleDc, 0, 0, icon, 0, 0, 0, IntPtr.Zero, DiNormal);
            // GDI can batch drawing, so it must be flushed before the DIB bits are written
            // directly.
            GdiFlush();
            // Sets the fourth byte of each 4-byte pixel to 255, making the patch fully opaque
            // before it is copied back.
            for (int i = 0, count = width * height; i < count; i++)
                Marshal.WriteByte(bits, i * 4 + 3, 255);
            BitBlt(dc, x, y, width, height, compatibleDc, 0, 0, SrcCopy);
        }
        finally
        {
            if (oldObject != IntPtr.Zero) SelectObject(compatibleDc, oldObject);
            if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
            if (compatibleDc != IntPtr.Zero) DeleteDC(compatibleDc);
            DestroyIcon(icon);
        }
    }

    const long TopmostStyle = 0x00000008;          // WS_EX_TOPMOST
    const long TransparentStyle = 0x00000020;      // WS_EX_TRANSPARENT
    const uint ExcludeFromCaptureAffinity = 0x11;  // WDA_EXCLUDEFROMCAPTURE
    const uint NoSizeMoveActivate = 0x0013;        // SWP_NOSIZE|SWP_NOMOVE|SWP_NOACTIVATE
    const uint NoActivate = 0x0010;                // SWP_NOACTIVATE
    const uint NoSizeActivate = 0x0011;            // SWP_NOSIZE|SWP_NOACTIVATE
    const int SwpNoZOrder = 0x0004;                // SWP_NOZORDER
    const int WmWindowPosChanging = 0x0046;
    const int WmDpiChanged = 0x02E0;
    const int SM_XVIRTUALSCREEN = 76;
    const int SM_YVIRTUALSCREEN = 77;
    const int SM_CXVIRTUALSCREEN = 78;
    const int SM_CYVIRTUALSCREEN = 79;
    /// <summary>
    /// Physical pixels between the monitor's top edge and the countdown window.
    /// </summary>
    const int CountdownTopOffset = 48;
    /// <summary>
    /// HWND_TOPMOST and HWND_NOTOPMOST, passed as the insert-after handle to SetWindowPos.
    /// </summary>
    static readonly IntPtr HwndTopmost = new(-1);
    static readonly IntPtr HwndNotTopmost = new(-2);

    /// <summary>
    /// Mirrors the Win32 BITMAP structure that GetObject fills; only Width and Height are read.
    /// </summary>
    private struct BitmapHeader
    {
        public int Type;
        public int Width;
        public int Height;
        public int WidthBytes;
        public short Planes;
        public short BitsPixel;
        public IntPtr Bits;
    }

    /// <summary>
    /// Mirrors CURSORINFO; Size must be set before GetCursorInfo is called.
    /// </summary>
    private struct CursorInfo
    {
        public int Size;
        public int Flags;
        public IntPtr Cursor;
        public int X;
        public int Y;
    }

    private struct CursorPoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Mirrors BITMAPINFOHEADER; a zero Compression means uncompressed RGB, so no colour table
    /// follows for 32 bits.
    /// </summary>
    private struct DibHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    /// <summary>
    /// Mirrors ICONINFO; the caller deletes the Mask and Color bitmaps it receives.
    /// </summary>
    private struct IconInfo
    {
        public bool IsIcon;
        public int HotspotX;
        public int HotspotY;
        public IntPtr Mask;
        public IntPtr Color;
    }

    /// <summary>
    /// Mirrors RECT, in screen pixels, as filled by GetWindowRect.
    /// </summary>
    private struct WindowFrame
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
