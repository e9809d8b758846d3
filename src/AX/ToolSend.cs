using System.IO;

namespace AX;

/// <summary>고른 파일 가운데 도구가 받는 것과 넘어가는 것을 가르고, 보내기의 말을 만든다.</summary>
public static class ToolSend
{
    /// <summary>
    /// These words serve both as kind keys matched against ToolInfo.Send and as text shown to the
    /// user. Renaming one changes both.
    /// </summary>
    public const string Image = "이미지", Video = "동영상", Sound = "소리", Folder = "폴더", Other = "파일";

    private static readonly HashSet<string> Images = new(System.StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff", ".heic", ".axb" };

    private static readonly HashSet<string> Sounds = new(System.StringComparer.OrdinalIgnoreCase)
        { ".mp3", ".wav", ".flac", ".m4a", ".aac", ".ogg", ".opus", ".wma" };

    /// <summary>파일의 종류 · 이미지 · 동영상 · 소리 · 폴더 · 파일.</summary>
    public static string KindOf(string path) =>
        Directory.Exists(path) ? Folder
        : Images.Contains(Path.GetExtension(path)) ? Image
        : MediaFolders.IsVideo(path) || MediaFolders.IsListedVideo(path) ? Video
        : Sounds.Contains(Path.GetExtension(path)) ? Sound
        : Other;

    /// <summary>도구가 받는 것(고른 차례대로)과, 받지 않는 것의 종류별 개수.</summary>
    public static SendSplit Split(string id, IReadOnlyList<string> paths)
    {
        // An unknown id accepts nothing, so every path goes to Left.
        var takes = ToolTable.Find(id)?.Send ?? [];
        var accepted = new List<string>();
        var left = new List<(string Kind, int Count)>();
        foreach (var path in paths)
        {
            var kind = KindOf(path);
            if (takes.Contains(kind)) { accepted.Add(path); continue; }
            // Left keeps kinds in order of first appearance. For example, a.png, b.mp3, c.png sent
            // to axc gives Image 2, then Sound 1.
            var at = left.FindIndex(l => l.Kind == kind);
            if (at < 0) left.Add((kind, 1));
            else left[at] = (kind, left[at].Count + 1);
        }
        return new SendSplit(accepted, left);
    }

    /// <summary>보내기 한 마디 · "이미지 3개 보내기".</summary>
    public static string Action(ToolInfo tool, SendSplit split) => Counted(split.Accepted) + " 보내기";

    /// <summary>보낸 뒤의 안내 · 받지 않아 빠진 것도 적는다.</summary>
    public static string SentNote(ToolInfo tool, SendSplit split) =>
        $"{tool.Label} 로 {Counted(split.Accepted)}를 보냈습니다"
        + (split.Left.Count > 0 ? " · " + string.Join(" · ", split.Left.Select(l => $"{l.Kind} {l.Count}개")) + "는 받지 않아 뺐습니다" : "");

    /// <summary>
    /// Groups in order of first appearance. An empty list gives an empty string, so the text starts
    /// with a bare space.
    /// </summary>
    private static string Counted(IReadOnlyList<string> paths) =>
        string.Join(" · ", paths.GroupBy(KindOf).Select(g => $"{g.Key} {g.Count()}개"));
}
