using System.IO;

namespace AX;

/// <summary>AX 설정이 사는 폴더 — 사용자마다 LocalApplicationData\AX, 프로그램 옆에 portable.mode 가 있으면 프로그램 옆 settings 폴더.</summary>
public static class SettingsFolder
{
    /// <summary>프로그램 옆에 portable.mode 가 있으면 포터블로 돈다.</summary>
    public static bool IsPortable { get; } = File.Exists(Path.Combine(AppContext.BaseDirectory, "portable.mode"));

    /// <summary>
    /// Static initialisers run in textual order, so IsPortable is set before this reads it. Both
    /// are fixed for the run, so adding or removing portable.mode takes effect at the next launch.
    /// </summary>
    public static string Default { get; } = IsPortable
        ? Path.Combine(AppContext.BaseDirectory, "settings")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AX");

    /// <summary>저장할 폴더 표기 — 포터블이면 프로그램 폴더 안의 폴더를 상대 경로로 적어, 포터블 폴더를 옮겨도 따라가게 한다.</summary>
    public static string ToStored(string folder)
    {
        var full = Path.GetFullPath(folder);
        if (!IsPortable) return full;
        var relative = Path.GetRelativePath(AppContext.BaseDirectory, full);
        // Only folders strictly inside the program folder become relative, such as
        // "settings\thumbs". The program folder itself, anything reached through "..", or another
        // drive stays absolute.
        return relative == "." || relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative) ? full : relative;
    }

    /// <summary>저장된 폴더 표기를 지금 쓸 경로로 — 비었거나 경로로 읽을 수 없으면 null.</summary>
    public static string? FromStored(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored) || stored.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return null;
        try
        {
            // A relative value resolves against the program folder, never against the current
            // directory.
            return Path.IsPathRooted(stored) ? Path.GetFullPath(stored) : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, stored));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
