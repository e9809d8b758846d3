using System.Diagnostics;

namespace AX;

public sealed partial class ShotSnipper
{
    // AX 도구의 프로세스가 띄운 창인가 — 이 프로세스이거나 실행 파일 이름이 도구 id 인 프로세스
    internal static bool IsAxWindow(IntPtr handle)
    {
        GetWindowThreadProcessId(handle, out var id);
        if (id == 0) return false;
        if (id == Environment.ProcessId) return true;
        try
        {
            // Either exception means the process is gone or unreadable, so the window counts as
            // not the tool's.
            using var process = Process.GetProcessById((int)id);
            return ToolTable.Find(process.ProcessName) is not null;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException) { return false; }
    }
}
