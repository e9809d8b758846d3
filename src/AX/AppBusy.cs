using System.Diagnostics;
using System.IO;

namespace AX;

// 도구가 손을 뗄 수 없는 일(저장 따위)을 하는 동안 설정 폴더의 busy 에 남기는 표시를 읽는다 — 표시 이름은 「까닭.pid」
public static class AppBusy
{
    public static string Folder => Path.Combine(SettingsFolder.Default, "busy");

    // 살아 있는 프로세스가 남긴 표시가 하나라도 있는가
    public static bool Any => Live().Any();

    // 그 까닭으로 바쁜 도구가 있는가 ("Saving" 따위)
    public static bool Is(string reason) => Live().Any(r => string.Equals(r, reason, StringComparison.OrdinalIgnoreCase));

    // 표시를 남긴 프로세스가 끝났으면 그 표시는 세지 않는다
    private static IEnumerable<string> Live()
    {
        string[] markers;
        try { markers = Directory.Exists(Folder) ? Directory.GetFiles(Folder) : []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
        return markers.Select(Path.GetFileName).OfType<string>()
            .Select(name => (Reason: Path.GetFileNameWithoutExtension(name), Pid: Path.GetExtension(name).TrimStart('.')))
            .Where(m => int.TryParse(m.Pid, out var pid) && Alive(pid))
            .Select(m => m.Reason)
            .ToList();
    }

    private static bool Alive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
