using System.Runtime.InteropServices;

namespace AX;

/// <summary>모든 AX 창에 한꺼번에 알리는 창 기별 · 코드는 wParam, 값은 lParam.</summary>
public static class ToolSignal
{
    /// <summary>
    /// 0xFFFF is HWND_BROADCAST, which posts to every top-level window.
    /// </summary>
    private const nint Broadcast = 0xFFFF;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int RegisterWindowMessage(string name);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint window, int message, nint wParam, nint lParam);

    /// <summary>등록한 창 기별 번호 · 등록할 수 없는 곳에서는 0.</summary>
    public static int Message { get; } = Register();

    private static int Register()
    {
        // The same name yields the same number in every process, so all tools agree without a
        // shared constant. The call returns 0 on failure.
        try { return RegisterWindowMessage("EVRARO.ToolSignal"); }
        catch (System.DllNotFoundException) { return 0; }
        catch (System.EntryPointNotFoundException) { return 0; }
    }

    public static void Post(ToolSignalKind kind, int value = 0)
    {
        if (Message == 0) return;
        // PostMessage does not wait for receivers, and its result is ignored.
        try { PostMessage(Broadcast, Message, (int)kind, value); }
        catch (System.DllNotFoundException) { }
        catch (System.EntryPointNotFoundException) { }
    }
}
