/*
 * Records a tool id through LastTool.Write when that tool's window is closed, either by a caption
 * close button or by the system close command, or when Note is called. Both entry points first
 * pass through Mine, so another process's tool id is ignored unless AnyProcess is set.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace AX;

public static class LastToolWatch
{
    internal static bool AnyProcess { get; set; }

    /// <summary>
    /// True when AnyProcess is set or the running executable's file name, without extension, equals
    /// toolId ignoring case; for example axd.exe matches "AXD".
    /// </summary>
    private static bool Mine(string toolId)
        => AnyProcess || string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), toolId, StringComparison.OrdinalIgnoreCase);

    public static void Note(string toolId)
    {
        if (Mine(toolId))
        {
            LastTool.Write(toolId);
        }
    }

    public static void Attach(Window window, string toolId)
    {
        if (!Mine(toolId))
        {
            return;
        }

        // handledEventsToo lets this see clicks the button already marked handled; only a Button
        // whose Style is the very CloseCaptionButton resource instance counts.
        window.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.OriginalSource is System.Windows.Controls.Button source && source.Style is { } style && ReferenceEquals(style, window.TryFindResource("CloseCaptionButton")))
            {
                LastTool.Write(toolId);
            }
        }), handledEventsToo: true);

        // The hook needs the window's HwndSource, which exists only after SourceInitialized, so a
        // window that already has one is hooked at once.
        if (System.Windows.PresentationSource.FromVisual(window) is not null)
        {
            Hook();
        }
        else
        {
            window.SourceInitialized += (_, _) => Hook();
        }

        void Hook()
        {
            if (System.Windows.PresentationSource.FromVisual(window) is HwndSource source)
            {
                source.AddHook((nint _, int msg, nint wParam, nint _, ref bool _) =>
                {
                    // WM_SYSCOMMAND carrying SC_CLOSE, compared after masking off the low four
                    // bits; returning zero without setting handled lets the message go on.
                    if (msg == 0x0112 && (wParam.ToInt64() & 0xFFF0) == 0xF060)
                    {
                        LastTool.Write(toolId);
                    }

                    return IntPtr.Zero;
                });
            }
        }
    }
}
