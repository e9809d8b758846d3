using System.IO;
using System.Windows;

namespace AX;

/// <summary>저장 위치를 바꿀 때 예전 폴더의 내용을 새 폴더로 옮길지 묻고 옮긴다.</summary>
public static class StorageMove
{
    /// <summary>옮기기가 어떻게 끝났나.</summary>
    public enum Outcome
    {
        /// <summary>모두 옮겼다.</summary>
        Moved,
        /// <summary>일부는 옮기지 못해 예전 폴더에 남았다.</summary>
        Partial,
        /// <summary>하나도 옮기지 못했다.</summary>
        Failed,
        /// <summary>옮기지 않기로 했다.</summary>
        Kept,
    }

    /// <summary>예전 폴더에 옮길 것이 있으면 묻고, 옮기겠다면 옮긴다. 옮길 것이 없으면 묻지 않는다.</summary>
    public static StorageMoveResult AskAndMove(Window? owner, string from, string to, string what)
    {
        // Without asking: nothing to move, or both paths are one folder. For example "C:\A\" and
        // "c:\a" match, because case and a trailing separator are ignored.
        if (!HasContent(from) || SameFolder(from, to)) return StorageMoveResult.None;
        if (!AxMessage.Confirm(owner, $"예전 {what}도 옮길까요?", $"{from}\n→ {to}", "옮기기", "그대로 두기", AxMessageIcon.Info, false, null))
            return new StorageMoveResult(true, false, $"예전 {what}은 그대로 두었습니다 · {from}", Outcome.Kept);
        return Move(from, to, what);
    }

    /// <summary>파일을 하나씩 옮긴다 — 새 폴더에 이미 있는 것과 옮기지 못한 것은 예전 폴더에 남고, 빈 폴더는 치운다.</summary>
    internal static StorageMoveResult Move(string from, string to, string what)
    {
        int moved = 0, left = 0;
        // Listed in full first, because moving files changes the tree being walked.
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories).ToList())
        {
            // The relative path keeps the subfolder layout under the new folder.
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            try
            {
                // An existing file in the new folder is never overwritten; the old one stays and
                // counts as left.
                if (File.Exists(target)) { left++; continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(file, target);
                moved++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                CrashGuard.Log("storage-move", ex);
                left++;
            }
        }
        // Also removes the old folder itself once it has emptied.
        RemoveEmpty(from);
        // With no files at all this is Moved with a count of 0.
        var outcome = left == 0 ? Outcome.Moved : moved > 0 ? Outcome.Partial : Outcome.Failed;
        var note = outcome switch
        {
            Outcome.Moved => $"{what} {moved}개를 옮겼습니다 · {to}",
            Outcome.Partial => $"{what} {moved}개를 옮겼습니다 · {left}개는 옮기지 못해 예전 폴더에 남겼습니다 · {from}",
            _ => $"{what}을 옮기지 못했습니다 · 예전 폴더에 그대로 있습니다 · {from}",
        };
        // The second flag is true only when at least one file actually moved.
        return new StorageMoveResult(true, moved > 0, note, outcome);
    }

    private static bool HasContent(string folder) => Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any();

    private static bool SameFolder(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

    private static void RemoveEmpty(string folder)
    {
        try
        {
            // Children go first, so a folder emptied by their removal can go too.
            foreach (var child in Directory.GetDirectories(folder)) RemoveEmpty(child);
            if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
