using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace AX;

/// <summary>Shows paths in Windows Explorer: a folder is opened, a file is selected in its folder.</summary>
public static class ShellReveal
{
    /// <summary>Null when Explorer was asked; otherwise what went wrong, for the status line.</summary>
    public static string? Reveal(IReadOnlyList<string> paths)
    {
        foreach (var path in paths.Select(Path.GetFullPath).DistinctBy(p => Directory.Exists(p) ? p : Path.GetDirectoryName(p)))
        {
            var folder = Directory.Exists(path);
            if (!folder && !File.Exists(path))
            {
                return $"찾을 수 없습니다 · {path}";
            }
            try
            {
                using var explorer = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                    folder ? $"\"{path}\"" : $"/select,\"{path}\"") { UseShellExecute = false });
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
            {
                return $"탐색기를 열지 못했습니다 · {ex.Message}";
            }
        }
        return null;
    }
}
