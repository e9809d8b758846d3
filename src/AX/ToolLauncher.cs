using System.Diagnostics;
using System.IO;

namespace AX;

/// <summary>도구를 연다 · 떠 있으면 그 도구에 기별을 건네고, 아니면 프로그램을 띄운 뒤 기별이 닿을 때까지 건넨다.</summary>
public static class ToolLauncher
{
    /// <summary>띄운 도구가 기별을 들을 때까지 기다리는 시간.</summary>
    private static readonly System.TimeSpan StartWait = System.TimeSpan.FromSeconds(20);

    /// <summary>열었으면 참 · 도구가 없거나 띄우지 못하면 거짓. arguments 는 띄울 때만 붙는 명령줄.</summary>
    public static async Task<bool> OpenAsync(string id, ToolMessage message, string? arguments)
    {
        var tool = ToolTable.Find(id);
        if (tool is null) return false;
        var pipe = ToolTable.PipeOf(tool);
        // A tool already running gets the message first, with a 1500 ms wait; if that send fails,
        // a new copy is started instead.
        if (ToolState.IsRunning(tool.Id) && await Task.Run(() => ToolClient.Send(pipe, message, 1500))) return true;
        var exe = ToolTable.ExePath(tool);
        if (!File.Exists(exe)) return false;
        // The process handle is disposed at once. Only whether Start returned null matters here.
        using (var started = Process.Start(new ProcessStartInfo(exe, arguments ?? "") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) }))
            if (started is null) return false;
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < StartWait)
        {
            // Polls until the new process listens. Each round is a 500 ms send plus a 250 ms
            // pause, for up to 20 s.
            if (await Task.Run(() => ToolClient.Send(pipe, message, 500))) return true;
            await Task.Delay(250);
        }
        // 떴지만 기별을 듣지 않았다 · 창은 제 자리에 열린다
        CrashGuard.Note("tool-open", tool.Id + " 이 기별을 듣지 않았습니다");
        // Still true, because the process did start and only the message was lost.
        return true;
    }
}
