using System.Diagnostics;

namespace AX;

/// <summary>다른 도구의 상태 · 녹화 중인지(AXC 가 busy 에 남긴 표시), 도구가 떠 있는지.</summary>
public static class ToolState
{
    public const string Recording = "Recording";

    public static bool IsRecording => AppBusy.Is(Recording);

    /// <summary>이 사용자 세션에 그 도구의 프로세스가 떠 있는가.</summary>
    public static bool IsRunning(string id)
    {
        // The tool id is matched as the process name, that is, the exe name without extension.
        var processes = Process.GetProcessesByName(id);
        // This process is excluded, so a tool asking about itself gets false. Copies in other
        // sessions do not count.
        try { return processes.Any(p => p.Id != System.Environment.ProcessId && SessionOf(p) == ToolClient.SessionId); }
        finally { foreach (var p in processes) p.Dispose(); }
    }

    private static int SessionOf(Process process)
    {
        // A process that has exited reports -1, which never equals a real session id.
        try { return process.SessionId; }
        catch (System.InvalidOperationException) { return -1; }
    }
}
